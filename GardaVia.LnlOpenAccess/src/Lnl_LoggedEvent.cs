/*
 * Represents an event read back from the event log as an IHardwareEvent. The numeric Type and
 * SubType back the string EventTypeId and EventSubTypeId, which in turn drive the type objects,
 * CommunicationStatus and the Pacs views. Several setters for derived values discard their input.
 * GetCardholder and GetBadge query OAContext.OaInstance by PersonId and CardNumber.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using GardaVia.Attributes;
using System;
using System.Linq;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_LoggedEvent")]
    public class Lnl_LoggedEvent : OpenAccessBaseObject, IHardwareEvent
    {
        public AccessResults AccessResult { get; set; }
        public int AssetId { get; set; }
        public bool CardholderEntered { get; set; }
        public long CardNumber { get; set; }
        public bool Duress { get; set; }
        public string Description { get; set; }
        public string ExtendedId { get; set; }
        public int IssueCode { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// Carries the ApiField name "Time"; nothing in this class parses it into Time.
        /// </summary>
        [ApiField("Time")]
        public string DateTimeString { get; set; }
        /// <summary>
        /// Derived from Time: a Time of Kind Local or Unspecified is converted from the local zone,
        /// and a Utc one is returned as is. The setter discards its value.
        /// </summary>
        public DateTime UtcTime { get { return Time.ToUniversalTime(); } set { } }
        public int Id { get; set; }
        [ApiDataQueryField(Name = "DeviceId", DataType = typeof(int))]
        public string DeviceId { get; set; }
        [ApiDataQueryField(Name = "PanelId", DataType = typeof(int))]
        public string PanelId { get; set; }
        public int PersonId { get; set; }
        public string SecondaryDeviceId { get; set; }
        public int SegmentId { get; set; }
        public int SerialNumber { get; set; }
        [ApiDataQueryField(Name = "EventText")]
        public string EventText { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
        /// <summary>
        /// Each read builds a fresh object holding only Id, parsed from EventTypeId. The setters
        /// discard assignments, so PacsEventTypeObject's setter only performs its cast, which
        /// throws for any other IEventType implementation.
        /// </summary>
        public Lnl_EventType EventTypeObject { get { return new Lnl_EventType() { Id = Convert.ToInt32(EventTypeId) }; } set { } }
        public Lnl_EventSubtypeDefinition EventSubTypeObject { get { return new Lnl_EventSubtypeDefinition() { Id = Convert.ToInt32(EventSubTypeId) }; } set { } }
        public IEventType PacsEventTypeObject { get { return EventTypeObject; } set { EventTypeObject = (Lnl_EventType)value; } }
        public IEventSubtypeDefinition PacsEventSubTypeObject { get { return EventSubTypeObject; } set { EventSubTypeObject = (Lnl_EventSubtypeDefinition)value; } }
        /// <summary>
        /// Converts by enum member name, so the current AccessResults name must also exist in
        /// PacsAccessResults or Enum.Parse throws.
        /// </summary>
        public PacsAccessResults PacsAccessResult { get { return (PacsAccessResults) Enum.Parse(typeof(PacsAccessResults), AccessResult.ToString()); } }


        public Lnl_Cardholder GetCardholder()
        {
            return OAContext.OaInstance.ExecuteQuery<Lnl_Cardholder>(c => c.ID == PersonId).FirstOrDefault();
        }

        public Lnl_Badge GetBadge()
        {
            // Looks up the badge's ID field against CardNumber.
            return OAContext.OaInstance.ExecuteQuery<Lnl_Badge>(b => b.ID == CardNumber).FirstOrDefault();
        }
        public string TimezoneOffset
        {
            // Minutes between Time and UtcTime. This is 0 when Time is Utc, while a Local Time in
            // a zone five hours behind UTC gives "-300".
            get { return (Time - UtcTime).TotalMinutes.ToString(); }
        }
        public DeviceStatus CommunicationStatus
        {
            get
            {
                if (EventTypeId == "4" && EventSubTypeId == "76")
                    return DeviceStatus.Online; // Panel is fully online and able to fully communicate up to PACS server
                else if (EventTypeId == "4" && EventSubTypeId == "77")
                    return DeviceStatus.Offline; // Panel has disconnected communication to PACS server 
                else
                    return DeviceStatus.NonStatusRelated; // No panel comm event was found
            }
        }

        public string EventUId
        {
            // Joins panel and serial number with a colon, so PanelId "12" and SerialNumber 4501
            // give "12:4501".
            get => $"{PanelId}:{SerialNumber}";
            set { }
        }

        public string DeviceUId
        {
            // All three parts always appear even when empty, so PanelId "12", DeviceId "3" and a
            // null SecondaryDeviceId give "12:3:".
            get => $"{PanelId}:{DeviceId}:{SecondaryDeviceId}";
            set { }
        }

        public IAlarm PacsAlarm 
        { 
            get => null; 
            set { } 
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
    }

}
