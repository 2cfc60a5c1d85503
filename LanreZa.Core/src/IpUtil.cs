using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace LanreZa.Core;

public static partial class IpUtil
{
    /// <summary>
    /// Parses a firewall/log address literal, returns false for the "any" address.
    /// Scope IDs are stripped. Only IPv4 dotted decimal with four fields or colon
    /// literals reach address parsing, so hex, octal and fewer-field spellings are rejected.
    /// </summary>
    public static bool TryNormalize(string raw, out IPAddress ip)
    {
        ip = IPAddress.None;
        if (!TryParseLiteral(raw, out var a)) return false;
        if (a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any)) return false;
        ip = a;
        return true;
    }

    /// <summary>Strict literal rule: IPv4 dotted decimal with exactly four fields
    /// (or a colon-bearing IPv6), so every address has one canonical form.</summary>
    internal static bool TryParseLiteral(string? raw, [NotNullWhen(true)] out IPAddress? ip)
    {
        ip = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Surrounding brackets are removed, so "[::1]" is accepted.
        var s = raw.Trim().Trim('[', ']');
        // IPAddress.TryParse alone would accept short or hex forms such as "10" or "0x7f.1". The
        // regex leaves the 0–255 range check to TryParse.
        if (!s.Contains(':') && !V4Literal().IsMatch(s)) return false;
        if (!IPAddress.TryParse(s, out var a)) return false;
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        // Clearing the scope makes fe80::1%3 equal to fe80::1.
        if (a.AddressFamily == AddressFamily.InterNetworkV6) a.ScopeId = 0;
        ip = a;
        return true;
    }

    // Dotted decimal with exactly four fields of one to three digits, none with a leading zero.
    [GeneratedRegex(@"^(0|[1-9]\d{0,2})(\.(0|[1-9]\d{0,2})){3}$")]
    private static partial Regex V4Literal();
}
