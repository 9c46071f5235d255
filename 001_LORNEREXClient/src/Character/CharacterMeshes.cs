/*
 * Builds procedural Godot meshes for character parts, headgear, a one-piece low-detail figure,
 * weapons and pickup props, each assembled from boxes, cylinders, frustums, spheres and rings in a
 * MeshBuilder and then committed. Each mesh is built on first access and kept in a static field or
 * a per-WeaponId dictionary, so all later callers share one instance. A weapon can be built two
 * ways: upright with the hilt base at the origin, or laid flat and centred for pickups, with
 * WeaponExtent supplying the centring range. PickupVisuals turns a simulation Pickup into a Godot
 * node holding the prop mesh above a ground ring, both fed the same per-pickup phase and kind/tier
 * colour as instance shader parameters.
 */
using System;
using System.Collections.Generic;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.Character;

/// Shared, cached meshes for character parts, weapons and pickups.
internal static class CharacterMeshes
{
    // ---- dimensions (metres) ----
    public const float UpperArm = 0.30f, ForeArm = 0.30f, Thigh = 0.46f, Shin = 0.44f;
    /// <summary>
    /// HipHeight is where the proxy figure's hakama ends and its torso begins.
    /// </summary>
    public const float HipHeight = 0.88f, NeckY = 0.60f;
    public static readonly Vector3 ShoulderLocal = new(0.24f, 0.50f, 0f);
    public static readonly Vector3 HipLocal = new(0.11f, 0f, 0f);

    // ---- parts ----
    private static ArrayMesh? _banner, _torso, _head, _jingasa, _upperArm, _foreArm, _thigh, _shin,
                              _proxy, _plate, _bandage, _ring;
    /// <summary>
    /// Held weapons and pickup weapons are cached apart because BuildWeapon bakes its transform
    /// into the vertices, so the upright and flat versions are different meshes.
    /// </summary>
    private static readonly Dictionary<WeaponId, ArrayMesh> _weapons = new();
    private static readonly Dictionary<WeaponId, ArrayMesh> _pickupWeapons = new();

    /// <summary>
    /// ??= builds the mesh on the first read and returns the stored instance afterwards, so editing
    /// a returned mesh changes it for every user.
    /// </summary>
    public static ArrayMesh Banner => _banner ??= BuildBanner();
    public static ArrayMesh Torso => _torso ??= BuildTorso();
    public static ArrayMesh Head => _head ??= BuildHead();
    public static ArrayMesh Jingasa => _jingasa ??= BuildJingasa();
    public static ArrayMesh UpperArmMesh => _upperArm ??= BuildUpperArm();
    public static ArrayMesh ForeArmMesh => _foreArm ??= BuildForeArm();
    public static ArrayMesh ThighMesh => _thigh ??= BuildThigh();
    public static ArrayMesh ShinMesh => _shin ??= BuildShin();
    public static ArrayMesh Proxy => _proxy ??= BuildProxy();
    public static ArrayMesh Plate => _plate ??= BuildPlate();
    public static ArrayMesh Bandage => _bandage ??= BuildBandage();
    public static ArrayMesh PickupRing => _ring ??= BuildRing();

    /// <summary>
    /// On a cache miss the assignment expression both stores the new upright mesh and yields it as
    /// the return value.
    /// </summary>
    public static ArrayMesh Weapon(WeaponId id) =>
        _weapons.TryGetValue(id, out var m) ? m : _weapons[id] = BuildWeapon(id, Transform3D.Identity);

