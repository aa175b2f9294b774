/*
 * Translates HTTP failures from a service into the program's own request status and writes them to
 * the log. MapStatusCodeToResponse builds a fresh response object of the caller's type that
 * carries only a status. The PandaError logger extension reads a JSON error body into the nested
 * PandaErrorResponse shape and logs its fields when they are present, or the raw body otherwise.
 */
#region

using SolraBex.Diagnostics.Logging;
using System.Net;
using SolraBex.Services.Storage;
using SolraBex.Utility;

#endregion

namespace SolraBex.Services.ErrorHandling
{
    public static class PandaService
    {
        #region LogEvents

        static class LogEvents
        {
            public static readonly LogEventTemplate ErrorResponse = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "ErrorResponse",
                Message = "Method={0}, Code={1}, Message={2}, Detail={3}, RequestId={4}, HttpStatusCode={5}"
            }.Build();

            public static readonly LogEventTemplate UnrecognizedErrorResponse = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "UnrecognizedErrorResponse",
                Message = "Method={0}, HttpStatusCode={1}, ResponseData={2}"
            }.Build();
        }

        #endregion

        /// <summary>
        /// The status groups are as follows: 401 gives Unauthorized, 400 and 501 give Fatal, 500
        /// and 503 give RetryLater, and 408 gives RetryNow. Anything else, such as 404, falls to
        /// default and gives Fatal. Only StatusCode is set; other fields keep whatever the
        /// TResponse constructor gives them.
        /// </summary>
        public static TResponse MapStatusCodeToResponse<TResponse>(HttpStatusCode statusCode) where TResponse : ServiceResponse, new()
        {
            var response = new TResponse();

            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    response.StatusCode = RequestStatus.Unauthorized;
                    break;

                case HttpStatusCode.BadRequest:
                case HttpStatusCode.NotImplemented:
                    response.StatusCode = RequestStatus.Fatal;
                    break;

                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                    response.StatusCode = RequestStatus.RetryLater;
                    break;

                case HttpStatusCode.RequestTimeout:
                    response.StatusCode = RequestStatus.RetryNow;
                    break;

                default:
                    response.StatusCode = RequestStatus.Fatal;
                    break;
            }

            return response;
        }


        /// <summary>
        /// This is an extension on Logger, so callers write log.PandaError(...). When the body does
        /// not yield request.error, responseData is passed unchanged to the unrecognized event.
        /// </summary>
        public static void PandaError(this Logger log, string method, HttpStatusCode statusCode,
            string responseData)
        {
            var errorResponse = JsonUtil.DeserializeObject<PandaErrorResponse>(responseData);
            // A body without request or request.error is logged raw, below.
            if ((errorResponse != null) && (errorResponse.request != null) && (errorResponse.request.error != null))
            {
                // The arguments follow the template's slot order, with statusCode last in slot
                // {5}.
                log.Event(LogEvents.ErrorResponse,
                    method,
                    errorResponse.request.error.code,
                    errorResponse.request.error.message,
                    errorResponse.request.error.detail,
                    errorResponse.requestId,
                    statusCode);
            }
            else
            {
                log.Event(LogEvents.UnrecognizedErrorResponse,
                    method, statusCode, responseData);
            }
        }



        #region ResponseTypes

        /// <summary>
        /// The expected body shape is an object with requestId and request, where request.error
        /// holds code, detail and message.
        /// </summary>
        internal class PandaErrorResponse
        {
            public Request request { get; set; }
            public string requestId { get; set; }

            public class Request
            {
                public PandaError error { get; set; }
            }
            public class PandaError
            {
                public string code { get; set; }
                public string detail { get; set; }
                public string message { get; set; }
            }
        }
        #endregion
    }
}
