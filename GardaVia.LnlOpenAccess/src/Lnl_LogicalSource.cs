/*
 * A record mapped to Lnl_LogicalSource, keyed by a nullable ID, that holds name, online, segment,
 * world time zone and daylight saving settings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_LogicalSource")]
    public class Lnl_LogicalSource : OpenAccessBaseObject
    {
        [OaKeyField]
        public int? ID { get; set; }

        public string Name { get; set; }

        public bool IsOnline { get; set; }

        public int SegmentID { get; set; }

        public int WorldTimezoneID { get; set; }

        public bool IsDaylightSaving { get; set; }

        #region "Deprecated Properties"
        /// <summary>
        /// [JsonIgnore] keeps this list out of Newtonsoft serialization in both directions, so JSON
        /// never fills it.
        /// </summary>
        [JsonIgnore]
        public List<Lnl_LogicalDevice> LogicalDevices { get; set; }
        #endregion

    }
}
