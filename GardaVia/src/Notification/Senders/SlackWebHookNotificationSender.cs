/*
 * Posts notifications to Slack incoming webhooks. Initialize stores the config and defaults the
 * body builder to "Markdown". SendAsync builds one subject and body from the template and posts
 * them to each entry in Recipients, which here holds webhook URLs rather than addresses. Each post
 * is handled on its own: an invalid URL is skipped with a warning and an HTTP failure is logged,
 * so one bad hook does not stop the rest.
 */
namespace GardaVia.Notification.Senders
{
    using Abstractions;
    using Config;
    using Email.Models;
    using global::Flurl.Http;
    using Microsoft.Extensions.Logging;
    using Models;
    using System;
    using System.Threading.Tasks;

    public class SlackWebHookNotificationSender : INotificationSender
    {
        public string Name { get; set; } = "SlackWebHook";
        public bool IsEnabled { get; set; }

        private readonly IBodyBuilderFactory _bodyBuilderFactory;
        private readonly ILogger<SlackWebHookNotificationSender> _log;
        private NotificationSenderConfig? _config;
        private string _defaultBodyBuilderName = "Markdown";

        public SlackWebHookNotificationSender(IBodyBuilderFactory bodyBuilderFactory, ILogger<SlackWebHookNotificationSender> log)
        {
            _bodyBuilderFactory = bodyBuilderFactory;
            _log = log;
        }

        public void Initialize(NotificationSenderConfig config)
        {
            _config = config;
            // As in the email sender, the default is stored back into the shared config object.
            if (string.IsNullOrEmpty(config.BodyBuilder))
            {
                config.BodyBuilder = _defaultBodyBuilderName;
            }

            IsEnabled = config.Enabled;
        }

        public async Task SendAsync(NotificationData data, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            var bodyBuilder = _bodyBuilderFactory.Create(_config.BodyBuilder);
            // The message travels inside data because Build is called here without a separate
            // message argument.
            data.Message = message;
            var notification = await bodyBuilder.Build(_config.TemplateConfig, data).ConfigureAwait(false);

            foreach(var webHookUrl in _config.Recipients)
            {
                await SendMessage(webHookUrl, notification).ConfigureAwait(false);
            }
        }

        private async Task SendMessage(string webHookUrl, TemplateContainer notification)
        {
            if(!global::Flurl.Url.IsValid(webHookUrl))
            {
                _log.LogWarning("Slack WebHook URL is not valid: " + webHookUrl);
                return;
            }

            var payload = new SlackMessage();
            // A header block is added only when the template produced a subject. Slack header
            // blocks take plain_text, so both types are overridden.
            if(!string.IsNullOrEmpty(notification.Subject))
            {
                payload.Blocks.Add(new SlackMessageBlock
                {
                    Type = "header",
                    Text = new SlackMessageText()
                    {
                        Type = "plain_text",
                        Text = notification.Subject
                    }
                });
            }

            // The body always becomes a "mrkdwn" section block through the one-argument
            // constructor. The top-level Text stays empty.
            payload.Blocks.Add(new SlackMessageBlock(notification.Body));
            try
            {
                // Only FlurlHttpException is caught and logged here. Any other exception reaches
                // the caller, where NotificationManager logs it for that sender.
                await webHookUrl.WithHeader("Content-Type", "application/json")
                    .PostJsonAsync(payload)
                    .ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                await GardaVia.FlurlCommon.FlurlExceptionLogger.LogException(ex, "Slack WebHook", _log).ConfigureAwait(false);
            }
            
        }
    }
}
