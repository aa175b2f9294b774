/*
 * Log event that also carries counters keyed by T; it passes no exception to the base, and its
 * constructor is protected, so only subclasses create it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolraBex.Diagnostics.Logging.Metrics
{
    public class Metric<T> : LogEvent
    {
        protected Metric(MetricTemplate template, String typeName, IDictionary<T,object> counters, params object[] parameters)
            : base(template, typeName, null, parameters)
        {
            Counters = counters;
        }

        public IDictionary<T, object> Counters { get; private set; }
    }
}
