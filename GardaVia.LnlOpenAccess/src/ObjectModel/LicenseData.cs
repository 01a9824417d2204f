/*
 * Holds one license feature entry and derives an expiration date and an integration code from its
 * text fields.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GardaVia.LnlOpenAccess.ObjectModel
{
    public class LicenseData
    {
        public string FeatureName { get; set; } = string.Empty;
        public int InUse { get; set; }
        public int Max { get; set; } = -1;
        public string Value { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;

        public DateTime? ExpirationDate
        {
            get
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return null;
                }
                // Parsing uses the invariant culture, so the result does not depend on the
                // machine's locale; empty or non-date text yields null rather than an exception.
                if (DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                {
                    return dt;
                }
                return null;
            }
        }

        public string IntegrationCode
        {
            get
            {
                if (string.IsNullOrEmpty(FeatureName))
                {
                    return null;
                }
                // Captures the text inside the first parentheses after "Partner Integration ",
                // e.g. a FeatureName of "Partner Integration (ABC)" gives "ABC"; a name without
                // that pattern yields null.
                var regex = new Regex(@"Partner Integration \(([^)]+)\)");
                var match = regex.Match(FeatureName);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
                return null;
            }
        }

    }
}
