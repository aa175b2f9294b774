/*
 * Starts and stops the desktop client and connects its services, windows and view models. Start
 * first checks for a pending update and records launch metrics. It then loads the registry and
 * file-backed configuration and starts the periodic jobs: config download, metric uploads, update
 * download and kill-switch polling. After that it builds the authentication and storage services
 * and drives the login, optional promotion and main-window sequence through Rx subscriptions. A
 * shared AsyncSubject (_halt) and a shared CancellationTokenSource are handed to windows, view
 * models and services, so HaltApp can end them together. Stop and sign-out undo the registry,
 * interval and restart registrations.
 */
namespace SolraBex
{
    using SolraBex.Configuration;
    using SolraBex.Configuration.Items;
    using SolraBex.Configuration.Sources;
    using SolraBex.Diagnostics;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Logging.Metrics;
    using SolraBex.Diagnostics.Metrics;
    using SolraBex.Models;
    using SolraBex.Models.Impl;
    using SolraBex.Services;
    using SolraBex.Services.Account;
    using SolraBex.Services.Authentication;
    using SolraBex.Services.Authentication.Panda;
    using SolraBex.Services.Backoff;
    using SolraBex.Services.CDS;
    using SolraBex.Services.Storage.CDS;
    using SolraBex.Translations;
    using SolraBex.Utility;
    using SolraBex.UXModels.Main;
    using SolraBex.UXModels.Transfer;
    using SolraBex.ViewModels;
    using SolraBex.ViewModels.Promotions;
    using SolraBex.ViewModels.Transfer;
    using SolraBex.Views;
    using SolraBex.Views.Main;
    using SolraBex.Views.Promotions;
    using Microsoft.Win32;
    using Microsoft.WindowsAPICodePack.ApplicationServices;
    using Platform;
    using Platform.Diagnostics;
    using Platform.Storage;
    using Platform.Utility;
    using ReactiveUI;
    using ReactiveUI.Legacy;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    public class CloudDriveApplication
    {
        /// <summary>
        /// Control coordination of CloudDrive application.
        /// </summary>
        public CloudDriveApplication(CancellationTokenSource cancellationTokenSource)
        {
           // The token source is shared with the login model, storage service, promotion view
           // model and endpoint refresh; HaltApp cancels it to stop them all at once.
           _cancellationTokenSource = Require.IsNotNull(cancellationTokenSource, nameof(cancellationTokenSource));
            // An AsyncSubject holds only its last value and delivers it once it completes,
            // including to subscribers that arrive later, so every consumer given _halt sees the
            // halt signal whenever it subscribes.
            _halt = new AsyncSubject<Unit>();
        }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// Displays rest of AC application and logs login events on successful login from the login page
        /// </summary>
        public void LoggedInAction(bool hideWindow = false)
        {
            // Runs after login and after the promotion flow; it starts account metric fetching and
            // makes the main window Application.Current.MainWindow, which the update and
            // kill-switch message boxes later use as their owner.
            _acctVM.StartFetchAccountMetrics();
            _mainWindow.OnLoginComplete(hideWindow);
            Application.Current.MainWindow = _mainWindow;
        }

        public void LogStartupMetrics()
        {
            // Several paths call this (login window shown, login success, promotion launched,
            // login abandoned), and the flag makes only the first call record anything.
            if (_isStartupTimeCalculated)
            {
                return;
            }

            MetricTemplate startup = new MetricTemplate.Builder { Level = Level.Info, Name = "Start" }.Build();
            // Uptime is measured from the OS process start, not from Start; for example, a process
            // started 2.5 s ago logs StartupTime 2500.
            TimeSpan processUptime = DateTime.Now - Process.GetCurrentProcess().StartTime;
            _log.HealthMetric(startup, new Dictionary<string, object> { { "Started", 1 }, { "StartupTime", (int)processUptime.TotalMilliseconds } });
            _isStartupTimeCalculated = true;
            // Closes the AppLaunched metric with the token that Start stored in _appStartUTC.
            BusinessMetrics.Stop(BusinessMetricEventName.AppLaunched, this._appStartUTC, BusinessMetricStatus.Complete);
        }

        public bool Start(AppLaunchMethod method)
        {
            // A non-null result means an update run took over, so Start returns false before any
            // configuration, windows or intervals exist, and IsStarted stays false.
            if (AutoUpdater.CheckForAndRunUpdate() != null)
            {
                return false;
            }

            this._appStartUTC = BusinessMetrics.Start(BusinessMetricEventName.AppLaunched, method.ToString());

            // CheckLaunchStatus is called before StartSession, so the crash or clean launch event
            // is recorded first.
            CheckLaunchStatus();
            BusinessMetrics.StartSession();

            MetricTemplate commitId = new MetricTemplate.Builder { Level = Level.Info, Name = "CommitId" }.Build();
            _log.HealthMetric(commitId, new Dictionary<string, object> { { Platform.Environment.CommitId, 1 } });

            if (Platform.Environment.IsFirstInstall)
            {
                BusinessMetrics.Fire(BusinessMetricEventName.FirstInstall);
                MetricTemplate install = new MetricTemplate.Builder { Level = Level.Info, Name = "Install" }.Build();
                _log.HealthMetric(install, new Dictionary<string, object> { { BusinessMetricEventName.FirstInstall.ToString(), 1 } });
            }

            RegisterApplicationRecoveryAndRestart();

            // Registers the configuration sources with ConfigurableManager before the locale and
            // connection-limit values below are read.
            InitializeConfiguration();
            this.ConfigureLocale();

            // Set up .net connection limits
            ServicePointManager.DefaultConnectionLimit = ServicePointManagerConnLimit.Value;

            // One NetworkDetector instance is passed to the HTTP provider, retry handlers, storage
            // service, login model and both transfer view models.
            _networkDetector = new NetworkDetector();
            PowerModeChangeEventListener powerModeChangeEventListener = new PowerModeChangeEventListener();
            HttpClientProvider httpClient = new HttpClientProvider(_networkDetector);
            CrashReporter.SubmitAnyPendingCrashReports(System.Environment.ExpandEnvironmentVariables("%AmazonCloudAppData%"), httpClient);
            // The intervals start here, before any view model exists; this is why HaltApp
            // null-checks the transfer view models.
            this.StartIntervals(httpClient);

            RetryHandler pandaRetryHandler = new PandaRetryHandler(_networkDetector);
            PandaService pandaService = new HttpPandaService(httpClient, pandaRetryHandler);
            PandaAuthenticationService panda = new PandaAuthenticationService(pandaService);

            // create simple command factory for opening external links
            LinkCommandFactory linkCommandFactory = new LinkCommandFactory(UserLinks.LinkFormats, link => Process.Start(link), link => Process.Start("IExplore.exe", link));

            // Both the storage service and the account service below send their requests through
            // this authenticated provider, which wraps the plain HTTP provider with the
            // authentication service.
            AuthenticatedClientProvider pandaAuthenticatedHttpProvider = new PandaAuthenticatedHttpClientProvider(httpClient, panda);
            CDSAuthentication cdsAuthentication = new CDSAuthentication(panda);
            CDSStorageService cdsStorageService = new CDSStorageService(cdsAuthentication, pandaAuthenticatedHttpProvider, _cancellationTokenSource.Token, _networkDetector);

            LoginModel loginModel = new LoginModel.Builder
                                                    {
                                                        LoginService = panda,
                                                        ProtectedConfig = _protectedSource,
                                                        UnprotectedConfig = _unprotectedSource,
                                                        TokenSource = _cancellationTokenSource,
                                                        Detector = _networkDetector,
                                                        AccountService = cdsStorageService.Service
                                                    }.Build();
            LoginViewModel loginVM = new LoginViewModel(loginModel, linkCommandFactory);
            LoginWindow loginWindow = new LoginWindow(loginVM, _halt);

            // The login window is shown only when the model reports no existing login; it is also
            // made the main window, which gives window-related commands a valid owner.
            if (!loginModel.IsLoggedIn)
            {
                // set the login window as the main window, for use of window-related commands and display center as testing puts this object in a weird place
                Application.Current.MainWindow = loginWindow;

                loginWindow.Show();
                this.LogStartupMetrics();
            }

            RetryHandler adriveRetryHandler = new ADriveRetryHandler(_networkDetector);
            ADriveAccountService adriveAccountService = new HttpADriveAccountService(pandaAuthenticatedHttpProvider, adriveRetryHandler, cdsStorageService.Service);
            ADriveConfigurationSource adriveConfigSource = new ADriveConfigurationSource("ADrive", adriveAccountService, _unprotectedSource);
            // The account-backed configuration source is added after the login UI is created, and
            // its endpoint refresh goes onto the same interval scheduler as the jobs started in
            // StartIntervals.
            ConfigurableManager.AddSource(adriveConfigSource);
            adriveConfigSource.CheckCustomerId(_cancellationTokenSource.Token);
            this._intervals.Register(ADriveConfiguration.EndpointRefreshInterval, async () => await adriveConfigSource.RefreshEndpointAsync(_cancellationTokenSource.Token), true);
            QuotaHandler quotaHandler = new QuotaHandler();
            _acctVM = new SolraBex.ViewModels.Transfer.AccountViewModel(cdsStorageService, _halt, quotaHandler);
            _bannerViewModel = new BannerViewModel(_acctVM, linkCommandFactory);

            DownloadQueueModel downloadQueueModel = new DownloadQueueModel(cdsStorageService, _networkDetector);
            _downloadVM = new DownloadViewModel(downloadQueueModel, cdsStorageService, _halt, _networkDetector, powerModeChangeEventListener, this._acctVM);

            UploadQueueModel uploadQueueModel = new UploadQueueModel(_networkDetector);
            _uploadVM = new UploadViewModel(uploadQueueModel, cdsStorageService, _halt, _networkDetector, powerModeChangeEventListener, this._acctVM);

            MainWindowViewModel mainVM = new MainWindowViewModel(loginVM, _downloadVM, _uploadVM, linkCommandFactory, _halt);
                _mainWindow = new SambaWindow(mainVM, _downloadVM, _uploadVM, _acctVM, _bannerViewModel, _halt);

            // The closures below capture this flag. It is set when the promotion completes, so
            // that a later Closed state shows the already prepared main window and does not run
            // LoggedInAction a second time.
            bool loggedInActionPerformed = false;

            // Execute Once Logged In and Email is Verified
            IObservable<LoginResult> loginAndEmailVerified =
                    from loginResult in
                        loginVM.LoginRequestCompleted.Where(x => x == LoginResult.Success)
                    select loginResult;

            // The sign-in result arrives on a pool thread; the windows are handled on the UI thread.
            loginAndEmailVerified.ObserveOn(RxApp.MainThreadScheduler).Subscribe(
                async (nopParam) =>
                {
                    // If the campaign call is cancelled, the response stays null and the user goes
                    // directly to the main window.
                    CDSResponse<CDSCampaignResponse> response = null;

                    try
                    {
                        response = await cdsStorageService.GetCampaignAsync();
                    }
                    catch (TaskCanceledException) { }

                    // The promotion window is skipped for a missing response, missing content, a
                    // non-success status or a blank splash id; a splashId of "   " counts as no
                    // campaign.
                    if (response == null || response.Content == null || response.Status != RequestStatus.Success || String.IsNullOrWhiteSpace(response.Content.splashId))
                    {
                        this.LoggedInAction();
                        this.LogStartupMetrics();
                    }
                    else
                    {
                        BusinessMetrics.Fire(BusinessMetricEventName.CustomerSawPricingChange);

                        PromotionsViewModel promotionsVM = null;

                        try
                        {
                            // If the promotion view model cannot be built, the user goes straight
                            // to the main window; promotionsVM stays null, so the view code below
                            // is skipped.
                            promotionsVM = new PromotionsViewModel(response.Content.url, panda, UserInfo.AuthCountry, _cancellationTokenSource.Token);
                        }
                        catch (Exception)
                        {
                            this.LoggedInAction();
                            this.LogStartupMetrics();
                        }

                        if (null != promotionsVM)
                        {
                            PromotionsView promotionsView = new PromotionsView(promotionsVM);
                            promotionsView.Show();

                            // The promotion view becomes the main window while it is open, until
                            // LoggedInAction hands that role to the main window.
                            Application.Current.MainWindow = promotionsView;

                            System.Diagnostics.Stopwatch spinnerTime = System.Diagnostics.Stopwatch.StartNew();

                            // A Closing event while the state is not yet Closed means the user
                            // closed the window directly; the code-driven Close below happens only
                            // after the state is Closed, so it does not trigger this branch.
                            promotionsView.Closing += (s, e) =>
                            {
                                if (promotionsVM.PromotionState != PromotionsViewModel.PromotionStates.Closed)
                                {
                                    BusinessMetrics.Fire(BusinessMetricEventName.CustomerManuallyClosedPricingWindow);
                                    this.LoggedInAction();
                                }
                            };
                            // This subscription is not moved to the UI thread; it records once how
                            // long it took from showing the view to the Launched state, and it
                            // also counts as startup completion.
                            promotionsVM.WhenAnyValue(x => x.PromotionState).Where(x => x == PromotionsViewModel.PromotionStates.Launched).Subscribe((promotionState) =>
                            {
                                spinnerTime.Stop();
                                this.LogStartupMetrics();
                                MetricTemplate metric = new MetricTemplate.Builder { Level = Level.Info, Name = "Splash" }.Build();
                                _log.HealthMetric(
                                    metric,
                                    new Dictionary<Splash, object>
                                    {
                                        { Splash.SpinnerTime, spinnerTime.ElapsedMilliseconds }
                                    });
                            });

                            promotionsVM.WhenAnyValue(x => x.PromotionState).ObserveOn(RxApp.MainThreadScheduler).Subscribe((promotionState) =>
                            {
                                // On Complete, the main window is prepared but hidden and the flag
                                // is set; the matching Show happens later, when the state becomes
                                // Closed.
                                if (promotionState == PromotionsViewModel.PromotionStates.Complete)
                                {
                                    this.LoggedInAction(hideWindow: true);
                                    loggedInActionPerformed = true;
                                }
                                else if (promotionState == PromotionsViewModel.PromotionStates.Closed)
                                {
                                    if (!loggedInActionPerformed)
                                    {
                                        // NOTE: This means the user closed the window
                                        this.LoggedInAction();
                                    }
                                    else
                                    {
                                        // NOTE: This is when we decide to show the main window.
                                        _mainWindow.Show();
                                    }

                                    // By this point the state is Closed, so the Closing handler
                                    // above does nothing for this call.
                                    promotionsView.Close();
                                }
                            });
                        }
                    }
                });

            // Execute Once Login is Abandoned
            IObservable<IObservedChange<LoginModel, bool>> loginAbandoned =
                from change in
                    loginModel.PersistentLoginCompleted
                where change.Value == false
                select change;

            // A persistent login that reports false brings the login window back and hides the
            // main window on the UI thread.
            loginAbandoned.ObserveOn(RxApp.MainThreadScheduler).Subscribe(
                (change) =>
                {
                    loginWindow.Show();
                    _mainWindow.Hide();
                    this.LogStartupMetrics();
                });

            // The cancel-transfers prompt runs on the UI thread through the main-thread scheduler;
            // its result decides whether sign-out goes ahead.
            mainVM.SignOutCommand.RegisterAsyncFunction(nopParam => MessageBoxHelpers.CancelUploadDownloads(this._downloadVM.State, this._uploadVM.State, CancelUploadDownloadsMsgTypes.SignOut), RxApp.MainThreadScheduler)
                .Subscribe((MessageBoxResult result) =>
                {
                    // Yes and None both go ahead with sign-out; any other result leaves the
                    // session and transfers unchanged.
                    if (result == MessageBoxResult.Yes || result == MessageBoxResult.None)
                    {
                        // Only paused or running transfers are cancelled; idle queues are left
                        // alone.
                        if (_downloadVM.State == TransferState.Paused || _downloadVM.State == TransferState.Running)
                        {
                            _downloadVM.Cancel.Execute(null);
                        }

                        if (_uploadVM.State == TransferState.Paused || _uploadVM.State == TransferState.Running)
                        {
                            _uploadVM.Cancel.Execute(null);
                        }

                        // The stored UserInfo subtree is removed before the restart, so the new
                        // process finds no saved user data. The key opened for the check is closed
                        // again before the delete.
                        RegistryKey userInfoKey = _rootKey.OpenSubKey(typeof(UserInfo).Name);
                        if (userInfoKey != null)
                        {
                            userInfoKey.Dispose();
                            _rootKey.DeleteSubKeyTree(typeof(UserInfo).Name);
                        }

                        // Restarts the process with a sign-out marker; the deleted registry
                        // subtree means the new process starts without the old user's saved data.
                        RestartApplication();
                    }
                });

            // IsStarted is set only after all wiring is done; Stop uses it to decide whether the
            // registry key and intervals need releasing.
            IsStarted = true;

            // Asset cleanup runs last, so a failure there only logs and does not affect the
            // returned result.
            CleanAssets();
            return IsStarted;
        }

        public void Stop()
        {
            // The registry key, intervals and session are released only after a completed Start;
            // restart and recovery deregistration always runs.
            if (this.IsStarted == true)
            {
                this._rootKey.Dispose();
                this.IsStarted = false;
                this._intervals.Stop();

                BusinessMetrics.StopSession();
            }

            UnregisterApplicationRecoveryAndRestart();
        }

        /// <summary>
        /// Marker file checked at launch to tell a launch after a crash from a clean launch.
        /// </summary>
        public static readonly ConfigurablePath CrashOccuredFile = new ConfigurablePath(() => CrashOccuredFile, @"%AmazonCloudAppData%\.crashOccurred");

        [ConfigurableOptions(ConfigurableOption.Settable | ConfigurableOption.Optional)]
        public static readonly Configurable<int> ServicePointManagerConnLimit = new Configurable<int>(() => ServicePointManagerConnLimit, 6);

        public static readonly LogEventTemplate AppHalted = new LogEventTemplate.Builder { Level = Level.Info, Name = "AppHalted" }.Build();
        private static readonly Logger _log = LogManager.GetLogger(typeof(CloudDriveApplication));
        public static readonly LogEventTemplate AssetCleaningFailure = new LogEventTemplate.Builder { Level = Level.Warn, Name = "AssetCleaningFailure" }.Build();
        public static readonly LogEventTemplate DeleteFailure = new LogEventTemplate.Builder { Level = Level.Warn, Name = "DeleteFailure", Message = "Source: '{0}', Data: '{1}'" }.Build();
        /// <summary>
        /// Updated on each kill-switch poll with the latest result.
        /// </summary>
        public static bool IsAppKilled = false;
        private static void CheckLaunchStatus()
        {
            // The marker file records that a crash happened. Deleting it makes the next launch
            // report LaunchClean unless another crash writes it again.
            var path = CrashOccuredFile.ValueAsPath;
            if (File.Exists(path))
            {
                BusinessMetrics.Fire(BusinessMetricEventName.LaunchAfterCrash);

                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    // If the delete fails, the marker file stays, so the next launch reports a
                    // crash again.
                    _log.Event(DeleteFailure, e, "CheckLaunchStatus", path);
                }
            }
            else
            {
                BusinessMetrics.Fire(BusinessMetricEventName.LaunchClean);
            }
        }

