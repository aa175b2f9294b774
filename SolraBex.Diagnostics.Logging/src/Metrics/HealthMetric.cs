/*
 * Renders a health metric as one text line holding a UTC timestamp, the level's initial, the
 * template name, the counters as key=value pairs, the logger's type name and the template message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SolraBex.Diagnostics.Logging.Metrics
{
    public class HealthMetric<T> : Metric<T>, HealthMetric
    {
        public HealthMetric(MetricTemplate template, String typeName, IDictionary<T, object> counters, params object[] parameters)
            : base(template, typeName, counters, parameters)
        {
        }

        protected override string Format()
        {
            const string HealthMetricsFormat = "{0} CloudDrive: {1} CloudDriveWin:{2}:{3}:{4} - {5}";

            // Example: an Info metric named Disk with counters free=5 and used=7 yields
            // "<yyMMdd:HHmmss> CloudDrive: I CloudDriveWin:Disk:free=5, used=7:<type> -
            // <message>".
            return String.Format(HealthMetricsFormat,
                this.Timestamp.ToUniversalTime().ToString("yyMMdd:HHmmss"),
                this.Level.ToString().Substring(0, 1),
                this.Name,
                FormatDictionary(this.Counters),
                this.TypeName,
                this.Message);
        }

        private string FormatDictionary(IDictionary<T, object> dictionary)
        {
            bool first = true;
            StringBuilder buf = new StringBuilder();

            // Pairs appear in the dictionary's enumeration order; an empty dictionary gives an
            // empty string.
            foreach (KeyValuePair<T, object> counter in dictionary)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    buf.Append(", ");
                }

                buf.Append(counter.Key);
                buf.Append("=");
                buf.Append(counter.Value);
            }

            return buf.ToString();
        }
    }

    /// <summary>
    /// Marks every health metric, whatever its counter type, so a log stream can pick them out.
    /// </summary>
    public interface HealthMetric
    {
    }
}
