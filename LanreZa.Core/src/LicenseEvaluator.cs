/*
 * Decides the license state from explicit inputs. A present certificate decides alone, checked in
 * this order: signature and machine, then expiry, then the offline limit. An invalid certificate
 * never falls back to the trial. Without a certificate, trial days count from the install date.
 */
namespace LanreZa.Core;

/// <summary>Pure license decision; every input is explicit so tests exercise behavior, not the clock or registry.</summary>
public static class LicenseEvaluator
{
    public const int TrialDays = 30;

    public static LicenseState Evaluate(DateTime nowUtc, DateTime installUtc, string? cert, string machine, string? publicKeyPem = null)
    {
        if (cert is not null)
        {
            var p = LicenseCertificate.Verify(cert, publicKeyPem);
            return p is null || !string.Equals(p.Machine, machine, StringComparison.Ordinal)
                ? new LicenseState(LicenseKind.Invalid)
                : p.ExpiresAt is { } exp && exp <= nowUtc ? new LicenseState(LicenseKind.LicenseExpired, Payload: p)
                : p.ValidUntil <= nowUtc ? new LicenseState(LicenseKind.OfflineTooLong, Payload: p)
                : new LicenseState(LicenseKind.Licensed, Payload: p);
        }
        // Partial days round up: installed 10.5 days ago leaves 19.5 days, shown as 20, and once
        // nothing is left the trial is expired.
        var left = installUtc.AddDays(TrialDays) - nowUtc;
        return left > TimeSpan.Zero
            ? new LicenseState(LicenseKind.Trial, (int)Math.Ceiling(left.TotalDays))
            : new LicenseState(LicenseKind.TrialExpired);
    }
}
