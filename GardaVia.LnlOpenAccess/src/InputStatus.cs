/*
 * Pairs an input's hardware status with the local time at which it was read.
 */
using System;

namespace GardaVia.LnlOpenAccess
{
    public class InputStatus
    {
        public DateTime LastUpdated { get; set; }
        public InputHardwareStatus Status { get; set; }
    }
}
