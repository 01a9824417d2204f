/*
 * Client state handed to each sender: name, type, status, an optional message, and each recorded
 * error message mapped to the number of times it was added.
 */
namespace GardaVia.Notification.Models
{
    using System.Collections.Generic;

    public class NotificationData
    {
        public string ClientSystem { get; set; }
        public NotifySystemType SystemType { get; set; }
        public NotificationStatus Status { get; set; }
        public string? Message { get; set; }

        public Dictionary<string, int> Errors { get; set; } = new Dictionary<string, int>();
    }
}
