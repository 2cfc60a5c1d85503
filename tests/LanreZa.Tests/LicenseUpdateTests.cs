/*
 * Tests of the service's license and update jobs through ServiceHarness, whose server callback
 * answers outgoing HTTP requests, so each test controls the replies and can record the calls. The
 * DataDir collection runs these classes one at a time with the other classes in it, as each
 * harness works on the data store. License tests check the trial and activation state kept in the
 * store; update tests sign manifests with ECDSA P-256 to check that only a correctly signed reply
 * for a matching version is reported as available.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanreZa.Core;
using LanreZa.Core.Ipc;
using LanreZa.Service;

namespace LanreZa.Tests;

[Collection("DataDir")]
public class LicenseJobTests
{
    /// <summary>
    /// Wraps an anonymous object as a 200 reply with a JSON body.
    /// </summary>
    private static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };

    [Fact]
    public async Task TrialRunsThirtyDaysFromTheStoredInstallDate()
    {
        await using var h = new ServiceHarness();
        // A fresh harness starts in the trial with 30 days left and blocking allowed.
        Assert.Equal((LicenseKind.Trial, (int?)30, true), (h.License.State.Kind, h.License.State.TrialDaysLeft, h.License.State.CanBlock));
        // Moving the stored install date 31 days back and calling Initialize again rereads the
        // store, so the state turns to TrialExpired.
        h.Store.SetValue("install_utc", DateTime.UtcNow.AddDays(-31).ToString("O"));
        h.License.Initialize();
        Assert.Equal((LicenseKind.TrialExpired, false), (h.License.State.Kind, h.License.State.CanBlock));
        Assert.Equal(LicenseKind.TrialExpired, h.License.Dto().Kind);
    }

    [Fact]
    public async Task RefusedActivationReachesTheCallerAndStoresNothing()
    {
        var calls = new List<string>();
        await using var h = new ServiceHarness(server: r =>
        {
            calls.Add(r.RequestUri!.AbsolutePath);
            return Json(new { ok = false, error = "invalid_key" });
        });
        // A refused key reaches the caller as GuardException with the mapped code, after exactly
        // one call to the activate endpoint, and neither key nor certificate is stored.
        var refused = await Assert.ThrowsAsync<GuardException>(() => h.License.ActivateAsync("ABCD-EFGH"));
        Assert.Equal("LicenseInvalidKey", refused.Code);
        Assert.Equal(["/api/license/activate"], calls);
        Assert.Null(h.Store.GetValue("license_key"));
        Assert.Null(h.Store.GetValue("license_cert"));
        Assert.Equal(LicenseKind.Trial, h.License.State.Kind);

        // A blank key is refused with the same code without another request, as the call list
        // still holds one entry.
        Assert.Equal("LicenseInvalidKey", (await Assert.ThrowsAsync<GuardException>(() => h.License.ActivateAsync("  "))).Code);
        Assert.Single(calls);
    }

    [Fact]
    public async Task UnreachableServerKeepsTheStoredKeyAndDeactivateClearsAll()
    {
        await using var h = new ServiceHarness();
        h.Store.SetValue("license_key", "OLD-KEY");
        h.Store.SetValue("license_error", "LicenseSuspended");
        // With no server callback the request fails as LicenseNetwork, and the previous key stays
        // since only a key rejection clears it.
        Assert.Equal("LicenseNetwork", (await Assert.ThrowsAsync<GuardException>(() => h.License.ActivateAsync("NEW-KEY"))).Code);
        Assert.Equal("OLD-KEY", h.License.Dto().Key);

        h.Store.SetValue("license_cert", "x.y");
        // Deactivate removes the key, the certificate and the last error, returning the state to
        // Trial.
        var dto = await h.License.DeactivateAsync();
        Assert.Equal((null, null, LicenseKind.Trial), (dto.Key, dto.LastError, dto.Kind));
        Assert.Null(h.Store.GetValue("license_cert"));
    }
}

[Collection("DataDir")]
public class UpdateJobTests
{
    /// <summary>
    /// One major version above the running one, so it compares as newer.
    /// </summary>
    private static readonly string Newer = new Version(Version.Parse(UpdateService.Current).Major + 1, 0, 0).ToString();

    /// <summary>An update reply signed with the stand-in server's key (or another one).</summary>
    private static object Reply(string replyVersion, string manifestVersion, bool serverKey = true)
    {
        // With serverKey false the key is freshly generated, so its signature does not verify
        // against the key the service checks with.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (serverKey) key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.pem")));
        // The manifest is base64url JSON, and the signature covers its ASCII text in the
        // fixed-length r||s form.
        var data = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new UpdateManifest(manifestVersion, "http://127.0.0.1/setup.exe", 10, new string('a', 64)), JsonOpts.Options));
        var sig = key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The reply version and the manifest version are set separately so that a mismatch between
        // them can be tested.
        return new { ok = true, version = replyVersion, manifest = data, sig2 = Base64Url.EncodeToString(sig) };
    }

    private static async Task<UpdateDto> Check(object? reply)
    {
        await using var h = new ServiceHarness(server: r =>
        {
            Assert.Equal("/api/update/check", r.RequestUri!.AbsolutePath);
            // A null reply makes the request throw, as when the server cannot be reached.
            return reply is null ? throw new HttpRequestException("down")
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(reply) };
        });
        return await h.Updates.CheckNowAsync();
    }

    [Fact]
    public async Task CheckUpdateReportsAvailableUpToDateOrTheError()
    {
        var available = await Check(Reply(Newer, Newer));
        Assert.Equal((UpdateState.Available, Newer, null), (available.State, available.Latest, available.Error));
        Assert.NotNull(available.CheckedUtc);
        var same = await Check(Reply(UpdateService.Current, UpdateService.Current));
        Assert.Equal((UpdateState.UpToDate, null), (same.State, same.Error));
        // A signature from another key, a manifest version differing from the reply's and an
        // ok=false reply all give UpdateBadResponse; a failed request gives UpdateNetwork and
        // leaves the state Unknown with no latest version.
        Assert.Equal("UpdateBadResponse", (await Check(Reply(Newer, Newer, serverKey: false))).Error);
        Assert.Equal("UpdateBadResponse", (await Check(Reply(Newer, "99.0.0"))).Error);
        Assert.Equal("UpdateBadResponse", (await Check(new { ok = false })).Error);
        var down = await Check(null);
        Assert.Equal((UpdateState.Unknown, null, "UpdateNetwork"), (down.State, down.Latest, down.Error));
    }

    [Fact]
    public async Task InstallInDevModeIsNotAvailable()
    {
        // The server callback throws, so the test would also fail if installing made any request.
        await using var h = new ServiceHarness(server: _ => throw new InvalidOperationException("no call expected"));
        Assert.Equal("UpdateNotAvailable", (await Assert.ThrowsAsync<GuardException>(() => h.Updates.InstallNowAsync())).Code);
    }
}
