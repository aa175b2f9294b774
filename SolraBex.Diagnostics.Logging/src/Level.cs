/*
 * Severity levels for log events, ordered from Debug up to Error.
 */
namespace SolraBex.Diagnostics.Logging
{
    public enum Level
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
