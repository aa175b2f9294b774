/*
 * Declares default values for a group of settings as public static Configurable fields on a class
 * tagged Remote, the shape that ExportConfigurables finds by reflection.
 */
using System;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class ADriveConfiguration
    {
        /// <summary>
        /// An explicit static constructor makes the field initializers run on first use of the
        /// class, not at a time the runtime picks.
        /// </summary>
        static ADriveConfiguration() { }

        public static readonly Configurable<string>   DefaultProtocol             = new Configurable<string  >(() => DefaultProtocol            , "https://");
        public static readonly Configurable<string>   EndpointKey                 = new Configurable<string  >(() => EndpointKey                , "adriveServiceDevice2");
        public static readonly Configurable<TimeSpan> EndpointRefreshInterval     = new Configurable<TimeSpan>(() => EndpointRefreshInterval    , TimeSpan.Parse("01:00:00"));
        /// <summary>
        /// 64 &lt;&lt; 10 = 65536 bytes.
        /// </summary>
        public static readonly Configurable<Int32>    UploadBufferSizeBytes       = new Configurable<int     >(() => UploadBufferSizeBytes      , 64    <<   10); //  64 KB =  64 * 1KB
        public static readonly Configurable<Int32>    UploadFileRetries           = new Configurable<int     >(() => UploadFileRetries          , 5);

        public static readonly Configurable<Uri>      InitialEndpoint             = new Configurable<Uri     >(() => InitialEndpoint            , new Uri("https://www.service.example/clouddrive/device2/"));

        [ConfigurableOptions(ConfigurableOption.User)]
        public static readonly Configurable<Uri>      ResolvedEndpoint            = new Configurable<Uri     >(() => ResolvedEndpoint           , InitialEndpoint.Value);
    }
}
