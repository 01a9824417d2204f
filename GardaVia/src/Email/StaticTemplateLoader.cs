/*
 * Builds the template from the configured Content and Subject and reads no file. The name and
 * location overloads ignore their arguments and return that same configured template.
 */
using System.Threading.Tasks;
using GardaVia.Email.Models;

namespace GardaVia.Email
{
    public class StaticTemplateLoader : TemplateLoaderBase
    {
        public override Task<TemplateContainer> LoadAsync()
        {
            var container = new TemplateContainer
            {
                Body = _Config.Content,
                Subject = _Config.Subject
            };
            return Task.FromResult(container);
        }

        public override Task<TemplateContainer> LoadAsync(string name)
        {
            return LoadAsync();
        }

        public override Task<TemplateContainer> LoadAsync(string name, string location)
        {
            return LoadAsync();
        }
    }
}
