/*
 * Sorts HTTP responses by status code for the retry logic inherited from ReactiveRetryHandler, and
 * passes it six tunable delay and retry settings. Each setting is a static Configurable with a
 * default and is shared by every instance. The constructor passes all six, plus one shared logger,
 * to the base class. BackoffRequested and IsFatal each turn a status code into a yes or no, and
 * the two overlap: 503 gives true from both.
 */
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using System;
using Platform.Utility;
using System.Net;

namespace SolraBex.Services.Backoff
{
    /// <summary>
    /// The defaults are a 1 second minimum delay, a 64 second maximum delay, a backoff rate of 2.0,
    /// a recover rate of 0.8, 3 transient retries and 1 backoff retry.
    /// </summary>
    public class CDSRetryHandler : ReactiveRetryHandler
    {
        /// <summary>
        /// Time multiplier to use in evaluating backoff
        /// </summary>
		public static readonly Configurable<double> BackoffRate = new Configurable<double>(() => BackoffRate, 2.0);

        /// <summary>
        /// Maximum amount of time between successive retries.
        /// </summary>
		public static readonly Configurable<TimeSpan> MaxDelay = new Configurable<TimeSpan>(() => MaxDelay, TimeSpan.FromSeconds(64));

        /// <summary>
        /// Maximum number of transient faults that can be ignored (i.e. retried without incrementing backoff).
        /// </summary>
        public static readonly Configurable<int> MaxTransientRetries = new Configurable<int>(() => MaxTransientRetries, 3);

        /// <summary>
        /// Minimum time to delay between requests.
        /// </summary>
        public static readonly Configurable<TimeSpan> MinDelay = new Configurable<TimeSpan>(() => MinDelay, TimeSpan.FromSeconds(1));

        /// <summary>
        /// Time divisor as a percentage to use in evaluating backoff.
        /// </summary>
        public static readonly Configurable<double> RecoverRate = new Configurable<double>(() => RecoverRate, 0.8);

        /// <summary>
        /// Number of retries to allow before declaring a failure.
        /// </summary>
        public static readonly Configurable<int> TotalBackoffRetries = new Configurable<int>(() => TotalBackoffRetries, 1);

        protected override bool BackoffRequested(System.Net.Http.HttpResponseMessage message)
        {
            // The enum is cast to int so a range can be tested: 503 and 429 give true, while 404
            // and 200 give false.
            return ((int)message.StatusCode >= 500 || (int)message.StatusCode == 429);
        }

        /// <summary>
        /// Status codes are listed in three explicit groups, and any code not named falls to the
        /// default and counts as fatal.
        /// </summary>
        protected override bool IsFatal(System.Net.Http.HttpResponseMessage message)
        {
            switch (message.StatusCode)
            {
                // The informational and success codes 100, 101 and 200 to 206 return false.
                case HttpStatusCode.Continue:
                case HttpStatusCode.SwitchingProtocols:
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.Accepted:
                case HttpStatusCode.NonAuthoritativeInformation:
                case HttpStatusCode.NoContent:
                case HttpStatusCode.ResetContent:
                case HttpStatusCode.PartialContent:
                    return false;

                // Redirects 302, 303, 304 and 307 and timeouts 408 and 504 return false, so 504 is
                // the only 5xx code here that is not fatal.
                case HttpStatusCode.Found:
                case HttpStatusCode.SeeOther:
                case HttpStatusCode.NotModified:
                case HttpStatusCode.TemporaryRedirect:
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.GatewayTimeout:
                    return false;

                // Codes 300, 301 and 305, the listed 4xx codes, and 500, 501, 502, 503 and 505 all
                // return true.
                case HttpStatusCode.Ambiguous:
                case HttpStatusCode.Moved:
                case HttpStatusCode.UseProxy:
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.PaymentRequired:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.ProxyAuthenticationRequired:
                case HttpStatusCode.Conflict:
                case HttpStatusCode.Gone:
                case HttpStatusCode.LengthRequired:
                case HttpStatusCode.PreconditionFailed:
                case HttpStatusCode.RequestEntityTooLarge:
                case HttpStatusCode.RequestUriTooLong:
                case HttpStatusCode.UnsupportedMediaType:
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                case HttpStatusCode.ExpectationFailed:
                case HttpStatusCode.UpgradeRequired:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.NotImplemented:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.HttpVersionNotSupported:
                    return true;

                // Code 429 is not named in any case, so it reaches this branch and returns true,
                // as does any value with no enum member.
                default:
                    // Unknown responses may be 5xx, so do not retry
                    return true;
            }
        }

        /// <summary>
        /// One logger serves the whole class, and static initializers run before the first
        /// constructor, so it is set by the time it is passed to the base.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger(typeof(CDSRetryHandler));

        /// <summary>
        /// The arguments must keep the base constructor's order: min delay, max delay, transient
        /// retries, backoff retries, backoff rate, recover rate.
        /// </summary>
        public CDSRetryHandler(NetworkDetector detector)
            : base(MinDelay, MaxDelay, MaxTransientRetries, TotalBackoffRetries, BackoffRate, RecoverRate, detector, _logger)
        {
        }
    }
}
