/*
 * Lifecycle states of a transfer; Idle is value zero, so an unset field reads as Idle.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum TransferState
    {
        Idle,
        Running,
        Paused,
        Completed,
        Cancelled,
        Errored
    }
}
