/*
 * Turns parsed login failures into firewall blocks as a hosted background service. Event-log and
 * log-file watchers both write into one bounded channel. A single processing loop drops
 * whitelisted or disabled traffic, records the attempt, checks the protection and license gates,
 * and then blocks either by country or once the attempt tracker reports that a limit was met. A
 * block is stored and its source marked dirty. A debounced sync loop then rewrites that source's
 * firewall rules from the store. Timer loops expire blocks, prune history and fold remote-session
 * addresses into the whitelist, and settings and whitelists are swapped under one lock.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using LanreZa.Core;
using LanreZa.Core.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanreZa.Service;

/// <summary>
/// Heart of the service. Consumes parsed failures from the event watchers,
/// counts them per client address (in memory and in the database), and pushes
/// blocked addresses down to the firewall. Settings live in the database,
/// and clients can change them over the wire.
/// </summary>
public sealed class GuardEngine : BackgroundService
{
    // The queue has ample headroom, and when even that is filled it
    // sheds the oldest events rather than blocking the event log thread.
    private const int EventQueueCapacity = 10_000;

    // Never let an incident or a misconfigured list fill the system firewall anyway.
    public const int MaxAutomaticBlocks = 100_000;
    /// <summary>
    /// Upper bound on stored attempt rows. The maintenance loop trims the history to this size on
    /// every tenth tick, about every ten minutes.
    /// </summary>
    private const int MaxAttemptRows = 500_000;

    private readonly ServiceOptions _options;
    private readonly LicenseService _license;
    private readonly BlockStore _store;
    private readonly FirewallManager _firewall;
    private readonly EventWatchers _watchers;
    private readonly LogFileWatchers _files;
    private readonly GeoIpService _geo;
    private readonly ILogger<GuardEngine> _log;

    /// <summary>
    /// The channel and its drop counter are created together, so the channel's drop callback can
    /// increment a counter that LogDrops later reads. The counter is boxed so the static factory's
    /// lambda and this instance share one value.
    /// </summary>
    private readonly (Channel<FailureEvent> Queue, StrongBox<long> Dropped) _events = CreateQueue();
    /// <summary>
    /// Totals already reported by LogDrops. A warning is written only when a total has moved since
    /// the last report.
    /// </summary>
    private long _droppedLogged;
    private long _evictedLogged;
    /// <summary>
    /// Starts at MinValue, so the first time the automatic cap is hit a warning is logged. After
    /// that it warns at most once an hour.
    /// </summary>
    private DateTime _capWarnedUtc = DateTime.MinValue;
    /// <summary>
    /// Sized with the same constant as the automatic block cap.
    /// </summary>
    private readonly AttemptTracker _tracker = new(MaxAutomaticBlocks);
    /// <summary>
    /// Starts at zero. Each RequestSync call adds one count, and SyncLoop waits on it.
    /// </summary>
    private readonly SemaphoreSlim _syncSignal = new(0);
    /// <summary>
    /// Sources waiting for a firewall rewrite. It is locked on itself because RequestSync runs on
    /// the processing loop, on IPC calls and on retry continuations.
    /// </summary>
    private readonly HashSet<BlockSource> _dirty = [];

    // Settings are replaced by the IPC handler while the processing loop reads
    // them for every event, so access is serialised.
    private readonly Lock _settingsLock = new();
    private GuardSettings _settings = new();
    private Whitelist _whitelist = new(Whitelist.Defaults);
    /// <summary>
    /// The configured whitelist plus the current remote-session addresses. This is what the
    /// Whitelist property and every block decision use.
    /// </summary>
    private Whitelist _effectiveWhitelist = new(Whitelist.Defaults);
    /// <summary>
    /// Kept distinct and sorted by text, so RefreshSessions can detect a change with SequenceEqual
    /// regardless of the order sessions are reported in.
    /// </summary>
    private IPAddress[] _sessionIps = [];
    /// <summary>
    /// The license kind last warned about, so a refused state is logged once rather than once per
    /// event. It resets to null as soon as blocking is allowed again.
    /// </summary>
    private LicenseKind? _gateLogged;

    public GuardEngine(ServiceOptions options, LicenseService license, BlockStore store,
        FirewallManager firewall, EventWatchers watchers, LogFileWatchers files,
        GeoIpService geo, ILogger<GuardEngine> log)
    {
        _options = options;
        _license = license;
        _store = store;
        _firewall = firewall;
        _watchers = watchers;
        _files = files;
        _geo = geo;
        _log = log;
    }

    /// <summary>Fired for every block and unblock; the tray app shows them.</summary>
    public event Action<string, object?>? Notify;

    /// <summary>Fired when settings are saved, so the cloud sync picks up new lists.</summary>
    public event Action? CloudSettingsChanged;

    public GuardSettings Settings { get { using var _ = _settingsLock.EnterScope(); return _settings; } }
    public Whitelist Whitelist { get { using var _ = _settingsLock.EnterScope(); return _effectiveWhitelist; } }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Startup loads settings without writing them back. It then drops expired blocks and
        // blocks now covered by the whitelist before the first firewall sync, so stale entries
        // never reach the firewall.
        ApplySettings(_store.LoadSettings(), save: false);
        _store.RemoveExpired(DateTime.UtcNow);
        PurgeWhitelisted();

        try
        {
            // A failure here is only logged, and startup continues.
            _firewall.RemoveLegacyRules();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to remove legacy firewall rules");
        }

        // Every source is synchronised once, synchronously, before any watcher starts producing
        // events.
        foreach (var source in Enum.GetValues<BlockSource>())
            SyncNow(source);

        _license.Changed += () => Notify?.Invoke(PipeTypes.StatusChanged, null);
        // With DropOldest, TryWrite does not block the watcher when the queue is full; the oldest
        // queued event is discarded instead.
        _watchers.Start(e => _events.Queue.Writer.TryWrite(e));

        _files.AvailabilityChanged += () => Notify?.Invoke(PipeTypes.StatusChanged, null);

        // All loops share the token and run until cancellation, so the service ends only when
        // every one of them has finished.
        await Task.WhenAll(
            ProcessLoop(ct),
            SyncLoop(ct),
            MaintenanceLoop(ct),
            SessionLoop(ct),
            _files.RunAsync(e => _events.Queue.Writer.TryWrite(e), ct));
    }

    /// <summary>
    /// Addresses of currently connected remote desktop sessions are never a target.
    /// </summary>
    private async Task SessionLoop(CancellationToken ct)
    {
        // A PeriodicTimer first fires after one period, so session addresses stay empty for up to
        // 30 seconds after start.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(ct))
        {
            // Only the message is logged, and the loop keeps polling.
            try { RefreshSessions(); }
            catch (Exception ex) { _log.LogWarning("Cannot read RDP sessions: {Message}", ex.Message); }
        }
    }

    private void RefreshSessions()
    {
        // Duplicates are removed and the list is sorted ordinally by text, so the comparison below
        // is order-independent.
        var ips = RdpSessions.ClientAddresses().Distinct().OrderBy(a => a.ToString(), StringComparer.Ordinal).ToArray();
        using (_settingsLock.EnterScope())
        {
            // An unchanged session set returns early, which skips the purge.
            if (ips.SequenceEqual(_sessionIps))
                return;
            _sessionIps = ips;
            // The effective whitelist is rebuilt from the configured list, not from the previous
            // effective list, so addresses of ended sessions drop out.
            _effectiveWhitelist = _whitelist.With(ips);
        }
        if (ips.Length > 0)
            _log.LogInformation("RDP session addresses (never blocked): {Ips}", string.Join(", ", ips.Select(a => a.ToString())));

        // Blocks that now fall under a session address are removed.
        PurgeWhitelisted();
    }

    private static (Channel<FailureEvent> Queue, StrongBox<long> Dropped) CreateQueue()
    {
        var dropped = new StrongBox<long>();
        // The drop callback can run on any writer's thread, so the count uses Interlocked.
        // SingleReader matches the one ProcessLoop consumer.
        var queue = Channel.CreateBounded<FailureEvent>(new BoundedChannelOptions(EventQueueCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        }, _ => Interlocked.Increment(ref dropped.Value));
        return (queue, dropped);
    }

    /// <summary>
    /// Called from the maintenance loop about once a minute. It reports cumulative totals, not
    /// per-interval counts.
    /// </summary>
    private void LogDrops()
    {
        var dropped = Interlocked.Read(ref _events.Dropped.Value);
        if (dropped != _droppedLogged)
        {
            _log.LogWarning("Event queue full: dropped {Count} events so far (oldest first)", dropped);
            _droppedLogged = dropped;
        }

        var evicted = _tracker.Evicted;
        if (evicted != _evictedLogged)
        {
            _log.LogWarning("Attempt tracker full: forgot {Count} quiet addresses so far", evicted);
            _evictedLogged = evicted;
        }
    }

    /// <summary>
    /// Events are handled one at a time. An exception is logged against that event's address so the
    /// loop survives.
    /// </summary>
    private async Task ProcessLoop(CancellationToken ct)
    {
        await foreach (var ev in _events.Queue.Reader.ReadAllAsync(ct))
        {
            try { Process(ev); }
            catch (Exception ex) { _log.LogError(ex, "Failed to process event from {Ip}", ev.Ip); }
        }
    }

    /// <summary>Counts an attempt and blocks the address once a limit is met.</summary>
    internal void Process(FailureEvent ev)
    {
        // The settings are read once, so the whole event is judged against one settings object
        // even if a save happens meanwhile.
        var settings = Settings;
        var p = settings.For(ev.Protocol);
        // Disabled protocols and whitelisted addresses leave no trace at all, not even an attempt
        // row.
        if (!p.Enabled || Whitelist.Contains(ev.Ip)) return;

        // Attempts are always recorded, whatever the license state is.
        _store.AddAttempt(ev);

        if (!settings.ProtectionEnabled) return;

        // A null license state permits blocking. For example, two events under the same refused
        // kind produce a single warning.
        var gate = _license.State;
        if (gate is not null && !gate.CanBlock)
        {
            if (_gateLogged != gate.Kind)
                _log.LogWarning("Not blocking new IPs: license state {Kind}", gate.Kind);
            _gateLogged = gate.Kind;
            return;
        }
        _gateLogged = null;

        var now = DateTime.UtcNow;
        // Both the tracker key and the stored block use this target rather than the raw address.
        // Addresses that map to the same target are therefore counted together.
        var target = BlockTarget.For(ev.Ip, settings.Ipv6Subnet64, Whitelist);

        // The country is looked up even when GeoIP is off, because it is stored on local blocks
        // too.
        var country = _geo.Lookup(ev.Ip);
        // A disallowed country is blocked on its first attempt, without an expiry and before the
        // attempt counter is consulted.
        if (settings.GeoIpEnabled && country is not null && !settings.AllowedCountries.Contains(country, StringComparer.OrdinalIgnoreCase))
        {
            Block(new BlockEntry(target, BlockSource.GeoIP, ev.Protocol, now,
                UnblockUtc: null, Country: country));
            return;
        }

        // Register returns true once the limit is met. The window is at least one minute, so a
        // WindowMinutes of 0 behaves as 1.
        if (!_tracker.Register(target, ev.Protocol, now, p.MaxAttempts, TimeSpan.FromMinutes(Math.Max(1, p.WindowMinutes))))
            return;

        // Zero or less means permanent. Otherwise, BlockHours 24 at 10:00 UTC gives an expiry of
        // 10:00 UTC the next day.
        DateTime? unblock = p.BlockHours <= 0 ? null : now.AddHours(p.BlockHours);
        Block(new BlockEntry(target, BlockSource.Local, ev.Protocol, now, unblock, country));
    }

    private void Block(BlockEntry entry)
    {
        // The cap counts only entries with a protocol, so manual blocks, which have none, are
        // never refused here.
        if (entry.Protocol is not null && _store.CountAutomatic(entry.BlockedUtc) >= MaxAutomaticBlocks)
        {
            if (entry.BlockedUtc - _capWarnedUtc > TimeSpan.FromHours(1))
            {
                _capWarnedUtc = entry.BlockedUtc;
                _log.LogWarning("Automatic block limit reached ({Max} active blocks); not blocking {Ip} until some expire", MaxAutomaticBlocks, entry.Ip);
            }
            return;
        }

        // When AddBlock returns false, the firewall and clients are left untouched.
        if (!_store.AddBlock(entry, entry.BlockedUtc))
            return; // Already blocked, e.g. a parallel attack.

        _log.LogWarning("Blocked {Ip} ({Protocol}, {Source}) until {Until}",
            entry.Ip, entry.Protocol, entry.Source, entry.UnblockUtc?.ToString("u") ?? "forever");
        // Only the entry's own source is marked dirty.
        RequestSync(entry.Source);
        Notify?.Invoke(PipeTypes.Blocked, entry);
    }

    /// <summary>
    /// Marks sources as dirty; the sync loop waits a little while before
    /// applying everything, so sudden bursts do not each trigger a firewall
    /// rewrite.
    /// </summary>
    public void RequestSync(params BlockSource[] sources)
    {
        // Each call releases the semaphore once, however many sources it passes.
        lock (_dirty)
            foreach (var s in sources)
                _dirty.Add(s);
        _syncSignal.Release();
    }

    private async Task SyncLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await _syncSignal.WaitAsync(ct);
            // This two-second pause is the debounce window. Requests arriving during it are merged
            // into this run.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            // Drain any pent-up signals so they do not cause an immediate second run.
            while (_syncSignal.CurrentCount > 0)
                await _syncSignal.WaitAsync(ct);

            BlockSource[] sources;
            lock (_dirty)
            {
                // The set is snapshotted and cleared under the lock, so sources requested while
                // the firewall is being written are kept for the next round.
                sources = [.. _dirty];
                _dirty.Clear();
            }
            foreach (var s in sources)
                SyncNow(s);
        }
    }

    private void SyncNow(BlockSource source)
    {
        try
        {
            // The firewall is given the complete active list for the source, not just a
            // difference, together with the current protection flag.
            var ips = _store.GetActiveBlocks(DateTime.UtcNow)
                .Where(b => b.Source == source)
                .Select(b => b.Ip);
            _firewall.Sync(source, ips, Settings.ProtectionEnabled);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Firewall sync failed for {Source}; will retry", source);
            // The retry is fire-and-forget and does not observe the service's cancellation token.
            _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => RequestSync(source));
        }
    }

    private async Task MaintenanceLoop(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // Counts one-minute ticks. Every 60th tick (about hourly) attempts older than 30 days are
        // pruned, and every 10th tick the row cap is enforced.
        var tick = 0;
        while (await timer.WaitForNextTickAsync(ct))
        {
            try
            {
                var now = DateTime.UtcNow;

                // Blocks about to expire are collected first so clients can be
                // told which addresses were unblocked.
                var soon = _store.GetActiveBlocks(now.AddMinutes(-1)).Where(b => b.UnblockUtc <= now).ToList();
                if (_store.RemoveExpired(now) > 0)
                {
                    RequestSync(BlockSource.Local);
                    foreach (var b in soon)
                        Notify?.Invoke(PipeTypes.Unblocked, b.Ip);
                }

                // Tracker entries older than one day are dropped.
                _tracker.Prune(now, TimeSpan.FromDays(1));
                if (++tick % 60 == 0)
                    _store.PruneAttempts(now.AddDays(-30));
                if (tick % 10 == 0)
                {
                    var trimmed = _store.TrimAttempts(MaxAttemptRows);
                    if (trimmed > 0)
                        _log.LogWarning("Attempt history over {Max} rows; removed {Count} oldest", MaxAttemptRows, trimmed);
                }
                LogDrops();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Maintenance failed");
            }
        }
    }

    public StatusDto GetStatus()
    {
        var settings = Settings;
        // A protocol is Disabled if switched off. Otherwise it is Active if demo status is set or
        // either watcher reports it available, and Unavailable if neither does.
        var protocols = ProtocolInfo.All.ToDictionary(p => p.Protocol, p => !settings.For(p.Protocol).Enabled ? ProtocolState.Disabled
            : _options.DemoStatus || _watchers.IsAvailable(p.Protocol) || _files.IsAvailable(p.Protocol)
                ? ProtocolState.Active : ProtocolState.Unavailable);
        var now = DateTime.UtcNow;
        return new StatusDto(
            settings.ProtectionEnabled,
            protocols,
            _store.Counts(now),
            _store.CountAttemptsSince(now.AddHours(-24)),
            _store.CountBlocksSince(now.AddHours(-24)),
            _geo.UpdatedUtc,
            _geo.Ranges,
            _license.Dto(),
            null);
    }

    public IpDetailDto GetIpDetail(string ip)
    {
        // The normalized address is used for the GeoIP and whitelist checks, while the store is
        // queried with the text as given. At most 200 attempts are returned.
        IPAddress? normalized = IpUtil.TryNormalize(ip, out var a) ? a : null;
        return new IpDetailDto(
            ip,
            normalized is null ? null : _geo.Lookup(normalized),
            normalized is not null && Whitelist.Contains(normalized),
            _store.GetBlocksFor(ip).ToList(),
            _store.GetAttempts(ip, 200));
    }

    public List<RecentAttemptDto> GetRecentAttempts(int take) =>
        _store.GetRecentAttempts(take)
            .Select(a => a with { Country = IpUtil.TryNormalize(a.Ip, out var ip) ? _geo.Lookup(ip) : null })
            .ToList();

    public void Unblock(string ip)
    {
        // Nothing is synced or announced when no row was removed.
        if (_store.RemoveBlock(ip) == 0) return;
        _log.LogInformation("Manually unblocked {Ip}", ip);
        // The removed entry's source is not known here, so every source is resynchronised.
        RequestSync(Enum.GetValues<BlockSource>());
        Notify?.Invoke(PipeTypes.Unblocked, ip);
    }

    public void BlockManual(ManualBlockDto dto)
    {
        if (!IpRange.TryParse(dto.Ip, out var range))
            throw new GuardException(ErrorCodes.InvalidIp, dto.Ip);
        // Any overlap with the effective whitelist is rejected, including a range that only partly
        // covers it.
        if (Whitelist.Overlaps(range))
            throw new GuardException(ErrorCodes.WhitelistedRange, range.ToString());

        var now = DateTime.UtcNow;
        DateTime? unblock = dto.Hours <= 0 ? null : now.AddHours(dto.Hours);
        // The country comes from the range's network address. Hours of zero or less make the block
        // permanent.
        var country = IpUtil.TryNormalize(range.Network.ToString(), out var a) ? _geo.Lookup(a) : null;
        // A manual block is stored under the Local source with no protocol. It therefore
        // bypasses the automatic block cap.
        Block(new BlockEntry(range.ToString(), BlockSource.Local, Protocol: null, now, unblock, country));
    }

    public void SetProtection(bool enabled)
    {
        var s = Settings;
        // The object returned by Settings is changed and saved. The firewall is toggled directly,
        // without a sync request.
        s.ProtectionEnabled = enabled;
        _store.SaveSettings(s);
        _firewall.SetEnabled(enabled);
        _log.LogInformation("Protection {State}", enabled ? "enabled" : "disabled");
        Notify?.Invoke(PipeTypes.StatusChanged, null);
    }

    public void SaveSettings(GuardSettings incoming)
    {
        // The old settings are read before Validate runs, because Validate normalises incoming in
        // place.
        var old = Settings;
        Validate(incoming);
        ApplySettings(incoming, save: true);

        var removedGeo = old.GeoIpEnabled && !incoming.GeoIpEnabled;
        var removedCloud = old.CloudEnabled && !incoming.CloudEnabled;
        // Switching GeoIP or cloud lists off deletes their stored blocks. The full sync below then
        // clears them from the firewall.
        if (removedGeo) _store.RemoveSource(BlockSource.GeoIP);
        if (removedCloud) _store.RemoveSource(BlockSource.Cloud);
        if (!old.GeoIpEnabled && incoming.GeoIpEnabled)
            _geo.Trigger(); // make sure the database arrives first
        // This runs after ApplySettings, so blocks covered by newly added whitelist entries are
        // removed.
        PurgeWhitelisted();

        if (old.ProtectionEnabled != incoming.ProtectionEnabled)
            _firewall.SetEnabled(incoming.ProtectionEnabled);

        RequestSync(Enum.GetValues<BlockSource>());
        // SequenceEqual is order-sensitive, so reordering the URLs also counts as a change.
        if (incoming.CloudEnabled && (!old.CloudEnabled || !old.CloudUrls.SequenceEqual(incoming.CloudUrls)))
            CloudSettingsChanged?.Invoke();
        Notify?.Invoke(PipeTypes.StatusChanged, null);
    }

    public void AddWhitelist(string entry)
    {
        if (!IpRange.TryParse(entry, out var range))
            throw new GuardException(ErrorCodes.InvalidIp, entry);
        var s = Settings;
        // Entries are stored in canonical range form, so the duplicate check compares canonical
        // text.
        if (!s.Whitelist.Contains(range.ToString()))
            s.Whitelist.Add(range.ToString());
        SaveSettings(s);
    }

    public void RemoveWhitelist(string entry)
    {
        var s = Settings;
        // The match is trimmed and case-insensitive against the stored text, not parsed. The entry
        // must therefore match the canonical form that was saved.
        s.Whitelist.RemoveAll(w => string.Equals(w.Trim(), entry.Trim(), StringComparison.OrdinalIgnoreCase));
        SaveSettings(s);
    }

    private static void Validate(GuardSettings s)
    {
        foreach (var (p, v) in s.Protocols)
        {
            var info = ProtocolInfo.Get(p);
            // The limits are 1–1000 attempts, a window of up to 10080 minutes (7 days), and a
            // block of up to 87600 hours (ten years), with zero meaning permanent.
            if (v.MaxAttempts is < 1 or > 1000)
                throw new GuardException(ErrorCodes.InvalidMaxAttempts, info.DisplayName);
            if (v.WindowMinutes is < 1 or > 7 * 24 * 60)
                throw new GuardException(ErrorCodes.InvalidWindow, info.DisplayName);
            if (v.BlockHours is < 0 or > 10 * 365 * 24)
                throw new GuardException(ErrorCodes.InvalidBlockHours, info.DisplayName);

            // The path is kept only for protocols that read a log file and only when non-blank.
            // Environment variables are expanded just for the check, and the stored value stays
            // unexpanded.
            v.LogPath = info.UsesLogFile && !string.IsNullOrWhiteSpace(v.LogPath) ? v.LogPath.Trim() : null;
            if (v.LogPath is { } customPath && !LogPaths.IsValid(Environment.ExpandEnvironmentVariables(customPath)))
                throw new GuardException(ErrorCodes.InvalidLogPath, info.DisplayName, customPath);
        }

        var badRanges = s.Whitelist.Where(w => !IpRange.TryParse(w, out _)).ToList();
        if (badRanges.Count > 0)
            throw new GuardException(ErrorCodes.InvalidWhitelist, string.Join(", ", badRanges));

        // For example, " de", "DE" and "USA" become ["DE"]: trimmed, uppercased, two-letter codes
        // only, duplicates removed.
        s.AllowedCountries = s.AllowedCountries
            .Select(c => c.Trim().ToUpperInvariant())
            .Where(c => c.Length == 2)
            .Distinct()
            .ToList();
        if (s.GeoIpEnabled && s.AllowedCountries.Count == 0)
            throw new GuardException(ErrorCodes.GeoNoCountries);

        // URLs are trimmed, blanks are dropped and exact duplicates are removed before each one is
        // checked.
        s.CloudUrls = s.CloudUrls.Select(u => u.Trim()).Where(u => u.Length > 0).Distinct().ToList();
        foreach (var u in s.CloudUrls)
            if (!CloudList.IsAllowedUrl(u))
                throw new GuardException(ErrorCodes.InvalidUrl, u);
    }

    private void ApplySettings(GuardSettings s, bool save)
    {
        // Make sure every known protocol has an entry.
        foreach (var p in Enum.GetValues<Protocol>())
            s.For(p);

        using (_settingsLock.EnterScope())
        {
            _settings = s;
            // Session addresses are re-added, so a settings save does not drop the current
            // sessions from the effective whitelist.
            _whitelist = new Whitelist(s.Whitelist);
            _effectiveWhitelist = _whitelist.With(_sessionIps);
        }

        // The log file watchers take their paths from the new settings.
        _files.Configure(s);

        // The settings are persisted only after they have been applied in memory.
        if (save) _store.SaveSettings(s);
    }

    private void PurgeWhitelisted()
    {
        // A group (cloud list, subnet) can straddle the boundary, so compare by overlap.
        var whitelist = Whitelist;
        // Only currently active blocks are checked. Every overlapping block is removed, its source
        // synced and clients told.
        var active = _store.GetActiveBlocks(DateTime.UtcNow);
        foreach (var b in active)
        {
            if (IpRange.TryParse(b.Ip, out var range) && whitelist.Overlaps(range))
            {
                _store.RemoveBlock(b.Ip);
                RequestSync(b.Source);
                Notify?.Invoke(PipeTypes.Unblocked, b.Ip);
            }
        }
    }

    public override void Dispose()
    {
        // The event watchers are disposed before the base class. No other dependency is disposed
        // here.
        _watchers.Dispose();
        base.Dispose();
    }
}
