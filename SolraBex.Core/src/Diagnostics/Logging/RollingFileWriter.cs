/*
 * Presents one TextWriter whose output goes to whichever file writer the LogFileGenerator last
 * produced, swapping in each new one as it arrives. Writes wait until the first file is ready.
 * Writes, flushes and swaps share one lock, so none of them overlaps a swap. A replaced writer is
 * flushed and then disposed asynchronously. Builder supplies a never-ending command stream when
 * none is set and derives the roll command string, which is exposed as RollLogCommand so backends
 * can publish it.
 */
using System;

using REACTIVE = System.Reactive;
using RX = System.Reactive.Linq;
using SUBJECTS = System.Reactive.Subjects;
using EXPRESSIONS = System.Linq.Expressions;
using IO = System.IO;
using SCHEDULERS = System.Reactive.Concurrency;
using THREADING = System.Threading;
using DISPOSABLES = System.Reactive.Disposables;
using TRACING = System.Diagnostics;

using PCLSTORAGE = PCLStorage;

using SolraBex.Configuration;
using SolraBex.Utility;

using Platform.Diagnostics;
using Platform.Storage;
using Platform.Utility.Streams;

namespace SolraBex.Diagnostics.Logging
{
    public class RollingFileWriter : IO.TextWriter
    {
        public readonly object RollLogCommand;

        private readonly THREADING.ManualResetEventSlim _waiter;
        private readonly object _writeLock = new object();
        private System.IDisposable _fileGeneratorSub;
        private volatile IO.TextWriter _writer;

        private RollingFileWriter(LogFileGenerator fileGenerator, object rollLogCommand)
        {
            _waiter = new THREADING.ManualResetEventSlim();

            RollLogCommand = Require.IsNotNull(rollLogCommand, () => rollLogCommand);
            // Subscribing starts the generator, which opens the first file synchronously during
            // this call.
            _fileGeneratorSub = Require.IsNotNull(fileGenerator, () => fileGenerator).Subscribe(writer => SwapWriters(writer));
        }

        public override System.Text.Encoding Encoding { get { return _writer.Encoding; } }

        /// <summary>
        /// Only Write(char) is overridden, so the base TextWriter sends whole strings through here
        /// character by character, and a roll can fall between characters of one line.
        /// </summary>
        public override void Write(char value)
        {
            // The waiter is set only when the first writer arrives. After Dispose sets _writer to
            // null, writes skip the wait and are dropped.
            if (_writer == null)
                _waiter.Wait();

            lock (_writeLock)
            try
            {
                _writer?.Write(value);
            }
            catch (System.IO.IOException ex)
            {
                // The failed character is logged through the WriteFailed template.
                _log.Event(LogEvents.WriteFailed, ex, value);
            }
        }

        public override void Flush()
        {
            lock (_writeLock)
                _writer?.Flush();
        }

        /// <summary>
        /// The generator subscription is disposed first so that no new writer arrives during
        /// shutdown. Swapping in null then flushes and disposes the last writer, or releases
        /// waiters if no file was ever opened.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_fileGeneratorSub != null)
            {
                _fileGeneratorSub.Dispose();
                _fileGeneratorSub = null;
            }
            SwapWriters(null);
            base.Dispose(disposing);
        }

        private void SwapWriters(IO.TextWriter nextWriter)
        {
            // The lock lets a write or flush in progress on the old writer end before the swap, so
            // only the swap touches the old writer afterwards. A null old writer means this is the
            // first file, so waiting writers are released.
            IO.TextWriter oldWriter;
            lock (_writeLock)
                oldWriter = THREADING.Interlocked.Exchange(ref _writer, nextWriter);
            if (oldWriter != null)
                oldWriter.FlushAsync().ContinueWith(_ => oldWriter.Dispose());
            else
                _waiter.Set();
        }

        private static Logger _log = LogManager.GetLogger(typeof(RollingFileWriter));

        public class Builder
        {
            public System.IObservable<object> CommandStream { get; set; }
            public Configurable<string> FileNamePattern { get; set; }
            public PCLSTORAGE.IFolder LogDir { get; set; }
            public Configurable<int> MaxFileCount { get; set; }
            public Configurable<long> MaxPerFileBytes { get; set; }

            public RollingFileWriter Build()
            {
                // A command stream that never emits means files roll only on size.
                CommandStream = CommandStream ?? REACTIVE.Linq.Observable.Never<object>();

                // For example, a folder path C:\Logs with pattern SolraBex.{0}.log gives Roll:
                // C:\Logs\SolraBex.current.log.
                string rollLogCommand = $"Roll: {System.IO.Path.Combine(LogDir.Path, string.Format(FileNamePattern.Value, LogFileGenerator.CurrentFileIndicator))}";

                return new RollingFileWriter(new LogFileGenerator(LogDir, FileNamePattern, MaxFileCount, MaxPerFileBytes, CommandStream, rollLogCommand), rollLogCommand);
            }
        }

        private static class LogEvents
        {
            public static LogEventTemplate WriteFailed = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "WriteFailed",
                Message = "Value being written: '{0}'"
            }.Build();
        }
    }
}
