using System;
using System.Text;

namespace GardaVia.Logging
{
    /// <summary>
    /// Defines a base class to create TextWriter that are backed by an external logging framework.
    /// </summary>
    public class Log4netTextWriterAdapter<T> : System.IO.TextWriter
    {
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(T));
        
        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// (This method is usually the call the debugger uses to output the written message)
        /// </summary>
        public override void Write(char[] buffer, int index, int count)
        {
            // Routed through Write(string) so the same filtering and Debug level apply.
            Write(buffer.AsSpan(index, count).ToString()); 
        }
        /// <inheritdoc />
        /// <remarks>
        /// (This method usually the called when using AspNet logging)
        /// </remarks>
        public override void Write(string value)
        {
            // A newline written on its own is dropped, so WriteLine does not add an empty entry
            // for each line.
            if(value is not null && value != Environment.NewLine) 
                _logger.Debug(value);
        }

        /// <summary>
        /// Writing single chars is only implemented since usually the debug message is written one char at a time,
        /// Where that is better suited and buffered for the console, ILogger output will suffer from this, since
        /// even the smallest message will be logged many times.
        /// </summary>
        public override void Write(char value)
        {
            // Any base member that falls back to writing single chars throws
            // NotSupportedException.
            throw new NotSupportedException("The TextWriter is backed by a ILogger, you probably do not want to write lines of single chars to the logger.");
        }
        
    }
}
