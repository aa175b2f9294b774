/*
 * Newtonsoft.Json helpers. They turn a string into UTF-8 bytes and serialize an object compactly
 * without its null members. They also parse text where each newline-separated line may hold
 * several concatenated JSON values. Values are deserialized to T in input order. Any
 * deserialization error is logged with the calling method's name and rethrown, so the caller gets
 * no partial list.
 */
using SolraBex.Diagnostics.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolraBex.Utility
{
    public static class JsonUtility
    {
        public static byte[] GetJsonData(this string jsonString)
        {
            return System.Text.Encoding.UTF8.GetBytes(jsonString);
        }

        public static string GetJsonString<T>(this T item)
        {
            // Null-valued members are left out, and the output is not indented, unlike
            // JsonUtil.AsJsonHttpContent.
            JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.SerializeObject(item, settings);
        }

        /// <summary>
        /// Null input gives an empty list, and an empty line adds nothing because Read returns
        /// false at once. For example, "{\"a\":1}{\"a\":2}\n{\"a\":3}" yields three items.
        /// </summary>
        public static List<T> ParseJsonResponses<T>(string uncompressedString)
        {
            List<T> response = new List<T>();
            if (uncompressedString != null)
            {
                // Splits only on '\n'; each line gets its own reader, so a value cannot span
                // lines.
                foreach (string line in uncompressedString.Split('\n'))
                {
                    using (StreamReader reader = new StreamReader(DataUtility.StreamFromString(line)))
                    {
                        using (JsonTextReader jsonReader = new JsonTextReader(reader))
                        {
                            // A single payload can hold multiple JSON objects
                            jsonReader.SupportMultipleContent = true;
                            JsonSerializer serializer = new JsonSerializer();
                            // With the check off, the serializer does not fail when another value
                            // follows the one just read on the same line.
                            serializer.CheckAdditionalContent = false;
                            // Loops until the JSON reader is exhausted, so each pass reads the
                            // next object on the same line.
                            while (jsonReader.Read())
                            {
                                // The three catch blocks differ only in the log template; each
                                // uses a bare throw, which keeps the original stack trace.
                                try
                                {
                                    // The Json response is deserialized in to Generic Collection
                                    response.Add((T)serializer.Deserialize(jsonReader, typeof(T)));
                                }
                                catch (JsonSerializationException ex)
                                {
                                    _log.Event(LogEvents.DeserializeError, ex, RuntimeUtility.MethodName());
                                    throw;
                                }
                                catch (InvalidOperationException ex)
                                {   
                                    _log.Event(LogEvents.InvalidOperationError, ex, RuntimeUtility.MethodName());
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    _log.Event(LogEvents.DeserializeError, ex, RuntimeUtility.MethodName());
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            return response;
        }

        private static Logger _log = LogManager.GetLogger(typeof(JsonUtility));

        private static class LogEvents
        {
            public static readonly LogEventTemplate DeserializeError = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "DeserializeError",
                Message = "Method={0}"
            }.Build();
            public static readonly LogEventTemplate InvalidJson = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "InvalidJson",
                Message = "Invalid json deserialized: '{0}'"
            }.Build();
            public static readonly LogEventTemplate InvalidOperationError = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "InvalidOperationError",
                Message = "Method={0}"
            }.Build();
        }

    }
}
