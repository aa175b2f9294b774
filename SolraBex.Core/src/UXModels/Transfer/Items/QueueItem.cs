namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// A source waiting in a transfer queue: its path and its size in bytes. The setters and the
    /// parameterless constructor are for the SQLite mapper.
    /// </summary>
    public abstract class QueueItem
    {
        protected QueueItem()
        {
        }

        protected QueueItem(string sourcePath, long size)
        {
            SourcePath = sourcePath;
            Size = size;
        }

        public string SourcePath { get; set; }

        public long Size { get; set; }
    }
}
