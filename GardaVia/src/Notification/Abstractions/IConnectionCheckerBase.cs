/*
 * An observer of health status updates that is set up asynchronously from a configuration.
 */
using System.Threading.Tasks;
using GardaVia.Notification.Config;

namespace GardaVia.Notification.Abstractions
{
    public interface IConnectionCheckerBase
    : System.IObserver<HealthStatusSystem>
    {
        Task Initialize(ConnectionCheckerConfig config);
    }
}
