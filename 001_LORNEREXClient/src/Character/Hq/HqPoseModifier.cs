using System.Linq;
using Godot;

namespace LORNEREX.Client.Character.Hq;

/// <summary>
/// Applies per-frame overrides on top of the BVH pose: IK-driven hands that
/// follow real controllers, a ski kick on the right foot, and spine lean.
///
/// All vectors coming in are in WORLD space (the caller is a Node3D; no node
/// refs are resolved here). Bone ids are resolved once from the skeleton
/// returned by GetSkeleton() on the first modification pass.
/// </summary>
public partial class HqPoseModifier : SkeletonModifier3D
{
    // ---- world-space inputs per frame ----
    public bool ArmsIk = true;
    public Vector3 HandR, HandL;     // grip hold positions (WT wrist world)
    public bool LeftOnGrip = true;   // false: SGR single-stick mode
    public Vector3 PoleR, PoleL;     // elbow bend hints
    public float Twist;              // rad, +CW from above
    public float Lean;
    public float HeadPitch;
    public float Kick;               // 0..1 kick snap
    public Vector3 KickTarget;       // world point behind the foot
    public bool HideHead;            // scale to zero so cameras can't see inside it

    // ---- bone ids (resolved once) ----
    private int _chest = -1, _head, _uaR, _laR, _hR, _uaL, _laL, _hL, _ulR, _llR, _fR;
    private int[] _fingers = [];

    private void Resolve(Skeleton3D s)
    {
        _chest = s.FindBone("Chest"); _head = s.FindBone("Head");
        _uaR = s.FindBone("RightUpperArm"); _laR = s.FindBone("RightLowerArm"); _hR = s.FindBone("RightHand");
        _uaL = s.FindBone("LeftUpperArm"); _laL = s.FindBone("LeftLowerArm"); _hL = s.FindBone("LeftHand");
        _ulR = s.FindBone("RightUpperLeg"); _llR = s.FindBone("RightLowerLeg"); _fR = s.FindBone("RightFoot");
        // Missing finger bones are dropped rather than kept as -1, so the curl loop never touches
        // an invalid id.
        _fingers = new[] { "RightIndexProximal", "RightIndexIntermediate", "LeftIndexProximal", "LeftIndexIntermediate" }
            .Select(s.FindBone).Where(i => i >= 0).ToArray();
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        var s = GetSkeleton();
        if (s == null) return;
        // Bone ids are resolved only while the chest id is negative, so a skeleton without "Chest"
        // is searched again every frame.
        if (_chest < 0) Resolve(s);
        // Inputs are world space; everything below works in skeleton space, so positions go
        // through this inverse first.
        var toLocal = s.GlobalTransform.AffineInverse();

        // 1) body: twist around world-up and lean forward at the chest, before the arms
        // A rig without a chest bone gets no twist or lean.
        if (_chest >= 0 && (Mathf.Abs(Twist) > 1e-4f || Mathf.Abs(Lean) > 1e-4f))
        {
            var g = s.GetBoneGlobalPose(_chest);
            // Up is applied after Right, so the lean axis turns with the twist and the chest bows
            // in the twisted facing.
            var spin = new Quaternion(Vector3.Up, Twist) * new Quaternion(Vector3.Right, Lean);
            s.SetBoneGlobalPose(_chest, new Transform3D(new Basis(spin) * g.Basis, g.Origin));
        }
        if (Mathf.Abs(HeadPitch) > 1e-4f || HideHead)
        {
            var g = s.GetBoneGlobalPose(_head);
            var b = new Basis(new Quaternion(Vector3.Right, -HeadPitch)) * g.Basis;
            // Scale 1e-3 instead of 0 keeps the basis invertible for child bones.
            if (HideHead) b = b.Scaled(new Vector3(1e-3f, 1e-3f, 1e-3f));
            s.SetBoneGlobalPose(_head, new Transform3D(b, g.Origin));
        }

        // 2) arms: two-bone IK in skeleton space against the controllers
        if (ArmsIk)
        {
            Chain(s, _uaR, _laR, _hR, toLocal * HandR, toLocal * PoleR);
            if (LeftOnGrip)
                Chain(s, _uaL, _laL, _hL, toLocal * HandL, toLocal * PoleL);
            // hook the index finger over the grip
            foreach (int f in _fingers)
            {
                var p = s.GetBonePose(f);
                // Post-multiplying rotates in the bone's own local frame, curling about its X axis
                // by 1.1 rad (about 63 degrees) on top of the animation.
                s.SetBonePose(f, new Transform3D(p.Basis * new Basis(Vector3.Right, 1.1f), p.Origin));
            }
        }

        // 3) kick: right leg moves from its current foot position toward the kick target.
        //    Pole is in front of the hip so the knee bends forward.
        if (Kick > 0.001f && _ulR >= 0)
        {
            var hip = s.GetBoneGlobalPose(_ulR).Origin;
            var footNow = s.GetBoneGlobalPose(_fR).Origin;
            // Kick blends from where the animation put the foot: 0 leaves it, 1 reaches
            // KickTarget.
            Vector3 tgt = footNow.Lerp(toLocal * KickTarget, Kick);
            // Pole one unit along +Z from the hip in skeleton space picks the knee bend side.
            Chain(s, _ulR, _llR, _fR, tgt, hip + new Vector3(0, 0, 1), 1.05f);
        }
    }

