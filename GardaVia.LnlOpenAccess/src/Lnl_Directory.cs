/*
 * Holds a directory's id, name and numeric directory type; it carries no LnlClass name attribute.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;


namespace GardaVia.LnlOpenAccess
{
    public class Lnl_Directory : OpenAccessBaseObject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int directory_type { get; set; }
    }
}
