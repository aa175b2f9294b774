/*
 * Request bodies for two calls: PandaRegisterRequest authenticates with an email and password,
 * PandaCookieRequest with an existing access token. Each constructor builds its auth_data block so
 * callers can fill fields straight away; cookies, registration_data and both requested_ arrays
 * stay null until set.
 */
using SolraBex.DataObjects;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using SolraBex.DataObjects;

	using Newtonsoft.Json;

	internal class AuthData
    {
        public AuthData()
        {
            // Created here so callers can assign auth_data.email_password.email without a null
            // check.
            email_password = new EmailPassword();
        }

        public EmailPassword email_password { get; set; }
    }

    internal class AuthDataAccessToken
    {
        public AuthDataAccessToken(string accessToken)
        {
            access_token = accessToken;
        }

        public string access_token { get; set; }
    }

    internal class EmailPassword
    {
        public string email { get; set; }
        public string password { get; set; }
    }

    internal class RegisterCookies
    {
        public string domain { get; set; }
    }

    internal class PandaCookieRequest
    {
        public PandaCookieRequest(string accessToken)
        {
            auth_data = new AuthDataAccessToken(accessToken);
        }

        public AuthDataAccessToken auth_data { get; set; }

        /// <summary>
        /// Unlike the register request's RegisterCookies, this block can also list website_cookies.
        /// </summary>
        public Cookies cookies { get; set; }
        public RegistrationData registration_data { get; set; }
        public string[] requested_extensions { get; set; }
        public string[] requested_token_type { get; set; }
    }

    internal class PandaRegisterRequest
    {
        public PandaRegisterRequest()
        {
            auth_data = new AuthData();
        }

        public AuthData auth_data { get; set; }

        public RegisterCookies cookies { get; set; }
        public RegistrationData registration_data { get; set; }
        public string[] requested_extensions { get; set; }
        public string[] requested_token_type { get; set; }
    }
}
