/*
 * Keeps an in-memory country lookup database built from a DB-IP country CSV. At start it loads the
 * cached file. Then it downloads a fresh gzipped copy when the file is missing or older than 30
 * days and the stored settings enable GeoIP. Checks run daily or whenever Trigger is called. A
 * download is decompressed into a temp file under size caps, parsed and checked for a minimum
 * range count, then moved over the cache and swapped in as a whole object. Any failure keeps the
 * previous database in use.
 */
using System.IO.Compression;
using LanreZa.Core;

namespace LanreZa.Service;

public sealed class GeoIpService(HttpClient http, BlockStore store,
    ILogger<GeoIpService> log) : BackgroundService
{
    /// <summary>
    /// 100 &lt;&lt; 20 is 104,857,600 bytes. It caps both the declared length and the bytes
    /// actually read from the compressed stream.
    /// </summary>
    private const long MaxCompressed = 100L << 20;  // 100 MB
    /// <summary>
    /// Caps the decompressed CSV at 512 &lt;&lt; 20 bytes, which bounds the output of a highly
    /// compressed download.
    /// </summary>
    private const long MaxCsv = 512L << 20;
    private const int MinRanges = 100_000;          // fewer means truncation

    /// <summary>
    /// Volatile so that a database swapped in on the background thread is visible to Lookup
    /// callers. It is replaced whole, never changed in place.
    /// </summary>
    private volatile GeoIpDb _db = GeoIpDb.Empty;
    private readonly SemaphoreSlim _trigger = new(0);

    public DateTime? UpdatedUtc { get; private set; }
    public int Ranges => _db.Count;

    public string Lookup(System.Net.IPAddress ip) => _db.Lookup(ip);

    public void Trigger() => _trigger.Release();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Parsing the file is synchronous, so it runs on the thread pool.
        await Task.Run(Load, ct);
        while (!ct.IsCancellationRequested)
        {
            var file = new FileInfo(AppPaths.GeoIpCsv);
            // Age comes from the file's write time. After a download this is the moment the temp
            // file was written.
            if (!file.Exists || file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30))
            {
                if (store.LoadSettings().GeoIpEnabled)
                {
                    try { await Download(ct); }
                    catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                    { log.LogWarning("GeoIP download failed: {Message}", e.Message); }
                }
            }
            await _trigger.WaitAsync(TimeSpan.FromHours(24), ct);
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(AppPaths.GeoIpCsv))
                return;
            var db = GeoIpDb.LoadFile(AppPaths.GeoIpCsv);
            _db = db;
            UpdatedUtc = File.GetLastWriteTimeUtc(AppPaths.GeoIpCsv);
            log.LogInformation("GeoIP DB loaded: {Date:yyyy-MM-dd}, {Ranges:N0} ranges",
                UpdatedUtc, db.Count);
        }
        catch (Exception e)
        {
            log.LogError(e, "GeoIP load failed");
        }
    }

    private async Task Download(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // Tries the current month's file name first, then the previous month's. A non-success
        // status moves on to the next name.
        foreach (DateTime month in new[] { now, now.AddMonths(-1) })
        {
            string url = $"https://download.db-ip.com/free/dbip-country-lite-{month:yyyy-MM}.csv.gz";
            using HttpResponseMessage resp = await http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                continue;
            if (resp.Content.Headers.ContentLength > MaxCompressed)
                throw new InvalidDataException($"GeoIP file too large: {resp.Content.Headers.ContentLength} bytes");
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.GeoIpCsv)!);
            string tmp = AppPaths.GeoIpCsv + ".tmp";
            try
            {
                await using (Stream src = await resp.Content.ReadAsStreamAsync(ct))
                await using (var gz = new GZipStream(new LimitedStream(src, MaxCompressed),
                    CompressionMode.Decompress))
                await using (var dst = File.Create(tmp))
                    await StreamLimits.CopyAsync(gz, dst, MaxCsv, ct);
                // Parsed from the temp file before the move, so a truncated or bad download never
                // overwrites a working cache.
                var db = GeoIpDb.LoadFile(tmp);
                if (db.Count < MinRanges)
                    throw new InvalidDataException($"GeoIP file has only {db.Count} ranges");
                File.Move(tmp, AppPaths.GeoIpCsv, overwrite: true);
                _db = db;
                UpdatedUtc = File.GetLastWriteTimeUtc(AppPaths.GeoIpCsv);
            }
            finally
            {
                // Runs on success too. By then the move has removed the temp file, and File.Delete
                // does not throw for a missing file.
                try { File.Delete(tmp); } catch (IOException) { }
            }
            log.LogInformation("GeoIP DB downloaded from {Url}: {Ranges:N0} ranges", url, _db.Count);
            return;
        }
        // Reached only when both monthly URLs returned non-success statuses.
        throw new InvalidOperationException("No GeoIP file available for current or previous month");
    }
}
