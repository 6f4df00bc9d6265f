/*
 * Works out at startup whether setup runs as a fresh install, an update, an uninstall or an
 * unattended install, and builds the shared Config that the rest of setup reads. If the registry
 * holds a folder that still exists on disk, setup uses Update mode and that folder. Otherwise it
 * uses a fresh install into the default folder. The /uninstall and /silent arguments override the
 * mode and end the application explicitly when their work is done, while no argument opens the
 * wizard window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Setup.Models;
using Setup.Services;
using Setup.Windows;

namespace Setup
{
    public partial class App : Application
    {
        // Folderul BistroPOS propus la o instalare noua; pagina Location il poate schimba.
        private const string DefaultInstallPath = @"C:\BistroPOS";

        /// <summary>
        /// Static so the wizard window and the services read one configuration; it is assigned in
        /// OnStartup before any window is created.
        /// </summary>
        public static InstallConfig Config { get; private set; }

        /// <summary>
        /// An install folder remembered in the registry that still exists makes this an update;
        /// /uninstall and /silent run without the wizard window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string installed = RegistryService.GetInstallLocation();
            bool isUpdate = !string.IsNullOrEmpty(installed) && Directory.Exists(installed);
            Config = new InstallConfig
            {
                Mode = isUpdate ? SetupMode.Update : SetupMode.FreshInstall,
                InstallPath = isUpdate ? installed : DefaultInstallPath,
                InstallPrerequisites = true,
                CreateDesktopShortcuts = true,
                CreateStartMenuShortcuts = true
            };

            if (HasArgument(e, "/uninstall"))
            {
                Config.Mode = SetupMode.Uninstall;
                // No window is open on these paths, so the application must not end on its own;
                // the explicit Shutdown call below ends it.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Uninstall();
                Shutdown();
            }
            else if (HasArgument(e, "/silent"))
            {
                Config.Mode = SetupMode.Silent;
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                int exitCode = 0;
                try
                {
                    await new InstallService().InstallAsync(Config, new Progress<InstallProgress>());
                }
                catch
                {
                    // Any exception from the install becomes exit code 1, and success keeps 0, so
                    // a caller running /silent can tell the two apart.
                    exitCode = 1;
                }
                Shutdown(exitCode);
            }
            else
            {
                new MainWindow().Show();
            }
        }

        private static bool HasArgument(StartupEventArgs e, string argument)
        {
            // Arguments must match in full, ignoring case, so "/SILENT" counts but "/silent=1"
            // does not.
            return e.Args.Any(a => a.Equals(argument, StringComparison.OrdinalIgnoreCase));
        }

        private static void Uninstall()
        {
            var answer = SetupMessageBox.Show(null,
                $"Doriti sa dezinstalati platforma HoReCa din folderul:\n\n{Config.InstallPath}\n\n" +
                $"Toate fisierele din acest folder vor fi sterse.",
                "Dezinstalare",
                SetupMessageButtons.YesNo,
                SetupMessageIcon.Warning);

            // Any answer other than Yes leaves shortcuts, files and registry entries untouched.
            if (answer != SetupMessageResult.Yes) return;

            // Shortcuts for each of the three applications go first, then the install folder, then
            // the uninstall registration.
            foreach (string app in new[] { "BistroPOS", "Delivero", "PrestoPOS" })
                ShortcutService.DeleteShortcut(app);
            CleanupService.TryDeleteDirectory(Config.InstallPath);
            UninstallService.RemoveUninstaller();
        }
    }
}
