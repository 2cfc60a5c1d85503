/*
 * Builds and checks Windows access rules for a data folder, trusting only LocalSystem and built-in
 * Administrators. The two builders produce protected ACLs that grant full control to that pair
 * alone. The checks use the same pair: one decides whether an existing rule set gives write access
 * to any other SID, and the other filters files by attributes, owner and hard-link count.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace LanreZa.Core;

/// <summary>Access policy for the data folder: SYSTEM + BUILTIN\Administrators keep FullControl;
/// no other SID (TrustedInstaller aside) has write.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DataFolderPolicy
{
    private static readonly SecurityIdentifier System =
        new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Admins =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// Any one of these bits in an allow rule counts as write, so FullControl or Modify grants are
    /// caught as well.
    /// </summary>
    private const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// A null owner, for example one that could not be read, is never trusted.
    /// </summary>
    public static bool IsTrustedOwner(SecurityIdentifier? sid)
        => sid is not null && (sid == System || sid == Admins);

    /// <summary>File filter: not a reparse point, owner in the trusted set, not multiply linked.</summary>
    public static bool ShouldKeep(FileAttributes attributes, SecurityIdentifier? owner,
        int linkCount)
        => !attributes.HasFlag(FileAttributes.ReparsePoint)
            && IsTrustedOwner(owner)
            && linkCount <= 1;

    public static DirectorySecurity DirectoryAcl()
    {
        var acl = new DirectorySecurity();
        // Dropping inherited entries keeps grants from parent folders off the data folder.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Container and object inheritance pass the same two grants to subfolders and files
        // created inside.
        foreach (var sid in new[] { System, Admins })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // Administrators as owner passes the owner check that the file filter applies.
        acl.SetOwner(Admins);
        return acl;
    }

    public static FileSecurity FileAcl()
    {
        var acl = new FileSecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { System, Admins })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                AccessControlType.Allow));
        return acl;
    }

    /// <summary>
    /// Inherit-only rules are skipped because they do not apply to the folder itself. A Users allow
    /// rule with AppendData returns true; a Users rule with only ReadAndExecute does not.
    /// </summary>
    public static bool HasUntrustedWrite(AuthorizationRuleCollection rules)
        => rules.OfType<FileSystemAccessRule>().Any(r =>
            r.AccessControlType == AccessControlType.Allow
            && !r.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)
            && (r.FileSystemRights & WriteRights) != 0
            && r.IdentityReference is SecurityIdentifier sid
            && sid != System && sid != Admins
            && sid != TrustedInstaller);
}
