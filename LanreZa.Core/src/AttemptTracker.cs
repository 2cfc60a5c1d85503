using System.Net;

namespace LanreZa.Core;

/// <summary>
/// Sliding window of failure timestamps per (source IP, protocol): registering an attempt
/// reports whether a configured burst threshold was reached. The map is bounded: at capacity,
/// the stalest keys are evicted (Evicted counts them).
/// </summary>
public sealed class AttemptTracker
{
    public const int DefaultMaxKeys = 100_000;

    private readonly Lock _lock = new();
    private readonly Dictionary<(string Ip, Protocol Protocol), Queue<DateTime>> _map = new();
    private int _maxKeys = DefaultMaxKeys;
    private long _evicted;

    public AttemptTracker(int maxKeys = DefaultMaxKeys) => _maxKeys = maxKeys;

    public int Count { get { lock (_lock) return _map.Count; } }
    public long Evicted => Interlocked.Read(ref _evicted);

    /// <param name="nowUtc">Must be single source of truth across callers.</param>
    /// <returns>true when the window holds ≥ max entries after this registration.</returns>
    public bool Register(IPAddress ip, Protocol protocol, DateTime nowUtc, int max, TimeSpan window)
        => Register(ip.ToString(), protocol, nowUtc, max, window);

    public bool Register(string key, Protocol protocol, DateTime nowUtc, int max, TimeSpan window)
    {
        // Keys are compared as strings, so the IPAddress overload and a raw string caller share an
        // entry only when the text matches exactly.
        var k = (key, protocol);
        lock (_lock)
        {
            if (!_map.TryGetValue(k, out var q))
            {
                // Math.Max guards a zero or negative capacity: with maxKeys 0 the map still holds
                // one key before evicting.
                if (_map.Count >= Math.Max(1, _maxKeys))
                    EvictOldest();
                _map[k] = q = new Queue<DateTime>();
            }
            q.Enqueue(nowUtc);
            // Timestamps are expected in non-decreasing order; an entry exactly one window old is
            // dropped, so with a 60s window a failure at 10:00:00 no longer counts at 10:01:00.
            while (q.Count > 0 && q.Peek() <= nowUtc - window)
                q.Dequeue();
            // A max of zero or less behaves as 1, so the first attempt fires.
            if (q.Count < Math.Max(1, max))
                return false;
            // Removing the key clears its history, so the next report needs a full new burst of
            // max failures.
            _map.Remove(k); // latch: each key fires once, then re-arms
            return true;
        }
    }

    /// <summary>
    /// Removes the 10% of keys (min 1) with the stalest last-failure timestamps, which keeps memory bounded.
    /// </summary>
    private void EvictOldest()
    {
        // With 250 keys, 25 are evicted; below 20 keys exactly one goes. The count added to
        // Evicted is n even if fewer keys existed.
        var n = Math.Max(1, _map.Count / 10);
        foreach (var key in _map.OrderBy(kv => kv.Value.Count > 0 ? kv.Value.Last() : DateTime.MinValue)
                     .Take(n).Select(kv => kv.Key).ToList())
            _map.Remove(key);
        Interlocked.Add(ref _evicted, n);
    }

    /// <summary>Remove entries fully outside the given window (hygiene for dormant keys).</summary>
    public void Prune(DateTime nowUtc, TimeSpan maxWindow)
    {
        lock (_lock)
        {
            // The snapshot lets keys be removed while iterating the dictionary.
            foreach (var kv in _map.ToList())
            {
                var (_, q) = kv;
                while (q.Count > 0 && q.Peek() <= nowUtc - maxWindow)
                    q.Dequeue();
                if (q.Count == 0)
                    _map.Remove(kv.Key);
            }
        }
    }
}
