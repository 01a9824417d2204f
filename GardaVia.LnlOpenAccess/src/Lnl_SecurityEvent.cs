/*
 * Builds the common security event from an OaHardwareEvent and exposes it through IEvent. Integer
 * IDs are stored natively, and explicit IEvent string properties convert them to and from text.
 * The type, subtype and alarm objects are kept only when they are the Lnl_ types. Subclasses must
 * pass an OaHardwareEvent, as there is no parameterless constructor.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_SecurityEvent")]
    [LnlHardwareEvent]
    public class Lnl_SecurityEvent : Lnl_Event, IEvent
    {
        public int Id { get; set; }
        public int DeviceId { get; set; }
        public int PanelId { get; set; }
        public int SecondaryDeviceId { get; set; }
        public int SegmentID { get; set; }
        public int SerialNumber { get; set; }
        public Lnl_Alarm Alarm { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        public Lnl_EventType EventTypeObject { get; set; }
        public Lnl_EventSubtypeDefinition EventSubTypeObject { get; set; }

        public Lnl_SecurityEvent(OaHardwareEvent inEvent)
        {
            this.EventText = inEvent.EventText;
            // timestamp is milliseconds since the Unix epoch, so Time has Kind Utc; a value of
            // 1500 lands one and a half seconds past it.
            this.Time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(inEvent.timestamp);
            this.Id = inEvent.Id;
            this.DeviceId = inEvent.DeviceId;
            this.Description = inEvent.Description;
            PanelId = Convert.ToInt32(inEvent.PanelId);
            SecondaryDeviceId = inEvent.SecondaryDeviceId;
            SegmentID = inEvent.SegmentId;
            SerialNumber = inEvent.SerialNumber;
            // The as-casts give null instead of throwing when the source object is another
            // implementation.
            Alarm = inEvent.PacsAlarm as Lnl_Alarm;
            Type = inEvent.Type;
            SubType = inEvent.SubType;
            EventTypeObject = inEvent.PacsEventTypeObject as Lnl_EventType;
            EventSubTypeObject = inEvent.PacsEventSubTypeObject as Lnl_EventSubtypeDefinition;
        }

        public string EventUId
        {
            get => $"{PanelId}:{SerialNumber}";
            set { }
        }

        public string DeviceUId
        {
            get
            {
                string deviceUId = PanelId.ToString();
                // Device 0 is left out, so panel 12 with device 0 gives "12" and with device 3
                // gives "12;3". This uses a semicolon, unlike the colons in Lnl_LoggedEvent.
                if (DeviceId != 0)
                    deviceUId = deviceUId + ";" + DeviceId.ToString();
                return deviceUId;
            }
            set {}
        }

        public string EventText { get; set; }

        /// <summary>
        /// Because the constructor sets a Utc Time, the getter returns it unchanged; the setter
        /// stores the value as given, without conversion.
        /// </summary>
        public DateTime UtcTime { get => Time.ToUniversalTime(); set { Time = value; } }

        public string TimezoneOffset
        {
            // Gives the offset of this machine's local zone at the current moment, not at the
            // event's time.
            get => TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes.ToString();
        }

        public IAlarm PacsAlarm 
        { 
            get => Alarm; 
            set => Alarm = value as Lnl_Alarm; 
        }

        public string EventTypeId 
        { 
            get => Type.ToString(); 
            set => Type = Convert.ToInt32(value); 
        }

        public string EventSubTypeId 
        { 
            get => SubType.ToString(); 
            set => SubType = Convert.ToInt32(value); 
        }

        public IEventType PacsEventTypeObject 
        { 
            get => EventTypeObject; 
            set => EventTypeObject = value as Lnl_EventType; 
        }

        public IEventSubtypeDefinition PacsEventSubTypeObject 
        { 
            get => EventSubTypeObject; 
            set => EventSubTypeObject = value as Lnl_EventSubtypeDefinition; 
        }

        /// <summary>
        /// These are explicit string views of the integer IDs; setting non-numeric text throws
        /// FormatException.
        /// </summary>
        string IEvent.DeviceId 
        { 
            get => DeviceId.ToString(); 
            set => DeviceId = System.Convert.ToInt32(value); 
        }

        string IEvent.PanelId 
        { 
            get => PanelId.ToString(); 
            set => PanelId = Convert.ToInt32(value); 
        }

        string IEvent.SecondaryDeviceId 
        { 
            get => SecondaryDeviceId.ToString(); 
            set => SecondaryDeviceId = Convert.ToInt32(value); 
        }
    }
}
