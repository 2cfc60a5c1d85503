namespace LanreZa.Core;

/// <summary>The log path a product is monitored through: a user-set override of its default, with
/// environment variables expanded.</summary>
public static class LogPaths
{
    /// <summary>The user override when set, else the bundled default (both %VARS% expanded);
    /// null for endpoint-only protocols.</summary>
    public static string? Effective(ProtocolInfo info, ProtocolSettings ps)
    {
        if (!info.UsesLogFile) return null;
        var s = string.IsNullOrWhiteSpace(ps.LogPath) ? info.DefaultLogPath : ps.LogPath!;
        return string.IsNullOrWhiteSpace(s) ? null : Environment.ExpandEnvironmentVariables(s.Trim());
    }

    /// <summary>Structurally sane: fully qualified, with no invalid path characters and no invalid
    /// file name characters per segment (wildcards allowed).</summary>
    public static bool IsValid(string expanded)
    {
        if (!Path.IsPathFullyQualified(expanded) || expanded.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
        // Wildcards are removed from the invalid set so "*" and "?" segments pass.
        var bad = Path.GetInvalidFileNameChars().Except(Wild).ToArray(); // '*'/'?' are valid in patterns
        var root = Path.GetPathRoot(expanded)!;
        // Only segments below the root are checked, since the root's ':' is an invalid file-name
        // character.
        return expanded[root.Length..].Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .All(s => s.IndexOfAny(bad) < 0);
    }

    /// <summary>Whether the directory part of a fully expanded path matches at least one existing directory.</summary>
    public static bool Exists(string path)
    {
        var (dir, pattern) = Split(path);
        return Directories(dir).Count > 0;
    }

    /// <summary>
    /// Files come from every directory the pattern matches; a directory that fails to enumerate is
    /// skipped and the rest still count.
    /// </summary>
    public static List<FileInfo> Files(string path)
    {
        var (dir, pattern) = Split(path);
        var files = new List<FileInfo>();
        foreach (var d in Directories(dir))
            try { files.AddRange(new DirectoryInfo(d).EnumerateFiles(pattern)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // vanished/locked: other roots still count
        return files;
    }

    /// <summary>Per directory, the most recently touched file plus every file touched within maxAge.</summary>
    public static List<FileInfo> Candidates(string path, DateTime nowUtc, TimeSpan maxAge)
    {
        var list = new List<FileInfo>();
        // Grouping is case-insensitive, so the same folder reached by two spellings forms one
        // group.
        foreach (var grp in Files(path).GroupBy(f => f.DirectoryName!, StringComparer.OrdinalIgnoreCase))
        {
            // The newest file is always kept so a quiet log with nothing inside maxAge is still
            // tailed.
            var newest = grp.MaxBy(Touched)!;
            list.AddRange(grp.Where(f => ReferenceEquals(f, newest) || Touched(f) >= nowUtc - maxAge));
        }
        return list;
    }

    /// <summary>
    /// The later of write and creation time is used because a file copied or rotated into place can
    /// carry an older write time.
    /// </summary>
    private static DateTime Touched(FileInfo f) => f.LastWriteTimeUtc > f.CreationTimeUtc ? f.LastWriteTimeUtc : f.CreationTimeUtc;

    /// <summary>A pattern without wildcards that names an existing directory means that directory's files;
    /// anything else is directory + file-name pattern.</summary>
    private static (string Dir, string Pattern) Split(string path)
    {
        // Trailing separators are trimmed so "C:\logs\" is treated as the directory "C:\logs".
        path = path.TrimEnd(Separators);
        return path.IndexOfAny(Wild) < 0 && Directory.Exists(path)
            ? (path, "*")
            : (Path.GetDirectoryName(path) ?? "", Path.GetFileName(path));
    }

    /// <summary>Expands the pattern one path segment at a time below its root.</summary>
    private static List<string> Directories(string pattern)
    {
        var root = Path.GetPathRoot(pattern);
        // Relative or rootless patterns and absent drives match nothing.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return [];
        List<string> dirs = [root];
        foreach (var seg in pattern[root.Length..].Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var next = new List<string>();
            foreach (var d in dirs)
                if (seg.IndexOfAny(Wild) < 0) // literal segment ("system32"): one probe, not an enumeration
                {
                    var sub = Path.Combine(d, seg);
                    if (Directory.Exists(sub)) next.Add(sub);
                }
                else // wildcard segment: match pattern
                    try { next.AddRange(Directory.EnumerateDirectories(d, seg)); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            dirs = next;
        }
        return dirs;
    }

    private static readonly char[] Wild = ['*', '?'];
    private static readonly char[] Separators = ['\\', '/'];
}
