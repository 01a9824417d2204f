/*
 * A live hardware event that adds no fields; the base constructor copies all its data from the
 * incoming event.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Flurl;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_OtherSecurityEvent")]
    [LnlHardwareEvent]
    public class Lnl_OtherSecurityEvent : Lnl_SecurityEvent
    {
        public Lnl_OtherSecurityEvent(OaHardwareEvent e) : base (e)
        {
        }
    }
}
