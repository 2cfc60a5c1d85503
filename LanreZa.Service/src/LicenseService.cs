/*
 * Holds the license state: Initialize must run first to fix the machine id and install date, then
 * evaluates state synchronously. After a 20-second delay, ExecuteAsync re-evaluates every 30
 * minutes and asks LicenseSchedule whether to revalidate with the server. Activate, deactivate and
 * refresh share the _io semaphore, so only one server call and store update runs at a time. Each
 * persists results in the store and ends in Reevaluate, which replaces _state under _lock and
 * raises Changed when kind, days left or payload differ.
 */
using System.Net.Http.Json;
using LanreZa.Core;
using LanreZa.Core.Ipc;
using Microsoft.Win32;

namespace LanreZa.Service;

/// <summary>
/// Owns the product's state: trial clock, stored license certificate, validation refresh.
/// </summary>
public sealed class LicenseService : BackgroundService
{
    const string KeyCert = "license_cert";
    const string KeyKey = "license_key";
    const string KeyChecked = "license_checked_utc";
    const string KeyInstall = "install_utc";       // db fallback when the HKLM copy is missing
    const string KeyError = "license_error";       // last validation problem shown to the user
    const string KeyErrorArgs = "license_error_args"; // unit-separator-joined UI arguments for KeyError
    const string RegPath = @"SOFTWARE\LanreZa"; // install date survives a data-folder reset

    static readonly string Version = System.Reflection.Assembly.GetEntryAssembly()?
        .GetName().Version?.ToString(3) ?? "0.0.0";

    readonly BlockStore _store;
    readonly HttpClient _http;
    readonly ServiceOptions _opts;
    readonly ILogger<LicenseService> _log;
    readonly object _lock = new();
    readonly SemaphoreSlim _io = new(1, 1);

    DateTime _install;
    string _machine = "";
    /// <summary>
    /// Placeholder until Initialize replaces it through Reevaluate.
    /// </summary>
    LicenseState _state = new(LicenseKind.Trial, 30, null);

    /// <summary>
    /// Kept only in memory; set by RefreshAsync so LicenseSchedule can space out retries after
    /// failed attempts.
    /// </summary>
    DateTime? _lastAttempt;

    public LicenseService(BlockStore store, HttpClient http, ServiceOptions options,
        ILogger<LicenseService> log)
    {
        _store = store; _http = http; _opts = options; _log = log;
    }

    public event Action? Changed;

    public LicenseState State { get { lock (_lock) return _state; } }

    /// <summary>
    /// Read on every call, so the environment override takes effect without restart; trailing
    /// slashes are trimmed because the path is appended with a leading slash.
    /// </summary>
    string ApiBase => Environment.GetEnvironmentVariable("LANREZA_API")?.TrimEnd('/')
                      ?? "https://license-server.example";

