using System;
using System.Threading.Tasks;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.World;

/// <summary>Blades of grass scattered on grass-like surfaces near the camera. StylizedGrass is the shader
/// tuft; CardGrass uses textured blade cards on the card shader, Fern an asset mesh on the leaf shader.
/// Placement follows the terrain's surface map.</summary>
public partial class GrassField : MultiMeshInstance3D
{
    /// <summary>
    /// StylizedGrass, CardGrass and Fern each get their own shader, mesh, scale range and colour
    /// rule, and the enum value also offsets the placement hash seeds.
    /// </summary>
    public enum Kind { StylizedGrass, CardGrass, Fern }

    private WorldMap? _map;
    private TerrainPalette? _palette;
    private ShaderMaterial? _mat;
    private Mesh? _mesh;
    private Kind _kind;
    private float _radius = 35f, _spacing = 0.85f;
    /// <summary>
    /// Starting far from any real position makes the first frame count as moved, so a placement is
    /// always scheduled.
    /// </summary>
    private Vector3 _lastCenter = new(float.MaxValue, 0, 0);
    /// <summary>
    /// This holds at most one background placement. Its result is applied on the main thread in
    /// _Process, and no new one starts while it runs.
    /// </summary>
    private Task<(float[], int)>? _pending;
    private int _capacity;

    public bool Enabled { get; private set; }
    public int VisibleCount => Multimesh?.VisibleInstanceCount ?? 0;

    public void Init(WorldMap map, TerrainPalette palette, Kind kind = Kind.StylizedGrass)
    {
        _map = map;
        _palette = palette;
        _kind = kind;
        CastShadow = ShadowCastingSetting.Off;
        Name = kind.ToString();
        switch (kind)
        {
            case Kind.StylizedGrass:
                _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/grass.gdshader") };
                _mesh = WorldMeshes.GrassClump();
                break;
            case Kind.CardGrass:
                _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/grass_card.gdshader") };
                _mat.SetShaderParameter("albedo_tex", WorldAssets.Tex("grass_medium_01", "albedo_alpha"));
                _mesh = GrassCardClump();
                break;
            case Kind.Fern:
                // Fern mesh on the leaf shader, with a green tint over the leaf texture.
                _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/tree_leaf.gdshader") };
                _mat.SetShaderParameter("albedo_tex", WorldAssets.Tex("fern_02", "albedo_alpha"));
                _mat.SetShaderParameter("tint", new Color(0.85f, 0.92f, 0.8f, 1f));
                _mat.SetShaderParameter("flutter", 0.01f);
                _mat.SetShaderParameter("bend_strength", 0.15f);
                _mesh = WorldAssets.GlbMesh("res://assets/gen/plants/fern.glb");
                break;
        }
        MaterialOverride = _mat;
    }

    public void Configure(bool enabled, float radius, float spacing)
    {
        // With no mesh, a Kind that failed to load stays disabled. A multimesh is still built,
        // falling back to the stylized clump.
        Enabled = enabled && _mesh != null;
        _radius = radius; _spacing = spacing;
        Visible = Enabled;
        _mat?.SetShaderParameter("radius", radius);
        // This is the number of grid cells across the circle's bounding square, plus 2 for the
        // floor/ceil edges. For radius 35 and spacing 0.85: 70/0.85 ≈ 82, +2 = 84 cells per side.
        int side = (int)(radius * 2 / Math.Max(spacing, 0.05f)) + 2;
        // The circle covers about 78.5% of its square, so 0.8 of side² is enough. For 84 per side
        // that is 5644 instances. The 0.05 floor on spacing keeps this finite.
        _capacity = Math.Max(1, (int)(side * side * 0.8f));
        Multimesh = MultiMeshUtil.Create(_mesh ?? WorldMeshes.GrassClump(), _capacity);
        Multimesh.VisibleInstanceCount = 0;
        // A placement still running was sized for the old capacity, so its result is dropped;
        // resetting the last centre forces a re-placement with the new radius and spacing.
        _pending = null;
        _lastCenter = new Vector3(float.MaxValue, 0, 0);
    }

