using System;
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Status exposes HardwareStatus as a plain Enum for the interface. Assigning an Enum value of
    /// any type other than PanelHardwareStatus throws InvalidCastException.
    /// </summary>
    public class PanelStatus : IPanelHardwareStatus
    {
        /// <summary>
        /// Last Time Status was checked
        /// </summary>
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Current Status
        /// </summary>
        public PanelHardwareStatus HardwareStatus { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public Enum Status { get { return (Enum)this.HardwareStatus; } set { this.HardwareStatus = (PanelHardwareStatus)value; } }
    }
}
