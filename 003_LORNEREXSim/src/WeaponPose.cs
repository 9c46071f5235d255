using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>
/// Where the blade is: its hilt and tip in world space for a player's action, attack and timing.
/// The blade pivots about the right shoulder; Reach is the arm's length out to the hilt and the
/// weapon's Length runs from hilt to tip.
/// </summary>
public static class WeaponPose
{
    static readonly Vector3 Shoulder = new(0.2f, 1.4f, 0f);

    /// <summary>Fills the world-space hilt and tip of the weapon for this state.</summary>
    public static void Compute(in PlayerState s, ref Vector3 hilt, ref Vector3 tip)
    {
        var def = Weapons.Get(s.Weapon);
        float t = s.ActionDur > 0f ? SimMath.Clamp01(s.ActionTime / s.ActionDur) : 1f;
        // Swings run from the windup's cocked angle to the follow-through; recovery returns to rest.
        (float from, float to) = s.Action switch
        {
            ActionState.Windup => (0f, -0.25f),
            ActionState.Release => (-0.25f, 1f),
            ActionState.Recovery => (1f, 0f),
            _ => (0f, 0f),
        };
        float k = SimMath.Lerp(from, to, t);
        Vector3 dir, root = Shoulder;
        bool swinging = s.Action is ActionState.Windup or ActionState.Release or ActionState.Recovery;
        if (!swinging)
            dir = Vector3.Normalize(new Vector3(-0.15f, 0.35f, -1f)); // guard: point up and forward
        else if (s.Attack == AttackType.Slash)
        {
            // A flat arc across the front, from 100° on one side to 80° on the other.
            float side = s.AttackSide == 0 ? 1f : -1f;
            float a = side * SimMath.Lerp(0f, -2.18f, k) + side * 1.0f;
            dir = new Vector3(MathF.Sin(a), -0.1f, -MathF.Cos(a));
            root.Y = 1.25f;
        }
        else if (s.Attack == AttackType.Overhead)
        {
            // A vertical arc from over the head down to below the waist in front.
            float e = SimMath.Lerp(1.9f, -0.6f, k);
            dir = new Vector3(0f, MathF.Sin(e), -MathF.Cos(e));
            root.X = 0.05f;
        }
        else
        {
            // A thrust: the arm draws back and drives the point straight ahead.
            dir = new Vector3(-0.1f, -0.05f, -1f);
            root.Z = SimMath.Lerp(0.25f, -0.35f, k);
        }
        dir = Vector3.Normalize(dir);
        var h = root + dir * (def.Reach * (s.Attack == AttackType.Stab && swinging ? 0.6f : 1f));
        hilt = s.Pos + SimMath.LocalToWorld(h, s.Yaw);
        tip = s.Pos + SimMath.LocalToWorld(h + dir * def.Length, s.Yaw);
    }

    /// <summary>
    /// The blade's sweep over one step of a live swing: the tip where it was, the tip halfway through
    /// the step, and the hilt and tip now. False outside a release, so no sweep is tested.
    /// </summary>
    public static bool SweepThisStep(in PlayerState prev, in PlayerState cur,
        out Vector3 tipStart, out Vector3 tipMid, out Vector3 hiltEnd, out Vector3 tipEnd)
    {
        tipStart = tipMid = hiltEnd = tipEnd = default;
        if (cur.Action != ActionState.Release) return false;
        // On the first release step the sweep starts from the release's opening pose.
        var start = cur;
        start.ActionTime = prev.Action == ActionState.Release && prev.AttackSerial == cur.AttackSerial
            ? prev.ActionTime : 0f;
        var mid = cur;
        mid.ActionTime = (start.ActionTime + cur.ActionTime) * 0.5f;
        Vector3 h = default;
        Compute(in start, ref h, ref tipStart);
        Compute(in mid, ref h, ref tipMid);
        Compute(in cur, ref hiltEnd, ref tipEnd);
        return true;
    }
}