    public override void _Process(double delta)
    {
        if (!Enabled || _map == null) return;
        if (_pending is { IsCompleted: true })
        {
            // The result is only read once IsCompleted is true, so .Result does not block the
            // frame.
            var (buf, count) = _pending.Result; _pending = null;
            Multimesh.Buffer = buf; Multimesh.VisibleInstanceCount = count;
        }
        var cam = GetViewport().GetCamera3D(); if (cam == null || _pending != null) return;
        var p = cam.GlobalPosition;
        float ground = _map.TerrainHeight(p.X, p.Z);
        // More than one radius above the ground, no blade would be visible. Grass is hidden and
        // the centre reset, so it is rebuilt when the camera comes back down.
        if (p.Y - ground > _radius) { Multimesh.VisibleInstanceCount = 0; _lastCenter = new Vector3(float.MaxValue, 0, 0); return; }
        // The field is re-placed only after the camera moves 12% of the radius, about 4.2 m at
        // radius 35, so it is not rebuilt every frame.
        if (new Vector2(p.X - _lastCenter.X, p.Z - _lastCenter.Z).Length() < _radius * 0.12f) return;
        _lastCenter = p;
        // Values are copied into locals so the background task does not read fields that Configure
        // may change meanwhile.
        float cx = p.X, cz = p.Z; var r = _radius; var sp = _spacing; int cap = _capacity;
        _pending = Task.Run(() => Place(cx, cz, r, sp, cap));
    }

    private (float[], int) Place(float cx, float cz, float radius, float spacing, int cap)
    {
        var map = _map!; var palette = _palette!;
        // Each instance takes 16 floats: a 3x4 transform (12) plus a colour (4), matching a
        // multimesh with colours. Placement stops at cap so the buffer never overflows.
        var buf = new float[cap * MultiMeshUtil.Stride]; int count = 0;
        int i0 = (int)MathF.Floor((cx - radius) / spacing), i1 = (int)MathF.Ceiling((cx + radius) / spacing);
        int j0 = (int)MathF.Floor((cz - radius) / spacing), j1 = (int)MathF.Ceiling((cz + radius) / spacing);
        float r2 = radius * radius;
        // The seed offset per Kind gives ferns and card grass their own jitter and hash, so kinds
        // drawn together don't share positions.
        int seedA = (int)_kind * 1000;
        for (int j = j0; j <= j1 && count < cap; j++)
        for (int i = i0; i <= i1 && count < cap; i++)
        {
            // Jitter inside each cell is hashed from the cell indices. The same world cell always
            // gives the same blade, so re-placing does not make blades pop or swim.
            float jx = SimMath.Hash01(i, j, 77 + seedA), jz = SimMath.Hash01(i, j, 91 + seedA);
            float x = (i + jx) * spacing, z = (j + jz) * spacing;
            float ddx = x - cx, ddz = z - cz;
            if (ddx * ddx + ddz * ddz > r2) continue;
            if (!WorldMap.InBounds(x, z)) continue;
            // This maps world coordinates to a 1025x1025 surface grid with 2 m cells covering
            // -1024..1024. For x = 0: (0+1024)/2 = 512.
            int gi = Math.Clamp((int)MathF.Round((x + WorldMap.Half) / WorldMap.Cell), 0, WorldMap.Verts - 1);
            int gj = Math.Clamp((int)MathF.Round((z + WorldMap.Half) / WorldMap.Cell), 0, WorldMap.Verts - 1);
            int idx = gj * WorldMap.Verts + gi;
            var surface = palette.Surfaces[idx];
            float hash = SimMath.Hash01(i, j, 133 + seedA);
            // A palette with no forest weights is treated as zero forest everywhere.
            float forestAtGrass = palette.ForestWeight?[idx] ?? 0f, dirt = palette.DirtWeight[idx];
            if (_kind == Kind.Fern)
            {
                // Shade-loving undergrowth: only in forest interiors on living ground, with patches.
                if (forestAtGrass < 0.35f || surface <= Surface.Sand || surface == Surface.Rock) continue;
                // Fern density rises with forest weight. At weight 1, 90% of cells are kept. At
                // 0.35, about 31% are kept.
                if (hash > forestAtGrass * 0.9f) continue;
            }
            else
            {
                // Grass grows only on grass-like surfaces; outside lush Grass it is thinned out.
                if (surface is not (Surface.Grass or Surface.DryGrass or Surface.Alpine)) continue;
                // On DryGrass and Alpine, about 55% of candidates are kept.
                if (surface != Surface.Grass && hash > 0.55f) continue;
                // Keep it off exposed dirt and out of dense forest.
                if (dirt > 0.45f || forestAtGrass > 0.6f && hash > 0.35f) continue;
                // Card grass is thinned further by a low-frequency noise field so blade clusters
                // stay coherent.
                if (_kind == Kind.CardGrass)
                {
                    float field = LORNEREX.Sim.Noise.Fbm(x / 9f, z / 9f, 5, 2, 2f, 0.5f) * 0.5f + 0.5f;
                    // A noise field of 1 keeps any hash ≤ 1.35, which is everything. A field of
                    // 0.5 keeps ≤ 0.55. A field at or below 0.156 rejects everything, leaving
                    // gaps.
                    if (hash > field * 1.6f - 0.25f) continue;
                }
            }
            float y = map.TerrainHeight(x, z);
            var pos = new System.Numerics.Vector3(x, y, z);
            // Ferns use a larger clearance radius (0.6) than grass (0.25), matching their wider
            // footprint.
            if (map.IsBlockedByBoxesOnly(pos, _kind == Kind.Fern ? 0.6f : 0.25f)) continue;
            var bg = palette.Colors[idx];
            // Each scale range spans its own base again, so the largest blade is twice the
            // smallest.
            float scale = _kind switch { Kind.CardGrass => 0.7f + hash * 0.7f, Kind.Fern => 0.9f + hash * 0.9f, _ => 0.55f + hash * 0.55f };
            // Stylized tufts tint toward the terrain colour beneath them so they blend in. The
            // others take a near-white tint over their texture. Alpha carries the per-blade hash
            // for the shader.
            var col = _kind == Kind.StylizedGrass
                ? new Color(bg.R * 1.05f, bg.G * 1.08f, bg.B, hash)
                : new Color(0.9f + hash * 0.2f, 0.92f + hash * 0.15f, 0.85f + hash * 0.2f, hash);
            // The 0.05 sink hides the blade roots on sloped ground. A yaw of hash*40 radians
            // scatters facing directions.
            MultiMeshUtil.WriteYawScale(buf, count++, new Vector3(x, y - 0.05f, z), hash * 40f, Vector3.One * scale, col);
        }
        return (buf, count);
    }

