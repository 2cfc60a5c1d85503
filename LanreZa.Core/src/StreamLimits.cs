namespace LanreZa.Core;

/// <summary>Reads and copies that stop with InvalidDataException once a size limit is passed.</summary>
public static class StreamLimits
{
    /// <summary>Reads the whole stream as UTF-8 text (a BOM is dropped).</summary>
    public static async Task<string> ReadStringAsync(Stream src, long maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await CopyAsync(src, ms, maxBytes, ct);
        ms.Position = 0;
        using var reader = new StreamReader(ms, System.Text.Encoding.UTF8);
        return await reader.ReadToEndAsync(ct);
    }

    public static async Task CopyAsync(Stream src, Stream dst, long maxBytes, CancellationToken ct)
    {
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            total += n;
            if (total > maxBytes)
                throw new InvalidDataException($"More than {maxBytes} bytes");
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
        }
    }
}

/// <summary>Read-only view of a stream that throws InvalidDataException once more than maxBytes were read.</summary>
public sealed class LimitedStream(Stream inner, long maxBytes) : Stream
{
    private long _read;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _read; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        Count(await inner.ReadAsync(buffer, ct));

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    private int Count(int n)
    {
        _read += n;
        if (_read > maxBytes)
            throw new InvalidDataException($"More than {maxBytes} bytes");
        return n;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
