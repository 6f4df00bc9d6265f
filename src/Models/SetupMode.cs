/*
 * Names the four modes a setup run can be in.
 */
namespace Setup.Models
{
    public enum SetupMode
    {
        FreshInstall,
        Update,
        Uninstall,
        Silent
    }
}
