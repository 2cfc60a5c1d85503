/*
 * Unit tests for the IP helpers: literal normalization, CIDR parsing with containment and overlap,
 * the too-broad threshold, whitelist membership, the block target chosen for an address, cloud
 * list parsing with a URL check, country lookup from a CSV range table, and splitting addresses
 * into firewall rules. Each test builds its inputs inline and asserts only on return values, so
 * the tests share no state and need no order.
 */
using System.Net;
using LanreZa.Core;

namespace LanreZa.Tests;

public class IpUtilTests
{
    [Fact]
    public void TryNormalize_StrictLiterals()
    {
        // Surrounding spaces and brackets are accepted, and an IPv4-mapped IPv6 literal comes back
        // as plain IPv4, so later comparisons see one form per address.
        Assert.True(IpUtil.TryNormalize(" [::ffff:1.2.3.4] ", out var mapped));
        Assert.Equal("1.2.3.4", mapped.ToString());
        // The zone suffix after % is dropped, so fe80::1%3 and fe80::1 normalize to the same
        // value.
        Assert.True(IpUtil.TryNormalize("fe80::1%3", out var scoped));
        Assert.Equal("fe80::1", scoped.ToString());
        // Rejected inputs: a bare number, hex or zero-padded octets, a three-part dotted form, an
        // octet above 255, the unspecified IPv4 and IPv6 addresses, a host name and the empty
        // string. Each input is passed as the assertion message, so a failure names it.
        foreach (var bad in new[] { "10", "0x7f.0.0.1", "1.2.3", "0.0.0.0", "::", "", "1.2.3.256", "host", "010.001.002.003" })
            Assert.False(IpUtil.TryNormalize(bad, out _), bad);
    }
}

public class IpRangeTests
{
    [Fact]
    public void ParseContainsAndOverlap()
    {
        Assert.True(IpRange.TryParse("192.0.2.77/24", out var r));
        Assert.Equal("192.0.2.0/24", r.ToString());
        Assert.True(r.Contains(IPAddress.Parse("192.0.2.200")));
        // A mapped IPv6 address is matched against an IPv4 range, while a native IPv6 address does
        // not fall inside it.
        Assert.True(r.Contains(IPAddress.Parse("::ffff:192.0.2.1")));
        Assert.False(r.Contains(IPAddress.Parse("192.0.3.1")));
        Assert.False(r.Contains(IPAddress.Parse("2001:db8::1")));
        // Overlap is symmetric: the /25 lies inside the /24, so each reports overlap with the
        // other, while an IPv6 range and an IPv4 range do not overlap.
        Assert.True(IpRange.TryParse("192.0.2.128/25", out var half) && r.Overlaps(half) && half.Overlaps(r));
        Assert.True(IpRange.TryParse("2001:db8::/32", out var v6) && !v6.Overlaps(r));
        // A /32 prints without its prefix length; the expected text depends on the parse result,
        // so a failed parse cannot pass this check.
        Assert.Equal(IpRange.TryParse("192.0.2.5/32", out var single) ? "192.0.2.5" : null, single!.ToString());
        // A prefix longer than the family allows (33 for IPv4, 129 for IPv6), a negative one, a
        // second slash and a non-numeric length are all refused.
        foreach (var bad in new[] { "1.2.3.4/33", "1.2.3.4/-1", "1.2.3.4/8/8", "1.2.3.4/x", "::/129" })
            Assert.False(IpRange.TryParse(bad, out _), bad);
    }

    [Fact]
    public void TooBroadBelowSlash8AndSlash16()
    {
        // The cutoff is a prefix shorter than /8 for IPv4 and shorter than /16 for IPv6; the
        // boundary length itself is not too broad.
        Assert.True(IpRange.TryParse("1.0.0.0/7", out var a) && a.IsTooBroad);
        Assert.True(IpRange.TryParse("1.0.0.0/8", out var b) && !b.IsTooBroad);
        Assert.True(IpRange.TryParse("2001::/15", out var c) && c.IsTooBroad);
        Assert.True(IpRange.TryParse("2001::/16", out var d) && !d.IsTooBroad);
    }

    [Fact]
    public void Whitelist_DefaultsAndWith()
    {
        var w = new Whitelist(Whitelist.Defaults.Append("not an ip"));
        Assert.True(w.Contains(IPAddress.Parse("10.1.2.3")));
        Assert.True(w.Contains(IPAddress.IPv6Loopback));
        Assert.False(w.Contains(IPAddress.Parse("8.8.8.8")));
        // With returns a whitelist that also holds the given addresses.
        Assert.True(w.With([IPAddress.Parse("8.8.8.8")]).Contains(IPAddress.Parse("8.8.8.8")));
        Assert.True(IpRange.TryParse("10.0.0.0/16", out var r) && w.Overlaps(r));
    }

