using System.Net.Http;
using SolraBex.Utility;

namespace SolraBex.Diagnostics.Metrics
{
    /// <summary>
    /// Tags a request with the service call it makes, so the HTTP pipeline can count it per call.
    /// </summary>
    public static class ServiceMetric
    {
        public static void SetMetricName(this HttpRequestMessage request, ServiceCallName name)
        {
            request.Properties[Constants.MetricName] = name;
        }
    }
}
