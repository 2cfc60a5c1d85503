using System.Net;

namespace LanreZa.Core;

/// <summary>One block: an address or range, who blocked it and until when (null = permanent).</summary>
public sealed record BlockEntry(string Ip, BlockSource Source, Protocol? Protocol, DateTime BlockedUtc,
    DateTime? UnblockUtc = null, string? Country = null);

/// <summary>One failed login read from an event log or a log file.</summary>
public sealed record FailureEvent(IPAddress Ip, Protocol Protocol, DateTime TimeUtc, string? User = null);
