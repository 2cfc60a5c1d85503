namespace LanreZa.Core;

/// <summary>Where settings, statistics, logs and the local GeoIP copy live.</summary>
public static class AppPaths
{
    public const string LegacyDbName = "rdpguard.db";

    /// <summary>Production profile lives under CommonApplicationData; the dev
    /// profile lives under LocalAppData.</summary>
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanreZa");

    public static string DevDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanreZa.Dev");

    public static string LegacyDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RdpGuard");

    public static string DbPath => Path.Combine(DataDir, "lanreza.db");
    /// <summary>
    /// The GeoIP copy lives in a "geoip" subfolder of DataDir.
    /// </summary>
    public static string GeoIpCsv => Path.Combine(DataDir, "geoip", "dbip-country-lite.csv");
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string UpdateDir => Path.Combine(DataDir, "updates");
}
