namespace LanreZa.Core.Ipc;

/// <summary>Filter for <see cref="Requests.GetBlocks"/>. <c>Source = null</c> means all sources.</summary>
public sealed record BlocksQuery(BlockSource? Source, string? Search, int Skip, int Take);

/// <summary>One page of block rows; <c>Total</c> counts rows matching the filter.</summary>
public sealed record BlocksPage(List<BlockEntry> Items, int Total);

/// <summary>Failed attempt shown in the GUI. Collector attempts have no source.</summary>
public sealed record AttemptDto(DateTime TimeUtc, Protocol Protocol, string User);

/// <summary>Failed attempt for the detected-attacks view. Shares the fields of <see cref="AttemptDto"/>
/// and adds the attacker IP and its GeoIP country; collector attempts carry an empty country.</summary>
public sealed record RecentAttemptDto(DateTime TimeUtc, string Ip, Protocol Protocol, string User, string Country);

/// <summary>Snapshot of service state for the GUI. Dictionaries are keyed by enum name so the
/// wire format stays portable should values are added later.</summary>
public sealed record StatusDto(
    bool ProtectionEnabled,
    Dictionary<Protocol, ProtocolState> Protocols,
    Dictionary<BlockSource, int> Counts,
    int Failures24h, int Blocks24h,
    DateTime? GeoIpUpdatedUtc, int GeoIpRanges,
    LicenseDto? License = null,
    UpdateDto? Update = null);
