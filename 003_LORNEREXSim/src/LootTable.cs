/*
 * Turns the map's loot spots into pickups once, reporting each one through the add callback. All
 * rolls come in a fixed order from the SimRng passed by reference, so changing any roll shifts
 * every later spawn for the same seed.
 */
using System.Numerics;

namespace LORNEREX.Sim;

public static class LootTable
{
    /// <summary>Rolls loot spots into item spawns. Called once at match start.</summary>
    public static void Spawn(WorldMap map, ref SimRng rng, Action<PickupKind, WeaponId, byte, Vector3> add)
    {
        foreach (var spot in map.LootSpots)
        {
            // Spawn chance per spot is 55% for tier 0, 90% for tier 1, and certain for higher
            // tiers; tier 2 spots always give two items, and others give two with a 35% chance.
            float chance = spot.Tier switch { 0 => 0.55f, 1 => 0.9f, _ => 1f };
            if (!rng.Chance(chance)) continue;
            int n = spot.Tier == 2 ? 2 : (rng.Chance(0.35f) ? 2 : 1);
            for (int i = 0; i < n; i++)
            {
                var jitter = rng.InsideCircle(i == 0 ? 0.3f : 1.2f);
                var p = spot.Pos + new Vector3(jitter.X, 0, jitter.Y);
                float r = rng.NextFloat();
                // Tier 0 example: weapon 30%, plate 42% (60% of the remaining 70%), bandage 28%.
                float wChance = spot.Tier switch { 0 => 0.30f, 1 => 0.42f, _ => 0.60f };
                if (r < wChance) add(PickupKind.Weapon, RollWeapon(spot.Tier, ref rng), 1, p);
                else if (r < wChance + (1 - wChance) * 0.6f) add(PickupKind.Plate, WeaponId.Katana, (byte)(spot.Tier == 2 ? 2 : 1), p);
                else add(PickupKind.Bandage, WeaponId.Katana, 1, p);
            }
        }
    }

    /// <summary>
    /// Tier 0 favors Katana and Yari; tier 2 and above shift most of the weight to Nodachi and
    /// Kanabo.
    /// </summary>
    static WeaponId RollWeapon(byte tier, ref SimRng rng)
    {
        float r = rng.NextFloat();
        return tier switch
        {
            0 => r < 0.45f ? WeaponId.Katana : r < 0.80f ? WeaponId.Yari : r < 0.92f ? WeaponId.Nodachi : WeaponId.Kanabo,
            1 => r < 0.38f ? WeaponId.Katana : r < 0.66f ? WeaponId.Yari : r < 0.86f ? WeaponId.Nodachi : WeaponId.Kanabo,
            _ => r < 0.25f ? WeaponId.Katana : r < 0.40f ? WeaponId.Yari : r < 0.72f ? WeaponId.Nodachi : WeaponId.Kanabo,
        };
    }
}
