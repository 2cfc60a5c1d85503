namespace LanreZa.Core;

/// <summary>Install date: the earlier of the database and registry timestamps when both exist,
/// else whichever one exists, else now.</summary>
public static class InstallDate
{
    /// <summary>
    /// Taking the earlier date stops a reset of one store from restarting the trial.
    /// </summary>
    public static DateTime Resolve(DateTime? db, DateTime? registry, DateTime nowUtc) =>
        (db, registry) switch { ({} a, {} b) => a < b ? a : b, ({} a, _) => a, (_, {} b) => b, _ => nowUtc };
}
