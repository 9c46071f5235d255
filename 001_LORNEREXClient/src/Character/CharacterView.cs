using System;
using LORNEREX.Client.Character.Hq;
using LORNEREX.Sim;
using Godot;
using F = System.MathF;
using V = System.Numerics.Vector3;

namespace LORNEREX.Client.Character;

/// Rendered representation of one player. Picks among level-of-detail tiers by
/// camera distance:
///
///   * **Hq** (≤ 35 m, once the HQ assets are loaded): <see cref="HqCharacter"/>.
///
///   * **Detail** (≤ DetailRange): the segmented part figure, limbs posed by two-bone IK.
///
///   * **Proxy** (≤ ProxyRange): a single proxy mesh turned to the player's yaw.
///
///   * **Hidden** beyond that.
///
/// The held weapon is placed from <see cref="LORNEREX.Sim.WeaponPose"/>. Team colour, hit
/// flash and weapon glow are per-instance shader parameters.
public partial class CharacterView : Node3D
{
    // Enables the HQ representation for players.
    public static bool HighQuality = true;
    // When false, the banner is hidden on friendly figures.
    public static bool ShowOwnBanner = false;
    // Where the held weapon sits in the view in first-person: dropped below the sight
    // line and nudged right of center.
    public static float FirstPersonDrop = 0.42f;
    public static Vector3 FirstPersonOffset = new Vector3(0.1f, -0.05f, 0.12f);

    private static readonly StringName PTeam = new("team_color"), PFlash = new("hit_flash"), PGlow = new("glow");

    public int PlayerId { get; private set; } = -1;
    public Relation Relation { get; private set; }
    public int SquadId { get; private set; }
    /// <summary>
    /// The marker height drops when downed, matching the lower prone figure.
    /// </summary>
    public Vector3 HeadTop => GlobalPosition + new Vector3(0, _downed ? 0.8f : 2.1f, 0);
    public Vector3 WeaponTip { get; private set; }
    public bool HqActive => _lod == Lod.Hq;
    public Lod CurrentLod => _lod;

    /// Which representation is on screen.
    public enum Lod : byte { Hq, Detail, Proxy, Hidden, Unset = 255 }
    private Lod _lod = Lod.Unset;
    private bool _lodDirty = true;
    private HqCharacter? _hq;

    public const float DetailRange = 60f;
    public const float WeaponRange = 110f;
    public const float ProxyRange = 280f;
    private const float LodMargin = 3f;
    // The weapon mesh (and trail) is dropped separately past WeaponRange, with a
    // ±5 m hysteresis band.
    private bool _weaponFar;

    private readonly MeshInstance3D _torso, _head, _uArmR, _fArmR, _uArmL, _fArmL,
        _thighR, _shinR, _thighL, _shinL, _weapon,
        _proxy, _trailMi, _banner;

    private readonly MeshInstance3D[] _body;
    private readonly ImmediateMesh _trail = new();
    private const float TrailLife = 0.16f;
    private const int TrailMax = 14;
    private readonly Vector3[] _trailA = new Vector3[TrailMax], _trailB = new Vector3[TrailMax];
    private readonly float[] _trailAge = new float[TrailMax];
    private int _trailCount;
    private Color _trailColor = new(1.0f, 0.75f, 0.45f, 1.0f);
    private float _gait, _moveAmt, _twist, _lean, _flash, _kick;
    private bool _fp, _downed;
    private bool _hasPrevTip;
    private Vector3 _prevTip;
    /// <summary>
    /// 255 is outside the weapon ids, so the first Apply always assigns a mesh.
    /// </summary>
    private WeaponId _weaponId = (WeaponId)255;
    private Vector3 _edge = Vector3.Right;
    private Color _glow = new(0, 0, 0, -1);

    public CharacterView()
    {
        _torso = Part(CharacterMeshes.Torso); _head = Part(CharacterMeshes.Head);
        _uArmR = Part(CharacterMeshes.UpperArmMesh); _fArmR = Part(CharacterMeshes.ForeArmMesh);
        _uArmL = Part(CharacterMeshes.UpperArmMesh); _fArmL = Part(CharacterMeshes.ForeArmMesh);
        _thighR = Part(CharacterMeshes.ThighMesh); _shinR = Part(CharacterMeshes.ShinMesh);
        _thighL = Part(CharacterMeshes.ThighMesh); _shinL = Part(CharacterMeshes.ShinMesh);
        _banner = Part(CharacterMeshes.Banner);
        _body = new[] { _torso, _head, _uArmR, _fArmR, _uArmL, _fArmL, _thighR, _shinR, _thighL, _shinL, _banner };

        _weapon = new MeshInstance3D { MaterialOverride = CharacterMaterials.Weapon };
        AddChild(_weapon);

        _proxy = new MeshInstance3D { Mesh = CharacterMeshes.Proxy, MaterialOverride = CharacterMaterials.Body };
        AddChild(_proxy);

        _trailMi = new MeshInstance3D { Mesh = _trail, MaterialOverride = CharacterMaterials.Trail, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_trailMi);

        // The default setup gives a fresh view enemy colours before any player is assigned.
        Setup(-1, Relation.Enemy, 0);
    }

