using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// The storm-at-the-Circle-boundary visual: a tall glowing wall ring AT the current zone's edge, plus
/// a fainter ring of where the next zone will land. Two cylinders sharing one shader. A storm's
/// centre is never your position (the radius is centre-relative), so the wall can't chase you —
/// it's a boundary to run TO, not a bubble.
/// </summary>
public partial class ZoneVisual : Node3D
{
    private MeshInstance3D _wall = null!, _next = null!;
    private ShaderMaterial _wallMat = null!, _nextMat = null!;

    private const float Bottom = -60f, Top = 420f;     // band floor/height above the SURFACE plane

    public override void _Ready()
    {
        var shader = GD.Load<Shader>("res://shaders/zone.gdshader");
        // Unit-sized and uncapped so that Place sets the size purely by scale. The 384 segments
        // keep the rim smooth at large radii.
        var mesh   = new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 1,
                                        RadialSegments = 384, Rings = 1, CapTop = false, CapBottom = false };
        _wallMat = new ShaderMaterial { Shader = shader };
        // Each ring has its own material so the wall and the next ring can take different shader
        // parameters.
        _nextMat = new ShaderMaterial { Shader = shader };
        _nextMat.SetShaderParameter("tint",     new Color(0.85f, 0.92f, 1.00f, 1f));
        _nextMat.SetShaderParameter("strength", 0.12f);
        _nextMat.SetShaderParameter("fade_top", 120f);      // next zone's wall fades out near the sky
        _nextMat.SetShaderParameter("scroll",   0f);

        _wall = Make(mesh, _wallMat, "ZoneWall");
        _next = Make(mesh, _nextMat, "ZoneNext");
        // Stays hidden until the first Set call.
        Visible = false;
    }

    private MeshInstance3D Make(Mesh mesh, Material mat, string name)
    {
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Name = name,
                                      CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                                      ExtraCullMargin = 16384f };          // 1×1×1 mesh scaled huge
        AddChild(mi);
        return mi;
    }

    /// <summary>Update from the authority's storm state: current centre/radius and next centre/radius.</summary>
    public void Set(System.Numerics.Vector3 center, float radius, float nextRadius, System.Numerics.Vector3 nextCenter)
    {
        Visible = true;
        Place(_wall, _wallMat, center, radius);
        // The next ring shows only when it is set and at least half a unit inside the current
        // wall, so a collapsed or equal radius never draws a ring on top of the wall.
        bool showNext = nextRadius > 0f && nextRadius < radius - 0.5f;
        _next.Visible = showNext;
        if (showNext) Place(_next, _nextMat, nextCenter, nextRadius);
    }

    /// <summary>Scale a 1×1×1 cylinder into a band spanning Bottom..Top around the given centre.</summary>
    private static void Place(MeshInstance3D mi, ShaderMaterial mat, System.Numerics.Vector3 c, float r)
    {
        // Clamps to a minimum of 0.5 so a zero or negative radius never gives a degenerate scale
        // basis.
        r = Mathf.Max(r, 0.5f);
        // Height Top - Bottom is 480 and the centre Y is (Top + Bottom) / 2 = 180, so the unit
        // cylinder (which spans -0.5..0.5) covers Y -60..420. Only X and Z come from the storm
        // centre; its Y is ignored.
        mi.Transform = new Transform3D(Basis.FromScale(new Vector3(r, Top - Bottom, r)), new Vector3(c.X, (Top + Bottom) * 0.5f, c.Z));
        // The circumference goes to the shader in world units, so its pattern keeps a constant
        // spacing as the ring shrinks.
        mat.SetShaderParameter("circumference", 2f * Mathf.Pi * r);
    }
}
