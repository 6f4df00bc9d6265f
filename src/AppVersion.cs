/*
 * Holds the setup version as one compile-time string constant.
 */
namespace Setup
{
    internal static class AppVersion
    {
        public const string VERSION = "3.5.0";
    }
}
