using Godot;

namespace LORNEREX.Client;

/// <summary>Boundary converters: the sim (no Godot) uses System.Numerics vectors; Godot uses its own
/// Vector2/Vector3. Convert at the edge only.</summary>
public static class Conv
{
    /// <summary>
    /// Conversions copy X, Y and Z unchanged; both sides use the same axis convention, so no swap
    /// or scale is applied.
    /// </summary>
    public static Vector3 ToGodot(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    public static System.Numerics.Vector3 ToSim(this Vector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// There is no Vector2 ToSim; only the sim-to-engine direction exists for 2D.
    /// </summary>
    public static Vector2 ToGodot(this System.Numerics.Vector2 v) => new(v.X, v.Y);
}
