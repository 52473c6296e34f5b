/*
 * Copies one stream into another through a fixed-size buffer, reporting the running byte total
 * after each write. The async and sync methods share the same argument checks and the same loop.
 * The async version passes the cancellation token to every read and write.
 * HttpClientExtensions.DownloadAsync feeds these totals into its fraction-of-length progress.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Data.Standard.Extensions
{
    public static class StreamExtensions
    {
        public static async Task CopyToAsync(
            this Stream source,
            Stream destination,
            int bufferSize,
            IProgress<long> progress = null,
            CancellationToken cancellationToken = default)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (!source.CanRead)
            {
                throw new ArgumentException("Has to be readable", "source");
            }

            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

			if (!destination.CanWrite)
            {
                throw new ArgumentException("Has to be writable", "destination");
            }

            // A bufferSize of 0 passes this check. The zero-length read then returns 0, so the
            // loop ends without copying anything.
            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            // A read returning 0 marks end of stream. ConfigureAwait(false) keeps the
            // continuations off the caller's synchronization context.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // The reported value is cumulative, not per chunk: reads of 81920 and then 18080
                // bytes report 81920 and then 100000.
                progress?.Report(totalBytesRead);
            }
        }

        /// <summary>
        /// Synchronous twin of CopyToAsync, with the same validation and the same cumulative
        /// reporting but no cancellation.
        /// </summary>
        public static void CopyTo(
            this Stream source,
            Stream destination,
            int bufferSize,
            IProgress<long> progress = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (!source.CanRead)
            {
                throw new ArgumentException("Has to be readable", "source");
            }

            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            if (!destination.CanWrite)
            {
                throw new ArgumentException("Has to be writable", "destination");
            }

            if (bufferSize < 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                progress?.Report(totalBytesRead);
            }
        }
    }
}
