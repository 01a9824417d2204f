using System.Configuration;

namespace GardaVia.Configuration
{
    /// <summary>
    /// Maps a source value to a target value
    /// </summary>
    public class MappedValueConfigElement : ConfigurationElement
    {
        /// <summary>
        /// Value coming from the source
        /// </summary>
        [ConfigurationProperty("SourceValue", IsKey = true)]
        public string SourceValue
        {
            // This is the key in MappedValueConfigCollection. It has no setter, so it comes only
            // from the configuration file.
            get
            {
                return this["SourceValue"] as string;
            }
        }

        /// <summary>
        /// Value to use in place of the source value
        /// </summary>
        [ConfigurationProperty("TargetValue")]
        public string TargetValue
        {
            // as string gives null if the stored value is not a string.
            get
            {
                return this["TargetValue"] as string;
            }
        }
    }
}
