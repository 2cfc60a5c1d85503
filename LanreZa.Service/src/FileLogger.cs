/*
 * Writes log lines at Information and above to one file per local day in a directory, and every
 * logger shares the provider's lock so their appends don't interleave.
 */
using Microsoft.Extensions.Logging;

namespace LanreZa.Service;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dir;
    private readonly Lock _lock = new();

    public FileLoggerProvider(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        // The 14-day retention is enforced by pruning here.
        foreach (var f in Directory.EnumerateFiles(dir, "service-*.log"))
            if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)) { try { File.Delete(f); } catch (IOException) { } }
    }

    /// <summary>
    /// Keeps the text after the last dot, so "LanreZa.Service.EventWatchers" becomes
    /// "EventWatchers"; with no dot, LastIndexOf gives -1 and the whole name is kept.
    /// </summary>
    public ILogger CreateLogger(string category) =>
        new FileLogger(this, category[(category.LastIndexOf('.') + 1)..]);

    private void Write(string line)
    {
        lock (_lock)
        {
            try
            {
                // The file name uses the local date at write time, so lines go to a new file after
                // midnight; an IOException drops the line.
                var file = Path.Combine(_dir, $"service-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (IOException) { }
        }
    }

    public void Dispose() { }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> fmt)
        {
            if (!IsEnabled(level)) return;
            // The level tag is the level's first four letters upper-cased; for example, Warning
            // gives WARN and Information gives INFO.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level.ToString()[..4].ToUpperInvariant()}] {category}: {fmt(state, ex)}";
            if (ex != null) line += Environment.NewLine + ex;
            owner.Write(line);
        }
    }
}
