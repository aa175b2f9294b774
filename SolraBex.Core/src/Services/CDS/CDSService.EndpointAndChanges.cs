/*
 * Implements the CDS calls that first look up a per-customer endpoint and then query it.
 * GetEndpoint sends a GET with the customer ID to the configured external base URI, and resends it
 * through the retry handler, keeping the result of the last attempt. GetCampaignAsync,
 * GetChangesAsync and GetAvailableBenefitsAsync each begin with EndpointResponse(). Only on
 * Success do they call the returned metadataUrl plus a configured relative path; otherwise they
 * return an empty response carrying that failure status. Every request carries the
 * authentication's AppId and goes through an authenticated client bound to the target base URI.
 */
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Metrics;
using Platform.Diagnostics;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.CDS
{
	public partial class CDSService
	{
        /// <summary>
        /// Takes the client provider as an argument, unlike the other calls, which use the
        /// _httpClientProvider field. The caller's token reaches each attempt, while the retry
        /// handler itself is given CancellationToken.None.
        /// </summary>
        private async Task<CDSResponse<CDSGetEndpointResponse>> GetEndpoint(AuthenticatedClientProvider httpClientProvider, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(httpClientProvider, () => httpClientProvider);

            Uri baseUri = CDSConfiguration.CDSExternalBaseUri.Value;
            Uri relativeUri = CDSConfiguration.CDSRelativeUriEndpoint.Value;
            HttpMethod httpMethod = HttpMethod.Get;

            CDSGetEndpointRequestParameters request = new CDSGetEndpointRequestParameters();
            request.customerId = UserInfo.CustomerID.Value;
            string appId = _cdsAuthentication.AppId;

            // Starts as RequestStatus.None so there is always an object to return; each attempt
            // overwrites it, so the caller sees only the last attempt's outcome.
            var response = new CDSResponse<CDSGetEndpointResponse>(RequestStatus.None);

            Func<Task<HttpResponseMessage>> func = async () =>
            {

                //hide this inside of the lambda to allow for retry creates a new object for this call
                var httpRequestMessage = BuildRequest<CDSGetEndpointRequestParameters>(
                    baseUri: baseUri,
                    relativeUri: relativeUri,
                    httpMethod: httpMethod,
                    request: request,
                    appIdentificator: appId);

                // Tags the message so its metric is recorded under GetEndpoint.
                ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.GetEndpoint);
                var httpClient = httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                // The parsed result is stored in the outer variable because the delegate must
                // return an HttpResponseMessage, not the typed response.
                response = await PerformStandardOperation<CDSGetEndpointResponse>(httpClient, httpRequestMessage, cancellationTokenNullable);
                // MapToOfficialMessage turns the original status code into the message the retry
                // handler inspects for each attempt.
                return MapToOfficialMessage(response.OriginalResponseStatusCode);
            };

            await _retryHandler.SendWithRetryAsync(func, CancellationToken.None);

            return response;
        }

        public async Task<CDSResponse<CDSCampaignResponse>> GetCampaignAsync(CancellationToken? cancellationTokenNullable)
		{
			// Endpoint lookup comes first; its metadataUrl becomes the base URI for the campaign
			// request.
			CDSResponse<CDSGetEndpointResponse> response = await EndpointResponse();
			if (response.Status == RequestStatus.Success)
			{	
				CDSGetEndpointResponse endpoint = response.Content;
                Uri metadataUrl = endpoint.metadataUrl;
                Uri relativeUrl = CDSConfiguration.CDSGetCampaignDetails.Value;
                HttpMethod httpMethod = HttpMethod.Get;
				CDSGetCampaignRequestParameters request = new CDSGetCampaignRequestParameters();
                string appId = _cdsAuthentication.AppId;
                // The current locale's language name is passed to BuildRequest, unlike the changes
                // and benefits calls, which pass null there.
                string language = LocaleConfiguration.Language.Value.Name;
                HttpRequestMessage httpRequestMessage = CDSService.BuildRequest<CDSGetCampaignRequestParameters>(metadataUrl, relativeUrl, httpMethod, request, appId, null, language);

                ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.GetSplash);
                HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(metadataUrl);

                // Sent once, without the retry handler, under both the service-wide token and the
                // optional caller token.
                return await CDSService.PerformStandardOperation<CDSCampaignResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            // On failure there is no content, only the endpoint call's status; a failed endpoint
            // lookup therefore yields a campaign response with that same status.
            return new CDSResponse<CDSCampaignResponse>(response.Status);
		}



		public async Task<CDSResponse<List<CDSGetChangesResponse>>> GetChangesAsync(string checkpointIn, bool includePurgedIn, int limitIn, CancellationToken? cancellationTokenNullable)
		{
			CDSResponse<CDSGetEndpointResponse> response = await EndpointResponse();
			if (response.Status == RequestStatus.Success)
			{
				CDSGetEndpointResponse endpoint = response.Content;
                Uri metadataUrl = endpoint.metadataUrl;
				Uri relativeUrl = CDSConfiguration.CDSRelativeUriChanges.Value;
                HttpMethod httpMethod = HttpMethod.Post;
				CDSGetChangesRequestParameters request = new CDSGetChangesRequestParameters();
				request.checkpoint = checkpointIn;
				request.includePurged = includePurgedIn;
				request.limit = limitIn;
				string appId = _cdsAuthentication.AppId;
                HttpRequestMessage httpRequestMessage = CDSService.BuildRequest<CDSGetChangesRequestParameters>(metadataUrl, relativeUrl, httpMethod, request, appId, null, null);

                ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.GetChanges);
                HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(metadataUrl);

                // Links the service-wide token with the optional caller token, so either can
                // cancel the request; the using block disposes the linked source only after the
                // awaited call completes.
                CancellationTokenSource combinedCancellationToken = CDSService.CombineCancellationTokens(_cancellationTokenGlobal, cancellationTokenNullable);
				using (combinedCancellationToken)
				{	
					CancellationToken cancelToken = combinedCancellationToken.Token;
					CDSResponse<List<CDSGetChangesResponse>> responses = await CDSService.GetResponses<CDSGetChangesResponse>(httpClient, httpRequestMessage, true, cancelToken);
                    if (responses.Status == RequestStatus.Success)
                    {
                        IList<CDSGetChangesResponse> outputResponses = responses.Content;
                        List<CDSGetChangesResponse> outputFilteredResponses = new List<CDSGetChangesResponse>();

                        // Drops entries whose checkpoint is null; for example, three returned
                        // entries, one without a checkpoint, yield a list of two.
                        foreach (CDSGetChangesResponse changesResponse in outputResponses)
                        {
                            if (changesResponse.checkpoint != null)
                            {
                                outputFilteredResponses.Add(changesResponse);
                            }
                        }

                        // Builds a new Success response around the filtered list and keeps the
                        // original HTTP status code.
                        return new CDSResponse<List<CDSGetChangesResponse>>(RequestStatus.Success, outputFilteredResponses, responses.OriginalResponseStatusCode);
                    }
                    // Non-success results are returned as received, without filtering.
                    return responses;
                }
            }
            return new CDSResponse<List<CDSGetChangesResponse>>(response.Status);
		}



		public async Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenefitsAsync(CancellationToken? cancellationTokenNullable)
        {
            // Stays null until an attempt assigns it; on the success path it ends up holding the
            // last attempt's result.
            CDSResponse<CDSGetAvailableBenefitsResponse> returnValue = null;
			CDSResponse<CDSGetEndpointResponse> response = await EndpointResponse();
			if (response.Status == RequestStatus.Success)
			{
				CDSGetEndpointResponse endpoint = response.Content;
                Uri baseUri = endpoint.metadataUrl;
				Uri relativeUri = CDSConfiguration.CDSRelativeUriBenefits.Value;
                HttpMethod httpMethod = HttpMethod.Get;
				CDSGetAvailableBenefitsRequestParameters request = new CDSGetAvailableBenefitsRequestParameters();
                string appId = _cdsAuthentication.AppId;

                Func<Task<HttpResponseMessage>> func = async () =>
                {
                    // Built inside the delegate so every retry sends a new HttpRequestMessage,
                    // because HttpClient refuses to send the same message twice.
                    HttpRequestMessage httpRequestMessage = CDSService.BuildRequest<CDSGetAvailableBenefitsRequestParameters>(baseUri, relativeUri, httpMethod, request, appId, null, null);

                    HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                    returnValue = await CDSService.PerformStandardOperation<CDSGetAvailableBenefitsResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                    return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                };

                // As in GetEndpoint, the retry handler gets CancellationToken.None; cancellation
                // applies only inside each attempt.
                await _retryHandler.SendWithRetryAsync(func, CancellationToken.None);
            }
            else
            {
                // Endpoint failure: the status is copied and no request is sent.
                returnValue = new CDSResponse<CDSGetAvailableBenefitsResponse>(response.Status);
            }
            return returnValue;
		}
    }
}
