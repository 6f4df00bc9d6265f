/*
 * Runs an install or update driven by the commands parsed from a setup.pos file. It loads that
 * configuration, downloads and unpacks the sources into the temp folder when the release folder is
 * missing, then executes the command list in fixed phases. Each phase filters the shared
 * _setupConfig.Commands by action, so InstallAsync must parse the config before any Execute method
 * runs. RemapSourcesToExtracted must also rewrite source paths before the copy phases. Progress is
 * tracked in _currentStep and _totalSteps, which ReportStep advances and the download callback
 * reads, and prerequisites are delegated to PrerequisiteService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Setup.Models;

namespace Setup.Services
{
    public class InstallService
    {
        /// <summary>
        /// Planned step count for the progress bar, fixed near the start of each InstallAsync run.
        /// </summary>
        private int _totalSteps;
        /// <summary>
        /// Steps reported so far; ReportStep increments it before computing the percentage.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Configuration parsed in InstallAsync; every Execute method reads its Commands, so it
        /// must be set before they run.
        /// </summary>
        private SetupPosConfig _setupConfig;

        /// <summary>
        /// Runs the whole sequence in order: stop the apps, create folders, copy, clean up, write
        /// the INI, create shortcuts, then registry. Errors from these phases propagate to the
        /// caller; only the prerequisite phase is caught here.
        /// </summary>
        public async Task InstallAsync(InstallConfig config, IProgress<InstallProgress> progress)
        {
            bool isFresh = config.Mode == SetupMode.FreshInstall;

            // Reported at 0% before the step count is computed, so _totalSteps here may still be
            // zero or hold a previous run's count.
            ReportStepDirect(progress, 0, "Se citeste configuratia...");

            string setupPosPath = SetupPosParser.FindSetupPosFile();
            // A missing setup.pos ends the install before anything on disk is touched.
            if (setupPosPath == null)
                throw new FileNotFoundException("Nu s-a gasit fisierul setup.pos in folderul aplicatiei.");

            string solutionRoot = SetupPosParser.DetectSolutionRoot();
            _setupConfig = SetupPosParser.Parse(setupPosPath, solutionRoot);

            // Daca sursele nu exista local si avem URL de download, descarca
            bool needsDownload = !SourcesExistLocally();

            // Seven base steps, two more for download and extraction, and four reserved for
            // prerequisites on a fresh install. For example, a fresh install needing a download
            // plans 7 + 2 + 4 = 13 steps, while an update with local sources plans 7.
            _totalSteps = 7 + (needsDownload ? 2 : 0) + (isFresh ? 4 : 0);
            _currentStep = 0;

            if (needsDownload)
            {
                // Downloading is the only way to get the sources when they are absent, so a
                // missing URL is fatal.
                if (string.IsNullOrEmpty(_setupConfig.DownloadUrl))
                    throw new Exception("Fisierele sursa nu exista local si nu este configurat un URL de download in setup.pos.");

                ReportStep(progress, "Se descarca fisierele de pe server...");
                // Fixed name in the user temp folder; the archive is deleted again after
                // extraction.
                string zipPath = Path.Combine(Path.GetTempPath(), "PriroMexHoReCa_files.zip");
                var downloadProgress = new Progress<DownloadProgress>(dp =>
                {
                    // Places the download inside the current step's slice: with 13 steps and
                    // _currentStep 1 the base is about 7.7%, and the download's own percentage
                    // divided by 13 adds up to one more step's share at 100%.
                    double pct = dp.Percentage > 0
                        ? (_currentStep / (double)_totalSteps * 100) + (dp.Percentage / _totalSteps)
                        : (_currentStep / (double)_totalSteps * 100);
                    progress.Report(new InstallProgress
                    {
                        CurrentStep = _currentStep, TotalSteps = _totalSteps,
                        StepName = $"Se descarca... {dp.Status}", Percentage = pct
                    });
                });

                await DownloadService.DownloadFileAsync(_setupConfig.DownloadUrl, zipPath, downloadProgress);

                ReportStep(progress, "Se extrag fisierele...");
                // Kept in a field so CleanupTempFiles can remove it at the end, after the copy
                // phases have read from it.
                _tempExtractDir = Path.Combine(Path.GetTempPath(), "PriroMexHoReCa_extract");
                // An old extraction folder is removed first because ExtractToDirectory fails when
                // a target file already exists.
                if (Directory.Exists(_tempExtractDir))
                    Directory.Delete(_tempExtractDir, true);

                ZipFile.ExtractToDirectory(zipPath, _tempExtractDir);

                // Remapeaza sursele: inlocuieste prefixele hardcodate cu folderul extras
                RemapSourcesToExtracted(_tempExtractDir);

                // Sterge ZIP-ul
                try { File.Delete(zipPath); } catch { }
            }

            string installPath = config.InstallPath;

            // Step 1: Oprire aplicatii
            ReportStep(progress, "Se opresc aplicatiile active...");
            // Running app instances are closed first so their files in the install folder can be
            // overwritten.
            await Task.Run(() => StopRunningProcesses());

            // Step 2: Foldere
            ReportStep(progress, "Se creeaza structura de foldere...");
            await Task.Run(() => ExecuteDirectories(installPath));

            // Step 3: Copii
            ReportStep(progress, "Se copiaza fisierele...");
            await Task.Run(() => ExecuteFileCopies(installPath, isFresh));

            // Step 4: Cleanup
            ReportStep(progress, "Se sterg fisierele vechi...");
            // Cleanup runs after the copies, so a Delete or RmDir command also removes anything
            // the copy phase just placed at that path.
            await Task.Run(() => ExecuteCleanup(installPath));

            // Step 5: INI
            ReportStep(progress, "Se actualizeaza configurarea...");
            await Task.Run(() => ExecuteWriteIni(installPath));

            // Step 6: Shortcuts
            ReportStep(progress, "Se creeaza shortcut-urile...");
            await Task.Run(() => ExecuteShortcuts(installPath, config));

            // Step 7: Registry
            ReportStep(progress, "Se scrie in registry...");
            RegistryService.SetInstallLocation(installPath);
            // The version is read from the DLL's source path, which after a download lies in the
            // extraction folder; that folder still exists here because CleanupTempFiles runs
            // later.
            UninstallService.RegisterUninstaller(installPath, GetVersionFromPosLib());

            // Post-install fresh
            if (isFresh)
                await Task.Run(() => ExecutePostInstallFresh(installPath));

            // Prerequisites are attempted only on fresh installs where the user opted in. Any
            // failure, including an extraction error thrown inside PrerequisiteService, is
            // swallowed so the install still finishes.
            if (isFresh && config.InstallPrerequisites)
            {
                try
                {
                    // Passes the next step number so the service's four reports continue on the
                    // same progress bar.
                    await PrerequisiteService.InstallAllAsync(progress, _currentStep + 1, _totalSteps);
                }
                catch
                {
                    ReportStepDirect(progress, (_currentStep + 4) / (double)_totalSteps * 100,
                        "Utilitarele nu sunt disponibile, se continua...");
                }
                // Advances past the four reserved steps whether the service succeeded or failed.
                _currentStep += 4;
            }

            CleanupTempFiles();

            // The final report always shows 100%, regardless of how many planned steps were
            // actually reported.
            progress.Report(new InstallProgress
            {
                CurrentStep = _totalSteps, TotalSteps = _totalSteps,
                StepName = "Instalare finalizata!", Percentage = 100
            });
        }

        /// <summary>
        /// Extraction folder of the current run, or null when the sources were found locally.
        /// </summary>
        private string _tempExtractDir;

        /// <summary>
        /// Sources count as local only when setup.pos defines a RELEASE variable pointing at an
        /// existing folder; without that variable a download is always required.
        /// </summary>
        private bool SourcesExistLocally()
        {
            if (_setupConfig.Variables.TryGetValue("RELEASE", out string release))
                return Directory.Exists(release);
            return false;
        }

        /// <summary>
        /// Rewrites every command source that starts with the original RELEASE or USERASSETS path
        /// so it points into the extracted copy. For example, with RELEASE = C:\src\Release, the
        /// source C:\src\Release\bin\a.dll becomes {extractDir}\Release\bin\a.dll. Matching is a
        /// case-insensitive prefix test, and a variable missing from setup.pos rewrites no
        /// commands.
        /// </summary>
        private void RemapSourcesToExtracted(string extractDir)
        {
            // Dupa extragere: {extractDir}/Release/...
            var pathMap = new Dictionary<string, string>
            {
                { "RELEASE", Path.Combine(extractDir, "Release") },
                { "USERASSETS", Path.Combine(extractDir, "UserAssets") },
            };

            foreach (var cmd in _setupConfig.Commands)
            {
                // Commands without a source, such as folder creation, need no remapping.
                if (string.IsNullOrEmpty(cmd.Source)) continue;

                foreach (var mapping in pathMap)
                {
                    if (_setupConfig.Variables.ContainsKey(mapping.Key))
                    {
                        string originalPath = _setupConfig.Variables[mapping.Key];
                        if (cmd.Source.StartsWith(originalPath, StringComparison.OrdinalIgnoreCase))
                        {
                            cmd.Source = mapping.Value + cmd.Source.Substring(originalPath.Length);
                        }
                    }
                }
            }

            // Actualizeaza si variabilele in-memory
            foreach (var mapping in pathMap)
            {
                // Variables are replaced only after the loop, because the loop still needs the
                // original paths as prefixes; both keys are set even when setup.pos did not define
                // them.
                _setupConfig.Variables[mapping.Key] = mapping.Value;
            }
        }

        /// <summary>
        /// Best-effort removal; a locked file leaves the folder in place without failing the
        /// install.
        /// </summary>
        private void CleanupTempFiles()
        {
            if (!string.IsNullOrEmpty(_tempExtractDir) && Directory.Exists(_tempExtractDir))
            {
                try { Directory.Delete(_tempExtractDir, true); } catch { }
            }
        }

        /// <summary>
        /// Each Create command names a folder relative to the install path; folders that already
        /// exist are left as they are.
        /// </summary>
        private void ExecuteDirectories(string installPath)
        {
            if (!Directory.Exists(installPath))
                Directory.CreateDirectory(installPath);

            var dirs = _setupConfig.Commands.Where(c => c.Action == SetupAction.Create);
            foreach (var cmd in dirs)
            {
                string dir = Path.Combine(installPath, cmd.Destination);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Dispatches only the three copy actions, in command-file order, so a later command can
        /// overwrite a file written by an earlier one.
        /// </summary>
        private void ExecuteFileCopies(string installPath, bool isFresh)
        {
            foreach (var cmd in _setupConfig.Commands)
            {
                switch (cmd.Action)
                {
                    case SetupAction.Copy:
                        ExecuteCopy(cmd, installPath);
                        break;
                    case SetupAction.CopyIfNew:
                        ExecuteCopyIfNew(cmd, installPath);
                        break;
                    case SetupAction.CopyAll:
                        ExecuteCopyAll(cmd, installPath);
                        break;
                }
            }
        }

        /// <summary>
        /// Copies one file into the install root, or into the Destination subfolder, keeping the
        /// source file name and overwriting any existing copy. A missing source is skipped
        /// silently.
        /// </summary>
        private void ExecuteCopy(SetupCommand cmd, string installPath)
        {
            if (!File.Exists(cmd.Source)) return;

            string destDir;
            string destFile;

            if (!string.IsNullOrEmpty(cmd.Destination))
            {
                // Dest este un subfolder relativ la BistroPOS folder
                destDir = Path.Combine(installPath, cmd.Destination);
                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);
                destFile = Path.Combine(destDir, Path.GetFileName(cmd.Source));
            }
            else
            {
                // Copiaza in root-ul BistroPOS folder
                destFile = Path.Combine(installPath, Path.GetFileName(cmd.Source));
            }

            File.Copy(cmd.Source, destFile, true);
        }

        /// <summary>
        /// Copies a file into the install root only when no file of that name exists there, so an
        /// existing file is kept across runs. Destination is not used here, and copy errors are
        /// ignored.
        /// </summary>
        private void ExecuteCopyIfNew(SetupCommand cmd, string installPath)
        {
            if (!File.Exists(cmd.Source)) return;

            string destFile = Path.Combine(installPath, Path.GetFileName(cmd.Source));
            if (!File.Exists(destFile))
            {
                try { File.Copy(cmd.Source, destFile, false); } catch { }
            }
        }

        /// <summary>
        /// Mirrors a whole source tree under the install root or Destination, overwriting existing
        /// files and creating subfolders as needed. Files already in the target but absent from the
        /// source are kept.
        /// </summary>
        private void ExecuteCopyAll(SetupCommand cmd, string installPath)
        {
            if (!Directory.Exists(cmd.Source)) return;

            string destBase = !string.IsNullOrEmpty(cmd.Destination)
                ? Path.Combine(installPath, cmd.Destination)
                : installPath;

            if (!Directory.Exists(destBase))
                Directory.CreateDirectory(destBase);

            var files = Directory.GetFiles(cmd.Source, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // The relative path is the part after the source folder: source D:\R\Assets and
                // file D:\R\Assets\img\a.png give img\a.png. Trimming the leading separator keeps
                // Path.Combine from treating it as a rooted path.
                string relativePath = file.Substring(cmd.Source.Length).TrimStart('\\', '/');
                string destFile = Path.Combine(destBase, relativePath);
                string destDir = Path.GetDirectoryName(destFile);

                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                File.Copy(file, destFile, true);
            }
        }

        /// <summary>
        /// Handles removal commands; each delete ignores its own error, so one locked item does not
        /// stop the rest.
        /// </summary>
        private void ExecuteCleanup(string installPath)
        {
            foreach (var cmd in _setupConfig.Commands)
            {
                switch (cmd.Action)
                {
                    case SetupAction.Delete:
                        string deleteFile = Path.Combine(installPath, cmd.Destination);
                        if (File.Exists(deleteFile))
                            try { File.Delete(deleteFile); } catch { }
                        break;
                    case SetupAction.RmDir:
                        string deleteDir = Path.Combine(installPath, cmd.Destination);
                        if (Directory.Exists(deleteDir))
                            try { Directory.Delete(deleteDir, true); } catch { }
                        break;
                    case SetupAction.DeleteShortcut:
                        // Shortcut deletion takes its name from the first parameter; commands
                        // without parameters are ignored.
                        if (cmd.Params != null && cmd.Params.Length > 0)
                            ShortcutService.DeleteShortcut(cmd.Params[0]);
                        break;
                }
            }
        }

        /// <summary>
        /// Applies WriteIni commands, which overwrite, and WriteIniFNew commands, which only add a
        /// missing key, to the INI file in the install root. Version placeholders in the value are
        /// expanded first, and commands with fewer than three parameters (section, key, value) are
        /// skipped.
        /// </summary>
        private void ExecuteWriteIni(string installPath)
        {
            string iniPath = Path.Combine(installPath, "bistropos.ini");

            foreach (var cmd in _setupConfig.Commands)
            {
                if (cmd.Action != SetupAction.WriteIni && cmd.Action != SetupAction.WriteIniFNew)
                    continue;
                if (cmd.Params == null || cmd.Params.Length < 3) continue;

                string section = cmd.Params[0];
                string key = cmd.Params[1];
                string value = ExpandRuntimeVariables(cmd.Params[2]);

                if (cmd.Action == SetupAction.WriteIni)
                    WriteIniValue(iniPath, section, key, value);
                else
                    WriteIniValueIfNew(iniPath, section, key, value);
            }
        }

        /// <summary>
        /// Parameters are the executable path relative to the install folder, the shortcut name and
        /// the location. The location is lower-cased and searched for desktop and startmenu, so one
        /// command can create both, each only if the user enabled that kind. A missing executable
        /// produces no shortcut.
        /// </summary>
        private void ExecuteShortcuts(string installPath, InstallConfig config)
        {
            foreach (var cmd in _setupConfig.Commands)
            {
                if (cmd.Action != SetupAction.Shortcut) continue;
                if (cmd.Params == null || cmd.Params.Length < 3) continue;

                string exeRelative = cmd.Params[0];
                string shortcutName = cmd.Params[1];
                string location = cmd.Params[2].ToLower();

                string exePath = Path.Combine(installPath, exeRelative);
                if (!File.Exists(exePath)) continue;

                if (location.Contains("desktop") && config.CreateDesktopShortcuts)
                    ShortcutService.CreateShortcutOnDesktop(exePath, shortcutName, installPath);

                if (location.Contains("startmenu") && config.CreateStartMenuShortcuts)
                    ShortcutService.CreateShortcutInStartMenu(exePath, shortcutName, installPath);
            }
        }

        /// <summary>
        /// Runs each Exec command in the PostInstall.FreshOnly section (an exact, case-sensitive
        /// match) from the install folder, one at a time, waiting up to five minutes for each.
        /// Missing files and launch errors are ignored.
        /// </summary>
        private void ExecutePostInstallFresh(string installPath)
        {
            foreach (var cmd in _setupConfig.Commands)
            {
                if (cmd.Section != "PostInstall.FreshOnly") continue;
                if (cmd.Action != SetupAction.Exec) continue;

                string exePath = Path.Combine(installPath, cmd.Source);
                if (File.Exists(exePath))
                {
                    try
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = installPath,
                            UseShellExecute = true,
                        };
                        var proc = Process.Start(psi);
                        proc?.WaitForExit(300000);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Edits the INI as plain lines. It finds the section header case-insensitively and
        /// replaces the first key= line before the next header; otherwise it inserts the key right
        /// under the header, or appends a new section at the end when the header is missing. It
        /// does nothing if the file does not exist, so it never creates the INI.
        /// </summary>
        private void WriteIniValue(string iniPath, string section, string key, string value)
        {
            if (!File.Exists(iniPath)) return;

            var lines = File.ReadAllLines(iniPath).ToList();
            string sectionHeader = $"[{section}]";
            int sectionIndex = -1;

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase))
                {
                    sectionIndex = i;
                    break;
                }
            }

            if (sectionIndex >= 0)
            {
                for (int i = sectionIndex + 1; i < lines.Count; i++)
                {
                    if (lines[i].Trim().StartsWith("["))
                        break;

                    // A line matches only when = follows the key directly.
                    if (lines[i].TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + value;
                        File.WriteAllLines(iniPath, lines);
                        return;
                    }
                }
                // New keys go directly below the header, ahead of the section's existing entries.
                lines.Insert(sectionIndex + 1, key + "=" + value);
            }
            else
            {
                // A blank line separates the new section from the previous content.
                lines.Add("");
                lines.Add(sectionHeader);
                lines.Add(key + "=" + value);
            }

            File.WriteAllLines(iniPath, lines);
        }

        /// <summary>
        /// Reads the file once to check whether the key already exists in the section and, only if
        /// it does not, delegates to WriteIniValue, which reads the file again.
        /// </summary>
        private void WriteIniValueIfNew(string iniPath, string section, string key, string value)
        {
            if (!File.Exists(iniPath)) return;

            var lines = File.ReadAllLines(iniPath);
            string sectionHeader = $"[{section}]";
            bool inSection = false;

            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.Equals(sectionHeader, StringComparison.OrdinalIgnoreCase))
                { inSection = true; continue; }
                // Any other header ends the target section, so a later repeat of the same header
                // starts it again.
                if (trimmed.StartsWith("[")) { inSection = false; continue; }

                if (inSection && trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return; // Deja exista, nu suprascrie
            }

            WriteIniValue(iniPath, section, key, value);
        }

        private string ExpandRuntimeVariables(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;

            // Parseaza versiunea din PosLib.dll
            string[] versionParts = GetVersionFromPosLib().Split('.');
            return Regex.Replace(input, @"\$\{(\w+)\}", match =>
            {
                switch (match.Groups[1].Value.ToUpper())
                {
                    case "VERSION_MAJOR": return versionParts.Length > 0 ? versionParts[0] : "0";
                    case "VERSION_MINOR": return versionParts.Length > 1 ? versionParts[1] : "0";
                    case "VERSION_BUILD": return versionParts.Length > 2 ? versionParts[2] : "0";
                    default: return match.Value;
                }
            });
        }

        /// <summary>
        /// Takes the file version of the first Copy command whose source ends with PosLib.dll,
        /// falling back to 0.0.0 when no such command, file or version exists. Because it reads the
        /// source path, after a download it must run before the extraction folder is deleted.
        /// </summary>
        private string GetVersionFromPosLib()
        {
            var posLibCmd = _setupConfig.Commands.FirstOrDefault(c =>
                c.Action == SetupAction.Copy && c.Source != null && c.Source.EndsWith("PosLib.dll"));

            if (posLibCmd != null && File.Exists(posLibCmd.Source))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(posLibCmd.Source);
                if (!string.IsNullOrEmpty(versionInfo.FileVersion))
                    return versionInfo.FileVersion;
            }

            return "0.0.0";
        }

        /// <summary>
        /// For each listed process name, asks every instance to close its main window, waits up to
        /// five seconds, then kills it. Errors such as an already-exited process are ignored.
        /// </summary>
        private void StopRunningProcesses()
        {
            string[] appNames = { "BistroPOS", "PrestoPOS", "Delivero", "Agent" };
            foreach (string name in appNames)
            {
                var processes = Process.GetProcessesByName(name);
                foreach (var proc in processes)
                {
                    try
                    {
                        proc.CloseMainWindow();
                        if (!proc.WaitForExit(5000))
                            proc.Kill();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Advances one step and reports its share; for example, step 3 of 7 reports about 42.9%.
        /// </summary>
        private void ReportStep(IProgress<InstallProgress> progress, string stepName)
        {
            _currentStep++;
            ReportStepDirect(progress, _currentStep / (double)_totalSteps * 100, stepName);
        }

        /// <summary>
        /// Reports an explicit percentage without changing the step counter; it is used for the
        /// initial 0% message and the prerequisite fallback.
        /// </summary>
        private void ReportStepDirect(IProgress<InstallProgress> progress, double percentage, string stepName)
        {
            progress.Report(new InstallProgress
            {
                CurrentStep = _currentStep,
                TotalSteps = _totalSteps,
                StepName = stepName,
                Percentage = percentage
            });
        }
    }
}
