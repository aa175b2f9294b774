/*
 * Builds URLs and UI commands for named user links. A link name is looked up in the injected
 * format table, and its {0} placeholder is filled with a domain. Normally that domain is
 * UserInfo.Domain, but ForgotPassword and NewAccount take it from the user's location through
 * LocationToDomainMap. GetCommand wraps this in a ReactiveCommand that launches the URL, and on
 * failure tries a second launcher and records browser metrics. If that also fails, it shows a
 * message to the user. GetAllLinks makes one command per UserLink name.
 */
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Translations;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace SolraBex.Utility
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public class LinkCommandFactory
    {
        /// <summary>
        /// Contains lookups for appropriate domain root for language listed in ISO 639-1 format
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> LanguageToDomainMap = new Configurable<Dictionary<string, string>>(() => LanguageToDomainMap,
            new Dictionary<string, string>
            {
                {"en-AU", "amazon.com.au"},
                {"en-CA", "amazon.ca"},
                {"en-GB", "amazon.co.uk"},
                {"en-US", "amazon.com"},
                {"es-ES", "amazon.es"},
                {"de-DE", "amazon.de"},
                {"fr-FR", "amazon.fr"},
                {"it-IT", "amazon.it"},
                {"ja-JP", "amazon.co.jp"},
                {"pt-BR", "amazon.com.br"},
                {"zh-CN", "amazon.cn"}
            },
            "LanguageToDomainMap is used with links before the user has logged in.",
            "After login, UserInfo.Domain is used based on server response.",
            "Generally this is updated as the app is updated for international expansion."
        );

        /// <summary>
        /// Contains lookups for appropriate domain root for location listed in ISO 3166-1 alpha-2 format
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> LocationToDomainMap = new Configurable<Dictionary<string, string>>(() => LocationToDomainMap,
            new Dictionary<string, string>
            {
                { "AU", "amazon.com.au" },
                { "BR", "amazon.com.br" },
                { "CA", "amazon.ca" },
                { "CN", "amazon.cn" },
                { "DE", "amazon.de" },
                { "ES", "amazon.es" },
                { "FR", "amazon.fr" },
                { "GB", "amazon.co.uk" },
                { "IT", "amazon.it" },
                { "JP", "amazon.co.jp" },
                { "PT", "amazon.com.br" },
                { "US", "amazon.com" },
            },
            "LocationToDomainMap is used with links before the user has logged in.",
            "After login, UserInfo.Domain is used based on server response.",
            "Generally this is updated as the app is updated for international expansion."
        );

        private static readonly Logger _log = LogManager.GetLogger(typeof(LinkCommandFactory));

        private static class LogEvents
        {
            public static LogEventTemplate LaunchUrlFailure = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "LaunchUrlFailure",
                Message = "Method='{0}', Domain='{1}'"
            }.Build();

            public static LogEventTemplate LoggingFailure = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "LoggingFailure",
                Message = "Method='{0}', Domain='{1}'"
            }.Build();
        }

        /// <summary>
        /// Second launcher, tried with the same URL only after _launchUrl throws.
        /// </summary>
        private Action<string> _fallbackLaunchUrl;
        private Action<string> _launchUrl;
        /// <summary>
        /// Maps a link name to a format string; its Value is read on every GetLink call, so format
        /// changes apply without rebuilding commands.
        /// </summary>
        private Configurable<Dictionary<string, string>> _linkFormats;

        /// <summary>
        /// All three arguments pass through Require.IsNotNull before being stored.
        /// </summary>
        public LinkCommandFactory(Configurable<Dictionary<string, string>> linkFormats, Action<string> launchUrl, Action<string> fallbackLaunchFunc)
        {
            _linkFormats = Require.IsNotNull(linkFormats, () => linkFormats);
            _launchUrl = Require.IsNotNull(launchUrl, () => launchUrl);
            _fallbackLaunchUrl = Require.IsNotNull(fallbackLaunchFunc, () => fallbackLaunchFunc);
        }

        /// <summary>
        /// Commands are created for every UserLink name, even names with no format; a missing
        /// format only shows up when the command runs, as an empty URL.
        /// </summary>
        public Dictionary<string, ICommand> GetAllLinks()
        {
            var commands = new Dictionary<string, ICommand>();
            var links = Enum.GetNames(typeof(UserLink));

            foreach (var link in links)
            {
                commands.Add(link, GetCommand(link));
            }
            return commands;
        }

        public ICommand GetCommand(UserLink link)
        {
            return GetCommand(link.ToString());
        }

        /// <summary>
        /// formattedString and domain are captured by the async action and shared by every
        /// execution of this one command. GetLink never throws, so the outer catch is reached only
        /// when _launchUrl or the first metric call fails.
        /// </summary>
        public ICommand GetCommand(string link)
        {
            ReactiveCommand command = new ReactiveCommand();
            var formattedString = String.Empty;
            var domain = String.Empty;
            command.RegisterAsyncAction(_ =>
            {
                string messageFormat = String.Empty;
                string title = String.Empty;
                try
                {
                    // The domain read here is used only as context for the failure logs.
                    domain = SolraBex.Configuration.UserInfo.Domain;
                    // An unknown link or a formatting error gives an empty string here, and that
                    // empty string is passed to the launcher.
                    formattedString = GetLink(link);
                    _launchUrl(formattedString);
                    BusinessMetrics.Fire(BusinessMetricEventName.ButtonClicked, link);
                }
                catch (Exception ex)
                {
                    _log.Event(LogEvents.LaunchUrlFailure, ex, RuntimeUtility.MethodName(), domain);
                    try
                    {
                        // Retries with the URL computed in this execution.
                        _fallbackLaunchUrl(formattedString);

                        BusinessMetrics.Fire(BusinessMetricEventName.DefaultBrowserNotFound, link);

                        // Health metric reporting which browsers are installed and which one is
                        // the default, for the case where the primary launch failed.
                        var metricTemplate = new MetricTemplate.Builder
                        {
                            Level = Level.Info,
                            Name = "Links"
                        }.Build();

                        // Case-sensitive substring checks on the default browser's name; each
                        // result becomes 1 or 0 in the metric below.
                        var isFirefox = Platform.Environment.DefaultHttpBrowser.Contains("Firefox");
                        var isIE = Platform.Environment.DefaultHttpBrowser.Contains("IE");
                        var isChrome = Platform.Environment.DefaultHttpBrowser.Contains("Chrome");

                        // DefaultBrowserNotFound is always 1 here; every other entry is a 0/1
                        // flag.
                        _log.HealthMetric(metricTemplate, new Dictionary<string, object>
                        {
                            { BusinessMetricEventName.DefaultBrowserNotFound.ToString(), 1 },
                            { BusinessMetricEventName.UserHasIE.ToString(), Platform.Environment.HasIE ? 1 : 0 },
                            { BusinessMetricEventName.UserHasFirefox.ToString(), Platform.Environment.HasFirefox ? 1 : 0 },
                            { BusinessMetricEventName.UserHasChrome.ToString(), Platform.Environment.HasChrome ? 1 : 0 },
                            { BusinessMetricEventName.DefaultBrowserIsFF.ToString(), isFirefox ? 1 : 0},
                            { BusinessMetricEventName.DefaultBrowserIsIE.ToString(), isIE ? 1 : 0},
                            { BusinessMetricEventName.DefaultBrowserIsChrome.ToString(), isChrome ? 1 : 0}
                        });
                    }
                    catch (Exception loggingEx)
                    {
                        // Reached when the fallback launch or its metrics fail. The user is told
                        // no browser was found, and the message includes the URL so it can be
                        // opened by hand.
                        _log.Event(LogEvents.LoggingFailure, loggingEx, RuntimeUtility.MethodName(), domain);
                        messageFormat = CoreTranslations.cloud_drive_desktop_no_browser_found_msg_text;
                        title = CoreTranslations.cloud_drive_desktop_no_browser_found_msg_header;
                        // The translated format's {0} receives the URL.
                        string message = string.Format(messageFormat, formattedString);
                        Pickers.Message(title, message);

                        BusinessMetrics.Fire(BusinessMetricEventName.UnableToLaunchLink, link);

                        var metricTemplate = new MetricTemplate.Builder
                        {
                            Level = Level.Info,
                            Name = "Links"
                        }.Build();

                        // Records a single count of links that could not be opened at all.
                        _log.HealthMetric(metricTemplate, new Dictionary<string, object>
                        {
                            { BusinessMetricEventName.UnableToLaunchLink.ToString(), 1 },
                        });
                    }
                }

            });

            return command;
        }

        public string GetLink(UserLink link)
        {
            return GetLink(link.ToString());
        }

        /// <summary>
        /// Returns an empty string on any failure: a missing format, a failed domain lookup, or a
        /// format needing more arguments than {0}. For example, location "NZ" is not in
        /// LocationToDomainMap and falls back to the hard-coded default, while "PT" and "BR" map to
        /// the same domain.
        /// </summary>
        public string GetLink(string link)
        {
            string formattedString = string.Empty;
            string linkFormat = string.Empty;
            string domain = string.Empty;

            try
            {
                // A missing key leaves linkFormat null and fails this check. Either the check
                // throwing or String.Format on a null format ends in the catch below with an empty
                // result.
                Require.AreEqual(true, _linkFormats.Value.TryGetValue(link, out linkFormat), "linkFormats", link + " not defined");
                domain = SolraBex.Configuration.UserInfo.Domain;

                // Only these two link names use the location; every other link keeps the user's
                // domain.
                if (UserLink.ForgotPassword.ToString().Equals(link) || UserLink.NewAccount.ToString().Equals(link))
                {
                    // back channel links are based on location, not language
                    var location = LocaleConfiguration.Location.Value.ToString();
                    if (LocationToDomainMap.Value.ContainsKey(location))
                    {
                        domain = LocationToDomainMap.Value[location];
                    }
                    else
                    {
                        // Used when the location code has no entry in the map.
                        domain = "amazon.com"; // default value if we cannot determine the location
                    }
                }
                // A format with a placeholder above {0} throws FormatException here, which the
                // empty catch turns into an empty result.
                formattedString = String.Format(linkFormat, domain);
            }
            catch (Exception)
            {
            }

            return formattedString;
        }
    }
}
