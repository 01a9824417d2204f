/*
 * Holds a time zone record fetched with Objects/GetAllWithCriteria, with its bias values and
 * daylight and standard transition fields stored as plain numbers bound by property name.
 */
using Newtonsoft.Json;
using GardaVia.Attributes;
using System;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.CrossFire.Common.Objects.TimeZone", "")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class CCureTimezone : CCureBaseObject
    {
        public bool Enabled { get; set; }
        public Int64 PartitionID { get; set; }
        public bool Protected { get; set; }
        public string StandardName { get; set; }
        public string DaylightName { get; set; }
        /// <summary>
        /// These are non-nullable ints, so a JSON null for any of them makes deserialization throw,
        /// while a missing member leaves 0.
        /// </summary>
        public int Bias { get; set; }
        public int DaylightBias { get; set; }
        public int StandardBias { get; set; }
        public int DaylightStartMonth { get; set; }
        public int DaylightStartDayOfWeek { get; set; }
        public int DaylightStartDay { get; set; }
        public int DaylightStartHour { get; set; }
        public int DaylightStartMinute { get; set; }
        public int DaylightStartSecond { get; set; }
        public int StandardStartMonth { get; set; }
        public int StandardStartDayOfWeek { get; set; }
        public int StandardStartDay { get; set; }
        public int StandardStartHour { get; set; }
        public int StandardStartMinute { get; set; }
        public int StandardStartSecond { get; set; }
        public Int64 RegistryIndex { get; set; }
        public string RegistryKeyName { get; set; }
        public bool DefaultRecord { get; set; }
        public bool Template { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Binds to the JSON member "state", which is separate from the inherited State property
        /// that reads "*state", so the two can hold different values.
        /// </summary>
        public Int64 state { get; set; }
    }
}