    /// <summary>
    /// Two-bone analytic IK: aim child-bone-1 at the wrist, clamp reach,
    /// bend the elbow out toward the pole. Works directly in skeleton-local
    /// global pose, so it composes with whatever animation already set.
    /// </summary>
    private static void Chain(Skeleton3D s, int a, int b, int c, Vector3 target, Vector3 pole,
        float maxStretch = 1.25f)
    {
        if (a < 0 || b < 0 || c < 0) return;
        var ga = s.GetBoneGlobalPose(a);
        var gb = s.GetBoneGlobalPose(b);
        var gc = s.GetBoneGlobalPose(c);
        float la = ga.Origin.DistanceTo(gb.Origin), lb = gb.Origin.DistanceTo(gc.Origin);

        var root = ga.Origin;
        Vector3 toT = target - root;
        float dist = toT.Length();
        if (dist < 1e-4f) return;
        Vector3 dir = toT / dist;

        // stretch to reach targets beyond the chain length, up to maxStretch
        float reach = (la + lb) * 0.999f;
        // Stretch kicks in only past 99.9% of chain length and is capped, e.g. la + lb = 0.6, dist
        // = 0.9 gives 0.9 / 0.5994 ≈ 1.50, clamped to 1.25 for arms and 1.05 for the leg.
        float stretch = dist > reach ? Mathf.Min(dist / reach, maxStretch) : 1f;
        la *= stretch; lb *= stretch;
        // d is pinned inside [|la - lb| + 1e-3, (la + lb) * 0.999] so the law-of-cosines triangle
        // always exists; without it acos input leaves [-1, 1] and sinA turns NaN at full or zero
        // reach.
        float d = Mathf.Clamp(dist, Mathf.Abs(la - lb) + 1e-3f, (la + lb) * 0.999f);
        float cosA = Mathf.Clamp((la * la + d * d - lb * lb) / (2f * la * d), -1f, 1f);
        float sinA = Mathf.Sqrt(1f - cosA * cosA);

        var p = pole - root;
        p -= dir * p.Dot(dir);
        // Pole on the target line leaves no bend plane, so one is taken perpendicular to the reach
        // direction and world-up; that cross product is itself zero when reaching straight up or
        // down.
        if (p.LengthSquared() < 1e-8f) p = dir.Cross(Vector3.Up);
        p = p.Normalized();

        Vector3 elbow = root + dir * (cosA * la) + p * (sinA * la);
        Vector3 wristWant = root + dir * d;

        Aim(s, a, ga, gb.Origin, elbow, stretch);
        // Re-read after aiming the upper bone, because rotating it moved the lower bone's global
        // pose; the stale gb would aim from the old elbow.
        gb = s.GetBoneGlobalPose(b);
        Aim(s, b, gb, s.GetBoneGlobalPose(c).Origin, wristWant, stretch);
    }

    private static void Aim(Skeleton3D s, int bone, Transform3D g, Vector3 childNow, Vector3 childWant,
        float stretch)
    {
        Vector3 now = (childNow - g.Origin).Normalized(), want = (childWant - g.Origin).Normalized();
        if (now.LengthSquared() < 1e-8f || want.LengthSquared() < 1e-8f) return;
        var rot = ShortestArc(now, want);
        s.SetBoneGlobalPose(bone, new Transform3D(new Basis(rot) * g.Basis, g.Origin));
    }

    private static Quaternion ShortestArc(Vector3 from, Vector3 to)
    {
        float d = from.Dot(to);
        if (d > 0.99999f) return Quaternion.Identity;
        // Opposite vectors have no unique axis; any axis perpendicular to from works, falling back
        // to Up when from lies along Right.
        if (d < -0.99999f)
        {
            var ax = from.Cross(Vector3.Right);
            if (ax.LengthSquared() < 1e-6f) ax = from.Cross(Vector3.Up);
            return new Quaternion(ax.Normalized(), Mathf.Pi);
        }
        var c = from.Cross(to);
        // Half-angle trick: (from x to, 1 + dot) normalized is the shortest rotation between unit
        // vectors without trig.
        return new Quaternion(c.X, c.Y, c.Z, 1f + d).Normalized();
    }
}
