using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.CDS;
using SolraBex.Utility;
using Platform.Diagnostics;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// Storage service that can interact with CDS(cloud drive sync) version of the SolraBex API.
    /// </summary>
    public partial class CDSStorageService : StorageService
    {
        #region Methods

        /// <summary>
        /// Gets the campaign
        /// </summary>
        /// <param name="cancellationTokenNullable">cancellation token</param>
        /// <returns>Response that either contains the campaign if it was possible to get it, or an error response</returns>
        private async Task<CDSResponse<CDSCampaignResponse>> GetCampaign(CancellationToken? cancellationTokenNullable)
        {
            return await Service.GetCampaignAsync(cancellationTokenNullable);
        }

        /// <summary>
        /// Gets the children of a node
        /// </summary>
        /// <param name="parentNode">node to get children for</param>
        /// <param name="cancellationTokenNullable">cancellation token</param>
        /// <returns>Response that either contains a list of CDSNodes if it was possible to get it, or an error response</returns>
        private async Task<CDSResponse<List<CDSNode>>> GetChildrenAsync(CDSNode parentNode, CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(parentNode, () => parentNode);
            // A folder whose children were already pulled is answered from the local database
            // alone. No request is sent, so remote changes since the pull are not seen here.
            if (parentNode.PulledChildren)
            {
                var storedChildren = CdsDatabase.GetChildren(parentNode);
                return new CDSResponse<List<CDSNode>>(RequestStatus.Success, storedChildren, HttpStatusCode.OK);
            }

            var status = RequestStatus.None;
            try
            {
                var response = await Service.ListChildren(parentNode.NodeId, cancellationTokenNullable);
                Require.IsNotNull(response, () => response);
                status = response.Status;
                if (status == RequestStatus.Success)
                {
                    Require.IsNotNull(response.Content, "response.Content");
                    Require.IsNotNull(response.Content.data, "response.Content.data");
                    var newChildren = new List<CDSNode>();
                    // Children are written to the database in batches of 1000. For example, 2500
                    // children are stored as two batches of 1000 inside the loop and a final batch
                    // of 500 after it.
                    var exceeds = 1000;
                    var count = 0;
                    foreach (var c in response.Content.data)
                    {
                        ++count;
                        var name = PathUtilityCore.PathFix(c.name);
                        var path = Path.Combine(parentNode.Path, name);
                        var newChild = new CDSNode(c, path, false);
                        newChildren.Add(newChild);
                        if (count == exceeds)
                        {
                            count = 0;
                            AddToDatabaseBulkWithRetry(newChildren);
                            // The list is cleared after each batch, so at the end it holds only
                            // the last partial batch and cannot be returned as the full result.
                            newChildren.Clear();
                        }
                    }

                    if (newChildren.Count > 0)
                    {
                        AddToDatabaseBulkWithRetry(newChildren);
                    }

                    // The result is read back from the database so that it includes every stored
                    // batch, not just what is left in newChildren.
                    var output = CdsDatabase.GetChildren(parentNode);
                    // PulledChildren is set only after all batches are stored. If a batch write
                    // throws first, the flag stays false and the next call lists the children from
                    // the service again.
                    parentNode.PulledChildren = true;
                    await AddToDatabaseWithRetry(parentNode);

                    return new CDSResponse<List<CDSNode>>(status, output, response.OriginalResponseStatusCode);
                }
                else
                {
                    return new CDSResponse<List<CDSNode>>(status);
                }
            }
            finally
            {
                if (status == RequestStatus.None)
                {
                    status = RequestStatus.Error;
                }
            }
        }

        ///<summary>
        /// Gets the number of file children for a node
        /// </summary>
        ///<param name="parentNode">node that is the patent of the nodes to get count for</param>
        /// <param name="cancellationTokenNullable">cancellation token</param>
        ///<returns>Response that is count of nodes in this folder</returns>
        public async Task<CDSResponse<long>> GetFileTotalAsync(CDSNode parentNode = null, CancellationToken? cancellationTokenNullable = null)
        {
            // The total is taken from the count reported by the service, not from the number of
            // items returned in this response. Without a parent node the whole drive is counted.
            var filters = parentNode == null ? "kind:FILE" : "kind:FILE AND parents:" + parentNode.NodeId;
            var response = await Service.ListNodes(filters, 1, cancellationTokenNullable, true);
            Require.IsNotNull(response, () => response);
            if (response.Status == RequestStatus.Success)
            {
                Require.IsNotNull(response.Content, "response.Content");
                return new CDSResponse<long>(response.Status, response.Content.count, response.OriginalResponseStatusCode);
            }

            return new CDSResponse<long>(response.Status);
        }

        /// <summary>
        /// Find a node based on the cds path
        /// </summary>
        /// <param name="cdsPath">node path</param>
        /// <param name="cancellationTokenNullable">cancellation token</param>
        /// <returns>Node at path</returns>
        private async Task<CDSResponse<CDSNode>> GetNodeAsync(string cdsPath, CancellationToken? cancellationTokenNullable)
        {
            // A null path fails with Error right away, before any request is made.
            if (cdsPath == null)
            {
                return new CDSResponse<CDSNode>(RequestStatus.Error);
            }

            var response = await GetRootAsync(cancellationTokenNullable);
            Require.IsNotNull(response, () => response);
            if (response.Status == RequestStatus.Success)
            {
                var rootNode = response.Content;
                response = await CheckCDSPathAsync(cdsPath, rootNode, cancellationTokenNullable);
                Require.IsNotNull(response, () => response);
                if (response.Status == RequestStatus.Success)
                {
                    var targetNode = response.Content;
                    Require.IsNotNull(targetNode, () => targetNode);
                    // CheckCDSPathAsync can succeed and still return a node at a different path.
                    // That case is reported as Error, and the node that was reached is kept as the
                    // content so the caller can see it.
                    if (targetNode.Path == cdsPath)
                    {
                        return response;
                    }
                    else
                    {
                        return new CDSResponse<CDSNode>(RequestStatus.Error, targetNode, response.OriginalResponseStatusCode);
                    }
                }
                else
                {
                    return response;
                }
            }
            else
            {
                return response;
            }
        }

        /// <summary>
        /// Collects all file nodes below a node into a dictionary keyed by their path.
        /// </summary>
        /// <param name="parentNode">node to get children for</param>
        /// <param name="nodeDictionary">dictionary the file nodes are added to</param>
        /// <param name="cancellationTokenNullable">cancellation token</param>
        /// <param name="shortCircuitOnFile">option that will exit and return when it finds a object of type file in the dictionary</param>
        /// <returns>Response that either contains the dictionary of file nodes, or an error response</returns>
        private async Task<CDSResponse<Dictionary<string, CDSNode>>> GetNodeDictionaryAsync(CDSNode parentNode, Dictionary<string, CDSNode> nodeDictionary = null, List<CDSNode> childrenIn = null, CancellationToken? cancellationTokenNullable = null, IObserver<CDSResponse<CDSNode>> observer = null, bool shortCircuitOnFile = false)
        {
            // The caller's dictionary is filled in place. The same instance is passed down the
            // recursion, so every level adds to one map.
            if (nodeDictionary == null)
            {
                nodeDictionary = new Dictionary<string, CDSNode>();
            }

            // Children are always fetched, even when childrenIn is supplied, because this call
            // also pulls the folder and caches it locally.
            var childrenResponse = await GetChildrenAsync(parentNode, cancellationTokenNullable);
            if (childrenResponse.Status == RequestStatus.Success)
            {
                List<CDSNode> children;
                if (childrenIn == null)
                {
                    children = childrenResponse.Content;
                }
                else
                {
                    children = childrenIn;
                }
                foreach (var c in children)
                {
                    if (c.Type != CDSType.File && c.Type != CDSType.Asset)
                    {
                        // Each subfolder is walked depth-first with the same dictionary, options
                        // and observer, over its own listed children.
                        var childrenAlt = await GetNodeDictionaryAsync(c, nodeDictionary, null, cancellationTokenNullable, observer, shortCircuitOnFile);

                        // The first subfolder that fails ends the whole walk. Its status is
                        // returned up through every level, and the files gathered so far are not
                        // returned.
                        if (childrenAlt.Status != RequestStatus.Success)
                        {
                            return childrenAlt;
                        }
                        else
                        {
                            var tempDic = childrenAlt.Content;
                            foreach (var t in tempDic)
                            {
                                // When the child dictionary is the same instance, every key is
                                // already present and nothing is added. On a duplicate path, the
                                // entry added first is kept.
                                if (!nodeDictionary.ContainsKey(t.Key))
                                {
                                    nodeDictionary.Add(t.Key, t.Value);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (!nodeDictionary.ContainsKey(c.Path))
                        {
                            nodeDictionary.Add(c.Path, c);
                        }

                        // With shortCircuitOnFile, the walk stops at the first file found in this
                        // folder's listing. At that point the dictionary may hold only that file
                        // plus whatever earlier subfolders added.
                        if (shortCircuitOnFile)
                        {
                            return new CDSResponse<Dictionary<string, CDSNode>>(RequestStatus.Success, nodeDictionary, childrenResponse.OriginalResponseStatusCode);
                        }
                    }
                }

                if (shortCircuitOnFile == true)
                {
                    return new CDSResponse<Dictionary<string, CDSNode>>(RequestStatus.Success, nodeDictionary, childrenResponse.OriginalResponseStatusCode);
                }
            }
            else
            {
                // A failed listing returns null content with the service's status and status code,
                // not an empty dictionary.
                return new CDSResponse<Dictionary<string, CDSNode>>(childrenResponse.Status, null, childrenResponse.OriginalResponseStatusCode);
            }

            return new CDSResponse<Dictionary<string, CDSNode>>(RequestStatus.Success, nodeDictionary, childrenResponse.OriginalResponseStatusCode);
        }
        #endregion
    }
}
