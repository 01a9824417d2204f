/*
 * Sends a notification as an HTML e-mail to the client's configured recipients, using the subject,
 * body and images produced by the injected body builder.
 */
using GardaVia.Configuration;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Models;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GardaVia.Notification
{
    public class EmailNotificationSender : INotificationSender
    {
        private readonly IEmailer _Emailer;
        private readonly INotificationBodyBuilder _BodyBuilder;
        public string Name { get; set; } = "Email";

        public EmailNotificationSender(IEmailer emailer, INotificationBodyBuilder bodyBuilder, EmailJsonConfig emailConfig)
        {
            _Emailer = emailer;
            // The emailer is configured once, at construction, and the same instance is reused for
            // every later SendAsync call.
            _Emailer.Initialize(emailConfig);
            _BodyBuilder = bodyBuilder;
        }

        public async Task SendAsync(NotifyingClientSystem client, NotificationStatus reason, string message)
        {
            var emailOptions = new EmailOptions { IsHtml = true };
            emailOptions.To.AddRange(client.Config.Recipients);
            // The body is built before sending, so if the builder throws, no mail is sent.
            var container = await _BodyBuilder.Build(client, reason, message).ConfigureAwait(false);
            await _Emailer.SendAsync(container.Subject, container.Body, emailOptions, container.Images).ConfigureAwait(false);
        }
    }
}
