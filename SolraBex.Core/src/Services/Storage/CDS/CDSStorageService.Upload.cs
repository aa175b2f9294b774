using System;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.CDS;
using SolraBex.UXModels;
using SolraBex.UXModels.Transfer;
using Newtonsoft.Json;
using Platform;
using Platform.Diagnostics;
using Platform.Utility;

namespace SolraBex.Services.Storage.CDS
{
    public partial class CDSStorageService : StorageService
    {
        /// <summary>
        /// Uploads a file or folder. The remote folder is created first, then a file's target is
        /// checked: identical contents give ObjectExists, different contents or a directory at the
        /// path give ObjectConflict, and anything else is uploaded.
        /// </summary>
        public async Task<CDSResponse<CDSUploadResponse>> UploadAsync(UploadItem uploadItem, bool deduplication = true,
            CancellationToken? cancellationTokenNullable = null)
        {
            var friendlyName = Service.FriendlyName;
            // If it's a file, create its folder first.
            var nodeResponse = await CreateCDSPathAsync(uploadItem, friendlyName, cancellationTokenNullable);
            Require.IsNotNull(nodeResponse, nameof(UploadAsync));
            Require.IsNotNull(uploadItem, nameof(UploadAsync));

            // For a file, this is the folder node that was just created. It becomes the starting
            // point for checking the target path.
            var node = nodeResponse.Content;

            if (uploadItem.Type == UploadType.File)
            {
                if (nodeResponse.Status == RequestStatus.Success)
                {
                    // Get the node info of the to-be-uploaded target file from cloud server.
                    nodeResponse = await CheckCDSPathAsync(uploadItem.PathRemote, node, cancellationTokenNullable);
                    Require.IsNotNull(nodeResponse, nameof(UploadAsync));
                    node = nodeResponse.Content;

                    if (nodeResponse.Status == RequestStatus.Success)
                    {
                        string md5Src;
                        string md5Dest;

                        // An equal path means the target itself already exists; otherwise
                        // CheckCDSPathAsync returned the parent directory node, and the file is
                        // uploaded into it.
                        if (uploadItem.PathRemote == node.Path)
                        {
                            // Path specificied is dir
                            if (node.Type == CDSType.Root || node.Type == CDSType.Directory)
                                return new CDSResponse<CDSUploadResponse>(RequestStatus.ObjectConflict);

                            // target exists already in cloud drive, check to see whether it's the same file we are trying to upload to the cloud. 
                            md5Src = uploadItem.FileItem.MD5.GetMD5String();
                            md5Dest = node.MD5;

                            var uploadResponse = new CDSUploadResponse { node = node };

                            // MD5 strings are compared without regard to case. Matching hashes
                            // mean the same file is already stored, so the upload is skipped and
                            // reported as ObjectExists.
                            if (string.Equals(md5Src, md5Dest, StringComparison.OrdinalIgnoreCase))
                            {
                                BusinessMetrics.Fire(BusinessMetricEventName.DuplicateFileSkipped);
                                return new CDSResponse<CDSUploadResponse>(RequestStatus.ObjectExists, uploadResponse,
                                    nodeResponse.OriginalResponseStatusCode);
                            }

                            // Same path with different contents is a conflict. The existing node
                            // is returned so the caller can inspect what occupies the path.
                            return new CDSResponse<CDSUploadResponse>(RequestStatus.ObjectConflict, uploadResponse,
                                nodeResponse.OriginalResponseStatusCode);
                        }
                        // Start upload process
                        var dirNode = node;
                        /*This API clones file that resides in same cloud drive. This API allows modification of all properties except for MD5 hash. 
                        MD5 will be copied from source. If md5 is specified, this API is implemented as deduplication API. 
                        Deduplication:  This keeps a single copy of files in cloud server if they are identical, and the uploaded 
                        duplicated files will be treated as link files which are pointing to this single copy. 
                        In this case, the response content has a field of the MD5 of the uploaded file. 
                        If the deduplication API fails to match the md5 of the uploaded file, the server will return a "412 Precondition failed" 
                        status response and it contains the current child node information.*/
                        var response =
                            await UploadNodeAsync(uploadItem, friendlyName, dirNode,
                                deduplication ? (PostNodeEnum?)null : PostNodeEnum.deduplication,
                                cancellationTokenNullable);
                        Require.IsNotNull(response, nameof(UploadAsync));
                        // Duplicate and OverQuota only fire metrics; the response is returned
                        // unchanged in every case.
                        if (response.Status == RequestStatus.Duplicate)
                        {
                            BusinessMetrics.Fire(BusinessMetricEventName.DuplicationEncountered);
                        }
                        else if (response.Status == RequestStatus.OverQuota)
                        {
                            BusinessMetrics.Fire(BusinessMetricEventName.OverQuota);
                        }
                        return response;
                    }
                    // A failed target check is passed on with its status only, without content.
                    return new CDSResponse<CDSUploadResponse>(nodeResponse.Status);
                }
                // A failed folder creation for a file is passed on with its status only.
                return new CDSResponse<CDSUploadResponse>(nodeResponse.Status);
            }

            // For a folder upload, a successful path creation still conflicts when the remote path
            // is already taken by a file or an asset.
            if (nodeResponse.Status == RequestStatus.Success)
                if (uploadItem != null && node != null){
                    if (uploadItem.PathRemote == node.Path)
                    {
                        if (node.Type == CDSType.File || node.Type == CDSType.Asset)
                            return new CDSResponse<CDSUploadResponse>(RequestStatus.ObjectConflict);
                    }
                }

            // Folder uploads, and failed folder creations, return the node from path creation
            // along with its status and the original status code.
            var finalResponse = new CDSUploadResponse { node = node };
            return new CDSResponse<CDSUploadResponse>(nodeResponse.Status, finalResponse,
                nodeResponse.OriginalResponseStatusCode);
        }

