/*
 * Persists block entries, failed-attempt history and settings in one SQLite file. Every public
 * method opens its own connection from the stored connection string and disposes it before
 * returning. Writes serialize on a per-instance lock, while reads take no lock. A block row is
 * keyed by IP and source and counts as active while its unblock time is NULL or later than the
 * caller's now. The settings table holds both the JSON settings document under the key 'settings'
 * and arbitrary service key/value pairs.
 */
using System.Text.Json;
using LanreZa.Core.Ipc;
using Microsoft.Data.Sqlite;

namespace LanreZa.Core;

/// <summary>
/// Block list and attempt history backed by SQLite (WAL). Time values are stored as
/// Ticks in UTC; times returned are always UTC. Thread-safe: SqliteConnection instances
/// are created per call (cheap thanks to pooling), mutations run under a lock per store instance.
/// </summary>
public sealed class BlockStore
{
    /// <summary>
    /// Built once in the constructor; Open creates a fresh connection from it on every call.
    /// </summary>
    private readonly string _cs;
    /// <summary>
    /// Serializes writers of this instance only; other BlockStore instances or processes on the
    /// same file do not share it.
    /// </summary>
    private readonly Lock _lock = new();

    public BlockStore(string path)
    {
        // GetFullPath lets a bare relative file name still yield a parent directory, which must
        // exist before SQLite can create the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _cs = new SqliteConnectionStringBuilder { DataSource = path, Pooling = true }.ToString();
        using var c = Open();
        // Idempotent schema setup run on every construction; the (ip, source) primary key allows
        // one row per source per IP, and protocol may be NULL.
        Exec(c, """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS blocks(
    ip TEXT NOT NULL, source INTEGER NOT NULL, protocol INTEGER NULL,
    blocked INTEGER NOT NULL, unblock INTEGER NULL, country TEXT NULL,
    PRIMARY KEY(ip, source));
CREATE INDEX IF NOT EXISTS ix_blocks_blocked ON blocks(blocked);
CREATE TABLE IF NOT EXISTS attempts(
    id INTEGER PRIMARY KEY, ip TEXT NOT NULL, protocol INTEGER NOT NULL, time INTEGER NOT NULL, user TEXT NULL);
CREATE INDEX IF NOT EXISTS ix_attempts_ip ON attempts(ip, time);
CREATE INDEX IF NOT EXISTS ix_attempts_time ON attempts(time);
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
""");
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private SqliteConnection Open() { var c = new SqliteConnection(_cs); c.Open(); return c; }

    /// <summary>
    /// Returns the affected row count, which the Remove methods and AddBlock pass on to their
    /// callers.
    /// </summary>
    private static int Exec(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Null values are bound as DBNull.Value so they reach SQLite as SQL NULL.
    /// </summary>
    private static SqliteCommand Cmd(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args)
            cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Column indexes 0 to 5 must follow the order of Cols: ip, source, protocol, blocked, unblock,
    /// country.
    /// </summary>
    private static List<BlockEntry> ReadBlocks(SqliteCommand cmd)
    {
        var list = new List<BlockEntry>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BlockEntry(
                Ip: r.GetString(0),
                Source: (BlockSource)r.GetInt32(1),
                Protocol: r.IsDBNull(2) ? null : (Protocol)r.GetInt32(2),
                BlockedUtc: FromTicks(r.GetInt64(3)),
                UnblockUtc: r.IsDBNull(4) ? null : FromTicks(r.GetInt64(4)),
                Country: r.IsDBNull(5) ? null : r.GetString(5)));
        return list;
    }

    /// <summary>
    /// Stored ticks are always read back as UTC-kind DateTime values.
    /// </summary>
    private static DateTime FromTicks(long t) => new(t, DateTimeKind.Utc);
    /// <summary>
    /// ToUniversalTime treats an Unspecified-kind value as local time, so callers should pass UTC
    /// values.
    /// </summary>
    private static long Ticks(DateTime d) => d.ToUniversalTime().Ticks;
    /// <summary>
    /// Returns null rather than a tick count so a missing unblock time is stored as NULL, meaning a
    /// permanent block.
    /// </summary>
    private static object? Ticks(DateTime? d) => d is { } v ? Ticks(v) : null;

    // ---- Blocks ----

    /// <summary>
    /// Inserts, replacing an existing block from the same source only if it has expired
    /// (the composite key ip/source lets blocks from different sources coexist for the same IP).
    /// </summary>
    public bool AddBlock(BlockEntry e, DateTime nowUtc)
    {
        // The delete and the insert run under the lock so no other writer of this instance can
        // interleave between them.
        lock (_lock)
        {
            using var c = Open();
            // an expired row of the same ip/source is dropped; an active one is kept by INSERT OR IGNORE
            Exec(c, "DELETE FROM blocks WHERE ip=$ip AND source=$s AND NOT (unblock IS NULL OR unblock > $now)",
                ("$ip", e.Ip), ("$s", (int)e.Source), ("$now", Ticks(nowUtc)));
            // Example: if the same ip/source row expired an hour ago, the DELETE removes it and
            // the insert returns true; if that row is still active, it survives and the insert
            // affects 0 rows, so the result is false.
            return Insert(c, e) == 1;
        }
    }

    /// <summary>
    /// On a primary key conflict OR IGNORE writes nothing and the affected count is 0.
    /// </summary>
    private static int Insert(SqliteConnection c, BlockEntry e) =>
        Exec(c, "INSERT OR IGNORE INTO blocks(ip, source, protocol, blocked, unblock, country) VALUES($ip,$s,$p,$b,$u,$c)",
            ("$ip", e.Ip), ("$s", (int)e.Source), ("$p", e.Protocol is { } p ? (int)p : null),
            ("$b", Ticks(e.BlockedUtc)), ("$u", Ticks(e.UnblockUtc)), ("$c", e.Country));

    /// <summary>
    /// Deletes the IP's rows from every source, active or expired, and returns how many were
    /// removed.
    /// </summary>
    public int RemoveBlock(string ip)
    {
        lock (_lock)
        {
            using var c = Open();
            return Exec(c, "DELETE FROM blocks WHERE ip=$ip", ("$ip", ip));
        }
    }

    public int RemoveSource(BlockSource source)
    {
        lock (_lock)
        {
            using var c = Open();
            return Exec(c, "DELETE FROM blocks WHERE source=$s", ("$s", (int)source));
        }
    }

    /// <summary>
    /// Runs without the lock on its own connection.
    /// </summary>
    public IReadOnlyList<BlockEntry> GetActiveBlocks(DateTime nowUtc)
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT ip, source, protocol, blocked, unblock, country FROM blocks WHERE (unblock IS NULL OR unblock > $now)",
            ("$now", Ticks(nowUtc)));
        return ReadBlocks(cmd);
    }

    /// <summary>
    /// Returns all rows for the IP, including expired ones.
    /// </summary>
    public IReadOnlyList<BlockEntry> GetBlocksFor(string ip)
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT ip, source, protocol, blocked, unblock, country FROM blocks WHERE ip=$ip", ("$ip", ip));
        return ReadBlocks(cmd);
    }

    // active = not expired (NULL unblock = permanent)
    private const string Active = "(unblock IS NULL OR unblock > $now)";
    /// <summary>
    /// Shared column list, ordered to match the indexes ReadBlocks reads.
    /// </summary>
    private const string Cols = "ip, source, protocol, blocked, unblock, country";

    public int RemoveExpired(DateTime nowUtc)
    {
        lock (_lock)
        {
            using var c = Open();
            // Rows with NULL unblock are never removed here; a row whose unblock equals now counts
            // as expired, which matches Active's strict greater-than.
            return Exec(c, "DELETE FROM blocks WHERE unblock IS NOT NULL AND unblock <= $now", ("$now", Ticks(nowUtc)));
        }
    }

    /// <summary>
    /// Atomically replaces the set of blocks for one source (reconciliation against the firewall state):
    /// removes what is no longer present, adds what is missing — one transaction so readers
    /// never see an intermediate state.
    /// </summary>
    public void ReplaceSource(BlockSource source, IEnumerable<BlockEntry> entries)
    {
        lock (_lock)
        {
            using var c = Open();
            // If anything throws before Commit, disposing the transaction rolls back every delete
            // and insert made here.
            using var tx = c.BeginTransaction();

            var existing = new HashSet<string>();
            using (var cmd = Cmd(c, "SELECT ip FROM blocks WHERE source=$s", ("$s", (int)source)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    existing.Add(r.GetString(0));

            // When several incoming entries share an IP, only the first is kept.
            var incoming = entries.GroupBy(e => e.Ip).ToDictionary(g => g.Key, g => g.First());

            // IPs present both in the store and in the input are left as they are, so their
            // protocol, times and country are not updated.
            foreach (var ip in existing.Where(ip => !incoming.ContainsKey(ip)))
                Exec(c, "DELETE FROM blocks WHERE ip=$ip AND source=$s", ("$ip", ip), ("$s", (int)source));
            // The `with` expression forces Source to the reconciled source, whatever the incoming
            // entry carried.
            foreach (var e in incoming.Values.Where(e => !existing.Contains(e.Ip)))
                Insert(c, e with { Source = source });

            tx.Commit();
        }
    }

    // ---- Query with pagination, filter, search ----

    public BlocksPage Query(BlockSource? source, string? search, int skip, int take, DateTime nowUtc)
    {
        // The search text is bound as a parameter and wrapped in % on the SQL side, so any % or _
        // it contains still acts as a LIKE wildcard.
        var where = "WHERE " + Active
                    + (source is { } ? " AND source=$s" : "")
                    + (string.IsNullOrWhiteSpace(search) ? "" : " AND ip LIKE '%' || $q || '%'");
        // One argument array serves both the count query and the page query.
        var args = new (string, object?)[]
        {
            ("$now", Ticks(nowUtc)),
            ("$s", source is { } s ? (int)s : null),
            ("$q", search?.Trim()),
            ("$skip", Math.Max(0, skip)),
            ("$take", Math.Clamp(take, 1, 5000))
        };

        using var c = Open();
        using var cnt = Cmd(c, "SELECT COUNT(*) FROM blocks " + where, args);
        var total = Convert.ToInt32(cnt.ExecuteScalar());
        // Pages run newest block first.
        using var cmd = Cmd(c, $"SELECT {Cols} FROM blocks {where} ORDER BY blocked DESC LIMIT $take OFFSET $skip", args);
        return new BlocksPage(ReadBlocks(cmd), total);
    }

    public Dictionary<BlockSource, int> Counts(DateTime nowUtc)
    {
        // Every enum value starts at 0 so sources without active rows still appear in the result.
        var dict = Enum.GetValues<BlockSource>().ToDictionary(s => s, _ => 0);
        using var c = Open();
        using var cmd = Cmd(c, "SELECT source, COUNT(*) FROM blocks WHERE " + Active + " GROUP BY source", ("$now", Ticks(nowUtc)));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            dict[(BlockSource)r.GetInt32(0)] = r.GetInt32(1);
        return dict;
    }

    public int CountBlocksSince(DateTime sinceUtc)
    {
        using var c = Open();
        // Counts expired rows too, and leaves out Cloud-sourced rows.
        using var cmd = Cmd(c, "SELECT COUNT(*) FROM blocks WHERE blocked >= $t AND source <> $cloud",
            ("$t", Ticks(sinceUtc)), ("$cloud", (int)BlockSource.Cloud));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int CountAttemptsSince(DateTime sinceUtc)
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT COUNT(*) FROM attempts WHERE time >= $t", ("$t", Ticks(sinceUtc)));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ---- Attempt history (per IP detail) ----

    public void AddAttempt(FailureEvent e)
    {
        lock (_lock)
        {
            using var c = Open();
            // The IP is stored as IPAddress.ToString() text, the form that the ip filters in
            // GetAttempts and the block queries compare against.
            Exec(c, "INSERT INTO attempts(ip, protocol, time, user) VALUES($ip,$p,$t,$u)",
                ("$ip", e.Ip.ToString()), ("$p", (int)e.Protocol), ("$t", Ticks(e.TimeUtc)), ("$u", e.User));
        }
    }

    public List<AttemptDto> GetAttempts(string ip, int take)
    {
        using var c = Open();
        // take is passed through unclamped; in SQLite a negative LIMIT means no limit.
        using var cmd = Cmd(c, "SELECT time, protocol, user FROM attempts WHERE ip=$ip ORDER BY time DESC LIMIT $take",
            ("$ip", ip), ("$take", take));
        using var r = cmd.ExecuteReader();
        var list = new List<AttemptDto>();
        while (r.Read())
            list.Add(new AttemptDto(FromTicks(r.GetInt64(0)), (Protocol)r.GetInt32(1), r.IsDBNull(2) ? null : r.GetString(2)));
        return list;
    }

    public List<RecentAttemptDto> GetRecentAttempts(int take)
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT time, ip, protocol, user FROM attempts ORDER BY time DESC LIMIT $take",
            ("$take", Math.Clamp(take, 1, 1000)));
        using var r = cmd.ExecuteReader();
        var list = new List<RecentAttemptDto>();
        while (r.Read())
            list.Add(new RecentAttemptDto(FromTicks(r.GetInt64(0)), r.GetString(1), (Protocol)r.GetInt32(2),
                r.IsDBNull(3) ? null : r.GetString(3), null));
        return list;
    }

    /// <summary>
    /// Counts active blocks held by a protection mechanism (automatic or geo-blocking).
    /// </summary>
    public int CountAutomatic(DateTime nowUtc)
    {
        using var c = Open();
        // Local rows count only when they carry a protocol; a Local row with NULL protocol is
        // excluded.
        using var cmd = Cmd(c,
            "SELECT COUNT(*) FROM blocks WHERE " + Active + " AND (source=$geo OR (source=$local AND protocol IS NOT NULL))",
            ("$now", Ticks(nowUtc)), ("$geo", (int)BlockSource.GeoIP), ("$local", (int)BlockSource.Local));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Keeps at most the newest <paramref name="maxRows"/> attempts.
    /// </summary>
    public int TrimAttempts(int maxRows)
    {
        lock (_lock)
        {
            using var c = Open();
            // OFFSET skips the newest n rows and LIMIT -1 selects all the rest; for example, with
            // 1200 rows and maxRows 1000 the oldest 200 are deleted, and id breaks ties between
            // equal times. A negative maxRows becomes 0, which deletes every row.
            return Exec(c,
                "DELETE FROM attempts WHERE id IN (SELECT id FROM attempts ORDER BY time DESC, id DESC LIMIT -1 OFFSET $n)",
                ("$n", Math.Max(0, maxRows)));
        }
    }

    public int PruneAttempts(DateTime olderThanUtc)
    {
        lock (_lock)
        {
            using var c = Open();
            // The comparison is strict, so attempts stamped exactly at the cutoff are kept.
            return Exec(c, "DELETE FROM attempts WHERE time < $t", ("$t", Ticks(olderThanUtc)));
        }
    }

    // ---- Settings (single JSON document) ----

    public GuardSettings LoadSettings()
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT value FROM settings WHERE key='settings'");
        // No row yields null, so defaults are used.
        var json = cmd.ExecuteScalar() as string;
        GuardSettings? s = null;
        // Only JSON parse errors fall back to defaults; other exceptions propagate to the caller.
        if (json != null)
            try { s = JsonSerializer.Deserialize<GuardSettings>(json, JsonOpts.Options); }
            catch (JsonException) { /* fall back to defaults */ }
        s ??= new GuardSettings();
        // Migrate runs on defaults as well as on loaded settings.
        s.Migrate();
        return s;
    }

    /// <summary>Generic key/value store for service-internal state.</summary>
    public string? GetValue(string key)
    {
        using var c = Open();
        // Reads the same table as LoadSettings, so the key 'settings' here returns the raw JSON
        // document.
        using var cmd = Cmd(c, "SELECT value FROM settings WHERE key=$k", ("$k", key));
        return cmd.ExecuteScalar() as string;
    }

    public void SetValue(string key, string? value)
    {
        lock (_lock)
        {
            using var c = Open();
            // A null value deletes the key, so a later GetValue returns null again.
            if (value == null)
                Exec(c, "DELETE FROM settings WHERE key=$k", ("$k", key));
            else
                Exec(c, "INSERT OR REPLACE INTO settings(key, value) VALUES($k, $v)", ("$k", key), ("$v", value));
        }
    }

    public void SaveSettings(GuardSettings s)
    {
        lock (_lock)
        {
            using var c = Open();
            // OR REPLACE overwrites the whole stored document in one statement.
            Exec(c, "INSERT OR REPLACE INTO settings(key, value) VALUES('settings', $v)",
                ("$v", JsonSerializer.Serialize(s, JsonOpts.Options)));
        }
    }
}
