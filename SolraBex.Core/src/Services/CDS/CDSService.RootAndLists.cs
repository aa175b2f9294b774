/*
 * Each public method here first resolves the service endpoint through EndpointResponse. Only when
 * that succeeds does it build a GET request against the endpoint's metadataUrl plus a relative
 * path, tag the request with a metric name, and send it with an authenticated client from
 * _httpClientProvider. Otherwise it returns a response that carries only the endpoint's status.
 * GetRootNode and ListChildren run the build-and-send inside _retryHandler.SendWithRetryAsync,
 * while GetUsage, ListNodes and ListPropertiesForNode send once. The request-sending methods pass
 * both _cancellationTokenGlobal and the caller's optional token to the perform helpers, and
 * IsValidAccount waits on the _accountValidator task instead of sending anything.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Platform.Diagnostics;
using Platform.Utility;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Diagnostics;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        public async Task<CDSResponse<CDSGetRootNodeResponse>> GetRootNode(CancellationToken? cancellationTokenNullable = null)
        {
            CDSResponse<CDSGetRootNodeResponse> returnValue;

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();

            // The status is set before the retry call for two reasons: it is what the caller gets
            // back when the endpoint lookup fails, and C# does not count the assignment inside the
            // lambda as definite assignment.
            returnValue = new CDSResponse<CDSGetRootNodeResponse>(endpointResponse.Status);

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse getEndpointResponse = endpointResponse.Content;

                Uri baseUri = getEndpointResponse.metadataUrl;
                // Root nodes come from the same nodes path that ListNodes uses and are narrowed by
                // the isRoot:true filter in the request parameters.
                Uri relativeUri = CDSConfiguration.CDSRelativeUriNodes.Value;
                HttpMethod httpMethod = HttpMethod.Get;

                CDSGetRootNodeRequestParameters request = new CDSGetRootNodeRequestParameters()
                {
                    filters = "isRoot:true"
                };
                string appId = _cdsAuthentication.AppId;

                // The delegate builds a new HttpRequestMessage on every attempt because HttpClient
                // will not send the same message instance twice. The retry handler receives
                // CancellationToken.None, so the caller's token reaches only the individual
                // attempts.
                await _retryHandler.SendWithRetryAsync(async () =>
                {
                    HttpRequestMessage nodesRequest = CDSService.BuildRequest<CDSGetRootNodeRequestParameters>(baseUri, relativeUri, httpMethod,
                                                                                            request, appId);
                    ServiceMetric.SetMetricName(nodesRequest, ServiceCallName.GetRootNode);
                    HttpClient nodesClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                    // Each attempt overwrites returnValue, so the method returns the result of
                    // whichever attempt ran last.
                    returnValue = await PerformStandardOperation<CDSGetRootNodeResponse>(nodesClient, nodesRequest, _cancellationTokenGlobal, cancellationTokenNullable);
                    // The retry handler gets the original HTTP status code mapped by
                    // MapToOfficialMessage rather than the CDSResponse itself.
                    return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                },
                CancellationToken.None);

            }
            return returnValue;
        }

        public async Task<CDSResponse<CDSGetUsageResponse>> GetUsage(CancellationToken? cancellationTokenNullable = null)
        {
            CDSResponse<CDSGetUsageResponse> returnValue;

            // Unlike GetRootNode, returnValue is assigned in both branches here, because nothing
            // is sent through a lambda.
            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse getEndpointResponse = endpointResponse.Content;

                Uri baseUri = getEndpointResponse.metadataUrl;
                Uri relativeUri = CDSConfiguration.CDSRelativeUriUsage.Value;

                HttpMethod httpMethod = HttpMethod.Get;

                CDSGetUsageRequestParameters request = new CDSGetUsageRequestParameters();
                string appId = _cdsAuthentication.AppId;

                // The usage request has no retry wrapper, so a failed call is returned to the
                // caller as is.
                HttpRequestMessage usageRequest = CDSService.BuildRequest<CDSGetUsageRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                ServiceMetric.SetMetricName(usageRequest, ServiceCallName.GetUsage);
                
                HttpClient usageClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
                returnValue = await PerformStandardOperation<CDSGetUsageResponse>(usageClient, usageRequest, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            else
            {
                // When the endpoint lookup fails, its status is passed through unchanged and no
                // usage request is built.
                returnValue = new CDSResponse<CDSGetUsageResponse>(endpointResponse.Status);
            }
            return returnValue;
        }

        public async Task<bool> IsValidAccount(CancellationToken? cancellationTokenNullable = null)
        {
            // No request is made here. The method awaits the shared validation task and falls back
            // to CancellationToken.None when the caller supplies no token.
            return await _accountValidator.Task.WaitWithCancellation(cancellationTokenNullable ?? CancellationToken.None);
        }

        public async Task<CDSResponse<CDSStandardListResponse>> ListChildren(string id, CancellationToken? cancellationTokenNullable = null)
        {
            // Only null is rejected here. The id is then substituted into the path text unchanged.
            Require.IsNotNull(id);

            CDSResponse<CDSStandardListResponse> returnValue;

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();
            // As in GetRootNode, pre-setting the status both covers a failed endpoint lookup and
            // satisfies definite assignment, since the real result is assigned inside the retry
            // lambda.
            returnValue = new CDSResponse<CDSStandardListResponse>(endpointResponse.Status);

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse getEndpointResponse = endpointResponse.Content;

                Uri baseUri = getEndpointResponse.metadataUrl;
                // For id "abc" the relative path becomes "nodes/abc/children", resolved against
                // metadataUrl.
                Uri relativeUri = new Uri("nodes/{id}/children".Replace("{id}", id), UriKind.Relative);

                HttpMethod httpMethod = HttpMethod.Get;
                CDSListChildrenRequestParameters request = new CDSListChildrenRequestParameters();
                string appId = _cdsAuthentication.AppId;

                await _retryHandler.SendWithRetryAsync(async () =>
                {
                    HttpRequestMessage childrenRequest = CDSService.BuildRequest<CDSListChildrenRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                    ServiceMetric.SetMetricName(childrenRequest, ServiceCallName.ListChildren);
                    HttpClient childrenClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                    // PerformListOperation also receives the request parameters object, unlike the
                    // PerformStandardOperation calls elsewhere in this file.
                    returnValue = await PerformListOperation(childrenClient, childrenRequest, request, _cancellationTokenGlobal, cancellationTokenNullable);
                    return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                }, CancellationToken.None);

            }

            return returnValue;
        }

        /// <summary>
        /// The filters and limit arguments are copied into the request unchanged, so the defaults
        /// of null and 0 go through as they are. shortCircuit is used only by PerformListOperation.
        /// </summary>
        public async Task<CDSResponse<CDSStandardListResponse>> ListNodes(String filtersIn = null, long limitIn = 0, CancellationToken? cancellationTokenNullable = null, bool shortCircuit = false)
        {
            CDSResponse<CDSStandardListResponse> returnValue;

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse getEndpointResponse = endpointResponse.Content;

                Uri baseUri = getEndpointResponse.metadataUrl;
                Uri relativeUri = CDSConfiguration.CDSRelativeUriNodes.Value;

                HttpMethod httpMethod = HttpMethod.Get;

                CDSListNodesRequestParameters request = new CDSListNodesRequestParameters()
                {
                    filters = filtersIn,
                    limit = limitIn
                };
                string appId = _cdsAuthentication.AppId;

                HttpRequestMessage nodesRequest = CDSService.BuildRequest<CDSListNodesRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                ServiceMetric.SetMetricName(nodesRequest, ServiceCallName.ListNodes);
                // The client is fetched for the same baseUri that the request targets, so it
                // matches the resolved endpoint.
                HttpClient childrenClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
                // This is a single send with no retry, unlike ListChildren, even though both go
                // through PerformListOperation.
                returnValue = await PerformListOperation(childrenClient, nodesRequest, request, _cancellationTokenGlobal, cancellationTokenNullable, shortCircuit);
            }
            else
            {
                returnValue = new CDSResponse<CDSStandardListResponse>(endpointResponse.Status);
            }
            return returnValue;
        }

        public async Task<CDSResponse<CDSListPropertiesResponse>> ListPropertiesForNode(string id, string owner="peldatra1.account.ABC", CancellationToken? cancellationTokenNullable = null)
        {
            // Nulls throw here, while empty strings are handled below as an error.
            Require.IsNotNull(id);
            Require.IsNotNull(owner);

            CDSResponse<CDSListPropertiesResponse> returnValue;

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();
            returnValue = new CDSResponse<CDSListPropertiesResponse>(endpointResponse.Status);

            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse getEndpointResponse = endpointResponse.Content;

                Uri baseUri = getEndpointResponse.metadataUrl;
                Uri relativeUri;

                // If id or owner is empty, the method returns Error without sending anything,
                // since the path would be incomplete.
                if (!(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(owner)))
                {
                    // The owner placeholder is replaced before the id placeholder, and the
                    // resulting text becomes a relative Uri under metadataUrl.
                    relativeUri = new Uri(CDSConfiguration.CDSRelativeUriPropertiesFormat.Replace(CDSConfiguration.CDS_owner, owner).Replace(CDSConfiguration.CDS_ID, id), UriKind.Relative);
                }
                else
                {
                    return new CDSResponse<CDSListPropertiesResponse>(RequestStatus.Error);
                }
               
                HttpMethod httpMethod = HttpMethod.Get;
                // The parameters object is left empty because the owner and id already travel in
                // the path.
                CDSListPropertiesRequestParameters request = new CDSListPropertiesRequestParameters()
                {

                };
                string appId = _cdsAuthentication.AppId;

                HttpRequestMessage propertyRequest = CDSService.BuildRequest<CDSListPropertiesRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                ServiceMetric.SetMetricName(propertyRequest, ServiceCallName.ListProperties);
                HttpClient propertyClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                // Property listing is sent once without the retry handler, so a transient failure
                // comes straight back in returnValue.
                returnValue = await CDSService.PerformStandardOperation<CDSListPropertiesResponse>(propertyClient, propertyRequest, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            return returnValue;
        }
    }
}
