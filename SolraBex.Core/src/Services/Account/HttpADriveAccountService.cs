/*
 * Calls three operations of a remote account service (create account, read account details, read
 * external endpoints) and turns each HTTP reply into a typed response. Each public method builds a
 * form parameter map and hands it, with a metric name, to GetResponseAsStringAsync. That helper
 * sends through the retry handler, checks the CDS account before every attempt and posts through
 * an authenticated client. The reply is wrapped in StringResponse, which reads the body once.
 * Success parses JSON where needed. Failure logs the operation name, status and body, then maps
 * the HTTP status to a RequestStatus.
 */
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Account.Types;
using SolraBex.Services.Authentication;
using SolraBex.Services.Backoff;
using SolraBex.Services.CDS;
using SolraBex.Services.ErrorHandling;
using SolraBex.Utility;
using Newtonsoft.Json;
using Platform.Diagnostics;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.Account
{
	/// <summary>
	/// Stateless per call: all fields are set once in the constructor, and each request builds its
	/// own parameter map and message.
	/// </summary>
	public class HttpADriveAccountService : ADriveAccountService
	{
		private static Logger _log = LogManager.GetLogger(typeof(HttpADriveAccountService));
		private readonly AuthenticatedClientProvider _clientProvider;
		private readonly RetryHandler _retryHandler;
		private readonly CDSService _accountService;

		public HttpADriveAccountService(AuthenticatedClientProvider clientProvider, RetryHandler backoffPolicy, CDSService accountService)
		{
			this._clientProvider = Require.IsNotNull<AuthenticatedClientProvider>(clientProvider, "AuthenticatedClientProvider");
			this._retryHandler = Require.IsNotNull<RetryHandler>(backoffPolicy, "Backoff handler");
			this._accountService = Require.IsNotNull<CDSService>(accountService, () => accountService);
		}

		public async Task<ServiceResponse> CreateAccountAsync(CancellationToken cancellationToken)
		{
			ServiceResponse response = new ServiceResponse();
			Dictionary<string, string> requestParameters = new Dictionary<string, string>();
			// The "Operation" entry is both sent to the server and read back on failure as the
			// name passed to ADriveFailure.
			requestParameters.Add("Operation", "createAccount");
			requestParameters.Add("termsOfUse", Constants.TermsOfUseVersion);
			requestParameters.Add("customerId", "");
			requestParameters.Add("ContentType", "JSON");
			StringResponse stringResponse = await this.GetResponseAsStringAsync(requestParameters, ServiceCallName.ADCreateAccount, cancellationToken);
			if (stringResponse.IsSuccessStatusCode)
			{
				response.StatusCode = RequestStatus.Success;
			}
			else
			{
				ADriveService.ADriveFailure(_log, requestParameters["Operation"], stringResponse.StatusCode, stringResponse.ResponseString);
				response.StatusCode = ADriveService.MapStatusCode(stringResponse.StatusCode, "");
			}
			return response;
		}

		public async Task<AccountDetailsResponse> GetAccountDetailsAsync(CancellationToken cancellationToken)
		{
			AccountDetailsResponse response = new AccountDetailsResponse();
			Dictionary<string, string> requestParameters = new Dictionary<string, string>();
			requestParameters.Add("Operation", "getAccountDetails");
			requestParameters.Add("customerId", "");
			requestParameters.Add("ContentType", "JSON");
			StringResponse stringResponse = await this.GetResponseAsStringAsync(requestParameters, ServiceCallName.ADGetAccountDetails, cancellationToken);
			if (stringResponse.IsSuccessStatusCode)
			{
				// The nested chain is reached without null checks; the wrapper constructors
				// pre-create the inner objects, so a reply that omits them still yields a non-null
				// path, and CustomerId is then null.
				GADWrapper getAccountDetailResponse = JsonConvert.DeserializeObject<GADWrapper>(stringResponse.ResponseString);
				response.CustomerId = getAccountDetailResponse.GetAccountDetailsResponse.GetAccountDetailsResult.CustomerId;
				response.StatusCode = RequestStatus.Success;
			}
			else
			{
				ADriveService.ADriveFailure(_log, requestParameters["Operation"], stringResponse.StatusCode, stringResponse.ResponseString);
				response.StatusCode = ADriveService.MapStatusCode(stringResponse.StatusCode, "");
			}
			return response;
		}

		public async Task<EndpointResponse> GetEndpointsExternalAsync(CancellationToken cancellationToken)
		{
			EndpointResponse response = new EndpointResponse();
			Dictionary<string, string> requestParameters = new Dictionary<string, string>();
			requestParameters.Add("Operation", "getEndpointsExternal");
			requestParameters.Add("customerId", "");
			requestParameters.Add("ContentType", "JSON");
			StringResponse stringResponse = await this.GetResponseAsStringAsync(requestParameters, ServiceCallName.ADGetEndpointRequest, cancellationToken);
			if (stringResponse.IsSuccessStatusCode)
			{
				GEEWrapper getEndpointResponse = JsonConvert.DeserializeObject<GEEWrapper>(stringResponse.ResponseString);
				// The endpoint is looked up under a key taken from configuration; if the reply
				// lacks that key, the Dictionary indexer throws KeyNotFoundException.
				string endpoint = getEndpointResponse.GetEndpointsExternalResponse.GetEndpointsExternalResult[ADriveConfiguration.EndpointKey.Value];
				if (!endpoint.StartsWith("http"))
				{
					endpoint = ADriveConfiguration.DefaultProtocol.Value + endpoint;
				}
				response.StatusCode = RequestStatus.Success;
				response.Endpoint = new Uri(endpoint);
				// The comparison is exact and case-sensitive, so "yes" gives false; a missing
				// "customerExists" key throws like the endpoint lookup.
				response.CustomerExists = getEndpointResponse.GetEndpointsExternalResponse.GetEndpointsExternalResult["customerExists"].Equals("YES");
			}
			else
			{
				ADriveService.ADriveFailure(_log, requestParameters["Operation"], stringResponse.StatusCode, stringResponse.ResponseString);
				response.StatusCode = ADriveService.MapStatusCode(stringResponse.StatusCode, "");
			}
			return response;
		}

		private async Task<StringResponse> GetResponseAsStringAsync(Dictionary<string, string> requestParameters, ServiceCallName metricName, CancellationToken cancellationToken)
		{
			// The lambda runs once per attempt, so a fresh HttpRequestMessage is built each time;
			// HttpClient refuses to send the same request message twice.
			HttpResponseMessage httpResponse = await this._retryHandler.SendWithRetryAsync(async () =>
			{
				// An invalid account skips the network entirely and produces a synthetic 401,
				// which callers handle like any other failed reply.
				bool isValidAccount = await this._accountService.IsValidAccount(cancellationToken);
				if (!isValidAccount)
				{
					return new HttpResponseMessage(HttpStatusCode.Unauthorized);
				}
				// The empty URI leaves the target to the client returned for ResolvedEndpoint.
				HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "");
				request.Headers.Add("Accept", "application/json");
				ServiceMetric.SetMetricName(request, metricName);
				// The parameters are form-url-encoded as the POST body, so the operation name
				// travels as a form field, not in the path.
				request.Content = new FormUrlEncodedContent(requestParameters);
				HttpClient client = this._clientProvider.GetAuthenticatedHttpClient(ADriveConfiguration.ResolvedEndpoint);
				return await client.SendAsync(request, cancellationToken);
			}, cancellationToken);
			return new StringResponse(httpResponse);
		}

		private class StringResponse
		{
			private readonly HttpResponseMessage _response;

			/// <summary>
			/// The body is read as soon as the wrapper is built, so callers can use ResponseString
			/// several times without reading the content again.
			/// </summary>
			public StringResponse(HttpResponseMessage response)
			{
				this._response = Require.IsNotNull<HttpResponseMessage>(response, "Underlying response");
				// A response with no content gives an empty string, so the failure logging always
				// receives a non-null body.
				if (this._response.Content != null)
				{
					this.ResponseString = this._response.Content.ReadAsStringAsync().Result;
				}
				else
				{
					this.ResponseString = string.Empty;
				}
			}

			public bool IsSuccessStatusCode =>
				this._response.IsSuccessStatusCode;

			public string ResponseString { get; private set; }

			public HttpStatusCode StatusCode =>
				this._response.StatusCode;
		}
	}
}
