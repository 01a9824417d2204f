/*
 * Pairs one cardholder with one badge as an object mapped to the Lnl_CardholderBadge class name,
 * with no logic.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_CardholderBadge")]
    public class Lnl_CardholderBadge : OpenAccessBaseObject
    {
        public Lnl_Cardholder Person { get; set; }
        public Lnl_Badge Badge { get; set; }
    }
}
