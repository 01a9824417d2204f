/*
 * Tracks named client systems and whether they are online or offline, and sends notifications
 * about them. Health status changes can be observed. Initialize takes the configuration, and
 * clients can be added, looked up by name and removed.
 */
using System;
using System.Threading.Tasks;
using GardaVia.Notification.Config;
using GardaVia.Notification.Models;

namespace GardaVia.Notification.Abstractions
{
    public interface INotificationManager
        : IObservable<HealthStatusSystem>
    {
        void Initialize(NotificationConfig config);
        void AddClient(string clientName, NotifyingClientConfig clientConfig);
        void SetSystemOffline(string clientSystem, string errorMessage);
        Task SetSystemOnline(string clientSystem);
        Task Notify(string clientSystem, NotificationStatus reason, string message = "");
        void RemoveClient(string clientName);
        NotifyingClientSystem GetClient(string clientSystem);
        NotificationStatus GetCurrentStatus(string clientSystem);

    }
}
