/*
 * Connection state of a system. Offline is zero and therefore the default; Online and Unknown
 * follow.
 */
namespace GardaVia.Notification.Models
{
    public enum NotificationStatus
    {
        Offline,
        Online,
        Unknown
    }
}