    public static ArrayMesh PickupWeapon(WeaponId id)
    {
        if (_pickupWeapons.TryGetValue(id, out var m)) return m;
        // WeaponExtent's minimums are the hilt length plus the 0.02 pommel cap drawn by Tsuka
        // (0.27 + 0.02 = 0.29 for the katana), or where the yari shaft and club grip start, so
        // changing a hilt in BuildWeapon needs the matching extent changed too.
        var (extMin, extMax) = WeaponExtent(id);
        // Lie the weapon flat, centred on its extent.
        Transform3D xf = new Transform3D(new Basis(Vector3.Back, -Mathf.Pi / 2f), Vector3.Zero)
                       * new Transform3D(Basis.Identity, new Vector3(0f, -(extMin + extMax) / 2f, 0f));
        // The right-hand transform runs first: it shifts the weapon down by the midpoint of its
        // extent, then the -π/2 turn about +Z swings +Y onto +X. For a katana with Length 1.0 the
        // midpoint is (-0.29 + 1.0) / 2 = 0.355, so the flat weapon spans roughly -0.355 to +0.355
        // along X.
        return _pickupWeapons[id] = BuildWeapon(id, xf);
    }

    /// Min/max weapon Y (local, hilt at 0) including hilt fittings.
    private static (float Min, float Max) WeaponExtent(WeaponId id) => id switch
    {
        WeaponId.Wakizashi => (-0.17f, Weapons.Get(id).Length),
        WeaponId.Katana => (-0.29f, Weapons.Get(id).Length),
        WeaponId.Nodachi => (-0.36f, Weapons.Get(id).Length),
        WeaponId.Yari => (-0.55f, Weapons.Get(id).Length),
        _ => (-0.32f, Weapons.Get(id).Length),
    };

    // ---------- torso: kusazuri, waist cloth, obi, body plate (team colour), lacing, mon, sode, neck ----
    private static ArrayMesh BuildTorso()
    {
        // The body faces -Z: the mask, mon and chest lacing all sit at negative z.
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        // kusazuri: skirt plates hanging below the waist on all four sides
        b.Box(I, new Vector3(0f, -0.1f, -0.15f), new Vector3(0.17f, 0.15f, 0.025f), Pal.Team(0.62f));
        b.Box(I, new Vector3(0f, -0.1f, 0.15f), new Vector3(0.17f, 0.15f, 0.025f), Pal.Team(0.62f));
        b.Box(I, new Vector3(0.2f, -0.1f, 0f), new Vector3(0.025f, 0.15f, 0.12f), Pal.Team(0.62f));
        b.Box(I, new Vector3(-0.2f, -0.1f, 0f), new Vector3(0.025f, 0.15f, 0.12f), Pal.Team(0.62f));
        // Three lacing rows at z ±0.177 sit just outside the front and back kusazuri plates at
        // ±0.15.
        foreach (float y in new[] { -0.02f, -0.12f, -0.21f })
        {
            b.Box(I, new Vector3(0f, y, -0.177f), new Vector3(0.172f, 0.008f, 0.004f), Pal.Lacing);
            b.Box(I, new Vector3(0f, y, 0.177f), new Vector3(0.172f, 0.008f, 0.004f), Pal.Lacing);
        }
        // waist cloth and obi
        b.Frustum(I, 0f, 0.08f, 0.19f, 0.14f, 0.19f, 0.14f, Pal.Cloth);
        b.Box(I, new Vector3(0f, 0.05f, 0f), new Vector3(0.2f, 0.03f, 0.148f), Pal.Lacquer);
        // body plate + lacing rows
        b.Frustum(I, 0.08f, 0.55f, 0.19f, 0.14f, 0.235f, 0.15f, Pal.Team(1f));
        for (int i = 0; i < 4; i++)
        {
            // Each row rises 0.09 and widens 0.010 while moving 0.0015 forward to follow the
            // flaring body plate; row 3 lands at y 0.42, width 0.225, z -0.1505.
            float y = 0.15f + i * 0.09f, w = 0.195f + i * 0.010f;
            b.Box(I, new Vector3(0f, y, -0.146f - i * 0.0015f), new Vector3(w, 0.006f, 0.006f), Pal.Lacing);
        }
        // mon (emblem disc) on the chest
        b.Cylinder(new Transform3D(new Basis(Vector3.Right, Mathf.Pi / 2f), new Vector3(0f, 0.42f, -0.15f)),
                   -0.004f, 0.004f, 0.05f, 0.05f, 10, Pal.Ray, true);
        // sode (shoulder guards)
        foreach (float s in new[] { 1f, -1f })
        {
            // s = ±1 mirrors each guard: rotated ±0.28 rad about Z and placed at x = ±0.29; the
            // 0.002 * s offsets push the lacing outward onto its outer face.
            var sx = new Transform3D(new Basis(Vector3.Back, s * 0.28f), new Vector3(s * 0.29f, 0.45f, 0f));
            b.Box(sx, Vector3.Zero, new Vector3(0.025f, 0.13f, 0.12f), Pal.Team(0.85f));
            b.Box(sx, new Vector3(0.002f * s, -0.04f, 0f), new Vector3(0.028f, 0.006f, 0.121f), Pal.Lacing);
            b.Box(sx, new Vector3(0.002f * s, 0.04f, 0f), new Vector3(0.028f, 0.006f, 0.121f), Pal.Lacing);
        }
        // neck
        b.Cylinder(I, 0.53f, 0.62f, 0.09f, 0.075f, 8, Pal.Lacquer, true);
        return b.Commit();
    }

