/*
 * Holds the mode, target folder and option flags that App fills and InstallService.InstallAsync
 * reads.
 */
namespace Setup.Models
{
    public class InstallConfig
    {
        public SetupMode Mode { get; set; }
        public string InstallPath { get; set; }
        public bool InstallPrerequisites { get; set; }
        public bool CreateDesktopShortcuts { get; set; }
        public bool CreateStartMenuShortcuts { get; set; }
    }
}
