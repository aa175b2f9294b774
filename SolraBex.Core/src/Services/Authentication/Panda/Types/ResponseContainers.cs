/*
 * Nested reply shapes for the register and cookie calls. Each container has an error slot and a
 * success slot, and these classes do not ensure that only one is set, so readers must check both.
 * Register success carries an access and refresh token pair, cookie success carries website
 * cookies instead, and both carry the same customer_info extension.
 */
namespace SolraBex.Services.Authentication.Panda.Types
{
	using Newtonsoft.Json;

	internal class RegisterResponseContainer
    {
        public Error error { get; set; }

        public RegisterSuccess success { get; set; }
    }

    internal class CookieResponseContainer
    {
        public Error error { get; set; }

        public CookieSuccess success { get; set; }
    }

    internal class RegisterSuccess
    {
        public string customer_id { get; set; }

        public Extensions extensions { get; set; }

        public Tokens tokens { get; set; }
    }

    internal class CookieSuccess
    {
        public string customer_id { get; set; }

        public Extensions extensions { get; set; }

        public CookieTokens tokens { get; set; }
    }

    internal class Tokens
    {
        public BearerToken bearer { get; set; }
    }

    internal class CookieTokens
    {
        /// <summary>
        /// Full cookie attributes, unlike the name/value WebSiteCookie used in requests.
        /// </summary>
        public WebSiteCookieResponse[] website_cookies { get; set; }
    }

    /// <summary>
    /// The refresh token arrives in the same object as the access token and its lifetime.
    /// </summary>
    internal class BearerToken
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
    }

    internal class Error
    {
        public string code { get; set; }

        public string detail { get; set; }

        public string message { get; set; }
    }

    internal class Extensions
    {
        public CustomerInfo customer_info { get; set; }
    }

    internal class CustomerInfo
    {
        public string account_pool { get; set; }

        public string country_of_residence { get; set; }

        public string given_name { get; set; }

        public string name { get; set; }

        public string preferred_marketplace { get; set; }

        public string source_of_country_of_residence { get; set; }

        public string user_id { get; set; }
    }
}
