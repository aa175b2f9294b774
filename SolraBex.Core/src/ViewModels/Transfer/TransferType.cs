/*
 * Direction of a transfer; None is value zero and the default when no direction is set.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum TransferType
    {
        None,
        Uploading,
        Downloading
    }
}
