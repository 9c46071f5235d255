using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>
/// Shared math for the simulation, the net layer and the client. Yaw follows Godot: yaw 0 faces −Z,
/// and a positive yaw turns toward −X (counter-clockwise seen from above).
/// </summary>
public static class SimMath
{
    public const float Deg2Rad = MathF.PI / 180f;

    public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    public static float SmoothStep(float e0, float e1, float x)
    {
        float t = Clamp01((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>Wraps an angle into [−π, π).</summary>
    public static float WrapAngle(float a)
    {
        a = (a + MathF.PI) % MathF.Tau;
        return (a < 0 ? a + MathF.Tau : a) - MathF.PI;
    }

    /// <summary>The signed shortest turn from b to a.</summary>
    public static float AngleDiff(float a, float b) => WrapAngle(a - b);
    public static float LerpAngle(float a, float b, float t) => WrapAngle(a + AngleDiff(b, a) * t);

    public static float MoveTowardsAngle(float cur, float target, float maxDelta)
    {
        float d = AngleDiff(target, cur);
        return MathF.Abs(d) <= maxDelta ? WrapAngle(target) : WrapAngle(cur + MathF.Sign(d) * maxDelta);
    }

    public static Vector2 MoveTowards(Vector2 cur, Vector2 target, float maxDelta)
    {
        var d = target - cur;
        float len = d.Length();
        return len <= maxDelta || len == 0f ? target : cur + d / len * maxDelta;
    }

    public static Vector3 Forward(float yaw) => new(-MathF.Sin(yaw), 0, -MathF.Cos(yaw));
    public static Vector3 Right(float yaw) => new(MathF.Cos(yaw), 0, -MathF.Sin(yaw));

    /// <summary>The view direction for a yaw and a pitch (positive pitch looks up).</summary>
    public static Vector3 LookDir(float yaw, float pitch)
    {
        float c = MathF.Cos(pitch);
        return new(-MathF.Sin(yaw) * c, MathF.Sin(pitch), -MathF.Cos(yaw) * c);
    }

    public static float YawOf(Vector3 dir) => MathF.Atan2(-dir.X, -dir.Z);

    /// <summary>Rotates a local offset (−Z forward, +X right) by a yaw; the same rotation as Box.ToWorldDir.</summary>
    public static Vector3 LocalToWorld(Vector3 local, float yaw)
    {
        float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
        return new(local.X * c + local.Z * s, local.Y, -local.X * s + local.Z * c);
    }

    public static float HorizontalDistanceSq(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }
    public static float HorizontalDistance(Vector3 a, Vector3 b) => MathF.Sqrt(HorizontalDistanceSq(a, b));

    /// <summary>A deterministic value in [0, 1) for an integer lattice point and a seed; the world's layout rests on it.</summary>
    public static float Hash01(int x, int z, int seed)
    {
        uint h = (uint)x * 0x8DA6B343u ^ (uint)z * 0xD8163841u ^ (uint)seed * 0xCB1AB31Fu;
        h ^= h >> 16; h *= 0x7FEB352Du;
        h ^= h >> 15; h *= 0x846CA68Bu;
        h ^= h >> 16;
        return (h >> 8) / (float)(1 << 24);
    }
}
