/*
 * Choices for a node post: none, deduplication or process.
 */
namespace SolraBex.Services.CDS
{
    public enum PostNodeEnum
    {
        None,
        deduplication,
        process,
    }
}
