/*
 * Registers an observer in a shared dictionary keyed by its hash code and removes it on Dispose,
 * so disposing the subscription unsubscribes.
 */
using System;
using System.Collections.Concurrent;

namespace GardaVia.Collections
{
    public class Subscription<T> : IDisposable
    {
        private readonly ConcurrentDictionary<int, IObserver<T>> _observers;
        private readonly IObserver<T> _observer;

        public Subscription(ConcurrentDictionary<int, IObserver<T>> observers, IObserver<T> observer)
        {
            _observers = observers;
            _observer = observer;

            // TryAdd does nothing if an observer with the same hash code is already present.
            // Dispose then removes whichever observer holds that hash.
            _observers.TryAdd(observer.GetHashCode(), observer);
        }

        public void Dispose()
        {
            var observerHash = _observer.GetHashCode();

            _observers.TryRemove(observerHash, out var removedObserver);
        }
    }
}
