/*
 * Converts between strings, streams and GZip data. Decompress turns Base64 text into a string and
 * rethrows failures after logging them, while GZipReadToEndAsync decompresses a stream into a
 * memory buffer, reads it back through StringFromStreamAsync, and returns null on failure instead
 * of throwing. StreamFromString builds a rewound MemoryStream from text. Both decompression paths
 * log through the nested LogEvents templates: InvalidDataError for malformed data,
 * DecompressionError for anything else.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;

namespace SolraBex.Utility
{
    public static class DataUtility
    {
        #region Constants and Fields

        /// <summary>
        /// One logger serves every method in the class.
        /// </summary>
        static Logger _log = LogManager.GetLogger(typeof (DataUtility));

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Input text is the Base64 form of GZip data, as the crash reporter writes its dump; text
        /// that is not Base64 throws FormatException, and a decompression failure is logged and rethrown.
        /// </summary>
        public static string Decompress(string input)
        {
            // Decoding runs outside the try, so its errors reach the caller without being logged.
            var bytes = Convert.FromBase64String(input);

            string decompressedString;
            try
            {
                // Disposing the reader also disposes the GZip stream and the memory stream beneath
                // it.
                using (var source = new MemoryStream(bytes))
                using (var zip = new GZipStream(source, CompressionMode.Decompress))
                using (var dest = new StreamReader(zip))
                    decompressedString = dest.ReadToEnd();
            }
            catch (InvalidDataException ide)
            {
                // This catch must come before the general Exception catch, since C# rejects a more
                // specific catch placed after a broader one.
                _log.Event(LogEvents.InvalidDataError, ide, RuntimeUtility.MethodName());
                throw;
            }
            catch (Exception e)
            {
                _log.Event(LogEvents.DecompressionError, e, RuntimeUtility.MethodName());
                throw;
            }

            return decompressedString;
        }

        /// <summary>
        /// The GZipStream is created without leaveOpen, so the caller's stream is disposed when
        /// decompression finishes.
        /// </summary>
        public static async Task<string> GZipReadToEndAsync(this Stream stream,
            CancellationToken? cancellationTokenNullable = null)
        {
            string retVal;
            try
            {
                using (MemoryStream dest = new MemoryStream())
                {
                    using (GZipStream zip = new GZipStream(stream, CompressionMode.Decompress))
                    {
                        // Without a token the default CopyToAsync buffer size is used; with one,
                        // Constants.NetworkBufferSize is passed.
                        if (cancellationTokenNullable == null)
                            await zip.CopyToAsync(dest);
                        else
                            await zip.CopyToAsync(dest, Constants.NetworkBufferSize,
                                cancellationTokenNullable.Value);
                    }

                    // Reading happens inside the using so dest is still open;
                    // StringFromStreamAsync rewinds it to position 0 first.
                    retVal = await StringFromStreamAsync(dest);
                }
            }
            catch (InvalidDataException ide)
            {
                retVal = null;
                _log.Event(LogEvents.InvalidDataError, ide, RuntimeUtility.MethodName());
            }
            catch (Exception e)
            {
                // Cancellation also lands here, so a cancelled read yields null, as any failure
                // does, and callers must check for null.
                retVal = null;
                _log.Event(LogEvents.DecompressionError, e, RuntimeUtility.MethodName());
            }
            return retVal;
        }

        public static Stream StreamFromString(string stringIn)
        {
            var stream = new MemoryStream();
            // The writer is flushed but not disposed, because disposing it would close the stream
            // that is returned.
            var writer = new StreamWriter(stream);
            writer.Write(stringIn);
            writer.Flush();
            // Rewinding lets the caller read from the start of the written text.
            stream.Position = 0;
            return stream;
        }

        public static async Task<string> StringFromStreamAsync(Stream streamIn)
        {
            // Requires a seekable stream; the reader is not disposed, so streamIn stays open.
            streamIn.Position = 0;
            var reader = new StreamReader(streamIn);
            return await reader.ReadToEndAsync();
        }

        #endregion

        #region LogEvents

        /// <summary>
        /// Both templates fill Method={0} with the name of the failing method.
        /// </summary>
        static class LogEvents
        {
            #region Public Fields

            public static readonly LogEventTemplate DecompressionError =
                new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "DecompressionError",
                    Message = "Method={0}"
                }.Build();

            public static readonly LogEventTemplate InvalidDataError =
                new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "InvalidDataError",
                    Message = "Method={0}"
                }.Build();

            #endregion
        }

        #endregion
    }
}
