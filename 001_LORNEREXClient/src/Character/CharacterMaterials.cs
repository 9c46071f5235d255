using Godot;

namespace LORNEREX.Client.Character;

/// <summary>
/// Shared character/pickup materials, loaded once from <c>res://shaders/character/*.gdshader</c>.
/// </summary>
internal static class CharacterMaterials
{
    /// <summary>Self = cobalt, same squad = teal — two blues with clearly different hue + saturation.</summary>
    public static readonly Color SelfColor = new Color(0.10f, 0.30f, 0.85f, 1f);
    public static readonly Color SquadColor = new Color(0.08f, 0.50f, 0.78f, 1f);

    /// <summary>
    /// Enemy squads use red/magenta/crimson hues with varied brightness, so they never mix with the blues
    /// of self and squad. Neighbouring squad indices alternate sides of red for a bigger difference.
    /// </summary>
    public static Color EnemyColor(int squadId)
    {
        // Both tables must stay the same length, since one index reads both; ids eight apart share
        // a colour.
        float[] hue = { 0.00f, 0.975f, 0.025f, 0.955f, 0.045f, 0.99f, 0.012f, 0.94f };
        float[] light = { 0.78f, 0.5f, 0.9f, 0.62f, 0.85f, 0.38f, 0.66f, 0.8f };
        // Double modulo keeps the index in 0..7 for negative ids too: squadId -3 gives -3 % 8 =
        // -3, then (-3 + 8) % 8 = 5.
        int i = ((squadId % hue.Length) + hue.Length) % hue.Length;
        // Saturation is fixed, so squads differ only by hue and brightness.
        return Color.FromHsv(hue[i], 0.88f, light[i], 1f);
    }

    /// <summary>Team color for relation <paramref name="r"/> and squad <paramref name="squadId"/>.</summary>
    public static Color TeamColor(Relation r, int squadId) => r switch
    {
        Relation.Self => SelfColor,
        Relation.Squad => SquadColor,
        _ => EnemyColor(squadId),
    };

    /// <summary>
    /// Static caches are not locked; first access is meant to happen on the main thread.
    /// </summary>
    private static ShaderMaterial? _body, _weapon, _trail, _pickup, _ring;
    private static StandardMaterial3D? _particle, _particleMix;

    /// <summary>
    /// Lazy ??= loads each material on first use and reuses that one instance, so changing a shader
    /// parameter on it affects every user.
    /// </summary>
    public static ShaderMaterial Body => _body ??= Load("body");
    public static ShaderMaterial Weapon => _weapon ??= Load("weapon");
    public static ShaderMaterial Trail => _trail ??= Load("trail");
    public static ShaderMaterial Pickup => _pickup ??= Load("pickup");
    public static ShaderMaterial Ring => _ring ??= Load("ring");

    /// <summary>Additive, unshaded, soft-dot sprite particles.</summary>
    public static StandardMaterial3D Particle => _particle ??= MakeParticle(BaseMaterial3D.BlendModeEnum.Add);

    /// <summary>Alpha-blended variant of <see cref="Particle"/>.</summary>
    public static StandardMaterial3D ParticleMix => _particleMix ??= MakeParticle(BaseMaterial3D.BlendModeEnum.Mix);

    private static StandardMaterial3D MakeParticle(BaseMaterial3D.BlendModeEnum blend)
    {
        return new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = blend,
            AlbedoTexture = new GradientTexture2D
            {
                Width = 64,
                Height = 64,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(0.5f, 0f),
                Gradient = new Gradient
                {
                    // a soft radial disc sprite fading out towards the edge
                    Colors = new[] { new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.6f), new Color(1, 1, 1, 0) },
                    Offsets = new[] { 0f, 0.35f, 1f },
                },
            },
        };
    }

    private static ShaderMaterial Load(string name) => new()
    {
        Shader = GD.Load<Shader>("res://shaders/character/" + name + ".gdshader"),
    };
}
