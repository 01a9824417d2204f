using System.Threading.Tasks;
using GardaVia.Email.Configuration;
using GardaVia.Email.Models;
using GardaVia.Notification.Models;

namespace GardaVia.Notification.Abstractions
{
    /// <summary>
    /// Builds templated message bodies from notification data.
    /// </summary>
    public interface INotificationBodyBuilder
    {
        /// <summary>
        /// Name identifies this builder, for example when a factory creates one by name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Build the body of a message containing the necessary tokenized values from the data and message passed
        /// </summary>
        Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data, string message);


        /// <summary>
        /// Build the body of a message containing the necessary tokenized values from the data passed
        /// </summary>
        Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, NotificationData data);

        /// <summary>
        /// Build the body of a message containing the necessary tokenized values from the contents passed
        /// </summary>
        Task<TemplateContainer> Build(EmailTemplateConfig templateConfig, object contents);

    }
}
