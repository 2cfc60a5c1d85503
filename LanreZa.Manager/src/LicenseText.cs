/*
 * Turns a license snapshot into display text and flags for the manager UI. Describe maps each
 * license kind to a View; Banner reuses its title and detail for every kind other than Trial and
 * Licensed. Banner and TrayNote both flag an annual license whose expiry is at most 30 days from
 * now, which includes one already past. LastError builds its message from the key "err." plus the
 * error code and passes the stored arguments, or none if there are none. All text comes from Loc
 * lookups by key.
 */
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

/// <summary>
/// Короткие человеческие подписи лицензии.
/// </summary>
public static class LicenseText
{
    public const string PricingUrl = "https://licensing.example/pricing/";
    public const string AccountUrl = "https://licensing.example/account/";

    /// <summary>
    /// Tone is a colour name given as a string (Amber, Accent, Green or Red). CanBlock is true only
    /// for Trial and Licensed; every stopped kind gets false.
    /// </summary>
    public sealed record View(
        string Title, string Detail, string Tone, bool CanBlock, bool HasKey, bool CanRenew);

    public static View Describe(LicenseDto l)
    {
        // Trial, TrialExpired, LicenseExpired, OfflineTooLong and any unlisted kind all use this null
        // check for HasKey.
        var has = l.Key is not null;
        switch (l.Kind)
        {
            case LicenseKind.Trial:
                // Tone turns Amber once seven or fewer trial days remain: 7 gives Amber and 8
                // gives Accent. A missing day count is treated as 0, so it is also Amber.
                return new View(
                    Loc.F("license.trial", l.TrialDaysLeft ?? 0),
                    Loc.T("license.trial.detail"),
                    (l.TrialDaysLeft ?? 0) <= 7 ? "Amber" : "Accent", true, has, false);
            case LicenseKind.Licensed:
                // Only an annual plan with a known expiry shows the date. An annual plan without
                // ExpiresUtc falls back to the lifetime text. Key is read with the null-forgiving
                // operator, and HasKey is set to true without a check.
                var lic = l.Plan == "annual" && l.ExpiresUtc is { } e
                    ? Loc.F("license.licensed.annual", l.Key!, e.ToLocalTime())
                    : Loc.F("license.licensed.lifetime", l.Key!);
                // CanRenew is true for the annual plan whether or not an expiry date is known.
                return new View(Loc.T("license.licensed"), lic, "Green", true, true,
                    l.Plan == "annual");
            case LicenseKind.TrialExpired:
                return new View(Loc.T("license.trialExpired"), Loc.T("license.stopped.detail"),
                    "Red", false, has, false);
            // LicenseExpired is the only stopped kind that offers renewal; TrialExpired, offline and
            // invalid do not.
            case LicenseKind.LicenseExpired:
                return new View(Loc.T("license.expired"), Loc.T("license.stopped.detail"),
                    "Red", false, has, true);
            case LicenseKind.OfflineTooLong:
                return new View(Loc.T("license.offline"), Loc.T("license.offline.detail"),
                    "Red", false, has, false);
            // Any other kind value lands here and is shown as invalid.
            default:
                return new View(Loc.T("license.invalid"), Loc.T("license.stopped.detail"),
                    "Red", false, has, false);
        }
    }

    /// <summary>Короткая строка для баннера в шапке (null — ничего показывать не надо).</summary>
    public static string? Banner(LicenseDto? l) =>
        l switch
        {
            { Kind: LicenseKind.Trial } => Loc.F("license.banner.trial", l.TrialDaysLeft ?? 0),
            { Kind: LicenseKind.Licensed, Plan: "annual", ExpiresUtc: var exp }
                when exp.HasValue && exp.Value - DateTime.UtcNow <= TimeSpan.FromDays(30)
                    => Loc.F("license.banner.expiring", exp.Value.ToLocalTime()),
            { Kind: LicenseKind.Licensed } => null,
            not null => LicenseText.Describe(l!).Title + ". "
                + LicenseText.Describe(l!).Detail,
            _ => null,
        };

    /// <summary>Подсказка для значка в трее (null — ничего показывать не надо).</summary>
    public static string? TrayNote(LicenseDto? l) =>
        l?.Kind switch
        {
            LicenseKind.Trial => Loc.F("tray.tip.trial", l!.TrialDaysLeft ?? 0),
            LicenseKind.Licensed => l!.Plan == "annual" && l.ExpiresUtc is { } exp
                && exp - DateTime.UtcNow <= TimeSpan.FromDays(30)
                    ? Loc.F("tray.tip.expiring", exp.ToLocalTime())
                    : null,
            null => null,
            _ => Loc.T("tray.tip.licenseNeeded"),
        };

    /// <summary>Текст последней ошибки лицензии (null — ошибки нет).</summary>
    public static string? LastError(LicenseDto? l) =>
        l?.LastError is { } code
            ? Loc.F("err." + code,
                (l.LastErrorArgs ?? Array.Empty<string>()).Cast<object>().ToArray())
            : null;
}
