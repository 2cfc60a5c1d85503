/*
 * Subscribes to Windows event log channels, turns matching records into FailureEvent values and
 * hands them to a callback, while tracking which protocols have a working primary source. Start
 * builds one EventLogWatcher per Source entry. Each record is filtered by provider where required,
 * parsed by that entry's delegate, sent through a dedupe if it is an RDP failure, and then passed
 * to onFailure. Sources marked Supplement never change availability, so RDP counts as available
 * only through the Security watcher. Dispose stops and releases the watchers that Start created.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using LanreZa.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LanreZa.Service;

public sealed class EventWatchers(ILogger<EventWatchers> log) : IDisposable
{
    private const string RdpCoreChannel = "Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational";
    private static readonly string[] RdpFields = ["LogonType", "IpAddress", "TargetUserName"];
    private static readonly EventLogPropertySelector RdpSelector = new(
        RdpFields.Select(f => $"Event/EventData/Data[@Name='{f}']"));
    private static readonly EventLogPropertySelector RdpCoreSelector =
        new(["Event/EventData/Data[@Name='IPString']"]);
    private readonly List<EventLogWatcher> _watchers = [];
    private readonly FailureDedupe _rdpDedupe = new(TimeSpan.FromSeconds(5));
    /// <summary>
    /// Start and the watcher callbacks update this set, and IsAvailable reads it.
    /// </summary>
    private readonly ConcurrentSet _available = new();
    /// <summary>
    /// Caches registry lookups by provider name only, ignoring case; each entry holds the result
    /// and the time it was checked.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool OK, DateTime At)> _registered =
        new(StringComparer.OrdinalIgnoreCase);

    public bool IsAvailable(Protocol p) => _available.Contains(p);

    public void Start(Action<FailureEvent> onFailure)
    {
        foreach (var src in Sources)
        {
            try
            {
                var watcher = new EventLogWatcher(new EventLogQuery(src.Channel, PathType.LogName, src.Query));
                var protocol = src.Protocol;
                watcher.EventRecordWritten += (_, e) =>
                {
                    if (e.EventException is { } err)
                    {
                        log.LogWarning("Event subscription error for {Protocol} ({Channel}): {Message}", protocol, src.Channel, err.Message);
                        // A failed subscription marks a primary source's protocol unavailable;
                        // errors from a supplement source are only logged.
                        if (!src.Supplement) _available.Remove(protocol);
                        return;
                    }
                    if (e.EventRecord is not { } record) return;
                    using (record)
                    {
                        try
                        {
                            // Only RDP failures go through _rdpDedupe, which is built with a
                            // 5-second window and also receives the channel, so both RDP channels
                            // share one dedupe; other protocols reach onFailure directly.
                            if (Accepts(src, record) && src.Parse(record) is { } f &&
                                (f.Protocol != Protocol.Rdp || _rdpDedupe.ShouldCount(f.Ip, src.Channel, f.TimeUtc)))
                                onFailure(f);
                        }
                        catch (Exception ex)
                        {
                            log.LogWarning(ex, "Failed to parse {Protocol} event", src.Protocol);
                        }
                    }
                };
                // Availability is set before enabling, and the watcher is listed first, so if
                // enabling throws, the catch below clears the flag and Dispose still releases the
                // watcher.
                if (!src.Supplement) _available.Add(src.Protocol);
                _watchers.Add(watcher);
                watcher.Enabled = true;
                // For the supplement RdpCore source this logs only if the Security watcher for RDP
                // started, since Sources lists that one first.
                if (_available.Contains(src.Protocol))
                    log.LogInformation("Watching {Channel} {Query} for {Protocol}", src.Channel, src.Query, src.Protocol);
            }
            catch (Exception e)
            {
                log.LogWarning("Cannot watch {Channel} for {Protocol}: {Message}", src.Channel, src.Protocol, e.Message);
                if (!src.Supplement) _available.Remove(src.Protocol);
            }
        }
    }

    private bool Accepts(Source src, EventRecord r)
    {
        if (!src.CheckProvider) return true;
        if (!EventProviders.Accepts(src.Protocol, r.ProviderName)) return false;
        // Provider filtering applies only to CheckProvider sources, and the registry check is
        // added only for the Application channel, so the MsVpn source on System skips it.
        return src.Channel != "Application" || IsRegistered(src.Channel, r.ProviderName);
    }

    // A provider with no registered message file is not trusted for this channel.
    private bool IsRegistered(string channel, string provider)
    {
        var now = DateTime.UtcNow;
        if (_registered.TryGetValue(provider, out var cached) && now - cached.At < TimeSpan.FromMinutes(10))
            return cached.OK;
        bool ok = false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\EventLog\{channel}\{provider}");
            ok = key?.GetValue("EventMessageFile") is string f && f.Length > 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException
            or IOException or ArgumentException) { }
        // Warns only when a provider is first seen as unregistered or turns unregistered; a
        // provider that is still unregistered when rechecked after 10 minutes stays silent.
        if (!ok && (!_registered.TryGetValue(provider, out var prev) || prev.OK))
            log.LogWarning("Ignoring {Channel} events from provider {Provider}: no registered message file", channel, provider);
        _registered[provider] = (ok, now);
        return ok;
    }

    /// <summary>
    /// A record without TimeCreated gets the current local time, converted to UTC like the others.
    /// </summary>
    private static DateTime Time(EventRecord r) => (r.TimeCreated ?? DateTime.Now).ToUniversalTime();
    private static List<string?>? Props(EventRecord r)
    {
        try { return r.Properties.Select(p => p.Value?.ToString()).ToList(); }
        catch (EventLogException) { return null; } // tolerate non-compliant providers
    }

    private static FailureEvent? ParseRdp(EventRecord r)
    {
        var values = ((EventLogRecord)r).GetPropertyValues(RdpSelector);
        var fields = new Dictionary<string, string>();
        // Maps the selector results back to names by position and stops at the shorter list; null
        // values become empty strings.
        for (int i = 0; i < RdpFields.Length && i < values.Count; i++)
            fields[RdpFields[i]] = values[i]?.ToString() ?? "";
        return FailureParser.ParseRdp(fields, Time(r));
    }

    private static FailureEvent? ParseRdpCore(EventRecord r)
    {
        var values = ((EventLogRecord)r).GetPropertyValues(RdpCoreSelector);
        var ip = values.Count > 0 ? values[0]?.ToString() : null;
        // Message text is fetched only when the IPString value is missing or blank.
        return FailureParser.ParseRdpCore(ip, string.IsNullOrWhiteSpace(ip) ? Message(r) : null, Time(r));
    }

    private static string? Message(EventRecord r)
    {
        string? message = null;
        try { message = r.FormatDescription(); } catch (EventLogException) { }
        // When FormatDescription throws or returns null, falls back to the property values joined
        // by spaces.
        return message ?? string.Join(" ", r.Properties.Select(p => p.Value?.ToString()));
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers)
        {
            // Each watcher is disabled before it is disposed, and clearing the list makes a second
            // Dispose do nothing.
            watcher.Enabled = false;
            watcher.Dispose();
        }
        _watchers.Clear();
    }

    private sealed record Source(Protocol Protocol, string Channel, string Query, Func<EventRecord, FailureEvent?> Parse,
        bool CheckProvider = false, bool Supplement = false)
    {
        /// <summary>
        /// Builds an XPath filter from an event ID; for example, 4625 gives
        /// "*[System[(EventID=4625)]]".
        /// </summary>
        public Source(Protocol protocol, string channel, int eventId, Func<EventRecord, FailureEvent?> parse,
            bool checkProvider = false, bool supplement = false)
            : this(protocol, channel, $"*[System[(EventID={eventId})]]", parse, checkProvider, supplement) { }
    }

    private sealed class ConcurrentSet
    {
        /// <summary>
        /// The byte values are unused, so the dictionary works as a thread-safe set of protocols.
        /// </summary>
        private readonly ConcurrentDictionary<Protocol, byte> _d = new();
        public void Add(Protocol p) => _d[p] = 0;
        public void Remove(Protocol p) => _d.TryRemove(p, out _);
        public bool Contains(Protocol p) => _d.ContainsKey(p);
    }

    /// <summary>
    /// Parsers that use Props switch to the message text when reading properties fails or returns
    /// fewer than expected (3, or 20 for ASP.NET). The MySql entry matches every Application event
    /// and relies on the provider check.
    /// </summary>
    private static readonly Source[] Sources =
    [
        new(Protocol.Rdp, "Security", 4625, ParseRdp),
        new(Protocol.Rdp, RdpCoreChannel, 140, ParseRdpCore, supplement: true),
        new(Protocol.MsSql, "Application", 18456,
            r => { var p = Props(r); return p is { Count: >= 3 } ? FailureParser.ParseMsSql(p, Time(r)) : FailureParser.ParseMsSql(Message(r), Time(r)); },
            checkProvider: true),
        new(Protocol.OpenSsh, "OpenSSH/Operational", 4, r => FailureParser.ParseOpenSsh(Message(r), Time(r))),
        new(Protocol.MsVpn, "System", 20271,
            r => { var p = Props(r); return p is { Count: >= 3 } ? FailureParser.ParseMsVpn(p, Time(r)) : FailureParser.ParseMsVpn(Message(r), Time(r)); },
            checkProvider: true),
        new(Protocol.MySql, "Application", "*", r => FailureParser.ParseMySql(Message(r), Time(r)), CheckProvider: true),
        new(Protocol.AspNetWebForms, "Application", 1315, r => { var p = Props(r); return p is { Count: >= 20 } ? FailureParser.ParseAspNet(p, Time(r)) : FailureParser.ParseAspNet(Message(r), Time(r)); }, checkProvider: true),
    ];
}
