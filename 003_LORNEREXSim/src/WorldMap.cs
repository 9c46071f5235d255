/*
 * An oriented box turned only around Y, plus a record for a placed tree or bamboo stem; world
 * generation fills both, adding boxes through its Builder and trees through its tree scatter.
 */
using System.Numerics;

namespace LORNEREX.Sim;

public readonly struct Box
{
    public readonly Vector3 Center;
    public readonly Vector3 Half;   // half-extents
    public readonly float Yaw;      // rotation around world Y
    public readonly BoxKind Kind;
    /// <summary>
    /// Cos and Sin are cached once in the constructor, so the per-point transforms below need no
    /// trig.
    /// </summary>
    public readonly float Cos, Sin;

    public Box(Vector3 center, Vector3 half, float yaw, BoxKind kind)
    {
        Center = center; Half = half; Yaw = yaw; Kind = kind;
        Cos = MathF.Cos(yaw); Sin = MathF.Sin(yaw);
    }
    public float MinY => Center.Y - Half.Y;
    public float MaxY => Center.Y + Half.Y;
    /// <summary>Transform a world-space point into this box's local frame (axis-aligned box frame).</summary>
    public Vector3 ToLocal(Vector3 w)
    {
        var d = w - Center;
        // Y passes through unchanged because yaw turns only around Y; ToWorldDir applies the
        // transposed rotation and so undoes this for directions.
        return new Vector3(d.X * Cos - d.Z * Sin, d.Y, d.X * Sin + d.Z * Cos);
    }
    public Vector3 ToWorldDir(Vector3 l) => new(l.X * Cos + l.Z * Sin, l.Y, -l.X * Sin + l.Z * Cos);
    public Vector2 AabbHalfXZ
    {
        get
        {
            // Example: Half (2, _, 1) at yaw π/2 gives Cos 0, Sin 1, so rx = 1 and rz = 2, and the
            // extents swap.
            float rx = MathF.Abs(Half.X * Cos) + MathF.Abs(Half.Z * Sin);
            float rz = MathF.Abs(Half.X * Sin) + MathF.Abs(Half.Z * Cos);
            return new Vector2(rx, rz);
        }
    }
}

/// <summary>A tree or bamboo stem placed by world generation.</summary>
public readonly struct Tree
{
    public readonly Vector3 Pos;   // base position
    public readonly float Radius;
    public readonly float Height;
    /// <summary>
    /// WorldGen stores a TreeKinds value here.
    /// </summary>
    public readonly byte Kind;
    public readonly float Yaw;

    public Tree(Vector3 pos, float radius, float height, byte kind, float yaw)
    { Pos = pos; Radius = radius; Height = height; Kind = kind; Yaw = yaw; }
}
