/*
 * Drives one detailed player model from simulation state. The constructor instantiates the shared
 * scene, replaces its imported animation player with a manually advanced AnimationTree, and
 * attaches a pose modifier to the skeleton. Update sets the weapon, shadows, hit flash and IK
 * targets on every call. It advances the blend tree only at a distance-dependent interval, feeding
 * it smoothed locomotion and blend weights. Animation time scales come from clip speeds measured
 * in HqAssets, with built-in fallbacks.
 */
using Godot;
using LORNEREX.Sim;
using System;

namespace LORNEREX.Client.Character.Hq;

public partial class HqCharacter : Node3D
{
    public const float Range = 35f, ShadowRange = 14f;

    private static readonly StringName PLoco = "parameters/loco/blend_position";
    private static readonly StringName PLocoTs = "parameters/loco_ts/scale";
    private static readonly StringName PKneel = "parameters/b_kneel/blend_amount";
    private static readonly StringName PAir = "parameters/b_air/blend_amount";
    private static readonly StringName PSeek = "parameters/jump_seek/seek_request";

    private static readonly StringName PDown = "parameters/b_down/blend_amount";
    private static readonly StringName PCrawlTs = "parameters/crawl_ts/scale";

    private static readonly StringName PTeam = "team_color";
    private static readonly StringName PFlash = "hit_flash";
    private static readonly StringName PGlow = "glow";

    private readonly Node3D _model;
    private readonly Skeleton3D _skel;
    private readonly MeshInstance3D _mesh;
    private readonly MeshInstance3D _weapon;
    private readonly AnimationTree _anim;
    private readonly HqPoseModifier _pose;

    /// <summary>
    /// Starts at 255 so that, unless a state carries that value, the first Update sees a different
    /// weapon and loads its mesh.
    /// </summary>
    private WeaponId _weaponId = (WeaponId)255;
    private float _accum;

    private float _down, _kneel, _air, _flash;
    private Vector2 _loco;
    private bool _active = true;

    private bool _shadows = true;

    public HqCharacter()
    {
        _model = HqAssets.Scene.Instantiate<Node3D>();
        AddChild(_model);

        // Animations via blend tree.
        if (_model.FindChild("AnimationPlayer", true, false) is AnimationPlayer imported)
        {
            // Removed and freed so the AnimationTree created below is the only thing animating the
            // skeleton.
            imported.GetParent().RemoveChild(imported);
            imported.Free();
        }

        _skel = _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        _mesh = _skel.FindChild("SamuraiMesh", true, false) as MeshInstance3D;
        HqAssets.ApplyMaterials(_mesh);

        // Manual callback mode means the tree moves only when Update calls Advance, which is what
        // lets distant characters animate at a lower rate.
        _anim = new AnimationTree { TreeRoot = HqAssets.Tree, CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual, Active = true };
        _anim.AddAnimationLibrary("", HqAssets.Library);
        _model.AddChild(_anim);

        _pose = new HqPoseModifier();
        _skel.AddChild(_pose);

        _weapon = new MeshInstance3D();
        AddChild(_weapon);
    }

    public void SetTeam(Color team, bool hideBanner)
    {
        _mesh.SetInstanceShaderParameter(PTeam, team);
        // FP: hide the banner by swapping its material.
        if (hideBanner)
        {
            HqAssets.ApplyMaterials(_mesh, name =>
                name == "banner" || name == "banner_white" || name == "wood" ? HqAssets.Invisible : null);
        }
    }

    public void SetFirstPerson(bool fp) => _mesh.Visible = !fp;

    public void SetActive(bool on)
    {
        if (on == _active) return;
        _active = on;
        Visible = on;
        _accum = 0.25f; // force an update tick on the next frame
    }

    /// <summary>
    /// Keeps the strongest pending flash. Update decays it at 5 per second, so a flash of 1 fades
    /// out in 0.2 s.
    /// </summary>
    public void Flash(float amount) => _flash = MathF.Max(_flash, amount);

    public void SetGlow(Color g) => _weapon.SetInstanceShaderParameter(PGlow, g);

