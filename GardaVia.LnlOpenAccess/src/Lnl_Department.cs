/*
 * Department value mapped to the Lnl_Dept class name; all behaviour comes from its base.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Dept")]
    public class Lnl_Department : OpenAccessValueMappedProperty
    {
    }
}
