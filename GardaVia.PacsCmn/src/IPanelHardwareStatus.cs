/*
 * Panel status with its update time.
 */
namespace GardaVia.PacsCmn
{
    using System;

    public interface IPanelHardwareStatus
    {
        Enum Status { get; set; }
        DateTime LastUpdated { get; set; }
    }
}
