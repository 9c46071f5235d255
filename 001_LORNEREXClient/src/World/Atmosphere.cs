using Godot;

namespace LORNEREX.Client.World;

/// <summary>
/// Sun + environment. Two modes:
///  Realistic: the panorama used as the SKY (its own light + sky, looking up at it) and a
///             directional sun aligned with that panorama's sun.
///  Stylized:  a clean procedural sky, used when the world assets are missing or it is forced.
/// WorldView calls Apply(level) to set the per-quality shadow, fog and post-processing values.
/// </summary>
public partial class Atmosphere : Node3D
{
    public DirectionalLight3D Sun { get; private set; }
    public Environment        Env { get; private set; }
    public bool Realistic { get; private set; }

    /// <summary>The sun direction (from origin toward the sun).</summary>
    public Vector3 SunDirection { get; private set; } = new Vector3(0.5f, 0.45f, 0.3f);

    /// <summary>
    /// This is read only in _Ready, so changing it afterwards has no effect on an Atmosphere that
    /// already exists.
    /// </summary>
    public static bool ForceStylized { get; set; } = false;

    public override void _Ready()
    {
        // Realistic mode needs the world assets. Stylized mode is used when they are missing or
        // when ForceStylized is set.
        Realistic = WorldAssets.Available && !ForceStylized;
        Env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Sky,
            FogEnabled = true,
            FogMode = Godot.Environment.FogModeEnum.Exponential,
            SsrEnabled = false,
            SdfgiEnabled = false,
            AdjustmentEnabled = true
        };
        Sun = new DirectionalLight3D { Name = "Sun" };
        Sun.ShadowEnabled = true;
        Sun.ShadowBias = 0.1f;
        Sun.ShadowNormalBias = 2.2f;
        Sun.DirectionalShadowBlendSplits = false;
        // The panorama draws its own sun, so by default the light only shades the scene. Stylized
        // mode switches this to LightAndSky so the procedural sky draws the sun disk from this
        // light.
        Sun.SkyMode = DirectionalLight3D.SkyModeEnum.LightOnly;
        AddChild(Sun);

