/*
 * Runs the GeoIP download job and the cloud block-list updater inside ServiceHarness, whose fake
 * HTTP server records each request and can throw a timeout. The GeoIP tests cover a download after
 * a failed try, a download too small to replace an older file, and blocking a disallowed country
 * on its first failure. The cloud test covers merging lists into Cloud blocks and keeping the
 * stored set when any list fails. Both classes share the DataDir collection, so xUnit runs them
 * one at a time against the shared AppPaths files.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using LanreZa.Core;
using LanreZa.Core.Ipc;
using LanreZa.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanreZa.Tests;

[Collection("DataDir")]
public class GeoIpJobTests
{
    /// <summary>A DB-IP style country CSV with the given number of /24 ranges, gzipped.</summary>
    private static byte[] GzCsv(int ranges)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < ranges; i++)
            sb.Append($"{1 + i / 65536}.{i / 256 % 256}.{i % 256}.0,{1 + i / 65536}.{i / 256 % 256}.{i % 256}.255,CN\n");
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(Encoding.ASCII.GetBytes(sb.ToString()));
        return ms.ToArray();
    }

    private static async Task<(ServiceHarness, List<string>)> Downloading(byte[] gz, int timeouts = 0)
    {
        var urls = new List<string>();
        var h = new ServiceHarness(server: r =>
        {
            lock (urls) urls.Add(r.RequestUri!.ToString());
            // Requests numbered up to timeouts throw a timeout; later ones get the archive.
            if (urls.Count <= timeouts) throw FakeServer.Timeout();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(gz) };
        });
        var s = h.Store.LoadSettings();
        s.GeoIpEnabled = true;
        h.Store.SaveSettings(s);
        return (h, urls);
    }

    [Fact]
    public async Task MissingFileIsDownloadedUnpackedAndLoaded()
    {
        var (h, urls) = await Downloading(GzCsv(100_000), timeouts: 1);
        await using var _ = h;
        await h.Geo.StartAsync(default);
        // the first try times out; the service lives on and tries again when triggered
        Assert.True(await ServiceHarness.Until(() => { lock (urls) return urls.Count == 1; }));
        await Task.Delay(300);
        h.Geo.Trigger();
        Assert.True(await ServiceHarness.Until(() => h.Geo.Ranges == 100_000, 30));
        var url = $"https://download.db-ip.com/free/dbip-country-lite-{DateTime.UtcNow:yyyy-MM}.csv.gz";
        // Both tries asked for the same URL, built from the current UTC month.
        Assert.Equal([url, url], urls);
        Assert.True(File.Exists(AppPaths.GeoIpCsv));
        Assert.False(File.Exists(AppPaths.GeoIpCsv + ".tmp"));
        Assert.Equal("CN", h.Geo.Lookup(IPAddress.Parse("1.0.5.9")));
        await h.Geo.StopAsync(default);
    }

    [Fact]
    public async Task TooSmallDownloadIsRejectedAndTheOldFileKept()
    {
        var (h, urls) = await Downloading(GzCsv(500));
        await using var _ = h;
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.GeoIpCsv)!);
        File.WriteAllText(AppPaths.GeoIpCsv, "9.9.9.0,9.9.9.255,US\n");
        // The existing file is dated 40 days back. The test then waits for the job to request a
        // download.
        File.SetLastWriteTimeUtc(AppPaths.GeoIpCsv, DateTime.UtcNow.AddDays(-40));
        await h.Geo.StartAsync(default);
        Assert.True(await ServiceHarness.Until(() => urls.Count > 0));
        await Task.Delay(1000);
        await h.Geo.StopAsync(default);
        // The 500-range download was refused: the single range from the old file is still loaded
        // and the file is unchanged.
        Assert.Equal((1, "US"), (h.Geo.Ranges, h.Geo.Lookup(IPAddress.Parse("9.9.9.9"))));
        Assert.Equal("9.9.9.0,9.9.9.255,US\n", File.ReadAllText(AppPaths.GeoIpCsv));
    }

    [Fact]
    public async Task DisallowedCountryIsBlockedOnItsFirstFailure()
    {
        await using var h = new ServiceHarness();
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.GeoIpCsv)!);
        File.WriteAllText(AppPaths.GeoIpCsv, "203.0.113.0,203.0.113.127,CN\n203.0.113.128,203.0.113.191,CZ\n");
        await h.Geo.StartAsync(default);
        await h.Start();
        Assert.True(await ServiceHarness.Until(() => h.Geo.Ranges == 2));
        // A list holding only "x" is refused with GeoNoCountries, while "cz" in lower case is
        // accepted.
        Assert.Equal("GeoNoCountries", Assert.Throws<GuardException>(() => h.Protect(s => { s.GeoIpEnabled = true; s.AllowedCountries = ["x"]; })).Code);
        h.Protect(s => { s.GeoIpEnabled = true; s.AllowedCountries = ["cz"]; });

        h.Write4625("203.0.113.9", 0);
        h.Write4625("203.0.113.130", 0);
        // Of the three failing addresses only .9, in the CN range, gets blocked: .130 is in the
        // allowed CZ range and .200 has no country.
        h.Write4625("203.0.113.200", 0);
        Assert.True(await ServiceHarness.Until(() => h.Store.CountAttemptsSince(DateTime.UtcNow.AddHours(-1)) == 3));
        await Task.Delay(200);
        var blocks = h.Store.GetActiveBlocks(DateTime.UtcNow);
        var geo = Assert.Single(blocks);
        // The GeoIP block records its country and has no end time.
        Assert.Equal(("203.0.113.9", BlockSource.GeoIP, "CN", (DateTime?)null), (geo.Ip, geo.Source, geo.Country, geo.UnblockUtc));

        h.Protect(s => s.GeoIpEnabled = false);
        // Turning GeoIP off removes its blocks at once.
        Assert.Empty(h.Store.GetActiveBlocks(DateTime.UtcNow));
        await h.Geo.StopAsync(default);
    }
}

[Collection("DataDir")]
public class CloudJobTests
{
    [Fact]
    public async Task RefreshReplacesCloudBlocksAndAFailedListKeepsThem()
    {
        var lists = new Dictionary<string, string>
        {
            ["https://a.example/list"] = "# feed\n198.51.100.7\n198.51.100.0/28\n10.0.0.1\n",
            ["https://b.example/list"] = "192.0.2.44\n198.51.100.7\n",
        };
        var asked = new List<string>();
        await using var h = new ServiceHarness(server: r =>
        {
            lock (asked) asked.Add(r.RequestUri!.Host);
            if (r.RequestUri.Host == "slow.example") throw FakeServer.Timeout();
            return lists.TryGetValue(r.RequestUri.ToString(), out var text)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text) }
                : new HttpResponseMessage(HttpStatusCode.InternalServerError);
        });
        await h.Start();
        // A Cloud block that no list contains; the first refresh removes it, as the expected set
        // shows.
        h.Store.AddBlock(new BlockEntry("192.0.2.250", BlockSource.Cloud, null, DateTime.UtcNow), DateTime.UtcNow);
        var cloud = new CloudUpdater(h.Engine, h.License, h.Store, h.Http, NullLogger<CloudUpdater>.Instance);
        await cloud.StartAsync(default);
        Assert.Equal("InvalidUrl", Assert.Throws<GuardException>(() => h.Protect(s => { s.CloudEnabled = true; s.CloudUrls = ["http://a.example/list"]; })).Code);
        h.Protect(s => { s.CloudEnabled = true; s.CloudUrls = ["https://a.example/list", "https://b.example/list"]; });

        string[] Cloud() => [.. h.Store.GetActiveBlocks(DateTime.UtcNow).Where(b => b.Source == BlockSource.Cloud).Select(b => b.Ip).Order()];
        string[] expected = ["192.0.2.44", "198.51.100.0/28", "198.51.100.7"];
        Assert.True(await ServiceHarness.Until(() => Cloud().SequenceEqual(expected), 30));

        // a new URL list triggers a fetch; its failing list leaves the stored set whole
        lists["https://a.example/list"] = "203.0.113.1\n";
        h.Protect(s => s.CloudUrls = ["https://a.example/list", "https://c.example/missing"]);
        Assert.True(await ServiceHarness.Until(() => { lock (asked) return asked.Contains("c.example"); }));
        await Task.Delay(300);
        // Even the new content of a.example is not applied: one failed list keeps the whole old
        // set.
        Assert.Equal(expected, Cloud());

        // a list whose server times out also leaves the set whole, and later refreshes still run
        h.Protect(s => s.CloudUrls = ["https://slow.example/list"]);
        Assert.True(await ServiceHarness.Until(() => { lock (asked) return asked.Contains("slow.example"); }));
        await Task.Delay(300);
        Assert.Equal(expected, Cloud());
        h.Protect(s => s.CloudUrls = ["https://a.example/list"]);
        // After the slow list is dropped, a refresh still runs and the set becomes a.example's
        // single address.
        Assert.True(await ServiceHarness.Until(() => Cloud().SequenceEqual(["203.0.113.1"])));

        h.Protect(s => s.CloudEnabled = false);
        // Turning cloud lists off removes every Cloud block.
        Assert.Empty(Cloud());
        await cloud.StopAsync(default);
    }
}
