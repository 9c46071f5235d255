/*
 * Byte-backed enums name the simulation's states, event types, hit zones, items, match modes and
 * phases, and map pieces; each starts at 0, so a zeroed field reads as the first entry, such as
 * Idle, None or Alive.
 */
namespace LORNEREX.Sim;

public enum ActionState : byte
{
    Idle,
    Windup,
    Release,
    Recovery,
    Parry,
    ParryRecovery,
    Kick,
    Stagger,
    UseItem
}

public enum AttackType : byte { Slash, Overhead, Stab }

public enum EventKind : byte
{
    Hit, Parry, GuardBreak, Glance, Kick, Feint, Downed, Killed, Revived,
    SquadEliminated, PickupSpawned, PickupRemoved, PickedUp, ItemUsed, PhaseChanged,
    ZonePhase, MatchWon, PlayerJoined, PlayerLeft, PickupsReset, RoundWon, BledOut
}

public enum HitZone : byte { None, Head, Torso, Legs }

public enum ItemKind : byte { None, Plate, Bandage }

public enum Life : byte { Alive, Downed, Dead }

public enum MatchMode : byte { BattleRoyale, Sandbox, Arena }

public enum MatchPhase : byte { Warmup, Countdown, Live, Ended, RoundOver }

public enum PickupKind : byte { Weapon, Plate, Bandage }

public enum PoiKind : byte { Castle, Village, Temple, Ruins, Watchtower, Camp, Farm }

public enum BoxKind : byte
{
    Wall, Roof, Tower, Stair, Rock, Crate, Fence, Tent, Pillar, StoneBase,
    ToriiPost, ToriiBeam, Lantern, Pagoda
}

/// <summary>
/// Tree kinds are plain byte constants rather than an enum, so they store and compare as raw bytes.
/// </summary>
public static class TreeKinds
{
    public const byte Pine = 0, Sakura = 1, Bamboo = 2, Maple = 3;
}
