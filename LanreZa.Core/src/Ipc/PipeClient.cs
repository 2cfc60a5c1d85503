using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;

namespace LanreZa.Core.Ipc;

/// <summary>A failed pipe call: an error reply (with its code and arguments when the service sent one),
/// no connection, or a connection lost while waiting.</summary>
public sealed class PipeCallException(string message, string? code = null, string[]? args = null) : Exception(message)
{
    public string? Code { get; } = code;
    public string[] Args { get; } = args ?? [];
}

/// <summary>
/// Client end of the service pipe: one JSON line per message. Calls may overlap; each reply is matched
/// to its request by id. Pushed events are raised through <see cref="EventReceived"/> on a pool thread.
/// </summary>
public sealed class PipeClient(string pipeName) : IDisposable
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<PipeMessage>> _pending = new();
    private readonly SemaphoreSlim _write = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private int _nextId;

    public bool Connected => _pipe?.IsConnected == true;

    /// <summary>A pushed event (Blocked, Unblocked, StatusChanged, UpdateInstalling).</summary>
    public event Action<PipeMessage>? EventReceived;

    /// <summary>The service closed the connection or went away.</summary>
    public event Action? Disconnected;

    /// <summary>Connects to the service; false when it does not answer within the timeout.</summary>
    public async Task<bool> ConnectAsync(int timeoutMs = 2000, CancellationToken ct = default)
    {
        Close();
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(timeoutMs, ct); }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            return false;
        }
        _pipe = pipe;
        _writer = new StreamWriter(pipe, Utf8);
        _ = ReadLoop(pipe);
        return true;
    }

    /// <summary>Sends a request and waits for its reply's body.</summary>
    public async Task<T?> Call<T>(string type, object? body = null)
    {
        var writer = _writer;
        if (!Connected || writer is null) throw new PipeCallException("Not connected to the LanreZa service.");
        var id = Interlocked.Increment(ref _nextId);
        var reply = new TaskCompletionSource<PipeMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        await _write.WaitAsync();
        try
        {
            await writer.WriteLineAsync(PipeJson.Request(id, type, body));
            await writer.FlushAsync();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            _pending.TryRemove(id, out _);
            throw new PipeCallException("The connection to the LanreZa service was lost.");
        }
        finally { _write.Release(); }

        var m = await reply.Task;
        if (!m.Ok)
            throw m.ErrorCode is { } code
                ? new PipeCallException(ErrorCodes.Format(code, m.ErrorArgs ?? []), code, m.ErrorArgs)
                : new PipeCallException(m.Error ?? "The request failed.");
        return m.BodyAs<T>();
    }

    private async Task ReadLoop(NamedPipeClientStream pipe)
    {
        try
        {
            var reader = new LineReader(pipe);
            while (await reader.ReadLineAsync(default) is { } line)
            {
                PipeMessage m;
                try { m = PipeJson.Parse(line); }
                catch (System.Text.Json.JsonException) { continue; }
                if (m.IsEvent) EventReceived?.Invoke(m);
                else if (_pending.TryRemove(m.Id, out var waiting)) waiting.TrySetResult(m);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException) { }
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var waiting))
                waiting.TrySetException(new PipeCallException("The connection to the LanreZa service was lost."));
        if (ReferenceEquals(pipe, _pipe)) Disconnected?.Invoke();
    }

    private void Close()
    {
        _pipe?.Dispose();
        _pipe = null;
        _writer = null;
    }

    public void Dispose() => Close();
}
