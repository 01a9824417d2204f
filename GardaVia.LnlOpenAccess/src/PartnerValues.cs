using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Five optional integer partner values, each mapped to its API field name (also for
    /// JsonConvert); null means the value is absent.
    /// </summary>
    public class PartnerValues
    {
        [ApiField("partner_value_1")]
        [JsonProperty("partner_value_1")]
        public int? PartnerValue1 { get; set; }
        [ApiField("partner_value_2")]
        [JsonProperty("partner_value_2")]
        public int? PartnerValue2 { get; set; }
        [ApiField("partner_value_3")]
        [JsonProperty("partner_value_3")]
        public int? PartnerValue3 { get; set; }
        [ApiField("partner_value_4")]
        [JsonProperty("partner_value_4")]
        public int? PartnerValue4 { get; set; }
        [ApiField("partner_value_5")]
        [JsonProperty("partner_value_5")]
        public int? PartnerValue5 { get; set; }
    }
}
