/*
 * Performs three GET calls against endpoints that come from EndpointResponse: it downloads node
 * content from contentUrl, and reads account info and available benefits from metadataUrl. Each
 * method awaits the endpoint lookup first, and if that fails it returns a response carrying only
 * the lookup's status. On success it builds a lambda that creates a request, tags it with a metric
 * name, gets an authenticated client for the base URI and stores the outcome in a captured
 * returnValue. The lambda is handed to the retry handler, and each invocation overwrites
 * returnValue, so callers get whatever the last invocation stored.
 */
using SolraBex.Diagnostics.Metrics;
using Platform.Diagnostics;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

using Stream = System.IO.Stream;
using Uri = System.Uri;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        public async Task<CDSResponse<Stream>> DownloadNodeContent(string id, CancellationToken? cancellationTokenNullable = null)
        {
            // A null id is rejected before any network work starts, including the endpoint lookup.
            Require.IsNotNull(id, () => id);

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await this.EndpointResponse();
            // Starts with the lookup's status and no content, which is exactly what comes back
            // when the lookup did not succeed.
            CDSResponse<Stream> returnValue = new CDSResponse<Stream>(endpointResponse.Status);

            if (endpointResponse.Status == RequestStatus.Success)
            {
                // Completes as soon as headers arrive, so the body is not buffered in memory and
                // is read from the returned stream instead.
                const HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead;

                var request = new CDSDownloadNodeContentRequest();

                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                var baseUri = endpoint.contentUrl;
                // The id is inserted into the path as given, so an id of "abc" becomes
                // "nodes/abc/content", relative to contentUrl.
                var relativeUri = new Uri(@"nodes/{id}/content".Replace("{id}", id), UriKind.Relative);
                var httpMethod = HttpMethod.Get;
                var appId = this._cdsAuthentication.AppId;

                // The combined source must stay undisposed until the retry handler finishes,
                // because the lambda captures its token and uses it on every attempt.
                using (CancellationTokenSource cts = CombineCancellationTokens(_cancellationTokenGlobal, cancellationTokenNullable))
                {
                    CancellationToken cancellationToken = cts.Token;
                    Func<Task<HttpResponseMessage>> task = async () =>
                        {
                            // The request message is built inside the lambda so every attempt
                            // sends a fresh HttpRequestMessage, since HttpClient will not send the
                            // same instance twice.
                            var httpRequestMessage = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
                            httpRequestMessage.SetMetricName(ServiceCallName.DownloadNodeContent);

                            HttpClient httpClient =
                                _httpClientProvider.GetAuthenticatedHttpClient(
                                    baseUri);
                            CDSResponse<HttpResponseMessage> response = await GetResponseMessage(httpClient, httpRequestMessage, cancellationToken, completionOption,
                                "DownloadNodeContent");

                            if (response.Status == RequestStatus.Success)
                            {
                                HttpResponseMessage message = response.Content;
                                // The stream is not disposed here, so reading and disposing it
                                // falls to the caller.
                                Stream contentStream = await message.Content.ReadAsStreamAsync();
                                returnValue = new CDSResponse<Stream>(response.Status, contentStream, response.OriginalResponseStatusCode);
                            }
                            else
                            {
                                // On failure the content is null, but the status and the original
                                // HTTP code are kept for the caller.
                                returnValue = new CDSResponse<Stream>(response.Status, null, response.OriginalResponseStatusCode);
                            }

                            // The mapped message is what the retry handler gets back from each
                            // attempt.
                            return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                        };

                    // The handler itself is given no token, so cancellation works only through the
                    // token captured inside the lambda.
                    await _retryHandler.SendWithRetryAsync(task, CancellationToken.None);

                    return returnValue;
                }
            }
            return returnValue;
        }

        public async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo(CancellationToken? cancellationTokenNullable = null)
        {
            // The public overload resolves the endpoint on every call and passes the lookup result
            // on unchecked.
            return await this.GetAccountInfo(await this.EndpointResponse(), cancellationTokenNullable);
        }

        private async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo(CDSResponse<CDSGetEndpointResponse> endpointResponse, CancellationToken? cancellationTokenNullable)
        {
            // Fails fast on a null lookup result instead of failing later on its Status.
            Require.IsNotNull(endpointResponse, () => endpointResponse);

            CDSResponse<CDSGetAccountInfoResponse> returnValue = new CDSResponse<CDSGetAccountInfoResponse>(endpointResponse.Status);

            if (endpointResponse.Status == RequestStatus.Success)
            {
                var request = new CDSGetAccountInfoRequestParameters();

                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                // Account data comes from metadataUrl, while node content comes from contentUrl.
                var baseUri = endpoint.metadataUrl;
                var relativeUri = CDSConfiguration.CDSRelativeUriAccountInfo.Value;
                var httpMethod = HttpMethod.Get;
                var appId = this._cdsAuthentication.AppId;

                Func<Task<HttpResponseMessage>> task = async () =>
                            {
                                var httpRequestMessage = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
                                httpRequestMessage.SetMetricName(ServiceCallName.GetAccountInfo);

                                var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(
                                    baseUri);
                                // The global and caller tokens are passed separately here, unlike
                                // the download method, which combines them itself.
                                CDSResponse<CDSGetAccountInfoResponse> cdsResponse = await PerformStandardOperation<CDSGetAccountInfoResponse>(httpClient, httpRequestMessage,
                                                                 _cancellationTokenGlobal, cancellationTokenNullable);
                                // Overwritten on each attempt, so a failed attempt followed by a
                                // successful one leaves the success in place.
                                returnValue = cdsResponse;

                                return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                            };

                await _retryHandler.SendWithRetryAsync(task, CancellationToken.None);

                return returnValue;
            }
            return returnValue;
        }

        public async Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenefits(CancellationToken? cancellationTokenNullable = null)
        {
            CDSResponse<CDSGetEndpointResponse> endpointResponse = await this.EndpointResponse();
            CDSResponse<CDSGetAvailableBenefitsResponse> returnValue = new CDSResponse<CDSGetAvailableBenefitsResponse>(endpointResponse.Status);

            if (endpointResponse.Status == RequestStatus.Success)
            {
                var request = new CDSGetAvailableBenefitsRequestParameters();

                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                var baseUri = endpoint.metadataUrl;
                // The query string is fixed, so every call asks for the same filtered feature
                // list.
                var relativeUri = new Uri(@"features/available?customFilter=ios", UriKind.Relative);
                var httpMethod = HttpMethod.Get;
                var appId = this._cdsAuthentication.AppId;

                Func<Task<HttpResponseMessage>> task = async () =>
                    {
                        var httpRequestMessage = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
                        httpRequestMessage.SetMetricName(ServiceCallName.GetAvailableBenefits);

                        HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
                        returnValue = await PerformStandardOperation<CDSGetAvailableBenefitsResponse>(httpClient,
                                                                                         httpRequestMessage,
                                                                                         _cancellationTokenGlobal,
                                                                                         cancellationTokenNullable);

                        return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                    };

                await _retryHandler.SendWithRetryAsync(task, CancellationToken.None);
            }

            // One return serves both paths: the lookup-status-only response or the last attempt's
            // result.
            return returnValue;
        }
    }
}
