/*
 * Turns a dictionary of hardware event fields into a typed event. The constructor copies each
 * entry into the public property whose name matches it, ignoring case, and converts the value by
 * that property's type. It then builds an Lnl_Alarm from the parsed alarm fields. The IEvent
 * members are views over the raw snake_case properties: Description and EventText share
 * alarm_name, Id and SerialNumber share serial_number, and every time member is derived from
 * timestamp. The original dictionary is kept, and GetLnlTypeFromEvent checks its keys to choose an
 * Lnl event type.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    public class OaHardwareEvent : IHardwareEvent, IEvent
    {

        #region Properties
        public string associated_text { get; set; }
        public string business_event_class { get; set; }
        public string domain { get; set; }
        public string event_parameter { get; set; }
        public int event_subtype { get; set; }
        public int event_type { get; set; }
        public int initiating_Event_id { get; set; }
        public int segment_id { get; set; }
        public string source { get; set; }
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC; Time, UtcTime and TimezoneOffset are all
        /// computed from this single value.
        /// </summary>
        public long timestamp { get; set; }
        public string version { get; set; }

        public int controller_id { get; set; }
        public int controller_segment_id { get; set; }
        public string controller_name { get; set; }
        public int device_id { get; set; }
        public string device_name { get; set; }
        public int device_type { get; set; }
        public string event_parameter_description { get; set; }
        public string event_source_name { get; set; }
        public int controller_time_zone_id { get; set; }
        /// <summary>
        /// Backing value for both Id and SerialNumber, so setting either one changes the other.
        /// </summary>
        public int serial_number { get; set; }
        public int subdevice_id { get; set; }
        public DateTime timestamp_processed { get; set; }
        public bool access_granted_entry_made { get; set; }
        public string area_apb_name { get; set; }
        public int area_apb_id { get; set; }
        public int area_entering_id { get; set; }
        public string area_entering_name { get; set; }
        public int area_exiting_id { get; set; }
        public string area_exiting_name { get; set; }
        public long badge_id { get; set; }
        public string badge_id_str { get; set; }
        public string badge_extended_id { get; set; }
        public int badge_issue_code { get; set; }
        public int badge_key { get; set; }
        public string badge_key_str { get; set; }

        public string badge_status_name { get; set; }
        public string badge_type_name { get; set; }
        public string cardholder_first_name { get; set; }
        public int cardholder_key { get; set; }
        public string cardholder_last_name { get; set; }
        #endregion

        #region IEvent Interface Implementation
        /// <summary>
        /// Reads and writes alarm_name, as EventText does; PacsAlarm got its own copy at
        /// construction, so later changes made here do not reach it.
        /// </summary>
        public string Description
        {
            get
            {
                return this.alarm_name;
            }

            set
            {
                this.alarm_name = value;
            }
        }

        public DateTime Time
        {
            get
            {
                // Converts the UTC instant to the machine's local zone; with timestamp 0 in a
                // UTC+1 zone, this reads 01:00 on the epoch day.
                return this.UtcTime.ToLocalTime();
            }

            set
            {
                // Converts to UTC first, so a Local or Unspecified value is treated as local time;
                // Convert.ToInt64 rounds any fractional milliseconds.
                timestamp = Convert.ToInt64((value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
            }
        }

        public DateTime UtcTime 
        { 
            get
            {
                // Adds the stored milliseconds to the Unix epoch, so timestamp 90000 gives
                // 00:01:30 UTC.
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(this.timestamp);
            } 
            set
            {
                // The subtraction ignores DateTimeKind, so the caller must pass a UTC value; a
                // local value would be stored shifted by the local offset.
                timestamp = Convert.ToInt64((value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
            }
        }

        public string TimezoneOffset
        {
            // Uses the offset in force at the event's own instant, so daylight saving is applied
            // event by event; a UTC-5 offset yields "-300".
            get
            {
                // These two datetimes result in a diff that is the timezoneoffset
                // in minutes
                return (this.Time - this.UtcTime).TotalMinutes.ToString();
            }
        }

        /// <summary>
        /// Uses the same field as SerialNumber, and because the constructor matches names without
        /// regard to case, an "id" key also writes serial_number.
        /// </summary>
        public int Id
        {
            get
            {
                return this.serial_number;
            }
            private set
            {
                serial_number = value;
            }
        }

        public int DeviceId
        {
            get
            {
                return device_id;
            }

            private set
            {
                device_id = value;
            }
        }

        public string PanelId
        {
            get
            {
                return controller_id.ToString();
            }

            set
            {
                // Convert.ToInt32 turns null into 0 and throws FormatException on non-numeric text
                // such as "A1".
                controller_id = Convert.ToInt32(value);
            }
        }

        public int SecondaryDeviceId
        {
            get
            {
                return subdevice_id;
            }

            set
            {
                subdevice_id = value;
            }
        }

        public int SegmentId
        {
            get
            {
                return segment_id;
            }

            private set
            {

                segment_id = value;
            }
        }

        public int SerialNumber
        {
            get
            {
                return serial_number;
            }

            private set
            {
                serial_number = value;
            }
        }

        public int Type
        {
            get
            {
                return event_type;
            }

            private set
            {
                event_type = value;
            }
        }

        public int SubType
        {
            get
            {
                return event_subtype;
            }

            private set
            {
                event_subtype = value;
            }
        }

        public IEventType PacsEventTypeObject { get; set; }

        public string EventUId
        {
            get
            {
                // Joins the panel and serial number, so controller_id 5 and serial_number 42 give
                // "5:42"; the setter always throws.
                return string.Format("{0}:{1}", PanelId, SerialNumber); 
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public string DeviceUId
        {
            get
            {
                // controller_id 5, device_id 3 and subdevice_id 0 give "5:3:0".
                return string.Format("{0}:{1}:{2}", PanelId, DeviceId, SecondaryDeviceId);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// String view of the integer DeviceId for IEvent; the setter parses with Convert.ToInt32,
        /// so null becomes 0 and non-numeric text throws.
        /// </summary>
        string IEvent.DeviceId
        {
            get
            {
                return DeviceId.ToString();
            }

            set
            {
                DeviceId = Convert.ToInt32(value);
            }
        }

        string IEvent.SecondaryDeviceId
        {
            get
            {
                return SecondaryDeviceId.ToString();
            }

            set
            {
                SecondaryDeviceId = Convert.ToInt32(value);
            }
        }

        public string EventTypeId
        {
            get
            {
                return event_type.ToString();
            }

            set
            {
                event_type = Convert.ToInt32(value);
            }
        }

        public string EventSubTypeId
        {
            get
            {
                return event_subtype.ToString();
            }

            set
            {
                event_subtype = Convert.ToInt32(value);
            }
        }
        public DeviceStatus CommunicationStatus
        {
            get
            {
                // Reports no status, whatever the event holds.
                return DeviceStatus.NonStatusRelated;
            }
        }

        public IDictionary<string, object> EventProperties { get; set; }

        public string EventText
        {
            get
            {
                // Only the name "Generic Event", matched ignoring case, falls back to
                // associated_text, and only when that text is non-empty; for example, "generic
                // event" with associated_text "Door held" returns "Door held".
                if ("Generic Event".Equals(alarm_name, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(associated_text))
                        return this.associated_text;
                    else
                        return this.alarm_name;
                }
                else
                {
                    return this.alarm_name;
                }
            }

            set
            {
                // Writes alarm_name, so Description changes with it.
                alarm_name = value;
            }
        }

        public string GetBaseQuery()
        {
            // Passes the call to the shared OAContext instance and uses nothing from this event.
            return OAContext.OaInstance.GetBaseEventQueryString();
        }

        public IEventSubtypeDefinition PacsEventSubTypeObject { get; set; }

        public IAlarm PacsAlarm { get; set; }
        #endregion

        public int alarm_id { get; set; }
        public string alarm_name { get; set; }
        public int alarm_priority { get; set; }
        public bool alarm_display_alarm { get; set; }
        public bool alarm_visual_notification { get; set; }
        public bool alarm_print_alarm { get; set; }
        public bool alarm_must_acknowledge { get; set; }
        public bool alarm_do_not_delete_on_acknowledge { get; set; }
        public bool alarm_display_map { get; set; }
        public bool alarm_active_alarm { get; set; }
        public bool alarm_change_response { get; set; }
        public bool alarm_login_required_for_acknowledge { get; set; }
        public bool alarm_video_verify { get; set; }
        public bool alarm_show_cardholder { get; set; }
        public bool alarm_must_mark_in_progress { get; set; }
        public bool alarm_aggregate_alarm { get; set; }

        #region Constructors
        /// <summary>
        /// Keys with no matching property are ignored, yet the whole dictionary is kept in
        /// EventProperties.
        /// </summary>
        public OaHardwareEvent(IDictionary<string, object> eventProperties)
        {
            this.EventProperties = eventProperties;

            foreach(string key in eventProperties.Keys)
            {
                // The lookup ignores case and covers the public IEvent members too, so keys such
                // as "description" or "id" write through to alarm_name or serial_number; when two
                // keys reach the same field, the key enumerated last wins.
                var propInfo = typeof(OaHardwareEvent).GetProperty(key, System.Reflection.BindingFlags.FlattenHierarchy | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance);
                if (propInfo != null)
                {
                    TypeCode typeCode = System.Type.GetTypeCode(propInfo.PropertyType);

                    var value = eventProperties[key];
                    try
                    {
                        switch (typeCode)
                        {
                            case TypeCode.Int32:
                                 {
                                    int result = 0;
                                    // A missing, null or non-numeric value leaves result at 0
                                    // rather than raising an error; for example, "12a" stores 0.
                                    int.TryParse(value?.ToString(), out result);

                                    propInfo.SetValue(this, result);
                                    break;
                                 }
                            case TypeCode.DateTime:
                                {
                                    // Convert.ToInt64 accepts numbers or numeric strings and gives
                                    // 0 for null before FromAmqpTime receives the value.
                                    propInfo.SetValue(this, OaConverters.FromAmqpTime(Convert.ToInt64(value)));
                                    break;
                                }
                            default:
                                // Handles string, bool and long fields; a target with no setter,
                                // such as TimezoneOffset, or a setter that throws, such as
                                // EventUId, fails here and reaches the catch.
                                propInfo.SetValue(this, Convert.ChangeType(value, typeCode));
                                break;
                        }
                    }
                    catch(Exception ex)
                    {
                        // Failures are logged key by key and the loop continues, so that property
                        // keeps its default or any earlier value.
                        AccessControlContext.log.Error(string.Format("Error converting property value for property: [{0}] value: [{1}]", key, value), ex);
                    }
                }
            }

            // Built after the loop so that it sees the parsed alarm fields; any that were missing
            // give 0, null or false.
            PacsAlarm = new Lnl_Alarm
            {
                Id = alarm_id,
                Description = alarm_name,
                Priority = alarm_priority,
                IsActive = alarm_active_alarm,
                MustAcknowledge = alarm_must_acknowledge
            };
        }

        #endregion

        #region Methods
        internal System.Type GetLnlTypeFromEvent()
        {
            // Tests the raw keys, not the parsed values, so a badge key whose value is null still
            // selects an access event; badge keys take precedence over status_count.
            if (this.EventProperties.ContainsKey("badge_id_str") || this.EventProperties.ContainsKey("badge_id"))
            {
                return typeof(Lnl_AccessEvent);
            }
            else if (this.EventProperties.ContainsKey("status_count"))
            {
                return typeof(Lnl_StatusChangeEvent);
            }
            return typeof(Lnl_SecurityEvent);
        }
        #endregion
    }
}
