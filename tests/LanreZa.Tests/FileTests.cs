/*
 * Tests LogTail, which hands back only the complete new lines of a growing log, and LogPaths,
 * which works out a protocol's log location and expands wildcards in it into files. Each test
 * class gets its own temporary folder, removed on dispose.
 */
using System.Text;
using LanreZa.Core;

namespace LanreZa.Tests;

public sealed class LogTailTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanreza-tail-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    private static List<string> Read(LogTail t)
    {
        var lines = new List<string>();
        Assert.True(t.Read(lines.Add));
        return lines;
    }

    [Fact]
    public void PartialLineWaitsCrlfAndBomStripped()
    {
        var path = Path.Combine(_dir, "a.log");
        File.WriteAllBytes(path, [.. Encoding.UTF8.Preamble, .. "first\r\nsec"u8]);
        var t = new LogTail(path);
        // The BOM and the CR before the line feed are dropped. "sec" has no line end yet, so it is
        // held back.
        Assert.Equal(["first"], Read(t));
        File.AppendAllText(path, "ond\nthird");
        // The held "sec" joins the appended "ond"; "third" again waits for its line end.
        Assert.Equal(["second"], Read(t));
        Assert.Empty(Read(t));
    }

    [Fact]
    public void TruncatedFileIsReadFromStartAndSkipToEndSkips()
    {
        var path = Path.Combine(_dir, "b.log");
        File.WriteAllText(path, "one\ntwo\nthree\n");
        var t = new LogTail(path);
        // Marks the three existing lines as read, so only the appended "four" comes back.
        Assert.True(t.SkipToEnd());
        File.AppendAllText(path, "four\n");
        Assert.Equal(["four"], Read(t));
        File.WriteAllText(path, "new\n");
        // The rewrite leaves the file shorter than the position already read, so reading starts
        // again from the beginning.
        Assert.Equal(["new"], Read(t));
        Assert.False(new LogTail(Path.Combine(_dir, "missing.log")).Read(_ => { }));
    }
}

public sealed class LogPathsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanreza-paths-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void EffectiveExpandsOverrideAndSkipsEndpointProtocols()
    {
        Environment.SetEnvironmentVariable("LANREZA_TEST_DIR", _dir);
        var ps = new ProtocolSettings { LogPath = " %LANREZA_TEST_DIR%/mysql.log " };
        // The %VAR% is expanded and the surrounding spaces are trimmed.
        Assert.Equal(_dir + "/mysql.log", LogPaths.Effective(ProtocolInfo.Get(Protocol.MySql), ps));
        Assert.Null(LogPaths.Effective(ProtocolInfo.Get(Protocol.MySql), new ProtocolSettings()));
        // Rdp gets no path even with an override set. MySql has none without an override, while
        // Imap has a default.
        Assert.Null(LogPaths.Effective(ProtocolInfo.Get(Protocol.Rdp), ps));
        Assert.NotNull(LogPaths.Effective(ProtocolInfo.Get(Protocol.Imap), new ProtocolSettings()));
        // the Windows default is not a fully qualified path here
        Assert.False(LogPaths.IsValid(LogPaths.Effective(ProtocolInfo.Get(Protocol.Ftp), new ProtocolSettings())!));
        Assert.True(LogPaths.IsValid(_dir + "/W3SVC*/*.log"));
        Assert.False(LogPaths.IsValid("relative/x.log"));
    }

    [Fact]
    public void WildcardDirectoriesAndCandidates()
    {
        var a = Directory.CreateDirectory(Path.Combine(_dir, "W3SVC1")).FullName;
        Directory.CreateDirectory(Path.Combine(_dir, "Other"));
        var now = DateTime.UtcNow;
        foreach (var (name, age) in new[] { ("u1.log", 10), ("u2.log", 5), ("u3.log", 0) })
        {
            var f = Path.Combine(a, name);
            File.WriteAllText(f, "x");
            File.SetLastWriteTimeUtc(f, now.AddDays(-age));
            File.SetCreationTimeUtc(f, now.AddDays(-age));
        }
        var pattern = _dir + "/W3SVC*/*.log";
        Assert.True(LogPaths.Exists(pattern));
        Assert.False(LogPaths.Exists(_dir + "/FTPSVC*/*.log"));
        Assert.Equal(3, LogPaths.Files(pattern).Count);
        // Files aged 10, 5 and 0 days against a two-day window leave only u3.log.
        Assert.Equal(["u3.log"], LogPaths.Candidates(pattern, now, TimeSpan.FromDays(2)).Select(f => f.Name));
        Assert.Equal(3, LogPaths.Files(a).Count);
    }
}
