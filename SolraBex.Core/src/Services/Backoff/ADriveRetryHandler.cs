/*
 * Sets the retry policy for ReactiveRetryHandler: configurable defaults for delays, rates and
 * retry counts, plus which responses count as throttling. With the defaults the delay starts at 1
 * s and doubles on each increase (1, 2, 4 … 64 s, then capped), shrinks by a factor of 0.8 on each
 * delayed success, and a request gives up after 9 throttled or 3 transient failures.
 */
using System;
using System.Net.Http;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using Platform.Diagnostics;
using Platform.Utility;

namespace SolraBex.Services.Backoff
{
    public partial class ADriveRetryHandler : ReactiveRetryHandler
    {
        public static readonly Configurable<TimeSpan> MinDelay = new Configurable<TimeSpan>(() => MinDelay, new TimeSpan(0, 0, 1));
        public static readonly Configurable<TimeSpan> MaxDelay = new Configurable<TimeSpan>(() => MaxDelay, new TimeSpan(0, 0, 64));
        public static readonly Configurable<int> MaxTransientRetries = new Configurable<int>(() => MaxTransientRetries, 3);
        public static readonly Configurable<int> TotalBackoffRetries = new Configurable<int>(() => TotalBackoffRetries, 9);
        public static readonly Configurable<double> BackoffRate = new Configurable<double>(() => BackoffRate, 2);
        public static readonly Configurable<double> RecoverRate = new Configurable<double>(() => RecoverRate, 0.8);

        #region Fields
        private static readonly Logger _logger = LogManager.GetLogger(typeof(ADriveRetryHandler));
        #endregion

        public ADriveRetryHandler(NetworkDetector detector)
            : base(MinDelay, MaxDelay, MaxTransientRetries, TotalBackoffRetries, BackoffRate, RecoverRate, detector, _logger)
        {
        }

        #region ReactiveRetryHandler implementation
        protected override bool BackoffRequested(HttpResponseMessage message)
        {
            // A 429 or any status of 500 and above counts as throttling and grows the shared
            // delay; other failures fall through to the transient path.
            return (int)message.StatusCode >= 500 || (int)message.StatusCode == 429;
        }

        protected override bool IsFatal(HttpResponseMessage message)
        {
            // No response is fatal, so every non-success that isn't throttling is retried as
            // transient.
            return false;
        }
        #endregion
    }
}
