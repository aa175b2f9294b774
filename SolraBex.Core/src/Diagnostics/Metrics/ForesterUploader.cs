using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Backends;
using SolraBex.Services;
using PCLStorage;
using System;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SolraBex.Diagnostics.Metrics
{
    public class ForesterUploader : MetricUploader
    {
        /// <summary>
        /// Keeps track of whether the customer ID changed, due to logging in, while running. When that
        /// happens log files that have been created for the default customer must have their customer ID
        /// updated, and uploading is delayed until that completes.
        /// </summary>
        private String _lastCustomerId;

        public ForesterUploader(ClientProvider transport)
            : base(transport)
        {
            // Captured at construction; a sign-in later makes it differ, which triggers the
            // rewrite in GetLogFileList.
            _lastCustomerId = UserInfo.CustomerID.Value;
        }

        protected override Configurable<Uri> BaseAddress
        {
            get
            {
                return BusinessMetricsConfiguration.BaseAddress;
            }
        }

        protected override Logger Log
        {
            get
            {
                return _log;
            }
        }

        protected override ConfigurablePath LogFilesRoot
        {
            get
            {
                return BusinessMetricsConfiguration.LogRoot;
            }
        }

        protected override Configurable<string> LogNameFormat
        {
            get
            { 
                return BusinessMetricsConfiguration.LogName;
            }
        }

        /// <summary>
        /// Streams the file as the body with no added header; the opened stream is owned by the
        /// request content.
        /// </summary>
        protected override async Task<HttpRequestMessage> CreateRequestAsync(IFile logFile)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, GetUrl());

            request.Content = new StreamContent(
                await logFile.OpenAsync(PCLStorage.FileAccess.Read),
                ADriveConfiguration.UploadBufferSizeBytes.Value);

            return request;
        }

        /// <summary>
        /// This is overridden to support migration of log files from a previously unknown customer ID
        /// to a new being known.
        /// </summary>
        protected override IObservable<IFile> GetLogFileList()
        {
            // No change since the last pass: list files unchanged.
            if (_lastCustomerId == UserInfo.CustomerID.Value)
            {
                return base.GetLogFileList();
            }
            // Signed out, or still at the default identifier: there is nothing to replace it with,
            // so no rewrite is done and _lastCustomerId stays as it was.
            if (UserInfo.CustomerID.Value == UserInfo.CustomerID.DefaultValue)
            {
                return base.GetLogFileList(); 
            }

            // _lastCustomerId is updated only when this pass has gone through every file, so a pass
            // that never ran or failed partway is done again by a later call.
            var customerId = UserInfo.CustomerID.Value;
            return System.Reactive.Linq.Observable.Return(customerId)
                .SelectMany(_ => base.GetLogFileList())
                .SelectMany(async (file) =>
                {
                    try
                    {
                        String text = await file.ReadAllTextAsync();
                        // Every occurrence of the default identifier text in the file is replaced,
                        // not just identifier fields.
                        text = text.Replace(UserInfo.CustomerID.DefaultValue, UserInfo.CustomerID.Value);
                        await file.WriteAllTextAsync(text);
                    }
                    catch (Exception ex)
                    {
                        // A failed rewrite is only logged; the file is still passed on and
                        // uploaded with its original text.
                        _log.Event(LogEvents.RewriteFailed, ex);
                    }
                    return file;
                })
                .Do(_ => { }, () => _lastCustomerId = customerId);
        }

        protected override void Roll()
        {
            BusinessMetricLogger.Roll();
        }

        private String GetUrl()
        {
            DateTime now = DateTime.Now.ToUniversalTime();
            // Truncates to the current UTC hour and sets the minute to 1, e.g. 14:37:52 UTC
            // becomes "…T14:01Z", so all uploads within an hour share one URL.
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, 1, 0, DateTimeKind.Utc);

            StringBuilder sb = new StringBuilder();

            sb.Append(BusinessMetricsConfiguration.BaseAddress.Value.ToString().TrimEnd('/'));
            sb.Append("/");
            sb.Append(BusinessMetricsConfiguration.ForesterApiVersion.Value);
            sb.Append("/");
            sb.Append(BusinessMetricsConfiguration.ChannelId.Value);
            sb.Append("/");
            sb.Append(BusinessMetricsConfiguration.ChannelVersion.Value);
            sb.Append("/");
            sb.Append(BusinessMetricsConfiguration.ForesterAction.Value);
            sb.Append("/");
            sb.Append(now.ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'"));

            return sb.ToString();
        }

        static Logger _log = LogManager.GetLogger(typeof(ForesterUploader));
        private static class LogEvents
        {
            public static LogEventTemplate RewriteFailed = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "RewriteFailed"
            }.Build();
        }
    }
}
