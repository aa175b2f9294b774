using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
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
        public static readonly Configurable<int> Retries = new Configurable<int>(() => Retries, 3,
            "How often a call is tried.", "0 turns retries off.");
    }

    public class ConfigurationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SolraBexConfigTests", Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_dir);
            LogManager.Attach(System.Reactive.Observer.Create<LogEvent>(_ => { }));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ExportWritesTheRemoteItemsWithTheirUsageAndResolvedValues()
        {
            string path = Path.Combine(_dir, "remote.json");
            // As CloudDriveProcess.ExportRemoteConfig: the main assembly and all it references.
            Assembly main = typeof(ConfigurationTests).Assembly;
            var names = new List<AssemblyName>(main.GetReferencedAssemblies()) { main.GetName() };

            using (ConfigurableManager.Initialize(false))
            {
                var tuned = new MemoryConfigurationSource();
                ConfigurableManager.AddSource(tuned);
                tuned.SetValue(S3Configuration.Interval, new JValue("00:01:00"));

                ConfigurableManager.ExportConfigurables(names, ConfigurableOption.Normal, path, new[] { "Remote Configurables" }).Wait();
            }

            JObject json = JObject.Parse(File.ReadAllText(path));
            Assert.Equal(new[] { "Remote Configurables" }, json["__usage__"].ToObject<string[]>());
            Assert.Equal(3, (int)json["ExportedSettings.Retries"]);
            Assert.Equal(ExportedSettings.Retries.Usage, json["ExportedSettings.Retries__usage__"].ToObject<string[]>());
            Assert.Equal("00:01:00", (string)json["S3Configuration.Interval"]);
            Assert.Null(json["S3Configuration.Interval__usage__"]);
            // Neither the TestOnly nor the user's settings are remote.
            Assert.Null(json["S3Configuration.IsDownloadEnabled"]);
            Assert.Null(json["UserInfo.Email"]);
        }
    }
}
