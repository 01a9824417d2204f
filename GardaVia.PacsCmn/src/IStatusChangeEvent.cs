/*
 * Hardware event carrying a device's old and new status as ints.
 */
namespace GardaVia.PacsCmn
{
    public interface IStatusChangeEvent : IHardwareEvent
    {
        string Id { get; set; }
        int SegmentID { get; set; }
        string SerialNumber { get; set; }
        int NewStatus { get; set; }
        int OldStatus { get; set; }
    }
}
