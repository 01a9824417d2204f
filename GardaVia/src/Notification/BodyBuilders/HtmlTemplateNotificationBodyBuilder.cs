using System.Threading.Tasks;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Configuration;
using GardaVia.Email.Models;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.Models;

namespace GardaVia.Notification.BodyBuilders;

/// <summary>
/// Provides functionality for building the body of notification messages using the HTML template.
/// </summary>
public class HtmlTemplateNotificationBodyBuilder : INotificationBodyBuilder
{
    private readonly IEmailTemplateLoader _emailTemplateLoader;
    private readonly IEmailTokenReplacer _tokenReplacer;
    public string Name { get; private set; } = "Html";

    public HtmlTemplateNotificationBodyBuilder(IEmailTemplateLoader emailTemplateLoader, IEmailTokenReplacer tokenReplacer)
    {
        _emailTemplateLoader = emailTemplateLoader;
        _tokenReplacer = tokenReplacer;
    }
    /// <inheritdoc/>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data, string message)
    {
        data.Message = message;
        // The cast selects the object overload, which loads the template and replaces tokens.
        return Build(templateConfig, (object)data);
    }

    /// <inheritdoc/>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data)
    {
        // The cast is needed; an uncast call would resolve to this overload and recurse.
        return Build(templateConfig, (object)data);
    }
    /// <summary>
    /// Formats the specified NotificationData message based on the notification type.
    /// </summary>
    /// <param name="templateConfig">The EmailTemplateConfig object.</param>
    /// <param name="contents">The NotificationData and other optional content object to be formatted.</param>
    /// <returns>A TemplateContainer object containing the formatted message.</returns>
    public async Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, object contents)
    {
        // The loader is initialized with this config before loading, so subject and body both come
        // from the loaded template.
        var template = await _emailTemplateLoader
            .Initialize(templateConfig)
            .LoadAsync()
            .ConfigureAwait(false);

        // Tokens are replaced in both subject and body with the same contents object.
        template.Subject = _tokenReplacer.Replace(template.Subject, contents);

        template.Body = _tokenReplacer.Replace(template.Body, contents);

        return template;
    }
}
