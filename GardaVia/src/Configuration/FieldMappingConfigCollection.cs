/*
 * Holds the FieldMapping elements read from config, each keyed by its SourceAlias. SourceAlias
 * falls back to SourceField when no alias is set, so two mappings can share a SourceField only if
 * they have different aliases. Each public member wraps a base-class call.
 */
using System.Configuration;

namespace GardaVia.Configuration
{
    [ConfigurationCollection(typeof(FieldMappingConfigElement), AddItemName = "FieldMapping", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class FieldMappingConfigCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// FieldMapping element from config file
        /// </summary>
        public FieldMappingConfigElement this[int index]
        {
            get { return (FieldMappingConfigElement)BaseGet(index); }
            // A set removes any element already at the index before inserting, so the new element
            // takes that slot and is not added beside the old one.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }

                BaseAdd(index, value);
            }
        }

        public void Add(FieldMappingConfigElement mappingConfig)
        {
            BaseAdd(mappingConfig);
        }

        public void Clear()
        {
            BaseClear();
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new FieldMappingConfigElement();
        }

        /// <summary>
        /// Key that references config element
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // This key is what Remove(string) and Remove(element) match against. Example:
            // SourceField "Email" with no alias gets the key "Email".
            return ((FieldMappingConfigElement)element).SourceAlias;
        }

        public void Remove(FieldMappingConfigElement mappingConfig)
        {
            BaseRemove(mappingConfig.SourceAlias);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(string name)
        {
            BaseRemove(name);
        }
    }
}
