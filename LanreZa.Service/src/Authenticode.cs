/*
 * Decides whether a downloaded update installer may be accepted. If the running service binary has
 * no signature, the check is skipped and the installer is accepted. Otherwise both the service and
 * the installer must pass WinVerifyTrust, and the installer's signing certificate must either
 * match a pinned thumbprint or carry exactly the same subject as the service's own signer.
 * CheckInstaller drives this order; SignerOf extracts a file's signing certificate and IsTrusted
 * marshals the WINTRUST structures, passing the caller's open handle along with the path.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace LanreZa.Service;

public static class Authenticode
{
    /// <summary>
    /// Compared case-insensitively against the installer signer's thumbprint; while the array is
    /// empty, only the subject comparison can accept a signed installer.
    /// </summary>
    public static readonly string[] PinnedThumbprints = [];

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0;
    /// <summary>
    /// Limits revocation and chain URL retrieval to the local cache, so verification does not fetch
    /// from the network.
    /// </summary>
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
    /// <summary>
    /// Passed as the window handle, this tells WinVerifyTrust there is no interactive user,
    /// matching WTD_UI_NONE.
    /// </summary>
    private const nint INVALID_HANDLE_VALUE = -1;
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public sealed record Result(bool Ok, string Message);

    public static Result CheckInstaller(string installerPath, SafeFileHandle installer, string servicePath)
    {
        // The share mode omits FileShare.Write, so no one can open the service binary for writing
        // while this handle is held during verification.
        using var svc = File.OpenHandle(servicePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, FileOptions.None);
        // Development (unsigned) builds accept unsigned downloads
        if (SignerOf(servicePath) is not { } expected)
            return new Result(true, "Service is not signed; skipping Authenticode check of the update installer");
        // The expected certificate is disposed when the block ends, on every return path below.
        using (expected)
        {
            // The service's own signature must verify before its subject is used as the reference
            // for the installer.
            if (!IsTrusted(servicePath, svc))
                return new Result(false, "Service Authenticode signature could not be verified; update installer not accepted");
            if (!IsTrusted(installerPath, installer))
                return new Result(false, "Update installer has no valid Authenticode signature");
            using var candidate = SignerOf(installerPath);
            if (candidate is null)
                return new Result(false, "Update installer signer certificate not found");
            // A pinned thumbprint accepts the installer whatever its subject is.
            if (PinnedThumbprints.Contains(candidate.Thumbprint, StringComparer.OrdinalIgnoreCase))
                return new Result(true, $"Update installer signed by pinned certificate {candidate.Thumbprint}");
            // Ordinal string equality on the full distinguished name, so every component such as
            // CN and O must match character for character.
            return candidate.Subject == expected.Subject
                ? new Result(true, $"Update installer signed by {candidate.Subject} ({candidate.Thumbprint})")
                : new Result(false, $"Update installer signed by {candidate.Subject}, expected {expected.Subject}");
        }
    }

    /// <summary>
    /// Returns null when the file carries no extractable signer certificate, for example an
    /// unsigned file, because the constructor then throws CryptographicException.
    /// </summary>
    private static X509Certificate2? SignerOf(string path)
    {
        try
        {
            using var raw = X509Certificate.CreateFromSignedFile(path);
            return new X509Certificate2(raw);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// True only when WinVerifyTrust returns 0; any nonzero status, including an untrusted root or
    /// a bad signature, counts as not trusted.
    /// </summary>
    private static bool IsTrusted(string path, SafeFileHandle handle)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = handle.DangerousGetHandle(),
        };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var added = false;
        try
        {
            // AddRef keeps the raw handle from being closed while WinVerifyTrust uses the copy
            // stored in the structure.
            handle.DangerousAddRef(ref added);
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
                dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,
            };
            var action = GenericVerifyV2;
            return WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string before the block itself
            // is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
            if (added) handle.DangerousRelease();
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// Field order must match the native WINTRUST_DATA layout, since cbStruct tells WinVerifyTrust
    /// which fields are present.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
}
