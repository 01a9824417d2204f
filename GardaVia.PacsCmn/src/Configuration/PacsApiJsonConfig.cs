/*
 * JSON shape of one access control system connection: credentials, server addresses, the system
 * and API kind, a database connection string and a default policy. Keys are camelCase names set by
 * JsonProperty, so renaming a C# property keeps the JSON format. Secret fields carry the Encrypt
 * attribute.
 */
namespace GardaVia.PacsCmn.Configuration
{
    using GardaVia.Configuration;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public class PacsApiJsonConfig
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password"), Encrypt]
        public string Password { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("apiKey"), Encrypt]
        public string ApiKey { get; set; }

        [JsonProperty("eventsUsername")]
        public string EventsUsername { get; set; }

        [JsonProperty("eventsPassword"), Encrypt]
        public string EventsPassword { get; set; }

        [JsonProperty("eventsServer")]
        public string EventsServer { get; set; }

        [Encrypt]
        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("clientSecret"), Encrypt]
        public string ClientSecret { get; set; }

        [JsonProperty("authenticationAuthority")]
        public string AuthenticationAuthority { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the member name rather than its number, for example
        /// "pacsType": "Genetec".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("pacsType")]
        public PacsTypes PacsType { get; set; }

        /// <summary>
        /// If the JSON has no pacsApiType key, the initializer value GenericApi is kept.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("pacsApiType")]
        public PacsApis PacsApiType { get; set; } = PacsApis.GenericApi;

        [JsonProperty("databaseConnectionString")]
        public string DatabaseConnectionString { get; set; }

        [JsonProperty("defaultPolicyConfig")]
        public DefaultPolicyConfig DefaultPolicyConfig { get; set; }
    }
}
