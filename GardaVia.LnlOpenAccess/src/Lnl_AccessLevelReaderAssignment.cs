/*
 * Describes one reader assigned to an access level. Lnl_AccessLevel.SetReaderAssignments reads
 * only PanelId, ReaderId and TimeZoneId into its request body, and ignores AccessLevelId.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using GardaVia.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name="Lnl_AccessLevelReaderAssignment")]
    public class Lnl_AccessLevelReaderAssignment
    {
        [OaKeyField]
        public int AccessLevelId { get; set; }
        [OaKeyField]
        public int PanelId { get; set; }
        [OaKeyField]
        public int ReaderId { get; set; }
        public int TimeZoneId { get; set; }
    }
}
