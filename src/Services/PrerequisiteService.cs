/*
 * Downloads a tools archive, checks that it looks like a ZIP and extracts it to a unique temp
 * folder. It then registers a fixed list of fonts and runs the bundled installers silently.
 * InstallAllAsync drives these in order and reports four steps starting at the caller's baseStep.
 * A failed download is swallowed, while errors during extraction propagate to the caller, and the
 * temp folder is deleted in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Setup.Models;

namespace Setup.Services
{
    public static class PrerequisiteService
    {
        private const string ToolsUrl = "https://downloads.example/download/tools/tools.zip";
        /// <summary>
        /// Number of download attempts, with RetryDelayMs milliseconds waited between them.
        /// </summary>
        private const int MaxRetries = 3;
        private const int RetryDelayMs = 2000;

        /// <summary>
        /// Fonts are looked up by name anywhere in the extracted archive; names not found are
        /// skipped.
        /// </summary>
        private static readonly string[] FontFiles = new[]
        {
            "UbuntuMono-Regular.ttf", "UbuntuMono-Bold.ttf",
            "UbuntuMono-Italic.ttf", "UbuntuMono-BoldItalic.ttf",
            "OpenSans-Light.ttf", "OpenSans-LightItalic.ttf",
            "OpenSans-Regular.ttf", "OpenSans-Semibold.ttf",
            "OpenSans-SemiboldItalic.ttf", "OpenSans-Bold.ttf",
            "OpenSans-BoldItalic.ttf", "OpenSans-ExtraBold.ttf",
            "OpenSans-ExtraBoldItalic.ttf", "OpenSans-Italic.ttf",
            "RobotoMono-Thin.ttf", "RobotoMono-ThinItalic.ttf",
            "RobotoMono-Light.ttf", "RobotoMono-LightItalic.ttf",
            "RobotoMono-Regular.ttf", "RobotoMono-Medium.ttf",
            "RobotoMono-MediumItalic.ttf", "RobotoMono-Bold.ttf",
            "RobotoMono-BoldItalic.ttf", "RobotoMono-Italic.ttf"
        };

        /// <summary>
        /// Windows GDI call that makes a font file available in the current session; its return
        /// value is not checked here.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        private static extern int AddFontResource(string lpszFilename);

        public static async Task InstallAllAsync(IProgress<InstallProgress> progress, int baseStep, int totalSteps)
        {
            // Eight hex characters of a new GUID give each run its own folder.
            string tempDir = Path.Combine(Path.GetTempPath(), "MisaTo_Tools_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tempDir);

            try
            {
                // Download tools.zip
                ReportProgress(progress, baseStep, totalSteps, "Se descarca utilitarele...");
                string zipPath = Path.Combine(tempDir, "tools.zip");
                bool downloadOk = false;
                try
                {
                    await DownloadWithRetryAsync(ToolsUrl, zipPath);
                    // Verifica ca fisierul e ZIP valid
                    if (File.Exists(zipPath) && new FileInfo(zipPath).Length > 1000)
                    {
                        byte[] header = new byte[4];
                        using (var fs = File.OpenRead(zipPath)) { fs.Read(header, 0, 4); }
                        downloadOk = header[0] == 0x50 && header[1] == 0x4B; // PK signature
                    }
                }
                catch { downloadOk = false; }

                if (downloadOk)
                {
                    // Extract
                    ReportProgress(progress, baseStep + 1, totalSteps, "Se extrag utilitarele...");
                    string extractDir = Path.Combine(tempDir, "extracted");
                    await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir));

                    // Install fonts
                    ReportProgress(progress, baseStep + 2, totalSteps, "Se instaleaza fonturile...");
                    await Task.Run(() => InstallFonts(extractDir));

                    // Install tools
                    ReportProgress(progress, baseStep + 3, totalSteps, "Se instaleaza cerintele de sistem...");
                    await InstallToolsAsync(extractDir);
                }
                else
                {
                    // Jumps to the last of the four steps so the bar still advances when the tools
                    // are skipped.
                    ReportProgress(progress, baseStep + 3, totalSteps, "Utilitarele nu sunt disponibile, se continua...");
                }
            }
            finally
            {
                // Runs on success and on failure, removing both the archive and the extracted
                // files.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// Tries the URL up to three times, waiting two seconds between tries but not after the
        /// last. Each attempt recreates the file, discarding partial data, and the last error is
        /// rethrown when all attempts fail.
        /// </summary>
        private static async Task DownloadWithRetryAsync(string url, string outputPath)
        {
            Exception lastException = null;
            // Ten-minute timeout per request.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                for (int attempt = 1; attempt <= MaxRetries; attempt++)
                {
                    try
                    {
                        // ResponseHeadersRead lets the body be streamed to disk instead of
                        // buffered in memory first.
                        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            using (var stream = await response.Content.ReadAsStreamAsync())
                            using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                            {
                                await stream.CopyToAsync(fileStream);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                        if (attempt < MaxRetries)
                            await Task.Delay(RetryDelayMs);
                    }
                }
            }

            throw lastException ?? new Exception("Download tools.zip esuat dupa toate reincercarile");
        }

        /// <summary>
        /// Copies each font to the per-user fonts folder unless it is already there, loads it with
        /// AddFontResource and registers it under the Fonts key; for example, OpenSans-Bold.ttf is
        /// registered as OpenSans-Bold (TrueType). Each font has its own try, so one failure skips
        /// just that font.
        /// </summary>
        private static void InstallFonts(string extractDir)
        {
            string userFontsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");

            if (!Directory.Exists(userFontsDir))
                Directory.CreateDirectory(userFontsDir);

            string fontRegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

            foreach (string fontFile in FontFiles)
            {
                try
                {
                    string sourcePath = FindFile(extractDir, fontFile);
                    if (sourcePath == null) continue;

                    string destPath = Path.Combine(userFontsDir, fontFile);
                    if (!File.Exists(destPath))
                        File.Copy(sourcePath, destPath, false);

                    AddFontResource(destPath);

                    string regName = Path.GetFileNameWithoutExtension(fontFile) + " (TrueType)";
                    try
                    {
                        // Machine-wide registration is tried first, and the per-user key is used
                        // only if that throws. A null key from OpenSubKey writes nothing and does
                        // not trigger the fallback.
                        using (var key = Registry.LocalMachine.OpenSubKey(fontRegKey, true))
                        {
                            key?.SetValue(regName, destPath, RegistryValueKind.String);
                        }
                    }
                    catch
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(fontRegKey, true))
                        {
                            key?.SetValue(regName, destPath, RegistryValueKind.String);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs each known installer found in the archive, one after another, with its silent
        /// switch. The architecture suffix follows the OS, for example 7z-x64.exe on 64-bit
        /// Windows.
        /// </summary>
        private static async Task InstallToolsAsync(string extractDir)
        {
            string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            var tools = new[]
            {
                new { File = "AccessDatabaseEngine.exe", Args = "/quiet" },
                new { File = $"SQLSysClrTypes2017-{arch}.msi", Args = "/quiet" },
                new { File = "ReportViewerVS2015runtime.msi", Args = "/quiet" },
                new { File = "ReportViewer.exe", Args = "/q" },
                new { File = "ReportViewer.msi", Args = "/quiet" },
                new { File = "BingMapsWPFControlv1.0Installer.msi", Args = "/quiet" },
                new { File = $"7z-{arch}.exe", Args = "/S" },
                new { File = $"npp-{arch}.exe", Args = "/S" }
            };

            foreach (var tool in tools)
            {
                string toolPath = FindFile(extractDir, tool.File);
                if (toolPath == null) continue;

                await Task.Run(() =>
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = toolPath,
                            Arguments = tool.Args,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true,
                            UseShellExecute = true
                        };
                        // Waits at most two minutes per installer; after a timeout it moves on
                        // without stopping the process.
                        using (var process = Process.Start(psi))
                            process?.WaitForExit(120000);
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Checks the top folder first, then searches all subfolders and returns the first match in
        /// enumeration order, or null if nothing matches.
        /// </summary>
        private static string FindFile(string searchDir, string fileName)
        {
            string direct = Path.Combine(searchDir, fileName);
            if (File.Exists(direct)) return direct;

            var found = Directory.GetFiles(searchDir, fileName, SearchOption.AllDirectories);
            foreach (var f in found) return f;

            return null;
        }

        /// <summary>
        /// Skips reporting when no progress sink is given; for example, step 9 of 13 reports about
        /// 69.2%.
        /// </summary>
        private static void ReportProgress(IProgress<InstallProgress> progress, int step, int total, string name)
        {
            if (progress != null)
                progress.Report(new InstallProgress { CurrentStep = step, TotalSteps = total, StepName = name, Percentage = step / (double)total * 100 });
        }
    }
}
