/*
 * Function-execution event built on the security event fields. The constructor copies only
 * InitiatingEventId, so FunctionId and FunctionInputArguments keep their defaults until they are
 * assigned.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Flurl;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_FunctionExecEvent")]
    [LnlHardwareEvent]
    public class Lnl_FunctionExecEvent : Lnl_SecurityEvent
    {
        public int FunctionId { get; set; }
        public int InitiatingEventId { get; set; }
        public int FunctionInputArguments { get; set; }

        public Lnl_FunctionExecEvent(OaHardwareEvent inEvent) : base(inEvent)
        {
            this.InitiatingEventId = inEvent.initiating_Event_id;
        }
    }
}
