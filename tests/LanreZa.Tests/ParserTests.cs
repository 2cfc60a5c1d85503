/*
 * Tests for turning log records into failed-logon events: FailureParser reads event property lists
 * or messages, text log lines and W3C records per protocol, and returns null when the input lacks
 * a usable address or is ambiguous. W3cLog keeps the latest #Fields header and maps each data line
 * through it, DisplayText shortens text for display, and EventProviders limits which event sources
 * count for each protocol. A marker that appears twice in one message rejects the whole message
 * rather than picking one.
 */
using System.Net;
using LanreZa.Core;

namespace LanreZa.Tests;

public class FailureParserTests
{
    /// <summary>
    /// Fixed fallback time passed to each parser.
    /// </summary>
    private static readonly DateTime T = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    [Fact]
    public void Rdp_TakesNetworkAndRemoteLogonTypesOnly()
    {
        // Logon type 10 is accepted; type 2 and a missing type are not, and an address of - yields
        // no event.
        var d = new Dictionary<string, string?> { ["LogonType"] = "10", ["IpAddress"] = "203.0.113.5", ["TargetUserName"] = "admin" };
        var e = FailureParser.ParseRdp(d, T)!;
        Assert.Equal((IPAddress.Parse("203.0.113.5"), Protocol.Rdp, "admin"), (e.Ip, e.Protocol, e.User));
        d["LogonType"] = "2";
        Assert.Null(FailureParser.ParseRdp(d, T));
        d.Remove("LogonType");
        Assert.Null(FailureParser.ParseRdp(d, T));
        Assert.Null(FailureParser.ParseRdp(new Dictionary<string, string?> { ["LogonType"] = "3", ["IpAddress"] = "-" }, T));
    }

    [Fact]
    public void RdpCore_UsesIpStringElseTheMarkerOnce()
    {
        // A non-empty IP string is used directly; when it is empty the address comes from the "IP
        // address of" marker in the message, and two markers reject the message.
        Assert.Equal("198.51.100.1", FailureParser.ParseRdpCore("198.51.100.1", null, T)!.Ip.ToString());
        Assert.Equal("198.51.100.2", FailureParser.ParseRdpCore("", "connection from IP address of 198.51.100.2.", T)!.Ip.ToString());
        Assert.Null(FailureParser.ParseRdpCore("", "IP address of 1.2.3.4 and IP address of 5.6.7.8", T));
    }

    [Fact]
    public void MsSql_NeedsExactlyOneClientMarker()
    {
        // In the property form the user comes first and the client marker later; two markers or a
        // shorter list give null.
        var e = FailureParser.ParseMsSql(["sa", "Reason: bad password", "[CLIENT: 203.0.113.9]"], T)!;
        Assert.Equal(("203.0.113.9", "sa"), (e.Ip.ToString(), e.User));
        Assert.Null(FailureParser.ParseMsSql(["sa", "[CLIENT: 1.1.1.1]", "[CLIENT: 2.2.2.2]"], T));
        Assert.Null(FailureParser.ParseMsSql(["sa", "[CLIENT: 1.1.1.1]"], T));

        // The message form takes the user from the quoted name and needs exactly one client marker
        // holding an address, so a local-machine marker gives null.
        var m = FailureParser.ParseMsSql("Login failed for user 'sa'. Reason: x [CLIENT: 203.0.113.9]", T)!;
        Assert.Equal(("203.0.113.9", "sa"), (m.Ip.ToString(), m.User));
        Assert.Null(FailureParser.ParseMsSql("user 'x' [CLIENT: 1.1.1.1] [CLIENT: 2.2.2.2]", T));
        Assert.Null(FailureParser.ParseMsSql("user 'x' [CLIENT: <local machine>]", T));
    }

    [Fact]
    public void OpenSsh_OneEventPerLine()
    {
        // For an invalid-user line the name after that phrase is the user.
        var e = FailureParser.ParseOpenSsh("Failed password for invalid user admin from 203.0.113.7 port 50022 ssh2", T)!;
        Assert.Equal((Protocol.OpenSsh, "203.0.113.7", "admin"), (e.Protocol, e.Ip.ToString(), e.User));
        Assert.NotNull(FailureParser.ParseOpenSsh("Invalid user bob from 203.0.113.8 port 22", T));
        // Two failure lines run together in one string are rejected rather than split.
        Assert.Null(FailureParser.ParseOpenSsh(
            "Failed password for root from 1.1.1.1 port 22 ssh2Failed password for root from 2.2.2.2 port 22 ssh2", T));
    }

    [Fact]
    public void MsVpn_FromPropertiesOrMessage()
    {
        // The address is the third property; with only two properties there is no event.
        Assert.Equal("bob", FailureParser.ParseMsVpn(["x", "bob", "203.0.113.3"], T)!.User);
        Assert.Null(FailureParser.ParseMsVpn(["x", "bob"], T));
        // The user keeps its domain prefix, and "connected from" twice rejects the message.
        var e = FailureParser.ParseMsVpn("The user DOM\\bob connected from 203.0.113.4 but failed an authentication attempt", T)!;
        Assert.Equal(("203.0.113.4", "DOM\\bob"), (e.Ip.ToString(), e.User));
        Assert.Null(FailureParser.ParseMsVpn("user a connected from 1.1.1.1 but connected from 2.2.2.2 but", T));
    }