    public void Update(in PlayerState s, float dt, float camDist, Vector3 hilt, Vector3 tip,
        Transform3D weaponXf, float twist, float lean, float kick,
        (float R, float L, bool LeftOnGrip) grip)
    {
        if (s.Weapon != _weaponId)
        {
            _weaponId = s.Weapon;
            _weapon.Mesh = HqAssets.Weapon(s.Weapon);
            if (_weapon.Mesh != null) HqAssets.ApplyMaterials(_weapon);
        }
        _weapon.Transform = weaponXf;

        // Shadow casting is written only when the in-range state changes, not every frame.
        bool shadows = camDist < ShadowRange;
        if (shadows != _shadows)
        {
            _shadows = shadows;
            _mesh.CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        }

        // The model is turned half a turn relative to the sim yaw.
        _model.Rotation = new Vector3(0f, s.Yaw + MathF.PI, 0f);

        if (_flash > 0f) { _flash = Mathf.Max(0f, _flash - dt * 5f); _mesh.SetInstanceShaderParameter(PFlash, _flash); }

        Vector3 feet = Conv.ToGodot(s.Pos);
        Vector3 fwd = Conv.ToGodot(SimMath.Forward(s.Yaw));
        Vector3 right = Conv.ToGodot(SimMath.Right(s.Yaw));

        // hand positions along the blade axis
        Vector3 bladeAxis = (tip - hilt).Normalized();
        bool downed = s.Life == Life.Downed;
        _pose.ArmsIk = !downed;
        // grip.R and grip.L are distances from the hilt along the blade direction.
        _pose.HandR = hilt + bladeAxis * grip.R;
        // While staggered the left hand is kept off the grip.
        _pose.LeftOnGrip = grip.LeftOnGrip && s.Action != ActionState.Stagger;
        _pose.HandL = hilt + bladeAxis * grip.L;

        Vector3 chest = feet + new Vector3(0, 1.15f, 0);
        // Elbow poles sit 0.7 to each side, 0.35 behind and 0.3 below a chest point 1.15 above the
        // feet.
        _pose.PoleR = chest + right * 0.7f - fwd * 0.35f + Vector3.Down * 0.3f;
        _pose.PoleL = chest - right * 0.7f - fwd * 0.35f + Vector3.Down * 0.3f;
        _pose.Twist = downed ? 0f : twist;
        _pose.Lean = downed ? 0f : -lean;
        // Head pitch follows half the view pitch, clamped to ±0.5.
        _pose.HeadPitch = downed ? 0f : Math.Clamp(s.Pitch * 0.5f, -0.5f, 0.5f);
        _pose.Kick = kick;
        _pose.KickTarget = feet + fwd * 0.75f + new Vector3(0, 0.66f, 0);

        // Closer than 12 it updates every frame, closer than 25 at 30 Hz, otherwise at 15 Hz. At
        // 20 m and 60 fps, two frames (about 0.033 s) accumulate before one advance.
        float interval = camDist < 12f ? 0f : camDist < 25f ? 1f / 30f : 1f / 15f;
        _accum += dt;
        if (_accum < interval) return;
        // Advancing by the whole accumulated time keeps throttled characters in step with real
        // time.
        float advance = _accum;
        _accum = 0f;

        // Horizontal velocity is projected onto the facing axes, so the blend position is (strafe,
        // forward).
        float vf = s.Vel.X * fwd.X + s.Vel.Z * fwd.Z;
        float vs = s.Vel.X * right.X + s.Vel.Z * right.Z;
        var target = new Vector2(vs, vf);
        // Frame-rate-independent smoothing: an advance of 1/30 s moves about 33% of the way (1 −
        // e^−0.4).
        _loco = _loco.Lerp(target, 1f - MathF.Exp(-12f * advance));
        _anim.Set(PLoco, _loco);
        _anim.Set(PLocoTs, LocoTimeScale(_loco));

        Approach(ref _down, downed ? 1 : 0, advance, 6f);
        // A reviver kneels by the downed mate (the sim has no crouch).
        Approach(ref _kneel, !downed && (s.Flags & PlayerFlags.Reviving) != 0 ? 1 : 0, advance, 5f);
        Approach(ref _air, !downed && !s.Grounded ? 1 : 0, advance, 10f);
        _anim.Set(PDown, _down);
        _anim.Set(PKneel, _kneel);
        _anim.Set(PAir, _air);
        // Seek is set only while airborne. Vertical speed 0 gives 0.55, rising at 6.6 gives 0.2,
        // and falling at 6.6 gives 0.9.
        if (_air > 0.01f)
            _anim.Set(PSeek, Math.Clamp(0.55f - s.Vel.Y / 6.6f * 0.35f, 0.05f, 1.05f));
        float crawlSpeed = new Vector2(s.Vel.X, s.Vel.Z).Length();
        // Below 0.1 the crawl freezes. At the 0.27 fallback speed it plays at scale 1, and the
        // scale is clamped to 0.3–2.2.
        _anim.Set(PCrawlTs, crawlSpeed < 0.1f ? 0f : Math.Clamp(crawlSpeed / Natural("crawl", 0.27f), 0.3f, 2.2f));

        _anim.Advance(advance);
    }

    /// <summary>
    /// Steps by rate × dt without overshooting, so a rate of 6 goes from 0 to 1 in about 0.17 s.
    /// </summary>
    private static void Approach(ref float v, float target, float dt, float rate) => v = Mathf.MoveToward(v, target, rate * dt);

    // Root-motion naturalness: timeScale = displacement_speed / source_speed,
    // per state, from the imported clips' measured natural speeds.
    private static float Natural(string clip, float fallback) =>
        HqAssets.ClipSpeed.TryGetValue(clip, out float s) && s > 0.05f ? s : fallback;

    /// <summary>
    /// Picks a source clip speed from the dominant axis of the smoothed velocity; below 0.25 the
    /// clip plays at its own speed. For example, forward 3.1 lies halfway between walk and run with
    /// the fallbacks, giving source 2.155 and scale 3.1 / 2.155 ≈ 1.44.
    /// </summary>
    private static float LocoTimeScale(Vector2 v)
    {
        float spd = v.Length();
        if (spd < 0.25f) return 1f;
        float source;
        if (MathF.Abs(v.Y) >= MathF.Abs(v.X))
        {
            if (v.Y > 0f)  // forward / diagonal: walk <-> run <-> sprint
            {
                float f = v.Y;
                source = f < 1.6f ? Natural("walk", 1.45f) * (f / 1.6f)
                       : f < 4.6f ? Mathf.Lerp(Natural("walk", 1.45f), Natural("run", 2.86f), (f - 1.6f) / 3f)
                                  : Mathf.Lerp(Natural("run", 2.86f), Natural("sprint", 3.58f), Math.Clamp((f - 4.6f) / 2.4f, 0f, 1f));
            }
            else source = Natural("walk_back", 0.79f);
        }
        else source = Natural(v.X < 0f ? "strafe_left" : "strafe_right", 0.62f);
        // The 0.2 floor avoids dividing by a near-zero source speed, and the result is kept within
        // 0.6–1.6.
        return Math.Clamp(spd / MathF.Max(0.2f, source), 0.6f, 1.6f);
    }

}
