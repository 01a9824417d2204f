using System;
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Past/Current Status
    /// </summary>
    public class OutputStatus
    {
        /// <summary>
        /// Last Time Status was checked
        /// </summary>
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Current Status
        /// </summary>
        public OutputHardwareStatus Status { get; set; }
    }
}
