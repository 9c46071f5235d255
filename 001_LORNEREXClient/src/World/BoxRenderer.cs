using System;
using System.Collections.Generic;
using LORNEREX.Sim;
using Godot;

namespace LORNEREX.Client.World;

// Renders the map's boxes: each box becomes an instance of a mesh, grouped by (mesh, material), with a per-instance
// custom color. Meshes come from WorldMeshes (cube), the merged hip-roof meshes (four ridge variants), or kit.glb assets.
public partial class BoxRenderer : Node3D
{
    // Ridge ratios of the merged hip-roof meshes; each roof picks the closest one.
    static readonly float[] RidgeVariants = [0f, 0.12f, 0.24f, 0.36f];

    readonly Dictionary<(Mesh Mesh, Mat Mat), List<(Vector3 Pos, float Yaw, Vector3 Scale, Color Custom)>> _groups = new();
    readonly List<GeometryInstance3D> _instances = new();
    Dictionary<Mat, Material> _materials;
    Mesh _cube;

    public int InstanceCount { get; private set; }
    public bool Realistic { get; private set; }   // GDShader PBR materials vs the default flat grammar

    public void SetCastShadows(bool on)
    {
        // Only instances already built are affected.
        foreach (GeometryInstance3D inst in _instances)
            inst.CastShadow = on ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
    }

