using System.Collections.Concurrent;
using LanreZa.Core;
using Microsoft.Extensions.Logging;

namespace LanreZa.Service;

/// <summary>
/// Tails the log files of the protected services for login failures.
///
/// All enabled protocols reading one log path share one feed, so it is read
/// once per poll and every line is offered to each of them in turn.
/// </summary>
public sealed class LogFileWatchers
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    // How old a log file may be and still be watched.
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(2);

    private readonly ConcurrentDictionary<Protocol, byte> _available = new();
    /// <summary>
    /// Touched only from the poll loop, so it needs no locking, unlike the availability set read by
    /// other threads.
    /// </summary>
    private readonly Dictionary<string, Feed> _feeds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<LogFileWatchers> _log;
    private readonly SemaphoreSlim _wake = new(0);

    /// <summary>
    /// Replaced whole by Configure and read once per poll into a local, so a poll works on one
    /// consistent map while the settings change.
    /// </summary>
    private volatile Dictionary<string, Protocol[]> _config = new();

    public LogFileWatchers(ILogger<LogFileWatchers> log) => _log = log;

    /// <summary>Whether a watched protocol's log file currently exists.</summary>
    public bool IsAvailable(Protocol p) => _available.ContainsKey(p);

    /// <summary>Fires when the set of available protocols changes.</summary>
    public event Action? AvailabilityChanged;

    public void Configure(GuardSettings s)
    {
        // Several protocols usually share one folder, and then one physical read
        // serves them all. A protocol with a full path of its own gets a feed of
        // its own for it.
        _config = ProtocolInfo.All
            .Where(i => s.For(i.Protocol).Enabled)
            .Select(i => (i.Protocol, Path: LogPaths.Effective(i, s.For(i.Protocol))))
            .Where(x => x.Path is not null && LogPaths.IsValid(x.Path!))
            .GroupBy(x => x.Path!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Protocol).ToArray(), StringComparer.OrdinalIgnoreCase);
        _wake.Release();
    }

    public async Task RunAsync(Action<FailureEvent> onFailure, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { Poll(onFailure); }
            catch (Exception ex) { _log.LogError(ex, "Log file poll failed"); }

            // Poll on a timer, but wake straight away when the config changes.
            await _wake.WaitAsync(Interval, ct);
            // A burst of Configure calls can leave the semaphore counted several times; draining
            // it here makes them cost one extra poll rather than one per call.
            while (_wake.Wait(0)) { /* coalesce a burst of changes */ }
        }
    }

    private void Poll(Action<FailureEvent> onFailure)
    {
        var config = _config;
        var now = DateTime.UtcNow;

        // A feed that is no longer watched is dropped, and its position with it.
        foreach (var path in _feeds.Keys.Where(k => !config.ContainsKey(k)).ToList())
        {
            _feeds.Remove(path);
            _log.LogInformation("Stopped watching {Path}", path);
        }

        var available = new HashSet<Protocol>();

        foreach (var (path, protocols) in config)
        {
            // A feed is tied to the format it reads as well as to its path, so a
            // change of format starts a new one.
            var w3c = protocols.Any(FailureParser.IsW3c);
            // A feed reads as W3C if any of its protocols does, so adding or removing such a
            // protocol on a shared path changes the format and restarts every file position on
            // that path.
            if (!_feeds.TryGetValue(path, out var feed) || feed.W3c != w3c)
            {
                // The new feed's start time decides which files count as pre-existing, so files
                // already present are skipped to their end instead of replayed.
                _feeds[path] = feed = new Feed(path, w3c, now);
                _log.LogInformation("Watching {Path} for {Protocols}", path, string.Join(", ", protocols));
            }

            feed.Protocols = protocols;

            // Only count the protocols whose log actually exists.
            if (LogPaths.Exists(path)) available.UnionWith(protocols);
        }

        UpdateAvailability(available);

        foreach (var feed in _feeds.Values)
            Read(feed, onFailure);
    }

    /// <summary>Records which protocols have a log to read, and raises
    /// AvailabilityChanged whenever that set changes.</summary>
    private void UpdateAvailability(HashSet<Protocol> available)
    {
        var changed = false;
        foreach (var p in Enum.GetValues<Protocol>())
        {
            // Both calls return true only on a real change, so the event fires at most once per
            // poll and never when the set is unchanged.
            if (available.Contains(p)) changed |= _available.TryAdd(p, 0);
            else changed |= _available.TryRemove(p, out _);
        }
        if (changed) AvailabilityChanged?.Invoke();
    }

    private void Read(Feed feed, Action<FailureEvent> onFailure)
    {
        // Case-insensitive so that the same file reached under another casing is not dropped as
        // aged out.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in LogPaths.Candidates(feed.Path, DateTime.UtcNow, MaxAge))
        {
            seen.Add(file.FullName);
            try
            {
                if (!feed.Files.TryGetValue(file.FullName, out var st))
                    feed.Files[file.FullName] = st = new FileState(new LogTail(file.FullName, 0));

                if (!st.Ready)
                {
                    // A file that existed before this watch started is skipped to
                    // its end - of a W3C log only the header lines are read, so the
                    // rows written later can be parsed. One created since is read
                    // from the top.
                    if (file.CreationTimeUtc < feed.StartedUtc)
                    {
                        // Ready stays false while the initial read cannot finish, so the skip or
                        // the header scan is retried on the next poll before any line is
                        // dispatched.
                        st.Ready = feed.W3c
                            ? st.Tail.Read(line => { if (line.StartsWith('#')) st.W3c.Read(line); })
                            : st.Tail.SkipToEnd();
                        continue;
                    }
                    st.Ready = true;
                    _log.LogInformation("Reading new log file {File}", file.FullName);
                }

                // A false result from the tail replaces the file's state with a fresh one, so the
                // next poll reads it again from position zero.
                if (!st.Tail.Read(line => Dispatch(feed, st, line, onFailure)))
                    feed.Files[file.FullName] = new FileState(new LogTail(file.FullName, 0)) { Ready = true };
                // Only a read that completed clears the flag, which lets the next IO failure on
                // this file be logged again.
                st.Failed = false;
            }
            // The file may be locked by its writer. The watch retries on every
            // poll, so a failure is reported once until the file reads again.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure before the state was created has nothing to mark, so it is retried
                // silently each poll.
                if (feed.Files.TryGetValue(file.FullName, out var st) && !st.Failed)
                {
                    st.Failed = true;
                    _log.LogWarning("Cannot read {File}: {Message}", file.FullName, ex.Message);
                }
            }
        }

        // Drop files that aged out of the search window.
        foreach (var path in feed.Files.Keys.Where(k => !seen.Contains(k)).ToList())
            feed.Files.Remove(path);
    }

    private sealed record Feed(string Path, bool W3c, DateTime StartedUtc)
    {
        public Protocol[] Protocols { get; set; } = [];
        public Dictionary<string, FileState> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class FileState
    {
        public FileState(LogTail tail)
        {
            Tail = tail;
            W3c = new W3cLog();
        }

        public LogTail Tail { get; }
        public W3cLog W3c { get; }
        public bool Ready { get; set; }
        public bool Failed { get; set; }
    }

    private void Dispatch(Feed feed, FileState st, string line, Action<FailureEvent> onFailure)
    {
        // In a W3C log every line goes through the file's header state first,
        // which yields the record the parser reads.
        var record = feed.W3c ? st.W3c.Read(line) : null;
        var now = DateTime.UtcNow;
        foreach (var p in feed.Protocols)
        {
            try
            {
                // One protocol's parser throwing is logged and does not stop the others from
                // seeing the line.
                var ev = FailureParser.ParseLogLine(p, line, record, now);
                if (ev is not null) onFailure(ev);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Failed to parse {Protocol} log line", p); }
        }
    }
}