        // Both setups write to Sun and Env, so both must already exist before either runs.
        if (Realistic) SetupRealistic();
        else SetupStylized();
        // The WorldEnvironment is added last, after the setup has filled Env with the sky and fog
        // values.
        AddChild(new WorldEnvironment { Environment = Env, Name = "WorldEnvironment" });
    }

    private void SetupRealistic()
    {
        // The ! only quiets the null warning. This mode runs only when WorldAssets.Available is
        // true.
        var tex = WorldAssets.Tex("qwantani_late_afternoon_puresky", "sky")!;
        Env.Sky = new Sky
        {
            SkyMaterial = new PanoramaSkyMaterial { Panorama = tex, EnergyMultiplier = 1.0f, Filter = true },
            ProcessMode = Sky.ProcessModeEnum.Quality,
            RadianceSize = Sky.RadianceSizeEnum.Size256
        };
        Env.AmbientLightSkyContribution = 1.0f;   // sky IS the ambient light in this mode
        Env.AmbientLightEnergy = 1.0f;
        Env.TonemapMode = Godot.Environment.ToneMapper.Agx;
        Env.TonemapExposure = 1.0f;
        Env.TonemapAgxContrast = 1.15f;
        Env.TonemapAgxWhite = 12.0f;

        // Directional sun follows the panorama's own sun direction, raised to at least 22° altitude.
        var sun = WorldAssets.PanoramaSunDirection(tex);
        // Altitude is the angle above the horizon: asin of the unit vector's Y. Clamping keeps
        // Asin defined if Y drifts just past ±1 through rounding.
        float sunAltitude = Mathf.Asin(Mathf.Clamp(sun.Y, -1f, 1f));
        const float minSunAltitudeDegrees = 22f;
        float minSunAltitude = Mathf.DegToRad(minSunAltitudeDegrees);
        if (sunAltitude < minSunAltitude)
        {
            // Keep the panorama sun's compass heading and rebuild the vector at exactly 22°. For
            // example, a sun at 5° becomes cos(22°)≈0.927 along the ground heading plus
            // sin(22°)≈0.375 up.
            Vector3 groundSun = new(sun.X, 0f, sun.Z);
            groundSun = groundSun.Normalized() * Mathf.Cos(minSunAltitude) + Vector3.Up * Mathf.Sin(minSunAltitude);
            // If the panorama sun points straight down, X and Z are both zero, so the ground
            // heading has no length and cannot give a direction.
            sun = groundSun.Normalized();
        }
        SunDirection = sun;

        // Readability fog (re-balanced per quality by Apply): thin haze toward the horizon.
        Env.FogLightColor = new Color(0.78f, 0.80f, 0.84f);
        Env.FogDensity = 0.0006f;
        Env.FogAerialPerspective = 0.7f;
        Env.FogSkyAffect = 0f;              // let the panorama show through
        Env.FogSunScatter = 0.25f;
        Env.FogHeight = 4f;
        Env.FogHeightDensity = 0.003f;
        Env.AdjustmentSaturation = 1.12f;
        Env.AdjustmentContrast = 1.03f;
        // Contact/corner grounding: SSAO/SSIL back corners & contact.
        Env.SsaoRadius = 1.6f;
        Env.SsaoIntensity = 1.6f;
        Env.SsaoPower = 1.5f;
        Env.SsaoDetail = 0.6f;
        Env.SsaoLightAffect = 0.15f;
        Env.SsilRadius = 4.0f;
        Env.SsilIntensity = 0.8f;

        Sun.LightColor = new Color(1.0f, 0.86f, 0.7f); // warm golden hour
        Sun.LightEnergy = 2.2f;
        // The light faces along -sun, so its light travels away from the sun. With a near-vertical
        // sun, Up is almost parallel to the view direction and cannot serve as an up vector, so
        // Forward is used instead.
        Sun.LookAtFromPosition(Vector3.Zero, -sun,
            Mathf.Abs(sun.Y) > 0.99f ? Vector3.Forward : Vector3.Up);
    }

    private void SetupStylized()
    {
        var mat = new ProceduralSkyMaterial
        {
            SkyTopColor = new Color(0.42f, 0.58f, 0.76f),
            SkyHorizonColor = new Color(0.93f, 0.87f, 0.78f),
            GroundHorizonColor = new Color(0.84f, 0.83f, 0.80f),
            GroundBottomColor = new Color(0.50f, 0.56f, 0.60f),
            SunAngleMax = 22f, SkyCurve = 0.10f
        };
        Env.Sky = new Sky { SkyMaterial = mat, ProcessMode = Sky.ProcessModeEnum.Quality, RadianceSize = Sky.RadianceSizeEnum.Size128 };
        Env.AmbientLightSkyContribution = 0.55f;
        Env.AmbientLightColor = new Color(0.88f, 0.82f, 0.74f);
        Env.AmbientLightEnergy = 1.0f;
        Env.TonemapMode = Godot.Environment.ToneMapper.Filmic;
        Env.TonemapExposure = 1.05f;
        Env.TonemapWhite = 6.0f;
        Env.FogLightColor = new Color(0.84f, 0.83f, 0.80f);
        Env.FogDensity = 0.001f;
        Env.FogAerialPerspective = 0.5f;
        Env.FogSkyAffect = 0.25f;
        Env.FogSunScatter = 0.12f;
        Env.FogHeight = 6f;
        Env.FogHeightDensity = 0.004f;
        Env.AdjustmentSaturation = 1.08f;

        // The sun lights the scene and also drives the procedural sky's sun disk.
        Sun.SkyMode = DirectionalLight3D.SkyModeEnum.LightAndSky;
        Sun.LightColor = new Color(1.0f, 0.86f, 0.68f);
        Sun.LightEnergy = 1.2f;
        Sun.RotationDegrees = new Vector3(-26f, -115f, 0f);

        // SunDirection comes from the rotation just set, not from a constant. A light shines along
        // its -Z axis, so +Z points back toward the sun, as in realistic mode.
        SunDirection = Sun.GlobalTransform.Basis.Z;
    }

    /// <summary>Set shadow, fog and post-processing values for a quality level. Screen-space and
    /// volumetric effects are only enabled in realistic mode.</summary>
    public void Apply(WorldView.QualityLevel q)
    {
        // Stylized mode never turns on SSAO, SSIL or volumetric fog. On Low it also turns off the
        // sun's shadows.
        switch (q)
        {
            case WorldView.QualityLevel.Low:
                Sun.ShadowEnabled = Realistic;
                Sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Orthogonal;
                Sun.DirectionalShadowMaxDistance = 45f;
                // These RenderingServer calls change the directional shadow settings for the whole
                // project, not just this light. The last Apply call decides them.
                RenderingServer.DirectionalShadowAtlasSetSize(1024, true);
                RenderingServer.DirectionalSoftShadowFilterSetQuality(RenderingServer.ShadowQuality.Hard);
                // Stylized mode gets denser fog at every level. Realistic mode stays thinner so
                // the panorama is not washed out.
                Env.FogDensity = Realistic ? 0.0009f : 0.0016f;
                Env.GlowEnabled = false;
                Env.SsaoEnabled = Env.SsilEnabled = Env.VolumetricFogEnabled = false;
                break;
            case WorldView.QualityLevel.Medium:
                Sun.ShadowEnabled = true;
                Sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits;
                Sun.DirectionalShadowMaxDistance = 90f;
                // The split values are fractions of DirectionalShadowMaxDistance. For example,
                // 0.25 × 90 means the first split ends at 22.5 units.
                Sun.DirectionalShadowSplit1 = 0.25f;
                RenderingServer.DirectionalShadowAtlasSetSize(2048, true);
                RenderingServer.DirectionalSoftShadowFilterSetQuality(RenderingServer.ShadowQuality.SoftLow);
                Env.FogDensity = Realistic ? 0.00045f : 0.001f;
                Env.GlowEnabled = false;
                Env.SsaoEnabled = Realistic;
                Env.SsilEnabled = Realistic;
                Env.VolumetricFogEnabled = false;
                break;
            case WorldView.QualityLevel.High:
                Sun.ShadowEnabled = true;
                Sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits;
                Sun.DirectionalShadowMaxDistance = 150f;
                // With a range of 150, the splits end at 12, 33 and 75 units, with the last
                // cascade running to 150.
                Sun.DirectionalShadowSplit1 = 0.08f;
                Sun.DirectionalShadowSplit2 = 0.22f;
                Sun.DirectionalShadowSplit3 = 0.5f;
                RenderingServer.DirectionalShadowAtlasSetSize(4096, true);
                RenderingServer.DirectionalSoftShadowFilterSetQuality(RenderingServer.ShadowQuality.SoftMedium);
                Env.FogDensity = Realistic ? 0.0005f : 0.0008f;
                Env.GlowEnabled = true;
                Env.GlowIntensity = 0.30f;
                Env.GlowBloom = 0.03f;
                // The volumetric fog values below are set at every High call, even when the fog
                // itself is turned off.
                Env.SsaoEnabled = Realistic; Env.SsilEnabled = Realistic; Env.VolumetricFogEnabled = Realistic;
                Env.VolumetricFogDensity = 0.004f;
                Env.VolumetricFogAlbedo = new Color(0.9f, 0.9f, 0.92f);
                Env.VolumetricFogAnisotropy = 0.6f;
                Env.VolumetricFogLength = 96f;
                Env.VolumetricFogSkyAffect = 0.0f;
                Env.VolumetricFogTemporalReprojectionEnabled = true;
                break;
        }
    }
}
