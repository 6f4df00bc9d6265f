/*
 * Writes or deletes the HKLM Uninstall entry that makes Windows list the product among installed
 * programs. RegisterUninstaller points UninstallString back at this setup executable with a
 * /uninstall switch. Failures, such as lacking rights to write HKLM, are silently ignored.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Setup.Services
{
    public static class UninstallService
    {
        private const string UninstallRegistryPath =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\StartupDeliveryHoReCa";

        public static void RegisterUninstaller(string installPath, string version)
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(UninstallRegistryPath))
                {
                    if (key == null) return;

                    // This is the path of the running setup assembly, so uninstalling reruns this
                    // same executable from its current location.
                    string exePath = Assembly.GetExecutingAssembly().Location;

                    key.SetValue("DisplayName", "Platforma HoReCa — Startup Delivery");
                    key.SetValue("UninstallString", $"\"{exePath}\" /uninstall");
                    key.SetValue("DisplayVersion", version);
                    key.SetValue("Publisher", "AlneTro");
                    key.SetValue("InstallLocation", installPath);
                    key.SetValue("DisplayIcon", Path.Combine(installPath, "StartupDeliveryHoReCa.exe"));
                    // DWORD values of 1 hide the Modify and Repair options for the entry.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        public static void RemoveUninstaller()
        {
            try
            {
                // Passing false means no exception is thrown when the key is already absent.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistryPath, false);
            }
            catch { }
        }
    }
}
