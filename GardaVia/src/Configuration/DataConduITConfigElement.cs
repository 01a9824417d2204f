using System.Configuration;

namespace GardaVia.Configuration
{
    /// <summary>
    /// ITV2 Configuration section expected in the ZenlerelConfiguration Section of the config
    /// </summary>
    public class DataConduITConfigElement : ConfigurationElement
    {
        /// <summary>
        /// DataConduIT access API username
        /// </summary>
        [ConfigurationProperty("DataConduITUsername")]
        public string DataConduITUsername
        {
            // These properties have no setters, so the values can only come from the configuration
            // file, not from code.
            get
            {
                return this["DataConduITUsername"] as string;
            }
        }

        /// <summary>
        /// DataConduIT access API password
        /// </summary>
        [ConfigurationProperty("DataConduITPassword")]
        public string DataConduITPassword
        {
            get
            {
                // The password is returned exactly as stored in the configuration file, and
                // nothing here decodes it.
                return this["DataConduITPassword"] as string;
            }
        }

        /// <summary>
        /// DataConduIT server to retrieve visitor lists from (MVC portion)
        /// </summary>
        [ConfigurationProperty("DataConduITServerHost")]
        public string DataConduITServerHost
        {
            get
            {
                // as string gives null instead of throwing when the stored value is not a string.
                return this["DataConduITServerHost"] as string;
            }
        }
    }
}