    /// <summary>Called once the store is open; synchronous so the API can serve state
    /// from the first request with no "unknown" window.</summary>
    public void Initialize()
    {
        _machine = MachineId.From(ReadMachineGuid());
        var now = DateTime.UtcNow;
        // The store value and the registry value (ignored in dev mode) are both passed to
        // InstallDate.Resolve; the result is then written back to both so a missing copy is
        // restored.
        _install = InstallDate.Resolve(ParseUtc(_store.GetValue(KeyInstall)),
                                       _opts.Dev ? null : ReadRegistryInstall(), now);
        // Dev-only: places the install date 31 days before now to simulate an expired trial.
        if (_opts.Dev && _opts.TrialExpired) _install = now.AddDays(-31);
        _store.SetValue(KeyInstall, _install.ToString("O"));
        if (!_opts.Dev) WriteRegistryInstall(_install);
        Reevaluate(force: true);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Task.Delay throws on cancellation, which ends the loop; the catch below excludes
        // OperationCanceledException so shutdown is not logged as an error.
        await Task.Delay(TimeSpan.FromSeconds(20), ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Reevaluate();
                if (LicenseSchedule.ShouldRefresh(DateTime.UtcNow, ParseUtc(_store.GetValue(KeyChecked)),
                        _lastAttempt, State, _store.GetValue(KeyKey) != null))
                    await RefreshAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "License check failed");
            }
            await Task.Delay(TimeSpan.FromMinutes(30), ct);
        }
    }

    // -- API ------------------------------------------------------------------

    public LicenseDto Dto()
    {
        var s = State; var p = s.Payload;
        var args = _store.GetValue(KeyErrorArgs);
        var argsList = args == null ? null : args.Split('\u001F');
        return new(s.Kind, s.TrialDaysLeft,
            p?.Key ?? _store.GetValue(KeyKey), p?.Plan, p?.ExpiresAt, p?.ValidUntil,
            ParseUtc(_store.GetValue(KeyChecked)), _store.GetValue(KeyError), argsList);
    }

    public async Task<LicenseDto> ActivateAsync(string key, CancellationToken ct = default)
    {
        // Rejected before any network call. The length check uses the untrimmed key, so
        // surrounding spaces count toward the 64 characters.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 64)
            throw new GuardException("LicenseInvalidKey", []);
        await _io.WaitAsync(ct);
        try
        {
            var o = await CallAsync("activate",
                new { key = key.Trim(), machineId = _machine, machineName = Environment.MachineName, appVersion = Version }, ct);
            // The key is stored only after the server returns a certificate; on failure the
            // server's code, or LicenseNetwork, is surfaced.
            if (o.Certificate == null) throw new GuardException(o.ErrorCode ?? "LicenseNetwork", o.Args ?? []);
            _store.SetValue(KeyKey, key.Trim());
            Apply(o);
        }
        finally { _io.Release(); }
        _log.LogInformation("License activated");
        return Dto();
    }

    public async Task<LicenseDto> DeactivateAsync(CancellationToken ct = default)
    {
        await _io.WaitAsync(ct);
        try
        {
            var key = _store.GetValue(KeyKey);
            if (key != null)
            {
                // A failed server call is only logged; the local license data is cleared
                // regardless, though a cancellation escapes before clearing.
                try { await CallAsync("deactivate", new { key, machineId = _machine }, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _log.LogWarning("Deactivate call failed: {Message}", ex.Message); }
            }
            foreach (var k in new[] { KeyCert, KeyKey, KeyChecked, KeyError, KeyErrorArgs }) _store.SetValue(k, null);
        }
        finally { _io.Release(); }
        Reevaluate(force: true);
        return Dto();
    }

    /// <summary>Re-check an existing certificate now. Offline-tolerant.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _io.WaitAsync(ct);
        try
        {
            var key = _store.GetValue(KeyKey);
            // Without a stored key there is nothing to validate; the finally still releases the
            // semaphore.
            if (key == null) return;
            _lastAttempt = DateTime.UtcNow;
            Apply(await CallAsync("validate",
                new { key, machineId = _machine, appVersion = Version }, ct));
        }
        finally { _io.Release(); }
    }

    void Apply(LicenseOutcome o)
    {
        if (o.Certificate != null) _store.SetValue(KeyCert, o.Certificate);
        if (o.ClearCertificate) { _store.SetValue(KeyCert, null); _store.SetValue(KeyKey, null); }
        // The last-checked time advances only on a definite answer: success, a new certificate or
        // a cleared one. A network failure leaves it unchanged, so the schedule still sees the
        // last good check.
        if (o.ErrorCode == null || o.ClearCertificate || o.Certificate != null)
            _store.SetValue(KeyChecked, DateTime.UtcNow.ToString("O"));
        // Always overwritten, so a successful call clears a previous error.
        _store.SetValue(KeyError, o.ErrorCode);
        _store.SetValue(KeyErrorArgs, o.Args is { Length: > 0 } ? string.Join('\u001F', o.Args) : null);
        if (o.ErrorCode != null) _log.LogWarning("License check: {Code}", o.ErrorCode);
        Reevaluate(force: true);
    }

    /// <summary>
    /// The public API answers with a tiny JSON envelope and reports its own failures
    /// as <c>{ ok:false, code }</c> at HTTP 200, so that no state is ever derived from
    /// a status code that a proxy could have produced.
    /// </summary>
    async Task<LicenseOutcome> CallAsync(string action, object body, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second timeout is linked to the caller's token; a timeout alone surfaces as
            // TaskCanceledException and is handled as a network failure below.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var res = await _http.PostAsJsonAsync($"{ApiBase}/api/license/{action}", body,
                                                        JsonOpts.Options, cts.Token);
            var env = await res.Content.ReadFromJsonAsync<LicenseApiResponse>(JsonOpts.Options, cts.Token)
                      ?? new LicenseApiResponse(false, null, null, null);
            return LicenseResponse.Accept(LicenseResponse.Map(env), _machine);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException &&
                                   !ct.IsCancellationRequested)
        {
            // Server unreachable / timed out / answered garbage: keep last-known-good.
            _log.LogWarning("License server unreachable: {Message}", ex.Message);
            return new LicenseOutcome(null, false, "LicenseNetwork");
        }
    }

    /// <summary>
    /// State is recomputed from the current time, install date, stored certificate and machine id
    /// on every call; force only adds a log line, and Changed fires only on a real difference.
    /// </summary>
    void Reevaluate(bool force = false)
    {
        var st = LicenseEvaluator.Evaluate(DateTime.UtcNow, _install,
                                           _store.GetValue(KeyCert), _machine);
        bool changed;
        lock (_lock)
        {
            changed = st.Kind != _state.Kind || st.TrialDaysLeft != _state.TrialDaysLeft ||
                      st.Payload != _state.Payload;
            _state = st;
        }
        if (changed || force) _log.LogInformation("License state: {Kind} {Days}", st.Kind, st.TrialDaysLeft);
        // Raised outside the lock so handlers can read State without contention.
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Returns null for null or unparsable text; the styles make the result UTC, matching the "O"
    /// strings written elsewhere.
    /// </summary>
    static DateTime? ParseUtc(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    string ReadMachineGuid()
    {
        try
        {
            if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") is string g)
                return g;
        }
        catch (Exception ex) { _log.LogWarning("Cannot read MachineGuid: {Message}", ex.Message); }
        // Falls back to the machine name when the GUID is missing or unreadable.
        return Environment.MachineName;
    }

    DateTime? ReadRegistryInstall()
    {
        try { return ParseUtc(Registry.LocalMachine.OpenSubKey(RegPath)?.GetValue("InstallUtc") as string); }
        catch (Exception ex)
        { _log.LogWarning("Cannot read install date from registry: {Message}", ex.Message); return null; }
    }

    void WriteRegistryInstall(DateTime install)
    {
        // A failed write is only logged; the copy in the store still holds the install date.
        try { using var k = Registry.LocalMachine.CreateSubKey(RegPath); k.SetValue("InstallUtc", install.ToString("O")); }
        catch (Exception ex) { _log.LogWarning("Cannot write install date to registry: {Message}", ex.Message); }
    }
}
