/*
 * Immutable record of one attack's timings, damage, stamina values and target cap.
 */
namespace LORNEREX.Sim;

public sealed record AttackDef(
    float Windup,
    float Release,
    float Recovery,
    float ComboWindup,
    float Damage,
    float StaminaDamage,
    float StaminaCost,
    int MaxTargets
);
