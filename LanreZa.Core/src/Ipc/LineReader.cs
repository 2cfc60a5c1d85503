using System.Text;

namespace LanreZa.Core.Ipc;

/// <summary>
/// Bounded, buffered line reader for the IPC channel. One read syscall pulls a whole batch of
/// pipelined requests out of the kernel instead of one byte per request, the per-line buffer
/// is reused and capped, and the delimiter scan is a vectorized <see cref="Array.IndexOf{T}"/>.
/// </summary>
public sealed class LineReader(Stream stream, int maxBytes = LineReader.DefaultMaxBytes)
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the cap on one line's length without its delimiter.
    /// </summary>
    public const int DefaultMaxBytes = 1 << 20;                   // larger than any request

    /// <summary>
    /// A single read fills at most 16 KiB; lines longer than that are built up across several reads
    /// in _line.
    /// </summary>
    private readonly byte[] _buf = new byte[16 * 1024];
    private int _start, _end;
    private readonly MemoryStream _line = new();
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// Next line without its line ending (<c>\n</c> or <c>\r\n</c>), or <c>null</c> at end of
    /// stream. Throws <see cref="InvalidDataException"/> when a peer sends more than
    /// <paramref name="maxBytes"/> without a delimiter.
    /// </summary>
    public async ValueTask<string?> ReadLineAsync(CancellationToken ct)
    {
        _line.SetLength(0);
        while (true)
        {
            if (_start == _end)
            {
                // Reset before refilling so the entire buffer is used again.
                _start = _end = 0;
                _end = await stream.ReadAsync(_buf, ct);
                // At end of stream a partial line without a trailing newline is still returned;
                // null only when nothing is pending.
                if (_end == 0) return _line.Length > 0 ? Take() : null;
            }

            int idx = Array.IndexOf(_buf, (byte)'\n', _start, _end - _start);
            int stop = idx >= 0 ? idx : _end;
            // Checked before writing, so _line never grows past maxBytes.
            if (_line.Length + (stop - _start) > maxBytes)
                throw new InvalidDataException($"Line longer than {maxBytes} bytes");

            _line.Write(_buf, _start, stop - _start);
            // Skips the newline; bytes after it stay in _buf for the next call.
            _start = idx >= 0 ? idx + 1 : _end;
            if (idx >= 0) return Take();
        }
    }

    private string Take()
    {
        var bytes = _line.GetBuffer().AsSpan(0, (int)_line.Length);
        // Strips a single trailing CR so CRLF and LF lines read the same.
        if (bytes.Length > 0 && bytes[^1] == (byte)'\r') bytes = bytes[..^1];
        return Utf8.GetString(bytes);
    }
}
