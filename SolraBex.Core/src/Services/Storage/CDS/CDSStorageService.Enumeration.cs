/*
 * Walks the cloud node tree from a start node or from the root, and streams stored nodes out to a
 * transfer queue. EnumerateCloudAsync sets the shared EnumeratingCloud flag for the length of its
 * walk and reports nodes and failure through an optional observer. GetAllCDSNodesAsync gathers the
 * whole tree into a dictionary keyed by node id. EnumerateToDatabaseAsync pages through the node
 * database on a background task. It reads that same flag to decide whether an empty page means the
 * work is finished or the pages are simply not filled yet, and it holds back when too far ahead of
 * the queue's completed count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Platform.Diagnostics;
using SolraBex.UXModels;
using SolraBex.UXModels.Transfer;

namespace SolraBex.Services.Storage.CDS
{
    using System.Globalization;

    using SolraBex.Services.CDS;

    public partial class CDSStorageService : StorageService
    {
        #region Public methods

        public async Task EnumerateCloudAsync(
            CDSNode startNode,
            CancellationToken? cancellationTokenNullable,
            IObserver<CDSResponse<CDSNode>> observer)
        {
            try
            {
                // The flag is set before the argument checks, and the finally block clears it even
                // when a check or call throws, so a database poller is not left waiting on a walk
                // that has stopped.
                this.EnumeratingCloud = true;

                Require.IsNotNull(
                    startNode,
                    () => startNode);

                var childrenResponse = await this.GetChildrenAsync(
                    startNode,
                    cancellationTokenNullable);

                Require.IsNotNull(
                    childrenResponse,
                    () => childrenResponse);

                // A failed children request, like a failed walk, fails the enumeration: through
                // OnError when an observer exists, else by throwing.
                var failedCall = "GetChildren";
                // The status starts as the children status and is replaced by the walk status only
                // when the children request succeeded, so the message names the first step that
                // failed.
                var status = childrenResponse.Status;
                if (childrenResponse.Status == RequestStatus.Success)
                {
                    // The dictionary is local to this call and is not returned, so nodes reach the
                    // caller only through the observer.
                    var dictionary = new Dictionary<string, CDSNode>();

                    var totalResponse = await this.GetNodesRecursiveAsync(
                        dictionary,
                        childrenResponse.Content,
                        cancellationTokenNullable,
                        observer);

                    Require.IsNotNull(
                        totalResponse,
                        () => totalResponse);

                    failedCall = "GetNodesRecursive";
                    status = totalResponse.Status;
                }
                if (status != RequestStatus.Success)
                {
                    var message = String.Format(
                        CultureInfo.InvariantCulture,
                        "Response status from {0}: '{1}'",
                        failedCall,
                        status);
                    var exception = new ArgumentException(message);
                    // A failure is reported through OnError when an observer exists, and
                    // OnCompleted is then skipped; without one it is thrown to the caller.
                    if (observer != null)
                    {
                        observer.OnError(exception);
                        return;
                    }
                    throw exception;
                }
                // OnCompleted is reached only when both the children request and the walk
                // succeeded.
                if (observer != null)
                {
                    observer.OnCompleted();
                }
            }
            finally
            {
                this.EnumeratingCloud = false;
            }
        }

        /// <summary>
        /// When the root and children requests both succeed, this returns the recursive walk's
        /// response itself. Otherwise it returns an empty response carrying the failing status.
        /// GetRootAsync is called without the cancellation token.
        /// </summary>
        public async Task<CDSResponse<Dictionary<string, CDSNode>>> GetAllCDSNodesAsync(
            CancellationToken? cancellationTokenNullable = null,
            bool shortCircuitOnFile = false)
        {
            var rootResponse = await this.GetRootAsync();

            Require.IsNotNull(
                rootResponse,
                () => rootResponse);

            if (rootResponse.Status == RequestStatus.Success)
            {
                var startNode = rootResponse.Content;
                var childrenResponse = await this.GetChildrenAsync(
                    startNode,
                    cancellationTokenNullable);
                Require.IsNotNull(
                    childrenResponse,
                    () => childrenResponse);
                if (childrenResponse.Status == RequestStatus.Success)
                {
                    var dictionary = new Dictionary<string, CDSNode>();
                    // The root goes in first so that the result holds it alongside its
                    // descendants.
                    dictionary.Add(startNode.NodeId, startNode);
                    var returnValue = await this.GetNodesRecursiveAsync(
                        dictionary,
                        childrenResponse.Content,
                        cancellationTokenNullable,
                        shortCircuitOnFile: shortCircuitOnFile);
                    Require.IsNotNull(
                        returnValue,
                        () => returnValue);
                    return returnValue;
                }
                return new CDSResponse<Dictionary<string, CDSNode>>(childrenResponse.Status);
            }
            return new CDSResponse<Dictionary<string, CDSNode>>(rootResponse.Status);
        }

        public async Task<CDSResponse<SolraBex.Services.CDS.CDSGetAvailableBenefitsResponse>> GetAvailableBenefitsAsync(
            CancellationToken? cancellationTokenNullable = null)
        {
            // This passes straight through to the service and adds no checks of its own.
            return await Service.GetAvailableBenefits(cancellationTokenNullable);
        }

        /// <summary>
        /// Nothing runs until a subscriber arrives; each subscription starts its own polling task
        /// with its own paging position.
        /// </summary>
        public IObservable<CDSNode> EnumerateToDatabaseAsync(
            TransferQueueModel queue,
            CancellationToken cancelToken)
        {
            return Observable.Create<CDSNode>(
                observer => Task.Run(
                    async () =>
                    {
                        // count is both the number of nodes emitted and the offset of the next
                        // page, so each read of up to 250 rows starts just after the last row
                        // emitted.
                        int count = 0;
                        var perBatchMS = TimeSpan.FromSeconds(10);
                        var sleepMinMS = TimeSpan.FromSeconds(1);
                        var sleepMaxMS = TimeSpan.FromSeconds(10);
                        // The wait between empty polls backs off from 1 s by a factor of 1.8,
                        // capped at 10 s: 1, 1.8, 3.24, 5.832, then 10 s. Counting the 600-poll
                        // limit, that is roughly 5972 s (about 100 minutes) of empty polling
                        // before the stream gives up.
                        var sleepMS = sleepMinMS;
                        int emptyPolls = 0;
                        while (true)
                        {
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }
                            var nodes = CdsDatabase.GetAll(
                                count,
                                250);
                            // This counts consecutive empty polls. After 600 of
                            // them the flag is cleared and the stream completes, even if cloud
                            // enumeration is still running.
                            if (emptyPolls >= 600)
                            {
                                this.EnumeratingCloud = false;
                                break;
                            }
                            else if (!this.EnumeratingCloud && nodes.Count == 0)
                            {
                                // An empty page ends the stream normally only when no cloud walk
                                // is running; during a walk, an empty page means rows may still
                                // arrive.
                                break;
                            }
                            if (nodes.Count == 0)
                            {
                                // The logged figure is the number of emitted nodes the queue has
                                // not completed yet.
                                _log.Event(
                                    LogEvents.DatabaseNoNodesSleep,
                                    count - queue.TotalCompleted - 1L,
                                    sleepMS.Seconds);
                                await Task.Delay(sleepMS, cancelToken);
                                sleepMS = TimeSpan.FromSeconds(Math.Min(sleepMS.TotalSeconds * 1.8, sleepMaxMS.TotalSeconds));
                                emptyPolls++;
                                continue;
                            }
                            else
                            {
                                // Any page with rows resets both the backoff and the empty-poll
                                // count, so the 600 limit applies only to consecutive empty polls.
                                emptyPolls = 0;
                                sleepMS = sleepMinMS;
                            }
                            foreach (var node in nodes)
                            {
                                if (cancelToken.IsCancellationRequested)
                                {
                                    // A cancellation returns from the task without calling
                                    // OnCompleted.
                                    return;
                                }
                                count++;
                                observer.OnNext(node);
                            }
                            if (cancelToken.IsCancellationRequested)
                            {
                                return;
                            }

                            // This holds back the producer while more than 1000 emitted nodes are
                            // still incomplete. For example, with count 1250 and TotalCompleted
                            // 200, 1250 > 1200, so the loop waits 10 s and checks again.
                            while (count > queue.TotalCompleted + 1000L)
                            {
                                if (cancelToken.IsCancellationRequested)
                                {
                                    return;
                                }
                                _log.Event(
                                    LogEvents.DatabaseQueueSleep,
                                    count - queue.TotalCompleted - 1L,
                                    perBatchMS.Seconds);
                                await Task.Delay(perBatchMS, cancelToken);
                            }
                        }
                        // This line is reached only through one of the two breaks, never after a
                        // cancellation return.
                        observer.OnCompleted();
                    }));
        }

        #endregion Public methods
    }
}
