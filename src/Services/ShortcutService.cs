/*
 * Creates and removes .lnk shortcuts on the desktop and in a Start Menu subfolder through the
 * WScript.Shell COM object. The bulk methods look for three fixed executables in the install
 * folder. For each one found, they create a shortcut named after the executable, with the install
 * folder as its working directory. DeleteShortcut removes one name from both places. All creation
 * and deletion errors are swallowed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Setup.Services
{
    public static class ShortcutService
    {
        /// <summary>
        /// Both the creation and the deletion paths use this subfolder name, so they must stay in
        /// step.
        /// </summary>
        private const string StartMenuFolder = "AlneTro";

        public static void CreateShortcutOnDesktop(string targetPath, string displayName, string workingDir)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string shortcutPath = Path.Combine(desktop, displayName + ".lnk");
            CreateShortcut(shortcutPath, targetPath, workingDir, displayName);
        }

        public static void CreateShortcutInStartMenu(string targetPath, string displayName, string workingDir)
        {
            // SpecialFolder.Programs is the current user's Start Menu Programs folder.
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string folder = Path.Combine(startMenu, StartMenuFolder);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            string shortcutPath = Path.Combine(folder, displayName + ".lnk");
            CreateShortcut(shortcutPath, targetPath, workingDir, displayName);
        }

        public static void DeleteShortcut(string displayName)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            TryDeleteFile(Path.Combine(desktop, displayName + ".lnk"));

            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // Only the .lnk file is removed. The subfolder stays, even when it is empty.
            TryDeleteFile(Path.Combine(startMenu, StartMenuFolder, displayName + ".lnk"));
        }

        public static void CreateDesktopShortcuts(string installPath)
        {
            string[] exes = new[] { "BistroPOS", "Delivero", "PrestoPOS" };
            foreach (string exe in exes)
            {
                string path = Path.Combine(installPath, exe + ".exe");
                // An executable that is missing is skipped without notice.
                if (File.Exists(path))
                    CreateShortcutOnDesktop(path, exe, installPath);
            }
        }

        public static void CreateStartMenuShortcuts(string installPath)
        {
            string[] exes = new[] { "BistroPOS", "Delivero", "PrestoPOS" };
            foreach (string exe in exes)
            {
                string path = Path.Combine(installPath, exe + ".exe");
                if (File.Exists(path))
                    CreateShortcutInStartMenu(path, exe, installPath);
            }
        }

        /// <summary>
        /// The shortcut's description is the display name passed in by the callers above.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // If the WScript.Shell ProgID is not registered, the method returns without
                // creating a shortcut.
                if (shellType == null) return;

                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = workingDir;
                shortcut.Description = description;
                // The ",0" suffix takes the first icon resource from the target executable.
                shortcut.IconLocation = targetPath + ",0";
                shortcut.Save();

                // The COM objects are released explicitly rather than left to finalization.
                Marshal.ReleaseComObject(shortcut);
                Marshal.ReleaseComObject(shell);
            }
            catch { }
        }

        private static void TryDeleteFile(string path)
        {
            if (File.Exists(path))
                try { File.Delete(path); } catch { }
        }
    }
}
