/*
 * Exercises CDSStorageService against a StandInServer: building folder paths, uploading files with
 * completed, skipped and conflict outcomes, listing the drive into the local cache, walks that
 * fail or are cancelled, downloads, and quota and usage figures. The constructor starts the
 * server, adds its settings and signs in through StandInSettings.SignedInStorage, so every test
 * begins signed in. Many tests call ResetCache so that lookups must go to the server rather than
 * to nodes cached by earlier steps. Upload writes a local file and runs one upload to completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Utility;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.EventBus;
using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using SolraBex.StandIn;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// CDSStorageService against the stand-in, built and signed in as CloudDriveApplication builds it.
    /// </summary>
    public sealed class StorageTests : IDisposable
    {
        /// <summary>
        /// One folder per instance holds the server's data ("server") and the files to upload
        /// ("local").
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
        private readonly StandInServer _server;
        private readonly IDisposable _settings;
        private readonly NetworkDetector _detector = new NetworkDetector();
        private readonly CDSStorageService _storage;
        /// <summary>
        /// Read before sign-in changes them, so Dispose can put them back.
        /// </summary>
        private readonly string _domain = UserInfo.Domain, _country = UserInfo.AuthCountry;

        public StorageTests()
        {
            LogManager.Attach(EventStream.Observer);
            _server = StandInServer.Start(Path.Combine(_folder, "server"));
            _settings = ConfigurableManager.Initialize(false);
            // Must follow Initialize, which the sources it adds belong to.
            StandInSettings.Use(_server, _folder);

            // Fails the constructor through Assert if sign-in to the default account does not
            // succeed.
            _storage = StandInSettings.SignedInStorage(_detector);
        }

        public void Dispose()
        {
            // The account check sets these process-wide; other tests read them.
            UserInfo.Domain = _domain;
            UserInfo.AuthCountry = _country;
            // The cache is reset before the server is stopped.
            _storage.ResetCache();
            _settings.Dispose();
            _server.Dispose();
            // A temp folder that cannot be deleted does not fail the test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        private FileUploadItem Upload(string remotePath, string text)
        {
            var localFolder = Path.Combine(_folder, "local");
            // A queue row as UploadQueueModel.Add makes it: the file is LocalParentDirectory\CompletionPath.
            var local = Path.Combine(localFolder, remotePath);
            // Creates parent folders for nested remote paths such as Docs\notes.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, text);
            // text.Length is passed as the size; every test uploads ASCII text, where characters
            // and bytes match.
            var row = new QueueFileUpload(local, localFolder, remotePath, text.Length, null);
            var item = new FileUploadItem(row, "", localFolder, remotePath, _storage, CancellationToken.None, _ => true);
            // Blocks until the upload's observable completes, so item.State is final when
            // returned.
            _storage.UploadFileAsync(item).ToList().Wait();
            return item;
        }

        private CDSNode Root()
        {
            // Blocks on the server call and returns the root node.
            return _storage.GetRootAsync().Result.Content;
        }

        [Fact]
        public void CreatesACloudFolderPath()
        {
            // Three levels, none existing yet, so every level has to be created.
            var path = Path.Combine("Trips", "2020", "Rome");
            var response = _storage.UploadAsync(new UploadItem(path), false).Result;
            Assert.Equal(RequestStatus.Success, response.Status);
            Assert.Equal(path, response.Content.node.Path);

            // Found again on the server, level by level, with the local cache emptied.
            _storage.ResetCache();
            var found = _storage.CheckCDSPathAsync(path, Root(), null).Result;
            Assert.Equal(path, found.Content.Path);
            Assert.Equal(CDSType.Directory, found.Content.Type);
        }

        [Fact]
        public void AnUploadOfAnExistingFileFindsItsFolder()
        {
            var item = Upload(Path.Combine("Docs", "notes.txt"), "text");
            _storage.ResetCache();

            // For a file's item this returns the folder the file sits in, found on the server
            // after the cache reset.
            var folder = _storage.CreateCDSPathAsync(new UploadItem(item), _storage.Service.FriendlyName, null).Result.Content;
            Assert.Equal("Docs", folder.Path);
            Assert.Equal(CDSType.Directory, folder.Type);
        }

        [Fact]
        public void UploadsAFileIntoAFolderSkipsTheSameContentAndRefusesOtherContent()
        {
            var path = Path.Combine("Docs", "notes.txt");
            // Three outcomes for the same path: the first upload completes, the same text is
            // skipped, other text is a conflict.
            Assert.Equal(FileState.Completed, Upload(path, "first").State);
            _storage.ResetCache();
            var node = _storage.CheckCDSPathAsync(path, Root(), null).Result.Content;
            Assert.Equal(path, node.Path);
            Assert.Equal(CDSType.File, node.Type);

            Assert.Equal(FileState.Skipped, Upload(path, "first").State);
            var other = Upload(path, "other content");
            Assert.Equal(FileState.Conflict, other.State);
            Assert.Equal(TransferErrorState.ObjectConflict, other.ErrorState);
        }

        [Fact]
        public void AFolderWhereAFileStandsIsAConflict()
        {
            var path = Path.Combine("Docs", "taken");
            Upload(path, "a file");
            // Creating a folder where a file of that name stands returns ObjectConflict.
            Assert.Equal(RequestStatus.ObjectConflict, _storage.UploadAsync(new UploadItem(path), false).Result.Status);
        }

        [Fact]
        public void ListsTheWholeDriveIntoTheCacheAndPagesItBack()
        {
            // Files at depths zero, one and two, so the listing must descend through two folder
            // levels.
            var paths = new[] { "a.txt", Path.Combine("A", "b.txt"), Path.Combine("A", "B", "c.txt") };
            foreach (var path in paths)
            {
                Upload(path, path);
            }
            _storage.ResetCache();

            // Fills the cache from the server; EnumeratingCloud drops back to false once it
            // finishes.
            _storage.EnumerateCloudAsync(Root(), null, null).Wait();
            Assert.False(_storage.EnumeratingCloud);

            var queue = new DownloadQueueModel(_storage, _detector);
            // Pages the cached nodes out through a DownloadQueueModel.
            var nodes = _storage.EnumerateToDatabaseAsync(queue, CancellationToken.None).ToList().Wait();
            var listed = nodes.Where(n => n.Type != CDSType.Root).Select(n => n.Path).ToList();
            // No path appears twice in what is paged back.
            Assert.Equal(listed.Distinct().Count(), listed.Count);
            // Folders A and A\B appear as well as the three files, since the listing covers every
            // node except the root.
            Assert.Equal(paths.Concat(new[] { "A", Path.Combine("A", "B") }).OrderBy(p => p), listed.OrderBy(p => p));
        }

        [Fact]
        public void AWalkFailsWhenAnEarlierSubtreeFailsAndStopsWhenCancelled()
        {
            Upload(Path.Combine("A", "X", "x.txt"), "x");
            Upload(Path.Combine("B", "Y", "y.txt"), "y");
            _storage.ResetCache();
            // A's listing is cached with X in it; X then goes from the server, so listing X fails.
            var x = _storage.CheckCDSPathAsync(Path.Combine("A", "X"), Root(), null).Result.Content;
            // X is removed from the server while A's cached listing still names it.
            Assert.Equal(RequestStatus.Success, _storage.Service.BulkPurge(new List<string> { x.NodeId }, true).Result.Status);
            var a = _storage.CheckCDSPathAsync("A", Root(), null).Result.Content;
            var b = _storage.CheckCDSPathAsync("B", Root(), null).Result.Content;

            // A comes before B, so the failure under A makes the whole walk Fatal.
            var walk = _storage.GetNodesRecursiveAsync(new Dictionary<string, CDSNode>(), new List<CDSNode> { a, b }).Result;
            Assert.Equal(RequestStatus.Fatal, walk.Status);
            // A full enumeration meets the same failure and throws ArgumentException.
            Assert.Throws<ArgumentException>(() => _storage.EnumerateCloudAsync(Root(), null, null).GetAwaiter().GetResult());

            // The root's listing is cached, so the cancelled token is first met below it.
            Assert.ThrowsAny<OperationCanceledException>(() => _storage.GetAllCDSNodesAsync(new CancellationToken(true)).GetAwaiter().GetResult());
        }

        [Fact]
        public void AnAddTheCacheAlwaysRefusesFailsAfterItsRetries()
        {
            // A node without an id breaks the table's key on every attempt.
            var node = new CDSNode((CDSDataItem)null, "nowhere", true) { NodeId = null };
            // Run on its own task so the wait below can bound the retries to 30 seconds.
            var add = Task.Run(() => _storage.AddToDatabaseWithRetry(node));
            // Index 0 means the add ended within the bound, by failing rather than hanging.
            Assert.Equal(0, Task.WaitAny(new[] { add }, TimeSpan.FromSeconds(30)));
            // The failure that ends the retries is the cache's SQLite exception.
            Assert.IsAssignableFrom<SQLite.SQLiteException>(add.Exception.GetBaseException());
        }

        [Fact]
        public void DownloadsANodesContent()
        {
            var path = Path.Combine("Docs", "fetch.txt");
            Upload(path, "bytes to fetch");
            var node = _storage.CheckCDSPathAsync(path, Root(), null).Result.Content;

            // Downloads by node; the response content is a readable stream.
            var response = _storage.DownloadFileAsync(node, null).Result;
            Assert.Equal(RequestStatus.Success, response.Status);
            using (var reader = new StreamReader(response.Content))
            {
                Assert.Equal("bytes to fetch", reader.ReadToEnd());
            }
        }

        [Fact]
        public void AFolderHasNoContentToDownload()
        {
            var folder = _storage.UploadAsync(new UploadItem("Empty"), false).Result.Content.node;
            // A folder node throws NotImplementedException instead of returning a response.
            Assert.Throws<NotImplementedException>(() => _storage.DownloadFileAsync(folder, null).GetAwaiter().GetResult());
        }

        [Fact]
        public void GivesQuotaUsageFileCountAndCampaign()
        {
            // A campaign.json in the server's data folder is what GetCampaignAsync returns.
            File.WriteAllText(Path.Combine(_server.DataFolder, "campaign.json"), "{\"splashId\":\"spring\",\"splashtext\":\"More room\",\"url\":\"http://127.0.0.1/offer\"}");
            Upload("one.txt", "12345");
            Upload(Path.Combine("Docs", "two.txt"), "1234567890");

            Assert.True(_storage.GetQuotaAsync().Result.Content.quota > 0);
            var usage = _storage.GetUsageAsync().Result.Content;
            // 5 + 10 = 15 bytes uploaded, spread over the four categories.
            Assert.Equal(15, usage.doc.total.bytes + usage.other.total.bytes + usage.photo.total.bytes + usage.video.total.bytes);
            // A count of files, not a sum of their bytes; a folder's count is of its own files.
            Assert.Equal(2, _storage.GetFileTotalAsync().Result.Content);
            // The root holds only one.txt itself; two.txt sits under Docs.
            Assert.Equal(1, _storage.GetFileTotalAsync(Root()).Result.Content);
            Assert.Equal("spring", _storage.GetCampaignAsync().Result.Content.splashId);
        }
    }
}
