/*
 * Adds a TRACE level to log4net's ILog through extension methods. The two short overloads pass
 * this class as the caller boundary type and forward to the full overload.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Core;

namespace GardaVia.Logging
{
    public static class Log4NetTraceExtension
	{
		/// <summary>
		/// Value 20000 ranks below log4net's Debug level (30000).
		/// </summary>
		private static readonly Level traceLevel = new Level(20000, "TRACE");

		public static void Trace(this ILog log, string message)
		{
			log.Trace(MethodBase.GetCurrentMethod().DeclaringType, message);
		}

		public static void TraceFormat(this ILog log, string message, params object[] args)
		{
			log.Trace(MethodBase.GetCurrentMethod().DeclaringType, message, args);
		}

        public static void Trace(this ILog log, Type currentMethodDeclaringType, string message, params object[] args)
        {
            if (log.Logger.IsEnabledFor(traceLevel))
            {
                
                // Formatting runs only when arguments are given, so braces in a message passed
                // through Trace(log, message) stay literal.
                if (args.Length > 0)
                    message = string.Format(message, args);

                log.Logger.Log(currentMethodDeclaringType, traceLevel, message, null);
            }
        }
	}
}
