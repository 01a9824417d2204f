/*
 * Property bag for an event subtype definition exposed through IEventSubtypeDefinition;
 * Lnl_LoggedEvent builds instances with only Id set, taken from its numeric subtype.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Flurl;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_EventSubtypeDefinition")]
    public class Lnl_EventSubtypeDefinition : OpenAccessBaseObject, IEventSubtypeDefinition
    {
        public int Id { get; set; }
        public int TypeId { get; set; }
        public int SubtypeId { get; set; }
        public string Description { get; set; }
        public int SupportParameters { get; set; }
        public int Category { get; set; }
    }
}
