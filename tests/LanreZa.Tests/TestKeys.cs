/*
 * Makes a P-256 key for each process and publishes its public half as PEM, so tests can verify
 * what Sign produces. Sign turns the JSON into base64url and signs the ASCII bytes of that text
 * with SHA-256. It returns "payload.signature", with the signature as fixed-size r‖s in base64url.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace LanreZa.Tests;

/// <summary>A throwaway P-256 key that signs in the SignedData envelope.</summary>
public static class TestKeys
{
    /// <summary>
    /// A new key is made each run, so signatures never carry over between test runs.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();

    public static string Sign(string json)
    {
        var b64 = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
        var sig = Key.SignData(Encoding.ASCII.GetBytes(b64), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return b64 + "." + Base64Url.EncodeToString(sig);
    }
}
