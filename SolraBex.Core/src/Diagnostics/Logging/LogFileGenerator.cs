/*
 * Supplies a sequence of TextWriters over log files, moving to a fresh file whenever the active
 * one grows past the size limit or the roll command object appears on the command stream.
 * Subscribe drives Observable.Generate on the task pool. The first state is a file named for the
 * current second if it exists and is under the limit; otherwise it is a new current file. Each
 * iterate step blocks until a roll trigger, or until a trigger source completes; GetNextStream
 * then trims old files, gives the active file a timestamped name and opens a new current file. A
 * null state ends the sequence.
 */
using System;
using System.Linq;
using System.Reactive.Linq;

using DISPOSABLES = System.Reactive.Disposables;
using EXPRESSIONS = System.Linq.Expressions;
using IO = System.IO;
using LINQ = System.Linq;
using REACTIVE = System.Reactive;
using RX = System.Reactive.Linq;
using SCHEDULERS = System.Reactive.Concurrency;
using SUBJECTS = System.Reactive.Subjects;
using THREADING = System.Threading;
using REGULAREXPRESSIONS = System.Text.RegularExpressions;

using PCLSTORAGE = PCLStorage;

using SolraBex.Configuration;
using SolraBex.Utility;

using Platform.Diagnostics;
using Platform.Storage;
using Platform.Utility.Streams;

namespace SolraBex.Diagnostics.Logging
{
    public class LogFileGenerator : System.IObservable<IO.TextWriter>
    {
        /// <summary>
        /// Fills the {0} slot of the filename pattern for the file being written; the other files
        /// carry a seconds timestamp there.
        /// </summary>
        public const string CurrentFileIndicator = @"current";

        private readonly System.IObservable<object> _commandStream;
        private readonly Configurable<string> _filenamePattern;
        private readonly PCLSTORAGE.IFolder _logDir;
        private readonly Configurable<int> _maxFileCount;
        private readonly Configurable<long> _maxPerFileBytes;
        /// <summary>
        /// Matched by reference in Subscribe, so an equal string from elsewhere does not trigger a
        /// roll.
        /// </summary>
        private readonly object _rollLogCommand;

        /// <summary>
        /// Settings are kept as Configurable objects and read at each use, so changed values apply
        /// at the next check or roll.
        /// </summary>
        public LogFileGenerator(PCLSTORAGE.IFolder logDir,
                                Configurable<string> fileNamePattern,
                                Configurable<int> maxFileCount,
                                Configurable<long> maxPerFileBytes,
                                System.IObservable<object> commandStream,
                                object rollLogCommand)
        {
            _logDir = Require.IsNotNull(logDir, () => logDir);
            _filenamePattern = Require.IsNotNull(fileNamePattern, () => fileNamePattern);
            _maxFileCount = Require.IsNotNull(maxFileCount, () => maxFileCount);
            _maxPerFileBytes = Require.IsNotNull(maxPerFileBytes, () => maxPerFileBytes);
            _commandStream = Require.IsNotNull(commandStream, () => commandStream);
            _rollLogCommand = Require.IsNotNull(rollLogCommand, () => rollLogCommand);
        }

        public System.IDisposable Subscribe(System.IObserver<IO.TextWriter> observer)
        {
            var cts = new THREADING.CancellationTokenSource();
            // The initial state is evaluated here, so the first file is listed and opened
            // synchronously on the calling thread before anything is scheduled.
            System.IObservable<IO.StreamWriter> fileGenerator = RX.Observable.Generate(initialState: GetFirstStream(cts.Token),
                                                                                                condition: (PositionReportingStream stream) => stream != null,
                                                                                                iterate: (PositionReportingStream stream) =>
                                                                                                {
                                                                                                    PositionReportingStream nextStream = null;
                                                                                                    // Each source is followed by Return(false), so
                                                                                                    // FirstOrDefault returns false when a source
                                                                                                    // completes without a trigger (the command stream
                                                                                                    // also when it fails) and generation then
                                                                                                    // ends. The size limit is read again on each
                                                                                                    // position report, so remote changes apply.
                                                                                                    bool shouldRoll = RX.Observable.Merge
                                                                                                    (
                                                                                                        RX.Observable.Concat
                                                                                                        (
                                                                                                            stream.Where(position => position > _maxPerFileBytes.Value).Select(x => true),
                                                                                                            RX.Observable.Return(false)
                                                                                                        ),
                                                                                                        RX.Observable.Concat
                                                                                                        (
                                                                                                            _commandStream.Where(x => ReferenceEquals(x, _rollLogCommand)).Select(x => true).Catch(RX.Observable.Empty<bool>()),
                                                                                                            RX.Observable.Return(false)
                                                                                                        )
                                                                                                    ).FirstOrDefault();
                                                                                                    // A roll opens the next file; otherwise null is
                                                                                                    // returned, and the condition then ends generation
                                                                                                    // and completes the observer.
                                                                                                    if (shouldRoll)
                                                                                                    {
                                                                                                        nextStream = GetNextStream(cts.Token);
                                                                                                    }
                                                                                                    return nextStream;
                                                                                                },
                                                                                                resultSelector: (PositionReportingStream stream) => new IO.StreamWriter(stream),
                                                                                                scheduler: SCHEDULERS.TaskPoolScheduler.Default);

            System.IDisposable subscription = fileGenerator.SubscribeOn(SCHEDULERS.TaskPoolScheduler.Default).SubscribeSafe(observer);

            // Disposal stops the generator, cancels the token used by pending file operations,
            // then releases the token source.
            return new DISPOSABLES.CompositeDisposable(subscription, new DISPOSABLES.CancellationDisposable(cts), cts);
        }

