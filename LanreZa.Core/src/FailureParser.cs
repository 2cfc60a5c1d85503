using System.Text.RegularExpressions;

namespace LanreZa.Core;

/// <summary>Pure parsers for the 4625 detectors and the provider-event/file-log detectors.
/// Event properties are positional per the manifest order; message and file-log text use
/// exact regexes.</summary>
public static partial class FailureParser
{
    // ---- Windows Security 4625 --------------------------------------------------------

    public static FailureEvent? ParseRdp(IReadOnlyDictionary<string, string?> data, DateTime timeUtc)
    {
        // Only logon types 3 and 10 are taken; any other type, or a missing one, gives no event.
        if (!data.TryGetValue("LogonType", out var lt)
            || lt != "3" && lt != "10")
            return null;
        if (!data.TryGetValue("IpAddress", out var ip) || !IpUtil.TryNormalize(ip!, out var addr))
            return null;
        data.TryGetValue("TargetUserName", out var user);
        return new FailureEvent(addr, Protocol.Rdp, timeUtc, NullIfEmpty(user));
    }

    // Fallback when no IP is supplied: the message must hold the marker exactly once and the
    // IP that follows it must be valid.
    [GeneratedRegex(@"IP address of (\S+?)\.?(?:\s|$)")] private static partial Regex RdpCoreIp();
    [GeneratedRegex(@"IP address of ")] private static partial Regex RdpCoreMarker();

    public static FailureEvent? ParseRdpCore(string ipString, string? message, DateTime timeUtc)
    {
        // A supplied ipString is used as is; the message is read only when ipString is null or
        // blank.
        var ip = string.IsNullOrWhiteSpace(ipString) ? (message is not null && Once(RdpCoreMarker(), message)
            ? RdpCoreIp().Match(message) is { Success: true } m ? m.Groups[1].Value : null
            : null) : ipString;
        return ip is not null && IpUtil.TryNormalize(ip, out var addr) ? new(addr, Protocol.Rdp, timeUtc) : null;
    }

    // SQL Server marker: a stamped [CLIENT: host] line, EXACTLY once, with the client as
    // the last token and exactly one valid IP surviving; malformed markers add no identity.
    [GeneratedRegex(@"\[CLIENT:\s*([^\]\s]+)\s*\]\s*$")] private static partial Regex SqlClientAtEnd();
    [GeneratedRegex(@"^\s*\[CLIENT:\s*([^\]\s]+)\s*\]\s*$")] private static partial Regex SqlClientValue();
    [GeneratedRegex(@"\[CLIENT:")] private static partial Regex SqlClientMarker();
    [GeneratedRegex("user '([^']*)'")] private static partial Regex SqlUser();

    public static FailureEvent? ParseMsSql(IReadOnlyList<string?> props, DateTime timeUtc)
    {
        // Fewer than three properties is treated as malformed and yields nothing.
        if (props.Count < 3) return null;
        // Exactly one property must hold the client marker.
        var markers = props.Select(p => SqlClientValue().Match(p ?? "")).Where(m => m.Success).ToList();
        // Zero or several properties holding a whole [CLIENT: x] value give no event, so no
        // property can add a second identity.
        return markers.Count == 1 && IpUtil.TryNormalize(markers[0].Groups[1].Value, out var mip)
            ? new FailureEvent(mip, Protocol.MsSql, timeUtc, NullIfEmpty(props[0])) : null;
    }

    public static FailureEvent? ParseMsSql(string message, DateTime timeUtc)
    {
        // The stamped client host is the last token of a "[CLIENT: host]" bracket in the message,
        // which must hold the marker EXACTLY once.
        if (!Once(SqlClientMarker(), message)) return null;
        var m = SqlClientAtEnd().Match(message);
        if (!m.Success || !IpUtil.TryNormalize(m.Groups[1].Value, out var ip)) return null;
        var user = SqlUser().Match(message);
        return new FailureEvent(ip, Protocol.MsSql, timeUtc, user.Success ? NullIfEmpty(user.Groups[1].Value) : null);
    }

