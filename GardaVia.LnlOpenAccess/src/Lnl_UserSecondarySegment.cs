/*
 * Pairs a user id with one extra segment id, mapped to the Lnl_UserSecondarySegment class name.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_UserSecondarySegment")]
    public class Lnl_UserSecondarySegment : OpenAccessBaseObject
    {
        public string UserID { get; set; }

        public int SegmentID { get; set; }
    }
}
