/*
 * Result of an upload: success, or the failure that stopped it. Unset comes first.
 */
namespace SolraBex.Services.Storage
{
    public enum UploadStatus
    {
        Unset,
        Success,
        AccessDenied,
        Cancelled,
        FileNotFound,
        FileTooLarge,
        OutOfStorage,
        TransientError,
    }
}
