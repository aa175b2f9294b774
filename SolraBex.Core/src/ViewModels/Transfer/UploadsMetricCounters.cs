/*
 * Names the upload counters; SuccessfulUploads is the only one.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum UploadsMetricCounters
    {
        SuccessfulUploads
    }
}
