/*
 * An output record mapped to Lnl_AlarmOutput that adds an ID key field, plus AlarmPanelID,
 * OutputID and a Duration value.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_AlarmOutput")]
    public class Lnl_AlarmOutput : Lnl_Output
    {
        [OaKeyField]
        public int ID { get; set; }

        public int AlarmPanelID { get; set; }

        public int OutputID { get; set; }

        public int Duration { get; set; }
    }
}
