/*
 * Defines the abstract connection to a physical access control system, which concrete providers
 * derive from. Derived classes must implement the async add, modify, delete, query, paged fetch,
 * event query and Create members. The many virtual synchronous and listener members have defaults
 * that do nothing, return null, false, true or Unknown, or throw NotImplementedException, so a
 * provider overrides only what it supports. Credentials, addresses, the default time zone and
 * policy settings are held in settable properties, and a static Instance property gives one
 * process-wide context slot. Events for reader mode, device status and deletions are declared here
 * but never raised by this class.
 */
using GardaVia.Configuration;
using GardaVia.PacsCmn.Configuration;
using GardaVia.PacsCmn.LinqProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace GardaVia.PacsCmn
{
    [Serializable]
    public abstract class AccessControlContext
    {
        #region logging
        /// <summary>
        /// The logger is named after AccessControlContext itself, because the declaring type seen
        /// by the static initializer is this class. Derived contexts that use it log under this
        /// name too.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region virtual methods
        /// <summary>
        /// These members are abstract, so every concrete context must supply connect, validate,
        /// add, modify, delete, predicate query, paged fetch, event query and Create.
        /// </summary>
        public abstract Task ConnectAsync();
        public abstract Task ValidateConnectionAsync();
        public abstract Task<T> AddInstanceAsync<T>(T instance) where T : class;
        public abstract Task<T> ModifyInstanceAsync<T>(T instance) where T : class;
        public abstract Task DeleteInstanceAsync<T>(T instance) where T : class;
        public abstract IQueryable<T> ExecuteQuery<T>(Expression<Func<T, bool>> predicate) where T : class;
        public abstract Task<List<T>> GetInstancesAsync<T>(IQueryOptions qo) where T : class, IAccessControlBaseObject;
        public abstract PacsHardwareEventQuery<T> GetEventQuery<T>(string filter = "") where T : class, IEvent;
        public abstract T Create<T>();
        #endregion

        #region Public Properties

        public PacsConnectionOptions ConnectionOptions { get; set; }

        public PacsApiConfigElement ApiConfig { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ApiAddress { get; set; }
        public string DBConnectionString { get; set; }
        public string EventsUserName { get; set; }
        public string EventsPassword { get; set; }
        public string EventsApiAddress { get; set; }
        /// <summary>
        /// Static, so one context slot is shared by every caller in the process. Nothing in this
        /// class assigns it, so it stays null until it is set from outside.
        /// </summary>
        public static AccessControlContext Instance { get; set; }
        public PacsAuthenticationAuthority AuthenticationAuthority { get; set; }

        public string ApplicationID { get; set; }
        /// <summary>
        /// The private setter is never called here, so the base value is null unless a derived
        /// class overrides the getter.
        /// </summary>
        public virtual string DEFAULT_APP_ID { get; private set; }
        public string PersonSharedIdField { get; set; }
        public int MaxAccessLevelAssignments { get; set; }
        public int MaxIncomingEventTextLength { get; }

        /// <summary>
        /// Starts as the machine's local time zone. The property is virtual, so a provider can
        /// substitute its own storage or zone.
        /// </summary>
        private TimeZoneInfo _defaultTimeZone = TimeZoneInfo.Local;
        public virtual TimeZoneInfo DefaultTimezone
        {
            get
            {
                return _defaultTimeZone;
            }
            set
            {
                _defaultTimeZone = value;
            }
        }


        /// <summary>
        /// Created empty at construction. The private setter fixes which dictionary instance is
        /// used, but callers can still add or change entries keyed by string.
        /// </summary>
        public virtual Dictionary<string, List<IFieldProperty>> ClassProperties { get; private set; } = new Dictionary<string, List<IFieldProperty>>();

        public DefaultPolicyConfig DefaultPolicyConfig { get; set; }

        #endregion

        #region overrides

        #region ToString()
        /// <summary>
        /// Returns a readable string with some of the Context configuration settings.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output starts with a newline and each setting line ends with one, except the
            // optional application ID line, which comes last with no trailing newline. Password
            // and EventsPassword are never written.
            StringBuilder strOut = new StringBuilder();
            strOut.Append(Environment.NewLine);
            strOut.Append("Access Control (PACS) Context");
            strOut.Append(Environment.NewLine);
            
            strOut.Append(@"API Host: " + this.ApiAddress);
            strOut.Append(Environment.NewLine);
            
            // PacsAuthenticationAuthority does not override ToString, so this line shows its type
            // name rather than the id or name. A null authority prints as empty text.
            strOut.Append(string.Format("Authentication Authority: {0}", AuthenticationAuthority));
            strOut.Append(Environment.NewLine);

            strOut.Append(@"API Username: " + this.UserName);
            strOut.Append(Environment.NewLine);

            // Skipped when ApplicationID is null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(ApplicationID))
            {
                strOut.Append(@"API Application ID: " + this.ApplicationID);
            }

            return strOut.ToString();
        }

        #endregion

        #endregion

        #region Interface Methods


        /// <summary>
        /// Logs in to the PACS server (for use in derived classes).
        /// </summary>
        public virtual void Connect()
        {

        }

        public virtual void Disconnect()
        {

        }

        /// <summary>
        /// Validates that the server connection is still good.
        /// </summary>
        public virtual void ValidateConnection()
        {
        }


        /// <summary>
        /// The synchronous add and modify defaults return null without touching the instance. Only
        /// the async versions are required of derived contexts.
        /// </summary>
        public virtual T AddInstance<T>(T instance) where T : class
        {
            return null;
        }

        public virtual T ModifyInstance<T>(T instance) where T : class
        {
            return null;
        }

        public virtual void DeleteInstance<T>(T instance) where T : class
        {

        }


        /// <summary>
        /// All four query-provider accessors throw in the base. A context that backs LINQ queries
        /// must override the variant its callers use, with or without a page size.
        /// </summary>
        public virtual IQueryProvider GetQueryProvider()
        {
            throw new NotImplementedException();
        }

        public virtual IAsyncQueryProvider GetAsyncQueryProvider() 
        {
            throw new NotImplementedException();
        }

        public virtual IQueryProvider GetQueryProvider(int page_size)
        {
            throw new NotImplementedException();
        }

        public virtual IAsyncQueryProvider GetAsyncQueryProvider(int page_size)
        {
            throw new NotImplementedException();
        }


        public virtual List<T> ExecuteQuery<T>(string strQuery) where T : class, IAccessControlBaseObject
        {
            throw new NotImplementedException();
        }

        public virtual List<T> GetInstances<T>(IQueryOptions qo) where T : class, IAccessControlBaseObject
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The defaults request the first page of 20 items with no ordering or filter. The base
        /// throws.
        /// </summary>
        public virtual List<T> GetInstances<T>(int page_size = 20,
                                                                                   int page_number = 1,
                                                                                   string orderBy = "",
                                                                                   string filter = "") where T : class
        {
            throw new NotImplementedException();
        }


        public virtual Task<List<T>> GetInstancesAsync<T>(int page_size = 20,
                                                                                   int page_number = 1,
                                                                                   string orderBy = "",
                                                                                   string filter = "") where T : class
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// The cardholder lookups by change time, activation window, deactivation window and access
        /// levels all throw until overridden.
        /// </summary>
        public virtual List<ICardholder> GetCardholdersByLastChanged(DateTime lastChangedTime)
        {
            throw new NotImplementedException();
        }

        public virtual List<ICardholder> GetCardholdersByActivate(DateTime rangeStart, DateTime rangeEnd)
        {
            throw new NotImplementedException();
        }

        public virtual List<ICardholder> GetCardholdersByDeactivate(DateTime rangeStart, DateTime rangeEnd)
        {
            throw new NotImplementedException();
        }

        public virtual List<ICardholder> GetCardholdersWithAccessLevel(IAccessLevel accessLevel)
        {
            throw new NotImplementedException();
        }
        public virtual List<ICardholder> GetCardholdersWithAccessLevels(List<IAccessLevel> accessLevels)
        {
            throw new NotImplementedException();
        }
        public virtual void UpdateHardwareStatus(IPanel panel)
        {
        }

        #region Reader controls
        /// <summary>
        /// Door and reader defaults: OpenDoor, UnlockDoor and LockDoor do nothing, SetReaderMode
        /// returns false, and the mode and timezone getters throw.
        /// </summary>
        public virtual void OpenDoor(IReader reader)
        {

        }

        public virtual bool SetReaderMode(IReader reader, IReaderAccessMode mode)
        {
            return false;
        }

        public virtual Enum  GetReaderMode(IReader reader)
        {
            throw new NotImplementedException();
        }

        public virtual List<ITimezoneSchedule> GetReaderActiveTimezone(IReader reader)
        {
            throw new NotImplementedException();
        }

        public virtual List<ITimezoneSchedule> GetOutputActiveTimezone(PacsCmn.Interfaces.IOutput output)
        {
            throw new NotImplementedException();
        }

        public virtual List<ITimezoneSchedule> GetOutputActiveTimezone(string pacsOutputId) 
        {
            throw new NotImplementedException();
        }

        public virtual void UnlockDoor(IReader reader)
        {

        }

        public virtual void LockDoor(IReader reader)
        {

        }
        #endregion

        #region Incoming events
        /// <summary>
        /// The base synchronous send is a no-op, while the async form throws until overridden.
        /// </summary>
        public virtual void SendEvent(PacsIncomingEvent inEvent)
        {

        }
        public virtual Task SendEventAsync(PacsIncomingEvent inEvent)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Access control

        public virtual List<IAccessLevel> GetAllAccessLevels()
        {
            throw new NotImplementedException();
        }

        public virtual void AssignAccess(IBadge badge, IAccessLevel accLvl)
        {

        }
        public virtual void AssignAccess(IBadge badge, List<IAccessLevel> accLvl)
        {

        }

        /// <summary>
        /// Default ignores both the assignment and the overwrite flag and returns true.
        /// </summary>
        public virtual bool AssignAccess(IAccessAssignment assignment, bool overwriteExisting = false)
        {
            return true;
        }

        /// <summary>
        /// Default sets result to null and returns false, so callers must check the return value
        /// before reading result.
        /// </summary>
        public virtual bool TryAssignAccess(IAccessAssignment assignment, out AccessAssignmentResult result)
        {
            result = null;
            return false;
        }


        /// <summary>
        /// This lookup and the monitor, reader-mode event, door group and generic event lookups
        /// below return null by default, not an empty list, so callers must null-check.
        /// </summary>
        public virtual List<IAccessAssignment> GetAllAccessLevelAssignments(IAccessAssignment assignment)
        {
            return null;
        }

        public virtual PacsMonitor GetApiMonitor(ApiMonitoringConfigElement config)
        {
            return null;
        }

        /// <summary>
        /// Unknown is the fallback value when a context does not read a mode from an event.
        /// </summary>
        public virtual DoorAccessModes GetReaderModeFromEvent(IEvent inEvent)
        {
            return DoorAccessModes.Unknown;
        }
        
        public virtual ReaderModeChangeEvent GetLastReaderModeEvent(IReader reader, DateTime? startTime = null)
        {
            return null;
        }

        public virtual List<ReaderModeChangeEvent> GetLastReaderModeEvent(List<IReader> reader, DateTime? startTime = null)
        {
            return null;
        }

        public virtual List<IDoorGroup> GetDoorGroups()
        {
            return null;
        }

        public virtual List<IHardwareEvent> GetGenericEvents(List<string> eventText, DateTime startTime, DateTime? endtime = null)
        {
            return null;
        }

        #endregion

        #region Events

        /// <summary>
        /// These events are virtual and never raised by this base, and every Start and Stop
        /// listener method here is empty. Raising the events is left to derived contexts.
        /// </summary>
        public virtual event ReaderModeChangeEventHandler OnReaderModeChange;
        public virtual void StartReaderModeChangeListener(List<IReader> readerList = null, bool includeReason = false)
        {
        }
        public virtual void StopReaderModeChangeListener()
        {
        }

        public virtual event DeviceStatusChangeEventHandler OnDeviceStatusChange;
        public virtual void StartDeviceStatusChangeListener()
        {
        }
        public virtual void StopDeviceStatusChangeListener()
        {
        }

        public virtual event HardwarEventReceivedHandler<IEvent> OnGenericEvent;

        public virtual event PacsBadgeDeletedEventHandler OnBadgeDeleted;
        public virtual void StartBadgeDeletedListener()
        {
        }
        public virtual void StopBadgeDeletedListener()
        {
        }

        public virtual event PacsCardholderDeletedEventHandler OnCardholderDeleted;
        public virtual void StartCardholderDeletedListener()
        {
        }
        public virtual void StopCardholderDeletedListener()
        {
        }

        public virtual void StartGenericEventListener(List<string> overrideEvents)
        {

        }

        public virtual void StopGenericEventListener()
        {

        }

        /// <summary>
        /// String overload: the base send is a no-op, and the async form throws.
        /// </summary>
        public virtual void SendEvent(string eventSource, string eventText)
        {

        }

        public virtual Task SendEventAsync(string eventSource, string eventText)
        {
            throw new NotImplementedException();
        }

        #endregion


        /// <summary>
        /// Identity mapping: the requested type is returned unchanged unless a provider overrides
        /// this method.
        /// </summary>
        public virtual Type GetConcreteType(Type type)
        {
            return type;
        }

        /// <summary>
        /// The base returns null and does not consult ClassProperties.
        /// </summary>
        public virtual List<IFieldProperty> GetClassProperties(Type type)
        {
            return null;
        }

        #endregion
    }
}
