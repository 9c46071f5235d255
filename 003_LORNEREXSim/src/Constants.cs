/*
 * Shared identifiers and tuning numbers for the simulation: byte and ushort enums for weapons,
 * input buttons and player status bits, fixed tick timing and player limits, combat timings and
 * costs in seconds and stamina points, and two plain structs that carry one tick's action outcome
 * and one pickup's state. All values are compile-time constants or field-only types, so changing
 * one changes every use at the next build.
 */
using System;
using System.Numerics;

namespace LORNEREX.Sim;

public enum WeaponId : byte
{
    Wakizashi, Katana, Nodachi, Yari, Kanabo,

    // Deprecated aliases of the weapon IDs above.
    [Obsolete] Messer = 0,
    /// <summary>
    /// Each alias has the same numeric value as the entry above in its position, so a value stored
    /// as Longsword compares equal to Katana.
    /// </summary>
    [Obsolete] Longsword = 1,
    [Obsolete] Greataxe = 2,
    [Obsolete] Spear = 3,
    [Obsolete] Maul = 4,
}

/// <summary>
/// Bits can be combined with bitwise OR; twelve of the sixteen bits of the ushort are used, leaving
/// four free.
/// </summary>
[Flags]
public enum Buttons : ushort
{
    None = 0,
    Slash = 1 << 0,
    Overhead = 1 << 1,
    Stab = 1 << 2,
    Parry = 1 << 3,
    Feint = 1 << 4,
    Kick = 1 << 5,
    Jump = 1 << 6,
    Sprint = 1 << 7,
    Interact = 1 << 8,
    UsePlate = 1 << 9,
    UseBandage = 1 << 10,
    Crouch = 1 << 11,
}

/// <summary>
/// All eight bits of the byte are taken, so another flag needs a wider underlying type.
/// </summary>
[Flags]
public enum PlayerFlags : byte
{
    None = 0,
    Riposte = 1 << 0,
    Combo = 1 << 1,     // follow-up attack launched from recovery
    Parried = 1 << 2,
    Reviving = 1 << 3,
    OutOfZone = 1 << 4,
    InWater = 1 << 5,
    Sprinting = 1 << 6,
    GuardBroken = 1 << 7,
}

public static class SimConst
{
    public const int TickRate = 60;
    /// <summary>
    /// Float division gives about 0.01667 s per tick at 60 ticks per second.
    /// </summary>
    public const float Dt = 1.0f / TickRate;
    public const int MaxPlayers = 128;
    public const int SquadSize = 4;

    public const float PlayerRadius = 0.35f;
    public const float PlayerHeight = 1.8f;
    public const float StepUp = 0.55f;
    public const float EyeHeight = 1.62f;

    public const float MaxHealth = 100.0f;
    public const float MaxArmor = 100.0f;
    public const float PlateArmor = 50.0f;
    public const float BandageHeal = 40.0f;
    public const int MaxPlates = 5;
    public const int MaxBandages = 5;
    public const float MaxStamina = 100.0f;

    public const float DownedHealthMax = 100.0f;
    public const float BleedPerSecond = 4.0f;
    public const float ReviveTime = 3.5f;
    public const float ReviveRange = 2.2f;
    public const float ReviveHealth = 30.0f;
    public const float PickupRange = 2.6f;
}

public static class CombatTuning
{
    /// <summary>
    /// Times in this class are in seconds, costs and damage in stamina or health points, and cone
    /// sizes in degrees.
    /// </summary>
    public const float ParryWindow = 0.35f;
    public const float ParryRecovery = 0.30f;
    public const float ParryConeDeg = 80.0f;
    public const float RiposteWindow = 0.60f;
    public const float RiposteWindupScale = 0.65f;
    public const float FeintCost = 15.0f;
    public const float MorphCost = 8.0f;
    public const float MorphMinWindup = 0.12f;       // seconds already invested in the original swing
    public const float ComboWindowFraction = 0.70f;  // of recovery, counts from recovery start
    public const float RecoveryParryFraction = 0.40f;

    public const float ParriedRecovery = 0.55f;
    public const float GlanceRecovery = 0.50f;
    public const float FlinchStagger = 0.35f;
    public const float GuardBreakStagger = 1.00f;

    /// <summary>
    /// KickWindup plus KickActive is 0.35 s, which is less than KickTotal.
    /// </summary>
    public const float KickWindup = 0.20f;
    public const float KickActive = 0.15f;
    public const float KickTotal = 0.80f;
    public const float KickRange = 1.7f;
    public const float KickConeDeg = 50.0f;
    public const float KickCost = 10.0f;
    public const float KickDamage = 10.0f;
    public const float KickStagger = 0.45f;
    public const float KickGuardBreakStagger = 0.90f;
    public const float KickStaminaDamage = 25.0f;  // stamina drained from the kicked player

    public const float PlateUseTime = 1.5f;
    public const float BandageUseTime = 2.5f;

    public const float StaminaRegen = 20.0f;         // /s after delay
    public const float StaminaRegenDelay = 1.0f;
    public const float JumpCost = 4.0f;

    /// <summary>
    /// Multipliers above 1 increase damage and below 1 reduce it, so a head hit is worth 1.4 times
    /// a torso hit.
    /// </summary>
    public const float HeadMult = 1.4f;
    public const float TorsoMult = 1.0f;
    public const float LegMult = 0.8f;
    public const float DownedDamageMult = 1.5f;

    // Melee attacks keep tracking the attacker's facing while winding up, at a limited turn rate.
    public const float AttackTurnRateDeg = 330.0f;  // °/s while winding up
}

/// <summary>
/// One tick's action outcomes; a default value has every bool false and ItemCompleted at None.
/// </summary>
public struct StepResult
{
    public bool InteractPressed;
    public bool Feinted;
    public bool Morphed;
    public bool StartedAttack;
    public bool StartedParry;
    public bool StartedKick;
    public ItemKind ItemCompleted;       // set on the tick a plate/bandage finishes
    public bool Glanced;
    /// <summary>
    /// GlancePoint is only set together with Glanced.
    /// </summary>
    public Vector3 GlancePoint;
}

/// <summary>
/// A default Pickup has Active false and Kind Weapon, the zero value of PickupKind.
/// </summary>
public struct Pickup
{
    public ushort Id;
    public PickupKind Kind;
    public WeaponId Weapon;
    public byte Count;
    public Vector3 Pos;
    public bool Active;
}
