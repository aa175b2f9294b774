/*
 * Checks how ConfigurableManager turns stacked sources into item values: watched JSON files,
 * registry-backed stores, in-memory sources, and the export of Remote items. Each test opens its
 * own scope with Initialize(false) and adds its sources in order. The asserts show that a later
 * source wins only for items its options allow it to set, and that a value goes back to its
 * default when its scope ends or its file is deleted. Files live in a temporary directory and
 * registry data under a test key; Dispose removes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Platform.Storage;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics.Logging;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// Settings of this (main) assembly, exported as ExportRemoteConfig exports the program's own.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class ExportedSettings
    {
        /// <summary>
        /// The class is marked Remote, so the export test expects this default of 3 and its two
        /// usage lines in the output.
        /// </summary>
        public static readonly Configurable<int> Retries = new Configurable<int>(() => Retries, 3,
            "How often a call is tried.", "0 turns retries off.");
    }

    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// The field is static, so every test in the class uses the same path. The constructor
        /// creates the directory again after the previous test's Dispose deleted it.
        /// </summary>
        private static readonly string _dir = Path.Combine(Path.GetTempPath(), "SolraBexConfigTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The key sits under HKEY_CURRENT_USER. Dispose passes false, so tests that never wrote to
        /// it do not throw there.
        /// </summary>
        private const string RegistryRoot = @"Software\SolraBexTests\Configuration";

        // The files behind the two JSON sources: the withConfig file and the downloaded remote one.
        public static readonly ConfigurablePath TunedFile = new ConfigurablePath(() => TunedFile, Path.Combine(_dir, "withConfig.json"));
        public static readonly ConfigurablePath RemoteFile = new ConfigurablePath(() => RemoteFile, Path.Combine(_dir, "remote.json"));

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_dir);
            LogManager.Attach(SolraBex.EventBus.EventStream.Observer); // the program's bus: static loggers keep the sink they first get
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            Registry.CurrentUser.DeleteSubKeyTree(RegistryRoot, false);
        }

        // Built as CloudDriveProcess.InitializeGlobals and CloudDriveApplication.InitializeConfiguration build theirs.
        private static JsonFileWatcherConfigurationSource JsonSource(string name, ConfigurableOption options, ConfigurablePath path)
        {
            // FsEvents watches the same path the source reads first, which is how later edits and
            // deletions reach the source.
            return new JsonFileWatcherConfigurationSource.Builder
            {
                Name = name,
                Options = options,
                InitialConfigPath = path,
                FsEvents = Platform.Storage.FileSystemWatcher.GetWatcher(path.ValueAsPath),
                Terminator = new Subject<Unit>(),
            }.Build();
        }

        [Fact]
        public void SourceOrderAndOptionBitsDecideTheValue()
        {
            // Both files give the same three items different values, so each assert shows which
            // source supplied the value.
            File.WriteAllText(TunedFile.ValueAsPath, @"{ ""S3Configuration.Interval"": ""00:01:00"", ""S3Configuration.IsDownloadEnabled"": false, ""UserInfo.Name"": ""Tuned"" }");
            File.WriteAllText(RemoteFile.ValueAsPath, @"{ ""S3Configuration.Interval"": ""00:02:00"", ""S3Configuration.IsDownloadEnabled"": true, ""UserInfo.Name"": ""Remote"" }");

            using (ConfigurableManager.Initialize(false))
            {
                ConfigurableManager.AddSource(JsonSource("withConfig", ConfigurableOption.Tunable, TunedFile));
                Assert.Equal(TimeSpan.FromMinutes(1), S3Configuration.Interval.Value);

                // Added after the tuned file, this source overrides Interval (1 minute becomes 2)
                // but not the other two items, which keep their tuned values.
                ConfigurableManager.AddSource(JsonSource("S3Configuration", ConfigurableOption.Settable, RemoteFile));
                // The newer source wins for a Remote item, but the remote file can't set a TestOnly or a user item.
                Assert.Equal(TimeSpan.FromMinutes(2), S3Configuration.Interval.Value);
                Assert.False(S3Configuration.IsDownloadEnabled.Value);
                Assert.Equal("Tuned", UserInfo.Name.Value);
                // Neither file names CustomerID, so it keeps its default.
                Assert.Equal("UNKNOWN_CUSTOMER", UserInfo.CustomerID.Value);
            }

            // Disposing the scope drops both sources, and Interval returns to its default of 10
            // minutes.
            Assert.Equal(TimeSpan.FromMinutes(10), S3Configuration.Interval.Value);
        }

        [Fact]
        public void JsonFileSourcePicksUpAnEditAndADeletion()
        {
            File.WriteAllText(TunedFile.ValueAsPath, @"{ ""HealthMetricsConfiguration.MaxLogFiles"": 7 }");

            using (ConfigurableManager.Initialize(false))
            {
                ConfigurableManager.AddSource(JsonSource("withConfig", ConfigurableOption.Tunable, TunedFile));
                Assert.Equal(7, HealthMetricsConfiguration.MaxLogFiles.Value);

                File.WriteAllText(TunedFile.ValueAsPath, @"{ ""HealthMetricsConfiguration.MaxLogFiles"": 9 }");
                // The change arrives through the file watcher on another thread, so the test polls
                // for up to 10 seconds instead of reading the value once.
                Assert.True(SpinWait.SpinUntil(() => HealthMetricsConfiguration.MaxLogFiles.Value == 9, TimeSpan.FromSeconds(10)));

                // With the file deleted, the source stops supplying a value and MaxLogFiles falls
                // back to 5.
                File.Delete(TunedFile.ValueAsPath);
                Assert.True(SpinWait.SpinUntil(() => HealthMetricsConfiguration.MaxLogFiles.Value == 5, TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void UserSettingsAreKeptInTheRegistryStores()
        {
            using (RegistryKey key = Platform.Environment.OpenApplicationKey(RegistryRoot))
            using (ConfigurableManager.Initialize(false))
            {
                // Both stores sit over the same key: the unprotected one keeps the email and the
                // protected one keeps the refresh token.
                var unprotectedSource = new DataStoreConfigurationSource("UnprotectedConfig", new UnprotectedDataStore(key));
                var protectedSource = new DataStoreConfigurationSource("ProtectedConfig", new ProtectedDataStore(key));
                ConfigurableManager.AddSource(unprotectedSource);
                ConfigurableManager.AddSource(protectedSource);

                // As LoginModel keeps a signed-in user.
                unprotectedSource.SetValue(UserInfo.Email, new JValue("user@example.test"));
                protectedSource.SetValue(UserInfo.RefreshToken, new JValue("refresh-token"));
                Assert.Equal("user@example.test", UserInfo.Email.Value);
            }

            // The next start reads them back from the registry.
            using (RegistryKey key = Platform.Environment.OpenApplicationKey(RegistryRoot))
            using (ConfigurableManager.Initialize(false))
            {
                // New key handles and a new scope are used, so only what was written to the
                // registry can carry the values over.
                ConfigurableManager.AddSource(new DataStoreConfigurationSource("UnprotectedConfig", new UnprotectedDataStore(key)));
                ConfigurableManager.AddSource(new DataStoreConfigurationSource("ProtectedConfig", new ProtectedDataStore(key)));
                Assert.Equal("user@example.test", UserInfo.Email.Value);
                Assert.Equal("refresh-token", UserInfo.RefreshToken.Value);
                // Name was never written to either store, so it reads as an empty string.
                Assert.Equal(string.Empty, UserInfo.Name.Value);
            }
        }

        [Fact]
        public void ExportWritesTheRemoteItemsWithTheirUsageAndResolvedValues()
        {
            string path = Path.Combine(_dir, "export.json");
            // As CloudDriveProcess.ExportRemoteConfig: the main assembly and all it references.
            Assembly main = typeof(ConfigurationTests).Assembly;
            // The main assembly is added to its own references, so settings declared here, such as
            // ExportedSettings, are exported too.
            var names = new List<AssemblyName>(main.GetReferencedAssemblies()) { main.GetName() };

            using (ConfigurableManager.Initialize(false))
            {
                var tuned = new MemoryConfigurationSource();
                ConfigurableManager.AddSource(tuned);
                tuned.SetValue(S3Configuration.Interval, new JValue("00:01:00"));

                // The last argument becomes the file's top-level __usage__ array. Wait blocks
                // until the file is written, before the scope closes.
                ConfigurableManager.ExportConfigurables(names, ConfigurableOption.Normal, path, new[] { "Remote Configurables" }).Wait();
            }

            JObject json = JObject.Parse(File.ReadAllText(path));
            Assert.Equal(new[] { "Remote Configurables" }, json["__usage__"].ToObject<string[]>());
            // Retries has the default 3 and a usage entry. Interval has the value resolved from
            // the memory source (00:01:00) and no usage entry.
            Assert.Equal(3, (int)json["ExportedSettings.Retries"]);
            Assert.Equal(ExportedSettings.Retries.Usage, json["ExportedSettings.Retries__usage__"].ToObject<string[]>());
            Assert.Equal("00:01:00", (string)json["S3Configuration.Interval"]);
            Assert.Null(json["S3Configuration.Interval__usage__"]);
            // Neither the TestOnly nor the user's settings are remote.
            Assert.Null(json["S3Configuration.IsDownloadEnabled"]);
            Assert.Null(json["UserInfo.Email"]);
        }

        [Fact]
        public void ANestedScopeStillReadsTheSourcesOfItsOuterScope()
        {
            using (ConfigurableManager.Initialize(false))
            {
                var outer = new MemoryConfigurationSource();
                ConfigurableManager.AddSource(outer);
                outer.SetValue(S3Configuration.Interval, new JValue("00:01:00"));

                // The nested scope adds its own source but can still read the outer scope's
                // Interval of 1 minute.
                using (ConfigurableManager.Initialize(false))
                {
                    var inner = new MemoryConfigurationSource();
                    ConfigurableManager.AddSource(inner);
                    inner.SetValue(KillSwitchConfiguration.Interval, new JValue("00:02:00"));
                    Assert.Equal(TimeSpan.FromMinutes(1), S3Configuration.Interval.Value);
                    Assert.Equal(TimeSpan.FromMinutes(2), KillSwitchConfiguration.Interval.Value);
                }

                // The outer source still updates its scope once the nested one is gone.
                outer.SetValue(S3Configuration.Interval, new JValue("00:03:00"));
                // After the nested scope is disposed, the outer source still updates its value,
                // and the nested scope's value is gone: KillSwitch's Interval is back to 5
                // minutes.
                Assert.Equal(TimeSpan.FromMinutes(3), S3Configuration.Interval.Value);
                Assert.Equal(TimeSpan.FromMinutes(5), KillSwitchConfiguration.Interval.Value);
            }
        }
    }
}
