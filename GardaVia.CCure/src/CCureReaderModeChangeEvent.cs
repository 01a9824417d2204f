/*
 * Extends a status change event with the door it concerns and the access mode it moved to, read
 * from the event's XML state code.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using GardaVia.PacsCmn;
using GardaVia.Attributes;

namespace GardaVia.CCure
{
    public class CCureReaderModeChangeEvent : StatusChangeEvent, IReaderModeChangeEvent
    {
        public IReader Reader
        {
            get
            {
                // The door is queried only while nothing is cached, by matching a Door whose GUID
                // equals DeviceId, and First throws when nothing matches. An empty DeviceId leaves
                // the result null, and later reads retry the lookup.
                if (_reader == null)
                {
                    if (!string.IsNullOrEmpty(this.DeviceId))
                        _reader = AccessControlContext.Instance.ExecuteQuery<Door>(d => d.GUID == this.DeviceId).First();
                }
                return _reader;
            }
            set
            {
                // Assigning any IReader that is not a Door makes this cast throw
                // InvalidCastException.
                _reader = (Door)value;
            }
        }

        private Door _reader;

        public DoorAccessModes ReaderMode
        {
            get
            {
                // Enum.Parse accepts either a member name or a numeric string as the state code.
                return (DoorAccessModes)Enum.Parse(typeof(DoorAccessModes), this.XmlMessage.StateCode.Value); 
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ReaderModeChangeReason ReaderModeChangeReason { get; set; }
    }
}
