/*
 * Stages a business metric can report, with None as zero.
 */
namespace SolraBex.Diagnostics.Metrics
{
    public enum BusinessMetricStatus
    {
        None = 0,
        Start = 1,
        Complete = 2,
        Cancel = 3,
        Error = 4,
    }
}
