/*
 * Holds the OAuth 2.0 error and error_description fields; KongProvider reports Description when a
 * token request fails.
 */
using System.Text.Json.Serialization;

namespace GardaVia.PacsCmn.GatewayAuthentication.Kong
{
    public class ErrorResponse
    {
        [JsonPropertyName("error")]
        public string Error { get; private set; }

        [JsonPropertyName("error_description")]
        public string Description { get; private set; }

        public ErrorResponse(string error, string description)
        {
            Error = error;
            Description = description;
        }
    }
}
