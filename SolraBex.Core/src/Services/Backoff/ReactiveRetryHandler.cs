/*
 * Paces HTTP sends through one shared delay and retries them by outcome. SendWithRetryAsync wraps
 * the sender in a Request and pushes it into a Subject; the subscription, running on the task
 * pool, waits the current interval and then starts the send. SendAsync sorts each result using the
 * subclass's BackoffRequested and IsFatal: throttled and transient failures are pushed back into
 * the same Subject, while a success or fatal response completes the Request's task. The interval,
 * guarded by one lock, grows through IncreaseBackoff and shrinks through DecreaseBackoff, so every
 * queued request feels the delay caused by any other.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using Platform.Diagnostics;
using Platform.Utility;



namespace SolraBex.Services.Backoff
{
    public abstract class ReactiveRetryHandler : IDisposable, RetryHandler
    {
        /// <summary>
        /// Single queue for both new requests and retries; the constructor's subscription is its
        /// only consumer.
        /// </summary>
        private readonly Subject<Request> _queueSubj = new Subject<Request>();
        private readonly Configurable<TimeSpan> _minDelay;
        private readonly Configurable<TimeSpan> _maxDelay;
        private readonly Configurable<int> _maxTransientRetries;
        private readonly Configurable<int> _totalBackoffRetries;
        private readonly Configurable<double> _backoffRate;
        private readonly Configurable<double> _recoverRate;
        private readonly NetworkDetector _detector;
        /// <summary>
        /// Its token is applied to every caller's wait in SendWithRetryAsync.
        /// </summary>
        private readonly CancellationTokenSource _disposeCanceller = new CancellationTokenSource();
        private bool _isDisposed;
        private IDisposable _queueSubjSub;
        private readonly object _throttleIntervalLock = new object();
        /// <summary>
        /// Current delay applied before each send; zero means no backoff is in effect. Read and
        /// written only through _throttleInterval.
        /// </summary>
        private TimeSpan _throttleIntervalBacking = new TimeSpan(0L);

        protected Logger _log { get; private set; }

        /// <summary>
        /// The lock is re-entrant, so IncreaseBackoff and DecreaseBackoff can use this property
        /// while already holding _throttleIntervalLock and still update the interval atomically
        /// with their own reads.
        /// </summary>
        private TimeSpan _throttleInterval
        {
            get
            {
                lock (_throttleIntervalLock)
                {
                    return _throttleIntervalBacking;
                }
            }
            set
            {
                lock (_throttleIntervalLock)
                {
                    if (_throttleIntervalBacking != value)
                    {
                        _throttleIntervalBacking = value;
                    }
                }
            }
        }

        /// <summary>
        /// Every setting is a Configurable rather than a plain value; the delay bounds and rates
        /// are read through Value on each backoff step, while the retry counts are read once per
        /// Request.
        /// </summary>
        internal ReactiveRetryHandler(
            Configurable<TimeSpan> minDelay,
            Configurable<TimeSpan> maxDelay,
            Configurable<int> maxTransientRetries,
            Configurable<int> totalBackoffRetries,
            Configurable<double> backoffRate,
            Configurable<double> recoverRate,
            NetworkDetector detector,
            Logger logger)
        {
            _minDelay = Require.IsNotNull(minDelay, "Initial backoff interval");
            _maxDelay = Require.IsNotNull(maxDelay, "Maximum backoff interval");
            _maxTransientRetries = Require.IsNotNull(maxTransientRetries, "Maximum retries for transient exceptions");
            _totalBackoffRetries = Require.IsNotNull(totalBackoffRetries, "Total retries for backoff");
            _backoffRate = Require.IsNotNull(backoffRate, "Backoff rate");
            _recoverRate = Require.IsNotNull(recoverRate, "Recovery rate");
            _detector = Require.IsNotNull(detector, () => detector);
            _log = Require.IsNotNull(logger, "Logger");

            // ObserveOn hands items to the lambda one at a time, so the blocking delay below paces
            // the whole queue: at a 2 s interval, three queued requests start at about 2, 4 and 6
            // s. The send is not awaited, so responses may overlap.
            _queueSubjSub =
                _queueSubj
                    .ObserveOn(TaskPoolScheduler.Default)
                    .Subscribe(request =>
                    {
                        // Recorded before the wait: only a request that was itself delayed may
                        // shrink the interval on success, so one sent before a backoff began
                        // cannot undo it.
                        request.ShouldDecreaseBackoff = _throttleInterval.Ticks > 0L;
                        Task.Delay(_throttleInterval).Wait();
                        // SendAsync is async void: it returns at its first await, freeing the
                        // queue for the next item while this response is pending.
                        SendAsync(request);
                    });
        }

        /// <summary>
        /// Determines if the http response looks like back off is required
        /// </summary>
        protected abstract bool BackoffRequested(HttpResponseMessage message);

        /// <summary>
        /// Determines if the error is potentially recoverable by retrying, or
        /// if it's a 'bad' error..
        /// </summary>
        protected abstract bool IsFatal(HttpResponseMessage message);

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                // Once disposed, requests no longer go out; SendWithRetryAsync throws, and callers
                // still waiting on queued requests or retries are cancelled.
                _queueSubjSub.Dispose();
                _queueSubjSub = null;
                _disposeCanceller.Cancel();
            }
        }

        /// <summary>
        /// Queues the request and waits for its result, retrying as necessary
        /// </summary>
        public Task<HttpResponseMessage> SendWithRetryAsync(
            Func<Task<HttpResponseMessage>> requestSender, CancellationToken cancellationToken)
        {
            // Throws directly to the caller instead of returning a faulted task.
            if (_isDisposed)
            {
                throw new ObjectDisposedException("ReactiveRetryHandler");
            }

            var request = new Request(this, requestSender);
            _queueSubj.OnNext(request);
            // The caller's token is used only for this wait and never reaches the Request, so the
            // queued send and its retries are not told about it.
            return request.Task.WaitWithCancellation(_disposeCanceller.Token).WaitWithCancellation(cancellationToken);
        }

        private void DecreaseBackoff()
        {
            TimeSpan currentInterval, nextInterval;

            lock (_throttleIntervalLock)
            {
                currentInterval = _throttleInterval;
                // Multiplies by the recovery rate: with 0.8, 10 s becomes 8 s.
                _throttleInterval =
                    TimeSpan.FromTicks((long)(_throttleInterval.Ticks * _recoverRate.Value));

                // Below the minimum the backoff is switched off entirely: with a 1 s minimum, 1.2
                // s × 0.8 = 0.96 s becomes zero.
                if (_throttleInterval < _minDelay.Value)
                {
                    _throttleInterval = TimeSpan.FromTicks(0L);
                }

                nextInterval = _throttleInterval;
            }

            // if throttle changed, log event
            if (currentInterval != nextInterval)
            {
                _log.Event(LogEvents.BackoffDecreased, nextInterval.TotalMilliseconds);

                // if we dropped to 0, indicate that it ended
                if (nextInterval.Ticks == 0L)
                {
                    _log.Event(LogEvents.BackoffEnded);
                }
            }
        }

        private void IncreaseBackoff()
        {
            var wasStarted = false;
            TimeSpan nextInterval;

            lock (_throttleIntervalLock)
            {
                var currentInterval = _throttleInterval;
                // With a rate of 2, 8 s becomes 16 s, and 40 s becomes 80 s before the cap below
                // brings it down to a 64 s maximum.
                _throttleInterval =
                    TimeSpan.FromTicks((long)(currentInterval.Ticks * _backoffRate.Value));

                // If we previously were 0, we just started a delay period, indicate such
                if (_throttleInterval.Ticks == 0L)
                {
                    _throttleInterval = _minDelay.Value;
                    wasStarted = true;
                }

                if (_throttleInterval > _maxDelay.Value)
                {
                    _throttleInterval = _maxDelay.Value;
                }

                // A health metric with the new delay is logged on every increase, inside the lock
                // so it reports the value just set.
                var metric = new MetricTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "BackoffDelay"
                }.Build();

                var counters = new Dictionary<BackoffDelayMetricCounters, object>
                {
                    { BackoffDelayMetricCounters.Delay, _throttleInterval.TotalMilliseconds }
                };

                _log.HealthMetric(metric, counters);
                nextInterval = _throttleInterval;
            }

            // The events are logged after the lock is released, from values copied inside it.
            if (wasStarted)
            {
                _log.Event(LogEvents.BackoffStarted);
            }

            _log.Event(LogEvents.BackoffIncreased, nextInterval.TotalMilliseconds);
        }

        /// <summary>
        /// Sends the request, retrying as necessary
        /// </summary>
        private async void SendAsync(Request request)
        {
            try
            {
                var response = await request.SendAsync();

                // Checked first, so a response the subclass marks as throttling uses the throttle
                // budget and grows the interval, never the transient budget.
                if (BackoffRequested(response))
                {
                    IncreaseBackoff();

                    // When the budget runs out, CheckThrottleCount has already completed the
                    // caller's task, so nothing is requeued.
                    if (request.CheckThrottleCount())
                    {
                        _queueSubj.OnNext(request);
                    }
                }
                else if (!response.IsSuccessStatusCode && !IsFatal(response))
                {
                    // Transient error
                    if (request.CheckTransientCount())
                    {
                        // The request is requeued at the current interval; transient responses
                        // never change that interval, unlike throttling and exceptions.
                        _queueSubj.OnNext(request);
                    }
                }
                else
                {
                    // Reached for successes and for fatal responses alike; both shrink the
                    // interval if this request waited, and both are handed back unchanged.
                    if (request.ShouldDecreaseBackoff)
                    {
                        DecreaseBackoff();
                    }

                    request.Complete(response);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the send is passed on to the caller as a cancelled task, with no
                // retry.
                request.MarkCanceled();
            }
            catch (Exception ex)
            {
                // Retry HttpRequestExceptions only if the network goes offline. Essentially, assume that it will come back online
                // Otherwise retry HttpRequestExceptions as normal
                if (!_detector.IsAvailable && ex is HttpRequestException)
                {
                    // Neither budget is used and the interval is left alone here, so while the
                    // network stays unavailable the request keeps cycling through the queue
                    // without limit.
                    _queueSubj.OnNext(request);
                }
                else
                {
                    // Any other exception, including an HttpRequestException while the network is
                    // available, grows the interval and uses the transient budget.
                    IncreaseBackoff();

                    if (request.CheckTransientCount())
                    {
                        _queueSubj.OnNext(request);
                    }
                }
            }
        }

        /// <summary>
        /// Log templates; the last four are raised by Request, the rest by the backoff methods.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate BackoffDecreased = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "BackoffDecreased",
                Message = "delay={0}ms"
            }.Build();

            public static LogEventTemplate BackoffEnded = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "BackoffEnded"
            }.Build();

            public static LogEventTemplate BackoffIncreased = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "BackoffIncreased",
                Message = "delay={0}ms"
            }.Build();

            public static LogEventTemplate BackoffStarted = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "BackoffStarted"
            }.Build();

            public static LogEventTemplate Throttled = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "Throttled"
            }.Build();

            public static LogEventTemplate ThrottleLimitExceeded = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "ThrottleLimitExceeded"
            }.Build();

            public static LogEventTemplate TransientException = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "TransientException"
            }.Build();

            public static LogEventTemplate TransientLimitExceeded = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "TransientLimitExceeded"
            }.Build();
        }

        /// <summary>
        /// Tracks one caller's send across every retry: the same sender delegate, its own remaining
        /// budgets, and the completion source whose task the caller waits on.
        /// </summary>
        private class Request
        {
            private readonly ReactiveRetryHandler _parent;
            private readonly TaskCompletionSource<HttpResponseMessage> _tcs =
                new TaskCompletionSource<HttpResponseMessage>();
            private int _throttleRetriesLeft;
            private int _transientRetriesLeft;

            public Request(ReactiveRetryHandler parent, Func<Task<HttpResponseMessage>> requestSender)
            {
                _parent = parent;
                SendAsync = requestSender;
                ShouldDecreaseBackoff = false;
                // Budgets are copied from the settings when the request is created, so later
                // changes affect only new requests.
                _transientRetriesLeft = _parent._maxTransientRetries.Value;
                _throttleRetriesLeft = _parent._totalBackoffRetries.Value;
            }

            public Func<Task<HttpResponseMessage>> SendAsync { get; private set; }
            public bool ShouldDecreaseBackoff { get; set; }
            public Task<HttpResponseMessage> Task { get { return _tcs.Task; } }

            public bool CheckThrottleCount()
            {
                _parent._log.Event(LogEvents.Throttled);
                // Decrement before the test: a budget of 9 ends the request on its ninth throttled
                // response.
                _throttleRetriesLeft--;
                if (_throttleRetriesLeft == 0)
                {
                    _parent._log.Event(LogEvents.ThrottleLimitExceeded);
                    // The caller receives a synthesized 408 RequestTimeout, not the last server
                    // response.
                    _tcs.SetResult(new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout));
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Same counting as CheckThrottleCount against the transient budget: with 3, the third
            /// transient failure completes the task with 408.
            /// </summary>
            public bool CheckTransientCount()
            {
                _parent._log.Event(LogEvents.TransientException);
                _transientRetriesLeft--;
                if (_transientRetriesLeft == 0)
                {
                    _parent._log.Event(LogEvents.TransientLimitExceeded);
                    _tcs.SetResult(new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout));
                    return false;
                }

                return true;
            }

            public void Complete(HttpResponseMessage response)
            {
                _tcs.SetResult(response);
            }

            public void MarkCanceled()
            {
                _tcs.SetCanceled();
            }
        }
    }
}
