/*
 * Declares the settings for health metric logging and upload: the endpoint, the log file name
 * format and folder, limits on file count and per-file size, a domain-to-region table, and the
 * upload interval. Every entry pairs a default value with a lambda that points back at its own
 * field. The class attribute marks the whole group as remote, and two entries are also marked
 * test-only.
 */
using System;
using System.Collections.Generic;
using SolraBex.Utility;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class HealthMetricsConfiguration
    {
        public static readonly Configurable<Uri> BaseAddress = new Configurable<Uri>(
            () => BaseAddress, new Uri(@"https://det-logs.example/DeviceEventProxy/DETLogServlet"));

        /// <summary>
        /// The format holds one placeholder, {0}, which is filled in wherever the log name is built
        /// from it.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly Configurable<string> LogName = new Configurable<string>(() => LogName,
            "SolraBex.hmetrics.{0}.log");

        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly ConfigurablePath LogRoot = new ConfigurablePath(() => LogRoot,
            @"%AmazonCloudAppData%\Logs");

        public static readonly Configurable<int> MaxLogFiles = new Configurable<int>(() => MaxLogFiles, 5);

        /// <summary>
        /// 1,048,576 bytes, 1 MiB per file.
        /// </summary>
        public static readonly Configurable<long> MaxPerFileBytes = new Configurable<long>(() => MaxPerFileBytes, Constants.OneMegaByte);

        /// <summary>
        /// Keys must equal UserInfo.Domain exactly; an unlisted domain gives the uploader an empty
        /// region.
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> RegionMap = new Configurable<Dictionary<string, string>>(() => RegionMap, 
            new Dictionary<string, string>()
            {
                {@"amazon.com.br", "BR"},
                {@"amazon.ca", "CA"},
                {@"amazon.cn", "CN"},
                {@"amazon.com.au", "AU"},
                {@"amazon.com", "US"},
                {@"amazon.co.jp", "JP"},
                {@"amazon.co.uk", "UK"},
                {@"amazon.de", "DE"},
                {@"amazon.es", "ES"},
                {@"amazon.fr", "FR"},
                {@"amazon.it", "IT"}
            });

        /// <summary>
        /// Parsing "00:10:00" gives a default interval of ten minutes between uploads.
        /// </summary>
        public static readonly Configurable<TimeSpan> UploadInterval = new Configurable<TimeSpan>(
            () => UploadInterval, TimeSpan.Parse(@"00:10:00"));
    }
}
