using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>
/// What a bot is given each tick: the match tick and phase, the zone, the world map,
/// the players and the pickups.
/// </summary>
public sealed class BotPerception
{
    public uint Tick;
    public MatchPhase Phase;
    public ZoneState Zone;
    /// <summary>
    /// Must be assigned before a bot thinks; the initializer only silences nullability.
    /// </summary>
    public WorldMap World = null!;
    public readonly List<BotPlayerInfo> Players = new();
    /// <summary>
    /// BotBrain stores indexes into this list across ticks, so order should stay stable.
    /// </summary>
    public IReadOnlyList<Pickup> Pickups = Array.Empty<Pickup>();
}
