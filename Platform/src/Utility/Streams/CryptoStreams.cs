/*
 * Wraps a stream so written bytes reach it Base64-encoded, or in read mode its bytes come out
 * Base64-encoded.
 */
using System.IO;
using System.Security.Cryptography;

namespace Platform.Utility.Streams
{
    public static class CryptoStreams
    {
        public static Stream GetBase64Stream(Stream innerStream, bool writable = true)
        {
            return new CryptoStream(innerStream, new ToBase64Transform(),
                writable ? CryptoStreamMode.Write : CryptoStreamMode.Read);
        }
    }
}
