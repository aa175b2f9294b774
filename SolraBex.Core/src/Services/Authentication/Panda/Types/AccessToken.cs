/*
 * Holds an access token string together with the absolute time it expires; both are set only by
 * the constructor and exposed read-only.
 */
using System;
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using System;

	using Newtonsoft.Json;

	public class AccessToken
    {
        public AccessToken(string accessToken, DateTimeOffset absoluteExpiryTime)
        {
            Token = accessToken;
            AbsoluteExpiryTime = absoluteExpiryTime;
        }

        public DateTimeOffset AbsoluteExpiryTime { get; private set; }
        public string Token { get; private set; }
    }
}
