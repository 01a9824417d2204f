/*
 * Builds Polly policies that retry Flurl HTTP calls and SQL Server calls when the failure looks
 * transient, waiting a power of the attempt number between tries and logging each retry.
 * Transience is judged by small predicates: four HTTP status codes for Flurl errors and a fixed
 * list of SqlException numbers for database errors. GetSqlDatabaseRetryPolicy nests the SQL retry
 * inside a fallback, so a transient failure that outlasts every retry reaches the caller as a
 * TransientException.
 */
using Flurl.Http;
using Polly;
using Polly.Retry;
using System;
using System.Data.SqlClient;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using Polly.Wrap;
using log4net;
using System.Reflection;
using System.Collections.Generic;
using Polly.Fallback;

namespace Zenlerel.Policies
{
    /// <summary>
    /// Local defaults of three retries and base three. The factory methods below take
    /// GardaVia.Configuration.DefaultPolicyConfig, a different type with the same name.
    /// </summary>
    public class DefaultPolicyConfig
    {
        public int RetryCount { get; set; }
        public int RetryProgressivePow { get; set; }
        public DefaultPolicyConfig()
        {
            this.RetryCount = 3;
            this.RetryProgressivePow = 3;
        }
    }
    public class PolicyManager
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Retries a FlurlHttpException only when IsTransientError accepts it. Each wait is
        /// RetryProgressivePow raised to the attempt number, in seconds, so a base of 3 gives 3, 9
        /// and 27 seconds over three retries; after that the last exception propagates. A null
        /// config is replaced with a fresh default on each call.
        /// </summary>
        public static AsyncRetryPolicy GetDefaultAsyncFlurlPolicy(GardaVia.Configuration.DefaultPolicyConfig config = null)
        {
            if (config == null)
            {
                config = new GardaVia.Configuration.DefaultPolicyConfig();
            }

            return Policy
            .Handle<FlurlHttpException>(IsTransientError)
            .WaitAndRetryAsync(config.RetryCount,
                                retryAttempt => TimeSpan.FromSeconds(Math.Pow(config.RetryProgressivePow, retryAttempt)),
                                (ex, timeSpan) =>
                                {
                                    log.Error($"Call failed. Next try in {timeSpan.TotalSeconds} seconds.", ex);
                                });
        }
        /// <summary>
        /// Check if SocketException or System.Net.HttpStatusCode equivalents are present.
        /// </summary>
        public static bool IsConnectionDown(FlurlHttpException ex)
        {
            // Returns true for a retryable status code, and otherwise for any SocketException
            // found by walking the whole InnerException chain. The Flurl retry policy uses
            // IsTransientError, which has no such chain walk.
            if (ex.StatusCode.HasValue)
            {
                if (IsTransientStatusCode((HttpStatusCode)ex.StatusCode.Value))
                {
                    return true;

                }
            }
            //It seems that these statuses don't show up in Flurl.
            //As a failsafe, we'll check the inner exception
            var innerException = ex.InnerException;
            while (innerException != null)
            {
                var socketEx = innerException as System.Net.Sockets.SocketException;
                if (socketEx != null)
                {
                    return true;
                }
                innerException = innerException.InnerException;
            }
            return false;
        }
        public static bool IsTransientError(FlurlHttpException exception)
        {
            // A status code is required, so a failure with no HTTP response is never transient
            // here. For example, 503 passes, while 500 and 404 do not.
            return exception.StatusCode.HasValue && IsTransientStatusCode((HttpStatusCode)exception.StatusCode.Value);
        }

        public static bool IsTransientStatusCode(HttpStatusCode code)
        {
            HttpStatusCode[] httpStatusCodesWorthRetrying = {
                       HttpStatusCode.RequestTimeout, // 408
                       HttpStatusCode.BadGateway, // 502
                       HttpStatusCode.ServiceUnavailable, // 503
                       HttpStatusCode.GatewayTimeout // 504
                   };

            return httpStatusCodesWorthRetrying.Contains(code);
        }

        #region "SQL"
        /// <summary>
        /// Matched exactly against SqlException.Number. An exception whose Number is not listed
        /// fails without a retry.
        /// </summary>
        private static readonly List<int> SqlTransientErrorNumbers = new List<int>
        {
            -2,
            -1,
            2,
            208,
            701,
            1204,
            1205,
            1222,
            4060,
            18452,
            40197,
            40501,
            40613,
            49918,
            49919,
            49920
        };
        public static AsyncRetryPolicy GetDefaultDatabaseRetryPolicy(GardaVia.Configuration.DefaultPolicyConfig config = null)
        {
            if (config == null)
            {
                config = new GardaVia.Configuration.DefaultPolicyConfig();
            }
            // Same wait schedule as the Flurl policy, driven by IsTransientSqlError.
            return Policy.Handle<SqlException>(IsTransientSqlError)
                           .WaitAndRetryAsync(config.RetryCount,
                                              retryAttempt => TimeSpan.FromSeconds(Math.Pow(config.RetryProgressivePow, retryAttempt)),
                                              (ex, timeSpan) =>
                                              {
                                                  log.Error($"Database call failed. Next try in {timeSpan.TotalSeconds} seconds.", ex);
                                              });
        }

        public static AsyncPolicyWrap<T> GetSqlDatabaseRetryPolicy<T>()
        {
            // The outer fallback receives a transient SqlException that still fails after the
            // inner retries, or a TimeoutException, which the retry never handles. Non-transient
            // SqlExceptions pass through both policies unchanged.
            var fallbackPolicy = Policy<T>.Handle<SqlException>(sqlEx => IsTransientSqlError(sqlEx)).Or<TimeoutException>()
                .FallbackAsync(async ct =>
                {
                    await Task.FromResult(true);
                    return default(T);

                } ,async e =>
                {
                    // Polly runs this onFallback delegate before the fallback action, so throwing
                    // here takes the place of the default(T) result. The caller gets a
                    // TransientException carrying the last failure as its inner exception.
                    await Task.FromResult(true);
                    throw new TransientException("SQL Transient Failure.",e.Exception);
                });
            // Fixed at three retries with waits of 3, 9 and 27 seconds, independent of any config.
            var retryPolicy = Policy.Handle<SqlException>(IsTransientSqlError)
                                    .WaitAndRetryAsync(3,
                                                       retryAttempt => TimeSpan.FromSeconds(Math.Pow(3, retryAttempt)),
                                                       (ex, timeSpan) =>
                                                       {
                                                           log.Error($"SQL call failed with transient error. Next try in {timeSpan.TotalSeconds} seconds. Error: [{ex.GetType().Name} [{ex.Message}]]");
                                                       });
            // WrapAsync puts the fallback outside the retry, so all retries are used up before the
            // fallback sees the exception.
            return fallbackPolicy.WrapAsync(retryPolicy);
        }

        public static bool IsTransientSqlError(SqlException sqle)
        {
            return SqlTransientErrorNumbers.Contains(sqle.Number);
        }
        #endregion
    }
}
