/*
 * Pushes values to every observer held in a thread-safe dictionary. Subscribe hands that
 * dictionary and the observer to a Subscription, then calls a hook that subclasses can override.
 * Publish sends each value to all observers, and StopObserving calls OnCompleted on each of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GardaVia.Collections
{
    public class Observable<T> : IObservable<T>
    {
        private readonly ConcurrentDictionary<int, IObserver<T>> _observers = new ConcurrentDictionary<int, IObserver<T>>();

        public IReadOnlyDictionary<int, IObserver<T>> Observers
        {
            get { return _observers; }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var subscription = new Subscription<T>(_observers, observer);
            // This runs after the Subscription is created, so an override that publishes here runs
            // with the subscription already made.
            OnNewSubscription(observer);
            return subscription;
        }

        public void Publish(T observableThing)
        {
            var observers = _observers.Values;
            foreach (var observer in observers)
            {
                // A null value is not passed to OnNext; each observer gets an
                // ArgumentNullException through OnError instead.
                if (observableThing == null)
                {
                    observer.OnError(new ArgumentNullException("observableThing"));
                }
                else
                {
                    observer.OnNext(observableThing);
                }
            }
        }

        public void StopObserving()
        {
            var observers = _observers.Values;
            foreach (var observer in observers)
            {
                if (_observers.ContainsKey(observer.GetHashCode()))
                {
                    observer.OnCompleted();
                }
            }
        }

        /// <summary>
        /// This does nothing here; subclasses override it to react to each new subscriber.
        /// </summary>
        protected virtual void OnNewSubscription(IObserver<T> observer) { }
    }
}
