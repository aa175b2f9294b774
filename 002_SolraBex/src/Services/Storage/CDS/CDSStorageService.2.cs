using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Configuration;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Authentication;
using SolraBex.Services.CDS;
using SolraBex.UXModels.Transfer;
using SolraBex.Utility;
using Platform.Diagnostics;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// Implements a <see ref="CDSStorageService"/> object for managing content data within Amazon's Cloud Drive
    /// </summary>
    public partial class CDSStorageService : StorageService
    {
        /// <summary>
        /// The item limit to detect a duplicate name.
        /// </summary>
        public static Configurable<int> DuplicateItemLimit = new Configurable<int>(() => DuplicateItemLimit, 1000);

        /// <summary>
        /// The database of node paths to node objects
        /// </summary>
        private static readonly CDSDatabase CdsDatabase = new CDSDatabase();

        /// <summary>
        /// The directory separator character for CDSStorage Service
        /// </summary>
        private static readonly char DirectorySeparator = '\\';

        /// <summary>
        /// Instance of the logger.
        /// </summary>
        private static Logger _log = LogManager.GetLogger(typeof(CDSStorageService));

        /// <summary>
        /// Log events table.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate Uploading = new LogEventTemplate.Builder
            {
                Level = Level.FINEST,
                Name = "Uploading",
                Message = "{0}"
            }.Build();

            public static LogEventTemplate Downloading = new LogEventTemplate.Builder
            {
                Level = Level.FINEST,
                Name = "Downloading",
                Message = "{0}"
            }.Build();

            public static LogEventTemplate DuplicateItemError = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "DuplicateItemError",
                Message = "Method={0}, Count={1}"
            }.Build();

            public static LogEventTemplate InvalidConfigurationError = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "InvalidConfigurationError",
                Message = "Method={0}, Issue={1}"
            }.Build();

            public static LogEventTemplate PurgeFailure = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "PurgeFailure",
                Message = "Method={0}, Path={1}"
            }.Build();

            public static LogEventTemplate UnhandledException = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "UnhandledException",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate UploadError = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "UploadError",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate DownloadError = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "DownloadError",
                Message = "Method={0}, Message={1}"
            }.Build();

            public static LogEventTemplate TaskCanceled = new LogEventTemplate.Builder
            {
                Level = Level.INFO,
                Name = "TaskCanceled",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate CDSError = new LogEventTemplate.Builder
            {
                Level = Level.ERROR,
                Name = "CDSError",
                Message = "Method={0}, Message={1}"
            }.Build();

            public static LogEventTemplate DatabaseQueueSleep = new LogEventTemplate.Builder
            {
                Level = Level.FINEST,
                Name = "DatabaseQueueSleep",
                Message = "(queued: {0}) Database Enumerater Sleeping for {1} seconds"
            }.Build();

            public static LogEventTemplate DatabaseNoNodesSleep = new LogEventTemplate.Builder
            {
                Level = Level.FINEST,
                Name = "DatabaseNoNodesSleep",
                Message = "(queued: {0}) Database Enumerater Sleeping for {1} seconds"
            }.Build();
        }

        /// <summary>
        /// Cleans up account asynchronous. This method retrieves the nodes of the remote CDS (server) and of the local
        /// CDS (SQLite), purges every local node whose path is not found on the server and returns the local nodes
        /// which are in agreement with the server.
        /// </summary>
        /// <param name="cancellationTokenNullable">The cancellation token nullable.</param>
        /// <returns>Task&lt;CDSResponse&lt;Dictionary&lt;System.String, CDSNode&gt;&gt;&gt;.</returns>
        private async Task<CDSResponse<Dictionary<string, CDSNode>>> CleanUpAccountAsync(CancellationToken? cancellationTokenNullable)
        {
            // default response
            CDSResponse<Dictionary<string, CDSNode>> response = null;

            // retrieve the current remote CDS (server)
            var nodeDictionaryResponse = await GetAllCDSNodesAsync(false, cancellationTokenNullable);
            // The server snapshot is fetched first; when it fails, nothing local is purged and
            // only its status is returned.
            Require.IsNotNull(nodeDictionaryResponse, () => nodeDictionaryResponse);
            if (nodeDictionaryResponse.Status == RequestStatus.Success)
            {
                // extract the dictionary
                var remoteNodeDictionary = nodeDictionaryResponse.Content;

                // retrieve the current local CDS (SQLite)
                nodeDictionaryResponse = await GetAllNodesAsync();
                // Reuses the same variable for the local result, so the status codes on the
                // failure branches below refer to whichever lookup failed.
                Require.IsNotNull(nodeDictionaryResponse, () => nodeDictionaryResponse);
                if (nodeDictionaryResponse.Status == RequestStatus.Success)
                {
                    // extract the dictionary
                    var localNodeDictionary = nodeDictionaryResponse.Content;
                    // Holds local nodes, not remote ones, keyed by path, for every path the server
                    // also reports; local paths missing from the server are purged instead of
                    // added.
                    var remoteNodeDictionaryCleaned = new Dictionary<string, CDSNode>();

                    // loop through the current local CDS
                    foreach (var kvp in localNodeDictionary)
                    {
                        // extract path/node pair
                        var path = kvp.Key;
                        var cdsNode = kvp.Value;

                        // does the remote CDS contain the path?
                        if (!remoteNodeDictionary.ContainsKey(path))
                        {
                            // remove the node from the local CDS
                            var purgeResponse = await PurgeNodeAsync(cdsNode, true, cancellationTokenNullable);
                            Require.IsNotNull(purgeResponse, () => purgeResponse);
                        }
                        else if (!remoteNodeDictionaryCleaned.ContainsKey(path))
                        {
                            // add non duplicate items
                            remoteNodeDictionaryCleaned.Add(path, cdsNode);
                        }
                    }

                    // On success the content is the local view reduced to paths the server still
                    // has, and the status code comes from the local lookup rather than the server
                    // request.
                    response = new CDSResponse<Dictionary<string, CDSNode>>(RequestStatus.Success, remoteNodeDictionaryCleaned, nodeDictionaryResponse.OriginalResponseStatusCode);
                }
                else
                {
                    response = new CDSResponse<Dictionary<string, CDSNode>>(nodeDictionaryResponse.Status);
                }
            }
            else
            {
                response = new CDSResponse<Dictionary<string, CDSNode>>(nodeDictionaryResponse.Status);
            }

            // default return response
            return response;
        }

        /// <summary>
        /// Downloads the file asynchronous.
        /// </summary>
        /// <param name="cdsNode">The CDS node.</param>
        /// <param name="cancellationTokenNullable">The cancellation token.</param>
        /// <returns>Task&lt;CDSResponse&lt;Stream&gt;&gt;.</returns>
        public override async Task<CDSResponse<Stream>> DownloadFileAsync(CDSNode cdsNode, CancellationToken? cancellationTokenNullable)
        {
            _log.Event(LogEvents.Downloading, cdsNode.Path);
            Require.IsNotNull(cdsNode, () => cdsNode);
            // Only file and asset nodes have downloadable content; folders and other types throw.
            if (cdsNode.Type != CDSType.Asset && cdsNode.Type != CDSType.File)
            {
                var message = string.Format(CultureInfo.InvariantCulture, "Download for type '{0}' not implemented", cdsNode.Type);
                _log.Event(LogEvents.DownloadError, RuntimeUtility.MethodName(), message);
                throw new NotImplementedException(message);
            }

            // Get the response stream for a file's content.
            var contentResponse = await Service.DownloadNodeContent(cdsNode.NodeId, cancellationTokenNullable);
            Require.IsNotNull(contentResponse, () => contentResponse);
            // The download stream is passed through unchanged; the caller owns it and must dispose
            // of it.
            var response = new CDSResponse<Stream>(contentResponse.Status, contentResponse.Content, contentResponse.OriginalResponseStatusCode);

            return response;
        }

        /// <summary>
        /// Purges the node asynchronous.
        /// </summary>
        /// <param name="cdsNode">The CDS node.</param>
        /// <param name="recurse">if set to <c>true</c> [recurse].</param>
        /// <param name="cancellationTokenNullable">The cancellation token nullable.</param>
        /// <returns>Task&lt;CDSResponse&lt;CDSPurgeNodeResponse&gt;&gt;.</returns>
        private async Task<CDSResponse<CDSPurgeNodeResponse>> PurgeNodeAsync(CDSNode cdsNode, bool recurse = true, CancellationToken? cancellationTokenNullable = null)
        {
            CDSResponse<CDSPurgeNodeResponse> response = null;

            // Attempt to purge all the child nodes first
            if (recurse == true)
            {
                // get all the child nodes
                var childNodes = await GetChildrenNodesAsync(cdsNode.Path);
                Require.IsNotNull(childNodes, () => childNodes);
                if (childNodes.Status == RequestStatus.Success)
                {
                    // extract the child nodes
                    var nodeList = childNodes.Content;

                    // if there are child nodes that recurse over those nodes as well as the current node
                    if (nodeList.Any())
                    {
                        // loop through each each child node...
                        foreach (var childNode in nodeList)
                        {
                            // recursively purge the child node
                            var purgeResponse = await PurgeNodeAsync(childNode, recurse, cancellationTokenNullable);
                            Require.IsNotNull(purgeResponse, () => purgeResponse);
                            if (purgeResponse.Status == RequestStatus.Success)
                            {
                                // purge successful
                            }
                            else
                            {
                                // Any child failure halts through the contract rather than
                                // returning a partial status.
                                Contract.Halt();
                            }
                        }
                    }
                }
                else
                {
                    // A failed child lookup also halts, so a node is never deleted while its
                    // children are unknown.
                    Contract.Halt();
                }
            }

            // Purge the local database
            var result = CdsDatabase.DeleteItem(cdsNode);
            Require.IsNotNull(result, () => result);
            if (result != false)
            {
                // Success Status
                response = new CDSResponse<CDSPurgeNodeResponse>(RequestStatus.Success);
            }
            else
            {
                Contract.Halt();
            }

            // Return the response
            return response;
        }

        /// <summary>
        /// Searches the cds asynchronous.
        /// </summary>
        /// <param name="targetPath">The target path.</param>
        /// <param name="startNode">The start node.</param>
        /// <param name="cancellationTokenNullable">The cancellation token nullable.</param>
        /// <returns>CDSNode.</returns>
        private async Task<CDSResponse<CDSNode>> SearchCDSAsync(string targetPath, CDSNode startNode, CancellationToken? cancellationTokenNullable)
        {
            CDSResponse<CDSNode> response;
            // An exact path hit in the local database answers the search without a server request.
            if (CdsDatabase.ContainsPath(targetPath))
            {
                // Get start node
                startNode = CdsDatabase.GetNodeFromPath(targetPath);
                Require.IsNotNull(startNode, () => startNode);

                // Create a task response
                response = new CDSResponse<CDSNode>(RequestStatus.Success, startNode);
            }
            else
            {
                // Recursively drill towards target path
                var dictionaryNode = SearchDictionary(targetPath, startNode);
                // If the deepest match already equals the target, the path was reachable by
                // walking the database, so no server request is needed.
                if (dictionaryNode.Path == targetPath)
                {
                    // Already at end of path
                    return new CDSResponse<CDSNode>(RequestStatus.Success, dictionaryNode);
                }

                // Retrieve the new start node
                startNode = dictionaryNode;
                // Only the unmatched tail of the path is resolved remotely, starting from the
                // deepest known node.
                response = await GetAllNodesAsync(startNode, cancellationTokenNullable);
            }
            return response;
        }

        /// <summary>
        /// Searches the dictionary.
        /// </summary>
        /// <param name="targetPath">The target path.</param>
        /// <param name="startNode">The start node.</param>
        /// <returns>CDSNode.</returns>
        private CDSNode SearchDictionary(string targetPath, CDSNode startNode)
        {
            // Split the pathway into names
            var folderNames = targetPath.Split(DirectorySeparator);

            // Advance into to the path -- root path always matches
            var idx = AdvancePathIndex(targetPath, startNode.Path);

            // Walk the folder nodes to match the parts against the directory/dictionary
            CDSNode searchNode = startNode;
            var pathway = startNode.Path;
            // The loop stops at the first missing segment, because no deeper path can be present
            // in the database once an ancestor is missing.
            while (idx < folderNames.Length)
            {
                var folderName = folderNames[idx];
                // The accumulated path grows one name per step; for a start of "a" and a target of
                // "a\b\c", the lookups are for "a\b" and then "a\b\c".
                pathway = System.IO.Path.Combine(pathway, folderName);

                // Locate a partial match
                if (CdsDatabase.ContainsPath(pathway) == false)
                {
                    break;
                }

                // Advance the depth of the match
                searchNode = CdsDatabase.GetNodeFromPath(pathway);
                idx++;
            }

            // Return the deepest matching node
            return searchNode;
        }

        /// <summary>
        /// Uploads the node asynchronous.
        /// </summary>
        /// <param name="uploadItem">The upload item.</param>
        /// <param name="owner">The owner.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="suppress">The suppress.</param>
        /// <param name="cancellationTokenNullable">The cancellation token nullable.</param>
        /// <returns>Task&lt;CDSResponse&lt;CDSUploadResponse&gt;&gt;.</returns>
        private async Task<CDSResponse<CDSUploadResponse>> UploadNodeAsync(UploadItem uploadItem, string owner, CDSNode parent, PostNodeEnum? suppress = null,
            CancellationToken? cancellationTokenNullable = null)
        {
            // Logs the remote path before the local file is opened, so a missing file still leaves
            // a trace.
            _log.Event(LogEvents.Uploading, uploadItem.RemotePath());

            // create a stream object (disposable) from the upload item local file name
            var filestream = new FileStream(uploadItem.LocalFileName, FileMode.Open, FileAccess.Read, FileShare.Read);

            // open a stream to the uploaded local file (detect failure and wait 3 seconds)
            int numTries = contentStreamOpenRetryCount;
            // Probes the stream with a zero-length read until it succeeds, waiting
            // contentStreamOpenDelay after each failure; the last failure is rethrown, so the
            // upload never starts on an unreadable file.
            while (numTries > 0)
            {
                try
                {
                    filestream.ReadTimeout = 10;
                    // see if the stream raises an exception (which means it's not ready)
                    filestream.ReadAsync(new byte[0], 0, 0).Wait();
                    break;
                }
                catch (Exception hresult)
                {
                    // the file is not available, yet, so wait 3 seconds until it is ready
                    await Task.Delay(contentStreamOpenDelay);
                    numTries = numTries - 1;
                    _log.Warning("Attempt to open stream object in upload process: {0}", hresult.Message);

                    // Once the tries are used up, the exception from the final attempt escapes to
                    // the caller.
                    if (numTries == 0)
                        throw hresult; // keep trying until it gets some kind of timeout and dies
                    continue;
                }
            }

            // check for file type autoselector
            PostNodeEnum? uploadType = suppress;
            var fileSize = filestream.Length;
            if (uploadType == null)
            {
                uploadType = PostNodeEnum.FILE;

                // check -- .json -- since the service doesn't actually recognize the .json file extension as a file
                if (uploadItem.LocalFileName.ToLower().Trim().EndsWith(".json"))
                {
                    uploadType = PostNodeEnum.FILE;
                }

                else if (fileSize <= 104857600 - 1) // 100MB less 1 byte
                {
                    // check photo
                    if (uploadItem.LocalFileName.ToLower().Trim().EndsWith(".jpeg") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".jpg") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".png") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".gif"))
                    {
                        // Photo extensions select the assets upload.
                        uploadType = PostNodeEnum.ASSETS;
                    }

                    else if (uploadItem.LocalFileName.ToLower().Trim().EndsWith(".mp4") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".mov"))
                    {
                        // Video extensions select the assets upload.
                        uploadType = PostNodeEnum.ASSETS;
                    }
                    else if (uploadItem.LocalFileName.ToLower().Trim().EndsWith(".mp3") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".m4a") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".m4p") || uploadItem.LocalFileName.ToLower().Trim().EndsWith(".m4v"))
                    {
                        // Audio and m4v extensions also select the assets upload.
                        uploadType = PostNodeEnum.ASSETS;
                    }
                }
            }

            if (fileSize <= 10737418240 - 1) // 10GB
            {
                uploadType = PostNodeEnum.FILE;
            }

            switch (uploadType)
            {
                // upload an file to ASSETs
                case PostNodeEnum.ASSETS:
                    {
                        // Check for invalid parent node (stale or corrupted or otherwise)
                        var parentNode = parent;
                        // The parent is confirmed on the server before uploading, so a stale
                        // parent does not receive the new node.
                        var parentResponse = await CheckNodeIsValidAsync(parentNode, cancellationToken: cancellationTokenNullable);
                        Require.IsNotNull(parentResponse.Status);
                        if (parentResponse.Status == RequestStatus.Success)
                        {
                            // Start the upload asset process
                            var response = await Service.UploadAsset(parentNode.NodeId, owner, uploadItem.RemotePath(), filestream, cancellationTokenNullable);
                            if (response == null)
                            {
                                _log.Error("Error in upload result for file: {0}", uploadItem.RemotePath());
                                response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                            }

                            // Create and save the node in the db
                            if (response.Status == RequestStatus.Success)
                            {
                                var content = response.Content;
                                var cdsNode = new CDSNode(content.Name, content.Type, content.Kind, content.ParentId, content.NodeId, uploadItem.RemotePath(), DateTime.UtcNow.ToString(), fileSize);
                                // The node is stored locally only when the server places it under
                                // the expected parent; any other parent id turns a server success
                                // into a process error.
                                if (parentNode.NodeId == content.ParentId)
                                {
                                    // A failed local insert is logged but keeps the server
                                    // success, so the file exists remotely without a local row
                                    // until the next sync.
                                    if (CdsDatabase.InsertItem(cdsNode))
                                    {
                                        Info("Successfully uploaded file: {0}", uploadItem.RemotePath());
                                    }
                                    else
                                    {
                                        Error("Error persistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                        // response unaffected
                                    }
                                }
                                else
                                {
                                    Error("Error consistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                    response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                                }
                            }
                            else
                            {
                                Error("Error successful FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                // response unaffected
                            }
                            // The stream is closed on every return path of this branch, after the
                            // service call has finished reading it.
                            filestream.Close();
                            return response;
                        }
                        else
                        {
                            // conflict check... if node parent is already uploaded, continue
                            var parentNodeLastKnown = CdsDatabase.GetNodeFromNodeId(parentNode.NodeId);
                            if (parentNodeLastKnown != null)
                            {
                                // start upload file process because we could not validate the folder item
                                var response = await Service.UploadAsset(parentNode.NodeId, owner, uploadItem.RemotePath(), filestream, cancellationTokenNullable);
                                if (response == null)
                                {
                                    _log.Error("Error in upload result for file: {0}", uploadItem.RemotePath());
                                    response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                                }

                                // Create and save the node in the db
                                if (response.Status == RequestStatus.Success)
                                {
                                    var content = response.Content;
                                    var cdsNode = new CDSNode(content.Name, content.Type, content.Kind, content.ParentId, content.NodeId, uploadItem.RemotePath(), DateTime.UtcNow.ToString(), fileSize);
                                    if (parentNode.NodeId == content.ParentId)
                                    {
                                        if (CdsDatabase.InsertItem(cdsNode))
                                        {
                                            Info("Successfully uploaded file: {0}", uploadItem.RemotePath());
                                        }
                                        else
                                        {
                                            Error("Error persistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                            // response unaffected
                                        }
                                    }
                                    else
                                    {
                                        Error("Error consistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                        response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                                    }
                                }
                                else
                                {
                                    Error("Error successful FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                    // response unaffected
                                }
                                filestream.Close();
                                return response;
                            }
                            else
                            {
                                // With no local record of the parent either, nothing is uploaded
                                // and the failed validation status is returned.
                                Error("Replacement node parent not found: {0}", parentNode.NodeId);
                            }
                        }
                        filestream.Close();
                        // Reached only when neither the server nor the local database confirms the
                        // parent.
                        return new CDSResponse<CDSUploadResponse>(parentResponse.Status);
                    }

                // upload a file to CLOUD DRIVE (default)
                case PostNodeEnum.FILE:
                default:
                    {
                        // Check for invalid parent node (stale or corrupted or otherwise)
                        var parentNode = parent;
                        // Same parent check as the assets path; this branch also catches any type
                        // that is neither assets nor file.
                        var parentResponse = await CheckNodeIsValidAsync(parentNode, cancellationToken: cancellationTokenNullable);
                        Require.IsNotNull(parentResponse.Status);
                        if (parentResponse.Status == RequestStatus.Success)
                        {
                            // Start the upload asset process
                            var response = await Service.UploadFile(parentNode.NodeId, owner, uploadItem.RemotePath(), filestream, cancellationTokenNullable);
                            if (response == null)
                            {
                                _log.Error("Error in upload result for file: {0}", uploadItem.RemotePath());

                                // Kinda important, because this call to dispose() "terminates the connection to the file" from the probably dangling process open by the webstream
                                filestream.Dispose();

                                // A null service result becomes a process error, so the status
                                // check below never dereferences null.
                                response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                            }

                            // Create and save the node in the db
                            if (response.Status == RequestStatus.Success)
                            {
                                var content = response.Content;
                                var cdsNode = new CDSNode(content.Name, content.Type, content.Kind, content.ParentId, content.NodeId, uploadItem.RemotePath(), DateTime.UtcNow.ToString(), fileSize);
                                // As with assets, a parent mismatch reported by the server is
                                // turned into a process error and no local row is written.
                                if (parentNode.NodeId == content.ParentId)
                                {
                                    if (CdsDatabase.InsertItem(cdsNode))
                                    {
                                        Info("Successfully uploaded file: {0}", uploadItem.RemotePath());
                                    }
                                    else
                                    {
                                        Error("Error persistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                        // response unaffected
                                    }
                                }
                                else
                                {
                                    Error("Error consistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                    response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                                }
                            }
                            else
                            {
                                Error("Error successful FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                // response unaffected
                            }
                            // Closes the stream once the response is settled, on both the success
                            // and the failure path.
                            filestream.Close();
                            return response;
                        }
                        else
                        {
                            // conflict check... if node parent is already uploaded, continue
                            var parentNodeLastKnown = CdsDatabase.GetNodeFromNodeId(parentNode.NodeId);
                            // Falls back to the locally known parent when server validation fails.
                            if (parentNodeLastKnown != null)
                            {
                                // start upload file process because we could not validate the folder item
                                var response = await Service.UploadFile(parentNode.NodeId, owner, uploadItem.RemotePath(), filestream, cancellationTokenNullable);
                                if (response == null)
                                {
                                    _log.Error("Error in upload result for file: {0}", uploadItem.RemotePath());
                                    response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                                }

                                // Create and save the node in the db
                                if (response.Status == RequestStatus.Success)
                                {
                                    var content = response.Content;
                                    var cdsNode = new CDSNode(content.Name, content.Type, content.Kind, content.ParentId, content.NodeId, uploadItem.RemotePath(), DateTime.UtcNow.ToString(), fileSize);
                                    if (parentNode.NodeId == content.ParentId)
                                    {
                                        if (CdsDatabase.InsertItem(cdsNode))
                                        {
                                            Info("Successfully uploaded file: {0}", uploadItem.RemotePath());
                                        }
                                        else
                                        {
                                            Error("Error persistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                            // response unaffected
                                        }
                                    }
                                    else
                                    {
                                        Error("Error consistent FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                        response = new CDSResponse<CDSUploadResponse>(RequestStatus.ProcessError);
                                    }
                                }
                                else
                                {
                                    Error("Error successful FileInfoStore file upload for file: {0}", uploadItem.RemotePath());
                                    // response unaffected
                                }
                                filestream.Close();
                                return response;
                            }
                            else
                            {
                                Error("Replacement node parent not found: {0}", parentNode.NodeId);
                            }
                        }
                        filestream.Close();
                        // Returns the validation status when the parent cannot be confirmed in any
                        // way.
                        return new CDSResponse<CDSUploadResponse>(parentResponse.Status);
                    }
            }
        }
    }
}
