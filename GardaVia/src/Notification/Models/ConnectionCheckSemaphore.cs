/*
 * Pairs a SemaphoreSlim with a CancellationTokenSource so both can be stored and passed as one
 * object. The constructor only assigns them, and both properties stay settable.
 */
using System.Threading;

namespace GardaVia.Notification.Models
{
    public class ConnectionCheckSemaphore
    {
        public SemaphoreSlim Semaphore { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }

        public ConnectionCheckSemaphore(SemaphoreSlim semaphore, CancellationTokenSource tokenSource)
        {
            Semaphore = semaphore;
            CancellationTokenSource = tokenSource;
        }
    }
}