    /// <summary>Crossed-quad tuft of 4 cards. Each card picks one of 5 blade-sprite UV regions, so the
    /// tufts read as a spread of blades instead of one repeated blob.</summary>
    private static Godot.ArrayMesh GrassCardClump()
    {
        // Blade-sprite regions the cards can pick from, UV rect (u0,v0,u1,v1).
        var REGIONS = new (float, float, float, float)[]
        {
            (0.20f, 0.745f, 0.490f, 0.862f),
            (0.59f, 0.755f, 0.830f, 0.848f),
            (0.03f, 0.875f, 0.200f, 0.985f),
            (0.25f, 0.875f, 0.480f, 0.985f),
            (0.58f, 0.875f, 0.800f, 0.985f),
        };
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // A fixed seed makes every tuft mesh identical from run to run.
        var rng = new RandomNumberGenerator { Seed = 99 };
        for (int t = 0; t < 4; t++)
        {
            var (u0, v0, u1, v1) = REGIONS[rng.RandiRange(0, REGIONS.Length - 1)];
            // Card width follows the UV region's aspect, so the blade sprite is not stretched.
            float aspect = (u1 - u0) / (v1 - v0);              // strip: width / height
            float h = rng.RandfRange(0.32f, 0.45f);            // blade height (m) per card plane
            float baseW = h * aspect;                           // blade width (m) per card plane
            // The four cards sit about 45° apart, over a 135° spread, with ±0.3 rad jitter.
            float rotY = t * Mathf.Pi / 4f + rng.RandfRange(-0.3f, 0.3f);
            var half = new Vector3(Mathf.Cos(rotY), 0f, Mathf.Sin(rotY)) * (baseW / 2);
            // Small horizontal jitter so each tuft is 4 distinct planes, not 4 identical ones.
            var offXZ = new Vector3(rng.RandfRange(-0.12f, 0.12f), 0f, rng.RandfRange(-0.12f, 0.12f));
            // Sample the region from bottom (v=v1, root) to top (v=v0, tip).
            var verts = new Vector3[] { offXZ - half, offXZ + half, offXZ + half + Vector3.Up * h, offXZ - half + Vector3.Up * h };
            var uvs = new Vector2[] { new(u0, v1), new(u1, v1), new(u1, v0), new(u0, v0) };
            // Colours mark root versus tip: red is 0 at the root and 1 at the tip, presumably a
            // sway weight read by the card shader.
            var cols = new Color[] { new(0, 0, 0.8f, 1), new(0, 0, 0.8f, 1), new(1, 0, 1, 1), new(1, 0, 1, 1) };
            int[] tris = { 0, 1, 2, 0, 2, 3 };
            foreach (int i in tris)
            {
                // An up-facing normal lights the cards like the ground they stand on, not like
                // their flat faces.
                st.SetNormal(Vector3.Up);
                st.SetUV(uvs[i]);
                st.SetColor(cols[i]);
                st.AddVertex(verts[i]);
            }
        }
        return st.Commit();
    }
}
