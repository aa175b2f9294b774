/*
 * Downloads an update binary when remote configuration says one exists, and reports the outcome as
 * health metrics. DownloadUpdateAsync is the entry point: it checks the UpdateExists setting and
 * the static IsUpgradeInProcess flag, then sends a GET through the downloader's transport. It
 * creates any missing parent folders, streams the body into a temporary file and renames that over
 * the target path. LogHealthMetric and LogStatusHealthMetric record counters along the way, and
 * the flag is cleared in a finally block so a failed attempt does not block later ones.
 */
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using Newtonsoft.Json;
using PCLStorage;
using Platform.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using SolraBex.Services.CDS;

namespace SolraBex.Utility
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class AutoUpgradeUtility
    {
        public static readonly Configurable<Uri> DownloadBaseUri = new Configurable<Uri>(() => DownloadBaseUri,
            new Uri(@"https://downloads.example/Downloader/" + Platform.Environment.OSModel + @"/"),
            "WARNING: DownloadBaseUri should not normally be changed in Prod.",
            "Instead use DownloadRelativeUri, which should be updated to the",
            "most recent version to enable AutoUpgrade.");

        public static readonly Configurable<string> DownloadRelativeUri = new Configurable<string>(() => DownloadRelativeUri,
            "AutoUpgrade/ACDFallbackSetup." + Platform.Environment.UpdateBinaryExtension,
            "DownloadRelativeUri should be updated to relative path to a specific version",
            @"of SolraBexSetup.* (like 'AutoUpgrade/4.1.0.0/SolraBexSetup.*').",
            "Typically DownloadRelativeUri and Interval are updated together.",
            "WARNING: default value is used as an emergency fallback if versioned upgrade isn't working.");

        public static readonly Configurable<TimeSpan> Interval = new Configurable<TimeSpan>(() => Interval,
            TimeSpan.Parse("0:30:00"),
            "A shorter Interval will increase adoption rate, but it can be prudent ",
            "to have a longer interval for a more incremental rollout of upgrades.",
            "Typically DownloadRelativeUri and Interval are updated together.");

        public static readonly Configurable<bool> IsForcedUpdate = new Configurable<bool>(() => IsForcedUpdate, false,
            "IsForcedUpdate disables clients from working until AutoUpgrade completes.");

        /// <summary>
        /// While false, DownloadUpdateAsync returns false at once and records no metric.
        /// </summary>
        public static readonly Configurable<bool> UpdateExists = new Configurable<bool>(() => UpdateExists, false,
            "UpdateExists notifies the app that there should be an update that should be downloaded, ",
            "and that if it does not successfully download it, that it should record a health metric that can ",
            "be used to alarm on auto update download failures.");


        private static class LogEvents
        {
            public static LogEventTemplate DownloadException =
                new LogEventTemplate.Builder { Level = Level.Error, Name = "DownloadException" }.Build();

            public static LogEventTemplate DownloadFailed =
                new LogEventTemplate.Builder { Level = Level.Warn, Name = "DownloadFailed", Message = "Code: {0}, {1}" }.Build();

            public static LogEventTemplate FileFound =
                new LogEventTemplate.Builder { Level = Level.Info, Name = "FileFound", Message = "{0}" }.Build();
        }

        /// <summary>
        /// Shared by all callers: it is set when a download starts and cleared when it ends, so a
        /// call made meanwhile returns false instead of waiting.
        /// </summary>
        public static bool IsUpgradeInProcess = false;

        private static readonly Logger _log = LogManager.GetLogger(typeof(AutoUpgradeUtility));

        public static Task<bool> DownloadUpdateAsync(this FileDownloader downloader)
        {
            return downloader.DownloadUpdateAsync((e) => { });
        }

        public static async Task<bool> DownloadUpdateAsync(this FileDownloader downloader, Action<Exception> catchExcAction)
        {
            if (!UpdateExists.Value)
            {
                return false;
            }

            if (IsUpgradeInProcess)
            {
                return false;
            }
            
            IsUpgradeInProcess = true;
            
            bool success = false;

            Uri baseUri = downloader.BaseAddress.IsNotNull("baseAddress").Value;
            string requestUri = downloader.RequestUri.IsNotNull("requestUri").Value;

            string localFilePath = downloader.LocalPath.ValueAsPath;

            // The path stays relative; the host part comes only from baseUri, which is passed to
            // GetHttpClient below.
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(requestUri, UriKind.Relative));
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed into the file rather than buffered in memory first.
                using (var response = await downloader.Transport.GetHttpClient(baseUri).SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    // Logged for every response, successful or not, keyed by its numeric status
                    // code.
                    LogStatusHealthMetric(response.StatusCode);
                    if (response.IsSuccessStatusCode)
                    {
                        LogHealthMetric(AutoUpgradeCounters.DownloadFound);
                        _log.Event(LogEvents.FileFound, response.RequestMessage.RequestUri);
                        IFolder parentFolder = await RecursivelyCreateOrGetParentAsync(localFilePath);
                        // The body goes into a temporary file in the target folder first, so if
                        // copying throws, the file at localFilePath is left as it was.
                        // ReplaceExisting discards a temp file left over from an earlier
                        // interrupted attempt.
                        IFile file = await parentFolder.CreateFileAsync("acd_update.tmp", CreationCollisionOption.ReplaceExisting);

                        using (Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                        {
                            await response.Content.CopyToAsync(stream);
                        };

                        // Only the file name is passed because the temp file already sits in the
                        // target folder; an existing update file there is overwritten.
                        await file.RenameAsync(Path.GetFileName(localFilePath), NameCollisionOption.ReplaceExisting);

                        LogHealthMetric(AutoUpgradeCounters.DownloadSuccess);
                        success = true;
                    }
                    else
                    {
                        _log.Event(LogEvents.DownloadFailed, response.StatusCode, response.RequestMessage.RequestUri);
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // If this callback throws, the exception leaves the method after the finally block
                // runs, and the DownloadFailed metric below is not logged.
                catchExcAction(ex);
                _log.Event(LogEvents.DownloadException, ex);
                success = false;
            }
            finally
            {
                IsUpgradeInProcess = false;
            }

            // Covers both non-success status codes and caught exceptions.
            if (!success)
            {
                LogHealthMetric(AutoUpgradeCounters.DownloadFailed);
            }

            return success;
        }

        /// <summary>
        /// Sends every AutoUpgradeCounters value in one metric, with 0 for all but the given
        /// counter, which gets 1. For example, DownloadSuccess yields DownloadSuccess=1 and every
        /// other counter 0 at Warn level. DownloadFailed or SigningVerificationFailed raise the
        /// level to Error.
        /// </summary>
        public static void LogHealthMetric(AutoUpgradeCounters counterToLog)
        {
            var counters = new Dictionary<AutoUpgradeCounters, object>();
            foreach (AutoUpgradeCounters counter in Enum.GetValues(typeof(AutoUpgradeCounters)))
            {
                counters[counter] = 0;
            }
            counters[counterToLog] = 1;

            MetricTemplate healthMetricTemplate = new MetricTemplate.Builder()
            {
                Level = (counterToLog == AutoUpgradeCounters.DownloadFailed ||
                        counterToLog == AutoUpgradeCounters.SigningVerificationFailed)
                        ? Level.Error 
                        : Level.Warn,
                Name = "AutoUpdate"
            }.Build();
            _log.HealthMetric(healthMetricTemplate, counters);
        }

        /// <summary>
        /// Records one counter named after the numeric status under AutoUpdateDownloadStatus; for
        /// example, NotFound becomes "404" = 1.
        /// </summary>
        public static void LogStatusHealthMetric(HttpStatusCode code)
        {
            var counter = new Dictionary<string, object>();
            counter[((int)code).ToString()] = 1;

            MetricTemplate healthMetricTemplate = new MetricTemplate.Builder()
            {
                Level = Level.Warn,
                Name = "AutoUpdateDownloadStatus"
            }.Build();
            _log.HealthMetric(healthMetricTemplate, counter);
        }

        /// <summary>
        /// Returns the folder that contains path, creating missing ancestors from the top down. For
        /// /a/b/c/update.bin with only /a/b present, the lookup of /a/b/c returns null. The
        /// recursive call on /a/b/c then returns /a/b, and folder c is created in it; OpenIfExists
        /// keeps a folder that already exists. The token reaches folder creation but not the
        /// lookups.
        /// </summary>
        private static async Task<IFolder> RecursivelyCreateOrGetParentAsync(string path, CancellationToken token = default(CancellationToken))
        {
            string directoryName = Path.GetDirectoryName(path);
            var parentFolder = await FileSystem.Current.GetFolderFromPathAsync(directoryName);

            if (parentFolder == null)
            {
                var grandparent = await RecursivelyCreateOrGetParentAsync(directoryName, token);
                parentFolder = await grandparent.CreateFolderAsync(Path.GetFileName(directoryName), CreationCollisionOption.OpenIfExists, token);
            }

            return parentFolder;
        }
    }

}
