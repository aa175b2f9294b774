/*
 * Drives a download of the whole cloud drive into a chosen local folder. OnTransferStart asks for
 * the folder, checks that it exists and is writable, waits for the account usage figures, and
 * warns if free space is short. It then starts a background walk of the cloud tree while the
 * transfer queue consumes nodes as they are stored and sums the chunk sizes it reports. During the
 * run, a timer checks free disk space and cancels the download once it falls below a stop limit.
 * The constructor wires the Start, Cancel, halt and account total streams to these handlers.
 */
#region

using System;
using System.IO;
using System.Reactive;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using SolraBex.Services.Storage;
using SolraBex.Translations;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.Utility;
using Platform.Utility;
using SolraBex.Diagnostics.Logging;
using ReactiveUI;
using System.Reactive.Linq;

#endregion

namespace SolraBex.ViewModels.Transfer
{
    public class DownloadViewModel : TransferViewModel
    {
        /// <summary>
        /// Event templates built once for the class. DownloadQueueError serves both the failed-walk
        /// path and the queue's error path.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate DownloadQueueCompleted = new LogEventTemplate.Builder
            {
                Name = "DownloadQueueCompleted",
                Level = Level.Info
            }.Build();
            public static LogEventTemplate DownloadQueueError = new LogEventTemplate.Builder
            {
                Name = "DownloadQueueError",
                Level = Level.Error
            }.Build();
            public static LogEventTemplate DownloadQueueStarted = new LogEventTemplate.Builder
            {
                Name = "DownloadQueueStarted",
                Level = Level.Info
            }.Build();
            public static LogEventTemplate DriveSpaceRetrievalError = new LogEventTemplate.Builder
            {
                Name = "DriveSpaceRetrievalError",
                Level = Level.Error
            }.Build();
        }

        private static Logger _log = LogManager.GetLogger(typeof (DownloadViewModel));
        /// <summary>
        /// Started when a download starts, and stopped on queue completion, on halt, or when free
        /// space runs low. Each tick runs OnLowDiskCheckTimerTick.
        /// </summary>
        private SchedulerTimer _lowDiskCheckTimer;
        /// <summary>
        /// Raised after State returns to Idle when the chosen folder lacks write permission.
        /// </summary>
        public event EventHandler ReadOnlyFolderError;

        /// <summary>
        /// The Start command runs OnTransferStart and Cancel runs OnUnsubscribe. The halt stream
        /// stops the disk timer. Every change to the account's file count or usage bytes updates
        /// FileTotal and TransferBytes.
        /// </summary>
        public DownloadViewModel(DownloadQueueModel queue, CDSStorageService storageService, IObservable<Unit> halt,
            NetworkDetector detector, IPowerModeChangeEventSource powerModeChangeSource, AccountViewModel acctViewModel)
            : base(queue, storageService, halt, detector, acctViewModel, powerModeChangeSource)
        {
            _lowDiskCheckTimer = new SchedulerTimer();
            _lowDiskCheckTimer.IntervalElapsed += OnLowDiskCheckTimerTick;
            Start.Subscribe(OnTransferStart);
            Cancel.Subscribe(OnUnsubscribe);
            _halt.Subscribe(OnTransferFinished);
            // Rebuilds the pair as a Tuple<long, long> to match OnTransferTotalsChanged.
            _acctViewModel.WhenAnyValue(vm => vm.FileTotal, vm => vm.AccountUsageTotalBytes)
                .Select(totals => Tuple.Create(totals.Item1, totals.Item2))
                .Subscribe(OnTransferTotalsChanged);
        }

        public override bool Enumerating
        {
            // Reads the storage service's walk flag rather than a local field, so it reflects the
            // walk running on the background task.
            get { return _storageService.EnumeratingCloud; }
        }

        public override TransferType TransferType
        {
            get { return TransferType.Downloading; }
        }

        protected override BusinessMetricEventName ComputerSuspendingMetricEvent
        {
            get { return BusinessMetricEventName.ComputerSuspendingDuringDownload; }
        }

        protected override BusinessMetricEventName NetworkDisconnectedMetricEvent
        {
            get { return BusinessMetricEventName.NetworkDisconnectedDuringDownload; }
        }

