/*
 * A panel record mapped to Lnl_AlarmPanel, keyed by Id, that carries PanelId, an AlarmPanelTypes
 * control type and a Name.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_AlarmPanel")]
    public class Lnl_AlarmPanel : OpenAccessBaseObject
    {
        [OaKeyField]
        public int Id { get; set; }

        public int PanelId { get; set; }

        public AlarmPanelTypes ControlType { get; set; }

        public string Name { get; set; }
    }
}
