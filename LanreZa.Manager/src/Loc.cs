using System.Windows;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

/// <summary>
/// The manager's texts: one English dictionary, also installed as application resources so that
/// XAML finds them through DynamicResource. "err.&lt;code&gt;" falls back to ErrorCodes.English.
/// </summary>
public sealed class Loc
{
    public static Loc Instance { get; } = new();

    /// <summary>Raised when the texts are (re)installed.</summary>
    public event Action? LanguageChanged;

    private static readonly Dictionary<string, string> English = new()
    {
        ["app.title"] = "LanreZa",
        ["nav.overview"] = "Overview",
        ["nav.blocks"] = "Blocked IPs",
        ["nav.activity"] = "Activity",
        ["header.offline"] = "Not connected to the LanreZa service",
        ["header.protectionOn"] = "Protection is on",
        ["header.protectionOff"] = "Protection is off",
        ["common.refresh"] = "Refresh",
        ["common.cancel"] = "Cancel",
        ["common.close"] = "Close",

        ["blocks.title"] = "Blocked IP addresses",
        ["blocks.hint"] = "Addresses blocked in the Windows firewall after failed logins, by their country, or from cloud block lists.",
        ["blocks.block"] = "Block IP",
        ["blocks.unblock"] = "Unblock",
        ["blocks.whitelist"] = "Whitelist",
        ["blocks.export"] = "Export CSV",
        ["blocks.viewDetails"] = "View details",
        ["blocks.copy"] = "Copy IP",
        ["blocks.empty"] = "No blocked addresses.",
        ["blocks.emptySearch"] = "Nothing matches \"{0}\".",
        ["blocks.offline"] = "The LanreZa service is not running or cannot be reached.",
        ["blocks.showing"] = "Showing {0} of {1}",
        ["blocks.confirmUnblock"] = "Unblock {0} addresses?",
        ["blocks.permanent"] = "Permanent",
        ["blocks.manual"] = "Manual",
        ["tab.all"] = "All",
        ["tab.local"] = "Detected",
        ["tab.cloud"] = "Cloud",
        ["tab.geoip"] = "GeoIP",
        ["filter.item"] = "{0} ({1})",
        ["source.Local"] = "Detected",
        ["source.Cloud"] = "Cloud",
        ["source.GeoIP"] = "GeoIP",
        ["col.ip"] = "IP address",
        ["col.country"] = "Country",
        ["col.source"] = "Source",
        ["col.protocol"] = "Protocol",
        ["col.blocked"] = "Blocked",
        ["col.unblock"] = "Unblock",
        ["col.time"] = "Time",
        ["col.user"] = "User",
        ["csv.filter"] = "CSV files (*.csv)|*.csv",
        ["csv.done"] = "Exported {0} addresses to {1}.",
        ["err.export"] = "Could not write the file: {0}",

        ["overview.title"] = "Overview",
        ["overview.turnOn"] = "Turn protection on",
        ["overview.turnOff"] = "Turn protection off",
        ["overview.notBlocking"] = "New attackers are not blocked: the license does not allow it.",
        ["overview.protocols"] = "Protocols",
        ["protocol.Active"] = "Watching for failed logins",
        ["protocol.Unavailable"] = "On, but its event log or log file cannot be read",
        ["protocol.Disabled"] = "Turned off in the settings",
        ["overview.figures"] = "Blocks and failed logins",
        ["overview.failures24h"] = "Failed logins in the last 24 hours: {0}",
        ["overview.blocks24h"] = "Blocks in the last 24 hours: {0}",
        ["overview.geoip"] = "GeoIP database of {0}, {1:N0} ranges",
        ["overview.version"] = "Version {0}, latest {1}: {2}",
        ["update.Unknown"] = "not checked yet",
        ["update.UpToDate"] = "up to date",
        ["update.Available"] = "an update is available",
        ["update.Downloading"] = "downloading the update",
        ["update.Installing"] = "installing the update",
        ["update.Failed"] = "the last update failed",
        ["overview.recent"] = "Recent blocks",
        ["overview.key"] = "License key",
        ["overview.activate"] = "Activate",
        ["overview.deactivate"] = "Deactivate",
        ["overview.confirmDeactivate"] = "Deactivate the license key on this server?",
        ["overview.pricing"] = "Buy a license",
        ["overview.renew"] = "Renew the license",

        ["activity.empty"] = "No failed logins recorded yet.",
        ["activity.unsupported"] = "The service could not list the recent attempts.",
        ["activity.count"] = "{0} attempts",
        ["activity.allProtocols"] = "All protocols",

        ["detail.title"] = "Details of {0}",
        ["detail.whitelisted"] = "This address is in the whitelist and is never blocked.",
        ["detail.blocks"] = "Blocks",
        ["detail.attempts"] = "Failed logins",
        ["manual.title"] = "Block an IP address",
        ["manual.address"] = "IP address or range (CIDR)",
        ["manual.hours"] = "Hours (0 = permanent)",
        ["manual.badHours"] = "Enter the hours as a whole number, 0 or more.",

        ["license.trial"] = "Trial: {0} days left",
        ["license.trial.detail"] = "All protection works during the trial. Activate a license key to keep it afterwards.",
        ["license.licensed"] = "Licensed",
        ["license.licensed.annual"] = "Key {0}, valid until {1:d}",
        ["license.licensed.lifetime"] = "Key {0}, lifetime license",
        ["license.trialExpired"] = "The trial has ended",
        ["license.stopped.detail"] = "New attackers are no longer blocked. Activate a license key to resume protection.",
        ["license.expired"] = "The license has expired",
        ["license.offline"] = "The license could not be validated for too long",
        ["license.offline.detail"] = "New attackers are no longer blocked. Let the server reach the internet so the license can be validated.",
        ["license.invalid"] = "The license is not valid",
        ["license.banner.trial"] = "Trial: {0} days left",
        ["license.banner.expiring"] = "The license expires on {0:d}.",
        ["tray.tip.trial"] = "LanreZa: trial, {0} days left",
        ["tray.tip.expiring"] = "LanreZa: the license expires on {0:d}",
        ["tray.tip.licenseNeeded"] = "LanreZa: a license is needed to block attackers",
        ["tray.open"] = "Open LanreZa",
        ["tray.exit"] = "Exit",
        ["tray.blocked"] = "Blocked {0}",
        ["tray.updateInstalling"] = "Installing LanreZa {0}…",
    };

    /// <summary>Puts every text into the given resources (the application's, at start).</summary>
    public void Install(ResourceDictionary resources)
    {
        foreach (var (key, text) in English) resources[key] = text;
        LanguageChanged?.Invoke();
    }

    public static string T(string key) =>
        English.TryGetValue(key, out var text) ? text
        : key.StartsWith("err.", StringComparison.Ordinal) ? ErrorCodes.English.GetValueOrDefault(key[4..], key[4..])
        : key;

    public static string F(string key, params object[] args)
    {
        try { return string.Format(T(key), args); }
        catch (FormatException) { return T(key); }
    }
}
