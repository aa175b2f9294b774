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
                    // Without a local MD5 none is sent; the service computes it from the content.
                    metadata.md5 = null;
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
