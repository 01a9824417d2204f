/*
 * Event data naming the badge that was deleted in the access control system.
 */
using System;

namespace GardaVia.PacsCmn
{
    public class PacsBadgeDeletedEventArgs : EventArgs
    {
        public IBadge Badge { get; set; }
    }
}
