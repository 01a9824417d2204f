/*
 * Time zone record mapped through LnlClass to "Lnl_WorldTimezone", with ID as the key field and
 * matching Daylight* and Standard* groups of bias, month, week, day, hour, minute and second.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json.Linq;

namespace GardaVia.LnlOpenAccess.ObjectModel
{
    [LnlClass(Name = "Lnl_WorldTimezone")]
    public class Lnl_WorldTimezone : OpenAccessBaseObject
    {
        [OaKeyField]
        public int ID { get; set; }

        public int Bias { get; set; }

        public int DaylightBias { get; set; }

        public int DaylightDay { get; set; }

        public int DaylightHour { get; set; }

        public int DaylightMinute { get; set; }

        public int DaylightMonth { get; set; }

        public int DaylightSecond { get; set; }

        public int DaylightWeek { get; set; }

        public string DisplayName { get; set; }

        public int GMTOffset { get; set; }

        public bool IsDaylightSaving { get; set; }

        public int StandardBias { get; set; }

        public int StandardDay { get; set; }

        public int StandardHour { get; set; }

        public int StandardMinute { get; set; }

        public int StandardMonth { get; set; }

        public int StandardSecond { get; set; }

        public int StandardWeek { get; set; }

        /// <summary>
        /// ApiField ties this property to the source field "Windows_TZID", whose underscore the C#
        /// name drops; no other property here carries such a mapping.
        /// </summary>
        [ApiField("Windows_TZID")]
        public string WindowsTZID { get; set; }
    }
}
