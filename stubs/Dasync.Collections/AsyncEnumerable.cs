// Stand-in for the Dasync.Collections package (AsyncEnumerable<T> built from a producer function,
// AsyncEnumerator<T>.Yield with ReturnAsync and Break), which no registry here serves. Only the
// members GardaVia.LnlOpenAccess calls. The producer runs when the consumer first asks for an item
// and is paused at each ReturnAsync until the consumer asks for the next one; it may call
// ReturnAsync from another task or thread than the consumer's.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public class AsyncEnumerable<T> : IAsyncEnumerable<T>
    {
        private readonly Func<AsyncEnumerator<T>.Yield, Task> _enumerationFunction;

        public AsyncEnumerable(Func<AsyncEnumerator<T>.Yield, Task> enumerationFunction)
        {
            _enumerationFunction = enumerationFunction ?? throw new ArgumentNullException(nameof(enumerationFunction));
        }

        /// <summary>
        /// Each enumeration runs the producer function anew.
        /// </summary>
        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            return new AsyncEnumerator<T>(_enumerationFunction, cancellationToken);
        }
    }

    public sealed class AsyncEnumerator<T> : IAsyncEnumerator<T>
    {
        private readonly Func<Yield, Task> _enumerationFunction;
        private readonly CancellationToken _cancellationToken;
        private readonly Yield _yield;
        private readonly object _sync = new object();
        private Task _producer;
        // Completed by the producer: true = an item is in Current, false = the producer finished.
        private TaskCompletionSource<bool> _itemReady;
        // Completed by the consumer: true = go on to the next item, false = stop (disposed).
        private TaskCompletionSource<bool> _moveNext;
        private bool _finished;
        private bool _disposed;

        internal AsyncEnumerator(Func<Yield, Task> enumerationFunction, CancellationToken cancellationToken)
        {
            _enumerationFunction = enumerationFunction;
            _cancellationToken = cancellationToken;
            _yield = new Yield(this);
        }

        public T Current { get; private set; }

        public ValueTask<bool> MoveNextAsync()
        {
            TaskCompletionSource<bool> itemReady;
            lock (_sync)
            {
                if (_finished || _disposed)
                {
                    return new ValueTask<bool>(false);
                }
                _cancellationToken.ThrowIfCancellationRequested();

                itemReady = _itemReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (_producer == null)
                {
                    _producer = Task.Run(RunProducerAsync);
                }
                else
                {
                    _moveNext.TrySetResult(true);
                }
            }
            return new ValueTask<bool>(itemReady.Task);
        }

        private async Task RunProducerAsync()
        {
            try
            {
                await _enumerationFunction(_yield).ConfigureAwait(false);
            }
            catch (AsyncEnumerationCanceledException)
            {
                // Break() was called, or the consumer stopped: the sequence simply ends.
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    _finished = true;
                    _itemReady.TrySetException(ex);
                }
                return;
            }

            lock (_sync)
            {
                _finished = true;
                _itemReady.TrySetResult(false);
            }
        }

        private Task OnReturnAsync(T item)
        {
            TaskCompletionSource<bool> moveNext;
            lock (_sync)
            {
                if (_disposed)
                {
                    throw new AsyncEnumerationCanceledException();
                }
                Current = item;
                moveNext = _moveNext = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _itemReady.TrySetResult(true);
            }
            return WaitForConsumerAsync(moveNext.Task);
        }

        private static async Task WaitForConsumerAsync(Task<bool> moveNext)
        {
            if (!await moveNext.ConfigureAwait(false))
            {
                throw new AsyncEnumerationCanceledException();
            }
        }

        /// <summary>
        /// Releases a producer waiting in ReturnAsync; its next ReturnAsync ends it. The producer is
        /// not awaited.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            lock (_sync)
            {
                _disposed = true;
                _moveNext?.TrySetResult(false);
            }
            return default;
        }

        /// <summary>
        /// Handed to the producer function.
        /// </summary>
        public sealed class Yield
        {
            private readonly AsyncEnumerator<T> _owner;

            internal Yield(AsyncEnumerator<T> owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Hands an item to the consumer; the task completes when the consumer asks for the next
            /// one.
            /// </summary>
            public Task ReturnAsync(T item)
            {
                return _owner.OnReturnAsync(item);
            }

            /// <summary>
            /// Ends the sequence: throws an exception that the enumerator catches.
            /// </summary>
            public void Break()
            {
                throw new AsyncEnumerationCanceledException();
            }
        }
    }

    /// <summary>
    /// Thrown by Yield.Break and by ReturnAsync after the consumer stopped; ends the producer.
    /// </summary>
    public sealed class AsyncEnumerationCanceledException : OperationCanceledException
    {
    }
}
