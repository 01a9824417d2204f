/*
 * Maps a JSON error body (code, severity, description, sourceSystem) onto read-only properties.
 * System.Text.Json fills it through the public constructor, whose parameter names match the
 * properties; ApigeeProvider reads only Description.
 */
using System.Text.Json.Serialization;

namespace GardaVia.PacsCmn.GatewayAuthentication.Apigee
{
    public class ErrorResponse
    {
        [JsonPropertyName("code")]
        public string Code { get; private set; }

        [JsonPropertyName("severity")]
        public string Severity { get; private set; }

        [JsonPropertyName("description")]
        public string Description { get; private set; }

        [JsonPropertyName("sourceSystem")]
        public string SourceSystem { get; private set; }

        public ErrorResponse(string code, string severity, string description, string sourceSystem)
        {
            Code = code;
            Severity = severity;
            Description = description;
            SourceSystem = sourceSystem;
        }
    }
}
