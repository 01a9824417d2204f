/*
 * Holds the MappedValue elements that swap a source value for a target value, each keyed by its
 * SourceValue. The indexer, Add, Clear and the remove members wrap the base-collection calls.
 */
using System.Configuration;

namespace GardaVia.Configuration
{
    [ConfigurationCollection(typeof(MappedValueConfigElement), AddItemName = "MappedValue", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class MappedValueConfigCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// MappedValue element from config file
        /// </summary>
        public MappedValueConfigElement this[int index]
        {
            get { return (MappedValueConfigElement)BaseGet(index); }
            set
            {
                // A set replaces what is at the index: the old element is removed first, then the
                // new one is inserted at that position.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }

                BaseAdd(index, value);
            }
        }

        public void Add(MappedValueConfigElement mappingConfig)
        {
            BaseAdd(mappingConfig);
        }

        public void Clear()
        {
            BaseClear();
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new MappedValueConfigElement();
        }

        /// <summary>
        /// Key that references config element
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // The key used for lookups and for removal by name is the raw SourceValue string.
            return ((MappedValueConfigElement)element).SourceValue;
        }

        /// <summary>
        /// Removes the entry whose key equals the given field mapping's SourceAlias.
        /// </summary>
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
