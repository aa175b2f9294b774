/*
 * Signs in through LoginViewModel and LoginModel wired to a StandInServer, then checks what
 * sign-in stores, how a saved refresh token is used at the next start, how 401 answers and
 * deregistration sign the user out, and the retry handlers' send counts and delays. xUnit builds a
 * new instance per test, so each test gets its own server, temp folder, registry key and
 * configuration scope from the constructor. Dispose puts back the process-wide UserInfo values and
 * deletes what the constructor made. A test may call StartApp twice to model a second program
 * start over the same registry key and sources. Every await goes through Within, so a hang fails
 * as an assertion after Patience.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Platform.Storage;
using Platform.Utility;
using ReactiveUI;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.EventBus;
using SolraBex.Models;
using SolraBex.Services;
using SolraBex.Services.Account;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;
using SolraBex.Services.CDS;
using SolraBex.StandIn;
using SolraBex.Utility;
using SolraBex.ViewModels;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// Sign-in against the stand-in server, through the login view model and model built as
    /// CloudDriveApplication.Start builds them; then the retry handlers' rules.
    /// </summary>
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// The only account the server is started with; SignIn needs exactly these to get
        /// LoginResult.Success.
        /// </summary>
        private const string Email = "ada@example.com";
        private const string Password = "correct horse";
        /// <summary>
        /// How long Within waits before failing; far above the 10–40 ms back-off the constructor
        /// sets.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A fresh Guid in "N" form (no dashes) per instance keeps server data and settings.json
        /// apart between tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "SolraBexSignInTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A per-test subkey that Dispose deletes under Registry.CurrentUser, so saved tokens never
        /// carry over to another test.
        /// </summary>
        private readonly string _registryPath = @"Software\SolraBexTests\" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Passed to CDSService, LoginModel and signed requests; Dispose cancels it so background
        /// work started by a test is told to stop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly StandInServer _server;
        private readonly IDisposable _scope;
        private readonly RegistryKey _rootKey;
        /// <summary>
        /// Both sources write into _rootKey; the first test shows the unprotected one storing a
        /// string and the protected one storing a byte array.
        /// </summary>
        private readonly DataStoreConfigurationSource _unprotectedSource, _protectedSource;
        /// <summary>
        /// Read before any test code runs, so Dispose can restore what the account check
        /// overwrites.
        /// </summary>
        private readonly string _domain = UserInfo.Domain, _country = UserInfo.AuthCountry;

        /// <summary>What CloudDriveApplication.Start builds for signing in.</summary>
        private sealed class App
        {
            public PandaAuthenticationService Panda;
            public CDSService Cds;
            public LoginModel Model;
            public LoginViewModel ViewModel;
            public ADriveAccountService Account;
            public ADriveConfigurationSource ADrive;
        }

        public SignInTests()
        {
            LogManager.Attach(SolraBex.EventBus.EventStream.Observer); // the program's bus: static loggers keep the sink they first get
            // Server data lives under _folder, which Dispose deletes.
            _server = StandInServer.Start(_folder, email: Email, password: Password, name: "Ada Lovelace");
            var delays = new JObject();
            // Each handler's back-off is cut to 10–40 ms through "<name>.MinDelay" and
            // "<name>.MaxDelay" keys merged into settings.json;
            // BackOffDoublesFromMinDelayUpToMaxDelay depends on exactly these values.
            foreach (var handler in new[] { "PandaRetryHandler", "ADriveRetryHandler", "CDSRetryHandler", "S3RetryHandler" })
            {
                delays[handler + ".MinDelay"] = "00:00:00.010";
                delays[handler + ".MaxDelay"] = "00:00:00.040";
            }

            // As CloudDriveProcess (withConfig) and CloudDriveApplication.InitializeConfiguration.
            _scope = ConfigurableManager.Initialize(false);
            // Writes settings.json with the server's BaseUri and adds it as the "withConfig"
            // source, so every service built later addresses this server.
            StandInSettings.Use(_server, _folder, delays);
            _rootKey = Platform.Environment.OpenApplicationKey(_registryPath);
            _unprotectedSource = new DataStoreConfigurationSource("UnprotectedConfig", new UnprotectedDataStore(_rootKey));
            _protectedSource = new DataStoreConfigurationSource("ProtectedConfig", new ProtectedDataStore(_rootKey));
            ConfigurableManager.AddSource(_unprotectedSource);
            ConfigurableManager.AddSource(_protectedSource);
        }

        /// <summary>
        /// Runs after each test, whether it passed or failed.
        /// </summary>
        public void Dispose()
        {
            // Cancelled first, so work still using _cts.Token is told to stop before its server
            // and folder go away.
            _cts.Cancel();
            // The account check sets these process-wide; other tests read them.
            UserInfo.Domain = _domain;
            UserInfo.AuthCountry = _country;
            _scope.Dispose();
            _rootKey.Dispose();
            // Passing false means a key that was never created raises no exception.
            Registry.CurrentUser.DeleteSubKeyTree(_registryPath, false);
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds the sign-in object graph as CloudDriveApplication.Start does, with one
        /// NetworkDetector and one HttpClientProvider shared by every handler and service. A second
        /// call builds a new graph over the same sources and registry key. If a refresh token is
        /// already saved, the new model counts as logged in right away, which
        /// SavedRefreshTokenSignsTheUserInAtTheNextStart relies on.
        /// </summary>
        private App StartApp()
        {
            var detector = new NetworkDetector();
            var httpClient = new HttpClientProvider(detector);
            RetryHandler pandaRetryHandler = new PandaRetryHandler(detector);
            PandaService pandaService = new HttpPandaService(httpClient, pandaRetryHandler);
            var panda = new PandaAuthenticationService(pandaService);
            // Both link actions are no-ops; no test opens a link.
            var linkCommandFactory = new LinkCommandFactory(UserLinks.LinkFormats, link => { }, link => { });
            // Both CDS and the ADrive account service send through this provider, so their
            // requests are signed by panda.
            AuthenticatedClientProvider pandaAuthenticatedHttpProvider = new PandaAuthenticatedHttpClientProvider(httpClient, panda);
            var cdsAuthentication = new CDSAuthentication(panda);
            // As CDSStorageService builds its Service.
            var cds = new CDSService(cdsAuthentication, pandaAuthenticatedHttpProvider, _cts.Token, detector);
            var loginModel = new LoginModel.Builder
            {
                LoginService = panda,
                ProtectedConfig = _protectedSource,
                UnprotectedConfig = _unprotectedSource,
                TokenSource = _cts,
                Detector = detector,
                AccountService = cds
            }.Build();
            // Gets its own ADriveRetryHandler but the same signed provider and CDS service as
            // sign-in.
            var adriveAccountService = new HttpADriveAccountService(pandaAuthenticatedHttpProvider, new ADriveRetryHandler(detector), cds);
            var adriveConfigSource = new ADriveConfigurationSource("ADrive", adriveAccountService, _unprotectedSource);
            // Added on every call, so a test that calls StartApp twice ends up with two ADrive
            // sources registered.
            ConfigurableManager.AddSource(adriveConfigSource);
            return new App
            {
                Panda = panda,
                Cds = cds,
                Model = loginModel,
                ViewModel = new LoginViewModel(loginModel, linkCommandFactory),
                Account = adriveAccountService,
                ADrive = adriveConfigSource,
            };
        }

        /// <summary>
        /// If the delay wins the race, Assert.Same fails; if the task wins, its result is returned
        /// or its exception rethrown. The delay timer is not cancelled and simply runs out.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(Patience)));
            return await task;
        }

        private static Task Within(Task task)
        {
            // Adapts a plain Task to the generic overload. Because t.Wait() rethrows a failure
            // wrapped in an AggregateException, callers see that wrapper rather than the original
            // exception.
            return Within(task.ContinueWith(t => { t.Wait(); return true; }));
        }

        /// <summary>
        /// Sets both fields, runs the command and returns the first LoginResult the view model
        /// reports.
        /// </summary>
        private static Task<LoginResult> SignIn(App app, string email, string password)
        {
            app.ViewModel.Email = email;
            app.ViewModel.Password = password;
            // Subscribed before Execute, so a completion raised during Execute is not missed.
            var completed = app.ViewModel.LoginRequestCompleted.FirstAsync().ToTask();
            app.ViewModel.SignInCommand.Execute(null);
            return Within(completed);
        }

        /// <summary>
        /// WhenAnyValue emits the current value first, so this completes at once if IsLoggedIn
        /// already equals value. The result always equals value; awaiting it only proves the change
        /// came within Patience.
        /// </summary>
        private static Task<bool> LoggedIn(App app, bool value)
        {
            return Within(app.Model.WhenAnyValue(m => m.IsLoggedIn).FirstAsync(v => v == value).ToTask());
        }

        /// <summary>
        /// The last step of LoginModel's background check of a saved token; awaited so that the
        /// check, which sets UserInfo.Domain, does not outlive its test.
        /// </summary>
        private static Task<BusinessMetric> ExistingLogin()
        {
            // Matched on the metric's string form containing the quoted name. Callers subscribe
            // before the StartApp that triggers the check, so a metric raised during that call is
            // still caught.
            return EventStream.Instance.OfType<BusinessMetric>().FirstAsync(m => m.ToString().Contains("\"ExistingLogin\"")).ToTask();
        }

        [Fact]
        public async Task SignInRegistersTheDeviceKeepsTheUserAndChecksTheAccount()
        {
            var app = StartApp();
            Assert.False(app.Model.IsLoggedIn);

            Assert.Equal(LoginResult.Success, await SignIn(app, Email, Password));

            Assert.True(app.Model.IsLoggedIn);
            // The account check run against the server after sign-in.
            Assert.True(await Within(app.Cds.IsValidAccount()));
            Assert.Equal(Email, UserInfo.Email.Value);
            // Only the first word of the name the server was started with is kept.
            Assert.Equal("Ada", UserInfo.Name.Value);
            // UserInfo is static, which is why Dispose restores some of its fields for the tests
            // that follow.
            Assert.StartsWith("refresh-", UserInfo.RefreshToken.Value);
            // The e-mail is kept in the clear, the refresh token only encrypted.
            Assert.Equal(Email, RegistryUtility.GetValue(_rootKey, UserInfo.Email.DataStoreKey));
            // A byte array means the value went through ProtectedDataStore, not a plain string
            // write.
            Assert.IsType<byte[]>(RegistryUtility.GetValue(_rootKey, UserInfo.RefreshToken.DataStoreKey));
        }

        [Fact]
        public async Task WrongPasswordGivesBadCredentialsAndKeepsNothing()
        {
            var app = StartApp();

            Assert.Equal(LoginResult.BadCredentials, await SignIn(app, Email, "wrong"));

            Assert.False(app.Model.IsLoggedIn);
            Assert.Equal(LoginResult.BadCredentials, app.ViewModel.LoginResult);
            // No refresh token was written, so the value reads back as empty.
            Assert.Equal(string.Empty, UserInfo.RefreshToken.Value);
        }

        [Fact]
        public void EmptyEmailOrPasswordKeepsTheSignInCommandDisabled()
        {
            var vm = StartApp().ViewModel;
            // CanExecute stays false until Email and Password are both non-empty, and clearing
            // Email disables it again.
            Assert.False(vm.SignInCommand.CanExecute(null));

            vm.Email = Email;
            Assert.False(vm.SignInCommand.CanExecute(null));
            vm.Password = Password;
            Assert.True(vm.SignInCommand.CanExecute(null));
            vm.Email = string.Empty;
            Assert.False(vm.SignInCommand.CanExecute(null));
        }

        [Fact]
        public async Task SavedRefreshTokenSignsTheUserInAtTheNextStart()
        {
            // The first start signs in and saves the refresh token in _rootKey for the next start
            // to find.
            Assert.Equal(LoginResult.Success, await SignIn(StartApp(), Email, Password));
            // Subscribed before the second StartApp, whose constructor begins the background
            // check.
            var existingLogin = ExistingLogin();

            var next = StartApp();

            // True at once, before the background check against the server has finished.
            Assert.True(next.Model.IsLoggedIn);
            Assert.Equal(LoginResult.Success, await Within(next.ViewModel.LoginRequestCompleted.FirstAsync().ToTask()));
            Assert.True(await Within(next.Cds.IsValidAccount()));
            await Within(existingLogin);
            // Still logged in after the check, so the server accepted the saved token.
            Assert.True(next.Model.IsLoggedIn);
        }

        [Fact]
        public async Task RejectedSavedRefreshTokenSignsTheUserOutAtTheNextStart()
        {
            // Saved before any start, so the first StartApp finds a token the server does not
            // know; its background check is rejected and the model turns signed out.
            _protectedSource.SetValue(UserInfo.RefreshToken, "refresh-unknown");

            var next = StartApp();

            Assert.False(await LoggedIn(next, false));
        }

        [Fact]
        public async Task AccountServiceGivesTheCustomerId()
        {
            var app = StartApp();
            Assert.Equal(LoginResult.Success, await SignIn(app, Email, Password));

            // Asks the account service for the customer ID and stores it in configuration.
            await Within(app.ADrive.CheckCustomerId(_cts.Token));

            Assert.NotEqual(UserInfo.CustomerID.DefaultValue, UserInfo.CustomerID.Value);
            Assert.StartsWith("C", UserInfo.CustomerID.Value);
            // Read back as a plain string from _rootKey, so the customer ID goes through the
            // unprotected store.
            Assert.Equal(UserInfo.CustomerID.Value, RegistryUtility.GetValue(_rootKey, UserInfo.CustomerID.DataStoreKey));
        }

        [Fact]
        public async Task EndpointRefreshTakesTheServicesEndpointAndCreatesANewCustomersAccount()
        {
            var app = StartApp();
            Assert.Equal(LoginResult.Success, await SignIn(app, Email, Password));
            // A freshly signed-in account has no customer on the account service yet.
            Assert.False((await Within(app.Account.GetEndpointsExternalAsync(_cts.Token))).CustomerExists);
            // Snapshot taken so the next assert can show that the refresh changed the
            // configuration.
            int version = ConfigurableManager.Version;

            await Within(app.ADrive.RefreshEndpointAsync(_cts.Token));

            Assert.True(ConfigurableManager.Version > version);
            // The resolved endpoint is the server's BaseUri plus "adrive/", taken from the
            // service's answer.
            Assert.Equal(new Uri(_server.BaseUri, "adrive/"), ADriveConfiguration.ResolvedEndpoint.Value);
            // The refresh also created the customer, so the same query now reports it.
            Assert.True((await Within(app.Account.GetEndpointsExternalAsync(_cts.Token))).CustomerExists);
        }

        [Fact]
        public async Task AccessTokenIsRenewedWhenTheServiceAnswers401()
        {
            var app = StartApp();
            Assert.Equal(LoginResult.Success, await SignIn(app, Email, Password));
            // A second start with the saved refresh token gets the device a new access token,
            // so the first one's is refused from now on.
            var existingLogin = ExistingLogin();
            // The second graph's check gives the device a new access token, so app's token is
            // refused from now on.
            Assert.True(await Within(StartApp().Cds.IsValidAccount()));
            await Within(existingLogin);

            // Completes only if the 401 makes panda renew the access token and retry the request.
            await Within(app.ADrive.CheckCustomerId(_cts.Token));

            Assert.StartsWith("C", UserInfo.CustomerID.Value);
            // A 401 that can be renewed does not sign the user out.
            Assert.True(app.Model.IsLoggedIn);
        }

        [Fact]
        public async Task A401ThatCannotBeRenewedSignsTheUserOut()
        {
            var app = StartApp();
            Assert.Equal(LoginResult.Success, await SignIn(app, Email, Password));
            // Removes the device from the server, so neither the access nor the refresh token
            // works any longer.
            await Within(app.Panda.DeregisterDeviceAsync(_cts.Token));

            // The signed request waits for a new sign-in once deauthorized; the test's token ends it.
            app.ADrive.CheckCustomerId(_cts.Token);

            // The 401 on the unawaited request cannot be renewed, which signs the user out.
            Assert.False(await LoggedIn(app, false));
            // Signing out resets the customer ID to its default.
            Assert.Equal(UserInfo.CustomerID.DefaultValue, UserInfo.CustomerID.Value);
        }

        [Fact]
        public async Task SigningWhileSignedOutEndsWhenTheCallerCancels()
        {
            var app = StartApp();
            // Ends the call after 100 ms; nothing else completes it, since no one signs in.
            var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

            // SignRequestAsync waits for a sign-in that never comes, and only the token ends the
            // wait.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(app.Panda.SignRequestAsync(new HttpRequestMessage(), cancel.Token)));
        }

        [Fact]
        public async Task RefreshRejectedByTheServiceDeauthorizesOnceAndStopsRefreshing()
        {
            // The refresh falls due at the refresh timer's first 10-second tick after sign-in.
            var settings = new MemoryConfigurationSource();
            ConfigurableManager.AddSource(settings);
            // A tiny scaling makes the access token's refresh fall due at once, so it runs at the
            // timer's first tick.
            settings.SetValue(PandaConfiguration.AccessTokenRefreshScaling, new JValue("0.0001"));
            var app = StartApp();
            // Incremented with Interlocked because the event may be raised on a timer thread.
            int deauthorized = 0;
            var first = new TaskCompletionSource<bool>();
            app.Panda.Deauthorized += (o, e) => { Interlocked.Increment(ref deauthorized); first.TrySetResult(true); };
            Assert.Equal(LoginResult.Success, await SignIn(app, Email, Password));
            // After deregistration the scheduled refresh is rejected by the server.
            await Within(app.Panda.DeregisterDeviceAsync(_cts.Token));

            await Within(first.Task);
            // Twelve seconds covers at least one more 10-second tick, so a second Deauthorized
            // would be counted.
            await Task.Delay(TimeSpan.FromSeconds(12));

            Assert.Equal(1, deauthorized);
            Assert.False(app.Model.IsLoggedIn);
        }

        [Fact]
        public async Task ConcurrentCallersShareOneAuthenticatedClientPerAddress()
        {
            // A provider of its own over a fresh HttpClientProvider, sharing only the Panda
            // service from StartApp.
            var provider = new PandaAuthenticatedHttpClientProvider(new HttpClientProvider(new NetworkDetector()), StartApp().Panda);
            // Two thousand distinct addresses give the four threads many chances to race on
            // creating the same entry.
            var addresses = Enumerable.Range(0, 2000).Select(i => new Uri(_server.BaseUri, "a" + i + "/")).ToArray();

            // Four threads each request a client for every address in the same order.
            var clients = await Within(Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(
                () => addresses.Select(provider.GetAuthenticatedHttpClient).ToArray()))));

            for (int i = 0; i < addresses.Length; i++)
            {
                // For each address, every thread got the very instance the first thread got.
                Assert.All(clients, c => Assert.Same(clients[0][i], c[i]));
            }
        }

        [Fact]
        public void ErrorBodiesWithoutAnErrorObjectAreLoggedAndMapped()
        {
            // None of the bodies below has an error object; the test passes only if logging and
            // mapping them raise nothing.
            var log = LogManager.GetLogger(typeof(SignInTests));

            SolraBex.Services.ErrorHandling.ADriveService.ADriveFailure(log, "getAccountDetails", HttpStatusCode.BadRequest, "{\"RequestId\":\"r1\"}");
            SolraBex.Services.ErrorHandling.PandaService.PandaError(log, "GetAccessTokenAsync", HttpStatusCode.BadRequest, "{\"request\":{},\"requestId\":\"r1\"}");
            // A 400 from ADrive without an error object maps to Fatal.
            Assert.Equal(RequestStatus.Fatal, SolraBex.Services.ErrorHandling.ADriveService.MapStatusCode(HttpStatusCode.BadRequest, "{\"RequestId\":\"r1\"}"));
        }

        // ---- The retry handlers (ReactiveRetryHandler and its four rule sets) ----

        private static ReactiveRetryHandler Handler(string name)
        {
            // Any name other than the first three gives the S3 handler.
            var detector = new NetworkDetector();
            switch (name)
            {
                case "Panda": return new PandaRetryHandler(detector);
                case "ADrive": return new ADriveRetryHandler(detector);
                case "CDS": return new CDSRetryHandler(detector);
                default: return new S3RetryHandler(detector);
            }
        }

        [Theory]
        [InlineData("Panda", 503, 9, 408)]   // back-off on 5xx, up to 9 sends
        [InlineData("Panda", 429, 3, 408)]   // 429 is transient for Panda: 3 sends
        [InlineData("Panda", 401, 1, 401)]   // fatal: returned at once
        [InlineData("ADrive", 429, 9, 408)]  // 429 backs off for ADrive
        [InlineData("ADrive", 403, 3, 408)]  // nothing is fatal for ADrive
        [InlineData("CDS", 500, 1, 408)]     // one back-off send only
        [InlineData("CDS", 404, 1, 404)]     // 4xx are fatal for CDS
        [InlineData("CDS", 408, 3, 408)]     // a timeout is transient
        [InlineData("S3", 404, 1, 408)]      // one transient send only
        [InlineData("S3", 500, 9, 408)]
        public async Task RetryHandlerSendsAsItsRulesSayThenGivesUp(string handler, int status, int sends, int final)
        {
            // Counted with Interlocked because sends may run on different threads.
            int sent = 0;
            var response = await Within(Handler(handler).SendWithRetryAsync(() =>
            {
                Interlocked.Increment(ref sent);
                // Every send answers with the same status, so only the handler's rules decide how
                // often it sends.
                return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status));
            }, CancellationToken.None));

            // For example, Panda with 503 sends nine times in all, then gives up.
            Assert.Equal(sends, sent);
            // A handler that gives up after retrying returns 408; a fatal status is returned as it
            // came.
            Assert.Equal(final, (int)response.StatusCode);
        }

        [Fact]
        public async Task TransientFailureIsRetriedUntilItSucceeds()
        {
            // For Panda, 404 is retried as transient and 502 with back-off, then 200 ends the
            // loop.
            var statuses = new Queue<HttpStatusCode>(new[] { HttpStatusCode.NotFound, HttpStatusCode.BadGateway, HttpStatusCode.OK });

            var response = await Within(Handler("Panda").SendWithRetryAsync(
                () => Task.FromResult(new HttpResponseMessage(statuses.Dequeue())), CancellationToken.None));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // An empty queue proves exactly three sends, with no send after the success.
            Assert.Empty(statuses);
        }

        [Fact]
        public async Task ExceptionsCountAsTransientAndCancellationCancelsTheCaller()
        {
            int sent = 0;
            var handler = Handler("Panda");

            var response = await Within(handler.SendWithRetryAsync(() =>
            {
                Interlocked.Increment(ref sent);
                throw new InvalidOperationException("no answer");
            }, CancellationToken.None));
            // A thrown exception counts as a transient failure: three sends, then the same 408 as
            // giving up on a status.
            Assert.Equal(3, sent);
            Assert.Equal(HttpStatusCode.RequestTimeout, response.StatusCode);

            // An OperationCanceledException from the send is passed to the caller instead of being
            // retried, even with CancellationToken.None.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Within(handler.SendWithRetryAsync(
                () => { throw new OperationCanceledException(); }, CancellationToken.None)));
        }

        [Fact]
        public async Task BackOffDoublesFromMinDelayUpToMaxDelay()
        {
            // Holds the elapsed time of each send; the test compares the gaps between consecutive
            // sends.
            var times = new List<long>();
            var clock = Stopwatch.StartNew();

            await Within(Handler("Panda").SendWithRetryAsync(() =>
            {
                times.Add(clock.ElapsedMilliseconds);
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError));
            }, CancellationToken.None));

            // Before sends 2 to 9: 10, 20, 40 ms, then capped at 40 ms.
            var expected = new[] { 10, 20, 40, 40, 40, 40, 40, 40 };
            // A 500 gives nine sends (the Theory's Panda 503 row), so there are eight gaps.
            Assert.Equal(expected.Length + 1, times.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                // Two ms below allows for timer rounding; a full second above allows for slow
                // machines.
                Assert.InRange(times[i + 1] - times[i], expected[i] - 2, expected[i] + 1000);
            }
        }
    }
}
