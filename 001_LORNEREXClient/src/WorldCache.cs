using System.Collections.Generic;
using LORNEREX.Sim;

namespace LORNEREX.Client;

/// <summary>Process-wide memo of generated maps keyed by seed, so a map is generated only once per seed.</summary>
public static class WorldCache
{
    private static readonly Dictionary<int, WorldMap> Maps = new();
    private static readonly object Lock = new();
    public static WorldMap Get(int seed)
    {
        // The lock covers generation, so concurrent callers for the same seed wait rather than
        // generate twice. This also serializes generation across different seeds.
        lock (Lock)
        {
            // Entries are never evicted, and every caller with the same seed gets the same
            // WorldMap instance.
            if (!Maps.TryGetValue(seed, out var m)) Maps[seed] = m = WorldMap.Generate(seed);
            return m;
        }
    }
}
