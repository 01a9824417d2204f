/*
 * Worker contract with start, stop and a work step, plus running and cancelled flags.
 */
namespace GardaVia
{
    public interface IServiceWorker
    {
        bool Running { get; }
        bool Cancelled { get; }
        void StartWorker();
        void StopWorker();
        void DoWork();
    }
}
