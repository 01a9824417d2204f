/*
 * Carries the details of one incoming access event: its source, device, subdevice, description and
 * time, grant and deny flags, badge and extended IDs, an OAContext and extra text.
 */
using System;
using GardaVia.LnlOpenAccess;

namespace GardaVia.LnlOpenAccess.ZenlerelModels
{
    public class IncomingEventParams
    {
        public String Source { get; set; }
        public String Device { get; set; }
        public String Subdevice { get; set; }
        public String Description { get; set; }
        public DateTime? EventTime { get; set; }
        public bool IsAccessGrant { get; set; }
        public bool IsAccessDeny { get; set; }
        public long? BadgeID { get; set; }
        public String ExtendedID { get; set; }
        public OAContext Context { get; set; }
        public String AdditionalText { get; set; }
    }
}
