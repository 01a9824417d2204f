using System;
using System.IO;
using log4net.Core;
using log4net.Layout;
using log4net.Layout.Pattern;
using log4net.Util;

namespace GardaVia.Logging
{
    /// <summary>
    /// Writes only the short type name of the logged exception, e.g. "InvalidOperationException".
    /// </summary>
    public class Log4NetExceptionTypePatternConverter : PatternConverter
    {
	    /// <summary>
	    /// Convert the pattern to the rendered message
	    /// </summary>
	    /// <param name="writer">the writer to write the formatted event to</param>
	    /// <param name="state">the state object</param>
	    /// <remarks>
	    /// <para>
	    /// This method is called by the <see cref="T:log4net.Util.PatternConverter"/> to write the converted
	    /// info object
	    /// </para>
	    /// </remarks>
	    protected override void Convert(TextWriter writer, object state)
	    {
	        // A null state or an event without an exception both print log4net's NullText, so the
	        // column is never blank.
	        if (state is null)
	        {
	            writer.Write(SystemInfo.NullText);
	            return;
	        }

	        var loggingEvent = state as LoggingEvent;
	        if (loggingEvent?.ExceptionObject == null)
	        {
	            writer.Write(SystemInfo.NullText);
	            return;
	        }

            Type exceptionType = loggingEvent.ExceptionObject.GetType();
	        writer.Write(exceptionType.Name);
        }
    }


    /// <summary>
    /// Adds "%exceptionType" to the pattern syntax.
    /// </summary>
    public class Log4NetExceptionTypePatternLayout : PatternLayout
    {
        public Log4NetExceptionTypePatternLayout()
        {
            ConverterInfo exceptionTypeConverterInfo = new ConverterInfo
            {
                Name = "exceptionType",
                Type = typeof(Log4NetExceptionTypePatternConverter)
            };

            // The converter is registered in the constructor so the name is known before the
            // configured pattern is parsed.
            AddConverter(exceptionTypeConverterInfo);
        }
    }
}
