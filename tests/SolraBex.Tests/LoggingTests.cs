/*
 * Checks how LogManager passes events from a logger to an attached observer and how each event
 * type formats itself as text. Each test attaches a fresh Sink and asserts right after logging,
 * with no waiting, so the event reaches the sink during the logger call.
 */
using System;
using System.Collections.Generic;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using Xunit;

namespace SolraBex.Tests
{
    public class LoggingTests
    {
        private enum Counter { Files, Bytes }
        private enum Outcome { Success }

        /// <summary>
        /// Records every event it is given and ignores errors and completion.
        /// </summary>
        private class Sink : IObserver<LogEvent>
        {
            public readonly List<LogEvent> Events = new List<LogEvent>();
            public void OnNext(LogEvent value) { Events.Add(value); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        [Fact]
        public void LoggedEventReachesTheAttachedSinkFormatted()
        {
            var sink = new Sink();
            LogManager.Attach(sink);
            var template = new LogEventTemplate.Builder { Level = Level.Warn, Name = "Upload", Message = "{0} of {1} files" }.Build();

            LogManager.GetLogger(typeof(LoggingTests)).Event(template, 2, 3);

            var evt = Assert.Single(sink.Events);
            Assert.Equal(Level.Warn, evt.Level);
            Assert.Equal(1, evt.HitCount);
            string line = evt.ToString();
            Assert.StartsWith("WARN [", line);
            // The line holds the level, a bracketed part, the logger's class name, the template
            // name and the message with 2 and 3 filled in.
            Assert.Contains(" LoggingTests Upload 2 of 3 files", line);
        }

        [Fact]
        public void HealthMetricFormatsAsOneLine()
        {
            var sink = new Sink();
            LogManager.Attach(sink);
            var template = new MetricTemplate.Builder { Level = Level.Error, Name = "Upload", Message = "done" }.Build();
            var counters = new Dictionary<Counter, object> { { Counter.Files, 2 }, { Counter.Bytes, 10 } };

            LogManager.GetLogger(typeof(LoggingTests)).HealthMetric(template, counters);

            var metric = Assert.IsAssignableFrom<HealthMetric>(Assert.Single(sink.Events));
            string line = metric.ToString();
            // E matches the Error level; counters are written as Name=value in dictionary order,
            // joined by ", ", and followed by the logger's class and the message after " - ".
            Assert.Matches(@"^\d{6}:\d{6} CloudDrive: E CloudDriveWin:Upload:Files=2, Bytes=10:LoggingTests - done$", line);
        }

        [Fact]
        public void BusinessMetricFormatsCountersAsJsonWithEnumNames()
        {
            var sink = new Sink();
            LogManager.Attach(sink);
            var template = new MetricTemplate.Builder { Level = Level.Info, Name = "Login" }.Build();
            var counters = new Dictionary<Counter, object> { { Counter.Files, Outcome.Success }, { Counter.Bytes, 5 } };

            LogManager.GetLogger(typeof(LoggingTests)).BusinessMetric(template, counters);

            var metric = Assert.IsAssignableFrom<BusinessMetric>(Assert.Single(sink.Events));
            // Only the counters appear: enum keys and enum values are written by name, numbers as
            // JSON numbers, and the template's name and level are left out.
            Assert.Equal("{\"Files\":\"Success\",\"Bytes\":5}", metric.ToString());
        }
    }
}
