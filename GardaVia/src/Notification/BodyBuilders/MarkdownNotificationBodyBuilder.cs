using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Configuration;
using GardaVia.Email.Models;
using GardaVia.Notification.Abstractions;
using GardaVia.Notification.Models;

namespace GardaVia.Notification.BodyBuilders;

/// <summary>
/// Provides functionality for building the body of notification messages using the Markdown template.
/// </summary>
public class MarkdownNotificationBodyBuilder : INotificationBodyBuilder
{
    private readonly IEmailTemplateLoader _templateLoader;
    private readonly IEmailTokenReplacer _tokenReplacer;

    public string Name { get; } = "Markdown";

    public MarkdownNotificationBodyBuilder(IEmailTemplateLoader templateLoader, IEmailTokenReplacer tokenReplacer)
    {
        _templateLoader = templateLoader;
        _tokenReplacer = tokenReplacer;
    }
    /// <inheritdoc/>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data, string message)
    {
        data.Message = message;
        return Build(templateConfig, data);
    }
    /// <inheritdoc/>
    public Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data)
    {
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
        var template = await _templateLoader
            .Initialize(templateConfig)
            .LoadAsync()
            .ConfigureAwait(false);

        // CRLF and lone CR become LF, so the split below gives one entry per line whatever line
        // endings the file uses.
        template.Body = template.Body.Replace("\r\n", "\n").Replace("\r", "\n"); // Normalize newlines
        var bodyLines = template.Body.Split('\n');

        // A space must follow the hashes: "## Title" becomes the subject, while "#Title" stays in
        // the body.
        if (bodyLines.Length > 0 && Regex.IsMatch(bodyLines[0], @"^#+\s")) // Starts with #, ##, ###, etc.
        {
            // With "# Order {{Id}}" as the first line, the subject becomes "Order {{Id}}". This
            // overrides any subject the loader supplied.
            template.Subject = bodyLines[0].TrimStart('#').Trim(); // Remove Markdown markers
            // The heading line is removed so it does not appear twice. "# A\nB\nC" leaves the body
            // "B\nC".
            template.Body = string.Join("\n", bodyLines, 1, bodyLines.Length - 1); // Exclude first line
        }

        // Replacement runs after extraction, so tokens inside the heading are filled in too.
        template.Subject = _tokenReplacer.Replace(template.Subject, contents);

        template.Body = _tokenReplacer.Replace(template.Body, contents);
        

        return template;
    }
}
