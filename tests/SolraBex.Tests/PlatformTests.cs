/*
 * Tests Platform helpers one by one: Require and Assume argument checks, the dispatcher scope,
 * install IDs and registry-backed data stores, the file watcher, stream wrappers that report or
 * cancel, and MD5. Registry tests work under _rootPath, a fresh key for each test that Dispose
 * deletes, and the file watcher tests make their own temp folders. Network lets a test raise a
 * disconnection by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Platform.Diagnostics;
using Platform.Storage;
using Platform.Utility;
using Platform.Utility.Streams;
using Xunit;

namespace SolraBex.Tests
{
    public class PlatformTests : IDisposable
    {
        // Each test works under its own HKCU key (kept in ~/.mono/registry under Mono).
        private readonly string _rootPath = @"Software\SolraBexTests\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // false means an absent key is not an error, for tests that never created it.
            Registry.CurrentUser.DeleteSubKeyTree(_rootPath, false);
        }

        /// <summary>
        /// Gives Require's owner form an object whose property can be set and cleared.
        /// </summary>
        private class Builder
        {
            public string Service { get; set; }
        }

        /// <summary>
        /// Lets a test raise NetworkDisconnected on demand; the other events are never raised.
        /// </summary>
        private class Network : INetworkChangeEventSource
        {
            public event EventHandler NetworkAddressChanged;
            public event EventHandler NetworkConnected;
            public event EventHandler NetworkDisconnected;
            /// <summary>
            /// Raises the event directly, so a stream must have subscribed to it first.
            /// </summary>
            public void Disconnect() { NetworkDisconnected(this, EventArgs.Empty); }
            public void Unsubscribe() { }
        }

        [Fact]
        public void RequireHandsBackTheValueAndNamesTheNullArgument()
        {
            string service = "svc";
            // IsNotNull returns the argument itself, through both the static and the extension
            // form, and accepts value types such as DateTime too.
            Assert.Same(service, Require.IsNotNull(service, "service"));
            Assert.Same(service, service.IsNotNull("service"));
            Assert.Equal(DateTime.MinValue, Require.IsNotNull(DateTime.MinValue));

            string missing = null;
            // ParamName comes from the string given or from the member named in the lambda.
            Assert.Equal("missing", Assert.Throws<ArgumentNullException>(() => Require.IsNotNull(missing, "missing")).ParamName);
            Assert.Equal("missing", Assert.Throws<ArgumentNullException>(() => Require.IsNotNull(missing, () => missing)).ParamName);
            Assert.Equal("missing", Assert.Throws<ArgumentNullException>(() => Require.IsNotNull(() => missing)).ParamName);

            // The owner form evaluates the member itself.
            var builder = new Builder { Service = "svc" };
            Assert.Equal("svc", Require.IsNotNull<string>(builder, () => builder.Service));
            builder.Service = null;
            // With the owner form, the failing member's own name, Service, is the ParamName.
            Assert.Equal("Service", Assert.Throws<ArgumentNullException>(() => Require.IsNotNull<string>(builder, () => builder.Service)).ParamName);
        }

        [Fact]
        public void RequireRejectsEmptyStringsAndBrokenEqualities()
        {
            string empty = "";
            Assert.Equal("empty", Assert.Throws<ArgumentException>(() => Require.IsNotNullOrEmpty(empty, () => empty)).ParamName);
            // Assert.Throws wants the exact type, so null must give ArgumentNullException while ""
            // gives a plain ArgumentException.
            Assert.Throws<ArgumentNullException>(() => Require.IsNotNullOrEmpty(null, "path"));

            Assert.True(Require.AreEqual(true, true, "flag", "differs"));
            var mismatch = Assert.Throws<ArgumentException>(() => Require.AreEqual(false, true, "flag", "differs"));
            Assert.Equal("flag", mismatch.ParamName);
            // StartsWith because ArgumentException adds the parameter name after the message.
            Assert.StartsWith("differs", mismatch.Message);

            var scope = new object();
            // Two distinct objects count as not equal; the same object twice throws.
            Assert.True(Require.AreNotEqual(scope, new object(), "scope", "not initialized"));
            Assert.Throws<ArgumentException>(() => Require.AreNotEqual(scope, scope, "scope", "not initialized"));
        }

        [Fact]
        public void AssumeReportsBrokenRulesWithoutThrowing()
        {
            // Assume returns false where the matching Require check throws.
            Assert.False(Assume.IsNotNullOrEmpty("", "empty"));
            Assert.True(Assume.IsNotNullOrEmpty("x", "empty"));
            Assert.False(Assume.IsNotNull(null));
            // A long and an int of the same value count as equal.
            Assert.True(Assume.AreEqual(3L, 3, "length"));
            Assert.False(Assume.AreEqual(3L, 2, "length"));
        }

        [Fact]
        public void AllowDispatcherScopesTheAllowedDispatcher()
        {
            using (Require.AllowDispatcher())
            {
                // Dispatcher.CurrentDispatcher is this test thread's dispatcher; the scope makes
                // it the allowed one until it is disposed, after which none is set.
                Assert.Same(Dispatcher.CurrentDispatcher, Require.AllowedDispatcher);
            }

            Assert.Null(Require.AllowedDispatcher);
        }

        [Fact]
        public void EnsureInstallIdKeepsOneIdAcrossCalls()
        {
            // The first call in a fresh key creates a GUID and sets IsFirstInstall; the second
            // call returns the stored ID instead of a new one.
            string first = Platform.Environment.EnsureInstallId(_rootPath, "ClientInfo|SerialNumber");

            Assert.True(Guid.TryParse(first, out _));
            Assert.True(Platform.Environment.IsFirstInstall);
            Assert.Equal(first, Platform.Environment.EnsureInstallId(_rootPath, "ClientInfo|SerialNumber"));
        }

        [Fact]
        public void UnprotectedStoreRoundTripsATokenUnderItsSubkey()
        {
            using (RegistryKey root = Platform.Environment.OpenApplicationKey(_rootPath))
            {
                var store = new UnprotectedDataStore(root);
                store.SetValue("UserInfo|Email", new JValue("a@example.test"));

                Assert.Equal("a@example.test", store.GetValue("UserInfo|Email"));
                // A "UserInfo|Email" key is stored as a value named Email in the UserInfo subkey
                // of the root.
                Assert.Equal("a@example.test", root.OpenSubKey("UserInfo").GetValue("Email"));
                // A value never written reads as null.
                Assert.Null(store.GetValue("UserInfo|Name"));
                // A key without the separator is refused rather than written at the root.
                Assert.Throws<ArgumentException>(() => store.SetValue("Email", "x"));
            }
        }

        [Fact]
        public void ProtectedStoreRoundTripsAValueKeptEncrypted()
        {
            using (RegistryKey root = Platform.Environment.OpenApplicationKey(_rootPath))
            {
                var store = new ProtectedDataStore(root);
                store.SetValue("UserInfo|RefreshToken", new JValue("secret-token"));

                Assert.Equal("secret-token", store.GetValue("UserInfo|RefreshToken"));
                // Stored as a registry byte array whose bytes don't include the plain UTF-8 text.
                var stored = Assert.IsType<byte[]>(root.OpenSubKey("UserInfo").GetValue("RefreshToken"));
                Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(stored));
                // The plain store sees no string there, so it reads the value as absent.
                Assert.Null(new UnprotectedDataStore(root).GetValue("UserInfo|RefreshToken") as string);
            }
        }

        [Fact]
        public async Task FileWatcherReportsAWriteToItsFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SolraBexTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "settings.json");
            File.WriteAllText(file, "{}");
            try
            {
                var written = new TaskCompletionSource<Platform.Storage.FileSystemEventArgs>();
                using (Platform.Storage.FileSystemWatcher.GetWatcher(file)
                    .Where(e => e.EventType == FileSystemEventType.Modification)
                    .Subscribe(e => written.TrySetResult(e)))
                {
                    // A write to another file in the same folder comes first; since the first
                    // Modification event must carry this file's path, that write must not be
                    // reported as one.
                    File.WriteAllText(Path.Combine(dir, "other.json"), "{}");
                    File.WriteAllText(file, "{\"a\":1}");

                    // The 10-second delay bounds the wait: the watcher's task must finish first.
                    Assert.Same(written.Task, await Task.WhenAny(written.Task, Task.Delay(TimeSpan.FromSeconds(10))));
                    Assert.Equal(file, (await written.Task).FullPath);
                }
            }
            finally
            {
                // Runs after the using block has disposed the subscription.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task FileWatcherReportsAMissingFolderAsAnError()
        {
            // A folder named by a fresh GUID doesn't exist; FirstAsync takes the first event the
            // watcher gives.
            var first = await Platform.Storage.FileSystemWatcher.GetWatcher(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.json"))
                .FirstAsync();

            Assert.Equal(FileSystemEventType.Error, first.EventType);
            // The missing folder arrives as an Error event carrying an ArgumentException, not as
            // an exception from GetWatcher.
            Assert.IsType<ArgumentException>(first.Error);
        }

        [Fact]
        public void PositionReportingStreamReportsEachWriteAndCompletesOnDispose()
        {
            var stream = new PositionReportingStream(new MemoryStream());
            var positions = new List<long>();
            bool completed = false;
            stream.Subscribe(positions.Add, () => completed = true);

            stream.Write(new byte[3], 0, 3);
            stream.Write(new byte[4], 0, 4);
            stream.Dispose();

            // Positions are running totals: 3 after the first write, then 3 + 4 = 7 after the
            // second.
            Assert.Equal(new long[] { 3, 7 }, positions);
            Assert.True(completed);
        }

        [Fact]
        public void WriteReportingStreamReportsTheBytesOfEachWrite()
        {
            var stream = new WriteReportingStream(new MemoryStream());
            var counts = new List<long>();
            stream.BytesWritten.Subscribe(counts.Add);

            stream.Write(new byte[2], 0, 2);
            // Reports the count, not the offset: writing 2 bytes from offset 1 reports 2, and
            // WriteByte reports 1.
            stream.Write(new byte[4], 1, 2);
            stream.WriteByte(0);

            // The callers add these up (FileDownloadItem's progress, DownloadViewModel's Scan).
            Assert.Equal(new long[] { 2, 2, 1 }, counts);
        }

        [Fact]
        public void CancellingStreamsRefuseIoAfterCancellationOrDisconnection()
        {
            var cts = new CancellationTokenSource();
            var cancellable = new CancellableStream(new MemoryStream(), cts.Token);
            cancellable.Write(new byte[1], 0, 1);
            cts.Cancel();
            // After Cancel, the next Write throws exactly OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => cancellable.Write(new byte[1], 0, 1));

            var network = new Network();
            var download = new NetworkDisconnectionCancellationStream(new MemoryStream(new byte[4]), network);
            // Reads work while connected, 2 of 4 bytes here; after Disconnect the next read throws
            // even though 2 bytes remain.
            Assert.Equal(2, download.Read(new byte[2], 0, 2));
            network.Disconnect();
            Assert.Throws<OperationCanceledException>(() => download.Read(new byte[2], 0, 2));
        }

        [Fact]
        public async Task MD5GivesLowerCaseHexAndHashesStreams()
        {
            byte[] data = Encoding.ASCII.GetBytes("abc");
            // The hash comes back as lower-case hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5.ComputeMD5(data).GetMD5String());

            var stream = new MemoryStream(data);
            Assert.Equal(MD5.ComputeMD5(data), await MD5.ComputeMD5Async(stream, CancellationToken.None));
            // ComputeMD5Async has disposed the stream, which is why CanRead is false.
            Assert.False(stream.CanRead);
        }
    }
}
