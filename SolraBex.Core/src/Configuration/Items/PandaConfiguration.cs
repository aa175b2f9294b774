/*
 * Holds defaults for token refresh and retry timing and for mapping a region to an authentication
 * endpoint, as public static Configurable fields on a class tagged Remote. The three maps are
 * parallel: RegionMap and RegionMapDomain are keyed by the same ten culture names, and
 * RegionMapByCountry by nine two-letter country codes. Both en-CA and fr-CA fold into CA.
 */
using System;
using System.Collections.Generic;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class PandaConfiguration
    {
        /* When refreshing do it some duration before the expiration time to account for in-flight requests */
        public static readonly Configurable<double> AccessTokenRefreshScaling    = new Configurable<double>(() => AccessTokenRefreshScaling, 0.8);
        /* During initial identity issue, we error out if it does not work, after that, we retry */
        public static readonly Configurable<TimeSpan> AccessTokenRetryInterval   = new Configurable<TimeSpan>(() => AccessTokenRetryInterval, TimeSpan.Parse("00:01:00"));
        /// <summary>
        /// Five seconds, against the one-minute AccessTokenRetryInterval above.
        /// </summary>
        public static readonly Configurable<TimeSpan> AccessTokenRetryMinInterval = new Configurable<TimeSpan>(() => AccessTokenRetryMinInterval, TimeSpan.Parse("00:00:05"));
        /// <summary>
        /// Stays at 3 unless a source overrides it.
        /// </summary>
        public static readonly Configurable<Int32>    MaxRetries   = new Configurable<int>(() => MaxRetries, 3);
        /// <summary>
        /// Keys are culture names such as "en-US", matched case-sensitively by the default
        /// dictionary comparer, so "en-us" finds nothing. Several cultures share one endpoint.
        /// </summary>
        public static readonly Configurable<Dictionary<String, Uri>> RegionMap = new Configurable<Dictionary<String, Uri>>(() => RegionMap,
            new Dictionary<String, Uri>
            {
                { "en-CA", new Uri("https://api.service.example/auth/"    ) },
                { "de-DE", new Uri("https://api.service-de.example/auth/" ) },
                { "en-US", new Uri("https://api.service.example/auth/"    ) },
                { "es-ES", new Uri("https://api.service-fr.example/auth/" ) },
                { "fr-CA", new Uri("https://api.service.example/auth/"    ) },
                { "fr-FR", new Uri("https://api.service-fr.example/auth/" ) },
                { "it-IT", new Uri("https://api.service-fr.example/auth/" ) },
                { "ja-JP", new Uri("https://api.service-jp.example/auth/" ) },
                { "pt-BR", new Uri("https://api.service.example/auth/"    ) },
                { "zh-CN", new Uri("https://api.service-cn.example/auth/" ) },
            }
        );

        /// <summary>
        /// Each country maps to the same endpoint as its cultures in RegionMap; for example, CA
        /// matches both en-CA and fr-CA.
        /// </summary>
        public static readonly Configurable<Dictionary<String, Uri>> RegionMapByCountry = new Configurable<Dictionary<String, Uri>>(() => RegionMapByCountry,
            new Dictionary<String, Uri>
            {
                { "US", new Uri("https://api.service.example/auth/"    ) },
                { "DE", new Uri("https://api.service-de.example/auth/" ) },
                { "ES", new Uri("https://api.service-fr.example/auth/" ) },
                { "CA", new Uri("https://api.service.example/auth/"    ) },
                { "FR", new Uri("https://api.service-fr.example/auth/" ) },
                { "IT", new Uri("https://api.service-fr.example/auth/" ) },
                { "JP", new Uri("https://api.service-jp.example/auth/" ) },
                { "BR", new Uri("https://api.service.example/auth/"    ) },
                { "CN", new Uri("https://api.service-cn.example/auth/" ) },
            }
        );

        /// <summary>
        /// Each dot-prefixed domain is the host suffix of the RegionMap endpoint for the same
        /// culture, so the two maps need to be edited together.
        /// </summary>
        public static readonly Configurable<Dictionary<String, String>> RegionMapDomain = new Configurable<Dictionary<String, String>>(() => RegionMapDomain,
            new Dictionary<String, String>
            {
                { "en-CA", ".service.example"    },
                { "de-DE", ".service-de.example" },
                { "en-US", ".service.example"    },
                { "es-ES", ".service-fr.example" },
                { "fr-CA", ".service.example"    },
                { "fr-FR", ".service-fr.example" },
                { "it-IT", ".service-fr.example" },
                { "ja-JP", ".service-jp.example" },
                { "pt-BR", ".service.example"    },
                { "zh-CN", ".service-cn.example" },
            }
        );
    }
}
