/*
 * Walks a tree of nodes from a starting list of children and gathers every node it reaches into
 * one dictionary keyed by node id. It can also push each node to an observer, or stop at the first
 * file or asset found. GetRootAsync fetches the root node. Only the caller that CdsDatabase lets
 * through queries the service, records the root and publishes a status; every other caller waits
 * for that status and then reads CdsDatabase.Root. GetQuotaAsync and GetUsageAsync pass straight
 * through to Service.
 */
using System;
using System.Collections.Generic;
using Platform.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolraBex.Services.CDS;
using SolraBex.UXModels.Transfer;
using System.Net;
using System.Threading;
using SolraBex.Utility;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.IO;

namespace SolraBex.Services.Storage.CDS
{
    public partial class CDSStorageService : StorageService
    {
        /// <summary>
        /// Depth-first walk that fills the caller's dictionary in place and returns that same
        /// instance in a success response. Recursion reuses the dictionary, token, observer and
        /// flag, so nodes from every level end up in one map. A failed child listing ends the walk
        /// with that listing's status and no content.
        /// </summary>
        public async Task<CDSResponse<Dictionary<string, CDSNode>>> GetNodesRecursiveAsync(
            Dictionary<string, CDSNode> nodeDictionary,
            List<CDSNode> childrenIn,
            CancellationToken? cancellationTokenNullable = null,
            IObserver<CDSResponse<CDSNode>> observer = null,
            bool shortCircuitOnFile = false)
        {
            // Both collections are required: the dictionary is written to and the list is
            // iterated.
            Require.IsNotNull(() => nodeDictionary);
            Require.IsNotNull(() => childrenIn);

            //
            // Short circuit empty
            //
            CDSResponse<Dictionary<string, CDSNode>> response = null;
            // An empty list returns success straight away with the dictionary unchanged.
            if (childrenIn.Count == 0)
            {
                response = new CDSResponse<Dictionary<string, CDSNode>>(
                    RequestStatus.Success,
                    nodeDictionary,
                    HttpStatusCode.OK);
            }

            //
            // Iterate
            //
            else foreach (CDSNode child in childrenIn)
                {
                    //
                    // Check if already in dictionary and add if not
                    //
                    if (!nodeDictionary.ContainsKey(child.NodeId))
                    {
                        // An id already present keeps the node first stored under it, but the
                        // child is still processed below.
                        nodeDictionary.Add(child.NodeId, child);
                    }

                    //
                    // Short circuit for file
                    //
                    if (shortCircuitOnFile)
                    {
                        // Check if child is a file
                        if (child.Type == CDSType.Asset || child.Type == CDSType.File)
                        {
                            // With shortCircuitOnFile set, each child is only added and tested.
                            // Non-files hit the continue below, so this mode never notifies the
                            // observer and never lists children.
                            response = new CDSResponse<Dictionary<string, CDSNode>>(
                                RequestStatus.Success,
                                nodeDictionary,
                                HttpStatusCode.OK);
                            // Stops at the first file or asset, so later children in the list are
                            // neither added nor checked.
                            break;
                        }
                        else
                        {
                            // Ok, not a file, continue...
                            continue;
                        }
                    }

                    // Short circuit for observer
                    if (observer != null)
                    {
                        // The token is checked only on this observer path; without an observer,
                        // cancellation is left to GetChildrenAsync.
                        if (cancellationTokenNullable != null)
                            cancellationTokenNullable.Value.ThrowIfCancellationRequested();

                        // Each node reaches the observer before its own children are listed,
                        // giving parent-before-child order; OnCompleted is never called here.
                        CDSResponse<CDSNode> nodeResponse = new CDSResponse<CDSNode>(
                            RequestStatus.Success,
                            child,
                            HttpStatusCode.OK);
                        observer.OnNext(nodeResponse);
                    }

                    //
                    // Sort-circuit if it's a known type that can't have children
                    //
                    if (child.Type == CDSType.Asset || child.Type == CDSType.File)
                    {
                        // Files and assets are stored and reported but never listed, saving a
                        // service call per leaf.
                        continue;
                    }

                    //
                    // Get children
                    //
                    CDSResponse<List<CDSNode>> childrenResponse =
                        await
                            GetChildrenAsync(child, cancellationTokenNullable)
                                .ConfigureAwait(continueOnCapturedContext: false);
                    Require.IsNotNull(() => childrenResponse);

                    //
                    // Error check children
                    //
                    if (childrenResponse.Status != RequestStatus.Success)
                    {
                        // The failure response carries only the status. Nodes gathered so far stay
                        // in the caller's dictionary but are not returned here.
                        response = new CDSResponse<Dictionary<string, CDSNode>>(
                            childrenResponse.Status);
                        break;
                    }

                    //
                    // Step into child
                    //
                    var grandChildren = childrenResponse.Content;
                    // A null or empty listing skips recursion, leaving response as set by an
                    // earlier sibling's recursion, or null.
                    if (grandChildren != null && grandChildren.Count > 0)
                    {
                        response =
                            await
                                GetNodesRecursiveAsync(
                                    nodeDictionary,
                                    grandChildren,
                                    cancellationTokenNullable,
                                    observer,
                                    shortCircuitOnFile)
                                    .ConfigureAwait(continueOnCapturedContext: false);
                        // The result of the most recent recursion replaces response. A failed
                        // subtree ends this level with its status, as a failed listing does, so
                        // no later sibling can overwrite it.
                        if (response.Status != RequestStatus.Success)
                        {
                            break;
                        }
                    }
                }

            //
            // Pack success response if not already set
            //
            if (response == null)
            {
                // Reached when no recursion ran. For example, with two file children and no short
                // circuit, both are added and reported, response stays null, and success is packed
                // here.
                response = new CDSResponse<Dictionary<string, CDSNode>>(
                    RequestStatus.Success,
                    nodeDictionary,
                    HttpStatusCode.OK);
            }

            // Every path sets response by this point.
            return response;
        }

