/*
 * These unit tests cover AttemptTracker and FailureDedupe. The tracker counts attempts per key and
 * protocol within a sliding window, fires at a threshold, latches after firing, and evicts the
 * stalest key when full. FailureDedupe drops a failure reported by a second source for the same
 * address within its window.
 */
using System.Net;
using LanreZa.Core;

namespace LanreZa.Tests;

public class AttemptTrackerTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    [Fact]
    public void FiresAtThresholdThenLatches()
    {
        var t = new AttemptTracker();
        var ip = IPAddress.Parse("203.0.113.1");
        Assert.False(t.Register(ip, Protocol.Rdp, T0, 3, Minute));
        // An Ftp attempt does not add to the Rdp count, so the third Rdp attempt, at +2 s, reaches
        // the threshold of 3.
        Assert.False(t.Register(ip, Protocol.Ftp, T0, 3, Minute));
        Assert.False(t.Register(ip, Protocol.Rdp, T0.AddSeconds(1), 3, Minute));
        Assert.True(t.Register(ip, Protocol.Rdp, T0.AddSeconds(2), 3, Minute));
        // latched: the next one starts a new burst
        Assert.False(t.Register(ip, Protocol.Rdp, T0.AddSeconds(3), 3, Minute));
        // A threshold of 0 fires on the very first registration, and string keys are accepted as
        // well as addresses.
        Assert.True(t.Register("x", Protocol.Rdp, T0, 0, Minute));
    }

    [Fact]
    public void EntryExactlyOneWindowOldNoLongerCounts()
    {
        var t = new AttemptTracker();
        Assert.False(t.Register("a", Protocol.Rdp, T0, 2, Minute));
        // At T0+1 min the T0 entry is exactly one window old and drops out, leaving a count of 1.
        // At +1:59 the entry from T0+1 min is still inside the window, so the count is 2 and the
        // tracker fires.
        Assert.False(t.Register("a", Protocol.Rdp, T0 + Minute, 2, Minute));
        Assert.True(t.Register("a", Protocol.Rdp, T0 + Minute + TimeSpan.FromSeconds(59), 2, Minute));
    }

    [Fact]
    public void EvictsStalestAtCapacityAndPrunes()
    {
        var t = new AttemptTracker(maxKeys: 2);
        t.Register("old", Protocol.Rdp, T0, 5, Minute);
        t.Register("new", Protocol.Rdp, T0.AddSeconds(5), 5, Minute);
        t.Register("third", Protocol.Rdp, T0.AddSeconds(6), 5, Minute);
        // A third key at capacity 2 pushes out the stalest one, "old" from T0. That leaves two
        // keys and one eviction.
        Assert.Equal((2, 1L), (t.Count, t.Evicted));
        // "old" was forgotten: it needs a whole new burst
        t.Register("old", Protocol.Rdp, T0.AddSeconds(7), 2, Minute);
        // Ten minutes later every entry is older than the one-minute window, so pruning removes
        // all keys.
        t.Prune(T0.AddMinutes(10), Minute);
        Assert.Equal(0, t.Count);
    }
}

public class FailureDedupeTests
{
    [Fact]
    public void OtherSourceWithinWindowIsADuplicate()
    {
        var d = new FailureDedupe(TimeSpan.FromSeconds(5));
        var ip = IPAddress.Parse("203.0.113.1");
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Security counts first. RdpCore 2 s later falls within 5 s and is dropped. It uses up the
        // match, so the later RdpCore calls count. At +20 s the window has passed, and another
        // address is separate.
        Assert.True(d.ShouldCount(ip, "Security", t));
        Assert.False(d.ShouldCount(ip, "RdpCore", t.AddSeconds(2)));
        // consumed: a further one from the other source counts again
        Assert.True(d.ShouldCount(ip, "RdpCore", t.AddSeconds(3)));
        Assert.True(d.ShouldCount(ip, "RdpCore", t.AddSeconds(3)));
        Assert.True(d.ShouldCount(ip, "Security", t.AddSeconds(20)));
        Assert.True(d.ShouldCount(IPAddress.Parse("203.0.113.2"), "RdpCore", t.AddSeconds(20)));
    }
}
