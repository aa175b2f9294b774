using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using System;
using Platform.Utility;

namespace SolraBex.Services.Backoff
{
    /// <summary>
    /// Retry policy for the object-storage back end. No status is ever fatal, so the retry limits
    /// are the only stop.
    /// </summary>
    public class S3RetryHandler : ReactiveRetryHandler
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
        public static readonly Configurable<int> MaxTransientRetries = new Configurable<int>(() => MaxTransientRetries, 1);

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
        public static readonly Configurable<int> TotalBackoffRetries = new Configurable<int>(() => TotalBackoffRetries, 9);

        protected override bool BackoffRequested(System.Net.Http.HttpResponseMessage message)
        {
            // Only 5xx statuses back off. With MaxTransientRetries at 1, fewer faults are retried
            // without increasing the backoff than in the other handlers, which allow 3.
            return ((int)message.StatusCode >= 500);
        }

        protected override bool IsFatal(System.Net.Http.HttpResponseMessage message)
        {
            // Always false, so a 4xx response is never reported as fatal by this handler.
            return false;
        }

        private static readonly Logger _logger = LogManager.GetLogger(typeof(S3RetryHandler));

        public S3RetryHandler(NetworkDetector detector)
            : base(MinDelay, MaxDelay, MaxTransientRetries, TotalBackoffRetries, BackoffRate, RecoverRate, detector, _logger)
        {
        }
    }
}
