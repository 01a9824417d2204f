/*
 * A named sender that can be switched on or off. It is initialized from configuration and sends
 * notification data with a message.
 */
using System.Threading.Tasks;
using GardaVia.Notification.Config;
using GardaVia.Notification.Models;

namespace GardaVia.Notification.Abstractions
{
    public interface INotificationSender
    {
        string Name { get; set; }
        bool IsEnabled { get; set; }
        void Initialize(NotificationSenderConfig config);
        Task SendAsync(NotificationData data, string message);
    }
}
