/*
 * Tracks whether the CCure API can be reached and raises OnPacsApiStatusChange when the status
 * moves between online and offline. A background loop either validates the connection directly or,
 * in heartbeat mode, sends a heartbeat event through the context and waits for a matching journal
 * event to come back through a hardware event listener. The loop, its failure continuation and
 * StopMonitoring share CancelRequested, the failure count, the listener and the current
 * notification. If the loop faults and no cancel was requested, the continuation waits a minute
 * and starts the loop again.
 */
using log4net;
using System;
using System.Threading.Tasks;
using GardaVia.Configuration;
using GardaVia.PacsCmn;
using System.Reflection;

namespace GardaVia.CCure
{
    public class CCureApiMonitor : PacsMonitor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private CCureContext _context;
        private CCureHardwareEventQuery<JournalGenericEvent> _pacsMonitorQry;

        private PacsApiStatusChangeNotification _notification = new PacsApiStatusChangeNotification();


        public override event PacsApiStatusChangeEvent OnPacsApiStatusChange;
        public override event PacsMonitoringStoppedEvent OnPacsMonitorStopped;

        public CCureApiMonitor(AccessControlContext context, ApiMonitoringConfigElement config) : base(context, config)
        {
            _context = (CCureContext)context;

            // A zero response timeout is replaced with 30 seconds on the caller's config object
            // itself, so a zero value does not skip the heartbeat wait entirely.
            if (config.ResponseTimeoutSeconds == 0)
                config.ResponseTimeoutSeconds = 30;

            Config = config;

            // Starting as Unknown means the first check counts as a change whether it passes or
            // fails, so it always raises a notification.
            CurrentApiStatus = PacsApiStatus.Unknown;
        }

        public override void StartMonitoring()
        {
            CancelRequested = false;
            _failureCount = 0;
            // Task.Run unwraps the task returned by RunMonitor, so the continuation runs when the
            // whole loop ends or faults, not at its first await.
            Task.Run(() =>
            {
                return RunMonitor();
            }
            ).ContinueWith(StartMonitoringCompleted);

            IsWorkerRunning = true;
        }

        public override Task StartMonitoringAsync()
        {
            CancelRequested = false;
            _failureCount = 0;
            IsWorkerRunning = true;

            // The returned continuation task completes once StartMonitoringCompleted hands back
            // its inner task, so callers are not held through the one-minute restart delay.
            return RunMonitor().ContinueWith(StartMonitoringCompleted);
        }

        private async Task StartMonitoringCompleted(Task monitorTask)
        {
            // Only faults restart the loop; a loop that ends normally after a cancel request stays
            // stopped.
            if (monitorTask.IsFaulted)
            {
                log.Error("Error running CCure API Monitoring task.", monitorTask.Exception);
                if (!CancelRequested)
                {
                    try
                    {
                        if (_pacsMonitorQry != null)
                            _pacsMonitorQry.StopListen();

                        // The pause comes before StartMonitoring resets the failure count and
                        // starts a new loop, so a fault that keeps recurring restarts at most once
                        // a minute.
                        await Task.Delay(TimeSpan.FromMinutes(1));
                        this.StartMonitoring();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error restarting API Monitoring Worker after a fail.", ex);
                    }
                }
            }
        }

