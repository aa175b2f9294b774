using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;
using SolraBex.Configuration;
using SolraBex.Configuration.Sources;
using SolraBex.StandIn;

namespace SolraBex.Tests
{
    /// <summary>
    /// Points the settings at a stand-in server as the program's withConfig option does: the stand-in's
    /// settings file, with its port, read by a JSON file source (inside ConfigurableManager's scope).
    /// </summary>
    internal static class StandInSettings
    {
        private static ConfigurablePath WithConfig;

        public static JObject Use(StandInServer server, string folder, JObject extra = null)
        {
            var settings = JObject.Parse(File.ReadAllText("standin.settings.json").Replace("http://127.0.0.1:8642/", server.BaseUri.ToString()));
            settings.Merge(extra);
            File.WriteAllText(Path.Combine(folder, "settings.json"), settings.ToString());
            WithConfig = new ConfigurablePath(() => WithConfig, Path.Combine(folder, "settings.json"));
            ConfigurableManager.AddSource(new JsonFileWatcherConfigurationSource.Builder
            {
                Name = "withConfig",
                Options = ConfigurableOption.Tunable,
                InitalConfigPath = WithConfig,
                FsEvents = Observable.Never<Platform.Storage.FileSystemEventArgs>(),
                Terminator = Observable.Never<Unit>(),
            }.Build());
            return settings;
        }
    }
}
