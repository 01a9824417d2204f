/*
 * Keeps a session with a remote web service and makes its HTTP calls through Flurl. Login posts
 * the LoginRequest built in the constructor, stores the returned SessionId and SessionToken, and
 * starts a System.Timers timer whose handler posts a keepalive and logs in again when the
 * keepalive fails. The read, write and delete methods send SessionId as a session-id header and
 * SessionToken as a token query parameter. On a first 401 they call Login and repeat themselves
 * once with isRetry set, and error responses are generally rethrown as Exceptions whose message is
 * the server's error body. GetLoggedUrl, RemoveTokenFromException and MaskSensitiveJsonFields keep
 * the token, and values named in _sensitivePropertyNames, out of several log lines, while Logout
 * clears the session and stops the timer.
 */
using GardaVia.Attributes;
using GardaVia.Logging;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Flurl.Http.Content;
using log4net;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using NullValueHandling = Flurl.NullValueHandling;

namespace GardaVia.CCure
{
    internal class CCureWebClient
    {
        /// <summary>
        /// One logger for every instance, named after this class through the declaring type of the
        /// current method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Ends with "/" after the constructor runs, so appended path segments join without a
        /// missing separator. It is set only there.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Session id from the last successful Login, sent as the session-id header on later
        /// requests. It is null before the first Login, and becomes an empty string when a
        /// keepalive fails or Logout succeeds.
        /// </summary>
        internal string SessionId
        {
            get; set;
        }
        /// <summary>
        /// Token from the last successful Login, sent as the token query parameter. GetLoggedUrl
        /// and RemoveTokenFromException keep it out of logs by dropping that parameter from URLs.
        /// </summary>
        internal string SessionToken
        {
            get; set;
        }

        /// <summary>
        /// The constructor reads this, and so does each Login when it resets the timer interval, so
        /// a value changed after construction takes effect at the next Login. The constructor
        /// argument always replaces the default 15.
        /// </summary>
        internal int KeepAliveIntervalMinutes
        {
            get; set;
        } = 15;
        /// <summary>
        /// Built once in the constructor and posted unchanged by every Login, so later changes to
        /// Username, Password or ClientName do not alter what Login sends.
        /// </summary>
        private LoginRequest LoginRequest { get; set; }
        /// <summary>
        /// In this class it is read only by the debug message in Login.
        /// </summary>
        internal string Username { get; set; }

        internal string Password
        {
            private get; set;
        }
        internal string ClientName { get; set; }

        /// <summary>
        /// Created disabled in the constructor. Login enables it, while a failed keepalive, the
        /// timer handler and Logout disable it. AutoReset keeps it firing every interval until it
        /// is disabled.
        /// </summary>
        private Timer _keepAliveTimer;
        /// <summary>
        /// Property names whose values are masked in logs, compared without case. Only MaskToken,
        /// Post&lt;T&gt;(inObj), Post&lt;T&gt;(fieldValues) and Put&lt;T&gt; read this list.
        /// </summary>
        internal string[] _sensitivePropertyNames = { "DecodedPIN" };


        /// <summary>
        /// Only prepares state and sends no request, so a session exists only after Login. Throws
        /// FileNotFoundException when a certificate path is given but no file exists there.
        /// </summary>
        public CCureWebClient(string baseUrl, string username, string password, string appId, Version version, string clientName, string certFullPath, int keepAliveInterval)
        {
            _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";

            // The password goes through StringCipher.TryToDecrypt before it is stored in the
            // request. A null version throws here, because ToString is called on it.
            LoginRequest = new LoginRequest { UserName = username, Password = StringCipher.TryToDecrypt(password), ClientName = clientName, ClientID = appId, ClientVersion = version.ToString() };

            
            // The comparison is exact and case-sensitive, so only the value "true" takes this
            // branch; "True" or "1" falls through to the certificate or default branch. The
            // environment variable wins over a given certificate path.
            if (Environment.GetEnvironmentVariable("DisableSSLVerification") == "true")
            {
                log.Warn("Disabling SSL Verification due to environment variable [DisableSSLVerification] = [true]. This is not recommended for production environments.");
                // ConfigureClient attaches the factory to the client Flurl uses for this base URL,
                // and every request this class builds starts from _baseUrl.
                FlurlHttp.ConfigureClient(_baseUrl, cli => cli.Settings.HttpClientFactory = new UntrustedCertHttpClientFactory());
            }
            else if(!string.IsNullOrEmpty(certFullPath))
            {
                // We have an explicit certificate, validate based on that
                if(!System.IO.File.Exists(certFullPath))
                {
                    // The check runs before any client is configured, so a wrong path makes
                    // construction fail rather than the first request.
                    throw new System.IO.FileNotFoundException("Certificate file not found at [" + certFullPath + "]");
                }

                log.Info("Using certificate for SSL validation at [" + certFullPath + "]");
                FlurlHttp.ConfigureClient(_baseUrl, cli => cli.Settings.HttpClientFactory = new TrustedRootCertClientFactory(certFullPath));
            }
            else
            {
                // No factory is set here, so Flurl's default HTTP handling applies to this base
                // URL.
                log.Info("Using default certificate validation (Windows).");
            }

            // Must be positive. Below it is converted to milliseconds, and System.Timers.Timer
            // rejects an Interval of zero or less with an ArgumentException.
            KeepAliveIntervalMinutes = keepAliveInterval;

            _keepAliveTimer = new System.Timers.Timer();
            // Example: 15 minutes gives an Interval of 900000 milliseconds.
            _keepAliveTimer.Interval = TimeSpan.FromMinutes(KeepAliveIntervalMinutes).TotalMilliseconds;
            _keepAliveTimer.Elapsed += KeepAliveTimer_Elapsed;
            _keepAliveTimer.AutoReset = true;
            // Stays off until Login succeeds, so no keepalive is sent without a session.
            _keepAliveTimer.Enabled = false;
            log.Info(string.Format("CCureWebClient created for {0} at {1}. KeepAlive Interval: [{2}] minutes", username, _baseUrl, KeepAliveIntervalMinutes));
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the interval passes. It is async void, so an
        /// exception thrown by TestKeepAlive or Login here is caught and logged, as no caller could
        /// observe it. When the keepalive fails, the session is cleared and a fresh Login restarts
        /// the timer.
        /// </summary>
        private async void KeepAliveTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            try
            {
                // TestKeepAlive clears the session and stops the timer itself before it returns
                // false, so the lines below repeat that state before logging in.
                bool isKeptAlive = await TestKeepAlive();
                if (!isKeptAlive)
                {
                    // Keeps the timer off while Login awaits the server, so another tick cannot
                    // start a second login at the same time. Login turns the timer back on once it
                    // succeeds.
                    _keepAliveTimer.Enabled = false;
                    SessionId = "";
                    SessionToken = "";
                    await Login();
                }
            }
            catch (Exception ex)
            {
                // When Login throws here the timer stays off, as set above, so ticks stop until a
                // later Login succeeds. An exception from the version request inside TestKeepAlive
                // leaves the timer running.
                log.Error("KeepAlive failed.", ex);
            }
        }
        /// <summary>
        /// Sets headers on a WebClient according to whether uri names the Login endpoint. Example:
        /// "Authenticate/Login" gets a form-encoded content type and no session-id, while
        /// "Objects/Persist" gets JSON content type and accept headers plus the current SessionId.
        /// The match is a case-sensitive substring test, so "login" takes the JSON branch.
        /// </summary>
        private void SetClientHeadersAndAuthentication(WebClient client, string uri = "")
        {
            // Always add credentials
            client.UseDefaultCredentials = true;

            if (!uri.Contains("Login"))
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Accept] = "application/json";

