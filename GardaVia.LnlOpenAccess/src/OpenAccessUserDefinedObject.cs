/*
 * Gives an OpenAccess object two kinds of properties: ones declared on its .NET type, reached by
 * reflection, and dynamic field properties held per object in FieldProperties. Each public method
 * here first calls ValidatePropertyCache, which on first use fills FieldProperties with a JSON
 * deep copy of the class-wide list in OAContext.OaClassProperties, building that cache if the
 * class is missing. SetUserDefinedProperty turns an incoming value (JSON token, string, number or
 * null) into either a plain value or an ID/name pair for dropdown fields. Along the way it may
 * recache and, for plain strings, add a new dropdown entry on the server. It then writes the
 * matching reflected property as well. The getters read the reflected property first and fall back
 * to the per-object field copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace GardaVia.LnlOpenAccess
{
    [Serializable]
    public class OpenAccessUserDefinedObject : OpenAccessBaseObject
    {
        #region Constructor(s)

        /// <summary>
        /// Leaves FieldProperties unset; it is filled lazily by ValidatePropertyCache on the first
        /// property call.
        /// </summary>
        public OpenAccessUserDefinedObject()
        {
        }

        /// <summary>
        /// Deep-copies by a JSON round trip, so later changes to this object's values or
        /// PossibleValues do not reach the shared class cache; every item comes back as an
        /// OpenAccessProperty, whatever concrete type went in.
        /// </summary>
        private List<IFieldProperty> CloneFieldProperties(List<IFieldProperty> inProps)
        {
            var oList = new List<IFieldProperty>();
            string serProps = JsonConvert.SerializeObject(inProps);
            oList.AddRange(
                JsonConvert.DeserializeObject<List<OpenAccessProperty>>(serProps));
            return oList;
        }
        // set a property that is dropdownmapped
        public void SetUserDefinedProperty(string propName, object objVal, bool? addIfNotFound = true)
        {
            // FieldProperties must be filled before the existence check and lookups below.
            ValidatePropertyCache();

            string className = LnlClass.GetLnlClass(GetType());
            // A name passes if it matches a field property or a declared property, compared
            // without case; e.g. "status" matches "STATUS".
            if (!FieldProperties.Exists(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase)) && // properties that have a corresponding field property and do not have this generic methods
                !GetType().GetProperties().Any(p => p.Name.Equals(propName, StringComparison.InvariantCultureIgnoreCase)))  // properties that exist in the this type (have their own generic methods)
                // ignore case b/c many API properties are uppercase
            {
                throw new ArgumentOutOfRangeException("Field [" + propName + "] does not exist on class [" + className +
                                                      "].");
            }

            // get and prepare the OA dropdown property
            IFieldProperty valFp =
                FieldProperties.Where(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

            // Always created, but only stored when the field turns out to be a dropdown.
            var mappedProp = new OpenAccessValueMappedProperty();

            // are we dealing with a simple dropdown, if so, try to find the ID:name mapping.
            int id = -1;
            string nameVal = string.Empty;
            // A field counts as a dropdown when it has a PossibleValues map of id to display name.
            if (valFp != null && valFp.PossibleValues != null)
            {
                // A null value clears the dropdown: id 0 with an empty name.
                if (objVal == null)
                {
                    // empty/blank was given. so the dropdown should also be this way
                    id = 0;
                    nameVal = string.Empty;
                }
                else if (objVal is JToken && (((JToken) objVal).Type == JTokenType.Integer))
                {
                    id = ((JToken) objVal).ToObject<int>();
                    // An unknown id may be new on the server, so the class cache is rebuilt and
                    // this field's map is replaced with a copy of the refreshed one.
                    if (!valFp.PossibleValues.ContainsKey(id))
                    {
                        OAContext.OaInstance.CacheClassProperties(GetType());
                        // Copies the refreshed map, so this object's entries stay separate from
                        // the shared cache.
                        valFp.PossibleValues = new Dictionary<int, string>(OAContext.OaClassProperties[className].First(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase)).PossibleValues);
                        valFp =
                            FieldProperties.Where(
                                    fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                                .First();
                    }
                    // If the id is still unknown after the recache, the indexer throws
                    // KeyNotFoundException.
                    nameVal = valFp.PossibleValues[id];
                }
                else if (objVal is JToken && (((JToken) objVal).Type == JTokenType.String))
                {
                    // HTML entities are decoded before lookup, e.g. "R&amp;D" becomes "R&D";
                    // matching in this branch is case-sensitive, unlike the plain string branch.
                    nameVal = HttpUtility.HtmlDecode(((JToken) objVal).ToObject<string>());
                    if (!valFp.PossibleValues.ContainsValue(nameVal))
                    {
                        OAContext.OaInstance.CacheClassProperties(GetType());
                        valFp.PossibleValues = new Dictionary<int, string>(OAContext.OaClassProperties[className].First(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase)).PossibleValues);
                        valFp =
                            FieldProperties.Where(
                                    fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                                .First();
                    }
                    // A name still absent after the recache is an error, as in the plain string
                    // branch below. An empty name keeps id 0, the id used for a blank value.
                    if (nameVal != string.Empty && !valFp.PossibleValues.ContainsValue(nameVal))
                    {
                        throw new ArgumentOutOfRangeException("Dropdown " + className + ".[" + propName + "] did NOT contain [" + nameVal +
                                                          "] after a recache");
                    }
                    // For an empty name that is not in the map, FirstOrDefault yields a default
                    // pair whose Key is 0.
                    id = valFp.PossibleValues.FirstOrDefault(pv => pv.Value.Equals(nameVal)).Key;
                }
                else if (objVal is string)
                {
                    // Plain strings are matched without case, e.g. "active" finds an entry
                    // "Active".
                    nameVal = objVal as string;
                    if (valFp.PossibleValues.Any(v => v.Value.Equals(nameVal, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        id =
                            valFp.PossibleValues.Where(
                                    d => d.Value.Equals(nameVal, StringComparison.InvariantCultureIgnoreCase))
                                .Select(k => k.Key)
                                .FirstOrDefault();
                    }
                    else
                    {
                        // Reaching this else means the name was not found, so this recache always
                        // runs.
                        if (!valFp.PossibleValues.Any(v => v.Value.Equals(nameVal, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            log.Debug("Dropdown for " + className + ".[" + propName + "] doesn't contain [" + nameVal + "]. Re-caching before adding.");
                            OAContext.OaInstance.CacheClassProperties(GetType());
                            valFp.PossibleValues = new Dictionary<int, string>(OAContext.OaClassProperties[className].First(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase)).PossibleValues);
                            valFp = FieldProperties.First(fp =>
                                fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase));
                        }

                        // True means the recache found the name; an add happens only when it is
                        // still false.
                        var doIAdd = valFp.PossibleValues.Any(v => v.Value.Equals(nameVal, StringComparison.InvariantCultureIgnoreCase));

                        // A null addIfNotFound counts as false here, so a missing name then
                        // throws.
                        if ( addIfNotFound.GetValueOrDefault() && doIAdd == false)
                        {
                            log.Debug("Recache of " + className + ".[" + propName + "] didn't contain [" + nameVal + "]. Adding.");

                            var valmap = new OpenAccessValueMappedProperty();
                            valmap.Name = nameVal;
                            // The server-side dropdown class is named from the property; e.g.
                            // propName "DEPT" gives "Lnl_DEPT", while badge STATUS and TYPE use
                            // fixed names.
                            if (className.Equals("Lnl_Badge") && propName.Equals("STATUS", StringComparison.InvariantCultureIgnoreCase))
                            {
                                valmap.DropdownClassName = "Lnl_BadgeStatus";
                            }
                            else if (className.Equals("Lnl_Badge") && propName.Equals("TYPE", StringComparison.InvariantCultureIgnoreCase))
                            {
                                valmap.DropdownClassName = "Lnl_BadgeType";
                            }
                            else
                            {
                                valmap.DropdownClassName = "Lnl_" + propName;
                            }
                            // A null ID leaves the server to assign one on insert.
                            valmap.ID = null;

                            // Creates the new dropdown entry on the server; the returned object
                            // carries the assigned ID.
                            valmap = OAContext.OaInstance.AddInstance<OpenAccessValueMappedProperty>(valmap);

                            if (valmap != null && valmap.ID != null)
                            {
                                log.Debug(string.Format("Added [{0}] (id={1}) to [{2}]. Updating internal cache...", valmap.Name, valmap.ID.Value, propName));

                                // Dictionary.Add throws on a duplicate key, and the name check
                                // keeps a repeated name from being added twice.
                                if (!valFp.PossibleValues.Any(v => v.Value.Equals(nameVal, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    valFp.PossibleValues.Add(valmap.ID.Value, valmap.Name);
                                }
                                // The shared class cache gets the new entry too, so objects made
                                // later find it without a recache.
                                if (OAContext.OaClassProperties[className].Any(p => p.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    // Patching the shared cache here means objects created later
                                    // see the entry without another recache.
                                    OAContext.OaClassProperties[className]
                                        .FirstOrDefault(p => p.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                                        .PossibleValues.Add(valmap.ID.Value, valmap.Name);
                                }
                            }

                            id = valmap.ID.Value;
                        }
                        else
                        {
                            if ( !doIAdd )
                            {
                                throw new ArgumentOutOfRangeException("Dropdown " + className + ".[" + propName + "] did NOT contain [" + nameVal +
                                                                  "] after a recache");
                            }

                            // if we did a recache and the nameVal is found just set the ID and don't add it
                            log.Debug("Recache of " + className + ".[" + propName + "] did contain [" + nameVal + "]. Setting ID.");
                            // Uses the case-insensitive match so an entry differing only in case
                            // is reused.
                            id =
                                valFp.PossibleValues.Where(
                                    d => d.Value.Equals(nameVal, StringComparison.InvariantCultureIgnoreCase))
                                    .Select(k => k.Key)
                                    .FirstOrDefault();
                        }

                    }
                }
                else if (Int32.TryParse(objVal.ToString(), out id))
                {
                    if (!valFp.PossibleValues.ContainsKey(id))
                    {
                        OAContext.OaInstance.CacheClassProperties(GetType());
                        valFp.PossibleValues = new Dictionary<int, string>(OAContext.OaClassProperties[className].First(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase)).PossibleValues);
                        valFp =
                            FieldProperties.Where(
                                    fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                                .First();
                    }
                    // As with JSON integers, an id missing after the recache makes the indexer
                    // throw KeyNotFoundException.
                    nameVal = valFp.PossibleValues[id];
                }
                // The resolved ID/name pair becomes the field value; the same object is written to
                // the reflected property further down.
                mappedProp.ID = id;
                mappedProp.Name = nameVal;
                valFp.Value = mappedProp;
                valFp.AddIfNotFound = addIfNotFound.Value;
            }
            else // should hit here now for type JToken Bool
            {
                // Non-dropdown JSON tokens are stored as their native .NET types, so getters later
                // see int, bool or DateTime rather than text.
                if (valFp != null && (objVal is JToken))
                {
                    switch (((JToken) objVal).Type)
                    {
                        case JTokenType.String:
                            // JSON strings are HTML-decoded, as in the dropdown branch.
                            valFp.Value = HttpUtility.HtmlDecode(((JToken) objVal).Value<string>());
                            break;
                        case JTokenType.Integer:
                            valFp.Value = ((JToken) objVal).Value<int>();
                            break;
                        // Dates go through text and DateTime.Parse, which uses the current
                        // culture.
                        case JTokenType.Date:
                            string sVal = HttpUtility.HtmlDecode(((JToken) objVal).Value<string>());
                            valFp.Value = DateTime.Parse(sVal);
                            break;
                        case JTokenType.Boolean:
                            valFp.Value = ((JToken) objVal).Value<bool>();
                            break;
                        // Other token types such as floats or arrays leave the field value
                        // unchanged and only log an error.
                        default:
                            AccessControlContext.log.Error("Unable to determine type of JSON property [" + propName +
                                                           "]. Property unable to be set on " + className + ".");
                            break;
                    }
                }
                else if (valFp != null && objVal != null)
                {
                    // Non-JSON values are stored as their text form.
                    valFp.Value = objVal.ToString();
                }
                else if (valFp != null && objVal == null)
                {
                    valFp.Value = null;
                }
            }

            // The declared property is also written, so typed access and field access agree.
            var prop = GetType()
                .GetProperties()
                .Where(p => p.Name.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault();
            if ( prop != null )
            {
                // Only non-dropdown values go through type conversion; dropdowns take mappedProp
                // as is.
                if (valFp == null || (valFp.PossibleValues == null) )
                {
                    // not a valid value, it's a simple property not a dropdown
                    var t = prop.PropertyType;

                    // Unwraps Nullable<T> to T so a nullable int is converted as Int32.
                    if (t.IsGenericType)
                    {
                        t = t.GetGenericArguments()[0];
                    }

                    // This only logs; execution goes on into the conversion, where for Int32 and
                    // Int64 a null becomes 0 because TryParse fails.
                    if (objVal == null && t.IsValueType)
                    {
                        log.Error("Property [" + propName + "] is a value type and cannot be set to null.");
                    }
                    else if (objVal == null)
                    {
                        prop.SetValue(this, null);
                        return;
                    }

                    var typeCode = Type.GetTypeCode(t);

                    try
                    {
                        switch (typeCode)
                        {
                            case TypeCode.Int32:
                                int iVal = 0;
                                // Unparsable text yields 0, e.g. "abc" sets the property to 0.
                                int.TryParse(objVal != null ? objVal.ToString() : null, out iVal);
                                prop.SetValue(this, iVal);
                                break;

                            case TypeCode.Int64:
                                long iLongVal = 0;
                                long.TryParse(objVal != null ? objVal.ToString() : null, out iLongVal);
                                prop.SetValue(this, iLongVal);
                                break;

						    default:
                                if (typeCode == TypeCode.DateTime)
                                {
                                    if ( objVal == null )
                                    {
                                        prop.SetValue(this, null);
                                    }
                                    // Whole numbers are taken as AMQP timestamps and converted by
                                    // OaConverters.FromAmqpTime; other text is parsed as a date;
                                    // text that is neither leaves the property unchanged.
                                    long lVal = 0;
                                    DateTime dVal;
                                    if (Int64.TryParse(objVal.ToString(), out lVal))
                                    {
                                        prop.SetValue(this, OaConverters.FromAmqpTime(lVal));
                                    }
                                    else if (DateTime.TryParse(objVal.ToString(), out dVal))
                                    {
                                        prop.SetValue(this, dVal);
                                    }
                                }
                                else
                                {
                                    // Remaining type codes use Convert.ChangeType, e.g. "true" to
                                    // Boolean or "2.5" to Double.
                                    prop.SetValue(this, Convert.ChangeType(objVal, typeCode));
                                }
                                break;
                        }
                    }
                    catch (ArgumentException aex)
                    {
                        // An Int64 written to a dropdown-typed property is logged at debug level;
                        // other ArgumentExceptions end here without a log entry.
                        if (aex.Message.Contains("Object of type 'System.Int64' cannot be converted to type 'GardaVia.LnlOpenAccess.OpenAccessValueMappedProperty'."))
                            AccessControlContext.log.Debug("invalid dropdown property skipped.");
                    }
                    catch (Exception ex)
                    {
                        // Any other conversion failure is logged with the name and value, and the
                        // property keeps its old value.
                        AccessControlContext.log.Error(
                            string.Format("Error converting property value for property: [{0}] value: [{1}]",
                                propName, objVal), ex);
                    }
                }
                else if (valFp != null && valFp.PossibleValues != null && mappedProp != null)
                {
                    // Dropdown properties receive the same ID/name object stored on the field.
                    prop.SetValue(this, mappedProp);
                }
            }
        }

        /// <summary>
        /// Runs at most one successful fill per object: once FieldProperties is set it returns at
        /// once. If a fill fails, the error is logged, FieldProperties stays null, and the next
        /// call tries again.
        /// </summary>
        protected void ValidatePropertyCache()
        {
            if (FieldProperties != null)
                return;
            try
            {
                string className = LnlClass.GetLnlClass(GetType());
                try
                {
                    // Builds the shared cache for this class only when OAContext has no entry for
                    // it yet.
                    if (!OAContext.OaClassProperties.ContainsKey(className))
                    {
                        Type t = GetType();
                        log.Debug("Re-caching class properties because OAContext does not have a cache. type: [" + t.Name + "]");
                        OAContext.OaInstance.CacheClassProperties(t);
                    }
                    // Each object gets its own copy, so values set on one object are not seen by
                    // others of the same class.
                    FieldProperties = CloneFieldProperties(OAContext.OaClassProperties[className]);
                }
                catch (Exception e)
                {
                    log.Error(
                        "Error cloning field properties for " + className + " to new object of " +
                        GetType().Name, e);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error getting className", ex);
            }
        }

/// <summary>
/// Untyped read; same result as GetPropertyValue.
/// </summary>
public        virtual object GetUserDefinedProperty(string propName)
        {
            ValidatePropertyCache();
            return GetPropertyValue(propName);
        }

        /// <summary>
        /// Static logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the declared property's value when non-null; a null or missing declared property
        /// falls back to the field value.
        /// </summary>
        public virtual object GetPropertyValue(string propName)
        {
            ValidatePropertyCache();

            PropertyInfo prop =
                GetType()
                    .GetProperties()
                    .Where(p => p.Name.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();
            object val = prop?.GetValue(this);

            if (val == null)
            {
                // A name with no field definition either gives null.
                IFieldProperty field =
                    FieldProperties.Where(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))?.FirstOrDefault();
                if (field == null)
                    return null;
                val = field.Value;
            }
            return val;
        }

        /// <summary>
        /// Typed read that converts the stored value to T or throws InvalidCastException; a name
        /// found in neither place throws ArgumentOutOfRangeException.
        /// </summary>
        public virtual T GetUserDefinedProperty<T>(string propName)
        {
            ValidatePropertyCache();
            // FlattenHierarchy with IgnoreCase lets inherited public properties match regardless
            // of case.
            PropertyInfo prop =
                GetType()
                    .GetProperty(propName,
                        BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.FlattenHierarchy);
            if (prop != null)
            {
                object value = (prop == null ? null : prop.GetValue(this));
                if (value == null)
                    return default(T);

                // bool? type. trickery to determine all forms of bool types
                if ((prop.PropertyType == typeof (bool) || Nullable.GetUnderlyingType(prop.PropertyType) == typeof (bool)) )
                {
                    if (typeof (T) == typeof (string))
                    {
                        // Booleans asked for as string come back lowercase, "true" or "false".
                        return (T) (object) ((bool) value).ToString().ToLower();
                    }
                    // An unboxing cast: for T other than bool or bool? this throws
                    // InvalidCastException.
                    return (T) value;
                }

                // test if value is assignable to T and return it if so
                if (typeof (T).IsAssignableFrom(value.GetType()))
                {
                    return ((T) value);
                }
                // check for dropdowns and return names if requested
                else if (typeof (T) == typeof (string) && prop.PropertyType == typeof (OpenAccessValueMappedProperty))
                {
                    return (T) (object) ((OpenAccessValueMappedProperty) value).Name;
                }
                    // check string requestion and facilitate known object->string requests
                else if (typeof (T) == typeof (string) && value != null)
                {
                    // DateTime values use the round-trip "O" format so they parse back without
                    // loss.
                    if (prop.PropertyType == typeof (DateTime)) {
                        return (T) (object) ((DateTime) value).ToString ("O");
                    }
                    return (T) (object) value.ToString();
                }
                else if (typeof (T) == typeof (string))
                {
                    return default(T);
                }
                else
                {
                    throw new InvalidCastException("Value [" + value.ToString() + "] can not be cast as type " +
                                                   typeof (T).Name);
                }
            }
            else
            {
                // Field properties cover names the .NET type does not declare.
                IFieldProperty field =
                    FieldProperties.FirstOrDefault(p => String.Equals(p.PropertyName, propName, StringComparison.InvariantCultureIgnoreCase));
                if (field != null)
                {
                    if (field.Value == null)
                    {
                        return default(T);
                    }
                    else if (typeof(T) == typeof(DateTime) || (typeof(T) == typeof(DateTime?)))
                    {
                        // a date set from a JSON date token is already a DateTime; a date returned as
                        // string gets a custom parse to make it .NET friendly
                        return (T)(object)(field.Value is DateTime ? (DateTime)field.Value : DateTime.Parse((string)field.Value));
                    }
                    // test if value is assignable to T and return it if so
                    else if (typeof (T).IsAssignableFrom(field.Value.GetType()))
                    {
                        return (T) field.Value;
                    }
                    else if (typeof (T) == typeof (string) && field.PossibleValues != null &&
                             field.PossibleValues.Any())
                    {
                        return (T) (object) ((OpenAccessValueMappedProperty) field.Value).Name;
                    }
                    else if (typeof (T) == typeof (string)) // check string requestion and facilitate known object->string requests
                    {
                        if (field.Value == null)
                        {
                            return default(T);
                        }
                        else if (field.PropertyType.ToString().Contains("datetime")) {
                            return (T)(object)((DateTime)field.Value).ToString("O");
                        }
                        return (T) (object) field.Value.ToString();
                    }
                    else
                    {
                        throw new InvalidCastException("Value [" + field.Value.ToString() + "] can not be cast as type " +
                                                       typeof (T).Name);
                    }
                }
            }

            // Reached when the name is neither a declared property nor a field property.
            throw new ArgumentOutOfRangeException("Property [" + propName + "] to found");
        }

        /// <summary>
        /// A declared property is a dropdown only if its type is OpenAccessValueMappedProperty;
        /// otherwise a field with any PossibleValues map, even an empty one, counts. Unknown names
        /// give false.
        /// </summary>
        public virtual bool IsPropertyDropdown(string propName)
        {
            ValidatePropertyCache();
            var prop =
                GetType()
                    .GetProperties()
                    .Where(p => p.Name.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

            if (prop != null)
            {
                if (prop.PropertyType == typeof(OpenAccessValueMappedProperty))
                {
                    return true;
                }
                return false;
            }

            IFieldProperty field =
                FieldProperties.Where(fp => fp.PropertyName.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

            if (field == null)
                return false;

            return (field.PossibleValues != null);
        }

        #endregion

        /// <summary>
        /// Appends each field property that has no matching declared property, one per line, e.g.
        /// "\t[DEPT] = [Sales]", after the base text; declared properties are left to the base
        /// ToString.
        /// </summary>
        public override string ToString()
        {
            ValidatePropertyCache();
            string toStr = base.ToString();
            // get any properties in the dynamic property list that are not in the class
            foreach (IFieldProperty p in FieldProperties)
            {
                // if property doesn't exist on the class, it's beyond the normal properties of the object. add to string
                if (!GetType()
                    .GetProperties()
                    .Any(dp => dp.Name.Equals(p.PropertyName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    toStr += $"\t[{p.PropertyName}] = [{p.Value}] {Environment.NewLine}";
                }
            }
            return toStr;
        }
    }
}
