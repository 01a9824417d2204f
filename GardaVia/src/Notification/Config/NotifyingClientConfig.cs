/*
 * Per-client monitoring settings: the name, the minutes a client may stay offline before an alert,
 * whether alerts go out, the system type, its own senders and a connection checker configuration.
 */
namespace GardaVia.Notification.Config
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public class NotifyingClientConfig
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A value of zero or less means unset. NotifyingClientSystem then overwrites it with the
        /// manager's default threshold.
        /// </summary>
        [JsonProperty("offlineThresholdMinutes")]
        public int OfflineThresholdMinutes { get; set; }
        [JsonProperty("sendNotifications")]
        public bool SendNotifications { get; set; } = true;

        [JsonProperty("systemType")]
        public Models.NotifySystemType SystemType { get; set; }
        [JsonProperty("notificationSenders")]
        public List<NotificationSenderConfig> NotificationSenders { get; set; } = new List<NotificationSenderConfig>();
        [JsonProperty("connectionCheckerConfig")]
        public ConnectionCheckerConfig ConnectionCheckerConfig { get; set; } = new ConnectionCheckerConfig();
    }
}