        /// <summary>
        /// For example, with pattern SolraBex.{0}.log and a timestamp of 1000, it looks for
        /// SolraBex.1000.log and appends to it when it is smaller than the size limit; when that
        /// file is absent or full it falls through to GetNextStream.
        /// </summary>
        private PositionReportingStream GetFirstStream(THREADING.CancellationToken cancel)
        {
            var children = _logDir.GetFilesAsync(cancel).Result;
            var firstFile = children.Where(@file => @file.Name == string.Format(_filenamePattern.Value, Timestamp())).FirstOrDefault();
            if (firstFile != null && firstFile.GetSize() < _maxPerFileBytes.Value)
            {
                IO.Stream stream = firstFile.OpenAppendSharedAsync().Result;
                return new PositionReportingStream(stream);
            }
            else
            {
                return GetNextStream(cancel);
            }
        }

        private PositionReportingStream GetNextStream(THREADING.CancellationToken cancel)
        {
            var children = _logDir.GetFilesAsync(cancel).Result;
            // Placing \w+ in the pattern yields a regex that matches both the current file and the
            // timestamped ones.
            var currentPattern = string.Format(_filenamePattern.Value, @"\w+");
            // The names are pushed in descending order, so the smallest name sits on top and is
            // popped first. With numeric timestamps of equal length that is the oldest file, while
            // the current name, whose letters sort after digits, ends at the bottom.
            var currentFiles = new System.Collections.Generic.Stack<PCLSTORAGE.IFile>(children.Where(@file => REGULAREXPRESSIONS.Regex.IsMatch(@file.Name, currentPattern)).OrderByDescending(@file => @file.Name));

            // Delete any older logs to make room for new ones - this includes the CurrentFileIndicator one
            // This relies on the current instance being the most recent file
            while (currentFiles.Count > 0 && currentFiles.Count >= _maxFileCount.Value)
            {
                var file = currentFiles.Pop();
                try
                {
                    // A failed delete is ignored, but the file has already been popped, so the
                    // loop still ends.
                    file.DeleteAsync(cancel).Wait();
                }
                catch (System.Exception) { }
            }
            // Rename the most recent file to it's final name
            if (currentFiles.Count >= 1)
            {
                // Last on a Stack is its bottom, the highest name, which is the current file
                // whenever one exists.
                var file = currentFiles.Last();
                try
                {
                    file.ForceRenameAsync(string.Format(_filenamePattern.Value, Timestamp()), cancel).Wait();
                }
                catch (System.Exception) { }
            }
            // And make the new "current" file
            var newFile = _logDir.CreateFileAsync(string.Format(_filenamePattern.Value, CurrentFileIndicator), PCLSTORAGE.CreationCollisionOption.OpenIfExists, cancel).Result;
            IO.Stream stream = newFile.OpenAppendSharedAsync().Result;
           
            // The wrapper reports stream positions, which Subscribe compares with the size limit.
            return new PositionReportingStream(stream);
        }

        private string Timestamp()
        {
            // Counts whole seconds since DateTimeOffset.MinValue in UTC, truncated by the cast, so
            // two rolls within the same second produce the same name.
            return ((long)(System.DateTimeOffset.UtcNow - System.DateTimeOffset.MinValue).TotalSeconds).ToString();
        }
    }
}
