/*
 * Decides whether the application should stop by sending HTTP HEAD requests to a remote
 * kill-switch location. Two relative names are resolved against one base URI: a shared name for
 * every client and a name built from the client's commit id. A success status on either means the
 * application is killed. A failed request is logged and the next name is tried, so an unreachable
 * server yields false.
 */
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SolraBex.Configuration.Items
{
    public static class KillSwitchConfiguration
    {
        /// <summary>
        /// Remote-configurable interval with a default of five minutes ("0:05:00").
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<TimeSpan> Interval = new Configurable<TimeSpan>(() => Interval, TimeSpan.Parse("0:05:00"));

        public static readonly Configurable<string> KillAllSwitchRelativeUri = new Configurable<string>(() => KillAllSwitchRelativeUri, "all.kill");

        public static readonly Configurable<Uri> KillSwitchBaseUri = new Configurable<Uri>(() => KillSwitchBaseUri, new Uri("https://killswitch.example/kill/"));

        /// <summary>
        /// Built on first read and then cached by the thread-safe Lazy; a commit id of "abc123"
        /// gives "abc123.kill".
        /// </summary>
        public static readonly Configurable<string> KillSwitchRelativeUri = new Configurable<string>(() => KillSwitchRelativeUri, new Lazy<string>(() =>
            {
                return String.Concat(ClientInfo.CommitId.Value, ".kill");
            }, isThreadSafe: true));

        private static readonly Logger _log = LogManager.GetLogger(typeof(KillSwitchConfiguration));

        private static class LogEvents
        {
            public static readonly LogEventTemplate HeadRequestException = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "HeadRequestException",
                Message = "Relative Uri = {0}",
            }.Build();
        }

        /// <summary>
        /// Unconditionally Signals if this application should terminate 
        /// </summary>        
        /// <returns>true if this application should terminate, false if else </returns>
        public static async Task<bool> IsKilled(ClientProvider transport)
        {
            var baseUri = KillSwitchBaseUri.Value;

            // The shared name comes first, so a hit there returns without a second request.
            var relativeUris = new[] { KillAllSwitchRelativeUri.Value, KillSwitchRelativeUri.Value };

            foreach (var relativeUri in relativeUris)
            {
                try
                {
                    // The base URI ends with a slash, so standard URI resolution appends the name
                    // after "kill/" instead of replacing that last segment.
                    using (var request = new HttpRequestMessage(HttpMethod.Head, new Uri(baseUri, relativeUri)))
                    {
                        using (var response = await transport.GetHttpClient(baseUri).SendAsync(request))
                        {
                            // Any 2xx status counts as killed; a 404 or other non-success status
                            // falls through to the next name.
                            if (response.IsSuccessStatusCode)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logging and continuing keeps one failing name from stopping the check of the
                    // other.
                    _log.Event(LogEvents.HeadRequestException, ex, relativeUri);
                }
            }

            // Reached when neither name returned success, including when both requests threw.
            return false;
        }
    }
}
