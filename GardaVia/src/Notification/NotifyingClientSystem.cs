namespace GardaVia.Notification
{
    using Config;
    using Models;
    using System;
    using System.Collections.Generic;
    using System.Timers;

    /// <summary>
    /// This class models all information and behaviors needed to monitor and notify a connection or system status.
    /// </summary>
    public class NotifyingClientSystem
    {
        /// <summary>
        /// Maps error text to how many times it was reported since the client last came online.
        /// Keys are compared case-sensitively.
        /// </summary>
        private Dictionary<string, int> _Messages = new Dictionary<string, int>();

        public string Name { get; set; }
        public NotifySystemType ClientType { get; set; }
        public NotifyingClientConfig Config { get; set; }
        /// <summary>
        /// Null only when built with the constructor that takes no handler. The manager always
        /// supplies a handler.
        /// </summary>
        public Timer? OfflineTimer { get; set; }
        public NotificationStatus CurrentStatus { get; set; }
        public bool OfflineNotificationsSent { get; set; }

        /// <summary>
        /// Class constructor.  Initialize with default settings and create the offline timer
        /// with the provided elapsed handler.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="config"></param>
        /// <param name="defaultThreshold"></param>
        public NotifyingClientSystem(string name, NotifyingClientConfig config, int defaultThreshold, ElapsedEventHandler timerElapsedHandler) : this(name, config, defaultThreshold)
        {
            CreateTimer(timerElapsedHandler);
        }

        /// <summary>
        /// Class constructor.  Initializes without creating a timer for connections that 
        /// do not need monitoring.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="config"></param>
        /// <param name="defaultThreshold"></param>
        public NotifyingClientSystem(string name, NotifyingClientConfig config, int defaultThreshold)
        {
            Name = name;
            Config = config;
            ClientType = config.SystemType;

            CurrentStatus = NotificationStatus.Online;
            // A zero or negative threshold falls back to the default. It is written back into the
            // shared config, so later readers see the default too.
            if (Config.OfflineThresholdMinutes <= 0)
            {
                config.OfflineThresholdMinutes = defaultThreshold;
            }
        }

        public void CreateTimer(ElapsedEventHandler elapsedHandler)
        {
            // Set up timer
            OfflineTimer = new Timer
            {
                AutoReset = false,
                Interval = TimeSpan.FromMinutes((double)Config.OfflineThresholdMinutes).TotalMilliseconds
            };

            OfflineTimer.Elapsed += elapsedHandler;
        }

        /// <summary>
        /// Saves a message and updates the count
        /// </summary>
        /// <param name="message"></param>
        public void AddMessage(string message)
        {
            // The first report stores 0 and then increments it, so the stored count is 1 after the
            // first occurrence.
            if (!_Messages.ContainsKey(message))
            {
                _Messages.Add(message, 0);
            }

            _Messages[message]++;
        }

        /// <summary>
        /// Clears out system messages
        /// </summary>
        public void ClearMessages()
        {
            _Messages.Clear();
        }

        /// <summary>
        /// Returns a Dictionary of the saved client messages and counts
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, int> GetMessages()
        {
            // This returns the live dictionary, not a copy, so NotificationData.Errors changes if
            // more messages arrive.
            return _Messages;
        }

        public NotificationData GetNotificationData()
        {
            return new NotificationData
            {
                ClientSystem = Name,
                SystemType = ClientType,
                Errors = GetMessages(),
                Status = CurrentStatus
            };
        }
    }
}