    /// <summary>
    /// Builds every box of the map once: each kind picks a mesh and a material, and the instances
    /// are batched into one MultiMesh per (mesh, material) pair. The realistic look lays the PBR
    /// materials over the flat grammar and takes lanterns and kasagi from kit.glb where it has them.
    /// </summary>
    public void Build(WorldMap map, bool realistic)
    {
        Realistic = realistic;
        // The PBR set covers only part of Mat, so it overrides the flat set instead of replacing
        // it: tents, fences, banners and vertex-coloured meshes keep their flat materials.
        _materials = CreateMaterials();
        if (realistic)
            foreach (var (mat, m) in CreatePbrMaterials()) _materials[mat] = m;
        _cube ??= WorldMeshes.Cube();
        var hips = new Mesh[RidgeVariants.Length];
        var hipsPagoda = new Mesh[RidgeVariants.Length];
        for (int k = 0; k < RidgeVariants.Length; k++)
        {
            hips[k] = WorldMeshes.HipRoof(RidgeVariants[k]);
            // Pagoda eaves sweep up harder at the corners than hall roofs.
            hipsPagoda[k] = WorldMeshes.HipRoof(RidgeVariants[k], cornerLift: 0.3f);
        }
        Mesh[] rocks = [WorldMeshes.Rock(1), WorldMeshes.Rock(2), WorldMeshes.Rock(3), WorldMeshes.Rock(4)];
        Mesh batteredX = WorldMeshes.BatteredCube(taperX: true), batteredZ = WorldMeshes.BatteredCube(taperX: false);
        Mesh tent = WorldMeshes.Prism(-0.5f, 0.5f), post = WorldMeshes.Cylinder(12), barrel = WorldMeshes.Cylinder(10), bale = WorldMeshes.CylinderX(10);
        // Kit meshes carry their own surface materials, so they go in under Mat.Kit, which has no
        // override; without them the vertex-coloured WorldMeshes stand in.
        Mesh kitLantern = realistic ? Kit("lantern") : null, kitKasagi = realistic ? Kit("kasagi") : null;
        Mesh lantern = kitLantern ?? WorldMeshes.Lantern(), kasagi = kitKasagi ?? WorldMeshes.Kasagi();
        Span<int> ids = stackalloc int[256];
        for (int i = 0; i < map.Boxes.Count; i++)
        {
            Box b = map.Boxes[i];
            Vector3 pos = GdConv.ToGd(b.Center), size = GdConv.ToGd(b.Half) * 2f;
            float h = Hash(i);
            // The per-box hash rides in the alpha so the shaders can vary each instance.
            Color custom = new(1, 1, 1, h);
            switch (b.Kind)
            {
                case BoxKind.Wall: Add(_cube, Mat.Plaster, pos, b.Yaw, size, custom); break;
                case BoxKind.Tower: Add(_cube, Mat.Tower, pos, b.Yaw, size, custom); break;
                case BoxKind.Pagoda: Add(_cube, Mat.PagodaBody, pos, b.Yaw, size, custom); break;
                case BoxKind.Stair: Add(_cube, Mat.Flagstone, pos, b.Yaw, size, custom); break;
                case BoxKind.Fence: Add(_cube, Mat.BambooFence, pos, b.Yaw, size, custom); break;
                case BoxKind.Rock: Add(rocks[i & 3], Mat.Rock, pos, b.Yaw, size, custom); break;
                case BoxKind.ToriiPost: Add(post, Mat.ToriiPost, pos, b.Yaw, size, custom); break;
                case BoxKind.Lantern: Add(lantern, kitLantern != null ? Mat.Kit : Mat.VertexColor, pos, b.Yaw, size, custom); break;
                case BoxKind.StoneBase:
                    // The batter runs across the wall's thin side, so its long faces lean inward.
                    Add(b.Half.X < b.Half.Z ? batteredX : batteredZ, Mat.Ishigaki, pos, b.Yaw, size, custom);
                    break;
                case BoxKind.Roof:
                    // A roof that stairs reach is a floor people stand on, so it stays a flat slab;
                    // any other roof is an eave board under a hip roof.
                    if (IsWalkableRoof(map, in b, ids)) Add(_cube, Mat.Flagstone, pos, b.Yaw, size, custom);
                    else
                    {
                        Add(_cube, Mat.RoofFascia, pos, b.Yaw, size, custom);
                        AddHipRoof(map, in b, hips, hipsPagoda, custom, ids);
                    }
                    break;
                case BoxKind.Crate:
                    // Supplies split by hash into wooden crates, upright barrels and straw bales
                    // lying on their side.
                    if (h < 0.4f) Add(_cube, Mat.Barrel, pos, b.Yaw, size, custom);
                    else if (h < 0.7f) Add(barrel, Mat.Barrel, pos, b.Yaw, size, custom);
                    else Add(bale, Mat.Bale, pos, b.Yaw, size, custom);
                    break;
                case BoxKind.Tent:
                    // WorldGen's thin tent boxes are the camp's cloth screens (maku); the rest are
                    // tents.
                    if (MathF.Min(b.Half.X, b.Half.Z) < 0.2f) Add(_cube, h < 0.5f ? Mat.MakuWhite : Mat.MakuIndigo, pos, b.Yaw, size, custom);
                    else Add(tent, Mat.TentCloth, pos, b.Yaw, size, custom);
                    break;
                case BoxKind.Pillar:
                    // By girth: the camp's thin posts fly a banner, the pagoda finial is bronze,
                    // and wells and column stumps are stone.
                    if (b.Half.X < 0.1f) { Add(post, Mat.WoodPost, pos, b.Yaw, size, custom); AddBanner(in b, h); }
                    else if (b.Half.X < 0.2f) Add(post, Mat.Bronze, pos, b.Yaw, size, custom);
                    else Add(post, Mat.StonePost, pos, b.Yaw, size, custom);
                    break;
                case BoxKind.ToriiBeam:
                    // The deeper top beam is the kasagi; the slim one below is the tie beam (nuki).
                    if (b.Half.Z > 0.2f) Add(kasagi, kitKasagi != null ? Mat.Kit : Mat.VertexColor, pos, b.Yaw, size, custom);
                    else Add(_cube, Mat.ToriiNuki, pos, b.Yaw, size, custom);
                    break;
            }
        }
        foreach (var ((mesh, mat), list) in _groups)
        {
            var buf = new float[list.Count * MultiMeshUtil.Stride];
            for (int j = 0; j < list.Count; j++)
                MultiMeshUtil.WriteYawScale(buf, j, list[j].Pos, list[j].Yaw, list[j].Scale, list[j].Custom);
            MultiMesh mm = MultiMeshUtil.Create(mesh, list.Count);
            mm.Buffer = buf;
            var node = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = _materials.GetValueOrDefault(mat), Name = $"{mat}{_instances.Count}" };
            AddChild(node);
            _instances.Add(node);
            InstanceCount += list.Count;
        }
        // The batches now live in the MultiMeshes.
        _groups.Clear();
    }

    enum Mat
    {
        Plaster, Tower, PagodaBody, Ishigaki, Flagstone, RoofFascia, Kawara, Rock, ToriiPost, ToriiNuki, VertexColor,
        MakuWhite, MakuIndigo, TentCloth, BambooFence, Bale, Barrel, WoodPost, StonePost, Bronze, BannerIndigo, BannerWhite, BannerRed,
        Ridge, Under, KitBlack, LanternStone, Glow, Kit
    }

    void Add(Mesh mesh, Mat mat, Vector3 pos, float yaw, Vector3 scale, Color custom)
    {
        // Instances are keyed by mesh and material together, so each pair becomes one batch.
        if (!_groups.TryGetValue((mesh, mat), out var list))
            _groups[(mesh, mat)] = list = [];
        list.Add((pos, yaw, scale, custom));
    }

    // Banner hung off a pole: a thin cloth panel offset along the pole's facing, its material picked by seed.
    void AddBanner(in Box pole, float seed)
    {
        _cube ??= WorldMeshes.Cube();
        // t is the pole's facing from Cos and -Sin; the banner center sits 1.75 below the pole
        // top, which with its 3.0 height leaves its top 0.25 below the pole top.
        Vector3 t = new(pole.Cos, 0f, -pole.Sin), hang = new(pole.Center.X, pole.MaxY - 0.25f - 1.5f, pole.Center.Z);
        hang += t * 0.435f;
        // seed below 0.4 gives indigo, below 0.7 white, and the rest red, so a uniform seed splits
        // 40/30/30.
        Mat mat = seed < 0.4f ? Mat.BannerIndigo : seed < 0.7f ? Mat.BannerWhite : Mat.BannerRed;
        // The seed rides in the custom color's alpha so the shader can vary each banner.
        Add(_cube, mat, hang, pole.Yaw, new Vector3(0.75f, 3.0f, 0.03f), new Color(1, 1, 1, seed));
    }

    // One merged hip mesh per ridge variant. Width along X in the mesh; Yaw swaps 90° for boxes wider in Z.
    void AddHipRoof(WorldMap map, in Box roof, Mesh[] hips, Mesh[] hipsPagoda, Color custom, Span<int> ids)
    {
        float w = roof.Half.X * 2, d = roof.Half.Z * 2, yaw = roof.Yaw;
        // Swapping keeps w the longer side so the mesh's X axis, along which the ridge runs,
        // follows the longer extent; the 90° turn keeps the footprint where it was.
        if (d > w) { (w, d) = (d, w); yaw += MathF.PI / 2; }
        // The ratio is the ridge length's share per side: 0.5 - 0.5*d/w. A 10x4 footprint gives
        // 0.5 - 0.2 = 0.3, which picks the 0.36 variant over 0.24; a square footprint gives 0, the
        // pyramid variant.
        float ratio = 0.5f - 0.5f * d / w;
        int v = 0;
        // Ties keep the lower index, since only a strictly smaller distance replaces v.
        for (int k = 1; k < RidgeVariants.Length; k++)
            if (MathF.Abs(RidgeVariants[k] - ratio) < MathF.Abs(RidgeVariants[v] - ratio))
                v = k;
        
        // The roof's height depends on what it sits on.
        BoxKind belowKind = KindBelow(map, in roof, ids);
        // Roof height scales with the short side d: 0.40 on a Tower, 0.22 on a Pagoda storey,
        // 0.45 otherwise. The mesh is stretched by 0.5 beyond the box in width and depth to form
        // eaves.
        float height = belowKind == BoxKind.Tower ? d * 0.40f : belowKind == BoxKind.Pagoda ? d * 0.22f : d * 0.45f;
        Mesh hip = belowKind == BoxKind.Pagoda ? hipsPagoda[v] : hips[v];
        Add(hip, Mat.Kawara, new Vector3(roof.Center.X, roof.MaxY - 0.05f, roof.Center.Z), yaw, new Vector3(w + 0.5f, height, d + 0.5f), custom);
    }

    static BoxKind KindBelow(WorldMap map, in Box roof, Span<int> ids)
    {
        // Only a 1x1 square around the roof's center is searched, so a supporting box must lie
        // under the center; it also must top out within 0.2 of the roof's base.
        int n = map.QueryBoxes(roof.Center.X - 0.5f, roof.Center.Z - 0.5f, roof.Center.X + 0.5f, roof.Center.Z + 0.5f, ids);
        for (int i = 0; i < n; i++)
        {
            ref readonly Box b = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(map.Boxes)[ids[i]];
            if ((b.Kind == BoxKind.Pagoda || b.Kind == BoxKind.Tower) && MathF.Abs(b.MaxY - roof.MinY) < 0.2f) return b.Kind;
        }
        // Returns default when nothing matches, which the caller treats like any kind other than
        // Tower or Pagoda.
        return default;
    }

    static bool IsWalkableRoof(WorldMap map, in Box roof, Span<int> ids)
    {
        // The search square covers the roof's larger half extent plus 2.5 on every side, so a ramp
        // beside the roof still counts.
        float pad = MathF.Max(roof.Half.X, roof.Half.Z) + 2.5f;
        int n = map.QueryBoxes(roof.Center.X - pad, roof.Center.Z - pad, roof.Center.X + pad, roof.Center.Z + pad, ids);
        for (int i = 0; i < n; i++)
        {
            ref readonly Box b = ref System.Runtime.InteropServices.CollectionsMarshal.AsSpan(map.Boxes)[ids[i]];
            // A ramp counts when its top lies between 0.6 below the roof's base and 0.6 above its
            // top.
            if (b.Kind == BoxKind.Stair && b.MaxY >= roof.MinY - 0.6f && b.MaxY <= roof.MaxY + 0.6f) return true;
        }
        return false;
    }

    // Per-index hash, in [0,1].
    static float Hash(int i)
    {
        // Only the low 16 bits of the mixed value are kept, so the result steps in 1/65535 and
        // reaches exactly 0 and 1.
        uint h = (uint)i * 0x9E3779B1u;
        h = (h ^ (h >> 15)) * 0x85EBCA77u;
        return ((h ^ (h >> 13)) & 0xffff) / 65535f;
    }

    Mesh Kit(string name)
    {
        if (WorldAssets.GlbMesh("res://assets/gen/kit/kit.glb", name) is not { } src) return null;
        // The glb mesh is duplicated before its surfaces get materials, so the cached source mesh
        // is left untouched.
        Mesh dup = (Mesh)src.Duplicate(false);
        for (int s = 0; s < dup.GetSurfaceCount(); s++)
        {
            Mat mat = WorldAssets.SurfaceMaterialName(dup, s) switch
            {
                "tiles" => Mat.Kawara, "ridge" => Mat.Ridge, "under" => Mat.Under,
                "lacquer" => Mat.ToriiNuki, "black" => Mat.KitBlack, "stone" => Mat.LanternStone, "glow" => Mat.Glow, _ => Mat.Flagstone
            };
            // _materials must be built before Kit is called. The flat set has no Ridge, Under,
            // KitBlack, LanternStone or Glow, so those fall back to Flagstone there, as an unknown
            // name does.
            dup.SurfaceSetMaterial(s, _materials.GetValueOrDefault(mat) ?? _materials[Mat.Flagstone]);
        }
        return dup;
    }

    static Dictionary<Mat, Material> CreatePbrMaterials()
    {
        Shader triplanar = GD.Load<Shader>("res://shaders/box_pbr.gdshader");
        ShaderMaterial Make(int pattern, string a, float unitA, Color tintA, string b = null, float unitB = 2f, Color? tintB = null, float moss = 0f)
        {
            ShaderMaterial m = new() { Shader = triplanar };
            m.SetShaderParameter("pattern", pattern);
            m.SetShaderParameter("albedo_a", WorldAssets.Tex(a, "albedo"));
            m.SetShaderParameter("normal_a", WorldAssets.Tex(a, "normal"));
            m.SetShaderParameter("arm_a", WorldAssets.Tex(a, "arm"));
            m.SetShaderParameter("unit_a", unitA);
            m.SetShaderParameter("tint_a", tintA);
            if (b != null)
            {
                m.SetShaderParameter("albedo_b", WorldAssets.Tex(b, "albedo"));
                m.SetShaderParameter("normal_b", WorldAssets.Tex(b, "normal"));
                m.SetShaderParameter("arm_b", WorldAssets.Tex(b, "arm"));
                m.SetShaderParameter("unit_b", unitB);
            }
            // tint_b is set even without a second texture, since single-texture patterns such as
            // ToriiPost use it as a second tint.
            m.SetShaderParameter("tint_b", tintB ?? Colors.White);
            // Moss textures are bound only when moss is above zero, so materials without moss
            // leave those parameters unset.
            if (moss > 0f)
            {
                m.SetShaderParameter("albedo_m", WorldAssets.Tex("Moss002", "albedo"));
                m.SetShaderParameter("normal_m", WorldAssets.Tex("Moss002", "normal"));
                m.SetShaderParameter("moss", moss);
            }
            return m;
        }

        Color paint = new(0.70f, 0.13f, 0.05f);    // accent crimson (torii posts)
        Color shoji = new(1.00f, 0.95f, 0.87f);    // warm shoji white, like the flat grammar's Plaster 0.93/0.91/0.86
        ShaderMaterial flame = Make(pattern: 0, "painted_plaster_wall", 1f, new Color(1, 0.9f, 0.7f));
        // Glow alone gets an emission color; 1.2 pushes it slightly past the base orange.
        flame.SetShaderParameter("emission_color", new Color(1f, 0.62f, 0.28f) * 1.2f);

        return new()
        {
            [Mat.Plaster] = Make(pattern: 1, "painted_plaster_wall", 2.5f, shoji, "dark_wooden_planks", 2f, new Color(0.8f, 0.64f, 0.5f)),
            [Mat.Tower] = Make(pattern: 2, "painted_plaster_wall", 2.5f, shoji, "black_painted_planks", 2.5f, new Color(0.85f, 0.85f, 0.85f)),
            [Mat.PagodaBody] = Make(pattern: 3, "painted_plaster_wall", 2.5f, shoji, "dark_wooden_planks", 2f, new Color(0.95f, 0.42f, 0.30f)),
            [Mat.Ishigaki] = Make(pattern: 7, "japanese_stone_wall", 3.2f, new Color(0.74f, 0.73f, 0.70f), moss: 0.8f),
            [Mat.Flagstone] = Make(pattern: 0, "japanese_stone_wall", 2.2f, new Color(0.9f, 0.9f, 0.88f)),
            [Mat.RoofFascia] = Make(pattern: 0, "dark_wooden_planks", 1.5f, new Color(0.45f, 0.40f, 0.38f)),
            [Mat.Kawara] = Make(pattern: 4, "grey_roof_tiles", 2f, new Color(0.78f, 0.80f, 0.84f)),
            [Mat.Ridge] = Make(pattern: 0, "grey_roof_tiles", 1f, new Color(0.42f, 0.44f, 0.47f)),
            [Mat.Under] = Make(pattern: 0, "dark_wooden_planks", 1.2f, new Color(0.42f, 0.36f, 0.32f)),
            [Mat.Rock] = Make(pattern: 6, "dark_rock", 3f, new Color(0.95f, 0.95f, 0.95f), moss: 0.85f),
            [Mat.ToriiPost] = Make(pattern: 5, "lacquered_cherry_wood", 1.5f, paint, tintB: new Color(0.03f, 0.03f, 0.03f)),
            [Mat.ToriiNuki] = Make(pattern: 5, "lacquered_cherry_wood", 1.5f, paint, tintB: paint),
            [Mat.KitBlack] = Make(pattern: 5, "lacquered_cherry_wood", 1.5f, new Color(0.03f, 0.03f, 0.03f), tintB: new Color(0.03f, 0.03f, 0.03f)),
            [Mat.LanternStone] = Make(pattern: 6, "mossy_rock", 0.9f, new Color(0.95f, 0.95f, 0.92f), moss: 0.6f),
            [Mat.Glow] = flame,
            [Mat.StonePost] = Make(pattern: 6, "mossy_rock", 1.5f, Colors.White, moss: 0.4f),
            [Mat.WoodPost] = Make(pattern: 0, "dark_wooden_planks", 1.2f, new Color(0.7f, 0.6f, 0.52f)),
            [Mat.Barrel] = Make(pattern: 0, "dark_wooden_planks", 1f, new Color(0.8f, 0.66f, 0.52f)),
        };
    }

    static Dictionary<Mat, Material> CreateMaterials()
    {
        Shader grammar = GD.Load<Shader>("res://shaders/box.gdshader");
        Material Make(int pattern, Color a, Color b, Color? c = null, float unit = 1f)
        {
            ShaderMaterial m = new() { Shader = grammar };
            m.SetShaderParameter("pattern", pattern);
            m.SetShaderParameter("color_a", a);
            m.SetShaderParameter("color_b", b);
            // Without a third color, color_c is b darkened by 0.45.
            m.SetShaderParameter("color_c", c ?? b.Darkened(0.45f));
            m.SetShaderParameter("unit", unit);
            return m;
        }

        Color plaster = new(0.93f, 0.91f, 0.86f);
        Color indigo = new(0.15f, 0.19f, 0.36f);
        Color paint = new(0.80f, 0.21f, 0.10f);
        Color lacquer = new(0.08f, 0.07f, 0.07f);
        return new()
        {
            [Mat.Plaster] = Make(4, plaster, new Color(0.20f, 0.15f, 0.12f)),
            [Mat.Tower] = Make(5, plaster, new Color(0.17f, 0.15f, 0.14f), new Color(0.08f, 0.07f, 0.07f)),
            [Mat.PagodaBody] = Make(5, plaster, new Color(0.55f, 0.18f, 0.10f), new Color(0.12f, 0.08f, 0.07f)),
            [Mat.Ishigaki] = Make(8, new Color(0.52f, 0.51f, 0.48f), new Color(0.36f, 0.36f, 0.35f), new Color(0.16f, 0.16f, 0.16f)),
            [Mat.Flagstone] = Make(6, new Color(0.58f, 0.57f, 0.53f), new Color(0.44f, 0.43f, 0.41f), new Color(0.25f, 0.25f, 0.24f)),
            [Mat.RoofFascia] = Make(1, new Color(0.20f, 0.19f, 0.19f), new Color(0.14f, 0.13f, 0.13f)),
            [Mat.Kawara] = Make(7, new Color(0.30f, 0.31f, 0.33f), new Color(0.22f, 0.23f, 0.25f)),
            [Mat.Rock] = Make(2, new Color(0.46f, 0.45f, 0.43f), new Color(0.30f, 0.30f, 0.30f)),
            [Mat.ToriiPost] = Make(9, paint, lacquer),
            [Mat.ToriiNuki] = Make(9, paint, paint),
            [Mat.VertexColor] = Make(10, Colors.White, Colors.White),
            [Mat.MakuWhite] = Make(11, plaster, new Color(0.13f, 0.13f, 0.15f), new Color(0.13f, 0.13f, 0.15f)),
            [Mat.MakuIndigo] = Make(11, indigo, new Color(0.90f, 0.88f, 0.82f), new Color(0.90f, 0.88f, 0.82f)),
            [Mat.TentCloth] = Make(3, new Color(0.90f, 0.88f, 0.82f), indigo),
            [Mat.BambooFence] = Make(12, new Color(0.70f, 0.66f, 0.40f), new Color(0.54f, 0.54f, 0.30f), new Color(0.25f, 0.20f, 0.15f)),
            [Mat.Bale] = Make(13, new Color(0.82f, 0.72f, 0.46f), new Color(0.45f, 0.36f, 0.22f)),
            [Mat.Barrel] = Make(1, new Color(0.42f, 0.30f, 0.20f), new Color(0.30f, 0.21f, 0.14f)),
            [Mat.WoodPost] = Make(1, new Color(0.32f, 0.24f, 0.17f), new Color(0.24f, 0.18f, 0.13f)),
            [Mat.StonePost] = Make(0, new Color(0.58f, 0.57f, 0.53f), new Color(0.46f, 0.45f, 0.42f), new Color(0.30f, 0.30f, 0.30f)),
            [Mat.Bronze] = Make(15, new Color(0.36f, 0.42f, 0.36f), new Color(0.55f, 0.46f, 0.28f)),
            [Mat.BannerIndigo] = Make(14, indigo, new Color(0.92f, 0.90f, 0.85f)),
            [Mat.BannerWhite] = Make(14, new Color(0.92f, 0.90f, 0.85f), new Color(0.12f, 0.12f, 0.14f)),
            [Mat.BannerRed] = Make(14, new Color(0.72f, 0.14f, 0.10f), new Color(0.95f, 0.88f, 0.7f)),
        };
    }
}
