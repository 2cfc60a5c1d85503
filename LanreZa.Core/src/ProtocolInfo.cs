namespace LanreZa.Core;

/// <summary>Fixed facts about a protected protocol: its display name and, for those read from a log
/// file, the default path (may hold %VARS% and wildcards).</summary>
public sealed record ProtocolInfo(Protocol Protocol, string DisplayName, bool UsesLogFile, string? DefaultLogPath = null)
{
    private const string Ftp = @"%SystemDrive%\inetpub\logs\LogFiles\FTPSVC*\*.log";
    private const string W3Svc = @"%SystemDrive%\inetpub\logs\LogFiles\W3SVC*\*.log";
    private const string HMail = @"%ProgramFiles(x86)%\hMailServer\Logs\hmailserver_*.log";

    /// <summary>One entry per Protocol, in enum order.</summary>
    public static IReadOnlyList<ProtocolInfo> All { get; } =
    [
        new(Protocol.Rdp, "RDP", false),
        new(Protocol.Ftp, "FTP", true, Ftp),
        new(Protocol.Http, "HTTP", true, W3Svc),
        new(Protocol.Imap, "IMAP", true, HMail),
        new(Protocol.Pop3, "POP3", true, HMail),
        new(Protocol.Smtp, "SMTP", true, HMail),
        new(Protocol.MySql, "MySQL", true),
        new(Protocol.MsSql, "MS SQL", false),
        new(Protocol.Sip, "SIP", true),
        new(Protocol.OpenSsh, "OpenSSH", false),
        new(Protocol.AspNetWebForms, "ASP.NET", false),
        new(Protocol.RdWeb, "RD Web", true, W3Svc),
        new(Protocol.MsVpn, "VPN", false),
    ];

    public static ProtocolInfo Get(Protocol p) => All[(int)p];
}
