using System.Security.Cryptography;
using System.Text.Json;

namespace LanreZa.Core;

/// <summary>What the update server publishes for one version: the installer's address, size and SHA-256.</summary>
public sealed record UpdateManifest(string Version, string Url, long Size, string Sha256);

/// <summary>Version comparison and verification of the update server's signed reply.</summary>
public static class UpdateCheck
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOT9MoP8GMLMOW0KIzewZhP8WVt57\r\nx8ZzOo9mxxBsucKffqEQzsM9/MwHAQma0tezDZ5Niikt7ZeRxmwzJdByNg==\r\n-----END PUBLIC KEY-----";

    /// <summary>True only when both parse as versions and the candidate is greater.</summary>
    public static bool IsNewer(string? candidate, string? current) =>
        Version.TryParse(candidate, out var c) && Version.TryParse(current, out var v) && c > v;

    /// <summary>
    /// The manifest is the signed data part of "Manifest.Sig2". It is accepted only when the signature
    /// verifies, its Version equals the reply's, its Url is absolute http(s), Size is positive and Sha256
    /// is 64 hex digits; otherwise null.
    /// </summary>
    public static UpdateManifest? Verify(string? version, string? manifest, string? sig2, string? publicKeyPem = null)
    {
        if (manifest is null || sig2 is null) return null;
        var payload = SignedData.Verify($"{manifest}.{sig2}", publicKeyPem ?? PublicKeyPem);
        if (payload is null) return null;
        try
        {
            var m = JsonSerializer.Deserialize<UpdateManifest>(payload, JsonOpts.Options);
            return m is { Version: { } v, Url: { } url, Size: > 0, Sha256: { Length: 64 } sha }
                   && v == version
                   && Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                   && sha.All(Uri.IsHexDigit)
                ? m : null;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>When updates are checked and installed on their own.</summary>
public static class UpdatePolicy
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>Only with AutoUpdate on and a newer manifest, and not while that same version was tried
    /// less than a day ago.</summary>
    public static bool ShouldAutoInstall(bool autoUpdate, string current, UpdateManifest? latest,
        string? triedVersion, DateTime? triedUtc, DateTime nowUtc) =>
        autoUpdate && latest is not null && UpdateCheck.IsNewer(latest.Version, current)
        && !(triedVersion == latest.Version && triedUtc is { } t && nowUtc - t < TimeSpan.FromDays(1));
}

/// <summary>Checks on a downloaded installer against its manifest.</summary>
public static class UpdateDownload
{
    public static string RandomFileName() => $"LanreZa-Setup-{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8))}.exe";

    /// <summary>An unknown length passes; a known one must equal the manifest's size.</summary>
    public static bool ContentLengthOk(long? length, UpdateManifest m) => length is null || length == m.Size;

    /// <summary>Copies at most Size bytes; true only for exactly Size bytes with the manifest's SHA-256.</summary>
    public static async Task<bool> WriteAndVerifyAsync(Stream src, Stream dst, UpdateManifest m, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            if (total + n > m.Size) return false;
            total += n;
            hash.AppendData(buf, 0, n);
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
        }
        await dst.FlushAsync(ct);
        return total == m.Size && Matches(hash.GetHashAndReset(), m);
    }

    /// <summary>Hashes the stream from its start.</summary>
    public static bool HashMatches(Stream s, UpdateManifest m)
    {
        s.Position = 0;
        return Matches(SHA256.HashData(s), m);
    }

    private static bool Matches(byte[] hash, UpdateManifest m) =>
        string.Equals(Convert.ToHexString(hash), m.Sha256, StringComparison.OrdinalIgnoreCase);
}
