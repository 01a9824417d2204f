using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Status change for a panel or device; communication state comes from the type and subtype
    /// ids.
    /// </summary>
    [LnlClass(Name = "Lnl_StatusChangeEvent")]
    [LnlHardwareEvent]
    public class Lnl_StatusChangeEvent : Lnl_SecurityEvent, IStatusChangeEvent
    {
        public DeviceStatus CommunicationStatus
        {
            get
            {
                if (this.EventTypeId == "4" && this.EventSubTypeId == "76")
                    return DeviceStatus.Online; // Panel is fully online and able to fully communicate up to PACS server
                else if (this.EventTypeId == "4" && this.EventSubTypeId == "77")
                    return DeviceStatus.Offline; // Panel has disconnected communication to PACS server 
                else
                    return DeviceStatus.NonStatusRelated; // No panel comm event was found
            }
        }

        public int NewStatus { get; set; }
        public int OldStatus { get; set; }
        /// <summary>
        /// Separate from the inherited SecondaryDeviceId and never filled by the constructor.
        /// </summary>
        public int SecondaryDeviceID { get; set; }
        string IStatusChangeEvent.SerialNumber 
        { 
            get => SerialNumber.ToString(); 
            set => SerialNumber = System.Convert.ToInt32(value); 
        }
        string IStatusChangeEvent.Id 
        { 
            get => Id.ToString(); 
            set => Id = System.Convert.ToInt32(value); 
        }
        public Lnl_StatusChangeEvent(OaHardwareEvent e) : base(e)
        {
        }
    }
}
