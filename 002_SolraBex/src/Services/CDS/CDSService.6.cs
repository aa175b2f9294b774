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
using Platform.Storage;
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
        /// Creates a file or folder node. suppressIn is sent as the request's suppress parameter,
        /// and a null value leaves it unset.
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
            // Starts as Error, so an endpoint lookup failure returns Error with no content and no
            // status code, and the request is never sent.
            var returnValue = new CDSResponse<CDSUploadResponse>(RequestStatus.Error);
            if (endpointResponse.Status == RequestStatus.Success)
            {
                var getEnpointResponseContent = endpointResponse.Content;
                Uri baseUri;
                // File content goes to the content endpoint, while folders and other non-file
                // items go to the metadata endpoint.
                if(uploadItem.Type == UploadType.File)
                {
                    baseUri = getEnpointResponseContent.contentUrl;
                }
                else
                {
                    baseUri = getEnpointResponseContent.metadataUrl;
                }
                var relativeUri = CDSConfiguration.CDSRelativeUriNodes.Value;
                HttpMethod httpMethod = HttpMethod.Post;
                CDSPostNodeRequestParameters request = new CDSPostNodeRequestParameters()
                {
                    suppress = suppressIn
                };
                string appId = _cdsAuthentication.AppId;

                // The combined source links the global token with the caller's optional token, so
                // a metadata fetch stops when either is cancelled. It is disposed only after every
                // retry attempt has finished.
                CancellationTokenSource cancellationTokenSource = CombineCancellationTokens(_cancellationTokenGlobal, cancellationTokenNullable);
                try
                {
                    // The request is rebuilt, the metadata refetched and the file stream reopened
                    // inside the lambda on every attempt, because an HttpRequestMessage cannot be
                    // sent twice and a consumed stream cannot be replayed. The retry handler
                    // itself gets CancellationToken.None, so cancellation only takes effect
                    // through the tokens passed to the metadata, stream and HTTP calls.
                    await _retryHandler.SendWithRetryAsync(async () => 
                    {   HttpRequestMessage httpRequestMessage;
                        httpRequestMessage = BuildRequest<CDSPostNodeRequestParameters>(baseUri, relativeUri, httpMethod, request, appId);

                        var item = await GetMetadataForItemAsync(uploadItem, owner, parents, description, cancellationTokenSource.Token);
                        // Only file uploads open a stream; folders send JSON metadata alone, so
                        // stream stays null and the finally block skips it.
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
                                string jsonString = JsonUtility.GetJsonString<CDSDataItem>(item);
                                httpRequestMessage.Content = new ByteArrayContent(JsonUtility.GetJsonData(jsonString));
                            }
                            httpRequestMessage.SetMetricName(ServiceCallName.PostNode);
                            HttpClient httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
                            var response = await CDSService.PerformStandardOperation<CDSPostNodeResponse>(
                                httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                            Require.IsNotNull(response, "response", "PostNode");
                            if (response.Status == RequestStatus.Success)
                            {
                                Require.IsNotNull(response.Content, "response.Content", "PostNode");
                                // The new node is tied to the local remote path of the item, not
                                // to a path returned by the service.
                                var cdsNode = new CDSNode(response.Content, uploadItem.PathRemote, false);
                                var innerContentResponse = new CDSUploadResponse()
                                {

                                    node = cdsNode
                                };
                                returnValue = new CDSResponse<CDSUploadResponse>(response.Status, innerContentResponse,response.OriginalResponseStatusCode);
                            }
                            else
                            {
                                // On failure the status and original status code are kept but the
                                // content is null, so callers must check Status before reading the
                                // node.
                                returnValue = new CDSResponse<CDSUploadResponse>(response.Status, null, response.OriginalResponseStatusCode);
                            }
                        }
                        finally
                        {

                            // The stream is disposed after each attempt, whether it succeeded,
                            // failed or threw, so a retry never reuses a stream that is already
                            // closed.
                            if (stream != null)
                            {
                                stream.Dispose();
                            }
                        }
                        // The retry handler decides whether to try again from this mapped status
                        // code, while the caller gets returnValue as left by the last attempt, so
                        // a failed final attempt overwrites any earlier result.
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
            if (endpointResponse.Status != RequestStatus.Success)
            {
                return returnValue;
            }
            Uri baseUri = endpointResponse.Content.contentUrl;
            var relativeUri = new Uri("nodes/" + id + "/content", UriKind.Relative);
            await _retryHandler.SendWithRetryAsync(async () =>
            {
                var httpRequestMessage = BuildRequest(baseUri, relativeUri, HttpMethod.Put, new CDSPutNodeRequestParameters(), _cdsAuthentication.AppId);
                using (Stream stream = await GetFileStreamAsync(uploadItem, cancellationTokenNullable))
                {
                    var multipart = new MultipartFormDataContent();
                    multipart.Add(StreamContentFromFileStream(uploadItem, stream), "content", uploadItem.Name);
                    httpRequestMessage.Content = multipart;
                    httpRequestMessage.SetMetricName(ServiceCallName.PutNode);
                    var response = await PerformStandardOperation<CDSPutNodeResponse>(_httpClientProvider.GetAuthenticatedHttpClient(baseUri),
                        httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
                    var content = response.Status == RequestStatus.Success
                        ? new CDSUploadResponse { node = new CDSNode(response.Content, uploadItem.PathRemote, false) }
                        : null;
                    returnValue = new CDSResponse<CDSUploadResponse>(response.Status, content, response.OriginalResponseStatusCode);
                }
                return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
            }, CancellationToken.None);
            return returnValue;
        }

        private async Task<Stream> GetFileStreamAsync(UploadItem uploadItem, CancellationToken? cancellationTokenNullable = null)
        {
            Stream stream = null;

            if (uploadItem.FileStream == null)
            {
                stream = await uploadItem.GetFileStreamAsync(cancellationTokenNullable);                
            }
            else
            {
                stream = uploadItem.FileStream;
                // A stream already held by the item may have been read by an earlier attempt, so
                // it is rewound before being sent again. This requires a seekable stream.
                stream.Position = 0;
            }

            // Every upload stream is wrapped so that the network transfer can be cancelled.
            return stream.NetworkCancellableStream();
        }

        /// <summary>
        /// Adds a file object to a folder.
        ///
        /// If the folder already contains a file with the same name and isUniqueChild == true, the request fails with 409 and the existing file ID is returned in the error response.
        ///
        /// The CreateFile request can also be passed a client-specified SHA-256 hash, and in that case the server will validate the entire file content against that hash.
        ///
        /// Parents are specified when creating a new node. When creating a new version of an existing node, the existing parents are used.
        /// </summary>
        /// <returns>The metadata for item async.</returns>
        /// <param name="uploadItem">Upload item.</param>
        /// <param name="owner">Owner.</param>
        /// <param name='parentsIn' >IDs of the objects' parents.</param>
        /// <param name='descriptionIn' > Description.</param>
        /// <param name='cancellationTokenNullable'>Cancellation token.</param>
        public async Task<CDSDataItem> GetMetadataForItemAsync(UploadItem uploadItem, string owner, List<string> parentsIn, string descriptionIn, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(uploadItem, () => uploadItem);
            Require.IsNotNull(owner, () => owner);

            // The standard owner properties are built first so that files and folders both carry
            // them.
            Dictionary<string, Dictionary<string, string>> properties = GetStandardProperties(uploadItem, owner);

            // New items always start out untrashed and unrestricted. The parents list is stored as
            // given, so a null list reaches the request unchanged.
            CDSDataItem metadata = new CDSDataItem
            {
                createdBy = owner,
                description = descriptionIn,
                exclusivelyTrashed = false,
                name = uploadItem.Name,
                parents = parentsIn,
                properties = properties,
                recursivelyTrashed = false,
                restricted = false,
            };

            // Only files get a checksum, dates and content properties. Any other upload type is
            // treated as a folder and keeps just the common fields set above.
            if (uploadItem.Type == UploadType.File)
            {
                metadata.kind = KindFile;

                if ((uploadItem.FileItem.MD5 != null) && (uploadItem.FileItem.MD5.Length > 0))
                {
                    metadata.md5 = MD5.GetMD5String(uploadItem.FileItem.MD5);
                }
                else
                {
                    metadata = null;
                }

                try
                {
                    // Dates are read from the local path, not from the upload item, so they
                    // describe the file on disk at the time of this call.
                    metadata.createdDate = FileSystemUtility.GetCreatedDate(uploadItem.PathLocal);
                    metadata.modifiedDate = FileSystemUtility.GetModifiedDate(uploadItem.PathLocal);

                    IFile file;

                    if (cancellationTokenNullable != null)
                    {
                        // The nullable token is unwrapped only when present; otherwise the
                        // overload without a token is used, so the lookup cannot be cancelled.
                        file = await PCLStorage.FileSystem.Current.GetFileFromPathAsync(uploadItem.PathLocal, (CancellationToken)cancellationTokenNullable);
                    }
                    else
                    {
                        file = await PCLStorage.FileSystem.Current.GetFileFromPathAsync(uploadItem.PathLocal);
                    }

                    long size = 0;

                    // A missing file leaves size at 0 instead of failing, so the content
                    // properties are still built with a zero size.
                    if (file != null)
                    {
                        size = file.GetSize();
                    }

                    // Every file is sent with the generic binary content type. Path.GetExtension
                    // includes the leading dot, so "a/b.txt" gives ".txt", and a name without an
                    // extension gives an empty string.
                    metadata.contentProperties = new CDSContentProperties
                    {
                        contentType = ApplicationOctetStream,
                        extension = Path.GetExtension(uploadItem.PathLocal),
                        size = size,
                    };
                }
                catch (System.IO.IOException e)
                {
                    // On any failure inside the file block the method returns null rather than
                    // throwing, so callers must treat null as "metadata could not be built".
                    // Access errors are logged with the local path, which the general case below
                    // leaves out.
                    metadata = null;
                    _log.Event(LogEvents.FileAccessError, e, RuntimeUtility.MethodName(), uploadItem.PathLocal);
                }
                catch (UnauthorizedAccessException ua)
                {
                    metadata = null;
                    _log.Event(LogEvents.FileAccessError, ua, RuntimeUtility.MethodName(), uploadItem.PathLocal);
                }
                catch (System.Exception e)
                {
                    metadata = null;
                    _log.Event(LogEvents.GeneralException, e, RuntimeUtility.MethodName());
                }
            }
            else
            {
                metadata.kind = KindFolder;
            }
            return metadata;
        }

        /// <summary>
        /// The properties every uploaded node carries under its owner: its path on the server.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetStandardProperties(UploadItem uploadItem, string owner)
        {
            return new Dictionary<string, Dictionary<string, string>>
            {
                { owner, new Dictionary<string, string> { { "pathServer", uploadItem.PathRemote } } }
            };
        }

        private HttpContent StreamContentFromFileStream(UploadItem uploadItem, Stream stream)
        {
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
            multipart.Add(new StringContent(JsonUtility.GetJsonString(metadata)), "metadata");
            multipart.Add(fileContent, "content", uploadItem.Name);
            return multipart;
        }
    }

    #region Response Content

    public class CDSUploadResponse
    {
        public CDSNode node { get; set; }
    }

    #endregion
}
