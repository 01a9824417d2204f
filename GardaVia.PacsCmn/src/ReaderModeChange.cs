/*
 * Describes a reader's access mode change: the reader, the new mode, the reason and initiator, the
 * time and an event identifier. Reflection-based ToString output supports logging.
 */
using System;

namespace GardaVia.PacsCmn
{
    public class ReaderModeChangeEvent : EventArgs, IDisposable
    {
        public IReader Reader { get; set; }
        
        public DoorAccessModes ReaderMode { get; set; }

        public ReaderModeChangeReason ReaderModeChangeReason { get; set; }

        public DateTime Time { get; set; }

        public string EventUID { get; set; }

        /// <summary>
        /// Disposing the event also disposes its Reader, so that reader must not be used elsewhere
        /// once the event is disposed.
        /// </summary>
        public void Dispose()
        {
            if(Reader != null)
            {
                Reader.Dispose();
            }
        }

        public override string ToString()
        {
            string strOut = string.Empty;
            var type = this.GetType();

            // Lists every public property as a name and value pair. A null value prints as empty
            // text, while ReaderModeChangeReason is rendered through its own ToString.
            foreach (var info in type.GetProperties())
            {
                strOut += info.Name + ": " + info.GetValue(this)  + " " + Environment.NewLine;
            }

            return strOut;
        }
    }

    public class ReaderModeChangeReason
    {
        public ReaderModeChangeInitiator Initiator { get; set; }

        public string FunctionName { get; set; }

        public DateTime? EndTimeUtc { get; set; }

        public override string ToString()
        {
            string strOut = string.Empty;

            // Null properties print as [null]. Any exception while reading properties is
            // swallowed, and the text built so far is returned.
            try
            {
                var type = this.GetType();

                foreach (var info in type.GetProperties())
                {
                    var o = info.GetValue(this);

                    if (o != null)
                    {
                        strOut += info.Name + ": " + o.ToString() + " " + Environment.NewLine;
                    }
                    else
                    {
                        strOut += info.Name + ": [null] " + Environment.NewLine;
                    }

                }   
            }
            catch (Exception)
            {
                
            }

            return strOut;
        }
    }
}
