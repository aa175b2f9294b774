using SQLite;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// A row of the upload queue (uploads.db): the file, where it goes relative to the dropped
    /// item's parent, and an optional remote name. Ids number the rows in the order they were added.
    /// </summary>
    public class QueueFileUpload : QueueItem
    {
        public QueueFileUpload()
        {
        }

        public QueueFileUpload(string sourcePath, string localParentDirectory, string completionPath, long size,
            string overriddenFileName) : base(sourcePath, size)
        {
            LocalParentDirectory = localParentDirectory;
            CompletionPath = completionPath;
            OverriddenFileName = overriddenFileName;
        }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string LocalParentDirectory { get; set; }

        public string CompletionPath { get; set; }

        public string OverriddenFileName { get; set; }
    }
}
