/*
 * Creates notification body builders, either one by name or all at once.
 */
using System.Collections.Generic;
using GardaVia.Configuration;

namespace GardaVia.Notification.Abstractions
{
    public interface IBodyBuilderFactory
    {
        INotificationBodyBuilder Create(string name);
        IEnumerable<INotificationBodyBuilder> CreateAll();
    }
}
