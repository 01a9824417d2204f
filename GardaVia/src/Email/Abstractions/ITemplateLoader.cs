/*
 * Loads an email template container asynchronously by default, by name, or by name and location.
 */
using System.Threading.Tasks;
using GardaVia.Email.Models;

namespace GardaVia.Email.Abstractions
{
    public interface ITemplateLoader
    {
        Task<TemplateContainer> LoadAsync();
        Task<TemplateContainer> LoadAsync(string name);
        Task<TemplateContainer> LoadAsync(string name, string location);
    }
}