    // ---------- banner: pole, carrier loop and sashimono flag ----------
    private static ArrayMesh BuildBanner()
    {
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        b.Cylinder(I, 0.2f, 1.25f, 0.012f, 0.012f, 5, Pal.DarkWood, false);          // pole
        b.Box(I, new Vector3(0f, 0.25f, 0.17f), new Vector3(0.03f, 0.04f, 0.02f), Pal.Lacquer);  // carrier loop
        // Every flag part shares this +Z offset; the flag itself sits 0.11 to one side of its
        // shaft.
        var banner = new Transform3D(Basis.Identity, new Vector3(0f, 0f, 0.19f));    // behind the back
        b.Box(banner, new Vector3(0f, 0.98f, 0f), new Vector3(0.006f, 0.28f, 0.006f), Pal.DarkWood); // sashimono shaft
        b.Box(banner, new Vector3(0.11f, 0.97f, 0f), new Vector3(0.105f, 0.25f, 0.006f), Pal.Team(1f));
        b.Box(banner, new Vector3(0.11f, 1.02f, 0f), new Vector3(0.04f, 0.04f, 0.0075f), Pal.Ray);   // team emblem
        b.Box(banner, new Vector3(0.11f, 1.24f, 0f), new Vector3(0.12f, 0.008f, 0.008f), Pal.DarkWood); // rod across the top
        return b.Commit();
    }

