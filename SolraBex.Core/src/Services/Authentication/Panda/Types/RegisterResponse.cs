/*
 * Service result of a registration: only the full constructor marks the status Success and fills
 * the tokens, customer name and region; the other constructors leave them null.
 */
using SolraBex.DataObjects;

namespace SolraBex.Services.Authentication.Panda.Types
{
	using SolraBex.DataObjects;

	using Newtonsoft.Json;

	public class RegisterResponse : ServiceResponse
	{
		public RegisterResponse(
			RefreshToken refreshToken, 
			AccessToken accessToken,
			string customerName,
			string endpointName)
			: base(RequestStatus.Success)
		{
			RefreshToken = refreshToken;
			AccessToken = accessToken;
			CustomerName = customerName;
			// The endpointName argument is what Region reports.
			Region = endpointName;
		}

	    public RegisterResponse(RequestStatus status)
		    : base(status)
	    {
		}

		public RegisterResponse()
	    {

	    }

	    public AccessToken AccessToken { get; private set; }

	    public string CustomerName { get; private set; }

	    public RefreshToken RefreshToken { get; private set; }

	    public string Region { get; private set; }
	}
}
