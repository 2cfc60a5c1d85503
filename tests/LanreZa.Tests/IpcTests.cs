/*
 * Tests for the pipe protocol's building blocks: LineReader splits a byte stream into lines under
 * a length cap, PipeJson builds and parses request, response, error and event messages, and
 * ErrorCodes turns a code and its arguments into text.
 */
using System.Text;
using System.Text.Json;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Tests;

public class LineReaderTests
{
    [Fact]
    public async Task SplitsBatchedLinesAndReturnsTrailingPartial()
    {
        // CRLF and LF both end a line, an empty line comes back as an empty string, bytes after
        // the last newline are returned as a final line, and only after that does the reader
        // return null for end of stream.
        var r = new LineReader(new MemoryStream("a\r\nbb\n\nlast"u8.ToArray()));
        var ct = CancellationToken.None;
        Assert.Equal("a", await r.ReadLineAsync(ct));
        Assert.Equal("bb", await r.ReadLineAsync(ct));
        Assert.Equal("", await r.ReadLineAsync(ct));
        Assert.Equal("last", await r.ReadLineAsync(ct));
        Assert.Null(await r.ReadLineAsync(ct));
    }

    [Fact]
    public async Task OverlongLineThrows()
    {
        // With maxBytes 5 a five-byte line still passes; the seven-byte line after it throws
        // rather than being cut short.
        var r = new LineReader(new MemoryStream(Encoding.ASCII.GetBytes("12345\nabcdefg\n")), maxBytes: 5);
        Assert.Equal("12345", await r.ReadLineAsync(default));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await r.ReadLineAsync(default));
    }
}

public class PipeJsonTests
{
    [Fact]
    public void RequestResponseErrorAndEventRoundTrip()
    {
        var req = PipeJson.Parse(PipeJson.Request(7, PipeTypes.GetBlocks, new BlocksQuery(BlockSource.GeoIP, "1.2", 0, 50)));
        // A request carries its id and type, counts as ok and is not an event.
        Assert.Equal((7, "GetBlocks", true, false), (req.Id, req.Type, req.Ok, req.IsEvent));
        Assert.Equal(new BlocksQuery(BlockSource.GeoIP, "1.2", 0, 50), req.BodyAs<BlocksQuery>());
        // Enum values are written as their names, not as numbers.
        Assert.Contains("\"GeoIP\"", PipeJson.Request(1, "x", new BlocksQuery(BlockSource.GeoIP, null, 0, 1)));

        // A response built without a body reads back as null.
        Assert.Null(PipeJson.Parse(PipeJson.Response(3)).BodyAs<string>());
        var err = PipeJson.Parse(PipeJson.Error(4, "bad", ErrorCodes.InvalidIp, ["x"]));
        Assert.Equal((4, false, "InvalidIp", "x"), (err.Id, err.Ok, err.ErrorCode, err.ErrorArgs![0]));
        var ev = PipeJson.Parse(PipeJson.Event(PipeTypes.Unblocked, "1.2.3.4"));
        // Events carry id 0, which is how they are told apart from replies.
        Assert.Equal((0, true, "1.2.3.4"), (ev.Id, ev.IsEvent, ev.BodyAs<string>()));
        // A JSON null is refused with JsonException; text that is not JSON throws a subtype of it,
        // hence ThrowsAny.
        Assert.Throws<JsonException>(() => PipeJson.Parse("null"));
        Assert.ThrowsAny<JsonException>(() => PipeJson.Parse("not json"));
    }

    [Fact]
    public void ErrorCodesFormatFallsBackToTheCode()
    {
        Assert.Equal("Invalid IP address or CIDR: x", ErrorCodes.Format(ErrorCodes.InvalidIp, ["x"]));
        // An unknown code formats to itself, while a known template given too few arguments throws
        // FormatException instead of printing a partial message.
        Assert.Equal("SomethingNew", ErrorCodes.Format("SomethingNew", []));
        Assert.Throws<FormatException>(() => ErrorCodes.Format(ErrorCodes.InvalidLogPath, ["only one"]));
    }
}
