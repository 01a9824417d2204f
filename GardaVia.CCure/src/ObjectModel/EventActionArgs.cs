/*
 * Bundles an event object ID with default values for the target type, a priority of 75 and the
 * source name; start, end and instructions stay null until set.
 */
using System;

namespace GardaVia.CCure.ObjectModel
{
    public class EventActionArgs
    {
        public string EventObjectId { get; set; }
        public string TargetType { get; set; } = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";
        public int Priority { get; set; } = 75;
        public string SourceName { get; set; } = "Zenlerel";
        public DateTime? StartTime { get; set; } = null;
        public DateTime? EndTime { get; set; } = null;
        public string Instructions { get; set; } = null;
    }
}
