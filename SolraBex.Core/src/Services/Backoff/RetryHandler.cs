/*
 * Declares a handler that sends an HTTP request with retries, along with a counter enum for
 * backoff delays.
 */
#region

using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Authentication;
using SolraBex.Utility;
using Platform;
using Platform.Utility;

#endregion

namespace SolraBex.Services.Backoff
{
    public enum BackoffDelayMetricCounters
    {
        Delay,
    }

    public interface RetryHandler
    {
        /// <summary>
        /// Takes a function rather than a request so that each attempt can build and send a new
        /// message. HttpClient refuses to send the same HttpRequestMessage twice.
        /// </summary>
        Task<HttpResponseMessage> SendWithRetryAsync(Func<Task<HttpResponseMessage>> requestSender,
            CancellationToken cancellationToken);
    }
}
