/*
 * A record mapped to Lnl_LogicalDevice, keyed by a nullable ID, with a Name and a SourceID.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_LogicalDevice")]
    public class Lnl_LogicalDevice : OpenAccessBaseObject
    {
        [OaKeyField]
        public int? ID { get; set; }

        public string Name { get; set; }

        public int SourceID { get; set; }
    }
}
