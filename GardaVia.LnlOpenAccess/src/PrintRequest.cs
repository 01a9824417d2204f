/*
 * Plain data types for badge printing: a print request for a badge and workstation, a submitted
 * print item with its status, and a printer entry.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;
using Newtonsoft.Json;

namespace GardaVia.LnlOpenAccess
{
    public class PrintRequest
    {
        public int BadgeKey { get; set; }
        public string Workstation { get; set; }
    }

    public class PrintItem
    {
        public long BadgeKey { get; set; } = 0;
        [ApiField("badge_print_request_id")]
        public string RequestId { get; set; }
        [ApiField("submitted_at")]
        public DateTime? SubmitTime { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "1.0" unless the caller sets another value.
        /// </summary>
        public string Version { get; set; } = "1.0";
    }

    public class Printer
    {
        public string Workstation { get; set; } = string.Empty;
        [JsonProperty("printer_name")]
        public string PrinterName { get; set; } = string.Empty;
        [JsonProperty("badge_type_id")]
        public int BadgeTypeId { get; set; }
        /// <summary>
        /// A printer whose Workstation is "*" is treated as the default; any other value, including
        /// the initial empty string, gives false.
        /// </summary>
        [JsonIgnore]
        public bool IsDefault { get { return this.Workstation == "*";  } }
    }



}