    /// <summary>
    /// Feeds the header first, so the data line is mapped by those field names.
    /// </summary>
    private static W3cRecord Rec(string fields, string line)
    {
        var log = new W3cLog();
        log.Read("#Fields: " + fields);
        return log.Read(line)!;
    }

    [Fact]
    public void W3c_FtpHttpRdWebByFieldName()
    {
        var ftp = Rec("date time c-ip cs-username cs-method sc-status", "2026-01-01 10:00:00 203.0.113.1 bob PASS 530");
        // FTP counts a PASS with status 530, and the event time comes from the record's date and
        // time rather than T; a USER command is not a failure.
        var e = FailureParser.ParseLogLine(Protocol.Ftp, "", ftp, T)!;
        Assert.Equal((Protocol.Ftp, "bob", new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc)), (e.Protocol, e.User, e.TimeUtc));
        Assert.Null(FailureParser.ParseFtp(Rec("c-ip cs-method sc-status", "203.0.113.1 USER 530"), T));

        // the same columns in another order read the same
        var http = Rec("sc-substatus c-ip sc-status", "1 203.0.113.2 401");
        // HTTP 401 counts with substatus 1 but not with substatus 2.
        Assert.Equal("203.0.113.2", FailureParser.ParseHttp(http, T)!.Ip.ToString());
        Assert.Null(FailureParser.ParseHttp(Rec("sc-substatus c-ip sc-status", "2 203.0.113.2 401"), T));

        // A POST to the /RDWeb login page counts even with status 200, while a GET to it does not.
        var rd = Rec("cs-method cs-uri-stem sc-status c-ip", "POST /RDWeb/Pages/en-US/login.aspx 200 203.0.113.3");
        Assert.Equal(Protocol.RdWeb, FailureParser.ParseRdWeb(rd, T)!.Protocol);
        Assert.Null(FailureParser.ParseRdWeb(Rec("cs-method cs-uri-stem sc-status c-ip", "GET /RDWeb/Pages/en-US/login.aspx 200 203.0.113.3"), T));
        // Without a W3C record an HTTP line yields nothing.
        Assert.Null(FailureParser.ParseLogLine(Protocol.Http, "1 203.0.113.2 401", null, T));
    }

    [Fact]
    public void HMail_ServiceTagMustMatchProtocol()
    {
        // Tab-separated quoted fields: service tag, two numbers, time, address, then the server's
        // reply; the tag must belong to the requested protocol, so this SMTP line gives nothing
        // for IMAP.
        const string smtp = "\"SMTPD\"\t4312\t12\t\"2026-01-01 10:00:00.000\"\t\"203.0.113.5\"\t\"SENT: 535 Authentication failed. Restarting authentication process.\"";
        Assert.Equal(Protocol.Smtp, FailureParser.ParseLogLine(Protocol.Smtp, smtp, null, T)!.Protocol);
        Assert.Null(FailureParser.ParseLogLine(Protocol.Imap, smtp, null, T));
        const string imap = "\"IMAPD\"\t1\t2\t\"x\"\t\"203.0.113.6\"\t\"SENT: A1 NO Authentication failed. invalid username or password. (LOGINDELAY: 14s)\"";
        Assert.NotNull(FailureParser.ParseHMail(Protocol.Imap, imap, T));
        // The text before NO may vary, here two tokens instead of A1.
        Assert.NotNull(FailureParser.ParseHMail(Protocol.Imap, imap.Replace("A1 NO", "A A NO"), T));
        const string pop = "\"POP3D\"\t1\t2\t\"x\"\t\"203.0.113.7\"\t\"SENT: -ERR Invalid user name or password.\"";
        Assert.NotNull(FailureParser.ParseHMail(Protocol.Pop3, pop, T));
        // For POP3 only the -ERR failure text counts; a +OK reply gives nothing.
        Assert.Null(FailureParser.ParseHMail(Protocol.Pop3, pop.Replace("-ERR Invalid user name or password.", "+OK"), T));
    }

    [Fact]
    public void MySql_HostMustBeAnAddress()
    {
        // The address is the quoted host after @; a host name or a second @-host rejects the line.
        var e = FailureParser.ParseLogLine(Protocol.MySql, "2026-01-01T10:00:00Z 8 [Note] Access denied for user 'root'@'203.0.113.8' (using password: YES)", null, T)!;
        Assert.Equal(("203.0.113.8", "root"), (e.Ip.ToString(), e.User));
        Assert.Null(FailureParser.ParseMySql("Access denied for user 'root'@'evil.example' (using password: YES)", T));
        Assert.Null(FailureParser.ParseMySql("Access denied for user 'a'@'1.1.1.1'@'2.2.2.2' (using password: YES)", T));
    }

    [Fact]
    public void Sip_AddressFromFailedHostOnly()
    {
        // The address comes from the failed-for part with its port removed and the user from the
        // sip URI, whose host is ignored.
        var e = FailureParser.ParseLogLine(Protocol.Sip,
            "NOTICE[1] chan_sip.c: Registration from '<sip:100@evil.example>' failed for '203.0.113.9:5060' - Wrong password", null, T)!;
        Assert.Equal(("203.0.113.9", "100"), (e.Ip.ToString(), e.User));
        // A bracketed IPv6 address is accepted, while a host name in the failed-for part gives
        // nothing.
        Assert.Equal("2001:db8::1", FailureParser.ParseSip("Registration from '<sip:1@x>' failed for '[2001:db8::1]:5060' - No matching peer found", T)!.Ip.ToString());
        Assert.Null(FailureParser.ParseSip("Registration from '<sip:100@x>' failed for 'pbx.example:5060' - Wrong password", T));
    }

    [Fact]
    public void AspNet_FromPropertiesOrMessage()
    {
        // Builds 25 properties with the address at index 19 and a padded user at index 24; the
        // user is trimmed, and a list cut to 19 items, which has no index 19, yields nothing.
        var props = Enumerable.Range(0, 25).Select(i => (string?)$"p{i}").ToList();
        props[19] = "203.0.113.10";
        props[24] = " alice ";
        Assert.Equal(("203.0.113.10", "alice"), (FailureParser.ParseAspNet(props, T)!.Ip.ToString(), FailureParser.ParseAspNet(props, T)!.User));
        Assert.Null(FailureParser.ParseAspNet(props.Take(19).ToList(), T));
        // The message form reads the "User host address:" and "Name to authenticate:" lines, and
        // the address marker twice rejects it.
        var m = FailureParser.ParseAspNet("Event message\r\nUser host address: 203.0.113.11\r\nName to authenticate: bob\r\n", T)!;
        Assert.Equal(("203.0.113.11", "bob"), (m.Ip.ToString(), m.User));
        Assert.Null(FailureParser.ParseAspNet("User host address: 1.1.1.1 User host address: 2.2.2.2", T));
    }
}

