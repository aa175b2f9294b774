/*
 * Creates, replaces and lists nodes on the CDS service. Each public method first resolves the
 * service's endpoint URLs through EndpointResponse and picks the content or metadata base URI. It
 * then builds a request with BuildRequest and the app id, tags it with a metric name, and sends it
 * through an authenticated HttpClient from _httpClientProvider. PostNode and PutNode run that work
 * inside _retryHandler.SendWithRetryAsync, rebuilding the request and reopening the file stream on
 * every attempt, and each attempt's status code is passed to MapToOfficialMessage.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.UXModels.Transfer;
using SolraBex.Utility;
using Platform.Diagnostics;
using Platform.Utility;
using PCLStorage;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.Storage.CDS;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        /// <summary>
        /// Creates a node under the given parents. A file item is sent as multipart (metadata plus
        /// bytes) to the content URL, and any other item is sent as JSON metadata to the metadata
        /// URL. If the endpoint lookup fails, an Error response is returned without any request.
        /// </summary>
        public async Task<CDSResponse<CDSUploadResponse>> PostNode(UploadItem uploadItem,
            string owner, string description,
            List<string> parents,
            PostNodeEnum? suppressIn, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(uploadItem, "PostNode");
            Require.IsNotNull(description, "PostNode");

            // get endpoint urls
            var endpointResponse = await EndpointResponse();
            // Stays Error if the endpoint lookup fails; otherwise each retry attempt overwrites
            // it, so the caller gets the outcome of the last attempt.
            var returnValue = new CDSResponse<CDSUploadResponse>(RequestStatus.Error);
            if (endpointResponse.Status == RequestStatus.Success)
            {
                var getEndpointResponseContent = endpointResponse.Content;
                Uri baseUri;
                // The choice between contentUrl and metadataUrl is made once here and reused for
                // the request and for picking the authenticated HttpClient on every attempt.
                if(uploadItem.Type == UploadType.File)
                {
                    baseUri = getEndpointResponseContent.contentUrl;
                }
                else
                {
                    baseUri = getEndpointResponseContent.metadataUrl;
                }
                var relativeUri = CDSConfiguration.CDSRelativeUriNodes.Value;
                HttpMethod httpMethod = HttpMethod.Post;
                CDSPostNodeRequestParameters request = new CDSPostNodeRequestParameters()
                {
                    suppress = suppressIn
                };
                string appId = _cdsAuthentication.AppId;

                // Links the service-wide token with the caller's optional token; the metadata
                // lookup below uses the linked token. It is disposed in the outer finally, only
                // after all retry attempts have finished.
                CancellationTokenSource cancellationTokenSource = CombineCancellationTokens(_cancellationTokenGlobal, cancellationTokenNullable);
                try
                {
                    // The handler is given CancellationToken.None, so only the tokens used inside
                    // each attempt can stop the work. The lambda's return value, from
                    // MapToOfficialMessage, is what the handler receives for each attempt.
                    await _retryHandler.SendWithRetryAsync(async () => 
                    {   HttpRequestMessage httpRequestMessage;
                        // Built inside the lambda because HttpClient will not send the same
                        // HttpRequestMessage twice; each retry needs a fresh one.
                        httpRequestMessage = BuildRequest<CDSPostNodeRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);

                        var item = await GetMetadataForItemAsync(uploadItem, owner, parents, description, cancellationTokenSource.Token);
                        // Reopened per attempt because the previous attempt's stream is disposed
                        // in the inner finally; non-file items have no stream (null).
                        Stream stream = (uploadItem.Type == UploadType.File) ? await GetFileStreamAsync(uploadItem, cancellationTokenNullable) : null;
                        try
                        {
                            if (uploadItem.Type == UploadType.File)
                            {
                                var sourceContent = StreamContentFromFileStream(uploadItem, stream);

                                // Passing the PCLStorage file to the multipart
                                // also passes the file length. Profiles that
                                // support multipart support the GetBuffer method,
                                // but not the Length property. They then throw an
                                // exception.
                                // Passing the _file_stream is safe as it exposes the length.
                                var mpContent = GetMultipartContentForFile(uploadItem, item, sourceContent);
                                httpRequestMessage.Content = mpContent;
                            }
                            else
                            {
                                // Non-file items send only the serialized CDSDataItem as raw
                                // bytes; no content-type header is set on this body here.
                                string jsonString = JsonUtility.GetJsonString<CDSDataItem>(item);
                                httpRequestMessage.Content = new ByteArrayContent(JsonUtility.GetJsonData(jsonString));
                            }
                            httpRequestMessage.SetMetricName(ServiceCallName.PostNode);
                            HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
                            var response = await CDSService.PerformStandardOperation<CDSPostNodeResponse>(
                                httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                            // PerformStandardOperation must always return a response object; its
                            // Content is only required when the status is Success.
                            Require.IsNotNull(response, "response", "PostNode");
                            if (response.Status == RequestStatus.Success)
                            {
                                Require.IsNotNull(response.Content, "response.Content", "PostNode");
                                // Wraps the server's node with the item's remote path so callers
                                // can place it locally.
                                var cdsNode = new CDSNode(response.Content, uploadItem.PathRemote, false);
                                var innerContentResponse = new CDSUploadResponse()
                                {

                                    node = cdsNode
                                };
                                returnValue = new CDSResponse<CDSUploadResponse>(response.Status, innerContentResponse,response.OriginalResponseStatusCode);
                            }
                            else
                            {
                                // Failure keeps the server's status and status code but carries no
                                // content.
                                returnValue = new CDSResponse<CDSUploadResponse>(response.Status, null, response.OriginalResponseStatusCode);
                            }
                        }
                        finally
                        {

                            // Disposing the file stream also ends the StreamContent built on it,
                            // so the next attempt must open a new one.
                            if (stream != null)
                            {
                                stream.Dispose();
                            }
                        }
                        // The status code of this attempt, not the RequestStatus, is what is
                        // mapped for the retry handler.
                        return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                    }, CancellationToken.None);
                }
                finally
                {
                    if (cancellationTokenSource != null)
                    {
                        cancellationTokenSource.Dispose();
                    }
                }
            }
            // Either the initial Error or the result of the last retry attempt.
            return returnValue;
        }

        /// <summary>
        /// Lists the proeprties for a node id & owner.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="cancellationTokenNullable"></param>
        /// <returns></returns>
        public async Task<CDSResponse<CDSListPropertiesResponse>> ListProperties(String id, String owner, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(id, "ListProperties");
            Require.IsNotNull(owner, "ListProperties");

            // get endpoint urls
            var endpointResponse = await EndpointResponse();
            var returnValue = new CDSResponse<CDSListPropertiesResponse>(RequestStatus.Error);
            if (endpointResponse.Status == RequestStatus.Success)
            {
                var getEndpointResponseContent = endpointResponse.Content;
                var baseUri = getEndpointResponseContent.metadataUrl;

                // id and owner are inserted as-is into the path; e.g. id "abc" and owner "me" give
                // "nodes/abc/properties/me", resolved against the metadata URL.
                var relativeUri = new Uri("nodes/{id}/properties/{owner}".Replace("{id}", id).Replace("{owner}", owner), UriKind.Relative);
                HttpMethod httpMethod = HttpMethod.Get;
                CDSListPropertiesRequestParameters request = new CDSListPropertiesRequestParameters();
                string appId = _cdsAuthentication.AppId;
                HttpRequestMessage httpRequestMessage = BuildRequest<CDSListPropertiesRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                httpRequestMessage.SetMetricName(ServiceCallName.ListProperties);
                HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
                var response = await PerformStandardOperation<CDSListPropertiesResponse>(httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                // No status code is passed on here, unlike PostNode and PutNode, so
                // OriginalResponseStatusCode keeps its default.
                returnValue = new CDSResponse<CDSListPropertiesResponse>(response.Status, response.Content);
            }
            return returnValue;
        }

        /// <summary>
        /// Lists the contents of the trash folder
        /// </summary>
        /// <returns></returns>
        public async Task<CDSResponse<CDSStandardListResponse>> ListTrash(CancellationToken? cancellationTokenNullable)
        {
            // get endpoint urls
            var endpointResponse = await EndpointResponse();
            // Starts with the endpoint lookup's own status rather than Error, so a failed lookup
            // is reported with that status.
            var returnValue = new CDSResponse<CDSStandardListResponse>(endpointResponse.Status);
            if (endpointResponse.Status == RequestStatus.Success)
            {
                var getEndpointResponseContent = endpointResponse.Content;
                var baseUri = getEndpointResponseContent.metadataUrl;

                var relativeUri = CDSConfiguration.CDSRelativeUriTrash.Value;
                HttpMethod httpMethod = HttpMethod.Get;
                CDSListTrashRequestParameters request = new CDSListTrashRequestParameters();
                string appId = _cdsAuthentication.AppId;
                HttpRequestMessage httpRequestMessage = BuildRequest<CDSListTrashRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);
                httpRequestMessage.SetMetricName(ServiceCallName.ListTrash);
                HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

                // The whole result comes from PerformListOperation, which also receives the
                // request parameters.
                returnValue = await PerformListOperation(httpClient, httpRequestMessage, request, _cancellationTokenGlobal, cancellationTokenNullable);
            }
            return returnValue;
        }

        /// <summary>
        /// Replaces the content of the file node id with the item's file, sent as multipart to
        /// nodes/{id}/content on the content endpoint.
        /// </summary>
        public async Task<CDSResponse<CDSUploadResponse>> PutNode(string id, UploadItem uploadItem, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(uploadItem, "PutNode");

            var endpointResponse = await EndpointResponse();
            var returnValue = new CDSResponse<CDSUploadResponse>(RequestStatus.Error);
            // Without endpoint URLs no request is attempted and Error is returned.
            if (endpointResponse.Status != RequestStatus.Success)
            {
                return returnValue;
            }
            Uri baseUri = endpointResponse.Content.contentUrl;
            // The node id replaces the CDS_ID placeholder in the content path format, and the
            // result is used relative to the content URL.
            var relativeUri = new Uri(CDSConfiguration.CDSRelativeUriContentFormat.Replace(CDSConfiguration.CDS_ID, id), UriKind.Relative);
            // Unlike PostNode, no linked token source is created; each attempt passes the global
            // and caller tokens straight to PerformStandardOperation.
            await _retryHandler.SendWithRetryAsync(async () =>
            {
                var httpRequestMessage = BuildRequest(baseUri, relativeUri, HttpMethod.Put, new CDSPutNodeRequestParameters(), _cdsAuthentication.AppId);
                // The using block disposes the stream at the end of each attempt, so a retry opens
                // the file again.
                using (Stream stream = await GetFileStreamAsync(uploadItem, cancellationTokenNullable))
                {
                    var multipart = new MultipartFormDataContent();
                    // Only the file bytes are sent, as part "content" with the item name as the
                    // file name; no metadata part is sent here, unlike PostNode.
                    multipart.Add(StreamContentFromFileStream(uploadItem, stream), "content", uploadItem.Name);
                    httpRequestMessage.Content = multipart;
                    httpRequestMessage.SetMetricName(ServiceCallName.PutNode);
                    var response = await PerformStandardOperation<CDSPutNodeResponse>(_httpClientProvider.GetAuthenticatedHttpClient(baseUri),
                        httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                    // The node is built only on success; failures return null content with the
                    // server's status code.
                    var content = response.Status == RequestStatus.Success
                        ? new CDSUploadResponse { node = new CDSNode(response.Content, uploadItem.PathRemote, false) }
                        : null;
                    returnValue = new CDSResponse<CDSUploadResponse>(response.Status, content, response.OriginalResponseStatusCode);
                }
                return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
            }, CancellationToken.None);
            // Holds the last attempt's result, as in PostNode.
            return returnValue;
        }

        /// <summary>
        /// The properties every uploaded node carries under its owner: its path on the server.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetStandardProperties(UploadItem uploadItem, string owner)
        {
            // One entry keyed by owner; e.g. owner "x" and PathRemote "/a/b" give { "x": {
            // "pathServer": "/a/b" } }.
            return new Dictionary<string, Dictionary<string, string>>
            {
                { owner, new Dictionary<string, string> { { "pathServer", uploadItem.PathRemote } } }
            };
        }

        private HttpContent StreamContentFromFileStream(UploadItem uploadItem, Stream stream)
        {
            // Streams the file without buffering it here; the content type is always
            // application/octet-stream, whatever the item is.
            var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctetStream);
            return content;
        }

        /// <summary>
        /// The file upload body: the node's metadata as JSON, then the file content.
        /// </summary>
        private HttpContent GetMultipartContentForFile(UploadItem uploadItem, CDSDataItem metadata, HttpContent fileContent)
        {
            var multipart = new MultipartFormDataContent();
            // The metadata part comes first and the file part second, with the part names
            // "metadata" and "content".
            multipart.Add(new StringContent(JsonUtility.GetJsonString(metadata)), "metadata");
            multipart.Add(fileContent, "content", uploadItem.Name);
            return multipart;
        }
    }
}
