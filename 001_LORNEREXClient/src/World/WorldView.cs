/*
 * Builds the 3D world scene from a WorldMap and then tunes it. Build creates the atmosphere,
 * terrain, cover boxes, trees, grass, ferns, petals, water and zone as child nodes, and times each
 * stage into BuildReport. Whether the PBR or the stylized components are used is decided once per
 * Build, from WorldAssets.Available and the static ForceStylized flag. SetQuality then adjusts
 * draw ranges, materials, grass settings and viewport scaling and antialiasing. It dereferences
 * the nodes Build created, which is why Build calls it last. Each frame, _Process keeps the water
 * plane under the camera.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.World;

/// <summary>World view: terrain + gameplay cover boxes + trees. Stylized by default; uses the shared
/// PBR materials when present (see WorldAssets). <see cref="ForceStylized"/> opts out.</summary>
public partial class WorldView : Node3D
{
    /// <summary>
    /// Assigned by Build and null until then.
    /// </summary>
    public WorldMap Map { get; private set; } = null!;

    public enum QualityLevel
    {
        Low,
        Medium,
        High
    }

    public QualityLevel Quality { get; private set; } = QualityLevel.Medium;
    public float ViewDistance { get; private set; } = 20000f;
    /// <summary>Diagnostic: what was built and how fast.</summary>
    public string BuildReport { get; private set; } = "";
    /// <summary>Opt-out of the realistic look.</summary>
    public static bool ForceStylized { get; set; }
    /// <summary>PBR look vs the stylized shader fallback.</summary>
    public bool Realistic { get; private set; }

    /// <summary>
    /// Reads the tree counts from whichever tree renderer Build created; it is only valid after the
    /// tree stage of Build.
    /// </summary>
    private int[] TreeCounts => _realTrees?.CountByKind ?? _trees!.CountByKind;

    // Components: PBR when the assets are present, else the stylized shader set.
    TerrainRenderer _terrain = null!;
    BoxRenderer _boxes = null!;
    TreeRenderer? _trees;
    RealTreeRenderer? _realTrees;
    /// <summary>
    /// _ferns is only created in realistic mode, so the ?. calls in SetQuality skip it in stylized
    /// mode.
    /// </summary>
    GrassField? _grass, _ferns;
    /// <summary>
    /// Both are set only in realistic mode. In stylized mode they stay null, so the terrain is
    /// built with a null material and SetQuality never swaps it.
    /// </summary>
    Material? _terrainHi, _terrainLo;
    SakuraPetals _petals = null!;
    ZoneVisual _zone = null!;
    Atmosphere _atmosphere = null!;
    MeshInstance3D _water = null!;
    ShaderMaterial _waterHq = null!, _waterLq = null!;

    public void Build(WorldMap map, QualityLevel quality = QualityLevel.Medium)
    {
        Map = map;
        var sw = Stopwatch.StartNew();
        // Returns the milliseconds since the previous lap and restarts the watch, so each t* value
        // is one stage's own duration rather than a running total.
        long Lap() {
            var ms = sw.ElapsedMilliseconds;
            sw.Restart();
            return ms;
        }
        // Fixed for the lifetime of this build, and decides which renderer set every later step
        // creates.
        Realistic = WorldAssets.Available && !ForceStylized;
        // Copied across before the Atmosphere node is created on the next line.
        Atmosphere.ForceStylized = ForceStylized;

        _atmosphere = new Atmosphere { Name = "Atmosphere" };
        AddChild(_atmosphere);

        var palette = new TerrainPalette(map);
        var tPalette = Lap();
        _terrain = new TerrainRenderer { Name = "Terrain" };
        AddChild(_terrain);
        // Has to run before _terrain.Build, which receives _terrainHi as its material.
        if (Realistic) BuildTerrainMaterials(map, palette);
        _terrain.Build(map, palette, _terrainHi);
        var tTerrain = Lap();
        _boxes = new BoxRenderer { Name = "Boxes" };
        AddChild(_boxes);
        _boxes.Build(map, Realistic);
        var tBoxes = Lap();
        if (Realistic)
        {
            _realTrees = new RealTreeRenderer { Name = "Trees" };
            AddChild(_realTrees);
            _realTrees.Build(map);
        }
        else
        {
            _trees = new TreeRenderer { Name = "Trees" };
            AddChild(_trees);
            _trees.Build(map);
        }
        var tTrees = Lap();
        _grass = new GrassField();
        _grass.Init(map, palette, Realistic ? GrassField.Kind.CardGrass : GrassField.Kind.StylizedGrass);
        AddChild(_grass);
        if (Realistic)
        {
            _ferns = new GrassField();
            _ferns.Init(map, palette, GrassField.Kind.Fern);
            AddChild(_ferns);
        }

        _petals = new SakuraPetals();
        _petals.Init(map);
        AddChild(_petals);
        BuildWater();
        _zone = new ZoneVisual { Name = "Zone" };
        AddChild(_zone);
        // Runs last because it reaches into every component created above. Grass, petal and water
        // setup are not timed into the report.
        SetQuality(quality);
        // The tree counts are indexed by TreeKinds constants into the array from TreeCounts.
        BuildReport = $"palette {tPalette} ms, terrain {tTerrain} ms, boxes {tBoxes} ms " +
                      $"({_boxes.InstanceCount} inst), trees {tTrees} ms ({map.Trees.Count}: pine {TreeCounts[TreeKinds.Pine]}, " +
                      $"sakura {TreeCounts[TreeKinds.Sakura]}, bamboo {TreeCounts[TreeKinds.Bamboo]}, maple {TreeCounts[TreeKinds.Maple]}), mode {(Realistic ? "realistic" : "stylized")}";
    }

    // The PBR set, one per control-map layer: grass / forest floor / dirt path /
    // rock / sand / beach.
    private void BuildTerrainMaterials(WorldMap map, TerrainPalette palette)
    {
        // names, tiles and the rough_min values in Make are parallel arrays with six entries each.
        // Position i in every array refers to the same control-map layer, so reordering one array
        // without the others mismatches the layers.
        string[] names = ["Grass004", "forest_leaves_02", "stony_dirt_path", "dark_rock", "coast_sand_01", "damp_beach_sand"];
        float[]  tiles =  [3.5f,      4f,               4.5f,              7f,            5f,             5f];
        var albedo = WorldAssets.Array(names.Select(l => WorldAssets.Tex(l, "albedo")).ToList());
        var normal = WorldAssets.Array(names.Select(l => WorldAssets.Tex(l, "normal")).ToList());
        var arm = WorldAssets.Array(names.Select(l => WorldAssets.Tex(l, "arm")).ToList());
        // The control image comes from the palette and tells the shader which layer applies where.
        var control = ImageTexture.CreateFromImage(palette.BuildControlImage(map));
        // Both materials share the same texture arrays, control image and per-layer values; only
        // the shader file differs.
        ShaderMaterial Make(string shader)
        {
            var m = new ShaderMaterial { Shader = GD.Load<Shader>(shader) };
            m.SetShaderParameter("albedo_arr", albedo);
            m.SetShaderParameter("normal_arr", normal);
            m.SetShaderParameter("arm_arr", arm);
            m.SetShaderParameter("control", control);
            m.SetShaderParameter("tile", tiles);
            // Per-layer roughness floor.
            m.SetShaderParameter("rough_min", new float[] { 0.8f, 0.8f, 0.7f, 0.45f, 0.75f, 0.2f });
            return m;
        }
        _terrainHi = Make("res://shaders/terrain_pbr.gdshader");
        _terrainLo = Make("res://shaders/terrain_pbr_low.gdshader");
    }

    // Keep the water plane under the camera, snapped to a 64 m grid.
    public override void _Process(double delta)
    {
        // Guards frames that run before BuildWater has created the plane.
        if (_water == null) return;
        Camera3D? cam = GetViewport().GetCamera3D();
        if (cam != null)
            _water.Position = new Vector3(Mathf.Snapped(cam.GlobalPosition.X, 64f),
                0f, Mathf.Snapped(cam.GlobalPosition.Z, 64f));
    }

    void BuildWater()
    {
        // Both water materials are created once; SetQuality only switches _water.MaterialOverride
        // between them.
        _waterHq = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/water.gdshader") };
        _waterLq = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/water_simple.gdshader") };
        _water = new MeshInstance3D
        {
            Name = "Water",
            // The position follows the camera (_Process).
            Mesh = new PlaneMesh { Size = new Vector2(48000, 48000), SubdivideWidth = 0, SubdivideDepth = 0 },
            Position = new Vector3(0, 0, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_water);
    }

    /// <summary>
    /// Must only be called after Build, because the atmosphere, terrain, petals, boxes, grass and
    /// water are dereferenced without null checks.
    /// </summary>
    public void SetQuality(QualityLevel q)
    {
        Quality = q;
        _atmosphere.Apply(q);
        var vp = GetViewport();
        switch (q)
        {
            case QualityLevel.Low: // 0: 75 % render, FXAA, no petals, 90-260 m terrain
                _terrain.SetRanges(90, 260, false);
                // The low-cost terrain shader exists only in realistic mode.
                if (_terrainLo != null) _terrain.SetMaterial(_terrainLo);
                _trees?.SetRanges(200, 900, false, false);
                _realTrees?.SetRanges(25, 170, 900, false, false);
                _petals.Visible = false;
                _boxes.SetCastShadows(Realistic);
                // _grass is always created by Build, so the null-forgiving operator holds here.
                _grass!.Configure(false, 0, 1.0f);
                _ferns?.Configure(false, 0, 1.0f);
                _water.MaterialOverride = _waterLq;
                SetViewport(vp, Upscaler(false), 0.75f, Viewport.Msaa.Disabled, Viewport.ScreenSpaceAAEnum.Fxaa);
                break;
            case QualityLevel.Medium: // 1: upscaled, 140-380 m terrain
                _terrain.SetRanges(140, 380, true);
                if (_terrainHi != null) _terrain.SetMaterial(_terrainHi);
                _trees?.SetRanges(280, 1500, true, false);
                _realTrees?.SetRanges(55, 260, 1500, true, false);
                _petals.Visible = true;
                _boxes.SetCastShadows(true);
                if (Realistic) _grass!.Configure(true, 26, 0.7f);
                else _grass!.Configure(true, 30, 1.0f);
                _ferns?.Configure(true, 30, 1.5f);
                _water.MaterialOverride = _waterHq;
                // In realistic mode, Medium uses a temporal upscaler at 0.67 scale with
                // screen-space AA off. In stylized mode it uses FSR at 0.85 scale with FXAA.
                if (Realistic) SetViewport(vp, Upscaler(true), 0.67f, Viewport.Msaa.Disabled, Viewport.ScreenSpaceAAEnum.Disabled);
                else SetViewport(vp, Viewport.Scaling3DModeEnum.Fsr, 0.85f, Viewport.Msaa.Disabled, Viewport.ScreenSpaceAAEnum.Fxaa);
                break;
            case QualityLevel.High: // 2: native + MSAA 2x when stylized, 200-520 m terrain
                _terrain.SetRanges(200, 520, true);
                if (_terrainHi != null) _terrain.SetMaterial(_terrainHi);
                _trees?.SetRanges(420, 2200, true, true);
                _realTrees?.SetRanges(90, 380, 2200, true, true);
                _petals.Visible = true;
                _boxes.SetCastShadows(true);
                if (Realistic) _grass!.Configure(true, 38, 0.55f);
                else _grass!.Configure(true, 45, 0.8f);
                _ferns?.Configure(true, 40, 1.2f);
                _water.MaterialOverride = _waterHq;
                // In realistic mode, High still upscales, temporally at 0.85. In stylized mode it
                // renders at native 1.0 scale with bilinear scaling and 2x MSAA.
                if (Realistic) SetViewport(vp, Upscaler(true), 0.85f, Viewport.Msaa.Disabled, Viewport.ScreenSpaceAAEnum.Disabled);
                else SetViewport(vp, Viewport.Scaling3DModeEnum.Bilinear, 1.0f, Viewport.Msaa.Msaa2X, Viewport.ScreenSpaceAAEnum.Disabled);
                break;
        }
    }

    // MetalFX upscaling only exists on the Metal driver; elsewhere FSR / FSR2.
    static Viewport.Scaling3DModeEnum Upscaler(bool temporal)
    {
        // A case-insensitive substring check on the driver name. For example, a name containing
        // "Metal" selects the MetalFX modes, while a Vulkan driver gets FSR (spatial) or FSR2
        // (temporal).
        bool metal = RenderingServer.GetCurrentRenderingDriverName().Contains("metal", StringComparison.OrdinalIgnoreCase);
        if (!temporal) return metal ? Viewport.Scaling3DModeEnum.MetalfxSpatial : Viewport.Scaling3DModeEnum.Fsr;
        return metal ? Viewport.Scaling3DModeEnum.MetalfxTemporal : Viewport.Scaling3DModeEnum.Fsr2;
    }

    static void SetViewport(Viewport vp, Viewport.Scaling3DModeEnum mode, float scale,
        Viewport.Msaa msaa, Viewport.ScreenSpaceAAEnum ssaa)
    {
        // GetViewport can return null when the node is outside the scene tree; in that case the
        // viewport settings are skipped.
        if (vp == null) return;
        vp.Scaling3DMode = mode;
        vp.Scaling3DScale = scale;
        vp.Msaa3D = msaa;
        vp.ScreenSpaceAA = ssaa;
    }

    /// <summary>
    /// Takes System.Numerics vectors from the simulation side and passes them unchanged to
    /// ZoneVisual.Set.
    /// </summary>
    public void SetZone(System.Numerics.Vector3 center, float radius, float nextRadius, System.Numerics.Vector3 nextCenter)
        => _zone.Set(center, radius, nextRadius, nextCenter);

    /// <summary>
    /// Only hides the zone node.
    /// </summary>
    public void HideZone() => _zone.Visible = false;

    /// <summary>
    /// Lower-cases the input before matching, so "HIGH" gives High. Null input falls to the discard
    /// arm through s?., so null, "medium" and unknown strings such as "ultra" all give Medium.
    /// </summary>
    public static QualityLevel ParseQuality(string s) => s?.ToLowerInvariant() switch
    {
        "low" => QualityLevel.Low,
        "high" => QualityLevel.High,
        _ => QualityLevel.Medium
    };
}
