/*
 * Cookie block for a cookie request: a domain plus name/value cookies.
 */
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using Newtonsoft.Json;

	internal class Cookies
    {
        public string domain { get; set; }

        public WebSiteCookie[] website_cookies { get; set; }
    }
}
