/*
 * Base view model for one kind of upload or download run. It tracks progress, per-item states,
 * errors, account quota fields and network availability, and exposes Start and Cancel commands to
 * the UI. Transfer items report through static methods that push onto two process-wide subjects;
 * every instance subscribes in its constructor and keeps only events whose transfer type equals
 * its own TransferType, so an upload model and a download model can coexist. Subclasses call Reset
 * to prepare a run, including its cancellation token source, then OnTransferNext for each byte
 * total. They finish with OnTransferComplete or OnTransferError, which both end in
 * TransferComplete to set the final State and log one health metric. Errors are kept in a SQLite
 * table rather than in memory, and a timer raises IsProgressFrozen when no progress arrives within
 * a configured interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Storage.CDS;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.Utility;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI;
using SolraBex.Diagnostics.Logging;
using SQLite;
using Logger = SolraBex.Diagnostics.Logging.Logger;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;

namespace SolraBex.ViewModels.Transfer
{
    /// <summary>
    /// Subclasses supply TransferType, Enumerating and the two metric event names, and drive a run
    /// through the protected On... hooks below.
    /// </summary>
    public abstract class TransferViewModel : ReactiveObject
    {
        /// <summary>
        /// Static, so shared by every instance; OnTransferErrorOccurred and
        /// OnTransferItemChangedErrorState publish here and each instance keeps only errors of its
        /// own TransferType.
        /// </summary>
        private static Subject<TransferError> _errorOccurredEvents = new Subject<TransferError>();
        /// <summary>
        /// Static feed of item state changes published by OnTransferItemChangedState, shared and
        /// filtered the same way as the error feed.
        /// </summary>
        private static Subject<StateChangedInfo> _stateChangeEvents = new Subject<StateChangedInfo>();

        private static Logger _log = LogManager.GetLogger(typeof(TransferViewModel));

        protected readonly CDSStorageService _storageService;
        protected AccountViewModel _acctViewModel;
        protected NetworkDetector _detector;
        /// <summary>
        /// Kept for subclasses; this class only checks that it is non-null.
        /// </summary>
        protected IObservable<Unit> _halt;
        /// <summary>
        /// Built in the constructor but not connected there: the disconnect and suspend metrics
        /// fire only while a subclass holds a connection in MetricLoggerConnection.
        /// </summary>
        protected IConnectableObservable<Unit> _metricLogger;
        private readonly ObservableAsPropertyHelper<long> _progressBytesHelper;
        private readonly ObservableAsPropertyHelper<int> _progressPercentageHelper;

        private readonly TransferQueueModel _queue;
        private long _accountQuotaBytes;
        private long _accountUsageBytes;
        private int _currentTransferringFileNumber;
        private string _currentTransferringItemPath;
        private string _destinationPath;
        private int _errorCount;
        private TransferItemErrors _errorItems;
        private long _fileTotal;
        private bool _isAccountOverQuotaErrorOccurred;
        private ObservableAsPropertyHelper<bool> _isNetworkAvailableHelper;
        private bool _isPrimeAvailable;
        private bool _isProgressFrozen;
        private bool _isUnlimitedEverything;
        private bool _isUnlimitedPhotos;
        private TransferState _state;
        private int _successfulAndSkippedTransfers;
        private int _successfulTransfers;
        private long _transferBytes;
        /// <summary>
        /// Null until the first Reset, where MakeSureCancellationTokenSourceIsInGoodState creates
        /// or replaces it.
        /// </summary>
        private CancellationTokenSource _transferCancellationTokenSource;
        private static class LogEvents
        {
            public static LogEventTemplate ReactiveUiThrownException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Message = "Element = {0}",
                Name = "ReactiveCommandThrownException"
            }.Build();

            public static LogEventTemplate ReusingCancellationTokenSource = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Message = "{0}",
                Name = "ReusingCancellationTokenSource"
            }.Build();
        }

        protected TransferViewModel(TransferQueueModel queue, CDSStorageService storageService,
            IObservable<Unit> halt, NetworkDetector detector, AccountViewModel acctViewModel,
            IPowerModeChangeEventSource powerModeChangeSource)
        {
            _storageService = Require.IsNotNull(storageService);
            _halt = Require.IsNotNull(halt);
            _detector = Require.IsNotNull(detector);

            _acctViewModel = Require.IsNotNull(acctViewModel);
            _isAccountOverQuotaErrorOccurred = false;

            // Re-reads availability from the detector on every AvailabilityChanged event, starting
            // from the value at construction time.
            _isNetworkAvailableHelper = Observable.FromEventPattern(a => detector.AvailabilityChanged += a, a => detector.AvailabilityChanged -= a).Select(_ => _detector.IsAvailable).ToProperty(this, me => me.IsNetworkAvailable, initialValue: detector.IsAvailable);

            // The filter calls the abstract TransferType when an event arrives, not here, so
            // subclass fields set after this base constructor are in place by then.
            _stateChangeEvents.Where(IsCorrectTransferViewModel).Subscribe(WhenTransferItemChangedState);
            _errorOccurredEvents.Where(IsCorrectTransferViewModel).Subscribe(WhenTransferErrorOccurred);

            _queue = Require.IsNotNull(queue);
            _errorItems = new TransferItemErrors();

            // Starts at 0, so DisplayProgressBytes reads 0 before any progress is reported.
            ProgressSubject = new BehaviorSubject<long>(0);
            FrozenProgressTimer = new SchedulerTimer();
            // Interval after which, without a Reset from OnTransferNext, the tick marks progress
            // as frozen.
            FrozenProgressTimer.Interval = Configurables.FrozenDownloadThresholdInterval.Value;
            FrozenProgressTimer.IntervalElapsed += OnFrozenProgressTimerTick;
            IsProgressFrozen = false;

            // The filter avoids dividing by zero while TransferBytes is still 0; such values are
            // dropped, not shown. For example, 50 of 200 bytes gives 100*50/200 = 25, and integer
            // division truncates any fraction.
            _progressPercentageHelper = ProgressSubject
                .Where(_ => TransferBytes > 0)
                .Select(total => (int) (100 * total/TransferBytes))
                .ToProperty(this, me => me.ProgressPercentage);

            _progressBytesHelper = ProgressSubject.ToProperty(this, me => me.DisplayProgressBytes);

            // Cancel is enabled only while a run is Running or Paused.
            Cancel = new ReactiveCommand(this.WhenAnyValue(t => t.State).Select(s => (s == TransferState.Running ||
                                                                                      s == TransferState.Paused)));
            Cancel.Subscribe(_ =>
            {
                // Only these states move to Cancelled; from Idle, Completed or Errored the state
                // is left alone, but the timer and progress are still cleared below.
                if (State == TransferState.Paused ||
                    State == TransferState.Running ||
                    State == TransferState.Cancelled)
                {
                    State = TransferState.Cancelled;
                    BusinessMetrics.Fire(BusinessMetricEventName.TransferCanceled, "");
                }

                // The alert for frozen downloads should obviously be turned off when speed is reset
                FrozenProgressTimer.Stop();
                IsProgressFrozen = false;

                // Zeroes DisplayProgressBytes, and ProgressPercentage too when TransferBytes is
                // above 0.
                ProgressSubject.OnNext(0);
            });

            // Start is enabled in every state except Running; its action is subscribed by
            // subclasses.
            Start = new ReactiveCommand(
                this.WhenAnyValue(t => t.State).Select(s => !(s == TransferState.Running)));

            // This way any exceptions _generated_ from RxUI property setters get logged
            Observable.Merge(
                _progressPercentageHelper.ThrownExceptions.Select(e => new {Ex = e, Name = "ProgressPercentage"}),
                _progressBytesHelper.ThrownExceptions.Select(e => new {Ex = e, Name = "ProgressBytes"}),
                Cancel.ThrownExceptions.Select(e => new {Ex = e, Name = "Cancel"}),
                Start.ThrownExceptions.Select(e => new {Ex = e, Name = "Start"})
                ).Subscribe(tuple =>
                {
                    // Logs the exception together with the name of the property or command that
                    // produced it.
                    _log.Event(LogEvents.ReactiveUiThrownException, tuple.Ex, tuple.Name);
                });
            
            // WhenAnyValue emits the five values as a tuple once with the current values and again
            // on each change; they are copied in Item1 to Item5 order.
            _acctViewModel.WhenAnyValue(vm => vm.AccountUsageTotalBytes,
                vm => vm.AccountQuotaBytes,
                vm => vm.IsPrimeAvailable,
                vm => vm.IsUnlimitedPhotos,
                vm => vm.IsUnlimitedEverything)
                .Subscribe(change =>
                {
                    AccountUsageBytes = change.Item1;
                    AccountQuotaBytes = change.Item2;
                    IsPrimeAvailable = change.Item3;
                    IsUnlimitedPhotos = change.Item4;
                    IsUnlimitedEverything = change.Item5;
                });

            // Passes only transitions to unavailable, firing the subclass's disconnect metric
            // through Do as each one goes by.
            var networkDisconnected = Observable
                .FromEventPattern(h => detector.AvailabilityChanged += h,
                    h => detector.AvailabilityChanged -= h)
                .Where(_ => detector.IsAvailable == false)
                .Do(_ =>
                {
                    BusinessMetrics.Fire(NetworkDisconnectedMetricEvent, string.Empty);
                });

            // Each suspend notification fires the subclass's suspending metric.
            var suspending = Observable.FromEventPattern(h => powerModeChangeSource.Suspending += h,
                    h => powerModeChangeSource.Suspending -= h)
                    .Do(_ =>
                    {
                        BusinessMetrics.Fire(ComputerSuspendingMetricEvent, string.Empty);
                    });
            
            // Publish makes this stream shared and hot; nothing runs until Connect, and the metric
            // side effects above happen only while connected.
            _metricLogger = Observable.Merge(networkDisconnected, suspending).Select(_ => Unit.Default).Publish();
        }

        public long AccountQuotaBytes
        {
            get { return _accountQuotaBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountQuotaBytes, value); }
        }

        public long AccountUsageBytes
        {
            get { return _accountUsageBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountUsageBytes, value); }
        }

        public ReactiveCommand Cancel { get; protected set; }

        public int CurrentTransferringFileNumber
        {
            get { return _currentTransferringFileNumber; }
            set { this.RaiseAndSetIfChanged(ref _currentTransferringFileNumber, value); }
        }

        public string CurrentTransferringItemPath
        {
            get { return _currentTransferringItemPath; }
            private set { this.RaiseAndSetIfChanged(ref _currentTransferringItemPath, value); }
        }

        public string DestinationPath
        {
            get { return _destinationPath; }
            set { this.RaiseAndSetIfChanged(ref _destinationPath, value); }
        }

        public long DisplayProgressBytes
        {
            get { return _progressBytesHelper.Value; }
        }

        public int ErrorCount
        {
            get { return _errorCount; }
            protected set { this.RaiseAndSetIfChanged(ref _errorCount, value); }
        }

        public long FileTotal
        {
            get { return _fileTotal; }
            protected set { this.RaiseAndSetIfChanged(ref _fileTotal, value); }
        }

        public bool IsAccountOverQuotaErrorOccurred
        {
            get { return _isAccountOverQuotaErrorOccurred; }
            set { this.RaiseAndSetIfChanged(ref _isAccountOverQuotaErrorOccurred, value); }
        }

        /// <summary>
        /// Idle counts as completed as well. The value is computed on each read and raises no
        /// notification of its own, so changes surface only through State.
        /// </summary>
        public bool IsInCompletedState
        {
            get
            {
                return (State == TransferState.Idle
                    || State == TransferState.Completed
                    || State == TransferState.Cancelled
                    || State == TransferState.Errored);
            }
        }

        public bool IsNetworkAvailable
        {
            get { return _isNetworkAvailableHelper.Value; }
        }

        public bool IsPrimeAvailable
        {
            get { return _isPrimeAvailable; }
            set { this.RaiseAndSetIfChanged(ref _isPrimeAvailable, value); }
        }

        public bool IsProgressFrozen
        {
            get { return _isProgressFrozen; }
            set { this.RaiseAndSetIfChanged(ref _isProgressFrozen, value); }
        }

        public bool IsUnlimitedEverything
        {
            get { return _isUnlimitedEverything; }
            set { this.RaiseAndSetIfChanged(ref _isUnlimitedEverything, value); }
        }

        public bool IsUnlimitedPhotos
        {
            get { return _isUnlimitedPhotos; }
            set { this.RaiseAndSetIfChanged(ref _isUnlimitedPhotos, value); }
        }

        /// <summary>
        /// Running byte total; it feeds both DisplayProgressBytes and ProgressPercentage.
        /// </summary>
        public BehaviorSubject<long> ProgressSubject { get; private set; }
        public int ProgressPercentage
        {
            get { return _progressPercentageHelper.Value; }
        }

        public ReactiveCommand Start { get; protected set; }

        public TransferState State
        {
            get { return _state; }
            set { this.RaiseAndSetIfChanged(ref _state, value); }
        }

        public int SuccessfulTransfers
        {
            get { return _successfulTransfers; }
            protected set { this.RaiseAndSetIfChanged(ref _successfulTransfers, value); }
        }

        public int SuccessfulTransfersAndSkippedTransfers
        {
            get { return _successfulAndSkippedTransfers; }
            protected set { this.RaiseAndSetIfChanged(ref _successfulAndSkippedTransfers, value); }
        }

        public long TransferBytes
        {
            get { return _transferBytes; }
            set { this.RaiseAndSetIfChanged(ref _transferBytes, value); }
        }

        public TransferQueueModel TransferQueue
        {
            get { return _queue; }
        }

        /// <summary>
        /// Restarted on each progress report; its tick sets IsProgressFrozen.
        /// </summary>
        protected SchedulerTimer FrozenProgressTimer { get; private set; }

        /// <summary>
        /// Holds the connection to _metricLogger; OnTransferComplete disposes it, so it needs a
        /// value before a run completes.
        /// </summary>
        protected IDisposable MetricLoggerConnection { get; set; }

        protected CancellationToken TransferCancellationToken
        {
            // Throws if read before Reset has created the token source.
            get { return _transferCancellationTokenSource.Token; }
        }

        private TransferItemErrors ErrorItems
        {
            get { return _errorItems; }
        }

        /// <summary>
        /// Static entry point: any instance whose TransferType matches error.Type records the
        /// error.
        /// </summary>
        public static void OnTransferErrorOccurred(TransferError error)
        {
            _errorOccurredEvents.OnNext(error);
        }

        public static void OnTransferItemChangedErrorState(TransferItem item, TransferErrorState state)
        {
            // Nothing is published while the item's own ErrorState is None; otherwise the
            // published error carries the state that was passed in.
            if (item.ErrorState == TransferErrorState.None) return;

            var error = new TransferError(item, state);
            _errorOccurredEvents.OnNext(error);
        }


        public static void OnTransferItemChangedState(TransferItem item, FileState state)
        {
            // The snapshot takes its state, path and transfer type from the item itself.
            var info = new StateChangedInfo(item);
            _stateChangeEvents.OnNext(info);
        }

        public virtual void CancelTransfer()
        {
            // Any exception from Cancel, such as one from a disposed source or from a throwing
            // registered callback, is discarded, so this call does not fail.
            if (_transferCancellationTokenSource != null)
            {
                try
                {
                    _transferCancellationTokenSource.Cancel();
                }
                catch
                {
                }
            }
        }

        public List<TransferError> GetErrors()
        {
            return _errorItems.GetAll();
        }
        /// <summary>
        /// Clears all per-run state for a new run. CancelTransfer runs first so the old source is
        /// signalled before the final step may replace it with a fresh one.
        /// </summary>
        public virtual void Reset()
        {
            CancelTransfer();
            _storageService.ResetCache();
            TransferQueue.Reset();
            ProgressSubject.OnNext(0);
            // Drops and recreates the SQLite error table, which also empties GetErrors.
            ErrorItems.Clear();
            ErrorCount = 0;
            IsAccountOverQuotaErrorOccurred = false;
            SuccessfulTransfers = 0;
            SuccessfulTransfersAndSkippedTransfers = 0;
            CurrentTransferringFileNumber = 0;
            CurrentTransferringItemPath = null;
            FileTotal = 0;
            TransferBytes = 0;
            FrozenProgressTimer.Stop();
            IsProgressFrozen = false;
            MakeSureCancellationTokenSourceIsInGoodState();
        }

        protected virtual void OnTransferComplete<T>(string metricName, LogEventTemplate completedEvent, T metricCounter,
            Logger logger)
        {
            // Stops the disconnect and suspend metrics; throws if no connection was stored.
            MetricLoggerConnection.Dispose();

            // Once we complete we want to make sure this timer is off
            FrozenProgressTimer.Stop();
            IsProgressFrozen = false;

            var metric = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = metricName
            }.Build();

            // Logs the success count under the caller's counter key.
            var m = new Dictionary<T, object>{{metricCounter, SuccessfulTransfers}};
            logger.HealthMetric(metric, m);
            logger.Event(completedEvent);
            // Passes false, so the final state is Cancelled or Completed, never Errored.
            TransferComplete(false);
        }

        protected virtual void OnTransferError(LogEventTemplate error, Exception ex)
        {
            // On error we want to make sure this timer is off
            FrozenProgressTimer.Stop();
            IsProgressFrozen = false;

            _log.Event(error, ex);
            TransferComplete(true);
        }

        /// <summary>
        /// Each report publishes the running byte total and restarts the frozen timer, so the
        /// frozen flag turns on only after a full interval without progress.
        /// </summary>
        protected virtual void OnTransferNext(long bytesTransferred)
        {
            ProgressSubject.OnNext(bytesTransferred);

            // Reset our frozen download timer and frozen boolean to false
            FrozenProgressTimer.Reset();
            IsProgressFrozen = false;
        }

        /// <summary>
        /// Derives the final State and one health outcome per run, then clears the storage cache.
        /// </summary>
        protected virtual void TransferComplete(bool isErrored)
        {
            string transferType = TransferType.ToString();

            CustomerTransferHealthMetric metric = CustomerTransferHealthMetric.None;
            try
            {
                // No errors gives Success. Any UnknownError or NetworkError gives
                // FailedForUnknownReason. Otherwise, for example when only AccountOverQuota errors
                // were recorded, the result is FailedForCorrectableReason.
                metric = ErrorItems.Count() == 0
                    ? CustomerTransferHealthMetric.Success
                    : (ErrorItems.GetAll().Any(x => (x.ErrorState == TransferErrorState.UnknownError || x.ErrorState == TransferErrorState.NetworkError )))
                        ? CustomerTransferHealthMetric.FailedForUnknownReason
                        : CustomerTransferHealthMetric.FailedForCorrectableReason;
            }
            catch
            {
                //If we failed to get the result of the transfer then we failed.
                metric = ErrorItems.Count() == 0
                    ? CustomerTransferHealthMetric.Success
                    : CustomerTransferHealthMetric.FailedForUnknownReason;
            }

            // isErrored wins; otherwise a cancellation requested on the token source gives
            // Cancelled, and anything else gives Completed.
            State = (isErrored ? TransferState.Errored : (_transferCancellationTokenSource != null && _transferCancellationTokenSource.IsCancellationRequested) ? TransferState.Cancelled : TransferState.Completed);

			// A cancelled run is reported as Canceled, whatever errors were recorded.
			if (State == TransferState.Cancelled) {
				metric = CustomerTransferHealthMetric.Canceled;
			}

            var m = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = transferType,
            }.Build();

            // Counts one occurrence of the chosen outcome under a metric named after the transfer
            // type.
            var dict = new Dictionary<CustomerTransferHealthMetric, object> { { metric, 1 } };

            _log.HealthMetric(m, dict);

            _storageService.ResetCache();
        }

        protected abstract BusinessMetricEventName ComputerSuspendingMetricEvent { get; }

        protected abstract BusinessMetricEventName NetworkDisconnectedMetricEvent { get; }

        /// <summary>
        /// Logs a per-error-state metric, stores the error in SQLite and recounts ErrorCount from
        /// the table instead of incrementing it.
        /// </summary>
        protected virtual void WhenTransferErrorOccurred(TransferError errorInfo)
        {
            var metric = new MetricTemplate.Builder
            {
                Level = Level.Error,
                Name = errorInfo.Type + "FileErrorState",
            }.Build();

            var m = new Dictionary<TransferErrorState, object> { { errorInfo.ErrorState, 1 } };

            _log.HealthMetric(metric, m);

            ErrorItems.Add(errorInfo);
            ErrorCount = ErrorItems.Count();

            // Latches to true at the first over-quota error; only Reset clears it.
            if (!IsAccountOverQuotaErrorOccurred && errorInfo.ErrorState ==TransferErrorState.AccountOverQuota)
            {
                IsAccountOverQuotaErrorOccurred = true;
            }
        }

        public abstract bool Enumerating { get; }
        public abstract TransferType TransferType { get; }

        /// <summary>
        /// Three cases: create a source when none exists, replace one whose cancellation was
        /// already requested so the next run does not start cancelled, or keep a live one and log
        /// that it is reused.
        /// </summary>
        private void MakeSureCancellationTokenSourceIsInGoodState()
        {
            if (_transferCancellationTokenSource == null)
            {
                _transferCancellationTokenSource = new CancellationTokenSource();
            }
            else if (_transferCancellationTokenSource.IsCancellationRequested)
            {
                _transferCancellationTokenSource.Dispose();
                _transferCancellationTokenSource = new CancellationTokenSource();
            }
            else
            {
                try
                {
                    // Reading Token on a disposed source throws ObjectDisposedException, which
                    // sends control to the catch and a new source.
                    var token = _transferCancellationTokenSource.Token;
                    _log.Event(LogEvents.ReusingCancellationTokenSource, token);
                }
                    // In case the token source has been disposed somehow
                catch
                {
                    _transferCancellationTokenSource = new CancellationTokenSource();
                }
            }
        }

        private void OnFrozenProgressTimerTick(object sender, EventArgs e)
        {
            IsProgressFrozen = true;
        }

        private void WhenTransferItemChangedState(StateChangedInfo info)
        {
            if (IsIncorrectTransferViewModel(info)) return;

            var metric = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = info.ClassName + "FileState",
            }.Build();

            var m = new Dictionary<FileState, object> { { info.State, 1 } };

            _log.HealthMetric(metric, m);

            // If we're downloading a folder, then the items don't count
            if (info.TransferType == TransferType.Downloading && info.DownloadType == StateChangedInfo.DownloadTypes.Folder) return;

            // Completed adds to both counters and Skipped only to the combined one; for example, 3
            // completed and 2 skipped items give 3 and 5. Transferring records the path and
            // advances the file number, and other states change nothing.
            switch (info.State)
            {
                case FileState.Skipped:
                    SuccessfulTransfersAndSkippedTransfers++;
                    break;
                case FileState.Completed:
                    SuccessfulTransfers++;
                    SuccessfulTransfersAndSkippedTransfers++;
                    break;
                case FileState.Transferring:
                    CurrentTransferringItemPath = info.LocalPath;
                    CurrentTransferringFileNumber++;
                    break;
            }
        }

        private bool IsCorrectTransferViewModel(StateChangedInfo info)
        {
            return TransferType == info.TransferType;
        }

        private bool IsCorrectTransferViewModel(TransferError info)
        {
            return TransferType == info.Type;
        }

        private bool IsIncorrectTransferViewModel(StateChangedInfo info)
        {
            return !IsCorrectTransferViewModel(info);
        }

        private bool IsIncorrectTransferViewModel(TransferError info)
        {
            return !IsCorrectTransferViewModel(info);
        }

        /// <summary>
        /// Snapshot of an item taken when it publishes a state change, with its concrete type
        /// mapped to the TransferType used for filtering.
        /// </summary>
        private class StateChangedInfo
        {
            public enum DownloadTypes
            {
                Unknown,
                File,
                Folder
            }

            public StateChangedInfo(TransferItem item)
            {
                ClassName = item.GetType().Name;
                LocalPath = item.LocalPath;
                State = item.State;

                // Any other item type gets TransferType.None with DownloadType left at Unknown, so
                // it reaches only instances whose TransferType is None.
                if (item is FileUploadItem)
                {
                    TransferType = TransferType.Uploading;
                }
                else if (item is FileDownloadItem || item is FolderDownloadItem)
                {
                    TransferType = TransferType.Downloading;

                    if (item is FileDownloadItem)
                    {
                        DownloadType = DownloadTypes.File;
                    }
                    else if (item is FolderDownloadItem)
                    {
                        DownloadType = DownloadTypes.Folder;
                    }
                }
                else
                {
                    TransferType = TransferType.None;
                }
            }

            public string ClassName { get; set; }
            public DownloadTypes DownloadType { get; set; }
            public string LocalPath { get; set; }
            public FileState State { get; set; }
            public TransferType TransferType { get; set; }
        }

        /// <summary>
        /// Error list stored in a SQLite file named errors.db under the app data folder; every
        /// instance opens that same path.
        /// </summary>
        private class TransferItemErrors
        {
            private SQLiteConnection _db;

            /// <summary>
            /// Creates the folder if needed, opens the database and clears the table, so errors
            /// left from any earlier session are discarded.
            /// </summary>
            public TransferItemErrors()
            {
                if (!FileSystemUtility.DirectoryExists(Platform.Environment.AppDataPath))
                {
                    FileSystemUtility.CreateDirectory(Platform.Environment.AppDataPath);
                }

                _db = new SQLiteConnection(System.IO.Path.Combine(Platform.Environment.AppDataPath, "errors.db"));
                // Waits up to a minute on a locked database before an operation fails.
                _db.BusyTimeout = TimeSpan.FromMinutes(1); //Make 1 minute timeout for database connection.
                Clear();
            }

            /// <summary>
            /// The connection is closed only when the finalizer runs.
            /// </summary>
            ~TransferItemErrors()
            {
                if (_db != null)
                {
                    _db.Close();
                    _db.Dispose();
                    _db = null;
                }
            }

            public void Add(TransferError error)
            {
                AddToDatabaseWithRetry(error);
            }

            public void Clear()
            {
                // Dropping and then creating the table empties it and also applies the current
                // TransferError schema.
                _db.DropTable<TransferError>();
                _db.CreateTable<TransferError>();
            }

            public int Count()
            {
                return _db.Table<TransferError>().Count();
            }

            public List<TransferError> GetAll()
            {
                return _db.Table<TransferError>().ToList();
            }

            /// <summary>
            /// Retries only on SQLiteException. Because retryCount is checked before it is
            /// incremented, failures at counts 0 through 5 each wait 500 ms, and the seventh
            /// failure, at count 6, rethrows. That allows up to seven attempts over about three
            /// seconds of waiting; other exception types propagate at once.
            /// </summary>
            private void AddToDatabaseWithRetry(object obj)
            {
                var success = false;
                short retryCount = 0;

                do
                {
                    try
                    {
                        _db.InsertOrReplace(obj);
                        success = true;
                    }
                    catch (SQLiteException e)
                    {
                        if (retryCount > 5)
                        {
                            throw e; // Max retry reached. Throw exception now
                        }

                        ThreadUtility.Sleep(500);

                        // Retry after 0.5 seconds. Database may be corrupted or inaccesible for some reasons
                        retryCount++;
                    }
                } while (!success);
            }
        }
    }
}
