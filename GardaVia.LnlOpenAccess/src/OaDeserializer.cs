/*
 * Turns OpenAccess JSON responses into typed objects by reflection. Parse tells a paged list,
 * whose item_list entries go through ParseList, apart from a single object; both paths end in
 * ParseSingle. ParseSingle creates the target type, or the class mapped to an interface, and
 * assigns each JSON field to a matching property, recursing into nested types. Unmatched fields go
 * to user-defined storage, and value-mapped fields are resolved against the class property cache
 * in OAContext, which is rebuilt on a miss. ParseProperties separately reads property descriptions
 * into OpenAccessProperty objects; most per-item and per-field failures are logged and skipped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Linq;
using GardaVia.PacsCmn.Attributes;
using GardaVia.PacsCmn;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Web;
using GardaVia.LnlOpenAccess.CardholderQuery;

namespace GardaVia.LnlOpenAccess
{
    public static class OaDeserializer
    {
        /// <summary>
        /// One logger shared by all methods, named after this class.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Each item_list entry is parsed on its own. An entry that fails, including one that is
        /// not a JSON object, is logged and left out, so the result can be shorter than item_list.
        /// </summary>
        public static List<T> ParseList<T>(JObject jsonObj) where T : class
        {
            var list = new List<T>();
            foreach (var item in jsonObj.GetValue("item_list"))
            {
                try
                {
                    T tItem = ParseSingle<T>(item as JObject);
                    list.Add(tItem);
                }
                catch (Exception ex)
                {
                    log.Error($"Error parsing single object from list. Object value: {item}.", ex);
                }
            }
            return list;
        }
        /// <summary>
        /// Takes a JSON string, parses it to an object of type T
        /// </summary>
        public static OpenAccessResultSet<T> Parse<T>(string jsonStr) where T : class
        {
            OpenAccessResultSet<T> item = new OpenAccessResultSet<T>();
            try
            {
                //First try deserializing to see if this is a list of items
                var jsonObj = JObject.Parse(jsonStr);
                // The presence of item_list is the only test for a list response; any other object
                // is parsed as a single item.
                bool isList = jsonObj.GetValue("item_list") != null;

                if (isList)
                {
                    var itemList = ParseList<T>(jsonObj);
                    // Missing metadata gets fixed defaults: -1 for count, page size and total
                    // pages, and 1 for page number. total_items falls back to the number of
                    // successfully parsed items, so three parseable items and no total_items
                    // report 3.
                    item.count = jsonObj.GetValue("count")?.ToObject<int>() ?? -1;
                    item.page_number = jsonObj.GetValue("page_number")?.ToObject<int>() ?? 1;
                    item.page_size = jsonObj.GetValue("page_size")?.ToObject<int>() ?? -1;
                    item.total_items = jsonObj.GetValue("total_items")?.ToObject<int>() ?? itemList.Count;
                    item.total_pages = jsonObj.GetValue("total_pages")?.ToObject<int>() ?? -1;

                    //Attempt to find an LNL class name... if we don't find one, just fall back to the class name itself
                    if (jsonObj.GetValue("type_name") != null)
                    {
                        item.type_name = jsonObj.GetValue("type_name")?.ToObject<string>();
                    }
                    else
                    {
                        item.type_name = GardaVia.PacsCmn.Attributes.LnlClass.GetLnlClass(typeof(T));
                    }

                    item.item_list = itemList;
                }
                else
                {
                    // A single object is still returned as a one-item list, with the paging fields
                    // left as OpenAccessResultSet initialises them.
                    item.item_list = new List<T>() { ParseSingle<T>(jsonObj) };
                }

            }
            catch (Exception ex)
            {
                // Only errors that escape ParseList and ParseSingle reach here, such as malformed
                // JSON; the raw JSON goes into both the log and the rethrown exception message.
                string message = "Error parsing response value. Value: " + jsonStr + ".";
                log.Error(message, ex);
                throw new Exception(message, ex);
            }
            return item;

        }


        private static T ParseSingle<T>(JObject obj) where T : class
        {
            return (T)ParseSingle(typeof(T), obj);
        }

        /// <summary>
        /// Builds one object from a JSON object through Activator.CreateInstance, so the target or
        /// mapped class needs a public parameterless constructor.
        /// </summary>
        private static object ParseSingle(Type returnType, JObject obj)
        {

            object item;

            //If this is an interface, find the implementation class and instantiate it
            if (returnType.IsInterface)
            {
                // The LnlClass name used for cache lookups below is still computed from the
                // requested type, not from the concrete class.
                Type concreteType = OaClassMapper.GetPacsInterfaceImplementationType(returnType);
                item = Activator.CreateInstance(concreteType);
            }
            else
            {
                item = Activator.CreateInstance(returnType);
            }

            var lnlClassName = GardaVia.PacsCmn.Attributes.LnlClass.GetLnlClass(returnType);

            //First check if this is a user defined type. If so, we need to go one level deeper
            if (obj.Property("property_value_map") != null)
            {
                // Fields are then read only from inside the property_value_map wrapper (the shape
                // OaInstance models); the outer fields such as type_name are ignored.
                obj = obj.Property("property_value_map").Value as JObject;
            }

            foreach (var propNode in obj.Properties())
            {

                var propName = propNode.Name;
                JToken propVal = propNode.Value;


                // Fields whose text form is empty, which covers empty strings and JSON null, are
                // skipped and the property keeps its default.
                if (propVal != null && !string.IsNullOrEmpty(propVal.ToString()))
                {
                    //Get Property
                    PropertyInfo propInfo = null;
                    try
                    {
                        // Lookup is first by property name ignoring case, then by an ApiField
                        // whose Name equals the JSON field exactly. If several properties carry
                        // that ApiField name, SingleOrDefault throws, the error is logged and the
                        // field is treated as unknown.
                        propInfo = item.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase);

                        if (propInfo == null)
                        {
                            propInfo = item.GetType().GetProperties().SingleOrDefault(prop =>
                            {
                                return prop.GetCustomAttributes(typeof(ApiField), true).Any(ca => ((ApiField)ca).Name == propName);
                            });
                        }

                    }
                    catch (Exception ex)
                    {
                        log.Error("Error getting property " + propName + " of type " + item.GetType().Name, ex);
                    }

                    //If not found, create a new user defined property
                    if (propInfo == null)
                    {
                        // User-defined objects store an unknown field directly. Other types with a
                        // FieldProperties property get an OpenAccessProperty appended, the list
                        // being created on first use. Anything else is only logged at Info level.
                        try
                        {


                            if (item is OpenAccessUserDefinedObject uoa)
                            {
                                uoa.SetUserDefinedProperty(propName, propVal, true);
                            }
                            else
                            {
                                PropertyInfo fpProp = item.GetType().GetProperty("FieldProperties");
                                if (fpProp != null)
                                {
                                    object v = fpProp.GetValue(item);
                                    if (v == null)
                                    {
                                        fpProp.SetValue(item, new List<IFieldProperty>() {
                                        new OpenAccessProperty()
                                        {
                                            PropertyName = propName,
                                            Value = propVal
                                        }}
                                        );
                                    }
                                    else
                                    {
                                        ((IList)v).Add(new OpenAccessProperty()
                                        {
                                            PropertyName = propName,
                                            Value = propVal
                                        });
                                        fpProp.SetValue(item, v);
                                    }
                                }
                                else
                                {
                                    log.Info($"Unable to set unknown property [{propName}] with value [{propVal}] on class [{lnlClassName}]");
                                }
                            }
                        }
                        catch (Exception)
                        {

                            // Failures while storing an unknown field are swallowed without
                            // logging, and the loop moves to the next field.
                            continue;
                        }
                        continue;
                    }

                    // typeCode stays DBNull unless the final branch runs, so errors from the enum,
                    // mapped, binary and nested branches are logged with DBNull as the type.
                    TypeCode typeCode = TypeCode.DBNull;
                    try
                    {
                        if (propInfo.PropertyType.IsEnum)
                        {
                            // Enum values are parsed from the token's string form, ignoring case.
                            object enumVal = Enum.Parse(propInfo.PropertyType, (string)propVal, true);
                            propInfo.SetValue(item, enumVal);
                        }
                        else if (propInfo.PropertyType == typeof(OpenAccessValueMappedProperty))
                        {
                            // If no cached property matches the field name, First throws and the
                            // catch below logs it, leaving the property unset.
                            var prop = OAContext.OaClassProperties[lnlClassName].First(p => p.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase));

                            if (prop.PossibleValues == null)
                            {
                                log.Warn($"Dropdown [{propInfo.Name}] not found. Skipping.");
                                continue;
                            }

                            //Check to see if we have the mapping in the cache... if not force it to
                            if (!prop.PossibleValues.ContainsKey((int)propVal))
                            {
                                // A miss triggers one rebuild of the cached properties for the
                                // requested type and one retry. If the value is still absent, the
                                // field is skipped.
                                log.Debug($"Value {propVal} not found in cache for property {propName}. Rebuilding cache.");
                                OAContext.OaInstance.CacheClassProperties(returnType);
                                //Try again
                                prop = OAContext.OaClassProperties[lnlClassName].First(p => p.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase));
                                if (!prop.PossibleValues.ContainsKey((int)propVal))
                                {
                                    log.Error($"Unable to map value for field [{propName}] with value [{propVal}] even after cache rebuild. Skipping property.");
                                    continue;
                                }
                            }
                            // Both the numeric ID and its display text from PossibleValues are
                            // stored; value 2 with an entry for key 2 gets that entry's text as
                            // Name.
                            var vmp = new OpenAccessValueMappedProperty()
                            {
                                ID = (int)propVal,
                                Name = prop.PossibleValues[(int)propVal]
                            };
                            propInfo.SetValue(item, vmp);
                        }
                        else if (propInfo.PropertyType == typeof(byte[]))
                        {
                            // Binary fields are expected as an object whose data member holds
                            // Base64 text, which is decoded into the byte array.
                            var val = (string)((JObject)propVal).GetValue("data");
                            propInfo.SetValue(item, Convert.FromBase64String(val));
                        }
                        else if (propInfo.PropertyType.IsAssignableFrom(typeof(IValueMappedProperty)))
                        {
                            // This branch matches properties declared as IValueMappedProperty or
                            // object and stores only the ID, without a name lookup. The concrete
                            // OpenAccessValueMappedProperty type is caught by the branch above
                            // first.
                            var vmp = new OpenAccessValueMappedProperty()
                            {
                                ID = (int)propVal
                            };
                            propInfo.SetValue(item, vmp);
                        }
                        else if (Attribute.IsDefined(propInfo, typeof(GardaVia.LnlOpenAccess.CardholderQuery.SubDeserializerAttribute)))
                        {
                            // For collection properties the element type is the single generic
                            // argument, so the property must be a generic collection with exactly
                            // one type parameter.
                            Type childType = propInfo.IsNonStringEnumerable() ? propInfo.PropertyType.GetGenericArguments().Single() : propInfo.PropertyType;

                            //If this is an array, instantiate the array
                            if (propInfo.IsNonStringEnumerable())
                            {
                                // A collection field that is not a JSON array leaves the property
                                // unset. Array entries that are not objects are skipped, and each
                                // object entry is parsed recursively into a new List of the
                                // element type.
                                if (propVal.Type == JTokenType.Array)
                                {
                                    var jArr = (JArray)propVal;
                                    Type listType = typeof(List<>).MakeGenericType(childType);
                                    var list = Activator.CreateInstance(listType) as IList;
                                    foreach (JObject jobj in jArr.Children<JObject>())
                                    {
                                        var child = ParseSingle(childType, jobj);
                                        list.Add(child);
                                    }
                                    propInfo.SetValue(item, list);
                                }
                            }
                            else
                            {
                                // A single nested object is parsed recursively with the property's
                                // own type, which may itself be an interface mapped to a class.
                                var child = ParseSingle(childType, (JObject)propVal);
                                propInfo.SetValue(item, child);
                            }
                        }
                        else
                        {
                            // Nullable types are unwrapped first, so an int? property is converted
                            // as Int32.
                            typeCode = Type.GetTypeCode(propInfo.PropertyType.GetUnderlyingType());
                            switch (typeCode)
                            {
                                case TypeCode.DateTime:
                                    // Dates and strings are HTML-decoded first, so "&amp;" becomes
                                    // "&"; DateTime.Parse then reads the text using the current
                                    // culture.
                                    string dateStr = System.Web.HttpUtility.HtmlDecode(propVal.ToString());
                                    propInfo.SetValue(item, DateTime.Parse(dateStr), null);
                                    break;
                                case TypeCode.String:
                                    propInfo.SetValue(item, System.Web.HttpUtility.HtmlDecode(propVal.ToString()));
                                    break;
                                default:
                                    // Any other type goes through Convert.ChangeType on the token.
                                    // A value that cannot be converted is logged, and the property
                                    // keeps its default.
                                    propInfo.SetValue(item, Convert.ChangeType(propVal, typeCode), null);
                                    break;
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        log.Error($"Unable to convert property {propName} to type {typeCode}. Value: [{propVal}]", ex);
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Reads the properties array of a class description into one OpenAccessProperty per
        /// element. A response without that array throws ArgumentNullException, while a failing
        /// field is only logged. Each element is added to the result even when some of its fields
        /// failed.
        /// </summary>
        public static List<IFieldProperty> ParseProperties(string jStr)
        {
            //Container for value
            var ret = new List<IFieldProperty>();

            JObject jObj = JObject.Parse(jStr);
            if (jObj.Property("properties") == null)
            {
                throw new ArgumentNullException("properties");
            }
            JArray plist = (JArray)jObj.Property("properties").Value;

            foreach (JObject propNode in plist)
            {
                OpenAccessProperty prop = new OpenAccessProperty();

                foreach (var node in propNode.Properties())
                {
                    string propName = node.Name;
                    JToken propVal = node.Value;

                    TypeCode typeCode = TypeCode.DBNull;
                    try
                    {
                        // Same lookup as ParseSingle: name ignoring case first, then ApiField
                        // name. Fields with no match are silently ignored.
                        PropertyInfo propInfo = prop.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                        if (propInfo == null)
                        {
                            propInfo = prop.GetType().GetProperties().SingleOrDefault(a =>
                            {
                                return a.GetCustomAttributes(typeof(ApiField), true).Any(ca => ((ApiField)ca).Name == propName);
                            });

                            if (propInfo == null)
                            {
                                continue;
                            }
                        }

                        // Checks run in a fixed order: display attributes, enums, possible_values
                        // by field name, then plain conversion. Unlike ParseSingle, no HTML
                        // decoding and no empty-value skipping happen here.
                        if (propInfo.PropertyType.GetUnderlyingType() == typeof(DisplayAttributes))
                        {
                            var display = ParseSingle<DisplayAttributes>((JObject)node.Value);
                            propInfo.SetValue(prop, display);
                            continue;
                        }

                        else if (propInfo.PropertyType.IsEnum)
                        {
                            object enumVal = Enum.Parse(propInfo.PropertyType, (string)propVal, true);
                            propInfo.SetValue(prop, enumVal);
                            continue;
                        }

                        else if (propName == "possible_values")
                        {
                            var pv = ParsePossibleValues((JObject)propVal);
                            propInfo.SetValue(prop, pv);
                            continue;
                        }

                        typeCode = Type.GetTypeCode(propInfo.PropertyType.GetUnderlyingType());
                        propInfo.SetValue(prop, Convert.ChangeType(propVal, typeCode));
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Unable to convert property {propName} to type {typeCode}. Value: [{propVal}]", ex);
                    }

                }
                ret.Add(prop);
            }
            return ret;
        }

        /// <summary>
        /// Converts an object with integer-string keys into a dictionary, so {"1":"A","2":"B"}
        /// gives 1 to "A" and 2 to "B". A non-numeric key throws; ParseProperties logs that error
        /// and leaves PossibleValues unset.
        /// </summary>
        private static Dictionary<int, string> ParsePossibleValues(JObject value)
        {
            var ret = new Dictionary<int, string>();
            foreach (KeyValuePair<string, JToken> kv in value)
            {
                ret.Add(Convert.ToInt32(kv.Key), (string)kv.Value);
            }
            return ret;
        }

        /// <summary>
        /// Returns the T of Nullable&lt;T&gt; and any other type unchanged, so type checks and
        /// conversions see the value type.
        /// </summary>
        private static Type GetUnderlyingType(this Type source)
        {
            if (source.IsGenericType && source.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return Nullable.GetUnderlyingType(source);
            }
            return source;
        }
    }
}
