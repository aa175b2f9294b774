using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using PCLStorage;
using Platform.Diagnostics;

namespace SolraBex.Utility
{
    /// <summary>
    /// Defines methods for downloading files.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileDownloader"/> class.
        /// </summary>
        /// <param name="builder">Provides configuration for the downloader.</param>
        public FileDownloader(Builder builder)
        {
            // Every setting is checked at construction, so a builder with any property left null
            // fails here rather than at download time.
            BaseAddress = Require.IsNotNull(builder.BaseAddress);
            RequestUri = Require.IsNotNull(builder.RequestUri);
            LocalPath = Require.IsNotNull(builder.LocalPath);
            Transport = Require.IsNotNull(builder.Transport);
        }

        /// <summary>
        /// Gets a configurable base address for the object downloads.
        /// </summary>
        public Configurable<Uri> BaseAddress { get; private set; }

        /// <summary>
        /// Gets a configurable local file path to save the object download to.
        /// </summary>
        public ConfigurablePath LocalPath { get; private set; }

        /// <summary>
        /// Gets a configurable relative request URI for the download request.
        /// </summary>
        public Configurable<string> RequestUri { get; private set; }

        /// <summary>
        /// Gets a client provider for Http connectivity.
        /// </summary>
        public ClientProvider Transport { get; private set; }

        /// <summary>
        /// Downloads a file asynchronously based on a configured address.
        /// </summary>
        /// <returns>
        /// A <code>Task{bool}</code> object that represents this method's asynchronous status. Result returns <code>true</code> 
        /// if download is successful, <code>false</code> if the server returned an error code or the download failed; http
        /// communication failures and cancellation of the token parameter are logged and also give <code>false</code>.
        /// </returns>
        public async Task<bool> DownloadAsync(string baseAddress, string requestUri, string path, CancellationToken token = default(CancellationToken))
        {
            // The base address must be absolute and the request URI relative, otherwise the Uri
            // constructors throw here, before the try block, so this overload can throw instead of
            // returning false.
            return await DownloadAsync(Transport, new Uri(baseAddress), new Uri(requestUri, UriKind.Relative), path, token);
        }

        /// <summary>
        /// Downloads a file asynchronously based on a configured address.
        /// </summary>
        /// <returns>
        /// A <code>Task{bool}</code> object that represents this method's asynchronous status. Result returns <code>true</code> 
        /// if download is successful, <code>false</code> if the server returned an error code or the download failed; http
        /// communication failures and cancellation of the token parameter are logged and also give <code>false</code>.
        /// </returns>
        public async Task<bool> DownloadAsync(CancellationToken token = default(CancellationToken))
        {
            // Reads the configurable values at call time, so changes to the configuration after
            // construction are picked up by each download.
            var baseAddress = Require.IsNotNull(BaseAddress, "baseAddress").Value;
            var requestUri = Require.IsNotNull(RequestUri, "requestUri").Value;
            var path = LocalPath.ValueAsPath;

            // The request URI is always treated as relative and resolved against the client's base
            // address.
            return await DownloadAsync(Transport, baseAddress, new Uri(requestUri, UriKind.Relative), path, token);
        }

