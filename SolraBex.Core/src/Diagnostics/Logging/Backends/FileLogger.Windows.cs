/*
 * Writes every bus item, of any type, as one line to a rolling set of files in a configurable
 * directory. Start creates the directory if it is missing and blocks on the folder lookup. It
 * builds a RollingFileWriter with no command stream, so files roll only on size.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using PCLStorage;

using SolraBex.Configuration;
using SolraBex.Utility;

namespace SolraBex.Diagnostics.Logging.Backends
{
    [ConfigurableOptions(ConfigurableOption.TestOnly)]
    public static class FileLogger
    {
        public static readonly ConfigurablePath LogDir = new ConfigurablePath(() => LogDir, @"%AmazonCloudAppData%\Logs");
        /// <summary>
        /// {0} takes either a timestamp in seconds or LogFileGenerator.CurrentFileIndicator, giving
        /// for example SolraBex.current.log.
        /// </summary>
        public static readonly Configurable<string> LogName = new Configurable<string>(() => LogName, @"SolraBex.{0}.log");
        /// <summary>
        /// Remotely configurable; with the 512k default a file rolls once its reported position
        /// passes 524288 bytes.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<long> MaxLogFileBytes = new Configurable<long>(() => MaxLogFileBytes, 1024 * 512); //512k
        /// <summary>
        /// The count includes the active file: with 5, a roll keeps the four newest older files,
        /// the renamed former current file among them, and deletes the rest before opening a new
        /// one.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<int> MaxLogFiles = new Configurable<int>(() => MaxLogFiles, 5);

        public static void Start(IObservable<object> bus)
        {
            // Make the log directory, otherwise we can't write to it
            if (!FileSystemUtility.DirectoryExists(LogDir.ValueAsPath))
            {
                FileSystemUtility.CreateDirectory(LogDir.ValueAsPath);
            }

            var folderTask = FileSystem.Current.GetFolderFromPathAsync(LogDir.ValueAsPath);
            var writer = new RollingFileWriter.Builder
            {
                LogDir = folderTask.Result,
                FileNamePattern = LogName,
                MaxPerFileBytes = MaxLogFileBytes,
                MaxFileCount = MaxLogFiles
            }.Build();

            // There is no OfType filter here, unlike the metric loggers, so metric objects are
            // written too.
            bus.ObserveOn(NewThreadScheduler.Default)
               .Subscribe(
                   onNext: ev =>
                   {
                       var line = ev.ToString();
                       try
                       {
                           writer.WriteLine(line);
                           writer.Flush();
                       }
                       catch (Exception) { }
                   },
                   // An error ends the bus too; disposing the writer flushes and closes its file.
                   onError: _ => writer.Dispose(),
                   onCompleted: () =>
                   {
                       // Completion flushes asynchronously and disposes the writer only after that
                       // flush finishes.
                       if (writer != null)
                           writer.FlushAsync().ContinueWith(_ => writer.Dispose());
                   });
        }
    }
}
