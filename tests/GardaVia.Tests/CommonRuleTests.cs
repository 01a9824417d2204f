/*
 * Checks that OAuthToken reads issued_at as either epoch milliseconds or epoch seconds, and that a
 * token with no issue time does not count as expired.
 */
using System;
using System.Text.Json;
using GardaVia.PacsCmn.GatewayAuthentication;
using Xunit;

namespace GardaVia.Tests
{
    public class CommonRuleTests
    {
        [Fact]
        public void GatewayTokenReadsEpochSecondsOrMillisecondsAndExpires()
        {
            var inMs = JsonSerializer.Deserialize<OAuthToken>("{\"access_token\":\"a\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"issued_at\":1700000000000}");
            var inSeconds = JsonSerializer.Deserialize<OAuthToken>("{\"access_token\":\"a\",\"token_type\":\"Bearer\",\"expires_in\":60,\"issued_at\":1700000000}");
            var noIssueTime = JsonSerializer.Deserialize<OAuthToken>("{\"access_token\":\"a\",\"token_type\":\"Bearer\",\"expires_in\":60}");

            // Both expected times lie exactly 3600 s and 60 s after one shared instant, so
            // 1700000000000 is read as milliseconds and 1700000000 as seconds.
            Assert.Equal(new DateTime(2023, 11, 14, 23, 13, 20, DateTimeKind.Utc), inMs.ExpiresAt);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 14, 20, DateTimeKind.Utc), inSeconds.ExpiresAt);
            Assert.True(inMs.Expired);
            Assert.False(noIssueTime.Expired);
        }
    }
}
