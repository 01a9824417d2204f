/*
 * Extends Lnl_Person with a visitor's address, contact details, organization, title and primary
 * segment id, mapped to the Lnl_Visitor class name. These names differ in case from the matching
 * cardholder fields, such as City against CITY.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Visitor")]
    public class Lnl_Visitor : Lnl_Person
    {
        public string Address { get; set; }

        public string City { get; set; }

        public string Email { get; set; }

        public string Ext { get; set; }

        public string OPhone { get; set; }

        public string Organization { get; set; }

        public int PrimarySegmentId { get; set; }

        public string State { get; set; }

        public string Title { get; set; }

        public string Zip { get; set; } 

        public T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }
    }
}
