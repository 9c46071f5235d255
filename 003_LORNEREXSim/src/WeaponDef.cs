/*
 * Holds one weapon's fixed stats, picks the attack definition for an attack type, and derives
 * range as reach plus length plus a small margin.
 */
namespace LORNEREX.Sim;

/// <summary>Immutable per-weapon constants.</summary>
public sealed record WeaponDef(
    WeaponId Id,
    string   Name,
    float    Length,
    float    Reach,
    AttackDef Slash,
    AttackDef Overhead,
    AttackDef Stab,
    byte     Tier
) {
    /// <summary>
    /// Any value besides Slash or Overhead, including out-of-range enum casts, falls to Stab.
    /// </summary>
    public AttackDef Get(AttackType t) => t switch {
        AttackType.Slash    => Slash,
        AttackType.Overhead => Overhead,
        _                   => Stab,
    };

    /// <summary>Effective attack range.</summary>
    public float EffectiveRange => Reach + Length + 0.25f;
}
