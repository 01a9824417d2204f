/*
 * Base for the hardware event types, holding only a description and an event time.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Event")]
    [LnlHardwareEvent]
    public class Lnl_Event : OpenAccessBaseObject
    {
        public string Description { get; set; }

        public DateTime Time { get; set; }
    }
}
