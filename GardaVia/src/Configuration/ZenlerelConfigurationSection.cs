using System.Configuration;

namespace GardaVia.Configuration
{
    /// <summary>
    /// Config and mapping info for SoftwareWatchdog
    /// </summary>
    public class ZenlerelConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// The string name of the Zenlerel configuration section in the xml config file
        /// </summary>
        public const string SECTION_NAME = "ZenlerelConfiguration";

        /// <summary>
        /// DataConduIT specific configuration data
        /// </summary>
        [ConfigurationProperty("DataConduITConfig")]
        public DataConduITConfigElement DataConduITConfig
        {
            // Each child is looked up by the same key as in its ConfigurationProperty attribute.
            // Renaming one without the other breaks the lookup.
            get
            {
                // as returns null instead of throwing if the element is of another type.
                return this["DataConduITConfig"] as DataConduITConfigElement;
            }
            set
            {
                this["DataConduITConfig"] = value;
            }
        }

        /// <summary>
        /// Field mapping configuration settings (DataConduIT > OnGuard)
        /// </summary>
        [ConfigurationProperty("FieldMappings")]
        public FieldMappingConfigCollection FieldMappingConfig
        {
            get
            {
                // The XML element and key are FieldMappings, though the property is named
                // FieldMappingConfig. The key must match the attribute.
                return this["FieldMappings"] as FieldMappingConfigCollection;
            }
            set
            {
                this["FieldMappings"] = value;
            }
        }

        /// <summary>
        /// SoftwareWatchdog configuration parameters
        /// </summary>
        [ConfigurationProperty("ApiMonitoringConfig")]
        public ApiMonitoringConfigElement ApiMonitoringConfig
        {
            get
            {
                return this["ApiMonitoringConfig"] as ApiMonitoringConfigElement;
            }
            set
            {
                this["ApiMonitoringConfig"] = value;
            }
        }

        /// <summary>
        /// Email config for sending emails (specify SMTP server etc.)
        /// </summary>
        [ConfigurationProperty("EmailConfig")]
        public EmailConfigElement EmailConfig
        {
            get
            {
                return this["EmailConfig"] as EmailConfigElement;
            }
            set
            {
                this["EmailConfig"] = value;
            }
        }
    }
}