    private MeshInstance3D Part(Mesh mesh)
    {
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = CharacterMaterials.Body };
        AddChild(mi);
        return mi;
    }

    public void Setup(int playerId, Relation relation, int squadId)
    {
        PlayerId = playerId;
        Relation = relation;
        SquadId = squadId;
        var team = CharacterMaterials.TeamColor(relation, squadId);
        foreach (var p in _body) p.SetInstanceShaderParameter(PTeam, team);
        _proxy.SetInstanceShaderParameter(PTeam, team);
        // Every third player id wears the Jingasa head mesh; negative ids keep the plain head.
        _head.Mesh = playerId >= 0 && playerId % 3 == 2 ? CharacterMeshes.Jingasa : CharacterMeshes.Head;
        if (playerId >= 0) Name = $"Player{playerId}";  // scene tree readability in the editor and profiler
        var ownBanner = relation != Relation.Enemy && !ShowOwnBanner;
        _lodDirty = true;
        // Visibility is reapplied only after the first LOD is picked; before that, Apply sets it.
        if (_lod != Lod.Unset) ApplyLod(_lod);
        // Lazy for actors that appear after startup (replay ghosts, late joiners).
        if (playerId >= 0 && HighQuality && _hq == null && HqAssets.Load())
        {
            _hq = new HqCharacter();
            AddChild(_hq);
            _hq.SetActive(false);
        }
        _hq?.SetTeam(team, ownBanner);
        _hq?.SetFirstPerson(_fp);
    }

    /// First-person view: only the arms stay visible, posed by the weapon; the rest of
    /// the figure is hidden. Off restores the LOD rules.
    public void SetFirstPerson(bool fp)
    {
        _fp = fp;
        _hq?.SetFirstPerson(fp);
        _lodDirty = true;
        if (_lod != Lod.Unset) ApplyLod(_lod);
    }

    public void Flash(float amount = 1.0f)
    {
        // Max keeps a stronger running flash from being cut short by a weaker hit.
        _flash = F.Max(_flash, amount);
        _hq?.Flash(amount);
    }

    /// <summary>
    /// Builds a throwaway attacking figure, weapon pickup and effects so first use does not stall,
    /// then frees them after half a second.
    /// </summary>
    public static void Prewarm(Node parent, Vector3 at)
    {
        var view = new CharacterView();
        parent.AddChild(view);
        view.Setup(9999, Relation.Enemy, 1);
        var ps = PlayerState.Spawn(Conv.ToSim(at), 0, WeaponId.Katana);
        ps.Action = ActionState.Release;
        ps.ActionDur = 0.3f;
        ps.ActionTime = 0.15f;
        view.Apply(in ps, 1f / 60f);
        var pk = new Pickup
        {
            Id = 0,
            Kind = PickupKind.Weapon,
            Weapon = WeaponId.Nodachi,
            Pos = Conv.ToSim(at + new Vector3(1, 0, 0)),
            Active = true,
        };
        var pickup = PickupVisuals.Create(in pk);
        parent.AddChild(pickup);
        Vfx.Prewarm(parent, at + new Vector3(0, 1.2f, 0));
        parent.GetTree().CreateTimer(0.5f).Timeout += () =>
        {
            // The view may already be gone with its parent, so validity is checked before freeing.
            if (GodotObject.IsInstanceValid(view)) view.QueueFree();
            if (GodotObject.IsInstanceValid(pickup)) pickup.QueueFree();
        };
    }

    /// Mirrors one simulation state: position, LOD tier, pose, weapon, glow and trail.
    public void Apply(in PlayerState s, float dt)
    {
        // Dead players are hidden and their trail is cleared, so respawning starts with no trail
        // from the old position.
        if (s.Life == Life.Dead)
        {
            Visible = false;
            _trailCount = 0;
            _hasPrevTip = false;
            return;
        }
        Visible = true;
        Position = Conv.ToGodot(s.Pos);
        if (s.Weapon != _weaponId)
        {
            _weaponId = s.Weapon;
            _weapon.Mesh = CharacterMeshes.Weapon(s.Weapon);
        }
        _downed = s.Life == Life.Downed;

        var cam = GetViewport()?.GetCamera3D();
        // Without a camera the distance is zero, which selects the nearest tier.
        var dist = cam != null ? cam.GlobalPosition.DistanceTo(Position) : 0f;
        PoseProxy(in s);
        UpdateFlash(dt);

        var lod = PickLod(dist);
        // Two thresholds give a 10 m band: once far, the weapon returns only below 105 m; once
        // near, it drops only above 115 m.
        var weaponFar = _weaponFar ? dist > WeaponRange - 5f : dist > WeaponRange + 5f;
        // _lodDirty forces a reapply after Setup or SetFirstPerson changed visibility inputs while
        // the tier stayed the same.
        if (lod != _lod || weaponFar != _weaponFar || _lodDirty)
        {
            _weaponFar = weaponFar;
            ApplyLod(lod);
        }
        var hq = lod == Lod.Hq;
        // Past this point nothing is drawn for the weapon, so the trail and previous tip are
        // cleared; a later return would otherwise join a stale tip into the edge direction and
        // trail.
        if (weaponFar || lod == Lod.Hidden)
        {
            _trailCount = 0;
            _hasPrevTip = false;
            return;
        }

        V hiltSim = default, tipSim = default;
        WeaponPose.Compute(in s, ref hiltSim, ref tipSim);
        var hilt = Conv.ToGodot(hiltSim);
        var tip = Conv.ToGodot(tipSim);
        // A downed player's weapon ignores the simulated pose and lies on the ground.
        if (_downed) LyingWeapon(in s, out hilt, out tip);
        // The view-model drop runs after the downed check so a downed first-person player keeps
        // the ground weapon.
        if (_fp && !_downed) ViewModelDrop(in s, ref hilt, ref tip);

        UpdateTorsoParams(in s, hilt, dt);
        // The part figure is posed at Detail, and also on the HQ path in first person, where the
        // part arms are still shown.
        if (lod == Lod.Detail || hq && _fp)
        {
            if (_downed) PoseDowned(in s, hilt, tip, dt);
            else PoseStanding(in s, hilt, tip, dt);
        }
        PlaceWeapon(hilt, tip, dt);
        // Grip is passed so the HQ figure places hands with the same offsets as the part figure.
        if (hq) _hq!.Update(in s, dt, dist, hilt, tip, _weapon.Transform, _twist, _lean, _kick, Grip(s.Weapon));
        UpdateGlowAndTrail(in s, hilt, tip, dt);
    }

    /// Rotates the weapon down about the eye and shifts it by FirstPersonOffset.
    private void ViewModelDrop(in PlayerState s, ref Vector3 hilt, ref Vector3 tip)
    {
        var eye = Position + new Vector3(0, SimConst.EyeHeight, 0);
        var right = Conv.ToGodot(SimMath.Right(s.Yaw));
        var fwd = Conv.ToGodot(SimMath.Forward(s.Yaw));
        var drop = new Basis(right, -FirstPersonDrop);
        var offset = right * FirstPersonOffset.X + Vector3.Up * FirstPersonOffset.Y + fwd * FirstPersonOffset.Z;
        hilt = eye + drop * (hilt - eye) + offset;
        tip = eye + drop * (tip - eye) + offset;
    }

    /// <summary>LOD bound of a representation: the distance within which it draws, and
    /// out of which the next tier takes over.</summary>
    private static float LodBound(Lod l) => l switch
    {
        Lod.Hq => HqCharacter.Range, Lod.Detail => DetailRange, Lod.Proxy => ProxyRange, _ => float.MaxValue,
    };

    /// Picks the representation for distance d. Hysteresis is a LodMargin band around
    /// the boundary between the current and the target tier: inside it the current
    /// tier is kept.
    private Lod PickLod(float d)
    {
        var target = _hq != null && d <= HqCharacter.Range ? Lod.Hq
            : d <= DetailRange ? Lod.Detail
            : d <= ProxyRange ? Lod.Proxy
            : Lod.Hidden;
        // Unset has no boundary to hold, and an unchanged target needs no hysteresis, so both
        // return the target at once.
        if (_lod == Lod.Unset || target == _lod) return target;
        // The boundary between two tiers belongs to the nearer one: moving out uses the current
        // tier's bound, moving in the bound of the tier just inside the current one, so a jump of
        // several tiers inward is measured against the current tier's own edge. Example: Detail to
        // Proxy at d = 62 checks |62 - 60| = 2 < 3 and keeps Detail; at 63.5 it switches.
        var own = target > _lod ? LodBound(_lod) : LodBound(_lod - 1);
        // Hq held without an HQ figure cannot stay, so the band is skipped and the target is taken
        // directly.
        if (_lod == Lod.Hq && _hq == null) return target;
        return F.Abs(d - own) >= LodMargin ? target : _lod;
    }

    private void ApplyLod(Lod lod)
    {
        _lod = lod;
        _lodDirty = false;
        var hq = lod == Lod.Hq;
        _hq?.SetActive(hq);
        var ownBanner = Relation != Relation.Enemy && !ShowOwnBanner;
        foreach (var p in _body)
        {
            var armPart = p == _uArmR || p == _fArmR || p == _uArmL || p == _fArmL;
            // First person: only the arms are shown.
            var on = _fp ? armPart : lod == Lod.Detail;
            // The banner is hidden on friendly figures unless ShowOwnBanner is set.
            if (p == _banner) on &= !ownBanner;
            p.Visible = on;
        }

        // The proxy never shows in first person, even at its tier.
        _proxy.Visible = lod == Lod.Proxy && !_fp;
        // On the HQ path the HQ figure draws the weapon from the transform passed to it.
        _weapon.Visible = !hq && !_weaponFar && lod != Lod.Hidden;
        // The trail only draws at the Hq and Detail tiers.
        _trailMi.Visible = lod <= Lod.Detail;
    }

    /// Torso twist toward the hilt during attacks, lean from speed/pitch/stance, and kick
    /// blend.
    private void UpdateTorsoParams(in PlayerState s, Vector3 hilt, float dt)
    {
        var fwd = Conv.ToGodot(SimMath.Forward(s.Yaw));
        var right = Conv.ToGodot(SimMath.Right(s.Yaw));
        var speed = new Vector2(s.Vel.X, s.Vel.Z).Length();

        var twist = 0f;
        if (s.Life == Life.Alive && s.Action is ActionState.Windup or ActionState.Release or ActionState.Recovery)
        {
            var toHilt = hilt - (Position + new Vector3(0, CharacterMeshes.HipHeight, 0));
            // Twist turns the torso 35% of the horizontal angle to the hilt, held within ±0.55
            // rad.
            twist = Math.Clamp(-F.Atan2(toHilt.Dot(right), toHilt.Dot(fwd)) * 0.35f, -0.55f, 0.55f);
        }
        // Exponential smoothing keeps the blend frame-rate independent.
        _twist = Mathf.Lerp(_twist, twist, 1f - F.Exp(-14f * dt));

        var lean = -0.05f - F.Min(speed, 7f) * 0.012f + Math.Clamp(s.Pitch * 0.12f, -0.12f, 0.08f);
        if (s.Action == ActionState.Release && s.Attack != AttackType.Slash) lean -= 0.14f;
        if (s.Action == ActionState.Stagger)
        {
            // Zero duration counts as finished, so no division by zero.
            var t = s.ActionDur > 0f ? SimMath.Clamp01(s.ActionTime / s.ActionDur) : 1f;
            lean += ((s.Flags & PlayerFlags.GuardBroken) != 0 ? 0.4f : 0.25f) * (1f - t);
        }
        if ((s.Flags & PlayerFlags.Reviving) != 0) lean -= 0.2f;
        _lean = lean;

        var kick = 0f;
        if (s.Action == ActionState.Kick)
        {
            var t = s.ActionTime;
            // The kick rises to 0.4 over 0.2 s, jumps to full for 0.15 s, then falls to zero over
            // 0.25 s.
            kick = t < 0.2f ? t / 0.2f * 0.4f
                : t < 0.2f + 0.15f ? 1f
                : F.Max(0f, 1f - (t - 0.2f - 0.15f) / 0.25f);
        }
        _kick = Mathf.Lerp(_kick, kick, 1f - F.Exp(-30f * dt));
    }

    private void PoseStanding(in PlayerState s, Vector3 hilt, Vector3 tip, float dt)
    {
        var origin = Position;
        var fwd = Conv.ToGodot(SimMath.Forward(s.Yaw));
        var right = Conv.ToGodot(SimMath.Right(s.Yaw));
        var yawBasis = new Basis(Vector3.Up, s.Yaw);
        var vel = new Vector3(s.Vel.X, 0, s.Vel.Z);
        var speed = vel.Length();
        var sprint = (s.Flags & PlayerFlags.Sprinting) != 0;
        // The sim has no crouch; a reviver kneels by the downed mate.
        var crouch = (s.Flags & PlayerFlags.Reviving) != 0;

        // Gait phase advances by stride length, which grows with speed.
        var strideLen = 0.55f + speed * 0.09f;
        var walking = s.Grounded && speed > 0.15f;
        // The phase advances π per stride length, so one full cycle covers two strides, one per
        // leg.
        if (walking) _gait = (_gait + dt * speed / strideLen * F.PI) % (2f * F.PI);
        _moveAmt = Mathf.Lerp(_moveAmt, walking ? 1f : 0f, 1f - F.Exp(-10f * dt));
        // Stride amplitude saturates at 1.5 × 0.3 = 0.45 m once speed reaches 6.9 m/s.
        var stride = Math.Clamp(speed / 4.6f, 0f, 1.5f) * 0.3f;

        var hipY = CharacterMeshes.HipHeight - F.Abs(F.Sin(_gait)) * 0.035f * F.Min(1f, speed / 3f) * _moveAmt;
        if (crouch) hipY = 0.58f;
        else if (s.Action == ActionState.Parry) hipY -= 0.05f;

        var pelvis = origin + new Vector3(0, hipY, 0);
        var torsoBasis = new Basis(Vector3.Up, s.Yaw + _twist) * new Basis(Vector3.Right, _lean);
        _torso.Transform = new Transform3D(torsoBasis, pelvis - origin);
        _banner.Transform = _torso.Transform;
        var neck = pelvis + torsoBasis * new Vector3(0, 0.6f, 0);
        var headBasis = yawBasis * new Basis(Vector3.Right, Math.Clamp(s.Pitch * 0.6f, -0.5f, 0.5f));
        _head.Transform = new Transform3D(headBasis, neck - origin);

        // Arms: main hand on the hilt, off hand further along the haft for two-handed weapons.
        var shoulderR = pelvis + torsoBasis * CharacterMeshes.ShoulderLocal;
        var shoulderL = pelvis + torsoBasis * new Vector3(-CharacterMeshes.ShoulderLocal.X, CharacterMeshes.ShoulderLocal.Y, 0);
        var along = (tip - hilt).Normalized();
        var (mainOffset, offOffset, twoHanded) = Grip(s.Weapon);
        var handR = hilt + along * mainOffset;
        const float armReach = 0.6f;
        var freeHand = !twoHanded || s.Action == ActionState.Parry;
        var handL = hilt + along * offOffset;
        // Let go of the haft when the off hand would have to stretch too far.
        if (!freeHand && handL.DistanceTo(shoulderL) > armReach * 1.3f) freeHand = true;
        if (freeHand)
        {
            if (s.Action == ActionState.Parry)
            {
                handL = pelvis + torsoBasis * new Vector3(-0.02f, 0.38f, -0.24f);
            }
            else
            {
                var swing = F.Sin(_gait) * (sprint ? 0.22f : 0.12f) * _moveAmt;
                handL = pelvis + torsoBasis * new Vector3(-0.3f, 0.08f, -0.1f) + fwd * swing;
            }
        }
        PoseArm(_uArmR, _fArmR, shoulderR, handR, pelvis + torsoBasis * new Vector3(0.7f, -0.3f, 0.35f), fwd, origin);
        PoseArm(_uArmL, _fArmL, shoulderL, handL, pelvis + torsoBasis * new Vector3(-0.7f, -0.3f, 0.35f), fwd, origin);

        // Legs: crouched stance, airborne tuck, or walk cycle along the movement direction.
        var moveDir = speed > 0.05f ? vel / speed : fwd;
        for (var leg = 0; leg < 2; leg++)
        {
            var side = leg == 0 ? 1f : -1f;
            var hip = pelvis + yawBasis * new Vector3(CharacterMeshes.HipLocal.X * side, 0, 0);
            Vector3 foot;
            if (crouch)
            {
                foot = origin + yawBasis * (leg == 0 ? new Vector3(0.15f, 0, -0.3f) : new Vector3(-0.12f, 0, 0.42f));
                foot.Y = origin.Y + 0.07f;
            }
            else if (!s.Grounded)
            {
                foot = pelvis + yawBasis * new Vector3(0.12f * side, -0.55f, leg == 0 ? 0.1f : -0.12f);
            }
            else
            {
                var stance = yawBasis * (leg == 0 ? new Vector3(0.15f, 0, 0.1f) : new Vector3(-0.13f, 0, -0.12f));
                var walkBase = yawBasis * new Vector3(0.12f * side, 0, 0);
                // The legs are half a cycle apart so one lifts while the other plants.
                var phase = _gait + (leg == 0 ? 0f : F.PI);
                // Only the forward half of the cosine lifts the foot; lift is full at 2.5 m/s and
                // higher.
                var lift = F.Max(0f, F.Cos(phase)) * (sprint ? 0.2f : 0.13f) * F.Min(1f, speed / 2.5f);
                foot = origin + stance.Lerp(walkBase, _moveAmt) + moveDir * F.Sin(phase) * stride * _moveAmt;
                foot.Y = origin.Y + 0.07f + lift * _moveAmt;
            }
            if (leg == 0 && _kick > 0.001f)
                foot = foot.Lerp(pelvis + fwd * 0.75f + new Vector3(0, -0.22f, 0), _kick);
            var knee = hip + fwd * 0.6f + right * (0.1f * side) + (crouch && leg == 1 ? Vector3.Down * 0.8f : Vector3.Zero);
            PoseLeg(leg == 0 ? _thighR : _thighL, leg == 0 ? _shinR : _shinL, hip, foot, knee, fwd, origin);
        }
    }

    /// Hand positions along the weapon axis from the hilt: main hand, off hand, and
    /// whether the weapon is held with both hands.
    private static (float Main, float Off, bool TwoHanded) Grip(WeaponId id) => id switch
    {
        WeaponId.Wakizashi => (-0.06f, 0f, false),
        WeaponId.Katana => (-0.05f, -0.21f, true),
        WeaponId.Nodachi => (-0.05f, -0.29f, true),
        WeaponId.Yari => (0f, -0.42f, true),
        _ => (0.06f, -0.2f, true),
    };

    /// A downed player's weapon lies on the ground in front and to the right.
    private static void LyingWeapon(in PlayerState s, out Vector3 hilt, out Vector3 tip)
    {
        var fwd = Conv.ToGodot(SimMath.Forward(s.Yaw));
        var right = Conv.ToGodot(SimMath.Right(s.Yaw));
        var pos = Conv.ToGodot(s.Pos);
        hilt = pos + fwd * 0.75f + right * 0.38f + new Vector3(0, 0.07f, 0);
        tip = hilt + (fwd * 0.6f + right * 0.8f).Normalized() * Weapons.Get(s.Weapon).Length;
    }

    /// Prone crawl pose for a downed player.
    private void PoseDowned(in PlayerState s, Vector3 hilt, Vector3 tip, float dt)
    {
        var origin = Position;
        var fwd = Conv.ToGodot(SimMath.Forward(s.Yaw));
        var right = Conv.ToGodot(SimMath.Right(s.Yaw));
        var speed = new Vector2(s.Vel.X, s.Vel.Z).Length();
        // The crawl uses a fixed 0.35 m stride, so the cycle runs faster than walking at the same
        // speed.
        if (speed > 0.1f) _gait = (_gait + dt * speed / 0.35f * F.PI) % (2f * F.PI);
        var crawl = F.Sin(_gait) * F.Min(1f, speed);

        var chest = origin + new Vector3(0, 0.24f, 0) - fwd * 0.12f;
        // The prone basis lays the torso's up axis along the facing direction.
        var prone = new Basis(fwd.Cross(Vector3.Up).Normalized(), fwd, Vector3.Up);
        _torso.Transform = new Transform3D(prone, chest - origin);
        _banner.Transform = _torso.Transform;
        var neck = chest + prone * new Vector3(0, 0.6f, 0);
        _head.Transform = new Transform3D(prone * new Basis(Vector3.Right, 0.6f), neck - origin);

        var shoulderR = chest + prone * CharacterMeshes.ShoulderLocal;
        var shoulderL = chest + prone * new Vector3(-CharacterMeshes.ShoulderLocal.X, CharacterMeshes.ShoulderLocal.Y, 0);
        var along = (tip - hilt).Normalized();
        var handR = hilt - along * 0.05f;
        var handL = chest + fwd * (0.95f + crawl * 0.15f) - right * 0.3f;
        handL.Y = origin.Y + 0.06f;
        PoseArm(_uArmR, _fArmR, shoulderR, handR, shoulderR + Vector3.Up * 0.5f + right * 0.3f, fwd, origin);
        PoseArm(_uArmL, _fArmL, shoulderL, handL, shoulderL + Vector3.Up * 0.5f - right * 0.3f, fwd, origin);

        for (var leg = 0; leg < 2; leg++)
        {
            var side = leg == 0 ? 1f : -1f;
            var hip = chest + right * (0.11f * side);
            var foot = chest - fwd * (0.86f + (leg == 0 ? crawl : -crawl) * 0.08f) + right * (0.16f * side);
            foot.Y = origin.Y + 0.08f;
            PoseLeg(leg == 0 ? _thighR : _thighL, leg == 0 ? _shinR : _shinL, hip, foot, hip + Vector3.Down * 0.6f - fwd * 0.2f, Vector3.Down, origin);
        }
        // Twist is zeroed so standing up does not start from a stale attack twist.
        _twist = 0f;
    }

    private void PoseProxy(in PlayerState s)
    {
        var yaw = new Basis(Vector3.Up, s.Yaw);
        if (s.Life == Life.Downed)
        {
            // Laid flat, shifted back along the facing direction.
            _proxy.Transform = new Transform3D(yaw * new Basis(Vector3.Right, -F.PI / 2f),
                new Vector3(0, 0.25f, 0) - Conv.ToGodot(SimMath.Forward(s.Yaw)) * 0.6f);
            return;
        }
        _proxy.Transform = new Transform3D(yaw, Vector3.Zero);
    }

    private void PoseArm(MeshInstance3D upper, MeshInstance3D fore, Vector3 shoulder, Vector3 hand, Vector3 pole, Vector3 fwd, Vector3 origin)
    {
        var (elbow, wrist) = Ik(shoulder, hand, CharacterMeshes.UpperArm, CharacterMeshes.ForeArm, pole, 1.35f);
        upper.Transform = Seg(shoulder, elbow, CharacterMeshes.UpperArm, fwd, origin);
        fore.Transform = Seg(elbow, wrist, CharacterMeshes.ForeArm, fwd, origin);
    }

    private void PoseLeg(MeshInstance3D thigh, MeshInstance3D shin, Vector3 hip, Vector3 foot, Vector3 pole, Vector3 fwd, Vector3 origin)
    {
        var (knee, ankle) = Ik(hip, foot, CharacterMeshes.Thigh, CharacterMeshes.Shin, pole, 1.08f);
        thigh.Transform = Seg(hip, knee, CharacterMeshes.Thigh, fwd, origin);
        shin.Transform = Seg(knee, ankle, CharacterMeshes.Shin, fwd, origin);
    }

    /// Two-bone IK toward a pole. Out-of-reach targets stretch the limb up to maxStretch.
    /// Returns the middle joint and the end of the chain.
    private static (Vector3 Joint, Vector3 End) Ik(Vector3 root, Vector3 target, float l1, float l2, Vector3 pole, float maxStretch)
    {
        var toTarget = target - root;
        var dist = toTarget.Length();
        // A zero-length reach has no direction; straight down is used so the joint math stays
        // finite.
        var dir = dist > 1e-5f ? toTarget / dist : Vector3.Down;
        // Reach is kept just under full length so the triangle never degenerates to a straight
        // line with sin = 0.
        var reach = (l1 + l2) * 0.999f;
        // Only out-of-reach targets stretch the limb, capped at maxStretch. Example: arm 0.3 +
        // 0.3, target 0.8 m away gives stretch 0.8 / 0.5994 ≈ 1.33, under the arm cap of 1.35.
        var stretch = dist > reach ? F.Min(dist / reach, maxStretch) : 1f;
        var upperLen = l1 * stretch;
        var lowerLen = l2 * stretch;
        // Span is clamped between the bone-length difference and the sum so the law-of-cosines
        // triangle always exists.
        var span = Math.Clamp(dist, F.Abs(upperLen - lowerLen) + 0.001f, (upperLen + lowerLen) * 0.999f);
        // Law of cosines for the angle at the root; the clamp guards against rounding just outside
        // [-1, 1].
        var cos = Math.Clamp((upperLen * upperLen + span * span - lowerLen * lowerLen) / (2f * upperLen * span), -1f, 1f);
        var sin = F.Sqrt(1f - cos * cos);

        var bend = pole - root;
        // The pole is projected onto the plane normal to the chain so the joint bends toward it
        // only sideways.
        bend -= dir * bend.Dot(dir);
        if (bend.LengthSquared() < 1e-8f)
            bend = dir.Cross(F.Abs(dir.Y) < 0.9f ? Vector3.Up : Vector3.Right);
        bend = bend.Normalized();
        return (root + dir * (cos * upperLen) + bend * (sin * upperLen), root + dir * span);
    }

    /// Transform that stretches a limb mesh of length meshLen from a to b, oriented by
    /// fwdHint, relative to origin.
    private static Transform3D Seg(Vector3 a, Vector3 b, float meshLen, Vector3 fwdHint, Vector3 origin)
    {
        var span = b - a;
        var len = span.Length();
        var axis = len > 1e-5f ? span / len : Vector3.Down;
        // Back is the forward hint with its component along the limb removed, flipped to point
        // behind.
        var back = -(fwdHint - axis * fwdHint.Dot(axis));
        if (back.LengthSquared() < 1e-6f) back = axis.Cross(Vector3.Right);
        back = back.Normalized();
        var side = axis.Cross(back).Normalized();
        // Recomputing back from side and axis makes the basis orthonormal before the axis column
        // is scaled.
        back = side.Cross(axis);
        // Only the axis column is scaled, by len / meshLen, so the mesh stretches along the limb
        // without thickening.
        return new Transform3D(new Basis(side, axis * (len / meshLen), back), a - origin);
    }

    /// Places the weapon mesh from hilt to tip, turning its edge toward the tip's motion.
    private void PlaceWeapon(Vector3 hilt, Vector3 tip, float dt)
    {
        var span = tip - hilt;
        var len = span.Length();
        var axis = len > 1e-5f ? span / len : Vector3.Up;
        // The edge follows the tip's sideways motion; the first frame after a reset has no
        // previous tip and keeps the old edge.
        if (_hasPrevTip && dt > 0f)
        {
            var moved = tip - _prevTip;
            var lateral = moved - axis * moved.Dot(axis);
            // Halving toward the new motion each frame smooths flicker when the swing reverses.
            if (lateral.LengthSquared() > 1e-6f) _edge = _edge.Lerp(lateral.Normalized(), 0.5f);
        }
        var edge = _edge - axis * _edge.Dot(axis);
        // If the remembered edge lies along the blade, fall back to a horizontal perpendicular,
        // then to world right for a vertical blade.
        if (edge.LengthSquared() < 1e-6f) edge = axis.Cross(Vector3.Up);
        if (edge.LengthSquared() < 1e-6f) edge = Vector3.Right;
        edge = edge.Normalized();
        _edge = edge;
        var flat = edge.Cross(axis).Normalized();
        _weapon.Transform = new Transform3D(new Basis(edge, axis, flat), hilt - Position);
        _prevTip = tip;
        _hasPrevTip = true;
        WeaponTip = tip;
    }

    private void UpdateGlowAndTrail(in PlayerState s, Vector3 hilt, Vector3 tip, float dt)
    {
        var charged = (s.Flags & PlayerFlags.Riposte) != 0;
        var baseColor = (s.Flags & PlayerFlags.Combo) != 0 ? new Color(1f, 0.82f, 0.25f) : new Color(1f, 0.48f, 0.12f);
        var color = charged ? new Color(0.35f, 0.9f, 1f) : baseColor;
        var strength = 0f;
        switch (s.Action)
        {
            case ActionState.Windup:
                var t = s.ActionDur > 0f ? SimMath.Clamp01(s.ActionTime / s.ActionDur) : 1f;
                strength = 0.15f + t * t * 1.6f;
                break;
            case ActionState.Release:
                strength = 1.9f;
                break;
            case ActionState.Parry:
                color = new Color(0.65f, 0.82f, 1f);
                strength = 0.8f;
                break;
        }
        var glow = new Color(color.R, color.G, color.B, strength);
        // The shader parameter is set only when the glow changes; _glow starts with alpha -1 so
        // the first frame always sets it.
        if (!glow.IsEqualApprox(_glow))
        {
            _glow = glow;
            _weapon.SetInstanceShaderParameter(PGlow, glow);
            _hq?.SetGlow(glow);
        }

        // Age the trail samples and drop the expired ones.
        for (var i = 0; i < _trailCount; i++) _trailAge[i] += dt;
        var kept = 0;
        for (var i = 0; i < _trailCount; i++)
        {
            if (_trailAge[i] > TrailLife) continue;
            _trailA[kept] = _trailA[i];
            _trailB[kept] = _trailB[i];
            _trailAge[kept] = _trailAge[i];
            kept++;
        }
        _trailCount = kept;

        if (s.Action == ActionState.Release && !_downed)
        {
            // When full, the oldest sample is shifted out so the newest can be appended; samples
            // stay ordered oldest first.
            if (_trailCount == TrailMax)
            {
                Array.Copy(_trailA, 1, _trailA, 0, TrailMax - 1);
                Array.Copy(_trailB, 1, _trailB, 0, TrailMax - 1);
                Array.Copy(_trailAge, 1, _trailAge, 0, TrailMax - 1);
                _trailCount--;
            }
            // The inner edge starts 35% up the blade, so the trail covers the outer part of the
            // swing.
            _trailA[_trailCount] = hilt.Lerp(tip, 0.35f);
            _trailB[_trailCount] = tip;
            _trailAge[_trailCount] = 0f;
            _trailCount++;
            _trailColor = charged ? new Color(0.5f, 0.95f, 1f) : new Color(1f, 0.78f, 0.5f);
        }

        _trail.ClearSurfaces();
        // A triangle strip needs at least two sample pairs to form a quad.
        if (_trailCount < 2) return;
        _trail.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
        var origin = Position;
        for (var i = 0; i < _trailCount; i++)
        {
            // Alpha fades linearly to zero at TrailLife; the inner vertex is 15% of the outer so
            // the trail fades toward the hilt.
            var alpha = (1f - _trailAge[i] / TrailLife) * 0.85f;
            _trail.SurfaceSetColor(new Color(_trailColor, alpha * 0.15f));
            _trail.SurfaceAddVertex(_trailA[i] - origin);
            _trail.SurfaceSetColor(new Color(_trailColor, alpha));
            _trail.SurfaceAddVertex(_trailB[i] - origin);
        }
        _trail.SurfaceEnd();
    }

    private void UpdateFlash(float dt)
    {
        // Once at zero the parameter was already written as 0, so further writes are skipped.
        if (_flash <= 0f) return;
        // The flash decays at 5 per second, so a full 1.0 flash lasts 0.2 s.
        _flash = F.Max(0f, _flash - dt * 5f);
        foreach (var p in _body) p.SetInstanceShaderParameter(PFlash, _flash);
    }
}
