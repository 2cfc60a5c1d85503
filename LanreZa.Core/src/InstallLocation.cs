namespace LanreZa.Core;

/// <summary>Windows Uninstall key written by the installer.</summary>
public static class InstallLocation
{
    public const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B3E54A0D-7C2F-4F61-A8D9-5E1C3F7A92B4}_is1";

    /// <summary>
    /// Trust binding: the running executable's directory is the recorded install
    /// directory and is under Program Files. An executable outside that exact
    /// installed tree is rejected.
    /// </summary>
    public static bool IsTrustedManagerPath(string exePath, string programFiles, string installLocation)
    {
        // Compares the executable's directory, not the executable file itself.
        var exeDir = Normalize(Path.GetDirectoryName(Path.GetFullPath(exePath)));
        var root = Normalize(programFiles);
        if (exeDir == null || root == null) return false;
        // An empty recorded location falls back to Program Files\LanreZa.
        var recorded = string.IsNullOrWhiteSpace(installLocation)
            ? Normalize(Path.Combine(root, "LanreZa"))
            : Normalize(installLocation);
        // Exact equality, so an executable in a subfolder of the install directory is also
        // rejected.
        if (recorded == null || !string.Equals(exeDir, recorded, StringComparison.OrdinalIgnoreCase))
            return false;
        // The separator is appended so "C:\Program FilesX\..." does not pass as being under
        // "C:\Program Files". An install directory equal to the root also fails.
        return recorded.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Trailing separators are removed so "C:\a\" and "C:\a" compare equal.
        return Path.GetFullPath(path.Trim()).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
