/*
 * Holds a service error body, a request id plus a nested error with code, message and type, and
 * formats all four as one line for logging.
 */
#region


#endregion

namespace SolraBex.Services.ErrorHandling
{
    public class ADriveErrorResponse
    {
        public ADriveError Error { get; set; }

        public string RequestId { get; set; }

        public override string ToString()
        {
            return string.Format("requestId: {0}, code: {1}, message: {2}, type: {3}",
                RequestId, Error.Code, Error.Message, Error.Type);
        }

        public class ADriveError
        {
            public string Code { get; set; }

            public string Message { get; set; }

            public string Type { get; set; }
        }
    }
}