    [Fact]
    public void BlockTarget_WidensIpv6OnlyWhenClearOfWhitelist()
    {
        var empty = new Whitelist([]);
        // With widening on and an empty whitelist, an IPv6 address is blocked as its whole /64
        // network.
        Assert.Equal("2001:db8:1:2::/64", BlockTarget.For(IPAddress.Parse("2001:db8:1:2::5"), true, empty));
        Assert.Equal("2001:db8:1:2::5", BlockTarget.For(IPAddress.Parse("2001:db8:1:2::5"), false, empty));
        // A whitelisted address in the same /64 prevents the widening, so only the single address
        // is blocked.
        Assert.Equal("2001:db8:1:2::5", BlockTarget.For(IPAddress.Parse("2001:db8:1:2::5"), true, new Whitelist(["2001:db8:1:2::9"])));
        // A mapped address is reduced to IPv4 and is not widened.
        Assert.Equal("1.2.3.4", BlockTarget.For(IPAddress.Parse("::ffff:1.2.3.4"), true, empty));
    }
}

public class CloudListTests
{
    [Fact]
    public void ParseDropsCommentsDuplicatesWhitelistedAndBroad()
    {
        // The sample mixes CRLF and LF, a header comment, a duplicate with a trailing ; comment, a
        // CIDR followed by a comma field, a whitelisted private address, a too-broad /4, a
        // non-address and an IPv6 range with a # comment.
        const string text = "# header\n198.51.100.1\r\n198.51.100.1 ; dup\n203.0.113.0/24,extra\n10.0.0.5\n1.0.0.0/4\nnot-an-ip\n2001:db8::/48 # v6\n";
        var list = CloudList.Parse(text, new Whitelist(Whitelist.Defaults));
        // Three entries survive, in input order: the first copy of the duplicate, the /24 with its
        // extra field cut off, and the IPv6 /48.
        Assert.Equal(["198.51.100.1", "203.0.113.0/24", "2001:db8::/48"], list.Select(r => r.ToString()));
        Assert.Single(CloudList.Parse(text, new Whitelist([]), maxEntries: 1));
    }

    [Fact]
    public void OnlyAbsoluteHttpsUrls()
    {
        // Only an absolute https URL passes, after trimming; plain http, file, a relative path and
        // null are refused.
        Assert.True(CloudList.IsAllowedUrl(" https://lists.example/a.txt "));
        Assert.False(CloudList.IsAllowedUrl("http://lists.example/a.txt"));
        Assert.False(CloudList.IsAllowedUrl("file:///etc/passwd"));
        Assert.False(CloudList.IsAllowedUrl("/relative"));
        Assert.False(CloudList.IsAllowedUrl(null));
    }
}

public class GeoIpDbTests
{
    [Fact]
    public void LookupSkipsUnknownAndMixedRowsAndGaps()
    {
        // Rows are start,end,country; quoted fields and lowercase codes are accepted, while the zz
        // row, the row whose ends are of different address families and the two-field row are
        // skipped, leaving three rows.
        var db = GeoIpDb.Load(new StringReader("""
            1.0.0.0,1.0.0.255,AU
            1.0.2.0,1.0.2.255,zz
            "2.0.0.0","2.0.0.255","fr"
            3.0.0.0,::ffff,US
            2001:db8::,2001:db8::ffff,DE
            bad,row
            """));
        Assert.Equal(3, db.Count);
        Assert.Equal("AU", db.Lookup(IPAddress.Parse("1.0.0.7")));
        // Addresses inside a skipped row, in the gap between rows and below the first row all
        // return null.
        Assert.Null(db.Lookup(IPAddress.Parse("1.0.2.7")));
        Assert.Null(db.Lookup(IPAddress.Parse("1.0.1.1")));
        Assert.Null(db.Lookup(IPAddress.Parse("0.0.0.1")));
        // A mapped IPv6 query is looked up as IPv4, and the stored lowercase code comes back
        // uppercased.
        Assert.Equal("FR", db.Lookup(IPAddress.Parse("::ffff:2.0.0.9")));
        Assert.Null(db.Lookup(IPAddress.Parse("3.0.0.1")));
        Assert.Equal("DE", db.Lookup(IPAddress.Parse("2001:db8::10")));
        // More rows than maxRows throws InvalidDataException instead of loading part of the table,
        // even when the rows are unparsable.
        Assert.Throws<InvalidDataException>(() => GeoIpDb.Load(new StringReader("a\nb\nc"), maxRows: 2));
    }
}

public class FirewallPlanTests
{
    [Fact]
    public void ChunksDistinctAddressesIntoNumberedRules()
    {
        var ips = Enumerable.Range(0, 2500).Select(i => $"10.{i / 256}.{i % 256}.1").Append("10.0.0.1").ToList();
        var plan = FirewallPlan.Build(BlockSource.Cloud, ips);
        // Rule names are the source name followed by a 1-based number.
        Assert.Equal(["LanreZa Cloud #1", "LanreZa Cloud #2", "LanreZa Cloud #3"], plan.Select(p => p.Name));
        Assert.Equal(500, plan[2].Addresses.Split(',').Length);
        // No addresses gives no rules at all, not one empty rule.
        Assert.Empty(FirewallPlan.Build(BlockSource.Local, []));
    }
}
