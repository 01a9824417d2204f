namespace GardaVia.Notification
{
    using Abstractions;
    using Collections;
    using Config;
    using Exceptions;
    using Microsoft.Extensions.Logging;
    using Models;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// This class manages client system and client connection states, and logs and 
    /// notifies when a connection goes offline or online.  This class should be used
    /// as a Singleton, as client systems and connections are managed at the
    /// class level. Executing programs should use the Instance property to access the Singleton.
    /// </summary>
    public class NotificationManager : Observable<HealthStatusSystem>, INotificationManager
    {
        /// <summary>
        /// Null until Initialize runs; AddClient reads the default threshold from it, so the DI
        /// constructor must be followed by Initialize before clients are added.
        /// </summary>
        private NotificationConfig? _config;
        private readonly ILogger<NotificationManager> _log;
        private readonly INotificationSenderFactory _senderFactory;
        /// <summary>
        /// Last published online or offline state per client name, kept alongside _clients and
        /// removed with it.
        /// </summary>
        private readonly ConcurrentDictionary<string, HealthStatusSystem> _managedSystems = new ConcurrentDictionary<string, HealthStatusSystem>();
        private readonly ConcurrentDictionary<string, NotifyingClientSystem> _clients = new ConcurrentDictionary<string, NotifyingClientSystem>();
        /// <summary>
        /// Keeps each create and send together, as the factory's senders are shared by all clients.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Class constructor for DI.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="senderFactory"></param>
        public NotificationManager(ILogger<NotificationManager> log, INotificationSenderFactory senderFactory)
        {
            _log = log;
            _senderFactory = senderFactory;
        }

        /// <summary>
        /// Class constructor for non-DI scenario.  Directly initializes.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="senderFactory"></param>
        /// <param name="config"></param>
        public NotificationManager(ILogger<NotificationManager> log, INotificationSenderFactory senderFactory, NotificationConfig config) : this(log, senderFactory)
        {
            Initialize(config);
        }

        /// <summary>
        /// Initializes the Notification Manager with management and notification settings.  This method
        /// should be called at during application start up with the configured values.
        /// </summary>
        /// <param name="config"></param>
        public void Initialize(NotificationConfig config)
        {
            _config = config;
            // Only the client map is cleared, so a second Initialize keeps old entries in
            // _managedSystems, and TryAdd there will not replace an entry that already has the
            // same name.
            _clients.Clear();

            // Shared senders are appended to each client's own list, so the config objects are
            // changed in place. The Contains check compares references, so an equal-looking client
            // sender is still added again.
            foreach (var clientConfig in _config.ClientList)
            {
                // Add senders only if not included in client level configuration
                foreach (var sender in _config.NotificationSenders.Where(sender => !clientConfig.NotificationSenders.Contains(sender)))
                {
                    clientConfig.NotificationSenders.Add(sender);  //add general notification senders
                }

                // The checker config takes the client name so both refer to the same connection.
                clientConfig.ConnectionCheckerConfig.ConnectionName = clientConfig.Name;
                // With duplicate names in ClientList, only the first entry is registered. The
                // later one still gets shared senders appended.
                _clients.TryAdd(clientConfig.Name,
                    new NotifyingClientSystem(clientConfig.Name,
                                              clientConfig,
                                              _config.DefaultOfflineThresholdMinutes,
                                              (sender, e) =>
                                              {
                                                  // The timer fires on a thread-pool thread and the
                                                  // handler is async void, so a failure here cannot
                                                  // reach the caller.
                                                  SendNotificationTimer(clientConfig.Name, NotificationStatus.Offline);
                                              }));

                _managedSystems.TryAdd(clientConfig.Name, new HealthStatusSystem(clientConfig.Name, clientConfig.SystemType, true));
            }
        }



        /// <summary>
        /// Add a new NotificationClientSystem for managing notifications and status.
        /// </summary>
        /// <param name="clientName"></param>
        /// <param name="clientConfig"></param>
        public void AddClient(string clientName, NotifyingClientConfig clientConfig)
        {
            // ContainsKey followed by TryAdd is not atomic. A concurrent add of the same name can
            // make TryAdd silently return false instead of throwing.
            if (_clients.ContainsKey(clientName))
            {
                throw new NotificationClientAlreadyExistsException(clientName);
            }

            // As in Initialize: the shared senders are added, and the checker takes the client name.
            clientConfig.NotificationSenders.AddRange(_config.NotificationSenders.Where(sender => !clientConfig.NotificationSenders.Contains(sender)).ToList());
            clientConfig.ConnectionCheckerConfig.ConnectionName = clientName;
            _clients.TryAdd(clientName,
                new NotifyingClientSystem(clientName,
                                          clientConfig,
                                          _config.DefaultOfflineThresholdMinutes,
                                          (sender, e) =>
                                          {
                                              SendNotificationTimer(clientName, NotificationStatus.Offline);
                                          }));

            _managedSystems.TryAdd(clientName, new HealthStatusSystem(clientName, clientConfig.SystemType, true));
        }

        /// <summary>
        /// Removes a notifying client from the manager.
        /// </summary>
        /// <param name="clientName"></param>
        public void RemoveClient(string clientName)
        {
            var client = GetClient(clientName);
            if (client == null)
            {
                return;
            }

            // The timer is stopped first so a pending elapse does not send an offline alert for a
            // client that is being removed.
            client.OfflineTimer?.Stop();
            _clients.TryRemove(clientName, out _);
            _managedSystems.TryRemove(clientName, out _);
        }

        /// <summary>
        /// Retrieve a NotificationClient from the managed list.
        /// </summary>
        /// <param name="clientSystem"></param>
        /// <returns>Null If the client is not found in the system</returns>
        public NotifyingClientSystem? GetClient(string clientSystem)
        {
            // Returning null rather than throwing lets callers ignore unknown names, but each miss
            // is logged as a warning.
            if (!_clients.ContainsKey(clientSystem))
            {
                _log.LogWarning("Notification client not found: [{clientSystem}]", clientSystem);
                return null;
            }

            return _clients[clientSystem];
        }


        /// <summary>
        /// Get the current status of a notification client system.  If the system is not found,
        /// the return status is Unknown.
        /// </summary>
        /// <param name="clientSystem"></param>
        /// <returns></returns>
        public NotificationStatus GetCurrentStatus(string clientSystem)
        {
            if (!_clients.ContainsKey(clientSystem))
            {
                _log.LogWarning("Notification client not found: [{clientSystem}]", clientSystem);
                return NotificationStatus.Unknown;
            }

            return _clients[clientSystem].CurrentStatus;
        }

        /// <summary>
        /// Set a system's status to offline.  This method will start the offline timer
        /// and log the error message as a warning.
        /// </summary>
        /// <param name="clientSystem"></param>
        /// <param name="errorMessage"></param>
        public void SetSystemOffline(string clientSystem, string errorMessage)
        {
            _log.LogWarning($"System marked Offline [{clientSystem}]. Error: [{errorMessage}]");
            var client = GetClient(clientSystem);
            if (client == null)
            {
                return;
            }

            // The status change is published on every call, even when the client is already
            // offline, so observers see each repeated failure.
            PublishStatusChange(clientSystem, false);
            // Each error is counted before the early return, so repeats while offline still add to
            // the count in the alert.
            client.AddMessage(errorMessage);
            if (client.CurrentStatus == NotificationStatus.Offline)
            {
                return;
            }
            
            client.CurrentStatus = NotificationStatus.Offline;

            // Guards against restarting a running countdown. Start on an enabled timer would reset
            // its interval.
            if (client.OfflineTimer.Enabled)
            {
                return;
            }

            _log.LogWarning($"Starting offline timer for [{clientSystem}] and setting for {client.Config.OfflineThresholdMinutes} minutes");
            // AutoReset is false, so one offline stretch sends at most one offline alert.
            client.OfflineTimer.Start();
        }

        /// <summary>
        /// Sets a system's status to online.  This method will stop the offline timer, log the status and send
        /// an online notification if an offline notification was sent to report.
        /// </summary>
        /// <param name="clientSystem"></param>
        public async Task SetSystemOnline(string clientSystem)
        {
            var client = GetClient(clientSystem);
            if (client == null)
            {
                return;
            }

            // Published before the status check, so observers are told the client is online even
            // if it already was.
            PublishStatusChange(clientSystem, true);
            if (client.CurrentStatus == NotificationStatus.Online)
            {
                return;
            }

            _log.LogInformation("System marked Online [" + clientSystem + "]");
            client.CurrentStatus = NotificationStatus.Online;
            // Messages are cleared before the online notice, so the all-clear carries no errors.
            client.ClearMessages();

            // The all-clear goes out only if an offline alert actually went out. A short outage
            // that ends before the timer fires sends nothing.
            if (client.OfflineNotificationsSent)
            {
                await Notify(clientSystem, NotificationStatus.Online).ConfigureAwait(false);
                // The flag is reset only after Notify completes, so an exception thrown before
                // this point leaves the flag set.
                client.OfflineNotificationsSent = false;

            }

            if (client.OfflineTimer.Enabled)
            {
                _log.LogInformation("Stopping timer countdown for [" + clientSystem + "]");
                client.OfflineTimer.Stop();
            }

        }

        /// <summary>
        /// Sends a notification for the provided reason.  If the client system cannot be found,
        /// the notification will be dropped.
        /// </summary>
        /// <param name="clientSystem"></param>
        /// <param name="reason"></param>
        public async Task Notify(string clientSystem, NotificationStatus reason, string message = "")
        {
            await SendNotificationInternal(clientSystem, reason, message).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the notification for offline event in an async and non-blocking
        /// callback from the offline timer value.
        /// </summary>
        /// <param name="clientName"></param>
        private async void SendNotificationTimer(string clientName, NotificationStatus reason)
        {
            // Async void, because this is called from the timer's Elapsed handler, which cannot
            // await.
            await SendNotificationInternal(clientName, reason, string.Empty).ConfigureAwait(false);
        }

        private async Task SendNotificationInternal(string clientSystem, NotificationStatus reason, string message)
        {
            var client = GetClient(clientSystem);
            if (client == null)
            {
                return;
            }

            // Check if client has notifications enabled
            if(!client.Config.SendNotifications)
            {
                _log.LogInformation($"Notifications not enabled for [{clientSystem}]. Not sending alert for status [{reason.ToString()}]");
                return;
            }

            foreach (var senderConfig in client.Config.NotificationSenders)
            {
                await _sendLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The factory hands back a shared sender and re-initializes it with this
                    // config on every call. Its state therefore belongs to the last config used,
                    // so no other client may create it until this send is done.
                    var sender = _senderFactory.Create(senderConfig);
                    // The factory returns null when the name matches no sender. The resulting
                    // exception is caught below and logged.
                    if(sender.IsEnabled)
                    {
                        await sender.SendAsync(client.GetNotificationData(), message).ConfigureAwait(false);
                        _log.LogInformation($"Notification send [{sender.Name}]. System: [{clientSystem}] Reason: [{reason.ToString()}]");
                    }
                }
                catch (Exception ex)
                {
                    // One sender failing does not stop the remaining senders.
                    _log.LogError(ex, $"Error sending [{senderConfig.Name}] notification. System: [{clientSystem}] Reason: [{reason.ToString()}]");
                }
                finally
                {
                    _sendLock.Release();
                }
            }

            if(reason == NotificationStatus.Offline)
            {
                // The flag is set even if every sender failed or was disabled, so the later online
                // notice is still attempted.
                client.OfflineNotificationsSent = true;
            }
        }

        private void PublishStatusChange(string clientSystem, bool online)
        {
            _managedSystems.TryGetValue(clientSystem, out var system);
            if (system == null)
            {
                // System does not exist
                return;
            }

            // A new HealthStatusSystem replaces the stored one instead of changing it, so objects
            // already published do not change.
            _managedSystems[clientSystem] = new HealthStatusSystem(clientSystem, system.SystemType, online);
            Publish(new HealthStatusSystem(clientSystem, system.SystemType, online));
        }

    }
}