        private async Task RunMonitor()
        {            
            while (!CancelRequested)
            {
                // A fresh notification on each pass means the details added by
                // CheckHardwareListener and the status sent to handlers belong to this pass only.
                _notification = new PacsApiStatusChangeNotification();
                _notification.OfflineDetails = new System.Collections.Concurrent.ConcurrentBag<ApiStatusChangeDetails>();

                // QueryOnly polls the context directly; every other monitoring type uses the
                // heartbeat round trip.
                if(Config.MonitoringType == PacsMonitoringOptions.QueryOnly)
                {
                    log.Debug("Query monitoring only");
                    await ValidateConnection();
                    await Task.Delay(TimeSpan.FromMinutes(Config.PollingTimeMinutes));
                }
                else
                {//Hardware Event Heartbeat
                    log.Debug("Checking Hardware Event Listener.");
                    bool listenerOk = await this.CheckHardwareListener();
                    log.Debug($"Hardware event listener completed. Status: {HardwareHeartbeatReceived}");
                    if (listenerOk)
                    {
                        // Only a transition raises an event; repeated successes just wait for the
                        // next poll, and LastSuccess is updated only on the move to online.
                        if (CurrentApiStatus != PacsApiStatus.Online)
                        {//Status has changed. Notify of event.
                            log.Info("CCure API Status has changed from Offline to Online. Reporting status.");
                            CurrentApiStatus = PacsApiStatus.Online;
                            _notification.Status = PacsApiStatus.Online;
                            _notification.FailureCount = 0;
                            try
                            {
                                // Handlers run on a pool thread and are awaited, so an exception
                                // from a subscriber surfaces here and is logged instead of ending
                                // the loop.
                                await Task.Run(() =>
                                {
                                    OnPacsApiStatusChange?.Invoke(_notification);
                                });
                            }
                            catch (Exception ex)
                            {
                                log.Error("Error pushing notification of CCure API Status to Online.", ex);
                            }
                            //Clear the failures count as socket is connected and processing messages.
                            _failureCount = 0;
                            LastSuccess = DateTime.UtcNow;
                        }

                        await Task.Delay(TimeSpan.FromMinutes(Config.PollingTimeMinutes));
                    }
                    else
                    {
                        _failureCount++;
                        // The offline event is raised once per outage, carrying the failure count
                        // at that moment; later failures only raise the counter.
                        if (CurrentApiStatus != PacsApiStatus.Offline)
                        {
                            CurrentApiStatus = PacsApiStatus.Offline;
                            _notification.Status = PacsApiStatus.Offline;
                            _notification.FailureCount = _failureCount;
                            try
                            {
                                await Task.Run(() =>
                                {
                                    OnPacsApiStatusChange?.Invoke(_notification);
                                });
                            }
                            catch (Exception ex)
                            {
                                log.Error("Error pushing notification of CCure API Status to Offline.", ex);
                            }
                        }

                        //If connection to the hardware service object is online, we can end and restart the socket on the next polling iteration.
                        try
                        {
                            _pacsMonitorQry.StopListen();
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error stopping CCure Hardware Event Query.", ex);
                        }

                        // Dropping the listener makes CheckHardwareListener build and start a new
                        // one on the next pass.
                        _pacsMonitorQry = null;

                        //Sleep for a bit so we don't put too much strain on the controller in a failure or disconnect scenario.
                        log.Info("CCure API Monitor failed. Will try again in 1 minute.");
                        await Task.Delay(TimeSpan.FromMinutes(1));
                    }
                }
            }

            log.Info($"CCure API Monitor thread stopping. Cancel Requested: {CancelRequested}");
            IsWorkerRunning = false;
        }
       
