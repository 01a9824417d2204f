/*
 * Retry settings whose constructor sets the defaults: 3 retries, a power of 3 and a multiplier of
 * 30.
 */
namespace GardaVia.Configuration
{
    public class DefaultPolicyConfig
    {
        public int RetryCount { get; set; }
        public int RetryProgressivePow { get; set; }
        public int RetryProgressiveMult { get; set; }

        public DefaultPolicyConfig()
        {
            RetryCount = 3;
            RetryProgressivePow = 3;
            RetryProgressiveMult = 30;
        }
    }
}
