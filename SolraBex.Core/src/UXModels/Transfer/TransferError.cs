using SolraBex.UXModels.Transfer.Items;
using SolraBex.ViewModels.Transfer;
using SQLite;

namespace SolraBex.UXModels.Transfer
{
    /// <summary>
    /// A row of the error list (errors.db): what went wrong for which path, in which transfer. The
    /// path is the key, so a later error of the same path replaces the earlier one.
    /// </summary>
    public class TransferError
    {
        public TransferError()
        {
        }

        public TransferError(TransferErrorState errorState, string path, TransferType type)
        {
            ErrorState = errorState;
            Path = path;
            Type = type;
        }

        public TransferError(TransferItem item, TransferErrorState errorState)
            : this(errorState, item.LocalPath, item is FileUploadItem ? TransferType.Uploading : TransferType.Downloading)
        {
        }

        [PrimaryKey]
        public string Path { get; set; }

        public TransferErrorState ErrorState { get; set; }

        public TransferType Type { get; set; }
    }
}
