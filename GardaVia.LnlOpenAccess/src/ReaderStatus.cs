/*
 * Wraps a ReaderHardwareStatus as both a reader and a door hardware status, exposing it as a
 * generic Enum and as an online flag.
 */
using System;
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
    public class ReaderStatus : IReaderHardwareStatus, IDoorHardwareStatus
    {
        public ReaderHardwareStatus HardwareStatus { get; set; }

        public Enum Status
        {
            get
            {
                return HardwareStatus;
            }
            set
            {
                HardwareStatus = (ReaderHardwareStatus)value;
            }
        }

        public DateTime LastUpdated { get; set; }

        public bool IsOnline
        {
            // HasFlag is true whenever the Online bit is set, even when other status flags are
            // combined with it.
            get => HardwareStatus.HasFlag(ReaderHardwareStatus.Online);
            set => throw new NotImplementedException();
        }
    }
}
