/*
 * Authenticates with a client-credentials POST that carries the client id and secret in the form
 * body, and caches the resulting token in _token. GetHeadersAsync is the entry point. It
 * authenticates through the base AuthenticateAsync on first use or after expiry, so Configure must
 * have run first. It then builds the bearer and MWH headers for each outgoing call.
 * RaiseGatewayException turns a failed gateway response into a GatewayException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using GardaVia.PacsCmn.GatewayAuthentication.Exceptions;

using Microsoft.Extensions.Logging;

namespace GardaVia.PacsCmn.GatewayAuthentication.Apigee
{
    public class ApigeeProvider : GatewayAuthenticationProviderBase
    {
        private const string TokenEndpoint = "oauth2/v1/token";

        private OAuthToken _token;

        public ApigeeProvider(ILogger<ApigeeProvider> logger) : base(logger)
        {
        }

        internal ApigeeProvider(ILogger<ApigeeProvider> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
        {
        }

        protected override async Task InternalAuthenticateAsync()
        {
            using (var httpClient = CreateHttpClient())
            {
                using (var request = BuildAuthenticationRequest(TokenEndpoint))
                {
                    // Each token request gets its own random correlation id, and GetHeadersAsync
                    // makes a new one for every outgoing call.
                    request.Headers.Add("MWH-RequestId", Guid.NewGuid().ToString());

                    using (var response = await httpClient.SendAsync(request))
                    {
                        await ValidateResponse(response);

                        // Replaces any earlier token; its ExpiresAt drives the re-authentication
                        // check in GetHeadersAsync.
                        _token = await ExtractOAuthToken(response);
                        Logger.LogInformation("Token received, expires at: {tokenExpires}", _token.ExpiresAt);
                    }
                }
            }
        }

        private static async Task ValidateResponse(HttpResponseMessage response)
        {
            // Any status other than 200, including other 2xx codes, counts as failure. The message
            // prefers the body's description and falls back to the status name, e.g.
            // "Unauthorized" for 401.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var body = await response.Content.ReadAsStringAsync();
                var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(body);
                throw new AuthenticationException(errorResponse?.Description ?? response.StatusCode.ToString());
            }
        }

        public override async Task<IDictionary<string, string>> GetHeadersAsync()
        {
            if (_token == null)
            {
                Logger.LogInformation("Token is not available, attempting to authenticate");
                await AuthenticateAsync();
            }

            if (_token.Expired)
            {
                Logger.LogInformation("Token is expired, attempting to re-authenticate");
                await AuthenticateAsync();
            }
            // A fresh request id and a UTC timestamp with milliseconds and a literal Z are made
            // per call; MWH-AppID comes from the optional AppId setting.
            return new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + _token.AccessToken},
                {"MWH-RequestId", Guid.NewGuid().ToString()},
                {"MWH-RequestTimestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")},
                {"MWH-AppID", Settings.AppId}
            };
        }

        public override void RaiseGatewayException(string url, string httpVerb, string status, string message)
        {
            ErrorResponse error = null;
            try { error = JsonSerializer.Deserialize<ErrorResponse>(message); } catch (JsonException) { }
            // Always throws. For example, GET, /orders and 404 give "Error calling: GET - /orders
            // Response: 404 - " followed by the JSON description, or by the raw message when there
            // is none.
            throw new GatewayException("Error calling: " + httpVerb + " - " + url + " Response: " + status + " - " + (error?.Description ?? message));
        }
    }
}
