/*
 * A named timezone schedule: start and end time and the days it applies.
 */
using System;
using System.Collections.Generic;

namespace GardaVia.PacsCmn
{
	public interface ITimezoneSchedule
	{
		string ID { get; set; }
		string Name { get; set; }
		DateTime StartTime { get; set; }
		DateTime EndTime { get; set; }
		/// <summary>
		/// Get-only list.
		/// </summary>
		List<DayOfWeek> Days { get; }

	}
}
