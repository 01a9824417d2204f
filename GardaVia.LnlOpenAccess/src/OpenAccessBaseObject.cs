/*
 * Base for the OpenAccess model types, giving each a context, an object reference, a list of field
 * properties and reflection helpers over properties marked with OaKeyField. GetKeyFields and
 * SetKeyFieldsForNewObject find key properties by that attribute. SetDefinedProperties copies
 * values from FieldProperties onto same-named model properties, so FieldProperties must be filled
 * before it runs.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace GardaVia.LnlOpenAccess
{
    [Serializable]
    [DataContract]
    public class OpenAccessBaseObject : IAccessControlBaseObject, IDisposable
    {
        /// <summary>
        /// Context, ObjRef and FieldProperties are left out of JSON.
        /// </summary>
        [JsonIgnore]
        public AccessControlContext Context { get; set; }

        [JsonIgnore]
        public object ObjRef { get; set; }

        List<IFieldProperty> _fieldProperties;

        [JsonIgnore]
        public List<IFieldProperty> FieldProperties
        {
            get { return _fieldProperties; }
            set { _fieldProperties = value;
            }
        }
    
        /// <summary>
        /// Does nothing here; derived types may override it.
        /// </summary>
        public virtual void Validate()
        {
        }

        internal void RefreshPropertiesList()
        {

        }

        /// <summary>
        /// Helper to iterate through an object and set the fields for all properties market as key fields. This is used to set an objects key field to an identity key applied to a reference.
        /// </summary>
        /// <param name="newObj"></param>
        public void SetKeyFieldsForNewObject(object newObj)
        {
            // Properties come from this object's runtime type, so newObj must be of that type or a
            // subtype, or reading from it throws TargetException.
            var props = this.GetType().GetProperties();
            foreach (var p in props)
            {
                if (p.CustomAttributes.Any(a => a.AttributeType == typeof(OaKeyField)))
                {
                    p.SetValue(this, p.GetValue(newObj));
                }
            }
        }

        public List<string> GetKeyFields()
        {
            var props = this.GetType().GetProperties();
            List<string> keys = new List<string>();
            foreach (var p in props)
            {
                if (p.CustomAttributes.Any(a => a.AttributeType == typeof(OaKeyField)))
                {
                    // A key property carrying ApiDataQueryField is reported by that field name,
                    // otherwise by its own name: Lnl_MultimediaObject gives DataType, ObjectType
                    // and PersonID.
                    var name = p.GetCustomAttribute<ApiDataQueryFieldAttribute>();
                    if (name != null)
                    {
                        keys.Add(name.Name);
                    }
                    else
                    {
                        keys.Add(p.Name);
                    }
                }
            }

            return keys;
        }


        internal virtual void SetKeyProperty(string propName, object propValue)
        {

        }

        internal virtual void SetDefinedProperties()
        {
            // Each entry must be an OpenAccessProperty for this cast, and a null list makes the
            // loop throw.
            foreach (OpenAccessProperty prop in this.FieldProperties)
            {
                if(prop.Value == null)
                {
                    continue;
                }

                var modelProp = this.GetType().GetProperty(prop.PropertyName);

                if (modelProp == null)
                {
                    continue;
                }

                // Entries with a null value, no same-named property or a DateTime target are
                // skipped; value-mapped targets receive the entry itself, enum targets its ID and
                // all others its raw Value.
                if (modelProp.PropertyType == typeof(OpenAccessValueMappedProperty))
                {
                    modelProp.SetValue(this, ((OpenAccessValueMappedProperty)prop));
                }
                else if (modelProp.PropertyType == typeof(DateTime?) || modelProp.PropertyType == typeof(DateTime))
                {
                    continue;
                }
                else if (modelProp.PropertyType.BaseType == typeof(Enum))
                {
                    // Only a plain enum type reaches here; a nullable enum has ValueType as its
                    // base type, so it falls to the last branch and receives the raw Value.
                    modelProp.SetValue(this, ((OpenAccessValueMappedProperty)prop).ID);
                }
                else
                {
                    modelProp.SetValue(this, prop.Value);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
