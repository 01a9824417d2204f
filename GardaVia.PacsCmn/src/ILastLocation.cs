/*
 * A badge's last recorded location, held entirely as numbers.
 */
namespace GardaVia.PacsCmn
{
    using System;

    public interface ILastLocation
    {
        long BadgeId { get; set; }
        int AccessFlag { get; set; }
        int DatabaseId { get; set; }
        int PanelId { get; set; }
        int ReaderId { get; set; }
        DateTime EventTime { get; set; }
        int EventId { get; set; }
        int EventType { get; set; }
        int PersonId { get; set; }
        /// <summary>
        /// An int rather than a bool.
        /// </summary>
        int IsFromReplication { get; set; }
    }
}
