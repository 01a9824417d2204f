/*
 * Configuration element holding three integer retry settings.
 */
namespace GardaVia.PacsCmn.Configuration
{
    using System.Configuration;

    /// <summary>
    /// Each property reads and writes the base indexer under the same key as its
    /// ConfigurationProperty name, so the two strings must stay identical.
    /// </summary>
    public class PollyPolicyConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("RetryCount")]
        public int RetryCount
        {
            get { return (int)this["RetryCount"]; }
            set { this["RetryCount"] = value; }
        }

        [ConfigurationProperty("RetryPow")]
        public int RetryPow
        {
            get { return (int)this["RetryPow"]; }
            set { this["RetryPow"] = value; }
        }

        [ConfigurationProperty("RetryMult")]
        public int RetryMult
        {
            get { return (int)this["RetryMult"]; }
            set { this["RetryMult"] = value; }
        }
    }
}
