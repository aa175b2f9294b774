using SolraBex.Diagnostics.Metrics;
using SolraBex.UXModels.Transfer;
using SolraBex.Utility;
using Newtonsoft.Json;
using Platform.Diagnostics;
using Platform.Storage;
using Platform.Utility;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        /// <summary>
        /// Gets the metadata for a node.
        /// </summary>
        /// <returns>The node async.</returns>
        /// <param name="id">Id of the node to retrieve metadata for.</param>
        /// <param name='cancellationTokenNullable'>Cancellation token.</param>
        public async Task<CDSResponse<CDSGetNodeResponse>> GetNode(string id, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(id, () => id);

            // The metadata endpoint is looked up on every call, and no node request is sent unless
            // that lookup succeeds.
            CDSResponse<CDSGetEndpointResponse> responseEndpoint = await EndpointResponse();

            CDSResponse<CDSGetNodeResponse> returnValue;

            if (responseEndpoint.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = responseEndpoint.Content;

                Uri baseUri = endpoint.metadataUrl;

                string relativeUriString = "nodes/{id}";

                // Sub in id
                relativeUriString = relativeUriString.Replace("{id}", id);

                // The path must stay relative so that it resolves under the endpoint's metadata
                // URL.
                Uri relativeUri = new Uri(relativeUriString, UriKind.Relative);

                HttpMethod httpMethod = HttpMethod.Get;

                CDSGetNodeRequestParameters request = new CDSGetNodeRequestParameters();

                string appId = _cdsAuthentication.AppId;

                HttpRequestMessage message = BuildRequest<CDSGetNodeRequestParameters>(baseUri, relativeUri, httpMethod, request, appId, null, null);
                // The metric name is attached to the message before it is sent, so this call is
                // recorded under GetNode.
                ServiceMetric.SetMetricName(message, ServiceCallName.GetNode);

                // The client is chosen by base URI, so it matches the host returned by the
                // endpoint lookup.
                var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                // Both the service-wide token and the per-call token are passed, so either one can
                // cancel the request.
                returnValue = await PerformStandardOperation<CDSGetNodeResponse>(httpClient, message, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            else // Error
            {
                // When the endpoint lookup fails, its status is passed through with no content, so
                // callers can tell the failure apart from a node error.
                returnValue = new CDSResponse<CDSGetNodeResponse>(responseEndpoint.Status);
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the value of a property associated with a node.
        /// </summary>
        /// <returns>The property async.</returns>
        /// <param name="id">ID of the node to access the property on.</param>
        /// <param name="owner">Owner of the property to be accessed.</param>
        /// <param name="key">Key of the property to retrieve.</param>
        /// <param name='cancellationTokenNullable'>Cancellation token.</param>
        public async Task<CDSResponse<CDSGetPropertyResponse>> GetProperty(string id, string owner, string key, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(id, () => id);
            Require.IsNotNull(owner, () => owner);
            Require.IsNotNull(key, () => key);

            CDSResponse<CDSGetEndpointResponse> responseEndpoint = await EndpointResponse();

            CDSResponse<CDSGetPropertyResponse> returnValue;

            if (responseEndpoint.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = responseEndpoint.Content;

                Uri baseUri = endpoint.metadataUrl;

                // The owner and key become path segments, so all three arguments are required
                // before any substitution takes place.
                string relativeUriString = "nodes/{id}/properties/{owner}/{key}";

                // Sub in id
                relativeUriString = relativeUriString.Replace("{id}", id);
                // Sub in owner
                relativeUriString = relativeUriString.Replace("{owner}", owner);
                // Sub in key
                relativeUriString = relativeUriString.Replace("{key}", key);

                Uri relativeUri = new Uri(relativeUriString, UriKind.Relative);

                HttpMethod httpMethod = HttpMethod.Get;

                CDSGetPropertyRequestParameters request = new CDSGetPropertyRequestParameters();

                string appId = _cdsAuthentication.AppId;

                HttpRequestMessage message = BuildRequest<CDSGetPropertyRequestParameters>(baseUri, relativeUri, httpMethod, request, appId, null, null);
                // The metric name is attached to the message before it is sent, so this call is
                // recorded under GetProperty.
                ServiceMetric.SetMetricName(message, ServiceCallName.GetProperty);

                var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                returnValue = await PerformStandardOperation<CDSGetPropertyResponse>(httpClient, message, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            else // Error
            {
                // The endpoint failure status is passed through unchanged.
                returnValue = new CDSResponse<CDSGetPropertyResponse>(responseEndpoint.Status);
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the quota limit and current usage for the account. Only customers created via the REST API are eligible for requesting increased quota limits.
        /// </summary>
        /// <returns>The quota async.</returns>
        /// <param name="cancellationTokenNullable">Cancellation token.</param>
        public async Task<CDSResponse<CDSGetQuotaResponse>> GetQuota(CancellationToken? cancellationTokenNullable)
        {
            CDSResponse<CDSGetEndpointResponse> responseEndpoint = await EndpointResponse();

            CDSResponse<CDSGetQuotaResponse> returnValue;

            if (responseEndpoint.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = responseEndpoint.Content;

                Uri baseUri = endpoint.metadataUrl;

                // Unlike the node calls, the quota path is fixed and comes from configuration, so
                // it has no placeholders.
                Uri relativeUri = CDSConfiguration.CDSRelativeUriQuota.Value;

                HttpMethod httpMethod = HttpMethod.Get;

                CDSGetQuotaRequestParameters request = new CDSGetQuotaRequestParameters();

                string appId = _cdsAuthentication.AppId;

                HttpRequestMessage message = BuildRequest<CDSGetQuotaRequestParameters>(baseUri, relativeUri, httpMethod, request, appId, null, null);
                // The metric name is attached to the message before it is sent, so this call is
                // recorded under GetQuota.
                ServiceMetric.SetMetricName(message, ServiceCallName.GetQuota);

                var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                returnValue = await PerformStandardOperation<CDSGetQuotaResponse>(httpClient, message, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            else // Error
            {
                returnValue = new CDSResponse<CDSGetQuotaResponse>(responseEndpoint.Status);
            }
            return returnValue;
        }
    }
}
