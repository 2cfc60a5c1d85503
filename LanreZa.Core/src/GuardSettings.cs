/*
 * Holds the persisted protection settings, including a per-protocol entry that For creates on
 * demand. Migrate brings older settings up to CurrentVersion and makes sure every protocol has an
 * entry. RemoveUnsafeImports filters imported whitelist entries and cloud URLs and reports what it
 * dropped.
 */
namespace LanreZa.Core;

public sealed class ProtocolSettings
{
    public bool Enabled { get; set; } = true;
    public int MaxAttempts { get; set; } = 5;
    public int WindowMinutes { get; set; } = 10;
    public int BlockHours { get; set; } = 24;
    public string? LogPath { get; set; }
}

public sealed class GuardSettings
{
    public const int CurrentVersion = 2;
    public int SettingsVersion { get; set; }
    public bool ProtectionEnabled { get; set; }
    public Dictionary<Protocol, ProtocolSettings> Protocols { get; set; } = [];
    public List<string> Whitelist { get; set; } = [.. Core.Whitelist.Defaults];
    public bool GeoIpEnabled { get; set; }
    public List<string> AllowedCountries { get; set; } = ["CZ"];
    public bool CloudEnabled { get; set; }
    public List<string> CloudUrls { get; set; } = [];
    public bool NotifyOnBlock { get; set; }
    public bool AutoUpdate { get; set; }
    public bool Ipv6Subnet64 { get; set; }

    /// <summary>
    /// A missing protocol gets a default entry stored in Protocols, so a read also adds to the
    /// dictionary.
    /// </summary>
    public ProtocolSettings For(Protocol p) =>
        Protocols.TryGetValue(p, out var s) ? s : (Protocols[p] = new ProtocolSettings());

    /// <summary>Removes whitelist/cloud entries that could lock the service out today or after expansion.</summary>
    public List<string> RemoveUnsafeImports()
    {
        var removed = new List<string>();
        Whitelist = [.. Whitelist.Where(w =>
        {
            bool ok = IpRange.TryParse(w, out var r) && !r.IsTooBroad;
            if (!ok) removed.Add($"whitelist {w}");
            return ok;
        })];
        CloudUrls = [.. CloudUrls.Where(u =>
        {
            bool ok = CloudList.IsAllowedUrl(u);
            if (!ok) removed.Add($"cloud {u}");
            return ok;
        })];
        return removed;
    }

    /// <summary>Upgrades older settings: enables the listed protocols and adds an entry for every protocol.</summary>
    public void Migrate()
    {
        // Only settings saved before version 2 have these nine protocols forced on. Settings that
        // are already current keep the user's choices.
        if (SettingsVersion < CurrentVersion)
        {
            foreach (var protocol in new[]
                     {
                         Protocol.Ftp, Protocol.Http, Protocol.Imap, Protocol.Pop3, Protocol.Smtp,
                         Protocol.MySql, Protocol.Sip, Protocol.AspNetWebForms, Protocol.RdWeb,
                     })
                For(protocol).Enabled = true;
        }
        SettingsVersion = CurrentVersion;
        // Any protocol that still lacks an entry gets the ProtocolSettings defaults, which have
        // Enabled set to true.
        foreach (var p in Enum.GetValues<Protocol>()) For(p);
    }
}
