// A stand-in for the Godot engine's C# API (visual nodes, particles, lights); it renders nothing.
#nullable disable
namespace Godot;

public class VisualInstance3D : Node3D
{
}

/// <summary>Holds its draw settings; nothing is drawn.</summary>
public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting { Off = 0, On = 1 }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
    public float ExtraCullMargin { get; set; }
    public float VisibilityRangeBegin { get; set; }
    public float VisibilityRangeBeginMargin { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public float VisibilityRangeEndMargin { get; set; }

    /// <summary>
    /// The value is dropped here; Godot stores it per instance.
    /// </summary>
    public void SetInstanceShaderParameter(StringName name, Variant value) { }
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }

    /// <summary>
    /// The material is dropped here, whereas Godot keeps it as that surface's override.
    /// </summary>
    public void SetSurfaceOverrideMaterial(int surface, Material material) { }
}

public class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
}

public class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1f;
    public Mesh DrawPass1 { get; set; }
    public bool Emitting { get; set; } = true;
    public int FixedFps { get; set; } = 30;
    public double Lifetime { get; set; } = 1;
    public bool LocalCoords { get; set; }
    public double Preprocess { get; set; }
    public Material ProcessMaterial { get; set; }
    public Aabb VisibilityAabb { get; set; }
}

public class CpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public Color Color { get; set; } = new(1, 1, 1);
    public Gradient ColorRamp { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public Vector3 Direction { get; set; }
    public bool Emitting { get; set; } = true;
    public float Explosiveness { get; set; }
    public Vector3 Gravity { get; set; }
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public double Lifetime { get; set; } = 1;
    public bool LocalCoords { get; set; }
    public Mesh Mesh { get; set; }
    public bool OneShot { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public float Spread { get; set; }
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new(1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; }
    public float ShadowNormalBias { get; set; }
}

public class DirectionalLight3D : Light3D
{
    public enum ShadowMode { Orthogonal = 0, Parallel2Splits = 1, Parallel4Splits = 2 }
    public enum SkyModeEnum { LightAndSky = 0, LightOnly = 1 }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public bool DirectionalShadowBlendSplits { get; set; }
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
    /// <summary>
    /// These splits start at zero here; Godot defaults them to 0.1, 0.2 and 0.5.
    /// </summary>
    public float DirectionalShadowSplit1 { get; set; }
    public float DirectionalShadowSplit2 { get; set; }
    public float DirectionalShadowSplit3 { get; set; }
    public SkyModeEnum SkyMode { get; set; }
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}
