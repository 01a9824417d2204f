/*
 * Models a door object that also serves as its own reader, mapping fields loaded from the server
 * onto the door and reader interfaces. The parent panel is looked up lazily from ParentObjectID
 * through a query on the shared AccessControlContext and cached in _panel, while its GUID is
 * cached separately in _panelId. Readers are queried again on every access by matching InReaderID
 * or OutReaderID. Door commands build an ExecuteActionRequest naming an action, a target class
 * type and a target ID, then post it through the CCureContext web client, and the synchronous
 * wrappers block on the async versions.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;
using Flurl;
using Flurl.Http;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Door")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class Door : CCureBaseObject, IDoor, IReader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Cached panel GUID; once it is non-empty, PanelID returns it without querying, so
        /// assigning PanelID overrides the lookup.
        /// </summary>
        private string _panelId;
        /// <summary>
        /// Cached controller from GetPanel; it stays null until a query finds one, so a failed
        /// lookup is tried again on the next call.
        /// </summary>
        private Controller _panel;
        public long? ParentObjectID { get; set; }
        public string EntryAreaName { get; set; }
        public string ExitAreaName { get; set; }
        public long? MonitorState { get; set; }
        public string Description { get; set; }
        public bool Protected { get; set; }
        public long? PartitionID { get; set; }
        public long? InReaderID { get; set; }
        public long? OutReaderID { get; set; }
        public long? BoardID { get; set; }
        public long? DoorSwitchID { get; set; }
        public long? DoorLockID { get; set; }
        public long? ControllerID { get; set; }
        public string ControllerClassType { get; set; }
        public CCureReaderModes ModeStatus { get; set; }
        public long? MomentaryUnlockStatus { get; set; }
        public long? OpenStatus { get; set; }
        public long? OpenStatusEx { get; set; }
        public long? ParentID { get; set; }
        public string ParentClassType { get; set; }
        public string PanelID
        {
            get
            {
                if (!string.IsNullOrEmpty(_panelId))
                {
                    return _panelId;
                }
                // Without a positive ParentObjectID no lookup happens, and the cached value, which
                // may be null or empty, is returned.
                if (ParentObjectID.HasValue && ParentObjectID > 0)
                {
                    // _panel only ever holds a Controller or null, so the cast cannot fail; a
                    // missing controller gives a null GUID, which leaves the cache empty so the
                    // next read queries again.
                    _panelId = ((Controller)GetPanel())?.GUID;
                }
                return _panelId;
            }
            set 
            { 
                _panelId = value; 
            }
        }
        public string DoorID
        {
            // DoorID, DeviceID and ReaderID all read and write the same ObjectID; Convert.ToInt32
            // maps a null string to 0 and throws on non-numeric text.
            get { return ObjectID.ToString(); }
            set { ObjectID = Convert.ToInt32(value); }
        }
        public List<IReader> Readers
        {
            get
            {
                // A new query runs on every read, so the list reflects the server at that moment
                // rather than a cached copy.
                return new List<IReader>(
                    AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ObjectID == InReaderID || r.ObjectID == OutReaderID).ToList()
                    );
            }
        }
        public string DeviceID
        {
            get { return ObjectID.ToString(); }
            set { ObjectID = Convert.ToInt32(value); }
        }

        public string ReaderID
        {
            // When ObjectID is 0, the value falls back to the first primary-key value of id, or to
            // null when id is null.
            get { return ObjectID == 0 ? id?.PrimaryKeyValues[0] : ObjectID.ToString();} 
            set { ObjectID = Convert.ToInt32(value); }

        }
        public DateTime? LastReaderModeChangeTime { get; set; }

        public IDoorAccessMode GetAccessMode()
        {
            throw new NotImplementedException();
        }

        public Task<IDoorAccessMode> GetAccessModeAsync()
        {
            throw new NotImplementedException();
        }

        public List<KeyValuePair<string, string>> GetKeyFieldValues()
        {
            throw new NotImplementedException();
        }

        public IDoorHardwareStatus GetStatus(bool forceUpdate = false)
        {
            throw new NotImplementedException();
        }

        public Task<IDoorHardwareStatus> GetStatusAsync(bool forceUpdate = false)
        {
            throw new NotImplementedException();
        }

        public void OpenDoor()
        {
            // Blocks until the post finishes; GetResult rethrows the request's own exception
            // rather than wrapping it in an AggregateException.
            OpenDoorAsync().GetAwaiter().GetResult();
        }

        public Task OpenDoorAsync()
        {
            // Like the lock and unlock commands, the target type is the door's own class type; a
            // door built without one is taken for an iStar door.
            string cmdName = "SoftwareHouse.NextGen.Common.Actions.MomentaryUnLockDoor";
            // Unlike SetReaderModeAsync, the priority here is fixed at 125 and no start or end
            // time is sent.
            ExecuteActionRequest req = new ExecuteActionRequest(cmdName)
            {
                TargetType = ClassType ?? "SoftwareHouse.NextGen.Common.SecurityObjects.iStarDoor",
                TargetID = ObjectID.ToString(),
                Priority = 125,
            };

            // The task is returned without being awaited, leaving the caller to await it or block
            // on it as OpenDoor does.
            return ((CCureContext)AccessControlContext.Instance).WebClient.Post(req, false);
        }

        public void SetAccessMode(object mode)
        {
            throw new NotImplementedException();
        }

        public Task SetAccessModeAsync(object mode)
        {
            throw new NotImplementedException();
        }

        IReaderHardwareStatus IReader.GetHardwareStatus()
        {
            throw new NotImplementedException();
        }

        public Task<IReaderHardwareStatus> GetHardwareStatusAsync()
        {
            throw new NotImplementedException();
        }

        List<KeyValuePair<string, string>> IHardwareDevice.GetKeyFieldValues()
        {
            throw new NotImplementedException();
        }

        public IPanel GetPanel()
        {
            if (_panel == null)
            {
                // A door without a positive ParentObjectID never queries and always gets null.
                if (ParentObjectID.HasValue && ParentObjectID > 0)
                {
                    // Only the four listed fields are loaded; PanelID depends on GUID being among
                    // them.
                    var options = new CCureQueryOptions()
                    {
                        FieldsToLoad = new List<string>() { "ObjectID", "Name", "Description", "GUID" }
                    };
                    _panel = ((CCureContext)AccessControlContext.Instance).ExecuteQuery<Controller>(d => d.ObjectID == ParentObjectID, options).FirstOrDefault();
                }
            }
            return _panel;
        }

        public IReaderAccessMode GetReaderAccessMode()
        {
            throw new NotImplementedException();
        }

        public Task<IReaderAccessMode> GetReaderAccessModeAsync()
        {
            throw new NotImplementedException();
        }

        public void SetReaderMode(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75)
        {
            // Passes every argument through unchanged, so the default priority of 75 also applies
            // to this synchronous call.
            SetReaderModeAsync(mode, startTime, endTime, priority).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Every mode other than Unlocked sends LockDoor. Priority defaults to 75; 125 applies only
        /// when null is passed explicitly.
        /// </summary>
        public Task SetReaderModeAsync(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75)
        {
            string cmdName = $"{CCureActions.NameSpace}.UnLockDoor";
            if (mode != DoorAccessModes.Unlocked)
            {
                cmdName = $"{CCureActions.NameSpace}.LockDoor";
            }
            // The door is read again from the server to get its ClassType, unlike OpenDoorAsync,
            // which uses this instance's value; if no door matches, the method throws before any
            // command is sent.
            var door = AccessControlContext.Instance.ExecuteQuery<Door>(d => d.ObjectID == ObjectID).FirstOrDefault();
            if (door == null)
            {
                throw new InvalidOperationException($"Door with Object ID {ObjectID} does not exist.");
            }
            var classType = door.ClassType;
            // Start and end times are converted with ToLocalTime, which treats a value of
            // Unspecified kind as UTC and shifts it, so a value already in local time must carry
            // Local kind to pass through unchanged; null times stay null.
            ExecuteActionRequest req = new ExecuteActionRequest(cmdName)
            {
                TargetType = classType,
                TargetID = ObjectID.ToString(),
                Priority = priority ?? 125,
                StartTime = startTime?.ToLocalTime(),
                EndTime = endTime?.ToLocalTime()
            };

            return ((CCureContext)AccessControlContext.Instance).WebClient.Post(req, false);
        }
    }
}
