/*
 * Plain mutable match bookkeeping: a squad with its member list, bot flag, elimination and
 * placement; per-player counters; one seat per player with its state, optional BotBrain, queue of
 * pending InputCmds and respawn timer; and match-wide totals.
 */
using System.Numerics;

namespace LORNEREX.Sim;

public sealed class Squad
{
    public int Id;
    public readonly List<int> Members = new();
    public bool IsBotSquad;
    public bool Eliminated;
    public int Placement;
    public string Code = "";
}

public sealed class PlayerStats
{
    public int Kills, Downs, Deaths, Revives;
    public int Hits, HitsTaken, Parries, Feints, Attacks, Glances, Kicks;
    public float DamageDealt, DamageTaken;
}

/// <summary>One seat in the match. Either driven by a BotBrain or fed queued inputs.</summary>
public sealed class PlayerSlot
{
    public int Id;
    public int Squad;
    public bool IsBot;
    public string Name = "";
    public PlayerState State;
    public BotBrain? Brain;

    public readonly Queue<InputCmd> Inputs = new();
    public InputCmd LastCmd;
    public uint LastProcessedSeq;

    public float RespawnTimer;

    /// <summary>
    /// Per-seat combat bookkeeping, visible only inside the assembly.
    /// </summary>
    internal byte HitSerial;
    internal readonly List<int> HitVictims = new();
    internal int LastDamager = -1;
    internal bool SwingEnded;
    internal bool KickResolved;
    internal uint TtkStartTick;
    internal uint LastDamageTick;

    public readonly PlayerStats Stats = new();
    public int InputsDropped;
    public int StarvedTicks;
}

public sealed class MatchStats
{
    public long Attacks, Feints, Morphs, Parries, GuardBreaks, Hits, HeadHits, Glances, Kicks, KickBreaks;
    public long Downs, Kills, Revives, Pickups, ItemsUsed, FriendlyHits;
    public long InputsDropped, StarvedTicks;
    public double TtkSum; public long TtkCount;
    /// <summary>
    /// Average of TtkSum over TtkCount, which returns 0 before any sample instead of dividing by
    /// zero.
    /// </summary>
    public double AvgTtk => TtkCount > 0 ? TtkSum / TtkCount : 0;
}