public class W3cLogTests
{
    [Fact]
    public void ReadsByLatestFieldsAndDropsLinesBeforeThem()
    {
        var log = new W3cLog();
        // Lines before any #Fields header are dropped, and the header line itself returns null.
        Assert.Null(log.Read("2026-01-01 10:00:00 1.1.1.1"));
        Assert.Null(log.Read("#Fields: date time c-ip"));
        // Fractional seconds are kept, so .5 becomes 500 ms read as UTC; a field not in the header
        // reads as null.
        var r = log.Read("2026-01-01 10:00:00.5 1.1.1.1")!;
        Assert.Equal(("1.1.1.1", new DateTime(2026, 1, 1, 10, 0, 0, 500, DateTimeKind.Utc)), (r["c-ip"], r.TimeUtc));
        Assert.Null(r["cs-username"]);
        // A new #Fields header replaces the old mapping: a - value reads as null, values beyond
        // the fields are ignored, and without a time field TimeUtc is null.
        log.Read("#Fields: c-ip date");
        var r2 = log.Read("2.2.2.2 - extra")!;
        Assert.Equal(("2.2.2.2", null), (r2["c-ip"], r2["date"]));
        Assert.Null(r2.TimeUtc);
    }
}

public class DisplayTextTests
{
    [Fact]
    public void StripsFormatCharsCollapsesSpaceAndCuts()
    {
        // Format characters such as the right-to-left override are removed, runs of whitespace
        // including tabs and line breaks collapse to one space, the ends are trimmed, and null
        // becomes empty.
        Assert.Equal("ab c", DisplayText.Clean("  a\u202Eb\t\r\n c  "));
        Assert.Equal("", DisplayText.Clean(null));
        // 300 characters are cut to MaxLength and an ellipsis is appended, giving MaxLength + 1.
        var longText = DisplayText.Clean(new string('x', 300));
        Assert.Equal(DisplayText.MaxLength + 1, longText.Length);
        Assert.EndsWith("…", longText);
    }
}

public class EventProvidersTests
{
    [Fact]
    public void ClosedAllowlistPerProtocol()
    {
        // Names are matched against a fixed list per protocol: an instance-suffixed name passes
        // but one that merely starts with the same letters does not; for Rdp any non-null name
        // passes.
        Assert.True(EventProviders.Accepts(Protocol.MsSql, "MSSQL$SQLEXPRESS"));
        Assert.False(EventProviders.Accepts(Protocol.MsSql, "MSSQLFAKE"));
        Assert.True(EventProviders.Accepts(Protocol.MySql, "MariaDB"));
        Assert.True(EventProviders.Accepts(Protocol.AspNetWebForms, "ASP.NET 4.0.30319.0"));
        Assert.False(EventProviders.Accepts(Protocol.MsVpn, "Other"));
        Assert.True(EventProviders.Accepts(Protocol.Rdp, "anything"));
        Assert.False(EventProviders.Accepts(Protocol.Rdp, null));
    }
}
