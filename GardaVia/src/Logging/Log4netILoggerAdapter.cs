/*
 * Maps Microsoft.Extensions.Logging's ILogger<T> onto a log4net logger named after T. Log first
 * checks IsEnabled, then sends each LogLevel to the matching log4net call, with Trace going
 * through the TRACE extension. BeginScope returns null.
 */
using System;
using Microsoft.Extensions.Logging;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace GardaVia.Logging
{
    public class Log4netILoggerAdapter<T> : Microsoft.Extensions.Logging.ILogger<T>
    {
        private readonly ILog _logger;
	    private readonly Type _loggerType = typeof(T);
		
		public Log4netILoggerAdapter(){
			_logger = LogManager.GetLogger(_loggerType);
		}
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // IsEnabled throws for LogLevel.None and any other unlisted value, so such calls fail
            // here, before the formatter check.
            if (!IsEnabled(logLevel))
                return;

            if (formatter == null)
                throw new ArgumentNullException(nameof(formatter));

            if (state == null && exception == null)
                return;

            // The text written is state.ToString(); formatter is only checked for null and is
            // never called.
            switch(logLevel)
            {
                case LogLevel.Critical:
                    _logger.Fatal(state.ToString(), exception);
                    break;
                case LogLevel.Debug: 
                    _logger.Debug(state.ToString(), exception);
                    break;
                case LogLevel.Trace:
                    // No exception is passed for Trace, and the extension applies its own
                    // TRACE-level check after the Debug check made by IsEnabled.
                    _logger.Trace(_loggerType, state.ToString());
                    break;
                case LogLevel.Error: 
                    _logger.Error(state.ToString(), exception);
                    break;
                case LogLevel.Information:
                    _logger.Info(state.ToString(), exception);
                    break;
                case LogLevel.Warning:
                    _logger.Warn(state.ToString(), exception);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevel));
            }
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Critical:
                    return _logger.IsFatalEnabled;
                case LogLevel.Trace:
                // Trace is gated by the Debug setting here. A Trace call reaches log4net only when
                // Debug is enabled and the TRACE level is also enabled.
                case LogLevel.Debug:
                    return _logger.IsDebugEnabled;
                case LogLevel.Error:
                    return _logger.IsErrorEnabled;
                case LogLevel.Information:
                    return _logger.IsInfoEnabled;
                case LogLevel.Warning:
                    return _logger.IsWarnEnabled;
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevel));
            }
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
