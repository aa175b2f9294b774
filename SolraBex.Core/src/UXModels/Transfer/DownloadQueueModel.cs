using Platform.Utility;
using SolraBex.Configuration;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;

namespace SolraBex.UXModels.Transfer
{
    /// <summary>
    /// The download queue: DownloadMaxTransfers files at once, fed from the storage service's node
    /// cache.
    /// </summary>
    public class DownloadQueueModel : TransferQueueModel
    {
        public DownloadQueueModel(CDSStorageService storageService, NetworkDetector detector) : base(detector)
        {
        }

        protected override Configurable<int> MaxTransfers
        {
            get { return Configurables.DownloadMaxTransfers; }
        }
    }
}
