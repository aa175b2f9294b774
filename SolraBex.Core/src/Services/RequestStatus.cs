/*
 * Outcomes a service request can end in: success, duplicate, retry, throttle, quota, conflict and
 * authorization results. None is zero.
 */
namespace SolraBex.Services
{
    public enum RequestStatus
    {
        None = 0,
        Duplicate,
        Error,
        Fatal,
        ObjectExists,
        OverQuota,
        RetryLater,
        RetryNow,
        Success,
        ObjectConflict,
        Throttle,
        Unauthorized,
        Unknown,
    }
}
