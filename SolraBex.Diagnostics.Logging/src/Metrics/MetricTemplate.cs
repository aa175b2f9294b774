/*
 * Template for metric events; the hiding Build runs only through a MetricTemplate.Builder
 * reference, while a LogEventTemplate.Builder reference returns a plain template.
 */
using SolraBex.Diagnostics.Logging;

namespace SolraBex.Diagnostics.Logging.Metrics
{
    public class MetricTemplate : LogEventTemplate
    {
        public new class Builder : LogEventTemplate.Builder
        {
            public new MetricTemplate Build()
            {
                return new MetricTemplate(this);
            }
        }

        public MetricTemplate(MetricTemplate.Builder builder)
            : base(builder)
        {
        }
    }
}
