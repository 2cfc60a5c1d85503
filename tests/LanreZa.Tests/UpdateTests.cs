/*
 * These tests cover the update path's building blocks. StreamLimits and LimitedStream cap how many
 * bytes are read. UpdateCheck compares versions and accepts only a validly signed, well-formed
 * manifest. UpdatePolicy decides whether to auto-install, and UpdateDownload checks the
 * installer's size and SHA-256 against the manifest.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanreZa.Core;

namespace LanreZa.Tests;

public class StreamLimitsTests
{
    private static MemoryStream Bytes(int n) => new(new byte[n]);

    [Fact]
    public async Task ReadAndCopyStopPastTheLimit()
    {
        // The 3-byte UTF-8 BOM plus "héllo" (é takes 2 bytes) makes exactly 9 bytes, which fits
        // the limit of 9. The BOM is dropped from the result.
        Assert.Equal("héllo", await StreamLimits.ReadStringAsync(new MemoryStream([.. Encoding.UTF8.Preamble, .. "héllo"u8]), 9, default));
        // 11 bytes against a limit of 10 throws, while exactly 10 bytes copies in full.
        await Assert.ThrowsAsync<InvalidDataException>(() => StreamLimits.ReadStringAsync(Bytes(11), 10, default));
        var dst = new MemoryStream();
        await StreamLimits.CopyAsync(Bytes(10), dst, 10, default);
        Assert.Equal(10, dst.Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => StreamLimits.CopyAsync(Bytes(11), new MemoryStream(), 10, default));
    }

    [Fact]
    public async Task LimitedStreamThrowsOnceMoreWasRead()
    {
        var buf = new byte[8];
        var s = new LimitedStream(Bytes(12), 10);
        // Reading 8 of the 12 bytes stays within 10. The next read goes past the limit and throws.
        // Exactly 10 bytes reads to the end without an exception.
        Assert.Equal(8, s.Read(buf, 0, 8));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await s.ReadAsync(buf));
        var exact = new LimitedStream(Bytes(10), 10);
        await exact.CopyToAsync(Stream.Null);
        Assert.Equal(10, exact.Position);
    }
}

public class UpdateRulesTests
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 hash in hex.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// Splits "payload.signature" into the two parts that Verify takes separately.
    /// </summary>
    private static (string Manifest, string Sig) Signed(object manifest)
    {
        var signed = TestKeys.Sign(JsonSerializer.Serialize(manifest, JsonOpts.Options));
        var dot = signed.IndexOf('.');
        return (signed[..dot], signed[(dot + 1)..]);
    }

    [Fact]
    public void IsNewerComparesVersions()
    {
        // 1.10.0 beats 1.9.3, so parts compare as numbers, not text. Unparseable versions and a
        // null second argument give false.
        Assert.True(UpdateCheck.IsNewer("1.10.0", "1.9.3"));
        Assert.False(UpdateCheck.IsNewer("1.9.3", "1.9.3"));
        Assert.False(UpdateCheck.IsNewer("1.0.0", "2.0.0"));
        Assert.False(UpdateCheck.IsNewer("garbage", "1.0.0"));
        Assert.False(UpdateCheck.IsNewer("2.0.0", null));
    }

    [Fact]
    public void VerifyAcceptsOnlyAWellFormedSignedManifestOfTheRepliedVersion()
    {
        var (m, sig) = Signed(new UpdateManifest("2.0.0", "https://u.example/s.exe", 10, Sha));
        Assert.Equal(new UpdateManifest("2.0.0", "https://u.example/s.exe", 10, Sha), UpdateCheck.Verify("2.0.0", m, sig, TestKeys.Pem));
        // These reject a version that differs from the reply, the default key that is not the test
        // key, a changed signature tail and a missing signature.
        Assert.Null(UpdateCheck.Verify("2.0.1", m, sig, TestKeys.Pem));
        Assert.Null(UpdateCheck.Verify("2.0.0", m, sig));
        Assert.Null(UpdateCheck.Verify("2.0.0", m, sig[..^2] + "AA", TestKeys.Pem));
        Assert.Null(UpdateCheck.Verify("2.0.0", m, null, TestKeys.Pem));
        // Each manifest is validly signed but has one bad field: a non-https scheme, a relative
        // URL, size 0, non-hex characters or a too-short hash.
        foreach (var bad in new[]
                 {
                     new UpdateManifest("2.0.0", "ftp://u.example/s.exe", 10, Sha),
                     new UpdateManifest("2.0.0", "/s.exe", 10, Sha),
                     new UpdateManifest("2.0.0", "https://u.example/s.exe", 0, Sha),
                     new UpdateManifest("2.0.0", "https://u.example/s.exe", 10, new string('g', 64)),
                     new UpdateManifest("2.0.0", "https://u.example/s.exe", 10, "abc"),
                 })
        {
            var (bm, bs) = Signed(bad);
            Assert.Null(UpdateCheck.Verify("2.0.0", bm, bs, TestKeys.Pem));
        }
        // Valid JSON and a valid signature, but the payload is a string rather than a manifest
        // object.
        var (nm, ns) = Signed("not a manifest");
        Assert.Null(UpdateCheck.Verify("2.0.0", nm, ns, TestKeys.Pem));
    }

    [Fact]
    public void AutoInstallOnlyWhenOnNewerAndNotTriedToday()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var m = new UpdateManifest("2.0.0", "https://u.example/s.exe", 10, Sha);
        Assert.True(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", m, null, null, now));
        Assert.False(UpdatePolicy.ShouldAutoInstall(false, "1.0.0", m, null, null, now));
        Assert.False(UpdatePolicy.ShouldAutoInstall(true, "2.0.0", m, null, null, now));
        Assert.False(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", null, null, null, now));
        // The same version tried 23 hours ago is held back, but 25 hours ago is allowed. An
        // attempt at a different version an hour ago does not hold it back.
        Assert.False(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", m, "2.0.0", now.AddHours(-23), now));
        Assert.True(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", m, "2.0.0", now.AddHours(-25), now));
        Assert.True(UpdatePolicy.ShouldAutoInstall(true, "1.0.0", m, "1.5.0", now.AddHours(-1), now));
    }

    [Fact]
    public async Task DownloadMustMatchSizeAndHash()
    {
        var data = RandomNumberGenerator.GetBytes(1000);
        var m = new UpdateManifest("2.0.0", "https://u.example/s.exe", data.Length, Convert.ToHexStringLower(SHA256.HashData(data)));
        var dst = new MemoryStream();
        Assert.True(await UpdateDownload.WriteAndVerifyAsync(new MemoryStream(data), dst, m, default));
        Assert.True(UpdateDownload.HashMatches(dst, m));
        // 999 bytes is too short. For 1001 bytes, writing stops at the manifest size, so no more
        // than 1000 bytes land in the target.
        Assert.False(await UpdateDownload.WriteAndVerifyAsync(new MemoryStream(data[..999]), new MemoryStream(), m, default));
        var longer = new MemoryStream();
        Assert.False(await UpdateDownload.WriteAndVerifyAsync(new MemoryStream([.. data, 0]), longer, m, default));
        Assert.True(longer.Length <= data.Length);
        // Flipping one bit keeps the size the same but breaks the hash.
        data[5] ^= 1;
        Assert.False(await UpdateDownload.WriteAndVerifyAsync(new MemoryStream(data), new MemoryStream(), m, default));
        Assert.False(UpdateDownload.HashMatches(new MemoryStream(data), m));

        // An unknown Content-Length is accepted, and a known one must not be larger than the
        // manifest size.
        Assert.True(UpdateDownload.ContentLengthOk(null, m));
        Assert.True(UpdateDownload.ContentLengthOk(1000, m));
        Assert.False(UpdateDownload.ContentLengthOk(1001, m));
        Assert.Matches(@"^LanreZa-Setup-[0-9a-f]+\.exe$", UpdateDownload.RandomFileName());
    }
}
