/*
 * Checks BlockStore against a fresh SQLite file per test, at a fixed clock so every expiry is
 * exact. The tests cover one active block per address and source, replacing a source's list, paged
 * search and counts, pruning and trimming attempts, and round trips of settings and key-value
 * pairs.
 */
using System.Net;
using LanreZa.Core;

namespace LanreZa.Tests;

public sealed class BlockStoreTests : IDisposable
{
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _dir = Directory.CreateTempSubdirectory("lanreza-store-").FullName;
    private readonly BlockStore _store;

    public BlockStoreTests() => _store = new BlockStore(Path.Combine(_dir, "t.db"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make deleting the
        // folder fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private static BlockEntry B(string ip, BlockSource s = BlockSource.Local, Protocol? p = Protocol.Rdp,
        DateTime? at = null, DateTime? until = null) => new(ip, s, p, at ?? Now, until);

    [Fact]
    public void ActiveBlockIsKeptExpiredOneReplaced()
    {
        Assert.True(_store.AddBlock(B("1.1.1.1", until: Now.AddHours(1)), Now));
        // Refused because the Local block above is still active at Now, even with another
        // protocol. GeoIP then succeeds as a different source. At Now+2h the first block has
        // expired, so the Ftp entry replaces it.
        Assert.False(_store.AddBlock(B("1.1.1.1", p: Protocol.Ftp), Now));
        Assert.True(_store.AddBlock(B("1.1.1.1", BlockSource.GeoIP), Now));
        Assert.True(_store.AddBlock(B("1.1.1.1", p: Protocol.Ftp), Now.AddHours(2)));
        var local = _store.GetBlocksFor("1.1.1.1").Single(b => b.Source == BlockSource.Local);
        Assert.Equal((Protocol?)Protocol.Ftp, local.Protocol);
        Assert.Equal(DateTimeKind.Utc, local.BlockedUtc.Kind);
        // Two rows go: the replaced Local one and the GeoIP one.
        Assert.Equal(2, _store.RemoveBlock("1.1.1.1"));
    }

    [Fact]
    public void ReplaceSourceKeepsStoredRowsRemovesMissingAddsNew()
    {
        _store.AddBlock(B("2.2.2.2", BlockSource.Cloud, null, Now.AddDays(-1)), Now);
        _store.AddBlock(B("3.3.3.3", BlockSource.Cloud, null), Now);
        _store.AddBlock(B("3.3.3.3"), Now);
        _store.ReplaceSource(BlockSource.Cloud, [B("2.2.2.2", BlockSource.Cloud, null), B("4.4.4.4", BlockSource.Local, null), B("4.4.4.4", BlockSource.Cloud, null)]);
        var cloud = _store.GetActiveBlocks(Now).Where(b => b.Source == BlockSource.Cloud).OrderBy(b => b.Ip).ToList();
        Assert.Equal(["2.2.2.2", "4.4.4.4"], cloud.Select(b => b.Ip));
        Assert.Equal(Now.AddDays(-1), cloud[0].BlockedUtc);
        Assert.Single(_store.GetBlocksFor("3.3.3.3"));
    }

    [Fact]
    public void QueryPagesSearchesAndCounts()
    {
        for (int i = 1; i <= 5; i++)
            _store.AddBlock(B($"10.9.0.{i}", at: Now.AddMinutes(i)), Now);
        _store.AddBlock(B("10.9.0.99", BlockSource.Cloud, null), Now);
        _store.AddBlock(B("10.9.0.50", at: Now.AddHours(-3), until: Now.AddHours(-1)), Now.AddHours(-2));

        var page = _store.Query(BlockSource.Local, null, 1, 2, Now);
        Assert.Equal(5, page.Total);
        Assert.Equal(["10.9.0.4", "10.9.0.3"], page.Items.Select(b => b.Ip));
        var found = _store.Query(null, " 99 ", 0, 10, Now);
        Assert.Equal(["10.9.0.99"], found.Items.Select(b => b.Ip));
        Assert.Equal(6, _store.Query(null, "", 0, 100, Now).Total);

        var counts = _store.Counts(Now);
        Assert.Equal((5, 1, 0), (counts[BlockSource.Local], counts[BlockSource.Cloud], counts[BlockSource.GeoIP]));
        Assert.Equal(1, _store.RemoveExpired(Now));
    }

    [Fact]
    public void CountAutomaticCountsGeoAndDetectedNotManualOrCloud()
    {
        _store.AddBlock(B("1.0.0.1", BlockSource.GeoIP), Now);
        _store.AddBlock(B("1.0.0.2"), Now);
        _store.AddBlock(B("1.0.0.3", p: null), Now);
        _store.AddBlock(B("1.0.0.4", BlockSource.Cloud, null), Now);
        _store.AddBlock(B("1.0.0.5", until: Now.AddMinutes(-1)), Now.AddHours(-1));
        // Counted are the GeoIP block and the Local block with a protocol. Left out are the Local
        // block without one, the Cloud block and the Local block that expired a minute ago.
        Assert.Equal(2, _store.CountAutomatic(Now));
        Assert.Equal(4, _store.CountBlocksSince(Now.AddHours(-2)));
    }

    [Fact]
    public void AttemptsTrimPruneAndRead()
    {
        var ip = IPAddress.Parse("203.0.113.1");
        for (int i = 0; i < 5; i++)
            _store.AddAttempt(new FailureEvent(ip, Protocol.OpenSsh, Now.AddMinutes(-i), i == 0 ? "root" : null));
        // Asking for one attempt gives the newest, at Now, which is the only one with a user.
        Assert.Equal("root", _store.GetAttempts("203.0.113.1", 1).Single().User);
        Assert.Equal(5, _store.CountAttemptsSince(Now.AddHours(-1)));
        // A cut-off of Now-3min removes only the attempt at Now-4min, so the one exactly at the
        // cut-off is kept.
        Assert.Equal(1, _store.PruneAttempts(Now.AddMinutes(-3)));
        // Of the four attempts left, the two oldest go and the two newest stay.
        Assert.Equal(2, _store.TrimAttempts(2));
        Assert.Equal([Now, Now.AddMinutes(-1)], _store.GetRecentAttempts(10).Select(a => a.TimeUtc));
    }

    [Fact]
    public void SettingsAndValuesRoundTrip()
    {
        var s = _store.LoadSettings();
        // A store with no saved settings returns defaults at the current version.
        Assert.Equal(GuardSettings.CurrentVersion, s.SettingsVersion);
        s.ProtectionEnabled = true;
        s.For(Protocol.Ftp).MaxAttempts = 7;
        s.CloudUrls.Add("https://lists.example/x");
        _store.SaveSettings(s);
        var back = _store.LoadSettings();
        Assert.True(back.ProtectionEnabled);
        Assert.Equal(7, back.For(Protocol.Ftp).MaxAttempts);
        Assert.Equal(["https://lists.example/x"], back.CloudUrls);
        _store.SetValue("k", "v");
        Assert.Equal("v", _store.GetValue("k"));
        _store.SetValue("k", null);
        Assert.Null(_store.GetValue("k"));
    }
}

