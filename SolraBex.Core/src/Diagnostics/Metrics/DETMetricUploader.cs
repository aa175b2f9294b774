/*
 * Builds HTTP POST requests that upload health metric log files. Each request body is a plain-text
 * exchange header, then a metadata block with device type, version, region and domain, then the
 * raw log bytes. GetRequestMessage builds this from bytes already in memory. CreateRequestAsync
 * reads the bytes from a file first, then builds the same layout with the same HTTP headers and
 * the same GetUri target. The overridden members supply the base uploader with the health metrics
 * settings, and an IOException makes either builder return null.
 */
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Backends;
using SolraBex.Services;
using SolraBex.Utility;
using PCLStorage;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text;
using Platform.Diagnostics;

namespace SolraBex.Diagnostics.Metrics
{
    /// <summary>
    /// Uploads health metric log files, each one as its own entry, prefixed
    /// with a header describing the client.
    /// </summary>
    public class DETMetricUploader : MetricUploader
    {
        /// <summary>
        /// Creates a new uploader
        /// </summary>
        public DETMetricUploader(ClientProvider transport)
            : base(transport)
        {
        }

        /// <summary>
        /// Ties the base uploader to the health metrics endpoint; GetUri reads the same setting
        /// directly.
        /// </summary>
        protected override Configurable<Uri> BaseAddress
        {
            get
            {
                return HealthMetricsConfiguration.BaseAddress;
            }
        }

        /// <summary>
        /// Hands the base class the static logger shared by every instance of this uploader.
        /// </summary>
        protected override Logger Log
        {
            get
            {
                return _log;
            }
        }

        /// <summary>
        /// Points the base class at the health metrics log folder and name format, so it lists only
        /// these files.
        /// </summary>
        protected override ConfigurablePath LogFilesRoot
        {
            get
            {
                return HealthMetricsConfiguration.LogRoot;
            }
        }

        protected override Configurable<string> LogNameFormat
        {
            get 
            { 
                return HealthMetricsConfiguration.LogName;
            }
        }

        /// <summary>
        /// Builds the whole request from log bytes already in memory, with logFileName used only as
        /// the key query value. It returns null if an IOException is thrown while building.
        /// </summary>
        public HttpRequestMessage GetRequestMessage(byte[] logData, string logFileName)
        {
            // Starts as null so the catch path hands back null rather than a half-built request.
            HttpRequestMessage request = null;
            try
            {
                // Each field defaults to an empty string, so a missing source shows up as a blank
                // value in the metadata, not as an exception.
                String deviceType = String.Empty;
                String version = String.Empty;
                String region = String.Empty;
                String domain = String.Empty;

                if (ClientInfo.DeviceType != null)
                {
                    deviceType = ClientInfo.DeviceType.Value;
                }
                if (ClientInfo.CommitId != null)
                {
                    version = ClientInfo.Version.Value;
                }
                if (HealthMetricsConfiguration.RegionMap != null &&
                    UserInfo.Domain != null)
                {
                        // A domain missing from the map leaves the region empty.
                        HealthMetricsConfiguration.RegionMap.Value.TryGetValue(UserInfo.Domain, out region);
                }
                // Removes every occurrence of the fixed word, so a mapped domain keeps only its
                // dot and suffix, e.g. ".co.uk".
                if (UserInfo.Domain != null)
                {
                    domain = UserInfo.Domain.Replace("amazon", "");
                }

                // Joins the four values into sectioned lines separated by '\n'. A blank line ends
                // each section, and the text ends with an "[Events]" line, so the log lines that
                // follow become that section's body.
                String exchangeMetadata = String.Format("[Metadata]{0}" +
                "LogType: Metrics{0}" +
                "DeviceType: {1}{0}{0}" +

                "[Software Versions]{0}" +
                "CloudDriveDesktop: {2}{0}{0}" +

                "[States]{0}" +
                "Region: {3}{0}" +
                "Domain: {4}{0}{0}" +

                "[Events]{0}",
                        '\n', deviceType, version, region, domain);

                byte[] exchangeData = Encoding.UTF8.GetBytes(exchangeMetadata);

                // Content-Length counts the metadata plus the log data, but not this header. For
                // example, 120 characters of metadata and 1000 log bytes give "Content-Length:
                // 1120". The header ends with three newlines before the metadata starts.
                String exchangeHeader = String.Format("MFBS/1.0 1{0}" + 
                        "Content-Type: Text/Plain{0}" + 
                        "Content-Encoding: UTF8{0}" +
                        "Content-Length: {1}{0}{0}{0}",
                        '\n', exchangeMetadata.Length + logData.Length);

                byte[] exchangeHeaderBytes = Encoding.UTF8.GetBytes(exchangeHeader);
                // Lays out the exchange header bytes first and the metadata bytes right after
                // them.
                byte[] header = new byte[exchangeHeaderBytes.Length + exchangeData.Length];
                    Buffer.BlockCopy(exchangeHeaderBytes, 0, header, 0, exchangeHeaderBytes.Length);
                    Buffer.BlockCopy(exchangeData, 0, header, exchangeHeaderBytes.Length, exchangeData.Length);
                // The final body is the combined header followed by the log bytes, so the log text
                // falls under the "[Events]" section.
                byte[] content = new byte[header.Length + logData.Length];
                    Buffer.BlockCopy(header, 0, content, 0, header.Length);
                    Buffer.BlockCopy(logData, 0, content, header.Length, logData.Length);

                // The target is the configured base address with key=logFileName added to its
                // query.
                request = new HttpRequestMessage(HttpMethod.Post, GetUri(logFileName))
                {
                    Content = new ByteArrayContent(content)
                };

                // Each optional header is added only when its source value is non-null. The serial
                // number goes out under the anonymous tag name.
                if (ClientInfo.SerialNumber != null)
                {
                    request.Headers.Add("X-Anonymous-Tag", ClientInfo.SerialNumber.Value);
                }
                if(ClientInfo.DeviceType != null) 
                {    
                    request.Headers.Add("X-DeviceType", ClientInfo.DeviceType.Value);
                }

                // GlobalFirmwareType doesn't seem to be available so we send our version as DeviceFirmwareVersion
                if(ClientInfo.OSVersion != null) 
                {
                    request.Headers.Add("X-DeviceFirmwareVersion", version);
                }
                // These two headers are sent on every request, whatever client information is
                // available.
                request.Headers.Add("X-Content-Type", "KindleLogFormat-1.0");
                request.Headers.Add("User-Agent", HttpClientProvider.UserAgent);
            }
            catch (IOException)
            {
                // Any IOException gives a null request, and nothing is logged in this method.
                request = null;
            }
            return request;
        }

