using Microsoft.Win32;

namespace Setup.Services
{
    /// <summary>
    /// Remembers the install folder under HKLM, which requires administrator rights; failures are
    /// swallowed.
    /// </summary>
    public static class RegistryService
    {
        private const string ProductRegistryPath = @"SOFTWARE\AlneTro\StartupDeliveryHoReCa";
        private const string InstallLocationValue = "InstallLocation";

        public static void SetInstallLocation(string installPath)
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(ProductRegistryPath))
                {
                    key?.SetValue(InstallLocationValue, installPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Null when setup has not run on this machine.
        /// </summary>
        public static string GetInstallLocation()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ProductRegistryPath))
                {
                    return key?.GetValue(InstallLocationValue) as string;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
