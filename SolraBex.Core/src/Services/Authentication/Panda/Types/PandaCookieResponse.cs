/*
 * Raw reply shapes: a token reply that carries either the token or error fields, and register and
 * cookie replies that pair a request_id with a response container.
 */
namespace SolraBex.Services.Authentication.Panda.Types
{
	using Newtonsoft.Json;

	internal class PandaAccessTokenResponse
    {
        public string access_token { get; set; }

        public string error { get; set; }

        public string error_description { get; set; }

        public int expires_in { get; set; }

        public string token_type { get; set; }
    }

    internal class PandaRegisterResponse
    {
        public string request_id { get; set; }

        public RegisterResponseContainer response { get; set; }
    }

    internal class PandaCookieResponse
    {
        public string request_id { get; set; }

        public CookieResponseContainer response { get; set; }
    }
}
