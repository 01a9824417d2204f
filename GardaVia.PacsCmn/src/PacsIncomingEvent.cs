/*
 * Describes an event sent into the PACS through SendEvent: source, device, sub-device,
 * description, grant and deny flags, optional time, badge number and extended ID.
 */
using Newtonsoft.Json;
using System;

namespace GardaVia.PacsCmn
{
    public abstract class PacsIncomingEvent
    {
        public string EventSource { get; set; }
        public string EventDevice { get; set; }
        public string EventSubDevice { get; set; }
        public string Description { get; set; }
        public bool IsGrant { get; set; }
        public bool IsDeny { get; set; }
        public DateTime? EventDateTime { get; set; }
        public long BadgeID { get; set; }
        public string ExtendedID { get; set; }
    }
}
