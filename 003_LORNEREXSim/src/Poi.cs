using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>A named place on the map.</summary>
public sealed record Poi(string Name, PoiKind Kind, Vector3 Center, float Radius);

/// <summary>A loot position on the map with its tier.</summary>
public readonly record struct LootSpot(Vector3 Pos, byte Tier);
