/*
 * End-to-end tests of the named-pipe server: each test starts a ServiceHarness with its pipe under
 * the development pipe name and talks to it through PipeClient or a raw pipe stream. They check
 * status replies, that block and unblock events reach every connected client, that error replies
 * keep their codes and arguments, that a bad or over-long line affects only the peer that sent it,
 * and that requests on one connection can overlap. The DataDir collection runs these tests one at
 * a time with the other harness tests.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Tests;

[Collection("DataDir")]
public class PipeTests
{
    /// <summary>
    /// Starts the harness and its pipe server, then connects one client with a 5-second timeout;
    /// the caller owns and disposes both.
    /// </summary>
    private static async Task<(ServiceHarness, PipeClient)> Serve()
    {
        var h = await new ServiceHarness().Start();
        await h.Pipe.StartAsync(default);
        var c = new PipeClient(PipeNames.DevPipe);
        Assert.True(await c.ConnectAsync(5000));
        return (h, c);
    }

    [Fact]
    public async Task GetStatusAnswersProtectionProtocolsAndCounts()
    {
        var (h, c) = await Serve();
        // The discards hold the harness and client only so they are disposed when the test ends.
        await using var _ = h;
        using var __ = c;
        var s = (await c.Call<StatusDto>(PipeTypes.GetStatus))!;
        // Protection starts off; every Protocol value has a state, with Rdp active and Ftp
        // unavailable, and there are three counts.
        Assert.False(s.ProtectionEnabled);
        Assert.Equal(Enum.GetValues<Protocol>().Length, s.Protocols.Count);
        Assert.Equal(ProtocolState.Active, s.Protocols[Protocol.Rdp]);
        Assert.Equal(ProtocolState.Unavailable, s.Protocols[Protocol.Ftp]);
        Assert.Equal(3, s.Counts.Count);
        Assert.Equal(LicenseKind.Trial, s.License!.Kind);
        Assert.Equal(UpdateState.Unknown, s.Update!.State);
    }

    [Fact]
    public async Task ManualBlockAndUnblockArePushedToEveryClient()
    {
        var (h, c) = await Serve();
        await using var _ = h;
        using var __ = c;
        using var other = new PipeClient(PipeNames.DevPipe);
        Assert.True(await other.ConnectAsync(5000));
        var events = new ConcurrentQueue<(string, PipeMessage)>();
        c.EventReceived += m => events.Enqueue(("c", m));
        other.EventReceived += m => events.Enqueue(("other", m));

        // Protection is switched on before the manual block, and the test waits until two Blocked
        // events have arrived, one per client.
        await c.Call<object>(PipeTypes.SetProtection, true);
        await c.Call<object>(PipeTypes.BlockManual, new ManualBlockDto("203.0.113.60", 2));
        Assert.True(await ServiceHarness.Until(() => events.Count(e => e.Item2.Type == PipeTypes.Blocked) == 2));
        var blocked = events.First(e => e.Item2.Type == PipeTypes.Blocked).Item2.BodyAs<BlockEntry>()!;
        // A manual block is recorded with source Local and no protocol.
        Assert.Equal(("203.0.113.60", BlockSource.Local, (Protocol?)null), (blocked.Ip, blocked.Source, blocked.Protocol));
        Assert.Contains(events, e => e.Item1 == "other" && e.Item2.Type == PipeTypes.StatusChanged);

        // The search text matches part of the address, and a Cloud filter does not list the local
        // block.
        var page = (await c.Call<BlocksPage>(PipeTypes.GetBlocks, new BlocksQuery(BlockSource.Local, "113.60", 0, 50)))!;
        Assert.Equal(["203.0.113.60"], page.Items.Select(b => b.Ip));
        Assert.Empty((await c.Call<BlocksPage>(PipeTypes.GetBlocks, new BlocksQuery(BlockSource.Cloud, null, 0, 50)))!.Items);
        var detail = (await c.Call<IpDetailDto>(PipeTypes.GetIpDetail, "203.0.113.60"))!;
        Assert.Equal((false, 1), (detail.Whitelisted, detail.Blocks.Count));

        // The test waits for the Unblocked event on the other client; a null source filter then
        // counts zero blocks of any source.
        await c.Call<object>(PipeTypes.Unblock, "203.0.113.60");
        Assert.True(await ServiceHarness.Until(() => events.Any(e => e.Item1 == "other" && e.Item2.Type == PipeTypes.Unblocked)));
        Assert.Equal("203.0.113.60", events.First(e => e.Item2.Type == PipeTypes.Unblocked).Item2.BodyAs<string>());
        Assert.Equal(0, (await c.Call<BlocksPage>(PipeTypes.GetBlocks, new BlocksQuery(null, null, 0, 50)))!.Total);
    }

    [Fact]
    public async Task ErrorRepliesKeepTheirCodesAndTheConnectionServes()
    {
        var (h, c) = await Serve();
        await using var _ = h;
        using var __ = c;
        // Asserts that the call throws PipeCallException and returns it for checks on code,
        // message and arguments.
        async Task<PipeCallException> Fails(string type, object? body) =>
            await Assert.ThrowsAsync<PipeCallException>(() => c.Call<object>(type, body));

        // An empty and a malformed address both give InvalidIp, and the message is the formatted
        // text with the address filled in.
        Assert.Equal("InvalidIp", (await Fails(PipeTypes.BlockManual, new ManualBlockDto("", 1))).Code);
        var malformed = await Fails(PipeTypes.BlockManual, new ManualBlockDto("1.2.3", 1));
        Assert.Equal(("InvalidIp", "Invalid IP address or CIDR: 1.2.3"), (malformed.Code, malformed.Message));
        // A range overlapping the whitelist is refused with WhitelistedRange and the range as its
        // first argument.
        var whitelisted = await Fails(PipeTypes.BlockManual, new ManualBlockDto("10.0.0.0/24", 1));
        Assert.Equal(("WhitelistedRange", "10.0.0.0/24"), (whitelisted.Code, whitelisted.Args[0]));

        var settings = (await c.Call<GuardSettings>(PipeTypes.GetSettings))!;
        // One invalid value rejects the whole save: the stored settings keep Rdp at 5 and
        // CloudEnabled false, so the valid change in the same request is not applied either.
        settings.For(Protocol.Rdp).MaxAttempts = 0;
        settings.CloudEnabled = true;
        Assert.Equal("InvalidMaxAttempts", (await Fails(PipeTypes.SaveSettings, settings)).Code);
        var kept = h.Store.LoadSettings();
        Assert.Equal((5, false), (kept.For(Protocol.Rdp).MaxAttempts, kept.CloudEnabled));
        // An unknown request type fails with no error code.
        var unknown = await Fails("NoSuchRequest", null);
        Assert.Null(unknown.Code);

        // a raw peer: a line that is not JSON gets an error reply, the next request is answered
        using var raw = new NamedPipeClientStream(".", PipeNames.DevPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await raw.ConnectAsync(5000);
        var reader = new LineReader(raw);
        // Both lines go in one write and the replies are sorted by id before checking: the
        // unparsable line is answered with id 0 and ok false, the request with its own id.
        await raw.WriteAsync(Encoding.UTF8.GetBytes("not json\n" + PipeJson.Request(9, PipeTypes.GetLicense) + "\n"));
        var replies = new[] { await reader.ReadLineAsync(default), await reader.ReadLineAsync(default) }
            .Select(l => PipeJson.Parse(l!)).OrderBy(m => m.Id).ToList();
        Assert.Equal((0, false), (replies[0].Id, replies[0].Ok));
        Assert.Equal((9, true, LicenseKind.Trial), (replies[1].Id, replies[1].Ok, replies[1].BodyAs<LicenseDto>()!.Kind));

        // an over-long line drops that peer only
        await raw.WriteAsync(new byte[LineReader.DefaultMaxBytes + 10]);
        // Reading from this peer then reaches end of stream, while the first client's next call is
        // still answered.
        Assert.Null(await reader.ReadLineAsync(default));
        Assert.NotNull(await c.Call<LicenseDto>(PipeTypes.GetLicense));
    }

    [Fact]
    public async Task SettingsWhitelistAndRecentAttemptsOverlapping()
    {
        var (h, c) = await Serve();
        await using var _ = h;
        using var __ = c;
        var s = (await c.Call<GuardSettings>(PipeTypes.GetSettings))!;
        s.For(Protocol.Ftp).MaxAttempts = 9;
        // The country code is trimmed and uppercased on save.
        s.AllowedCountries = [" de "];
        await c.Call<object>(PipeTypes.SaveSettings, s);
        var back = (await c.Call<GuardSettings>(PipeTypes.GetSettings))!;
        Assert.Equal((9, "DE"), (back.For(Protocol.Ftp).MaxAttempts, back.AllowedCountries.Single()));

        await c.Call<object>(PipeTypes.AddWhitelist, "198.51.100.0/24");
        Assert.Contains("198.51.100.0/24", h.Store.LoadSettings().Whitelist);
        Assert.True((await c.Call<IpDetailDto>(PipeTypes.GetIpDetail, "198.51.100.9"))!.Whitelisted);
        // The entry is removed although the argument carries surrounding spaces.
        await c.Call<object>(PipeTypes.RemoveWhitelist, " 198.51.100.0/24 ");
        Assert.DoesNotContain("198.51.100.0/24", h.Store.LoadSettings().Whitelist);

        // Writes three failed logons for one address and waits until the store has counted them,
        // so the calls below see all three.
        for (var i = 0; i < 3; i++) h.Write4625("203.0.113.70", i);
        Assert.True(await ServiceHarness.Until(() => h.Store.CountAttemptsSince(DateTime.UtcNow.AddHours(-1)) == 3));
        // requests on one connection overlap and are answered on their own ids
        var recent = c.Call<List<RecentAttemptDto>>(PipeTypes.GetRecentAttempts, 10);
        var status = c.Call<StatusDto>(PipeTypes.GetStatus);
        var detail = c.Call<IpDetailDto>(PipeTypes.GetIpDetail, "203.0.113.70");
        await Task.WhenAll(recent, status, detail);
        // Each of the three overlapping calls sees the same three attempts: Rdp, user admin, from
        // the seeded address.
        Assert.Equal(3, recent.Result!.Count(a => a.Ip == "203.0.113.70" && a.Protocol == Protocol.Rdp && a.User == "admin"));
        Assert.Equal(3, status.Result!.Failures24h);
        Assert.Equal(3, detail.Result!.Attempts.Count);
    }
}
