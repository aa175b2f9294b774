/*
 * Uploads crash minidumps left in a folder to the health-metrics endpoint, and separately records
 * crash counters as a health metric. SubmitAnyPendingCrashReports lists the folder and, for each
 * matching dump, builds one POST request through CreateRequest. The request body is a text
 * preamble, then a header built from the dump's .crashdata companion file, then the dump
 * gzip-compressed and base64-encoded. Only after a success status are the dump and its companion
 * file deleted, so anything not uploaded stays in the folder for a later call. A companion file
 * that cannot be read is replaced by substitute metadata describing the read error, and the dump
 * is still sent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Globalization;

using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Services;

using PCLStorage;

using Platform.Utility.Streams;
using Platform.Utility;

namespace SolraBex.Diagnostics
{
    public static class CrashReporter
    {
        /// <summary>
        /// Appended to the whole dump path, so x.dmp pairs with x.dmp.crashdata. Both the request
        /// header and the deletion step use this to find the companion file.
        /// </summary>
        public const string CrashMetadataExtension = ".crashdata";

        static Logger _log = LogManager.GetLogger(typeof(CrashReporter));

        static class LogEvents
        {
            public static LogEventTemplate CrashCreationFailed = (new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "CrashCreationFailed"
            }).Build();

            public static LogEventTemplate CrashUploadingFailed = (new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "CrashUploadingFailed"
            }).Build();

            public static LogEventTemplate FailedToDeleteCrashFile = (new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "FailedToDeleteCrashFile"
            }).Build();

            /// <summary>
            /// The message takes one argument, the path being read, which every caller passes after
            /// the exception.
            /// </summary>
            public static LogEventTemplate FailedToReadCrashFile = (new LogEventTemplate.Builder {
                Level = Level.Error,
                Message = "Error reading {0}",
                Name = "FailedToReadCrashFile"
            }).Build();
        }

        /// <summary>
        /// Sends one Crash metric listing every counter of the enum. Each counter is 0 except
        /// Crashed, the given counter and, for the listed unhandled cases, a foreground or
        /// background flag. For example, UnobservedTaskException yields Crashed=1,
        /// BackgroundCrash=1 and UnobservedTaskException=1, with all others 0. A counter outside
        /// both case groups gets neither flag.
        /// </summary>
        public static void LogHealthMetric(CrashMetricCounters counterToLog)
        {
            var counters = new Dictionary<CrashMetricCounters, object>();
            // Starting every counter at 0 makes each report carry the full set of keys, not only
            // the ones that fired.
            foreach (var counter in (CrashMetricCounters[])Enum.GetValues(typeof(CrashMetricCounters)))
            {
                counters[counter] = 0;
            }
            counters[CrashMetricCounters.Crashed] = 1;
            // If we're reporting any of the unhandled exceptions then it means the app crashed
            // as an overlay report if the counter type was reported from the foreground or background
            switch (counterToLog)
            {
                case CrashMetricCounters.UnhandledWinformsException:
                case CrashMetricCounters.UnhandledWpfException:
                    counters[CrashMetricCounters.ForegroundCrash] = 1;
                    break;
                case CrashMetricCounters.RxAppException:
                case CrashMetricCounters.UnhandledDispatcherException:
                case CrashMetricCounters.UnhandledGlobalException:
                case CrashMetricCounters.UnobservedTaskException:
                    counters[CrashMetricCounters.BackgroundCrash] = 1;
                    break;
            }
            // Set after the flags, so the passed counter is always 1 whichever group it falls in.
            counters[counterToLog] = 1;
            var template = (new MetricTemplate.Builder {
                Level = Level.Error,
                Name = "Crash"
            }).Build();
            _log.HealthMetric(template, counters);
        }

        /// <summary>
        /// Starts the upload chain and returns at once; the subscription is not kept, so the caller
        /// cannot await or cancel the work. Any error that reaches the end of the chain, such as a
        /// missing folder or a failed send, ends the whole run and logs CrashUploadingFailed. The
        /// remaining dumps then wait for a later call.
        /// </summary>
        public static void SubmitAnyPendingCrashReports(string dumpFolderPath, ClientProvider transport)
        {
            // The name must begin with appcrash_ and end in dmp, so the .crashdata companion files
            // never match and are not uploaded on their own.
            Regex regex = new Regex("^appcrash_.*.dmp$");
            Observable.FromAsync(() => {
                // This try only sees exceptions thrown while starting the call; a task that faults
                // later reaches the chain as an error and is logged by the final error handler.
                try {
                    return FileSystem.Current.GetFolderFromPathAsync(dumpFolderPath); 
                }
                catch (Exception e) {
                    _log.Event(LogEvents.CrashCreationFailed, e);
                    throw;
                }
            })
            .ObserveOn(TaskPoolScheduler.Default)
            .SelectMany(dumpFolder => {
                try {
                    return dumpFolder.GetFilesAsync(); 
                }
                catch (Exception e) {
                    _log.Event(LogEvents.CrashCreationFailed, e);
                    throw;
                }
            })
            .SelectMany(files => files)
            .Where(file => regex.IsMatch(file.Name))
            .SelectMany(
                file => CreateRequest (file.Path)
                    .SelectMany( request => transport.GetHttpClient(HealthMetricsConfiguration.BaseAddress).SendAsync(request) )
                    .Where (response => response.IsSuccessStatusCode)
                    .SelectMany(_ => {
                        try {
                            // The companion file is looked up here only so it can be deleted
                            // together with the dump.
                            return FileSystem.Current.GetFileFromPathAsync(file.Path + CrashMetadataExtension);
                        }
                        catch (Exception e) {
                            _log.Event(LogEvents.CrashCreationFailed, e);
                            throw;
                        }
                    })
                    .Select(metadata => new { Dump = file, Metadata = metadata })
            )
            .Subscribe(async files => {
                try {
                    if (files.Dump != null) await files.Dump.DeleteAsync();
                    if (files.Metadata != null) await files.Metadata.DeleteAsync();
                }
                catch (Exception e) {
                    _log.Event(LogEvents.FailedToDeleteCrashFile, e);
                }
            }, e => {
                _log.Event(LogEvents.CrashUploadingFailed, e);
            });
        }

        /// <summary>
        /// PublishLast shares each source's single value, so the companion file and the dump are
        /// each read once although both are used twice: first to sum their lengths, then to build
        /// the body. For a 300-byte header and a 1200-byte encoded dump, the preamble says
        /// Content-Length: 1500. The body is then preamble, header and dump, in that order.
        /// </summary>
        static IObservable<HttpRequestMessage> CreateRequest(string minidumpPath)
        {
            return GetCrashMetadata(minidumpPath)
                .Select(GenerateLogHeaderData)
                .PublishLast(headerMulticast => GetMinidumpData(minidumpPath)
                    .PublishLast(dumpMulticast => headerMulticast
                        .Merge(dumpMulticast)
                        .Select(data => data.Length)
                        .Sum()
                        .Select(GenerateBodyPreambleData)
                        .PublishLast(preambleMulticast => preambleMulticast
                            .Concat(headerMulticast)
                            .Concat(dumpMulticast)
                            .Aggregate(new List<byte>(), (list, data) => { list.AddRange(data); return list; })
                            .Select(list => list.ToArray())
                            .Select(contentBuffer => new ByteArrayContent(contentBuffer))
                            .Select(GenerateRequestMessage)
                        )
                    )
                );
        }

        /// <summary>
        /// Content-Length counts only the header and dump bytes after the blank line, not the
        /// preamble itself; the value comes from the Sum in CreateRequest.
        /// </summary>
        private static byte[] GenerateBodyPreambleData (int contentLength)
        {
            StringBuilder sb = new StringBuilder ();
            sb.Append ("MFBS/1.0 1\n");
            sb.Append ("Content-Type: Text/Plain\n");
            sb.Append ("Content-Encoding: UTF8\n");
            sb.Append ("Content-Length: ");
            sb.Append (contentLength);
            sb.Append ("\n\n");

            return Encoding.UTF8.GetBytes (sb.ToString ());
        }

        /// <summary>
        /// Writes the [Metadata] and [Events] sections and ends with the [Dump] marker line;
        /// CreateRequest places the encoded dump bytes directly after it.
        /// </summary>
        private static byte[] GenerateLogHeaderData(CrashMetadata metadata)
        {
            StringBuilder sb = new StringBuilder ();
            sb.Append ("[Metadata]\n");
            sb.Append ("LogType: CrashReport\n");
            sb.AppendFormat ("Process: {0}\n", metadata.ProcessName);
            sb.AppendFormat ("Version: {0}\n", metadata.AppVersion);

            // Null fields add nothing to the concatenation. Crashes with equal source, target,
            // type and HResult therefore share one descriptor hash, whatever their time or info
            // text.
            var descriptor = metadata.ExceptionSource + metadata.ExceptionTarget + metadata.ExceptionType + metadata.ExceptionHResult;
            var descriptorBytes = Encoding.UTF8.GetBytes(descriptor);

            var hash = Platform.Utility.MD5.ComputeMD5(descriptorBytes);
            var hashString = Platform.Utility.MD5.GetMD5String(hash);
            sb.AppendFormat ("CrashDescriptor: {0}\n", hashString);
            sb.AppendFormat ("OsBuildNumber: {0}\n", Configuration.ClientInfo.OSVersion.Value);
            sb.Append ("CrashType: Managed\n");
            var unixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // CrashTimeUtc is milliseconds since the Unix epoch, truncated by the cast; a crash
            // 1.5 seconds after the epoch gives 1500.
            var crashTimeMilliSecondsInUtc = metadata.CrashTime - unixEpoch;
            sb.AppendFormat ("CrashTimeUtc: {0}\n", (long)crashTimeMilliSecondsInUtc.TotalMilliseconds);

            sb.Append ("\n[Events]\n");

            sb.Append ("Type: ");
            sb.Append (metadata.ExceptionType);
            sb.Append ("\nSource: ");
            sb.Append (metadata.ExceptionSource);
            sb.Append ("\nTarget: ");
            sb.Append (metadata.ExceptionTarget);
            sb.Append ("\nHResult: ");
            sb.Append (metadata.ExceptionHResult);
            sb.Append ("\nInfo: ");
            sb.Append (metadata.ExceptionInfo);
            sb.Append ("\n\n");

            sb.Append ("[Dump]\n");

            return Encoding.UTF8.GetBytes (sb.ToString ());
        }

        /// <summary>
        /// Headers taken from client info are added only when that setting exists, while
        /// X-Content-Type and User-Agent are always set. GetUri is called for each request, so each
        /// one gets a fresh time-based key.
        /// </summary>
        private static HttpRequestMessage GenerateRequestMessage(HttpContent content)
        {
            HttpRequestMessage request = new HttpRequestMessage (HttpMethod.Post, GetUri ());

            if (Configuration.ClientInfo.SerialNumber != null) {
                request.Headers.Add ("X-Anonymous-Tag", Configuration.ClientInfo.SerialNumber.Value);
            }

            if (Configuration.ClientInfo.DeviceType != null) {
                request.Headers.Add ("X-DeviceType", Configuration.ClientInfo.DeviceType.Value);
            }

            if (Configuration.ClientInfo.OSVersion != null) {
                request.Headers.Add ("X-DeviceFirmwareVersion", Configuration.ClientInfo.Version.Value);
            }

            request.Headers.Add ("X-Content-Type", "CrashReport");
            request.Headers.Add ("User-Agent", HttpClientProvider.UserAgent);
            request.Content = content;

            return request;
        }

        /// <summary>
        /// The companion file holds one value per line: crash version, process name, app version,
        /// crash time, exception type, HResult, source and target, with all remaining text as info.
        /// A null file gives an empty sequence, and the header is then left out of the body. Each
        /// failure point instead emits substitute metadata whose ExceptionTarget names the failing
        /// stage, so the dump is still uploaded with the read error as its event.
        /// </summary>
        private static IObservable<CrashMetadata> GetCrashMetadata (string minidumpPath)
        {
            var crashMetadataPath = minidumpPath + CrashMetadataExtension;

            return Observable
                .FromAsync(() => FileSystem.Current.GetFileFromPathAsync(crashMetadataPath))
                .Where(file => file != null)
                .SelectMany(file => Observable.FromAsync(async () => {
                    // Declared before the try so the parse-failure branch below can attach
                    // whatever raw text was read.
                    var crashMetadataContent = string.Empty;
                    try {
                        crashMetadataContent = await file.ReadAllTextAsync();
                    }
                    catch (Exception e) {
                        _log.Event(LogEvents.FailedToReadCrashFile, e, crashMetadataPath);
                        return new CrashMetadata {
                            ProcessName = "SolraBex",
                            AppVersion = Configuration.ClientInfo.Version.Value,
                            CrashVersion = "0",
                            CrashTime = DateTimeOffset.Now,
                            ExceptionType = e.GetType().ToString(),
                            ExceptionHResult = e.HResult.ToString(),
                            ExceptionSource = e.Source,
                            ExceptionTarget = "ReadAllTextFromCrashFile",
                            ExceptionInfo = e.ToString()
                        };
                    }

                    try {
                        var reader = new StringReader(crashMetadataContent);
                        var metadata = new CrashMetadata();
                        // ReadLine returns null past the end of the text, so a short file leaves
                        // the later fields null rather than throwing.
                        metadata.CrashVersion = reader.ReadLine();
                        metadata.ProcessName = reader.ReadLine();
                        metadata.AppVersion = reader.ReadLine();
                        DateTimeOffset dateTimeOffset;
                        // The time must match the sortable s pattern (yyyy-MM-ddTHH:mm:ss) and is
                        // taken as UTC. If it does not parse, CrashTime keeps the constructor's
                        // current UTC time.
                        if (DateTimeOffset.TryParseExact(reader.ReadLine(), "s", CultureInfo.InvariantCulture , DateTimeStyles.AssumeUniversal , out dateTimeOffset))
                        {
                            metadata.CrashTime = dateTimeOffset;
                        }
                        metadata.ExceptionType = reader.ReadLine();
                        metadata.ExceptionHResult = reader.ReadLine();
                        metadata.ExceptionSource = reader.ReadLine();
                        metadata.ExceptionTarget = reader.ReadLine();
                        // Info takes the rest of the file, so it may span several lines.
                        metadata.ExceptionInfo = reader.ReadToEnd();
                        return metadata;
                    }
                    catch (Exception e) {
                        _log.Event(LogEvents.FailedToReadCrashFile, e, crashMetadataPath);
                        return new CrashMetadata {
                            ProcessName = "SolraBex",
                            AppVersion = Configuration.ClientInfo.Version.Value,
                            CrashVersion = "0",
                            CrashTime = DateTimeOffset.Now,
                            ExceptionType = e.GetType().ToString(),
                            ExceptionHResult = e.HResult.ToString(),
                            ExceptionSource = e.Source,
                            ExceptionTarget = "ProcessCrashFile",
                            ExceptionInfo = string.Format("{0}\n\n[Original Crash File]\n{1}", e, crashMetadataContent)
                        };
                    }
                }))
                .Catch<CrashMetadata, Exception> (e => {
                    // Catches failures of the file lookup itself, before any text is read, and
                    // still emits one substitute record.
                    _log.Event(LogEvents.FailedToReadCrashFile, e, crashMetadataPath);
                    return Observable.Return (new CrashMetadata {
                        ProcessName = "SolraBex",
                        AppVersion = Configuration.ClientInfo.Version.Value,
                        CrashVersion = "0",
                        CrashTime = DateTimeOffset.Now,
                        ExceptionType = e.GetType().ToString(),
                        ExceptionHResult = e.HResult.ToString(),
                        ExceptionSource = e.Source,
                        ExceptionTarget = "GetCrashMetadata",
                        ExceptionInfo = e.ToString()
                    });
                });
        }

        /// <summary>
        /// Produces at most one byte array, holding the whole encoded dump in memory. If the copy
        /// or any stream step fails, the error is logged and the sequence ends empty, and
        /// CreateRequest then sends a body without dump data.
        /// </summary>
        private static IObservable<byte[]> GetMinidumpData(string minidumpPath)
        {
            // The gzip layer is opened with leaveOpen true; closing the base64 stream closes the
            // memory stream too, whose ToArray still works. Bytes flow from the file into gzip,
            // then base64, then memory.
            return Observable.Using (() => new MemoryStream (), memoryStream => {
                return Observable.Using(
                    () => CryptoStreams.GetBase64Stream(memoryStream, true), cryptStream => {
                        return Observable.Using (() => new GZipStream (cryptStream, CompressionMode.Compress, true), gzStream => {
                            return Observable.FromAsync(() => FileSystem.Current.GetFileFromPathAsync(minidumpPath))
                                .SelectMany(file => Observable.Using(
                                    _ => file.OpenAsync (PCLStorage.FileAccess.Read), 
                                    (fileStream, _) => Task.Run(() => {
                                        // A copy error is logged and replaced by an empty
                                        // sequence, so the Select below never runs and no partial
                                        // buffer is emitted.
                                        return Observable.FromAsync(() => fileStream.CopyToAsync(gzStream))
                                            .Catch<Unit, Exception> (e => {
                                                _log.Event (LogEvents.FailedToReadCrashFile, e, minidumpPath);
                                                return Observable.Empty<Unit> ();
                                            })
                                            .Select(__ => {
                                                // The gzip trailer and the last base64 block are
                                                // written only when these two streams close.
                                                gzStream.Close();
                                                cryptStream.Close();
                                                // ToArray runs only after both closes, so the buffer
                                                // holds the complete encoded data.
                                                return memoryStream.ToArray();
                                            });
                                    })
                                ));
                        });
                    }
                );
            })
            .Catch<byte[], Exception>(e => {
                _log.Event(LogEvents.FailedToReadCrashFile, e, minidumpPath);
                return Observable.Empty<byte[]>();
            });
        }

        /// <summary>
        /// Holds the fields parsed from a companion file or built from a read error. The
        /// constructor leaves ProcessName, AppVersion and ExceptionInfo empty and sets CrashTime to
        /// the current UTC time; the other strings start null.
        /// </summary>
        class CrashMetadata
        {
            public CrashMetadata ()
            {
                ProcessName = AppVersion = ExceptionInfo = string.Empty;
                CrashTime = DateTime.UtcNow;
            }

            public string AppVersion { get; set; }
            public DateTimeOffset CrashTime { get; set; }
            public string CrashVersion { get; set; }
            public string ExceptionHResult { get; set; }
            public string ExceptionInfo { get; set; }
            public string ExceptionSource { get; set; }
            public string ExceptionTarget { get; set; }
            public string ExceptionType { get; set; }
            public string ProcessName { get; set; }
        }

        /// <summary>
        /// Adds key=crash followed by the UTC time and .log to the configured base address, keeping
        /// any existing query. For an existing query a=1, the resulting query is a=1&amp;key=crash,
        /// then the time, then .log.
        /// </summary>
        private static Uri GetUri()
        {
            UriBuilder endpointUri = new UriBuilder (HealthMetricsConfiguration.BaseAddress.Value);
            string time = DateTime.UtcNow.ToString ("yyyy-MM-dd_HH.mm.ss");
            var crashId = string.Format ("crash{0}.log", time);
            var crashIdString = "key=" + crashId;
            // UriBuilder.Query returns its text with the leading question mark. A length above 1
            // therefore means a real query exists, and Substring(1) removes the mark before the
            // query is set again.
            if (endpointUri.Query != null && endpointUri.Query.Length > 1)
            {
                endpointUri.Query = endpointUri.Query.Substring (1) + "&" + crashIdString;
            }
            else
            {
                endpointUri.Query = crashIdString;
            }
            return endpointUri.Uri;
        }
    }
}
