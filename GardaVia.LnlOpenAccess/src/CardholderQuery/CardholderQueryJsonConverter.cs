/*
 * Converts OpenAccess objects to and from JSON with Newtonsoft.Json and handles two cases the
 * default serializer does not. Value-mapped dropdown properties are written as their ID or their
 * name. User-defined objects keep their custom fields outside ordinary CLR properties. The field
 * lists for those objects come from the static OAContext.OaClassProperties cache, which is filled
 * on demand through the context. Writing goes property by property, so a failing getter is logged
 * and skipped. Reading loads the JSON once into a JObject so it can be read both by Populate and
 * by the custom-field pass.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using GardaVia.PacsCmn.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaVia.LnlOpenAccess.CardholderQuery {
    /// <summary>
    /// Used for deserializing CardholderQuery objects
    /// </summary>
    public class CardholderQueryJsonConverter : JsonConverter {
        private readonly OAContext _Context;
        private readonly CardholderQueryJsonConverterOptions _Opts;
        /// <summary>
        /// Types this converter claims; CanConvert matches each one exactly or any subclass of it.
        /// </summary>
        private readonly Type[] _Types;

        /// <summary>
        /// Optional allow-list of names; when null or empty every eligible property is written,
        /// otherwise names are matched ignoring case.
        /// </summary>
        internal List<string> FieldsToSerialize { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CardholderQueryJsonConverter(OAContext context, CardholderQueryJsonConverterOptions opts, params Type[] types) {
            _Context = context;
            _Opts = opts;
            _Types = types;
        }

        /// <summary>
        /// overrides JsonConverter.WriteJson
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            Type type = value.GetType();
            PropertyInfo[] propInfo = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var propertiesWritten = new List<string>();

            writer.WriteStartObject();
            foreach (PropertyInfo prop in propInfo) {
                try {
                    if (FieldsToSerialize?.Any() == true) {
                        if (!FieldsToSerialize.Any(f => string.Equals(f, prop.Name, StringComparison.InvariantCultureIgnoreCase))) {
                            continue;
                        }
                    }

                    // Unless this option is true, properties marked ReadOnlyField are skipped.
                    if (!_Opts.SerializeReadOnlyFields) {
                        if (prop.CustomAttributes.Any(c => c.AttributeType == typeof(ReadOnlyField))) {
                            continue;
                        }
                    }

                    // JsonIgnore is always honoured, independent of the options.
                    if (prop.CustomAttributes.Any(c => c.AttributeType == typeof(JsonIgnoreAttribute))) {
                        continue;
                    }

                    object propVal = prop.GetValue(value, null);
                    // A property counts as a dropdown only by its declared type, not by the
                    // runtime type of its value.
                    bool isDropdownProp = prop.PropertyType == typeof(OpenAccessValueMappedProperty) || prop.PropertyType == typeof(IValueMappedProperty);
                    string propName = GetPropName(prop);
                    // The dropdown value is read before the name is written, so a dropdown that
                    // throws is logged and left out without leaving a name behind.
                    object dropDownVal = isDropdownProp ? GetDropdownValue(propVal, _Opts.SerializeDropdownNames) : null;

                    writer.WritePropertyName(propName);

                    if (!isDropdownProp) {
                        serializer.Serialize(writer, propVal);
                    } else {
                        serializer.Serialize(writer, dropDownVal);
                    }

                    // Records the JSON name actually written, which differs from the CLR name when
                    // JsonProperty renames it; the custom-field pass checks against these names.
                    propertiesWritten.Add(propName);
                } catch (Exception ex) {
                    // A failure only logs; the object is still closed and the remaining properties
                    // are still written.
                    AccessControlContext.log.Error("JSON Serialize: prop.Name=" + prop.Name, ex);
                }
            }

            // User-defined fields are all stored in the one property "UserDefinedValuesIndexed", so we need to do some things differently to serialize the custom field values...
            if (value is OpenAccessUserDefinedObject) {
                // Custom field list for the object's class, taken from the cache or loaded through
                // the context on a miss.
                List<IFieldProperty> classProps = GetClassProps(type, value);

                OpenAccessUserDefinedObject userDefinedObj = (OpenAccessUserDefinedObject)value;
                foreach (IFieldProperty classProp in classProps) {
                    if (FieldsToSerialize?.Any() == true) {
                        if (!FieldsToSerialize.Any(f => string.Equals(f, classProp.PropertyName, StringComparison.InvariantCultureIgnoreCase))) {
                            continue;
                        }
                    }

                    // Skips read-only fields regardless of SerializeReadOnlyFields, and fields
                    // whose name a CLR property already wrote, so no key appears twice.
                    if (!classProp.ReadOnly && !propertiesWritten.Any(n => n.Equals(classProp.PropertyName, StringComparison.InvariantCultureIgnoreCase))) {
                        object propVal = userDefinedObj.GetUserDefinedProperty(classProp.PropertyName);
                        // Here dropdown status comes from the object itself rather than from a
                        // declared property type.
                        bool isDropdownProp = userDefinedObj.IsPropertyDropdown(classProp.PropertyName);
                        writer.WritePropertyName(classProp.PropertyName);

                        if (!isDropdownProp) {
                            serializer.Serialize(writer, propVal);
                        } else {
                            object dropDownVal = GetDropdownValue(propVal, _Opts.SerializeDropdownNames);
                            serializer.Serialize(writer, dropDownVal);
                        }
                    }
                }
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            // A JSON null gives null without creating an instance.
            if (reader.TokenType == JsonToken.Null) {
                return null;
            }
            // Passing true allows types that have only a non-public parameterless constructor.
            object target = Activator.CreateInstance(objectType, true);
            List<IFieldProperty> classProps = GetClassProps(objectType, null);

            // Loads the whole object so the same tokens can be read twice: once by Populate and
            // once for the custom fields.
            JObject jsonObject = JObject.Load(reader);
            OpenAccessUserDefinedObject userDefinedObj = null;

            // Handle user-defined & custom field objects
            if (target is OpenAccessUserDefinedObject) {
                // User-defined objects have multiple custom fields
                // This default logic won't be able to recognize those unknown field names
                // So we need to populate the object's "FieldProperties", so the deserialize will have the correct field mappings

                userDefinedObj = (OpenAccessUserDefinedObject)target;
                userDefinedObj.FieldProperties = classProps;
            }

            // Deserialize the object
            using (JsonReader jsonObjectReader = jsonObject.CreateReader()) {
                // Populate fills the existing instance instead of constructing a new one, so the
                // FieldProperties set above stay in place.
                serializer.Populate(jsonObjectReader, target);
            }

            // Now do the logic for setting the user-defined fields
            if (userDefinedObj != null) {
                foreach (IFieldProperty classProp in userDefinedObj.FieldProperties) {
                    JToken jsonProp = jsonObject[classProp.PropertyName];
                    // Missing fields and explicit nulls leave the custom value untouched.
                    if ((jsonProp != null) && (jsonProp.Type != JTokenType.Null)) {
                        userDefinedObj.SetUserDefinedProperty(classProp.PropertyName, jsonProp, true);
                    }
                }
            }

            return target;
        }

        public override bool CanConvert(Type objectType) {
            // IsSubclassOf does not cover implemented interfaces, so a registered interface
            // matches only that exact type.
            return _Types.Any(t => objectType.IsSubclassOf(t) || t == objectType);
        }

        private object GetDropdownValue(object propVal, bool serializeName) {
            // A null dropdown is written as JSON null.
            if (propVal == null) {
                return null;
            }

            // The cast requires an OpenAccessValueMappedProperty, so another IValueMappedProperty
            // type throws here, and in the property loop that is logged and the property skipped;
            // when IDs are chosen, a null ID also throws.
            OpenAccessValueMappedProperty dropVal = (OpenAccessValueMappedProperty)propVal;
            if (!serializeName) {
                return dropVal.ID.Value;
            } else {
                return dropVal.Name;
            }
        }

        private List<IFieldProperty> GetClassProps(Type myType, object value) {
            string lnlClass = LnlClass.GetLnlClass(myType);
            // The cache is keyed by the class name LnlClass returns for the type, and it is
            // static, so it is shared across contexts.
            if (OAContext.OaClassProperties.TryGetValue(lnlClass, out List<IFieldProperty> fieldProperties)) {
                return fieldProperties;
            } else {
                // Dropdown values are looked up by their own DropdownClassName, which needs the
                // instance; with a null value, as ReadJson passes, that name is null.
                if (myType != typeof(OpenAccessValueMappedProperty)) {
                    _Context.CacheClassProperties(myType);
                    if (OAContext.OaClassProperties.TryGetValue(lnlClass, out List<IFieldProperty> newFieldProperties)) {
                        return newFieldProperties;
                    }
                } else {
                    return _Context.GetClassProperties((value as OpenAccessValueMappedProperty)?.DropdownClassName);
                }
            }
            // When nothing is found, the empty list makes the custom-field passes do nothing.
            return new List<IFieldProperty>();
        }

        private string GetPropName(PropertyInfo prop) {
            var jsonProp = prop.GetCustomAttribute<JsonPropertyAttribute>();
            if (jsonProp != null) {
                // A JsonProperty attribute without an explicit name falls back to the CLR name.
                return jsonProp.PropertyName ?? prop.Name;
            }
            return prop.Name;
        }
    }
}