    // ---------- head with mask and kabuto (team colour neck guard, gold horns) ----------
    private static ArrayMesh BuildHead()
    {
        // Origin is at the base of the hood; the mask sits forward at negative z like the torso's
        // front.
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        b.Cylinder(I, 0f, 0.2f, 0.1f, 0.105f, 8, Pal.Lacing, true);                  // hood
        // mempo-style mask: face plate and nose
        b.Box(I, new Vector3(0f, 0.07f, -0.1f), new Vector3(0.07f, 0.06f, 0.025f), Pal.Mask);
        b.Box(I, new Vector3(0f, 0.1f, -0.123f), new Vector3(0.018f, 0.02f, 0.008f), Pal.Mask);
        // kabuto dome
        b.Sphere(I, new Vector3(0f, 0.2f, 0f), new Vector3(0.135f, 0.12f, 0.14f), 5, 10, Pal.Lacquer);
        b.Cylinder(I, 0.185f, 0.21f, 0.143f, 0.14f, 10, Pal.Iron, true);             // band at the rim
        // Neck guard, moved 0.02 toward the back.
        b.Cylinder(new Transform3D(Basis.Identity, new Vector3(0f, 0f, 0.02f)), 0.06f, 0.2f, 0.2f, 0.145f, 10, Pal.Team(0.7f), true);
        b.Box(I, new Vector3(0f, 0.13f, 0.16f), new Vector3(0.12f, 0.006f, 0.04f), Pal.Lacing);   // edge cord
        // side flaps angled outward
        b.Box(new Transform3D(new Basis(Vector3.Up, 0.5f), new Vector3(0.15f, 0.18f, -0.06f)), Vector3.Zero, new Vector3(0.012f, 0.045f, 0.045f), Pal.Team(0.85f));
        b.Box(new Transform3D(new Basis(Vector3.Up, -0.5f), new Vector3(-0.15f, 0.18f, -0.06f)), Vector3.Zero, new Vector3(0.012f, 0.045f, 0.045f), Pal.Team(0.85f));
        // The two horns mirror each other across x with opposite ±0.55 rad tilts about Z.
        b.Box(new Transform3D(new Basis(Vector3.Back, 0.55f), new Vector3(0.07f, 0.34f, -0.12f)), Vector3.Zero, new Vector3(0.008f, 0.1f, 0.006f), Pal.Gold); // horn
        b.Box(new Transform3D(new Basis(Vector3.Back, -0.55f), new Vector3(-0.07f, 0.34f, -0.12f)), Vector3.Zero, new Vector3(0.008f, 0.1f, 0.006f), Pal.Gold);
        b.Box(I, new Vector3(0f, 0.26f, -0.13f), new Vector3(0.02f, 0.02f, 0.01f), Pal.Gold);     // maedate
        return b.Commit();
    }

    /// <summary>
    /// Alternative headgear on the same origin as Head: the same hood, a slightly smaller mask and
    /// a wide team-coloured hat in place of the kabuto.
    /// </summary>
    private static ArrayMesh BuildJingasa()
    {
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        b.Cylinder(I, 0f, 0.2f, 0.1f, 0.105f, 8, Pal.Lacing, true);                  // hood
        b.Box(I, new Vector3(0f, 0.07f, -0.1f), new Vector3(0.07f, 0.05f, 0.02f), Pal.Mask);
        b.Cylinder(I, 0.18f, 0.21f, 0.11f, 0.11f, 8, Pal.Cloth, true);               // head band
        b.Cylinder(I, 0.2f, 0.22f, 0.27f, 0.265f, 12, Pal.Lacquer, false);           // shallow flat bowl
        b.Cylinder(I, 0.22f, 0.33f, 0.265f, 0.02f, 12, Pal.Team(0.9f), true);        // wide brim, team-coloured
        return b.Commit();
    }

    // ---------- limbs ----------
    private static ArrayMesh BuildUpperArm()
    {
        var b = new MeshBuilder();
        // The cylinder starts slightly below 0 so it overlaps the part it joins, and ends at
        // UpperArm, so the mesh runs along +Y from its joint.
        b.Cylinder(Transform3D.Identity, -0.03f, UpperArm, 0.068f, 0.058f, 7, Pal.Cloth, true);
        return b.Commit();
    }

    private static ArrayMesh BuildForeArm()
    {
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        b.Cylinder(I, -0.02f, ForeArm, 0.057f, 0.046f, 7, Pal.Cloth, true);
        b.Box(I, new Vector3(0f, 0.15f, -0.04f), new Vector3(0.035f, 0.114f, 0.012f), Pal.Iron);      // splinted guard panel
        b.Box(I, new Vector3(0f, 0.32f, -0.01f), new Vector3(0.042f, 0.05f, 0.038f), Pal.Lacquer);    // lacquered cuff
        return b.Commit();
    }

    private static ArrayMesh BuildThigh()
    {
        var b = new MeshBuilder();
        // As with the arms, the thigh starts 0.04 below its joint to overlap the hip.
        b.Cylinder(Transform3D.Identity, -0.04f, Thigh, 0.100f, 0.095f, 7, Pal.Cloth, true);
        return b.Commit();
    }

