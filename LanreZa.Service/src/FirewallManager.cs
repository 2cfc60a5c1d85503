using LanreZa.Core;
using Microsoft.Extensions.Logging;

namespace LanreZa.Service;

/// <summary>
/// Manages Windows Firewall inbound BLOCK rules via HNetCfg.FWRule COM ProgIDs. Dev mode is a no-op.
/// </summary>
public sealed class FirewallManager
{
    private ServiceOptions _options;
    private ILogger<FirewallManager> _log;
    private const int DirIn = 1;
    private const int ActionBlock = 0;
    private const int ProfilesAll = int.MaxValue;
    private const string Grouping = "LanreZa";
    private const string LegacyPrefix = "RdpGuard ";
    private readonly Lock _lock = new();

    /// <summary>
    /// Creates a firewall manager to sync block rules with Windows Firewall.
    /// </summary>
    public FirewallManager(ServiceOptions options, ILogger<FirewallManager> log)
    {
        _options = options;
        _log = log;
    }

    /// <summary>
    /// Reconciles the LanreZa rules of <paramref name="source"/> to exactly the desired set: adds missing
    /// rules, fixes drifted ones, and removes stale ones. No-op in dev mode.
    /// </summary>
    public void Sync(BlockSource source, IEnumerable<string> addresses, bool enabled)
    {
        var plan = FirewallPlan.Build(source, addresses, FirewallPlan.ChunkSize);
        if (_options.Dev)
        {
            _log.LogInformation("[dev] Firewall sync {Source}: {Rules} rule(s) (not applied)", source, plan.Count);
            return;
        }

        lock (_lock)
        {
            dynamic rules = NewCom("HNetCfg.FwPolicy2").Rules;
            var prefix = FirewallPlan.Prefix(source);
            var existing = new HashSet<string>();
            foreach (dynamic rule in rules)
            {
                string name = rule.Name;
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    existing.Add(name);
                }
            }

            foreach (var (name, remote) in plan)
            {
                if (existing.Remove(name))
                {
                    // Verify address + enabled state (manual edits must not survive silently).
                    dynamic r = rules.Item(name);
                    if ((string)r.RemoteAddresses != remote)
                    {
                        r.RemoteAddresses = remote;
                    }

                    if ((bool)r.Enabled != enabled)
                    {
                        r.Enabled = enabled;
                    }
                }
                else
                {
                    dynamic rule = NewCom("HNetCfg.FWRule");
                    rule.Name = name;
                    rule.Description = "Managed by LanreZa. Do not edit.";
                    rule.Grouping = Grouping;
                    rule.Direction = DirIn;
                    rule.Action = ActionBlock;
                    rule.Profiles = ProfilesAll;
                    rule.RemoteAddresses = remote;
                    rule.Enabled = enabled;
                    rules.Add(rule);
                }
            }

            foreach (var stale in existing)
            {
                RemoveByName(rules, stale);
            }
        }

        _log.LogInformation("Firewall sync {Source}: {Rules} rule(s)", source, plan.Count);
    }

    /// <summary>
    /// Pauses or resumes protection by toggling all current LanreZa rules.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        if (_options.Dev)
        {
            return;
        }

        lock (_lock)
        {
            dynamic rules = NewCom("HNetCfg.FwPolicy2").Rules;
            foreach (dynamic rule in rules)
            {
                if (((string)rule.Name).StartsWith("LanreZa ", StringComparison.Ordinal) &&
                    (bool)rule.Enabled != enabled)
                {
                    rule.Enabled = enabled;
                }
            }
        }
    }

    /// <summary>
    /// Removes the rules the retired RdpGuard service created ("RdpGuard ..." names).
    /// </summary>
    public void RemoveLegacyRules()
    {
        if (_options.Dev)
        {
            return;
        }

        lock (_lock)
        {
            dynamic rules = NewCom("HNetCfg.FwPolicy2").Rules;
            var legacy = new HashSet<string>();
            foreach (dynamic rule in rules)
            {
                string name = rule.Name;
                if (name.StartsWith(LegacyPrefix, StringComparison.Ordinal))
                {
                    legacy.Add(name);
                }
            }

            foreach (var stale in legacy)
            {
                RemoveByName(rules, stale);
            }

            if (legacy.Count > 0)
            {
                _log.LogInformation("Removed {Count} legacy RdpGuard firewall rule(s)", legacy.Count);
            }
        }
    }

    private static void RemoveByName(dynamic rules, string name)
    {
        // Several rules may share a name; keep removing (bounded) until the lookup fails.
        for (var guard = 0; guard < 100; guard++)
        {
            try
            {
                _ = rules.Item(name);
            }
            catch
            {
                break;
            }

            rules.Remove(name);
        }
    }

    private static dynamic NewCom(string progId) => Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true))!;
}
