/*
 * Links a user to an account within a directory; Id and UserID are both key fields, so
 * GetKeyFields returns both names.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_UserAccount")]
    public class Lnl_UserAccount : OpenAccessBaseObject
    {
        [OaKeyField]
        public int? Id { get; set; }

        [OaKeyField]
        public string UserID { get; set; }

        public string AccountID { get; set; }

        public string DirectoryID { get; set; }
    }
}
