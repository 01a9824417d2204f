/*
 * Builds a typed change record from a software event dictionary. The value of
 * software_event_operation_type must parse as a SoftwareEventType. Only the new and old T
 * instances the operation needs are created. object_id and an epoch-millisecond timestamp are read
 * next, and each non-null new_ or old_ entry is copied into the matching instance through
 * SetUserDefinedProperty.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaVia.LnlOpenAccess
{
    public class SoftwareEvent<T> where T : OpenAccessUserDefinedObject
    {
        public static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public T PreviousInstance { get; set; }
        public T TargetInstance { get; set; }
        public SoftwareEventType EventType { get; set; }
        public string AffectedObjectId { get; set; }
        public DateTime TimeStamp { get; set; }

        public SoftwareEvent(Dictionary<string, object> inObj)
        {
            // A missing key throws InvalidCastException, marking the dictionary as some other kind
            // of event.
            if (!inObj.ContainsKey("software_event_operation_type"))
            {
                throw new InvalidCastException("Event is not a software event (does not contain key 'software_event_operation_type').");
            }

            SoftwareEventType result;
            // Enum.TryParse matches names case-sensitively and also accepts numeric strings,
            // including values outside the defined members.
            if (Enum.TryParse(inObj["software_event_operation_type"].ToString(), out result) == true)
            {
                EventType = result;
            }
            else
            {
                throw new ArgumentOutOfRangeException(string.Format("Software Event Type {0} not supported.", inObj["software_event_operation_type"]));
            }

            // Instance creation compares the raw string, so "Delete" yields only PreviousInstance,
            // "Add" only TargetInstance, and any other accepted value, numeric forms included,
            // yields both.
            if (inObj["software_event_operation_type"].ToString() != "Delete")
            {
                TargetInstance = Activator.CreateInstance<T>();
            }

            if (inObj["software_event_operation_type"].ToString() != "Add")
            {
                PreviousInstance = Activator.CreateInstance<T>();
            }

            // The object_id and timestamp keys must be present or the indexer throws
            // KeyNotFoundException; a non-numeric timestamp leaves TimeStamp at its default.
            AffectedObjectId = inObj["object_id"].ToString();

            long epoch;
            if (Int64.TryParse(inObj["timestamp"].ToString(), out epoch) == true)
            {
                TimeStamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(epoch);
            }

            foreach (string prop in inObj.Keys.Where(k => k.StartsWith("new_") | k.StartsWith("old_")))
            {
                if (inObj[prop] != null)
                {
                    // Both prefixes are four characters long, so "new_Name" maps to "Name" on
                    // TargetInstance and "old_Name" maps to "Name" on PreviousInstance.
                    var propName = prop.Substring(4);
                    var propInfo = typeof(T).GetProperty(propName, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                    // An ArgumentOutOfRangeException is dropped without logging and any other
                    // exception is logged; in both cases the remaining keys are still processed.
                    try
                    {
                        if (prop.StartsWith("new_"))
                        {
                            if (TargetInstance != null)
                            {
                                TargetInstance.SetUserDefinedProperty(propName, inObj[prop], true);
                            }
                        }
                        else if (prop.StartsWith("old_"))
                        {
                            if (PreviousInstance != null)
                            {
                                PreviousInstance.SetUserDefinedProperty(propName, inObj[prop], true);
                            }
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    catch(Exception ex)
                    {
                        log.Error(string.Format("Error parsing property: {0} value: {1}", propName, inObj[prop]), ex);
                    }
                }
            }
        }
    }
}
