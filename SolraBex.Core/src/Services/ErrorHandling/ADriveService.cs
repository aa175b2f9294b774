/*
 * Turns HTTP error responses from the ADrive service into log entries and RequestStatus values
 * that steer retries. ADriveFailure is a Logger extension: it logs the request id, code and
 * message when the body parses to an error object, and otherwise logs only method and status.
 * MapStatusCode parses the body as JSON and, only if that yields nothing, as XML. It then chooses
 * a status from the HTTP code, using the parsed error codes to split 400 responses three ways.
 */
using System.IO.Compression;
using System.Net;
using SolraBex.Diagnostics.Logging;
using Newtonsoft.Json;
using Platform.Diagnostics;
using static SolraBex.Services.ErrorHandling.S3;
using SolraBex.Utility;

namespace SolraBex.Services.ErrorHandling
{
    public static class ADriveService
    {
        #region Error Constants

        /// <summary>
        /// Compared against the JSON error code on a 400 response.
        /// </summary>
        public const string ErrorObjectExists = "ObjectAlreadyExistsException";
        /// <summary>
        /// Compared against the XML error Code on a 400 response.
        /// </summary>
        public const string ErrorRequestTimeout = "RequestTimeout";
        public const string ErrorStorageLimit = "StorageLimitException";

        #endregion

        #region Tracing

        private static readonly Logger _log = LogManager.GetLogger(typeof (ADriveService));

        /// <summary>
        /// Log templates whose {n} placeholders are filled by the arguments passed with each
        /// template.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate ParsingFailure = new LogEventTemplate.Builder()
            {
                    Level = Level.Warn,
                    Name = "ParsingFailure",
                    Message = "Source: '{0}', Data: '{1}'",
            }.Build();

            public static LogEventTemplate ServiceError = new LogEventTemplate.Builder
            {
                    Level = Level.Error,
                    Name = "ADriveServiceError",
                    Message = "method={0}, statusCode={1}, requestId={2}, code={3}, message={4}",
            }.Build();

            public static LogEventTemplate UnknownServiceError = new LogEventTemplate.Builder
            {
                    Level = Level.Warn,
                    Name = "ADriveServiceErrorUnknown",
                    Message = "method={0}, statusCode={1}",
            }.Build();
        }

        /// <summary>
        /// Logs each failure once. When responseString deserializes to an object with a non-null
        /// Error, the entry carries full details; otherwise it is logged as unknown with only
        /// method and status. A null or empty body skips parsing.
        /// </summary>
        public static void ADriveFailure(this Logger log, string methodName, HttpStatusCode statusCode, string responseString = null)
        {
            var loggedExtraInfo = false;
            if (!string.IsNullOrEmpty(responseString))
            {
                // A body that parses but has no error object is logged as unknown, below.
                var errorResponse = responseString.DeserializeObject<ADriveErrorResponse>();
                if (errorResponse != null && errorResponse.Error != null)
                {
                    loggedExtraInfo = true;
                    log.Event(LogEvents.ServiceError, methodName, statusCode, errorResponse.RequestId, errorResponse.Error.Code,
                              errorResponse.Error.Message);
                }
            }

            if (!loggedExtraInfo)
            {
                log.Event(LogEvents.UnknownServiceError, methodName, statusCode);
            }
        }

        #endregion

        #region Error Code Mapping

        /// <summary>
        /// Example: a 400 with an XML body whose Code is RequestTimeout gives RetryNow. A 400 whose
        /// JSON error code is ObjectAlreadyExistsException gives ObjectExists, and any other 400
        /// gives Fatal.
        /// </summary>
        public static RequestStatus MapStatusCode(HttpStatusCode statusCode, string responseData = "")
        {
            ADriveErrorResponse errorResponse = null;
            PostErrorResponse postErrorResponse = null;
            if (!string.IsNullOrEmpty(responseData))
            {
                errorResponse = General.JsonParseResponseString<ADriveErrorResponse>(responseData, "MapStatusCode");
                // XML is tried only when JSON parsing produced nothing, so at most one of the two
                // parsed objects is set.
                if (errorResponse == null)
                {
                    postErrorResponse = General.XmlParseResponseString<PostErrorResponse>(responseData, "MapStatusCode");
                }
            }

            var requestResult = RequestStatus.Unknown;
            switch (statusCode)
            {
                case HttpStatusCode.BadRequest:
                    // Both checks need their matching parse result, so a 400 with an empty body
                    // always maps to Fatal.
                    if (postErrorResponse != null && postErrorResponse.Code == ErrorRequestTimeout)
                    {
                        requestResult = RequestStatus.RetryNow;
                    }
                    else if (errorResponse != null && errorResponse.Error != null && errorResponse.Error.Code == ErrorObjectExists)
                    {
                        requestResult = RequestStatus.ObjectExists;
                    }
                    else
                    {
                        requestResult = RequestStatus.Fatal;
                    }

                    break;
                // 403 and 408 map to RetryNow, and 503 maps to RetryLater.
                case HttpStatusCode.Forbidden:
                    requestResult = RequestStatus.RetryNow;
                    break;
                case HttpStatusCode.RequestTimeout:
                    requestResult = RequestStatus.RetryNow;
                    break;
                case HttpStatusCode.ServiceUnavailable:
                    requestResult = RequestStatus.RetryLater;
                    break;
                case HttpStatusCode.Unauthorized:
                    requestResult = RequestStatus.Unauthorized;
                    break;
                // Any other code, including 2xx and 500, maps to Unknown and is logged at Warn
                // level through UnknownServiceError.
                default:
                    requestResult = RequestStatus.Unknown;
                    _log.Event(LogEvents.UnknownServiceError, "MapStatusCode", statusCode);
                    break;
            }

            return requestResult;
        }

        #endregion
    }
}
