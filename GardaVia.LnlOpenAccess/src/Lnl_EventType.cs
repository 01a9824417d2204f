/*
 * Event type record, an Id and a description, exposed through the PACS IEventType interface.
 */
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Flurl;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_EventType")]
    public class Lnl_EventType : OpenAccessBaseObject, IEventType
    {
        public int Id { get; set; }
        public string Description { get; set; }
    }
}
