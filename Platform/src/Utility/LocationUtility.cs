using System.Globalization;

namespace Platform.Utility
{
    /// <summary>
    /// Where the user is: the country of the current region as a two-letter ISO 3166 code,
    /// e.g. "US". It is read during static initialization (LocaleConfiguration.Location).
    /// </summary>
    public static class LocationUtility
    {
        public static string LocationGet()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
    }
}
