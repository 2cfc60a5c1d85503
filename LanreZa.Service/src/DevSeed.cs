/*
 * Fills a BlockStore with sample data: 40 local blocks with five failed attempts each, 12 GeoIP
 * blocks without expiry, and 25 Cloud ranges that replace whatever that source held.
 */
using System.Net;
using LanreZa.Core;

namespace LanreZa.Service;

public static class DevSeed
{
    public static void Run(BlockStore store)
    {
        var now = DateTime.UtcNow;
        string[] prefixes = ["192.0.2.", "198.51.100.", "203.0.113."];
        string[] countries = ["CN", "RU", "US", "BR", "VN", "IN", "DE", "NL", "KR"];
        string?[] users = ["administrator", "admin", "root", "test", "sa", null];
        var protocols = Enum.GetValues<Protocol>();
        // The fixed seed 42 makes every run produce the same addresses, protocols and countries.
        var rng = new Random(42);
        for (int i = 0; i < 40; i++)
        {
            // The prefix rotates with i, so i=4 uses "198.51.100." plus a last octet from 1 to
            // 254.
            var ip = prefixes[i % 3] + rng.Next(1, 255);
            var at = now.AddMinutes(-37 * i);
            var proto = i % 3 == 0 ? Protocol.Rdp : protocols[rng.Next(protocols.Length)];
            var country = countries[rng.Next(countries.Length)];
            store.AddBlock(new BlockEntry(ip, BlockSource.Local, proto, at, at.AddHours(24), country), now);
            // Attempts step back 10 seconds each, and the user cycles with i+j through the list,
            // null included.
            for (int j = 0; j < 5; j++)
                store.AddAttempt(new FailureEvent(IPAddress.Parse(ip), proto, at.AddSeconds(-10 * j), users[(i + j) % users.Length]));
        }
        for (int i = 0; i < 12; i++)
            store.AddBlock(new BlockEntry($"198.51.{100 + i % 2}.{10 + i}", BlockSource.GeoIP,
                protocols[(i * 5) % protocols.Length], now.AddMinutes(-7 * i), null, countries[i % 4]), now);
        store.ReplaceSource(BlockSource.Cloud, Enumerable.Range(0, 25).Select(i => new BlockEntry(
            $"203.0.113.{i * 8}/29", BlockSource.Cloud, null, now.AddHours(-1), null, null)));
    }
}
