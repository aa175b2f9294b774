using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using SolraBex.Configuration;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Backends;
using SolraBex.Diagnostics.Metrics;
using SolraBex.EventBus;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI;
using WinformsApplication = System.Windows.Forms.Application;
using WpfApplication = System.Windows.Application;

namespace SolraBex
{
   /// <summary>
   /// Process entry point and crash handling. The static constructor parses the command line before
   /// Main runs, so launch options are ready for RestartOnSignOut and for the WithConfig path.
   /// </summary>
   [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors" )]
   [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
   [ConfigurableOptions(ConfigurableOption.Tunable)]
   static public class CloudDriveProcess
   {
      private static class LogEvents
      {
         public static LogEventTemplate UnhandledException = new LogEventTemplate.Builder()
         {
            Name = "UnhandledException",
            Level = Level.Error
         }.Build();
      }

      public static readonly ConfigurablePath AppDataPath = new ConfigurablePath( () => AppDataPath,
         @"%LOCALAPPDATA%\SolraBex" );
      public static readonly ConfigurablePath WithConfig;

      private static CancellationTokenSource _applicationCancellationTokenSource = null;
      private static AppLaunchParams _launchParams;
      private static Logger _log;
      private static SingleProcessService _singleProcService;
      private static bool _testing = false;
      private static WpfApplication _wpfApplication;

      /// <summary>
      /// Runs before any static member is used. WithConfig needs the parsed ConfigPath, so the
      /// launch arguments must be read first.
      /// </summary>
      static CloudDriveProcess()
      {
         _launchParams = GetAppLaunchParams( Environment.GetCommandLineArgs() );
         WithConfig = new ConfigurablePath( () => WithConfig, _launchParams.ConfigPath );
      }

      [STAThread]
      public static void Main()
      {
         // This must run before this instance claims the single-process service. Otherwise a
         // "signout|<pid>" launch could not see that another instance is primary.
         RestartOnSignOut();
         // The service stays alive for the whole run, and disposing it on exit releases primary
         // status. A second launch only runs past this block when it is not primary, so it exits
         // without starting anything.
         using ( _singleProcService = new SingleProcessService() )
         {
            if ( _singleProcService.IsPrimaryProcess )
            {
               // Shutdown is explicit, so closing the last window does not end the process. Only
               // Shutdown calls in this class stop the dispatcher loop.
               _wpfApplication = new WpfApplication() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
               // ReactiveUI's WPF package is not used, so its main-thread scheduler is set to this
               // dispatcher here: ObserveOn(RxApp.MainThreadScheduler) then runs on the UI thread.
               RxApp.MainThreadScheduler = new System.Reactive.Concurrency.DispatcherScheduler( _wpfApplication.Dispatcher );
               _applicationCancellationTokenSource = new CancellationTokenSource();
               InitializeExceptionHandlers( _wpfApplication );

               // Configurables must be initialized before InitializeGlobals reads AppDataPath and
               // WithConfig.
               using ( ConfigurableManager.Initialize( true ) )
               {
                  InitializeGlobals();
                  // exportRemoteConfig with no path falls through to a normal run instead of
                  // exporting.
                  if ( _launchParams.Method == AppLaunchMethod.exportRemoteConfig && _launchParams.Paths.Count > 0 )
                  {
                     ExportRemoteConfig( _launchParams.Paths [0] );
                  }
                  else
                  {
                     RunApplication( _launchParams );
                  }
               }
            }
         }
      }

      /// <summary>
      /// Cancels the running application's token, starts a new copy of the executable, then shuts
      /// down WPF. The new copy tries to become primary while this one is still exiting.
      /// </summary>
      public static void RestartApplication()
      {
         if ( _applicationCancellationTokenSource != null
            )
         {
            _applicationCancellationTokenSource.Cancel();
         }

         // ResourceAssembly is null when no WPF application exists. In that case no new process is
         // started.
         if ( WpfApplication.ResourceAssembly != null &&
            !_testing // For integration tests, do not want to re-launch the process.  That would cause us to lose track of the test process.
            )
         {
            Process.Start( WpfApplication.ResourceAssembly.Location );
         }

         // If this was a shutdown, we still want to do our rs restart so let it run to completion.
         // Argument against restarting during a shutdown; if they're not capturing logs in the time between
         // the two restarts it will be hard to diagnose the cause.
         if ( WpfApplication.Current != null )
         {
            WpfApplication.Current.Shutdown();
         }
      }

      /// <summary>
      /// Kills the process when the shell tells us to.
      /// </summary>
      public static void RestartOnSignOut()
      {
         // A short-lived service is used only to ask whether another instance is primary. It is
         // always disposed in the finally block, so this instance can still become primary in
         // Main.
         SingleProcessService preserveSecondInstance = _singleProcService = new SingleProcessService();
         try
         {
            // Only a non-primary launch acts here, and only when its first path argument has the
            // form "signout|<pid>", for example "signout|4312".
            if ( _singleProcService.IsPrimaryProcess == false && _launchParams != null && _launchParams.Paths != null && _launchParams.Paths.Any() )
            {
               string launchParam = _launchParams.Paths.First();
               string[] splitLaunchParam = launchParam.Split( '|' );
               if ( splitLaunchParam.Length >= 2 && splitLaunchParam [0].ToLower().Equals( "signout" ) )
               {
                  string processIDstring = splitLaunchParam [1];
                  int parsedPID;
                  if ( int.TryParse( processIDstring, out parsedPID ) )
                  {
                     try
                     {
                        Process processToKill = Process.GetProcessById( parsedPID );

                        if ( !processToKill.HasExited )
                        {
                           // Waits up to 20 × 100 ms = 2 s for the target to exit on its own, then
                           // kills it and waits up to 10 s more.
                           for ( int i = 0; !processToKill.HasExited && i < 20; i++ ) // wait for 20 spins, or until the process has actually exited
                           {
                              Thread.Sleep( 100 ); // 2 seconds of waiting
                           }

                           if ( !processToKill.HasExited ) // force kill the process, if it still refuses to exit
                           {
                              processToKill.Kill();
                              processToKill.WaitForExit( 10000 ); // arbitrary amount of time to wait for a process to die. (in milliseconds)
                           }
                        }
                     }
                     // GetProcessById throws ArgumentException when the signed-out process has
                     // already exited, which leaves nothing to wait for.
                     catch ( ArgumentException e )
                     {
                        _log?.Event( LogEvents.UnhandledException, e );
                     }
                     catch ( Win32Exception e )
                     {
                        _log?.Event( LogEvents.UnhandledException, e );
                     }
                     catch ( InvalidOperationException e )
                     {
                        _log?.Event( LogEvents.UnhandledException, e );
                     }
                  }
               }
            }
         }
         finally
         {
            if ( preserveSecondInstance != null )
            {
               preserveSecondInstance.Dispose();
            }
         }
      }

      /// <summary>
      /// Writes the exception to a file, which the user will be prompted to send to CloudDrive Support the next time the app is run.
      /// </summary>
      /// <param name="e">The unhandled exception</param>
      /// <param name="title">If you include <paramref name="e"/>, the title/description of what the exception indicates failed</param>
      public static void WriteExceptionFiles( Exception e, string title )
      {
         // A null exception only writes a debug warning; no files are written.
         if ( e == null )
         {
            Debug.WriteLine( "WARNING: Attempt to log a NULL exception." );
            return;
         }
         title = title ?? "Title Not Set";

         List<Exception> exceptionList = new List<Exception>();
         // A flattened aggregate with exactly one inner exception is reported as that inner
         // exception. With several inner exceptions, e stays the flattened aggregate for the
         // .crashdata header, while every inner exception goes into the message body.
         if ( e is AggregateException )
         {
            // AggregateExceptions can be deeply nested, flatten this to reduce clutter in the exception log
            AggregateException aggEx = ( AggregateException )e;
            e = aggEx = aggEx.Flatten();
            if ( aggEx.InnerExceptions != null )
            {
               if ( aggEx.InnerExceptions.Count == 1 )
               {
                  e = aggEx.InnerExceptions.Single();
                  exceptionList.Add( e );
               }
               else
               {
                  exceptionList.AddRange( aggEx.InnerExceptions );
               }
            }
         }
         else
         {
            exceptionList.Add( e );
         }
         if ( _log != null )
         {
            exceptionList.ForEach( currentExc => _log.Event( LogEvents.UnhandledException, currentExc ) );
         }

         try
         {
            string failFastExceptionString = BuildFailFastMessage( title, exceptionList );

            // Suspends the UI thread when the crash happens on another thread, so the dispatcher
            // does not keep running while the dump is taken.
            if ( WpfApplication.Current != null && WpfApplication.Current.Dispatcher != null &&
               WpfApplication.Current.Dispatcher.Thread != null && WpfApplication.Current.Dispatcher.Thread != Thread.CurrentThread )
            {
               WpfApplication.Current.Dispatcher.Thread.Suspend();
            }

            // InitializeGlobals sets this variable. Before that point the directory falls back to
            // %LOCALAPPDATA%\SolraBex.
            string dataDir = Environment.GetEnvironmentVariable( "AmazonCloudAppData" );
            if ( dataDir == null )
            {
               // We can't use our configurable because it may not have been initialized at the time we reach this crash code.
               dataDir = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "SolraBex" );
            }
            if ( !Directory.Exists( dataDir ) )
            {
               Directory.CreateDirectory( dataDir );
            }

            // get vars needed to dump a minidump of the current process
            string minidumpFileName = dataDir + @"\appcrash_" + DateTime.UtcNow.ToString( "yyyy-MM-dd_HH.mm.ss" ) + ".dmp";
            // Exception pointers are only present while an exception is being dispatched.
            // Otherwise a zero pointer is passed.
            IntPtr exceptionPtrs = Marshal.GetExceptionPointers();
            NativeMethods.CreateMiniDump( minidumpFileName, exceptionPtrs );

            // Copy crash data to a file to read in next time the the user opens the app
            using ( StreamWriter writer = new StreamWriter( minidumpFileName + ".crashdata" ) )
            {
               string processName = Process.GetCurrentProcess().ProcessName;
               // The first line is a format number. The lines are written in a fixed order, so a
               // reader of .crashdata depends on this order.
               writer.WriteLine( 2 );
               writer.WriteLine( processName );
               writer.WriteLine( ClientInfo.Version.Value );
               writer.WriteLine( DateTimeOffset.UtcNow.ToString( "s", CultureInfo.InvariantCulture ) );
               writer.WriteLine( e.GetType() );
               writer.WriteLine( e.HResult.ToString( "X" ) );
               writer.WriteLine( e.Source );
               writer.WriteLine( e.TargetSite );
               writer.WriteLine( failFastExceptionString );
            }
            // tell the app that it started with a crash (to prompt the user to send us the content of the crash)
            File.Create( CloudDriveApplication.CrashOccuredFile.ValueAsPath ).Dispose();
         }
         catch ( Exception dumpException )
         {
            _log?.Event( LogEvents.UnhandledException, dumpException );
         }
      }

      /// <summary>
      /// Layout: the title, a blank gap, each exception's ToString() separated by "!---!" between
      /// blank gaps, then a trailing gap.
      /// </summary>
      private static string BuildFailFastMessage( string title, IEnumerable<Exception> exceptions )
      {
         string breaker = Environment.NewLine + Environment.NewLine;
         StringBuilder failFastMessageBuilder = new StringBuilder();

         failFastMessageBuilder.Append( title );
         failFastMessageBuilder.AppendLine( breaker );

         IEnumerable<string> exceptionStrings = exceptions.Select( ex => ex.ToString() );
         failFastMessageBuilder.AppendLine( string.Join( breaker + "!---!" + breaker, exceptionStrings ) );
         failFastMessageBuilder.AppendLine( breaker );

         return failFastMessageBuilder.ToString();
      }

      /// <summary>
      /// Writes only configurables marked Normal, from the executing assembly and every assembly it
      /// references, to the given path. The header lines explain the remote-config workflow.
      /// </summary>
      private static void ExportRemoteConfig( string path )
      {
         Assembly mainAssembly = Assembly.GetExecutingAssembly();

         // Reference the assemblies, not the local Configurable so we get defaults from all assemblies,
         // not just the defaults for the ones currently initialized.
         List<AssemblyName> referencedAssemblies = new List<AssemblyName>( mainAssembly.GetReferencedAssemblies() );
         referencedAssemblies.Add( mainAssembly.GetName() );

         ConfigurableManager.ExportConfigurables( referencedAssemblies, ConfigurableOption.Normal, path, new []
            {
               $"Remote Configurables and Defaults for version={Platform.Environment.AssemblyVersion}, commit={ClientInfo.CommitId.Value}",
               "Steps to follow when updating remote configuration:",
               $"1. Download current remote config URI: {Configuration.Items.S3Configuration.BaseAddress.Value}/{Configuration.Items.S3Configuration.RelativeUri.Value}",
               "2. Add or alter the intended value in the downloaded file.",
               "3. Run 'SolraBex.exe withConfig <pathToAlteredConfig> exportRemoteConfig <pathToConfirmationConfig>'",
               "   to check if the setting resolved.",
               "4. Optionally keep the build from downloading the current remote config by adding:",
               $"     '{Configuration.Items.S3Configuration.IsDownloadEnabled.Key}' : 'False'",
               "5. Run 'SolraBex.exe withConfig <pathToAlteredConfig>' to see the effects of the changes.",
               "6. Verify that the altered values actually work with the correct build.",
               $"7. Remove '{Configuration.Items.S3Configuration.IsDownloadEnabled.Key}' from <pathToAlteredConfig>, even though it will be ignored in a remote config.",
               "8. After the test pass is complete upload into the appropriate bucket,",
               "   replacing the original URI from step 1.",
               $"Caution: prefer only uploading values that are different from defaults to avoid unnecessary overrides.",
            } ).Wait(); // Main returns right after this, so the export must finish first
      }

      /// <summary>
      /// args[0] is the executable, so parsing starts at 1. Tokens that match an AppLaunchMethod
      /// name are methods, and anything else goes to Paths. Parsing is case-sensitive, and the
      /// first method other than withConfig wins; later ones are ignored.
      /// </summary>
      private static AppLaunchParams GetAppLaunchParams( string[] args )
      {
         AppLaunchParams appParams = new AppLaunchParams();
         AppLaunchMethod method = AppLaunchMethod.Unknown;
         // There are various startups.  InstallShield calls "SolraBex.exe exportRemoteConfig <path> appdataPath <path>" (nightly runtime too), the app may
         // call "SolraBex.exe withConfig <path>", and then there are normal starts of just "SolraBex.exe", automated starts of 
         // "SolraBex.exe runcommunications" or "... runbackupandsync", and restarts called with path-less "... show", crash report "... show runcrashreporter".
         for ( int i = 1; i < args.Length; i++ )
         {
            // A failed TryParse resets method to its default, but the value is only used when
            // parsing succeeds.
            if ( Enum.TryParse( args [i], out method ) )
            {
               if ( method == AppLaunchMethod.withConfig )
               {
                  // withConfig takes the next argument as its path and skips over it. When
                  // withConfig is the last argument, there is no path.
                  appParams.ConfigPath = i + 1 < args.Length ? args [++i] : null;
               }
               else if ( appParams.Method == AppLaunchMethod.Unknown )
               {
                  appParams.Method = method;
               }
            }
            else
            {
               appParams.Paths.Add( args [i] );
            }
         }
         return appParams;
      }

      /// <summary>
      /// Set unhandled exception handlers.  Without these, the application would crash when an unhandled exception is encountered.
      /// </summary>
      /// <param name="wpfApp">A WpfApplication instance.</param>
      private static void InitializeExceptionHandlers( WpfApplication wpfApp )
      {
         // Catch exceptions on the WpfApplication.Dispatcher thread
         _wpfApplication.DispatcherUnhandledException += OnWpfUnhandledException;

         // Catch exceptions from all application domain threads
         TaskScheduler.UnobservedTaskException += OnGlobalUnobservedTaskException;
         // Terminating exceptions from any thread arrive here. The handler kills the process, so
         // control does not return to the runtime.
         AppDomain.CurrentDomain.UnhandledException += OnGlobalUnhandledException;

         // Catch exceptions on the UI thread
         RxApp.DefaultExceptionHandler = Observer.Create<Exception>( OnRxAppUnhandledException );

         // Catch exceptions on the Winforms UI thread.
         WinformsApplication.SetUnhandledExceptionMode( UnhandledExceptionMode.CatchException );
         WinformsApplication.ThreadException += OnWinformsUnhandledException;
      }

      /// <summary>
      /// Order matters: the app data directory and its environment variable are set first, then
      /// logging is attached and started, then the optional watched JSON config source is added.
      /// </summary>
      private static void InitializeGlobals()
      {
         DirectoryInfo appDataDir = Directory.CreateDirectory( AppDataPath.ValueAsPath );
         // The variable is set at process scope only, and the crash-file code reads it back later.
         Environment.SetEnvironmentVariable( "AmazonCloudAppData", appDataDir.FullName, EnvironmentVariableTarget.Process );

         LogManager.Attach( EventStream.Observer );
         StartLogging();
         System.Net.ServicePointManager.Expect100Continue = false; // HTTP 1.1 expect-continue: false
         System.Net.ServicePointManager.UseNagleAlgorithm = false; // Disables Nagle

         if ( WithConfig.Value != null )
         {
            IObservable<Platform.Storage.FileSystemEventArgs> fsEvents = Platform.Storage.FileSystemWatcher.GetWatcher( WithConfig.ValueAsPath );

            JsonFileWatcherConfigurationSource src = new JsonFileWatcherConfigurationSource.Builder()
            {
               Name = AppLaunchMethod.withConfig.ToString(),
               Options = ConfigurableOption.Tunable,
               InitialConfigPath = WithConfig,
               FsEvents = fsEvents,
               Terminator = new Subject<Unit>(),
            }.Build();

            ConfigurableManager.AddSource( src );
         }
      }

      private static void OnDispatcherUnhandledException( object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args )
      {
         // Handled stays false and WriteCrashFiles then kills the process, so the dispatcher never
         // resumes after an unhandled exception.
         args.Handled = false;
         WriteCrashFiles( args.Exception, "Unhandled Dispatcher Exception", CrashMetricCounters.UnhandledDispatcherException );
      }

      private static void OnGlobalUnhandledException( object sender, UnhandledExceptionEventArgs args )
      {
         Exception e = ( Exception )args.ExceptionObject;
         WriteCrashFiles( e, "Unhandled Global Exception", CrashMetricCounters.UnhandledGlobalException );
      }

      private static void OnGlobalUnobservedTaskException( object sender, UnobservedTaskExceptionEventArgs args )
      {
         AggregateException e = args.Exception;
         WriteCrashFiles( e, "Unobserved Task Exception", CrashMetricCounters.UnobservedTaskException );
      }

      private static void OnRxAppUnhandledException( Exception e )
      {
         WriteCrashFiles( e, "RxApp Exception", CrashMetricCounters.RxAppException );
      }

      private static void OnWinformsUnhandledException( object sender, ThreadExceptionEventArgs args )
      {
         WriteCrashFiles( args.Exception, "Unhandled Winforms Exception", CrashMetricCounters.UnhandledWinformsException );
      }

      private static void OnWpfUnhandledException( object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e )
      {
         // Stop the CLR from performing its default behaviour.
         e.Handled = false;
         WriteCrashFiles( e.Exception, "Unhandled WPF Exception", CrashMetricCounters.UnhandledWpfException );
      }

      /// <summary>
      /// Blocks inside _wpfApplication.Run() until Shutdown. A second launch of the app shows and
      /// activates the existing main window on the UI dispatcher.
      /// </summary>
      private static void RunApplication( AppLaunchParams launchParams )
      {
         BusinessMetrics.Context = new ApplicationContext();
         CloudDriveApplication application = new CloudDriveApplication( _applicationCancellationTokenSource );

         _wpfApplication.Exit += ( o, e ) =>
         {
            application.Stop();
         };

         using ( Require.AllowDispatcher() )
         {
            Dispatcher dispatcher = Require.AllowedDispatcher;
            _singleProcService.SecondProcess += ( o, e ) =>
            {
               dispatcher.BeginInvoke( new Action( () =>
               {
                  if ( _wpfApplication.MainWindow != null )
                  {
                     _wpfApplication.MainWindow.Show();
                     _wpfApplication.MainWindow.Activate();
                  }
               }
               ) );
            };

            // Application starts running at end of Main() when running in the main thread; queue it up and return first
            // so our thread can return and quit if necessary.
            Require.AllowedDispatcher.BeginInvoke( new Action( () =>
            {
               // Start is queued, so it runs once the dispatcher loop starts in Run. A false
               // result shuts down the freshly started loop.
               if ( !application.Start( launchParams.Method ) )
               {
                  WpfApplication.Current.Shutdown();
               }
            } ) );

            _wpfApplication.Run();
         }

         // We should only hit this after the application ends, and the WPF dispatcher ends.  So after all logging.
         EventStream.Observer.OnCompleted();
      }

      private static void StartLogging()
      {
         ConsoleLogger.Start( EventStream.Instance );
         FileLogger.Start( EventStream.Instance );
         HealthMetricLogger.Start( EventStream.Instance, EventStream.Observer );
         BusinessMetricLogger.Start( EventStream.Instance, EventStream.Observer );
         _log = LogManager.GetLogger( typeof( CloudDriveProcess ) );
      }

      /// <summary>
      /// Called when the application has crashed.
      /// Copy the crash data into appcrash.dmp and appcrash.crashdata files in the local app directory and kills this current process
      /// </summary>
      /// <param name="crashType">The crash type.</param>
      private static void WriteCrashFiles( Exception e, string title, CrashMetricCounters crashType )
      {
         CrashReporter.LogHealthMetric( crashType );
         WriteExceptionFiles( e, title );

         EventStream.Observer.OnCompleted();

         // now kill
         try
         {

            // The StartInfo changes have no effect on the kill that follows.
            Process currentProcess = Process.GetCurrentProcess();
            ProcessStartInfo startInfo = currentProcess.StartInfo;
            startInfo.FileName = WinformsApplication.ExecutablePath;
            currentProcess.Kill();
         }
         catch
         {
            Environment.FailFast( "Crashing.", e );
         }
      }

      /// <summary>
      /// Method stays Unknown when no method token is given. Paths collects every argument that is
      /// not a method name, in the order given.
      /// </summary>
      private class AppLaunchParams
      {
         public string ConfigPath;
         public AppLaunchMethod Method;
         public List<string> Paths = new List<string>();
      }

      /// <summary>
      /// Values used by the business metrics. Most properties are read live from ClientInfo and
      /// configuration; only the OS platform and version are captured once at construction.
      /// </summary>
      private class ApplicationContext : BusinessMetricContext
      {
         public ApplicationContext()
         {
            DevicePlatform = Environment.OSVersion.Platform.ToString();
            DeviceVersion = Environment.OSVersion.Version.ToString();
         }

         public string ClientId
         {
            get
            {
               return ClientInfo.DeviceType.Value;
            }
         }

         public string ClientTag
         {
            get
            {
               return "locale=" + Configuration.Items.LocaleConfiguration.Location.Value;
            }
         }

         public string ClientVersion
         {
            get
            {
               return ClientInfo.Version.Value;
            }
         }

         public string DeviceModel
         {
            get
            {
               return ClientInfo.AgentName.Value;
            }
         }

         public string DevicePlatform { get; private set; }

         public string DeviceSerialNumber
         {
            get
            {
               return ClientInfo.SerialNumber.Value;
            }
         }

         public string DeviceVersion { get; private set; }
      }
   }
}
