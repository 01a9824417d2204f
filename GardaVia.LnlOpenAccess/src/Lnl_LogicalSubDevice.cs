/*
 * A record mapped to Lnl_LogicalSubDevice, keyed by a nullable ID, with a Name, a SourceID and a
 * DeviceID.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_LogicalSubDevice")]
    public class Lnl_LogicalSubDevice : OpenAccessBaseObject
    {
        [OaKeyField]
        public int? ID { get; set; }

        public string Name { get; set; }

        public int SourceID { get; set; }

        public int DeviceID { get; set; }

        #region "Deprecated Properties"
        /// <summary>
        /// [JsonIgnore] excludes this list from Newtonsoft reading and writing, so it never comes
        /// from JSON.
        /// </summary>
        [JsonIgnore]
        public List<Lnl_LogicalSubDevice> LogicalSubdevices { get; set; }
        #endregion
    }
}
