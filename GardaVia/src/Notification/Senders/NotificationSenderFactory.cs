/*
 * Selects a sender by name from the injected set and prepares it with the given config. No new
 * sender is built: each matching name returns the same instance, re-initialized with the latest
 * config. For that reason NotificationManager holds a lock around each create-and-send.
 */
namespace GardaVia.Notification.Senders
{
    using Config;
    using System.Collections.Generic;
    using System.Linq;
    using Abstractions;
    using System;

    public class NotificationSenderFactory : INotificationSenderFactory
    {
        private readonly IEnumerable<INotificationSender> _senders;

        public NotificationSenderFactory(IEnumerable<INotificationSender> senders)
        {
            _senders = senders ?? throw new ArgumentNullException(nameof(senders));
        }

        public INotificationSender? Create(NotificationSenderConfig config)
        {
            if(string.IsNullOrWhiteSpace(config.Name))
            {
                throw new ArgumentException("Sender name cannot be null or empty.", nameof(config));
            }

            // The match ignores case, so "email" selects the sender named "Email". If two senders
            // share a name, the first in enumeration order wins. With no match, the result is null
            // and no sender is initialized.
            var sender = _senders.FirstOrDefault(s => string.Equals(s.Name, config.Name, StringComparison.OrdinalIgnoreCase));
            if (sender != null)
            {
                sender.Initialize(config);
            }

            return sender;
        }

        /// <summary>
        /// Creates a list of all Notification Senders. Optionally pass in 'true' to only return senders that are enabled.
        /// </summary>
        /// <param name="enabled"></param>
        /// <returns></returns>
        public IEnumerable<INotificationSender> CreateAll(bool enabled)
        {
            // IsEnabled reflects the config each sender was last initialized with. For the senders
            // shown, it is false until Initialize has run.
            return (!enabled) ? _senders : _senders.Where(s => s.IsEnabled);
        }
    }
}
