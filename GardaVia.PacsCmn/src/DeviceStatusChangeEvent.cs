/*
 * Carries a device status change: the device, its new status and the local time of the change.
 */
using System;

namespace GardaVia.PacsCmn
{
    public class DeviceStatusChangeEvent
    {
        public IHardwareDevice Device { get; set; }
        public DateTime EventLocalTime { get; set; }
        public DeviceStatus NewStatus { get; set; }
    }
}
