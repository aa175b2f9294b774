/*
 * Classifies HTTP failures into request statuses and logs XML error bodies. MapStatusCode picks a
 * retry policy from the status code. The S3Failure logger extension hands the body to
 * General.XmlParseResponseString and logs the parsed PostErrorResponse through its ToString when
 * that works, or the raw body otherwise.
 */
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Storage;
using System.Net;
using System.Runtime.Serialization;

namespace SolraBex.Services.ErrorHandling
{
    public static class S3
    {
        static readonly Logger _log = LogManager.GetLogger(typeof(S3));

        static class LogEvents
        {
            public static readonly LogEventTemplate ServiceError = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "S3Error",
                Message = "method: {0}, statusCode: {1}, {2}"
            }.Build();
            public static readonly LogEventTemplate UnknownServiceError = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "S3ErrorUnknown",
                Message = "method: {0}, statusCode: {1}, responseBody: {2}"
            }.Build();
        }

        /// <summary>
        /// The name "Error" with an empty namespace makes DataContractSerializer expect a bare
        /// &lt;Error&gt; root element, and any other root makes the parse fail and return null. By
        /// default, members are read in alphabetical order, which the property order here follows.
        /// </summary>
        [DataContract(Name = "Error", Namespace = "")]
        public class PostErrorResponse
        {
            [DataMember]
            public string Code { get; set; }

            [DataMember]
            public string HostId { get; set; }

            [DataMember]
            public string Message { get; set; }

            [DataMember]
            public string RequestId { get; set; }

            public override string ToString()
            {
                return string.Format("requestId: {0}, code: {1}, message: {2}, hostId: {3}",
                    RequestId, Code, Message, HostId);
            }        
        }

        /// <summary>
        /// 401 and 403 map to RetryLater like 503, and 408 maps to RetryNow. 402, together with
        /// every other code such as 404, maps to Fatal. Because default catches everything, the
        /// initial Unknown is never returned.
        /// </summary>
        public static RequestStatus MapStatusCode(HttpStatusCode statusCode)
        {
            RequestStatus requestStatus = RequestStatus.Unknown;
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    requestStatus = RequestStatus.RetryLater;
                    break;

                case HttpStatusCode.RequestTimeout:
                    requestStatus = RequestStatus.RetryNow;
                    break;

                case HttpStatusCode.ServiceUnavailable:
                    requestStatus = RequestStatus.RetryLater;
                    break;

                
                case HttpStatusCode.PaymentRequired:
                default:             
                    requestStatus = RequestStatus.Fatal;
                    break;
            }
            return requestStatus;
        }

        public static void S3Failure(this Logger log, string methodName,
            HttpStatusCode statusCode,
            string responseString = null)
        {
            var isRecognizedResponse = false;
            if (!string.IsNullOrEmpty(responseString))
            {
                // No caller argument is passed, so a parse failure is logged with the caller
                // S3Failure.
                var serviceResponse = General.XmlParseResponseString<PostErrorResponse>(responseString);
                if (serviceResponse != null)
                {
                    isRecognizedResponse = true;
                    log.Event(LogEvents.ServiceError, methodName, statusCode, serviceResponse);
                }
            }
            if (!isRecognizedResponse)
            {
                // This is reached for a null or empty body and for one that did not parse. The raw
                // string, possibly null, goes into the log.
                log.Event(LogEvents.UnknownServiceError, methodName, statusCode, responseString);
            }
        }
    }
}
