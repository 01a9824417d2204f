/*
 * A door's hardware status with its update time and online flag.
 */
namespace GardaVia.PacsCmn
{
    using System;

    public interface IDoorHardwareStatus
    {
        Enum Status { get; set; }
        DateTime LastUpdated { get; set; }
        bool IsOnline { get; }
    }
}
