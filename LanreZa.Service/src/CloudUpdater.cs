/*
 * Runs a background loop that fetches every configured cloud threat list, parses each into IP
 * ranges and replaces all cloud-sourced block entries in the store, then asks the engine to sync.
 * The first refresh runs ten seconds after start. Later ones run every six hours, or sooner when
 * the engine raises its cloud-settings event, which releases the semaphore. A refresh does nothing
 * when cloud lists are disabled, none are configured, or the license cannot block. Non-https URLs
 * are skipped.
 */
using LanreZa.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanreZa.Service;

/// <summary>
/// Pulls threat lists from the configured HTTPS URLs into the cloud blocklist.
/// A failed fetch never wipes previously downloaded ranges, because removing
/// block entries for hosts that may be brute-forcing is the dangerous direction.
/// </summary>
public sealed class CloudUpdater(GuardEngine engine, LicenseService license, BlockStore store,
    HttpClient http, ILogger<CloudUpdater> log) : BackgroundService
{
    /// <summary>
    /// Starts at zero, and each settings change adds one count. Several changes queue up, and each
    /// triggers one more back-to-back refresh.
    /// </summary>
    private readonly SemaphoreSlim _trigger = new(0);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Subscribed before the start delay, so a change during those ten seconds leaves a count
        // and causes a second refresh right after the first.
        engine.CloudSettingsChanged += () => _trigger.Release();
        await Task.Delay(TimeSpan.FromSeconds(10), ct);
        while (!ct.IsCancellationRequested)
        {
            try { await Refresh(ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            { log.LogError(e, "Cloud refresh failed"); }
            // Returns on a release or on timeout, and the loop refreshes either way. Cancellation
            // throws and ends the service.
            await _trigger.WaitAsync(TimeSpan.FromHours(6), ct);
        }
    }

    private async Task Refresh(CancellationToken ct)
    {
        GuardSettings cfg = engine.Settings;
        if (!cfg.CloudEnabled || cfg.CloudUrls.Count == 0 || !license.State.CanBlock)
            return;
        var ranges = new List<IpRange>();
        foreach (string url in cfg.CloudUrls)
        {
            if (!CloudList.IsAllowedUrl(url))
            {
                log.LogWarning("Cloud list {Url} ignored: only https URLs are used", url);
                continue;
            }
            try
            {
                using HttpResponseMessage resp =
                    await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // ContentLength is null when the server sends no length, so this check passes and
                // only the read limit on the next lines caps the size.
                if (resp.Content.Headers.ContentLength > CloudList.MaxBytes)
                    throw new InvalidDataException($"list larger than {CloudList.MaxBytes} bytes");
                await using Stream body = await resp.Content.ReadAsStreamAsync(ct);
                string text = await StreamLimits.ReadStringAsync(body, CloudList.MaxBytes, ct);
                // Caps the total across all lists. For example, with MaxEntries 100 and 80 already
                // collected, the next list may add at most 20.
                int room = CloudList.MaxEntries - ranges.Count;
                if (room <= 0)
                {
                    log.LogWarning("Cloud lists exceed {Max} entries; ignoring the rest from {Url}",
                        CloudList.MaxEntries, url);
                    continue;
                }
                ranges.AddRange(CloudList.Parse(text, engine.Whitelist, room));
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                log.LogWarning("Cloud list {Url} failed: {Message}; keeping previous list",
                    url, e.Message);
                // Returns instead of continuing, so one failing list aborts the whole refresh and
                // the store is left untouched.
                return;
            }
        }
        DateTime now = DateTime.UtcNow;
        // Distinct drops ranges that appear in more than one list, using IpRange equality. All
        // entries share one timestamp.
        store.ReplaceSource(BlockSource.Cloud, ranges.Distinct()
            .Select(r => new BlockEntry(r.ToString(), BlockSource.Cloud, null, now)));
        log.LogInformation("Cloud list refreshed: {Count} entries", ranges.Count);
        engine.RequestSync(BlockSource.Cloud);
    }
}
