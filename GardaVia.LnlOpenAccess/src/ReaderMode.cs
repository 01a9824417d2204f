/*
 * Wraps a ReaderAccessMode so it can serve both as a reader access mode, through the generic Enum
 * Mode, and as a door access mode, through DoorMode. LastUpdated is stored as given.
 */
using System;
using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
    public class ReaderMode : IReaderAccessMode, IDoorAccessMode
    {

        public ReaderAccessMode AccessMode { get; set; }

        /// <summary>
        /// Mode is a view over AccessMode. The setter unboxes to ReaderAccessMode, so setting null
        /// throws.
        /// </summary>
        public Enum Mode
        {
            get
            {
                return AccessMode;
            }
            set
            {
                AccessMode = (ReaderAccessMode)value;
            }
        }


        public DateTime LastUpdated { get; set; }

        public DoorAccessModes DoorMode
        {
            get
            {
               
                // Each listed ReaderAccessMode maps to the DoorAccessModes member of the same
                // name, for example CardOrPin to CardOrPin.
                switch(this.AccessMode)
                {
                    case ReaderAccessMode.CardAndPin:
                        return DoorAccessModes.CardAndPin;
                    case ReaderAccessMode.CardOnly:
                        return DoorAccessModes.CardOnly;
                    case ReaderAccessMode.CardOrPin:
                        return DoorAccessModes.CardOrPin;
                    case ReaderAccessMode.CypherLock:
                        return DoorAccessModes.CypherLock;
                    case ReaderAccessMode.Default:
                        return DoorAccessModes.Default;
                    case ReaderAccessMode.FacilityCodeOnly:
                        return DoorAccessModes.FacilityCodeOnly;
                    case ReaderAccessMode.Locked:
                        return DoorAccessModes.Locked;
                    case ReaderAccessMode.Unlocked:
                        return DoorAccessModes.Unlocked;
                    // This is reached only by a value outside the eight listed, such as a number
                    // cast to ReaderAccessMode.
                    default:
                        throw new ArgumentOutOfRangeException("Access Mode " + this.AccessMode.ToString() + " is not mapped to an IReaderAccessMode ReaderModes value.");
                }  
            }
            set
            {
                throw new NotImplementedException();
            }
        }
    }
}
