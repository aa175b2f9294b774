/*
 * Implements the CloudDrive node lookup and upload operations of the storage service using the
 * shared Service client and the local CdsDatabase cache. GetAllNodesAsync lists every node and
 * indexes it by NodeId. SearchCDSAsync walks a target path one segment at a time from a start
 * node, fetching the children of the current node at each level and descending into the child
 * whose full Path matches the path built so far. UploadNodeAsync first looks up the remote path in
 * CdsDatabase and returns the cached node if it is there; otherwise it posts the item under the
 * given parent and records a successful result in the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.DataObjects;
using SolraBex.Services.CDS;
using SolraBex.Utility;
using SolraBex.UXModels;
using SolraBex.UXModels.Transfer;
using Platform.Diagnostics;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// Presents a storage service abstraction impedance mismatch buffer for the CloudDrive Service (CDS) provided by the Cloud Drive API.
    /// </summary>
    public partial class CDSStorageService : StorageService
    {
        /// <summary>
        /// Builds a dictionary of all nodes keyed by NodeId, using each node's "pathServer"
        /// metadata value as its path.
        /// </summary>
        async Task<CDSResponse<Dictionary<string, CDSNode>>> GetAllNodesAsync(CancellationToken? cancellationTokenNullable = null)
        {
            var response = await Service.ListNodes(cancellationTokenNullable: cancellationTokenNullable).ConfigureAwait(false);

            Require.IsNotNull(response);

            if (response.Status == RequestStatus.Success)
            {
                var childNodeDictionary = new Dictionary<string, CDSNode>();

                Require.IsNotNull(response.Content);
                Require.IsNotNull(response.Content.data);

                foreach (var child in response.Content.data)
                {
                    // A node without "pathServer" metadata gets an empty path rather than null.
                    var serverPath = GetPropertyFromMetadata("pathServer", child) ?? string.Empty;

                    var childNode = new CDSNode(child, serverPath, false);

                    // When two nodes share a NodeId, the first one listed is kept and later ones
                    // are dropped.
                    if (!childNodeDictionary.ContainsKey(childNode.NodeId))
                    {
                        childNodeDictionary.Add(childNode.NodeId, childNode);
                    }
                }

                return new CDSResponse<Dictionary<string, CDSNode>>(response.Status, childNodeDictionary, response.OriginalResponseStatusCode);
            }

            // A failed listing returns only the status, with no content and no original status
            // code.
            return new CDSResponse<Dictionary<string, CDSNode>>(response.Status);
        }

        /// <summary>
        /// Searches for a specified path target, starting at a specified node, on a CDS service.
        /// </summary>
        /// <param name="targetPath">Path to search for.</param>
        /// <param name="startNode">Cds Node to start the search from.</param>
        /// <param name="cancellationTokenNullable">Cancellation token.</param>
        /// <returns>CDSResponse including the node searched for.</returns>
        /// <remarks>Partial path matching is allowed. Path delimiters are forward-slashes.</remarks>
        public async Task<CDSResponse<CDSNode>> SearchCDSAsync(string targetPath, CDSNode startNode, CancellationToken? cancellationTokenNullable = null)
        {
            CDSResponse<CDSNode> searchResponse = null;

            // An exact match returns the start node with OK status and makes no service call.
            if (targetPath == startNode.Path)
            {
                searchResponse = new CDSResponse<CDSNode>(RequestStatus.Success, startNode, System.Net.HttpStatusCode.OK);
                return searchResponse;
            }

            var pathSegments = targetPath.Split(DirectorySeparator);

            // The walk starts at whatever segment index AdvancePathIndex returns for these two
            // paths, not at zero.
            var advancedPathIndex = AdvancePathIndex(targetPath, startNode.Path);

            var cdsNode = startNode;
            var parentPath = startNode.Path;
            for (; advancedPathIndex < pathSegments.Length; ++advancedPathIndex)
            {
                var matchFound = false;
                var childPathSegment = pathSegments[advancedPathIndex];

                // parentPath grows by one segment per pass, so it is the full path the matching
                // child must have; for example, with a start path of "a" and next segment "b" the
                // child's Path must equal Path.Combine("a", "b").
                parentPath = Path.Combine(parentPath, childPathSegment);

                // Kept so that a failed match can report the deepest node reached.
                var lastCdsNode = cdsNode;

                // One children request is made per level, so the number of requests grows with the
                // depth of the target.
                var childrenResponse = await GetChildrenAsync(cdsNode, cancellationTokenNullable).ConfigureAwait(false);

                Require.IsNotNull(childrenResponse);

                if (childrenResponse.Status == RequestStatus.Success)
                {
                    var childrenNodes = childrenResponse.Content;
                    if (childrenNodes != null)
                    {
                        foreach (var child in childrenNodes)
                        {
                            if (child == null)
                            {
                                continue;
                            }

                            // Matching compares full paths, and the first matching child wins.
                            if (child.Path == parentPath)
                            {
                                matchFound = true;
                                cdsNode = child;
                                break;
                            }
                        }
                    }

                    // On a partial match the status is still Success but the node is the last one
                    // matched, so callers must compare its Path with the target to tell partial
                    // from full success.
                    if (!matchFound)
                    {
                        searchResponse = new CDSResponse<CDSNode>(childrenResponse.Status, lastCdsNode, childrenResponse.OriginalResponseStatusCode);
                        return searchResponse;
                    }

                    // Returns as soon as the built path equals the target, even if segments
                    // remain.
                    if (parentPath == targetPath)
                    {
                        searchResponse = new CDSResponse<CDSNode>(childrenResponse.Status, cdsNode, childrenResponse.OriginalResponseStatusCode);
                        return searchResponse;
                    }
                }
                else
                {
                    // A failed children request ends the search with the status only and no node.
                    matchFound = false;
                    searchResponse = new CDSResponse<CDSNode>(childrenResponse.Status);
                    return searchResponse;
                }
            }

            // Null is returned when the loop runs out of segments without the built path equaling
            // the target, including when the start index is already past the last segment.
            return searchResponse;
        }

        /// <summary>
        /// Performs a node upload.
        /// </summary>
        /// <param name="uploadItem">UploadItem.</param>
        /// <param name="owner">Owner of the file.</param>
        /// <param name="parent">Parent node to upload under.</param>
        /// <param name="suppress">Suppress action (option).</param>
        /// <param name="cancellationTokenNullable">Cancellation token (option).</param>
        /// <returns>Upload response including the node uploaded.</returns>
        public async Task<CDSResponse<CDSUploadResponse>> UploadNodeAsync(UploadItem uploadItem, string owner, CDSNode parent, PostNodeEnum? suppress = null, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(uploadItem);
            Require.IsNotNull(parent);

            // The upload is logged before the cache check, so cached hits are logged as well.
            _log.Event(LogEvents.Uploading, uploadItem.PathLocal);

            var parents = new List<string>();
            parents.Add(parent.NodeId);

            // The remote path serves both as the description sent to PostNode and as the
            // CdsDatabase lookup key.
            var description = uploadItem.PathRemote;
            Require.IsNotNull(description);

            CDSResponse<CDSUploadResponse> returnResponse = null;

            // A cached path skips the network call and reports Success with OK status and the
            // stored node.
            if (CdsDatabase.ContainsPath(description))
            {
                var cdsUploadResponse = new CDSUploadResponse { node = CdsDatabase.GetNodeFromPath(description) };
                returnResponse = new CDSResponse<CDSUploadResponse>(RequestStatus.Success, cdsUploadResponse, System.Net.HttpStatusCode.OK);
            }
            else
            {
                var responseRequestStatus = RequestStatus.None;
                // Starts as a node built from the remote path and is replaced by the server's node
                // on success.
                var cdsPostProcessNode = new CDSNode(null, description, true);
                try
                {
                    var response = await Service.PostNode(uploadItem, owner, description, parents, suppress, cancellationTokenNullable).ConfigureAwait(false);

                    Require.IsNotNull(response);

                    responseRequestStatus = response.Status;

                    if (responseRequestStatus == RequestStatus.Success)
                    {
                        Require.IsNotNull(response.Content);

                        cdsPostProcessNode = response.Content.node;

                        Require.IsNotNull(cdsPostProcessNode);
                        // Only successful uploads are recorded, so a later call with the same
                        // PathRemote is answered from the cache.
                        await AddToDatabaseWithRetry(cdsPostProcessNode).ConfigureAwait(false);
                    }

                    // Non-success responses from PostNode are passed back to the caller unchanged.
                    returnResponse = response;
                }
                finally
                {
                    if (responseRequestStatus == RequestStatus.None)
                    {
                        responseRequestStatus = RequestStatus.Error;
                    }
                }
            }

            // Both branches assign a response, so this throws only when neither produced one.
            if (returnResponse == null)
            {
                throw new ArgumentException(string.Concat("Return value is null from method ", RuntimeUtility.MethodName()));
            }
            return returnResponse;
        }
    }
}
