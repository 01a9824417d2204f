/*
 * Builds Polly policies for calls to the remote service: each method nests a wait-and-retry policy
 * inside a fallback policy, and both layers use the same exception predicates. The retry layer
 * logs each failure and backs off; once retries run out on a matching error, the fallback's
 * handler throws TransientFailureException carrying that error. The default variants back off
 * exponentially and the connect variants linearly. Exceptions that no predicate accepts pass
 * through both layers unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Zenlerel.Policies;
using Flurl.Http;
using log4net;
using Polly;
using Polly.Wrap;

using GardaVia.Configuration;
using GardaVia.Exceptions;
using DefaultPolicyConfig = GardaVia.Configuration.DefaultPolicyConfig;

namespace GardaVia.LnlOpenAccess.Policies
{
    static class OpenAccessPolicies
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal static AsyncPolicyWrap<string> GetDefaultOpenAccessRetryPolicy(DefaultPolicyConfig config = null)
        {
            // A null config is replaced by a new DefaultPolicyConfig, so RetryCount and the
            // backoff values come from that class's defaults.
            if (config == null)
            {
                config = new DefaultPolicyConfig();
            }

            // Only this method lists FlurlHttpTimeoutException by itself, so timeouts are retried
            // without further checks; the other methods retry a timeout only if IsTransientOaError
            // accepts it.
            var oaPolicyFallback = Policy<string>.Handle<FlurlHttpTimeoutException>()
                .Or<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .FallbackAsync(async ct =>
                {
                    // The onFallback delegate runs before this action and throws, so callers get
                    // the exception instead of this empty string.
                    await Task.FromResult(true);
                    return string.Empty;
                }, 
                async e => throw new TransientFailureException("OpenAccess Transient Failure.", e.Exception)); 

            // Each wait is RetryProgressivePow raised to the attempt number, in seconds: with a
            // power of 2 and RetryCount 3, the waits are 2, 4 and 8 seconds, for up to four calls
            // in all.
            var oaPolicy = Policy.Handle<FlurlHttpTimeoutException>()
                .Or<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .WaitAndRetryAsync(config.RetryCount, retryAttempt => TimeSpan.FromSeconds(Math.Pow(config.RetryProgressivePow, retryAttempt)), 
                    (ex, timeSpan) =>
                    {
                        log.Error($"OpenAccess call failed with transient error. Next try in {timeSpan.TotalSeconds} seconds. Error: [{ex.GetType().Name} [{ex.Message}]]");
                    });

            // The fallback is the outer layer, so it sees an error only after the inner retry
            // policy has given up.
            var oaPolicyWrap = oaPolicyFallback.WrapAsync(oaPolicy);
            return oaPolicyWrap;
        }

        internal static AsyncPolicyWrap<IFlurlResponse> GetDefaultOpenAccessPostRetryPolicy(DefaultPolicyConfig config = null)
        {
            if (config == null)
            {
                config = new DefaultPolicyConfig();
            }

            // Same structure as the default string policy, except that timeouts are not listed by
            // themselves and the fallback result is null.
            var oaPolicyFallback = Policy<IFlurlResponse>.Handle<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .FallbackAsync(async ct =>
                {
                    await Task.FromResult(true);
                    return null;
                },
                async e => throw new TransientFailureException("OpenAccess Transient Failure.", e.Exception));

            var oaPolicy = Policy.Handle<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .WaitAndRetryAsync(config.RetryCount, retryAttempt => TimeSpan.FromSeconds(Math.Pow(config.RetryProgressivePow, retryAttempt)),
                    (ex, timeSpan) =>
                    {
                        log.Error($"OpenAccess call failed with transient error. Next try in {timeSpan.TotalSeconds} seconds. Error: [{ex.GetType().Name} [{ex.Message}]]");
                    });

            var oaPolicyWrap = oaPolicyFallback.WrapAsync(oaPolicy);
            return oaPolicyWrap;
        }

        internal static AsyncPolicyWrap<string> GetConnectOpenAccessRetryPolicy(DefaultPolicyConfig config = null)
        {
            if (config == null)
            {
                config = new DefaultPolicyConfig();
            }

            var oaPolicyFallback = Policy<string>.Handle<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .FallbackAsync(async ct =>
                {
                    await Task.FromResult(true);
                    return string.Empty;
                },
                async e => throw new TransientFailureException("OpenAccess Transient Failure.", e.Exception));

            // Linear backoff: RetryProgressiveMult times the attempt number, so a multiplier of 5
            // gives waits of 5, 10 and 15 seconds.
            var oaPolicy = Policy.Handle<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .WaitAndRetryAsync(config.RetryCount, retryAttempt => TimeSpan.FromSeconds(config.RetryProgressiveMult * retryAttempt), 
                    (ex, timeSpan) =>
                    {
                        log.Error($"OpenAccess call failed with transient error. Next try in {timeSpan.TotalSeconds} seconds. Error: [{ex.GetType().Name} [{ex.Message}]]");
                    });

            var oaPolicyWrap = oaPolicyFallback.WrapAsync(oaPolicy);
            return oaPolicyWrap;
        }

        /// <summary>
        /// Counterpart of the connect string policy for IFlurlResponse results, with the same
        /// linear backoff.
        /// </summary>
        internal static AsyncPolicyWrap<IFlurlResponse> GetConnectOpenAccessPostRetryPolicy(DefaultPolicyConfig config = null)
        {
            if (config == null)
            {
                config = new DefaultPolicyConfig();
            }

            var oaPolicyFallback = Policy<IFlurlResponse>.Handle<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .FallbackAsync(async ct =>
                {
                    await Task.FromResult(true);
                    return null;
                },
                async e => throw new TransientFailureException("OpenAccess Transient Failure.", e.Exception));

            var oaPolicy = Policy.Handle<WebException>(IsLsWebServiceDown)
                .Or<FlurlHttpException>(IsTransientOaError)
                .Or<Exception>(IsWrappedTransientOaError)
                .WaitAndRetryAsync(config.RetryCount, retryAttempt => TimeSpan.FromSeconds(config.RetryProgressiveMult * retryAttempt),
                    (ex, timeSpan) =>
                    {
                        log.Error($"OpenAccess call failed with transient error. Next try in {timeSpan.TotalSeconds} seconds. Error: [{ex.GetType().Name} [{ex.Message}]]");
                    });

            var oaPolicyWrap = oaPolicyFallback.WrapAsync(oaPolicy);
            return oaPolicyWrap;
        }

        /// <summary>
        /// Treats an error as transient if PolicyManager.IsTransientStatusCode accepts the status
        /// code, if any exception in the inner chain is a SocketException, or if the response body
        /// contains the invalid-db-connection error key. The checks run in that order and stop at
        /// the first match.
        /// </summary>
        internal static bool IsTransientOaError(FlurlHttpException fex)
        {
            if (fex.StatusCode.HasValue)
            {
                if (PolicyManager.IsTransientStatusCode((HttpStatusCode)fex.StatusCode.Value))
                {
                    return true;
                }
            }
            var innerEx = fex.InnerException;
            while (innerEx != null)
            {
                if (innerEx is SocketException socketEx)
                {
                    log.Warn($"Socket Error Code: {socketEx.SocketErrorCode}");
                    return true;
                }
                innerEx = innerEx.InnerException;
            }
            // Blocks until the body has been read; an empty or null body is treated as not
            // transient.
            string content = fex.GetResponseStringAsync().Result;
            if (!string.IsNullOrEmpty(content) && content.Contains("openaccess.general.invaliddbconnection"))
            {
                return true;
            }

            return false;
        }

        internal static bool IsLsWebServiceDown(WebException wex)
        {
            // Only a SocketException that is exactly the direct inner exception counts; a subclass
            // or deeper nesting returns false, unlike the chain walk in IsTransientOaError.
            if (wex.InnerException != null && wex.InnerException.GetType() == typeof(SocketException))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always returns false, so the Or&lt;Exception&gt; clause that calls it never makes a
        /// policy handle an exception.
        /// </summary>
        internal static bool IsWrappedTransientOaError(Exception ex)
        {
            return false;
        }
    }
}
