// A stand-in for the Godot engine's C# API (Environment, Sky); it renders nothing.
#nullable disable
namespace Godot;

/// <summary>Holds the look settings it is given; nothing is drawn with them.</summary>
public class Environment : Resource
{
    /// <summary>
    /// These enums hold only some of Godot's members, though the values kept match Godot's
    /// numbering.
    /// </summary>
    public enum AmbientSource { Sky = 3 }
    public enum BGMode { Sky = 2 }
    public enum FogModeEnum { Exponential = 0 }
    public enum ReflectionSource { Sky = 2 }
    public enum ToneMapper { Linear = 0, Filmic = 2, Agx = 4 }

    public BGMode BackgroundMode { get; set; }
    public Sky Sky { get; set; }

    public AmbientSource AmbientLightSource { get; set; }
    /// <summary>
    /// Godot gives AmbientLightColor opaque black and FogLightColor a gray-blue default; here both
    /// start as the all-zero Color.
    /// </summary>
    public Color AmbientLightColor { get; set; }
    public float AmbientLightEnergy { get; set; } = 1f;
    public float AmbientLightSkyContribution { get; set; } = 1f;
    public ReflectionSource ReflectedLightSource { get; set; }

    public ToneMapper TonemapMode { get; set; }
    public float TonemapExposure { get; set; } = 1f;
    public float TonemapWhite { get; set; } = 1f;
    // Godot 4.6 AgX controls, newer than the GodotSharp on NuGet; the client sets them.
    public float TonemapAgxContrast { get; set; } = 1f;
    public float TonemapAgxWhite { get; set; } = 16.29f;

    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentContrast { get; set; } = 1f;
    public float AdjustmentSaturation { get; set; } = 1f;

    public bool FogEnabled { get; set; }
    public FogModeEnum FogMode { get; set; }
    public Color FogLightColor { get; set; }
    public float FogDensity { get; set; } = .01f;
    public float FogAerialPerspective { get; set; }
    public float FogHeight { get; set; }
    public float FogHeightDensity { get; set; }
    public float FogSkyAffect { get; set; } = 1f;
    public float FogSunScatter { get; set; }

    public bool GlowEnabled { get; set; }
    public float GlowBloom { get; set; }
    public float GlowIntensity { get; set; } = .8f;

    public bool SdfgiEnabled { get; set; }
    public bool SsrEnabled { get; set; }
    public bool SsaoEnabled { get; set; }
    public float SsaoDetail { get; set; } = .5f;
    public float SsaoIntensity { get; set; } = 2f;
    public float SsaoLightAffect { get; set; }
    public float SsaoPower { get; set; } = 1.5f;
    public float SsaoRadius { get; set; } = 1f;
    public bool SsilEnabled { get; set; }
    public float SsilIntensity { get; set; } = 1f;
    public float SsilRadius { get; set; } = 5f;

    public bool VolumetricFogEnabled { get; set; }
    public Color VolumetricFogAlbedo { get; set; } = new(1, 1, 1);
    public float VolumetricFogAnisotropy { get; set; } = .2f;
    public float VolumetricFogDensity { get; set; } = .05f;
    public float VolumetricFogLength { get; set; } = 64f;
    public float VolumetricFogSkyAffect { get; set; } = 1f;
    public bool VolumetricFogTemporalReprojectionEnabled { get; set; } = true;
}

public class Sky : Resource
{
    public enum ProcessModeEnum { Automatic = 0, Quality = 1 }
    public enum RadianceSizeEnum { Size128 = 2, Size256 = 3 }

    public ProcessModeEnum ProcessMode { get; set; }
    public RadianceSizeEnum RadianceSize { get; set; } = RadianceSizeEnum.Size256;
    public Material SkyMaterial { get; set; }
}
