/*
 * These end-to-end tests run on a started ServiceHarness. Each one feeds failures in, as MySQL log
 * lines or Security 4625 event files, then polls the store for recorded attempts and active
 * blocks. The Block helper returns the active block for one IP, or null.
 */
using System.Net;
using LanreZa.Core;
using LanreZa.Core.Ipc;
using LanreZa.Service;

namespace LanreZa.Tests;

/// <summary>
/// Joins the non-parallel collection, since every harness rewrites process-wide paths.
/// </summary>
[Collection("DataDir")]
public class ServiceJobTests
{
    private static BlockEntry? Block(ServiceHarness h, string ip) =>
        h.Store.GetActiveBlocks(DateTime.UtcNow).FirstOrDefault(b => b.Ip == ip);

    [Fact]
    public async Task LogFileFailuresBlockAtTheLimitButNeverAWhitelistedAddress()
    {
        await using var h = await new ServiceHarness().Start();
        var log = Path.Combine(h.Dir, "mysql", "mysql.err");
        h.Protect(s =>
        {
            s.For(Protocol.MySql).LogPath = log;
            s.For(Protocol.MySql).MaxAttempts = 3;
            s.Whitelist.Add("203.0.113.77");
        });
        // Waits so the engine can take up the saved settings before the log file appears.
        await Task.Delay(300);
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // Each address fails three times, which is the limit of 3. The .20 address is blocked,
        // while the whitelisted .77 is neither blocked nor recorded as an attempt.
        var lines = new[] { "203.0.113.77", "203.0.113.77", "203.0.113.77", "203.0.113.20", "203.0.113.20", "203.0.113.20" }
            .Select(ip => $"2026-01-01T00:00:00Z 9 [Warning] Access denied for user 'root'@'{ip}' (using password: YES)");
        File.WriteAllLines(log, lines);

        Assert.True(await ServiceHarness.Until(() => Block(h, "203.0.113.20") is not null));
        var b = Block(h, "203.0.113.20")!;
        Assert.Equal((BlockSource.Local, (Protocol?)Protocol.MySql), (b.Source, b.Protocol));
        Assert.Null(Block(h, "203.0.113.77"));
        Assert.Empty(h.Store.GetAttempts("203.0.113.77", 10));
        Assert.True(h.Files.IsAvailable(Protocol.MySql));
    }

    [Fact]
    public async Task RdpEventsInTheEventLogAreCountedAndBlocked()
    {
        await using var h = new ServiceHarness();
        // a channel that cannot be watched (here a file where its folder belongs) leaves its protocol unavailable
        Directory.CreateDirectory(h.EventLog);
        // A file sits where the channel's folder should be, so that channel cannot be watched.
        File.WriteAllText(Path.Combine(h.EventLog, "OpenSSH_Operational"), "");
        await h.Start();
        Assert.Equal(ProtocolState.Unavailable, h.Engine.GetStatus().Protocols[Protocol.OpenSsh]);
        h.Protect();
        // The first event has logon type 2 and the other four type 10. Only four attempts are
        // counted, so the type-2 event is ignored. The fifth type-10 event then brings the block.
        h.Write4625("203.0.113.30", 0, logonType: "2");
        for (var i = 1; i < 5; i++) h.Write4625("203.0.113.30", i);
        await Task.Delay(1500);
        Assert.Equal(4, h.Store.GetAttempts("203.0.113.30", 10).Count);
        Assert.Null(Block(h, "203.0.113.30"));
        h.Write4625("203.0.113.30", 5);
        Assert.True(await ServiceHarness.Until(() => Block(h, "203.0.113.30") is not null));
        Assert.Equal((Protocol?)Protocol.Rdp, Block(h, "203.0.113.30")!.Protocol);
    }

    [Fact]
    public async Task ExpiredTrialRecordsAttemptsButBlocksNothing()
    {
        await using var h = await new ServiceHarness(trialExpired: true).Start();
        Assert.Equal(LicenseKind.TrialExpired, h.License.State.Kind);
        h.Protect();
        for (var i = 0; i < 8; i++) h.Write4625("203.0.113.40", i);
        // All eight attempts are still stored, but the expired trial leaves the active block list
        // empty.
        Assert.True(await ServiceHarness.Until(() => h.Store.GetAttempts("203.0.113.40", 10).Count == 8));
        await Task.Delay(300);
        Assert.Empty(h.Store.GetActiveBlocks(DateTime.UtcNow));
    }

    [Fact]
    public async Task DevSeedFillsBlocksAndAttempts()
    {
        await using var h = new ServiceHarness();
        // Seeds straight into the store without starting the engine. The counts below are the
        // exact amounts the seed produces.
        DevSeed.Run(h.Store);
        var counts = h.Store.Counts(DateTime.UtcNow);
        Assert.True(counts[BlockSource.Local] > 30);
        Assert.Equal(12, counts[BlockSource.GeoIP]);
        Assert.Equal(25, counts[BlockSource.Cloud]);
        Assert.Equal(200, h.Store.CountAttemptsSince(DateTime.UtcNow.AddDays(-2)));
    }
}
