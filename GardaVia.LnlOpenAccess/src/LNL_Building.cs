/*
 * Building type, mapped to the name "Lnl_Building", inheriting everything from
 * OpenAccessValueMappedProperty.
 */
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Building")]
    public class Lnl_Building : OpenAccessValueMappedProperty
    {
    }
}
