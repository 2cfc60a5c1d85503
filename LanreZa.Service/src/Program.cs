/*
 * Starts the LanreZa Windows service. It secures the data folder unless --dev is given, then
 * registers shared singletons and hosted services. After the host is built, it logs the folder
 * notes, runs legacy migration or the dev seed, initializes licensing and runs the host.
 */
using LanreZa.Core;
using LanreZa.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var dev = args.Contains("--dev");
// Must run before DataFolder.Secure and any registration that reads AppPaths.
if (dev) AppPaths.DataDir = AppPaths.DevDataDir;

// Development runs use their own folder and skip securing it
var dataFolderNotes = dev ? new List<string>() : DataFolder.Secure(AppPaths.DataDir);

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "LanreZa");
builder.Logging.AddProvider(new FileLoggerProvider(AppPaths.LogDir));

// Demo and trial flags take effect only together with --dev.
builder.Services.AddSingleton(new ServiceOptions(
    dev,
    dev && args.Contains("--demo-status"),
    dev && args.Contains("--trial-expired")));
builder.Services.AddSingleton(_ =>
{
    var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    http.DefaultRequestHeaders.UserAgent.ParseAdd(
        "LanreZa/" + (typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "1"));
    return http;
});
builder.Services.AddSingleton(_ => new BlockStore(AppPaths.DbPath));
builder.Services.AddSingleton<FirewallManager>();
builder.Services.AddSingleton<EventWatchers>();
builder.Services.AddSingleton<LogFileWatchers>();
builder.Services.AddSingleton<GeoIpService>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddSingleton<GuardEngine>();
builder.Services.AddSingleton<UpdateService>();

// Hosted registrations resolve the same singleton instances that other services receive by
// injection.
builder.Services.AddHostedService(sp => sp.GetRequiredService<GeoIpService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<GuardEngine>());
// These two are constructed by the host directly rather than shared as singletons.
builder.Services.AddHostedService<CloudUpdater>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());
builder.Services.AddHostedService<PipeServer>();

var host = builder.Build();

var folderLog = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("DataFolder");
foreach (var note in dataFolderNotes)
    folderLog.LogWarning("{Note}", note);

if (!dev)
    LegacyMigration.Run(host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Migration"));

if (dev && args.Contains("--seed"))
    DevSeed.Run(host.Services.GetRequiredService<BlockStore>());

// Initialize runs synchronously before host.Run starts the hosted services.
host.Services.GetRequiredService<LicenseService>().Initialize();
host.Run();
