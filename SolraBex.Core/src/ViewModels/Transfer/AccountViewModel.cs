/*
 * Polls an account storage backend on four independent timers (file total, regional benefits,
 * quota and usage) and publishes each result through change-notifying properties. Each poll fires
 * at once, then repeats at a configured interval on the task pool, and stops when the halt
 * observable emits. The quota and usage polls also complete one-shot completion sources, so
 * callers can await whether the first fetch of each succeeded. Nothing is fetched until
 * StartFetchAccountMetrics is called. HasPolled turns true once a successful quota response has
 * passed through both the quota pipeline's mapping step and its subscriber.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.Model;
using SolraBex.Services;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;
using Platform.Diagnostics;
using ReactiveUI;

namespace SolraBex.ViewModels.Transfer
{
    /// <summary>
    /// This view model deals with getting account fields like account usage, quota, and prime availability.
    /// </summary>
    public class AccountViewModel : ReactiveObject
    {
        /// <summary>
        /// One logger shared by all instances; the poll error handlers write to it using the
        /// LogEvents templates.
        /// </summary>
        private static Logger _log = LogManager.GetLogger(typeof (AccountViewModel));

        /// <summary>
        /// Completed by the first quota response that reaches the pipeline, or by a quota error;
        /// TrySetResult makes every later outcome a no-op, so AwaitQuotaTask reports only the first
        /// result.
        /// </summary>
        protected TaskCompletionSource<bool> _accountQuotaTask;
        /// <summary>
        /// Completed in the same way by the usage poll: the first response or error fixes the
        /// result and later polls cannot change it.
        /// </summary>
        protected TaskCompletionSource<bool> _accountUsageTask;

        private readonly IQuotaHandler _quotaHandler;
        private readonly CDSStorageService _storageService;
        private long _accountQuotaAvailableBytes;
        private long _accountQuotaBytes;
        private long _accountUsageBillableBytes;
        private long _accountUsageTotalBytes;
        private long _fileTotal;

        /// <summary>
        /// Set in the quota pipeline's mapping step, not by the benefits poll; HasPolled is the
        /// conjunction of this flag and _hasPolledQuota.
        /// </summary>
        private bool _hasPolledBenefits;
        private bool _hasPolledQuota;
        /// <summary>
        /// Any emission stops all four timers through TakeUntil.
        /// </summary>
        private IObservable<Unit> _halt;
        private bool _hasPolled;
        private bool _isPrimeAvailable;
        private bool _isUnlimitedEverything;
        private bool _isUnlimitedPhotos;
        private AccountQuotaStates _quotaState;
        private bool _showApl;

        /// <summary>
        /// Both completion sources are created here, so awaiting them before
        /// StartFetchAccountMetrics runs just waits; nothing is requested until that method is
        /// called.
        /// </summary>
        public AccountViewModel(CDSStorageService storageService, IObservable<Unit> halt, IQuotaHandler quotaHandler)
        {
            _storageService = Require.IsNotNull(storageService);
            _halt = Require.IsNotNull(halt);
            _quotaHandler = Require.IsNotNull(quotaHandler);

            _accountUsageTask = new TaskCompletionSource<bool>();
            _accountQuotaTask = new TaskCompletionSource<bool>();

            // The field already defaults to false, so RaiseAndSetIfChanged raises no notification
            // here; nothing else in this class changes ShowApl.
            ShowApl = false;
        }

        public long AccountQuotaAvailableBytes
        {
            get {
                return _accountQuotaAvailableBytes;
            }
            set {
                // Like every setter below, this notifies only when the value changes, and it is
                // called from the poll subscriptions, which are not marshalled onto any UI
                // scheduler.
                this.RaiseAndSetIfChanged(ref _accountQuotaAvailableBytes, value);
            }
        }

        public long AccountQuotaBytes
        {
            get {
                return _accountQuotaBytes;
            }
            set {
                this.RaiseAndSetIfChanged(ref _accountQuotaBytes, value);
            }
        }

        public long AccountUsageBillableBytes
        {
            get {
                return _accountUsageBillableBytes;
            }
            set {
                this.RaiseAndSetIfChanged(ref _accountUsageBillableBytes, value);
            }
        }

        public long AccountUsageTotalBytes
        {
            get {
                return _accountUsageTotalBytes;
            }
            set {
                this.RaiseAndSetIfChanged(ref _accountUsageTotalBytes, value);
            }
        }

        public long FileTotal
        {
            get {
                return _fileTotal;
            }
            set {
                this.RaiseAndSetIfChanged(ref _fileTotal, value);
            }
        }

        /// <summary>
        /// Only ever set to true in this class, and never reset to false; it becomes true on the
        /// first successful quota response.
        /// </summary>
        public bool HasPolled
        {
            get {
                return _hasPolled;
            }
            set {
                this.RaiseAndSetIfChanged(ref _hasPolled, value);
            }
        }

        public bool IsPrimeAvailable
        {
            get {
                return _isPrimeAvailable;
            }
            set {
                this.RaiseAndSetIfChanged(ref _isPrimeAvailable, value);
            }
        }

        public bool IsUnlimitedEverything
        {
            get {
                return _isUnlimitedEverything;
            }
            set {
                this.RaiseAndSetIfChanged(ref _isUnlimitedEverything, value);
            }
        }

        public bool IsUnlimitedPhotos
        {
            get {
                return _isUnlimitedPhotos;
            }
            set {
                this.RaiseAndSetIfChanged(ref _isUnlimitedPhotos, value);
            }
        }

        public AccountQuotaStates QuotaState
        {
            get {
                return _quotaState;
            }
            set {
                this.RaiseAndSetIfChanged(ref _quotaState, value);
            }
        }

        public bool ShowApl
        {
            get {
                return _showApl;
            }
            set {
                this.RaiseAndSetIfChanged(ref _showApl, value);
            }
        }

        /// <summary>
        /// Await the task to determine whether a quota fetch from the backend resulted in a success.
        /// </summary>
        public async Task AwaitQuotaTask()
        {
            // Completes with no exception in every case, because the source is only ever given
            // true or false: true when the first quota response succeeds, false on a null
            // response, a non-success status or a stream error.
            await _accountQuotaTask.Task;
        }

        /// <summary>
        /// Await the task to determine whether a usage fetch from the backend resulted in a success.
        /// </summary>
        public async Task AwaitUsageTask()
        {
            // Follows the same rules as AwaitQuotaTask, applied to the first usage response.
            await _accountUsageTask.Task;
        }

        /// <summary>
        /// Start retrieving metrics about the user's account.
        /// </summary>
        public void StartFetchAccountMetrics()
        {
            // The call order only sets the order of subscription; each method starts its own
            // timer, so requests overlap and results arrive in any order. Calling this again
            // starts four more subscriptions.
            GetFileTotalPolled();
            GetAvailableBenefitsPolled();
            GetQuotaPolled();
            GetUsagePolled();
        }

        /// <summary>
        /// Make periodic calls to the service to determine whether prime is available
        /// for the user's region.
        /// </summary>
        private void GetAvailableBenefitsPolled()
        {
            // A zero due time fires immediately, then once per interval. SelectMany does not wait
            // for the previous request, so slow calls can overlap. Non-success responses are
            // dropped silently. An exception ends this poll for good, because an Rx sequence stops
            // after OnError.
            Observable
                .Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt)
                .SelectMany(
                    nopParam =>
                        _storageService.GetAvailableBenefitsAsync())
                .Where(response => response.Status == RequestStatus.Success)
                .Select(response => response.Content)
                .Subscribe(response => {
                    // The region check is delegated to the service, which is given the benefits
                    // payload.
                    IsPrimeAvailable = _storageService.Service.IsPrimeAvailableForRegion(response);
                }, exception => {
                    _log.Event(LogEvents.GetAvailableBenefitsFailed, exception);
                });
        }

        /// <summary>
        /// Make periodic calls to the service to determine the total number of files the user has.
        /// </summary>
        private void GetFileTotalPolled()
        {
            // Follows the same timer pattern as the benefits poll; only successful contents update
            // FileTotal, and an error ends the poll after logging.
            Observable
                .Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt)
                .SelectMany(
                    nopParam =>
                        _storageService.GetFileTotalAsync())
                .Where(response => response.Status == RequestStatus.Success)
                .Select(response => response.Content)
                .Subscribe(fileTotal => {
                    FileTotal = fileTotal;
                }, exception => {
                    _log.Event(LogEvents.GetFileTotalFailed, exception);
                });
        }

        /// <summary>
        /// Make periodic calls to the service to determine the user's storage quota.
        /// Also determines whether the user is unlimited photos and/or unlimited everything.
        /// </summary>
        private void GetQuotaPolled()
        {
            // Unlike the other polls, null responses are filtered out explicitly and the outcome
            // is recorded on the quota completion source.
            Observable
                .Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt)
                .SelectMany(
                    nopParam =>
                        _storageService.GetQuotaAsync())
                .Where(response => {
                    // A null response is logged, fails the task if it is not yet set, and is
                    // dropped, while the timer keeps polling.
                    if (response == null) {
                        _log.Event(LogEvents.GetQuotaFailed);
                        _accountQuotaTask.TrySetResult(false);
                        return false;
                    }
                    return true;
                })
                .Do(response => _accountQuotaTask.TrySetResult(response.Status == RequestStatus.Success))
                .Where(response => response.Status == RequestStatus.Success)
                .Select(response => response.Content)
                .Select(response => {
                    // Prime also counts as unlimited photos. For example, HasUnlimitedPhotos false
                    // with HasPrime true gives IsUnlimitedPhotos true.
                    IsUnlimitedPhotos = _storageService.Service.HasUnlimitedPhotos(response) ||
                                        _storageService.Service.HasPrime(response);
                    IsUnlimitedEverything = _storageService.Service.HasUnlimitedEverything(response);

                    // Setting this flag in the mapping step means HasPolled cannot turn true here
                    // on the first response, because _hasPolledQuota is still false until the
                    // subscriber runs.
                    _hasPolledBenefits = true;
                    HasPolled = (_hasPolledBenefits && _hasPolledQuota);

                    return response;
                })
                .Subscribe(response => {
                    AccountQuotaBytes = response.quota;
                    AccountQuotaAvailableBytes = response.available;
                    // QuotaState is worked out by the injected handler from the raw quota content,
                    // after the byte figures are published.
                    QuotaState = _quotaHandler.HandleQuotaResponse(response);

                    // Setting this flag completes the pair, so the first successful response turns
                    // HasPolled true.
                    _hasPolledQuota = true;
                    HasPolled = (_hasPolledBenefits && _hasPolledQuota);
                }, exception => {
                    // After this error the quota poll stops; the task is set to false only if no
                    // earlier response has settled it.
                    _log.Event(LogEvents.GetQuotaFailed, exception);
                    _accountQuotaTask.TrySetResult(false);
                });
        }

        /// <summary>
        /// Make periodic calls to the service to determine the sum of all of the users storage usages.
        /// </summary>
        private void GetUsagePolled()
        {
            // Mirrors the quota poll's null handling and task completion, but for the usage
            // endpoint.
            Observable
                .Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt)
                .SelectMany(
                    nopParam => _storageService.GetUsageAsync())
                .Where(response => {
                    if (response == null) {
                        _log.Event(LogEvents.GetUsageFailed);
                        _accountUsageTask.TrySetResult(false);
                        return false;
                    }
                    return true;
                })
                .Do(response => _accountUsageTask.TrySetResult(response.Status == RequestStatus.Success))
                .Where(response => response.Status == RequestStatus.Success)
                .Select(response => response.Content)
                .Subscribe(response => {
                    // Sums the four categories. For example, billable doc 10, other 0, photo 200
                    // and video 50 give 260 bytes.
                    AccountUsageBillableBytes = response.doc.billable.bytes +
                                                response.other.billable.bytes +
                                                response.photo.billable.bytes +
                                                response.video.billable.bytes;
                    // The same four-way sum, using total bytes instead of billable ones.
                    AccountUsageTotalBytes = response.doc.total.bytes +
                                             response.other.total.bytes +
                                             response.photo.total.bytes +
                                             response.video.total.bytes;
                }, exception => {
                    _log.Event(LogEvents.GetUsageFailed, exception);
                    _accountUsageTask.TrySetResult(false);
                });
        }

        /// <summary>
        /// Holds the named Error-level templates used by the poll failure handlers; GetQuotaFailed
        /// and GetUsageFailed are also logged without an exception when a response is null.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate GetAvailableBenefitsFailed = new LogEventTemplate.Builder {
                Name = "GetAvailableBenefitsFailed",
                Level = Level.Error
            }.Build();

            public static LogEventTemplate GetFileTotalFailed = new LogEventTemplate.Builder {
                Name = "GetFileTotalFailed",
                Level = Level.Error
            }.Build();

            public static LogEventTemplate GetQuotaFailed = new LogEventTemplate.Builder {
                Name = "GetQuotaFailed",
                Level = Level.Error
            }.Build();

            public static LogEventTemplate GetUsageFailed = new LogEventTemplate.Builder {
                Name = "GetUsageFailed",
                Level = Level.Error
            }.Build();
        }
    }
}
