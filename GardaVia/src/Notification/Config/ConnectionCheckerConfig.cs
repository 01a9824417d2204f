namespace GardaVia.Notification.Config
{
    using Polly;
    using System;

    /// <summary>
    /// Settings for checking the status of a connection.
    /// </summary>
    public class ConnectionCheckerConfig
    {
        /// <summary>
        /// The name of the connection to check.
        /// </summary>
        public string ConnectionName { get; set; }
        /// <summary>
        /// Time between checking the connection status, for example 30 seconds
        /// </summary>
        public TimeSpan CheckIntervalTimeSpan { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long to max wait before checking the connection status.  This is used in backoff, for example 
        /// when check input is Exponential, check subsequent times will double until hitting the MaxCheckIntervalTimeSpan
        /// </summary>
        public TimeSpan MaxCheckIntervalTimeSpan { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The delay+backoff type to use for check intervals.  Defaults to Exponential.  Options
        /// include Constant, Linear, and Exponential.
        /// </summary>
        public DelayBackoffType BackoffType { get; set; } = DelayBackoffType.Exponential;

    }
}
