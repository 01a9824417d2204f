/*
 * Holds an access group's Id, SegmentId and Name as a plain data object that derives from
 * OpenAccessBaseObject and carries the Lnl_AccessGroup class name.
 */
using System;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_AccessGroup")]
    public class Lnl_AccessGroup : OpenAccessBaseObject
    {
        public int Id { get; set; }

        public int SegmentId { get; set; }

        public string Name { get; set; }

        public void AssignGroup(int badgeKey)
        {
            throw new NotImplementedException();
        }
    }
}