        /// <summary>
        /// Reads the file into memory and builds the same body and headers as GetRequestMessage. On
        /// an IOException it logs the file path and returns null.
        /// </summary>
        protected override async Task<HttpRequestMessage> CreateRequestAsync(IFile logFile)
        {
            HttpRequestMessage request = null;
            // Wrap this in a try catch since it is possible the maxNumLogFiles has been exceeded before we have a chance to read this file
            try
            {
                // The stream is disposed when this block ends. That is fine because the content is
                // a copied byte array, not the stream itself.
                using (var fileStream = await logFile.OpenAsync(PCLStorage.FileAccess.Read))
                {
                    String clientInfoString = string.Empty;

                    String deviceType = string.Empty;
                    String version = string.Empty;
                    String region = string.Empty;
                    String domain = string.Empty;

                    if (ClientInfo.DeviceType != null)
                    {
                        deviceType = ClientInfo.DeviceType.Value;
                    }
                    if (ClientInfo.CommitId != null)
                    {
                        version = ClientInfo.Version.Value;
                    }
                    if (HealthMetricsConfiguration.RegionMap != null &&
                        UserInfo.Domain != null)
                    {
                        HealthMetricsConfiguration.RegionMap.Value.TryGetValue(UserInfo.Domain, out region);
                    }
                    if (UserInfo.Domain != null)
                    {
                        domain = UserInfo.Domain.Replace("amazon", "");
                    }

                    clientInfoString = String.Format("[Metadata]{0}" +
                                                    "LogType: Metrics{0}" +
                                                    "DeviceType: {1}{0}{0}" +

                                                    "[Software Versions]{0}" +
                                                    "CloudDriveDesktop: {2}{0}{0}" +

                                                    "[States]{0}" +
                                                    "Region: {3}{0}" +
                                                    "Domain: {4}{0}{0}" +

                                                    "[Events]{0}",
                        '\n', deviceType, version, region, domain);

                    byte[] exchangeData = Encoding.UTF8.GetBytes(clientInfoString);

                    // Unlike GetRequestMessage, the size counts UTF-8 metadata bytes plus the file
                    // length. It stays 0 if the stream is null.
                    long sizeBytes = 0;
                    if(fileStream != null && exchangeData != null)
                    {
                        sizeBytes = fileStream.Length + exchangeData.Length;
                    }             
                       String fileHeader = String.Format("MFBS/1.0 1{0}" + 
                        "Content-Type: Text/Plain{0}" + 
                        "Content-Encoding: UTF8{0}" +
                        "Content-Length: {1}{0}{0}{0}",
                        '\n', sizeBytes);

                    byte[] fileHeaderBytes = Encoding.UTF8.GetBytes(fileHeader);
                    byte[] header = new byte[fileHeaderBytes.Length + exchangeData.Length];
                        Buffer.BlockCopy(fileHeaderBytes, 0, header, 0, fileHeaderBytes.Length);
                        Buffer.BlockCopy(exchangeData, 0, header, fileHeaderBytes.Length, exchangeData.Length);                  
                    // The buffer matches the file length and is filled by a single read, which is
                    // expected to return every byte.
                    byte[] readIn = new byte[fileStream.Length];
                    int read = await fileStream.ReadAsync(readIn, 0, (int) fileStream.Length);
                    Assume.AreEqual(fileStream.Length, read, "Did not read entire log file");
                    
                    // The body is sized by the bytes actually read, so a short read does not leave
                    // trailing zero bytes.
                    byte[] content = new byte[header.Length + read];
                    Buffer.BlockCopy(header, 0, content, 0, header.Length);
                    Buffer.BlockCopy(readIn, 0, content, header.Length, read);

                    // The key is the file's name, not its full path.
                    request = new HttpRequestMessage(HttpMethod.Post, GetUri(logFile.Name));
                    request.Content = new ByteArrayContent(content);

                    if (ClientInfo.SerialNumber != null)
                    {
                        request.Headers.Add("X-Anonymous-Tag", ClientInfo.SerialNumber.Value);
                    }
                    if(ClientInfo.DeviceType != null) 
                    {    
                        request.Headers.Add("X-DeviceType", ClientInfo.DeviceType.Value);
                    }

                    // GlobalFirmwareType doesn't seem to be available so we send our version as DeviceFirmwareVersion
                    if(ClientInfo.OSVersion != null) 
                    {
                        request.Headers.Add("X-DeviceFirmwareVersion", version);
                    }
                    request.Headers.Add("X-Content-Type", "KindleLogFormat-1.0");
                    request.Headers.Add("User-Agent", HttpClientProvider.UserAgent);
                }
            }
            catch (IOException ex)
            {
                // The null request is passed back to the caller after the failure is logged with
                // the method name and file path.
                request = null;
                _log.Event(LogEvents.IOException, ex, RuntimeUtility.MethodName("CreateRequestAsync"),
                    logFile.Path);
            }
            return request;
        }