        #region ROOT

        /// <summary>
        /// Gets the root node.
        /// </summary>
        /// <param name="cancellationTokenNullable">Cancellation token.</param>
        public async Task<CDSResponse<CDSNode>> GetRootAsync(CancellationToken? cancellationTokenNullable = null)
        {
            //
            // If we don't have the root, we get to be the caller.
            //
            if (CdsDatabase.RootNodeAllowFirstCallerThrough())
            {
                //
                // Call service
                //
                var response = await Service.GetRootNode(cancellationTokenNullable)
                                            .ConfigureAwait(continueOnCapturedContext: false);
                // The service result must exist before its Status is read.
                Require.IsNotNull(() => response);

                //
                // Handle result
                //
                var rootSetTcs = CdsDatabase.RootNodeSet;
                // A local copy of the status so the error paths can change it to Error before the
                // finally block publishes it.
                var status = response.Status;
                // The finally block runs on every exit, including the two throws, so a status is
                // always handed to rootSetTcs. RootNodeReset may replace rootSetTcs, and the
                // result goes to whichever object the variable holds at that point.
                try
                {
                    //
                    // Response success case
                    //
                    if (status == RequestStatus.Success)
                    {
                        // Multiple roots?
                        if (response.Content.count > 1)
                        {
                            // For example, a count of 3 produces "Multiple root nodes (3) found."
                            var message = string.Format(CultureInfo.InvariantCulture, "Multiple root nodes ({0}) found.", response.Content.count);
                            _log.Event(LogEvents.CDSError, RuntimeUtility.MethodName("GetRootAsync"), message);

                            // update root node
                            rootSetTcs = CdsDatabase.RootNodeReset();

                            // Set before the throw so the finally block publishes Error rather
                            // than the service's Success.
                            status = RequestStatus.Error;
                            // The exception goes to this caller; waiting callers see only the
                            // Error status.
                            throw new ArgumentOutOfRangeException(message);
                        }

                        // No roots?
                        if (response.Content.count == 0)
                        {
                            // An empty listing is treated like too many roots: logged, reset and
                            // published as Error.
                            string message = "No root nodes found.";
                            _log.Event(LogEvents.CDSError, RuntimeUtility.MethodName("GetRootAsync"), message);

                            // update root node
                            rootSetTcs = CdsDatabase.RootNodeReset();

                            status = RequestStatus.Error;
                            throw new ArgumentOutOfRangeException(message);
                        }

                        // Get the root node
                        var data = response.Content.data[0];
                        // Only the first entry is used, and the checks above leave exactly one.
                        var rootNode = new CDSNode(data);

                        // Update the database
                        CdsDatabase.Root = rootNode;

                        // Package the results up
                        return new CDSResponse<CDSNode>(status, CdsDatabase.Root, response.OriginalResponseStatusCode);
                    }
                    //
                    // Other response status case
                    //
                    else
                    {
                        // update root node
                        rootSetTcs = CdsDatabase.RootNodeReset();

                        // A non-success status from the service is returned without content, and
                        // CdsDatabase.Root is not set.
                        return new CDSResponse<CDSNode>(status);
                    }
                }
                finally
                {
                    // Publishes the final status once, whether the method returned or threw.
                    rootSetTcs.SetResult(status);
                }
            }
            //
            // If we don't get to be the caller, we must wait until someone else finishes.
            //
            else
            {
                // Callers not let through wait here for the status published by the caller that
                // was.
                var status = await CdsDatabase.RootNodeWaitUntilOperationCompletesAsync()
                                              .ConfigureAwait(continueOnCapturedContext: false);
                switch (status)
                {
                    case RequestStatus.Success:
                        // On success, the waiter reads the root the first caller stored in
                        // CdsDatabase.Root.
                        return new CDSResponse<CDSNode>(RequestStatus.Success, CdsDatabase.Root, HttpStatusCode.OK);

                    default:
                        // Any other status is passed on without content.
                        return new CDSResponse<CDSNode>(status);
                }
            }
        }

        #endregion

        #region ACCOUNT && USAGE

        /// <summary>
        /// Gets the status of the account to determine if its state is bad (ie: over quota.)
        /// </summary>
        /// <returns>The account status.</returns>
        /// <param name="cancellationTokenNullable">Cancellation token.</param>
        public async Task<CDSResponse<CDSGetQuotaResponse>> GetQuotaAsync(CancellationToken? cancellationTokenNullable = null)
        {
            // Passes the token to Service.GetQuota and returns its response unchanged.
            return await Service.GetQuota(cancellationTokenNullable)
                                        .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Gets the usage.
        /// </summary>
        /// <returns>The usage.</returns>
        /// <param name="cancellationTokenNullable">Cancellation token.</param>
        public async Task<CDSResponse<CDSGetUsageResponse>> GetUsageAsync(CancellationToken? cancellationTokenNullable = null)
        {
            // Passes the token to Service.GetUsage and returns its response unchanged.
            return await Service.GetUsage(cancellationTokenNullable)
                                        .ConfigureAwait(continueOnCapturedContext: false);
        }

        #endregion
    }
}
