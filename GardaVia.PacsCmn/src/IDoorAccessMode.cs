/*
 * A door's current mode with the time it was last read.
 */
namespace GardaVia.PacsCmn
{
    using System;

    public interface IDoorAccessMode
    {
        Enum Mode { get; set; }
        DateTime LastUpdated { get; set; }

        DoorAccessModes DoorMode { get; set; }
    }
}
