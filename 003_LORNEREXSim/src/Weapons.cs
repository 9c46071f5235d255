/*
 * Holds a fixed, read-only table of five weapon definitions, each with a name, two numeric
 * parameters, three attack definitions and a trailing integer, and looks one up by its WeaponId.
 * Callers reach entries through Get, which indexes the table directly rather than searching it.
 */
namespace LORNEREX.Sim;
public static class Weapons
{
    /// <summary>
    /// Entry order matters: Get indexes this array by the id's numeric value, so reordering entries
    /// or the WeaponId enum without the other changes which weapon an id returns.
    /// </summary>
    public static readonly WeaponDef[] All = new[]
    {
        new WeaponDef(WeaponId.Wakizashi, "Wakizashi", 0.8f, 0.42f,
            new AttackDef(0.40f, 0.28f, 0.40f, 0.30f, 34,14,6,3),
            new AttackDef(0.45f, 0.28f, 0.45f, 0.34f, 42,18,7,1),
            new AttackDef(0.38f, 0.24f, 0.40f, 0.30f, 32,12,6,1), 0),
        new WeaponDef(WeaponId.Katana, "Katana", 1.02f, 0.45f,
            new AttackDef(0.45f, 0.32f, 0.45f, 0.34f, 45,20,8,3),
            new AttackDef(0.50f, 0.32f, 0.50f, 0.38f, 55,25,9,1),
            new AttackDef(0.42f, 0.27f, 0.45f, 0.32f, 42,16,8,1), 1),
        new WeaponDef(WeaponId.Nodachi, "Nodachi", 1.25f, 0.46f,
            new AttackDef(0.58f, 0.36f, 0.60f, 0.45f, 66,34,12,3),
            new AttackDef(0.64f, 0.36f, 0.65f, 0.50f, 80,40,13,1),
            new AttackDef(0.40f, 0.24f, 0.45f, 0.32f, 26,10,7,1), 2),
        new WeaponDef(WeaponId.Yari, "Yari", 1.6f, 0.40f,
            new AttackDef(0.55f, 0.34f, 0.55f, 0.42f, 36,16,9,2),
            new AttackDef(0.55f, 0.34f, 0.55f, 0.42f, 44,20,9,1),
            new AttackDef(0.45f, 0.30f, 0.45f, 0.34f, 52,22,8,1), 1),
        new WeaponDef(WeaponId.Kanabo, "Kanabo", 1.05f, 0.50f,
            new AttackDef(0.66f, 0.38f, 0.65f, 0.50f, 70,45,14,2),
            new AttackDef(0.72f, 0.38f, 0.70f, 0.55f, 92,55,15,1),
            new AttackDef(0.42f, 0.26f, 0.50f, 0.34f, 28,20,8,1), 2),
    };
    /// <summary>
    /// Casts the id to int and uses it as an index, so an id outside 0 to 4 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static WeaponDef Get(WeaponId id) => All[(int)id];
}
