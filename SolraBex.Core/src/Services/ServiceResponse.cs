/*
 * Base reply for service calls, holding a request status that stays Unknown unless one is passed
 * in or set.
 */
namespace SolraBex.Services
{
    public class ServiceResponse
    {
        public ServiceResponse()
        {
            this.StatusCode = RequestStatus.Unknown;
        }

        public ServiceResponse(RequestStatus statusCode)
        {
            this.StatusCode = statusCode;
        }

        public RequestStatus StatusCode { get; set; }
    }
}