        /// <summary>
        /// Follows the same transition rules as the heartbeat path, but any exception from
        /// _context.ValidateConnection counts as a failure, and nothing is added to OfflineDetails.
        /// </summary>
        private async Task ValidateConnection()
        {
            try
            {
                _context.ValidateConnection();

                if (CurrentApiStatus != PacsApiStatus.Online)
                {//Status has changed. Notify of event.
                    log.Info("CCure API Status has changed from Offline to Online. Reporting status.");
                    CurrentApiStatus = PacsApiStatus.Online;
                    _notification.Status = PacsApiStatus.Online;
                    _notification.FailureCount = 0;
                    try
                    {
                        await Task.Run(() =>
                        {
                            OnPacsApiStatusChange?.Invoke(_notification);
                        });
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error pushing notification of CCure API Status to Online.", ex);
                    }
                    //Clear the failures count as socket is connected and processing messages.
                    _failureCount = 0;
                    LastSuccess = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception caught validating connection", ex);
                _failureCount++;
                if (CurrentApiStatus != PacsApiStatus.Offline)
                {//Status has changed. Notify of event.
                    log.Info("CCure API Status has changed from Online to Offline. Reporting status.");
                    CurrentApiStatus = PacsApiStatus.Offline;
                    _notification.Status = PacsApiStatus.Offline;
                    _notification.FailureCount = _failureCount;
                    try
                    {
                        await Task.Run(() =>
                        {
                            OnPacsApiStatusChange?.Invoke(_notification);
                        });
                    }
                    catch (Exception ex2)
                    {
                        log.Error("Error pushing notification of CCure API Status to Offline.", ex2);
                    }
                }
            }            
        }

        private async Task<bool> CheckHardwareListener()
        {
            // Cleared before sending, so only a heartbeat that arrives during this check counts,
            // and a late reply from the previous check is discarded.
            HardwareHeartbeatReceived = false;
            try
            {
                if (_pacsMonitorQry == null)
                {
                    // Built only when missing, so the listener persists across successful checks;
                    // its filter passes only journal events whose Description equals the
                    // configured heartbeat message.
                    _pacsMonitorQry = new CCureHardwareEventQuery<JournalGenericEvent>(_context,
                        j => j.Description == this.Config.HeartbeatMessage);
                    _pacsMonitorQry.ListenerName = "CCureApiMonitor";
                    _pacsMonitorQry.HardwareEventReceived += PacsMonitorQry_HardwareEventReceived;
                    _pacsMonitorQry.StartListen();
                    log.Debug($"PACS Hardware Event monitor query started with filter [Description = '{this.Config.HeartbeatMessage}']");
                }

                log.Debug("Sending heartbeat to PACS.");
                // The event carries the heartbeat message, which the listener's filter waits to
                // see come back.
                _context.SendEvent(string.Empty, this.Config.HeartbeatMessage);
                log.Debug("heartbeat sent to PACS.");

                int totalWait = 0;
                int waitIntervalSeconds = 5;
                // Polls in 5-second steps while totalWait is below the timeout: with 30 it waits
                // up to six steps, and with 12 it waits at 0, 5 and 10, which is 15 seconds in
                // all. A cancel request ends the wait at the next step.
                while (!CancelRequested && (!HardwareHeartbeatReceived && totalWait < Config.ResponseTimeoutSeconds))
                {
                    await Task.Delay(TimeSpan.FromSeconds(waitIntervalSeconds));
                    totalWait += waitIntervalSeconds;
                    if (!HardwareHeartbeatReceived)
                        log.Debug($"Waiting on event to be received from PACS to validate heartbeat. Total wait time: {totalWait} seconds.");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in CheckHardwareListener.", ex);
                // Errors from building the listener or sending the heartbeat go into this pass's
                // notification, which is sent only if the status changes to offline.
                _notification.OfflineDetails.Add(new ApiStatusChangeDetails()
                {
                    FailedAction = ApiFailedAction.ApiMonitorCCure,
                    InnerException = ex,
                });
            }

            // Returns the flag as it stands, so a heartbeat that arrived before an exception still
            // counts as a success.
            return HardwareHeartbeatReceived;
        }

        private void PacsMonitorQry_HardwareEventReceived(JournalGenericEvent obj)
        {
            log.Debug("Heartbeat received.");
            // Every event that passes the listener's filter counts as the heartbeat reply.
            HardwareHeartbeatReceived = true;
        }

        public override void StopMonitoring()
        {
            // The loop checks this flag only between steps, so it can finish a running delay of up
            // to PollingTimeMinutes before it exits; a fault after this point does not start a
            // restart.
            CancelRequested = true;

            //Stop listening for Hardware Events.
            try
            {
                // If StopListen throws, the listener reference and IsWorkerRunning are left as
                // they were.
                _pacsMonitorQry?.StopListen();
                _pacsMonitorQry = null;
                IsWorkerRunning = false;
            }
            catch (Exception ex)
            {
                log.Error("Error in StopMonitoring when stopping Generic Event Query.", ex);
            }
        }
    }
}