        /// <summary>
        /// Runs the database action again every 500 ms while it throws SQLiteException or
        /// ArgumentException. The exception is rethrown once the attempt index exceeds 5, so the
        /// seventh failing attempt (i = 6) ends the loop. Other exception types end it at once.
        /// Either way the exception reaches the caller through the returned task.
        /// </summary>
        private async Task addWithRetry(Action addToDatabase) {
            bool success = false;
            for (int i = 0; !success; i++) {
                try {
                    addToDatabase();
                    success = true;
                }
                catch (SQLite.SQLiteException e) {
                    if (i > 5) throw e;
                }
                catch (ArgumentException e) {
                    if (i > 5) throw e;
                }

                if (success) break;

                await Task.Delay(TimeSpan.FromMilliseconds(500));
            }
        }

        /// <summary>
        /// Replaces the stored contents of an existing node, addressed by its id. The service
        /// response is returned as is, whether or not it succeeded.
        /// </summary>
        public async Task<CDSResponse<CDSUploadResponse>> ChangeContentsAsync(UploadItem uploadItem, CDSNode node,
            CancellationToken? cancellationTokenNullable = null) {
            Require.IsNotNull(uploadItem, nameof(ChangeContentsAsync));
            Require.IsNotNull(node, nameof(ChangeContentsAsync));

            _log.Event(LogEvents.Uploading, uploadItem.PathLocal);

            // Start upload process
            var response = await Service.PutNode(node.NodeId, uploadItem, cancellationTokenNullable);
            Require.IsNotNull(response, nameof(ChangeContentsAsync));

            if (response.Status == RequestStatus.Success) {
                return response;
            }
            return response;
        }

        /// <summary>
        /// Updates a node's metadata. uploadItem is required only when the update succeeds, because
        /// its remote path is then used to build the returned node.
        /// </summary>
        public async Task<CDSResponse<CDSNode>> ChangeMetadataAsync(UploadItem uploadItem, CDSNode node,
            CDSDataItem metadata, CancellationToken? cancellationTokenNullable = null) {
            Require.IsNotNull(node, nameof(ChangeMetadataAsync));

            var response = await Service.UpdateNode(node.NodeId, metadata, cancellationTokenNullable);
            Require.IsNotNull(response, nameof(ChangeMetadataAsync));

            if (response.Status == RequestStatus.Success) {
                Require.IsNotNull(uploadItem, nameof(ChangeMetadataAsync));
                /*UI update purpose mainly. Uploading directly from gallery tools (taking a picture) will get 
                a notification of being uploaded to Documents folder not Photos folder. We need to update it to 
                be properly displayed at UI of PC Client.*/
                var writeResponse = new CDSNode(response.Content, uploadItem.PathRemote, false);
                return new CDSResponse<CDSNode>(response.Status, writeResponse, response.OriginalResponseStatusCode);
            }
            return new CDSResponse<CDSNode>(response.Status);
        }

    }
}
