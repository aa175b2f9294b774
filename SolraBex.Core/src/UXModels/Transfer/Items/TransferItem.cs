using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using Platform.Utility;
using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// One file or folder of a transfer. The local side is LocalParentDirectory\CompletionPath, the
    /// cloud side CloudDriveParentDirectory\CompletionPath. Every change of State or ErrorState is
    /// published to the transfer view models (counters, error list).
    /// </summary>
    public abstract class TransferItem : IDisposable
    {
        private readonly CancellationTokenSource _itemCancellationTokenSource;
        private FileState _state = FileState.WaitingToTransfer;
        private TransferErrorState _errorState;

        protected TransferItem(QueueItem item, string cloudDriveParentDirectory, string localParentDirectory,
            string completionPath, CancellationToken globalCancellationToken)
        {
            Item = item;
            CloudDriveParentDirectory = cloudDriveParentDirectory;
            LocalParentDirectory = localParentDirectory;
            CompletionPath = completionPath;
            GlobalCancellationToken = globalCancellationToken;
            _itemCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(globalCancellationToken);
            TransferItemFrozenProgressTimer = new SchedulerTimer
            {
                Interval = Configurables.FrozenDownloadThresholdInterval.Value
            };
        }

        public QueueItem Item { get; private set; }

        public string CloudDriveParentDirectory { get; private set; }

        public string LocalParentDirectory { get; private set; }

        public string CompletionPath { get; protected set; }

        public string CloudDrivePath
        {
            get { return Path.Combine(CloudDriveParentDirectory, CompletionPath); }
        }

        public string LocalPath
        {
            get { return Path.Combine(LocalParentDirectory, CompletionPath); }
        }

        public FileState State
        {
            get { return _state; }
            set
            {
                _state = value;
                TransferViewModel.OnTransferItemChangedState(this, value);
            }
        }

        public TransferErrorState ErrorState
        {
            get { return _errorState; }
            set
            {
                _errorState = value;
                TransferViewModel.OnTransferItemChangedErrorState(this, value);
            }
        }

        public CancellationToken ItemCancellationToken
        {
            get { return _itemCancellationTokenSource.Token; }
        }

        public CancellationToken? GlobalCancellationToken { get; private set; }

        public NetworkDetector MyNetworkDetector { get; set; }

        public SchedulerTimer TransferItemFrozenProgressTimer { get; set; }

        protected bool Disposed { get; private set; }

        /// <summary>
        /// The folder a dropped file or folder sits in, so that the dropped item itself is the top
        /// of what is uploaded: "C:\a\Dir" gives "C:\a".
        /// </summary>
        public static string CalculateLocalParentDirectory(string userSelectedPath)
        {
            return Path.GetDirectoryName(userSelectedPath);
        }

        /// <summary>
        /// The file's path below the parent directory: "C:\a\Dir\x.txt" below "C:\a" is "Dir\x.txt".
        /// </summary>
        public static string CalculateCompletionPath(string filePath, string localParentDirectory)
        {
            return filePath.Substring(localParentDirectory.Length).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Emits the bytes transferred as deltas and completes when the item has ended.
        /// </summary>
        public abstract IObservable<long> Transfer(NetworkDetector detector);

        /// <summary>
        /// Starts Transfer: an item runs once, and one cancelled before it starts ends Canceled.
        /// Gives what Transfer returns then, or null once the item is Transferring.
        /// </summary>
        protected IObservable<long> BeginTransfer(NetworkDetector detector)
        {
            MyNetworkDetector = detector;

            if (State != FileState.WaitingToTransfer)
            {
                return Observable.Throw<long>(new InvalidOperationException("Transfer already started!"));
            }

            if (ItemCancellationToken.IsCancellationRequested)
            {
                State = FileState.Canceled;
                return Observable.Empty<long>();
            }

            State = FileState.Transferring;
            return null;
        }

        public void CancelCurrentItem()
        {
            _itemCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Stops the item before or while it runs, and ends it in the given state and error.
        /// </summary>
        public void Cancel(FileState state, TransferErrorState error)
        {
            CancelCurrentItem();
            State = state;
            ErrorState = error;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed && disposing)
            {
                _itemCancellationTokenSource.Dispose();
                TransferItemFrozenProgressTimer?.Dispose();
            }

            Disposed = true;
        }
    }
}
