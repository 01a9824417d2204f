/*
 * Builds a sender from one configuration. CreateAll returns a sequence of senders and takes an
 * enabled flag.
 */
using System.Collections.Generic;
using GardaVia.Notification.Config;

namespace GardaVia.Notification.Abstractions
{
    public interface INotificationSenderFactory
    {
        INotificationSender Create(NotificationSenderConfig config);
        IEnumerable<INotificationSender> CreateAll(bool enabled);
    }
}
