/*
 * Common base for the objects exchanged as JSON, holding the identity and housekeeping fields plus
 * a UdfValues dictionary. Newtonsoft.Json fills UdfValues with every JSON member that no property
 * claims and writes it back out on serialization. GetPropertyValue and SetUserDefinedPropertyValue
 * give name-based access to both stores: each first looks for a public property whose name matches
 * case-insensitively. Only when none exists do they fall back to UdfValues, where user-defined
 * entries are keyed in the UDF__name_ form. A caller can thus reach a declared field or a
 * user-defined one with the same call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GardaVia.Attributes;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaVia.CCure
{
    public class CCureBaseObject : PacsCmn.IAccessControlBaseObject
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public CCureBaseObject() { }

        [ApiKeyField]
        public Int64 ObjectID { get; set; }
        /// <summary>
        /// Members whose JSON names start with an asterisk are mapped explicitly because that
        /// character cannot appear in a C# identifier.
        /// </summary>
        [JsonProperty("*id")]
        public CCureId id { get; set; }
        public string Name { get; set; }
        public string GUID { get; set; }
        public Int64 LastModifiedByID { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public string ClassType { get; set; }
        [JsonProperty("*ObjectSize")]
        public Int64 ObjectSize { get; set; }
        [JsonProperty("*PK")]
        public string[] PK { get; set; }
        [JsonProperty("*state")]
        public Int64 State { get; set; }
        [JsonProperty("*appServer")]
        public string AppServer { get; set; }

        [JsonProperty("*context")]
        public string context { get; set; }

        /// <summary>
        /// With T as object every property type is assignable, so a declared property comes back
        /// raw without conversion, and a user-defined entry comes back through
        /// JToken.Value&lt;object&gt;.
        /// </summary>
        public object GetPropertyValue(string propName) => GetPropertyValue<object>(propName);

        public T GetPropertyValue<T>(string propName)
        {
            // The lookup ignores case, so "objectid" finds ObjectID, and inherited public instance
            // properties are included.
            PropertyInfo prop = this.GetType().GetProperty(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            if (prop != null)
            {
                if (typeof(T).IsAssignableFrom(prop.PropertyType))
                    return (T)prop.GetValue(this);
                else
                {
                    try
                    {
                        // Strings are produced with ToString rather than a converter, so any
                        // property can be read as text: ObjectID 42 read with T as string gives
                        // "42", and a null property value gives null.
                        if (typeof(T) == typeof(string))
                        {
                            object value = prop.GetValue(this)?.ToString();
                            return (T)value;
                        }
                        else
                        {
                            // Other targets go through the TypeDescriptor converter for T; for
                            // example, a string property holding "7" read as int gives 7. Any
                            // exception in either branch is replaced by an InvalidCastException
                            // naming the value, the target type and the property.
                            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                            return (T)converter.ConvertFrom(prop.GetValue(this));
                        }
                    }
                    catch
                    {
                        throw new InvalidCastException("Value " + prop.GetValue(this)?.ToString() + " can not be cast as type " + typeof(T).Name + " for property " + propName);
                    }
                }
            }
            else
            {
                // Reached only when no property matches: a null UdfValues and an absent key both
                // throw ArgumentOutOfRangeException, told apart only by the message.
                if (this.UdfValues == null)
                    throw new ArgumentOutOfRangeException("Property " + propName + " not found (UdfValues NULL)");
                // The name is tried as given first, then in the UDF__name_ form, both
                // case-insensitively. Asking for "Color" therefore finds a stored key
                // "UDF__COLOR_", and Value<T> converts that JToken to T.
                if (this.UdfValues.Keys.Any(k => k.Equals(propName, StringComparison.OrdinalIgnoreCase)))
                    return this.UdfValues.First(k => k.Key.Equals(propName, StringComparison.OrdinalIgnoreCase)).Value.Value<T>();
                else if (this.UdfValues.Keys.Any(k => k.Equals("UDF__" + propName + "_", StringComparison.OrdinalIgnoreCase)))
                    return this.UdfValues.First(k => k.Key.Equals("UDF__" + propName + "_", StringComparison.OrdinalIgnoreCase)).Value.Value<T>();
                else
                    throw new ArgumentOutOfRangeException("Property " + propName + " not found");
            }
        }
        public void SetUserDefinedPropertyValue<T>(string propName, T value)
        {
            PropertyInfo prop = this.GetType().GetProperties().Where(p => p.Name.Equals(propName, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (prop != null)
            {
                // A null value stores default(T), which is null for a reference or nullable T.
                if (value == null)
                    prop.SetValue(this, default(T));
                else if (value.GetType() == prop.PropertyType)
                    prop.SetValue(this, value);
                else
                {
                    // Converts with the target property type's converter when the runtime type
                    // differs from it, or with Convert.ChangeType (say an int for a long) when that
                    // converter cannot take the value's type.
                    var converter = System.ComponentModel.TypeDescriptor.GetConverter(prop.PropertyType);
                    var convertedVal = converter.CanConvertFrom(value.GetType()) ? converter.ConvertFrom(value) : Convert.ChangeType(value, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                    prop.SetValue(this, convertedVal);
                }
            }
            else
            {
                // A name without the prefix is wrapped, so "Color" is stored under "UDF__Color_",
                // the same key form GetPropertyValue falls back to. The StartsWith check is
                // case-sensitive, so "udf__x" would be wrapped as well.
                if (!propName.StartsWith("UDF__"))
                    propName = "UDF__" + propName + "_";
                // Creating the key first and then assigning by index means an existing entry is
                // replaced rather than duplicated.
                if (!this.UdfValues.ContainsKey(propName))
                    this.UdfValues.Add(propName, null);
                // The value is serialized with JToken.FromObject, so the stored entry holds a JSON
                // copy of it; a null value is stored as a JSON null.
                var val = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                this.UdfValues[propName] = val;
            }
            return;
        }

        public List<PacsCmn.IFieldProperty> FieldProperties { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        //UserDefinedFields property        
        [JsonExtensionData]
        public Dictionary<string, JToken> UdfValues { get; set; } = new Dictionary<string, JToken>();

        public void Dispose()
        {
        }
        public void SetKeyFieldsForNewObject(object newObj)
        {
        }
        public void Validate() { }
    }
}
