/*
 * Event data naming the cardholder that was deleted from the access control system.
 */
using System;

namespace GardaVia.PacsCmn
{
    public class PacsCardholderDeletedEventArgs : EventArgs
    {
        public PacsCardholder Cardholder { get; set; }
    }
}
