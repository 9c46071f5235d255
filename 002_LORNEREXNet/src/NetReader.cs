using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace LORNEREX.Net;

/// <summary>
/// Reads what <see cref="NetWriter"/> wrote. Running past the end throws
/// <see cref="FormatException"/>, the one exception the packet handlers catch, so a short or
/// malformed datagram is dropped rather than read as zeros.
/// </summary>
public ref struct NetReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _pos;

    public NetReader(ReadOnlySpan<byte> data) { _data = data; _pos = 0; }

    private ReadOnlySpan<byte> Take(int n)
    {
        if (n > _data.Length - _pos) throw new FormatException($"packet too short: need {n} bytes at {_pos} of {_data.Length}");
        var s = _data.Slice(_pos, n);
        _pos += n;
        return s;
    }

    public byte U8() => Take(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public bool Bool() => U8() != 0;
    public Vector3 Vec3() => new(F32(), F32(), F32());
    public string Str() => Encoding.UTF8.GetString(Take(U16()));
    /// <summary>Back to radians in [-π, π).</summary>
    public float Angle16() => (short)U16() * (MathF.PI / 32768f);
    public float UQ16(float scale) => U16() / scale;
}
