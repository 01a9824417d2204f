/*
 * Represents one historical journal message read by a GET from Journal/LoadHistoricalMessages and
 * exposes it through IEvent. Raw server fields are stored as they arrive. The IEvent members are
 * views computed from those fields, and each of their setters throws NotImplementedException.
 * Device, panel and secondary device ids all return PrimaryObjectIdentity, and the event id reads
 * and writes the base GUID.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Journal/LoadHistoricalMessages", HttpVerb = "GET")]
    public class JournalEvent : CCureBaseObject, IEvent
    {
        /// <summary>
        /// Filled from the _TOTALROWS_ JSON key, the total row count the server reports.
        /// </summary>
        [JsonProperty("_TOTALROWS_")]
        public long TotalRows { get; set; }
        public string MessageType { get; set; }
        public DateTime MessageUTC { get; set; }
        public long? MessageLocaleOffset { get; set; }
        public string ServerName { get; set; }
        public DateTime ServerUTC { get; set; }
        public long? ServerLocaleOffset { get; set; }
        public long? FormatterID { get; set; }
        public string PrimaryObjectName { get; set; }
        public string PrimaryObjectType { get; set; }
        public string PrimaryObjectIdentity { get; set; }
        public string SecondaryObjectName { get; set; }
        public string SecondaryObjectType { get; set; }
        public string SecondaryObjectIdentity { get; set; }
        public string XmlMessage { get; set; }
        public string IncidentGUID { get; set; }
        public long? PrimaryPartitionID { get; set; }
        public long? SecondaryPartitionID { get; set; }
        public long? PartitionID { get; set; }
        public string PrimaryPartitionName { get; set; }
        public string SecondaryPartitionName { get; set; }
        public long? ObjectIndex { get; set; }
        public string MessageText { get; set; }
        public Object[] container { get; set; }

        string IEvent.EventUId { get => this.GUID; set => this.GUID = value; }
        string IEvent.DeviceUId { get => this.PrimaryObjectIdentity; set => throw new NotImplementedException(); }
        string IEvent.DeviceId { get => this.PrimaryObjectIdentity; set => throw new NotImplementedException(); }
        string IEvent.PanelId { get => this.PrimaryObjectIdentity; set => throw new NotImplementedException(); }
        string IEvent.SecondaryDeviceId { get => this.PrimaryObjectIdentity; set => throw new NotImplementedException(); }

        /// <summary>
        /// Returns the message type, not the message text, and throws NullReferenceException when
        /// MessageType is null.
        /// </summary>
        [ApiField("MessageText")]
        public string Description { get => this.MessageType.ToString(); set => throw new NotImplementedException(); }
        public string EventText { get => this.MessageText; set => throw new NotImplementedException(); }
        [ApiField("MessageUTC")]
        public DateTime Time
        {
            get
            {
                // Subtracts the locale offset, in minutes, from MessageUTC. For example,
                // MessageUTC 12:00 with offset -300 gives AddMinutes(300), which is 17:00. A null
                // offset makes .Value throw InvalidOperationException.
                return this.MessageUTC.AddMinutes((-1) * this.MessageLocaleOffset.Value);
            }
            set => throw new NotImplementedException();
        }

        public DateTime UtcTime { get => this.MessageUTC; set => throw new NotImplementedException(); }

        /// <summary>
        /// Negates the offset and turns it into text, so -300 becomes "300". A null offset stays
        /// null, and ToString on an empty nullable gives an empty string.
        /// </summary>
        public string TimezoneOffset { get => ((-1) * this.MessageLocaleOffset).ToString(); }
        /// <summary>
        /// No alarm, event type or subtype is carried. These getters return null or an empty
        /// string.
        /// </summary>
        public IAlarm PacsAlarm { get => null; set => throw new NotImplementedException(); }
        public string EventTypeId { get => string.Empty; set => throw new NotImplementedException(); }
        public string EventSubTypeId { get => string.Empty; set => throw new NotImplementedException(); }
        public IEventType PacsEventTypeObject { get => null; set => throw new NotImplementedException(); }
        public IEventSubtypeDefinition PacsEventSubTypeObject { get => null; set => throw new NotImplementedException(); }

        public JournalEvent()
        {
            
        }
    }
}
