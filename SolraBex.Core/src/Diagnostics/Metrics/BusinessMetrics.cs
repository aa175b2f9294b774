using System;
using System.Collections.Generic;
using System.Globalization;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using Platform.Diagnostics;

namespace SolraBex.Diagnostics.Metrics
{
    public class BusinessMetrics
    {
        private static readonly MetricTemplate BusinessMetric = new MetricTemplate.Builder
        {
            Name = "BusinessMetric",
            Level = Level.Debug,
            Message = "name={0},status={1},tag={2}"
        }.Build();

        private static readonly Logger log = LogManager.GetLogger(typeof (BusinessMetrics));

        /// <summary>
        /// Holds the SessionStart field set between StartSession and StopSession. It is null before
        /// the first StartSession and after StopSession, and SessionId reports "unknown" in those
        /// windows.
        /// </summary>
        private static Dictionary<BusinessMetricFields, object> _session = null;

        /// <summary>
        /// The id of the current client session (set by StartSession())
        /// </summary>
        public static string SessionId
        {
            get
            {
                if (_session == null)
                {
                    return "unknown";
                }
                // When _session is not null it was built by StartSession, so SESSION_ID is always
                // present and this index cannot throw.
                return (string)_session[BusinessMetricFields.SESSION_ID];
            }
        }

        /// <summary>
        /// Instance of BusinessMetricContext which is used to hold onto state and context info per client
        /// </summary>
        public static BusinessMetricContext Context { get; set; }

        /// <summary>
        /// Most calls to log a Business Metric happen through this static entry point
        /// </summary>
        /// <param name="name">The name of the business event being logged</param>
        /// <param name="eventTag">Most likely the path to a cache file/folder, can be the calling class and method, or more</param>
        public static void Fire(BusinessMetricEventName name, string eventTag = "")
        {
            var fields = CreateCoreFields(name);
            LogMetric(name, fields, BusinessMetricStatus.None, eventTag);
        }

        public static void Fire(BusinessMetricEventName name, string eventTag, int count)
        {
            var fields = CreateCoreFields(name);
            fields[BusinessMetricFields.EVENT_COUNT] = count;

            LogMetric(name, fields, BusinessMetricStatus.None, eventTag);
        }

        public static void FirstStart()
        {
            var fields = CreateCoreFields(BusinessMetricEventName.ClientFirstStart);
            AddDeviceFields(fields);

            LogMetric(BusinessMetricEventName.ClientFirstStart, fields, BusinessMetricStatus.None, "");
        }

        /// <summary>
        /// Some Business Metrics are tracked by a start and a stop event (such as time to sync), this is the beginning.
        /// Start/Stop events are tied together by the StartDateTimeUTC field.
        /// </summary>
        /// <param name="name">Name of the metric</param>
        /// <param name="eventTag">Tagging event</param>
        /// <param name="metric">optional FileMetric containing file type, count, or size info</param>
        public static string Start(BusinessMetricEventName name, string eventTag = "", FileMetric metric = null)
        {
            var fields = CreateCoreFields(name);
            if (metric != null)
            {
                fields[BusinessMetricFields.FILE_EXTENSION] = metric.Extension;
                fields[BusinessMetricFields.FILE_SIZE_BYTES] = metric.SizeBytes;
                fields[BusinessMetricFields.EVENT_COUNT] = metric.Count;
            }
            LogMetric(name, fields, BusinessMetricStatus.Start, eventTag);
            // Returned so the caller can hand it to Stop; the Start and Stop events of one pair
            // share this START_DATETIME_UTC value and are tied together by it.
            return (string) fields[BusinessMetricFields.START_DATETIME_UTC];
        }

        public static void StartSession()
        {
            var fields = CreateCoreFields(BusinessMetricEventName.SessionStart);
            var sessionId = Guid.NewGuid().ToString();
            fields[BusinessMetricFields.SESSION_ID] = sessionId;
            AddDeviceFields(fields);
            LogMetric(BusinessMetricEventName.SessionStart, fields, BusinessMetricStatus.Start, "");
            // Assigned after logging, so the SessionStart event itself carries the new id in
            // its SESSION_ID field rather than the previous SessionId.
            _session = fields;
        }

        /// <summary>
        /// Used to close a Start/Stop event pair
        /// </summary>
        /// <param name="name">Event name</param>
        /// <param name="utcStartTime">Pass the StartDateTimeUTC from the associated BusinessMetrics.Start event</param>
        /// <param name="status">Complete/Abort/Fail</param>
        /// <param name="eventTag">Often file path or such</param>
        /// <param name="metric">Optional FileMetric object containing file type/size/count info</param>
        public static void Stop(BusinessMetricEventName name, string utcStartTime, BusinessMetricStatus status, string eventTag = "", FileMetric metric = null)
        {
            var fields = CreateCoreFields(name);
            if (metric != null)
            {
                fields[BusinessMetricFields.FILE_EXTENSION] = metric.Extension;
                fields[BusinessMetricFields.FILE_SIZE_BYTES] = metric.SizeBytes;
                fields[BusinessMetricFields.EVENT_COUNT] = metric.Count;
            }
            // If the start time is missing, the event falls back to the start time set by
            // CreateCoreFields, which is "now", so the pair cannot be matched.
            if (Assume.IsNotNullOrEmpty(utcStartTime, "utcStartTime is null!"))
            {
                fields[BusinessMetricFields.START_DATETIME_UTC] = utcStartTime;
            }
            LogMetric(name, fields, status, eventTag);
        }

