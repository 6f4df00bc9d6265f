/*
 * Exercises InstallService.InstallAsync through InstallRun with local source folders. The cases
 * are an update that runs each file and INI action and registers the install, post-install
 * execution limited to fresh installs, failure on locked targets, and a missing script. The tests
 * write under HKLM and run a chmod command, so the run needs write access to that registry hive
 * and a chmod tool.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Setup.Models;
using Setup.Services;
using Xunit;

namespace Setup.Tests
{
    public class InstallServiceTests
    {
        [Fact]
        public async Task UpdateFromLocalSourcesRunsEachActionAndRegisters()
        {
            string root = InstallRun.NewFolder();
            string release = Path.Combine(root, "Release");
            string install = Path.Combine(root, "Install");
            // Any PE file with a version resource stands in for PosLib.dll.
            string posLibSource = typeof(object).Assembly.Location;
            Directory.CreateDirectory(release);
            File.Copy(posLibSource, Path.Combine(release, "PosLib.dll"));
            InstallRun.WriteFile(Path.Combine(release, "BistroPOS.exe"), "exe");
            InstallRun.WriteFile(Path.Combine(release, "bistropos.ini"), "[General]\nServer=din-sursa\n");
            InstallRun.WriteFile(Path.Combine(release, "Assets", "Img", "logo.txt"), "logo");
            // CopyIfNew must keep this existing INI, and WriteIniFNew must keep its Server line
            // while adding the absent Port.
            InstallRun.WriteFile(Path.Combine(install, "bistropos.ini"), "[General]\nServer=local\n");
            InstallRun.WriteFile(Path.Combine(install, "old.txt"), "old");
            InstallRun.WriteFile(Path.Combine(install, "OldDir", "x.txt"), "x");

            await InstallRun.InstallAsync(
                "[Variables]\nRELEASE=" + release + "\n" +
                "[Install]\nCreate=Logs\n" +
                "Copy=" + Path.Combine("${RELEASE}", "PosLib.dll") + "\n" +
                "Copy=" + Path.Combine("${RELEASE}", "BistroPOS.exe") + "|Bin\n" +
                "CopyIfNew=" + Path.Combine("${RELEASE}", "bistropos.ini") + "\n" +
                "CopyAll=" + Path.Combine("${RELEASE}", "Assets") + "|UserAssets\n" +
                "Delete=old.txt\nRmDir=OldDir\n" +
                "WriteIni=General|Version|${VERSION_MAJOR}.${VERSION_MINOR}.${VERSION_BUILD}\n" +
                "WriteIniFNew=General|Server|nou\nWriteIniFNew=General|Port|1234\n",
                install, SetupMode.Update);

            // Only the first three parts are expected, so a file version 8.0.1234.5678 gives
            // Version=8.0.1234.
            string[] version = FileVersionInfo.GetVersionInfo(posLibSource).FileVersion.Split('.');
            Assert.True(Directory.Exists(Path.Combine(install, "Logs")));
            Assert.True(File.Exists(Path.Combine(install, "PosLib.dll")));
            Assert.True(File.Exists(Path.Combine(install, "Bin", "BistroPOS.exe")));
            Assert.Equal("logo", File.ReadAllText(Path.Combine(install, "UserAssets", "Img", "logo.txt")));
            Assert.False(File.Exists(Path.Combine(install, "old.txt")));
            Assert.False(Directory.Exists(Path.Combine(install, "OldDir")));
            string ini = File.ReadAllText(Path.Combine(install, "bistropos.ini"));
            Assert.Contains("Server=local", ini);
            Assert.DoesNotContain("Server=nou", ini);
            Assert.Contains("Port=1234", ini);
            Assert.Contains($"Version={version[0]}.{version[1]}.{version[2]}", ini);

            // The folder is registered both for RegistryService and under the Uninstall key, with
            // PosLib.dll's full file version as DisplayVersion.
            Assert.Equal(install, RegistryService.GetInstallLocation());
            const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\StartupDeliveryHoReCa";
            using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                Assert.Equal(install, key.GetValue("InstallLocation"));
                Assert.Equal(FileVersionInfo.GetVersionInfo(posLibSource).FileVersion, key.GetValue("DisplayVersion"));
            }
            // RemoveUninstaller deletes the whole Uninstall subkey, not just its values.
            UninstallService.RemoveUninstaller();
            Assert.Null(Registry.LocalMachine.OpenSubKey(uninstallKey));
        }

        [Fact]
        public async Task PostInstallExecRunsOnFreshInstallOnly()
        {
            string root = InstallRun.NewFolder();
            string release = Path.Combine(root, "Release");
            string install = Path.Combine(root, "Install");
            string script = InstallRun.WriteFile(Path.Combine(release, "post.sh"), "#!/bin/sh\necho gata > ran.txt\n");
            // The script needs its execute bit set before Exec can start it.
            Process.Start("chmod", "+x " + script).WaitForExit();
            string setupPos = "[Variables]\nRELEASE=" + release + "\n" +
                "[Install]\nCopy=" + Path.Combine("${RELEASE}", "post.sh") + "\n" +
                "[PostInstall.FreshOnly]\nExec=post.sh\n";

            // The tools host doesn't resolve here, so the prerequisites take their fallback.
            var fresh = await InstallRun.InstallAsync(setupPos, install, SetupMode.FreshInstall, prerequisites: true);
            Assert.True(File.Exists(Path.Combine(install, "ran.txt")));
            // This is the step reported when the prerequisite tools cannot be fetched; the install
            // carries on and still ends with the completion step.
            Assert.Contains("Utilitarele nu sunt disponibile, se continua...", fresh.Steps);
            Assert.Equal("Instalare finalizata!", fresh.Steps[fresh.Steps.Count - 1]);

            File.Delete(Path.Combine(install, "ran.txt"));
            // The same script run as an update skips the PostInstall.FreshOnly section, so ran.txt
            // is not written again.
            await InstallRun.InstallAsync(setupPos, install, SetupMode.Update);
            Assert.False(File.Exists(Path.Combine(install, "ran.txt")));
        }

        [Fact]
        public async Task CopyOntoLockedFileFailsTheInstall()
        {
            string root = InstallRun.NewFolder();
            string release = Path.Combine(root, "Release");
            string install = Path.Combine(root, "Install");
            InstallRun.WriteFile(Path.Combine(release, "PosLib.dll"), "nou");
            InstallRun.WriteFile(Path.Combine(release, "Assets", "logo.txt"), "nou");
            string setupPos = "[Variables]\nRELEASE=" + release + "\n[Install]\n" +
                "Copy=" + Path.Combine("${RELEASE}", "PosLib.dll") + "\n" +
                "CopyAll=" + Path.Combine("${RELEASE}", "Assets") + "|Assets\n";
            // The first run creates the target files so they exist to be locked.
            await InstallRun.InstallAsync(setupPos, install, SetupMode.Update);

            foreach (string locked in new[] { "PosLib.dll", Path.Combine("Assets", "logo.txt") })
            {
                // FileShare.None blocks any other open of the file, so both a Copy onto it and a
                // CopyAll into its folder must fail the install with IOException.
                using (new FileStream(Path.Combine(install, locked), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    await Assert.ThrowsAsync<IOException>(() => InstallRun.InstallAsync(setupPos, install, SetupMode.Update));
                }
            }
        }

        [Fact]
        public async Task MissingSetupPosThrows()
        {
            // With no setup.pos beside the test binaries, the install throws
            // FileNotFoundException.
            File.Delete(InstallRun.SetupPosPath);
            var config = new InstallConfig { Mode = SetupMode.FreshInstall, InstallPath = InstallRun.NewFolder() };
            await Assert.ThrowsAsync<FileNotFoundException>(() => new InstallService().InstallAsync(config, new InstallRun()));
        }
    }
}
