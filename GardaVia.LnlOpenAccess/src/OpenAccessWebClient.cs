using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Flurl.Http.Content;
using GardaVia.LnlOpenAccess.Exceptions;
using GardaVia.LnlOpenAccess.Extensions;
using GardaVia.LnlOpenAccess.ObjectModel;
using GardaVia.LnlOpenAccess.Policies;
using GardaVia.PacsCmn.Exceptions;
using GardaVia.PacsCmn.GatewayAuthentication.Abstractions;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DefaultPolicyConfig = GardaVia.Configuration.DefaultPolicyConfig;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Sends the calls of one OpenAccess session. Relative URLs are taken from the API address.
    /// Every call carries the application id, the session token once logged on, the gateway
    /// provider's headers and version=1.0 unless the URL already names a version, and runs through
    /// the retry policies in Policies/OpenAccessPolicies.cs.
    /// A server error (a JSON body {"error": {"code", "message"}}) is thrown as a PacsException whose
    /// message holds the code: PacsObjectAlreadyExistsException for 409 or
    /// openaccess.general.objectalreadyexists, PacsObjectDoesNotExistException for 404 or
    /// openaccess.general.objectnotfound. A GET answered with 404 returns an empty string instead.
    /// </summary>
    internal class OpenAccessWebClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal const string SESSION_TOKEN_HEADER = "Session-Token";
        internal const string APPLICATION_ID_HEADER = "Application-Id";
        private const string API_VERSION = "1.0";

        private readonly string _apiAddress;
        private readonly string _applicationId;
        private readonly string _userName;
        private readonly string _password;
        private readonly DefaultPolicyConfig _policyConfig;
        private readonly IGatewayAuthenticationProvider _gatewayAuthProvider;

        public OpenAccessWebClient(string api, string appId, string user, string password, DefaultPolicyConfig policyConfig)
            : this(api, appId, user, password, policyConfig, null)
        {
        }

        public OpenAccessWebClient(string api, string appId, string user, string password, DefaultPolicyConfig policyConfig, IGatewayAuthenticationProvider gatewayAuthProvider)
        {
            _apiAddress = api;
            _applicationId = appId;
            _userName = user;
            _password = password;
            _policyConfig = policyConfig;
            _gatewayAuthProvider = gatewayAuthProvider;
        }

        /// <summary>
        /// The token of the current session; null before Logon and after LogOff.
        /// </summary>
        public string SessionToken { get; private set; }

        /// <summary>
        /// When the logged-on user's password expires, as the last logon reported it.
        /// </summary>
        public DateTime? PasswordExpirationTime { get; private set; }

        /// <summary>
        /// The id of the owning context, written to the log lines of connect and logon.
        /// </summary>
        public string OaContextId { get; set; }

        /// <summary>
        /// The directory that Logon authenticates against.
        /// </summary>
        public Lnl_Directory Directory { get; set; }

        /// <summary>
        /// POST authentication with the user, password and directory; keeps the session token.
        /// </summary>
        public async Task Logon()
        {
            log.Debug($"Logon of [{_userName}] on context ID {OaContextId}, directory [{Directory?.Name}]");

            var authRequest = new AuthenticateRequest
            {
                user_name = _userName,
                password = _password,
                directory_id = Directory.Id
            };
            string json = JsonConvert.SerializeObject(authRequest);
            Url url = OAUriConstants.GetFlurlUrl(OAUriConstants.AUTHENTICATE);

            var policy = OpenAccessPolicies.GetConnectOpenAccessPostRetryPolicy(_policyConfig);
            string respString;
            try
            {
                var response = await policy.ExecuteAsync(async () =>
                {
                    var request = await CreateRequest(url, false);
                    return await request.SendAsync(HttpMethod.Post, new CapturedJsonContent(json));
                });
                respString = await response.GetStringAsync();
            }
            catch (FlurlHttpException fex)
            {
                throw await ToPacsException(fex, "POST", url);
            }

            var authResponse = OaDeserializer.Parse<AuthenticationResponse>(respString).item_list.First();
            SessionToken = authResponse.session_token;
            PasswordExpirationTime = authResponse.password_expiration_time;
            log.Info($"Logged on context ID {OaContextId}. Token expires [{authResponse.token_expiration_time}]");
        }

        /// <summary>
        /// DELETE authentication for the current session. Errors are logged, not thrown.
        /// </summary>
        public void LogOff()
        {
            if (string.IsNullOrEmpty(SessionToken))
            {
                return;
            }
            try
            {
                Delete(OAUriConstants.GetFlurlUrl(OAUriConstants.AUTHENTICATE), string.Empty, false).GetAwaiter().GetResult();
                log.Info($"Logged off context ID {OaContextId}");
            }
            catch (Exception ex)
            {
                log.Warn($"Error logging off context ID {OaContextId}", ex);
            }
            SessionToken = null;
        }

        /// <summary>
        /// Reads the password policy (GET settings/password_policy).
        /// </summary>
        public async Task<bool> IsPasswordExpirationPolicyEnabledAsync()
        {
            string json = await Get(OAUriConstants.GetFlurlUrl(OAUriConstants.PASSWORDPOLICY));
            var policy = JsonConvert.DeserializeObject<Lnl_PasswordPolicyResponse>(json);
            return policy.IsExpirationPolicyEnabled;
        }

        /// <summary>
        /// GET; returns the response body, or an empty string when the server answers 404.
        /// logConnectIfNull marks a call made while connecting: it goes out without a session
        /// token under the connect retry policy, and the connect is logged when no session exists.
        /// </summary>
        public async Task<string> Get(Url url, bool logConnectIfNull = false)
        {
            if (logConnectIfNull && string.IsNullOrEmpty(SessionToken))
            {
                log.Info($"Connecting context ID {OaContextId} to [{_apiAddress}]");
            }
            var policy = logConnectIfNull
                ? OpenAccessPolicies.GetConnectOpenAccessRetryPolicy(_policyConfig)
                : OpenAccessPolicies.GetDefaultOpenAccessRetryPolicy(_policyConfig);
            try
            {
                return await policy.ExecuteAsync(async () =>
                {
                    var request = await CreateRequest(url, !logConnectIfNull);
                    return await request.GetStringAsync();
                });
            }
            catch (FlurlHttpException fex) when (fex.StatusCode == 404)
            {
                log.Debug($"GET [{url}] found no object: {await fex.GetResponseStringAsync()}");
                return string.Empty;
            }
            catch (FlurlHttpException fex)
            {
                throw await ToPacsException(fex, "GET", url);
            }
        }

        /// <summary>
        /// Sends the JSON body with the given verb (POST or PUT) and returns the response body.
        /// With useRetryPolicy false the call is sent once.
        /// </summary>
        public Task<string> Post(Url url, string verb, string json, bool useRetryPolicy = true)
        {
            return Send(url, new HttpMethod(verb), json, useRetryPolicy);
        }

        public Task<string> Put(Url url, string json)
        {
            return Send(url, HttpMethod.Put, json, true);
        }

        /// <summary>
        /// DELETE, with the JSON body when one is given.
        /// </summary>
        public Task<string> Delete(Url url, string json)
        {
            return Send(url, HttpMethod.Delete, json, true);
        }

        private Task<string> Delete(Url url, string json, bool useRetryPolicy)
        {
            return Send(url, HttpMethod.Delete, json, useRetryPolicy);
        }

        private async Task<string> Send(Url url, HttpMethod verb, string json, bool useRetryPolicy)
        {
            Func<Task<IFlurlResponse>> call = async () =>
            {
                var request = await CreateRequest(url, true);
                var content = string.IsNullOrEmpty(json) ? null : new CapturedJsonContent(json);
                return await request.SendAsync(verb, content);
            };

            try
            {
                var response = useRetryPolicy
                    ? await OpenAccessPolicies.GetDefaultOpenAccessPostRetryPolicy(_policyConfig).ExecuteAsync(call)
                    : await call();
                return await response.GetStringAsync();
            }
            catch (FlurlHttpException fex)
            {
                throw await ToPacsException(fex, verb.Method, url);
            }
        }

        /// <summary>
        /// Builds the request: a relative URL is put under the API address, and the headers and
        /// the version parameter are added.
        /// </summary>
        private async Task<IFlurlRequest> CreateRequest(Url url, bool withSession)
        {
            string fullUrl = url.IsRelative ? Url.Combine(_apiAddress, url.ToString()) : url.ToString();
            var request = new FlurlRequest(fullUrl);
            request.SetQueryParamIfEmpty("version", API_VERSION);
            request.WithHeader(APPLICATION_ID_HEADER, _applicationId);
            if (withSession && !string.IsNullOrEmpty(SessionToken))
            {
                request.WithHeader(SESSION_TOKEN_HEADER, SessionToken);
            }
            if (_gatewayAuthProvider != null)
            {
                await request.WithAuthenticationHeaders(_gatewayAuthProvider);
            }
            return request;
        }

        /// <summary>
        /// Turns a failed call into a PacsException whose message names the server's error code
        /// and message.
        /// </summary>
        private static async Task<Exception> ToPacsException(FlurlHttpException fex, string verb, Url url)
        {
            string body = await fex.GetResponseStringAsync();
            string code = null;
            string message = body;
            try
            {
                var error = JObject.Parse(body)["error"];
                code = (string)error?["code"];
                message = (string)error?["message"] ?? body;
            }
            catch (Exception)
            {
                // Not a JSON error body: the raw body is reported.
            }

            string text = $"OpenAccess {verb} [{new Url(url.ToString()).Path}] failed ({fex.StatusCode?.ToString() ?? fex.Message}): [{code}] {message}";
            log.Error(text);

            if (code == "openaccess.general.objectalreadyexists" || fex.StatusCode == 409)
            {
                return new PacsObjectAlreadyExistsException(text, fex);
            }
            if (code == "openaccess.general.objectnotfound" || fex.StatusCode == 404)
            {
                return new PacsObjectDoesNotExistException(text, fex);
            }
            return new PacsException(text, fex);
        }
    }
}
