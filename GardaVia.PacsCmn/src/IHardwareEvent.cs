/*
 * Event that also reports a device's communication status.
 */
namespace GardaVia.PacsCmn
{
    public interface IHardwareEvent : IEvent
    {
        DeviceStatus CommunicationStatus { get; }
    }
}
