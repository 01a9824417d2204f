/*
 * Shared plumbing for gateway token providers. Configure stores the settings, and
 * AuthenticateAsync checks that they exist before running the subclass's
 * InternalAuthenticateAsync. The protected helpers build an HttpClient based at Settings.Url,
 * client-credentials requests, Basic credentials and a token parsed from a response. Settings
 * stays null until Configure runs, so every helper that reads it depends on that call coming
 * first.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using Microsoft.Extensions.Logging;

namespace GardaVia.PacsCmn.GatewayAuthentication
{
    public abstract class GatewayAuthenticationProviderBase : IGatewayAuthenticationProvider
    {
        private const string GrantType = "client_credentials";

        public GatewayAuthenticationSettings Settings { get; private set; }

        public IHttpClientFactory HttpClientFactory { get; }

        public ILogger Logger { get; }

        protected GatewayAuthenticationProviderBase(ILogger logger)
        {
            Logger = logger;
        }

        protected GatewayAuthenticationProviderBase(ILogger logger, IHttpClientFactory httpClientFactory)
            : this(logger)
        {
            HttpClientFactory = httpClientFactory;
        }

        public virtual void Configure(GatewayAuthenticationSettings settings)
        {
            // A null settings object is rejected; calling again replaces the settings used by
            // later requests.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        protected HttpClient CreateHttpClient()
        {
            // Without a factory, each call creates a new HttpClient, which the callers dispose.
            var httpClient = HttpClientFactory != null
                ? HttpClientFactory.CreateClient()
                : new HttpClient();

            // Relative endpoints resolve against this URL, so a base address ending in /api with
            // no trailing slash has /api replaced by the endpoint path.
            httpClient.BaseAddress = new Uri(Settings.Url);

            return httpClient;
        }
        protected static string BuildBasicAuthenticationHeader(string user, string password)
        {
            // Gives the Base64 of UTF-8 "user:password": user a and password b produce "YTpi". The
            // caller adds the Basic scheme.
            var auth = user + ":" + password;
            var authBytes = Encoding.UTF8.GetBytes(auth);
            return Convert.ToBase64String(authBytes);
        }
        /// <summary>
        /// Builds a POST that accepts JSON, with a form body of grant_type=client_credentials.
        /// client_id and client_secret are added unless the caller sends the credentials another
        /// way, such as Basic auth. The caller disposes the request.
        /// </summary>
        protected HttpRequestMessage BuildAuthenticationRequest(string tokenEndpoint, bool includeClientIdAndSecret = true)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var content = new Dictionary<string, string>
            {
                { "grant_type", GrantType },
            };
            if (includeClientIdAndSecret)
            {
                content.Add("client_id", Settings.ClientId);
                content.Add("client_secret", Settings.ClientSecret);
            }
            request.Content = new FormUrlEncodedContent(content);
            return request;
        }

        protected HttpRequestMessage BuildAuthenticationRequest(string tokenEndpoint, Dictionary<string, string> queryParams, bool includeClientIdAndSecret = true)
        {
            // The collection ParseQueryString returns URL-encodes keys and values when it is
            // turned into a string.
            var query = HttpUtility.ParseQueryString(string.Empty);
            foreach (KeyValuePair<string, string> entry in queryParams)
            {
                query[entry.Key] = entry.Value;
            }

            // token.oauth2 with access_token_manager_id=abc gives
            // token.oauth2?access_token_manager_id=abc; an empty queryParams leaves a trailing
            // question mark.
            var request =  new HttpRequestMessage(HttpMethod.Post, string.Join("?", tokenEndpoint, query.ToString()));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var content = new Dictionary<string, string>
            {
                { "grant_type", GrantType },
            };
            if (includeClientIdAndSecret)
            {
                content.Add("client_id", Settings.ClientId);
                content.Add("client_secret", Settings.ClientSecret);
            }
            request.Content = new FormUrlEncodedContent(content);
            return request;
        }

        /// <summary>
        /// Reads the whole body and deserializes it through OAuthToken's constructor and
        /// converters; no status check happens here, so callers validate first.
        /// </summary>
        protected static async Task<OAuthToken> ExtractOAuthToken(HttpResponseMessage response)
        {
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<OAuthToken>(json);
        }

        protected abstract Task InternalAuthenticateAsync();

        public Task AuthenticateAsync()
        {
            // Fails before any network call when Configure has not been run.
            if (Settings == null) throw new InvalidOperationException("Settings are not configured");

            return InternalAuthenticateAsync();
        }

        /// <summary>
        /// ApigeeProvider and KongProvider authenticate lazily here, and their
        /// RaiseGatewayException implementations always throw.
        /// </summary>
        public abstract Task<IDictionary<string, string>> GetHeadersAsync();
        public abstract void RaiseGatewayException(string url, string httpVerb, string status, string message);
    }
}
