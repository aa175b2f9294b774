using System.IO;
using System.Threading;
using System.Reactive;
using System.Reactive.Linq;
using Newtonsoft.Json.Linq;
using Platform.Utility;
using SolraBex.Configuration;
using SolraBex.Configuration.Sources;
using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Backoff;
using SolraBex.Services.Storage.CDS;
using SolraBex.StandIn;
using Xunit;

namespace SolraBex.Tests
{
    /// <summary>
    /// The stand-in, as the tests reach it: the settings pointed at it as the program's withConfig option
    /// does, and the storage service signed in to it.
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
                InitialConfigPath = WithConfig,
                FsEvents = Observable.Never<Platform.Storage.FileSystemEventArgs>(),
                Terminator = Observable.Never<Unit>(),
            }.Build());
            return settings;
        }

        /// <summary>
        /// The storage service signed in to the stand-in's default account as CloudDriveApplication
        /// builds it, with the account check LoginModel runs after sign-in done.
        /// </summary>
        public static CDSStorageService SignedInStorage(NetworkDetector detector)
        {
            var http = new HttpClientProvider(detector);
            var panda = new PandaAuthenticationService(new HttpPandaService(http, new PandaRetryHandler(detector)));
            Assert.Equal(RequestStatus.Success, panda.LoginAsync(new LoginCredentials("user@example.com", "secret"), CancellationToken.None).Result.StatusCode);
            var storage = new CDSStorageService(new CDSAuthentication(panda), new PandaAuthenticatedHttpClientProvider(http, panda), CancellationToken.None, detector);
            storage.Service.ValidateAccount(CancellationToken.None).Wait();
            storage.ResetCache();
            return storage;
        }
    }
}
