/*
 * Describes a kind of log event by level, name and message text, is built through a nested builder
 * that demands a name, and counts the events made from it.
 */
using System;
using System.Threading;

namespace SolraBex.Diagnostics.Logging
{
    public class LogEventTemplate
    {
        public class Builder
        {
            public Level Level { get; set; }
            public String Message { get; set; }
            public String Name { get; set; }

            public LogEventTemplate Build()
            {
                if (String.IsNullOrEmpty(Name))
                {
                    throw new ArgumentNullException("Name is a required property");
                }

                return new LogEventTemplate(this);
            }
        }

        private long count;

        protected LogEventTemplate(LogEventTemplate.Builder builder)
        {
            Level = builder.Level;
            Name = builder.Name;
            Message = builder.Message;
        }

        public long Count
        {
            get { return count; }
        }

        public Level Level { get; private set; }
        public String Message { get; private set; }
        public String Name { get; private set; }

        public long IncrementCount()
        {
            // Interlocked keeps the count exact when threads log through one template at once; the
            // returned value is this hit's number, starting at 1.
            return Interlocked.Increment(ref count);
        }
    }
}
