/*
 * Mapped through LnlClass to "Lnl_Division"; it adds no members beyond its base class.
 */
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json.Linq;

namespace GardaVia.LnlOpenAccess.ObjectModel
{
    [LnlClass(Name = "Lnl_Division")]
    class Lnl_Division : OpenAccessValueMappedProperty
    {
        public Lnl_Division() : base()
        {
        }
    }
}
