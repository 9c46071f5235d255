// A stand-in for the Godot engine's C# API (math types); it renders nothing. The math is real because the client computes with it.
using System.Globalization;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float MoveToward(float from, float to, float delta) => MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float SmoothStep(float from, float to, float weight)
    {
        if (MathF.Abs(from - to) < 1e-6f) return from;
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3f - 2f * x);
    }
    public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;
    public static float Sqrt(float s) => MathF.Sqrt(s);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);

    public readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
    public readonly Vector3 Normalized()
    {
        float l = LengthSquared();
        if (l == 0) return this;
        l = MathF.Sqrt(l);
        return new(X / l, Y / l, Z / l);
    }

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => vec * scale;
    public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, {Z.ToString(CultureInfo.InvariantCulture)})";
}

/// <summary>A 3x3 matrix kept as rows, like Godot's; X, Y and Z are its columns.</summary>
public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new(column0.X, column1.X, column2.X);
        Row1 = new(column0.Y, column1.Y, column2.Y);
        Row2 = new(column0.Z, column1.Z, column2.Z);
    }

    public Basis(Vector3 axis, float angle)
    {
        axis = axis.Normalized();
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
        Row0 = new(t * axis.X * axis.X + c, t * axis.X * axis.Y - s * axis.Z, t * axis.X * axis.Z + s * axis.Y);
        Row1 = new(t * axis.X * axis.Y + s * axis.Z, t * axis.Y * axis.Y + c, t * axis.Y * axis.Z - s * axis.X);
        Row2 = new(t * axis.X * axis.Z - s * axis.Y, t * axis.Y * axis.Z + s * axis.X, t * axis.Z * axis.Z + c);
    }

    public Basis(Quaternion q)
    {
        float s = 2f / (q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
        float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
        float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        Row0 = new(1f - (yy + zz), xy - wz, xz + wy);
        Row1 = new(xy + wz, 1f - (xx + zz), yz - wx);
        Row2 = new(xz - wy, yz + wx, 1f - (xx + yy));
    }

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    public static Basis FromScale(Vector3 scale) => new(new Vector3(scale.X, 0, 0), new Vector3(0, scale.Y, 0), new Vector3(0, 0, scale.Z));

    public Vector3 X
    {
        readonly get => new(Row0.X, Row1.X, Row2.X);
        set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; }
    }

    public Vector3 Y
    {
        readonly get => new(Row0.Y, Row1.Y, Row2.Y);
        set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; }
    }

    public Vector3 Z
    {
        readonly get => new(Row0.Z, Row1.Z, Row2.Z);
        set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; }
    }

    public readonly Basis Scaled(Vector3 scale)
    {
        Basis b = this;
        b.Row0 *= scale.X;
        b.Row1 *= scale.Y;
        b.Row2 *= scale.Z;
        return b;
    }

    internal readonly Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());

    internal readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    internal readonly float Determinant() =>
        Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z) - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z) + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);

    internal readonly Basis Inverse()
    {
        float co0 = Row1.Y * Row2.Z - Row1.Z * Row2.Y, co1 = Row1.Z * Row2.X - Row1.X * Row2.Z, co2 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * co0 + Row0.Y * co1 + Row0.Z * co2;
        float s = det == 0 ? 0 : 1f / det;
        Basis b;
        b.Row0 = new(co0 * s, (Row0.Z * Row2.Y - Row0.Y * Row2.Z) * s, (Row0.Y * Row1.Z - Row0.Z * Row1.Y) * s);
        b.Row1 = new(co1 * s, (Row0.X * Row2.Z - Row0.Z * Row2.X) * s, (Row0.Z * Row1.X - Row0.X * Row1.Z) * s);
        b.Row2 = new(co2 * s, (Row0.Y * Row2.X - Row0.X * Row2.Y) * s, (Row0.X * Row1.Y - Row0.Y * Row1.X) * s);
        return b;
    }

    /// <summary>Euler angles in Godot's default YXZ order.</summary>
    internal readonly Vector3 GetEuler()
    {
        Basis m = Orthonormalized();
        float m12 = m.Row1.Z;
        if (m12 < 1 - 1e-6f)
        {
            if (m12 > -(1 - 1e-6f))
                return new(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
            return new(MathF.PI * 0.5f, MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
        }
        return new(-MathF.PI * 0.5f, -MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
    }

    internal static Basis FromEuler(Vector3 e) =>
        new Basis(new Vector3(0, 1, 0), e.Y) * new Basis(new Vector3(1, 0, 0), e.X) * new Basis(new Vector3(0, 0, 1), e.Z);

    internal static Basis LookingAt(Vector3 target, Vector3 up, bool useModelFront)
    {
        // A zero target, or one parallel to up, gives zero columns here, because Normalized
        // returns a zero vector unchanged and the cross product of parallel vectors is zero;
        // Godot's debug builds reject such input with an error instead.
        Vector3 column2 = -target.Normalized();
        if (useModelFront) column2 = -column2;
        Vector3 column0 = up.Cross(column2).Normalized();
        Vector3 column1 = column2.Cross(column0);
        return new Basis(column0, column1, column2);
    }

    public static Vector3 operator *(Basis basis, Vector3 vector) => new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    public static Basis operator *(Basis left, Basis right)
    {
        Vector3 c0 = right.X, c1 = right.Y, c2 = right.Z;
        return new Basis(left * c0, left * c1, left * c2);
    }

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly bool Equals(object? obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    public Quaternion(Vector3 axis, float angle)
    {
        axis = axis.Normalized();
        float s = MathF.Sin(angle * 0.5f);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
    }

    public static Quaternion Identity => new(0, 0, 0, 1);

    public readonly Quaternion Normalized()
    {
        float l = MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);
        return l == 0 ? this : new(X / l, Y / l, Z / l, W / l);
    }

    public static Quaternion operator *(Quaternion left, Quaternion right) => new(
        left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
        left.W * right.Y + left.Y * right.W + left.Z * right.X - left.X * right.Z,
        left.W * right.Z + left.Z * right.W + left.X * right.Y - left.Y * right.X,
        left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);

    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
}

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left.Basis * right.Origin + left.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);

    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public readonly bool IsEqualApprox(Color other) =>
        MathF.Abs(R - other.R) < 1e-6f && MathF.Abs(G - other.G) < 1e-6f && MathF.Abs(B - other.B) < 1e-6f && MathF.Abs(A - other.A) < 1e-6f;

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        if (saturation == 0) return new Color(value, value, value, alpha);
        hue *= 6f;
        hue %= 6f;
        int i = (int)hue;
        float f = hue - i;
        float p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
}

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position;
    public Vector3 Size;

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Aabb a && Equals(a);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) { Position = new(x, y); Size = new(width, height); }

    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + by * 2, Size.Y + by * 2);

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public class RandomNumberGenerator : RefCounted
{
    private ulong _seed = (ulong)System.Random.Shared.NextInt64();
    private System.Random _random;

    public RandomNumberGenerator() => _random = new System.Random((int)(_seed ^ (_seed >> 32)));

    public ulong Seed
    {
        get => _seed;
        // A seed makes the sequence repeatable, but only through System.Random seeded with the
        // 64-bit value folded to 32 bits. The numbers therefore differ from Godot's, which come
        // from a PCG32 generator.
        set { _seed = value; _random = new System.Random((int)(value ^ (value >> 32))); }
    }

    public float Randf() => (float)_random.NextDouble();
    public float RandfRange(float from, float to) => from + (to - from) * Randf();
    public int RandiRange(int from, int to) => _random.Next(from, to + 1);
}
