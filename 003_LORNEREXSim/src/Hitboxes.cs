using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>
/// The body's hit zones as capsules about a pose (legs, torso, head from the feet up; a downed body
/// lies low), and the test of a blade's sweep against them.
/// </summary>
public static class Hitboxes
{
    const float LegTop = 0.9f, TorsoTop = 1.45f, HeadRadius = 0.14f, DownedHeight = 0.6f;

    /// <summary>
    /// Tests the blade's sweep (see WeaponPose.SweepThisStep) against a body. Returns the zone struck
    /// nearest the blade, or None, with the point on the blade that struck.
    /// </summary>
    public static HitZone Sweep(Vector3 tipStart, Vector3 tipMid, Vector3 hiltEnd, Vector3 tipEnd,
        in BodyPose pose, out Vector3 point)
    {
        point = default;
        if (pose.Life == Life.Dead) return HitZone.None;
        // The tip's path and the blade's length at the end and halfway through the step.
        Span<(Vector3 A, Vector3 B)> blade = stackalloc (Vector3, Vector3)[]
        {
            (tipStart, tipMid), (tipMid, tipEnd), (hiltEnd, tipEnd), (hiltEnd, tipMid),
        };
        var p = pose.Pos;
        float r = SimConst.PlayerRadius;
        Span<(HitZone Zone, Vector3 A, Vector3 B, float R)> body = stackalloc (HitZone, Vector3, Vector3, float)[3];
        if (pose.Life == Life.Downed)
        {
            // Lying along the facing: head forward, legs behind.
            var f = SimMath.Forward(pose.Yaw) * 0.8f;
            var c = p + new Vector3(0, DownedHeight * 0.5f, 0);
            body[0] = (HitZone.Head, c + f, c + f * 1.1f, HeadRadius);
            body[1] = (HitZone.Torso, c, c + f * 0.8f, r);
            body[2] = (HitZone.Legs, c - f, c, r * 0.8f);
        }
        else
        {
            body[0] = (HitZone.Head, p + new Vector3(0, SimConst.EyeHeight, 0), p + new Vector3(0, SimConst.PlayerHeight - HeadRadius, 0), HeadRadius);
            body[1] = (HitZone.Torso, p + new Vector3(0, LegTop + r, 0), p + new Vector3(0, TorsoTop - r * 0.5f, 0), r);
            body[2] = (HitZone.Legs, p + new Vector3(0, r * 0.5f, 0), p + new Vector3(0, LegTop, 0), r * 0.8f);
        }
        HitZone best = HitZone.None;
        float bestGap = float.MaxValue;
        foreach (var seg in blade)
            foreach (var part in body)
            {
                float gap = SegmentDistance(seg.A, seg.B, part.A, part.B, out var onBlade) - part.R;
                if (gap <= 0f && gap < bestGap) { bestGap = gap; best = part.Zone; point = onBlade; }
            }
        return best;
    }

    public static float ZoneMultiplier(HitZone zone) => zone switch
    {
        HitZone.Head => CombatTuning.HeadMult,
        HitZone.Legs => CombatTuning.LegMult,
        _ => CombatTuning.TorsoMult,
    };

    /// <summary>The shortest distance between segments p1–q1 and p2–q2, with the closest point on the first.</summary>
    static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1)
    {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = d1.LengthSquared(), e = d2.LengthSquared(), f = Vector3.Dot(d2, r);
        float s, t;
        if (a <= 1e-8f) { s = 0; t = e <= 1e-8f ? 0 : Math.Clamp(f / e, 0, 1); }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-8f) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
            else
            {
                float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                s = den > 1e-8f ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
                t = (b * s + f) / e;
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
            }
        }
        c1 = p1 + d1 * s;
        return Vector3.Distance(c1, p2 + d2 * t);
    }
}