        /// <summary>
        /// Runs on each tick during a download and cancels it once the destination drive has less
        /// free space than Constants.FreeSpaceStopLimit.
        /// </summary>
        private void OnLowDiskCheckTimerTick(object sender, EventArgs e)
        {
            // Rebuilt on every tick. Its {0} message takes the free byte count logged below.
            LogEventTemplate lowDiskSpaceCancelDownload = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "LowDiskSpaceStop",
                Message = "{0}"
            }.Build();

            // With no destination to measure, only the error is logged and the timer keeps
            // running.
            if (string.IsNullOrWhiteSpace(DestinationPath))
            {
                _log.Event(LogEvents.DriveSpaceRetrievalError);
                return;
            }
            
            ulong freeBytes;

            // When the drive can't be read, an error is logged and the next tick tries again.
            if (FileSystemUtility.DriveFreeBytes(DestinationPath, out freeBytes))
            {
                if (freeBytes < Constants.FreeSpaceStopLimit)
                {
                    // Stopped first so that a later tick cannot cancel and show the warning a
                    // second time.
                    _lowDiskCheckTimer.Stop();

                    // The Cancel command reaches OnUnsubscribe, which cancels the transfer and
                    // ends it.
                    Cancel.Execute(null);

                    Pickers.Message("Disk space warning", "There is not enough space available on the selected disk to complete the download. Please free up space and try again.");

                    _log.Event(lowDiskSpaceCancelDownload, freeBytes);
                }
            }
            else
            {
                _log.Event(LogEvents.DriveSpaceRetrievalError);
            }
        }

        /// <summary>
        /// This is async void and nothing awaits it, so an exception here goes to the
        /// synchronization context rather than back to the Start command.
        /// </summary>
        private async void OnTransferStart(object parameter)
        {
            // Fired before the folder is chosen, so it also counts picks that are later abandoned.
            BusinessMetrics.Fire(BusinessMetricEventName.ButtonClicked, "Download");
            DestinationPath = Pickers.GetDownloadFolder();

            //if the destinationpath is null, we need to bail
            if (string.IsNullOrWhiteSpace(DestinationPath) || !FileSystemUtility.DirectoryExists(DestinationPath))
            {
                State = TransferState.Idle;
                return;
            }

            // If we don't have write permission on what was specified make them find another target
            if (!FileSystemUtility.HasWritePermissions(DestinationPath))
            {
                // Idle is set before the event is raised, so handlers see the transfer as not
                // running.
                State = TransferState.Idle;

                if (ReadOnlyFolderError != null)
                {
                    ReadOnlyFolderError(this, EventArgs.Empty);
                }

                return;
            }

            Reset();

            // This wait must come before the space check, which reads AccountUsageBytes.
            await _acctViewModel.AwaitUsageTask(); //wait for first usage call to finish

            ulong destFree = 0;

            // Warns when the drive can't hold the account's usage with Constants.FreeSpaceLimit to
            // spare. The first test guards the unsigned subtraction: with destFree at 100 and
            // destReq at 150, destFree - destReq would wrap to a huge ulong and pass the limit
            // test.
            if (FileSystemUtility.DriveFreeBytes(DestinationPath, out destFree))
            {
                ulong destReq = (ulong) AccountUsageBytes;
                if ((destFree <= destReq) || (destFree - destReq < Constants.FreeSpaceLimit))
                {
                    // Answering no returns to Idle without starting anything; answering yes
                    // continues despite the warning.
                    if (
                        !Pickers.YesNoPicker(
                            CoreTranslations.cloud_drive_desktop_disk_space_warning_starting_download_msg_header,
                            CoreTranslations.cloud_drive_desktop_disk_space_warning_starting_download_msg_text, true))
                    {
                        //No selected stop download.
                        State = TransferState.Idle;
                        return;
                    }
                }
            }
            else
            {
                // If free space can't be read, the download goes ahead with no warning.
                _log.Event(LogEvents.DriveSpaceRetrievalError);
            }


            _log.Event(LogEvents.DownloadQueueStarted);
            State = TransferState.Running;
            
            // Disk checks begin only once the state is Running.
            _lowDiskCheckTimer.Start();

            // Set before the walk starts and before the queue subscribes, so Enumerating reads
            // true from the first item on and only the walk's end clears it.
            _storageService.EnumeratingCloud = true;

            //run this calc async to prevent app blocking
            Task.Run(async () =>
            {
                // Runs on the thread pool and is not awaited, so the queue below starts consuming
                // while this task is still fetching the root and walking the tree. The totals are
                // set again here once the root has arrived.
                CDSResponse<CDSNode> response = await _storageService.GetRootAsync(TransferCancellationToken);
                CDSNode rootNode = response.Content;
                TransferBytes = _acctViewModel.AccountUsageTotalBytes;
                FileTotal = _acctViewModel.FileTotal;
                // The transfer token lets a cancel stop the walk as well as the queue.
                await _storageService.EnumerateCloudAsync(rootNode, TransferCancellationToken, null);
            }).ContinueWith(walk =>
            {
                // A failed root call or walk stops the download and ends it as errored, instead
                // of it completing with what was found, or waiting while Enumerating stays true.
                _storageService.EnumeratingCloud = false;
                CancelTransfer();
                // walk.Exception is an AggregateException that wraps the failure from the root
                // call or the walk.
                OnTransferError(LogEvents.DownloadQueueError, walk.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);

            FrozenProgressTimer.Start();

            // Set now from the account totals, before the background task sets them again.
            TransferBytes = _acctViewModel.AccountUsageTotalBytes;
            FileTotal = _acctViewModel.FileTotal;

            MetricLoggerConnection = _metricLogger.Connect();    //connect the logger and save for Cancel
            
            // Nodes stream in as the walk stores them. Roots and assets are dropped, files become
            // FileDownloadItem and directories become FolderDownloadItem. Scan keeps a running sum
            // of the queue's chunks, so chunks of 100, 250 and 50 give totals of 100, 350 and 400
            // passed to OnTransferNext. Passing the token to Subscribe disposes the subscription
            // when the transfer is cancelled.
            TransferQueue.Transfer(
                _storageService.EnumerateToDatabaseAsync(TransferQueue, TransferCancellationToken)
                    .Where(node => node.Type == CDSType.File || node.Type == CDSType.Directory)
                    .Select(node =>
                    {
                        // Both item kinds place node.Path under DestinationPath, but only file
                        // items also receive the storage service.
                        if (node.Type == CDSType.File)
                        {
                            return new FileDownloadItem(node, DestinationPath, node.Path, _storageService,
                                TransferCancellationToken) as TransferItem;
                        }
                        return new FolderDownloadItem(node, DestinationPath, node.Path, TransferCancellationToken);
                    }))
                .Scan(0L, (total, chunk) => total + chunk)
                .Subscribe(
                    total => OnTransferNext(total),
                    ex => OnTransferError(LogEvents.DownloadQueueError, ex),
                    () =>
                    {
                        // Disk checks end here, before the completion report.
                        _lowDiskCheckTimer.Stop();
                        OnTransferComplete<DownloadsMetricCounters>("Downloads", LogEvents.DownloadQueueCompleted,
                            DownloadsMetricCounters.SuccessfulDownloads, _log);
                    },
                    TransferCancellationToken);
        }

        /// <summary>
        /// Handles the Cancel command: cancels the running transfer, then ends it through
        /// TransferComplete(false).
        /// </summary>
        private void OnUnsubscribe(object nopParam)
        {
            CancelTransfer();
            TransferComplete(false);
        }

        /// <summary>
        /// Halt stops the disk-space timer and does nothing else here.
        /// </summary>
        private void OnTransferFinished(Unit unit)
        {
            _lowDiskCheckTimer.Stop();
        }

        /// <summary>
        /// Item1 is the file count and Item2 the usage bytes, in the order given to WhenAnyValue in
        /// the constructor.
        /// </summary>
        private void OnTransferTotalsChanged(Tuple<long, long> value)
        {
            FileTotal = value.Item1;
            TransferBytes = value.Item2;
        }
    }
}
