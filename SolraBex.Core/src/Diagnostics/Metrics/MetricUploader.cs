/*
 * Uploads rolled metric log files over HTTP and deletes each file whose upload gets a success
 * status. UploadLogs pushes an order into a throttled Rx pipeline built once in the constructor.
 * Each run rolls the current log, lists the files in LogFilesRoot whose names match LogNameFormat
 * (with digits in place of {0}), asks the subclass to build one request per file, and sends it
 * with the client from ClientProvider. The subscription to that pipeline is made on the first call
 * and remade only after the pipeline has errored or completed.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using PCLStorage;
using Platform.Diagnostics;

namespace SolraBex.Diagnostics.Metrics
{
    public abstract class MetricUploader
    {
        protected abstract Configurable<Uri> BaseAddress { get; }
        protected abstract Logger Log { get; }
        protected abstract ConfigurablePath LogFilesRoot { get; }
        protected abstract Configurable<string> LogNameFormat { get; }
        /// <summary>
        /// May return null; that file is then skipped.
        /// </summary>
        protected abstract Task<HttpRequestMessage> CreateRequestAsync(IFile logFile);
        /// <summary>
        /// Called before the file list is read, so the log currently being written is rolled into a
        /// numbered file that the pattern can match.
        /// </summary>
        protected abstract void Roll();

        private readonly ClientProvider _transport;
        private readonly IObservable<FileResponsePair> _uploader;
        /// <summary>
        /// Every UploadLogs call pushes a Unit here; the throttle in the pipeline merges close
        /// calls, so the value itself carries nothing.
        /// </summary>
        private readonly ISubject<Unit> _uploadOrders;
        /// <summary>
        /// Holds _uploader while a subscription is live and null otherwise. UploadLogs uses it as
        /// the flag that decides whether to subscribe.
        /// </summary>
        private IObservable<FileResponsePair> _current;

        protected MetricUploader(ClientProvider transport)
        {
            _transport = Require.IsNotNull(transport, () => transport);
            _uploadOrders = new Subject<Unit>();

            // Upload requests arriving less than one second apart collapse into a single run. Each
            // run logs Started, rolls the current log, waits 100 ms, then uploads every matching
            // file.
            _uploader = _uploadOrders
                .Throttle(TimeSpan.FromSeconds(1), TaskPoolScheduler.Default)
                .Do(_ => { Log.Event(LogEvents.Started); })
                .Do(_ => Roll())
                .Delay(TimeSpan.FromMilliseconds(100))
                .SelectMany(_ => GetLogFileList())
                .Where(file => file != null)
                .SelectMany(UploadLogFile);
        }

        public void UploadLogs()
        {
            // Only the first caller subscribes; later calls just push an order into the
            // already-running pipeline. Clearing _current on error or completion lets the next
            // call resubscribe.
            if (Interlocked.CompareExchange(ref _current, _uploader, null) == null)
            {
                // The onNext handler is an async lambda passed as an Action, so Subscribe does not
                // wait for one file's deletion before delivering the next pair.
                _current.Subscribe(
                    async pair =>
                    {
                        // Only a success status deletes the file. After a failed upload the file
                        // stays in the folder, so a later run finds it and sends it again.
                        if (pair.Response.IsSuccessStatusCode)
                        {
                            try
                            {
                                await pair.File.DeleteAsync();
                                Log.Event(LogEvents.LogDeleted, pair.File.Name);
                            }
                            catch (Exception e)
                            {
                                Log.Event(LogEvents.LogDeleteFailed, e, pair.File.Name);
                            }
                        }
                        else
                        {
                            // Only the status code is logged; the response body is not read.
                            Log.Event(LogEvents.UploadFailed, pair.Response.StatusCode);
                        }
                    },
                    e =>
                    {
                        // An error from any stage, such as a failing SendAsync, ends the whole
                        // subscription. Files not yet sent in that run wait until the next
                        // UploadLogs call resubscribes.
                        Log.Event(LogEvents.UploaderError, e);
                        _current = null;
                    },
                    () =>
                    {
                        Log.Event(LogEvents.Stopped);
                        _current = null;
                    });
            }

            // This is pushed after subscribing so that the first order reaches the new
            // subscription, because a Subject does not replay earlier values.
            _uploadOrders.OnNext(Unit.Default);
        }

        protected virtual IObservable<IFile> GetLogFileList()
        {
            var pattern = GetLogFileNamePattern();
            // A null folder is filtered out, so that run yields no files instead of failing.
            return Observable.Return(LogFilesRoot)
                .Select(rootConfigPath => rootConfigPath.ValueAsPath)
                .SelectMany(root => FileSystem.Current.GetFolderFromPathAsync(root))
                .Where(dir => dir != null)
                .SelectMany(dir => dir.GetFilesAsync())
                .SelectMany(fileList => fileList.ToObservable())
                .Where(file => Regex.IsMatch(file.Name, pattern))
                .Do(file => Log.Event(LogEvents.LogFound, file.Name));
        }

        /// <summary>
        /// LogNameFormat must contain a {0} placeholder. For example "metrics{0}.log" becomes the
        /// pattern metrics\d+.log. The pattern is unanchored and '.' is not escaped, so it can also
        /// match longer names.
        /// </summary>
        private string GetLogFileNamePattern() => string.Format(LogNameFormat.Value, @"\d+");

        /// <summary>
        /// Turns one file into at most one FileResponsePair. A request that throws or comes back
        /// null yields nothing, so only that file is skipped and the other files in the run still
        /// upload.
        /// </summary>
        private IObservable<FileResponsePair> UploadLogFile(IFile file)
        {
            // This Catch covers only request creation. An exception from SendAsync is not caught
            // here and reaches the subscriber's error handler.
            return Observable.FromAsync(() => CreateRequestAsync(file))
                .Catch((Exception e) =>
                {
                    Log.Event(LogEvents.RequestCreationFailed, e);
                    return Observable.Empty<HttpRequestMessage>();
                })
                .Where(request => request != null)
                .SelectMany(request => _transport.GetHttpClient(BaseAddress).SendAsync(request))
                .Select(response => new FileResponsePair {File = file, Response = response});
        }

        /// <summary>
        /// Keeps each response paired with its file so that the subscriber knows which file to
        /// delete.
        /// </summary>
        private class FileResponsePair
        {
            public IFile File { get; set; }
            public HttpResponseMessage Response { get; set; }
        }

        /// <summary>
        /// Each Message placeholder is filled by the argument passed with the template at its call
        /// site. For example, UploadFailed's {0} receives the response status code, and LogFound's
        /// {0} receives the file name.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate RequestCreationFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "RequestCreationFailed"
            }.Build();

            public static LogEventTemplate UploadFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "UploadFailed",
                Message = "StatusCode={0}"
            }.Build();

            public static LogEventTemplate UploaderError = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "UploaderError"
            }.Build();

            public static LogEventTemplate Started = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "Started"
            }.Build();

            public static LogEventTemplate Stopped = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "Stopped"
            }.Build();

            public static LogEventTemplate LogFound = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "LogFound",
                Message = "Name={0}"
            }.Build();

            public static LogEventTemplate LogDeleted = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "LogDeleted",
                Message = "Name={0}"
            }.Build();

            public static LogEventTemplate LogDeleteFailed = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "LogDeleteFailed",
                Message = "Name={0}"
            }.Build();
        }
    }
}
