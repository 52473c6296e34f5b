/*
 * Computes SHA-256 hashes of byte arrays or streams and formats any hash as uppercase hex without
 * separators.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Data.Standard.Services
{
    public static class FileHasher
    {
        public static string Hash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return FileHasher.ConvertHashToString(sha256.ComputeHash(data));
            }
        }

        /// <summary>
        /// Rewinds before hashing and again after, so the caller can reuse the stream; setting
        /// Position needs a seekable stream.
        /// </summary>
        public static string Hash(System.IO.Stream content)
        {
            content.Position = 0;
            using (var sha256 = SHA256.Create())
            {
                var result = sha256.ComputeHash(content);
                content.Position = 0;
                return FileHasher.ConvertHashToString(result);
            }
        }

        public static string ConvertHashToString(ReadOnlySpan<byte> byteHashes)
        {
            // BitConverter yields pairs such as AB-01-FF, and removing the dashes gives AB01FF, so
            // a SHA-256 hash becomes 64 characters.
            return BitConverter.ToString(byteHashes.ToArray()).Replace("-", string.Empty);
        }
    }
}
