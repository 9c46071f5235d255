// A stand-in for the Godot engine's C# API (materials and shaders); it renders nothing.
#nullable disable
namespace Godot;

public class Material : Resource
{
}

public class BaseMaterial3D : Material
{
    public enum BillboardModeEnum { Disabled = 0, Particles = 3 }
    public enum BlendModeEnum { Mix = 0, Add = 1 }
    public enum CullModeEnum { Back = 0, Disabled = 2 }
    public enum ShadingModeEnum { Unshaded = 0, PerPixel = 1 }
    public enum TransparencyEnum { Disabled = 0, Alpha = 1 }

    public Color AlbedoColor { get; set; } = new(1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public bool BillboardKeepScale { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public float Roughness { get; set; } = 1f;
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
    public bool VertexColorIsSrgb { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public class StandardMaterial3D : BaseMaterial3D
{
}

public class Shader : Resource
{
    public string Code { get; set; } = "";
}

/// <summary>Parameters are accepted and dropped: nothing reads them back.</summary>
public class ShaderMaterial : Material
{
    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) { }
}

public class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Point = 0, Box = 3 }

    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
    public bool TurbulenceEnabled { get; set; }
}

public class ProceduralSkyMaterial : Material
{
    /// <summary>
    /// Every property here starts at zero, so each color is transparent black, unlike Godot, whose
    /// procedural sky starts with non-zero colors, curve and sun angle.
    /// </summary>
    public Color SkyTopColor { get; set; }
    public Color SkyHorizonColor { get; set; }
    public float SkyCurve { get; set; }
    public Color GroundBottomColor { get; set; }
    public Color GroundHorizonColor { get; set; }
    public float SunAngleMax { get; set; }
}

public class PanoramaSkyMaterial : Material
{
    public Texture2D Panorama { get; set; }
    public bool Filter { get; set; } = true;
    public float EnergyMultiplier { get; set; } = 1f;
}
