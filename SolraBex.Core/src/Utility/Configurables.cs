/*
 * Declares shared settings as static Configurable fields, each built from a lambda that returns
 * the field itself plus a default value, such as five seconds or four downloads.
 */
using System;
using SolraBex.Configuration;
// ReSharper disable InconsistentNaming

namespace SolraBex.Utility
{
    public class Configurables
    {
        /// <summary>
        /// Only this setting carries the Remote option attribute.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<TimeSpan> FrozenDownloadThresholdInterval = 
            new Configurable<TimeSpan>(() => FrozenDownloadThresholdInterval, TimeSpan.FromSeconds(5));

        public static readonly Configurable<TimeSpan> UpdateAccountMetricsRepeatInterval =
            new Configurable<TimeSpan>(() => UpdateAccountMetricsRepeatInterval, TimeSpan.FromMinutes(3));

        /// <summary>
        /// Unlike the two fields above, this one and the two below are not readonly, so they can be
        /// reassigned.
        /// </summary>
        public static Configurable<string> CloudDriveParentDirectoryDefault = 
            new Configurable<string>(() => CloudDriveParentDirectoryDefault, String.Empty);

        public static Configurable<int> DownloadMaxTransfers = 
            new Configurable<int>(() => DownloadMaxTransfers, 4);

        /// <summary>
        /// Defaults allow four concurrent downloads but a single upload.
        /// </summary>
        public static Configurable<int> UploadMaxTransfers =
            new Configurable<int>(() => UploadMaxTransfers, 1);
    }
}
