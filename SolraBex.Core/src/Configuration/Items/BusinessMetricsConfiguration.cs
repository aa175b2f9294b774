/*
 * Holds business metrics settings as public static fields of a type marked with the Remote option,
 * which is the shape ExportConfigurables looks for. It writes each field that holds an
 * IConfigurable whose Options overlap the requested option, keyed by that value's Key.
 */
using System;
using SolraBex.Utility;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class BusinessMetricsConfiguration
    {
        public static readonly Configurable<Uri>       BaseAddress     = new Configurable<Uri>(      () => BaseAddress       , new Uri("https://fls-na.service.example"));
        /// <summary>
        /// TimeSpan.Parse reads "00:10:00" as hours, minutes and seconds, giving ten minutes.
        /// </summary>
        public static readonly Configurable<TimeSpan>  Interval        = new Configurable<TimeSpan>( () => Interval          , TimeSpan.Parse("00:10:00"));

        /// <summary>
        /// ExportConfigurables reads attributes only on types, so this field marking matters there
        /// only through the Options the value itself reports.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly Configurable<string>    LogName         = new Configurable<string>(   () => LogName           , "SolraBex.bmetrics.{0}.log");

        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly ConfigurablePath        LogRoot         = new ConfigurablePath(       () => LogRoot           , @"%AmazonCloudAppData%\Logs");

        public static readonly Configurable<int>       MaxLogFiles     = new Configurable<int>(      () => MaxLogFiles       , 5);
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, or 1 MB per file.
        /// </summary>
        public static readonly Configurable<long>      MaxPerFileBytes = new Configurable<long>(     () => MaxPerFileBytes   , Constants.OneMegaByte);

        /// <summary>
        /// Two exported values with the same Key make JObject.Add throw, so these keys must stay
        /// distinct from those in other scanned types.
        /// </summary>
        public static readonly Configurable<string>    ChannelId       = new Configurable<string>(   () => ChannelId         , "clouddrive-photos");
        public static readonly Configurable<string>    ChannelVersion  = new Configurable<string>(   () => ChannelVersion    , "1");
        public static readonly Configurable<string>    ForesterAction  = new Configurable<string>(   () => ForesterAction    , "OE");
        public static readonly Configurable<string>    ForesterApiVersion = new Configurable<string>(() => ForesterApiVersion , "1");
    }
}
