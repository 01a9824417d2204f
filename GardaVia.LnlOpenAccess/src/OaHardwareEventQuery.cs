using System;
using System.Threading.Tasks;
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Hardware event listener for the common PACS interface: an OaEventQuery over the event bridge
    /// with the given filter, whose events are handed on as T (the OaHardwareEvent itself when it is
    /// a T, otherwise the Lnl event class it maps to; events that are no T are dropped).
    /// </summary>
    public class OaHardwareEventQuery<T> : PacsHardwareEventQuery<T> where T : class, IEvent
    {
        private readonly OaEventQuery<OaHardwareEvent> _eventQuery;

        public OaHardwareEventQuery(OAContext context, string query) : base(context, query)
        {
            Context = context;
            Query = query;
            _eventQuery = new OaEventQuery<OaHardwareEvent>(context, query);
            _eventQuery.ListenerName = ListenerName;
            _eventQuery.OnBusinessEventReceived += EventQuery_OnBusinessEventReceived;
            _eventQuery.OnException += ex => NotifyErrorReceived(ex);
            _eventQuery.OnConnectionLost += () => NotifyConnectionLost(null);
            _eventQuery.OnConnectionEstablished += () => NotifyConnectionEstablished(null);
        }

        public override void StartListen()
        {
            _eventQuery.StartListening();
        }

        /// <summary>
        /// With onEvent given, events go to it instead of HardwareEventReceived.
        /// </summary>
        public override Task StartListenAsync(Func<IEvent, Task> onEvent)
        {
            if (onEvent == null)
            {
                return _eventQuery.StartListeningAsync();
            }
            return _eventQuery.StartListeningAsync(ev =>
            {
                var converted = ToEvent(ev);
                return converted != null ? onEvent(converted) : Task.CompletedTask;
            });
        }

        public override void StopListen()
        {
            _eventQuery.StopListening();
        }

        public override void Dispose()
        {
            _eventQuery.OnBusinessEventReceived -= EventQuery_OnBusinessEventReceived;
            _eventQuery.Dispose();
        }

        private void EventQuery_OnBusinessEventReceived(OaHardwareEvent ev)
        {
            var converted = ToEvent(ev);
            if (converted != null)
            {
                OnHardwareEventReceived(converted);
            }
        }

        private T ToEvent(OaHardwareEvent ev)
        {
            if (ev == null)
            {
                return null;
            }
            if (ev is T asT)
            {
                return asT;
            }
            try
            {
                return Activator.CreateInstance(ev.GetLnlTypeFromEvent(), ev) as T;
            }
            catch (Exception ex)
            {
                log.Error($"[{ListenerName}] Error converting hardware event to {typeof(T).Name}.", ex);
                return null;
            }
        }
    }
}
