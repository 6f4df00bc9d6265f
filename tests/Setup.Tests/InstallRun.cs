/*
 * A test helper that runs InstallService the way the program does and collects every progress step
 * name. Each run overwrites the single setup.pos beside the test binaries, which is why parallel
 * test execution is turned off. Folders come from unique temp names, so runs never share source or
 * install directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Setup.Models;
using Setup.Services;
using Xunit;

// InstallService uses fixed temp names and reads setup.pos from the application folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests
{
    /// <summary>
    /// Runs InstallService.InstallAsync as the program does, from a setup.pos written into the
    /// application folder, and records every progress report.
    /// </summary>
    internal class InstallRun : IProgress<InstallProgress>
    {
        public readonly List<string> Steps = new List<string>();

        public static string SetupPosPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.pos");

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SetupTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string WriteFile(string path, string text)
        {
            // Creates any missing parent folders, so a nested path such as Assets/Img/logo.txt is
            // written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static async Task<InstallRun> InstallAsync(string setupPos, string installPath,
            SetupMode mode = SetupMode.FreshInstall, bool prerequisites = false)
        {
            // Replaces whatever script the previous run left.
            File.WriteAllText(SetupPosPath, setupPos);
            var run = new InstallRun();
            var config = new InstallConfig
            {
                Mode = mode,
                InstallPath = installPath,
                InstallPrerequisites = prerequisites,
                CreateDesktopShortcuts = true,
                CreateStartMenuShortcuts = false
            };
            await new InstallService().InstallAsync(config, run);
            return run;
        }

        public void Report(InstallProgress value)
        {
            // Reports can arrive on another thread, as the download test shows, so every add and
            // every read locks the list.
            lock (Steps) Steps.Add(value.StepName);
        }
    }
}
