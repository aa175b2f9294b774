using System;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Diagnostics;
using SolraBex.Diagnostics;
using SolraBex.Utility;
using SolraBex.Models;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Metrics;

#pragma warning disable 1591

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        #region RemoveChild
        /// <summary>
        /// The asynchronous operation to call the Remove Child API, which is used to remove another node from being a child of the parent.
        /// </summary>
        /// <param name="parentId">The node id of a folder to be the parent of this node.</param>
        /// <param name="childId">The node id of the child relative to the parent folder.</param>
        /// <param name="cancellationTokenNullable">Optional token to cancel the request.</param>
        /// <returns>CDSResponse where T is CDSRemoveChildResponse</returns>
        public async Task<CDSResponse<CDSRemoveChildResponse>> RemoveChild(string parentId, string childId, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(parentId, () => parentId);
            Require.IsNotNull(childId, () => childId);

            // Every call first resolves the endpoint, because all resource paths are relative to
            // the metadata URL it returns.
            var endpointResponse = await EndpointResponse();
            if (endpointResponse.Status == RequestStatus.Success)
            {

                var            baseUri             = endpointResponse.Content.metadataUrl;
                // Ids are substituted as plain text with no escaping, so an id holding "/" or "?"
                // changes the path that gets requested.
                var            resource            = "nodes/{parent}/children/{child}".Replace("{parent}", parentId);
                               // Runs after the parent substitution, so a parentId that itself
                               // contains "{child}" would have that text replaced by childId as
                               // well.
                               resource            = resource.Replace("{child}", childId);
                var            relativeUri         = new Uri(resource, UriKind.Relative);
                var            httpMethod          = HttpMethod.Delete;
                var            request             = new CDSRemoveChildRequestParameters();
                var            appId               = _cdsAuthentication.AppId;
                HttpRequestMessage httpRequestMessage = BuildRequest<CDSRemoveChildRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                // The metric name is attached to the message itself, so it must be set before the
                // message is sent.
                ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.RemoveChild);
                var            httpClient          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                // Both the service-wide token and the optional per-call token are passed along, so
                // either one can cancel the call.
                return await PerformStandardOperation<CDSRemoveChildResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                
            }

            // On endpoint failure no request is sent; the endpoint status is passed through with
            // no content.
            return new CDSResponse<CDSRemoveChildResponse>(endpointResponse.Status);
        }
        #endregion

        #region Restore
        /// <summary>
        /// The asynchronous operation to call the Restore API, which is used to restore nodes from trash.
        /// </summary>
        /// <param name="id">The node id of a folder you wish to restore.</param>
        /// <param name="cancellationTokenNullable">Optional token to cancel the request.</param>
        /// <returns>CDSResponse where T is CDSRestoreResponse</returns>
        public async Task<CDSResponse<CDSRestoreResponse>> Restore(string id, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);

            var endpointResponse = await EndpointResponse();
            if (endpointResponse.Status == RequestStatus.Success)
            {
                var            baseUri             = endpointResponse.Content.metadataUrl;
                // The id goes into the path unescaped; the request itself carries no body
                // parameters.
                var            resource            = "trash/{id}/restore".Replace("{id}", id);
                var            relativeUri         = new Uri(resource, UriKind.Relative);
                var            httpMethod          = HttpMethod.Post;
                var            request             = new CDSRestoreRequestParameters();
                var            appId               = _cdsAuthentication.AppId;
                HttpRequestMessage httpRequestMessage = BuildRequest<CDSRestoreRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.Restore);
                var            httpClient          = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                return await PerformStandardOperation<CDSRestoreResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
            }
      
            return new CDSResponse<CDSRestoreResponse>(endpointResponse.Status);
        }
        #endregion
        
        #region Setup
        /// <summary>
        /// The asynchronous operation to call the Setup API, using the current endpoint.
        /// </summary>
        /// <param name="termsOfUseIn">The terms of use being accepted.</param>
        /// <param name="cancellationTokenNullable">Optional token to cancel the request.</param>
        /// <returns>CDSResponse where T is CDSSetupAccountResponse</returns>
        public async Task<CDSResponse<CDSSetupAccountResponse>> SetupAccount(string termsOfUseIn, CancellationToken? cancellationTokenNullable = null)
        {
            // This overload fetches the endpoint itself; use the other overload when the caller
            // already holds one.
            return await SetupAccount(await EndpointResponse(), termsOfUseIn, cancellationTokenNullable);
        }

        /// <summary>
        /// The asynchronous operation to call the Setup API, which is used to accept terms and conditions and setup the application storage location.
        /// </summary>
        /// <param name="endpointResponse">The endpoint response holding the metadata url.</param>
        /// <param name="termsOfUseIn">The terms of use being accepted.</param>
        /// <param name="cancellationTokenNullable">Optional token to cancel the request.</param>
        /// <returns>CDSResponse where T is CDSSetupAccountResponse</returns>
        public async Task<CDSResponse<CDSSetupAccountResponse>> SetupAccount(CDSResponse<CDSGetEndpointResponse> endpointResponse, string termsOfUseIn, CancellationToken? cancellationTokenNullable = null)
        {
            // Both arguments are checked before the status check, so a null endpointResponse
            // throws instead of being reported as a failed status.
            Require.IsNotNull(endpointResponse, () => endpointResponse);
            Require.IsNotNull(termsOfUseIn,     () => termsOfUseIn);

            // Seeded with the endpoint status so that a failed endpoint lookup is returned as is,
            // with no setup request sent.
            var returnValue = new CDSResponse<CDSSetupAccountResponse>(endpointResponse.Status);
            if (endpointResponse.Status == RequestStatus.Success)
            {
                var            baseUri             = endpointResponse.Content.metadataUrl;
                var            relativeUri         = CDSConfiguration.CDSRelativeUriSetupAccount.Value;
                var            httpMethod          = HttpMethod.Post;
                var            request             = new CDSSetupAccountRequestParameters();
                // The body is serialized once, outside the retry lambda, and the same data is
                // reused by every attempt.
                var            jsonData            = JsonUtility.GetJsonData(
                                                         JsonUtility.GetJsonString(
                                                            new CDSSetupAccountRequestBody
                                                            {
                                                                termsOfUse = termsOfUseIn
                                                            })); 
                var            appId               = _cdsAuthentication.AppId;
                
                // The whole lambda runs again on each retry, so the request message is rebuilt
                // every attempt; a sent HttpRequestMessage cannot be sent a second time.
                // returnValue is overwritten each time, so the caller gets the result of the last
                // attempt only.
                HttpResponseMessage response = await _retryHandler.SendWithRetryAsync(
                        async () =>
                        {
                            HttpRequestMessage httpRequestMessage = BuildRequest<CDSSetupAccountRequestParameters>(baseUri, relativeUri, httpMethod, request, appId,
                                                                                jsonData);
                            ServiceMetric.SetMetricName(httpRequestMessage, ServiceCallName.SetupAccount);
                            HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                            returnValue = await PerformStandardOperation<CDSSetupAccountResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                            // The retry handler decides whether to retry from this mapped message,
                            // built from the status code of the CDS response rather than the raw
                            // HTTP response.
                            return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                        },
                        CancellationToken.None);
            }

            return returnValue;
        }
        #endregion
    }
}
