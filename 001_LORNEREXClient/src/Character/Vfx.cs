using System.Collections.Generic;
using Godot;
using LORNEREX.Sim;

namespace LORNEREX.Client.Character;

// Read-only, capped one-shot burst particles for combat and movement events. Never touches sim state.
// Gradients are cached per key so there's no per-spawn garbage.
public static class Vfx
{
    private static readonly Dictionary<string, Gradient> _ramps = new();
    private static int _active;
    public const int MaxActive = 48;

    private static QuadMesh? _quad;
    private static QuadMesh Quad => _quad ??= new QuadMesh { Size = Vector2.One };

    public static int Active => _active;

    // Spawns each gameplay burst once at the given point so the particle shaders compile
    // before the first real hit.
    public static void Prewarm(Node parent, Vector3 at)
    {
        // Prewarm uses 8 of the 48 slots, because three of these bursts come in pairs. Hit is
        // spawned twice, once for each look.
        Spawn(parent, EventKind.Hit, at, Vector3.Up, struckLocal: true);
        foreach (var k in new EventKind[] { EventKind.Hit, EventKind.Parry, EventKind.Glance, EventKind.Downed })
            Spawn(parent, k, at, Vector3.Up);
    }

    /// <summary>
    /// <paramref name="struckLocal"/> picks the Hit look: blood when the local player is the one
    /// struck, sparks for every other hit.
    /// </summary>
    public static void Spawn(Node parent, EventKind kind, Vector3 pos, Vector3 normal, bool struckLocal = false)
    {
        if (parent == null || !parent.IsInsideTree()) return;
        // Guards Normalized() against a zero vector.
        if (normal.LengthSquared() < 1e-6f) normal = Vector3.Up;
        normal = normal.Normalized();

        switch (kind)
        {
            case EventKind.Hit when struckLocal: // struck player — blood : toward the player, out of the wound
                Burst(parent, pos, normal, 16, 0.45f, 40f, 1.5f, 3.8f, 9f, 0.04f, 0.09f,
                      Ramp("blood", new(0.75f, 0.05f, 0.04f, 1f), new(0.35f, 0, 0, 1)), mix: true);
                break;
            case EventKind.Hit: // struck the enemy — orange/red sparks plus a white flash
                Burst(parent, pos, normal, 26, 0.30f, 80f, 3.0f, 6.5f, 6f, 0.025f, 0.055f,
                      Ramp("spark", new(1, 1, 0.85f, 1), new(1f, 0.55f, 0.1f, 1)));
                Burst(parent, pos, normal, 1, 0.09f, 0f, 0f, 0f, 0f, 0.5f, 0.5f,
                      Ramp("flash", new(1, 1, 1, 1), new(0.7f, 0.85f, 1f, 1)), alphaStart: 1f);
                break;
            case EventKind.Parry: // shield ate the hit (either side) : big hot flash + radial spark ring
                Burst(parent, pos, normal, 44, 0.45f, 100f, 3.0f, 7.5f, 7f, 0.03f, 0.07f,
                      Ramp("spark", new(1, 1, 0.85f, 1), new(1f, 0.55f, 0.1f, 1)));
                Burst(parent, pos, normal, 1, 0.14f, 0f, 0f, 0f, 0f, 0.8f, 0.8f,
                      Ramp("bflash", new(1f, 0.75f, 0.3f, 1), new(1f, 0.3f, 0.1f, 0)), alphaStart: 1f);
                break;
            case EventKind.Glance: // grazed shield : light spark + grey dust
                Burst(parent, pos, normal, 14, 0.35f, 70f, 1.5f, 4.0f, 8f, 0.025f, 0.05f,
                      Ramp("glance", new(1, 0.85f, 0.5f, 1), new(0.5f, 0.5f, 0.5f, 1)));
                // A negative gravity argument makes the dust drift upward, e.g. -0.5 gives (0,
                // +0.5, 0).
                Burst(parent, pos, normal, 6, 0.60f, 60f, 0.3f, 0.8f, -0.5f, 0.12f, 0.22f,
                      Ramp("dust", new(0.6f, 0.55f, 0.48f, 1), new(0.5f, 0.45f, 0.4f, 1)), alphaStart: 0.35f, mix: true);
                break;
            case EventKind.Downed: // a player collapses : dust kicked up at the feet
                Burst(parent, pos + new Vector3(0, 0.15f, 0), Vector3.Up, 16, 0.9f, 80f, 0.4f, 1.4f, -0.2f, 0.2f, 0.4f,
                      Ramp("dust", new(0.6f, 0.55f, 0.48f, 1), new(0.5f, 0.45f, 0.4f, 1)), alphaStart: 0.35f, mix: true);
                break;
        }
    }

    private static Gradient Ramp(string key, Color a, Color b)
    {
        // The first colours stored under a key win. A later call with the same key but other
        // colours still gets the cached ramp.
        if (_ramps.TryGetValue(key, out var g)) return g;
        g = new Gradient();
        g.SetColor(0, a);
        // The end colour always gets alpha 0, whatever alpha b carries.
        g.SetColor(1, new Color(b, 0f)); // fade to transparent
        _ramps[key] = g;
        return g;
    }

    private static void Burst(Node parent, Vector3 pos, Vector3 dir, int amount, float life, float spreadDeg,
        float vMin, float vMax, float gravity, float sMin, float sMax, Gradient ramp,
        float alphaStart = 1f, bool mix = false)
    {
        // The cap counts bursts, not particles. Two-burst events take two slots, so the second
        // burst can be dropped when the first takes the last slot.
        if (_active >= MaxActive) return;

        var p = new CpuParticles3D
        {
            OneShot = true,
            Emitting = false,
            Amount = System.Math.Max(1, amount),
            Lifetime = life,
            Explosiveness = 1f,
            LocalCoords = false,
            Mesh = Quad,
            MaterialOverride = mix ? CharacterMaterials.ParticleMix : CharacterMaterials.Particle,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Direction = dir,
            Spread = spreadDeg,
            InitialVelocityMin = vMin,
            InitialVelocityMax = vMax,
            Gravity = new Vector3(0, -gravity, 0),
            DampingMin = 0.5f,
            DampingMax = 1.5f,
            ScaleAmountMin = sMin,
            ScaleAmountMax = sMax,
            ColorRamp = ramp,
            Color = new Color(1, 1, 1, alphaStart),
        };
        parent.AddChild(p, forceReadableName: false, @internal: Node.InternalMode.Disabled);
        p.GlobalPosition = pos;
        // Emitting starts false and is switched on only after the node is in the tree and placed.
        // Otherwise the first particles would spawn at the origin.
        p.Emitting = true;
        _active++;

        var tree = p.GetTree();
        // The timer outlives the particle lifetime by 0.15 s so the last particles finish fading
        // before the node is freed. processAlways lets it tick while the tree is paused, so slots
        // are still released during a pause.
        var timer = tree.CreateTimer(life + 0.15f, processAlways: true);
        timer.Timeout += () =>
        {
            // Decrement even if the node is already gone, or the slot would never be returned and
            // MaxActive would eventually block all bursts.
            _active--;
            if (GodotObject.IsInstanceValid(p)) p.QueueFree();
        };
    }
}
