/*
 * Communication states a device can report for itself.
 */
namespace GardaVia.PacsCmn
{
    public enum DeviceStatus
    {
        Online,
        Offline,
        Unknown,
        NonStatusRelated
    }
}
