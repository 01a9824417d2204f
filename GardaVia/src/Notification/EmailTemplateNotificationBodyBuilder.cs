/*
 * Builds notification e-mail content from a stored template. The typed Build overloads package
 * their inputs as an object, and the object overload loads the template named in the client's
 * settings, then runs the token replacer over its subject and body.
 */
using GardaVia.Email.Abstractions;
using GardaVia.Email.Models;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.Models;
using System.Threading.Tasks;

namespace GardaVia.Notification
{
    public class EmailTemplateNotificationBodyBuilder : INotificationBodyBuilder
    {
        private readonly IEmailTemplateLoader _EmailTemplateLoader;
        private readonly IEmailTokenReplacer _TokenReplacer;

        public EmailTemplateNotificationBodyBuilder(IEmailTemplateLoader emailTemplateLoader, IEmailTokenReplacer tokenReplacer)
        {
            _EmailTemplateLoader = emailTemplateLoader;
            _TokenReplacer = tokenReplacer;
        }

        public Task<TemplateContainer> Build(NotifyingClientSystem client, NotificationStatus reason, string message)
        {
            var data = new NotificationData
            {
                ClientSystem = client.Name,
                Status = reason,
                Errors = client.GetMessages(),
                Message = message,
            };
            return Build(client, data);
        }

        public Task<TemplateContainer> Build(NotifyingClientSystem client, NotificationData data)
        {
            // Casting to object routes the call to the loader overload instead of back into this
            // method.
            return Build(client, (object)data);
        }

        public async Task<TemplateContainer> Build(NotifyingClientSystem client, object contents)
        {
            // The loader is re-initialized with the passed client's template settings on each
            // call. Unlike the default builder, this one takes the subject from the loaded
            // template rather than from the settings.
            var container = await _EmailTemplateLoader.Initialize(client.Config.TemplateConfig).LoadAsync().ConfigureAwait(false);
            container.Subject = _TokenReplacer.Replace(container.Subject, contents);
            container.Body = _TokenReplacer.Replace(container.Body, contents);
            return container;
        }
    }
}
