using System;
using System.Text;
using System.Threading.Tasks;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Configuration;
using GardaVia.Email.Models;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.Models;

namespace GardaVia.Notification.BodyBuilders;

/// <summary>
/// Provides functionality for building the body of notification messages using custom layout.
/// </summary>
public class DefaultNotificationBodyBuilder : INotificationBodyBuilder
{

    private readonly IEmailTokenReplacer _TokenReplacer;
    public string Name { get; private set; } = "Default";


    public DefaultNotificationBodyBuilder(IEmailTokenReplacer tokenReplacer)
    {
        _TokenReplacer = tokenReplacer;
    }


    /// <inheritdoc/>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data, string message)
    {
        // Writes into the caller's data object, so the message stays set on it after this call.
        data.Message = message;
        return Build(templateConfig, data);
    }

    /// <inheritdoc/>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data)
    {
        // The cast picks the object overload; without it the call resolves back to this same
        // method and recurses forever.
        return Build(templateConfig, (object)data);
    }
    /// <summary>
    /// Formats the specified NotificationData message based on the notification type.
    /// </summary>
    /// <param name="templateConfig">The EmailTemplateConfig object.</param>
    /// <param name="contents">The NotificationData and other optional content object to be formatted.</param>
    /// <returns>A TemplateContainer object containing the formatted message.</returns>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, object contents)
    {
        var template = new TemplateContainer();

        // The subject comes straight from the config, because this builder loads no template file.
        template.Subject = _TokenReplacer.Replace(templateConfig.Subject, contents);

        // The fixed body uses an each-block over Errors, so the contents need an Errors member for
        // the list to render.
        template.Body = _TokenReplacer.Replace(BuildBody(), contents);

        // Nothing here is asynchronous, so the result is wrapped in a completed task.
        return Task.FromResult(template);
    }

    private string BuildBody()
    {
        var builder = new StringBuilder();
        builder.AppendLine("<html>");
        builder.AppendLine("<body>");
        builder.AppendLine("<h2>Errors:</h2>");
        builder.AppendLine("<ul>");
        builder.AppendLine("{{#each Errors}}");
        builder.AppendLine("<li>{{@key}}</li>");
        builder.AppendLine("{{/each}}");
        builder.AppendLine("</ul>");
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");

        return builder.ToString();
    }
}
