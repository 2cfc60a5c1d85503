using System.Text;

namespace LanreZa.Core;

/// <summary>Sanitizer for log-sourced strings. Log contents are attacker-influenced; format
/// characters (including BiDi LRM/RLM, LRE/RLE, LRO/RLO, LRI/RLI) spoof direction, so they are
/// stripped, and control characters collapse like whitespace before storage or display.</summary>
public static class DisplayText
{
    public const int MaxLength = 256;

    /// <summary>Whitespace, separator and control runs collapse to a single space; format
    /// characters are stripped. Walks Unicode scalar values rather than UTF-16 code units.</summary>
    public static string Clean(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Capacity is capped at one more than MaxLength because a longer result is cut before it
        // is returned.
        var sb = new StringBuilder(Math.Min(s.Length, MaxLength + 1));
        bool pendingSpace = false;
        foreach (var rune in s.EnumerateRunes())
        {
            var cat = Rune.GetUnicodeCategory(rune);
            // Format characters vanish without leaving a space, so "a" + RLO + "b" becomes "ab",
            // not "a b".
            if (cat == System.Globalization.UnicodeCategory.Format) continue; // never spaces
            if (cat is System.Globalization.UnicodeCategory.LineSeparator
                    or System.Globalization.UnicodeCategory.ParagraphSeparator
                    or System.Globalization.UnicodeCategory.Control
                || Rune.IsWhiteSpace(rune))
            {
                // A run of whitespace before any visible text sets no pending space, so leading
                // whitespace is dropped; trailing runs are never flushed, so the result is also
                // trimmed at the end.
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(rune.ToString());
            // Length is counted in UTF-16 units, so the cut at 256 can split a surrogate pair
            // appended last; the ellipsis marks that text was dropped.
            if (sb.Length > MaxLength) return sb.ToString(0, MaxLength) + "…";
        }
        return sb.ToString();
    }
}
