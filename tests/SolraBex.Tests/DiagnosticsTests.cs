/*
 * Runs the diagnostics and service code against real files under a per-test temp folder, a
 * StandInServer and an in-memory settings source. Settings are changed through Set, downloads come
 * from files placed with ServerFile, and uploads are read back with Collected. Log lines, uploads
 * and deletions that appear later are checked by polling with WaitUntil, and log files are read
 * with ReadShared while writers may still hold them. Each test starts only the backends it needs
 * on _bus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Platform.Utility;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Backends;
using SolraBex.Diagnostics.Metrics;
using SolraBex.EventBus;
using SolraBex.Services;
using SolraBex.StandIn;
using SolraBex.Utility;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// Gives the update test a path setting of its own, with an empty default until the test sets
    /// it through Set.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.TestOnly)]
    public static class DiagnosticsTestSettings
    {
        /// <summary>Where the update installer goes, as AutoUpdater.UpdateExePath in the program.</summary>
        public static readonly ConfigurablePath UpdateExePath = new ConfigurablePath(() => UpdateExePath, "");
    }

    /// <summary>
    /// Logging, metric uploads, crash reports, downloads, the kill switch, intervals and links. As in
    /// CloudDriveProcess, loggers write to EventStream; each test's backends read it through their
    /// own bus, which the test completes at its end as the program completes EventStream.
    /// </summary>
    public class DiagnosticsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder under the temp path, named by a fresh GUID, so
        /// runs don't share log, server or download files; Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SolraBexDiagnosticsTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Log folder under _dir, created in the constructor; tests point FileLogger.LogDir or a
        /// metrics LogRoot at it.
        /// </summary>
        private readonly string _logs;
        /// <summary>
        /// Per-test bus that the backends started in a test read; the constructor fills it from
        /// EventStream.
        /// </summary>
        private readonly Subject<object> _bus = new Subject<object>();
        /// <summary>
        /// Subscription that forwards EventStream into _bus; Dispose ends it only after _bus has
        /// been completed.
        /// </summary>
        private readonly IDisposable _busLink;
        private readonly IDisposable _scope;
        /// <summary>
        /// In-memory settings that Set writes into; the constructor adds it to the configuration,
        /// so a test's values are the ones the code under test reads.
        /// </summary>
        private readonly MemoryConfigurationSource _settings = new MemoryConfigurationSource();
        /// <summary>
        /// Server rooted in _dir/server: files written under its files folder are downloadable, and
        /// uploads are left as files under its collected folder.
        /// </summary>
        private readonly StandInServer _server;
        /// <summary>
        /// One transport shared by the uploaders, downloaders and kill switch check in this test
        /// instance.
        /// </summary>
        private readonly HttpClientProvider _transport = new HttpClientProvider(new NetworkDetector());

        public DiagnosticsTests()
        {
            // Creates the Logs folder and keeps its path in the same step.
            Directory.CreateDirectory(_logs = Path.Combine(_dir, "Logs"));
            // LogManager is attached to EventStream before _bus is linked, so a logger call goes
            // from LogManager to EventStream, then _bus, then the backends.
            LogManager.Attach(EventStream.Observer);
            _busLink = EventStream.Instance.Subscribe(_bus.OnNext);
            // Initialize returns the scope that Dispose ends; _settings is added only after that
            // scope is open.
            _scope = ConfigurableManager.Initialize(false);
            ConfigurableManager.AddSource(_settings);
            _server = StandInServer.Start(Path.Combine(_dir, "server"));
        }

        public void Dispose()
        {
            // Completed first, so backends reading _bus can end and close their files before the
            // folder is deleted.
            _bus.OnCompleted();
            _busLink.Dispose();
            _server.Dispose();
            _scope.Dispose();
            // Gives the backends time to close their files; if a file is still held, Delete's
            // IOException is ignored and the folder stays behind.
            Thread.Sleep(200);
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Every value is stored as its ToString text in a JValue: Set(FileLogger.MaxLogFiles, 3)
        /// stores "3", TimeSpan.FromHours(1) stores "01:00:00" and true stores "True".
        /// </summary>
        private void Set<T>(Configurable<T> item, object value) => _settings.SetValue(item, new JValue(value.ToString()));

        private string ServerFile(string path)
        {
            // Gives the path a file must have under the server's files folder to be served at that
            // relative path, and creates its folders so the caller can write it at once.
            var file = Path.Combine(_server.DataFolder, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        private string[] Collected(string kind)
        {
            // Uploads of one kind (health, business, crash) land as files in collected/<kind>; if
            // the folder is absent nothing has been uploaded yet, and an empty array comes back
            // instead of an exception.
            var folder = Path.Combine(_server.DataFolder, "collected", kind);
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        private static string ReadShared(string path)
        {
            // Shares read, write and delete, so the read doesn't fail while a logger still has the
            // file open or rolls it.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Polls the condition every 50 ms until it holds; once the given seconds (20 by default)
        /// pass, the assert fails with the caller's line and the current UserInfo.Domain in its
        /// message.
        /// </summary>
        private static void WaitUntil(Func<bool> condition, int seconds = 20, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out at " + line + " domain=" + SolraBex.Configuration.UserInfo.Domain);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void LogEventsLandInTheRollingLogFilesAndRotationKeepsMaxLogFiles()
        {
            Set(FileLogger.LogDir, _logs);
            // A 10-byte limit is below the length of any formatted line, so every line leads to a
            // roll; with MaxLogFiles at 3, four lines leave the current file plus two rolled ones.
            Set(FileLogger.MaxLogFileBytes, 10);
            Set(FileLogger.MaxLogFiles, 3);
            FileLogger.Start(_bus);
            var log = LogManager.GetLogger(typeof(DiagnosticsTests));
            var template = new LogEventTemplate.Builder { Level = Level.Info, Name = "Line", Message = "number {0}" }.Build();
            // Matches the current file and every rolled file, all named SolraBex.<something>.log.
            Func<string[]> files = () => Directory.GetFiles(_logs, "SolraBex.*.log");

            // Each line passes the size limit, so each rolls the file; rolled names have whole
            // seconds, so the lines are a second apart.
            for (int i = 1; i <= 4; i++)
            {
                log.Event(template, i);
                Thread.Sleep(1100);
            }

            // Waits for the count to settle at three with the last line written, because the
            // rolling and deleting finish after the event is logged.
            WaitUntil(() => files().Length == 3 && files().Any(f => ReadShared(f).Contains("number 4")));
            Assert.Single(files(), f => Path.GetFileName(f) == "SolraBex.current.log");
            // Rolled files carry an eleven-digit stamp where the current file has "current".
            Assert.Equal(2, files().Count(f => Regex.IsMatch(Path.GetFileName(f), @"^SolraBex\.\d{11}\.log$")));
            string all = string.Concat(files().Select(ReadShared));
            Assert.Contains("INFO [", all);
            Assert.Contains("DiagnosticsTests Line number 4", all);
            Assert.DoesNotContain("number 1", all);
        }

        [Fact]
        public void AMaxLogFilesOfZeroStillWritesTheCurrentFile()
        {
            Set(FileLogger.LogDir, _logs);
            // Zero leaves no room for rolled files; the test checks that the current file is still
            // created and written.
            Set(FileLogger.MaxLogFiles, 0);
            FileLogger.Start(_bus);

            LogManager.GetLogger(typeof(DiagnosticsTests)).Event(new LogEventTemplate.Builder { Level = Level.Info, Name = "Line" }.Build());

            string current = Path.Combine(_logs, "SolraBex.current.log");
            WaitUntil(() => File.Exists(current) && ReadShared(current).Contains("DiagnosticsTests Line"));
        }

        [Fact]
        public void WritesWhileTheFileRollsDoNotFail()
        {
            // Set before Build, because the builder is given the configurable items themselves,
            // not copies of their values.
            Set(FileLogger.MaxLogFileBytes, 100);
            Set(FileLogger.MaxLogFiles, 3);
            // The test passes if three seconds of writes and flushes throw nothing; leaving the
            // using block closes the file before Dispose removes the folder.
            using (var writer = new RollingFileWriter.Builder
            {
                LogDir = PCLStorage.FileSystem.Current.GetFolderFromPathAsync(_logs).Result,
                FileNamePattern = FileLogger.LogName,
                MaxPerFileBytes = FileLogger.MaxLogFileBytes,
                MaxFileCount = FileLogger.MaxLogFiles
            }.Build())
            {
                // Each line passes the size limit, so the file rolls while the next lines are written.
                for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(3); )
                {
                    writer.WriteLine(new string('x', 100));
                    writer.Flush();
                }
            }
        }

        [Fact]
        public void AnErrorOnTheRollCommandStreamIsNotThrown()
        {
            // A subject the test controls, given to the writer as CommandStream so an error can be
            // pushed into it directly.
            var commands = new Subject<object>();
            // Created but never thrown here, so its StackTrace starts null and becomes non-null
            // only if some code throws it.
            var failure = new IOException("bus failed");
            using (var writer = new RollingFileWriter.Builder
            {
                LogDir = PCLStorage.FileSystem.Current.GetFolderFromPathAsync(_logs).Result,
                FileNamePattern = FileLogger.LogName,
                MaxPerFileBytes = FileLogger.MaxLogFileBytes,
                MaxFileCount = FileLogger.MaxLogFiles,
                CommandStream = commands
            }.Build())
            {
                writer.WriteLine("line");
                commands.OnError(failure);
                // Gives the writer's roll thread time to react to the error before the writer is
                // disposed.
                Thread.Sleep(500);
            }
            // Thrown again on the roll thread, the error would have a stack trace.
            Assert.Null(failure.StackTrace);
        }

        [Fact]
        public void AnErrorOnTheBusClosesTheLogFiles()
        {
            Set(FileLogger.LogDir, _logs);
            Set(HealthMetricsConfiguration.LogRoot, Path.Combine(_logs, "health"));
            Set(BusinessMetricsConfiguration.LogRoot, Path.Combine(_logs, "business"));
            // All three backends are started on the same bus, so the one error pushed below must
            // close each of their files.
            FileLogger.Start(_bus);
            HealthMetricLogger.Start(_bus, EventStream.Observer);
            BusinessMetricLogger.Start(_bus, EventStream.Observer);
            // One health metric and one business metric give the metric backends something to
            // write, so each of the three current files gets created and opened.
            CrashReporter.LogHealthMetric(CrashMetricCounters.UnhandledWpfException);
            BusinessMetrics.Fire(BusinessMetricEventName.ButtonClicked, "ManageStorage");
            string[] current = { Path.Combine(_logs, "SolraBex.current.log"), Path.Combine(_logs, "health", "SolraBex.hmetrics.current.log"), Path.Combine(_logs, "business", "SolraBex.bmetrics.current.log") };
            // Waits until each of the three files has content, which means its writer has it open.
            WaitUntil(() => current.All(f => File.Exists(f) && ReadShared(f).Length > 0));

            var failure = new IOException("bus failed");

            _bus.OnError(failure);

            // A file still open in a writer can't be opened unshared. No reader of the bus throws
            // the error again on its own thread, which would give it a stack trace.
            WaitUntil(() => current.All(f => { try { using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) return true; } catch (IOException) { return false; } }));
            Assert.Null(failure.StackTrace);
        }

        [Fact]
        public void HealthMetricsAreWrittenUploadedAndRemoved()
        {
            // Logs go straight into _logs, so the numbered files checked below are the health
            // metric's own rolled files.
            Set(HealthMetricsConfiguration.LogRoot, _logs);
            Set(HealthMetricsConfiguration.BaseAddress, new Uri(_server.BaseUri, "det"));
            HealthMetricLogger.Start(_bus, EventStream.Observer);

            CrashReporter.LogHealthMetric(CrashMetricCounters.UnhandledWpfException);
            string current = Path.Combine(_logs, "SolraBex.hmetrics.current.log");
            WaitUntil(() => File.Exists(current) && ReadShared(current).Contains("CloudDriveWin:Crash:"));

            // A rolled log that can't be opened gets no request: it is skipped, and the others still go.
            string locked = Path.Combine(_logs, "SolraBex.hmetrics.1.log");
            // Opened with no sharing and held until the upload has finished, so the uploader can't
            // read it.
            using (new FileStream(locked, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                new DETMetricUploader(_transport).UploadLogs();

                // Done when exactly one upload has been collected and no numbered hmetrics file
                // remains but the locked one; that file is left out of the check because the
                // uploader can't remove it.
                WaitUntil(() => Collected("health").Length == 1 && !Directory.GetFiles(_logs, "SolraBex.hmetrics.*.log").Any(f => f != locked && Regex.IsMatch(f, @"hmetrics\.\d+\.log$")));
            }
            string body = File.ReadAllText(Collected("health")[0]);
            // The body starts with the MFBS/1.0 line and a Content-Type header, ahead of a
            // Metadata section that gives the log type.
            Assert.StartsWith("MFBS/1.0 1\nContent-Type: Text/Plain\n", body);
            Assert.Contains("[Metadata]\nLogType: Metrics\n", body);
            // The Events line is in the health metric's own line format; one UnhandledWpfException
            // crash yields Crashed, ForegroundCrash and UnhandledWpfException counters of 1 each.
            Assert.Matches(@"\[Events\]\n\d{6}:\d{6} CloudDrive: E CloudDriveWin:Crash:.*Crashed=1, ForegroundCrash=1, .*UnhandledWpfException=1", body);
        }

        [Fact]
        public void BusinessMetricsAreWrittenUploadedAndRemoved()
        {
            Set(BusinessMetricsConfiguration.LogRoot, _logs);
            Set(BusinessMetricsConfiguration.BaseAddress, new Uri(_server.BaseUri, "fls/"));
            BusinessMetricLogger.Start(_bus, EventStream.Observer);

            BusinessMetrics.Fire(BusinessMetricEventName.ButtonClicked, "ManageStorage");
            string current = Path.Combine(_logs, "SolraBex.bmetrics.current.log");
            WaitUntil(() => File.Exists(current) && ReadShared(current).Contains("ButtonClicked"));

            // Called once the event is in the current file; the wait below covers both the upload
            // and the removal of rolled bmetrics files.
            new ForesterUploader(_transport).UploadLogs();

            WaitUntil(() => Collected("business").Length == 1 && !Directory.GetFiles(_logs).Any(f => Regex.IsMatch(f, @"bmetrics\.\d+\.log$")));
            // The base address ends in a slash, which the address must not double.
            Assert.Matches(@"-fls_1_clouddrive-photos_1_OE_\d{4}-\d\d-\d\dT\d\d_01Z$", Collected("business")[0]);
            // The uploaded file holds exactly one line with one JSON object; Single fails if the
            // event went up twice or not at all.
            JObject metric = JObject.Parse(File.ReadAllLines(Collected("business")[0]).Single());
            Assert.Equal("ButtonClicked", (string)metric["EVENT_NAME"]);
            Assert.Equal("ManageStorage", (string)metric["EVENT_TAG"]);
            // CUSTOMER_ID is filled in from UserInfo.CustomerID, since Fire is never given it.
            Assert.Equal(UserInfo.CustomerID.Value, (string)metric["CUSTOMER_ID"]);
        }

        [Fact]
        public void PendingCrashReportsAreUploadedWithTheWholeDumpAndDeleted()
        {
            Set(HealthMetricsConfiguration.BaseAddress, new Uri(_server.BaseUri, "det"));
            // A fixed seed gives the same 200000 bytes on every run; the last assert checks that
            // all of them come back from the upload.
            var dump = new byte[200000];
            new Random(7).NextBytes(dump);
            // The dump and its metadata file, whose name is the dump's path plus
            // CrashMetadataExtension, sit in _dir, the folder SubmitAnyPendingCrashReports is
            // pointed at.
            string dumpPath = Path.Combine(_dir, "appcrash_2024-03-05_14.07.09.dmp");
            File.WriteAllBytes(dumpPath, dump);
            File.WriteAllText(dumpPath + CrashReporter.CrashMetadataExtension,
                "2\nSolraBex\n1.2.3.4\n2024-03-05T14:07:09\nSystem.InvalidOperationException\n80131509\nSolraBex.Core\nVoid Run()\nOperation is not valid\nat Run()\n");

            CrashReporter.SubmitAnyPendingCrashReports(_dir, _transport);

            WaitUntil(() => !File.Exists(dumpPath) && !File.Exists(dumpPath + CrashReporter.CrashMetadataExtension));
            // Exactly one crash upload must have been collected by the time both pending files are
            // gone.
            string body = File.ReadAllText(Assert.Single(Collected("crash")));
            // The headers end at the first blank line: if "\n\n" is found at index 300, header is
            // 302, the first character after the blank line.
            int header = body.IndexOf("\n\n", StringComparison.Ordinal) + 2;
            // Substring(0, header - 2) drops the blank line, so Last is the final header line; it
            // must count every character after the blank line, so a 5000-character body with
            // header 302 must carry Content-Length: 4698.
            Assert.Equal("Content-Length: " + (body.Length - header), body.Substring(0, header - 2).Split('\n').Last());
            Assert.Contains("CrashTimeUtc: 1709647629000\n", body);
            // The Type, Source, Target, HResult and Info fields take their values from the lines
            // of the metadata file, and Info keeps the message and the stack line on separate
            // lines.
            Assert.Contains("\n[Events]\nType: System.InvalidOperationException\nSource: SolraBex.Core\nTarget: Void Run()\nHResult: 80131509\nInfo: Operation is not valid\nat Run()\n", body);
            // 7 is the length of "[Dump]\n"; everything after it is the base64 of the
            // gzip-compressed dump.
            string base64 = body.Substring(body.IndexOf("[Dump]\n", StringComparison.Ordinal) + 7);
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var unpacked = new MemoryStream())
            {
                gzip.CopyTo(unpacked);
                // Compares byte by byte, so the whole dump must have been uploaded, not a
                // truncated part.
                Assert.Equal(dump, unpacked.ToArray());
            }
        }

        [Fact]
        public void RemoteSettingsAreDownloadedAndAFailedDownloadLeavesTheFile()
        {
            // The downloader is built from these items, so the values set here decide where it
            // reads and writes.
            Set(S3Configuration.BaseAddress, new Uri(_server.BaseUri, "config/"));
            Set(S3Configuration.RelativeUri, "Windows/local.json");
            Set(S3Configuration.LocalPath, Path.Combine(_dir, "AppData", "local.json"));
            File.WriteAllText(ServerFile("config/Windows/local.json"), "{\"S3Configuration.Interval\":\"00:20:00\"}");
            var downloader = new FileDownloader.Builder
            {
                BaseAddress = S3Configuration.BaseAddress,
                RequestUri = S3Configuration.RelativeUri,
                LocalPath = S3Configuration.LocalPath,
                Transport = _transport
            }.Build();

            Assert.True(downloader.DownloadAsync(CancellationToken.None).Result);
            Assert.Equal("{\"S3Configuration.Interval\":\"00:20:00\"}", File.ReadAllText(S3Configuration.LocalPath.ValueAsPath));

            File.Delete(ServerFile("config/Windows/local.json"));
            // With the server file gone the download reports false, and the copy from the first
            // download is left as it was.
            Assert.False(downloader.DownloadAsync(CancellationToken.None).Result);
            Assert.Equal("{\"S3Configuration.Interval\":\"00:20:00\"}", File.ReadAllText(S3Configuration.LocalPath.ValueAsPath));
        }

        [Fact]
        public void TheUpdateInstallerIsDownloadedOnlyWhenAnUpdateExists()
        {
            Set(AutoUpgradeUtility.DownloadBaseUri, new Uri(_server.BaseUri, "downloads/"));
            Set(AutoUpgradeUtility.DownloadRelativeUri, "AutoUpgrade/2.0.0.0/SolraBexSetup.exe");
            Set(DiagnosticsTestSettings.UpdateExePath, Path.Combine(_dir, "Temp", "local.exe"));
            File.WriteAllBytes(ServerFile("downloads/AutoUpgrade/2.0.0.0/SolraBexSetup.exe"), new byte[] { 77, 90, 1, 2, 3 });
            var downloader = new FileDownloader.Builder
            {
                BaseAddress = AutoUpgradeUtility.DownloadBaseUri,
                RequestUri = AutoUpgradeUtility.DownloadRelativeUri,
                LocalPath = DiagnosticsTestSettings.UpdateExePath,
                Transport = _transport
            }.Build();

            // Before UpdateExists is set to true, DownloadUpdateAsync returns false and writes no
            // file.
            Assert.False(downloader.DownloadUpdateAsync().Result);
            Assert.False(File.Exists(DiagnosticsTestSettings.UpdateExePath.ValueAsPath));

            Set(AutoUpgradeUtility.UpdateExists, true);
            Assert.True(downloader.DownloadUpdateAsync().Result);
            Assert.Equal(new byte[] { 77, 90, 1, 2, 3 }, File.ReadAllBytes(DiagnosticsTestSettings.UpdateExePath.ValueAsPath));
            // No acd_update.tmp is left in the target folder after a successful download.
            Assert.False(File.Exists(Path.Combine(_dir, "Temp", "acd_update.tmp")));
        }

        [Fact]
        public void TheKillSwitchSaysKilledOnlyWhenAKillFileIsServed()
        {
            Set(KillSwitchConfiguration.KillSwitchBaseUri, new Uri(_server.BaseUri, "kill/"));

            // Nothing is served under kill/ yet, so the check reports not killed.
            Assert.False(KillSwitchConfiguration.IsKilled(_transport).Result);

            // The file is named with this build's ClientInfo.CommitId plus .kill; its content is
            // empty, so only its presence decides.
            File.WriteAllText(ServerFile("kill/" + ClientInfo.CommitId.Value + ".kill"), "");
            Assert.True(KillSwitchConfiguration.IsKilled(_transport).Result);
        }

        [Fact]
        public void IntervalSchedulerRunsEachActionOnItsInterval()
        {
            // A zero interval makes the S3 action due again as soon as the scheduler runs; the
            // kill switch's hour can't come round within the test.
            Set(S3Configuration.Interval, TimeSpan.Zero);
            Set(KillSwitchConfiguration.Interval, TimeSpan.FromHours(1));
            int often = 0, seldom = 0;
            var intervals = new IntervalScheduler();

            intervals.Register(S3Configuration.Interval, () => Interlocked.Increment(ref often), true);
            intervals.Register(KillSwitchConfiguration.Interval, () => Interlocked.Increment(ref seldom), false);
            // Registering with true runs the action once at once, before Start; the registration
            // with false doesn't, which is why seldom stays 0.
            Assert.Equal(1, often);

            intervals.Start();
            // A second run can only come from the scheduler after Start; the wait allows up to 25
            // seconds.
            WaitUntil(() => often >= 2, 25);
            // Stopped before seldom is checked, so no later tick can change it.
            intervals.Stop();
            Assert.Equal(0, seldom);
        }

        [Fact]
        public void ALinkCommandOpensTheAddressOfItsLink()
        {
            var opened = new ConcurrentQueue<string>();
            // The first delegate is the launcher and the second the fallback; here the launcher
            // records the address and the fallback does nothing.
            var links = new LinkCommandFactory(UserLinks.LinkFormats, opened.Enqueue, url => { });

            links.GetCommand(UserLink.ManageStorage).Execute(null);

            // Polled rather than checked at once, so the test holds whether Execute opens the link
            // on its own thread or another.
            WaitUntil(() => opened.Count == 1);
            // The address is the link format with UserInfo.Domain put in, ending in the link's
            // name in lower case.
            Assert.Equal("https://www." + UserInfo.Domain + "/clouddrive/desktop/managestorage", opened.Single());
        }

        [Fact]
        public void ALinkThatTheLauncherCannotOpenGoesToTheFallback()
        {
            var fallback = new ConcurrentQueue<string>();
            // A launcher that always throws makes the command hand the same address to the
            // fallback.
            var links = new LinkCommandFactory(UserLinks.LinkFormats, url => { throw new InvalidOperationException("no browser"); }, fallback.Enqueue);

            links.GetCommand(UserLink.HelpPage).Execute(null);

            WaitUntil(() => fallback.Count == 1);
            Assert.Equal("https://www." + UserInfo.Domain + "/clouddrive/desktop/helppage", fallback.Single());
        }

        [Fact]
        public void LineDelimitedJsonKeepsEveryObjectOfALine()
        {
            // Two objects share the first line and the trailing newline adds no empty entry; all
            // three come back in order.
            List<JObject> parsed = JsonUtility.ParseJsonResponses<JObject>("{\"a\":1}{\"a\":2}\n{\"a\":3}\n");

            Assert.Equal(new[] { 1, 2, 3 }, parsed.Select(o => (int)o["a"]));
        }

        [Fact]
        public void CompressedTextInBase64IsDecompressed()
        {
            var packed = new MemoryStream();
            // The using block ends before ToArray so the gzip stream is closed and its trailer is
            // written into packed; ToArray still works on the closed MemoryStream.
            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            {
                byte[] text = Encoding.UTF8.GetBytes("{\"a\":1}\n{\"a\":2}\n");
                gzip.Write(text, 0, text.Length);
            }

            // Decompress takes base64 text of gzip data and returns the original text.
            Assert.Equal("{\"a\":1}\n{\"a\":2}\n", DataUtility.Decompress(Convert.ToBase64String(packed.ToArray())));
        }
    }
}
