/*
 * Turns a response body string into a typed object, with one method for JSON and one for XML data
 * contracts. Both return default(T), which is null for reference types, when the body is null or
 * empty or the parser throws (for JSON, only a JsonException). A failed parse is logged with the
 * caller's member name and the raw body, so callers test the result for null instead of catching.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml;
using SolraBex.Diagnostics.Logging;
using Newtonsoft.Json;

namespace SolraBex.Services.ErrorHandling
{
    public class General
    {
        static readonly Logger _log = LogManager.GetLogger(typeof(General));

        static class LogEvents
        {
            public static readonly LogEventTemplate JsonParsingFailure = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "ParsingFailure",
                Message = "Caller: {0}, Data: {1}"
            }.Build();
            public static readonly LogEventTemplate XmlParsingError = new LogEventTemplate.Builder
            {
                Level = Level.Warn,
                Name = "XmlParsingError",
                Message = "Caller: {0}, Data: {1}"
            }.Build();
        }

        /// <summary>
        /// When omitted, the compiler fills caller with the calling member's name. It is used only
        /// in the log event.
        /// </summary>
        public static T JsonParseResponseString<T>(string responseString,
            [CallerMemberName] string caller = "")
        {
            var result = default(T);
            if (!string.IsNullOrEmpty(responseString))
            {
                try
                {
                    result = JsonConvert.DeserializeObject<T>(responseString);
                }
                catch (JsonException exception)
                {
                    _log.Event(LogEvents.JsonParsingFailure,
                        exception, caller, responseString);
                }
            }
            return result;
        }

        public static T XmlParseResponseString<T>(string responseString,
            [CallerMemberName] string caller = "")
        {
            var errorResponse = default(T);
            if (!string.IsNullOrEmpty(responseString))
            {
                try
                {
                    var ser = new DataContractSerializer(typeof(T));
                    using (var reader = XmlReader.Create(new StringReader(responseString)))
                    {
                        errorResponse = (T)ser.ReadObject(reader);
                    }
                }
                catch (Exception exception)
                {
                    // Any exception is caught here, which is wider than the JSON path. A body
                    // whose root element does not match T's data contract name and namespace
                    // therefore yields default(T) and a Warn event rather than a throw.
                    _log.Event(LogEvents.XmlParsingError,
                        exception, caller, responseString);
                }
            }
            return errorResponse;
        }
    }
}
