using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GardaVia.PacsCmn;
using log4net;
using Microsoft.AspNet.SignalR.Client;

namespace GardaVia.CCure
{
    /// <summary>
    /// Listens to C-CURE live events: a SignalR 2 connection to the context's EventsApiAddress
    /// (hub "LiveEvents"), which after Start() subscribes with EventsUserName / EventsPassword
    /// through the hub method Subscribe and then receives OnNotification(Notification). Each
    /// notification becomes a T (T is a LiveJournalEvent class) and is handed on when it is of T's
    /// kind and passes the predicate or filter.
    /// </summary>
    public class CCureHardwareEventQuery<T> : PacsHardwareEventQuery<T> where T : class, IEvent
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const string HubName = "LiveEvents";

        private readonly Predicate<T> _predicate;
        private Func<IEvent, Task> _onEvent;
        private HubConnection _hubConnection;
        private IHubProxy _hubProxy;
        private bool _listening;

        /// <param name="filter">Empty for every event; otherwise a comma-separated list of message
        /// types (Notification.MessageType, such as "CardAdmitted,CardRejected") to keep.</param>
        public CCureHardwareEventQuery(AccessControlContext context, string filter) : base(context, filter)
        {
            Context = context;
            Query = filter;
        }

        /// <param name="predicate">Events for which it returns false (or throws) are dropped.</param>
        public CCureHardwareEventQuery(AccessControlContext context, Predicate<T> predicate) : this(context, string.Empty)
        {
            _predicate = predicate;
        }

        public override void StartListen()
        {
            StartListenAsync(null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Connects and subscribes; throws when the connection fails or the credentials are
        /// refused. With onEvent given, events go to it instead of HardwareEventReceived.
        /// </summary>
        public override async Task StartListenAsync(Func<IEvent, Task> onEvent)
        {
            _onEvent = onEvent;
            _log.Info($"[{ListenerName}] Start listening to C-CURE live events at [{Context.EventsApiAddress}]");

            _hubConnection = new HubConnection(Context.EventsApiAddress);
            _hubConnection.Error += e => _log.Error($"[{ListenerName}] Live event connection error.", e);
            _hubConnection.Closed += HubConnection_Closed;
            _hubProxy = _hubConnection.CreateHubProxy(HubName);
            _hubProxy.On<Notification>("OnNotification", OnNotification);

            await _hubConnection.Start();
            bool subscribed = await _hubProxy.Invoke<bool>("Subscribe", Context.EventsUserName, Context.EventsPassword);
            if (!subscribed)
            {
                _hubConnection.Stop();
                throw new UnauthorizedAccessException($"C-CURE live events refused the subscription for user [{Context.EventsUserName}].");
            }
            _listening = true;
            _log.Debug($"[{ListenerName}] Subscribed to C-CURE live events.");
            await NotifyConnectionEstablished(this);
        }

        public override void StopListen()
        {
            _listening = false;
            _hubConnection?.Stop();
            _log.Debug($"[{ListenerName}] Stopped listening to C-CURE live events.");
        }

        public override void Dispose()
        {
            StopListen();
            _hubConnection?.Dispose();
            _hubConnection = null;
        }

        /// <summary>
        /// A subscribed connection that closes without StopListen is reported as lost and as an
        /// error, so an owner that restarts on errors (the reader-mode listener) starts a new one.
        /// A failed start is reported by StartListen itself.
        /// </summary>
        private void HubConnection_Closed()
        {
            if (!_listening)
                return;
            _listening = false;
            _log.Error($"[{ListenerName}] C-CURE live event connection closed.");
            NotifyConnectionLost(this);
            NotifyErrorReceived(new Exception("C-CURE live event connection closed."));
        }

        private void OnNotification(Notification notification)
        {
            Task.Run(async () =>
            {
                try
                {
                    T ev = Activator.CreateInstance<T>();
                    (ev as LiveJournalEvent).Notification = notification;
                    if (!IsWanted(ev))
                        return;
                    if (_onEvent != null)
                        await _onEvent(ev);
                    else
                        await OnHardwareEventReceived(ev);
                }
                catch (Exception e)
                {
                    _log.Error($"[{ListenerName}] Error handling C-CURE live event [{notification?.MessageType}].", e);
                }
            });
        }

        private bool IsWanted(T ev)
        {
            try
            {
                if (!IsOfEventType(ev))
                    return false;
                if (!string.IsNullOrWhiteSpace(Query)
                    && !Query.Split(',').Any(q => q.Trim().Equals((ev as LiveJournalEvent).Notification.MessageType, StringComparison.OrdinalIgnoreCase)))
                    return false;
                return _predicate == null || _predicate(ev);
            }
            catch (Exception e)
            {
                _log.Debug($"[{ListenerName}] Live event dropped; it could not be matched: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// AccessEvent takes card swipes (CardAdmitted, CardRejected); StatusChangeEvent, and the
        /// reader-mode event built on it, takes other messages that carry a StateCode; every other
        /// type takes all messages.
        /// </summary>
        private static bool IsOfEventType(T ev)
        {
            var messageType = (ev as LiveJournalEvent).Notification.MessageType;
            bool isCardSwipe = messageType == nameof(JournalMessageType.CardAdmitted) || messageType == nameof(JournalMessageType.CardRejected);
            if (ev is AccessEvent)
                return isCardSwipe;
            if (ev is StatusChangeEvent statusChange)
                return !isCardSwipe && statusChange.XmlMessage?.StateCode != null;
            return true;
        }
    }
}
