/*
 * Serves configuration values parsed from a local JSON file, looked up by each item's Key.
 * UpdateValues parses the file and swaps in a fresh dictionary, which GetValue then reads, so a
 * key absent from the latest parse returns null. Instances come from Builder, which gathers the
 * file-system events, initial path, name, options and termination signal. Dispose releases the
 * held subscriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLStorage;
using Platform.Diagnostics;
using Platform.Storage;

namespace SolraBex.Configuration.Sources
{
    // A ConfigurationSource that loads configuration values from a local JSON file.
    // The JSON file is expected to be a map of configurable value keys to the values.
    public partial class JsonFileWatcherConfigurationSource : ConfigurationSource, IDisposable
    {
        public override Action UpdateConfiguration { get; set; }

        private IDisposable _subscriptions;
        /// <summary>
        /// Replaced wholesale by UpdateValues rather than edited in place.
        /// </summary>
        private IDictionary<string, ConfigurationValue> _values;
        /// <summary>
        /// Static, so every instance shares one logger.
        /// </summary>
        private static Logger _log = LogManager.GetLogger(typeof(JsonFileWatcherConfigurationSource));

        public class Builder
        {
            public IObservable<Platform.Storage.FileSystemEventArgs> FsEvents { get; set; }

            public ConfigurablePath InitialConfigPath { get; set; }

            public string Name { get; set; }

            public ConfigurableOption Options { get; set; }

            public IObservable<Unit> Terminator { get; set; }

            public JsonFileWatcherConfigurationSource Build()
            {
                // Hands the builder itself to the constructor, so its properties must be set
                // before Build is called.
                return new JsonFileWatcherConfigurationSource(this);
            }
        }

        public void Dispose()
        {
            // Nulling the field after disposal makes repeated Dispose calls do nothing.
            if (_subscriptions != null)
            {
                _subscriptions.Dispose();
                _subscriptions = null;
            }
        }

        public override ConfigurationValue GetValue(IConfigurable item)
        {
            ConfigurationValue value = null;
            // TryGetValue leaves value null when the key is absent, and that null is returned.
            _values.TryGetValue(item.Key, out value);
            return value;
        }

        // Update the values from the given file.
        private IObservable<IDictionary<string, ConfigurationValue>> UpdateValues(IFile file)
        {
            // Nothing is opened or read until the returned observable is subscribed. The file
            // stream, StreamReader and JsonTextReader are each disposed when their Using sequence
            // ends. Parsing runs on the thread pool through Task.Run. Only top-level properties
            // become entries, so {"A":1,"B":{"c":2}} yields keys A and B, with B's value being the
            // whole nested object.
            return Observable.Using<IDictionary<string, ConfigurationValue>, Stream>(
                _ => file.OpenAsync(PCLStorage.FileAccess.Read),
                (stream, _) => Task.Run(
                    () => 
                        // Open a reader on the file stream.
                        Observable.Using(
                            () => new StreamReader(stream),
                            // Runs synchronously within the task
                            (StreamReader reader) => 
                                // Open a JSON reader on the stream reader, run on the task.
                                Observable.Using(
                                    () => new JsonTextReader(reader),
                                    (JsonTextReader jsonReader) =>
                                        // Populate the _values dictionary from the JSON.
                                        Observable.Return(JObject.Load(jsonReader))
                                            .SelectMany(doc => doc.Properties())
                                            .ToDictionary(
                                                property => property.Name,
                                                property => new ConfigurationValue(this, property.Value)
                                            )
                                            .Do(dict => _values = dict)
                                )
                        )
                    ));
        }

        /// <summary>
        /// Error-level log templates named for file I/O and JSON reading failures.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate JsonFileIOException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "JsonFileIOException"
            }.Build();

            public static LogEventTemplate JsonReaderFailure = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "JsonReaderFailure"
            }.Build();
        }
    }
}
