/*
 * Presents a hardware event from the server as a set of generic event properties. Nearly all of
 * them read and write fields of the nested EventCauseDso record, so EventCauseDSO must be assigned
 * before any of them is used, or they throw NullReferenceException. Identifiers the server does
 * not supply, such as panel, secondary device and event type, return an empty string or null and
 * discard what is assigned to them. CCureId, declared alongside, models the composite identifier
 * that CCureBaseObject reads from the *id JSON member.
 */
using System;
using GardaVia.PacsCmn;
using Newtonsoft.Json;

namespace GardaVia.CCure
{
    public class CCureHardwareEvent
    {
        public EventCauseDso EventCauseDSO { get; set; }
        public string EventCauseType { get; set; }

        public DeviceStatus CommunicationStatus
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string EventUId
        {
            get { return EventCauseDSO.EventGUID; }
            set { EventCauseDSO.EventGUID = value; }
        }

        /// <summary>
        /// Exposes the cause record's ObjectID as text. The setter parses with Convert.ToInt32, so
        /// "17" stores 17 and a null string stores 0. A non-numeric string throws FormatException,
        /// and a number outside the 32-bit range throws OverflowException.
        /// </summary>
        public string DeviceUId
        {
            get { return EventCauseDSO.ObjectID.ToString(); }
            set { EventCauseDSO.ObjectID = Convert.ToInt32(value); }
        }

        /// <summary>
        /// DeviceId is an alias routed through DeviceUId, so it shares the same parsing rules and
        /// backing field.
        /// </summary>
        public string DeviceId
        {
            get { return DeviceUId; }
            set { DeviceUId = value; }
        }

        public string PanelId
        {
            get { return string.Empty; }
            set { /*do nothing for CCure */  }
        }

        public string SecondaryDeviceId
        {
            get { return string.Empty; }
            set { /*do nothing for CCure */  }
        }

        public string Description
        {
            get { return EventCauseDSO.EventName; }
            set { EventCauseDSO.EventName = value; }
        }

        public string EventText
        {
            get { return EventCauseDSO.ActiveText; }
            set { EventCauseDSO.ActiveText = value; }
        }

        public DateTime Time
        {
            get { return EventCauseDSO.CauseDateTime; }
            set { EventCauseDSO.CauseDateTime = value; }
        }

        /// <summary>
        /// Time and UtcTime read and write the same CauseDateTime without any conversion, and
        /// TimezoneOffset is fixed at "0", so both report one identical value.
        /// </summary>
        public DateTime UtcTime
        {
            get { return EventCauseDSO.CauseDateTime; }
            set { EventCauseDSO.CauseDateTime = value; }
        }

        public string TimezoneOffset
        {
            get { return "0"; }
        }

        public IAlarm PacsAlarm
        {
            get
            {
                return null;
            }
            set { }
        }

        public string EventTypeId
        {
            get { return string.Empty /* CCure does not have event type*/; }
            set { /*do nothing for CCure*/ }
        }

        public string EventSubTypeId
        {
            get { return string.Empty /* CCure does not have event subtype*/; }
            set { /*do nothing for CCure*/ }
        }

        public IEventType PacsEventTypeObject
        {
            get { return null; /* CCure does not have event type*/ }
            set { /*do nothing for CCure*/ }
        }

        public IEventSubtypeDefinition PacsEventSubTypeObject
        {
            get { return null; /* CCure does not have event subtype*/; }
            set { /*do nothing for CCure*/ }
        }

        /// <summary>
        /// The cause record derives from CCureBaseObject, so it also carries ObjectID, UdfValues
        /// and the name-based accessors.
        /// </summary>
        public class EventCauseDso : CCureBaseObject
        {
            public string AcknowledgedByGUID { get; set; }
            public Int64 PartitionID { get; set; }
            public string ClearedByGUID { get; set; }
            public Int64 HandledState { get; set; }
            public string IncidentGUID { get; set; }
            public bool EventBreakthrough { get; set; }
            public bool Acknowledged { get; set; }
            public bool IsActive { get; set; }
            public string CauseType { get; set; }
            public string CauseGUID { get; set; }
            public string EventGUID { get; set; }
            public DateTime CauseDateTime { get; set; }
            public string EventName { get; set; }
            public string ActiveText { get; set; }
            public string Instructions { get; set; }
            public Int64 Priority { get; set; }
            public string CauseName { get; set; }
            public string XmlMessage { get; set; }
            public string WebServiceIPs { get; set; }
            public string WebServiceMachineName { get; set; }
        }
    }
    public class CCureId
    {
        /// <summary>
        /// These JSON members start with an underscore and are mapped explicitly. Guid, RoutingInfo
        /// and ContextId have no attribute and bind by their own names.
        /// </summary>
        [JsonProperty("_values")]
        public string[] PrimaryKeyValues { get; set; }
        [JsonProperty("_objectTypeName")]
        public string ObjectTypeName { get; set; }
        [JsonProperty("_appServer")]
        public string AppServer { get; set; }
        public string Guid { get; set; }
        public object RoutingInfo { get; set; }
        public string ContextId { get; set; }
    }
}
