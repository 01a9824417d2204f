/*
 * Listens for server-pushed access-control events over a SignalR hub and hands each one to the
 * caller as a typed object. StartListeningAsync gets a session if none exists, then creates a REST
 * event subscription or reuses an existing one. It connects to the "Outbound" hub and sends
 * ModifySubscription, which the server must acknowledge within 15 seconds. Incoming property
 * dictionaries become T instances and go to a callback or an event. A 12-hour keep-alive timer, a
 * 15-second heartbeat for durable queries, and a background reconnect loop all share the hub, the
 * subscription and the StopRequested and _reconnecting flags.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Flurl;
using GardaVia.LnlOpenAccess.Extensions;
using Polly;
using Polly.Retry;
using System.Diagnostics;
using GardaVia.LnlOpenAccess.MessageSecurity;


namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// T is expected to be OaHardwareEvent or SoftwareEvent&lt;&gt; closed over Lnl_Cardholder,
    /// Lnl_Badge, Lnl_Visitor or Lnl_Visit. Both the filter rewriting and the event dispatch depend
    /// on this, and built events reach handlers through an `as T` cast.
    /// </summary>
    public class OaEventQuery<T> : IDisposable where T : class
    {
        /// <summary>
        /// Static fields of a generic class are separate for each closed type, so every
        /// OaEventQuery&lt;T&gt; construction gets its own logger field.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public delegate void OaEventQueryBusinessEventHandler<in TResult>(T obj);
        public delegate void OaEventQueryKeepAliveHandler();
        public delegate void OaEventQueryExceptionHandler(AggregateException exception);
        public delegate void OaEventQueryConnectionLostHandler();
        public delegate void OnEventQueryUnrecoverableConnectionLostHandler();
        public delegate void OaEventQueryConnectionEstablishedHandler();
        public delegate void OaEventQueryManagementEventHandler(string message);

        // IDs and flags
        public int? SubscriptionId { get; set; }
        /// <summary>
        /// A fresh GUID by default. It prefixes every log line and is sent as the subscription's
        /// description when one is created.
        /// </summary>
        public string ListenerName { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Seeded from isDurable in the constructor. The reconnect loop clears it when it meets an
        /// unrecoverable error, and the loop exits once it is false.
        /// </summary>
        public bool AutoReconnect { get; set; }
        /// <summary>
        /// When true, every key and value of every received event is written to the debug log.
        /// </summary>
        public bool LogDebugAllEventProperties { get; set; } = true;

        public event OaEventQueryBusinessEventHandler<T> OnBusinessEventReceived;
        public event OaEventQueryExceptionHandler OnException;
        public event OaEventQueryConnectionLostHandler OnConnectionLost;

        /// <summary>
        /// These are errors that are generally unrecoverable - say, you gave an invalid appid.  Attempting
        /// to recover in this situation would just result in more failures.  We will look to see if the received
        /// message contains any of these messages and if so, disable AutoReconnect and Log it out
        /// We trigger the OnUnrecoverableConnectionLost event when we find one so that you can handle appropriately.
        /// </summary>
        private readonly List<string> _unRecoverableConnectionErrors = new List<string> { "openaccess.authentication.invalidinternallogin", "openaccess.general.invalidapplicationid" };
        public event OnEventQueryUnrecoverableConnectionLostHandler OnUnrecoverableConnectionLost;
        public event OaEventQueryConnectionEstablishedHandler OnConnectionEstablished;
        public event OaEventQueryManagementEventHandler OnManagementEventReceived;
        /// <summary>
        /// Null until the hub connection has been created, and null again after Dispose or while
        /// the reconnect loop is rebuilding the hub.
        /// </summary>
        public string ConnectionStatus => _hubConnection?.State.ToString();

        private readonly OAContext _context;
        private readonly string _filter;
        private readonly bool _isDurable;
        /// <summary>
        /// The server's subscription record. It is sent with every ModifySubscription and
        /// ConnectionHeartbeat call, so it must be set before the hub is used.
        /// </summary>
        private EventSubscription _subscription;
        /// <summary>
        /// Set by ModifySubscription only after the hub call completes; StartListeningAsync polls
        /// it to decide whether the start succeeded.
        /// </summary>
        private bool _subscriptionStarted;
        /// <summary>
        /// When non-null, this callback receives events and the OnBusinessEventReceived event is
        /// not raised.
        /// </summary>
        private Func<T, Task> _onEventReceivedFunc;
        private IHubProxy _webEventBridgeProxy;
        private HubConnection _hubConnection = null;
        /// <summary>
        /// Created once and restarted on later starts, so the Elapsed handler is attached only one
        /// time.
        /// </summary>
        private Timer _keepSubAliveTimer;
        private readonly bool _useConnectionHeartbeat;
        private System.Timers.Timer _connectionHeartbeatTimer;
        /// <summary>
        /// The hub name the client proxy binds to; every server method invoked or handled below
        /// goes through this hub.
        /// </summary>
        const string HubName = "Outbound";
        /// <summary>
        /// Set by StopListeningAsync and Dispose and cleared by StartListeningAsync. The heartbeat
        /// and the reconnect loop check it to stand down.
        /// </summary>
        public bool StopRequested { get; private set; }
        /// <summary>
        /// Keeps repeated connection-lost signals from the heartbeat, the state change handler and
        /// timers from starting a second reconnect loop.
        /// </summary>
        private bool _reconnecting = false;
        // * Constructor
        public OaEventQuery(OAContext context, string filter, bool isDurable = false, bool useConnectionHeartbeat = true)
        {
            log.Info($"New Event Query Filter:[{filter}] Durable: [{isDurable}] ConnectionHeartbeat [{ useConnectionHeartbeat}]");

            // The filter is rewritten before it is stored, so the created subscription and later
            // log lines use the final form.
            filter = UpdateFilterByEventType(filter);

            _context = context;
            _filter = filter;
            _isDurable = isDurable;
            // Durable queries reconnect automatically by default; non-durable ones do not unless
            // AutoReconnect is set afterwards.
            AutoReconnect = isDurable;
            _useConnectionHeartbeat = useConnectionHeartbeat;
        }


        /// <summary>
        /// Adds the class and object-type clauses T implies, unless the caller already wrote them.
        /// Example: T = SoftwareEvent&lt;Lnl_Badge&gt; and filter "" first becomes " and
        /// business_event_class eq 'software_event' and software_event_object_type eq 'Badge'". The
        /// leading " and " is then removed. A null filter ends in an exception before anything is
        /// returned.
        /// </summary>
        private static string UpdateFilterByEventType(string filter)
        {
            // Type.Name of a generic type is its simple name with the arity suffix, so any closed
            // SoftwareEvent<X> matches the open type's name here.
            if (typeof(T).Name == typeof(SoftwareEvent<>).Name)
            {
                if (!filter.Contains("business_event_class eq 'software_event'", StringComparison.InvariantCultureIgnoreCase))
                    filter += " and business_event_class eq 'software_event'";
                // A caller-supplied object-type clause is kept as written and is not checked
                // against T's type argument.
                if (!filter.Contains("software_event_object_type eq", StringComparison.InvariantCultureIgnoreCase))
                {
                    var t = typeof(T).GenericTypeArguments[0];
                    switch (t.Name)
                    {
                        case nameof(Lnl_Cardholder):
                            filter += " and software_event_object_type eq 'Cardholder'";
                            break;
                        case nameof(Lnl_Badge):
                            filter += " and software_event_object_type eq 'Badge'";
                            break;
                        case nameof(Lnl_Visitor):
                            filter += " and software_event_object_type eq 'Visitor'";
                            break;
                        case nameof(Lnl_Visit):
                            filter += " and software_event_object_type eq 'Visit'";
                            break;
                        default:
                            // Because this runs in the constructor, an unsupported type argument
                            // makes construction itself throw.
                            throw new NotImplementedException($"Software events not yet implemented for the type requested ({t.Name})");
                    }
                }
            }
            else if (typeof(T) == typeof(OaHardwareEvent))
            {
                if (!filter.Contains("business_event_class eq 'hardware_event'", StringComparison.InvariantCultureIgnoreCase))
                    filter += " and business_event_class eq 'hardware_event'";
            }

            // Only happens when the original filter was empty, so the first appended clause would
            // otherwise start with "and".
            if (filter.StartsWith(" and "))
                filter = filter.Substring(5);

            // Removes any leading spaces the caller's own filter carried.
            filter = filter.TrimStart(' ');
            return filter;
        }

        /// <summary>
        /// Blocks the calling thread until the start finishes or throws. No callback is passed, so
        /// events are delivered through OnBusinessEventReceived.
        /// </summary>
        public void StartListening()
        {
            StartListeningAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Also used by the reconnect loop, which clears _hubConnection first so that a new hub and
        /// proxy are built here. The order matters: the session must exist before the subscription
        /// lookup, and the hub must be running before ModifySubscription is sent.
        /// </summary>
        public async Task StartListeningAsync(Func<T, Task> onEventReceived = null)
        {
            log.Info($"Start listening [{ListenerName}] Filter:[{_filter}] Durable: [{_isDurable}] ConnectionHeartbeat [{_useConnectionHeartbeat}]");

            _onEventReceivedFunc = onEventReceived;
            StopRequested = false;
            var url = _context.ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.EVENTBRIDGE), false);
            // A missing session token means no login yet, so the context is connected before any
            // REST or hub call needs the token.
            if (string.IsNullOrEmpty(_context.WebClient.SessionToken))
            {
                log.Error($"[{ListenerName}] No session. Auto-Connect to context and login.");
                await _context.ConnectAsync();
            }

            // A newly created subscription connects on the bare event-bridge URL; a reused one
            // gets its id appended as a path segment.
            url = await GetSubscriptionUrl(url);

            // The hub and its handler registrations are built once per connection object. A
            // repeated start without the reconnect loop reuses the existing hub and its original
            // URL.
            if (_hubConnection == null)
            {
                _hubConnection = await CreateHubConnection(url);
                _webEventBridgeProxy = CreateEventBridgeProxy(_hubConnection);
            }


            log.Debug($"[{ListenerName}] Start signalR Hub");
            await StartHubConnection();

            Task modifying;
            try
            {
                // Send the first payload to ensure the subscriber is up and running                
                OaConnectionInfo connInfo = new OaConnectionInfo
                {
                    ApplicationId = _context.ApplicationID ,
                    SessionToken = _context.WebClient.SessionToken ,
                };
                log.Debug($"[{ListenerName}] Modify event subscription id [{ _subscription.id }] session [{ connInfo.SessionToken}]");
                // Cleared before the call so the wait loop below reacts only to this call's
                // acknowledgement and not a previous one.
                _subscriptionStarted = false;
                // Not awaited here; the task is kept so the loop can stop early when it faults.
                modifying = ModifySubscription(connInfo);
            }
            catch (Exception e)
            {
                log.Error($"[{ListenerName}] Exception caught initializing modify subscription", e);
                throw;
            }

            var totalWaitTime = TimeSpan.Zero;
            var delayTime = TimeSpan.FromMilliseconds(250);
            // Polls every 250 ms for at most 15 seconds, which is 60 checks. totalWaitTime counts
            // only the delays, not the time spent between them.
            while (!_subscriptionStarted && !modifying.IsFaulted && totalWaitTime < TimeSpan.FromSeconds(15))
            {
                await Task.Delay(delayTime);
                totalWaitTime += delayTime;
            }

            if (modifying.IsFaulted)
            {
                log.Error($"[{ListenerName}] Exception caught initializing modify subscription", modifying.Exception);
                // Awaiting the faulted task rethrows its exception to the caller; the code below
                // is not reached.
                await modifying;
            }

            if (!_subscriptionStarted)
            {
                // The hub is stopped before the timeout is thrown so that a failed start does not
                // leave a connection running.
                _hubConnection.Stop();
                throw new TimeoutException($"[{ListenerName}] Subscription unable to be started within 15 seconds.");
            }

            // Timers start only after a confirmed start. On later starts, the existing timers are
            // restarted rather than created again.
            _keepSubAliveTimer = CreateKeepAliveTimer();
            _connectionHeartbeatTimer = CreateHeartbeatTimer();

            log.Debug($"[{ListenerName}] StartListen - complete.");
        }

        /// <summary>
        /// Returns null for non-durable queries or when heartbeat is off. Otherwise it fires every
        /// 15,000 ms, and an existing timer is restarted so HeartbeatTimerFired is never attached
        /// twice.
        /// </summary>
        private System.Timers.Timer CreateHeartbeatTimer()
        {
            if (!_isDurable || !_useConnectionHeartbeat)
                return null;
            System.Timers.Timer retVal;
            if (_connectionHeartbeatTimer != null)
            {
                _connectionHeartbeatTimer.Start();
                return _connectionHeartbeatTimer;
            }
            else
            {
                log.Info($"Starting the durable connection heartbeat");
                retVal = new Timer(TimeSpan.FromSeconds(15).TotalMilliseconds);
                retVal.AutoReset = true;
                retVal.Elapsed += HeartbeatTimerFired;
                retVal.Start();
            }
            return retVal;
        }

        /// <summary>
        /// With SubscriptionId set, the server is asked for that subscription; a null result falls
        /// through to creating a new one. With no id, any _subscription left from an earlier run is
        /// reused as it is.
        /// </summary>
        private async Task<Url> GetSubscriptionUrl(Url baseUrl)
        {
            if (SubscriptionId != null)
            {
                _subscription = await GetSubscription(SubscriptionId);
                if (_subscription == null)
                {
                    log.Warn($"[{ListenerName}] Subscription ID {SubscriptionId} provided does not exist. New subscription will be created.");
                }
            }

            if (_subscription == null)
            {
                _subscription = await CreateSubscription();
                // Returns the base URL even though CreateSubscription has just set SubscriptionId.
                return baseUrl;
            }

            log.Info($"[{ListenerName}] Subscription ID [{SubscriptionId}] exists. Reconnecting - connection details: {Environment.NewLine}{_subscription}");
            return baseUrl.AppendPathSegment($"{SubscriptionId}", false);
        }

        /// <summary>
        /// 12 hours is 43,200,000 ms. The timer repeats, and each tick resends ModifySubscription
        /// with the current session token.
        /// </summary>
        private System.Timers.Timer CreateKeepAliveTimer()
        {
            // Every 12 hours re-start the subscription. 
            // Mechanism should look for a disconnect and try to reconnect
            var retVal = _keepSubAliveTimer;
            if (retVal != null)
            {
                retVal.Start();
                return retVal;
            }

            _keepSubAliveTimer = retVal = new Timer
            {
                Interval = TimeSpan.FromHours( 12 ).TotalMilliseconds ,
                AutoReset = true 
            };

            retVal.Elapsed += KeepSubAliveTimer_Elapsed;
            retVal.Start();
            return retVal;
        }

        /// <summary>
        /// The first matching rule wins. The environment variable must equal "true" exactly to use
        /// UntrustedCertSignalRHttpClient; otherwise a configured TLSCertFullPath selects a custom
        /// root; otherwise the default client is used.
        /// </summary>
        private Task StartHubConnection()
        {
            if (System.Environment.GetEnvironmentVariable("DisableSSLVerification") == "true")
            {
                log.Warn($"[{ListenerName}] Disabling SSL verification for SignalR connection. This is not recommended in production environments.");
                return _hubConnection.Start(new UntrustedCertSignalRHttpClient());
            }

            if (!String.IsNullOrEmpty(_context.TLSCertFullPath))
            {
                log.Warn($"[{ListenerName}] Using custom root certificate for SignalR connection.");
                return _hubConnection.Start(new TrustedRootCertSignalRHttpClient(new[] { _context.TLSCertFullPath }));
            }
            log.Info($"[{ListenerName}] Start signalR Hub connection with standard certificate validation.");
            return _hubConnection.Start();
        }
        /// <summary>
        /// These method names must match what the server sends on the hub. A name that does not
        /// match simply never calls its handler.
        /// </summary>
        private IHubProxy CreateEventBridgeProxy(HubConnection connection)
        {
            IHubProxy hubProxy = connection.CreateHubProxy(HubName);
            hubProxy.On<IDictionary<string, object>>("OnBusinessEventReceived", OnBusinessEvent);
            hubProxy.On<string>("OnExceptionRaised", OnExceptionRaised);
            hubProxy.On("OnConnectionFromMessageBusLost", OnConnectionFromMessageBusLost);
            hubProxy.On("OnConnectionToMessageBusEstablished", OnConnectionToMessageBusEstablished);
            hubProxy.On<string>("OnManagementEvent", OnManagementEvent);
            return hubProxy;
        }

        /// <summary>
        /// StateChanged is attached before the connection starts so that the first transitions are
        /// seen. Gateway authentication headers are added only when a provider is configured.
        /// </summary>
        private async Task<HubConnection> CreateHubConnection(Url uri)
        {
            log.Debug($"[{ListenerName}] Create new hub connection");
            var connection = new HubConnection((string)uri);
            connection.StateChanged += HubConnection_StateChanged;
            connection.TraceLevel = LogVerbosityToTraceLevel();
            connection.TraceWriter = new global::GardaVia.Logging.Log4netTextWriterAdapter<OaEventQuery<T>>();

            if (_context.GatewayAuthProvider != null)
                await connection.WithAuthenticationHeaders(_context.GatewayAuthProvider);

            return connection;
        }

        /// <summary>
        /// POSTs the description, filter and durability to the events endpoint and takes the first
        /// item returned. An empty item_list makes subscription null, and reading its id then
        /// throws.
        /// </summary>
        private async Task<EventSubscription> CreateSubscription()
        {
            log.Debug($"[{ListenerName}] create new Event Subscription");

            var eventSubscriptionRequest = new AddEventSubscriptionRequest
            {
                description = ListenerName, 
                filter = _filter, 
                is_durable = _isDurable
            };

            var serializedSubscription = JsonConvert.SerializeObject(eventSubscriptionRequest);

            var url = _context.ApiAddress.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.EVENTS), false);
            var webResponseString = await (_context.WebClient.Post(url, "POST", serializedSubscription, false));

            EventSubscription subscription = OaDeserializer.Parse<EventSubscription>(webResponseString).item_list.FirstOrDefault();

            this.SubscriptionId = subscription.id;

            return subscription;
        }

        /// <summary>
        /// Always StateChanges, whatever logging level is configured.
        /// </summary>
        private static Microsoft.AspNet.SignalR.Client.TraceLevels LogVerbosityToTraceLevel()
        {
            return Microsoft.AspNet.SignalR.Client.TraceLevels.StateChanges;
        }

        /// <summary>
        /// Runs on a timer thread. If the hub is not connected, it calls _context.ConnectAsync, but
        /// it does not restart the hub itself. It then refreshes the gateway headers and resends
        /// ModifySubscription, blocking until it finishes. Failures go to OnException instead of
        /// escaping the timer.
        /// </summary>
        private void KeepSubAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_hubConnection.State != ConnectionState.Connected)
                {
                    log.Debug($"Connection was disrupted, attempting to reconnect SignalR for subscription ID [{ SubscriptionId }] ([{ ListenerName }])");
                    _context.ConnectAsync().GetAwaiter().GetResult();
                }

                if (_context.GatewayAuthProvider != null)
                    _hubConnection.WithAuthenticationHeaders(_context.GatewayAuthProvider).GetAwaiter().GetResult();

                log.Debug($"Sending keepalive on subscription ID [{ SubscriptionId }] ([{ ListenerName }])");
                OaConnectionInfo connInfo = new OaConnectionInfo
                {
                    ApplicationId = _context.ApplicationID ,
                    SessionToken = _context.WebClient.SessionToken ,
                };
                ModifySubscription(connInfo).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                log.Error($"[{ListenerName}] Error calling ModifySubscription on keep alive for subscription.", ex);
                OnExceptionRaised(new AggregateException(ex));
            }
        }

        /// <summary>
        /// Sends the application id and the current session token together with the subscription
        /// record. The flag is set only after the server completes the call, so a faulted call
        /// leaves it false. The returned EventSubscription is ignored.
        /// </summary>
        private async Task ModifySubscription(OaConnectionInfo connInfo)
        {
            await _webEventBridgeProxy.Invoke<EventSubscription>("ModifySubscription", connInfo, _subscription);
            _subscriptionStarted = true;
            log.Info($"[{ListenerName}] Subscription to message bus modified successfully. Subscription details:{_subscription}");
        }


        /// <summary>
        /// Does nothing once a stop is requested. While the hub is connected, it invokes
        /// ConnectionHeartbeat and blocks until it returns. Any failure, whether it is seen as a
        /// faulted task or as an exception, ends in OnConnectionFromMessageBusLost.
        /// </summary>
        private void HeartbeatTimerFired(object sender, ElapsedEventArgs e)
        {
            if (!StopRequested)
            {
                try
                {
                    if (_context.GatewayAuthProvider != null)
                        _hubConnection.WithAuthenticationHeaders(_context.GatewayAuthProvider).GetAwaiter().GetResult();

                    OaConnectionInfo connInfo = new OaConnectionInfo
                    {
                        ApplicationId = _context.ApplicationID ,
                        SessionToken = _context.WebClient.SessionToken ,
                    };

                    if (_hubConnection?.State == ConnectionState.Connected)
                    {
                        log.Debug($"Sending connection heartbeat on subscription ID [{ SubscriptionId }] ([{ ListenerName }])");
                        var task = _webEventBridgeProxy.Invoke("ConnectionHeartbeat", connInfo, _subscription);
                        task.Wait();
                        if (task.IsFaulted)
                        {
                            log.Error($"[{ListenerName}] Error sending connection heartbeat on subscription ID [{ SubscriptionId }].", task.Exception);
                            OnConnectionFromMessageBusLost();
                        }
                    }
                    else
                    {
                        log.Debug($"[{ListenerName}] Heartbeat not sending because state of connection is [{_hubConnection.State}].");
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"[{ListenerName}] Exception caught handling heartbeat", ex);
                    OnConnectionFromMessageBusLost();
                }
            }
        }

        /// <summary>
        /// A drop from Connecting to Disconnected is a failed start, which StartListeningAsync
        /// reports itself, so it is ignored. Other disconnects run the lost handler on the thread
        /// pool so SignalR's event thread is not held by the reconnect logic.
        /// </summary>
        private void HubConnection_StateChanged(StateChange stateChange)
        {
            log.Info($"[{ListenerName}] Hub connection state changed [{stateChange.NewState}] on subscription ID [{SubscriptionId}]");

            // we now directly create subscription after StartHubConnection so connection is initially in state Connecting
            if (stateChange.NewState == ConnectionState.Disconnected && stateChange.OldState != ConnectionState.Connecting)
            {
                Task.Run(() => OnConnectionFromMessageBusLost());
            }
        }

        /// <summary>
        /// Blocks the calling thread until StopListeningAsync completes.
        /// </summary>
        public void StopListening()
        {
            StopListeningAsync().GetAwaiter().GetResult();
        }
        /// <summary>
        /// StopRequested is set first so the heartbeat and any reconnect loop stand down. The
        /// timers are stopped but kept, so a later start restarts them. The server is told to stop
        /// the subscription before the hub is stopped.
        /// </summary>
        public async Task StopListeningAsync()
        {
            StopRequested = true;
            if (_keepSubAliveTimer != null)
            {
                // turn off alive regardless.
                _keepSubAliveTimer.Stop();
            }
            _connectionHeartbeatTimer?.Stop();

            if (_context.GatewayAuthProvider != null)
                await _hubConnection.WithAuthenticationHeaders(_context.GatewayAuthProvider);

            await _webEventBridgeProxy.Invoke("StopSubscription");
            log.Debug($"[{ListenerName}] Subscription ID {SubscriptionId} stopped.");

            if (_isDurable)
            {
                // Durable subscriptions don't delete on disconnect
                log.Debug($"[{ListenerName}] Subscription with Id={SubscriptionId} is durable. Don't delete.");
            }
            else if (_subscription != null)
            {
                try
                {
                    log.Debug($"[{ListenerName}] Stop listening. Delete event subscriber ID [{_subscription.id}]");

                    // The subscription is looked up first so an already removed one is not deleted
                    // again. Delete errors are logged and not rethrown.
                    var sub = await GetSubscription(SubscriptionId);
                    if (sub == null)
                        log.Debug($"[{ListenerName}] Subscription Id [{SubscriptionId}] doesn't exist.  Don't try to delete");
                    else
                        await _context.WebClient.Delete($"{OAUriConstants.EVENTS}/{_subscription.id}", string.Empty);
                }
                catch (Exception e)
                {
                    log.Error($"[{ListenerName}] Error deleting event subscription with ID {_subscription.id}.", e);
                }
            }

            if (_hubConnection == null)
            {
                return;
            }

            // Unlike the earlier steps, a failure to stop the hub is rethrown to the caller after
            // logging.
            try
            {
                _hubConnection.Stop();
            }
            catch (Exception e)
            {
                log.Error($"[{ListenerName}] Error stopping event subscriber.", e);
                throw;
            }
        }

        /// <summary>
        /// A null id returns null without a request. An empty body, a body containing "no object",
        /// or a response with no item_list all count as not found. Otherwise the first item is
        /// returned.
        /// </summary>
        private async Task<EventSubscription> GetSubscription(int? subscriptionId)
        {
            if (subscriptionId == null)
                return null;

            var url = _context.ApiAddress.AppendPathSegment(string.Format(OAUriConstants.GetFlurlUrl(OAUriConstants.EVENTS_FORMAT), subscriptionId), false);

            var webResponseString = await _context.WebClient.Get(url);
            webResponseString = (webResponseString is "" || webResponseString.Contains("no object")) ? null : webResponseString;
            if (webResponseString == null)
                return null;

            var response = OaDeserializer.Parse<EventSubscription>(webResponseString);
            if (response.item_list is null)
                return null;

            return response.item_list.FirstOrDefault();
        }

        /// <summary>
        /// Runs on the thread pool, and exceptions thrown by OnException handlers are logged and
        /// swallowed, so they never reach the hub or a timer thread.
        /// </summary>
        private void OnExceptionRaised(AggregateException exception)
        {
            var task = Task.Run(() =>
            {
                try
                {
                    log.Error($"[{ListenerName}] Exception in event subscription ID [{SubscriptionId}]", exception);
                    OnException?.Invoke(exception);
                }
                catch (Exception e)
                {
                    log.Error($"[{ListenerName}] Error processing exception in event query.", e);
                }
            });
        }
        /// <summary>
        /// Runs on the hub's callback thread and raises OnManagementEventReceived directly, with no
        /// thread-pool hop.
        /// </summary>
        protected void OnManagementEvent(string message)
        {
            log.Info($"[{ListenerName}] Management Event Received on subscription ID [{SubscriptionId}] from message bus: [{message}]");
            OnManagementEventReceived?.Invoke(message);
        }
        /// <summary>
        /// Each event is processed on its own thread-pool task, so handlers can run concurrently
        /// and out of arrival order. A missing business_event_class key, or any handler exception,
        /// is caught and logged.
        /// </summary>
        protected virtual void OnBusinessEvent(IDictionary<string, object> eventProperties)
        {
            var task = Task.Run(async () =>
            {
                try
                {
                    log.Debug($"[{ListenerName}] OpenAccess Event Received. subscription ID [{SubscriptionId}]. Type: {eventProperties["business_event_class"]}");

                    // Builds the text on every event, so its cost grows with the number of
                    // properties.
                    if (LogDebugAllEventProperties)
                    {
                        var debugProps = Environment.NewLine;
                        foreach (var key in eventProperties.Keys)
                        {
                            debugProps += $"key: [{key}] value: [{eventProperties[key]}]\r\n";
                        }
                        log.Debug(debugProps);
                    }

                    // `ev as T` yields null when T is not OaHardwareEvent, and that null is what
                    // the handler receives.
                    if (eventProperties["business_event_class"].ToString() == "hardware_event")
                    {
                        var ev = new OaHardwareEvent(eventProperties);
                        log.Debug($"Hardware Event Description [{ev.Description}] Panel [{ev.PanelId}] Device [{ev.DeviceId}] SecondaryDev [{ev.SecondaryDeviceId}] SerialNumber [{ev.SerialNumber}] EventTimeUtc [{ev.UtcTime}]");
                        if (_onEventReceivedFunc != null)
                            await _onEventReceivedFunc(ev as T);
                        else
                            OnBusinessEventReceived?.Invoke(ev as T);
                    }
                    else if (eventProperties["business_event_class"].ToString() == "software_event")
                    {
                        // T's first generic argument, such as Lnl_Badge for
                        // SoftwareEvent<Lnl_Badge>. A non-generic T has none, and the resulting
                        // exception is caught below.
                        var t = typeof(T).GenericTypeArguments[0];
                        // Matches the boxed value against string constants. For example, "Badge"
                        // with T = SoftwareEvent<Lnl_Badge> takes the first group, while "Badge"
                        // with T = SoftwareEvent<Lnl_Visit> falls to the ignore group.
                        switch (eventProperties["software_event_object_type"])
                        {
                            case "Cardholder" when t == typeof(Lnl_Cardholder):
                            case "Badge" when t == typeof(Lnl_Badge):
                            case "Visitor" when t == typeof(Lnl_Visitor):
                            case "Visit" when t == typeof(Lnl_Visit):
                                var genericType = typeof(SoftwareEvent<>).MakeGenericType(t);
                                // Needs a SoftwareEvent<> constructor that accepts the property
                                // dictionary; without one, Activator throws and the catch logs it.
                                var ev = Activator.CreateInstance(genericType, new object[] { eventProperties });
                                if (_onEventReceivedFunc != null)
                                    await _onEventReceivedFunc(ev as T);
                                else
                                    OnBusinessEventReceived?.Invoke(ev as T);
                                break;

                            // A known object type that differs from T's argument is dropped
                            // without logging.
                            case "Cardholder":
                            case "Badge":
                            case "Visitor":
                            case "Visit":
                                // Events for another object type than the one listened for are ignored.
                                return;

                            // An unknown object type, or a value that is not a string, is logged
                            // at info level and dropped.
                            default:
                                log.Info($"[{ListenerName}] Software event type {eventProperties["software_event_object_type"]} not supported.");
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error($"Error processing event from OpenAccess.", e);
                }
            });
        }
        /// <summary>
        /// Wraps the server's message text in an exception and hands it to the AggregateException
        /// overload on another task, so the hub thread returns at once.
        /// </summary>
        protected virtual void OnExceptionRaised(string message)
        {
            log.Error($"Exception raised from message bus: [{message}]");
            var task = Task.Run(() => OnExceptionRaised(new AggregateException(new Exception(message))));
        }
        /// <summary>
        /// Raises OnConnectionLost once per loss episode. If a stop was requested or AutoReconnect
        /// is off, it does nothing more. Otherwise a background loop waits 15 s, tears down the
        /// hub, logs in again and restarts with the same callback until it succeeds or is told to
        /// stop. A failed attempt waits another minute, so retries come about 75 s apart.
        /// </summary>
        protected virtual void OnConnectionFromMessageBusLost()
        {
            if (_reconnecting)
            {
                log.Info($"[{ListenerName}] Already reconnecting, not starting another reconnect thread.");
                return;
            }

            _reconnecting = true;

            log.Error($"[{ListenerName}] Connection to message bus lost.");
            OnConnectionLost?.Invoke();

            if (StopRequested || !AutoReconnect)
            {
                _reconnecting = false;
                return;
            }

            // Always true at this point, because the opposite case returned above.
            if (AutoReconnect)
            {
                var task = Task.Run(async () =>
                {
                    var connected = false;
                    while (!StopRequested && !connected && AutoReconnect)
                    {
                        log.Info($"[{ListenerName}] SignalR connection closed but stop has not been requested. Will try to re-connect in 15 seconds.");
                        await Task.Delay(TimeSpan.FromSeconds(15));
                        if (StopRequested)
                            break;
                        try
                        {
                            // The hub is disposed and cleared so that StartListeningAsync builds a
                            // fresh connection and proxy, not a reused one.
                            _hubConnection?.Stop();
                            _hubConnection?.Dispose();
                            _hubConnection = null;
                        }
                        catch (Exception ex)
                        {
                            log.Error($"[{ListenerName}] Error disposing of previous event handler prior to re-connect.", ex);
                        }

                        try
                        {
                            await _context.ConnectAsync();
                            // SubscriptionId still holds the earlier id, so the same server
                            // subscription is looked up and reused when it still exists.
                            await StartListeningAsync(_onEventReceivedFunc);
                            connected = true;
                            _reconnecting = false;
                            log.Info($"[{ListenerName}] Reconnection successful - set reconnect false.");
                            break;
                        }
                        catch (Exception e)
                        {
                            // Error and keep going.
                            if (_unRecoverableConnectionErrors.Any(s => e.Message.Contains(s)))
                            {
                                AutoReconnect = false;
                                log.Fatal($"[{ListenerName}] Unrecoverable connection error, setting AutoReconnect = false");
                                OnUnrecoverableConnectionLost?.Invoke();
                            }
                            else
                            {
                                log.Error($"[{ListenerName}] Error trying to restart event listener after connection lost. Will try again in one minute", e);
                                await Task.Delay(TimeSpan.FromMinutes(1));
                            }
                        }
                    }
                    // Also cleared when the loop ends because of a stop request or AutoReconnect
                    // turning off, so a later loss can start a new loop.
                    _reconnecting = false;
                });
            }
        }

        /// <summary>
        /// Raised when the hub reports that its link to the message bus is up; it raises
        /// OnConnectionEstablished directly.
        /// </summary>
        protected virtual void OnConnectionToMessageBusEstablished()
        {
            log.Info($"[{ListenerName}] Connection to message bus established.");
            OnConnectionEstablished?.Invoke();
        }
        /// <summary>
        /// Written as a continuation for a hub start task. A successful start only logs; a faulted
        /// one writes the error to the console and the log, and forwards its message as a
        /// management event.
        /// </summary>
        private void OnConnectionStart(Task task)
        {
            if (!task.IsFaulted)
            {
                log.Debug($"[{ListenerName}] Connection started with no fault", task.Exception);
                return;
            }

            if (task.Exception != null)
            {
                Console.WriteLine($"[{ListenerName}] Exception caught when starting signalr hub. Error:{Environment.NewLine}{task.Exception}");
                log.Error($"[{ListenerName}] Exception caught when starting signalr hub", task.Exception);
                OnManagementEvent(task.Exception.Message);
            }
        }

        /// <summary>
        /// Stops and disposes the timers and the hub. It makes no server calls, so the subscription
        /// is neither stopped nor deleted; StopListeningAsync does that. StopRequested is set first
        /// so that timer callbacks already running stand down.
        /// </summary>
        public void Dispose()
        {
            StopRequested = true;
            _connectionHeartbeatTimer?.Stop();
            _connectionHeartbeatTimer?.Dispose();
            _connectionHeartbeatTimer = null;

            _keepSubAliveTimer?.Stop();
            _keepSubAliveTimer?.Dispose();
            _keepSubAliveTimer = null;

            _hubConnection?.Stop();
            _hubConnection?.Dispose();
            _hubConnection = null;
        }
    }
}
