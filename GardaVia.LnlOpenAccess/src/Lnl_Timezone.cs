/*
 * Timezone with an int key ID, owning segment id and name, mapped to the Lnl_Timezone class name;
 * its Intervals list is left out of JSON.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Timezone")]
    public class Lnl_Timezone : OpenAccessBaseObject 
    {
        [OaKeyField]
        public int ID { get; set; }

        public int SegmentId { get; set; }

        public string Name { get; set; }

        [JsonIgnore]
        public List<Lnl_TimezoneInterval> Intervals { get; set; }
    }
}
