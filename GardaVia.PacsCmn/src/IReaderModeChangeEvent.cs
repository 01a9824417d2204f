/*
 * Event raised when a reader's mode changes.
 */
namespace GardaVia.PacsCmn
{
    public interface IReaderModeChangeEvent : IEvent
    {
        IReader Reader { get; set; }
        DoorAccessModes ReaderMode { get; set; }
        ReaderModeChangeReason ReaderModeChangeReason { get; set; }
    }
}
