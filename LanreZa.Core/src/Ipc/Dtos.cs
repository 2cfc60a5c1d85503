namespace LanreZa.Core.Ipc;

/// <summary>CheckUpdate результат. Current — текущая версия; Latest/CheckedUtc — могут быть не заполнены.</summary>
public sealed record UpdateDto(string Current, string? Latest, UpdateState State, DateTime? CheckedUtc, string? Error);

/// <summary>GetLicense результат. Key — ключ лицензии.</summary>
public sealed record LicenseDto(
    LicenseKind Kind,
    int? TrialDaysLeft,
    string? Key,
    string? Plan,
    DateTime? ExpiresUtc,
    DateTime? ValidUntilUtc,
    DateTime? CheckedUtc,
    string? LastError,
    string[]? LastErrorArgs);

/// <summary>GetIpDetail: страна, блоки и попытки одного IP.</summary>
public sealed record IpDetailDto(string Ip, string? Country, bool Whitelisted, List<BlockEntry> Blocks, List<AttemptDto> Attempts);

/// <summary>BlockManual: ручная блокировка IP на срок в часах.</summary>
public sealed record ManualBlockDto(string Ip, int Hours);
