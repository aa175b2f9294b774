/*
 * Declares test-only configurables for fetching a JSON configuration file: where to fetch it, how
 * often, whether to fetch at all, where to keep the local copy and which relative URI to request.
 * Each field passes a lambda returning itself, plus a default.
 */
using System;
using SolraBex.Services.Storage;
using SolraBex.Utility;
using Platform;
using Platform.Diagnostics;
using SolraBex.Configuration.Sources;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.TestOnly)]
    public static class S3Configuration
    {
        public static readonly Configurable<Uri> BaseAddress = new Configurable<Uri>(() => BaseAddress, new Uri("https://config-cdn.example/config/"));

        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<TimeSpan> Interval = new Configurable<TimeSpan>(() => Interval, TimeSpan.Parse("00:10:00"));

        public static readonly Configurable<bool> IsDownloadEnabled = new Configurable<bool>(() => IsDownloadEnabled, defaultValue: true);

        /// <summary>
        /// CommitId is read when the class initializes, so this default file name is fixed from
        /// then on.
        /// </summary>
        public static readonly ConfigurablePath LocalPath = new ConfigurablePath(() => LocalPath, "%AmazonCloudAppData%\\" + ClientInfo.CommitId.Value + ".json");

        /// <summary>
        /// The Lazy defers reading OSModel and CommitId until its value is first read; for example,
        /// model "M" and commit "c1" give "M/c1.json".
        /// </summary>
        public static readonly Configurable<string> RelativeUri = new Configurable<string>(() => RelativeUri, new Lazy<string>(() => Platform.Environment.OSModel + '/' + ClientInfo.CommitId.Value + ".json"));
    }
}
