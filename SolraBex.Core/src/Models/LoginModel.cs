/*
 * Tracks whether the user is signed in, and signs in through an authentication service followed by
 * an account check. The constructor takes its dependencies from a Builder. It links the app's
 * cancellation token with a network token that is cancelled whenever the NetworkDetector reports
 * no network, and stores the linked token in _token for every service call. A stored refresh token
 * makes the model start as logged in and launches a background check that clears IsLoggedIn if the
 * token or account is rejected or a call throws. Observers see each later change of IsLoggedIn
 * through PersistentLoginCompleted.
 */
namespace SolraBex.Models
{
    using SolraBex.Configuration;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Metrics;
    using SolraBex.Services;
    using SolraBex.Services.Account;
    using SolraBex.Services.Authentication;
    using SolraBex.Services.Authentication.Responses;
    using SolraBex.Services.CDS;
    using Newtonsoft.Json.Linq;
    using Platform.Diagnostics;
    using Platform.Utility;
    using ReactiveUI;
    using System;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class LoginModel : ReactiveObject, IDisposable
    {
        private static Logger _log = LogManager.GetLogger(typeof(LoginModel));
        private CDSService _accountService;
        /// <summary>
        /// Linked over the app token and _networkTokenSource, so cancelling either one cancels
        /// _token; it is replaced whenever the network returns.
        /// </summary>
        private CancellationTokenSource _combinedTokenSource;
        private bool _isLoggedIn;
        private AuthenticationService _loginService;
        /// <summary>
        /// Cancelled while the network is unavailable; a cancelled source cannot be reset, so a
        /// fresh one is created when availability returns.
        /// </summary>
        private CancellationTokenSource _networkTokenSource;
        private ConfigurationTarget _protectedConfig;
        /// <summary>
        /// Read at the moment each service call starts, so a call already running keeps the token
        /// it was given even after the sources are replaced.
        /// </summary>
        private CancellationToken _token;
        private ConfigurationTarget _unprotectedConfig;

        public LoginModel(Builder builder)
        {
            Require.IsNotNull<AuthenticationService>(builder, () => builder.LoginService);
            this._loginService = builder.LoginService;
            Require.IsNotNull<ConfigurationTarget>(builder, () => builder.ProtectedConfig);
            this._protectedConfig = builder.ProtectedConfig;
            Require.IsNotNull<ConfigurationTarget>(builder, () => builder.UnprotectedConfig);
            this._unprotectedConfig = builder.UnprotectedConfig;
            Require.IsNotNull<CDSService>(builder, () => builder.AccountService);
            this._accountService = builder.AccountService;
            this._networkTokenSource = new CancellationTokenSource();
            Require.IsNotNull<CancellationTokenSource>(builder, () => builder.TokenSource);
            CancellationTokenSource appTokenSource = builder.TokenSource;
            // For example, if the app source is cancelled at shutdown, or the network source is
            // cancelled below, _token reports cancellation in both cases.
            this._combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(appTokenSource.Token, this._networkTokenSource.Token);
            this._token = this._combinedTokenSource.Token;
            Require.IsNotNull<NetworkDetector>(builder, () => builder.Detector);
            NetworkDetector detector = builder.Detector;
            // Starting offline cancels the network token at once, so calls made before the network
            // appears get an already cancelled token.
            if (!detector.IsAvailable)
            {
                this._networkTokenSource.Cancel();
            }
            // On regaining the network, the cancelled sources are swapped for new ones; on losing
            // it, only the network source is cancelled, which cancels the current _token through
            // the link.
            detector.AvailabilityChanged += delegate (object o, EventArgs e) {
                if (detector.IsAvailable)
                {
                    if (this._networkTokenSource != null)
                    {
                        this._networkTokenSource.Dispose();
                    }
                    // The previous linked source is disposed, so it drops its registration on the app
                    // token.
                    if (this._combinedTokenSource != null)
                    {
                        this._combinedTokenSource.Dispose();
                    }
                    this._networkTokenSource = new CancellationTokenSource();
                    this._combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(appTokenSource.Token, this._networkTokenSource.Token);
                    this._token = this._combinedTokenSource.Token;
                }
                else
                {
                    this._networkTokenSource.Cancel();
                }
            };
            // Writing the field directly raises no change notification, so the model starts signed
            // in silently and only a later failed check publishes a change.
            if (!string.IsNullOrEmpty(UserInfo.RefreshToken.Value))
            {
                this._isLoggedIn = true;
                // Not awaited: the check runs in the background and its outcome reaches callers
                // only through IsLoggedIn.
                this.CheckLoginAsync();
            }
            else
            {
                this._isLoggedIn = false;
            }
            // Server deauthorization forces the signed-out state, which PersistentLoginCompleted
            // then publishes.
            EventHandler handler = delegate (object o, EventArgs e) {
                this.IsLoggedIn = false;
            };
            this._loginService.Deauthorized += handler;
            // The merge has a single source, so this is just the IsLoggedIn change stream: it
            // emits the new value after each change and skips the initial value.
            this.PersistentLoginCompleted = Observable.Merge<IObservedChange<LoginModel, bool>>(new IObservable<IObservedChange<LoginModel, bool>>[] { this.ObservableForProperty<LoginModel, bool>(x => x.IsLoggedIn, false, true) });
        }

        ~LoginModel()
        {
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }

        public bool IsLoggedIn
        {
            get
            {
                return this._isLoggedIn;
            }

            private set
            {
                // Notifies only when the value actually differs, so repeated sign-outs produce a
                // single notification.
                this.RaiseAndSetIfChanged<LoginModel, bool>(ref this._isLoggedIn, value, "IsLoggedIn");
            }
        }

        public IObservable<IObservedChange<LoginModel, bool>> PersistentLoginCompleted { get; private set; }

        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Returns Success at once when already logged in, without contacting the service;
        /// otherwise it maps the login response status to a LoginResult.
        /// </summary>
        public async Task<LoginResult> LoginAsync(LoginCredentials loginCreds)
        {
            LoginResult result;
            if (this.IsLoggedIn)
            {
                result = LoginResult.Success;
            }
            else
            {
                try
                {
                    LoginResponse response = await this._loginService.LoginAsync(loginCreds, this._token);
                    switch (response.StatusCode)
                    {
                        case RequestStatus.Success:
                            this._accountService.Reset();
                            string customerId = await this._accountService.ValidateAccount(this._token);
                            // A null or empty customer id means authentication passed but no
                            // account was available; this is reported as CannotCreateAccount and
                            // nothing is stored.
                            if (!string.IsNullOrEmpty(customerId))
                            {
                                this._unprotectedConfig.SetValue(UserInfo.Email, new JValue(loginCreds.Email));
                                this._unprotectedConfig.SetValue(UserInfo.Name, new JValue(response.Name));
                                // Only the refresh context goes to the protected target.
                                // IsLoggedIn is set after all three values are stored, so
                                // observers reacting to the change find them present.
                                this._protectedConfig.SetValue(UserInfo.RefreshToken, new JValue(response.Context));
                                this.IsLoggedIn = true;
                                result = LoginResult.Success;
                            }
                            else
                            {
                                result = LoginResult.CannotCreateAccount;
                            }
                            break;

                        case RequestStatus.Unauthorized:
                            result = LoginResult.BadCredentials;
                            break;

                        case RequestStatus.Fatal:
                            result = LoginResult.ServerFailure;
                            break;

                        // Any other status, including Unknown, counts as a network failure.
                        default:
                            result = LoginResult.NetworkFailure;
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from login or validation is logged as a warning and reported
                    // as NetworkFailure rather than thrown to the caller.
                    _log.Event(LogEvents.NetworkFailure, exception, new object[0]);
                    result = LoginResult.NetworkFailure;
                }
            }
            return result;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The Disposed flag makes a second call do nothing.
            if (!this.Disposed)
            {
                if (this._networkTokenSource != null)
                {
                    this._networkTokenSource.Dispose();
                }
                if (this._combinedTokenSource != null)
                {
                    this._combinedTokenSource.Dispose();
                }
                this.Disposed = true;
            }
        }

        private async void CheckLoginAsync()
        {
            // Re-reads the stored value instead of relying on the constructor's earlier check.
            string refreshToken = UserInfo.RefreshToken.Value;
            if (!string.IsNullOrEmpty(refreshToken))
            {
                try
                {
                    // A refresh attempt that does not return Success signs the user out; the
                    // account is validated only when it does.
                    if ((await this._loginService.TryLoginAsync(refreshToken, UserInfo.AuthCountry, this._token)).StatusCode != RequestStatus.Success)
                    {
                        this.IsLoggedIn = false;
                    }
                    else
                    {
                        string customerId = await this._accountService.ValidateAccount(this._token);
                        if (!string.IsNullOrEmpty(customerId))
                        {
                            // Success leaves IsLoggedIn true, so no change is published; only a
                            // metric records the restored session.
                            BusinessMetrics.Fire(BusinessMetricEventName.ExistingLogin, string.Empty);
                        }
                        else
                        {
                            this.IsLoggedIn = false;
                        }
                    }
                }
                catch (Exception exception)
                {
                    _log.Event(LogEvents.NetworkFailure, exception, new object[0]);
                    this.IsLoggedIn = false;
                }
            }
        }

        private void OnLoginDeauthorized(object o, EventArgs e)
        {
            this.IsLoggedIn = false;
        }

        /// <summary>
        /// Every property must be set before Build, because the constructor requires each one.
        /// </summary>
        public class Builder
        {
            public CDSService AccountService { get; set; }

            public NetworkDetector Detector { get; set; }

            public AuthenticationService LoginService { get; set; }

            public ConfigurationTarget ProtectedConfig { get; set; }

            public CancellationTokenSource TokenSource { get; set; }

            public ConfigurationTarget UnprotectedConfig { get; set; }

            public LoginModel Build()
            {
                return new LoginModel(this);
            }
        }

        private static class LogEvents
        {
            /// <summary>
            /// Warning-level template shared by the failure paths of both interactive and
            /// background login.
            /// </summary>
            public static LogEventTemplate NetworkFailure = new LogEventTemplate.Builder { Level = SolraBex.Diagnostics.Logging.Level.Warn, Name = "NetworkFailure" }.Build();
        }
    }
}
