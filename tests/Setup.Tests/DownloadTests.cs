/*
 * Tests the download branch of InstallService end to end against a one-shot local HTTP server. The
 * script from SetupPos points RELEASE and USERASSETS at folders that do not exist. The install can
 * therefore succeed only by fetching and unpacking the zip named in DownloadUrl. Without a
 * DownloadUrl, the same script must fail.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Setup.Models;
using Xunit;

namespace Setup.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// A path inside a fresh temp folder that is never created.
        /// </summary>
        private static string Missing(string name) => Path.Combine(InstallRun.NewFolder(), "lipsa", name);

        private static string SetupPos(string downloadUrl) =>
            (downloadUrl == null ? "" : "[Setup]\nDownloadUrl=" + downloadUrl + "\n") +
            "[Variables]\nRELEASE=" + Missing("Release") + "\nUSERASSETS=" + Missing("UserAssets") + "\n" +
            "[Install]\nCopy=" + Path.Combine("${RELEASE}", "PosLib.dll") + "\nCopyAll=${USERASSETS}|UserAssets\n";

        /// <summary>
        /// Serves one answer on a free loopback port and returns the URL.
        /// </summary>
        private static string Serve(int status, byte[] body)
        {
            // Port 0 makes the operating system choose a free port; the probe stops at once so
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                // Answers exactly one request and then stops the listener, so each URL serves a
                // single response.
                var context = listener.GetContext();
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                listener.Stop();
            });
            return $"http://127.0.0.1:{port}/files.zip";
        }

        [Fact]
        public async Task DownloadsExtractsAndInstallsTheZip()
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var entry in new[] { "Release/PosLib.dll", "UserAssets/Img/logo.txt" })
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                        writer.Write("din zip " + entry);
            }
            string install = Path.Combine(InstallRun.NewFolder(), "Install");

            // The response carries a Content-Length, so the download reports byte counts against a
            // known total.
            var run = await InstallRun.InstallAsync(SetupPos(Serve(200, zip.ToArray())), install);

            Assert.Equal("din zip Release/PosLib.dll", File.ReadAllText(Path.Combine(install, "PosLib.dll")));
            Assert.True(File.Exists(Path.Combine(install, "UserAssets", "Img", "logo.txt")));
            // The temporary extraction folder must be deleted by the time the install returns.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "PriroMexHoReCa_extract")));
            // Progress<T> posts its reports, so they may land after the install returns.
            Assert.True(SpinWait.SpinUntil(() => { lock (run.Steps) return run.Steps.Any(s => s.StartsWith("Se descarca... ")); }, 5000));
        }

        [Fact]
        public async Task FailedOrImpossibleDownloadThrows()
        {
            string install = Path.Combine(InstallRun.NewFolder(), "Install");

            // A 404 reaches the test as HttpRequestException from EnsureSuccessStatusCode.
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                InstallRun.InstallAsync(SetupPos(Serve(404, Encoding.UTF8.GetBytes("nu"))), install));

            // ThrowsAsync<Exception> requires that exact type, so the missing-sources error must
            // be a plain Exception, not a subclass.
            var ex = await Assert.ThrowsAsync<Exception>(() => InstallRun.InstallAsync(SetupPos(null), install));
            Assert.StartsWith("Fisierele sursa nu exista local", ex.Message);
        }
    }
}
