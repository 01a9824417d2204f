using System;
using System.Configuration;

namespace GardaVia.Configuration
{
    /// <summary>
    /// Monitoring API config parameters
    /// </summary>
    public class ApiMonitoringConfigElement : ConfigurationElement
    {
        /// <summary>
        /// The string name of the ApiMonitoringConfig section in the xml config file
        /// </summary>
        public const string SECTION_NAME = "ApiMonitoringConfig";

        /// <summary>
        /// Sets the amount of time to wait between checking the monitored API
        /// </summary>
        [ConfigurationProperty("PollingTimeMinutes", DefaultValue = 60)]
        public int PollingTimeMinutes
        {
            // Polling is measured in minutes, while ResponseTimeoutSeconds is in seconds.
            get
            {
                int defVal = 60;
                int.TryParse(this["PollingTimeMinutes"].ToString(), out defVal);
                return defVal;
            }
            set
            {
                this["PollingTimeMinutes"] = value;
            }
        }

        /// <summary>
        /// [Access API] Type of response expected from the API call (either PeakPerformance or SmartLink)
        /// </summary>
        [ConfigurationProperty("MonitoringType")]
        public PacsMonitoringOptions MonitoringType
        {
            get
            {
                // Direct cast: the stored value must already be a PacsMonitoringOptions, or
                // InvalidCastException is thrown.
                return (PacsMonitoringOptions)this["MonitoringType"];
            }
            set
            {
                this["MonitoringType"] = value;
            }
        }

        /// <summary>
        /// [Access API] Source of the PACS alarm to send after raising an error
        /// </summary>
        [ConfigurationProperty("PacsAlarmSource")]
        public string PacsAlarmSource
        {
            get
            {
                // ToString is called on the stored value directly, so a value must be present.
                return this["PacsAlarmSource"].ToString();
            }
            set
            {
                this["PacsAlarmSource"] = value;
            }
        }

        /// <summary>
        /// The message to send to the API to trigger a response as a heartbeat
        /// </summary>
        [ConfigurationProperty("HeartbeatMessage")]
        public string HeartbeatMessage
        {
            get
            {
                // Read the same way as PacsAlarmSource, so a stored value must be present.
                return this["HeartbeatMessage"].ToString();
            }
            set
            {
                this["HeartbeatMessage"] = value;
            }
        }

        /// <summary>
        /// Number of seconds to wait for a response from the API
        /// </summary>
        [ConfigurationProperty("ResponseTimeoutSeconds", DefaultValue = 60)]
        public int ResponseTimeoutSeconds
        {
            get
            {
                // Measured in seconds, e.g. 90 waits a minute and a half, while PollingTimeMinutes
                // counts minutes.
                int defVal = 60;
                int.TryParse(this["ResponseTimeoutSeconds"].ToString(), out defVal);
                return defVal;
            }
            set
            {
                this["ResponseTimeoutSeconds"] = value;
            }
        }

        /// <summary>
        /// Number of times the API heartbeat fails before restarting the specified services (only used if AutoRestartOnFailure = true)
        /// </summary>
        [ConfigurationProperty("FailuresBeforeServiceRestart", DefaultValue = -1)]
        public int FailuresBeforeServiceRestart
        {
            get
            {
                int defVal = -1;
                int.TryParse(this["FailuresBeforeServiceRestart"].ToString(), out defVal);
                return defVal;
            }
            set
            {
                this["FailuresBeforeServiceRestart"] = value;
            }
        }

        /// <summary>
        /// Whether or not to automatically restart a service if the monitoring type is api / service and not automatically detected
        /// </summary>
        [ConfigurationProperty("AutoRestartOnFailure")]
        public bool AutoRestartOnFailure
        {
            get
            {
                bool defVal = false;
                bool.TryParse(this["AutoRestartOnFailure"].ToString(), out defVal);
                return defVal;
            }
            set
            {
                this["AutoRestartOnFailure"] = value;
            }
        }

        /// <summary>
        /// If AutoRestartOnFailure = true, a comma separated list of services to restart on failure (default will try to restart the service)
        /// </summary>
        [ConfigurationProperty("ServicesToRestart")]
        public string ServicesToRestart
        {
            get
            {
                // Returned as raw comma-separated text, and callers do any splitting or trimming.
                // If the stored value is not a string, as string gives null instead of throwing.
                return this["ServicesToRestart"] as string;
            }
            set
            {
                this["ServicesToRestart"] = value;
            }
        }
        
        /// <summary>
        /// Clusting type of the environment (will impact how and when SoftwareWatchdog restarts servers)
        /// </summary>
        [ConfigurationProperty("ClusterType")]
        public ClusteringType ClusterType
        {
            get
            {
                // Direct cast to ClusteringType. A stored value of another type throws
                // InvalidCastException.
                return (ClusteringType)this["ClusterType"];
            }
            set
            {
                this["ClusterType"] = value;
            }
        }

        /// <summary>
        /// The filter to use to determine which event in the PramsAlarms log will indicate that SoftwareWatchdog is monitoring an active system
        /// </summary>
        [ConfigurationProperty("SoftwareEventFilter")]
        public string SoftwareEventFilter
        {
            get
            {
                // Returned unchanged. as string gives null for a non-string value.
                return this["SoftwareEventFilter"] as string;
            }
            set
            {
                this["SoftwareEventFilter"] = value;
            }
        }

        /// <summary>
        /// When set to true, will trigger the programmable alarm based on the configured value
        /// </summary>
        [ConfigurationProperty("SendAlarmsOnStatusChange")]
        public bool SendAlarmsOnStatusChange
        {
            get
            {
                // Convert.ToBoolean returns false for null and parses "true" or "false"
                // case-insensitively. Any other text throws FormatException.
                return Convert.ToBoolean(this["SendAlarmsOnStatusChange"]);
            }
            set
            {
                this["SendAlarmsOnStatusChange"] = value;
            }
        }

        /// <summary>
        /// When set to true, will trigger an email to be sent to the configured email address list
        /// </summary>
        [ConfigurationProperty("SendEmailsOnStatusChange")]
        public bool SendEmailsOnStatusChange
        {
            get
            {
                // Independent of SendAlarmsOnStatusChange, so alarms and emails can each be turned
                // on alone.
                return Convert.ToBoolean(this["SendEmailsOnStatusChange"]);
            }
            set
            {
                this["SendEmailsOnStatusChange"] = value;
            }
        }

        /// <summary>
        /// Number of minutes SW will wait to send an email alert (only if ConnectionRetryTime) is specified
        /// </summary>
        [ConfigurationProperty("EmailDelayMinutes")]
        public int EmailDelayMinutes
        {
            get
            {
                // Convert.ToInt32 returns 0 for null and throws FormatException for non-numeric
                // text.
                return Convert.ToInt32(this["EmailDelayMinutes"]);
            }
            set
            {
                this["EmailDelayMinutes"] = value;
            }
        }
    }
}
