/*
 * A mutable event record; ToString prints Tick, Kind, A, B, Value to one decimal and Extra, but
 * leaves out Pos.
 */
using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>A match event.</summary>
public struct GameEvent
{
    public EventKind Kind;
    public uint Tick;
    public int A;
    public int B;
    public float Value;
    public byte Extra;
    public Vector3 Pos;
    public override readonly string ToString() => $"{Tick} {Kind} a={A} b={B} v={Value:F1} x={Extra}";
}
