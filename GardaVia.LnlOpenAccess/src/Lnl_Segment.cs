/*
 * Segment with a string key Id and a name, serialised by data contract and exposed through
 * ISegment.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using System.Runtime.Serialization;

namespace GardaVia.LnlOpenAccess
{
    [DataContract]
    public class Lnl_Segment : OpenAccessBaseObject, ISegment
    {
        [DataMember]
        [OaKeyField]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
