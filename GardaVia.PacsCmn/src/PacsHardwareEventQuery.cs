/*
 * Serves as the base for a live subscription to hardware events from an access control context,
 * filtered by a query string. A derived class implements StartListen, StartListenAsync, StopListen
 * and Dispose. It calls OnHardwareEventReceived and the Notify methods as events, errors and
 * connection changes arrive. Each notification goes to a .NET event or, when that event has no
 * subscribers, to a matching Func field, so a consumer can use either style.
 */
using System;
using System.Threading.Tasks;
using log4net;
using System.Reflection;

namespace GardaVia.PacsCmn
{
    public abstract class PacsHardwareEventQuery<T> : IDisposable where T : class, IEvent
    {

        #region logging
        public static readonly ILog log = log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion logging

        /// <summary>
        /// Each instance gets a fresh GUID string by default, so listeners have distinct names
        /// unless one is assigned.
        /// </summary>
        public string ListenerName { get; set; } = Guid.NewGuid().ToString();

        public AccessControlContext Context { get; set; }
        public string Query { get; set; }

        public PacsHardwareEventQuery(AccessControlContext context, string query)
        {
            Context = context;
            Query = query;
        }

        public abstract void StartListen();
        public abstract Task StartListenAsync(Func<IEvent, Task> onEvent);


        public abstract void StopListen();

        public abstract void Dispose();

        public event HardwarEventReceivedHandler<T> HardwareEventReceived;

        /// <summary>
        /// Checks only the event, not OnHardWareEventTask, so it returns false when only the Func
        /// is set.
        /// </summary>
        public bool HasEventListener() => (HardwareEventReceived != null);

        public Task OnHardwareEventReceived(T obj)
        {
            // Event subscribers take priority: they run on the thread pool through Task.Run, and
            // the Func is skipped. The null-conditional Invoke covers handlers removed before the
            // task runs. With neither set, an already completed task is returned.
            if (HardwareEventReceived != null)
            {
                return Task.Run(() => HardwareEventReceived?.Invoke(obj));
            }
            else if (OnHardWareEventTask != null)
            {
                return OnHardWareEventTask(obj);
            }
            return Task.FromResult(0);
        }


        public event ErrorReceivedEventHandler OnErrorReceived;

        /// <summary>
        /// Uses the same dispatch order as OnHardwareEventReceived: the event first, then
        /// OnErrorRecievedTask, otherwise a completed task.
        /// </summary>
        public Task NotifyErrorReceived(Exception ex)
        {
            if (OnErrorReceived != null)
            {
                return Task.Run(() => OnErrorReceived?.Invoke(ex));
            }
            else if (OnErrorRecievedTask != null)
            {
                return OnErrorRecievedTask(ex);
            }
            return Task.FromResult(0);
        }



        public event ConnectionLostEventHandler ConnectionLost;

        /// <summary>
        /// Connection lost and connection established notifications follow the same event-then-Func
        /// order.
        /// </summary>
        public Task NotifyConnectionLost(object args)
        {
            if(ConnectionLost != null)
            {
                return Task.Run(() => ConnectionLost?.Invoke(args));
            }
            else if(OnConnectionLostTask != null)
            {
                return OnConnectionLostTask(args);
            }

            return Task.FromResult(0);
        }


        public event ConnectionEstablishedEventHandler OnConnectionEstablished;

        public Task NotifyConnectionEstablished(object args)
        {
            if(OnConnectionEstablished != null)
            {
                return Task.Run(() => OnConnectionEstablished?.Invoke(args));
            }
            else if (OnConnectionEstablishedTask != null)
            {
                return OnConnectionEstablishedTask(args);
            }

            return Task.FromResult(0);
        }

        #region properties to allow setting function task to be used instead of an event
        /// <summary>
        /// These are public fields, not events. Each holds a single Func, replaced on assignment,
        /// and is used only when the matching event has no subscribers.
        /// </summary>
        public Func<T, Task> OnHardWareEventTask;
        public Func<Exception, Task> OnErrorRecievedTask;
        public Func<object, Task> OnConnectionLostTask;
        public Func<object, Task> OnConnectionEstablishedTask;
        #endregion
    }
}
