using System.Text.RegularExpressions;

namespace LanreZa.Core;

/// <summary>Closed provider allowlist per event-log detector. An unmatched provider is a
/// retargeting/spoofing signal and is not accepted.</summary>
public static partial class EventProviders
{
    [GeneratedRegex("^(?:MSSQLSERVER|MSSQL\\$[A-Za-z0-9_$#]+)$")] private static partial Regex MsSql();
    [GeneratedRegex(@"^ASP\.NET \d+\.\d+\.\d+\.\d+$")] private static partial Regex AspNet();

    /// <summary>
    /// Protocols with no rule here accept any non-null provider; a null provider is always
    /// rejected.
    /// </summary>
    public static bool Accepts(Protocol protocol, string? provider) => provider is not null && protocol switch
    {
        Protocol.MsSql => MsSql().IsMatch(provider),
        Protocol.MySql => provider == "MySQL" || provider == "MariaDB",
        Protocol.AspNetWebForms => AspNet().IsMatch(provider),
        Protocol.MsVpn => provider == "RemoteAccess",
        _ => true,
    };
}