        /// <summary>
        /// Hands rolling of the current log file to the health metric logger.
        /// </summary>
        protected override void Roll()
        {
            HealthMetricLogger.Roll();
        }

        /// <summary>
        /// Appends key=name to any query already on the base address. For example, "?a=1" becomes
        /// "a=1&amp;key=name", and an empty query becomes just "key=name".
        /// </summary>
        private Uri GetUri(string name)
        {
            UriBuilder ub = new UriBuilder(HealthMetricsConfiguration.BaseAddress.Value);
            String addedQuery = "key=" + name;
            // UriBuilder.Query includes the leading '?', so it is stripped before rejoining;
            // otherwise the setter would double it.
            if (ub.Query != null && ub.Query.Length > 1)
            {
                ub.Query = ub.Query.Substring(1) + "&" + addedQuery;
            }
            else
            {
                ub.Query = addedQuery;
            }
            return ub.Uri;
        }

        /// <summary>
        /// A single static logger is shared by all instances and returned through the Log override.
        /// </summary>
        static Logger _log = LogManager.GetLogger(typeof(DETMetricUploader));
        private static class LogEvents
        {
            /// <summary>
            /// This template takes the method name and the file path as its two arguments.
            /// </summary>
            public static readonly LogEventTemplate IOException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "IOException",
                Message = "Method={0}, File='{1}'"
            }.Build();

            public static LogEventTemplate GeneralException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "GeneralException",
                Message = "Method={0}"
            }.Build();
        }
    }
}
