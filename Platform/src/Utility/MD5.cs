using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility
{
    /// <summary>
    /// MD5 hashes, and their lower-case hex form that the cloud drive's md5 fields hold.
    /// </summary>
    public static class MD5
    {
        public static byte[] ComputeMD5(byte[] data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// Hashes the rest of the stream and then disposes it.
        /// </summary>
        public static async Task<byte[]> ComputeMD5Async(Stream stream, CancellationToken cancellationToken)
        {
            using (stream)
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    md5.TransformBlock(buffer, 0, read, null, 0);
                }

                md5.TransformFinalBlock(buffer, 0, 0);
                return md5.Hash;
            }
        }

        public static string GetMD5String(this byte[] hash)
        {
            var hex = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                hex.Append(b.ToString("x2"));
            }

            return hex.ToString();
        }
    }
}
