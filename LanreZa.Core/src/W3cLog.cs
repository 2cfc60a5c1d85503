using System.Globalization;

namespace LanreZa.Core;

/// <summary>One record of a W3C Extended Log.
/// Columns are read by their #Fields names, never by position.</summary>
public sealed class W3cRecord(IReadOnlyDictionary<string, int> fields, string[] values)
{
    /// <summary>
    /// Missing names, short lines, empty values and "-" all read as null.
    /// </summary>
    public string? this[string name] =>
        fields.TryGetValue(name, out var i) && i < values.Length && values[i] is { Length: > 0 } and not "-" ? values[i] : null;

    /// <summary>Record time, taken as UTC.</summary>
    public DateTime? TimeUtc => DateTime.TryParseExact(
        $"{this["date"]} {this["time"]}", ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFF"],
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
        ? t : null;
}

/// <summary>Stateful reader for one log file: remembers the #Fields names so records can be read in any
/// column order.</summary>
public sealed class W3cLog
{
    private Dictionary<string, int>? _fields;

    public bool HasFields => _fields is not null;

    public W3cRecord? Read(string line)
    {
        if (line.StartsWith('#'))
        {
            // A new #Fields line replaces the map, so a file that restarts its header mid-stream
            // is read with the newer columns.
            if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
            {
                var names = line[8..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first index of a duplicated field name.
                for (var i = 0; i < names.Length; i++) map.TryAdd(names[i], i);
                _fields = map;
            }
            return null;
        }
        // Data lines before any #Fields header are dropped, since their columns cannot be named.
        return _fields is null || string.IsNullOrWhiteSpace(line) ? null : new W3cRecord(_fields, line.Split(' '));
    }
}
