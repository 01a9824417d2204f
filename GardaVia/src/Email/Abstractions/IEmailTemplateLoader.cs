/*
 * Turns an email template configuration into a template loader ready for use.
 */
using GardaVia.Email.Configuration;
using GardaVia.Email.Models;

namespace GardaVia.Email.Abstractions
{
    public interface IEmailTemplateLoader
    {
        ITemplateLoader Initialize(EmailTemplateConfig config);
    }
}
