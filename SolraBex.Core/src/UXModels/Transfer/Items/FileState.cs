/*
 * State of a transferred file: waiting, transferring, completed, skipped, canceled, errored or in
 * conflict.
 */
namespace SolraBex.UXModels.Transfer.Items
{
    public enum FileState
    {
        None = 0,
        Canceled,
        Error,
        Skipped,
        Completed,
        Transferring,
        WaitingToTransfer,
        Conflict,
    }
}
