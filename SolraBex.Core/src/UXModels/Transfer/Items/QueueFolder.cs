/*
 * Queues a folder by source path, giving QueueItem a size of zero.
 */
using SolraBex.Model;
using Newtonsoft.Json;
using Platform.Utility;

namespace SolraBex.UXModels.Transfer.Items
{
    public class QueueFolder : QueueItem
    {
        public QueueFolder(string sourcePath) : base(sourcePath, 0) { }
    }
}
