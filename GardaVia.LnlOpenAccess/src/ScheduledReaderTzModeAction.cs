/*
 * Carries a reader's and panel's IDs and names, a UTC time, the access mode to apply and a name.
 */
using System;

namespace GardaVia.LnlOpenAccess
{
    class ScheduledReaderTzModeAction
    {
        public int ReaderId { get; set; }
        public int PanelId { get; set; }
        public string ReaderName { get; set; }
        public string PanelName { get; set; }
        public DateTime UtcTime { get; set; }
        public ReaderAccessMode Mode { get; set; }
        public string TzName { get; set; }
    }
}
