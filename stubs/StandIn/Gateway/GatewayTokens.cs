// Stands in for the API gateways' token endpoints as 004's GatewayAuthentication providers call them:
// Kong (KongProvider): POST /kong/token.oauth2?access_token_manager_id=..., client id and secret in a Basic header,
//   first grant_type=client_credentials, then the RFC 8693 token exchange (subject_token) that returns a JWT with "aud";
// Apigee (ApigeeProvider): POST /apigee/oauth2/v1/token, form grant_type=client_credentials, client_id, client_secret.
// Tokens are HS256 JWTs; the OpenAccess stand-in logs which of them reach it (Describe).
namespace StandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class GatewayTokens
    {
        public const string ClientId = "gardavia-client";
        public const string ClientSecret = "gardavia-secret";
        public const string Audience = "openaccess";
        public const int ExpiresIn = 3600;

        private static readonly ConcurrentDictionary<string, string> Issued = new ConcurrentDictionary<string, string>();
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("stand-in gateway signing key (not a secret)");

        public static void Map(WebApplication app, StandInLog log)
        {
            app.MapPost("/kong/token.oauth2", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                var basic = ((string)http.Request.Headers["Authorization"] ?? "").Replace("Basic ", "");
                string creds;
                try { creds = Encoding.UTF8.GetString(Convert.FromBase64String(basic)); } catch (FormatException) { creds = ""; }
                if (creds != ClientId + ":" + ClientSecret)
                {
                    log.Write("Kong token refused: bad client credentials");
                    return Reply(http, 401, new JObject { ["error"] = "invalid_client", ["error_description"] = "Client authentication failed" });
                }
                string grant = form["grant_type"];
                if (grant == "client_credentials")
                {
                    log.Write($"Kong token issued (client credentials) to {ClientId}, access_token_manager_id={http.Request.Query["access_token_manager_id"]}");
                    return Reply(http, 200, Token("kong", null, null));
                }
                if (grant == "urn:ietf:params:oauth:grant-type:token-exchange")
                {
                    string subject = form["subject_token"];
                    if (string.IsNullOrEmpty(subject) || !Issued.ContainsKey(subject))
                    {
                        log.Write("Kong token exchange refused: unknown subject token");
                        return Reply(http, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The subject token is not valid" });
                    }
                    log.Write($"Kong token exchanged for one with aud={Audience}, scope={form["scope"]}");
                    // Unlike an RFC 8693 token exchange response, this reply has no
                    // issued_token_type.
                    return Reply(http, 200, Token("kong", Audience, form["scope"]));
                }
                return Reply(http, 400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = $"Grant type {grant} is not supported" });
            });

            app.MapPost("/apigee/oauth2/v1/token", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                if (form["grant_type"] != "client_credentials" || form["client_id"] != ClientId || form["client_secret"] != ClientSecret)
                {
                    log.Write("Apigee token refused: bad client credentials or grant type");
                    return Reply(http, 401, new JObject { ["code"] = "401.01", ["severity"] = "ERROR", ["description"] = "Invalid client credentials", ["sourceSystem"] = "apigee-standin" });
                }
                log.Write($"Apigee token issued to {ClientId}, MWH-RequestId={http.Request.Headers["MWH-RequestId"]}");
                return Reply(http, 200, Token("apigee", Audience, null));
            });
        }

        /// <summary>Names the bearer token in an Authorization header: which gateway issued it and its audience.</summary>
        public static string Describe(string authorization)
        {
            var token = authorization?.StartsWith("Bearer ") == true ? authorization.Substring(7) : authorization;
            return token != null && Issued.TryGetValue(token, out var what) ? $"Bearer ({what})" : "Bearer (not issued by the stand-in)";
        }

        private static JObject Token(string gateway, string audience, string scope)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = new JObject
            {
                ["iss"] = "standin-" + gateway, ["sub"] = ClientId, ["iat"] = now, ["nbf"] = now, ["exp"] = now + ExpiresIn,
                ["jti"] = Guid.NewGuid().ToString("N"),
            };
            if (audience != null) payload["aud"] = audience;
            if (scope != null) payload["scope"] = scope;
            string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var unsigned = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            var jwt = unsigned + "." + B64(new HMACSHA256(Key).ComputeHash(Encoding.UTF8.GetBytes(unsigned)));
            Issued[jwt] = $"{gateway} token, aud={audience ?? "none"}";
            return new JObject { ["access_token"] = jwt, ["token_type"] = "Bearer", ["expires_in"] = ExpiresIn, ["issued_at"] = now };
        }

        private static IResult Reply(HttpContext http, int status, JObject body)
        {
            return Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);
        }
    }
}
