// Stand-in for the Windows event log (System.Diagnostics.Eventing.Reader) off Windows: only the members
// EventWatchers uses. A channel is a folder under LANREZA_EVENTLOG (default <temp>/lanreza-eventlog),
// named after the channel with '/' written '_'; each *.xml file that appears there after the watcher is
// enabled is one Windows event XML (System/Provider/@Name, System/EventID, System/TimeCreated/@SystemTime,
// EventData/Data[@Name], RenderingInfo/Message).
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType { LogName = 1, FilePath = 2 }

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message) { }
}

public sealed class EventLogQuery(string path, PathType pathType, string query)
{
    public string Path { get; } = path;
    public PathType PathType { get; } = pathType;
    public string Query { get; } = query;
}

public sealed class EventProperty
{
    internal EventProperty(object? value) => Value = value;
    public object? Value { get; }
}

public sealed class EventLogPropertySelector(IEnumerable<string> propertyQueries)
{
    internal IReadOnlyList<string> Paths { get; } = [.. propertyQueries];
}

public abstract class EventRecord : IDisposable
{
    public abstract string? ProviderName { get; }
    public abstract int Id { get; }
    public abstract DateTime? TimeCreated { get; }
    public abstract IList<EventProperty> Properties { get; }
    public abstract string? FormatDescription();
    /// <summary>
    /// Dispose does nothing in this stub; the Windows record releases its native event handle.
    /// </summary>
    public void Dispose() { }
}

public sealed partial class EventLogRecord : EventRecord
{
    private readonly List<(string? Name, string Value)> _data;
    private readonly string? _message;

    private EventLogRecord(string? provider, int id, DateTime? time, List<(string?, string)> data, string? message)
    {
        ProviderName = provider;
        Id = id;
        TimeCreated = time;
        _data = data;
        _message = message;
    }

    public override string? ProviderName { get; }
    public override int Id { get; }
    public override DateTime? TimeCreated { get; }
    /// <summary>
    /// Every value here is the raw text of a Data element, a string, whereas Windows gives typed
    /// values such as numbers.
    /// </summary>
    public override IList<EventProperty> Properties => [.. _data.Select(d => new EventProperty(d.Value))];
    /// <summary>
    /// Returns the stored RenderingInfo message instead of formatting one from the provider's
    /// message resources, as Windows does.
    /// </summary>
    public override string? FormatDescription() => _message;

    /// <summary>Reads selector paths of the form Event/EventData/Data[@Name='X'] by name.</summary>
    public IList<object?> GetPropertyValues(EventLogPropertySelector selector) =>
        [.. selector.Paths.Select(p => DataName().Match(p) is { Success: true } m
            ? _data.FirstOrDefault(d => d.Name == m.Groups[1].Value).Value : null)];

    [GeneratedRegex(@"Data\[@Name='([^']*)'\]")] private static partial Regex DataName();

    internal static EventLogRecord Parse(string file)
    {
        var root = XDocument.Load(file).Root ?? throw new XmlException("empty event");
        XElement? El(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        var system = El(root, "System");
        var time = El(system, "TimeCreated")?.Attribute("SystemTime")?.Value;
        return new EventLogRecord(
            El(system, "Provider")?.Attribute("Name")?.Value,
            int.TryParse(El(system, "EventID")?.Value, out var id) ? id : 0,
            DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null,
            [.. (El(root, "EventData")?.Elements() ?? []).Where(x => x.Name.LocalName == "Data")
                .Select(x => (x.Attribute("Name")?.Value, x.Value))],
            El(El(root, "RenderingInfo"), "Message")?.Value);
    }
}

public sealed class EventRecordWrittenEventArgs : EventArgs
{
    internal EventRecordWrittenEventArgs(EventRecord? record, Exception? error) { EventRecord = record; EventException = error; }
    public EventRecord? EventRecord { get; }
    public Exception? EventException { get; }
}

public sealed partial class EventLogWatcher : IDisposable
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);
    private readonly string _folder;
    private readonly int? _eventId;
    private readonly HashSet<string> _seen = [];
    private Timer? _timer;

    public EventLogWatcher(EventLogQuery query)
    {
        var root = Environment.GetEnvironmentVariable("LANREZA_EVENTLOG") is { Length: > 0 } r
            ? r : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanreza-eventlog");
        _folder = System.IO.Path.Combine(root, query.Path.Replace('/', '_'));
        // Only an EventID=n term of the query is honored and the rest of the XPath is ignored,
        // unlike Windows, which evaluates the whole query.
        _eventId = EventIdQuery().Match(query.Query) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;
    }

    [GeneratedRegex(@"EventID=(\d+)")] private static partial Regex EventIdQuery();

    public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

    public bool Enabled
    {
        get => _timer is not null;
        set
        {
            if (value == Enabled) return;
            if (!value) { _timer!.Dispose(); _timer = null; return; }
            Directory.CreateDirectory(_folder);
            _seen.UnionWith(Directory.GetFiles(_folder, "*.xml"));
            // Polls the folder every half second, so an event can show up to about 500 ms late.
            // Windows instead delivers events through a subscription as they are written.
            _timer = new Timer(_ => Scan(), null, Poll, Poll);
        }
    }

    private void Scan()
    {
        lock (_seen)
        {
            string[] files;
            try { files = Directory.GetFiles(_folder, "*.xml"); }
            catch (IOException) { return; }
            foreach (var file in files.Order(StringComparer.Ordinal))
            {
                if (_seen.Contains(file)) continue;
                EventLogRecord record;
                try { record = EventLogRecord.Parse(file); }
                catch (Exception e) when (e is XmlException or IOException)
                {
                    // A file still being written is read on a later scan; one that stays broken is dropped.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromSeconds(5)) _seen.Add(file);
                    continue;
                }
                _seen.Add(file);
                if (_eventId is null || record.Id == _eventId)
                    EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record, null));
            }
        }
    }

    public void Dispose() => Enabled = false;
}
