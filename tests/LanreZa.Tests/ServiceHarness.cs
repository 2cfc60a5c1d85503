/*
 * Wires up the service's components in the order each needs the others, over a fresh temp folder,
 * so tests can drive the guard engine from end to end. The constructor first sets the process-wide
 * data folder and environment variables, then builds store, HTTP, GeoIP, license, engine, updates
 * and pipe on top of them. Start waits until the RDP watcher is up. Protect saves settings,
 * Write4625 drops event files for the watchers, and DisposeAsync stops pipe then engine before
 * deleting the folder.
 */
using LanreZa.Core;
using LanreZa.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanreZa.Tests;

/// <summary>
/// Parallel runs are off because AppPaths.DataDir and the environment variables are process-wide,
/// so two harnesses running at once would overwrite each other's paths.
/// </summary>
[CollectionDefinition("DataDir", DisableParallelization = true)]
public class DataDirCollection;

/// <summary>The service's parts joined as Program.cs joins them, in --dev mode, over a temp data folder.</summary>
public sealed class ServiceHarness : IAsyncDisposable
{
    /// <summary>
    /// Every harness gets its own new folder, and DisposeAsync deletes it with everything in it,
    /// database included.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("lanreza-svc-").FullName;
    public readonly ServiceOptions Options;
    public readonly BlockStore Store;
    public readonly HttpClient Http;
    public readonly EventWatchers Watchers = new(NullLogger<EventWatchers>.Instance);
    public readonly LogFileWatchers Files = new(NullLogger<LogFileWatchers>.Instance);
    public readonly GeoIpService Geo;
    public readonly LicenseService License;
    public readonly GuardEngine Engine;
    public readonly UpdateService Updates;
    public readonly PipeServer Pipe;

    public ServiceHarness(bool trialExpired = false, Func<HttpRequestMessage, HttpResponseMessage>? server = null)
    {
        // This must come before the BlockStore line, because the store is opened at
        // AppPaths.DbPath.
        AppPaths.DataDir = Path.Combine(Dir, "data");
        Environment.SetEnvironmentVariable("LANREZA_EVENTLOG", EventLog);
        Environment.SetEnvironmentVariable("LANREZA_API", "http://api.test");
        Options = new ServiceOptions(true, false, trialExpired);
        Store = new BlockStore(AppPaths.DbPath);
        // With no responder given, every request throws HttpRequestException, so any code that
        // reaches the network sees it as offline.
        Http = new HttpClient(new FakeServer(server ?? (_ => throw new HttpRequestException("no network"))));
        Geo = new GeoIpService(Http, Store, NullLogger<GeoIpService>.Instance);
        License = new LicenseService(Store, Http, Options, NullLogger<LicenseService>.Instance);
        Engine = new GuardEngine(Options, License, Store, new FirewallManager(Options, NullLogger<FirewallManager>.Instance),
            Watchers, Files, Geo, NullLogger<GuardEngine>.Instance);
        Updates = new UpdateService(Engine, Store, Http, Options, NullLogger<UpdateService>.Instance);
        Pipe = new PipeServer(Engine, License, Updates, Store, Options, NullLogger<PipeServer>.Instance);
        License.Initialize();
    }

    public string EventLog => Path.Combine(Dir, "eventlog");

    public async Task<ServiceHarness> Start()
    {
        await Engine.StartAsync(default);
        // ExecuteAsync runs in the background: settings are loaded before the watchers start.
        await Until(() => Watchers.IsAvailable(Protocol.Rdp));
        return this;
    }

    /// <summary>Saves changed settings as a SaveSettings request does: a new copy of the current ones.</summary>
    public void Protect(Action<GuardSettings>? change = null)
    {
        // A JSON round trip gives a deep copy, so the change callback edits a new object and never
        // the engine's live Settings until SaveSettings takes it.
        var s = System.Text.Json.JsonSerializer.Deserialize<GuardSettings>(
            System.Text.Json.JsonSerializer.Serialize(Engine.Settings, JsonOpts.Options), JsonOpts.Options)!;
        s.ProtectionEnabled = true;
        change?.Invoke(s);
        Engine.SaveSettings(s);
    }

    /// <summary>Writes one Security 4625 event into the event-log stand-in's folder.</summary>
    public void Write4625(string ip, int n, string logonType = "10")
    {
        // Files are named from ip and n, so reusing the same pair overwrites the earlier event
        // instead of adding one.
        var dir = Path.Combine(EventLog, "Security");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, $"{ip}-{n}.xml"), $"""
            <Event xmlns="http://schemas.microsoft.com/win/2004/08/events/event">
              <System><Provider Name="Microsoft-Windows-Security-Auditing"/><EventID>4625</EventID>
                <TimeCreated SystemTime="{DateTime.UtcNow:O}"/></System>
              <EventData><Data Name="TargetUserName">admin</Data><Data Name="LogonType">{logonType}</Data>
                <Data Name="IpAddress">{ip}</Data></EventData>
            </Event>
            """);
    }

    /// <summary>
    /// Polls every 100 ms until the deadline. A last check after the loop catches a condition that
    /// became true during the final delay. It returns false on timeout instead of throwing, so
    /// callers wrap it in Assert.True.
    /// </summary>
    public static async Task<bool> Until(Func<bool> condition, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    public async ValueTask DisposeAsync()
    {
        // The pipe is stopped before the engine it calls into.
        await Pipe.StopAsync(default);
        await Engine.StopAsync(default);
        Engine.Dispose();
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // first to let the recursive delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}

/// <summary>The remote server, played inside the test.</summary>
public sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// The responder runs synchronously, so an exception it throws comes out of the send call as if
    /// the transport had failed.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
        Task.FromResult(respond(request));

    /// <summary>What HttpClient throws when its own Timeout elapses before the server answers.</summary>
    public static Exception Timeout() => new TaskCanceledException(
        "The request was canceled due to the configured HttpClient.Timeout of 120 seconds elapsing.", new TimeoutException());
}
