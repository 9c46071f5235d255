using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace LORNEREX.Net;

/// <summary>
/// Little-endian writer for the wire format that <see cref="NetReader"/> reads. One instance is
/// reused per packet through <see cref="Reset"/>; the buffer grows when a packet outgrows it.
/// </summary>
public sealed class NetWriter
{
    private byte[] _buf;
    private int _len;

    public NetWriter(int capacity) => _buf = new byte[capacity];

    public int Length => _len;
    public ReadOnlySpan<byte> Span => _buf.AsSpan(0, _len);
    public byte[] ToArray() => Span.ToArray();
    public void Reset() => _len = 0;

    private Span<byte> Take(int n)
    {
        if (_len + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
        var s = _buf.AsSpan(_len, n);
        _len += n;
        return s;
    }

    public void U8(byte v) => Take(1)[0] = v;
    public void U16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
    public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
    public void I16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), v);
    public void I32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
    public void F32(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void Vec3(Vector3 v) { F32(v.X); F32(v.Y); F32(v.Z); }

    /// <summary>UTF-8 bytes behind a 16-bit byte count.</summary>
    public void Str(string s)
    {
        int n = Encoding.UTF8.GetByteCount(s);
        U16((ushort)n);
        Encoding.UTF8.GetBytes(s, Take(n));
    }

    /// <summary>An angle in 1/65536 turns; the low 16 bits wrap it, so any finite radian value fits.</summary>
    public void Angle16(float rad) => U16((ushort)((int)MathF.Round(rad * (32768f / MathF.PI)) & 0xFFFF));

    /// <summary>
    /// Unsigned fixed point in steps of 1/scale that saturates at 65535 steps instead of
    /// wrapping, since values such as ActionTime keep growing while idle.
    /// </summary>
    public void UQ16(float v, float scale) => U16((ushort)Math.Clamp(MathF.Round(v * scale), 0, 65535));

    public void PatchU8(int at, byte v) => _buf[at] = v;
    public void PatchU16(int at, ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(at, 2), v);
}
