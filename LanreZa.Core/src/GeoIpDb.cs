/*
 * Loads country ranges from CSV rows into separate IPv4 and IPv6 tables, with addresses packed
 * into 128-bit numbers. Load sorts each table by start once all rows are read, so Lookup can
 * binary-search it. Lookup unwraps IPv4-mapped IPv6 addresses first, so they are answered from the
 * IPv4 table.
 */
using System.Net;

namespace LanreZa.Core;

/// <summary>DB-IP "Country Lite", IPv4 and IPv6, sorted ranges, binary search.</summary>
public sealed class GeoIpDb
{
    public static GeoIpDb Empty { get; } = new();

    /// <summary>Upper bound on the rows read from a GeoIP file.</summary>
    public const int MaxRows = 3_000_000;

    public int Count => _v4.Count + _v6.Count;
    private readonly Table _v4 = new(), _v6 = new();

    private sealed class Table
    {
        private readonly List<(UInt128 Start, UInt128 End, string? Cc)> _rows = [];
        public int Count => _rows.Count;
        public void Add(UInt128 s, UInt128 e, string cc) => _rows.Add((s, e, cc));
        public void Sort() => _rows.Sort((a, b) => a.Start.CompareTo(b.Start));

        public string? Find(UInt128 x)
        {
            // Finds the last row whose Start is at or below x, then accepts it only if x is within
            // its End. For example, with rows 10–20 and 30–40, x = 25 hits the first row but
            // returns null because 25 > 20.
            int lo = 0, hi = _rows.Count - 1, hit = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (_rows[mid].Start <= x) { hit = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return hit >= 0 && x <= _rows[hit].End ? _rows[hit].Cc : null;
        }
    }

    public static GeoIpDb Load(TextReader reader, int maxRows = MaxRows)
    {
        var db = new GeoIpDb();
        int rows = 0;
        while (reader.ReadLine() is { } line)
        {
            // Every line counts toward the limit, including headers and rows that are skipped
            // below.
            if (++rows > maxRows)
                throw new InvalidDataException($"GeoIP file has more than {maxRows} rows");
            var f = line.Split(',');
            if (f.Length < 3) continue;
            var cc = f[2].Trim().Trim('"');
            // ZZ = unknown-country placeholder. Treating it as a country makes
            // the allowlist reject publicly routed unknown addresses.
            if (cc.Length != 2 || cc.Equals("ZZ", StringComparison.OrdinalIgnoreCase)) continue;
            if (!IPAddress.TryParse(f[0].Trim().Trim('"'), out var s)) continue;
            if (!IPAddress.TryParse(f[1].Trim().Trim('"'), out var e)) continue;
            // A row whose start and end are in different address families is dropped.
            if (s.AddressFamily != e.AddressFamily) continue;
            (s.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? db._v4 : db._v6)
                .Add(ToNum(s), ToNum(e), cc.ToUpperInvariant());
        }
        db._v4.Sort();
        db._v6.Sort();
        return db;
    }

    public static GeoIpDb LoadFile(string path)
    {
        using var sr = new StreamReader(path);
        return Load(sr);
    }

    public string? Lookup(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? _v4 : _v6).Find(ToNum(ip));
    }

    private static UInt128 ToNum(IPAddress ip)
    {
        UInt128 n = 0;
        foreach (byte b in ip.GetAddressBytes()) n = (n << 8) | b;
        return n;
    }
}