        /// <summary>
        /// Downloads a file asynchronously based on a configured address.
        /// </summary>
        /// <returns>
        /// A <code>Task{bool}</code> object that represents this method's asynchronous status. Result returns <code>true</code> 
        /// if download is successful, <code>false</code> if the server returned an error code or the download failed; http
        /// communication failures and cancellation of the token parameter are logged and also give <code>false</code>.
        /// </returns>
        static async Task<bool> DownloadAsync(ClientProvider transport, Uri baseAddress, Uri requestUri, string path, CancellationToken token)
        {
            // The request holds only the relative URI; the client from the transport supplies the
            // base address it is resolved against.
            var request = new HttpRequestMessage(HttpMethod.Get, requestUri);

            try
            {
                // ResponseHeadersRead makes SendAsync return once headers arrive, so the body is
                // streamed into the file by CopyToAsync instead of being buffered in memory first.
                using (var result = await transport.GetHttpClient(baseAddress).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (result.IsSuccessStatusCode)
                    {
                        // Logged before the file is created, so this event alone does not mean the
                        // file was saved.
                        _log.Event(LogEvents.FileFound, result.RequestMessage.RequestUri);

                        var file = await CreateOrGetFileAsync(path, token);
                
                        // The stream is disposed even when the copy throws; the exception then falls
                        // to the catch below and the method returns false, leaving a partial file on
                        // disk.
                        using (var stream = await file.OpenAsync(FileAccess.ReadAndWrite, token))
                            await result.Content.CopyToAsync(stream);

                        return true;
                    }

                    // Reached for any non-success status, which is logged with the URI and returned as
                    // false without creating or touching the local file.
                    _log.Event(LogEvents.DownloadFailed, result.StatusCode, result.RequestMessage.RequestUri);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Event(LogEvents.DownloadException, ex);
                return false;
            }
        }

        /// <summary>
        /// Creates a new file with a given path.
        /// </summary>
        /// <returns>
        /// A <code>Task{IFile}</code> object that represents this method's asynchronous status.  Result returns a new <code>IFile</code>
        /// instance. Cancellation is handled externally by cancelling the token parameter.
        /// </returns>
        static async Task<IFile> CreateOrGetFileAsync(string path, CancellationToken token = default(CancellationToken))
        {
            var folder = await RecursivelyCreateOrGetParentAsync(path, token);

            // ReplaceExisting means a file already at the path is replaced by an empty one, so
            // each download starts from zero bytes and never appends to earlier content.
            return await folder.CreateFileAsync(System.IO.Path.GetFileName(path), CreationCollisionOption.ReplaceExisting, token);
        }

        /// <summary>
        /// Recursively creates the parent folder for a file path.
        /// </summary>
        /// <returns>
        /// A <code>Task{IFolder}</code> object that represents this method's asynchronous status.  Result returns a new <code>IFolder</code>
        /// instance. Cancellation is handled externally by cancelling the token parameter.
        /// </returns>
        static async Task<IFolder> RecursivelyCreateOrGetParentAsync(string path, CancellationToken token = default(CancellationToken))
        {
            var next = System.IO.Path.GetDirectoryName(path);
            // The lookup ignores the caller's token, so only the folder creation steps below can
            // be cancelled; a null result means the folder is missing and triggers the recursive
            // create.
            var node = await FileSystem.Current.GetFolderFromPathAsync(next, default(CancellationToken));

            if (node == null)
            {
                // Recurses upward until an existing ancestor is found, then creates each missing
                // folder on the way back down. For "a/b/c/file.txt" with only "a" present, "a/b"
                // is created first and then "a/b/c".
                var parent = await RecursivelyCreateOrGetParentAsync(next, token);

                // OpenIfExists keeps a folder that another download made between the lookup and
                // this call, with the files already written there.
                node = await parent.CreateFolderAsync(System.IO.Path.GetFileName(next), CreationCollisionOption.OpenIfExists, token);
            }

            return node;
        }

        /// <summary>
        /// Class used to configure and construct a <code>FileDownloader</code> instance.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Builds a <code>FileDownloader</code> instance from a given configuration.
            /// </summary>
            /// <returns>
            /// A <code>FileDownloader</code> instance.
            /// </returns>
            public FileDownloader Build()
            {
                return new FileDownloader(this);
            }

            /// <summary>
            /// Gets or sets the base address for the download service.
            /// </summary>
            public Configurable<Uri> BaseAddress { get; set; }

            /// <summary>
            /// Gets or sets the location to save the file to.
            /// </summary>
            public ConfigurablePath LocalPath { get; set; }

            /// <summary>
            /// Gets or sets the request uri for the download service.
            /// </summary>
            public Configurable<string> RequestUri { get; set; }

            /// <summary>
            /// Gets or sets the transport layer for the downloader.
            /// </summary>
            public ClientProvider Transport { get; set; }
        }

        /// <summary>
        /// Shared templates for this class's log events; the numbered placeholders in each message
        /// follow the argument order passed to Event.
        /// </summary>
        static class LogEvents
        {
            /// <summary>
            /// Represents an exception raised during a download.
            /// </summary>
            public static LogEventTemplate DownloadException = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "DownloadException",
            }.Build();

            /// <summary>
            /// Represents a download the server answered with an error code. [0] is the status code, [1] is the request URI.
            /// </summary>
            public static LogEventTemplate DownloadFailed = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "DownloadFailed",
                Message = "Code: {0}, {1}",
            }.Build();

            /// <summary>
            /// Represents a file was found on the server. [0] is the request URI.
            /// </summary>
            public static LogEventTemplate FileFound = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "FileFound",
                Message = "{0}",
            }.Build();
        }

        static Logger _log = LogManager.GetLogger(typeof(FileDownloader));
    }
}
