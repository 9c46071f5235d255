/*
 * Drives a circular zone through an array of phases, each a wait, then a shrink toward a new
 * radius and center. Start and StartFixed build the state and call BeginPhase, which loads the
 * current phase and picks the next target center. Step runs once per tick with dt: it counts the
 * wait down, then interpolates center and radius over the shrink time, then moves to the next
 * phase. The caller's SimRng is passed by ref, so each center pick advances that caller's
 * generator.
 */
using System;
using System.Linq;
using System.Numerics;

namespace LORNEREX.Sim;

public static class ZoneRules
{
    public const float StartRadius = 1150.0f;

    public static ZoneState Start(WorldMap map, ZonePhase[] phases, ref SimRng rng)
    {
        var z = new ZoneState { Active = true, Phase = 0, Shrinking = false, Center = Vector2.Zero, Radius = StartRadius };
        BeginPhase(ref z, map, phases, ref rng);
        return z;
    }

    private static void BeginPhase(ref ZoneState z, WorldMap map, ZonePhase[] phases, ref SimRng rng)
    {
        // Past the last phase the timer becomes infinite and Dps and the targets keep their
        // previous values.
        if (z.Phase >= phases.Length)
        {
            z.Timer = float.PositiveInfinity;
            z.Shrinking = false;
            return;
        }
        ZonePhase p = phases[z.Phase];
        z.Shrinking = false;
        z.Timer = p.Wait;
        z.Dps = p.Dps;
        z.FromCenter = z.Center;
        z.FromRadius = z.Radius;
        z.TargetRadius = p.EndRadius;
        // A fixed zone keeps its center and uses no random numbers.
        z.TargetCenter = z.FixedCenter ? z.Center : PickCenter(map, z.Center, z.Radius, p.EndRadius, ref rng);
    }

    // The new circle is picked entirely INSIDE the current one, within 700 of
    // the origin and on land (terrain height above 1.5).
    private static Vector2 PickCenter(WorldMap map, Vector2 center, float radius, float newRadius, ref SimRng rng)
    {
        // Example: with radius 1150 and new radius 620, room is 530; if the new radius is not
        // smaller, room is 0 and the pick is the current center.
        float room = MathF.Max(0.0f, radius - newRadius);
        // Each try consumes random numbers, and after 40 rejected tries the current center is
        // used.
        for (int i = 0; i < 40; i++)
        {
            Vector2 c = center + rng.InsideCircle(room);
            if (c.Length() > 700.0f) continue;
            if (map.TerrainHeight(c.X, c.Y) <= 1.5f) continue;
            return c;
        }
        return center;  // fall back to keeping the current center
    }

    public static void Step(ref ZoneState z, float dt, WorldMap map, ZonePhase[] phases, ref SimRng rng)
    {
        // An inactive or finished zone leaves its timer untouched.
        if (!z.Active || z.Phase >= phases.Length) return;
        z.Timer -= dt;
        ZonePhase p = phases[z.Phase];
        if (!z.Shrinking)
        {
            // On the tick the wait ends, any time past zero is dropped and the full shrink time
            // starts.
            if (z.Timer <= 0.0f)
            {
                z.Shrinking = true;
                z.Timer = p.Shrink;
            }
        }
        else
        {
            // t is the fraction of the shrink done: with Shrink 60 and Timer 45, t is 0.25 and
            // radius 1150 toward 620 gives 1017.5; a zero shrink time jumps straight to the
            // target.
            float t = p.Shrink > 0.0f ? SimMath.Clamp01(1.0f - z.Timer / p.Shrink) : 1.0f;
            z.Center = Vector2.Lerp(z.FromCenter, z.TargetCenter, t);
            z.Radius = SimMath.Lerp(z.FromRadius, z.TargetRadius, t);
            if (z.Timer <= 0.0f)
            {
                // Snapping to the exact target removes interpolation error before the next phase
                // uses this circle as its start.
                z.Center = z.TargetCenter;
                z.Radius = z.TargetRadius;
                z.Phase += 1;
                BeginPhase(ref z, map, phases, ref rng);
            }
        }
    }

    // Starts with a fixed center that is kept through every phase.
    public static ZoneState StartFixed(WorldMap map, Vector2 center, float radius, ZonePhase[] phases, ref SimRng rng)
    {
        var z = new ZoneState { Active = true, Phase = 0, Center = center, Radius = radius, FixedCenter = true };
        BeginPhase(ref z, map, phases, ref rng);
        return z;
    }

    public static ZonePhase[] Scaled(ZonePhase[] phases, float timeScale)
    {
        // Only the wait and shrink times scale; a timeScale of 0.5 turns a 75 s wait into 37.5 s.
        // A new array is returned and the input is not changed.
        return phases.Select(p => p with { Wait = p.Wait * timeScale, Shrink = p.Shrink * timeScale }).ToArray();
    }

    public static readonly ZonePhase[] DefaultPhases =
    {
        new ZonePhase(75.0f, 60.0f, 620.0f, 2.0f),
        new ZonePhase(50.0f, 45.0f, 340.0f, 4.0f),
        new ZonePhase(40.0f, 35.0f, 170.0f, 8.0f),
        new ZonePhase(30.0f, 30.0f, 80.0f, 12.0f),
        new ZonePhase(25.0f, 25.0f, 25.0f, 18.0f),
        new ZonePhase(15.0f, 30.0f, 0.0f, 30.0f),
    };

    public static readonly ZonePhase[] ArenaPhases =
    {
        new ZonePhase(40.0f, 30.0f, 4.0f, 8.0f),
        new ZonePhase(10.0f, 15.0f, 0.0f, 20.0f),
    };
}
