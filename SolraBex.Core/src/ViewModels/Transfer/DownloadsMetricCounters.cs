/*
 * Names counters for download metrics; its one member counts successful downloads.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum DownloadsMetricCounters
    {
        SuccessfulDownloads
    }
}
