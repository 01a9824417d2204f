/*
 * Describes one interval of a timezone, linked to its parent by TimezoneID, with a start and end
 * time, a flag per weekday and eight holiday type flags. It is exposed as an ITimezoneSchedule
 * whose ID is a string.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_TimezoneInterval")]
	public class Lnl_TimezoneInterval : OpenAccessBaseObject, ITimezoneSchedule
	{
        [OaKeyField]
        public int ID { get; set; }

        public int TimezoneID { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool Monday { get; set; }

        public bool Tuesday { get; set; }

        public bool Wednesday { get; set; }

        public bool Thursday { get; set; }

        public bool Friday { get; set; }

        public bool Saturday { get; set; }

        public bool Sunday { get; set; }

        public bool HolidayType1 { get; set; }

        public bool HolidayType2 { get; set; }

        public bool HolidayType3 { get; set; }

        public bool HolidayType4 { get; set; }

        public bool HolidayType5 { get; set; }

        public bool HolidayType6 { get; set; }

        public bool HolidayType7 { get; set; }

        public bool HolidayType8 { get; set; }

        /// <summary>
        /// The parent object and Name are left out of JSON, so serialised intervals link to their
        /// timezone only through TimezoneID.
        /// </summary>
        [JsonIgnore]
        public Lnl_Timezone TimezoneObject { get; set; }

        [JsonIgnore]
        public string Name { get; set; }

        public List<DayOfWeek> Days {
            get
            {
                List<DayOfWeek> dayList = new List<DayOfWeek>();
                return dayList;
            } 
        }
        
        /// <summary>
        /// Explicit string ID for the interface over the int key: 17 reads as "17", writing "17"
        /// stores 17, null stores 0 and non-numeric text throws FormatException.
        /// </summary>
        string ITimezoneSchedule.ID {
            get
            {
                return this.ID.ToString();
            }
            set
            {
                this.ID = Convert.ToInt32(value);
            }
        }
    }
}
