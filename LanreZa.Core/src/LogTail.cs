namespace LanreZa.Core;

/// <summary>Reads complete lines appended to a log file since the last read, without holding the file open between
/// reads. The file is opened with FileShare.ReadWrite|Delete so the writer and rotation are not blocked. A partial
/// trailing line waits for the next read; a truncated file is read again from the start.</summary>
public sealed class LogTail(string path, long offset = 0)
{
    /// <summary>
    /// 1 MiB: a longer unterminated line is discarded rather than buffered without limit.
    /// </summary>
    private const int MaxPartial = 1 << 20; // longest partial line kept
    private byte[] _partial = [];
    /// <summary>
    /// A tail resumed mid-file must not strip a BOM, which can only occur at offset 0.
    /// </summary>
    private bool _fileStart = offset == 0;

    public string Path { get; } = path;
    public long Offset { get; private set; } = offset;

    /// <summary>Moves to the end of the file so only lines appended later are read.
    /// The bool is whether the file could be opened.</summary>
    public bool SkipToEnd()
    {
        // The length is taken once at skip time; bytes written later are read by the next Read.
        using (var fs = Open()) { if (fs is null) return false; Offset = fs.Length; }
        _partial = []; _fileStart = Offset == 0;
        return true;
    }

    /// <summary>Passes each new complete line to onLine. The bool is whether the file could be opened.</summary>
    public bool Read(Action<string> onLine)
    {
        var fs = Open();
        if (fs is null) return false;
        using var _ = fs;
        // A file shorter than the saved offset is assumed replaced, so it is reread from 0 and
        // pending partial bytes are dropped.
        if (fs.Length < Offset) { Offset = 0; _partial = []; _fileStart = true; } // truncated: rotated in place
        if (fs.Length == Offset) return true; // caught up
        fs.Position = Offset;
        var buf = new byte[64 * 1024];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            // Offset advances past partial bytes too; they are held in _partial instead of being
            // reread.
            Offset += n;
            var lineStart = 0;
            for (var i = 0; i < n; i++)
                if (buf[i] == (byte)'\n')
                {
                    Emit(buf.AsSpan(lineStart, i - lineStart), onLine);
                    lineStart = i + 1;
                }
            // Dropping an oversized partial means its remainder is later emitted as a separate,
            // truncated line.
            if (lineStart < n) // a partial trailing write waits for the next event
                _partial = _partial.Length + (n - lineStart) <= MaxPartial
                    ? [.. _partial, .. buf.AsSpan(lineStart, n - lineStart)] : []; // over the cap: dropped
        }
        return true;
    }

    private void Emit(ReadOnlySpan<byte> tail, Action<string> onLine)
    {
        var line = tail;
        // Partial bytes from earlier reads are prefixed to the first line completed in this read.
        if (_partial.Length > 0) { byte[] joined = [.. _partial, .. tail]; line = joined; _partial = []; }
        // a UTF-8 BOM at the start of the file is not part of the first line
        if (_fileStart && line.StartsWith(System.Text.Encoding.UTF8.Preamble)) line = line[System.Text.Encoding.UTF8.Preamble.Length..];
        _fileStart = false;
        // Only one trailing CR is removed, so both LF and CRLF files yield the same text.
        if (line is [.., 0x0D]) line = line[..^1]; // CRLF → strip \r
        onLine(System.Text.Encoding.UTF8.GetString(line));
    }

    private FileStream? Open()
    {
        // bufferSize 1 disables FileStream buffering, since reads already use a 64 KiB buffer;
        // other open errors, such as access denied, propagate.
        try { return new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.SequentialScan); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }
}
