/*
 * Supplies shared state and configuration for a watcher that checks PACS API reachability and
 * reports status changes. Derived monitors implement start, stop and the status-change and stopped
 * events. They keep the status, last success time, heartbeat flags, cancel flag and failure count
 * in the protected members here. A status change notification carries the new status, a failure
 * count and a thread-safe collection of per-service failure details.
 */
using GardaVia.Configuration;
using log4net;
using System;
using System.Threading.Tasks;
using static System.Math;

namespace GardaVia.PacsCmn
{
    public class PacsApiStatusChangeNotification
    {
        public PacsApiStatus Status { get; set; }
        public int FailureCount { get; set; }
        public System.Collections.Concurrent.ConcurrentBag<ApiStatusChangeDetails> OfflineDetails { get; set; }
        public PacsApiStatusChangeNotification()
        {
            // The bag exists from construction, so details can be added from several threads
            // without a null check.
            OfflineDetails = new System.Collections.Concurrent.ConcurrentBag<ApiStatusChangeDetails>();
        }
    }

    public class ApiStatusChangeDetails
    {
        public string ServiceName { get; set; }
        public ApiFailedAction FailedAction { get; set; }
        public Exception InnerException { get; set; }
    }

    public abstract class PacsMonitor : IDisposable
    {

        #region Constructor overrides


        public PacsMonitor(AccessControlContext context, ApiMonitoringConfigElement config)
        {
            // Config and the private _config receive the same object. The context can then only be
            // read through the protected Context getter.
            Config = _config = config;
            _context = context; 

        }
        #endregion

        #region Methods

        public abstract void StartMonitoring();
        public abstract Task StartMonitoringAsync();

        public abstract void StopMonitoring();

        #endregion

        #region Iheritance Properies
        public abstract event PacsApiStatusChangeEvent OnPacsApiStatusChange;
        public abstract event PacsMonitoringStoppedEvent OnPacsMonitorStopped;

        protected bool HardwareHeartbeatReceived { get; set; }
        protected bool SoftwareHeartbeatReceived { get; set; }
        protected bool CancelRequested { get; set; }

        private DateTime _lastSuccess;
        public DateTime LastSuccess
        {
            get { return _lastSuccess; }
            protected set { _lastSuccess = value; }
        }

        protected ApiMonitoringConfigElement Config { get; set; }
        private ApiMonitoringConfigElement _config;

        protected AccessControlContext Context
        {
            get { return _context; }
        }

        private AccessControlContext _context;

        private PacsApiStatus _currStatus;
        public PacsApiStatus CurrentApiStatus
        {
            get { return _currStatus; }
            protected set { _currStatus = value; }
        }

        public bool IsWorkerRunning { get; protected set; }

        protected int _failureCount;

        #endregion
        
        /// <summary>
        /// Empty and non-virtual, so disposing a monitor runs no cleanup from this class.
        /// </summary>
        public void Dispose()
        {

        }


    }
}
