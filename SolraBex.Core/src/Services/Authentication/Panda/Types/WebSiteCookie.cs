/*
 * Two cookie shapes: WebSiteCookie is just a name and value, while WebSiteCookieResponse adds
 * domain, path, expiry and the HttpOnly and Secure flags.
 */
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using System;

	using Newtonsoft.Json;

	public class WebSiteCookie
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class WebSiteCookieResponse
    {
        public string Domain { get; set; }

        public DateTime Expires { get; set; }

        public bool HttpOnly { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public bool Secure { get; set; }

        public string Value { get; set; }
    }
}