        public static void StopSession()
        {
            // StopSession reuses the SessionStart dictionary, so the stop event keeps the original
            // start time and only END_DATETIME_UTC changes.
            var timeUtc = NowUtcString();
            if (_session != null)
            {
                _session[BusinessMetricFields.END_DATETIME_UTC] = timeUtc;
                LogMetric(BusinessMetricEventName.SessionStop, _session, BusinessMetricStatus.Complete, "");
            }
            // This is cleared even when no session was active, which makes a second StopSession a
            // no-op.
            _session = null;
        }
        
        /// <summary>
        /// Reads Context without a null check, unlike CreateCoreFields. Set Context before calling
        /// FirstStart or StartSession.
        /// </summary>
        private static void AddDeviceFields(Dictionary<BusinessMetricFields, object> fields)
        {
            fields[BusinessMetricFields.CLIENT_TAG] = Context.ClientTag;
            fields[BusinessMetricFields.DEVICE_PLATFORM] = Context.DevicePlatform;
            fields[BusinessMetricFields.DEVICE_VERSION] = Context.DeviceVersion;
            fields[BusinessMetricFields.DEVICE_MODEL] = Context.DeviceModel;
            fields[BusinessMetricFields.DEVICE_SERIAL_NUMBER] = Context.DeviceSerialNumber;
        }


        /// <summary>
        /// These are the fields used in the calls to log business events
        /// </summary>
        enum BusinessMetricFields
        {
            // Context - Populated with Context Object
            CUSTOMER_ID,
            SESSION_ID,
            START_DATETIME_UTC,
            END_DATETIME_UTC,
            CLIENT_ID,
            CLIENT_VERSION,
            CLIENT_TAG,

            // Device - Populated with Context
            DEVICE_PLATFORM,
            DEVICE_VERSION,
            DEVICE_MODEL,
            DEVICE_SERIAL_NUMBER,

            // EventName - Populated when you fire a metric into the system.
            EVENT_NAME,

            // EventFileMetric - Populated from the FileMetric in Start() and Stop()
            FILE_EXTENSION,
            FILE_SIZE_BYTES,

            PAGE_NAME,

            FILE_DURATION,

            // Supplemental - Populated when you Fire a metric into the system.
            EVENT_TAG,
            EVENT_COUNT,
            STATUS
        }

        /// <summary>
        /// START and END default to the same "now". EVENT_COUNT defaults to 1 and is overwritten by
        /// a FileMetric or an explicit count.
        /// </summary>
        private static Dictionary<BusinessMetricFields, object> CreateCoreFields(BusinessMetricEventName name)
        {
            var now = NowUtcString();
            return new Dictionary<BusinessMetricFields, object> {
                    // Context
                    {BusinessMetricFields.CUSTOMER_ID, UserInfo.CustomerID.Value},
                    {BusinessMetricFields.SESSION_ID, SessionId},
                    {BusinessMetricFields.CLIENT_ID, Context != null ? Context.ClientId : "unknown"},
                    {BusinessMetricFields.CLIENT_VERSION, Context != null ? Context.ClientVersion : "unknown"},
                    {BusinessMetricFields.START_DATETIME_UTC, now},
                    {BusinessMetricFields.END_DATETIME_UTC, now},
                    {BusinessMetricFields.EVENT_COUNT, 1 /* default, but could be larger if client can batch/rollup events */},
                };
        }


        /// <summary>
        /// This is called by the public static entry points, puts the dictionary fields into the order needed to feed into the logging templates used by the BusinessMetric logger
        /// </summary>
        private static void LogMetric(BusinessMetricEventName name, Dictionary<BusinessMetricFields, object> fields, BusinessMetricStatus status, string eventTag)
        {
            // This mutates the caller's dictionary. For the session-stop event, the stored
            // _session dictionary gets EVENT_NAME and STATUS overwritten.
            fields[BusinessMetricFields.EVENT_NAME] = name;
            // STATUS and EVENT_TAG are left out when they are None or empty, so the logger sees
            // them only when they are meaningful.
            if (status != BusinessMetricStatus.None)
            {
                fields[BusinessMetricFields.STATUS] = status;
            }
            if (!String.IsNullOrEmpty(eventTag))
            {
                fields[BusinessMetricFields.EVENT_TAG] = eventTag;
            }
            log.BusinessMetric(BusinessMetric, fields, name, status, eventTag);
        }

        /// <summary>
        /// Timestamps are UTC with invariant culture and a '.' between date and time, for example
        /// 2024-03-05.14:07:09. They have one-second resolution, so two Starts within the same
        /// second yield equal start times.
        /// </summary>
        private static string NowUtcString()
        {
            var now = DateTime.Now;
            return now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'.'HH':'mm':'ss", 
                CultureInfo.InvariantCulture);
        }
    }
}
