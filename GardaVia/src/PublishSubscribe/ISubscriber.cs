/*
 * Receives each published message through one asynchronous callback.
 */
using System.Threading.Tasks;

namespace GardaVia.PublishSubscribe
{
    public interface ISubscriber<T>
    {
        Task OnMessageAsync(T message);
    }
}
