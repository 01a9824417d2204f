/*
 * Root notification settings read from JSON: a default offline threshold, senders shared by every
 * client, and client entries kept both in an older dictionary keyed by name and in a list. Only
 * the list is read by NotificationManager.Initialize.
 */
namespace GardaVia.Notification.Config
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public class NotificationConfig
    {
        /// <summary>
        /// The JSON key is "defaultThresholdMinutes". NotifyingClientSystem copies this value into
        /// any client whose own threshold is zero or negative.
        /// </summary>
        [JsonProperty("defaultThresholdMinutes")]
        public int DefaultOfflineThresholdMinutes { get; set; }
        [JsonProperty("notificationSenders")]
        public List<NotificationSenderConfig> NotificationSenders { get; set; } = new List<NotificationSenderConfig>();
        /// <summary>
        /// Deprecated.  Will be replaced by a client list.
        /// </summary>
        [JsonProperty("clients")]
        [Obsolete("Use ClientList instead")]
        public Dictionary<string, NotifyingClientConfig> Clients { get; set; } = new Dictionary<string, NotifyingClientConfig>();

        [JsonProperty("clientList")]
        public List<NotifyingClientConfig> ClientList { get; set; } = new List<NotifyingClientConfig>();
    }
}
