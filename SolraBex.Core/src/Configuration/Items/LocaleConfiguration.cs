/*
 * Default locale settings, tagged TestOnly, taken from the current culture settings and the
 * location lookup when the class initializes.
 */
using System.Globalization;
using System.Linq.Expressions;
using Platform.Utility;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.TestOnly)]
    public static class LocaleConfiguration
    {
        /// <summary>
        /// The defaults reflect the culture of the thread that first touches this class.
        /// </summary>
        public static readonly Configurable<CultureInfo> Formats = new Configurable<CultureInfo>(() => Formats, CultureInfo.CurrentCulture);
        public static readonly Configurable<CultureInfo> Language = new Configurable<CultureInfo>(() => Language, CultureInfo.CurrentUICulture);
        public static readonly Configurable<string> Location = new Configurable<string>(() => Location, LocationUtility.LocationGet());
    }
}
