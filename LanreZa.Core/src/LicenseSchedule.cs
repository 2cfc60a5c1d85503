namespace LanreZa.Core;

/// <summary>When the agent should fetch a certificate: weekly after a success while licensed, and on the
/// shorter retry cadence whenever the machine is not licensed or its license ends soon.</summary>
public static class LicenseSchedule
{
    /// <summary>
    /// Weekly applies only while licensed and more than three days from both ExpiresAt and
    /// ValidUntil; otherwise Retry is measured from the last attempt.
    /// </summary>
    public static readonly TimeSpan Weekly = TimeSpan.FromDays(7);
    public static readonly TimeSpan Retry = TimeSpan.FromHours(6);

    /// <summary>Inside three days of expiry the cadence tightens to the retry window.</summary>
    public static bool ShouldRefresh(DateTime nowUtc, DateTime? lastSuccessUtc, DateTime? lastAttemptUtc, LicenseState state, bool hasKey) =>
        hasKey && ((state.Payload?.ExpiresAt is { } exp && exp - nowUtc < TimeSpan.FromDays(3))
            || (state.Payload is { } p && p.ValidUntil - nowUtc < TimeSpan.FromDays(3))
            || state.Kind != LicenseKind.Licensed
                ? (lastAttemptUtc is null || (nowUtc - lastAttemptUtc) >= Retry)
                : (lastSuccessUtc is null || (nowUtc - lastSuccessUtc) >= Weekly));
}
