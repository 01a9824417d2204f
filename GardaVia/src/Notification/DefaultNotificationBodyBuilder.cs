/*
 * Builds notification e-mail content without a template file. The two typed Build overloads wrap
 * their input as an object and pass it to the object overload. That overload runs the token
 * replacer over the subject from the client's template settings and over a fixed HTML body that
 * lists the Errors entries, then returns the result as an already completed task.
 */
using GardaVia.Email.Abstractions;
using GardaVia.Email.Models;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.Models;
using System.Text;
using System.Threading.Tasks;

namespace GardaVia.Notification
{
    public class DefaultNotificationBodyBuilder : INotificationBodyBuilder
    {
        private readonly IEmailTokenReplacer _TokenReplacer;

        public DefaultNotificationBodyBuilder(IEmailTokenReplacer tokenReplacer)
        {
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
            // The cast to object selects the object overload; without it, this call would resolve
            // to this same method and recurse without end.
            return Build(client, (object)data);
        }

        public Task<TemplateContainer> Build(NotifyingClientSystem client, object contents)
        {
            var container = new TemplateContainer();
            container.Subject = _TokenReplacer.Replace(client.Config.TemplateConfig.Subject, contents);
            container.Body = _TokenReplacer.Replace(BuildBody(), contents);
            return Task.FromResult(container);
        }

        /// <summary>
        /// Produces the same markup on every call; the {{#each Errors}} block is left for the token
        /// replacer to expand against the contents.
        /// </summary>
        private string BuildBody()
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html>");
            sb.AppendLine("<body>");
            sb.AppendLine("<h2>Errors:</h2>");
            sb.AppendLine("<ul>");
            sb.AppendLine("{{#each Errors}}");
            // Errors maps each error text to its count, so the text is the key, written through
            // {{@key}}; Handlebars double braces HTML-escape the text.
            sb.AppendLine("<li>{{@key}}</li>");
            sb.AppendLine("{{/each}}");
            sb.AppendLine("</ul>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            return sb.ToString();
        }
    }
}
