/*
 * Reports whether a string parses as JSON: "{}" gives true and "abc" gives false. Null, empty or
 * whitespace input returns false without parsing.
 */
using System.Text.Json;

namespace GardaVia.PacsCmn.GatewayAuthentication.Extensions
{
    public static class StringExtensions
    {
        public static bool IsValidJson(this string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return false;
            }

            try
            {
                // The parsed document is disposed at once, since only whether parsing succeeded
                // matters.
                using (JsonDocument.Parse(jsonString))
                {
                    return true;
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
