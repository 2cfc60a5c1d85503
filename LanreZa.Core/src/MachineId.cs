using System.Text;
using System.Security.Cryptography;

namespace LanreZa.Core;

/// <summary>Stable PC identifier: first 32 hex chars of SHA-256 over the normalized MachineGuid plus a
/// fixed domain tag.</summary>
public static class MachineId
{
    /// <summary>
    /// Trim and lower-casing make differently formatted GUIDs map to the same 32-char id.
    /// </summary>
    public static string From(string machineGuid) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid.Trim().ToLowerInvariant() + ":LanreZa")))[..32];
}
