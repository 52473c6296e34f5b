/*
 * Streams an HTTP GET response body into a caller-supplied stream, and fetches a response body as
 * a string. The Uri overload of DownloadAsync reads only the headers first, logs the status, and
 * logs the body of a failed response before EnsureSuccessStatusCode throws. Every exception is
 * logged and then rethrown. Byte counts from StreamExtensions.CopyToAsync are turned into a
 * fraction of Content-Length for the caller's IProgress<float>. GetStringAsync buffers the whole
 * body and reports failure as HttpClientExtensionException, which carries the body text and the
 * status code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using Data.Standard.Services;

namespace Data.Standard.Extensions
{
    public static class HttpClientExtensions
    {
        public static async Task DownloadAsync(
            this HttpClient client,
            string requestUri,
            Stream destination,
            IProgress<float> progress = null,
            CancellationToken cancellationToken = default)
        {
            // RelativeOrAbsolute lets a relative path through, so that request depends on the
            // client's BaseAddress.
            await DownloadAsync(client, new Uri(requestUri, UriKind.RelativeOrAbsolute), destination, progress, cancellationToken);
        }

        public static async Task DownloadAsync(
            this HttpClient client,
            Uri requestUri,
            Stream destination,
            IProgress<float> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Get the http headers first to examine the content length
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // into the destination instead of being buffered. The using block disposes the
                // response after the copy ends.
                using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    Logger.LogInfo($"Downloaded from {requestUri} with status {response.StatusCode}");

                    try
                    {
                        // Reading the error body is best-effort: the empty catch swallows any
                        // failure here, so the status check below still raises the HTTP error.
                        if (!response.IsSuccessStatusCode)
                        {
                            var message = await response.Content.ReadAsStringAsync();
                            Logger.LogError($"Download returned with code: {response.StatusCode} with message {message}");
                        }
                    }
                    catch
                    {
                    }

                    // For a non-2xx status this throws HttpRequestException, which the outer catch
                    // logs and rethrows.
                    response.EnsureSuccessStatusCode();

                    var contentLength = response.Content.Headers.ContentLength;

                    // Pre-sizing a MemoryStream to the announced length lets it hold the whole
                    // body without growing its buffer step by step.
                    if (contentLength.HasValue && destination is MemoryStream memoryStream)
                    {
                        memoryStream.Capacity = (int)contentLength.Value;
                    }

                    var download = await response.Content.ReadAsStreamAsync();

                    // Ignore progress reporting when no progress reporter was 
                    // passed or when the content length is unknown
                    if (progress == null || !contentLength.HasValue)
                    {
                        // Uses the framework's CopyToAsync with an 81920-byte buffer and no
                        // progress callbacks.
                        await download.CopyToAsync(destination, 81920, cancellationToken);
                        return;
                    }

                    // Convert absolute progress (bytes downloaded) into relative progress (0% - 100%)
                    var relativeProgress = new Progress<long>(totalBytes => progress.Report((float)totalBytes / contentLength.Value));
                    // Use extension method to report progress while downloading
                    await download.CopyToAsync(destination, 81920, relativeProgress, cancellationToken);
                    // After the copy, 1 is reported as the final value. During the copy, reads of
                    // 81920 bytes out of a Content-Length of 200000 report 0.4096.
                    progress.Report(1);
                }
            }
            catch (Exception e)
            {
                // "throw;" keeps the original stack trace. Cancellation exceptions pass through
                // here too and are logged.
                Logger.LogException(e, $"Failed to download from {requestUri}");
                throw;
            }
        }

        /// <summary>
        /// Unlike DownloadAsync, this overload does not log, and a failure status becomes
        /// HttpClientExtensionException instead of HttpRequestException.
        /// </summary>
        public static async Task<string> GetStringAsync(
            this HttpClient client,
            Uri requestUri,
            CancellationToken cancellationToken = default)
        {
            // Used only as the prefix of the null-response exception message.
            var loggerPrefix = "HttpClientExtensions.GetStringAsync";

            // The whole body is buffered, and the response is disposed when the method ends.
            using var response = await client.GetAsync(requestUri, cancellationToken);

            if(response == null)
            {
                throw new Exception(loggerPrefix + ": Response was null. This should not happen.");
            }

            if (!response.IsSuccessStatusCode)
            {
                // The body of the failed response becomes the exception message, and "??" keeps
                // that message non-null.
                throw 
                    new HttpClientExtensionException(
                        await response.Content.ReadAsStringAsync() ?? "",
                        response.StatusCode);
            }

            response.EnsureSuccessStatusCode();

            // The content is already buffered by GetAsync, so this reads from memory.
            return await response.Content.ReadAsStringAsync();
        }
    }

    /// <summary>
    /// HttpStatusCode stays null when the exception is built through an overload that takes no
    /// status code.
    /// </summary>
    public class HttpClientExtensionException : Exception
    {
        public HttpStatusCode? HttpStatusCode { get; private set; }


        public HttpClientExtensionException(string message) : 
            base(message)
        { }


        public HttpClientExtensionException(string message, HttpStatusCode httpStatusCode) :
            base(message)
        {
            this.HttpStatusCode = httpStatusCode;
        }

        public HttpClientExtensionException(string message, Exception innerException) : 
            base(message, innerException)
        { }


        public HttpClientExtensionException(string message, HttpStatusCode httpStatusCode, Exception innerException) :
            base(message, innerException)
        {
            this.HttpStatusCode = httpStatusCode;
        }
    }
}
