/*
 * Converts OpenAccess objects to and from JSON by reflecting over public properties and using a
 * per-class field list cached in OAContext.OaClassProperties, keyed by LnlClass.GetLnlClass(type).
 * Reading sets each JSON property on the same-named property, turns dropdown values into
 * OpenAccessValueMappedProperty by integer ID, and hands unknown names to user-defined objects.
 * Writing walks the class field list, optionally narrowed by FieldsToSerialize, skips
 * ReadOnlyField properties, and writes dropdowns as IDs, dates with offsets and missing values as
 * null or 0. GetJSONCompliantValue separately flattens single values such as enums and dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace GardaVia.LnlOpenAccess
{
	public class OaJsonConverter : JsonConverter
	{
		/// <summary>
		/// The types given at construction; CanConvert accepts these and their subclasses.
		/// </summary>
		private readonly Type[] _types;

		/// <summary>
		/// Field names to write; null or empty means every field in the class list, and names are
		/// compared ignoring case.
		/// </summary>
		internal List<string> FieldsToSerialize { get; set; }

		/// <summary>
		/// Used by WriteJson to cache a class's properties or fetch a dropdown class's field list.
		/// </summary>
		public OAContext OaContext { get; set; }

		public OaJsonConverter(OAContext context, params Type[] types)
		{
			this._types = types;
			this.OaContext = context;
		}
        public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
        {
            AccessControlContext.log.Debug("JSON ReadJson(): Type Name=" + type.Name);
            // Passing true lets a non-public parameterless constructor be used.
            object target = Activator.CreateInstance(type, true);
            PropertyInfo[] properties = type.GetProperties();
            // Unlike WriteJson, this indexes the cache directly, with no CacheClassProperties step
            // first.
            List<IFieldProperty> classPropertyList = OAContext.OaClassProperties[LnlClass.GetLnlClass(type)];
            OpenAccessUserDefinedObject userDefinedObject = null;
            if (target is OpenAccessUserDefinedObject)
            {
                userDefinedObject = (OpenAccessUserDefinedObject)target;
                // User-defined objects get the class field list before any values are set on them.
                userDefinedObject.FieldProperties = classPropertyList;
            }
            JObject jObject = JObject.Load(reader);
            foreach (JProperty jProp in jObject.Properties())
            {
                if (jProp != null)
                {
                    AccessControlContext.log.Debug($"JSON Deserialize(): jProp.Name={jProp.Name}, jProp.Value={jProp.Value}");
                    // Names must match exactly, including case, unlike the case-insensitive lookup
                    // in WriteJson.
                    PropertyInfo property = (from t in properties
                                             where t.Name == jProp.Name
                                             select t).FirstOrDefault();
                    try
                    {
                        if (property != null)
                        {
                            // A dropdown arrives as a bare integer, e.g. 3, and becomes an
                            // OpenAccessValueMappedProperty with ID 3.
                            if (property.PropertyType == typeof(OpenAccessValueMappedProperty))
                            {
                                property.SetValue(target, new OpenAccessValueMappedProperty
                                {
                                    ID = jProp.Value.ToObject<int>()
                                }, null);
                                continue;
                            }
                            property.SetValue(target, jProp.Value.ToObject(property.PropertyType), null);
                            continue;
                        }
                        else if (userDefinedObject != null)
                        {
                            // Names with no matching CLR property go to the user-defined store;
                            // for other objects they are dropped.
                            userDefinedObject.SetUserDefinedProperty(jProp.Name, jProp.Value, true);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed conversion skips only this property, so the returned object may
                        // be partly filled.
                        AccessControlContext.log.Error("Exception Occured", e);
                    }
                }
            }
            return target;
        }
        /// <summary>
        /// Emits only fields known to the class property list, filtered by FieldsToSerialize when
        /// that list is non-empty; an exception outside a single field is logged and thrown to the
        /// caller.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object obj, JsonSerializer serializer)
        {
            try
            {
                JObject jObject = new JObject();
                Type type = obj.GetType();
                PropertyInfo[] properties = type.GetProperties();
                // Starts empty, so if no field list is found an empty JSON object is written.
                List<IFieldProperty> classPropertyList = new List<IFieldProperty>();
                // The field list comes from the cache, from caching the type and retrying, or, for
                // a value-mapped property, from its DropdownClassName.
                if (OAContext.OaClassProperties.ContainsKey(LnlClass.GetLnlClass(type)))
                {
                    classPropertyList = OAContext.OaClassProperties[LnlClass.GetLnlClass(type)];
                }
                else if (type != typeof(OpenAccessValueMappedProperty))
                {
                    this.OaContext.CacheClassProperties(type);
                    if (OAContext.OaClassProperties.ContainsKey(LnlClass.GetLnlClass(type)))
                    {
                        classPropertyList = OAContext.OaClassProperties[LnlClass.GetLnlClass(type)];
                    }
                }
                else
                {
                    // Reached only when the type is exactly OpenAccessValueMappedProperty, so the
                    // cast holds.
                    classPropertyList = this.OaContext.GetClassProperties(((OpenAccessValueMappedProperty)obj).DropdownClassName);
                }
                foreach (IFieldProperty property in classPropertyList)
                {
                    // E.g. FieldsToSerialize ["firstname"] keeps a field named FIRSTNAME and drops
                    // the rest.
                    if (this.FieldsToSerialize == null || !this.FieldsToSerialize.Any() || this.FieldsToSerialize.Any(f => string.Equals(f, property.PropertyName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        object value = null;
                        bool isDropdown = false;
                        try
                        {
                            PropertyInfo propertyInfo = (from x in properties
                                                         where x.Name.Equals(property.PropertyName, StringComparison.InvariantCultureIgnoreCase)
                                                         select x).FirstOrDefault();
                            // Fields marked ReadOnlyField are never written, even when listed in
                            // FieldsToSerialize.
                            if (propertyInfo != null && propertyInfo.CustomAttributes.Any(c => c.AttributeType == typeof(ReadOnlyField)))
                            {
                                continue;
                            }
                            if (null != propertyInfo)
                            {
                                value = propertyInfo.GetValue(obj, null);
                                // A property counts as a dropdown when it is declared as
                                // OpenAccessValueMappedProperty or IValueMappedProperty.
                                isDropdown = (propertyInfo.PropertyType == typeof(OpenAccessValueMappedProperty) || propertyInfo.PropertyType == typeof(IValueMappedProperty));
                            }
                            else
                            {
                                // A field with no CLR property is read from the user-defined
                                // store; on other objects it is left out entirely, not even
                                // written as null.
                                OpenAccessUserDefinedObject userDefinedObject = obj as OpenAccessUserDefinedObject;
                                if (userDefinedObject == null)
                                {
                                    continue;
                                }
                                isDropdown = userDefinedObject.IsPropertyDropdown(property.PropertyName);
                                value = userDefinedObject.GetUserDefinedProperty(property.PropertyName);
                            }
                            if (value != null)
                            {
                                if (isDropdown)
                                {
                                    // Dropdowns are written as their integer ID only.
                                    jObject.Add(property.PropertyName, JToken.FromObject(((OpenAccessValueMappedProperty)value).ID));
                                }
                                else if (property.PropertyType.ToString() == "datetime (string)")
                                {
                                    // Date fields are re-emitted with a UTC offset, e.g.
                                    // 2024-03-01T08:00:00+02:00 (a DateTime keeps its kind, so a UTC
                                    // one gives +00:00); an unparseable value throws and only this
                                    // field is skipped by the catch below.
                                    if (value is DateTime date || DateTime.TryParse(value.ToString(), out date))
                                    {
                                        value = (date.ToString("yyyy-MM-ddTHH:mm:sszzz") ?? "");
                                    }
                                    else
                                    {
                                        throw new Exception("Error parsing '" + value.ToString() + "' to a DateTime");
                                    }
                                    jObject.Add(property.PropertyName, JToken.FromObject(value));
                                }
                                else
                                {
                                    jObject.Add(property.PropertyName, JToken.FromObject(value));
                                }
                            }
                            else if (isDropdown)
                            {
                                // An unset dropdown is written as 0, while any other unset field
                                // becomes JSON null.
                                jObject.Add(property.PropertyName, 0);
                            }
                            else
                            {
                                jObject.Add(property.PropertyName, JValue.CreateNull());
                            }
                        }
                        catch (Exception e)
                        {
                            // Only this field is left out; the remaining fields are still written.
                            AccessControlContext.log.Error($"JSON Serialize: prop.Name={property.PropertyName}, propVal={value}", e);
                        }
                    }
                }
                // Nothing reaches the writer until every field has been collected.
                jObject.WriteTo(writer);
            }
            catch (Exception e)
            {
                AccessControlContext.log.Error("Exception Occured.", e);
                // Errors outside a single field are logged and rethrown with their stack intact.
                throw;
            }
        }
        /// <summary>
        /// Flattens one value into a JSON-friendly scalar: enums become ints, dropdowns their ID,
        /// dictionaries JSON text, and dates JSON strings in UTC.
        /// </summary>
        public object GetJSONCompliantValue(object paramValue)
		{
			if (paramValue == null)
			{
				return null;
			}
			object compliantValue = paramValue;
			Type type = paramValue.GetType();
			if (type.IsEnum)
			{
				// An enum becomes its underlying number, so a member declared as 2 gives 2.
				compliantValue = Convert.ToInt32(paramValue);
			}
			else if (type == typeof(DateTime?))
			{
				DateTime? dateTime = (DateTime?)paramValue;
				compliantValue = ((dateTime != null) ? JsonConvert.SerializeObject(dateTime.Value, Formatting.None, new JsonSerializerSettings
				{
					DateTimeZoneHandling = DateTimeZoneHandling.Utc
				}) : null);
			}
			else if (type == typeof(DateTime))
			{
				// Dates are converted to UTC, and the result keeps the JSON quote characters: a
				// local 08:00 at UTC+2 comes back as the quoted text 06:00 with a trailing Z.
				compliantValue = JsonConvert.SerializeObject(paramValue, Formatting.None, new JsonSerializerSettings
				{
					DateTimeZoneHandling = DateTimeZoneHandling.Utc
				});
			}
			else if (type == typeof(OpenAccessValueMappedProperty))
			{
				compliantValue = ((OpenAccessValueMappedProperty)paramValue).ID;
			}
			else if (type == typeof(Dictionary<string, string>))
			{
				// A string dictionary is returned as its JSON text, not as an object.
				compliantValue = JsonConvert.SerializeObject(paramValue);
			}
			// Values of any other type are returned unchanged.
			return compliantValue;
		}

		public override bool CanConvert(Type objectType)
		{
			// IsSubclassOf is false for interfaces, so an interface in _types matches only itself.
			return _types.Any(t => objectType.IsSubclassOf(t) || t == objectType);
		}
	}
}
