/*
 * Appends each BusinessMetric from the bus as one line to a rolling set of files, and lets callers
 * force a roll. Start opens or creates the configured folder, blocking on the result. It then
 * builds a RollingFileWriter that watches the bus itself for its roll command, and keeps that
 * command together with the optional sink. Roll pushes the command into the sink, so a roll
 * happens only if that sink feeds the same bus.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using PCLStorage;
using System;
using System.Reactive.Subjects;

namespace SolraBex.Diagnostics.Logging.Backends
{
    public class BusinessMetricLogger
    {
        private static IObserver<object> _commandSink = null;
        private static object _rollCommand = null;

        public static void Roll()
        {
            // Before Start, or when Start got no sink, this does nothing.
            if (_commandSink != null) _commandSink.OnNext(_rollCommand);
        }

        public static void Start(IObservable<object> bus, IObserver<object> commandSink = null)
        {
            _commandSink = commandSink;
            var folderTask = FileSystem.Current.LocalStorage.CreateFolderAsync(BusinessMetricsConfiguration.LogRoot.ValueAsPath, CreationCollisionOption.OpenIfExists);
            var writer = new RollingFileWriter.Builder
            {
                LogDir = folderTask.Result,
                FileNamePattern = BusinessMetricsConfiguration.LogName,
                MaxPerFileBytes = BusinessMetricsConfiguration.MaxPerFileBytes,
                MaxFileCount = BusinessMetricsConfiguration.MaxLogFiles,
                CommandStream = bus
            }.Build();
            _rollCommand = writer.RollLogCommand;

            bus.OfType<BusinessMetric>()
               .ObserveOn(NewThreadScheduler.Default)
               .Subscribe(
                   onNext: ev =>
                   {
                       // Write errors are swallowed so they never reach the Rx pipeline, and later
                       // metrics keep being written.
                       try
                       {
                           writer.WriteLine(ev.ToString());
                           writer.Flush();
                       }
                       catch (Exception) { }
                   },
                   // An error ends the bus too; disposing the writer flushes and closes its file.
                   onError: _ => writer.Dispose(),
                   onCompleted: () =>
                   {
                       if (writer != null)
                           writer.FlushAsync().ContinueWith(_ => writer.Dispose());
                   });
        }
    }
}
