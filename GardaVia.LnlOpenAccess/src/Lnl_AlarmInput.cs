/*
 * An input record mapped to Lnl_AlarmInput that adds an ID key field; it is one of the three exact
 * types that Mask and UnMask accept.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_AlarmInput")]
    public class Lnl_AlarmInput : Lnl_Input
    {
        [OaKeyField]
        public int ID { get; set; }

        public int AlarmPanelID { get; set; }

        public int InputID { get; set; }

    }
}