    private static ArrayMesh BuildShin()
    {
        // The foot boxes sit past Shin (0.475 and 0.506 against 0.44), so the foot is drawn beyond
        // the shin's own length at the +Y end, pushed forward to -0.055 z.
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        b.Cylinder(I, -0.02f, 0.154f, 0.095f, 0.065f, 7, Pal.Cloth, true);
        b.Box(I, new Vector3(0f, 0.2728f, -0.045f), new Vector3(0.05f, 0.132f, 0.015f), Pal.Iron);  // shin guard panel
        b.Cylinder(I, 0.132f, Shin, 0.06f, 0.05f, 7, Pal.Lacquer, true);
        b.Box(I, new Vector3(0f, 0.475f, -0.055f), new Vector3(0.05f, 0.03f, 0.115f), Pal.Ray);  // footwear
        b.Box(I, new Vector3(0f, 0.506f, -0.055f), new Vector3(0.052f, 0.004f, 0.118f), Pal.Straw); // straw sole
        return b.Commit();
    }

    // Single low-detail stand-in for the whole character.
    private static ArrayMesh BuildProxy()
    {
        // Stacked from the ground up: hakama to HipHeight, torso to 1.48, head cylinder to 1.82,
        // and a flag box behind at +Z, offset 0.1 to the side like the banner flag.
        var b = new MeshBuilder(); var I = Transform3D.Identity;
        b.Frustum(I, 0f, HipHeight, 0.140f, 0.12f, 0.200f, 0.14f, Pal.Cloth);   // hakama up to the hip
        b.Frustum(I, HipHeight, 1.48f, 0.200f, 0.14f, 0.26f, 0.15f, Pal.Team(1f));
        b.Cylinder(I, 1.48f, 1.82f, 0.14f, 0.12f, 6, Pal.Lacquer, true);
        b.Box(I, new Vector3(0.1f, 1.95f, 0.2f), new Vector3(0.1f, 0.25f, 0.01f), Pal.Team(1f));
        return b.Commit();
    }

    // ============================== weapons ==============================
    // Swords: a wrapped hilt with fittings and a slightly curved, tapered blade with a point.

    /// A curved, tapered blade: straight segments following a quadratic curve, a lighter
    /// edge line along each segment and a tapered point. y0 = start of the blade.
    private static void CurvedBlade(MeshBuilder b, Transform3D xf, float y0, float len, float width, float sori)
    {
        // c is the blade length from y0, d the point length (12% of c, capped at 0.09) and e the
        // curved part. With len 1.0 and y0 0.03: c = 0.97, 0.1164 is capped so d = 0.09, e = 0.88.
        float c = len - y0, d = Mathf.Min(0.09f, c * 0.12f), e = c - d;   // blade + point
        // Sideways x offset at fraction w along the curve; at the end of the curve it is -sori,
        // e.g. -0.03 for the katana.
        float Off(float w) => -sori * w * w;                                // few-degree curve
        for (int i = 0; i < 5; i++)
        {
            float y1 = y0 + e * i / 5f, y2 = y0 + e * (i + 1) / 5f;
            float o1 = Off(i / 5f), o2 = Off((i + 1f) / 5f);
            // ang is the chord's angle from +Y; rotating by -ang about Z turns local +Y onto the
            // chord (sin ang, cos ang).
            float ang = Mathf.Atan2(o2 - o1, y2 - y1);
            var s = xf * new Transform3D(new Basis(Vector3.Back, -ang), new Vector3(o1, y1, 0f));
            // Width shrinks linearly to 85% by the last segment, matching the width * 0.85 at
            // which the point starts.
            float w1 = width * (1f - 0.15f * i / 5f), w2 = width * (1f - 0.15f * (i + 1) / 5f);
            // l is the chord length; the steel piece adds 0.002 so neighbouring segments overlap
            // and leave no gap at the bends.
            float l = Mathf.Sqrt((y2 - y1) * (y2 - y1) + (o2 - o1) * (o2 - o1));
            b.Frustum(s, 0f, l + 0.002f, w1, 0.0045f, w2, 0.0042f, Pal.Steel);                    // forged steel
            b.Frustum(s * new Transform3D(Basis.Identity, new Vector3(w1 * 0.55f, 0f, 0f)),
                      0f, l, w1 * 0.25f, 0.0048f, w2 * 0.25f, 0.0045f, Pal.Ray);                   // hamon (tempered edge line)
        }
        // The point starts where the curve ends. Its tilt 2 * sori / e is the slope of -sori * w²
        // at w = 1 (small-angle), about 0.068 rad for the katana.
        var tip = new Vector3(Off(1f), y0 + e, 0f);
        b.Frustum(xf * new Transform3D(new Basis(Vector3.Back, 2f * sori / e), tip), 0f, d,
                  width * 0.85f, 0.0042f, 0.002f, 0.002f, Pal.Steel);
    }

