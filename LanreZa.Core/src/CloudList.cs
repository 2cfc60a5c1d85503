namespace LanreZa.Core;

/// <summary>Pure parsing rules for remote blocklists.</summary>
public static class CloudList
{
    /// <summary>Remote feeds never grow unbounded.</summary>
    public const int MaxEntries = 200_000;
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes.
    /// </summary>
    public const long MaxBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Only absolute https URLs with a host pass. Null, http, file and relative URLs return false.
    /// </summary>
    public static bool IsAllowedUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(u.Host);

    /// <summary>Parses one address or prefix per line (comments allowed), removes too broad, whitelisted and duplicate entries.</summary>
    public static IReadOnlyList<IpRange> Parse(string text, Whitelist whitelist, int maxEntries = MaxEntries)
    {
        var seen = new HashSet<IpRange>();
        var list = new List<IpRange>();
        foreach (var line in text.Split('\n'))
        {
            // Once maxEntries distinct entries are kept, the rest of the feed is ignored without
            // an error.
            if (list.Count >= maxEntries) break;
            var s = line;
            // A '#' or ';' anywhere ends the line. Only the first token before it is used.
            int hash = s.IndexOfAny(['#', ';']);
            if (hash >= 0) s = s[..hash];
            var entry = s.Split([',', ' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (!IpRange.TryParse(entry, out var r)) continue;
            if (r.IsTooBroad || whitelist.Overlaps(r)) continue;
            if (seen.Add(r)) list.Add(r);
        }
        return list;
    }
}
