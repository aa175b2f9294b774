/*
 * Per-type logger that turns each call into a LogEvent, BusinessMetric or HealthMetric and passes
 * it straight to the observer it was given, on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolraBex.Diagnostics.Logging.Metrics;

namespace SolraBex.Diagnostics.Logging
{
    public class Logger
    {
        private readonly IObserver<LogEvent> _logStream;
        private readonly String _typeName;

        internal Logger(Type forType, IObserver<LogEvent> logStream)
        {
            _logStream = logStream;
            // Keeps only the text after the last dot, so "A.B.Widget" becomes "Widget"; nested
            // types keep their plus sign, as in "Outer+Inner".
            _typeName = forType.ToString().Split('.').Last();
        }

        public void BusinessMetric<T>(MetricTemplate metricTemplate, IDictionary<T, object> counters, params object[] parameters)
        {
            var bm = new BusinessMetric<T>(metricTemplate, _typeName, counters, parameters);
            _logStream.OnNext(bm);
        }

        public void Event(LogEventTemplate eventTemplate, params object[] parameters)
        {
            // Passing null for the exception resolves to the overload below, which takes an
            // exception.
            Event(eventTemplate, null, parameters);
        }

        public void Event(LogEventTemplate eventTemplate, Exception ex, params object[] parameters)
        {
            var evt = new LogEvent(eventTemplate, _typeName, ex, parameters);
            _logStream.OnNext(evt);
        }

        public void HealthMetric<T>(MetricTemplate metricTemplate, IDictionary<T, object> counters, params object[] parameters)
        {
            var hm = new HealthMetric<T>(metricTemplate, _typeName, counters, parameters);
            _logStream.OnNext(hm);
        }
    }
}
