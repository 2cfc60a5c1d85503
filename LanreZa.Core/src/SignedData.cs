/*
 * Returns the envelope's data bytes only when its signature verifies under the given key, else
 * null.
 */
using System.Buffers.Text;
using System.Text;
using System.Security.Cryptography;

namespace LanreZa.Core;

/// <summary>ECDSA P-256 signed-data envelope: "b64url(data).b64url(raw r||s)".</summary>
public static class SignedData
{
    public static byte[]? Verify(string signed, string publicKeyPem)
    {
        if (string.IsNullOrEmpty(signed)) return null;
        var dot = signed.IndexOf('.');
        // Exactly one dot is required, with non-empty data before it.
        if (dot <= 0 || dot != signed.LastIndexOf('.')) return null;
        try
        {
            var b64 = signed[..dot];
            var sig = Base64Url.DecodeFromChars(signed.AsSpan(dot + 1));
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem.AsSpan());
            // The signature covers the base64url data text as ASCII, not the decoded bytes, which
            // are decoded only after verification.
            return ecdsa.VerifyData(
                Encoding.ASCII.GetBytes(b64), sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? Base64Url.DecodeFromChars(b64.AsSpan()) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return null; }
    }
}
