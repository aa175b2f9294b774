using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Platform.Utility;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics.Logging;
using SolraBex.EventBus;
using SolraBex.Model;
using SolraBex.Models.Impl;
using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using SolraBex.StandIn;
using SolraBex.Utility;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.ViewModels.Transfer;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// Uploads, downloads and the account view model against the stand-in, the queues, items and view
    /// models joined as CloudDriveApplication joins them. UploadViewModel is WPF, so its pipeline is
    /// driven here through the SolraBex.Core parts it joins; DownloadViewModel's starts with a folder picker, so
    /// its pipeline after the picker is driven the same way.
    /// </summary>
    public sealed class TransferTests : IDisposable
    {
        /// <summary>
        /// Bound on every wait and spin, so a stuck pipeline fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A fresh folder per test instance holds the local files, the server's data and the
        /// downloads; the "N" format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "transfers-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// An AsyncSubject passes its value to subscribers only once it completes, so Dispose sends
        /// both OnNext and OnCompleted.
        /// </summary>
        private readonly AsyncSubject<Unit> _halt = new AsyncSubject<Unit>();
        private readonly NetworkDetector _detector = new NetworkDetector();
        private StandInServer _server;
        private IDisposable _settings;
        private CDSStorageService _storage;
        /// <summary>
        /// Snapshotted here so Dispose can put back what the account check changes.
        /// </summary>
        private readonly string _domain = UserInfo.Domain, _country = UserInfo.AuthCountry;

        public TransferTests()
        {
            // The program's log bus, as the program attaches it: static loggers keep the sink they meet.
            LogManager.Attach(EventStream.Observer);
            // Write puts every local file below this folder, so it must exist before any test
            // writes.
            Directory.CreateDirectory(Local);
        }

        private string Local
        {
            get { return Path.Combine(_folder, "local"); }
        }

        public void Dispose()
        {
            // Fires the halt signal that the view models and account polling were given.
            _halt.OnNext(Unit.Default);
            _halt.OnCompleted();
            // The account check sets these process-wide; other tests read them.
            UserInfo.Domain = _domain;
            UserInfo.AuthCountry = _country;
            // The null checks cover tests that never call Start, such as the queue and quota-state
            // tests.
            _storage?.ResetCache();
            _settings?.Dispose();
            _server?.Dispose();
            // A failed delete of the temporary tree does not fail the test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>The stand-in, with the given quota, and the storage service signed in to it.</summary>
        private void Start(long quota = 5L << 30)
        {
            var data = Path.Combine(_folder, "server");
            Directory.CreateDirectory(data);
            // The server reads its quota from this file; the default 5L << 30 is 5,368,709,120
            // bytes.
            File.WriteAllText(Path.Combine(data, "limits.json"), new JObject { ["quota"] = quota }.ToString());
            _server = StandInServer.Start(data);
            // Kept as an IDisposable and released in Dispose; the settings exist before
            // StandInSettings points them at the server.
            _settings = ConfigurableManager.Initialize(false);
            StandInSettings.Use(_server, _folder);
            // Signed in last, after the settings name the server and the folder.
            _storage = StandInSettings.SignedInStorage(_detector);
        }

        private string Write(string relativePath, string text)
        {
            var path = Path.Combine(Local, relativePath);
            // Creates missing parents such as Trip and Trip/Day 2 first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A drop, as UploadViewModel handles it: the pipeline over the queue's rows (UploadMaxTransfers
        /// at once), then each dropped file, or each file below a dropped folder, added as a row.
        /// </summary>
        private List<FileUploadItem> Drop(UploadQueueModel queue, params string[] paths)
        {
            var items = new List<FileUploadItem>();
            // Runs before each drop; the first test drops into the same queue twice.
            queue.Reset();
            queue.EnumeratingFileSystem = true;
            // The pipeline is set up before any row is added; ToTask subscribes right away,
            // items.Add collects each created item, and Scan with LastOrDefaultAsync yields the
            // final byte total, or 0 if nothing was sent.
            var run = queue.Transfer(queue.EnumerateDatabase(CancellationToken.None)
                    .Select(row => new FileUploadItem(row, Configurables.CloudDriveParentDirectoryDefault.Value, row.LocalParentDirectory,
                        row.CompletionPath, _storage, CancellationToken.None, _ => true, row.OverriddenFileName))
                    .Do(items.Add))
                .Scan(0L, (total, chunk) => total + chunk).LastOrDefaultAsync().ToTask();
            long count = 0;
            foreach (var path in paths)
            {
                // A dropped file is added alone; a dropped folder adds every file below it at any
                // depth, and Where(File.Exists) keeps only real files.
                var files = File.Exists(path) ? new[] { path } : FastDirectoryEnumerator.EnumerateFiles(path, "*", SearchOption.AllDirectories, false, true)
                    .Select(data => data.Path).Where(File.Exists);
                foreach (var file in files)
                {
                    // The dropped path goes in with each file as its parent.
                    queue.Add(file, path, new FileInfo(file).Length);
                    count++;
                }
            }
            // FileTotal is set once counting ends, then EnumeratingFileSystem is lowered.
            queue.FileTotal = count;
            queue.EnumeratingFileSystem = false;
            Assert.True(run.Wait(Limit));
            // Expects the bytes of every dropped file, whatever its end state. The first test's
            // first drop gives 5 + 5 + 6 = 16. Its second gives 7 + 5 = 12, the conflicting and
            // the skipped file included.
            Assert.Equal(paths.Sum(p => File.Exists(p) ? new FileInfo(p).Length : Directory.GetFiles(p, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)), run.Result);
            return items;
        }

        private FileState StateOf(IEnumerable<TransferItem> items, string completionPath)
        {
            // Single throws unless exactly one item has the given completion path.
            return items.Single(item => item.CompletionPath == completionPath).State;
        }

        private CDSNode Cloud(string path)
        {
            // Clears the cache so the lookup goes to the server, not to nodes cached by earlier
            // calls.
            _storage.ResetCache();
            var found = _storage.CheckCDSPathAsync(path, _storage.GetRootAsync().Result.Content, null).Result.Content;
            // Returns null unless the node found has exactly the path asked for.
            return found != null && found.Path == path ? found : null;
        }

        [Fact]
        public void UploadsDroppedFilesAndFoldersAndSkipsWhatIsAlreadyThere()
        {
            Start();
            var a = Write(Path.Combine("Trip", "a.txt"), "alpha");
            Write(Path.Combine("Trip", "Day 2", "b.txt"), "bravo");
            var single = Write("single.txt", "single");
            var queue = new UploadQueueModel(_detector);

            // The Trip folder gives a.txt and Day 2/b.txt, plus single.txt, for three rows.
            var first = Drop(queue, Path.Combine(Local, "Trip"), single);
            Assert.Equal(3, queue.GetAll(0, 250).Count);
            Assert.Equal(3, queue.TotalCompleted);
            Assert.All(first, item => Assert.Equal(FileState.Completed, item.State));
            // The nested folder arrives in the cloud as a directory, not only as part of a file
            // path.
            Assert.Equal(CDSType.Directory, Cloud(Path.Combine("Trip", "Day 2")).Type);
            Assert.Equal(3, _storage.GetFileTotalAsync().Result.Content);

            // a.txt now differs from its cloud copy and should conflict; b.txt is unchanged and
            // should be skipped.
            File.WriteAllText(a, "changed");
            var second = Drop(queue, Path.Combine(Local, "Trip"));
            Assert.Equal(FileState.Conflict, StateOf(second, Path.Combine("Trip", "a.txt")));
            Assert.Equal(TransferErrorState.ObjectConflict, second.Single(item => item.State == FileState.Conflict).ErrorState);
            Assert.Equal(FileState.Skipped, StateOf(second, Path.Combine("Trip", "Day 2", "b.txt")));
        }

        [Fact]
        public void AFileThatNoLongerFitsTheQuotaIsStoppedAndTheRestGoOn()
        {
            // A 10-byte quota: big.txt is 19 bytes and cannot fit, while small.txt's 4 bytes can.
            Start(quota: 10);
            var big = Write("big.txt", "more than ten bytes");
            var small = Write("small.txt", "tiny");

            var items = Drop(new UploadQueueModel(_detector), big, small);
            Assert.Equal(FileState.Error, StateOf(items, "big.txt"));
            Assert.Equal(TransferErrorState.AccountOverQuota, items.Single(item => item.State == FileState.Error).ErrorState);
            Assert.Equal(FileState.Completed, StateOf(items, "small.txt"));
            // The refused file leaves nothing behind in the cloud.
            Assert.Null(Cloud("big.txt"));
        }

        /// <summary>DownloadViewModel with its transfer token, which its pipeline hands to the items.</summary>
        private sealed class Downloads : DownloadViewModel
        {
            /// <summary>
            /// The base class is given a fresh power-mode listener and its own account view model
            /// over the same storage and halt signal.
            /// </summary>
            public Downloads(DownloadQueueModel queue, CDSStorageService storage, IObservable<Unit> halt, NetworkDetector detector)
                : base(queue, storage, halt, detector, new PowerModeChangeEventListener(), new AccountViewModel(storage, halt, new QuotaHandler()))
            {
            }

            /// <summary>
            /// Exposes the protected transfer token so the test can build items with it and watch
            /// it being cancelled.
            /// </summary>
            public CancellationToken Token
            {
                get { return TransferCancellationToken; }
            }
        }

        private Downloads NewDownloads()
        {
            return new Downloads(new DownloadQueueModel(_storage, _detector), _storage, _halt, _detector);
        }

        /// <summary>
        /// DownloadViewModel.OnTransferStart after the folder picker: reset, the cloud tree into the
        /// cache, then the cached nodes through the queue (DownloadMaxTransfers at once).
        /// </summary>
        private IObservable<long> Download(Downloads vm, string destination)
        {
            vm.DestinationPath = destination;
            // Order matters: destination, reset and Running state first, then the cloud tree, then
            // the queue.
            vm.Reset();
            vm.State = TransferState.Running;
            // Blocks until the cloud tree is in the cache, since the queue below reads its nodes
            // from the cache.
            _storage.EnumerateCloudAsync(_storage.GetRootAsync(vm.Token).Result.Content, vm.Token, null).Wait();
            // File nodes become FileDownloadItem and directory nodes FolderDownloadItem; other
            // types are dropped, and the cast gives the conditional the TransferItem type. Scan
            // sends a running total, so each value is cumulative.
            return vm.TransferQueue.Transfer(
                    _storage.EnumerateToDatabaseAsync(vm.TransferQueue, vm.Token)
                        .Where(node => node.Type == CDSType.File || node.Type == CDSType.Directory)
                        .Select(node => node.Type == CDSType.File
                            ? new FileDownloadItem(node, destination, node.Path, _storage, vm.Token)
                            : (TransferItem) new FolderDownloadItem(node, destination, node.Path, vm.Token)))
                .Scan(0L, (total, chunk) => total + chunk);
        }

        [Fact]
        public void DownloadsTheWholeDriveIntoAFolder()
        {
            Start();
            // A 234-character file name, which the download must shorten with a "~" to fit the OS
            // path limit.
            var longName = new string('n', 230) + ".txt";
            Write(Path.Combine("Drive", "Docs", "other.txt"), "cloud copy");
            var fresh = new string('n', 200000);
            Write(Path.Combine("Drive", "Docs", "new.txt"), fresh);
            // Puts same.txt, Docs/other.txt, Docs/new.txt and the long-named file in the cloud
            // root.
            Drop(new UploadQueueModel(_detector), Write(Path.Combine("Drive", "same.txt"), "same"), Path.Combine(Local, "Drive", "Docs"),
                Write(Path.Combine("Drive", longName), "long"));
            // Adds a cloud entry named Empty with no files, which must still come down as a
            // directory.
            Assert.Equal(RequestStatus.Success, _storage.UploadAsync(new UploadItem("Empty"), false).Result.Status);
            var destination = Path.Combine(_folder, "downloads");
            Directory.CreateDirectory(Path.Combine(destination, "Docs"));
            // An identical local same.txt should be skipped, and a differing Docs/other.txt should
            // conflict and keep its local text.
            File.WriteAllText(Path.Combine(destination, "same.txt"), "same");
            File.WriteAllText(Path.Combine(destination, "Docs", "other.txt"), "local copy");

            var vm = NewDownloads();
            var total = Download(vm, destination).LastOrDefaultAsync().ToTask();
            Assert.True(total.Wait(Limit));
            // Each file's bytes once, the skipped and the conflicting ones too, though new.txt came in many writes.
            Assert.Equal(fresh.Length + "long".Length + "same".Length + "cloud copy".Length, total.Result);

            Assert.Equal(fresh, File.ReadAllText(Path.Combine(destination, "Docs", "new.txt")));
            // The downloaded file takes the cloud modification time, within two seconds.
            Assert.Equal(Cloud(Path.Combine("Docs", "new.txt")).ModifiedDate.ToUniversalTime(),
                File.GetLastWriteTimeUtc(Path.Combine(destination, "Docs", "new.txt")), TimeSpan.FromSeconds(2));
            Assert.Equal("local copy", File.ReadAllText(Path.Combine(destination, "Docs", "other.txt")));
            Assert.True(Directory.Exists(Path.Combine(destination, "Empty")));
            var shortened = Directory.GetFiles(destination).Single(path => path.EndsWith(".txt") && path.Contains("~"));
            Assert.True(shortened.Length < Platform.Environment.OsFilePathLimit);
            Assert.Equal("long", File.ReadAllText(shortened));
            // Successes are new.txt and the long-named file; adding the skipped same.txt gives 3;
            // the single error is the other.txt conflict.
            Assert.Equal(2, vm.SuccessfulTransfers);
            Assert.Equal(3, vm.SuccessfulTransfersAndSkippedTransfers);
            Assert.Equal(1, vm.ErrorCount);
            var error = vm.GetErrors().Single();
            Assert.Equal(Path.Combine(destination, "Docs", "other.txt"), error.Path);
            Assert.Equal(TransferErrorState.ObjectConflict, error.ErrorState);
            // No .tmp file is left anywhere in the destination tree.
            Assert.Empty(Directory.GetFiles(destination, "*.tmp", SearchOption.AllDirectories));
        }

        [Fact]
        public void CancelStopsARunningDownload()
        {
            Start();
            // Twelve files of 65,536 bytes each, so the download takes long enough to be cancelled
            // partway.
            var files = Enumerable.Range(0, 12).Select(i => Write(Path.Combine("Many", "file" + i + ".bin"), new string('x', 1 << 16))).ToArray();
            Drop(new UploadQueueModel(_detector), files);
            var destination = Path.Combine(_folder, "downloads");
            Directory.CreateDirectory(destination);

            var vm = NewDownloads();
            int first = 0;
            // Subscribed with the transfer token, as DownloadViewModel subscribes; cancelled at the first bytes.
            Download(vm, destination).Subscribe(_ =>
            {
                // Interlocked.Exchange makes sure Cancel runs once, even if totals arrive on
                // several threads at once.
                if (Interlocked.Exchange(ref first, 1) == 0)
                {
                    vm.Cancel.Execute(null);
                }
            }, vm.Token);
            // Cancellation is seen through the transfer token that the items and the subscription
            // share.
            Assert.True(SpinWait.SpinUntil(() => vm.Token.IsCancellationRequested, Limit));

            Assert.Equal(TransferState.Cancelled, vm.State);
            // Gives items already running time to settle before counting what reached the
            // destination.
            Thread.Sleep(1000);
            Assert.True(Directory.GetFiles(destination).Length < files.Length);
        }

        /// <summary>An item that takes a while and notes in counts[1] the most items running at once.</summary>
        private sealed class Probe : TransferItem
        {
            /// <summary>
            /// counts[0] is the number running now and counts[1] the highest number seen.
            /// </summary>
            private readonly int[] _counts;

            public Probe(int[] counts) : base(new QueueFolder("probe"), string.Empty, string.Empty, "probe", CancellationToken.None)
            {
                _counts = counts;
            }

            public override IObservable<long> Transfer(NetworkDetector detector)
            {
                return Observable.Create<long>(async observer =>
                {
                    // The peak update is a read-compare-write, so it is locked; the running count
                    // uses Interlocked.
                    int running = Interlocked.Increment(ref _counts[0]);
                    lock (_counts) _counts[1] = Math.Max(_counts[1], running);
                    // The delay keeps items overlapping long enough for the queue's limit to be
                    // reached.
                    await Task.Delay(50);
                    Interlocked.Decrement(ref _counts[0]);
                    // Each item sends 1, so Sum equals the number of items that finished.
                    observer.OnNext(1);
                    observer.OnCompleted();
                });
            }
        }

        [Fact]
        public void AQueueRunsAtMostItsConfiguredNumberAtOnceAndCountsWhatEnds()
        {
            var counts = new int[2];
            // Probe items never touch storage, so the queue gets none.
            var queue = new DownloadQueueModel(null, _detector);

            var total = queue.Transfer(Enumerable.Range(0, 12).Select(_ => (TransferItem) new Probe(counts)).ToObservable()).Sum().ToTask();

            Assert.True(total.Wait(Limit));
            Assert.Equal(12, total.Result);
            Assert.Equal(12, queue.TotalCompleted);
            // With 12 items each lasting 50 ms, the peak should reach exactly
            // DownloadMaxTransfers.
            Assert.Equal(Configurables.DownloadMaxTransfers.Value, counts[1]);
        }

        [Fact]
        public void AccountPollingSetsQuotaUsageFileCountAndQuotaState()
        {
            // 100L << 20 is 104,857,600 bytes, and the two 5-byte files below use 10 of them.
            Start(quota: 100L << 20);
            Drop(new UploadQueueModel(_detector), Write("one.txt", "12345"), Write("two.txt", "67890"));
            var account = new AccountViewModel(_storage, _halt, new QuotaHandler());

            account.StartFetchAccountMetrics();
            Assert.True(account.AwaitQuotaTask().Wait(Limit));
            Assert.True(account.AwaitUsageTask().Wait(Limit));
            // Polling sets these values after its tasks finish, so the test spins until all three
            // show.
            Assert.True(SpinWait.SpinUntil(() => account.HasPolled && account.FileTotal == 2 && account.AccountUsageTotalBytes == 10, Limit));

            Assert.Equal(100L << 20, account.AccountQuotaBytes);
            Assert.Equal((100L << 20) - 10, account.AccountQuotaAvailableBytes);
            Assert.Equal(10, account.AccountUsageTotalBytes);
            Assert.Equal(2, account.FileTotal);
            // 104,857,590 bytes are left, below NearQuotaThreshold, so the state is Near.
            Assert.Equal(AccountQuotaStates.Near, account.QuotaState);
        }

        [Fact]
        public void TheQuotaStateIsOverWithNothingLeftNearBelowTheThresholdAndFineAbove()
        {
            var handler = new QuotaHandler();
            // No bytes left gives Over; one byte below the threshold gives Near, exactly the
            // threshold gives Fine, and a null response gives Unknown.
            Assert.Equal(AccountQuotaStates.Over, handler.HandleQuotaResponse(new CDSGetQuotaResponse { quota = 10, available = 0 }));
            Assert.Equal(AccountQuotaStates.Near, handler.HandleQuotaResponse(new CDSGetQuotaResponse { quota = 1L << 40, available = Constants.NearQuotaThreshold - 1 }));
            Assert.Equal(AccountQuotaStates.Fine, handler.HandleQuotaResponse(new CDSGetQuotaResponse { quota = 1L << 40, available = Constants.NearQuotaThreshold }));
            Assert.Equal(AccountQuotaStates.Unknown, handler.HandleQuotaResponse(null));
        }
    }
}
