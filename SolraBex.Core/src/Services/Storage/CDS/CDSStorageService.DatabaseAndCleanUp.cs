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
        private static readonly char DirectorySeparator = System.IO.Path.DirectorySeparatorChar;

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
                Level = Level.Debug,
                Name = "Uploading",
                Message = "{0}"
            }.Build();

            public static LogEventTemplate Downloading = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "Downloading",
                Message = "{0}"
            }.Build();

            public static LogEventTemplate DuplicateItemError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "DuplicateItemError",
                Message = "Method={0}, Count={1}"
            }.Build();

            public static LogEventTemplate InvalidConfigurationError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "InvalidConfigurationError",
                Message = "Method={0}, Issue={1}"
            }.Build();

            public static LogEventTemplate PurgeFailure = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "PurgeFailure",
                Message = "Method={0}, Path={1}"
            }.Build();

            public static LogEventTemplate UnhandledException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "UnhandledException",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate UploadError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "UploadError",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate DownloadError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "DownloadError",
                Message = "Method={0}, Message={1}"
            }.Build();

            public static LogEventTemplate TaskCanceled = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "TaskCanceled",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate CDSError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "CDSError",
                Message = "Method={0}, Message={1}"
            }.Build();

            public static LogEventTemplate DatabaseQueueSleep = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "DatabaseQueueSleep",
                Message = "(queued: {0}) Database Enumerater Sleeping for {1} seconds"
            }.Build();

            public static LogEventTemplate DatabaseNoNodesSleep = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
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
            var nodeDictionaryResponse = await GetAllCDSNodesAsync(cancellationTokenNullable, false);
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
                    var localNodeDictionaryCleaned = new Dictionary<string, CDSNode>();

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
                        else if (!localNodeDictionaryCleaned.ContainsKey(path))
                        {
                            // add non duplicate items
                            localNodeDictionaryCleaned.Add(path, cdsNode);
                        }
                    }

                    // On success the content is the local view reduced to paths the server still
                    // has, and the status code comes from the local lookup rather than the server
                    // request.
                    response = new CDSResponse<Dictionary<string, CDSNode>>(RequestStatus.Success, localNodeDictionaryCleaned, nodeDictionaryResponse.OriginalResponseStatusCode);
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
        public async Task<CDSResponse<Stream>> DownloadFileAsync(CDSNode cdsNode, CancellationToken? cancellationTokenNullable)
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
            return new CDSResponse<Stream>(contentResponse.Status, contentResponse.Content, contentResponse.OriginalResponseStatusCode);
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
        /// Gets the child nodes, from the local database, of the node at a path.
        /// </summary>
        private Task<CDSResponse<List<CDSNode>>> GetChildrenNodesAsync(string path)
        {
            var node = CdsDatabase.GetNodeFromPath(path);
            var children = node == null ? new List<CDSNode>() : CdsDatabase.GetChildren(node);
            return Task.FromResult(new CDSResponse<List<CDSNode>>(RequestStatus.Success, children));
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
    }
}
