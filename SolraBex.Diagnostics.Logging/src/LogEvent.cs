/*
 * Records one logging occurrence: the template it came from, the caller's type name, an optional
 * exception and format arguments, plus the template's hit number, the time and the thread at
 * creation. Its text form is built at most once, on the first ToString, by a Lazy that wraps the
 * virtual Format.
 */
using System;
using System.Globalization;

namespace SolraBex.Diagnostics.Logging
{
    public class LogEvent
    {
        private Lazy<String> _stringValue;
        private LogEventTemplate _template;

        public LogEvent(LogEventTemplate template, String typeName, Exception exception = null, params object[] parameters)
        {
            _template = template;
            TypeName = typeName;
            Exception = exception;
            Params = parameters;
            // Counts this hit on the template and keeps the number the increment returned, so
            // events made at the same time on different threads get distinct hit numbers.
            HitCount = template.IncrementCount();
            Timestamp = DateTimeOffset.Now;
            ThreadId = Environment.CurrentManagedThreadId;
            // Deferring Format means events never turned to text cost no formatting, and Lazy
            // caches the result after the first call.
            _stringValue = new Lazy<String>(() => Format());
        }

        public Exception Exception { get; private set; }
        public long HitCount { get; private set; }

        public Level Level
        {
            get { return _template.Level; }
        }

        public String Message
        {
            get { return _template.Message; }
        }

        public String Name
        {
            get { return _template.Name; }
        }

        public object[] Params { get; private set; }
        public int ThreadId { get; private set; }
        public DateTimeOffset Timestamp { get; private set; }
        public String TypeName { get; private set; }

        public override string ToString()
        {
            return _stringValue.Value;
        }

        protected virtual string Format()
        {
            string messageString = Message;

            // With no arguments the message is used as is, so braces in it are not read as
            // placeholders.
            if (Params.Length > 0)
            {
                messageString = String.Format(CultureInfo.InvariantCulture, Message, Params);
                // After the first ToString, Params reads as an empty array.
                Params = new object[0];
            }

            const string delimiter = " ";

            // D2 pads thread ids below 10, so thread 7 shows as "[07]"; a null Exception joins as
            // an empty string, leaving a trailing space.
            return String.Join(delimiter, Level.ToString().ToUpperInvariant(), "[" + ThreadId.ToString("D2") + "]", Timestamp, TypeName, Name, messageString, Exception);
        }
    }
}
