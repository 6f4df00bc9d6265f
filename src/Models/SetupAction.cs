namespace Setup.Models
{
    /// <summary>
    /// Members take integer values by position, so new actions added at the end keep existing
    /// values unchanged.
    /// </summary>
    public enum SetupAction
    {
        Copy,            // Copy single file
        CopyIfNew,       // Copy only if the file is missing
        CopyAll,         // Copy all files from folder
        Delete,          // Delete single file
        RmDir,           // Delete folder
        RmDirRecursive,  // Delete folder recursively
        Create,          // Create folder
        Shortcut,        // Desktop/Start shortcut
        DeleteShortcut,  // Delete shortcut
        WriteIni,        // Write .ini parameter
        WriteIniFNew,    // Write only if the key is missing
        Exec,            // Execute external command
        DeleteRegKey     // Delete registry key
    }
}
