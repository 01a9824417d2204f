/*
 * Obtains a gateway token in two steps and caches it in _token. GetOAuthTokenAsync posts a
 * client-credentials request to token.oauth2, with access_token_manager_id in the query and the
 * client id and secret as Basic auth. ExchangeToken then trades that access token at the same
 * endpoint for a new one, using the OAuth token-exchange grant. It rejects the new token unless
 * its JWT carries an aud claim. GetHeadersAsync authenticates when no token is cached or the
 * cached one has expired, and returns only a bearer Authorization header.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using GardaVia.PacsCmn.GatewayAuthentication.Exceptions;
using GardaVia.PacsCmn.GatewayAuthentication.Extensions;
using Microsoft.Extensions.Logging;

namespace GardaVia.PacsCmn.GatewayAuthentication.Kong
{
    public class KongProvider : GatewayAuthenticationProviderBase
    {
        private const string TokenEndpoint = "token.oauth2";

        private OAuthToken _token;

        public KongProvider(ILogger<KongProvider> logger) : base(logger)
        {
        }

        internal KongProvider(ILogger<KongProvider> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
        {
        }

        protected override async Task InternalAuthenticateAsync()
        {
            // The initial token serves only as the subject of the exchange and is never stored.
            var initialToken = await GetOAuthTokenAsync();

            Logger.LogDebug("Initial token received, expires at: {tokenExpires}", initialToken.ExpiresAt);
            Logger.LogDebug("Exchanging initial token for a token with the 'aud' claim");

            // Only the exchanged token is cached, so its expiry decides when GetHeadersAsync
            // re-authenticates.
            _token = await ExchangeToken(initialToken);

            Logger.LogInformation("Token received, expires at: {tokenExpires}", _token.ExpiresAt);
        }

        private async Task<OAuthToken> ExchangeToken(OAuthToken authToken)
        {
            using (var httpClient = CreateHttpClient())
            {
                using (var request = BuildExchangeTokenRequest(authToken))
                {
                    // The exchange authenticates the client with Basic credentials, not with form
                    // fields.
                    ApplyBasicAuthenticationHeader(request, Settings.ClientId, Settings.ClientSecret);

                    using (var response = await httpClient.SendAsync(request))
                    {
                        await ValidateResponse(response);

                        var token = await ExtractOAuthToken(response);
                        // Throwing here leaves any earlier cached token in place, because _token
                        // is assigned only after ExchangeToken returns.
                        if (!ContainsClaim(token, "aud"))
                        {
                            throw new AuthenticationException("Exchanged token does not contain the required audience claim");
                        }
                        return token;
                    }
                }
            }
        }

        /// <summary>
        /// The form body follows the OAuth 2.0 token-exchange grant: the first access token is the
        /// subject_token, typed as an access token, with the fixed scope SESSION:ROLE-ANY. No query
        /// string is added.
        /// </summary>
        private static HttpRequestMessage BuildExchangeTokenRequest(OAuthToken authToken)
		{
            var request = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "scope", "SESSION:ROLE-ANY" },
                { "subject_token_type", "urn:ietf:params:oauth:token-type:access_token" },
                { "grant_type", "urn:ietf:params:oauth:grant-type:token-exchange" },
                { "subject_token", authToken.AccessToken }
            });

            return request;
        }

        private async Task<OAuthToken> GetOAuthTokenAsync()
        {
	        var queryParams = new Dictionary<string, string>
	        {
		        {"access_token_manager_id", Settings.AccessTokenManagerId}
	        };

	        using (var httpClient = CreateHttpClient())
            {
                // includeClientIdAndSecret is false because the credentials travel in the Basic
                // header applied next, not in the form body.
                using (var request = BuildAuthenticationRequest(TokenEndpoint, queryParams, includeClientIdAndSecret: false))
                {
	                ApplyBasicAuthenticationHeader(request, Settings.ClientId, Settings.ClientSecret);

	                using (var response = await httpClient.SendAsync(request))
                    {
                        await ValidateResponse(response);

                        return await ExtractOAuthToken(response);
                    }
                }
            }
        }

        private static void ApplyBasicAuthenticationHeader(HttpRequestMessage request, string username, string password)
		{
			// Sets Authorization to Basic plus the Base64 of "username:password", replacing any
			// Authorization header already on the request.
			var authHeaderValue = BuildBasicAuthenticationHeader(username, password);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authHeaderValue);
        }

        private static async Task ValidateResponse(HttpResponseMessage response)
        {
            // Only 200 passes. A non-JSON body, such as an HTML error page, is reported verbatim
            // after a line break. A JSON body yields its error_description or, without one, the
            // status name.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return;
            }

            var body = await response.Content.ReadAsStringAsync();
            if (!body.IsValidJson())
            {
                throw new AuthenticationException("Response was not valid JSON:" + Environment.NewLine + body);
            }

            var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(body);
            throw new AuthenticationException(errorResponse?.Description ?? response.StatusCode.ToString());
        }

        private static bool ContainsClaim(OAuthToken response, string claim)
        {
            // Reads the JWT without validating its signature or lifetime. A token that doesn't
            // read as a JwtSecurityToken counts as lacking the claim, and claim types match
            // regardless of case, so AUD satisfies aud.
            var handler = new JwtSecurityTokenHandler();
            if (!(handler.ReadToken(response.AccessToken) is JwtSecurityToken token)) return false;

            return token.Claims.Any(c => c.Type.Equals(claim, StringComparison.OrdinalIgnoreCase));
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
            // Unlike ApigeeProvider, only the bearer header is returned, with no MWH request id,
            // timestamp or app id.
            return new Dictionary<string, string>
            {
                {"Authorization", "Bearer " + _token.AccessToken},
            };
        }

        /// <summary>
        /// Always throws. The error description is used when the message is JSON that holds one,
        /// otherwise the raw message.
        /// </summary>
        public override void RaiseGatewayException(string url, string httpVerb, string status, string message)
        {
            ErrorResponse error = null;
            try { error = JsonSerializer.Deserialize<ErrorResponse>(message); } catch (JsonException) { }
            // For example, POST, token.oauth2, 400 and a body with error_description "bad scope"
            // give "Error calling: POST - token.oauth2 Response: 400 - bad scope".
            throw new GatewayException("Error calling: " + httpVerb + " - " + url + " Response: " + status + " - " + (error?.Description ?? message));
        }
    }
}
