/*
 * Deterministic xorshift64* generator with float, integer range, chance and disc-sampling helpers
 * built on NextU64. Being a struct, a copy holds its own state and repeats the same sequence from
 * that point.
 */
using System;
using System.Numerics;

namespace LORNEREX.Sim;

/// <summary>Seeded deterministic RNG (xorshift64*).</summary>
public struct SimRng {
	ulong _s;
	/// <summary>
	/// The seed is cast via uint so negative seeds map to distinct states. A zero state is replaced
	/// by 1, because xorshift would stay at zero forever.
	/// </summary>
	public SimRng(int seed) { _s = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL + 0x1234567UL; if (_s == 0) _s = 1; }
	public ulong NextU64() {
		_s ^= _s >> 12;
		_s ^= _s << 25;
		_s ^= _s >> 27;
		return _s * 0x2545F4914F6CDD1DUL;
	}

	/// <summary>
	/// The top 24 bits divided by 2^24 give a value in [0, 1) that a float holds exactly.
	/// </summary>
	public float NextFloat() => (NextU64() >> 40) / (float)(1 << 24);
	public float
		Range(float min, float max) => min + (max - min) * NextFloat();

	/// <summary>
	/// When maxExclusive is not above min, the divisor becomes 1 and the result is always min.
	/// </summary>
	public int Range(int min, int maxExclusive) => min + (int)(NextU64() % (ulong)Math.Max(1, maxExclusive - min));
	public bool Chance(float p) => NextFloat() < p;
	/// <summary>Sample uniformly over a disc of the given radius.</summary>
	public Vector2 InsideCircle(float radius) {
		float a = NextFloat() * MathF.PI * 2f;
		// The square root of the radius fraction spreads points evenly by area instead of bunching
		// them at the center.
		float r = MathF.Sqrt(NextFloat()) * radius;
		return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r);
	}
}
