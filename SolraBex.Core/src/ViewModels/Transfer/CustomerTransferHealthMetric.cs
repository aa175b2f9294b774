/*
 * Lists outcome categories for a customer transfer; None is value zero and the default, and
 * failures are split by whether the cause can be corrected.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum CustomerTransferHealthMetric
    {
        None,

        Success,

        Canceled,

        FailedForCorrectableReason,

        FailedForUncorrectableReason,

        FailedForUnknownReason,
    }
}