    /// Wrapped hilt with binding bands, pommel cap, tsuba and habaki.
    private static void Tsuka(MeshBuilder b, Transform3D xf, float length, float tsubaR)
    {
        // grip + binding bands + pommel + tsuba ring + habaki collar
        b.Cylinder(xf, -length, 0f, 0.016f, 0.017f, 6, Pal.Wrap, true);
        // Bands at 1/5 to 4/5 of the grip; i runs 1–4 so none collides with the pommel or tsuba at
        // the ends.
        for (int i = 1; i < 5; i++) b.Box(xf, new Vector3(0f, -length * i / 5f, 0f), new Vector3(0.018f, 0.006f, 0.018f), Pal.Ray);
        b.Cylinder(xf, -length - 0.02f, -length, 0.019f, 0.018f, 6, Pal.Iron, true);
        b.Cylinder(xf, -0.004f, 0.008f, tsubaR, tsubaR, 10, Pal.Iron, true);
        // Habaki spans 0.008 to 0.03; BuildWeapon starts every blade at y0 = 0.03, right where
        // this collar ends.
        b.Cylinder(xf, 0.008f, 0.03f, 0.014f, 0.012f, 6, Pal.Gold, true);
    }

    private static ArrayMesh BuildWeapon(WeaponId id, Transform3D xf)
    {
        var b = new MeshBuilder();
        // Length comes from the simulation's weapon data, so the visible weapon follows the
        // gameplay value.
        float L = Weapons.Get(id).Length;
        switch (id)
        {
            // The three swords differ only in hilt length, tsuba radius, blade width and curve
            // (sori).
            case WeaponId.Wakizashi:
                Tsuka(b, xf, 0.15f, 0.035f);
                CurvedBlade(b, xf, 0.03f, L, 0.016f, 0.020f);
                break;
            case WeaponId.Katana:
                Tsuka(b, xf, 0.27f, 0.042f);
                CurvedBlade(b, xf, 0.03f, L, 0.017f, 0.030f);
                break;
            case WeaponId.Nodachi:
                Tsuka(b, xf, 0.34f, 0.048f);
                CurvedBlade(b, xf, 0.03f, L, 0.019f, 0.045f);
                break;
            case WeaponId.Yari:
                // long wooden shaft, iron butt cap, lacquer and brass fittings, blade
                b.Cylinder(xf, -0.55f, L - 0.24f, 0.017f, 0.016f, 6, Pal.DarkWood, true);
                b.Cylinder(xf, -0.55f, -0.50f, 0.020f, 0.020f, 6, Pal.Iron, true);
                b.Cylinder(xf, L - 0.30f, L - 0.22f, 0.021f, 0.019f, 6, Pal.Lacquer, true);
                b.Cylinder(xf, L - 0.22f, L - 0.20f, 0.022f, 0.022f, 6, Pal.Gold, true);
                b.Frustum(xf, L - 0.20f, L - 0.06f, 0.016f, 0.008f, 0.020f, 0.008f, Pal.Steel);
                b.Frustum(xf, L - 0.06f, L, 0.020f, 0.008f, 0.002f, 0.002f, Pal.Steel);
                b.Box(xf, new Vector3(0f, L - 0.32f, 0f), new Vector3(0.028f, 0.03f, 0.028f), Pal.Red);
                break;
            default: // studded club
                b.Cylinder(xf, -0.30f, 0.18f, 0.020f, 0.022f, 6, Pal.Wrap, true);   // grip wrapping
                b.Cylinder(xf, -0.32f, -0.30f, 0.026f, 0.026f, 6, Pal.Iron, true);
                b.Cylinder(xf, 0.18f, L - 0.05f, 0.032f, 0.060f, 8, Pal.DarkWood, true);
                b.Cylinder(xf, L - 0.05f, L, 0.06f, 0.045f, 8, Pal.Iron, true);     // end cap
                // Six rows of six studs. With L = 0.9 the rows sit at y 0.30, 0.40 … 0.80, and r
                // follows the club's taper from 0.032 at y 0.18 up to 0.06 at y L - 0.05, so the
                // studs stand 0.008 proud of the surface.
                for (int i = 0; i < 6; i++)
                {
                    float y = 0.30f + i * (L - 0.40f) / 5f, r = 0.032f + 0.028f * (y - 0.18f) / (L - 0.23f);
                    for (int k = 0; k < 6; k++)
                    {
                        // Each row is turned by another 0.5 rad so the studs stagger instead of
                        // forming straight lines.
                        float a = k * (Mathf.Pi * 2f / 6f) + i * 0.5f;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        b.Box(xf, dir * (r + 0.008f) + new Vector3(0f, y, 0f), new Vector3(0.011f, 0.011f, 0.011f), Pal.Iron);
                    }
                }
                break;
        }
        return b.Commit();
    }