        private static void CleanAssets()
        {
            try
            {
                var appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string appDirectory = Path.GetDirectoryName(appPath);
                var assetsPath = Path.Combine(appDirectory, "Assets");
                // Every file directly under the Assets folder next to the executing assembly is
                // deleted unless its name ends with "ico".
                foreach (string file in Directory.EnumerateFiles(assetsPath).Where((file) => !file.EndsWith("ico")))
                {
                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing Assets folder, is logged, and the remaining
                // files are left in place.
                _log.Event(AssetCleaningFailure, e);
            }
        }

        private static void RestartApplication()
        {
            // The first element is the executable path, so only the elements after it are passed
            // on.
            String[] args = System.Environment.GetCommandLineArgs();

            // The capacity assumes about 16 characters per passed argument; the builder grows if
            // more are needed.
            StringBuilder builder = new StringBuilder((args.Length - 1) * 16);

            // Each argument except the last is quoted and followed by a space; for args
            // ["app.exe", "a", "b"] this loop adds "\"a\" " and the block below adds "\"b\"".
            for (int i = 1; i < args.Length - 1; i++)
            {
                builder.Append('"');
                builder.Append(args[i]);
                builder.Append("\" ");
            }

            // The last argument is quoted without a trailing space; with no arguments beyond the
            // executable, the builder stays empty.
            if (args.Length > 1)
            {
                builder.Append('"');
                builder.Append(args[args.Length - 1]);
                builder.Append('"');
            }

            Process currentProcess = Process.GetCurrentProcess();

            ProcessStartInfo processInfo = currentProcess.StartInfo;

            processInfo.FileName = System.Windows.Forms.Application.ExecutablePath;
            // The restarted process gets "signout|" followed by this process id, for example
            // "signout|4242", then the original arguments.
            processInfo.Arguments = String.Concat("signout|", currentProcess.Id, " ", builder);

            try
            {
                // The new process starts first, then the WPF application shuts down, and the old
                // process waits up to 1000 ms to exit.
                Process.Start(processInfo);
                Application.Current.Shutdown();
                currentProcess.WaitForExit(1000);
            }
            catch (ArgumentException)
            {
                // Should not happen because we're sure a path to a valid 
                // executable exists for 'processInfo.FileName'. Assuming 
                // that the protected directory is only writeable by root
                // maybe the system somehow ended up in an invalid state?
            }
        }

        private void ConfigureLocale()
        {
            // The UI culture selects the translated strings and the culture selects number and
            // date formats; both values come from configuration, so this needs
            // InitializeConfiguration first.
            Thread.CurrentThread.CurrentUICulture = LocaleConfiguration.Language.Value;
            Thread.CurrentThread.CurrentCulture = LocaleConfiguration.Formats.Value;
        }

        private void HaltApp()
        {
            // The value is pushed before completion, so the AsyncSubject replays Unit to current
            // and later subscribers; completing it a second time has no further effect.
            this._halt.OnNext(Unit.Default);
            this._halt.OnCompleted();
            this._intervals.Stop();
            // Cancelling the shared token stops the storage, login and promotion work that was
            // given that token.
            this._cancellationTokenSource.Cancel();

            // The view models are null if a halt comes from an interval before Start has created
            // them.
            if (this._downloadVM != null)
            {
                this._downloadVM.CancelTransfer();
            }

            if (this._uploadVM != null)
            {
                this._uploadVM.CancelTransfer();
            }
        }

        private void InitializeConfiguration()
        {
            // The application registry key opened here backs both data stores; it is kept in
            // _rootKey for sign-out deletion and released in Stop.
            _rootKey = Platform.Environment.OpenApplicationKey(Platform.Environment.DataStoreRootPath);
            var unProtectedDataStore = new UnprotectedDataStore(_rootKey);
            _unprotectedSource = new DataStoreConfigurationSource("UnprotectedConfig", unProtectedDataStore);
            var protectedDataStore = new ProtectedDataStore(_rootKey);
            _protectedSource = new DataStoreConfigurationSource("ProtectedConfig", protectedDataStore);

            var watcher = Platform.Storage.FileSystemWatcher.GetWatcher(S3Configuration.LocalPath.ValueAsPath);
            // The JSON watcher source reads the downloaded config file at
            // S3Configuration.LocalPath and is tied to _halt as its terminator.
            var s3DataStoreWatcher = new JsonFileWatcherConfigurationSource.Builder
                {
                    FsEvents = watcher,
                    InitialConfigPath = S3Configuration.LocalPath,
                    Name = typeof(S3Configuration).Name,
                    Options = ConfigurableOption.Settable,
                    Terminator = _halt
                }.Build();

            var configLocation = Path.GetDirectoryName(S3Configuration.LocalPath.ValueAsPath);
            if (Directory.Exists(configLocation))
            {
                // Every other .json file in the config directory is deleted; for example, with
                // a.json and b.json where b.json is the configured path, only a.json is removed.
                var configFiles = Directory.GetFiles(configLocation, "*.json");
                foreach (var file in configFiles)
                {
                    if (file != S3Configuration.LocalPath.ValueAsPath)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException e)
                        {
                            // Only IOException is caught and logged; any other exception from the
                            // delete escapes InitializeConfiguration and therefore Start.
                            _log.Event(DeleteFailure, e, file, String.Empty);
                        }
                    }
                }
            }

