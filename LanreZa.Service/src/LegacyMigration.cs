/*
 * Imports a legacy 1.0 data folder into the new data location on first start, but only when no new
 * database exists yet, the legacy database is present and the registry shows the old version was
 * installed. Run first checks the legacy folder, its geoip subfolder and every file it will copy
 * through Untrusted; the first reason found stops the import. The same file list is then copied,
 * and settings that RemoveUnsafeImports rejects are stripped from the copied store. If any step
 * throws, the new database and its sidecar files are deleted so the next start tries again.
 */
using LanreZa.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LanreZa.Service;

/// <summary>
/// Carries the 1.0 installation over to the renamed product before the store is
/// opened. Runs once, on the first launch after an upgrade. The legacy folder is
/// left in place as a backup and nothing more is ever read from it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class LegacyMigration
{
    const string LegacyUninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{6F0B7C1E-4E2A-4B9D-9C55-2B7D9A1E3F10}_is1";

    public const string MarkerValue = "LegacyRdpGuard";

    public static void Run(Microsoft.Extensions.Logging.ILogger log)
    {
        // An existing new database means migration already ran, or a fresh install has data;
        // either way nothing is done.
        if (File.Exists(AppPaths.DbPath) ||
            !File.Exists(Path.Combine(AppPaths.LegacyDataDir, AppPaths.LegacyDbName)))
            return;
        if (!LegacyInstalled())
        {
            log.LogWarning(
                "Found {Dir} but RdpGuard 1.0 was not installed on this server; not importing it",
                AppPaths.LegacyDataDir);
            return;
        }

        var legacyDb = Path.Combine(AppPaths.LegacyDataDir, AppPaths.LegacyDbName);
        var legacyGeoip = Path.Combine(AppPaths.LegacyDataDir, "geoip");
        // This list is built once and reused for copying, so exactly the files checked below are
        // the ones copied.
        var files = new[] { legacyDb, legacyDb + "-wal", legacyDb + "-shm" }.Where(File.Exists)
            .Concat(Directory.Exists(legacyGeoip)
                ? Directory.EnumerateFiles(legacyGeoip) : Enumerable.Empty<string>()).ToList();
        // The ?? chain and the lazy Select stop at the first non-null reason: folder, then geoip
        // folder, then each file in list order.
        string? reason = Untrusted(AppPaths.LegacyDataDir, true)
                      ?? (Directory.Exists(legacyGeoip) ? Untrusted(legacyGeoip, true) : null)
                      ?? files.Select(f => Untrusted(f, false)).FirstOrDefault(r => r != null);
        if (reason != null)
        {
            log.LogWarning("Not importing RdpGuard 1.0 data from {Dir}: {Reason}",
                AppPaths.LegacyDataDir, reason);
            return;
        }

        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // Sidecars go first and the main file last, so the DbPath existence check at the top
            // only passes once the main copy has begun.
            foreach (var ext in new[] { "-wal", "-shm" })
                if (File.Exists(legacyDb + ext))
                    File.Copy(legacyDb + ext, AppPaths.DbPath + ext, true);
            // No overwrite flag: the top check guarantees DbPath did not exist.
            File.Copy(legacyDb, AppPaths.DbPath);

            var geoipTo = Path.GetDirectoryName(AppPaths.GeoIpCsv)!;
            if (Directory.Exists(legacyGeoip))
            {
                Directory.CreateDirectory(geoipTo);
                // Only the files checked above are copied; data already downloaded into the new
                // location is never overwritten.
                foreach (var f in files.Where(f => Path.GetDirectoryName(f) == legacyGeoip))
                {
                    var to = Path.Combine(geoipTo, Path.GetFileName(f));
                    if (!File.Exists(to)) File.Copy(f, to);
                }
            }

            var store = new BlockStore(AppPaths.DbPath);
            var settings = store.LoadSettings();
            // RemoveUnsafeImports returns the names it dropped; settings are written back only
            // when that list is non-empty.
            var removed = settings.RemoveUnsafeImports();
            if (removed.Count > 0)
            {
                store.SaveSettings(settings);
                log.LogWarning("Removed unsafe imported settings: {Items}", string.Join(", ", removed));
            }
            log.LogInformation("Migrated RdpGuard 1.0 data from {Dir}", AppPaths.LegacyDataDir);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Failed to migrate RdpGuard 1.0 data from {Dir}", AppPaths.LegacyDataDir);
            // Never leave a half-copied database behind, or the next start would
            // treat it as a working install.
            SqliteConnection.ClearAllPools();
            foreach (var ext in new[] { "", "-wal", "-shm" })
                try { File.Delete(AppPaths.DbPath + ext); } catch (IOException) { }
        }
    }

    /// <summary>Whether RdpGuard 1.0 has ever been installed on this machine.</summary>
    static bool LegacyInstalled()
    {
        // Any registry access failure is treated as "not installed", which blocks the import.
        try
        {
            // Either the uninstall key or a nonzero DWORD marker under SOFTWARE\LanreZa counts
            // as installed.
            using (var key = Registry.LocalMachine.OpenSubKey(LegacyUninstallKey)) if (key != null) return true;
            using var marker = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LanreZa");
            return marker?.GetValue(MarkerValue) is int v && v != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
            UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the path passes, otherwise a human-readable reason. Folders are checked
    /// only for links and owner; files also for hard links and write permissions. I/O, access or
    /// SID-mapping errors become a reason too, so an unreadable path blocks the import.
    /// </summary>
    static string? Untrusted(string path, bool isDir)
    {
        try
        {
            FileSystemInfo info = isDir ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return path + " is a link";
            FileSystemSecurity sec = info is DirectoryInfo d
                ? d.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                : ((FileInfo)info).GetAccessControl(
                    AccessControlSections.Access | AccessControlSections.Owner);
            var owner = sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (!DataFolderPolicy.IsTrustedOwner(owner))
                return path + " is owned by " + (owner?.Value ?? "?");
            if (!isDir && DataFolder.LinkCount(path) > 1)
                return path + " is a hard link";
            if (!isDir && DataFolderPolicy.HasUntrustedWrite(sec.GetAccessRules(true, true,
                typeof(SecurityIdentifier))))
            {
                return path + " is writable by non-administrators";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Security.Principal.IdentityNotMappedException)
        {
            return path + ": " + ex.Message;
        }
        return null;
    }
}