    // ---------- armour pickup: tilted lacquered plate with gold bands ----------
    private static ArrayMesh BuildPlate()
    {
        var b = new MeshBuilder();
        // The whole plate is tipped -0.35 rad about X; the gold bands share that transform so they
        // stay on its face.
        var xf = new Transform3D(new Basis(Vector3.Right, -0.35f), Vector3.Zero);
        b.Frustum(xf, -0.2f, 0.2f, 0.15f, 0.025f, 0.13f, 0.025f, Pal.Lacquer);
        for (int i = 0; i < 3; i++) b.Box(xf, new Vector3(0f, -0.1f + i * 0.1f, -0.027f), new Vector3(0.13f, 0.008f, 0.004f), Pal.Gold);
        return b.Commit();
    }

    // ---------- pickups ----------
    private static ArrayMesh BuildBandage()
    {
        var b = new MeshBuilder();
        // Rotating π/2 about Z lays the roll's axis along X; the cross is placed untransformed at
        // y 0.077, just above the roll's 0.075 radius, as two crossing strips.
        var xf = new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f), Vector3.Zero);
        b.Cylinder(xf, -0.09f, 0.09f, 0.075f, 0.075f, 10, Pal.Ray, true); // rolled gauze
        b.Box(Transform3D.Identity, new Vector3(0f, 0.077f, 0f), new Vector3(0.05f, 0.004f, 0.015f), Pal.Red); // red cross
        b.Box(Transform3D.Identity, new Vector3(0f, 0.077f, 0f), new Vector3(0.015f, 0.004f, 0.05f), Pal.Red);
        return b.Commit();
    }

    /// Flat ground-glow footprint under pickups: soft inner disc and a rim fading out.
    private static ArrayMesh BuildRing()
    {
        var b = new MeshBuilder();
        // Alpha climbs from 0.10 at radius 0.30 to 0.9 at 0.36, then fades to 0 at 0.50, so the
        // glow peaks at 0.36 and the centre inside 0.30 is left open.
        b.Ring(0.30f, 0.36f, 24, new Color(1, 1, 1, 0.10f), new Color(1, 1, 1, 0.9f));   // soft inner disc
        b.Ring(0.36f, 0.50f, 24, new Color(1, 1, 1, 0.9f), new Color(1, 1, 1, 0.0f));    // rim fading out
        return b.Commit();
    }
}

