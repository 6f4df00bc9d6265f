/*
 * Deletes a file or a whole directory tree, only if it exists. Any exception is swallowed, so a
 * failed delete never reaches the caller.
 */
using System.IO;

namespace Setup.Services
{
    public static class CleanupService
    {
        public static void TryDeleteFile(string filePath)
        {
            if (File.Exists(filePath))
                try { File.Delete(filePath); } catch { }
        }

        public static void TryDeleteDirectory(string dirPath)
        {
            if (Directory.Exists(dirPath))
                try { Directory.Delete(dirPath, true); } catch { }
        }
    }
}
