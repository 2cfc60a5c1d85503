namespace LanreZa.Core;

/// <summary>
/// Which firewall rules must exist for a source: distinct remote addresses split into
/// chunks, one numbered rule per chunk.
/// </summary>
public static class FirewallPlan
{
    public const int ChunkSize = 1000;

    public static string Prefix(BlockSource source) => $"LanreZa {source} #";

    public static IReadOnlyList<(string Name, string Addresses)> Build(
        BlockSource source, IEnumerable<string> addresses, int chunk = ChunkSize)
    {
        // Duplicates are removed before chunking. For example, 2500 addresses give rules #1 to #3
        // with 1000, 1000 and 500 entries. No addresses gives no rules.
        return addresses.Distinct().Chunk(chunk).Select((c, i) => ($"{Prefix(source)}{i + 1}", string.Join(',', c))).ToList();
    }
}
