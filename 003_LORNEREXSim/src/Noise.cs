/*
 * Produces seeded, repeatable 2D noise over the X/Z plane. Perlin blends four lattice gradients in
 * one cell. Fbm and Ridged each sum several Perlin octaves at rising frequency and falling weight,
 * then divide by the total weight.
 */
using System;

namespace LORNEREX.Sim;

public static class Noise {
	/// <summary>Gradient at integer lattice point, seeded.</summary>
	static float Grad(int ix, int iz, int seed, float dx, float dz) {
		// The hash is scaled by Tau into an angle, so each lattice point gets a unit gradient, and
		// its dot product with the offset is returned.
		float a = SimMath.Hash01(ix, iz, seed) * MathF.Tau;
		return MathF.Cos(a) * dx + MathF.Sin(a) * dz;
	}

	static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

	public static float Perlin(float x, float z, int seed) {
		int x0 = (int)MathF.Floor(x), z0 = (int)MathF.Floor(z);
		var fx = x - x0;
		var fz = z - z0;
		var n00 = Grad(x0, z0, seed, fx, fz);
		var n10 = Grad(x0 + 1, z0, seed, fx - 1, fz);
		var n01 = Grad(x0, z0 + 1, seed, fx, fz - 1);
		var n11 = Grad(x0 + 1, z0 + 1, seed, fx - 1, fz - 1);
		var u = Fade(fx);
		var v = Fade(fz);
		var nx0 = n00 + (n10 - n00) * u;
		var nx1 = n01 + (n11 - n01) * u;
		return (nx0 + (nx1 - nx0) * v) * 1.41f;
	}

	public static float Fbm(float x, float z, int seed, int octaves, float lacunarity = 2f, float gain = 0.5f) {
		var sum = 0f;
		var amp = 1f;
		var norm = 0f;
		for (int i = 0; i < octaves; i++) {
			// Each octave shifts the seed by 101 so it samples a different lattice. With gain 0.5
			// and three octaves, norm is 1 + 0.5 + 0.25 = 1.75.
			sum += Perlin(x, z, seed + i * 101) * amp;
			norm += amp;
			amp *= gain;
			x *= lacunarity;
			z *= lacunarity;
		}
		return sum / norm;
	}

	public static float Ridged(float x, float z, int seed, int octaves) {
		var sum = 0f;
		var amp = 0.5f;
		var norm = 0f;
		var prev = 1f;
		for (int i = 0; i < octaves; i++) {
			var n = 1f - MathF.Abs(Perlin(x, z, seed + i * 131));
			// Each octave is damped by the previous one. A Perlin value of 0.2 gives n = 0.8² =
			// 0.64 and prev = 1; a next value of 0.5 gives 0.25 and prev 0.5.
			n *= n * prev;
			prev = SimMath.Clamp01(n * 2f);
			sum += n * amp;
			norm += amp;
			amp *= 0.5f;
			x *= 2f;
			z *= 2f;
		}
		return sum / norm;
	}
}
