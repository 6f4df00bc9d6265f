/*
 * Streams a URL's body to a file in 81920-byte reads, reporting a percentage and a megabyte count
 * after each write. Only the headers are awaited before streaming, so the body is not buffered
 * whole in memory. A non-success status throws before the output file is created.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Setup.Models;

namespace Setup.Services
{
    public static class DownloadService
    {
        /// <summary>
        /// One attempt: a failed response throws, so the caller can show the error.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string outputPath, IProgress<DownloadProgress> progress)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Null when the server sends no Content-Length; the percentage then stays 0 and
                // the status shows only the received size.
                long? total = response.Content.Headers.ContentLength;

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        received += read;
                        progress?.Report(new DownloadProgress
                        {
                            Percentage = total > 0 ? received * 100.0 / total.Value : 0,
                            Status = total > 0 ? $"{ToMb(received)} / {ToMb(total.Value)}" : ToMb(received)
                        });
                    }
                }
            }
        }

        private static string ToMb(long bytes)
        {
            // Binary megabytes with one decimal and a dot in any culture: 1572864 bytes gives "1.5
            // MB".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1} MB", bytes / 1048576.0);
        }
    }
}
