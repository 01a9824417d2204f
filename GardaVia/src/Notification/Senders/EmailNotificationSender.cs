/*
 * Sends notifications as HTML email. Initialize stores the config, fills in the "Html" body
 * builder when none is named, and parses Settings as EmailJsonConfig to set up the emailer.
 * SendAsync then builds the subject, body and images from the template and mails them to every
 * recipient. Initialize must come first, because SendAsync reads the stored config.
 */
namespace GardaVia.Notification.Senders
{
    using Abstractions;
    using Config;
    using Configuration;
    using Email.Abstractions;
    using Email.Models;
    using Models;
    using Newtonsoft.Json;
    using System;
    using System.Threading.Tasks;

    public class EmailNotificationSender : INotificationSender
    {
        public string Name { get; set; } = "Email";

        private readonly IEmailer _Emailer;
        private readonly IBodyBuilderFactory _bodyBuilderFactory;
        private NotificationSenderConfig? _config;
        private string _defaultBodyBuilderName = "Html";

        public EmailNotificationSender(IEmailer emailer, IBodyBuilderFactory bodyBuilderFactory)
        {
            _Emailer = emailer;
            _bodyBuilderFactory = bodyBuilderFactory;
        }

        public bool IsEnabled { get; set; }

        public void Initialize(NotificationSenderConfig config)
        {
            _config = config;
            // The default is written back into the passed config object, so the caller's
            // configuration keeps it and later calls find it already set.
            if(string.IsNullOrEmpty(config.BodyBuilder))
            {
                config.BodyBuilder = _defaultBodyBuilderName;
            }

            IsEnabled = config.Enabled;
            // Malformed JSON makes DeserializeObject throw, and a null result raises
            // ArgumentException. In both cases IsEnabled has already been updated from this
            // config.
            var emailConfig = JsonConvert.DeserializeObject<EmailJsonConfig>(config.Settings);
            if(emailConfig == null)
            {
                throw new ArgumentException("EmailNotificationSender requires EmailJsonConfig");
            }

            _Emailer.Initialize(emailConfig);
        }

        public async Task SendAsync(NotificationData data, string message)
        {
            if(!IsEnabled)
            {
                return;
            }

            var emailOptions = new EmailOptions
            {
                IsHtml = true
            };

            emailOptions.To.AddRange(_config.Recipients);
            var bodyBuilder = _bodyBuilderFactory.Create(_config.BodyBuilder);

            // The message goes to Build as its own argument here. The Slack sender instead sets it
            // on data.Message.
            var notification = await bodyBuilder.Build(_config.TemplateConfig, data, message).ConfigureAwait(false);

            await _Emailer.SendAsync(notification.Subject,
                               notification.Body,
                               emailOptions,
                               notification.Images)
                .ConfigureAwait(false);
        }
    }
}
