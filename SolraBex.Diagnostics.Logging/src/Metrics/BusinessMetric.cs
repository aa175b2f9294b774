using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SolraBex.Diagnostics.Logging.Metrics
{
    public class BusinessMetric<T> : Metric<T>, BusinessMetric
    {
        private static readonly JsonConverter[] _converters;

        public BusinessMetric(MetricTemplate template, String typeName, IDictionary<T, object> counters, params object[] parameters)
            : base(template, typeName, counters, parameters)
        {
        }

        protected override string Format()
        {
            // Counters serialize as one compact JSON object, with enum keys and values written by
            // name rather than number.
            return JsonConvert.SerializeObject(Counters, Formatting.None, _converters);
        }

        static BusinessMetric()
        {
            _converters = new JsonConverter[] { new StringEnumConverter() };
        }
    }

    /// <summary>
    /// Marks every business metric, whatever its counter type, so a log stream can pick them out.
    /// </summary>
    public interface BusinessMetric
    {
    }
}
