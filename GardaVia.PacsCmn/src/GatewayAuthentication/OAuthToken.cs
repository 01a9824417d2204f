/*
 * Token response holding access_token, token_type, expires_in in seconds and an optional epoch
 * issued_at, from which ExpiresAt and Expired are derived.
 */
using System;
using System.Text.Json.Serialization;
using GardaVia.PacsCmn.GatewayAuthentication.Converters;

namespace GardaVia.PacsCmn.GatewayAuthentication
{
    public class OAuthToken
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; private set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; private set; }

        [JsonPropertyName("expires_in")]
        [JsonConverter(typeof(SecondsToTimespanConverter))]
        public TimeSpan ExpiresIn { get; private set; }

        [JsonPropertyName("issued_at")]
        [JsonConverter(typeof(UnixEpochToNullableDateTimeConverter))]
        public DateTime? IssuedAt { get; private set; }

        /// <summary>
        /// Issued at time T with expires_in 3600, the token expires at T plus one hour; a null
        /// IssuedAt gives DateTime.MinValue.
        /// </summary>
        public DateTime ExpiresAt => IssuedAt?.Add(ExpiresIn) ?? DateTime.MinValue;

        public bool Expired => DateTime.UtcNow > ExpiresAt;

        public OAuthToken(
            string accessToken,
            string tokenType,
            TimeSpan expiresIn,
            DateTime? issuedAt)
        {
            AccessToken = accessToken;
            TokenType = tokenType;
            ExpiresIn = expiresIn;
            // A missing or unreadable issued_at becomes the current UTC time, so the lifetime
            // counts from when the token was deserialized.
            IssuedAt = issuedAt ?? DateTime.UtcNow;
        }
    }
}
