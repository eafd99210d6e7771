/*
 * Produces deterministic pseudo-random values from an integer seed. Lattice points are hashed to
 * [0,1], then Value and Value3 blend the 4 or 8 surrounding corners with Mathx.SmoothStep weights.
 * The fractal methods take a weighted average over octaves of that noise. Equal seeds and inputs
 * give equal outputs, since nothing changes after construction.
 */
using System;
using System.Runtime.CompilerServices;

namespace ValteTor.Core
{
    public sealed class Noise
    {
        private readonly int _seed;
        public Noise(int seed) { _seed = seed; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Hash2(int seed, int x, int y)
        {
            // Mixes seed, x and y with multiplies, xors and unsigned shifts; the y product is
            // formed in 64-bit arithmetic and truncated back to 32 bits.
            int h = seed * 374761393 + x * 668265263; h = (h ^ (h >>> 13)) + (int)(uint)(y * 2246822519L); h = (h ^ (h >>> 16)) * unchecked((int)0x9e3779b1);
            // Masking to the low 24 bits and dividing by 0xffffff bounds the result to [0,1]
            // inclusive.
            return ((uint)((h ^ (h >>> 15)) & 0xffffff)) / (float)0xffffff;
        }

        public float Value(float x, float y)
        {
            // Floor rather than a cast, so negative inputs take the cell below: x = -0.25 gives x0
            // = -1 and a fraction of 0.75.
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float tx = Mathx.SmoothStep(x - x0), ty = Mathx.SmoothStep(y - y0);
            float a = Hash2(_seed, x0, y0), b = Hash2(_seed, x0 + 1, y0), c = Hash2(_seed, x0, y0 + 1), d = Hash2(_seed, x0 + 1, y0 + 1);
            float a1 = Mathx.Lerp(a, b, tx), b1 = Mathx.Lerp(c, d, tx);
            return Mathx.Lerp(a1, b1, ty);
        }

        /// <summary>Fractal Brownian motion, returns ~[0..1].</summary>
        public float Fractal(float x, float y, int octaves, float freq, float lacunarity = 2f, float gain = 0.5f)
        {
            float amp = 1f, total = 0f, norm = 0f, f = freq;
            for (int o = 0; o < octaves; o++)
            {
                total += Value(x * f, y * f) * amp;
                norm += amp; amp *= gain; f *= lacunarity;
            }
            // Dividing by the summed amplitudes keeps the result within one octave's range; with 3
            // octaves and gain 0.5, norm is 1.75. Zero or negative octaves return 0.
            return norm > 0 ? total / norm : 0f;
        }

        /// <summary>Deterministic per-cell random in [0,1] for variety.</summary>
        public float Rand(int x, int y, int salt) => Hash2(_seed ^ salt * unchecked((int)0x9e3779b1), x, y);

        // 3D value noise
        private static float Hash3(int seed, int x, int y, int z)
        {
            int h = seed * 374761393 + x * 668265263;
            h = (h ^ (h >>> 13)) + (int)(uint)(y * 2246822519L);
            h = (h ^ (h >>> 16)) + (int)(uint)(z * 3266489917L);
            h = (h ^ (h >>> 15)) * unchecked((int)0x9e3779b1);
            return (uint)((h ^ (h >>> 13)) & 0xffffff) / (float)0xffffff;
        }
        public float Value3(float x, float y, float z)
        {
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), z0 = (int)MathF.Floor(z);
            float tx = Mathx.SmoothStep(x - x0), ty = Mathx.SmoothStep(y - y0), tz = Mathx.SmoothStep(z - z0);
            float c000 = Hash3(_seed, x0, y0, z0), c100 = Hash3(_seed, x0 + 1, y0, z0), c010 = Hash3(_seed, x0, y0 + 1, z0), c110 = Hash3(_seed, x0 + 1, y0 + 1, z0);
            float c001 = Hash3(_seed, x0, y0, z0 + 1), c101 = Hash3(_seed, x0 + 1, y0, z0 + 1), c011 = Hash3(_seed, x0, y0 + 1, z0 + 1), c111 = Hash3(_seed, x0 + 1, y0 + 1, z0 + 1);
            float x00 = Mathx.Lerp(c000, c100, tx), x10 = Mathx.Lerp(c010, c110, tx), x01 = Mathx.Lerp(c001, c101, tx), x11 = Mathx.Lerp(c011, c111, tx);
            return Mathx.Lerp(Mathx.Lerp(x00, x10, ty), Mathx.Lerp(x01, x11, ty), tz);
        }
        public float Fractal3(float x, float y, float z, int octaves, float freq)
        {
            float amp = 1f, total = 0f, norm = 0f, f = freq;
            // Same weighted average as Fractal, but with gain fixed at 0.5 and lacunarity fixed at
            // 2.
            for (int o = 0; o < octaves; o++) { total += Value3(x * f, y * f, z * f) * amp; norm += amp; amp *= 0.5f; f *= 2f; }
            return norm > 0 ? total / norm : 0f;
        }
    }
}
