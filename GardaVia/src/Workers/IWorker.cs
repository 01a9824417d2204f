/*
 * A worker's async start, stop and configuration-change hooks, plus a running check.
 */
using System.Threading.Tasks;

namespace GardaVia.Workers
{
    public interface IWorker
    {
        Task StartWorker();
        Task StopWorker();
        Task ConfigChanged();
        bool IsRunning();
    }
}
