/*
 * Service result carrying an AccessToken; the token-taking constructor marks the status Success,
 * while the other two constructors leave AccessToken null.
 */
using Newtonsoft.Json;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using Newtonsoft.Json;

	public class AccessTokenResponse : ServiceResponse
    {
        public AccessTokenResponse(AccessToken accessToken)
            : base(RequestStatus.Success)
        {
            AccessToken = accessToken;
        }

		public AccessTokenResponse()
		{
		}

		public AccessTokenResponse(RequestStatus requestStatus) : base(requestStatus)
		{
		}

		public AccessToken AccessToken { get; private set; }
    }
}
