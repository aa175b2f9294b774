using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using Newtonsoft.Json;

namespace SolraBex.Configuration.Sources
{
    // The constructor: the file is loaded once, then reloaded on each event of the watcher until
    // the terminator fires or the source is disposed.
    public partial class JsonFileWatcherConfigurationSource
    {
        private JsonFileWatcherConfigurationSource(Builder builder)
            : base(builder.Name, builder.Options)
        {
            _values = new Dictionary<string, ConfigurationValue>();
            var path = builder.InitialConfigPath;

            // AddSource waits on InitTask, possibly on the UI thread, so the load runs off it.
            InitTask = Task.Run(() => Load(path).ToTask());

            // One reload at a time; listeners are told after each.
            _subscriptions = builder.FsEvents
                .Select(_ => Load(path))
                .Concat()
                .TakeUntil(builder.Terminator)
                .Subscribe(_ => UpdateConfiguration?.Invoke(), ex => _log.Event(LogEvents.JsonFileIOException, ex));
        }

        // A missing file leaves no values; a file that can't be read or parsed keeps the last ones.
        private IObservable<Unit> Load(ConfigurablePath path)
        {
            return Observable.FromAsync(token => path.AsFileAsync(token))
                .SelectMany(file => file == null
                    ? Observable.Return<IDictionary<string, ConfigurationValue>>(_values = new Dictionary<string, ConfigurationValue>())
                    : UpdateValues(file))
                .Select(_ => Unit.Default)
                .Catch((JsonReaderException ex) => Failed(LogEvents.JsonReaderFailure, ex))
                .Catch((Exception ex) => Failed(LogEvents.JsonFileIOException, ex));
        }

        private IObservable<Unit> Failed(LogEventTemplate template, Exception ex)
        {
            _log.Event(template, ex);
            return Observable.Return(Unit.Default);
        }
    }
}
