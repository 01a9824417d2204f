/*
 * Title value mapped to the Lnl_Title class name; all behaviour comes from its base.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Title")]
    public class Lnl_Title : OpenAccessValueMappedProperty
    {
        
    }
}