    // ---- OpenSSH ----------------------------------------------------------------------

    [GeneratedRegex(@"(?:Failed password for (?:invalid user )?(?<u>\S+)|Invalid user (?<u>\S*))"
                    + @" from (?<ip>\S+?)(?: port \d+)?(?: ssh2)?\s*$")]
    private static partial Regex Ssh();

    // Exactly one event per line: an additional "from <ip> port" sequence means the line is
    // two concatenated events — skip it whole.
    [GeneratedRegex(@" from \S+ port \d+")] private static partial Regex SshMarker();

    public static FailureEvent? ParseOpenSsh(string message, DateTime timeUtc)
    {
        // Two "from <ip> port <n>" sequences mean two events were concatenated, and the line is
        // dropped rather than attributed to either IP.
        if (SshMarker().Count(message) > 1) return null;
        var m = Ssh().Match(message);
        return m.Success && IpUtil.TryNormalize(m.Groups["ip"].Value, out var ip)
            ? new FailureEvent(ip, Protocol.OpenSsh, timeUtc, NullIfEmpty(m.Groups["u"].Value)) : null;
    }

    // ---- RemoteAccess (VPN) -------------------------------------------------------------

    [GeneratedRegex(@"connected from (\S+?)[\s,.]*(?:but|$)")] private static partial Regex VpnFrom();
    [GeneratedRegex(@"connected from ")] private static partial Regex VpnMarker();
    [GeneratedRegex(@"user (\S+) connected")] private static partial Regex VpnUser();

    public static FailureEvent? ParseMsVpn(IReadOnlyList<string?> props, DateTime timeUtc)
    {
        // props[2] holds the client IP and props[1] the user name, by position.
        if (props.Count < 3 || !IpUtil.TryNormalize(props[2]!, out var ip)) return null;
        return new FailureEvent(ip, Protocol.MsVpn, timeUtc, NullIfEmpty(props[1]));
    }

    public static FailureEvent? ParseMsVpn(string message, DateTime timeUtc)
    {
        if (!Once(VpnMarker(), message)) return null;
        var m = VpnFrom().Match(message);
        if (!m.Success || !IpUtil.TryNormalize(m.Groups[1].Value, out var ip)) return null;
        var user = VpnUser().Match(message);
        return new FailureEvent(ip, Protocol.MsVpn, timeUtc, user.Success ? user.Groups[1].Value : null);
    }

    // ---- IIS W3C logs (FTP / HTTP) ------------------------------------------------------

    public static FailureEvent? ParseFtp(W3cRecord r, DateTime timeUtc)
        => Is(r["cs-method"], "PASS") && r["sc-status"] == "530" ? W3cEvent(r, Protocol.Ftp, timeUtc) : null;

    /// <summary>
    /// Only status 401 with substatus 1 counts; other 401 substatuses are not taken as failures.
    /// </summary>
    public static FailureEvent? ParseHttp(W3cRecord r, DateTime timeUtc)
        => r["sc-status"] == "401" && r["sc-substatus"] == "1" ? W3cEvent(r, Protocol.Http, timeUtc) : null;

    // RD Web login failure: a POST to /RDWeb/Pages/<lang>/login.aspx answered with HTTP 200,
    // i.e. the login page rendered again with a logon error.
    [GeneratedRegex(@"^/RDWeb/Pages/[^/]+/login\.aspx$", RegexOptions.IgnoreCase)]
    private static partial Regex RdWebLogin();

    public static FailureEvent? ParseRdWeb(W3cRecord r, DateTime timeUtc)
        => Is(r["cs-method"], "POST") && r["sc-status"] == "200" && RdWebLogin().IsMatch(r["cs-uri-stem"] ?? "")
            ? W3cEvent(r, Protocol.RdWeb, timeUtc) : null;

