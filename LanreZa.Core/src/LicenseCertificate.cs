/*
 * Turns a signed certificate string into a license payload. SignedData checks the signature and
 * returns the decoded bytes, which are parsed as JSON. The payload is kept only if its version is
 * 1 and its key and machine are non-empty, and its timestamps are then brought to UTC. A bad
 * signature, malformed JSON or a failed check all give null.
 */
using System.Buffers.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace LanreZa.Core;

/// <summary>Verifies the server's ECDSA P-256 signature over a license certificate.</summary>
public static class LicenseCertificate
{
    /// <summary>
    /// Used whenever the caller passes null for publicKeyPem, so tests can supply their own key
    /// pair.
    /// </summary>
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpe0zCeTJZmMtOAnu1732WLGF78mM\r\nQFaGHdOBntuwjlwI0mbWB0/Oooo2wAybnJ1jFoW2ZXgQodGqsU83KiXErQ==\r\n-----END PUBLIC KEY-----";

    public static LicensePayload? Verify(string cert, string? publicKeyPem = null)
    {
        var payloadBytes = SignedData.Verify(cert, publicKeyPem ?? PublicKeyPem);
        if (payloadBytes is null) return null;
        try
        {
            var p = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOpts.Options);
            return p is { V: 1, Key.Length: > 0, Machine.Length: > 0 } ? Normalize(p) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Brings every timestamp of the payload to UTC.</summary>
    private static LicensePayload Normalize(LicensePayload p) => p with
    {
        ExpiresAt = p.ExpiresAt?.ToUniversalTime(),
        IssuedAt = p.IssuedAt.ToUniversalTime(),
        ValidUntil = p.ValidUntil.ToUniversalTime(),
    };
}
