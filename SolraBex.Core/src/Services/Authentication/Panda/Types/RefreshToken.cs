/*
 * Wraps a refresh token string, set once by the constructor and read-only afterwards.
 */
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using Newtonsoft.Json;

	public class RefreshToken
    {
        public RefreshToken(string refreshToken)
        {
            Token = refreshToken;
        }

        public string Token { get; private set; }
    }
}
