/*
 * Hardens the machine-wide data folder before the service starts. A root that is a file, a reparse
 * point or wrongly owned is moved aside to a sibling quarantine path; the folder is then created
 * with the policy ACL if missing and must itself pass the policy, or startup fails. Sweep walks
 * the tree, keeping items DataFolderPolicy accepts and moving the rest into the quarantine tree,
 * deleting them if the move fails. Only after the sweep are ACLs reset, and only on kept items.
 * Owner and LinkCount supply the facts each policy decision rests on.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using LanreZa.Core;
using Microsoft.Win32.SafeHandles;

namespace LanreZa.Service;

public static class DataFolder
{
    /// <summary>
    /// Ensures the machine-wide data folder exists, is owned by
    /// SYSTEM/Administrators, and that no untrusted item was planted
    /// inside. Untrusted items are moved to a timestamped quarantine
    /// folder next to it so admins keep the evidence. Returns warnings
    /// for the service log.
    /// </summary>
    public static List<string> Secure(string dir)
    {
        var notes = new List<string>();
        // Trimming the trailing separator makes the quarantine a sibling: "C:\Data\" becomes
        // "C:\Data", and the quarantine becomes "C:\Data.untrusted-" plus a 14-digit UTC
        // timestamp.
        dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        var quarantine = $"{dir}.untrusted-{DateTime.UtcNow:yyyyMMddHHmmss}";

        // Root may not be a link or a file, and must end up SYSTEM-owned
        var attributes = new FileInfo(dir).Attributes;
        // FileInfo reports attributes of -1 when nothing exists at the path, so this block runs
        // only for an existing item.
        if (attributes != (FileAttributes)(-1))
        {
            var isDir = attributes.HasFlag(FileAttributes.Directory);
            // For reparse points the owner is not read and null is passed to the policy.
            var owner = attributes.HasFlag(FileAttributes.ReparsePoint)
                ? null
                : Owner(isDir ? new DirectoryInfo(dir) : new FileInfo(dir));
            // Hard links do not apply to the root, so a link count of 1 is passed.
            if (!isDir || !DataFolderPolicy.ShouldKeep(attributes, owner, 1))
            {
                // Preserve whatever it was for diagnostics
                if (isDir) Directory.Move(dir, quarantine);
                else File.Move(dir, quarantine);
                notes.Add($"Data folder {dir} was a link, a file or not owned by SYSTEM/Administrators (owner {owner?.Value ?? "-"}); moved to {quarantine}");
            }
        }

        var root = new DirectoryInfo(dir);
        if (!root.Exists) root.Create(DataFolderPolicy.DirectoryAcl());
        // Refresh discards cached attributes so the check below sees the folder as it now exists.
        root.Refresh();
        // Throwing here stops the service from starting on a folder it cannot trust.
        if (!DataFolderPolicy.ShouldKeep(root.Attributes, Owner(root), 1))
            throw new UnauthorizedAccessException($"Data folder {dir} is not owned by SYSTEM/Administrators");

        // Sweep depth-first: untrusted items move before ACLs are restored
        var kept = new List<FileSystemInfo>();
        Sweep(root, dir, quarantine, kept, notes);
        root.SetAccessControl(DataFolderPolicy.DirectoryAcl());
        foreach (var item in kept)
        {
            try
            {
                if (item is DirectoryInfo sub) sub.SetAccessControl(DataFolderPolicy.DirectoryAcl());
                else ((FileInfo)item).SetAccessControl(DataFolderPolicy.FileAcl());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed ACL reset on a kept item becomes a warning instead of aborting the
                // rest.
                notes.Add($"Cannot set permissions on {item.FullName}: {ex.Message}");
            }
        }
        return notes;
    }

    /// <summary>
    /// Recurses only into kept directories; a rejected directory is moved or deleted as a whole,
    /// together with its contents.
    /// </summary>
    private static void Sweep(DirectoryInfo folder, string root, string quarantine,
        List<FileSystemInfo> kept, List<string> notes)
    {
        foreach (var item in folder.EnumerateFileSystemInfos())
        {
            // Hard links are counted only for regular files; directories and reparse points are
            // given a count of 1.
            var links = item is FileInfo && !item.Attributes.HasFlag(FileAttributes.ReparsePoint) ? LinkCount(item.FullName) : 1;
            var owner = item.Attributes.HasFlag(FileAttributes.ReparsePoint) ? null : Owner(item);
            if (DataFolderPolicy.ShouldKeep(item.Attributes, owner, links))
            {
                kept.Add(item);
                if (item is DirectoryInfo sub) Sweep(sub, root, quarantine, kept, notes);
                continue;
            }
            // Keeps the relative path, so root\logs\a.txt goes to quarantine\logs\a.txt.
            var target = Path.Combine(quarantine, Path.GetRelativePath(root, item.FullName));
            try
            {
                // Creates the parent folders in the quarantine tree that the move needs.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (item is DirectoryInfo) Directory.Move(item.FullName, target);
                else File.Move(item.FullName, target);
                notes.Add($"Moved untrusted {item.FullName} (owner {owner?.Value ?? "-"}, links {links}, {item.Attributes}) to {target}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Impostors may hold handles open; never reset an untrusted ACL
                if (item is DirectoryInfo && !item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    Directory.Delete(item.FullName, recursive: true);
                else if (item is DirectoryInfo)
                    Directory.Delete(item.FullName);
                else
                    File.Delete(item.FullName);
                notes.Add($"Deleted untrusted {item.FullName} ({ex.Message})");
            }
        }
    }

    /// <summary>
    /// Returns null when the owner cannot be read or mapped to a SID.
    /// </summary>
    private static SecurityIdentifier? Owner(FileSystemInfo item)
    {
        try
        {
            FileSystemSecurity security = item is DirectoryInfo dir
                ? dir.GetAccessControl(AccessControlSections.Owner)
                : ((FileInfo)item).GetAccessControl(AccessControlSections.Owner);
            return security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IdentityNotMappedException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION info);

    /// <summary>
    /// Mirrors the native structure; NumberOfLinks is its only field read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint FileAttributes;
        public FILETIME CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    /// <summary>
    /// The share mode lets the open succeed even when other processes hold the file open for
    /// writing or deletion.
    /// </summary>
    internal static int LinkCount(string path)
    {
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
            // A failed query also returns int.MaxValue, so the item is treated as hard-linked.
            return GetFileInformationByHandle(handle, out var info) ? (int)info.NumberOfLinks : int.MaxValue;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return int.MaxValue; // Treated as a hard link: impostors may not enter
        }
    }
}
