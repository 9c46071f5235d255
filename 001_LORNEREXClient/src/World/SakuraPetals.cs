/*
 * Keeps a petal particle fountain centred above the active camera and scales how many petals it
 * emits by the number of nearby sakura trees. Init configures the emitter and petal mesh once and
 * starts with emission ratio zero. Each frame _Process moves the emitter, and every 0.4 s it
 * recounts the trees.
 */
using System;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.World;

/// <summary>
/// Cherry-petal confetti: a 30 fps GPU fountain around the camera, thinned
/// by how many blossoming trees stand nearby (already-airborne petals drift
/// down naturally).
/// </summary>
public partial class SakuraPetals : GpuParticles3D
{
    private const float Radius = 28f;
    private WorldMap _map;
    private double _check;

    public void Init(WorldMap map)
    {
        _map = map;
        Name = "SakuraPetals";
        Amount = 600;
        Lifetime = 9.0;
        Preprocess = 4.0;
        FixedFps = 30;
        // World-space particles let petals already in the air stay put while the emitter follows
        // the camera, instead of being dragged along with it.
        LocalCoords = false;
        VisibilityAabb = new Aabb(new Vector3(-Radius, -20f, -Radius), new Vector3(Radius * 2f, 40f, Radius * 2f));
        CastShadow = ShadowCastingSetting.Off;

        var mat = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(Radius, 4f, Radius),
            Direction = new Vector3(1f, -0.3f, 0.4f),
            Spread = 40f,
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 1.2f,
            Gravity = new Vector3(0.25f, -0.55f, 0.1f),
            AngularVelocityMin = -180f,
            AngularVelocityMax = 180f,
            AngleMin = 0f,
            AngleMax = 360f,
            ScaleMin = 0.8f,
            ScaleMax = 1.4f,
            TurbulenceEnabled = false,
        };
        ProcessMaterial = mat;

        var draw = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            VertexColorUseAsAlbedo = true,
            AlbedoColor = new Color(1f, 0.9f, 0.94f, 1f),
        };
        var mesh = WorldMeshes.Petal();
        mesh.SurfaceSetMaterial(0, draw);
        DrawPass1 = mesh;
        // No petals spawn until the first tree count in _Process sets a real ratio.
        AmountRatio = 0f;
        Emitting = true;
    }

    public override void _Process(double delta)
    {
        if (_map is null || !Visible) return;
        var cam = GetViewport().GetCamera3D();
        if (cam is null) return;

        // The particle system only covers ~30 m around itself, so keep the
        // emitter centred just above the camera.
        var camPos = cam.GlobalPosition;
        GlobalPosition = new Vector3(camPos.X, camPos.Y + 5f, camPos.Z);

        // Countdown timer: the tree query runs at most once per 0.4 s, not every frame.
        _check -= delta;
        if (_check > 0) return;
        _check = 0.4;
        Span<int> idx = stackalloc int[512];
        int n = _map.QueryTrees(camPos.X - Radius, camPos.Z - Radius, camPos.X + Radius, camPos.Z + Radius, idx);
        int petalTrees = 0;
        for (int i = 0; i < n; i++)
        {
            var tr = _map.Trees[idx[i]];
            // Only sakura trees within 30 m of the camera's height count, so blossoms far above or
            // below do not add petals.
            if (tr.Kind == TreeKinds.Sakura && MathF.Abs(tr.Pos.Y - camPos.Y) < 30f) petalTrees++;
        }
        // Ten or more trees give the full 600 petals; for example, 4 trees give 0.4, about 240.
        AmountRatio = Mathf.Clamp(petalTrees / 10f, 0f, 1f);
    }
}
