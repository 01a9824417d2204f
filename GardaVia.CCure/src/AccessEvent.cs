/*
 * Turns one live journal notification into the access-event view the rest of the program reads:
 * whether access was granted, the badge, door, reader, panel, cardholder and time-zone offset.
 * Simple facts come straight from the notification's message objects or from its XML payload,
 * which AccessXmlMessage deserializes into AccessEventXmlMessage. Related records are resolved on
 * demand by GetBadge, GetCardholder, GetReader and GetPanel. Each checks its own field first, then
 * the shared static ObjectCache, then runs a query. GetPanel depends on GetReader, and several
 * properties call these lookups, so reading one property can run database queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using GardaVia.PacsCmn;
using log4net;

namespace GardaVia.CCure;

/// <summary>
/// Most resolved objects are kept in a private field, so later calls on the same event reuse them.
/// A lookup that finds nothing leaves its field null and runs again on the next call.
/// </summary>
public class AccessEvent : LiveJournalEvent, IAccessEvent
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
		private AccessEventXmlMessage _message; //Parsed XML message.
		private Reader _reader;
		private Credential _credential;
		private Personnel _cardholder;
		private Controller _panel;
		private readonly XmlSerializer _serializer = new XmlSerializer(typeof(AccessEventXmlMessage));
		public AccessEventXmlMessage AccessXmlMessage
		{
			get
			{
				if (_message == null)
				{
					// The payload is written into a memory stream and the position is reset to 0
					// before deserializing. Without the reset the serializer would start past the
					// written text and find no root element.
					using (MemoryStream stream = new MemoryStream())
					using (StreamWriter writer = new StreamWriter(stream))
					{
						writer.Write(Notification.XmlMessage);
						writer.Flush();
						stream.Position = 0;
						return _serializer.Deserialize(stream) as AccessEventXmlMessage;
					}
				}

				return _message;
			}
		}

		//Interface properties.

		/// <inheritdoc />
		public bool AccessGranted
		{
			// Only the exact message type "CardAdmitted" counts as granted, and EntryMade returns
			// this same value.
			get { return Notification.MessageType == "CardAdmitted"; }
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public bool EntryMade
		{
			get { return AccessGranted; }
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public string BadgeId
		{
			get
			{
				// An unknown-card rejection yields "-1" even if a card number is present, and so
				// does a payload without a CHUID element; GetBadge treats "-1" as no badge. A
				// CHUID with card 12345 yields "12345", while a CHUID lacking a Card child yields
				// "0".
				if (AccessXmlMessage.StateCode == "Reject" && AccessXmlMessage.RejectCode == "UnknownCard")
				{
					return "-1";
				}

				return AccessXmlMessage?.CHUID?.Card.ToString() ?? "-1";
			}
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public int IssueCode
		{
			// 0 when no credential matches the badge number.
			get => GetBadge()?.IssueCode ?? 0;
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public string DoorGuid
		{
			// Takes the first non-null message object whose class type contains "Door" anywhere.
			// This is a substring test, unlike the exact type name PersonnelGuid uses.
			get { return Notification.MessageObjects.FirstOrDefault(o => o != null && o.ClassType.Contains("Door"))?.GUID; }
		}

		/// <inheritdoc />
		public AccessDirection Direction
		{
			get
			{
				// The direction text must equal an AccessDirection member name, or Enum.Parse
				// throws. A payload without a Direction element counts as InDirection, and
				// GetReader applies the same rule.
				if (AccessXmlMessage.Direction != null)
				{
					return (AccessDirection)Enum.Parse(typeof(AccessDirection), AccessXmlMessage.Direction.Value);
				}

				return AccessDirection.InDirection;
			}
		}

		/// <inheritdoc />
		public string PersonnelGuid
		{
			get { return Notification.MessageObjects.FirstOrDefault(o => 
				o != null && o.ClassType.Equals("SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"))?.GUID; }
		}

		/// <inheritdoc />
		public string ReaderId
		{
			// Empty string when no reader resolves; DeviceUId and DeviceId return this same value.
			get => GetReader()?.ReaderID ?? string.Empty;
			set { }
		}

		/// <inheritdoc />
		public string DeviceUId
		{
			get => ReaderId;
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public string DeviceId
		{
			get => ReaderId;
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public string PanelId
		{
			get => GetPanel()?.PanelID ?? string.Empty;
			set => throw new System.NotImplementedException();
		}

		/// <inheritdoc />
		public string TimezoneOffset
		{
			get
			{
				// Prefers the panel's own offset. Otherwise it uses this machine's local zone
				// offset at the event's UTC time, in minutes; a zone at UTC-5 gives "-300".
				if (GetPanel() is Controller controller)
				{
					return controller.GetTimezoneOffset();
				}

				TimeZoneInfo localZone = TimeZoneInfo.Local;
				return localZone.GetUtcOffset(base.UtcTime).TotalMinutes.ToString();
			}
		}

		/// <inheritdoc />
		public string CardholderInternalId
		{
			// Asks only for the ObjectID, which may return a stub Personnel carrying no other
			// fields; null when the event names no cardholder or none is found.
			get => GetCardholder(true)?.InternalId;
			set => throw new NotImplementedException();
		}

		/// <inheritdoc />
		public IBadge GetBadge()
		{
			// With BadgeId "-1" no query runs and null is returned. The first credential with a
			// matching BadgeID is kept.
			if (_credential == null && BadgeId != "-1")
			{
				long badgeid = Convert.ToInt64(BadgeId);
				var result =  
						AccessControlContext.Instance.ExecuteQuery<Credential>(c => c.BadgeID == badgeid);
				
				_credential = result.FirstOrDefault();
			}

			return _credential;
		}

		/// <inheritdoc />
		public ICardholder GetCardholder()
		{
			return GetCardholder(false);
		}

		/// <inheritdoc />
		public ICardholder GetCardholder(bool objectIdOnly = false)
		{
			// Lookup order is this event's field, the GUID object cache, and then a query. For
			// objectIdOnly, the GUID-to-ObjectID map is checked and a query loading only ObjectID
			// runs in its place. Only a GUID cache hit or a full query result is stored in
			// _cardholder, so objectIdOnly results are rebuilt on each call.
			if (_cardholder != null)
			{
				return _cardholder;
			}

			string? chid = Notification.MessageObjects
				.FirstOrDefault(o => o != null && o.ClassType.Equals("SoftwareHouse.NextGen.Common.SecurityObjects.Personnel"))?.GUID;

			if (string.IsNullOrEmpty(chid))
			{
				log.Warn("Personnel GUID null for access event. return null for cardholder.");
				return null;
			}

			_cardholder = ObjectCache.GetCachedObjectByGuid<Personnel>(chid);
			if (_cardholder != null)
			{
				log.Debug($"Cache hit on cardholder [{chid}/{_cardholder.ObjectID}]");
				return _cardholder;
			}

			if (objectIdOnly)
			{
				long? objectId = ObjectCache.GetObjectIdFromGuid(chid);
				if (objectId.HasValue)
				{
					log.Debug($"Cache hit on cardholder GUID/ObjectID [{chid}/{objectId.Value}]");
					return new Personnel()
					{
						ObjectID = objectId.Value
					};
				}
			}

			if (objectIdOnly)
			{
				var idCardholder = CCureContext.CCureInstance.ExecuteQuery<Personnel>(p => p.GUID == chid,
					new CCureQueryOptions()
					{
						FieldsToLoad = new List<string>() {"ObjectID"}
					});

				Personnel result = idCardholder.FirstOrDefault();
				// Records the ObjectID so a later objectIdOnly call can build the stub without a
				// query.
				if (result != null) ObjectCache.CacheGuidToObjectId(chid, result.ObjectID);
				return result;
			}
			
			var cardholder = 
					AccessControlContext.Instance.ExecuteQuery<Personnel>(c => c.GUID == chid);
			
			_cardholder = cardholder.FirstOrDefault();

			return _cardholder;
		}

		/// <inheritdoc />
		public IPanel GetPanel() 
		{
			if (_panel != null)
			{
				return _panel;
			}

			// To get the panel ID, get the ObjectID of the reader specified in the event.
			if (GetReader() is not Reader reader)
			{
				return null;
			}

			// Controllers are cached by ObjectID under the Controller type, so this finds only
			// entries stored the way the code below stores them.
			_panel = ObjectCache.GetCachedObjectByObjectId<Controller>(Convert.ToInt32(reader.PanelID));
			if (_panel != null)
			{
				log.Debug($"Cache hit on panel [{reader.PanelID} / {_panel.ObjectID}]");
				return _panel;
			}

			// A panel that is not a Controller becomes null through the cast and is neither cached
			// nor kept.
			_panel = reader.GetPanel() as Controller;
			if (_panel != null)
			{
				ObjectCache.SetCacheObjectByObjectId( _panel.ObjectID, _panel);
			}

			return _panel;
		}

		/// <inheritdoc />
		public IReader GetReader() 
		{
			if (_reader != null)
			{
				return _reader;
			}
			try
			{
				string doorId = Notification.MessageObjects.FirstOrDefault(o => 
					o != null && o.ClassType.Contains("Door"))?.GUID;

				if (string.IsNullOrEmpty(doorId))
				{
					log.Warn("doorId null for access event. return null for reader.");
					return null;
				}

				AccessDirection direction = AccessDirection.InDirection;
				if (AccessXmlMessage.Direction != null)
				{
					direction = (AccessDirection)Enum.Parse(typeof(AccessDirection), AccessXmlMessage.Direction.Value);
				}

				// Checks the door-plus-direction reader cache first, then the door by GUID,
				// querying and caching the door on a miss.
				Reader reader = ObjectCache.GetCachedReader(doorId, direction);
				if (reader is not null)
				{
					_reader = reader;
					log.Debug($"Cache hit on reader [{_reader.ObjectID}]");
					return _reader;
				}

				Door door = ObjectCache.GetCachedObjectByGuid<Door>(doorId);
				if (door == null)
				{
					log.Debug("Cache miss on door "+ doorId + ".");
					
					var doorResult = 
						AccessControlContext.Instance.ExecuteQuery<Door>(d => d.GUID == doorId);
				
					door = doorResult.FirstOrDefault();
					
					ObjectCache.SetCacheObjectByGuid(doorId, door);
					log.Debug("Cached door [" + doorId + "] ("+door?.Name+")");
				}

				if (door == null)
				{
					log.Warn("Door not found for access event with Door Id "+ doorId + ".");
					return null;
				}
								
				switch( direction )
				{
					case AccessDirection.InDirection:

					// A null or 0 reader ID means the door has no reader on that side, so no
					// lookup is made.
					if (door.InReaderID == null || door.InReaderID == 0)
					{
						log.Debug($"Door {door.Name} ({door.id}) has no In Reader but event was for In direction.");
						return null;
					}

						_reader = ObjectCache.GetCachedObjectByObjectId<Reader>(door.InReaderID.Value);
						if (_reader != null)
						{
							log.Debug($"Cache hit on reader [{_reader.ObjectID}]");
							return _reader;
						}

						//Query db for reader with matching ObjectID to door's InReaderID
						var inReaderResult = 
							AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ObjectID == door.InReaderID);
						
						_reader = inReaderResult.FirstOrDefault(); 
						break;
					case AccessDirection.OutDirection:

						if (door.OutReaderID == null || door.OutReaderID == 0)
						{
							log.Debug($"Door {door.Name} ({door.id}) has no Out Reader but event was for Out direction.");
							return null;
						}

						_reader = ObjectCache.GetCachedObjectByObjectId<Reader>(door.OutReaderID.Value);
						if (_reader != null)
						{
							log.Debug($"Cache hit on reader [{_reader.ObjectID}]");
							return _reader;
						}

						//Query db for reader with matching ObjectID to door's OutReaderID
						var outReaderResult = 
							AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ObjectID == door.OutReaderID);
						
						_reader = outReaderResult.FirstOrDefault();
						break;
					default:
						// Reached only for an AccessDirection value other than In and Out. The
						// catch below logs it and null is returned.
						throw new ArgumentOutOfRangeException("Direction not valid: " + AccessXmlMessage.Direction.Value);
				}

				if (_reader == null)
				{
					log.Warn("Reader not found for access event at door [" + doorId + "] ("+ door.Name +"). Direction: [" + direction.ToString() +"]");
				}

				if (_reader != null)
				{
					// A found reader is cached three ways: by door and direction, by ObjectID
					// under the Reader type, and by its ReaderID in the GUID map.
					ObjectCache.SetCachedReader( doorId, direction, _reader );
					ObjectCache.SetCacheObjectByObjectId( _reader.ObjectID, _reader );
					ObjectCache.SetCacheObjectByGuid( _reader.ReaderID, _reader );
				}

			}
			catch (Exception e)
			{
				// Any failure here, including an unparsable direction, is logged rather than
				// thrown. The method then returns whatever _reader holds, usually null.
				log.Error("Error getting reader from live access event.", e);
			}
			return _reader;
		}

		
	}
