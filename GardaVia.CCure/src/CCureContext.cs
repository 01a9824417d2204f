/*
 * Connects one access-control context to a remote API through a single lazily created web client,
 * and exposes it to the rest of the program as the shared AccessControlContext.Instance. Every
 * constructor registers the new object as that shared instance. Connection settings are read only
 * when the web client is first built, so they must be in place before the first call that touches
 * WebClient. The class covers several jobs: queries and event listeners, actions on server event
 * objects, historic event retrieval, and adding, modifying or deleting objects. For the last of
 * these, property names are translated into API field names. The synchronous methods block on
 * their async counterparts, so exceptions surface unwrapped rather than as AggregateException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System;
using System.Threading.Tasks;
using System.Reflection;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using GardaVia.PacsCmn.Configuration;
using GardaVia.PacsCmn.LinqProviders;
using Newtonsoft.Json;
using GardaVia.Configuration;
using GardaVia;


namespace GardaVia.CCure
{
    public class CCureContext : AccessControlContext, IDisposable
    {
        /// <summary>
        /// Page-size limits shared with the query code of this assembly; they are static and not
        /// readonly, so changing them affects every context at once.
        /// </summary>
        internal static int MAX_PAGE_SIZE = 1000;
        internal static int DEFAULT_PAGE_SIZE = 100;

        /// <summary>
        /// Backing field for WebClient; it is set once on first access and never cleared in this
        /// class, so one context keeps one client for its lifetime.
        /// </summary>
        private CCureWebClient _webClient;
        /// <summary>
        /// The reader mode listener currently running, or null when none has been started;
        /// StartReaderModeChangeListener replaces it each time it is called.
        /// </summary>
        private PacsHardwareEventQuery<CCureReaderModeChangeEvent> _readerStatusQuery;
        private bool _includeReaderChangeReason;
        /// <summary>
        /// Reader list given to the last start call, kept so the error handler can restart the
        /// listener with the same filter; null means every door reader.
        /// </summary>
        private List<IReader> _modeChangeReaders;
        /// <summary>
        /// These four settings are copied into the web client only when it is created, so changes
        /// made after the first WebClient access do not reach it.
        /// </summary>
        public System.Version ApplicationVersion { get; set; } = new System.Version("1.0");
        public string ClientName { get; set; } = "Zenlerel API Client";
        public string TLSCertFullPath { get; set; } = String.Empty;
        public int KeepAliveIntervalMinutes { get; set; } = 15;


        /// <summary>
        /// Builds the client on first access from the current address, credentials and settings;
        /// later reads return the same object.
        /// </summary>
        internal CCureWebClient WebClient
        {
            get
            {
                if (_webClient == null)
                {
                    _webClient = new CCureWebClient(this.ApiAddress, this.UserName, this.Password, this.ApplicationID, ApplicationVersion, this.ClientName, this.TLSCertFullPath, this.KeepAliveIntervalMinutes);
                    return _webClient;
                }
                else
                {
                    return _webClient;
                }
            }
        }

        /// <summary>
        /// The as cast yields null when the shared instance is some other AccessControlContext
        /// subclass, rather than throwing.
        /// </summary>
        public static CCureContext CCureInstance
        {
            get
            {
                return (AccessControlContext.Instance as CCureContext);
            }

            set
            {
                AccessControlContext.Instance = value;
            }
        }

        /// <summary>
        /// Raised once per matching reader notification, on a thread-pool task started by
        /// ReaderStatusChangeEventReceived.
        /// </summary>
        public override event ReaderModeChangeEventHandler OnReaderModeChange;
        private List<IReader> _rdrsToMonitorForStatusChange = new List<IReader>();

        /// <summary>
        /// Leaves address and credentials unset; a caller must assign them before anything touches
        /// WebClient.
        /// </summary>
        public CCureContext()
        {
            // Default constructor
            AccessControlContext.Instance = this;
        }

        /// <summary>
        /// Stored passwords are passed through StringCipher.TryToDecrypt before use; unlike the
        /// JSON constructor, this one also keeps ApiConfig and uses the client id as given, without
        /// decrypting it.
        /// </summary>
        public CCureContext(PacsApiConfigElement inConfig)
        {
            ApiConfig = inConfig;
            ApiAddress = inConfig.ApiServer;
            UserName = inConfig.ApiUsername;
            Password = StringCipher.TryToDecrypt(inConfig.ApiPassword);
            ApplicationID = inConfig.ClientId;
            EventsApiAddress = inConfig.EventsApiServer;
            EventsUserName = inConfig.EventsApiUsername;
            EventsPassword = StringCipher.TryToDecrypt(inConfig.EventsApiPassword);

            // The most recently constructed context replaces any earlier shared instance.
            AccessControlContext.Instance = this;
        }

        /// <summary>
        /// Same mapping as the config-element constructor, except that ClientId is also decrypted
        /// and ApiConfig is not set.
        /// </summary>
        public CCureContext(PacsApiJsonConfig inConfig)
        {
            ApiAddress = inConfig.Server;
            UserName = inConfig.Username;
            Password = StringCipher.TryToDecrypt(inConfig.Password);
            ApplicationID = StringCipher.TryToDecrypt(inConfig.ClientId);
            EventsApiAddress = inConfig.EventsServer;
            EventsUserName = inConfig.EventsUsername;
            EventsPassword = StringCipher.TryToDecrypt(inConfig.EventsPassword);

            AccessControlContext.Instance = this;
        }

        /// <summary>
        /// Blocks the calling thread until login finishes; GetAwaiter().GetResult() rethrows the
        /// original exception instead of an AggregateException.
        /// </summary>
        public override void Connect()
        {
            var task = ConnectAsync();
            task.GetAwaiter().GetResult();
        }

        public override async Task ConnectAsync()
        {
            try
            {
                log.Debug("Connect called");
                // A false login result is turned into an exception, so callers see a refused login
                // the same way as a transport failure; the catch logs it and rethrows with the
                // original stack.
                bool _requestResult = await WebClient.Login();
                if (!_requestResult)
                {
                    throw new Exception("Error logging in to CCure API.");
                }
                log.Debug("Connected to CCURE");
            }
            catch (Exception e)
            {
                log.Error("Error connecting to CCure API.", e);
                throw;
            }
        }

        /// <summary>
        /// Reading WebClient here creates a client if none exists yet, so disconnecting an unused
        /// context still issues a logout request.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                log.Debug("Disconnect/Logout");
                bool _requestResult = WebClient.Logout().GetAwaiter().GetResult();
                if (!_requestResult)
                {
                    throw new Exception("Error logging out of CCure API.");
                }
            }
            catch (Exception e)
            {
                log.Error("Error logging out of CCure API.", e);
                throw;
            }
        }

        public override void ValidateConnection()
        {
            var task = ValidateConnectionAsync();
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The version request doubles as a connection check: if it throws, the exception
        /// propagates, and only on success are both version strings logged.
        /// </summary>
        public override async Task ValidateConnectionAsync()
        {
            CCureVersion _versions = await WebClient.Get<CCureVersion>();
            log.Debug($"CCure connection validated. App Server Version: {_versions.AppServerVersion}. Web Service Version: {_versions.WebServiceVersion}");
        }

        /// <summary>
        /// The helper maps the requested type to a concrete class; if it hands back an interface,
        /// no implementation exists here and the call fails. The Activator call needs a public
        /// parameterless constructor on the class it returns.
        /// </summary>
        public override T Create<T>()
        {
            Type _instType = CCureApiClassHelper.GetPacsInterfaceImplementationType(typeof(T));
            if (_instType.IsInterface)
            {
                throw new InvalidOperationException($"CCure context does not have an implementation of {typeof(T).Name}");
            }
            else
            {
                return (T)Activator.CreateInstance(_instType);
            }
        }


        /// <summary>
        /// Returns a lazy query; no request is made until the result is enumerated or converted to
        /// a list.
        /// </summary>
        public override IQueryable<T> ExecuteQuery<T>(Expression<Func<T, bool>> predicate)
        {
            return (new CCureQuery<T>(this)).Where(predicate);
        }

        public IQueryable<T> ExecuteQuery<T>(Expression<Func<T, bool>> predicate, CCureQueryOptions options)
        {
            return (new CCureQuery<T>(this, options)).Where(predicate);
        }

        public override PacsHardwareEventQuery<T> GetEventQuery<T>(string filter = "")
        {
            return new CCureHardwareEventQuery<T>(this, filter);
        }

        /// <summary>
        /// The options must be a CCureQueryOptions, or the cast throws InvalidCastException; the i
        /// =&gt; true predicate keeps every row, so any filtering comes from the options alone.
        /// </summary>
        public override List<T> GetInstances<T>(IQueryOptions qo)
        {
            return this.ExecuteQuery<T>(i => true, (CCureQueryOptions)qo).ToList();
        }

        /// <summary>
        /// With the defaults, GetInstancesAsync&lt;T&gt;() asks for page 1 of 20 items, with empty
        /// order-by and filter strings.
        /// </summary>
        public override Task<List<T>> GetInstancesAsync<T>(int page_size = 20, int page_number = 1, string orderBy = "", string filter = "")
        {
            CCureQueryOptions _options = new CCureQueryOptions()
            {
                PageSize = page_size,
                PageNumber = page_number,
                OrderByString = orderBy,
                FilterString = filter
            };
            return IQueryableAsyncExtentions.ToListAsync<T>(this.ExecuteQuery<T>(i => true, _options));
        }

        public override Task<List<T>> GetInstancesAsync<T>(IQueryOptions qo)
        {
            return IQueryableAsyncExtentions.ToListAsync<T>(this.ExecuteQuery<T>(i => true, (CCureQueryOptions)qo));
        }

        /// <summary>
        /// The predicate is run against each incoming event object, as the reader mode listener
        /// below does, instead of being sent as a filter string.
        /// </summary>
        public PacsHardwareEventQuery<T> GetEventQuery<T>(Predicate<T> predicate) where T : class, IEvent
        {
            return new CCureHardwareEventQuery<T>(this, predicate);
        }

        public override PacsMonitor GetApiMonitor(ApiMonitoringConfigElement config)
        {
            return new CCureApiMonitor(this, config);
        }

        public override void SendEvent(string eventSource, string eventText)
        {
            var task = SendEventAsync(eventSource, eventText);
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Only the event description is sent; the source argument is passed as an empty string.
        /// </summary>
        public override void SendEvent(PacsIncomingEvent inEvent)
        {
            SendEvent("", inEvent.Description);
        }

        public override Task SendEventAsync(PacsIncomingEvent inEvent)
        {
            return SendEventAsync("", inEvent.Description);
        }

        /// <summary>
        /// eventSource does not appear in the request; only eventText becomes the posted
        /// description.
        /// </summary>
        public override async Task SendEventAsync(string eventSource, string eventText)
        {
            IncomingEvent _inEvent = new IncomingEvent()
            {
                Description = eventText
            };
            // A false result is only logged, unlike ConnectAsync, so callers are not told that
            // sending failed.
            bool _requestResult = await WebClient.Post<IncomingEvent>(_inEvent);
            if (!_requestResult)
            {
                log.Error("Error sending incoming event with description " + eventText);
            }
        }

        /// <summary>
        /// The five event-action methods build the same ExecuteActionRequest and differ only in the
        /// action name. The target is the server's event object class with the event's object id as
        /// a string. Start and end times are set only when given, and the Post result is returned
        /// as is.
        /// </summary>
        public async Task<bool> PulseEventAsync(CCure.ObjectModel.EventActionArgs e)
        {
            ExecuteActionRequest _request = new ExecuteActionRequest("SoftwareHouse.CrossFire.Common.Actions.PulseEvent");
            _request.TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";
            _request.TargetID = e.EventObjectId.ToString();
            _request.Priority = e.Priority;
            _request.SourceName = e.SourceName;
            _request.Instructions = e.Instructions;
            if (e.StartTime.HasValue)
                _request.StartTime = e.StartTime.Value;
            if (e.EndTime.HasValue)
                _request.EndTime = e.EndTime.Value;
            return await WebClient.Post(_request);
        }

        /// <summary>
        /// Same request shape as PulseEventAsync, with the activate action.
        /// </summary>
        public async Task<bool> ActivateEventAsync(CCure.ObjectModel.EventActionArgs e)
        {
            ExecuteActionRequest _request = new ExecuteActionRequest("SoftwareHouse.CrossFire.Common.Actions.ActivateEvent");
            _request.TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";
            _request.TargetID = e.EventObjectId.ToString();
            _request.Priority = e.Priority;
            _request.SourceName = e.SourceName;
            _request.Instructions = e.Instructions;
            if (e.StartTime.HasValue)
                _request.StartTime = e.StartTime.Value;
            if (e.EndTime.HasValue)
                _request.EndTime = e.EndTime.Value;
            return await WebClient.Post(_request);
        }

        /// <summary>
        /// Same request shape as PulseEventAsync, with the deactivate action.
        /// </summary>
        public async Task<bool> DeactivateEventAsync(CCure.ObjectModel.EventActionArgs e)
        {
            ExecuteActionRequest _request = new ExecuteActionRequest("SoftwareHouse.CrossFire.Common.Actions.DeactivateEvent");
            _request.TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";
            _request.TargetID = e.EventObjectId.ToString();
            _request.Priority = e.Priority;
            _request.SourceName = e.SourceName;
            _request.Instructions = e.Instructions;
            if (e.StartTime.HasValue)
                _request.StartTime = e.StartTime.Value;
            if (e.EndTime.HasValue)
                _request.EndTime = e.EndTime.Value;
            return await WebClient.Post(_request);
        }

        /// <summary>
        /// Same request shape as PulseEventAsync, with the latch action.
        /// </summary>
        public async Task<bool> LatchEventAsync(CCure.ObjectModel.EventActionArgs e)
        {
            ExecuteActionRequest _request = new ExecuteActionRequest("SoftwareHouse.CrossFire.Common.Actions.LatchEvent");
            _request.TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";
            _request.TargetID = e.EventObjectId.ToString();
            _request.Priority = e.Priority;
            _request.SourceName = e.SourceName;
            _request.Instructions = e.Instructions;
            if (e.StartTime.HasValue)
                _request.StartTime = e.StartTime.Value;
            if (e.EndTime.HasValue)
                _request.EndTime = e.EndTime.Value;
            return await WebClient.Post(_request);
        }

        /// <summary>
        /// Same request shape as PulseEventAsync, with the unlatch action.
        /// </summary>
        public async Task<bool> UnLatchEventAsync(CCure.ObjectModel.EventActionArgs e)
        {
            ExecuteActionRequest _request = new ExecuteActionRequest("SoftwareHouse.CrossFire.Common.Actions.UnlatchEvent");
            _request.TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";
            _request.TargetID = e.EventObjectId.ToString();
            _request.Priority = e.Priority;
            _request.SourceName = e.SourceName;
            _request.Instructions = e.Instructions;
            if (e.StartTime.HasValue)
                _request.StartTime = e.StartTime.Value;
            if (e.EndTime.HasValue)
                _request.EndTime = e.EndTime.Value;
            return await WebClient.Post(_request);
        }

        public void AttachEventLogMessage(CCure.ObjectModel.PersistEventLogMessage msg)
        {
            AttachEventLogMessageAsync(msg).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The message is posted as a JSON body; a false result is logged using the message's event
        /// name and is not thrown.
        /// </summary>
        public async Task AttachEventLogMessageAsync(CCure.ObjectModel.PersistEventLogMessage msg)
        {
            bool _requestResult = await WebClient.PostWithJson<CCure.ObjectModel.PersistEventLogMessage>(msg);
            if (!_requestResult)
            {
                log.Error("Error sending log message for event with name " + msg.eventName);
            }
        }

        public List<HistoricAccessEvent> GetHistoricAccessEvents(DateTime fromTime, DateTime toTime, string panelIdFilter="")
        {
            return GetHistoricAccessEventsAsync(fromTime, toTime, panelIdFilter).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Fetches every access event in the time range in one request, then filters on the client.
        /// PanelId is compared with exact, case-sensitive string equality: a filter of "12" keeps
        /// only events whose PanelId is "12", and an empty filter keeps all of them.
        /// </summary>
        public async Task<List<HistoricAccessEvent>> GetHistoricAccessEventsAsync(DateTime fromTime, DateTime toTime, string panelIdFilter = "")
        {
            log.Debug(String.Format("Getting historic access events from {0} to {1}", fromTime, toTime));
            HistoricAccessRequest _request = new HistoricAccessRequest()
            {
                FromDate = fromTime,
                ToDate = toTime
            };
            var _result = await WebClient.PostWithReturn<HistoricAccessRequest>(_request);
            // The as cast yields null if the web client returns anything other than a
            // List<HistoricAccessEvent>.
            List<HistoricAccessEvent> _historicEvents = _result as List<HistoricAccessEvent>;
            if (!string.IsNullOrEmpty(panelIdFilter))
            {
                _historicEvents = _historicEvents.Where(e => e.PanelId == panelIdFilter).ToList();
            }
            log.Debug(String.Format("{0} historic events retrieved.", _historicEvents.Count));
            return _historicEvents;
        }

        public List<JournalEvent> GetHistoricEvents(DateTime fromTime, DateTime toTime)
        {
            return GetHistoricEventsAsync(fromTime, toTime).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlike the access-event variant, this has no panel filter; the as cast yields null when
        /// the result is not a List&lt;JournalEvent&gt;.
        /// </summary>
        public async Task<List<JournalEvent>> GetHistoricEventsAsync(DateTime fromTime, DateTime toTime)
        {
            log.Debug(String.Format("Getting historic events from {0} to {1}", fromTime, toTime));
            HistoricEventRequest _request = new HistoricEventRequest()
            {
                FromDate = fromTime,
                ToDate = toTime
            };
            return await WebClient.PostWithReturn(_request) as List<JournalEvent>;
        }

        #region ReaderModes
        /// <summary>
        /// Any running listener is disposed first, so at most one listener of this context is
        /// active. Readers are matched by comparing ReaderID with the message object id converted
        /// to a string.
        /// </summary>
        public override void StartReaderModeChangeListener(List<IReader> readerList = null, bool includeReason = false)
        {
            if (_readerStatusQuery != null)
            {
                _readerStatusQuery.Dispose();
                _readerStatusQuery = null;
            }

            _includeReaderChangeReason = includeReason;
            _modeChangeReaders = readerList;
            // Only notifications that carry at least one iStarDoor message object (one of the
            // listed readers, by ReaderID, when a list is given) reach the handler; all other
            // hardware events are dropped by this predicate.
            _readerStatusQuery = GetEventQuery<CCureReaderModeChangeEvent>(new Predicate<CCureReaderModeChangeEvent>(e => e.Notification.MessageObjects.Any(m => m.ClassType == "SoftwareHouse.NextGen.Common.SecurityObjects.iStarDoor" && (readerList == null || readerList.Any(r => r.ReaderID == m.ObjectID.ToString())))));
            // Handlers are attached before StartListen so that no notification or error arrives
            // without a subscriber.
            _readerStatusQuery.HardwareEventReceived += ReaderStatusChangeEventReceived;
            _readerStatusQuery.OnErrorReceived += ReaderStatusListenerErrorReceived;
            _readerStatusQuery.ListenerName = "ReaderStatusQuery";
            _readerStatusQuery.StartListen();
            log.Debug("Started reader mode change listener.");
        }

        /// <summary>
        /// Invoked by the event query when listening fails; it logs the error and tries to start a
        /// fresh listener.
        /// </summary>
        private void ReaderStatusListenerErrorReceived(Exception exListener)
        {
            log.Error("Error in reader mode change listener. Listener will be restarted.", exListener);
            try
            {
                // Restarts with the same reader list but the default includeReason, which is false
                // after a restart. If the restart throws, the error is only logged and no listener is
                // running until StartReaderModeChangeListener is called again.
                this.StartReaderModeChangeListener(_modeChangeReaders);
            }
            catch (Exception e)
            {
                log.Error("Error restarting reader mode change listener. Listener is not running.", e);
            }
        }

        /// <summary>
        /// This method is async void, so nothing awaits it. The try block keeps a handler exception
        /// from escaping onto the listener's thread, and awaiting Task.Run brings subscriber
        /// exceptions back into the catch. With no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        private async void ReaderStatusChangeEventReceived(CCureReaderModeChangeEvent modeChangeEvent)
        {
            try
            {
                // Copies reader, UTC time and mode from the listener's event into the public event
                // type that subscribers receive.
                ReaderModeChangeEvent args = new ReaderModeChangeEvent();
                args.Reader = modeChangeEvent.Reader;
                args.Time = modeChangeEvent.UtcTime;
                args.ReaderMode = modeChangeEvent.ReaderMode;
                await Task.Run(() => { OnReaderModeChange?.Invoke(args); });
            }
            catch (Exception e)
            {
                log.Error("Error invoking reader status change handler.", e);
            }
        }


        /// <summary>
        /// Stops listening and drops the reference without calling Dispose, which the restart path
        /// in StartReaderModeChangeListener does call.
        /// </summary>
        public override void StopReaderModeChangeListener()
        {
            _readerStatusQuery.StopListen();
            _readerStatusQuery = null;
        }

        public override ReaderModeChangeEvent GetLastReaderModeEvent(IReader reader, DateTime? startTime = null)
        {
            return null;
        }

        public override List<ReaderModeChangeEvent> GetLastReaderModeEvent(List<IReader> reader, DateTime? startTime = null)
        {
            return new List<ReaderModeChangeEvent>();
        }

        #endregion

        #region Event Overrides

        public override List<IHardwareEvent> GetGenericEvents(List<string> eventText, DateTime startTime, DateTime? endtime = null)
        {
            return new List<IHardwareEvent>(); ;
        }

        public override void StartGenericEventListener(List<string> overrideEvents)
        {
        }

        public override void StopGenericEventListener()
        {
        }

        #endregion

        public override List<ITimezoneSchedule> GetReaderActiveTimezone(IReader reader)
        {
            return new List<ITimezoneSchedule>();
        }

        public bool ModifyCcureInstance<T>(long objectId, List<KeyValuePair<string, string>> fieldValues) where T : CCureBaseObject
        {
            return this.ModifyCcureInstanceAsync<T>(objectId, fieldValues).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Translates each key before the PUT. A key matching a property name, ignoring case,
        /// becomes that property's ApiField name, or its exact property name when no ApiField
        /// attribute is present. Any other key is treated as a user-defined field: "badgeColor"
        /// becomes "UDF__badgeColor_", while "UDF__Dept_" passes through unchanged. Values are sent
        /// exactly as given.
        /// </summary>
        public Task<bool> ModifyCcureInstanceAsync<T>(long objectId, List<KeyValuePair<string, string>> fieldValues) where T : CCureBaseObject
        {
            Type _apiType = typeof(T);
            PropertyInfo[] _properties = _apiType.GetProperties();
            List<KeyValuePair<string, string>> _translatedFieldValues = new List<KeyValuePair<string, string>>();
            foreach (var fieldValue in fieldValues)
            {
                var fieldName = fieldValue.Key;
                var _prop = _properties.FirstOrDefault(p => p.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                if (_prop == null)
                {
                    if (!fieldName.StartsWith("UDF__"))
                        fieldName = $"UDF__{fieldName}_";
                }
                else
                {
                    fieldName = _prop.Name;
                    var apiFieldAttribute = _prop.GetCustomAttributes(typeof(ApiField), false).FirstOrDefault();
                    if (apiFieldAttribute != null)
                        fieldName = (apiFieldAttribute as ApiField).Name;
                }
                _translatedFieldValues.Add(new KeyValuePair<string, string>(fieldName, fieldValue.Value));
            }

            return this.WebClient.Put<T>(objectId, _translatedFieldValues);
        }

        public int AddCcureInstance<T>(T instance, params string[] fieldsToSet) where T : CCureBaseObject
        {
            return this.AddCcureInstanceAsync<T>(instance, fieldsToSet).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A null instance throws ArgumentNullException. An empty field list throws
        /// ArgumentException, and a null list also fails inside Any. Each named field is read from
        /// the instance, a null value is sent as an empty string, and the result is whatever the
        /// web client's Post returns.
        /// </summary>
        public Task<int> AddCcureInstanceAsync<T>(T instance, params string[] fieldsToSet) where T : CCureBaseObject
        {
            if (instance == null)
                throw new ArgumentNullException("instance");
            if (!fieldsToSet.Any())
                throw new ArgumentException("fieldsToSet must be populated.");
            Type _apiType = typeof(T);
            PropertyInfo[] _properties = _apiType.GetProperties();
            List<KeyValuePair<string, string>> _fieldValues = new List<KeyValuePair<string, string>>();
            foreach (var field in fieldsToSet)
            {
                var _prop = _properties.FirstOrDefault(p => p.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
                if (_prop == null)
                {
                    string _translatedName = field;
                    if (!field.StartsWith("UDF__"))
                        _translatedName = $"UDF__{field}_";
                    // The lookup uses the name as the caller wrote it, not the UDF__ form that is
                    // sent to the server.
                    var _value = instance.GetPropertyValue(field);
                    if (_value != null)
                        _fieldValues.Add(new KeyValuePair<string, string>(_translatedName, _value.ToString()));
                    else
                        _fieldValues.Add(new KeyValuePair<string, string>(_translatedName, String.Empty));
                }
                else
                {
                    // Property values are sent using their ToString form, so their formatting
                    // depends on each property type's ToString.
                    object _val = _prop.GetValue(instance);
                    string _valueStr = _val != null ? _val.ToString() : String.Empty;
                    string _propName = _prop.Name;
                    var apiFieldAttribute = _prop.GetCustomAttributes(typeof(ApiField), false).FirstOrDefault();
                    if (apiFieldAttribute != null)
                        _propName = (apiFieldAttribute as ApiField).Name;
                    _fieldValues.Add(new KeyValuePair<string, string>(_propName, _valueStr));
                }
            }

            return this.WebClient.Post<T>(_fieldValues);
        }

        public override void DeleteInstance<T>(T instance)
        {
            this.DeleteInstanceAsync(instance).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The server type is resolved from the static type T through the helper, not from the
        /// runtime type of the instance; anything that is not a CCureBaseObject is rejected before
        /// a request is made.
        /// </summary>
        public override Task DeleteInstanceAsync<T>(T instance) 
        {
            var inst = instance as CCureBaseObject;
            if (inst == null)
                throw new ArgumentException("instance must be a CCureBaseObject");
            Type _apiType = CCureApiClassHelper.GetPacsInterfaceImplementationType(typeof(T));
            return this.WebClient.Delete(_apiType, inst.ObjectID);
        }

        #region IDispose
        /// <summary>
        /// Disposal logs out. Because any exception is swallowed, disposing a context that never
        /// connected or cannot reach the server does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Disconnect();
            }
            catch
            {
                // If there is no connection, does not care about the exception 
                // If threre is an error logging out - nothing to do here.   
            }
        }
        #endregion

        /// <summary>
        /// Assigning and removing access pass caller-built requests straight to the web client and
        /// return its success flag.
        /// </summary>
        public async Task<bool> AssignAccessAsync(AssignAccessRequest request)
        {
            return await WebClient.Post(request);
        }

        public async Task<bool> RemoveAccessAsync(UnassignAccessRequest request)
        {
            return await WebClient.Post(request);
        }



        /// <summary>
        /// Posts the caller's image request unchanged and returns the web client's success flag.
        /// </summary>
        public async Task<bool> AddCardholderPhotoAsync(AddPersonnelImageRequest request)
        {
            return await WebClient.Post(request);
        }

        /// <summary>
        /// Overload for a caller-built request; unlike the date-range version it does no logging,
        /// and it yields null when the result is not a List&lt;JournalEvent&gt;.
        /// </summary>
        public async Task<List<JournalEvent>> GetHistoricEventsAsync(HistoricEventRequest request)
        {
            return await WebClient.PostWithReturn(request) as List<JournalEvent>;
        }

        #region Non-Implemented Methods
        /// <summary>
        /// The generic add and modify overrides always throw NotSupportedException; objects are
        /// added and changed through AddCcureInstanceAsync and ModifyCcureInstanceAsync with
        /// explicit field lists.
        /// </summary>
        public override Task<T> AddInstanceAsync<T>(T instance)
        {
            throw new NotSupportedException();
        }

        public override Task<T> ModifyInstanceAsync<T>(T instance)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
