/*
 * Newtonsoft.Json extension helpers. One turns any object into indented UTF-8 HttpContent with the
 * application/json media type. The others parse a string into a reference type; malformed JSON is
 * logged and gives null instead of throwing.
 */
using SolraBex.Diagnostics.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace SolraBex.Utility
{
    public static class JsonUtil
    {
        public static HttpContent AsJsonHttpContent(this object source, JsonSerializerSettings settings = null)
        {
            // Null settings use Json.NET defaults.
            var jsonString = JsonConvert.SerializeObject(source, Formatting.Indented, settings);
            return new StringContent(jsonString, Encoding.UTF8, "application/json");
        }

        public static T DeserializeObject<T>(this string value)
            where T : class
        {
            return DeserializeObject<T>(value, null);
        }

        public static T DeserializeObject<T>(this string value, JsonSerializerSettings settings)
            where T : class
        {
            // Stays null when parsing fails; only JsonException is caught, so any other exception
            // still reaches the caller.
            T t = null; // null result default

            try
            {
                t = JsonConvert.DeserializeObject<T>(value, settings);
            }
            catch (JsonException ex)
            {
                // The raw input string is written to the log.
                _log.Event(LogEvents.InvalidJson, ex, value);
            }

            return t;
        }

        private static Logger _log = LogManager.GetLogger(typeof(JsonUtil));

        private static class LogEvents
        {
            public static readonly LogEventTemplate InvalidJson = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "InvalidJson",
                Message = "Invalid json deserialized: '{0}'"
            }.Build();
        }
    }
}
