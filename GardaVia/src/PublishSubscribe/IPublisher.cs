/*
 * Keeps subscribers for messages of a class type and publishes each message asynchronously.
 */
using System.Threading.Tasks;

namespace GardaVia.PublishSubscribe
{
    public interface IPublisher<T>
        where T : class
    {
        void Subscribe(ISubscriber<T> subscriber);
        void Unsubscribe(ISubscriber<T> subscriber);
        Task PublishAsync(T message);
    }
}
