
/*
 * Defines user-level settings with their defaults; RefreshToken is marked ProtectedUser instead.
 * CustomerID's "UNKNOWN_CUSTOMER" default is the value CheckCustomerId in
 * ADriveConfigurationSource compares against. AuthCountry and Domain are plain mutable strings,
 * not configurables.
 */
namespace SolraBex.Configuration
{
    [ConfigurableOptions(ConfigurableOption.User)]
    public static class UserInfo
    {
        public static readonly Configurable<string> CustomerID = new Configurable<string>(() => CustomerID, "UNKNOWN_CUSTOMER");

        public static readonly Configurable<string> Email = new Configurable<string>(() => Email, defaultValue: string.Empty);

        public static readonly Configurable<string> Name = new Configurable<string>(() => Name, defaultValue: string.Empty);

        [ConfigurableOptions(ConfigurableOption.ProtectedUser)]
        public static readonly Configurable<string> RefreshToken = new Configurable<string>(() => RefreshToken, defaultValue: string.Empty);

        public static string AuthCountry = "US";

        public static string Domain = "amazon.com";
    }
}
