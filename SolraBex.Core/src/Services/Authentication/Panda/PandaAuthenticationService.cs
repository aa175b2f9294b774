/*
 * Keeps a Panda access token ready for signing HTTP requests. Login exchanges credentials or a
 * stored refresh token through PandaService, and the nested TokenHandler then holds both tokens:
 * one timer refreshes the access token early, and a watchdog timer checks it at expiry. Callers of
 * SignRequestAsync wait on a TaskCompletionSource latch, which the handler completes with the
 * token or with the reason the token was cleared; the token is then added as the
 * x-amz-access-token header. Concurrent asynchronous refreshes are merged into one request by a
 * second TaskCompletionSource used as a lock. A refused refresh or a failed renewal clears the
 * token, records a health metric and raises the Deauthorized event.
 */
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Services.Authentication.Panda.Types;
using SolraBex.Services.Authentication.Responses;
using SolraBex.Utility.Threading;
using Platform.Diagnostics;
using Platform.Utility;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.Authentication.Panda
{
    /// <summary>
    /// Login, logout and request signing are delegated to _service, with token lifetime handled by
    /// _tokenHandler.
    /// </summary>
    public class PandaAuthenticationService : AuthenticationService
    {
        /// <summary>
        /// Owns the token state and both timers. Login, logout and clearing are queued through
        /// Dispatch, while the timer handlers and synchronous renewal call into it directly.
        /// </summary>
        internal class TokenHandler : BackgroundThread
        {
            /// <summary>
            /// Back reference used to reach _service, the other handler methods through
            /// _tokenHandler, and DeauthorizeInternal.
            /// </summary>
            private readonly PandaAuthenticationService _outer;
            /// <summary>
            /// Null when logged out or cleared. Read without waiting by TryGetAccessToken.
            /// </summary>
            private AccessToken _accessToken;
            /// <summary>
            /// Volatile because callers read it from their own threads while the handler swaps it.
            /// While a token is set it is already completed with that token; otherwise it stays
            /// pending until the next login or refresh.
            /// </summary>
            private volatile TaskCompletionSource<Tuple<AccessToken, SignResult>> _accessTokenLatch;
            /// <summary>
            /// Cancelled on logout or deauthorization so that a refresh still in flight discards
            /// its result. RefreshCancellerUpdate replaces it before the next asynchronous refresh.
            /// </summary>
            private CancellationTokenSource _refreshCanceller;
            /// <summary>
            /// Fires at a configured fraction of the token lifetime, so the token is renewed before
            /// it expires.
            /// </summary>
            private SchedulerTimer _refreshTimer;
            /// <summary>
            /// Required to be non-null whenever a token is set; Logout sets it to null.
            /// </summary>
            private RefreshToken _refreshToken;
            /// <summary>
            /// Null when no asynchronous refresh is running. Otherwise it holds the completion
            /// source that later callers of UpdateAccessTokenAsync await for the first caller's
            /// status.
            /// </summary>
            private TaskCompletionSource<RequestStatus> _updateAccessTokenLock;
            /// <summary>
            /// Fires at the token's absolute expiry and forces a blocking renewal.
            /// </summary>
            private SchedulerTimer _watchdogTimer;

            public TokenHandler(PandaAuthenticationService outer)
            {
                _outer = Require.IsNotNull(outer, "Containing PandaAuthenticationService");
                _accessTokenLatch = new TaskCompletionSource<Tuple<AccessToken, SignResult>>();
                // Called while the field is still null, so _refreshCanceller is set once
                // construction returns.
                RefreshCancellerUpdate();
                // The timers are built inside the dispatched action, so members that use them
                // depend on this action having run first.
                Dispatch(() =>
                         {
                             _refreshTimer = new SchedulerTimer();
                             _refreshTimer.IntervalElapsed += async (o, a) =>
                                                              {
                                                                  // Stopping first keeps the timer from firing again
                                                                  // while the update awaits. On Success,
                                                                  // SetAccessTokenSync has already set a new interval;
                                                                  // a retry status sets the retry interval; the
                                                                  // restart below uses whichever was set.
                                                                  _refreshTimer.Stop();
                                                                  try
                                                                  {
                                                                      await UpdateAccessTokenAsync();
                                                                      // A logout or deauthorization during the update stopped the
                                                                      // timer and cancelled the refresh; the next login starts it.
                                                                      if (!_refreshCanceller.IsCancellationRequested)
                                                                      {
                                                                          _refreshTimer.Start();
                                                                      }
                                                                  }
                                                                  catch (Exception ex)
                                                                  {
                                                                      // When the update throws, the exception is only
                                                                      // logged and the refresh timer stays stopped until
                                                                      // the next token is set.
                                                                      _log.Event(LogEvents.ExceptionDuringUpdateAccessToken, ex);
                                                                  }
                                                              };

                             _watchdogTimer = new SchedulerTimer();
                             // Renews synchronously when the token reaches its absolute expiry.
                             _watchdogTimer.IntervalElapsed += (o, a) => { CheckAccessToken(); };
                         });
            }

            /// <summary>
            /// Logs on the calling thread and queues the actual clearing through Dispatch.
            /// </summary>
            public void ClearAccessToken(SignResult reason)
            {
                _log.Event(LogEvents.ClearAccessToken, reason);
                Dispatch(() => ClearAccessTokenSync(reason));
            }

            /// <summary>
            /// Reads the latch once. A caller holding a task that a clear later swaps out gets
            /// (null, reason), not the token from the next login.
            /// </summary>
            public Task<Tuple<AccessToken, SignResult>> GetAccessTokenAsync(CancellationToken cancellationToken)
            {
                return _accessTokenLatch.Task.WaitWithCancellation(cancellationToken);
            }

            public void Login(RefreshToken refreshToken, AccessToken accessToken)
            {
                Dispatch(() =>
                         {
                             // The refresh token is stored first because SetAccessTokenSync
                             // requires it once a non-null token is given.
                             _refreshToken = Require.IsNotNull(refreshToken, "RefreshToken");
                             SetAccessTokenSync(Require.IsNotNull(accessToken, "AccessToken"));
                         });
            }

            public void Logout()
            {
                Dispatch(() =>
                         {
                             // With the refresh token gone, a later refresh has nothing to
                             // exchange. ClearAccessTokenSync then stops the refresh timer and
                             // cancels any request in flight.
                             _refreshToken = null;
                             ClearAccessTokenSync(SignResult.Logout);
                         });
            }

            /// <summary>
            /// Blocks on a synchronous refresh. On failure it queues a Deauthorized clear, raises
            /// the outer Deauthorized event and returns false. Called by the watchdog and by the
            /// public RenewAccessTokenOrDeauthorize.
            /// </summary>
            public bool RenewAccessTokenOrDeauthorizeInternal()
            {
                //Clear out if we can't update
                if (!UpdateAccessTokenSync())
                {
                    _outer._tokenHandler.ClearAccessToken(SignResult.Deauthorized);
                    _outer.DeauthorizeInternal();
                    return false;
                }
                return true;
            }

            public bool UpdateAccessTokenSync()
            {
                // Blocks on .Result and bypasses the single-request lock. Unlike the asynchronous
                // path, any status other than Success counts as failure here, retry statuses
                // included.
                var updateToken = _outer._service.GetAccessTokenAsync(_refreshToken, _refreshCanceller.Token).Result;
                if (updateToken.StatusCode != RequestStatus.Success)
                    return false;
                // Sets the token on the calling thread rather than through Dispatch.
                SetAccessTokenSync(updateToken.AccessToken);
                return true;
            }

            internal AccessToken TryGetAccessToken()
            {
                // Returns whatever token is held now, or null, without waiting on the latch.
                return _accessToken;
            }

            private void CheckAccessToken()
            {
                // Stopped so it cannot fire again during the blocking renewal. On success
                // SetAccessTokenSync has already set an interval from the new expiry; on failure
                // the watchdog stays stopped.
                _watchdogTimer.Stop();
                _log.Event(LogEvents.CheckAccessToken);
                if (RenewAccessTokenOrDeauthorizeInternal())
                {
                    _watchdogTimer.Start();
                }
            }

            private void ClearAccessTokenSync(SignResult reason)
            {
                // The latch is swapped for an unset one first, so callers arriving from now on
                // wait for the next token. The latch taken here receives (null, reason).
                var toSignal = ResetLatch();
                SetAccessTokenSync(null);

                Exception reasonMessage = new OperationCanceledException();
                switch (reason)
                {
                    // Only these two reasons stop the refresh timer and cancel the source. Any
                    // other reason drops the token but leaves the refresh timer running.
                    case SignResult.Logout:
                    case SignResult.Deauthorized:
                        {
                            _refreshTimer.Stop();
                            if (_refreshCanceller != null)
                            {
                                _refreshCanceller.Cancel();
                            }
                            break;
                        }
                }
                // The logged exception is always a new OperationCanceledException, whatever the
                // reason.
                _log.Event(LogEvents.ClearAccessTokenException, reasonMessage);
                // Signaling done after internal state is put into order so visibility is complete when other threads run continuations
                toSignal.TrySetResult(new Tuple<AccessToken, SignResult>(null, reason));
            }

            private void RefreshCancellerUpdate()
            {
                // Replaced only when missing or already cancelled, so a live source shared with a
                // request in flight is kept.
                if (_refreshCanceller == null || _refreshCanceller.IsCancellationRequested)
                {
                    _refreshCanceller = new CancellationTokenSource();
                }
            }

            /// <summary>
            /// Returns the previously current latch for the caller to complete. The new one starts
            /// unset.
            /// </summary>
            private TaskCompletionSource<Tuple<AccessToken, SignResult>> ResetLatch()
            {
                var toSignal = _accessTokenLatch;
                Interlocked.Exchange(ref _accessTokenLatch, new TaskCompletionSource<Tuple<AccessToken, SignResult>>());
                return toSignal;
            }

            /// <summary>
            /// Given null, it only stops the watchdog and forgets the token, leaving the latch to
            /// ClearAccessTokenSync. Given a token, it completes both latches and restarts both
            /// timers.
            /// </summary>
            private void SetAccessTokenSync(AccessToken accessToken)
            {
                _log.Event(LogEvents.SetAccessToken, accessToken == null);
                _watchdogTimer.Stop();
                _accessToken = accessToken;
                if (_accessToken != null)
                {
                    // Throws if a token arrives without a refresh token, since later refreshes
                    // could not run.
                    Require.IsNotNull(_refreshToken, "RefreshToken");
                    var toSignal = ResetLatch();
                    // As soon as possible, enable latch
                    var result = new Tuple<AccessToken, SignResult>(accessToken, SignResult.Success);
                    // The new latch is just created by ResetLatch, so it is completed here before
                    // the old waiters are woken.
                    _accessTokenLatch.SetResult(result);
                    // Signaling done after internal state is put into order so visibility is complete when other threads run continuations
                    toSignal.TrySetResult(result);

                    // The interval runs to the token's absolute expiry, so the watchdog fires when
                    // the token would stop working.
                    var watchdogNextExpiry = _accessToken.AbsoluteExpiryTime - DateTimeOffset.UtcNow;
                    _watchdogTimer.Interval = watchdogNextExpiry;
                    _watchdogTimer.Start();

                    // Example with a scaling of 0.5: a token expiring 3600 s from now gives a
                    // watchdog interval of 3600 s and a refresh interval of 1,800,000 ms, which is
                    // 30 minutes.
                    var refreshScaling = PandaConfiguration.AccessTokenRefreshScaling.Value;
                    var totalMilliseconds = watchdogNextExpiry.TotalMilliseconds;
                    var refreshNext = totalMilliseconds * refreshScaling;
                    // Truncated to whole milliseconds before building the TimeSpan.
                    var refreshNextInter = (int)refreshNext;
                    var refreshNextSpaced = new TimeSpan(0, 0, 0, 0, refreshNextInter);
                    _refreshTimer.Interval = refreshNextSpaced;
                    _refreshTimer.Start();
                }
            }

            /// <summary>
            /// Allows the first caller to make it through with a semaphore open
            /// </summary>
            private bool UpdateAccessTokenAllowFirstCallerThrough()
            {
                var newTask = new TaskCompletionSource<RequestStatus>();
                // Installs newTask only if no update is running. The single caller that finds null
                // proceeds; every other caller gets false and waits.
                var inProgress = Interlocked.CompareExchange(ref _updateAccessTokenLock, newTask, null);
                return inProgress == null;
            }

            private async Task UpdateAccessTokenAsync()
            {
                if (UpdateAccessTokenAllowFirstCallerThrough())
                {
                    // Renews the cancellation source if a past logout cancelled it, so this
                    // refresh does not start out cancelled.
                    RefreshCancellerUpdate();
                    var signalUpdateAccessToken = _updateAccessTokenLock;
                    // Stays Unknown if the service call throws, and that is the status the waiting
                    // callers then receive.
                    var updateTokenStatus = RequestStatus.Unknown;
                    try
                    {
                        var updateToken = await _outer._service.GetAccessTokenAsync(_refreshToken, _refreshCanceller.Token);
                        updateTokenStatus = updateToken.StatusCode;
                        // A cancellation during the request drops the reply, so a late answer
                        // cannot restore a session that was logged out or deauthorized.
                        if (_refreshCanceller != null && !_refreshCanceller.IsCancellationRequested)
                        {
                            _log.Event(LogEvents.UpdateAccessTokenAsync, updateToken.StatusCode);
                            switch (updateTokenStatus)
                            {
                                case RequestStatus.Success:
                                    SetAccessTokenSync(updateToken.AccessToken);
                                    break;

                                case RequestStatus.Unauthorized:
                                    // Clearing with Deauthorized cancels the source, so the timer
                                    // handler does not restart, and then the outer Deauthorized
                                    // event is raised.
                                    ClearAccessTokenSync(SignResult.Deauthorized);
                                    _outer.DeauthorizeInternal();
                                    break;

                                case RequestStatus.RetryLater:
                                case RequestStatus.RetryNow:
                                    // Retry statuses do not change the current token. The
                                    // refresh timer is set to the retry interval.
                                    var retryTime = PandaConfiguration.AccessTokenRetryInterval.Value;
                                    // Example: RetryNow uses the shorter
                                    // AccessTokenRetryMinInterval, while RetryLater keeps
                                    // AccessTokenRetryInterval. The current token stays valid in
                                    // both cases.
                                    if (updateToken.StatusCode == RequestStatus.RetryNow)
                                    {
                                        retryTime = PandaConfiguration.AccessTokenRetryMinInterval.Value;
                                    }
                                    _refreshTimer.Interval = retryTime;
                                    break;

                                case RequestStatus.Fatal:
                                case RequestStatus.Unknown:
                                // Any other status aborts the update. The timer handler catches
                                // and logs the exception and leaves the refresh timer stopped.
                                default:
                                    // The lock field is cleared here before throwing; finally still signals the waiters.
                                    signalUpdateAccessToken = UpdateAccessTokenReset();
                                    throw new InvalidOperationException("TokenHandler in unknown state");
                            }
                        }
                        // else: stop requested, so don't update anything!
                    }
                    finally
                    {
                        /*
                         * For async updates, since we want the more recent access token to win (the more recent one comes first, 
                         * we can swallow if _signalUpdateAccessToken is null but the visibility needs to be established for the 
                         * remove when other threads are woken up to continue operation or we lose the whole point of the exercise 
                         * of those other threads.
                         */
                        signalUpdateAccessToken = Interlocked.Exchange(ref _updateAccessTokenLock, null) ?? signalUpdateAccessToken;
                        // Signal AFTER the access token handler is in an acceptable state for another thread to work on
                        signalUpdateAccessToken?.SetResult(updateTokenStatus); // This signals the other threads outside this first update thread thus visibility has to apply at the same time since all other threads are hung on this.
                    }
                }
                else
                {
                    // A concurrent caller awaits the running update's status instead of sending a
                    // second request.
                    await UpdateAccessTokenWaitUntilOperationCompletesAsync();
                }
            }

            private TaskCompletionSource<RequestStatus> UpdateAccessTokenReset()
            {
                // Detaches the lock so the caller can signal it. The finally block then finds null
                // and falls back to the returned source.
                return Interlocked.Exchange(ref _updateAccessTokenLock, null);
            }

            private async Task<RequestStatus> UpdateAccessTokenWaitUntilOperationCompletesAsync()
            {
                // Completes with the first caller's status, set in that caller's finally block.
                return await _updateAccessTokenLock.Task;
            }
        }

        /// <summary>
        /// Shared log templates for the token and login events of this file.
        /// </summary>
        private static class LogEvents
        {
            /// <summary>
            /// The message is fixed text built from the name of SignResult.Timeout, because
            /// CheckAccessToken logs this event without an argument.
            /// </summary>
            public static LogEventTemplate CheckAccessToken =
                new LogEventTemplate.Builder
                {
                    Level = Level.Info,
                    Name = "CheckAccessToken",
                    Message = "status=" + SignResult.Timeout
                }.Build();

            public static LogEventTemplate ClearAccessToken =
                new LogEventTemplate.Builder
                {
                    Level = Level.Info,
                    Name = "ClearAccessToken",
                    Message = "status={0}"
                }.Build();

            public static LogEventTemplate ClearAccessTokenException =
                new LogEventTemplate.Builder
                {
                    Level = Level.Info,
                    Name = "ClearAccessTokenException"
                }.Build();

            public static LogEventTemplate Deauthorized =
                new LogEventTemplate.Builder
                {
                    Level = Level.Info,
                    Name = "Deauthorized"
                }.Build();

            /// <summary>
            /// Logged at Warn by the refresh timer handler when an update throws; the refresh timer
            /// then stays stopped.
            /// </summary>
            public static LogEventTemplate ExceptionDuringUpdateAccessToken =
                new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "ExceptionDuringUpdateAccessToken"
                }.Build();

            public static LogEventTemplate LoginAsync =
                new LogEventTemplate.Builder
                {
                    Level = Level.Debug,
                    Name = "LoginAsync",
                    Message = "status={0}"
                }.Build();

            public static LogEventTemplate LogoutAsync =
                new LogEventTemplate.Builder
                {
                    Level = Level.Debug,
                    Name = "LogoutAsync"
                }.Build();

            /// <summary>
            /// The argument is only whether the token is null, so the token text itself is not
            /// logged.
            /// </summary>
            public static LogEventTemplate SetAccessToken =
                new LogEventTemplate.Builder
                {
                    Level = Level.Debug,
                    Name = "SetAccessToken",
                    Message = "nullToken={0}"
                }.Build();

            public static LogEventTemplate TryLoginAsync =
                new LogEventTemplate.Builder
                {
                    Level = Level.Debug,
                    Name = "TryLoginAsync",
                    Message = "status={0}"
                }.Build();

            public static LogEventTemplate UpdateAccessTokenAsync =
                new LogEventTemplate.Builder
                {
                    Level = Level.Debug,
                    Name = "UpdateAccessTokenAsync",
                    Message = "status={0}"
                }.Build();
        }

        private static class PandaHealth
        {
            /// <summary>
            /// Each supported counter emits one Warn-level PandaHealth metric. Its only value maps
            /// the counter to 1, so the counter acts as the dimension being counted.
            /// </summary>
            public static void RecordHealthMetric(PandaHealthMetric metricCounter)
            {
                switch (metricCounter)
                {
                    case PandaHealthMetric.Deauthorize:
                    case PandaHealthMetric.LogInFailure:
                    case PandaHealthMetric.LogInSuccess:
                    case PandaHealthMetric.LogOut:
                    case PandaHealthMetric.TimeOut:
                        {
                            var metricTemplate =
                                new MetricTemplate.Builder
                                {
                                    Level = Level.Warn,
                                    Name = "PandaHealth",
                                    // metricCounter is dimension for counting purposes
                                }.Build();
                            // One entry per call, so summing the metric gives the number of times
                            // each counter was recorded.
                            var values =
                                new System.Collections.Generic.Dictionary<PandaHealthMetric, Object>
                                {
                                    {
                                        metricCounter, 1
                                    }
                                };
                            _log.HealthMetric(metricTemplate, values);
                            break;
                        }

                    case PandaHealthMetric.None:
                    // None and any value not listed above throw ArgumentException instead of
                    // emitting a metric.
                    default:
                        {
                            string message = String.Format(CultureInfo.InvariantCulture,
                                                           "Panda health metric counter type unknown or not supported: '{0}'",
                                                           metricCounter);
                            throw new ArgumentException(message);
                        }
                }
            }
        }

        private readonly PandaService _service;

        private readonly TokenHandler _tokenHandler;

        /// <summary>
        /// Static and shared with the nested TokenHandler and PandaHealth, which log through it.
        /// </summary>
        private static Logger _log = LogManager.GetLogger(typeof(PandaAuthenticationService));

        public PandaAuthenticationService(PandaService pandaService)
        {
            _service = Require.IsNotNull(pandaService, "pandaService");
            // Constructed last, after _service is set, because the handler reaches _service
            // through its back reference.
            _tokenHandler = new TokenHandler(this);
        }

        /// <summary>
        /// Raised by DeauthorizeInternal when a refresh is refused or a renewal fails.
        /// </summary>
        public event EventHandler Deauthorized;

        public async Task DeregisterDeviceAsync(CancellationToken cancellationToken)
        {
            // Records the Deauthorize metric and asks the service to deregister with the current
            // token, which may be null. The handler's tokens and timers are left unchanged.
            PandaHealth.RecordHealthMetric(PandaHealthMetric.Deauthorize);
            var accessToken = _tokenHandler.TryGetAccessToken();
            await _service.DeregisterDeviceAsync(accessToken, cancellationToken);

            _log.Event(LogEvents.Deauthorized);
        }

        public async Task<WebSiteCookieResponse[]> GetWebSiteCookiesAsync(string country, CancellationToken cancellationToken)
        {
            // Uses the token held right now, possibly null, without waiting for one as
            // SignRequestAsync does.
            var accessToken = _tokenHandler.TryGetAccessToken();
            return await _service.GetWebSiteCookiesAsync(accessToken, country, cancellationToken);
        }

        public async Task<LoginResponse> LoginAsync(LoginCredentials credentials, CancellationToken cancellationToken)
        {
            // Registers the device with the credentials. On Success the tokens go to the handler,
            // and the response carries the refresh token text, the email and the customer name;
            // otherwise it carries only the status code.
            var response = await _service.RegisterDeviceAsync(credentials, cancellationToken);
            var loginResponse = new LoginResponse(response.StatusCode);
            if (response.StatusCode == RequestStatus.Success)
            {
                var refreshToken = response.RefreshToken;
                _tokenHandler.Login(refreshToken, response.AccessToken);

                loginResponse = new LoginResponse(refreshToken.Token, credentials.Email, response.CustomerName);

                PandaHealth.RecordHealthMetric(PandaHealthMetric.LogInSuccess);
            }
            else
            {
                PandaHealth.RecordHealthMetric(PandaHealthMetric.LogInFailure);
            }
            _log.Event(LogEvents.LoginAsync, response.StatusCode);
            return loginResponse;
        }

        public async Task<ServiceResponse> LogoutAsync(CancellationToken cancellationToken)
        {
            PandaHealth.RecordHealthMetric(PandaHealthMetric.LogOut);
            _log.Event(LogEvents.LogoutAsync);
            // The token is read before Logout because Logout clears it. With no token, the service
            // is not called and Unauthorized is returned.
            var accessToken = _tokenHandler.TryGetAccessToken();
            _tokenHandler.Logout();
            if (accessToken != null)
            {
                return await _service.DeregisterDeviceAsync(accessToken, cancellationToken);
            }
            return new ServiceResponse(RequestStatus.Unauthorized);
        }

        public void RenewAccessTokenOrDeauthorize()
        {
            // The Boolean result is dropped. A failure shows up as a cleared token and the
            // Deauthorized event.
            _tokenHandler.RenewAccessTokenOrDeauthorizeInternal();
        }

        public async Task<SignResult> SignRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Waits until the handler holds a token or signals a clear. The cancellation token
            // lets the caller stop waiting.
            var accessTokenResponse = await _tokenHandler.GetAccessTokenAsync(cancellationToken);
            // Timeout is counted as a health metric and then returned like any other non-Success
            // result.
            if (accessTokenResponse.Item2 == SignResult.Timeout)
            {
                PandaHealth.RecordHealthMetric(PandaHealthMetric.TimeOut);
            }

            if (accessTokenResponse.Item2 != SignResult.Success)
            {
                return accessTokenResponse.Item2;
            }
            if (accessTokenResponse.Item1 == null)
            {
                // Shouldn't be possible, but in case the calling logic of the TokenHandler changes
                return SignResult.Deauthorized;
            }
            var accessToken = accessTokenResponse.Item1;

            //if already has token then optimistically concurrent signed it's already there
            if (!request.Headers.Contains("x-amz-access-token"))
                request.Headers.TryAddWithoutValidation("x-amz-access-token", accessToken.Token);

            return SignResult.Success;
        }

        public async Task<ServiceResponse> TryLoginAsync(string context, string authRegion, CancellationToken cancellationToken)
        {
            // Treats context as a refresh token and exchanges it for an access token, so no
            // credentials are needed. On Success the handler logs in with both tokens.
            var refreshToken = new RefreshToken(context);
            var response = await _service.GetAccessTokenAsync(refreshToken, cancellationToken);
            var loginResponse = new ServiceResponse(response.StatusCode);
            if (response.StatusCode == RequestStatus.Success)
            {
                _tokenHandler.Login(refreshToken, response.AccessToken);

                PandaHealth.RecordHealthMetric(PandaHealthMetric.LogInSuccess);
            }
            else
            {
                PandaHealth.RecordHealthMetric(PandaHealthMetric.LogInFailure);
            }

            _log.Event(LogEvents.TryLoginAsync, response.StatusCode);
            return loginResponse;
        }

        private void DeauthorizeInternal()
        {
            PandaHealth.RecordHealthMetric(PandaHealthMetric.Deauthorize);
            _log.Event(LogEvents.Deauthorized);
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave it null.
            var eventHandler = Deauthorized;
            eventHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