/// <summary>
/// Turns simulation Pickup records into scene nodes and picks their tint by kind and tier.
/// </summary>
public static class PickupVisuals
{
    /// <summary>
    /// Used as the visibility-range end of both instances, so pickups are hidden beyond 70 from the
    /// camera.
    /// </summary>
    public const float Range = 70f;
    /// <summary>
    /// Names of instance shader parameters; they must match the uniforms in the Pickup and Ring
    /// materials' shaders.
    /// </summary>
    private static readonly StringName PPhase = "phase", PTint = "tint";

    /// <summary>
    /// Only tiers 0 and 1 have their own colours; every other value, negative ones included, gets
    /// the epic purple.
    /// </summary>
    public static Color TierColor(int tier) => tier switch
    {
        0 => new Color(0.75f, 0.75f, 0.78f),  // common: steel
        1 => new Color(0.30f, 0.6f, 1f),      // rare: blue
        _ => new Color(0.78f, 0.35f, 1f),     // epic: purple
    };

    /// <summary>
    /// Weapons take their tier colour from the weapon table; any kind that is not Weapon or Plate
    /// gets the heal green.
    /// </summary>
    public static Color ColorFor(in Pickup p) => p.Kind switch
    {
        PickupKind.Weapon => TierColor(Weapons.Get(p.Weapon).Tier),
        PickupKind.Plate => new Color(0.45f, 0.85f, 1f),   // shimmering blue shield
        _ => new Color(0.45f, 1f, 0.55f),                  // green heal
    };

    public static Node3D Create(in Pickup p)
    {
        // The node name carries the pickup Id, and the position is converted from simulation to
        // Godot coordinates.
        var group = new Node3D { Name = $"Pickup{p.Id}", Position = Conv.ToGodot(p.Pos) };
        Mesh body = p.Kind switch
        {
            PickupKind.Weapon => CharacterMeshes.PickupWeapon(p.Weapon),
            PickupKind.Plate => CharacterMeshes.Plate,
            _ => CharacterMeshes.Bandage,
        };
        var color = ColorFor(p);
        // Id 1 gives phase 0.731, Id 2 gives 1.462.
        float phase = p.Id * 0.731f;   // distinct phase per pickup so a swarm doesn't bob in unison

        // Object bobs/glows; the ground marker below stays planted so its position reads exactly.
        var obj = new MeshInstance3D { Mesh = body };
        obj.MaterialOverride = CharacterMaterials.Pickup;
        // The prop floats 0.38 above the group origin, while the ring sits at 0.04 just above it.
        obj.Position = new Vector3(0f, 0.38f, 0f);
        obj.VisibilityRangeEnd = Range;
        obj.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        obj.SetInstanceShaderParameter(PPhase, phase);
        obj.SetInstanceShaderParameter(PTint, color);

        var ground = new MeshInstance3D { Mesh = CharacterMeshes.PickupRing };
        ground.MaterialOverride = CharacterMaterials.Ring;
        ground.Position = new Vector3(0f, 0.04f, 0f);
        // Weapons lie flat; give them a slightly larger floor marker underneath.
        ground.Scale = p.Kind == PickupKind.Weapon ? new Vector3(1.4f, 1f, 1.4f) : Vector3.One;
        ground.VisibilityRangeEnd = Range;
        ground.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        ground.SetInstanceShaderParameter(PTint, color);
        // Prop and ring get the same tint and phase, so both shaders read the same values for this
        // pickup.
        ground.SetInstanceShaderParameter(PPhase, phase);

        // The group is returned detached; the caller must add it to the scene tree.
        group.AddChild(obj);
        group.AddChild(ground);
        return group;
    }
}
