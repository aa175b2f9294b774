/*
 * Exposes the client and device identifiers and versions that business metrics carry as their
 * context.
 */
namespace SolraBex.Diagnostics.Metrics
{
    public interface BusinessMetricContext
    {
        string ClientId { get; }
        string ClientTag { get; }
        string ClientVersion { get; }
        string DeviceModel { get; }
        string DevicePlatform { get; }
        string DeviceSerialNumber { get; }
        string DeviceVersion { get; }
    }
}