            // All three sources are registered with ConfigurableManager in this order: file
            // watcher, unprotected store, protected store.
            ConfigurableManager.AddSource(s3DataStoreWatcher);
            ConfigurableManager.AddSource(_unprotectedSource);
            ConfigurableManager.AddSource(_protectedSource);
        }

        private int PerformRecovery(object parameter)
        {
            try
            {
                // Recovery does no work of its own: it reports that recovery is in progress and
                // finished; if either call throws, it reports the recovery as failed.
                ApplicationRestartRecoveryManager.ApplicationRecoveryInProgress();
                ApplicationRestartRecoveryManager.ApplicationRecoveryFinished(true);
            }
            catch
            {
                ApplicationRestartRecoveryManager.ApplicationRecoveryFinished(false);
            }
            return 0;
        }

        private void RegisterApplicationRecoveryAndRestart()
        {
            // Restart and recovery registration is skipped on systems older than the Vista check;
            // UnregisterApplicationRecoveryAndRestart uses the same check.
            if (!MS.WindowsAPICodePack.Internal.CoreHelpers.RunningOnVista)
            {
                return;
            }

            // Restarts after a crash or hang get empty arguments and no restrictions;
            // PerformRecovery is the registered recovery callback.
            RestartSettings restartSettings = new RestartSettings(arguments: string.Empty, restrictions: RestartRestrictions.None);
            ApplicationRestartRecoveryManager.RegisterForApplicationRestart(restartSettings);
            ApplicationRestartRecoveryManager.RegisterForApplicationRecovery(new RecoverySettings(new RecoveryData(PerformRecovery, null), 0));
        }

        private void StartIntervals(ClientProvider transport)
        {
            // The scheduler is created here and started at the end of this method; Start later
            // adds the endpoint refresh job to it.
            this._intervals = new IntervalScheduler();

            // The remote configuration file is downloaded on its interval only when downloading is
            // enabled in configuration; the watcher source set up in InitializeConfiguration reads
            // the file it writes.
            if (S3Configuration.IsDownloadEnabled.Value == true)
            {
                var s3ConfigDownloader = new FileDownloader.Builder
                    {
                        BaseAddress = S3Configuration.BaseAddress,
                        RequestUri = S3Configuration.RelativeUri,
                        LocalPath = S3Configuration.LocalPath,
                        Transport = transport
                    }.Build();

                this._intervals.Register(S3Configuration.Interval, async () => await s3ConfigDownloader.DownloadAsync(CancellationToken.None), true);
            }

            // Health and business metric uploads each run on their own configured interval over
            // the same transport.
            var healthMetricUploader = new DETMetricUploader(transport);
            this._intervals.Register(HealthMetricsConfiguration.UploadInterval, () => healthMetricUploader.UploadLogs(), true);

            var businessMetricUploader = new ForesterUploader(transport);
            this._intervals.Register(BusinessMetricsConfiguration.Interval, () => businessMetricUploader.UploadLogs(), false);

            var updateDownloader = new FileDownloader.Builder
                {
                    BaseAddress = AutoUpgradeUtility.DownloadBaseUri,
                    RequestUri = AutoUpgradeUtility.DownloadRelativeUri,
                    LocalPath = AutoUpdater.UpdateExePath,
                    Transport = transport
                }.Build();

            this._intervals.Register(AutoUpgradeUtility.Interval, async () =>
            {
                // A failed download is reported through the callback, which writes exception
                // files; the method returns true only when an update was downloaded.
                if (await AutoUpgradeUtility.DownloadUpdateAsync(updateDownloader, (Exception e) => CloudDriveProcess.WriteExceptionFiles(e, "Auto Update Download Failed")))
                {
                    // Only a forced update halts the app and restarts it; a non-forced download is
                    // left in UpdateExePath for the updater check at the next Start.
                    if (AutoUpgradeUtility.IsForcedUpdate.Value)
                    {
                        // The halt runs before the dialog, so transfers and timers stop while the
                        // user reads the message.
                        this.HaltApp();

                        // need to wait on this to complete
                        await Application.Current.Dispatcher.BeginInvoke(new Action(
                            () =>
                            {
                                // The dialog is created on the UI thread and owned by the current
                                // main window; the awaited dispatcher call keeps this job running
                                // until the user confirms.
                                MessageBox.Show(
                                    Application.Current.MainWindow,
                                    Translate.cloud_drive_desktop_update_downloader_1,
                                    Translate.cloud_drive_desktop_update_downloader_2,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation,
                                    MessageBoxResult.OK);

                                // WinForms Restart launches a new instance, and Exit ends this
                                // process immediately.
                                System.Windows.Forms.Application.Restart();
                                System.Environment.Exit(0);
                            }));
                    }
                }
            }, true);

            this._intervals.Register(
                KillSwitchConfiguration.Interval,
                async () =>
                {
                    // Each poll overwrites IsAppKilled; a false result just lets the app keep
                    // running.
                    bool isKilled = await KillSwitchConfiguration.IsKilled(transport);
                    IsAppKilled = isKilled;

                    if (isKilled)
                    {
                        // A killed app halts, shows the error on the UI thread and exits with code
                        // 0, without a restart.
                        this.HaltApp();

                        // need to wait on this to complete
                        await Application.Current.Dispatcher.BeginInvoke(new Action(
                            () =>
                            {
                                MessageBox.Show(
                                    Application.Current.MainWindow,
                                    Translate.cloud_drive_desktop_killed_1 + "\r\n\r\n" + Translate.cloud_drive_desktop_killed_2,
                                    "SolraBex",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);

                                System.Environment.Exit(0);
                            }));
                    }
                },
                true);

            this._intervals.Start();
        }

        private void UnregisterApplicationRecoveryAndRestart()
        {
            if (!MS.WindowsAPICodePack.Internal.CoreHelpers.RunningOnVista)
            {
                return;
            }

            // Removes both the restart and the recovery registration made at Start.
            ApplicationRestartRecoveryManager.UnregisterApplicationRestart();
            ApplicationRestartRecoveryManager.UnregisterApplicationRecovery();
        }

        #region Private Members

        private SolraBex.ViewModels.Transfer.AccountViewModel _acctVM;

        /// <summary>
        /// The token returned by BusinessMetrics.Start for the AppLaunched event; LogStartupMetrics
        /// passes it back to BusinessMetrics.Stop.
        /// </summary>
        private string _appStartUTC;

        private BannerViewModel _bannerViewModel;

        private CancellationTokenSource _cancellationTokenSource;

        private DownloadViewModel _downloadVM;

        /// <summary>
        /// Given to windows, view models and the config watcher; HaltApp signals and completes it
        /// once.
        /// </summary>
        private ISubject<Unit> _halt;

        private IntervalScheduler _intervals;

        /// <summary>
        /// Set on the first LogStartupMetrics call, so startup time and the AppLaunched stop are
        /// recorded at most once.
        /// </summary>
        private bool _isStartupTimeCalculated;

        private SambaWindow _mainWindow;

        private NetworkDetector _networkDetector;

        private DataStoreConfigurationSource _protectedSource;

        /// <summary>
        /// Opened in InitializeConfiguration, used to remove the UserInfo subtree on sign-out, and
        /// disposed in Stop.
        /// </summary>
        private RegistryKey _rootKey;

        private DataStoreConfigurationSource _unprotectedSource;

        private UploadViewModel _uploadVM;

        #endregion
    }
}
