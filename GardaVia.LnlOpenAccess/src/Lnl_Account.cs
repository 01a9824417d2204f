/*
 * Links a person, by PersonID, to an account and directory identifier. Both the nullable Id and
 * PersonID are marked as key fields.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Account")]
    public class Lnl_Account : OpenAccessBaseObject
    {
        [OaKeyField]
        public int? Id { get; set; }

        [OaKeyField]
        public int PersonID { get; set; }

        public string AccountID { get; set; }

        public string DirectoryID { get; set; }
    }
}
