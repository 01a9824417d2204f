using Zenlerel.Policies;
using GardaVia.Configuration;
using GardaVia.LnlOpenAccess.ZenlerelModels;
using GardaVia.LnlOpenAccess.Exceptions;
using GardaVia.LnlOpenAccess.Extensions;
using GardaVia.LnlOpenAccess.ObjectModel;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using GardaVia.PacsCmn.Configuration;
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using Dapper;
using Flurl;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Version = GardaVia.LnlOpenAccess.Version;
using DefaultPolicyConfig = GardaVia.Configuration.DefaultPolicyConfig;
using NullValueHandling = Newtonsoft.Json.NullValueHandling;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// The OAContext holds methods for querying and modifying objects and configurations within Openaccess.
    /// </summary>
    public class OAContext : AccessControlContext
    {
        #region Fields

        /// <summary>
        /// Log for this context.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The default OnGuard Api address to use if one is
        /// not provided by the client.
        /// </summary>
        private const string DEFAULT_API_URL = "https://localhost:8080/";

        /// <summary>
        /// The default value for the page size.
        /// </summary>
        public const int DEFAULT_PAGE_SIZE = 100;

        /// <summary>
        /// The maximum for the page size.
        /// </summary>
        public const int MAX_PAGE_SIZE = 100;

        /// <summary>
        /// The minimum session refresh time, in minutes.
        /// </summary>
        private const int MIN_SESSION_REFRESH_MINUTES = 100000;

        private const string SUCCESS = "SUCCESS";

        private const string ERROR = "ERROR";

        private const string API_VERSION = "1.0";

        /// <summary>
        /// The non production application id.
        /// </summary>
        private const string NONPROD_APPLICATION_ID = "OPEN_ACCESS_NON_PRODUCTION";

        /// <summary>
        /// The context id for log debugging use. If the webclient does not get
        /// initialized for some reason we have this to try and track the connect
        /// and disconnect calls between PACS.
        /// </summary>
        private string _contextId;

        /// <summary>
        /// The minimum time to wait between updating panel statuses, in minutes.
        /// </summary>
        internal const int PANEL_STATUS_UPDATE_GRANULARITY = 1;

        /// <summary>
        /// Map of panel ID to timestamp of the last time that panel's online 
        /// status was updated.
        /// </summary>
        internal static Dictionary<string, DateTime> LastPanelStatusUpdateTimeMap
            = new Dictionary<string, DateTime>();

        /// <summary>
        /// Cached class properties, keyed by OnGuard class name.
        /// </summary>
        public static Dictionary<string, List<IFieldProperty>> OaClassProperties
            = new Dictionary<string, List<IFieldProperty>>();

        /// <summary>
        /// The json converter for this instance.
        /// </summary>
        private OaJsonConverter _jsonConverter;

        /// <summary>
        /// Holds the reader mode change query object.
        /// </summary>
        private OaEventQuery<OaHardwareEvent> _rdrModeQuery;

        /// <summary>
        /// Holds the generic event query object.
        /// </summary>
        private OaEventQuery<OaHardwareEvent> genEventQuery;

        private List<string> genericEventFilter;

        /// <summary>
        /// Indicates whether to include reader mode change reason when generating 
        /// reader mode change events.
        /// </summary>
        private bool _includeReaderChangeReason;

        /// <summary>
        /// Readers to monitor for mode changes.
        /// </summary>
        IEnumerable<IReader> _monitoredReaders;

        /// <summary>
        /// Reader timezone database monitor worker to 
        /// generate mode change events.
        /// </summary>
        private OaReaderTzModeMonitor _readerTzMonitorWorker;
        #endregion

        #region Properties
        /// <summary>
        /// The Gateway authentication provider.
        /// </summary>
        internal IGatewayAuthenticationProvider GatewayAuthProvider { get; private set; }

        /// <summary>
        /// The web client being used to connect to OnGuard.
        /// </summary>
        internal OpenAccessWebClient WebClient { get; set; }

        /// <summary>
        /// Whether the connect method has been called on this instance. 
        /// Used to facilitate lazy connection.
        /// </summary>
        internal bool ConnectCalled { get; set; }

        /// <summary>
        /// Gets the date and time at which the logged password expires.
        /// Please note that this number is only accurate until the next request happens to OnGuard.
        /// </summary>
        public DateTime? PasswordExpirationTime
        {
            get
            {
                return WebClient.PasswordExpirationTime;
            }
        }

        /// <summary>
        /// Called by a park/acknowledge call on a device.
        /// </summary>
        public override event DeviceStatusChangeEventHandler OnDeviceStatusChange;

        /// <summary>
        /// Called by the change reader mode via software command.
        /// </summary>
        public override event ReaderModeChangeEventHandler OnReaderModeChange;

        /// <summary>
        /// Called when a generic event is received from the panel.
        /// </summary>
        public override event HardwarEventReceivedHandler<IEvent> OnGenericEvent;

        /// <summary>
        /// Readers for which to monitor for mode changes.
        /// </summary>
        public IEnumerable<IReader> ModeChangeMonitoredReaders
        {
            get
            {
                return _monitoredReaders;
            }
            set
            {
                _monitoredReaders = value;
                if (_readerTzMonitorWorker != null)
                {
                    _readerTzMonitorWorker.ReadersToMonitor = value;
                }
            }
        }

        /// <summary>
        /// Front-end for the server to use when connecting to OnGuard.
        /// </summary>
        public new string ApiAddress
        {
            get
            {
                // Always ends with a slash, so that path segments are added after the base path
                // rather than replacing it.
                if (!base.ApiAddress.EndsWith("/"))
                {
                    return base.ApiAddress + "/";
                }
                return base.ApiAddress;
            }
            set { base.ApiAddress = value; }
        }

        /// <summary>
        /// Provides access to a static member of type AccessControlContext that
        /// every individual implementation can refer to so that I don't continuously
        /// need to write "AccessControlContext.Instance as" whatever PacsContext
        /// an implementation uses.
        /// </summary>
        public static OAContext OaInstance
        {
            get
            {
                // This cast throws if the shared instance was set by another kind of context.
                return (OAContext)AccessControlContext.Instance;
            }
            private set
            {
                AccessControlContext.Instance = value;
            }
        }

        /// <summary>
        /// Public property to set the TLS1.2 certificate full path.
        /// </summary>
        public string TLSCertFullPath { get; set; } = string.Empty;

        /// <summary>
        /// The default application guid.
        /// </summary>
        public override string DEFAULT_APP_ID
        {
            get
            {
                return NONPROD_APPLICATION_ID;
            }
        }
        /// <summary>
        /// Id defines the interface we are using (Open Access).
        /// </summary>
        private const int OUTPUT_ID_TYPE = 0;
        /// <summary>
        /// Part of the id that specifies the panel #.
        /// </summary>
        private const int OUTPUT_ID_PANELID = 1;
        /// <summary>
        /// Part of the id that specifies the device # (reader # or output #).
        /// </summary>
        private const int OUTPUT_ID_DEVICEID = 2;
        /// <summary>
        /// Part of the id that specifies the sub-device # (Alarm input/ouputs on intelligent panels).
        /// </summary>
        private const int OUTPUT_ID_SUBDEVICEID = 3;


        /// <summary>
        /// Semaphore limiting the number of processes asking what the reader
        /// change mode change event is to 4 at a time/
        /// </summary>
        private SemaphoreSlim _readerModeChangeSemaphore = new SemaphoreSlim(4);

        #endregion

        #region OaContext construction

        /// <summary>
        /// Creates an OaContext with default configuration values.
        /// </summary>
        public OAContext()
        {
            InternalInitialize();
        }

        /// <summary>
        /// Initializes an OaContext with the given <see cref="PacsApiConfigElement"/> configuration. 
        /// </summary>
        /// <param name="config">The config from which to get required OAContext settings.</param>
        public OAContext(PacsApiConfigElement config)
        {
            InternalInitialize();
            SetConfiguration(config);
        }

        /// <summary>
        /// Initializes an OaContext with the given <see cref="config"/> configuration. 
        /// </summary>
        /// <param name="config">The config from which to get required OAContext settings.</param>
        public OAContext(PacsApiJsonConfig config)
        {
            InternalInitialize();
            SetConfiguration(config);
        }

        /// <summary>
        /// Initializes an OaContext with the given <see cref="config"/> configuration. 
        /// </summary>
        /// <param name="config">The config from which to get required OAContext settings.</param>
        /// <param name="gatewayAuthenticationProvider">
        /// An authentication provider the OAContext will use to generate a gateway token.
        /// </param>
        public OAContext(PacsApiJsonConfig config, IGatewayAuthenticationProvider gatewayAuthenticationProvider)
        {
            InternalInitialize();
            SetConfiguration(config);
            GatewayAuthProvider = gatewayAuthenticationProvider ?? throw new ArgumentNullException(nameof(gatewayAuthenticationProvider));
        }

        /// <summary>
        /// Contains intialization code to initialize items for all OAContext constructors.
        /// </summary>
        private void InternalInitialize()
        {
            //the static property on the base class is used by all child classes
            //for convenience, so that any child class can use AccessControlContext.Instance
            OaInstance = this;
            _jsonConverter = new OaJsonConverter(this, typeof(OpenAccessBaseObject), typeof(Dictionary<string, string>), typeof(OpenAccessValueMappedProperty));

            //the following line ensures that we're using the client
            //library compatible with at least TLS1.2. This is required
            //for OnGuard 8.0 as we must used TLS1.2.
            ServicePointManager.Expect100Continue = true;
            // This replaces the process-wide protocol setting, so it affects every HTTP client in
            // the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _contextId = Guid.NewGuid().ToString();
            log.Info($"New OA Context ID {_contextId}");
        }

        /// <summary>
        /// Sets this object's properties using the given configuration, and builds
        /// the required connection string for database usage.
        /// </summary>
        /// <param name="config">The configuration from which to pull values.</param>
        public void SetConfiguration(PacsApiConfigElement config)
        {
            ApplicationID = config.ClientId;
            ApiAddress = config.ApiServer;
            UserName = config.ApiUsername;
            Password = StringCipher.TryToDecrypt(config.ApiPassword);

            EventsApiAddress = config.EventsApiServer;
            EventsUserName = config.EventsApiUsername;
            EventsPassword = StringCipher.TryToDecrypt(config.EventsApiPassword);


            //build the DB connection string here
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = config.DatabaseServer;

            //only set the UID if the password is provided instead of using NT authentication.
            if (!string.IsNullOrWhiteSpace(config.DatabasePassword))
            {
                builder.UserID = config.DatabaseUser;
                builder.Password = StringCipher.TryToDecrypt(config.DatabasePassword);
            }

            builder.InitialCatalog = config.DatabaseName;
            builder.IntegratedSecurity = config.DatabaseWindowsAuthentication;

            DBConnectionString = builder.ToString();


            if (config.PollyPolicyConfig != null)
            {
                DefaultPolicyConfig = new DefaultPolicyConfig
                {
                    RetryCount = config.PollyPolicyConfig.RetryCount,
                    RetryProgressiveMult = config.PollyPolicyConfig.RetryMult,
                    RetryProgressivePow = config.PollyPolicyConfig.RetryPow,
                };
            }
        }

        public void SetConfiguration(PacsApiJsonConfig config)
        {
            ApplicationID = StringCipher.TryToDecrypt(config.ClientId);
            // If the client id is empty, the API key is used in its place.
            if (string.IsNullOrEmpty(ApplicationID))
            {
                ApplicationID = StringCipher.TryToDecrypt(config.ApiKey);
            }

            ApiAddress = config.Server;
            UserName = config.Username;
            Password = StringCipher.TryToDecrypt(config.Password);

            EventsApiAddress = config.EventsServer;
            EventsUserName = config.EventsUsername;
            EventsPassword = StringCipher.TryToDecrypt(config.EventsPassword);


            DBConnectionString = config.DatabaseConnectionString;

            if (!string.IsNullOrEmpty(config.AuthenticationAuthority))
            {
                AuthenticationAuthority = new PacsAuthenticationAuthority { AuthorityName = config.AuthenticationAuthority };
            }
            DefaultPolicyConfig = config.DefaultPolicyConfig;
        }
        #endregion

        #region Open Access direct url functions
        /// <summary>
        /// Returns pass expiration policy boolean async
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsPasswordExpirationPolicyEnabledAsync()
        {
            var response = await WebClient.IsPasswordExpirationPolicyEnabledAsync();
            return response;
        }
        #endregion

        #region IAccessControlContext implementation

        /// <summary>
        /// Initializes the client object that will be used
        /// to call OnGuard commands.
        /// 
        /// Must have an application ID before calling.
        /// </summary>
        public override void Connect()
        {
            ConnectAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Initializes the client object that will be used
        /// to call OnGuard commands.
        /// </summary>
        public override async Task ConnectAsync()
        {
            log.Debug($"Connect on context ID {_contextId}");

            ConnectCalled = true;
            if (string.IsNullOrEmpty(ApplicationID))
            {
                throw new InvalidOperationException("ApplicationID cannot be null");
            }
            if (string.IsNullOrEmpty(UserName))
            {
                throw new InvalidOperationException("Username cannot be null");
            }
            if (string.IsNullOrEmpty(ApiAddress))
            {
                throw new InvalidOperationException("ApiAddress/Server cannot be null");
            }

            // The web client is created once and reused until Disconnect. Later changes to the
            // address or credentials have no effect until then.
            EnsureWebClientCreated();

            if (AuthenticationAuthority == null)
            {
                AuthenticationAuthority = new PacsAuthenticationAuthority
                {
                    AuthorityId = "-1",
                    AuthorityName = "<Internal>"
                };
            }

            //divide and conquer. get a list of the directories
            List<Lnl_Directory> allDirs = await GetDirectories();
            // The directory name is matched without regard to case. If no authority is configured,
            // the one named <Internal> is used.
            Lnl_Directory matchingDirectory = allDirs
                .FirstOrDefault(d => string.Equals(d.Name, AuthenticationAuthority.AuthorityName, StringComparison.InvariantCultureIgnoreCase));

            if (matchingDirectory == null)
            {
                throw new ArgumentOutOfRangeException($"Directory [{AuthenticationAuthority.AuthorityName}] not found.");
            }
            WebClient.Directory = matchingDirectory;

            //logon with the directory to get proper dir id.
            await WebClient.Logon();

            // Cardholder and badge properties are cached together. A failure in either one is only
            // logged.
            await Task.WhenAll(
                CacheClassPropertiesAsync(typeof(Lnl_Cardholder)),
                CacheClassPropertiesAsync(typeof(Lnl_Badge)));
            log.Info($"Returning from Connect on context {_contextId}. Class Properties Cached: {string.Join(";", ClassProperties.Keys)}");
        }

        private void EnsureWebClientCreated()
        {
            if (WebClient != null)
            {
                //don't do anything.
                return;
            }
            WebClient = GatewayAuthProvider != null ? new OpenAccessWebClient(ApiAddress, ApplicationID, UserName, Password, DefaultPolicyConfig, GatewayAuthProvider) : new OpenAccessWebClient(ApiAddress, ApplicationID, UserName, Password, DefaultPolicyConfig);
            WebClient.OaContextId = _contextId;
        }


        /// <summary>
        /// Call to determine if a response is returned from the API address.
        /// This method does not call Connect.
        /// </summary>
        public override void ValidateConnection()
        {
            ValidateConnectionAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Call to determine if a response is returned from the API address.
        /// This method does not call Connect/ConnectAsync.
        /// </summary>
        /// <returns>A task (Not a Task/OaTask with a value).</returns>
        public async override Task ValidateConnectionAsync()
        {
            if (!ConnectCalled)
            {
                //Connect calls this function. If connect is called, we don't
                //need to call connect. However, if it hasn't been called then
                //we need to call connect to determine the validity of the API Address.
                await ConnectAsync();
            }
            else
            {
                //issue a simple get of an object.
                var panel = ExecuteQuery<Lnl_Panel>(p => p.ID > 0).FirstOrDefault();
                if (panel != null)
                {
                    log.Debug($"Validated connection - panel validated: [{panel.Name}]");
                }
                else
                {
                    log.Debug($"Validated connection - no panels in OnGuard.");
                }
            }
        }


        /// <summary>
        /// Calls LogOff on the client object.
        /// </summary>
        public override void Disconnect()
        {
            log.Debug($"Disconnect on context ID {_contextId}");

            // The client is cleared so that the next connect builds a new one with the current
            // settings.
            WebClient?.LogOff();
            WebClient = null;
            this.ConnectCalled = false;
        }

        #endregion

        #region OaContext specific functions

        /// <summary>
        /// Gets a list of directories from OnGuard.
        /// </summary>
        /// <returns>A list of directories from OnGuard.</returns>
        public async Task<List<Lnl_Directory>> GetDirectories()
        {
            EnsureWebClientCreated();

            var json = await WebClient.Get(OAUriConstants.GetFlurlUrl(OAUriConstants.DIRECTORIES), logConnectIfNull: true);
            return OaDeserializer.Parse<Lnl_Directory>(json).item_list;
        }

        public async Task<List<EventSubscription>> GetSubscriptions()
        {
            EnsureWebClientCreated();

            var json = await WebClient.Get(OAUriConstants.GetFlurlUrl(OAUriConstants.EVENTSUBSCRIPTIONS));
            return OaDeserializer.Parse<EventSubscription>(json).item_list;
        }

        public async Task<List<EventSubscription>> DeleteSubscription(int id)
        {
            EnsureWebClientCreated();

            Url url = OAUriConstants.GetFlurlUrl(OAUriConstants.EVENTS).AppendPathSegment(id);
            var json = await WebClient.Delete(url, string.Empty);
            return OaDeserializer.Parse<EventSubscription>(json).item_list;
        }

        /// <summary>
        /// Sends a keep alive request to Open Access to keep a session alive.
        /// </summary>
        /// <returns></returns>
        public async Task KeepAlive()
        {
            await WebClient.Get(OAUriConstants.GetFlurlUrl(OAUriConstants.KEEPALIVE));
        }


        /// <summary>
        /// Gets logged events from OnGuard
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="page_size"></param>
        /// <param name="page_number"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public async Task<List<LoggedEvents>> GetLoggedEvents(
            string filter,
            int page_size = DEFAULT_PAGE_SIZE,
            int page_number = 1, string orderBy = "")
        {
            EnsureWebClientCreated();
            if (!ConnectCalled)
            {
                Connect();
            }
            if (String.IsNullOrEmpty(filter))
            {
                throw new ArgumentNullException("logged event filter cannot be null or empty");
            }

            var retList = new List<LoggedEvents>();

            // Caps the page size at 100. Larger values are lowered to 100, while zero or negative
            // values are passed to the server unchanged.
            page_size = page_size <= MAX_PAGE_SIZE ? page_size : MAX_PAGE_SIZE;

            var result = new OpenAccessResultSet<LoggedEvents>();
            // Runs until the page just read is the last one. A fresh result set has page_number 0,
            // so the first request is always sent. Example: with total_pages 3, pages 1, 2 and 3
            // are fetched and the loop ends once page_number equals 3. If the caller starts past
            // page 1, only the remaining pages are read.
            while (result.page_number == 0 || result.page_number < result.total_pages)
            {
                Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.LOGGEDEVENTS))
                    .SetQueryParam("filter", filter)
                    .SetQueryParam("page_number", page_number)
                    .SetQueryParam("page_size", page_size)
                    .SetQueryParam("order_by", orderBy)
                    .SetQueryParam("queue", false);

                var json = await WebClient.Get(url);

                result = OaDeserializer.Parse<LoggedEvents>(json);

                retList.AddRange(result.item_list);

                page_number++;
            }

            return retList;
        }

        /// <summary>
        /// Function to pull information from drop down class requests
        /// </summary>
        /// <param name="className"></param>
        /// <param name="page_size"></param>
        /// <param name="page_number"></param>
        /// <param name="orderBy"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [Obsolete("Use GetInstancesAsync<T> instead", true)]
        public async Task<IEnumerable<OpenAccessValueMappedProperty>> GetDropDownInstances(string className, int page_size = DEFAULT_PAGE_SIZE, int page_number = 1, string orderBy = "", string filter = "")
        {
            page_size = (page_size <= MAX_PAGE_SIZE) ? page_size : MAX_PAGE_SIZE;

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", className)
                .SetQueryParam("page_number", page_number)
                .SetQueryParam("page_size", page_size);
            if (!string.IsNullOrWhiteSpace(filter))
            {
                url.SetQueryParam("filter", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                url.SetQueryParam("order_by", orderBy);
            }

            var json = await WebClient.Get(url);

            var result = OaDeserializer.Parse<OpenAccessValueMappedProperty>(json);

            return result.item_list;
        }

        /// <summary>
        /// Returns a list of instances for a specific class.
        /// </summary>
        /// <param name="className">The class name to request.</param>
        /// <param name="page_size">The page size.</param>
        /// <param name="page_number">The page number.</param>
        /// <param name="orderBy">Sort order.</param>
        /// <param name="filter">Filter for instance list.</param>
        /// <returns></returns>
        [Obsolete("Use GetInstancesAsync<T> instead", true)]
        public async Task<IEnumerable<OpenAccessBaseObject>>
            GetClassInstances(string className,
                              int page_size = DEFAULT_PAGE_SIZE,
                              int page_number = 1,
                              string orderBy = "",
                              string filter = "")
        {
            page_size = (page_size <= MAX_PAGE_SIZE) ? page_size : MAX_PAGE_SIZE;

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", className)
                .SetQueryParam("page_number", page_number)
                .SetQueryParam("page_size", page_size);
            if (!string.IsNullOrWhiteSpace(filter))
            {
                url.SetQueryParam("filter", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                url.SetQueryParam("order_by", orderBy);
            }

            var json = await WebClient.Get(url);

            var result = OaDeserializer.Parse<OpenAccessBaseObject>(json);

            return result.item_list;
        }

        /// <summary>
        /// Gets a list of all instances of the given class present in OnGuard.
        /// </summary>
        /// <param name="page_size">The size of the page to return. Max is 100.</param>
        /// <param name="page_number">The page number to fetch.</param>
        /// <returns></returns>
        public override List<T> GetInstances<T>(
            int page_size = DEFAULT_PAGE_SIZE,
            int page_number = 1,
            string orderBy = "",
            string filter = "")
        {
            return GetInstancesAsync<T>(page_size, page_number, orderBy, filter).GetAwaiter().GetResult();
        }

        public override async Task<List<T>> GetInstancesAsync<T>(
            int page_size = DEFAULT_PAGE_SIZE,
            int page_number = 1,
            string orderBy = "",
            string filter = "")
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var startTime = DateTime.Now;

            //with how mapped properties/concrete classes are handled, we no longer need
            //to call out specific methods for mapped properties. They're handled as part
            //of the serialization.
            Type classType = OaClassMapper.GetPacsInterfaceImplementationType(typeof(T));

            var className = LnlClass.GetLnlClass(classType);
            List<T> objList = new List<T>();

            page_size = (page_size <= MAX_PAGE_SIZE) ? page_size : MAX_PAGE_SIZE;

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", className)
                .SetQueryParam("page_number", page_number)
                .SetQueryParam("page_size", page_size);
            if (!string.IsNullOrWhiteSpace(filter))
            {
                url.SetQueryParam("filter", filter);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                url.SetQueryParam("order_by", orderBy);
            }

            var json = await WebClient.Get(url);

            var result = OaDeserializer.Parse<T>(json);

            objList.AddRange(result.item_list);

            // Fetches the following pages by calling itself once per page, so a result with N
            // pages makes N requests in a row. Each call adds its page after the pages already
            // collected, which keeps the server's order.
            if (result.page_number < result.total_pages)
            {
                log.Debug($"GetInstances<{className}> Processing page {page_number} of {result.total_pages}. Total seconds: {(DateTime.Now - startTime).TotalSeconds}. Time per page: {Math.Round((DateTime.Now - startTime).TotalSeconds, 3)}");

                //there's still another page to pull. Call ourselves w/ page number + 1.
                var additionalResults = await GetInstancesAsync<T>(page_size, page_number + 1, orderBy, filter);
                objList.AddRange(additionalResults);
            }
            log.Debug($"Processed GetInstances<{className}>: Total time: {(DateTime.Now - startTime).TotalSeconds}");
            return objList;
        }

        /// <summary>
        /// Gets a list of all instances of the given class present in PACS.
        /// </summary>
        /// <param name="qo">The query options to apply.</param>
        /// <returns></returns>
        public override List<T> GetInstances<T>(IQueryOptions qo)
        {
            return GetInstancesAsync<T>(qo).GetAwaiter().GetResult();
        }

        public override async Task<List<T>> GetInstancesAsync<T>(IQueryOptions qo)
        {
            if (!this.ConnectCalled)
            {
                this.Connect();
            }

            //with how mapped properties/concrete classes are handled, we no longer need
            //to call out specific methods for mapped properties. They're handled as part
            //of the serialization.
            Type classType = OaClassMapper.GetPacsInterfaceImplementationType(typeof(T));

            string className = LnlClass.GetLnlClass(classType);
            List<T> objList = new List<T>();

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", className);

            url = url.AddQueryOptions(qo as OpenAccessQueryOptions);

            string json = await this.WebClient.Get(url);

            OpenAccessResultSet<T> result = OaDeserializer.Parse<T>(json);

            objList.AddRange(result.item_list);

            // Recurses once per remaining page. Each recursive call reuses the same options
            // object, with PageNumber moved on by one.
            if (result.page_number < result.total_pages)
            {
                // This changes the caller's query options object in place. When the call returns,
                // qo.PageNumber points at the last page that was fetched, not the page the caller
                // asked for.
                qo.PageNumber++;

                //there's still another page to pull. Call ourselves w/ page number + 1.
                var additionalResults = await this.GetInstancesAsync<T>(qo);
                objList.AddRange(additionalResults);
            }
            return objList;
        }


        internal void CacheClassProperties(Type type)
        {
            //force this into an async task
            Task.Run(() =>
                this.CacheClassPropertiesAsync(type)).Wait();
        }

        /// <summary>
        /// Any failure is logged and not thrown, so Connect still finishes even when the properties
        /// cannot be cached.
        /// </summary>
        internal async Task CacheClassPropertiesAsync(Type type)
        {
            try
            {
                log.Debug($"Cache class properties for [{type.Name}].");

                if (!ConnectCalled)
                {
                    Connect();
                }

                var className = LnlClass.GetLnlClass(type);
                Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.TYPE))
                    .SetQueryParam("type_name", className);


                string json = await WebClient.Get(url);

                var props = OaDeserializer.ParseProperties(json);

                if (type == typeof(Lnl_Badge))
                {
                    var badgeTypes = await GetInstancesAsync<Lnl_BadgeType>();
                    // The badge class must have a TYPE property. If it does not, First throws, and
                    // the error is logged by the catch below, which leaves the cache unchanged.
                    var propTypes = props.First(p => string.Equals("TYPE", p.PropertyName, StringComparison.InvariantCultureIgnoreCase));
                    propTypes.PossibleValues = new Dictionary<int, string>();
                    foreach (var badgeType in badgeTypes)
                    {
                        try
                        {
                            // A badge type id that appears twice keeps its first name, and the
                            // duplicate is logged.
                            propTypes.PossibleValues.Add(badgeType.Id, badgeType.Name);
                        }
                        catch (Exception)
                        {
                            log.Warn($"Item with ID {badgeType.Id} already exists. New: {badgeType.Name}");
                        }
                    }
                }


                // The cached property list for this class is replaced. The dictionary is static,
                // so every context shares it, and it is updated under a lock, as Connect caches
                // two classes at once.
                lock (OaClassProperties)
                {
                    if (OaClassProperties.ContainsKey(className))
                    {
                        OaClassProperties.Remove(className);
                    }
                    OaClassProperties.Add(className, props);
                }
            }
            catch (Exception ex)
            {
                log.Error($"Error caching class properties for {type.Name}.", ex);
            }
        }

        /// <summary>
        /// Gets all class properties for the given type name.
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public List<IFieldProperty> GetClassProperties(string typeName)
        {
            return GetClassPropertiesAsync(typeName).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets all class properties for the given type name.
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public async Task<List<IFieldProperty>> GetClassPropertiesAsync(string typeName)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.TYPE))
                .SetQueryParam("type_name", typeName);

            string json = await WebClient.Get(url);


            return OaDeserializer.ParseProperties(json);
        }


        /// <summary>
        /// Gets all class properties for the given type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public override List<IFieldProperty> GetClassProperties(Type type)
        {
            return GetClassPropertiesAsync(type).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Gets all class properties for the given type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<List<IFieldProperty>> GetClassPropertiesAsync(Type type)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var typeName = LnlClass.GetLnlClass(type);

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.TYPE))
                .SetQueryParam("type_name", typeName);

            string json = await WebClient.Get(url);

            return OaDeserializer.ParseProperties(json);
        }


        /// <summary>
        /// Creates a new OaInstance<T> object using the given instance,
        /// including setting the appropriate ClassName.
        /// </summary>
        /// <typeparam name="T">The base object type being created.</typeparam>
        /// <param name="instance">The newly created instance of the base object.</param>
        /// <returns></returns>
        private OaInstance<T> CreateInstance<T>(T instance)
           where T : class
        {
            var oaInstance = new OaInstance<T>() { property_value_map = instance };
            if (instance.GetType() == typeof(OpenAccessValueMappedProperty))
            {
                oaInstance.type_name = (instance as OpenAccessValueMappedProperty).DropdownClassName;
            }
            else
            {
                oaInstance.type_name = LnlClass.GetLnlClass(OaClassMapper.GetPacsInterfaceImplementationType(instance.GetType()));
            }
            return oaInstance;
        }

        /// <summary>
        /// Adds the given instance to OnGuard.
        /// </summary>
        /// <param name="instance">The instance to add.</param>
        public override T AddInstance<T>(T instance)
        {
            return AddInstanceAsync<T>(instance).GetAwaiter().GetResult();
        }

        public async override Task<T> AddInstanceAsync<T>(T instance)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var oaInstance = CreateInstance(instance);
            string json = JsonConvert.SerializeObject(oaInstance, new JsonConverter[] { _jsonConverter });

            string typeName = string.Empty;

            if (typeof(T) == typeof(OpenAccessValueMappedProperty))
            {
                typeName = (instance as OpenAccessValueMappedProperty).DropdownClassName;
                log.Debug($"Creating new instance of dropdown class {typeName}");
            }
            else
            {
                typeName = LnlClass.GetLnlClass(OaClassMapper.GetPacsInterfaceImplementationType(typeof(T)));
                log.Debug($"Creating new instance of class {typeName}");
            }


            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", typeName);


            var respString = await WebClient.Post(url, "POST", json);

            var respObj = OaDeserializer.Parse<T>(respString).item_list.First();

            // The key fields the server assigned are copied onto the caller's instance, and that
            // same instance is returned, not the copy from the response.
            if (instance is OpenAccessBaseObject)
            {
                (instance as OpenAccessBaseObject).SetKeyFieldsForNewObject(respObj);
            }
            else if (instance is OpenAccessValueMappedProperty)
            {
                (instance as OpenAccessValueMappedProperty).ID = (respObj as OpenAccessValueMappedProperty).ID;
            }

            return instance;

        }

        /// <summary>
        /// Modifies the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to modify.</param>
        public override T ModifyInstance<T>(T instance)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var oaInstance = CreateInstance(instance);
            string json = JsonConvert.SerializeObject(oaInstance, new JsonConverter[] { _jsonConverter });

            var typeName = LnlClass.GetLnlClass(OaClassMapper.GetPacsInterfaceImplementationType(typeof(T)));
            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", typeName);


            // This blocks on the asynchronous call.
            var respString = WebClient.Post(url, "PUT", json).GetAwaiter().GetResult();

            var respObj = OaDeserializer.Parse<T>(respString).item_list.First();

            return respObj;
        }

        /// <summary>
        /// Modifies the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to modify.</param>
        public async override Task<T> ModifyInstanceAsync<T>(T instance)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var oaInstance = CreateInstance(instance);
            string json = JsonConvert.SerializeObject(oaInstance, new JsonConverter[] { _jsonConverter });

            var typeName = LnlClass.GetLnlClass(OaClassMapper.GetPacsInterfaceImplementationType(typeof(T)));

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", typeName);


            var respString = await WebClient.Post(url, "PUT", json);
            var respObj = OaDeserializer.Parse<T>(respString).item_list.First();
            return respObj;
        }

        /// <summary>
        /// Modifies the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to modify.</param>
        /// <param name="fieldsToUpdate">The array of fields to update.</param>
        public T ModifyInstance<T>(T instance, List<string> fieldsToUpdate)
            where T : OpenAccessBaseObject
        {
            return ModifyInstanceAsync<T>(instance, fieldsToUpdate).GetAwaiter().GetResult();
        }

        public async Task<T> ModifyInstanceAsync<T>(T instance, List<string> fieldsToUpdate)
            where T : OpenAccessBaseObject
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var oaInstance = CreateInstance(instance);
            string json = string.Empty;



            // If specific fields are given, the key fields are added to the caller's list so the
            // server can identify the record. Note that this changes the list the caller passed
            // in. A null or empty list sends every field.
            if (fieldsToUpdate != null && fieldsToUpdate.Any())
            {
                fieldsToUpdate.AddRange(instance.GetKeyFields());
                var serializer = new OaJsonConverter(this, typeof(OpenAccessBaseObject), typeof(Dictionary<string, string>), typeof(OpenAccessValueMappedProperty));
                serializer.FieldsToSerialize = fieldsToUpdate;
                json = JsonConvert.SerializeObject(oaInstance, new JsonConverter[] { serializer });
            }
            else
            {
                json = JsonConvert.SerializeObject(oaInstance, new JsonConverter[] { _jsonConverter });
            }


            log.Debug($"json string [{json}]");

            var typeName = LnlClass.GetLnlClass(OaClassMapper.GetPacsInterfaceImplementationType(typeof(T)));


            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", typeName);


            var respString = await WebClient.Post(url, "PUT", json);

            var respObj = OaDeserializer.Parse<T>(respString).item_list.First();

            return respObj;
        }

        /// <summary>
        /// Modifies the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to modify.</param>
        /// <param name="fieldsToUpdate">The array of fields to update.</param>
        public T ModifyInstance<T>(T instance, params string[] fieldsToUpdate)
            where T : OpenAccessBaseObject
        {
            return ModifyInstance(instance, fieldsToUpdate.ToList());
        }

        /// <summary>
        /// Modifies the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to modify.</param>
        /// <param name="fieldsToUpdate">The array of fields to update.</param>
        public Task<T> ModifyInstanceAsync<T>(T instance, params string[] fieldsToUpdate)
            where T : OpenAccessBaseObject
        {
            return ModifyInstanceAsync(instance, fieldsToUpdate.ToList());
        }

        /// <summary>
        /// Deletes the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to delete.</param>
        public override void DeleteInstance<T>(T instance)
        {
            DeleteInstanceAsync(instance).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes the given instance in OnGuard.
        /// </summary>
        /// <param name="instance">The instance to delete.</param>
        public override Task DeleteInstanceAsync<T>(T instance)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            var oaInstance = CreateInstance(instance);
            string json = JsonConvert.SerializeObject(oaInstance, new JsonConverter[] { _jsonConverter });

            var typeName = LnlClass.GetLnlClass(OaClassMapper.GetPacsInterfaceImplementationType(typeof(T)));
            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.INSTANCES))
                .SetQueryParam("type_name", typeName);


            return WebClient.Delete(url, json);
        }


        /// <summary>
        /// Executes a method on a class, returning the results.
        /// </summary>
        /// <param name="emr">The various parameters for the execute method call.</param>
        /// <returns></returns>
        public string ExecuteMethod(ExecuteMethodRequest emr)
        {
            return ExecuteMethodAsync(emr).GetAwaiter().GetResult();
        }

        public Task<string> ExecuteMethodAsync(ExecuteMethodRequest emr)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            string json = JsonConvert.SerializeObject(emr,
                                                      Formatting.None,
                                                      new JsonSerializerSettings
                                                      {
                                                          NullValueHandling = NullValueHandling.Ignore,
                                                          DateFormatString = "yyyy-MM-ddTHH:mm:ssK",
                                                          DateTimeZoneHandling = DateTimeZoneHandling.Local
                                                      });

            Url url = ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.EXECMETHOD));


            return WebClient.Post(url, "POST", json);
        }

        /// <summary>
        /// Gets an event query object that can be used to query either historic or real-time events.
        /// </summary>
        /// <typeparam name="T">IEvent type to return.</typeparam>
        /// <returns></returns>
        public override PacsHardwareEventQuery<T> GetEventQuery<T>(string filter = "")
        {
            if (typeof(T) == typeof(IAccessEvent) || typeof(T) == typeof(Lnl_AccessEvent))
            {
                // Access event queries always use the fixed cardholder and device filter; a filter
                // passed in is added to it.
                return new OaHardwareEventQuery<T>(this, string.IsNullOrEmpty(filter) ? "cardholder_key gt 0 and device_id ne 0" : $"cardholder_key gt 0 and device_id ne 0 and ({filter})");
            }
            else
            {
                throw new NotSupportedException($"Event queries are not supported for type {typeof(T).Name}.");
            }
        }

        /// <summary>
        /// The event filter that every hardware event subscription carries.
        /// </summary>
        public string GetBaseEventQueryString()
        {
            return "business_event_class eq 'hardware_event'";
        }

        /// <summary>
        /// Executes a LINQ query against an OAContext. Does not actually execute until IQueryable.Count,
        /// IQueryable.ToArray, IQueryable.ToList are called.
        /// </summary>
        /// <typeparam name="T">Type of object to return.</typeparam>
        /// <param name="predicate">The predicate to apply to the query.</param>
        /// <returns></returns>
        public override IQueryable<T> ExecuteQuery<T>(Expression<Func<T, bool>> predicate)
        {
            if (!ConnectCalled)
            {
                this.Connect();
            }


            var query = new OAQuery<T>(this);
            return query.Where(predicate);
        }

        /// <summary>
        /// Creates a LINQ query against this context without a predicate.
        /// </summary>
        /// <typeparam name="T">Type of object to return.</typeparam>
        /// <returns></returns>
        public IQueryable<T> ExecuteQuery<T>()
        {
            return new OAQuery<T>(this);
        }

        public override T Create<T>()
        {
            var type = OaClassMapper.GetPacsInterfaceImplementationType(typeof(T));

            return (T)Activator.CreateInstance(type);
        }
        #endregion

        #region Functions with default PACS implementations

        public override List<IAccessLevel> GetAllAccessLevels()
        {
            return this.GetInstances<IAccessLevel>().ToList();
        }

        /// <summary>
        /// Gets all cardholders associated with the given list of access levels. This function
        /// is not optimized though and will make some calls to PACS more than once, so expect performance.
        /// do not return access level assignments and will not have their badges populated.
        /// </summary>
        /// <param name="accessLevels">The access levels for which to gather cardholders.</param>
        /// <returns></returns>
        [Obsolete("Use CardholderQueryEx with WithAccessLevelList", true)]
        public override List<ICardholder> GetCardholdersWithAccessLevels(List<IAccessLevel> accessLevels)
        {
            //if we aren't connected to OnGuard, go ahead and do that.
            if (!ConnectCalled)
            {
                Connect();
            }

            List<ICardholder> retList = new List<ICardholder>();

            //loop the access levels and gather the cardholders.
            foreach (var accessLevel in accessLevels)
            {
                retList.AddRange(GetCardholdersWithAccessLevel(accessLevel));
            }

            log.Debug(string.Format("Total cardholders with any access level requested: {0}", retList.Count));


            try
            {
                //get all badges in use by the cardholders
                var badges = GetInstances<Lnl_Badge>();
                foreach (ICardholder oach in retList.ToArray())
                {
                    try
                    {
                        oach.Badges = badges.Where(b => b.PERSONID.ToString() == oach.InternalId).ToList();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error saving badges for cardholder with ID " + oach.InternalId, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error getting badges for all cardholders.", ex);
            }
            return retList;
        }

        /// <summary>
        /// Returns cardholders matching the last changed criteria. Does not return access level assignments, nor do
        /// tiemzones exist on the assignments actually returned.
        /// </summary>
        /// <param name="lastChangedTime"></param>
        /// <returns></returns>
        [Obsolete("Use CardholderQueryEx with a badge filter", true)]
        public override List<ICardholder> GetCardholdersByLastChanged(DateTime lastChangedTime)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            List<ICardholder> retList = new List<ICardholder>();

            var cardholders = ExecuteQuery<Lnl_Cardholder>(ch => ch.LastChanged >= lastChangedTime).ToList();

            //Need to also pull cardholders with badges that have changed in the time window.
            var badges = ExecuteQuery<Lnl_Badge>(b => b.LASTCHANGED >= lastChangedTime).ToList();
            foreach (var badge in badges)
            {
                // First throws when a badge has no cardholder. Every cardholder found is given its
                // own changed badges.
                var ch = ExecuteQuery<Lnl_Cardholder>(c => c.ID == badge.PERSONID).First();
                ch.Badges = badges.Where(b => b.PERSONID == badge.PERSONID).ToList(); //set these badges just to populate them
                if (!cardholders.Any(c => c.ID == ch.ID))
                {
                    //need to make sure we didn't already pull this cardholder
                    cardholders.Add(ch);
                }
            }

            retList.AddRange(cardholders);

            return retList;
        }

        /// <summary>
        /// Returns cardholders matching the activate criteria. Does not return access level assignments, nor do
        /// tiemzones exist on the assignments actually returned.
        /// </summary>
        /// <param name="rangeStart"></param>
        /// <param name="rangeEnd"></param>
        /// <returns></returns>
        [Obsolete("Use CardholderQueryEx with a badge filter", true)]
        public override List<ICardholder> GetCardholdersByActivate(DateTime rangeStart, DateTime rangeEnd)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            if (rangeStart > rangeEnd)
            {
                throw new ArgumentException(string.Format("Range start [{0}] is after range end [{1}]", rangeStart, rangeEnd));
            }

            List<ICardholder> retList = new List<ICardholder>();
            var badges = new List<Lnl_Badge>();

           badges = ExecuteQuery<Lnl_Badge>(b => b.ACTIVATE >= rangeStart && b.ACTIVATE <= rangeEnd && b.StatusId == 1).ToList();

            if (badges == null || !badges.Any())
            {
                log.Debug(string.Format("No active badges found that activate between [{0}] and [{1}]", rangeStart, rangeEnd));
                return new List<ICardholder>();
            }

            foreach (var badge in badges)
            {
                if (retList.Any(c => c.InternalId == badge.PERSONID.ToString()))
                {
                    log.Debug(string.Format("Cardholder ID [{0}] already on return list.", badge.PERSONID));
                    continue;
                }
                else
                {
                    try
                    {
                        var cardholder = ExecuteQuery<Lnl_Cardholder>(c => c.ID == badge.PERSONID).First();
                        cardholder.Badges = badges.Where(b => b.PERSONID == badge.PERSONID).ToList();
                        retList.Add(cardholder);

                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Exception caught getting cardholder from person id [{0}]", badge.PERSONID), ex);
                        continue;
                    }
                }
            }

            //we need to get the cardholders associated with any access assignments that also
            //activate within the given window
            List<Lnl_AccessLevelAssignment> accAssigns = null;
            try
            {
                accAssigns = ExecuteQuery<Lnl_AccessLevelAssignment>(a => (a.Activate >= rangeStart) && (a.Activate <= rangeEnd))
                    .ToList();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception caught getting access level assignments that activate between [{0}] and [{1}]", rangeStart, rangeEnd), ex);
                throw;
            }

            if (accAssigns == null || !accAssigns.Any())
            {
                log.Debug(string.Format("No access assignments for active badges found that activate between [{0}] and [{1}]", rangeStart, rangeEnd));
            }
            else
            {
                foreach (var access in accAssigns)
                {
                    //We can't just call GetCardholdersWithAccessLevel because that will pull a huge amount of data. For instance
                    //if we want to send over cardholders that activated within the window then we only need data associated with
                    //active badges and the directory/access level access that actually activated. But the cardholder list will also
                    //include any expired badges or access levels.

                    //We can't query the cardholders by person id directly so we'll have to go get them one at a time. Review the
                    //advanced query options.
                    int? personId = null;
                    try
                    {
                        personId = ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == access.BadgeKey && b.StatusId == 1).First().PERSONID;
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Exception caught getting the person id from badgekey [{0}]", access.BadgeKey), ex);
                        continue;
                    }


                    try
                    {
                        // A cardholder is listed once, with the assignments of its own badges only.
                        var cardholder = retList.OfType<Lnl_Cardholder>().FirstOrDefault(c => c.ID == personId) ?? ExecuteQuery<Lnl_Cardholder>(c => c.ID == personId).First();
                        var badgeKeys = ExecuteQuery<Lnl_Badge>(b => b.PERSONID == personId && b.StatusId == 1).ToList().Select(b => b.BADGEKEY).ToList();
                        cardholder.AccessAssignments = accAssigns.Where(a => badgeKeys.Contains(a.BadgeKey)).ToList();
                        if (!retList.Contains(cardholder))
                            retList.Add(cardholder);

                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Exception caught getting cardholder from person id [{0}]", personId), ex);
                        continue;
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Returns cardholders matching the deactivate criteria. Does not return access level assignments, nor do
        /// timezones exist on the assignments actually returned.
        /// </summary>
        /// <param name="rangeStart"></param>
        /// <param name="rangeEnd"></param>
        /// <returns></returns>
        [Obsolete("Use CardholderQueryEx with a badge filter", true)]
        public override List<ICardholder> GetCardholdersByDeactivate(DateTime rangeStart, DateTime rangeEnd)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            if (rangeStart > rangeEnd)
            {
                throw new ArgumentException(string.Format("Range start [{0}] is after range end [{1}]", rangeStart, rangeEnd));
            }

            List<ICardholder> retList = new List<ICardholder>();
            IEnumerable<Lnl_Badge> badges = null;

            try
            {
               badges = ExecuteQuery<Lnl_Badge>(b => b.DEACTIVATE >= rangeStart && b.DEACTIVATE <= rangeEnd).ToList();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception caught getting badges that DEACTIVATE between [{0}] and [{1}]", rangeStart, rangeEnd), ex);
            }

            if (badges == null || !badges.Any())
            {
                log.Debug(string.Format("No active badges found that DEACTIVATE between [{0}] and [{1}]", rangeStart, rangeEnd));
            }
            else
            {
                foreach (var badge in badges)
                {
                    if (retList.Any(c => c.InternalId == badge.PERSONID.ToString()))
                    {
                        log.Debug(string.Format("Cardholder ID [{0}] already on return list.", badge.PERSONID));
                        continue;
                    }
                    else
                    {
                        try
                        {
                            var cardholder = ExecuteQuery<Lnl_Cardholder>(c => c.ID == badge.PERSONID).First();
                            cardholder.Badges = badges.Where(b => b.PERSONID == badge.PERSONID).ToList();
                            retList.Add(cardholder);

                        }
                        catch (Exception ex)
                        {
                            log.Error(string.Format("Exception caught getting cardholder from person id [{0}]", badge.PERSONID), ex);
                            continue;
                        }
                    }
                }
            }


            IEnumerable<Lnl_AccessLevelAssignment> accAssigns = null;

            try
            {
                accAssigns = ExecuteQuery<Lnl_AccessLevelAssignment>(a => (a.Deactivate >= rangeStart) && (a.Deactivate <= rangeEnd))
                    .ToList();
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Exception caught getting access level assignments that DEACTIVATE between [{0}] and [{1}]", rangeStart, rangeEnd), ex);
                throw;
            }

            if (accAssigns == null || !accAssigns.Any())
            {
                log.Debug(string.Format("No access assignments for active badges found that DEACTIVATE between [{0}] and [{1}]", rangeStart, rangeEnd));
            }
            else
            {
                foreach (var access in accAssigns)
                {
                    //We can't just call GetCardholdersWithAccessLevel because that will pull a huge amount of data. For instance
                    //if we want to send over cardholders that deactivated within the window then we only need data associated with
                    //badges that deactivate and the directory/access level access that actually deactivate. But the cardholder list will also
                    //include any expired badges or access levels.

                    //We can't query the cardholders by person id directly so we'll have to go get them one at a time. Review the
                    //advanced query options.
                    int? personId = null;
                    try
                    {
                        personId = ExecuteQuery<Lnl_Badge>(b => b.BADGEKEY == access.BadgeKey).First().PERSONID;
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Exception caught getting the person id from badgekey [{0}]", access.BadgeKey), ex);
                        continue;
                    }

                    try
                    {
                        // A cardholder is listed once, with the assignments of its own badges only.
                        var cardholder = retList.OfType<Lnl_Cardholder>().FirstOrDefault(c => c.ID == personId) ?? ExecuteQuery<Lnl_Cardholder>(c => c.ID == personId).First();
                        var badgeKeys = ExecuteQuery<Lnl_Badge>(b => b.PERSONID == personId).ToList().Select(b => b.BADGEKEY).ToList();
                        cardholder.AccessAssignments = accAssigns.Where(a => badgeKeys.Contains(a.BadgeKey)).ToList();
                        if (!retList.Contains(cardholder))
                            retList.Add(cardholder);

                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Exception caught getting cardholder from person id [{0}]", personId), ex);
                        continue;
                    }
                }
            }

            return retList;
        }

        #endregion

        #region ISendEvents implementation

        /// <summary>
        /// Sends an event to OnGuard.
        /// </summary>
        /// <param name="inEvent">The incoming event to send.</param>
        public override void SendEvent(PacsIncomingEvent inEvent)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            if (String.IsNullOrEmpty(inEvent.EventSource))
            {
                throw new ArgumentNullException("Event source cannot be null or empty");
            }

            //for thorough removal of IConvertible for POCO objects.
            Lnl_IncomingEvent.SendIncomingEvent(inEvent.EventSource,
                                                inEvent.EventDevice,
                                                inEvent.EventSubDevice,
                                                inEvent.Description,
                                                inEvent.EventDateTime,
                                                inEvent.IsGrant,
                                                inEvent.IsDeny,
                                                inEvent.BadgeID,
                                                inEvent.ExtendedID);
        }

        public override Task SendEventAsync(PacsIncomingEvent inEvent)
        {
            if (String.IsNullOrEmpty(inEvent.EventSource))
            {
                throw new ArgumentNullException("Event source cannot be null or empty");
            }

            //for thorough removal of IConvertible for POCO objects.
            return Lnl_IncomingEvent.SendIncomingEventAsync(inEvent.EventSource,
                                                inEvent.EventDevice,
                                                inEvent.EventSubDevice,
                                                inEvent.Description,
                                                inEvent.EventDateTime,
                                                inEvent.IsGrant,
                                                inEvent.IsDeny,
                                                inEvent.BadgeID,
                                                inEvent.ExtendedID);
        }

        public async Task SendEventAsyncWithParams(PacsIncomingEvent inEvent, bool logicalAddIfNotFound = false)
        {
            if (String.IsNullOrEmpty(inEvent.EventSource))
            {
                throw new ArgumentNullException("Event source cannot be null or empty");
            }

            var args = new IncomingEventParams
            {
                Source = inEvent.EventSource,
                Device = inEvent.EventDevice,
                Subdevice = inEvent.EventSubDevice,
                Description = inEvent.Description,
                EventTime = inEvent.EventDateTime,
                IsAccessGrant = inEvent.IsGrant,
                IsAccessDeny = inEvent.IsDeny,
                BadgeID = inEvent.BadgeID,
                ExtendedID = inEvent.ExtendedID
            };
            await Lnl_IncomingEvent.SendIncomingEventAsync(args, logicalAddIfNotFound);
        }

        /// <summary>
        /// Sends an event to OnGuard.
        /// </summary>
        /// <param name="eventSource">Event name configured as an Incoming Event Type.</param>
        /// <param name="eventText">Additional text to associate with this event.</param>
        public override void SendEvent(string eventSource, string eventText)
        {
            if (!ConnectCalled)
            {
                Connect();
            }
            if (String.IsNullOrEmpty(eventSource))
            {
                throw new ArgumentNullException("Event source cannot be null or empty");
            }

            Lnl_IncomingEvent.SendIncomingEvent(eventSource,
                                                String.Empty,
                                                String.Empty,
                                                eventText,
                                                DateTime.Now,
                                                false,
                                                false,
                                                null,
                                                null,
                                                null);
        }

        public override Task SendEventAsync(string eventSource, string eventText)
        {
            if (String.IsNullOrEmpty(eventSource))
            {
                throw new ArgumentNullException("Event source cannot be null or empty");
            }

            return Lnl_IncomingEvent.SendIncomingEventAsync(eventSource,
                                                String.Empty,
                                                String.Empty,
                                                eventText,
                                                DateTime.Now,
                                                false,
                                                false,
                                                null,
                                                null,
                                                null);
        }

        #endregion

        public override List<IDoorGroup> GetDoorGroups()
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            List<IDoorGroup> retList = new List<IDoorGroup>();

            using (SqlConnection conn = new SqlConnection(DBConnectionString))
            {
                // Each row is one reader in a group, sorted by group id. Rows are folded so that
                // each group appears once, holding all of its readers.
                var results = conn.Query<DbReaderGroup>(@"SELECT CAST(dg.DEVICEGROUPID AS nvarchar(64)) AS [ID], dg.NAME AS [GROUPNAME], dgl.PANELID, DGL.DEVICEID AS READERID, r.READERDESC AS READERNAME
			FROM DEVICE_GROUP dg
			INNER JOIN DEVICE_GROUP_LINK dgl on dg.DEVICEGROUPID = dgl.DEVICEGROUPID
			INNER JOIN READER r on r.PANELID = dgl.PANELID and r.READERID = dgl.DEVICEID
			WHERE dg.TYPE = 0
			ORDER BY dg.DEVICEGROUPID").ToList();

                log.Debug($"Returned {results.Count} Reader Groups from PACS.");
                foreach (var dbg in results)
                {
                    if (!retList.Any(g => g.Id == dbg.Id))
                    {
                        log.Debug("Adding new Door Group to list with name " + dbg.GroupName);
                        retList.Add(new ReaderGroup
                        {
                            Id = dbg.Id,
                            Doors = new List<IDoor>(),
                        });
                    }

                    var door = new Lnl_Reader
                    {
                        Name = dbg.ReaderName,
                        ReaderID = dbg.ReaderId.ToString(),
                        PanelID = dbg.PanelId.ToString(),
                    };

                    var doorgroup = retList.First(gp => gp.Id == dbg.Id);
                    doorgroup.Name = dbg.GroupName;
                    doorgroup.Doors.Add(door);

                    log.Debug("Added Reader " + dbg.ReaderName + " to group " + dbg.GroupName);
                }
            }
            return retList;
        }

        /// <summary>
        /// Starts a listener that will call backto the client function
        /// OnReaderModeChange whenever a reader mode change event is received.
        /// </summary>
        public override void StartReaderModeChangeListener(List<IReader> readerList = null, bool includeReason = false)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            StartReaderTimezoneDbMonitor();

            // Any listener left from an earlier call is stopped and disposed first, so repeated
            // calls never leave two listeners raising duplicate events. Failures while doing this
            // are logged, and a new listener is started anyway.
            if (_rdrModeQuery != null)
            {
                //we need to stop this debug one as it's likely
                //in blocking mode. Need to do this because this
                //function itself can be called one or more time and we want to assure
                //this monitor has been stopped before calling for it again.
                log.Debug("Stop and dispose of reader mode change listener for restart");
                try
                {
                    _rdrModeQuery.StopListening();
                    _rdrModeQuery.Dispose();
                }
                catch (Exception ex)
                {
                    log.Error("Exception caught stopping or disposing of existing reader mode change listener", ex);
                }
            }

            //reset the readers we're monitoring in case they've changed
            ModeChangeMonitoredReaders = readerList;

            _includeReaderChangeReason = includeReason;

            // These are the mode-change subtypes of event type 4 that are listened for. They are
            // mapped to reader modes through GetReaderModeFromEvent.
            Expression<Func<OaHardwareEvent, bool>> filter = e => e.event_type == 4 &&
                    (e.event_subtype == 198 ||
                    e.event_subtype == 199 ||
                    e.event_subtype == 200 ||
                    e.event_subtype == 201 ||
                    e.event_subtype == 202 ||
                    e.event_subtype == 214 ||
                    e.event_subtype == 215);
            EventQueryTranslator<OaHardwareEvent> translator = new EventQueryTranslator<OaHardwareEvent>(filter);
            string odataFilter = translator.Translate();

            _rdrModeQuery = new OaEventQuery<OaHardwareEvent>(this, odataFilter);
            _rdrModeQuery.LogDebugAllEventProperties = false;
            _rdrModeQuery.OnBusinessEventReceived += ReaderModeChange_OnBusinessEvent;
            _rdrModeQuery.OnConnectionLost += ReaderModeChangeListener_ConnectionLost;
            _rdrModeQuery.OnException += ReaderModeChangeListener_Error;

            _rdrModeQuery.StartListening();
        }

        /// <summary>
        /// Starts the reader/timezone database monitoring worker.
        /// </summary>
        private void StartReaderTimezoneDbMonitor()
        {
            bool monitorRtz = false;
            // If the setting is missing, monitoring stays off. When it is present, the polling
            // interval defaults to 5 minutes.
            if (!ZenlerelSettings.TryGet("rtzmEnabled", out monitorRtz))
            {
                log.Debug("Reader/timezone database monitoring not configured.");
                return;
            }

            if (!monitorRtz)
            {
                log.Debug("Reader/timezone database monitoring configured but not enabled.");
                return;
            }

            if (string.IsNullOrEmpty(DBConnectionString))
            {
                log.Info("Reader/Timezone monitor enabled but no database connection string defined. Cannot start worker.");
                return;
            }

            log.Info("reader/timezone database monitoring enabled.");

            int pollingMinutes = 5;
            if (!ZenlerelSettings.TryGet("rtzmPollingMinutes", out pollingMinutes))
            {
                log.Info("Reader/Timezone monitor polling minutes not set. Defaulting to 5 minutes.");
                pollingMinutes = 5;
            }
            else
            {
                log.Info($"Reader/Timezone monitor polling minutes set to {pollingMinutes} minutes.");
            }


            // A monitor from an earlier start is stopped, so only one raises mode changes.
            _readerTzMonitorWorker?.Stop();
            _readerTzMonitorWorker = new OaReaderTzModeMonitor(pollingMinutes,
                    DBConnectionString,
                    ModeChangeMonitoredReaders);
            _readerTzMonitorWorker.Start();
            // The monitor is subscribed here to the same public handlers as this context, so its
            // events reach the same subscribers. Handlers added to OnReaderModeChange after this
            // point are not passed on to the monitor.
            _readerTzMonitorWorker.OnReaderModeChange += OnReaderModeChange;

        }

        /// <summary>
        /// Logs errors raised by the reader mode change listener.
        /// </summary>
        /// <param name="connEx">The exception raised by the listener.</param>
        private void ReaderModeChangeListener_Error(AggregateException connEx)
        {
            log.Error("Error received on reader mode change listener.", connEx);
        }

        /// <summary>
        /// Restarts the reader mode change listener after its connection was lost,
        /// unless a stop was requested.
        /// </summary>
        private async void ReaderModeChangeListener_ConnectionLost()
        {
            // The listener is restarted only if the connection dropped without a stop request. The
            // restart is retried every minute until it succeeds, and it always turns on reason
            // lookup, whatever was requested before.
            if (_rdrModeQuery != null && !_rdrModeQuery.StopRequested)
            {
                while (true)
                {
                    log.Warn("Restarting reader change monitor in 1 minute as stop was not requested.");
                    await Task.Delay(TimeSpan.FromMinutes(1));
                    try
                    {
                        this.StartReaderModeChangeListener(this.ModeChangeMonitoredReaders?.ToList(), includeReason: true);
                        log.Debug("Restarted reader mode event listener.");
                        break;
                    }
                    catch (Exception restartEx)
                    {
                        log.Error("Error restarting event monitor.", restartEx);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the Reader Mode Change listener.
        /// </summary>
        public override void StopReaderModeChangeListener()
        {
            log.Debug("Stopping reader mode change listener due to request.");
            // Throws if the listener was never started.
            _rdrModeQuery.StopListening();
        }

        /// <summary>
        /// Handles reader mode change events and calls the OnReaderModeChange event
        /// with the associated Reader mode enum value based on the event subtype.
        /// </summary>
        /// <param name="securityEvent"></param>
        private async void ReaderModeChange_OnBusinessEvent(OaHardwareEvent securityEvent)
        {
            if (securityEvent == null)
            {
                log.Warn($"Null reader mode change event. Returning.");
                return;
            }

            if (ModeChangeMonitoredReaders != null)
            {
                //filter to readers we're interested in.
                var readerId = securityEvent.DeviceId.ToString();
                var panelid = securityEvent.PanelId;
                // When a reader list is set, events are matched on both panel id and reader id,
                // because reader ids repeat across panels. A null list lets every reader's events
                // through.
                if (!ModeChangeMonitoredReaders.Any(r => r.ReaderID == readerId && r.PanelID == panelid))
                {
                    log.Debug($"Reader mode change not for monitored reader. Panel: [{securityEvent.PanelId}] Reader: [{securityEvent.DeviceId}]. Returning.");
                    return;
                }
            }

            log.Info($"Reader mode change event received. Panel: [{securityEvent.PanelId}] Reader: [{securityEvent.DeviceId}] SerialNumber: [{securityEvent.SerialNumber}] EventTimeUtc: [{securityEvent.UtcTime}] EventType/SubType: [{securityEvent.EventTypeId}/{securityEvent.EventSubTypeId}]");
            try
            {
                var args = new ReaderModeChangeEvent();

                args.ReaderMode = GetReaderModeFromEvent(securityEvent);
                args.Reader = new Lnl_Reader { PanelID = securityEvent.PanelId, ReaderID = securityEvent.DeviceId.ToString() };
                args.Time = securityEvent.UtcTime;
                args.EventUID = securityEvent.SerialNumber.ToString();

                if (_includeReaderChangeReason)
                {
                    bool gotSemaphore = false;
                    try
                    {
                        //defaults to unknown
                        ReaderModeChangeReason gmcr = new ReaderModeChangeReason { Initiator = ReaderModeChangeInitiator.Unknown };
                        // Waits up to two minutes for one of the four reason-lookup slots. If none
                        // frees up, the event is still raised, but with an Unknown initiator, so a
                        // slow database delays mode change events instead of dropping them.
                        gotSemaphore = _readerModeChangeSemaphore.Wait(TimeSpan.FromMinutes(2));
                        if (!gotSemaphore)
                        {
                            log.Warn($"Could not get semaphore to determine reader mode change reason. Returning 'Unknown'. Panel: [{securityEvent.PanelId}] Reader: [{securityEvent.DeviceId}] SerialNumber: [{securityEvent.SerialNumber}] EventTimeUtc: [{securityEvent.UtcTime}] EventType/SubType: [{securityEvent.EventTypeId}/{securityEvent.EventSubTypeId}]");
                        }
                        else
                        {
                            log.Debug($"Checking reader mode change reason for Panel/SerialNum [{securityEvent.PanelId}/{securityEvent.SerialNumber}]");
                            gmcr = GetReaderModeChangeReason((securityEvent.SerialNumber).ToString(),
                            securityEvent.PanelId,
                            securityEvent.DeviceId.ToString(),
                            securityEvent.UtcTime,
                            securityEvent.EventTypeId,
                            securityEvent.EventSubTypeId);
                            log.Info($"Reader mode change reason for Panel/SerialNum [{securityEvent.PanelId}/{securityEvent.SerialNumber}] : [{gmcr.Initiator}] - [{gmcr.FunctionName}] - [{gmcr.EndTimeUtc}]");
                        }
                        args.ReaderModeChangeReason = gmcr;
                    }
                    catch (Exception rmce)
                    {
                        log.Error("Error determining reader mode change reason. Will return unknown.", rmce);
                        args.ReaderModeChangeReason = new ReaderModeChangeReason { Initiator = ReaderModeChangeInitiator.Unknown };
                    }
                    finally
                    {
                        // The slot is released only if it was actually taken. Releasing a slot
                        // that was never acquired would let more than four lookups run at once.
                        if (gotSemaphore)
                        {
                            _readerModeChangeSemaphore.Release();
                        }
                    }
                }

                // Handlers are invoked on a thread-pool task. An exception thrown by a handler is
                // caught and logged below instead of escaping this async void method.
                await Task.Run(() => OnReaderModeChange?.Invoke(args));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught invoking the override events", ex);
            }
        }


        /// <summary>
        /// Gets the reader mode change reason.
        /// </summary>
        /// <param name="serialNum">The event database serial number.</param>
        /// <param name="panelId">The panel ID the the reader mode change event occurred on.</param>
        /// <param name="readerId">The reader ID that had the reader mode change.</param>
        /// <param name="eventUtcTime">The UTC time the original event occurred.</param>
        /// <param name="eventTypeId">The reader mode change event type.</param>
        /// <param name="eventId">The reader mode change event subtype (the new reader mode).</param>
        /// <returns></returns>
        public ReaderModeChangeReason GetReaderModeChangeReason(string serialNum,
                                                        string panelId,
                                                        string readerId,
                                                        DateTime eventUtcTime,
                                                        string eventTypeId,
                                                        string eventId)
        {
            //when we reset the timezone db monitor, we force it to generate a mode change if it hasn't
            //detected one in too long a period assuming that the timezone change notification has failed on
            //the panel. We do this by setting the event serial number to the following text. if we detect it
            //we use the timezone monitor worker as the reason for the mode change.
            ReaderModeChangeReason retVal = new ReaderModeChangeReason { Initiator = ReaderModeChangeInitiator.Unknown };
            // The timezone monitor marks the mode changes it forces by using this text as the
            // serial number. Those events skip the stored procedure and take their function name
            // from the monitor worker.
            if (serialNum.Equals("OaReaderTzModeMonitor"))
            {
                retVal.Initiator = ReaderModeChangeInitiator.ReaderTimezoneMonitorService;
                retVal.FunctionName = _readerTzMonitorWorker.GetTimezoneForEvent(panelId, readerId, eventUtcTime);
                return retVal;
            }

            if (string.IsNullOrEmpty(DBConnectionString))
            {
                log.Warn("Cannot retrieve reader mode change reason. SQL connection string is empty.");
                return retVal;
            }

            using (SqlConnection conn = new SqlConnection(DBConnectionString))
            {
                // The stored procedure receives these parameters in the order they are added. Keep
                // the inputs first and the outputs after them.
                var dynPars = new DynamicParameters();

                //the following stored procedure has input and output parameters in the order that they need to be supplied
                //careful attention should be paid to the order in which they are added to t he dynamic parameters object
                dynPars.Add("@EVENTSN", serialNum);
                dynPars.Add("@PANELID", panelId);
                dynPars.Add("@READERID", readerId);
                dynPars.Add("@EVENT_TIME_UTC", eventUtcTime);
                dynPars.Add("@EVTYPE", eventTypeId);
                dynPars.Add("@EVENTID", eventId);

                //add the output parameters
                dynPars.Add("@RESULT", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
                dynPars.Add("@FUNCNAME", dbType: DbType.String, direction: ParameterDirection.Output, size: 128);

                log.Debug("Run stored procedure UDO_SP_GetRdrModeChgReason with @EVENTSN = [" + serialNum + "] @EVENTMACHINE = [" + panelId + "]");
                try
                {
                    var rows = conn.Query<int>("UDO_SP_GetRdrModeChgReason", dynPars, commandType: CommandType.StoredProcedure);
                }
                catch (Exception ex)
                {
                    log.Error("Exception caught retrieving reader mode change details", ex);
                    return retVal;
                }
                // Output and return values can be read only after the procedure has run. If it
                // throws, the method has already returned the Unknown reason above, so these reads
                // never happen for a failed call.
                var resultCode = dynPars.Get<int>("@RESULT");
                var funcName = dynPars.Get<string>("@FUNCNAME");

                log.Debug($"Return code = [{resultCode}] Function Name = [{funcName}]");

                // The integer return code from the procedure is cast straight to the initiator
                // enum. The enum values must therefore stay in step with the codes the procedure
                // returns.
                retVal.Initiator = (ReaderModeChangeInitiator)resultCode;
                retVal.FunctionName = !string.IsNullOrEmpty(funcName) ? funcName : String.Empty;
            }

            return retVal;
        }

        /// <summary>
        /// Gets a reader mode value from the event details.
        /// </summary>
        /// <param name="inEvent"></param>
        /// <returns></returns>
        public override DoorAccessModes GetReaderModeFromEvent(IEvent inEvent)
        {
            return EventIdToReaderMode.GetReaderMode(Convert.ToInt32(inEvent.EventSubTypeId));
        }

        #region Device Status Change
        /// <summary>
        /// Starts a listener that will call back to the client function
        /// OnDeviceStatusChange whenever a panel goes online or offline.
        /// </summary>
        public override void StartDeviceStatusChangeListener()
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            // Subtype 76 marks a panel going online and 77 a panel going offline, matching the
            // handler below.
            Expression<Func<OaHardwareEvent, bool>> filter = e => e.event_type == 4 &&
                    (e.event_subtype == 76 ||
                    e.event_subtype == 77);
            EventQueryTranslator<OaHardwareEvent> translator = new EventQueryTranslator<OaHardwareEvent>(filter);
            string odataFilter = translator.Translate();

            OaEventQuery<OaHardwareEvent> sysQuery = new OaEventQuery<OaHardwareEvent>(this, odataFilter);
            sysQuery.OnBusinessEventReceived += DeviceStatusChange_OnEvent;
            sysQuery.StartListening();
        }

        /// <summary>
        /// Handles panel online/offline events and calls the
        /// OnDeviceStatusChange event with the new status of the panel.
        /// </summary>
        /// <param name="statusEvent"></param>
        private async void DeviceStatusChange_OnEvent(OaHardwareEvent statusEvent)
        {
            try
            {
                if (!this.ConnectCalled)
                {
                    //need to be connected so we can get the panel information
                    //for the hardware device.
                    Connect();
                }

                // Events without a panel id above zero are dropped without raising anything.
                if (Convert.ToInt32(statusEvent.PanelId) > 0)
                {
                    DeviceStatusChangeEvent evt = new DeviceStatusChangeEvent
                    {
                        EventLocalTime = statusEvent.Time
                    };

                    if (statusEvent.Type == 4 && statusEvent.SubType == 76)
                    {
                        evt.NewStatus = DeviceStatus.Online;
                    }
                    else if (statusEvent.Type == 4 && statusEvent.SubType == 77)
                    {
                        evt.NewStatus = DeviceStatus.Offline;
                    }
                    else
                    {
                        log.Debug($"Status Change event received but not online/offline. No event will be sent. Type: {statusEvent.Type}. Subtype: {statusEvent.SubType}.");
                        return;
                    }
                    // First throws if the panel is not found, and that exception is caught and
                    // logged below.
                    evt.Device = ExecuteQuery<Lnl_Panel>(p => p.PanelID == statusEvent.PanelId).First();

                    await Task.Run(() => OnDeviceStatusChange?.Invoke(evt));
                }
            }
            catch (Exception ex)
            {
                log.Error("Error handling Status Change event.", ex);
            }
        }
        #endregion

        #region ApiMonitor
        /// <summary>
        /// Gets a new IPacsMonitor object that can be used for ap imonitoring
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public override PacsMonitor GetApiMonitor(ApiMonitoringConfigElement config)
        {
            return new OpenAccessApiMonitor(this, config);
        }
        #endregion

        public override List<ITimezoneSchedule> GetReaderActiveTimezone(IReader reader)
        {

            List<Lnl_TimezoneInterval> retList = new List<Lnl_TimezoneInterval>();
            try
            {
                using (SqlConnection conn = new SqlConnection(DBConnectionString))
                {
                    var dynPars = new DynamicParameters();
                    dynPars.Add("@READERID", reader.ReaderID);
                    dynPars.Add("@PANELID", reader.PanelID);

                    //add the output parameters
                    dynPars.Add("@RESULT", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
                    dynPars.Add("@TIMEZONE", dbType: DbType.String, direction: ParameterDirection.Output, size: 128);
                    dynPars.Add("@STARTTIME", dbType: DbType.DateTime, direction: ParameterDirection.Output);
                    dynPars.Add("@ENDTIME", dbType: DbType.DateTime, direction: ParameterDirection.Output);

                    log.Debug("Run stored procedure UDO_SP_ACTIVETIMEZONE with @READERID = [" + reader.ReaderID + "] @PanelID = [" + reader.PanelID + "]");

                    var rows = conn.Query<int>("UDO_SP_ACTIVETIMEZONE", dynPars, commandType: CommandType.StoredProcedure);

                    var resultCode = dynPars.Get<int>("@RESULT");
                    var timezoneName = dynPars.Get<string>("@TIMEZONE");


                    log.Debug($"Return code = [{resultCode}] Function Name = [{timezoneName}]");

                    var interval = new Lnl_TimezoneInterval();
                    interval.Name = dynPars.Get<string>("@TIMEZONE");
                    interval.StartTime = DateTime.MinValue;
                    interval.EndTime = DateTime.MinValue;

                    // An empty timezone name means no timezone is active. In that case the list is
                    // returned empty, and the MinValue placeholder times are discarded.
                    if (!string.IsNullOrEmpty(interval.Name))
                    {
                        interval.StartTime = dynPars.Get<DateTime>("@STARTTIME");
                        // One minute is added to the end time, so the interval covers the whole
                        // final minute. Example: an end of 17:59 becomes 18:00.
                        interval.EndTime = dynPars.Get<DateTime>("@ENDTIME").AddMinutes(1);
                        retList.Add(interval);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception caught getting active reader timezones", ex);
                throw;
            }

            return retList.ToList<ITimezoneSchedule>();
        }

        /// <summary>
        /// Calls the stored procedure UDO_SP_OutputActiveTimeZone to find the current timezone
        /// for the given output.
        /// </summary>
        /// <param name="pacsOutputId">The PACS output id.</param>
        /// <returns></returns>
        public override List<ITimezoneSchedule> GetOutputActiveTimezone(string pacsOutputId)
        {
            List<Lnl_TimezoneInterval> retList = new List<Lnl_TimezoneInterval>();
            int outputTypeId;
            int outputPanelId;
            int outputDeviceId;
            int? outputSubDeviceId;
            ParseOutputIds(pacsOutputId, out outputTypeId, out outputPanelId, out outputDeviceId, out outputSubDeviceId);
            try
            {
                using (SqlConnection conn = new SqlConnection(DBConnectionString))
                {
                    var dynPars = new DynamicParameters();
                    dynPars.Add("@OutputType", outputTypeId);
                    dynPars.Add("@PanelId", outputPanelId);
                    dynPars.Add("@DeviceId", outputDeviceId);
                    dynPars.Add("@OutputId", outputSubDeviceId);

                    //add the output parameters
                    dynPars.Add("@RESULT", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
                    dynPars.Add("@TIMEZONE", dbType: DbType.String, direction: ParameterDirection.Output, size: 128);
                    dynPars.Add("@STARTTIME", dbType: DbType.DateTime, direction: ParameterDirection.Output);
                    dynPars.Add("@ENDTIME", dbType: DbType.DateTime, direction: ParameterDirection.Output);

                    log.Debug($"Run stored procedure UDO_SP_OutputActiveTimeZone with @OutputType={outputTypeId}, @PanelId={outputPanelId}, @DeviceId={outputDeviceId}, OutputId={outputSubDeviceId}");

                    var rows = conn.Query<int>("UDO_SP_OutputActiveTimeZone", dynPars, commandType: CommandType.StoredProcedure);

                    var resultCode = dynPars.Get<int>("@RESULT");
                    var timezoneName = dynPars.Get<string>("@TIMEZONE");

                    log.Debug($"Return code = [{resultCode}] Function Name = [{timezoneName}]");

                    var interval = new Lnl_TimezoneInterval();
                    interval.Name = dynPars.Get<string>("@TIMEZONE");
                    interval.StartTime = DateTime.MinValue;
                    interval.EndTime = DateTime.MinValue;

                    if (!string.IsNullOrEmpty(interval.Name))
                    {
                        interval.StartTime = dynPars.Get<DateTime>("@STARTTIME");
                        // One minute is added to the end time, the same as for readers, so the
                        // last minute is included.
                        interval.EndTime = dynPars.Get<DateTime>("@ENDTIME").AddMinutes(1);
                        retList.Add(interval);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception caught getting active reader timezones", ex);
                throw;
            }
            return retList.ToList<ITimezoneSchedule>();
        }
        /// <summary>
        /// The numbers here are the OutputType values passed to the stored procedure. Zero is never
        /// produced by the parser.
        /// </summary>
        private enum OutputType : int
        {
            iDontLikeZeros = 0,
            ReaderOutput1 = 1,
            ReaderOutput2 = 2,
            AlarmOutput = 3,
        }

        private void ParseOutputIds(string pacsOutputId, out int outputTypeId, out int outputPanelId, out int outputDeviceId, out int? outputSubDeviceId)
        {
            //an output id has the form Lnl_*Output#;panelid;reader#, e.g. Lnl_ReaderOutput1;3;2
            //
            //Lnl_AlarmOutput output ids have 4 parts separated by ';' delimiters.
            //The 4th part is the sub-device-id. Lnl_AlarmOutput type outputs have a panel
            //parent object, while Lnl_ReaderOutput outputs have a reader parent object.

            string[] idParts = pacsOutputId.Split(new char[] { ';' });

            // An id needs at least a type, a panel and a device part, for example
            // Lnl_ReaderOutput1;3;2. Extra parts are ignored for reader outputs.
            if (idParts.Count() < 3)
            {
                throw new Exception("Error parsing idParts from PACS_OUTPUTID: '" + pacsOutputId + "'.");
            }

            //determine type name
            string theOutputType = idParts[OUTPUT_ID_TYPE];
            if (theOutputType.Equals("Lnl_ReaderOutput1"))
            {
                outputTypeId = (int)OutputType.ReaderOutput1;
            }
            else if (theOutputType.Equals("Lnl_ReaderOutput2"))
            {
                outputTypeId = (int)OutputType.ReaderOutput2;
            }
            else if (theOutputType.Equals("Lnl_AlarmOutput"))
            {
                outputTypeId = (int)OutputType.AlarmOutput;
            }
            else if (theOutputType.Equals("AlarmOutput"))
            {
                outputTypeId = (int)OutputType.AlarmOutput;
            }
            else
            {
                throw new Exception("Error parsing output type named: '" + theOutputType + "'");
            }

            //determine panel-id
            if (!Int32.TryParse(idParts[OUTPUT_ID_PANELID], out outputPanelId))
            {
                throw new Exception("Error converting " + idParts[OUTPUT_ID_PANELID] + " to an integer.");
            }

            //determine device-id; to an Onguard Socket driver, a 'device' is either a reader or an output
            if (!Int32.TryParse(idParts[OUTPUT_ID_DEVICEID], out outputDeviceId))
            {
                throw new Exception("Error converting " + idParts[OUTPUT_ID_DEVICEID] + " to an integer.");
            }

            // Only the Lnl_AlarmOutput form requires a fourth sub-device part. The plain
            // AlarmOutput name maps to the same type, but its sub-device is left null.
            if (theOutputType.StartsWith("Lnl_AlarmOutput"))
            {
                //there should be a a 4th 'device id' part for type alarm output
                if (idParts.Count() != 4)
                {
                    throw new Exception("Error: there is no sub-device-id for pacsOutputId: '" + pacsOutputId + "'.");
                }

                //determine sub-device-id
                int subDeviceId;
                if (!Int32.TryParse(idParts[OUTPUT_ID_SUBDEVICEID], out subDeviceId))
                {
                    throw new Exception("Error converting " + idParts[OUTPUT_ID_SUBDEVICEID] + " to an integer.");
                }
                outputSubDeviceId = subDeviceId;
            }
            else
            {
                outputSubDeviceId = null;
            }
        }

        public override ReaderModeChangeEvent GetLastReaderModeEvent(IReader reader, DateTime? startTime = null)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            //first, check for all reader mode event since we have no choice but to try and find them
            //even if it's inefficient
            Lnl_LoggedEvent lastEvent = null;
            // A start time is used only if it falls within the last day. Otherwise the reader's
            // stored change time is tried, with the same one-day limit, and failing both the
            // search covers the last 24 hours.
            if (startTime.HasValue && startTime.Value > DateTime.UtcNow.AddDays(-1))
            {
                //if our supplied startime is cloose enough, we'll use it
                lastEvent = ExecuteQuery<Lnl_LoggedEvent>(l => l.DeviceId == reader.ReaderID && l.PanelId == reader.PanelID && l.Time > startTime && l.Description.Contains("READER MODE"))
                    .OrderByDescending(l => l.Time).FirstOrDefault();
            }
            else if (reader.LastReaderModeChangeTime.HasValue && reader.LastReaderModeChangeTime.Value > DateTime.UtcNow.AddDays(-1))
            {
                //if we have no other choice but to use the stored LastReaderModeChangeTime property
                //for the reader and it's reasonably close, we'll use that.
                lastEvent = ExecuteQuery<Lnl_LoggedEvent>(l => l.DeviceId == reader.ReaderID && l.PanelId == reader.PanelID && l.Time > reader.LastReaderModeChangeTime && l.Description.Contains("READER MODE"))
                    .OrderByDescending(l => l.Time).FirstOrDefault();
            }
            else
            {
                //if those options aren't available to us, we will just go with a one-day time window
                lastEvent = ExecuteQuery<Lnl_LoggedEvent>(l => l.DeviceId == reader.ReaderID && l.PanelId == reader.PanelID && l.Time > DateTime.UtcNow.AddDays(-1) && l.Description.Contains("READER MODE"))
                .OrderByDescending(l => l.Time).FirstOrDefault();
            }

            // Returns null when no reader mode event was logged in the window. The list overload
            // adds these nulls to its result as they are.
            if (lastEvent == null)
            {
                return null;
            }

            var ret = new ReaderModeChangeEvent();

            try
            {
                ret.ReaderMode = GetReaderModeFromEvent(lastEvent);

                ret.Reader = ExecuteQuery<Lnl_Reader>(r => r.ReaderID == lastEvent.DeviceId && r.PanelID == lastEvent.PanelId).First();
                ret.Time = lastEvent.UtcTime;
                ret.EventUID = lastEvent.SerialNumber.ToString();

                ret.ReaderModeChangeReason = GetReaderModeChangeReason(lastEvent.SerialNumber.ToString(),
                lastEvent.PanelId,
                lastEvent.DeviceId,
                lastEvent.UtcTime,
                lastEvent.EventTypeId,
                lastEvent.EventSubTypeId);
            }
            catch (Exception ex)
            {
                log.Error("Exception caught getting reader mode change details", ex);
                ret.ReaderModeChangeReason = new ReaderModeChangeReason { Initiator = ReaderModeChangeInitiator.Unknown };
            }

            return ret;
        }

        public override List<ReaderModeChangeEvent> GetLastReaderModeEvent(List<IReader> readers, DateTime? startTime = null)
        {
            var retList = new List<ReaderModeChangeEvent>();

            // Readers are queried in parallel, so the result order does not follow the input
            // order. The list is locked because List<T> is not thread-safe. A failure for one
            // reader is logged and leaves that reader out of the result.
            Parallel.ForEach(readers, rdr =>
            {
                try
                {
                    var modeEvent = GetLastReaderModeEvent(rdr, startTime);
                    lock (retList)
                    {
                        retList.Add(modeEvent);
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"Error getting last reader mode change event for reader (Panel ID {rdr.PanelID}, Reader ID {rdr.ReaderID})", ex);
                }
            });

            return retList;
        }

        public override List<IHardwareEvent> GetGenericEvents(List<string> eventTextList, DateTime startTime, DateTime? endTime = null)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            if (eventTextList == null || eventTextList.Count == 0)
            {
                return new List<IHardwareEvent>();
            }

            if (!endTime.HasValue)
            {
                endTime = DateTime.UtcNow;
            }

            var retList = new List<IHardwareEvent>();

            foreach (var eventText in eventTextList)
            {
                //equals is better than contains. Eliminates the possibility
                //of two subset event names matching as the same.
                var lastEvent = ExecuteQuery<Lnl_LoggedEvent>(e => e.Time >= startTime && e.Time < endTime.Value && e.EventText == eventText)
                        .OrderByDescending(e => e.Time)
                        .FirstOrDefault();

                if (lastEvent != null)
                {
                    retList.Add(lastEvent);
                }
            }


            return retList;
        }

        public override void StartGenericEventListener(List<string> overrideEvents)
        {
            if (!ConnectCalled)
            {
                Connect();
            }

            this.genericEventFilter = overrideEvents;

            Expression<Func<OaHardwareEvent, bool>> filter = e => e.alarm_name == "Generic Event";

            EventQueryTranslator<OaHardwareEvent> translator = new EventQueryTranslator<OaHardwareEvent>(filter);
            string odataFilter = translator.Translate();

            this.genEventQuery = new OaEventQuery<OaHardwareEvent>(this, odataFilter);
            this.genEventQuery.LogDebugAllEventProperties = false;
            this.genEventQuery.OnBusinessEventReceived += GenEventQuery_OnBusinessEventReceived;
            this.genEventQuery.StartListening();
        }

        private async void GenEventQuery_OnBusinessEventReceived(OaHardwareEvent genericEvent)
        {
            try
            {
                if (genericEvent == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(genericEvent.associated_text))
                {
                    return;
                }
                // Only events whose associated text exactly matches one of the entries in the
                // filter list are raised.
                if (!this.genericEventFilter.Contains(genericEvent.associated_text))
                {
                    log.Debug("Generic event received but text does not match filter. Event Text: " + genericEvent.associated_text);
                    return;
                }
                await Task.Run(() => OnGenericEvent?.Invoke(genericEvent));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught invoking the override events", ex);
            }
        }

        public override void StopGenericEventListener()
        {
            // Throws if the generic listener was never started.
            this.genEventQuery.OnBusinessEventReceived -= GenEventQuery_OnBusinessEventReceived;
            this.genEventQuery.StopListening();
            this.genEventQuery = null;
        }

        public async Task<Version> GetVersion()
        {
            var json = await WebClient.Get(ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.VERSION)));

            return OaDeserializer.Parse<Version>(json).item_list.FirstOrDefault();
        }

        public Task<PrintItem> AddPrintRequest(int badgeKey, string workstation = null)
        {
            var printRequest = new PrintRequest
            {
                BadgeKey = badgeKey,
                Workstation = workstation
            };

            return AddPrintRequest(printRequest);
        }

        public async Task<PrintItem> AddPrintRequest(PrintRequest printRequest)
        {
            var printRequestJson = JsonConvert.SerializeObject(printRequest, _jsonConverter);

            var url = ApiAddress.AppendPathSegment("badge")
                .AppendPathSegment((printRequest.BadgeKey))
                .AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.PRINTREQUEST));

            var respString = await WebClient.Post(url, "POST", printRequestJson);
            PrintItem printItem = OaDeserializer.Parse<PrintItem>(respString).item_list.First();

            return printItem;
        }

        public async Task<PrintItem> GetPrintRequest(string printId)
        {
            var url = ApiAddress.AppendPathSegment("badge")
            .AppendPathSegment(printId)
            .AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.PRINTREQUEST));

            var respString = await WebClient.Get(url);
            PrintItem printItem = OaDeserializer.Parse<PrintItem>(respString).item_list.First();

            return printItem;
        }

        public Task<string> DeletePrintRequest(string printId)
        {
            var url = ApiAddress.AppendPathSegment("badge")
                .AppendPathSegment(printId)
                .AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.PRINTREQUEST));

            return WebClient.Delete(url, "");
        }

        public async Task<List<Printer>> GetPrinters(int? badgeTypeId = null)
        {
            var url = ApiAddress.AppendPathSegment("badge_printers");

            if (badgeTypeId != null)
            {
                url = url.SetQueryParam("badge_type_id", badgeTypeId);
            }

            var respString = await WebClient.Get(url);
            var json = JObject.Parse(respString);

            List<Printer> printers = new List<Printer>();
            // Throws if the response has no printers array.
            foreach (JToken entry in json["printers"])
            {
                var printer = entry.ToObject<Printer>();
                printers.Add(printer);
            }
            return printers;
        }

        public async Task AddPartnerValues(PartnerValues partnerValues)
        {
            var url = ApiAddress.AppendPathSegment(OAUriConstants.PARTNERVALUES);
            
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            var json = JsonConvert.SerializeObject(partnerValues, jsonSerializerSettings);
            var respString = await WebClient.Post(url, "POST", json);
        }

        public async Task UpdatePartnerValues(PartnerValues partnerValues)
        {
            var url = ApiAddress.AppendPathSegment(OAUriConstants.PARTNERVALUES);

            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            var json = JsonConvert.SerializeObject(partnerValues, jsonSerializerSettings);
            var respString = await WebClient.Put(url, json);
        }

        private bool _partnerValuesAdded = false;
        public async Task SetPartnerValues(PartnerValues partnerValues)
        {
            // The first call tries an add and falls back to an update if the values already exist.
            // Later calls try an update and fall back to an add if the values are missing. The
            // flag is per context, so a new context starts with an add again.
            if (!_partnerValuesAdded)
            {

                try
                {
                    await AddPartnerValues(partnerValues);
                    _partnerValuesAdded = true;
                }

                catch (PacsObjectAlreadyExistsException)
                {
                    log.Debug($"Partner values already exist, updating. Details: [{JsonConvert.SerializeObject(partnerValues)}]");
                    _partnerValuesAdded = true;
                    await UpdatePartnerValues(partnerValues);
                }
            }

            else
            {
                try
                {
                    await UpdatePartnerValues(partnerValues);
                }
                catch (PacsObjectDoesNotExistException)
                {
                    await AddPartnerValues(partnerValues);
                    _partnerValuesAdded = true;
                }
            }
        }

        public async Task SetPartnerValue(int index, int value)
        {
            // Only the chosen slot is set, and the other slots stay null. Null values are left out
            // of the request body by the serializer settings, so those slots are not sent.
            var partnerVals = new PartnerValues();

            switch (index)
            {
                case 1:
                    partnerVals.PartnerValue1 = value;
                    break;
                case 2:
                    partnerVals.PartnerValue2 = value;
                    break;
                case 3:
                    partnerVals.PartnerValue3 = value;
                    break;
                case 4:
                    partnerVals.PartnerValue4 = value;
                    break;
                case 5:
                    partnerVals.PartnerValue5 = value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException($"Partner value index can only be in the range [1-5], received index: {index}");
            }
            await SetPartnerValues(partnerVals);
        }

        public async Task<LicenseData> GetLicenseData(string featureId)
        {
            var url = ApiAddress.AppendPathSegment(OAUriConstants.LICENSEDATA)
                .SetQueryParam("feature_id", featureId);

            var respString = await WebClient.Get(url);
            var licenses = OaDeserializer.Parse<LicenseData>(respString).item_list.FirstOrDefault();
            // A missing licence is reported as a PACS exception instead of returning null.
            if (licenses == null)
            {
                throw new GardaVia.PacsCmn.Exceptions.PacsException("No License available for feature id: " + featureId);
            }
            return licenses;
        }
    }
}
