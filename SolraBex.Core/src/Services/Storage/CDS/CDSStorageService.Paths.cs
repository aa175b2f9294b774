/*
 * Resolves and builds folder paths in the Drive Cloud Storage Service so an upload has a parent
 * node to go into. CreateCDSPathAsync is the entry point. It turns an upload's remote path into a
 * folder path and answers from CdsDatabase when that path is already recorded. Otherwise it starts
 * at the root node and alternates between CheckCDSPathAsync, which looks the path up from a given
 * node, and CreateCDSPathWithOwnerAsync, which uploads the remaining folders one segment at a time
 * through UploadNodeAsync. Every step returns a CDSResponse, and a non-success status stops the
 * work and is passed back without a node.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using SolraBex.Services.CDS;
using SolraBex.UXModels.Transfer;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// Implementation class for the Drive Cloud Storage Service (CDS).
    /// </summary>
    public partial class CDSStorageService : StorageService
    {
        /// <summary>
        /// Returns the start node directly when its path already equals the target, so no lookup is
        /// made. Otherwise SearchDictionary picks a node from which SearchCDSAsync continues toward
        /// the target, and that search's response is returned as it is, failure statuses included.
        /// A null target or start path is an argument error.
        /// </summary>
        public async Task<CDSResponse<CDSNode>> CheckCDSPathAsync(string targetPath, CDSNode startNode,
            CancellationToken? cancellationTokenNullable)
        {
            Platform.Diagnostics.Require.IsNotNull(startNode);

            if ((targetPath == null) || (startNode.Path == null))
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "Path problem:  Starting node path ('{0}'), target path('{1}')", startNode.Path, targetPath);
                throw new ArgumentException(msg);
            }

            CDSResponse<CDSNode> nodeResponse;
            if (targetPath == startNode.Path)
            {
                nodeResponse = new CDSResponse<CDSNode>(RequestStatus.Success, startNode);
            }
            else
            {
                CDSNode node = this.SearchDictionary(targetPath, startNode);

                Platform.Diagnostics.Require.IsNotNull(node);

                nodeResponse = await this.SearchCDSAsync(targetPath, node, cancellationTokenNullable);
            }

            // A null search response becomes an exception naming both paths, so callers can read
            // Status without a null check.
            if (nodeResponse == null)
            {
                var msg = string.Format(CultureInfo.InvariantCulture, "Method failure - startNode.Path = '{0}', targetPath = '{1}'", startNode.Path, targetPath);
                throw new NullReferenceException(msg);
            }

            return nodeResponse;
        }

        /// <summary>
        /// Checks for path existence, creating it if not.
        /// Uploads are missing the "startNode" value, so we get the root node (if required) and
        /// use it as a start for the path check.
        ///
        /// uploadItem.PathRemote is either:
        ///     Directory:  (startNode.Path)Documents/Other'
        ///         Directory path is checked
        ///     File:       (startNode.Path)Documents/Other/Foo.txt
        ///         Directory path of the file is checked.
        /// </summary>
        public async Task<CDSResponse<CDSNode>> CreateCDSPathAsync(UploadItem uploadItem, string owner,
            CancellationToken? cancellationTokenNullable)
        {
            Platform.Diagnostics.Require.IsNotNull(uploadItem);

            CDSResponse<CDSNode> result = null;

            string targetPath;

            // For a file, the folder to ensure is the parent of PathRemote:
            // Documents/Other/Foo.txt gives the Documents/Other folder. A bare file name such as
            // Foo.txt gives an empty string, which resolves to the root node unless CdsDatabase
            // holds that path.
            if (uploadItem.Type == UploadType.File)
            {
                Platform.Diagnostics.Require.IsNotNullOrEmpty(uploadItem.PathRemote, "uploadItem.PathRemote");

                targetPath = Path.GetDirectoryName(uploadItem.PathRemote);
            }
            else
            {
                targetPath = uploadItem.PathRemote;
            }

            // Paths already recorded in CdsDatabase are answered locally, skipping the root
            // request and every remote lookup.
            if (CdsDatabase.ContainsPath(targetPath))
            {
                CDSNode node = CdsDatabase.GetNodeFromPath(targetPath);

                result = new CDSResponse<CDSNode>(RequestStatus.Success, node);
            }
            else
            {
                var rootResponse = await this.GetRootAsync(cancellationTokenNullable);

                Platform.Diagnostics.Require.IsNotNull(rootResponse);
                // A failed root request is reported with its status and no node.
                if (rootResponse.Status != RequestStatus.Success)
                {
                    result = new CDSResponse<CDSNode>(rootResponse.Status);
                }
                else if (string.IsNullOrEmpty(targetPath))
                {
                    result = rootResponse;
                }
                else
                {
                    bool pathFound = false;

                    CDSNode startNode = rootResponse.Content;
                    // Each pass checks the path from the current node and stops when the returned
                    // node is the target. Otherwise it creates the missing folders under that
                    // node, and the created node becomes the start of the next check. The loop
                    // ends only through a break, either on success or on the first failed status.
                    do
                    {
                        // The folder path is searched, so for a file the search stops at its
                        // folder and never at the file's own node.
                        CDSResponse<CDSNode> nodeResponse = await this.CheckCDSPathAsync(targetPath, startNode, cancellationTokenNullable);

                        Platform.Diagnostics.Require.IsNotNull(nodeResponse);

                        if (nodeResponse.Status != RequestStatus.Success)
                        {
                            result = new CDSResponse<CDSNode>(nodeResponse.Status);
                            break;
                        }

                        startNode = nodeResponse.Content;

                        // A folder upload ends here once its own path is found.
                        if (startNode.Path == uploadItem.PathRemote)
                        {
                            pathFound = true;
                            result = nodeResponse;
                            break;
                        }

                        if (startNode.Path == targetPath)
                        {
                            pathFound = true;
                            result = nodeResponse;
                            break;
                        }

                        // CreateCDSPathWithOwnerAsync derives the same folder path from uploadItem
                        // again, so startNode is the only value carried from the check into the
                        // creation.
                        nodeResponse = await this.CreateCDSPathWithOwnerAsync(
                            uploadItem, 
                            startNode, 
                            owner, 
                            cancellationTokenNullable);
                        Platform.Diagnostics.Require.IsNotNull(nodeResponse);
                        if (nodeResponse.Status == RequestStatus.Success)
                        {
                            startNode = nodeResponse.Content;
                        }
                        else
                        {
                            result = new CDSResponse<CDSNode>(nodeResponse.Status);
                            break;
                        }
                    } while (!pathFound);
                }
            }

            if (result == null)
            {
                var msg = string.Format(CultureInfo.InvariantCulture, "Method failure - targetPath = '{0}'", targetPath);
                throw new NullReferenceException(msg);
            }

            return result;
        }

        /// <summary>
        /// Uploads each folder segment of the upload's folder path below startNode and returns the
        /// deepest node reached, or startNode itself when it already is the target. Unlike
        /// CreateCDSPathAsync, an empty folder path, such as the one from a bare file name, is
        /// rejected with ArgumentException.
        /// </summary>
        public async Task<CDSResponse<CDSNode>> CreateCDSPathWithOwnerAsync(UploadItem uploadItem, CDSNode startNode,
            string owner, CancellationToken? cancellationTokenNullable)
        {
            Platform.Diagnostics.Require.IsNotNull(uploadItem);

            string targetPath;

            if (uploadItem.Type == UploadType.File)
            {
                Platform.Diagnostics.Require.IsNotNullOrEmpty(uploadItem.PathRemote, "uploadItem.PathRemote");

                targetPath = Path.GetDirectoryName(uploadItem.PathRemote);
            }
            else
            {
                targetPath = uploadItem.PathRemote;
            }

            Platform.Diagnostics.Require.IsNotNull(startNode);

            if (string.IsNullOrEmpty(targetPath) || (startNode.Path == null))
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "Path problem:  Starting node path ('{0}'), target path('{1}')", startNode.Path, targetPath);
                throw new ArgumentException(msg);
            }

            CDSResponse<CDSNode> result = null;

            if (targetPath == startNode.Path)
            {
                result = new CDSResponse<CDSNode>(RequestStatus.Success, startNode);
            }
            else
            {
                // The path is split on DirectorySeparator, and AdvancePathIndex gives the first
                // segment to handle. For start Documents and target Documents/Other/Sub, an index
                // pointing at Other makes two passes, uploading Documents/Other and then
                // Documents/Other/Sub.
                string[] dirs = targetPath.Split(DirectorySeparator);
                int index = this.AdvancePathIndex(targetPath, startNode.Path);

                CDSNode node = startNode;
                string nodePath = startNode.Path;
                bool error = false;
                for (; index < dirs.Length; index++)
                {
                    string dir = dirs[index];
                    nodePath = Path.Combine(nodePath, dir);

                    // Cleared on each pass so that after a failure result holds only the failed
                    // status.
                    result = null;

                    // Each folder is sent as its own UploadItem built from the accumulated path.
                    // The node returned by the previous pass is its parent, so the folders nest in
                    // order.
                    UploadItem item = new UploadItem(nodePath);

                    var nodeResponse = await this.UploadNodeAsync(item, owner, node, null, cancellationTokenNullable);
                    Platform.Diagnostics.Require.IsNotNull(nodeResponse);

                    if (nodeResponse.Status == RequestStatus.Success)
                    {
                        Platform.Diagnostics.Require.IsNotNull(nodeResponse.Content, "nodeResponse.Content");

                        node = nodeResponse.Content.node;
                    }
                    else
                    {
                        error = true;
                        result = new CDSResponse<CDSNode>(nodeResponse.Status);
                        break;
                    }
                }

                // If no segment remains from the index on, the loop never runs and startNode is
                // returned as a success.
                if (!error)
                {
                    result = new CDSResponse<CDSNode>(RequestStatus.Success, node);
                }
            }

            if (result == null)
            {
                var msg = string.Format(CultureInfo.InvariantCulture, "Method failure - startNode.Path = '{0}', targetPath = '{1}'", startNode.Path, targetPath);
                throw new NullReferenceException(msg);
            }

            return result;
        }
    }
}
