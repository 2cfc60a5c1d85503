using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace LanreZa.Core;

/// <summary>
/// An IP range: a single address or an address with a prefix
/// (<c>1.2.3.4/24</c>, <c>2001:db8::/32</c>). IPv4 and IPv6 never mix.
/// </summary>
public sealed class IpRange : IEquatable<IpRange>
{
    private readonly byte[] _net;

    public IPAddress Network { get; }
    public int PrefixLength { get; }
    public AddressFamily Family => Network.AddressFamily;

    /// <summary>
    /// 32 for IPv4, 128 for IPv6.
    /// </summary>
    private int MaxBits => _net.Length * 8;

    private IpRange(IPAddress ip, int prefix)
    {
        var b = ip.GetAddressBytes();
        for (int i = prefix; i < b.Length * 8; i++) b[i / 8] &= (byte)~(0x80 >> (i % 8)); // zero host bits
        _net = b;
        Network = new IPAddress(b);
        PrefixLength = prefix;
    }

    public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IpRange? range)
    {
        range = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('/');
        // More than one '/' is rejected.
        if (parts.Length > 2 || !IpUtil.TryParseLiteral(parts[0], out var ip)) return false;

        int bits = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        int prefix = bits;
        if (parts.Length == 2)
        {
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix > bits) return false;
        }
        range = new IpRange(ip, prefix);
        return true;
    }

    public bool Contains(IPAddress ip)
    {
        // Lets a mapped IPv6 address match an IPv4 range.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != Family) return false;
        return PrefixEqual(_net, ip.GetAddressBytes(), PrefixLength);
    }

    public bool Overlaps(IpRange other) =>
        other.Family == Family && PrefixEqual(_net, other._net, Math.Min(PrefixLength, other.PrefixLength));

    private static bool PrefixEqual(byte[] a, byte[] b, int bits)
    {
        int full = bits / 8;
        for (int i = 0; i < full; i++) if (a[i] != b[i]) return false;
        int rest = bits % 8;
        // Returning here also avoids reading a[full] past the end when bits equals the full
        // address length.
        if (rest == 0) return true;
        // For rest = 4, the mask is 0xF0.
        byte mask = (byte)(0xFF << (8 - rest));
        return (a[full] & mask) == (b[full] & mask);
    }

    /// <summary>A /0–/7 (IPv4) or /0–/15 (IPv6) range would block close to everything — never used, never whitelisted.</summary>
    public bool IsTooBroad => PrefixLength < (Family == AddressFamily.InterNetwork ? 8 : 16);

    public override string ToString() => PrefixLength == MaxBits ? Network.ToString() : $"{Network}/{PrefixLength}";

    public bool Equals(IpRange? other) => other is not null && ToString() == other.ToString();
    public override bool Equals(object? obj) => Equals(obj as IpRange);
    public override int GetHashCode() => ToString().GetHashCode();
}

/// <summary>IP whitelist ranges that must never be blocked.</summary>
public sealed class Whitelist
{
    public static readonly string[] Defaults =
    [
        "127.0.0.0/8", "::1", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
    ];

    private readonly List<IpRange> _ranges = [];

    /// <summary>
    /// Entries that do not parse are skipped silently.
    /// </summary>
    public Whitelist(IEnumerable<string> entries)
    {
        foreach (var e in entries)
            if (IpRange.TryParse(e, out var r)) _ranges.Add(r);
    }

    private Whitelist(IEnumerable<IpRange> ranges) => _ranges.AddRange(ranges);

    /// <summary>A new whitelist extended with single addresses.</summary>
    public Whitelist With(IEnumerable<IPAddress> addresses) =>
        new(_ranges.Concat(addresses.Select(a => IpRange.TryParse(a.ToString(), out var r) ? r : null).OfType<IpRange>()));

    public bool Contains(IPAddress ip) => _ranges.Any(r => r.Contains(ip));
    public bool Overlaps(IpRange range) => _ranges.Any(r => r.Overlaps(range));
}

/// <summary>Which address to block: the exact address, or an IPv6 /64 subnet.</summary>
public static class BlockTarget
{
    public const int Ipv6Prefix = 64;

    /// <summary>
    /// A /64 that overlaps a whitelisted range is narrowed to the exact address
    /// instead of creating an unintended blanket ban.
    /// </summary>
    public static string For(IPAddress ip, bool subnet64, Whitelist whitelist)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // Only IPv6 is widened to /64. IPv4 and mapped addresses are always blocked exactly.
        if (subnet64 && ip.AddressFamily == AddressFamily.InterNetworkV6 &&
            IpRange.TryParse($"{ip}/{Ipv6Prefix}", out var subnet) && !whitelist.Overlaps(subnet))
            return subnet.ToString();
        return ip.ToString();
    }
}