                client.Headers["session-id"] = SessionId;
            }
            else
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Headers[HttpRequestHeader.Accept] = "application/json, text/javascript";
            }


        }

        /// <summary>
        /// Checks the server version, then posts a keepalive with the current session. Returns true
        /// only when that post succeeds. On every false path it stops the timer and sets SessionId
        /// and SessionToken to empty strings, which leads KeepAliveTimer_Elapsed to log in again.
        /// </summary>
        internal async Task<bool> TestKeepAlive()
        {
            // The version request goes through Get<T>, so a 401 here triggers a Login and one
            // retry before the keepalive itself runs.
            var ccureVersion = await Get<CCureVersion>();
            // Throws if WebServiceVersion is null or is not a dotted number, for example "2.90" or
            // "3.0.1". That call runs outside the try below, so such a failure goes up to the
            // caller, or to the timer handler, which logs it.
            var version = new Version(ccureVersion.WebServiceVersion);
            // On a server older than CcureConstants.minKeepAliveWebServiceVersion every tick ends
            // here, and the timer handler then logs in again. The session is therefore renewed by
            // a fresh Login each interval instead of by a keepalive.
            if (version < CcureConstants.minKeepAliveWebServiceVersion)
            {
                log.Debug(string.Format("CCure version is {0}. KeepAlive not supported prior to {1}.", ccureVersion.WebServiceVersion, CcureConstants.minKeepAliveWebServiceVersion));
                _keepAliveTimer.Enabled = false;
                SessionId = "";
                SessionToken = "";
                return false;
            }

            // Stops here only when both values are empty. A session with just one of them set
            // still tries the keepalive.
            if (string.IsNullOrEmpty(SessionId) && string.IsNullOrEmpty(SessionToken))
            {
                _keepAliveTimer.Enabled = false;
                SessionId = "";
                SessionToken = "";
                return false;
            }

            try
            {

                var req = _baseUrl.AppendPathSegments("v2", "session", "keepalive")
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Remove);

                var sw = new Stopwatch();
                var reqID = Guid.NewGuid().ToString();

                // GetLoggedUrl drops the token before the URL is logged. reqID only links this
                // line to the response line below.
                log.Debug(string.Format("Running KeepAlive request {0} to {1}", reqID, GetLoggedUrl(req.Url)));
                sw.Start();
                // The body is an empty string serialized as JSON. A non-success status, or a call
                // that fails, throws into the catch below.
                var resp = await req.PostJsonAsync(string.Empty);
                
                sw.Stop();
                var duration = sw.Elapsed;

                // Read only for the trace log; the content does not affect the result.
                var respString = await resp.GetStringAsync();

                log.Debug(string.Format("KeepAlive response received for request {0} [{1}]. Next keepalive in {2} minutes.", reqID, duration, KeepAliveIntervalMinutes));
                log.Trace("KeepAlive response: [" + respString + "]");

                return true;


            }
            catch (Exception ex)
            {
                // Every exception from the request, whatever its status, ends in the clearing
                // steps below instead of propagating.
                log.Info("Failed to keep alive.  Attempting to log in again.");

            }
            _keepAliveTimer.Enabled = false;
            SessionId = "";
            SessionToken = "";
            return false;
        }


        /// <summary>
        /// Posts LoginRequest, stores the returned SessionId and Token, and starts the keepalive
        /// timer. A successful call always returns true. Every failure throws, so callers that test
        /// the result never see false. isAutoLogin only stops the console message for an error
        /// status from the server.
        /// </summary>
        internal async Task<bool> Login(bool isAutoLogin = false)
        {
            // Login goes to Authenticate/Login without a session-id header or token parameter,
            // since no session exists yet.
            var req = _baseUrl.AppendPathSegments("Authenticate", "Login", "");
            var response = string.Empty;


            log.Debug(string.Format("Making Login request to {0} for user {1}", GetLoggedUrl(req), Username));

            try
            {
                // LoginRequest is sent as a JSON body. ReceiveString reads the reply as text, so
                // the HTML check below can run before any JSON parsing.
                var responseString = await req.PostJsonAsync(LoginRequest)
                    .ReceiveString();

                // An error status would already have thrown, so this sees only success replies. An
                // HTML sign-in page is turned into an exception that names the URL tried, instead
                // of a JSON parse error.
                if (responseString.Contains("<title>Log On</title>"))
                {
                    throw new Exception("URL is invalid.  Login page detected. Tried [" + req.ToUri() + "]");
                }
                response = responseString;
                // A body that is not JSON throws a JsonException here, and that exception leaves
                // through the last catch below, as does any failure to read SessionId from the
                // result.
                var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(response);
                SessionId = loginResponse.SessionId;
                SessionToken = loginResponse.Token;
                log.Trace("Login response received.");

                // Setting Interval picks up any change to KeepAliveIntervalMinutes. Setting
                // Interval and Enabled restarts the count, so the next keepalive comes a full
                // interval after this login.
                _keepAliveTimer.AutoReset = true;
                _keepAliveTimer.Interval = TimeSpan.FromMinutes(KeepAliveIntervalMinutes).TotalMilliseconds;
                _keepAliveTimer.Enabled = true;
                log.Info("KeepAlive timer started.");

                return true;

            }
            catch (Exception ex) when (GetHttpError(ex) != null)
            {
                // Takes only HTTP error responses, as found by GetHttpError; every other failure
                // goes to the next catch.
                log.Error("Error received in web request.", ex);
                var fex = GetHttpError(ex);

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                // The server's error body becomes the message of the exception thrown below, with
                // the Flurl exception kept as its inner exception.
                var respStr = await fex.GetResponseStringAsync();

                log.Error("Error received from CCure: " + respStr);

                if (!isAutoLogin) // Don't log AutoLogin failures
                {
                    Console.WriteLine("Login failure for CCURE API. URL: [" + GetLoggedUrl(req) + "] error message: [" + respStr + "]");
                }
                throw new Exception(respStr, fex);
            }
            catch (Exception ex)
            {
                // Failures without a status land here, such as a timeout, a call that got no
                // response, the login-page check or a parse error. Only Flurl exceptions carry a
                // URL message to clean before the rethrow.
                if (ex is Flurl.Http.FlurlHttpException flurlEx)
                {
                    RemoveTokenFromException(flurlEx);
                }

                throw ex;
            }

        }

        /// <summary>
        /// Returns true without a request when there is no session. Otherwise the session values
        /// are cleared on both "logged out" answers and on an unrecognised answer. A 401 counts as
        /// already logged out and keeps the values. The finally
        /// block stops the keepalive timer on every path that reaches the request, including
        /// exceptions.
        /// </summary>
        internal async Task<bool> Logout()
        {
            if (string.IsNullOrEmpty(SessionToken) && string.IsNullOrEmpty(SessionId))
            {
                log.Debug("No session to logout.");

                return true;
            }
            // Sends the session values both as the header and as the token query parameter, as
            // every other request does.
            var req = _baseUrl.AppendPathSegments("Authenticate", "Logout")
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Remove);


            try
            {

                var responseString = await req.PostJsonAsync(string.Empty)
                        .ReceiveString();

                    log.Debug("Logout Response: " + responseString);
                // A reply containing "Session logged out", in any letter case, counts as success.
                // It is checked before JSON parsing because such a reply may be plain text.
                if (responseString.Contains("Session logged out", StringComparison.InvariantCultureIgnoreCase))
                {
                    log.Debug("Logged out successfully");
                    SessionId = string.Empty;
                    SessionToken = string.Empty;
                    return true;
                }
                // A body that is neither that text nor valid JSON throws a JsonException here. The
                // exception passes through the finally block, which stops the timer, and
                // propagates with the session values left in place.
                var response = JsonConvert.DeserializeObject<LogoutResponse>(responseString);
                if (response.Response == "Success")
                {
                    log.Debug("Logged out successfully");
                    SessionId = string.Empty;
                    SessionToken = string.Empty;
                    return true;
                }
                log.Warn("Logout failed.");
                SessionId = string.Empty;
                SessionToken = string.Empty;
                return false;

            }
            catch (Exception ex) when (GetHttpError(ex)?.StatusCode == (int)HttpStatusCode.Unauthorized)
            {
                // GetHttpError returns null for failures without a response, so the ?. makes the
                // filter false and those exceptions propagate.
                log.Debug("Unauthorized on logout - not logged in.");
                return true;
            }
            finally
            {
                if (_keepAliveTimer != null)
                {
                    _keepAliveTimer.Enabled = false;
                    log.Info("KeepAlive timer stopped.");
                }
            }

        }


        /// <summary>
        /// Fetches the endpoint named by the RestApiCommand attribute on T and deserializes the
        /// JSON reply into T. A 401 on the first attempt leads to one Login and one retry with
        /// isRetry set, so the recursion ends after a single repeat. Any other HTTP error is thrown
        /// with the server's error body as its message.
        /// </summary>
        internal async Task<T> Get<T>(bool isRetry = false)
        {
            // The empty branch only binds commandAttribute. Because the else branch throws, the
            // pattern variable is definitely assigned and in scope for the code below.
            if (RestApiCommandAttribute.GetAttribute(typeof(T)) is RestApiCommandAttribute commandAttribute)
            {
            }
            else
            {
                throw new InvalidOperationException("Cannot use Get<T> without a RestApiCommand Attribute on T (type " + typeof(T).Name + ".");
            }

            // Remove drops a token parameter when SessionToken is null. On a freshly built URL
            // this has the same effect as Ignore, which other methods use.
            var req = _baseUrl.AppendPathSegment(commandAttribute.BaseUrl)
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Remove);

            string response;
            try
            {
                var reqID = Guid.NewGuid().ToString();
                log.Debug(string.Format("Making request {0} to {1}", reqID, GetLoggedUrl(req.Url)));
                var timer = new Stopwatch();
                timer.Start();
                response = await req.GetStringAsync();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));

                // The masking parses and rewrites the whole response, so it runs only when the
                // Trace level is enabled.
                if (log.Logger.IsEnabledFor(log4net.Core.Level.Trace))
                {
                    log.TraceFormat("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), MaskSensitiveJsonFields(response));
                }


            }
            catch (Exception ex) when (GetHttpError(ex) != null)
            {
                log.Error("Error received in web request.", ex);
                var fex = GetHttpError(ex);

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                var respStr = await fex.GetResponseStringAsync();

                log.Error("Error received from CCure: " + respStr);

                // Call.Response is present here, because GetHttpError returns only exceptions that
                // carry a status code.
                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    log.Info("Error received was Unauthorized. Will try to login then try again.");
                    // Login throws when it fails, so a failed login leaves this method with the
                    // exception from Login rather than reaching the throw below.
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        log.Info("Login successful after unauthorized request. Will try request again.");
                        // The retry builds its request again, so it picks up the SessionId and
                        // SessionToken that Login just stored.
                        return await Get<T>(true);
                    }
                    throw;
                }
                else
                {
                    // Every error other than a first 401, including a 401 on the retry, surfaces
                    // as an Exception whose message is the server's error body.
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }

            // Try to deserialize
            return JsonConvert.DeserializeObject<T>(response);

        }

        /// <summary>
        /// Uses the same request, retry and error flow as Get&lt;T&gt;, but the URL comes from
        /// CCureQueryOptions.GetUrlFromQueryOptions and the raw response string is returned without
        /// deserializing.
        /// </summary>
        internal async Task<string> Get(CCureQueryOptions queryOptions, bool isRetry = false)
        {
            // Ignore, unlike Remove, leaves alone any token parameter that the built URL already
            // has when SessionToken is null.
            var req = CCureQueryOptions.GetUrlFromQueryOptions(_baseUrl, queryOptions)
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Ignore);

            try
            {
                var reqID = Guid.NewGuid().ToString();
                log.Debug(string.Format("Making request {0} to {1}", reqID, GetLoggedUrl(req.Url)));
                var timer = new Stopwatch();
                timer.Start();
                var response = await req.GetStringAsync();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                // MaskSensitiveJsonFields returns a body that is not JSON unchanged, so such
                // responses are traced as received.
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), MaskSensitiveJsonFields(response)));

                return response;

            }
            catch (Exception ex) when (GetHttpError(ex) != null)
            {
                log.Error("Error received in web request.", ex);
                var fex = GetHttpError(ex);

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                var respStr = await fex.GetResponseStringAsync();

                log.Error("Error received from CCure: " + respStr);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    log.Info("Error received was Unauthorized. Will try to login then try again.");
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        log.Info("Login successful after unauthorized request. Will try request again.");
                        // The retry passes isRetry = true, so a second 401 falls to the else
                        // branch and is thrown.
                        return await Get(queryOptions, true);
                    }
                    throw;
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }
        }

        /// <summary>
        /// Posts inObj's form data (GetFormData) to the endpoint its RestApiCommand names, with its
        /// GetQueryParams in the query (Objects/Persist when it names none), and returns true on
        /// any success status. A 401 leads to one Login and a retry with isRetry = true; a 401 on
        /// the retry is thrown.
        /// </summary>
        internal async Task<bool> Post<T>(T inObj, bool isRetry = false) where T : ICCurePostableObject
        {
            // Example: a T whose RestApiCommand has BaseUrl "Foo/Bar" posts to the base URL plus
            // "Foo/Bar", while a T without the attribute posts to "Objects/Persist". The object's
            // own query parameters are set before the token.
            var req = _baseUrl.AppendPathSegment(RestApiCommandAttribute.GetAttribute(typeof(T))?.BaseUrl ?? "Objects/Persist")
                    .SetQueryParams(inObj.GetQueryParams())
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Ignore);

            var poco = inObj.GetPropertyValuePairs();

            // These name/value pairs are only for the debug log. Values named in
            // _sensitivePropertyNames are masked there, but the form data sent below is not masked.
            // A null value is logged, and sent, as an empty string.
            var fieldValues = poco.PropertyValProperties
                    .Select(p => new KeyValuePair<string, string>(p.GetPropertyName(), p.GetValue(inObj).ToString()))
                    .ToList();

            try
            {

                var reqID = Guid.NewGuid().ToString();
                var timer = new Stopwatch();

                // A value is replaced by five asterisks when its key matches an entry in
                // _sensitivePropertyNames, ignoring case; keys are left visible.
                log.Debug(string.Format("Calling POST to {0} with {1}", GetLoggedUrl(req.Url), string.Join("~", fieldValues.Select(f => "[" + f.Key + "] = [" + (_sensitivePropertyNames.Contains(f.Key, StringComparer.OrdinalIgnoreCase) ? "*****" : f.Value) + "]"))));
                timer.Start();
                // The sent body comes from GetFormData, not from fieldValues, so what is sent and
                // what is logged come from two separate calls on inObj.
                var respString = await req.PostAsync(new FormUrlEncodedContent(inObj.GetFormData())).ReceiveString();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), respString));

                // Any success status returns true; the response body is only traced.
                return true;

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                // Catch clauses are tried in order, so a first 401 is handled here before the
                // general Flurl catch below wraps other errors.
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                // Login throws rather than returning false, so a failed login leaves through this
                // call with the exception from Login.
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    try
                    {
                        // Exceptions from the retry pass up unchanged through this try.
                        return await Post<T>(inObj, true);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);
            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                // Every other Flurl error, a 401 on the retry included, becomes an Exception whose
                // message is the server's error body.
                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                // Takes exceptions that wrap a Flurl exception of exactly that type. Subclasses
                // such as the timeout exception do not match and propagate unchanged.
                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                // Applies the same 401 rule as the first catch, this time to the wrapped
                // exception.
                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await Post<T>(inObj, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }
        }


        // Allows using an object and posting with the json notation instead of form url-encoded. Needed since we switched to CcureTypeAttribute from using inheritance 
        internal async Task<bool> PostWithJson<T>(T inObj, bool isRetry = false) where T : ICCurePostableObject
        {
            // A request class names its own endpoint and query; a CCureType object goes to Objects/Persist.
            var commandAttribute = RestApiCommandAttribute.GetAttribute(typeof(T));
            // Unlike Post<T>, this sends a JSON body and sets explicit content-type and accept
            // headers.
            var req = _baseUrl.AppendPathSegment(commandAttribute?.BaseUrl ?? "Objects/Persist")
                    .SetQueryParams(inObj.GetQueryParams())
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Ignore)
                    .WithHeader("content-type", "application/json")
                    .WithHeader("accept", "application/json");

            // If we got here with an unsupported object then could be logic error
            var attrib = CCureTypeAttribute.GetAttribute(typeof(T));
            // Either attribute is enough. A type with neither is rejected here, before any request
            // is sent.
            if (attrib == null && commandAttribute == null)
            {
                throw new InvalidOperationException("Cannot post an object without a CCureType or RestApiCommand Attribute. Type: " + typeof(T).Name);
            }


            // Add attribs to poco
            var poco = inObj.GetPropertyValuePairs();
            // Persist needs the server type name; without it the object's kind cannot be resolved
            // from the JSON. Request classes have none and send only their fields.
            poco.TypeName = attrib?.Name;

            try
            {

                var reqID = Guid.NewGuid().ToString();
                var timer = new Stopwatch();

                // The log serializes poco as PocoFlurlObject with default settings and passes it
                // through MaskSensitiveJsonFields, so sensitive names are masked at any depth of
                // the logged JSON. The body sent below is not masked.
                log.Debug(string.Format("Calling POST to {0} with {1}", GetLoggedUrl(req.Url), MaskSensitiveJsonFields(JsonConvert.SerializeObject(poco, typeof(PocoFlurlObject), Formatting.None, new JsonSerializerSettings()))));
                timer.Start();
                var respString = await req.PostJsonAsync(poco).ReceiveString();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), respString));


                // Only the success status matters; the server's reply is traced and then
                // discarded.
                return true;

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                // Error handling mirrors Post<T>: one Login and one retry on a first 401, then
                // wrapping with the server's error body.
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    try
                    {
                        return await PostWithJson(inObj, true);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);
            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await PostWithJson(inObj, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }
        }


        /// <summary>
        /// Turns form pairs into an indented JSON object. TryAdd keeps the first value for a
        /// repeated key, so ("PropertyNames[]","A") followed by ("PropertyNames[]","B") yields only
        /// "PropertyNames[]": "A". Key order in the output follows the dictionary's enumeration,
        /// not the list.
        /// </summary>
        private string ConvertFormDataToJson(List<KeyValuePair<string,string>> formData)
        {
            var dict = new ConcurrentDictionary<string, string>();
            formData.ForEach(keyvaluepair => dict.TryAdd(keyvaluepair.Key, keyvaluepair.Value));

            try
            {
                // A serialization error is wrapped in an exception with a fixed message, with the
                // original kept as its inner exception.
                return JsonConvert.SerializeObject(dict, Newtonsoft.Json.Formatting.Indented);
            }
            catch(Exception e)
            {
                throw new Exception("Error serializing Form Data!", e);
            }
        }

        // Same as PostWithJson, except this will return the result object as T (C-Cure will return the posted object typically with
        // recalculated attributes etc.), or, when T's RestApiCommand names a ReturnType, as a List of that type.
        public async Task<object> PostWithReturn<T>(T inObj, bool isRetry = false) where T : ICCurePostableObject
        {
            // A request class names its own endpoint and query; a CCureType object goes to Objects/Persist.
            var commandAttribute = RestApiCommandAttribute.GetAttribute(typeof(T));
            // Built exactly as in PostWithJson; only the handling of the reply differs.
            var req = _baseUrl.AppendPathSegment(commandAttribute?.BaseUrl ?? "Objects/Persist")
                    .SetQueryParams(inObj.GetQueryParams())
                    .WithHeader("session-id", SessionId)
                    .SetQueryParam("token", SessionToken, NullValueHandling.Ignore)
                    .WithHeader("content-type", "application/json")
                    .WithHeader("accept", "application/json");

            // If we got here with an unsupported object then could be logic error
            var attrib = CCureTypeAttribute.GetAttribute(typeof(T));
            if (attrib == null && commandAttribute == null)
            {
                throw new InvalidOperationException("Cannot post an object without a CCureType or RestApiCommand Attribute. Type: " + typeof(T).Name);
            }

            // Add attribs to poco
            var poco = inObj.GetPropertyValuePairs();
            poco.TypeName = attrib?.Name;

            try
            {

                var reqID = Guid.NewGuid().ToString();
                var timer = new Stopwatch();

                log.Debug(string.Format("Calling POST to {0} with {1}", GetLoggedUrl(req.Url), MaskSensitiveJsonFields(JsonConvert.SerializeObject(poco, typeof(PocoFlurlObject), Formatting.None, new JsonSerializerSettings()))));
                timer.Start();
                var response = await req.PostJsonAsync(poco);
                var respString = await response.GetStringAsync();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), respString));

                // Example: if the RestApiCommand on T names ReturnType Foo, the body is converted
                // to List<Foo>. With no ReturnType, or no RestApiCommand at all, it is converted
                // to T. The result is typed as object, so callers must cast it.
                return GenericClassConverter.ConvertJsonToClass(commandAttribute?.ReturnType != null ? typeof(List<>).MakeGenericType(commandAttribute.ReturnType) : typeof(T), respString);

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                // Error handling mirrors PostWithJson, and the retry returns the object converted
                // from the second attempt.
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    try
                    {
                        return await PostWithReturn(inObj, true);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);
            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await PostWithReturn(inObj, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                
            }
        }

        /// <summary>
        /// Creates an object through form-encoded fields and returns the new ObjectID parsed from
        /// the text response. A 401 is retried once after a Login, as in Post.
        /// </summary>
        internal async Task<int> Post<T>(List<KeyValuePair<string, string>> fieldValues, bool isRetry = false)
        {
            // Find the attribute or throw
            if (CCureTypeAttribute.GetAttribute(typeof(T)) is CCureTypeAttribute attrib)
            {
            }
            else
            {
                // T must carry a CCureType attribute, whose Name is sent as the Type field. This
                // overload never uses a RestApiCommand endpoint.
                throw new InvalidOperationException("Cannot create instance of an object without a CCureType Attribute. Type: " + typeof(T).Name);
            }
            
            // Build objectType 
            var req = _baseUrl
                .AppendPathSegment("Objects/Persist")
                .SetQueryParam("token", SessionToken, NullValueHandling.Remove)
                .WithHeader("session-id", SessionId);

            string response = string.Empty;

            // add type name
            var formData = new List<KeyValuePair<string, string>>();
            // Form layout: Type first, then every PropertyNames[] in order, then every
            // PropertyValues[] in the same order. With [("FirstName","Ann"),("LastName","Lee")]
            // the fields are Type, FirstName, LastName, Ann, Lee, and the server pairs the n-th
            // name with the n-th value.
            formData.Add(new KeyValuePair<string, string>("Type", attrib.Name));

            // Add the property Names followed by their matching values
            foreach (var kvp in fieldValues)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyNames[]", kvp.Key));
            }

            // Copied after the names are added, so the log shows the type and every name unmasked,
            // and only the values appended below can be masked.
            var fieldValuesInLog = new List<KeyValuePair<string, string>>(formData); // copy for logging
            
            foreach (var kvp in fieldValues)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyValues[]", kvp.Value));
                // A value is masked when its own key, compared without case, is in
                // _sensitivePropertyNames; the matching name entry stays visible.
                fieldValuesInLog.Add(new KeyValuePair<string, string>("PropertyValues[]", _sensitivePropertyNames.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase) ? "*****" : kvp.Value)); // also mask the sensitive info if it is sensitive
            }


            var reqID = Guid.NewGuid().ToString();
            var timer = new Stopwatch();   
            
            try
            {
                log.Debug(string.Format("Calling POST to {0} with both {1}", GetLoggedUrl(req.Url), string.Join("~", fieldValuesInLog.Select(f => "[" + f.Key + "] = [" + f.Value + "]"))));
                timer.Start();
                response = await req.PostAsync(new FormUrlEncodedContent(formData))
                    .ReceiveString();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), response));
                // Matches a run of word characters, spaces, dots, colons or pipe signs followed by
                // digits in single quotes, and captures the digits. Example: "Persist Object
                // succeeded.The objectID of the parent is: '5005'" gives group 1 "5005".
                var regexObjId = new System.Text.RegularExpressions.Regex(@"[\w|\s|\.|\:]+\'(\d+)\'");

                // A body without a quoted number, such as an error text sent with a success
                // status, is thrown with the full body. That exception has no inner exception, so
                // none of the catches below take it.
                if(!regexObjId.IsMatch(response))
                {
                    throw new Exception("Unexpected response from CCURE: [" + response + "]. Expecting response in the form [\"Persist Object succeeded.The objectID of the parent is: '5005'\"]. Cannot parse ObjectID for new object.");
                }
                var objectId = regexObjId.Match(response).Groups[1].Value;

                // TryParse fails on digit runs beyond the Int32 range, such as '3000000000', and
                // that value is then thrown as an unexpected ID.
                if (int.TryParse(objectId, out int newObjId))
                {
                    log.Debug(string.Format("Added new object of type [{0}] with new ID [{1}]", attrib.Name, newObjId));
                    return newObjId;
                }
                throw new Exception("Unexpected value as object ID. Expected Int32, got [" + objectId + "]");

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    // Repeats with isRetry set, so a 401 on this second attempt goes to the
                    // general Flurl catch and is thrown.
                    return await Post<T>(fieldValues, true);
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);


            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;
                
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await Post<T>(fieldValues, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }
        }

        /// <summary>
        /// Updates objId with form-encoded name/value pairs in the same positional layout as
        /// Post&lt;T&gt;(fieldValues). The key "PASSWORD" and the names in _sensitivePropertyNames
        /// are masked in the log. Any success status returns true without checking the body.
        /// </summary>
        internal async Task<bool> Put<T>(long objId, List<KeyValuePair<string, string>> fieldValues, bool isRetry = false) where T : CCureBaseObject
        {
            // Sends a POST, not a PUT, to Objects/Update, with the token in the query and the
            // session-id header.
            var req = _baseUrl
                .AppendPathSegment("Objects/Update")
                .SetQueryParam("token", SessionToken, NullValueHandling.Ignore)
                .WithHeader("session-id", SessionId);

            string response = string.Empty;

            var formData = new List<KeyValuePair<string, string>>();
            // ObjectID leads the form in place of the Type field used by Post<T>(fieldValues).
            // Example: objId 42 with [("FirstName","Ann")] sends ObjectID=42,
            // PropertyNames[]=FirstName, PropertyValues[]=Ann.
            formData.Add(new KeyValuePair<string, string>("ObjectID", objId.ToString()));
            // Add the property Names followed by their matching values
            foreach (var kvp in fieldValues)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyNames[]", kvp.Key));
            }

            var fieldValuesInLog = new List<KeyValuePair<string, string>>(formData); // copy for logging
            foreach (var kvp in fieldValues)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyValues[]", kvp.Value));
                // ToUpper uses the current culture, while the check against
                // _sensitivePropertyNames ignores case ordinally. So "password" and "Password" are
                // both masked.
                fieldValuesInLog.Add(new KeyValuePair<string, string>("PropertyValues[]", kvp.Key.ToUpper() == "PASSWORD" || _sensitivePropertyNames.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase) ? "*****" : kvp.Value)); // also mask password and sensitive info
            }


            var reqID = Guid.NewGuid().ToString();
            var timer = new Stopwatch();
            
            try
            {
                log.Debug(string.Format("Calling POST to {0} with both {1}", GetLoggedUrl(req.Url), string.Join("~", fieldValuesInLog.Select(f => "[" + f.Key + "] = [" + f.Value + "]"))));

                timer.Start();
                response = await req.PostAsync(new FormUrlEncodedContent(formData))
                    .ReceiveString();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), response));


                return true;

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                // Retry and wrapping follow Post<T>: on a first 401, one Login and one repeat with
                // isRetry set.
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    try
                    {
                        return await Put<T>(objId, fieldValues, true);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);


            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await Put<T>(objId, fieldValues, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }
        }




        /// <summary>
        /// Deletes one object by sending HTTP DELETE to Objects/Delete with the type name and id in
        /// the query. Example: a type whose CCureType Name is "Foo" with id 42 gives
        /// Objects/Delete?type=Foo&amp;id=42&amp;token=... It returns true on any success status
        /// without reading the body, and handles a 401 with one retry like the write methods.
        /// </summary>
        internal async Task<bool> Delete(Type objectType, long objectId, bool isRetry = false)
        {
            // As in Get<T>, the empty branch only binds attrib for the code below, and the else
            // branch rejects types without the attribute.
            if (CCureTypeAttribute.GetAttribute(objectType) is CCureTypeAttribute attrib)
            {
            }
            else
            {
                throw new InvalidOperationException("Cannot DELETE instance of an object without a CCureType Attribute. Type: " + objectType.Name);
            }
            var req = _baseUrl
                .AppendPathSegment("Objects/Delete")
                .SetQueryParam("type", attrib.Name)
                .SetQueryParam("id", objectId)
                .SetQueryParam("token", SessionToken, NullValueHandling.Remove)
                .WithHeader("session-id", SessionId);

            string response = string.Empty;

            var reqID = Guid.NewGuid().ToString();
            var timer = new Stopwatch();
            

            try
            {
                // The logged URL keeps type and id but not the token.
                log.Debug(string.Format("Calling Delete to {0}", GetLoggedUrl(req.Url)));

                timer.Start();
                response = await req.DeleteAsync()
                    .ReceiveString();
                timer.Stop();

                log.Debug(string.Format("Response recieved from request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), response));

                return true;

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    // The retry passes isRetry = true, so a second 401 is wrapped and thrown by
                    // the general Flurl catch.
                    return await Delete(objectType, objectId, true);
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);


            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await Delete(objectType, objectId, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }

        }

        /// <summary>
        /// Adds a child object of childType inside the parent object. The parent type is sent as
        /// T's CCureType name (the C# class name when T has none). Names and values must
        /// have equal counts because the server pairs them by position. All form fields, values
        /// included, are logged unmasked.
        /// </summary>
        internal async Task<bool> PersistToContainer<T>(long parentObjectId, Type childType, string[] childPropertyNames, string[] childPropertyValues, bool isRetry = false)
        {
            // The URL is built before validation, but an invalid child type or a count mismatch
            // still fails before anything is sent.
            var req = _baseUrl.AppendPathSegments("Objects", "PersistToContainer")
                .SetQueryParam("token", SessionToken, NullValueHandling.Ignore)
                .WithHeader("session-id", SessionId);

            var childAttribute = CCureTypeAttribute.GetAttribute(childType);
            if(childAttribute == null)
            {
                throw new Exception("Invalid child type passed to PersistToContainer. No CCureTypeAttribute found on type.");
            }

            // make sure we have equal amounts of child prop names and values.
            if(childPropertyNames.Count() != childPropertyValues.Count())
            {
                // Null arrays make Count() throw ArgumentNullException before this comparison can
                // run.
                throw new Exception("Must pass equal number of values for child names and values to PersistToContainer.");
            }

            // Build form body 
            var formData = new List<KeyValuePair<string, string>>();
            // Example: a T with CCureType Name "Foo" sends ParentObjectType=Foo, while a T without
            // the attribute sends its C# class name.
            formData.Add(new KeyValuePair<string, string>("ParentObjectType", CCureTypeAttribute.GetAttribute(typeof(T))?.Name ?? typeof(T).Name));
            formData.Add(new KeyValuePair<string, string>("ParentObjectId", parentObjectId.ToString()));
            formData.Add(new KeyValuePair<string, string>("ChildType", childAttribute.Name));
            // All names come first and then all values, in the same positional layout as
            // Post<T>(fieldValues), each array in its given order.
            foreach(var propName in childPropertyNames)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyNames[]", propName));
            }
            foreach(var propVal in childPropertyValues)
            {
                formData.Add(new KeyValuePair<string, string>("PropertyValues[]", propVal));
            }

            var reqID = Guid.NewGuid().ToString();
            var timer = new Stopwatch();



            try
            {
                log.Debug(string.Format("Calling POST to {0} with both {1}", GetLoggedUrl(req.Url), string.Join("~", formData.Select(f => "[" + f.Key + "] = [" + f.Value + "]"))));

                timer.Start();
                var response = await req.PostAsync(new FormUrlEncodedContent(formData))
                    .ReceiveString();
                log.Debug("PersistToContainer response: [" + response + "]");
                // A success status whose body contains "failed", in any letter case, becomes an
                // exception with the body as its message. That exception has no inner exception,
                // so it passes the catches below unchanged.
                if(response.Contains("failed", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(response);
                }
                // Reached only when the response passed the check above.
                timer.Stop();

                log.Debug(string.Format("Response recieved from PersistToContainer request {0}, url: [{1}], [{2}]", reqID, GetLoggedUrl(req.Url), timer.Elapsed));
                log.Trace(string.Format("Response from request {0} [{1}]: {2}", reqID, GetLoggedUrl(req.Url), response));


                return true;

            }
            catch (FlurlHttpException fhe) when (fhe.StatusCode == (int)HttpStatusCode.Unauthorized && !isRetry)
            {
                log.Info("Error received was Unauthorized. Will try to login then try again.");
                bool isLoggedIn = await Login();
                if (isLoggedIn)
                {
                    log.Info("Login successful after unauthorized request. Will try request again.");
                    try
                    {
                        return await PersistToContainer<T>(parentObjectId, childType, childPropertyNames, childPropertyValues, true);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                throw new Exception(await fhe.GetResponseStringAsync(), fhe);


            }
            catch (FlurlHttpException fex)
            {
                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);
                // Unlike the other write methods, this one logs the server's error body before
                // wrapping it.
                log.Error("FlurlHttpEXception: [" + await fex.GetResponseStringAsync() + "]", fex);
                throw new Exception(await fex.GetResponseStringAsync(), fex);
            }
            catch (Exception ex) when (ex.InnerException != null && ex.InnerException.GetType() == typeof(Flurl.Http.FlurlHttpException))
            {

                var fex = ex.InnerException as Flurl.Http.FlurlHttpException;

                // Strip the token from the exception message to prevent logging it (prevents token sniffing)
                RemoveTokenFromException(fex);

                if (fex.Call.Response.StatusCode == (int)HttpStatusCode.Unauthorized
                    && !isRetry)
                {
                    bool isLoggedIn = await Login();
                    if (isLoggedIn)
                    {
                        return await PersistToContainer<T>(parentObjectId, childType, childPropertyNames, childPropertyValues, true);
                    }
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }
                else
                {
                    throw new Exception(await fex.GetResponseStringAsync(), fex);
                }

            }
        }




        /// <summary>
        /// The FlurlHttpException for an error status, whether thrown directly (as an awaited call
        /// throws it) or wrapped in another exception; null for anything else, including a call that
        /// got no response, which is left to travel unchanged.
        /// </summary>
        private static Flurl.Http.FlurlHttpException GetHttpError(Exception ex)
        {
            // Looks at ex itself, then at one level of InnerException only. A Flurl exception
            // nested deeper is not found, while one wrapped directly, for example by an
            // AggregateException, is found.
            var fex = (ex as Flurl.Http.FlurlHttpException ?? ex.InnerException) as Flurl.Http.FlurlHttpException;
            // The exact-type check rejects subclasses such as FlurlHttpTimeoutException and
            // FlurlParsingException, and a null StatusCode means no response was received.
            return fex != null && fex.GetType() == typeof(Flurl.Http.FlurlHttpException) && fex.StatusCode != null ? fex : null;
        }

        private Url GetLoggedUrl(Url inUrl)
        {
            // Remove the token from the URL to get a url that can be logged
            var logUrl = new Url(inUrl);
            return logUrl.RemoveQueryParam("token");

        }

        private void RemoveTokenFromException(Flurl.Http.FlurlHttpException flurlHttpException)
        {
            // Matches text from "http" up to the next whitespace in the message. The first match
            // is cleaned by GetLoggedUrl and written in place of every match.
            System.Text.RegularExpressions.Regex urlRegex = new System.Text.RegularExpressions.Regex(@"http[^\s]+");
            if (urlRegex.IsMatch(flurlHttpException.Message))
            {
                var urlMatch = urlRegex.Match(flurlHttpException.Message);
                Url loggedUrl = GetLoggedUrl(new Url(urlMatch.Value));
                var repStr = urlRegex.Replace(flurlHttpException.Message, loggedUrl);

                // Exception.Message has no setter, so the new text is written through reflection.
                // GetField searches the runtime type of the exception; if no "_message" field is
                // found there, the ?. chain stops and the message stays as it was.
                flurlHttpException?.GetType()
                    ?.GetField("_message", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.SetValue(flurlHttpException, repStr); // This is needed to prevent logging session info (token)
            }
        }


        /// <summary>
        /// Masks sensitive fields in a JSON string.
        /// </summary>
        /// <param name="json">The JSON string to mask.</param>
        /// <returns>A JSON string with sensitive fields masked.</returns>
        public string MaskSensitiveJsonFields(string json)
        {
            // Null, empty or whitespace-only input is returned as given.
            if (string.IsNullOrWhiteSpace(json))
                return json;

            try
            {
                // JToken.Parse accepts any JSON value, so objects and arrays at the top level are
                // both masked, while a lone primitive passes through MaskToken unchanged.
                JToken token = JToken.Parse(json);
                MaskToken(token);
                // Serialized again without indentation, so a body with nothing masked can still
                // differ in whitespace from the input. Example: {"Name":"A","DecodedPIN":"1234"}
                // becomes {"Name":"A","DecodedPIN":"******"}.
                return token.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (JsonException)
            {
                // If parsing fails, return the original JSON
                return json;
            }
        }

        /// <summary>
        /// Walks the token tree depth first. A matching property value is replaced by six asterisks
        /// whatever its type, so a sensitive object or array is replaced whole and not walked;
        /// other values are walked in turn. Matches are found at any depth, as in
        /// {"Items":[{"DecodedPIN":"1"}]}.
        /// </summary>
        private void MaskToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var obj = (JObject)token;
                    // The loop runs over a list made from the properties, so replacing a value
                    // inside it does not disturb the enumeration.
                    foreach (var prop in obj.Properties().ToList())
                    {
                        if (_sensitivePropertyNames.Contains(prop.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            prop.Value = "******"; // Mask the value
                        }
                        else
                        {
                            MaskToken(prop.Value);
                        }
                    }
                    break;

                // Arrays recurse into every element. Strings, numbers and other primitives match
                // no case and are left as they are.
                case JTokenType.Array:
                    foreach (var child in token.Children())
                    {
                        MaskToken(child);
                    }
                    break;
            }
        }
    }
}
