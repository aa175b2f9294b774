/*
 * Holds a count, an extension and a byte size as settable properties, with no behavior of its own.
 */
namespace SolraBex.Diagnostics.Metrics
{
    public class FileMetric
    {
        public long Count
        {
            get;
            set;
        }

        public string Extension
        {
            get;
            set;
        }

        public long SizeBytes
        {
            get;
            set;
        }
    }
}
