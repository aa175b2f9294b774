using System;

namespace SolraBex.Diagnostics.Logging
{
    /// <summary>
    /// The Log Manager is a global single point of access for obtaining a Logger for writing output to logs.
    ///
    /// It should be initialized with a sink to "drain" LogEvents written to it.
    /// </summary>
    public static class LogManager
    {
        private static IObserver<LogEvent> _sink;

        /// <summary>
        /// Replaces any previously attached sink; loggers already created keep the sink they were
        /// given.
        /// </summary>
        public static void Attach(IObserver<LogEvent> sink)
        {
            _sink = sink;
        }

        public static Logger GetLogger(Type forType)
        {
            // Loggers cannot be obtained until Attach has supplied a sink.
            if (_sink == null)
            {
                throw new InvalidOperationException("LogManager uninitialized - sink cannot be null");
            }

            return new Logger(forType, _sink);
        }
    }
}
