using System.Net;

namespace LanreZa.Core;

/// <summary>Cross-source dedupe: one attempt that produces both a security-log event and a
/// provider failure event counts once. Within the window, an event for the same IP from a
/// DIFFERENT source consumes the pending one and is not counted; repeated events from the same
/// source always count.</summary>
public sealed class FailureDedupe
{
    private readonly List<(IPAddress Ip, string Source, DateTime TimeUtc)> _pending = [];
    private readonly Lock _lock = new();

    public FailureDedupe(TimeSpan window) => Window = window;

    public TimeSpan Window { get; }

    /// <summary>True when the event should be persisted, false when it is a cross-source
    /// duplicate of an already-seen event.</summary>
    public bool ShouldCount(IPAddress ip, string source, DateTime timeUtc)
    {
        lock (_lock)
        {
            // Only entries older than the new event by more than Window are pruned, so events that
            // arrive out of order and later in time stay pending.
            _pending.RemoveAll(p =>
                (timeUtc - p.TimeUtc).Duration() > Window && p.TimeUtc < timeUtc);

            // Same source never matches, so two events from one source both count; the match is
            // removed so one event cancels at most one other.
            int match = _pending.FindIndex(p =>
                p.Source != source && p.Ip.Equals(ip) && (timeUtc - p.TimeUtc).Duration() <= Window);
            if (match >= 0)
            {
                _pending.RemoveAt(match);
                return false;
            }

            _pending.Add((ip, source, timeUtc));
            return true;
        }
    }
}
