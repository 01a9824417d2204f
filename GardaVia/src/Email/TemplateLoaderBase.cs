/*
 * Base class for the template loaders. It holds the EmailTemplateConfig that the LoadAsync
 * overrides read from. Initialize must be called before any load.
 */
using System.Threading.Tasks;
using GardaVia.Email.Abstractions;
using GardaVia.Email.Configuration;
using GardaVia.Email.Models;

namespace GardaVia.Email
{
    public abstract class TemplateLoaderBase : IEmailTemplateLoader, ITemplateLoader
    {
        protected EmailTemplateConfig _Config;

        public abstract Task<TemplateContainer> LoadAsync();
        public abstract Task<TemplateContainer> LoadAsync(string name);
        public abstract Task<TemplateContainer> LoadAsync(string name, string location);

        /// <summary>
        /// Initializes the template loader
        /// </summary>
        /// <param name="config">Configuration for the email template </param>
        public ITemplateLoader Initialize(EmailTemplateConfig config)
        {
            _Config = config;
            // Returning this lets the caller chain Initialize(config).LoadAsync().
            return this;
        }
    }
}
