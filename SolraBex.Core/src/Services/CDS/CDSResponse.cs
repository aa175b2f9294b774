/*
 * Pairs a request status with optional content and the HTTP code of the reply. The two richer
 * constructors chain through the status-only one, which checks the status and sets the code to
 * Unused until they overwrite it.
 */
using Platform.Diagnostics;
using System.Net;

namespace SolraBex.Services.CDS
{
    /// <summary>
    /// An SolraBex response wrapper
    /// </summary>
    /// <typeparam name="T">The type of the content requested</typeparam>
    public class CDSResponse<T>
    {
        public CDSResponse(RequestStatus requestStatus) 
        {
            Require.IsNotNull<RequestStatus>(requestStatus);

            Status = requestStatus;
            // Unused marks that no reply code was recorded.
            OriginalResponseStatusCode = HttpStatusCode.Unused;
        }
        public CDSResponse(RequestStatus requestStatus, T content, HttpStatusCode statusCode = HttpStatusCode.Unused)
            : this(requestStatus)
        {
            Assume.IsNotNull((object)content);

            Content = content;
            OriginalResponseStatusCode = statusCode;
        }

        public CDSResponse(RequestStatus requestStatus, HttpStatusCode originalResponseStatusCode)
            : this(requestStatus)
        {
            OriginalResponseStatusCode = originalResponseStatusCode;
        }

        #region Properties
        /// <summary>
        /// Stays default(T) unless the content constructor ran, and the private setters fix every
        /// value at construction.
        /// </summary>
        public T Content { get; private set; }
        public HttpStatusCode OriginalResponseStatusCode { get; private set; }
        public RequestStatus Status { get; private set; }
        #endregion
    }
}