    /// <summary>
    /// The record's own timestamp wins over the read time when it has one.
    /// </summary>
    private static FailureEvent? W3cEvent(W3cRecord r, Protocol p, DateTime timeUtc)
        => IpUtil.TryNormalize(r["c-ip"], out var ip)
            ? new FailureEvent(ip, p, r.TimeUtc ?? timeUtc, NullIfEmpty(r["cs-username"])) : null;

    private static bool Is(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ---- hMailServer, MySQL, SIP, classic ASP.NET ---------------------------------------

    // hMailServer log lines: service prefix, client IP and the server's SENT response.
    [GeneratedRegex(@"^""(?<svc>[A-Z0-9]+)""\t[^\t]*\t[^\t]*\t""[^""]*""\t""(?<ip>[^""]*)""\t""SENT: (?<m>.*)""\s*$")]
    private static partial Regex HMailLine();
    [GeneratedRegex("invalid user ?name or password|authentication failed", RegexOptions.IgnoreCase)]
    private static partial Regex HMailAuthFailed();
    // IMAP login failures are tagged NO response lines from IMAPD:
    //   C 4 NO LOGIN failed. (LOGINDELAY: 14s)
    //   7ba5 NO Authentication failed. invalid username or password. (LOGINDELAY: 14s)
    //   A A NO [AUTHENTICATIONFAILED] authentication failed. (LOGINDELAY: 14s)
    [GeneratedRegex(@"^\S+(?: \S+)* NO ", RegexOptions.IgnoreCase)]
    private static partial Regex ImapNo();

    public static FailureEvent? ParseHMail(Protocol protocol, string line, DateTime timeUtc)
    {
        var m = HMailLine().Match(line);
        if (!m.Success) return null;
        string msg = m.Groups["m"].Value;
        // The service tag must agree with the protocol being read, so an SMTPD line read as Imap
        // never counts.
        bool failed = m.Groups["svc"].Value switch
        {
            "SMTPD" when protocol == Protocol.Smtp => msg.StartsWith("535"),
            "IMAPD" when protocol == Protocol.Imap => ImapNo().IsMatch(msg) && HMailAuthFailed().IsMatch(msg),
            "POP3D" when protocol == Protocol.Pop3 => msg.StartsWith("-ERR", StringComparison.OrdinalIgnoreCase) && HMailAuthFailed().IsMatch(msg),
            _ => false,
        };
        // hMailServer lines carry no user name, so the event has none.
        return failed && IpUtil.TryNormalize(m.Groups["ip"].Value, out var ip) ? new FailureEvent(ip, protocol, timeUtc) : null;
    }

    // One identity per MySQL line: the '@' marker must occur exactly once, and the host comes
    // from the denial regex alone.
    [GeneratedRegex(@"Access denied for user '(?<u>[^']*)'@'(?<h>[^']*)'(?: \(using password: (?:YES|NO)\))?\s*$")]
    private static partial Regex MySqlDenied();
    [GeneratedRegex(@"'@'")] private static partial Regex MySqlMarker();

    // The host must be an IP literal; host names yield no event.
    public static FailureEvent? ParseMySql(string message, DateTime timeUtc)
    {
        // A single '@' marker stops a user name holding "'@'" from injecting a second host; the
        // match is anchored at line end.
        if (!Once(MySqlMarker(), message)) return null;
        var m = MySqlDenied().Match(message);
        return m.Success && IpUtil.TryNormalize(m.Groups["h"].Value, out var host)
            ? new FailureEvent(host, Protocol.MySql, timeUtc, NullIfEmpty(m.Groups["u"].Value)) : null;
    }

    [GeneratedRegex(@"(?:Registration from|Request '[^']*' from) '(?<from>[^']*)' failed for "
                    + @"'(?<addr>[^']*)'(?: \(callid: [^)']*\))?(?: - [^']*)?\s*$")]
    private static partial Regex SipFailed();
    [GeneratedRegex(@"failed for '")] private static partial Regex SipMarker();
    [GeneratedRegex(@"sips?:(?<u>[^@;>:]+)@")] private static partial Regex SipUser();

    // Attackers supply the SIP URI, so the IP is taken only from the failed address's host part
    // (port stripped, IPv6 in brackets); the user comes from the From URI.
    public static FailureEvent? ParseSip(string line, DateTime timeUtc)
    {
        // Exactly one marker per line.
        if (!Once(SipMarker(), line)) return null;
        var m = SipFailed().Match(line);
        // The host must normalise to an IP literal; a SIP domain name gives no event.
        if (!m.Success || !IpUtil.TryNormalize(SipHost(m.Groups["addr"].Value), out var ip)) return null;
        var user = SipUser().Match(m.Groups["from"].Value);
        return new FailureEvent(ip, Protocol.Sip, timeUtc, user.Success ? user.Groups["u"].Value : null);
    }

    private static string SipHost(string addr)
    {
        // A bracket with nothing before ']' returns the whole string, which then fails to
        // normalise.
        if (addr.StartsWith('['))
        {
            int close = addr.IndexOf(']');
            return close > 0 ? addr.Substring(1, close - 1) : addr;
        }
        int colon = addr.LastIndexOf(':');
        return colon > 0 && addr.IndexOf(':') == colon ? addr.Substring(0, colon) : addr;
    }

    [GeneratedRegex(@"User host address:[ \t]*(?<ip>\S+)")] private static partial Regex AspNetHost();
    [GeneratedRegex(@"User host address:")] private static partial Regex AspNetHostMarker();
    [GeneratedRegex(@"Name to authenticate:[ \t]*(?<u>[^\r\n]*)")] private static partial Regex AspNetUser();

    public static FailureEvent? ParseAspNet(IReadOnlyList<string?> props, DateTime timeUtc)
    {
        // The IP is at index 19 and the user at index 24; a user is read only when 25 or more
        // properties exist.
        if (props.Count < 20 || !IpUtil.TryNormalize(props[19]!, out var ip)) return null;
        string? user = props.Count >= 25 ? props[24]?.Trim() : null;
        return new FailureEvent(ip, Protocol.AspNetWebForms, timeUtc, NullIfEmpty(user));
    }

    public static FailureEvent? ParseAspNet(string message, DateTime timeUtc)
    {
        if (!Once(AspNetHostMarker(), message)) return null;
        var host = AspNetHost().Match(message);
        if (!host.Success || !IpUtil.TryNormalize(host.Groups["ip"].Value, out var ip)) return null;
        var user = AspNetUser().Match(message);
        return new FailureEvent(ip, Protocol.AspNetWebForms, timeUtc,
            user.Success ? NullIfEmpty(user.Groups["u"].Value.Trim()) : null);
    }

    // ---- dispatch ---------------------------------------------------------------------

    public static bool IsW3c(Protocol p) => p is Protocol.Ftp or Protocol.Http or Protocol.RdWeb;

    /// <summary>
    /// W3C protocols need a parsed record; with none the line is ignored, not parsed as text.
    /// </summary>
    public static FailureEvent? ParseLogLine(Protocol p, string line, W3cRecord? w3c, DateTime timeUtc) => p switch
    {
        Protocol.Ftp => w3c is null ? null : ParseFtp(w3c, timeUtc),
        Protocol.Http => w3c is null ? null : ParseHttp(w3c, timeUtc),
        Protocol.RdWeb => w3c is null ? null : ParseRdWeb(w3c, timeUtc),
        Protocol.Imap or Protocol.Pop3 or Protocol.Smtp => ParseHMail(p, line, timeUtc),
        Protocol.MySql => ParseMySql(line, timeUtc),
        Protocol.Sip => ParseSip(line, timeUtc),
        _ => null,
    };

    // Ambiguous protocol/application messages require the marker EXACTLY once.
    private static bool Once(Regex marker, string text) => marker.Count(text) == 1;

    /// <summary>
    /// "-" is W3C's empty field, so it is treated like a blank value.
    /// </summary>
    private static string? NullIfEmpty(string? s)
        => string.IsNullOrWhiteSpace(s) || s == "-" ? null : s;
}
