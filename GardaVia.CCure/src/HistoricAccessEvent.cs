/*
 * Turns a journal message from Journal/LoadHistoricalMessages into an access event. The raw
 * XmlMessage is parsed once into an AccessEventXmlMessage, and the badge, direction and grant
 * flags are read from that parsed message. Related objects are resolved on demand and held in
 * per-event fields: the reader comes from the door in SecondaryObjectIdentity plus the message
 * direction, the panel comes from that reader, the credential from the badge number and the
 * cardholder from PrimaryObjectIdentity. Each lookup tries the per-event field, then ObjectCache,
 * then a query, and stores what it finds back in the cache so later events can skip the query.
 * Setters that throw keep the access interface read-only here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Journal/LoadHistoricalMessages", HttpVerb = "POST")]
    public class HistoricAccessEvent : JournalEvent, IHistoricAccessEvent
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built with each event instance and used only by AccessXmlMessage.
        /// </summary>
        private XmlSerializer _serializer = new XmlSerializer(typeof(AccessEventXmlMessage));

        private AccessEventXmlMessage _message;

        /// <summary>
        /// Parses XmlMessage on first read. The text is written to a memory stream, and the stream
        /// is rewound to position 0 so the serializer reads from the start. The result is kept in
        /// _message, but if the cast gives null the next read parses again.
        /// </summary>
        public AccessEventXmlMessage AccessXmlMessage
        {
            get
            {
                if (_message == null)
                {
                    using (var stream = new MemoryStream())
                    {
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(XmlMessage);
                            writer.Flush();
                            stream.Position = 0;
                            _message = _serializer.Deserialize(stream) as AccessEventXmlMessage;
                            return _message;
                        }
                    }
                }
                return _message;
            }
        }

        private Credential _credential;
        private Personnel _cardholder;
        private Controller _panel;
        private Reader _reader;

        /// <summary>
        /// True only when the message type name contains CardAdmitted, ignoring case, so
        /// CardRejected journal messages read as not granted. EntryMade simply repeats this value.
        /// </summary>
        public bool AccessGranted { get { return this.MessageType.Contains("CardAdmitted", StringComparison.OrdinalIgnoreCase); } set => throw new NotSupportedException(); }
        public bool EntryMade { get { return AccessGranted; } set => throw new NotSupportedException(); }

        public string BadgeId { 
            get 
            { 
                // A reject for an unknown card gives "-1" even when the message carries card data.
                // Otherwise "-1" is returned when CHUID is missing.
                if (AccessXmlMessage.StateCode=="Reject" && AccessXmlMessage.RejectCode=="UnknownCard")
                {
                    return "-1";
                }
                return AccessXmlMessage?.CHUID?.Card.ToString() ?? "-1"; 
            } 
            set=>throw new NotSupportedException(); 
        }
        
        public string DoorGuid { get => this.SecondaryObjectIdentity; }
        
        /// <summary>
        /// A message without a Direction element counts as InDirection. Otherwise the element text
        /// must match an AccessDirection name exactly, or Enum.Parse throws.
        /// </summary>
        public AccessDirection Direction { get => AccessXmlMessage.Direction == null ? AccessDirection.InDirection : (AccessDirection)Enum.Parse(typeof(AccessDirection), AccessXmlMessage.Direction.Value); }
        public string PersonnelGuid { get => PrimaryObjectIdentity; }
        /// <summary>
        /// Falls back to -1 when GetBadge finds no credential for the badge number.
        /// </summary>
        public int IssueCode { get => GetBadge()?.IssueCode ?? -1; set => throw new NotSupportedException(); }
        public string ReaderId { get => GetReader()?.ReaderID ?? string.Empty; set => throw new NotSupportedException(); }

        public string EventUId { get => GUID; set => throw new NotSupportedException(); }
        public string DeviceUId { get => ReaderId; set => throw new NotSupportedException(); }
        public string DeviceId { get => ReaderId; set => throw new NotSupportedException(); }
        public string PanelId { get => GetPanel()?.PanelID ?? string.Empty; set => throw new NotSupportedException(); }
        public string SecondaryDeviceId { get => string.Empty; set => throw new NotSupportedException(); }
        /// <summary>
        /// Null when no cardholder can be resolved, because GetPersonnel can return null.
        /// </summary>
        public string CardholderInternalId { get { return GetPersonnel(true)?.ObjectID.ToString(); } set => throw new NotSupportedException(); }

        /// <summary>
        /// BadgeId is converted to a number, so the "-1" given for unknown cards is queried as
        /// badge -1. A query that finds nothing leaves _credential null, so every later call
        /// queries again.
        /// </summary>
        public IBadge GetBadge()
        {
            if (_credential != null)
            {
                return _credential;
            }
            var badgeId = Convert.ToInt64(BadgeId);

            _credential = AccessControlContext.Instance.ExecuteQuery<Credential>(c => c.BadgeID == badgeId).FirstOrDefault();
            return _credential;
        }

        /// <summary>
        /// Shares _cardholder with GetPersonnel, so a full Personnel loaded by either one serves
        /// both. An empty PrimaryObjectIdentity returns null without a query.
        /// </summary>
        public ICardholder GetCardholder()
        {
            if (_cardholder != null)
            {
                return _cardholder;
            }
            string chid = PrimaryObjectIdentity;

            if (!string.IsNullOrEmpty(chid))
            {
                _cardholder = AccessControlContext.Instance.ExecuteQuery<Personnel>(c => c.GUID == chid).FirstOrDefault();
            }
            return _cardholder;
        }

        public Personnel GetPersonnel(bool objectIdOnly)
        {
            if (_cardholder != null)
            {
                return _cardholder;
            }
            if (string.IsNullOrEmpty(PrimaryObjectIdentity))
            {
                return null;
            }
            _cardholder = ObjectCache.GetCachedObjectByGuid<Personnel>(PrimaryObjectIdentity);
            if (_cardholder!=null)
            {
                return _cardholder;
            }
            // When a GUID is already mapped to an ObjectID, this builds a new Personnel holding
            // only that ID. It is not kept in _cardholder, so each call builds a fresh one.
            if (objectIdOnly)
            {
                var id = ObjectCache.GetObjectIdFromGuid(PrimaryObjectIdentity);
                if (id != null)
                {
                    return new Personnel { ObjectID = id.Value };
                }
            }
            // Reached with objectIdOnly only when no ObjectID is cached for the GUID. The partial
            // Personnel is returned without being stored in _cardholder, so only the GUID-to-ID
            // mapping persists.
            if (objectIdOnly)
            {
                // Loads only ObjectID to keep the query small. Null if no Personnel matches the
                // GUID, and then nothing is cached.
                var ch = CCureContext.CCureInstance.ExecuteQuery<Personnel>(c => c.GUID == PrimaryObjectIdentity, new CCureQueryOptions {FieldsToLoad = new List<string>{"ObjectID"} }).FirstOrDefault();
                if (ch != null) ObjectCache.CacheGuidToObjectId(PrimaryObjectIdentity, ch.ObjectID);
                return ch; 
            }

            // Full load when objectIdOnly is false. Apart from the cache hit above, this is the
            // only path in this method that fills _cardholder.
            _cardholder = AccessControlContext.Instance.ExecuteQuery<Personnel>(c => c.GUID == PrimaryObjectIdentity).FirstOrDefault();
            return _cardholder;
        }

        /// <summary>
        /// Depends on GetReader: when no reader is resolved there is no panel. The reader's PanelID
        /// is converted with Convert.ToInt32 to look up the Controller in the cache by object ID.
        /// Only on a miss is the reader asked for its panel, which gives null if that panel is not
        /// a Controller, and a found panel is cached under its ObjectID.
        /// </summary>
        public IPanel GetPanel()
        {
            if (_panel != null)
            {
                return _panel;
            }
            if (GetReader() is Reader r)
            {
                _panel = ObjectCache.GetCachedObjectByObjectId<Controller>(Convert.ToInt32(r.PanelID));
                if (_panel==null)
                {
                    _panel = r.GetPanel() as Controller;
                    if (_panel!=null)
                    {
                        ObjectCache.SetCacheObjectByObjectId(_panel.ObjectID, _panel);
                    }
                }
                return _panel;
            }
            return null;
        }

        /// <summary>
        /// Finds the reader that produced the event from the door GUID and the direction, checking
        /// first a cache keyed by both. Any exception, including an unknown direction name from
        /// Enum.Parse or the default case below, is logged, and the method returns whatever _reader
        /// holds at that point.
        /// </summary>
        public IReader GetReader()
        {
            if (_reader != null)
            {
                return _reader;
            }
            try
            {

                string doorId = this.SecondaryObjectIdentity;
                AccessDirection direction = AccessDirection.InDirection;

                if (this.AccessXmlMessage.Direction != null)
                {
                    direction = (AccessDirection)Enum.Parse(typeof(AccessDirection), this.AccessXmlMessage.Direction.Value);
                }
                var cachedReader=ObjectCache.GetCachedReader(doorId, direction);
                if (cachedReader != null)
                {
                    _reader = cachedReader;
                    return _reader;
                }


                // Looks up the door in the cache first and queries only on a miss. The query
                // result is handed to SetCacheObjectByGuid before the null check below.
                Door door = ObjectCache.GetCachedObjectByGuid<Door>(doorId);
                if (door == null)
                {
                    door = AccessControlContext.Instance.ExecuteQuery<Door>(d => d.GUID == doorId).FirstOrDefault();
                    ObjectCache.SetCacheObjectByGuid(doorId, door);
                }

                if (door == null)
                {
                    log.Info("Door not found for access event with Door Id " + doorId + ".");
                    return null;
                }

                switch (direction)
                {
                    case AccessDirection.InDirection:
                        // A reader ID of 0 or null means the door has no reader on that side, and
                        // the method returns null without caching anything.
                        if (door.InReaderID==0 || door.InReaderID== null)
                        {
                            log.Debug($"Door {door.Name} ({door.id}) has no In Reader but event was for In direction.");
                            return null;
                        }
                        _reader = ObjectCache.GetCachedObjectByObjectId<Reader>(door.InReaderID.Value);
                        if (_reader==null)
                        {
                            _reader = AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ObjectID == door.InReaderID).FirstOrDefault();
                        }
                        break;
                    case AccessDirection.OutDirection:
                        if (door.OutReaderID == 0 || door.OutReaderID == null)
                        {
                            log.Debug($"Door {door.Name} ({door.id}) has no Out Reader but event was for Out direction.");
                            return null;
                        }
                        _reader = ObjectCache.GetCachedObjectByObjectId<Reader>(door.OutReaderID.Value);
                        if (_reader == null)
                        {
                            _reader = AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ObjectID == door.OutReaderID).FirstOrDefault();
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Direction not valid: " + this.AccessXmlMessage.Direction.Value);
                }
                if (_reader == null)
                {
                    log.Info("Reader not found for access event at door " + door.Name + ". Direction: " + direction.ToString());
                }
                // A found reader is cached three ways: under the door and direction for the fast
                // path above, under its ObjectID, and under its ReaderID in the GUID cache.
                if (_reader!=null)
                {
                    ObjectCache.SetCachedReader(doorId, direction, _reader);
                    ObjectCache.SetCacheObjectByObjectId(_reader.ObjectID, _reader);
                    ObjectCache.SetCacheObjectByGuid(_reader.ReaderID, _reader);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error getting reader from historic access event.", ex);
            }
            return _reader;
        }


    }
}
