namespace LanreZa.Core;

/// <summary>Payload that the license key is signed over.</summary>
public sealed record LicensePayload(
    int V, string Key, string Machine, string Plan, DateTime? ExpiresAt, DateTime IssuedAt, DateTime ValidUntil);

public sealed record LicenseState(LicenseKind Kind, int? TrialDaysLeft = null, LicensePayload? Payload = null)
{
    /// <summary>Blocking stays on during a trial and an unexpired license; protection stops when the trial expires.</summary>
    public bool CanBlock => Kind is LicenseKind.Licensed or LicenseKind.Trial;
}
