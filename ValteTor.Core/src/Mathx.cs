/*
 * Small numeric helpers: left-handed perspective and view matrices in the row-vector layout of
 * System.Numerics, binary searches that report insertion points, floor-style integer division and
 * modulo, and interpolation.
 */
using System;
using System.Numerics;

namespace ValteTor.Core;

public static class Mathx
{
    /// <summary>
    /// fovY is clamped to [0.1, 3] radians so the tangent stays finite. With w taken from view z,
    /// depth maps zn to 0 and zf to 1.
    /// </summary>
    public static Matrix4x4 PerspectiveFovLH(float fovY, float aspect, float zn, float zf)
    {
        float y = Clamp(fovY, .1f, 3);
        float yScale = 1 / MathF.Tan(y * .5f);
        float xScale = yScale / aspect;
        return new Matrix4x4
        {
            M11 = xScale,
            M22 = yScale,
            M33 = zf / (zf - zn),
            M34 = 1,
            M43 = -zn * zf / (zf - zn),
            M44 = 0,
        };
    }

    /// <summary>
    /// Degenerate input falls back to defaults: eye equal to target uses +Z as forward, and an up
    /// vector parallel to forward uses +X as right. The basis goes in the columns, and the last row
    /// moves eye to the origin.
    /// </summary>
    public static Matrix4x4 LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
    {
        Vector3 z = target - eye;
        z = z.LengthSquared() > 1e-12f ? Vector3.Normalize(z) : Vector3.UnitZ;
        Vector3 horizontal = Vector3.Cross(up, z);
        Vector3 x = horizontal.LengthSquared() > 1e-12f ? Vector3.Normalize(horizontal) : Vector3.UnitX;
        Vector3 y = Vector3.Cross(z, x);
        return new Matrix4x4
        {
            M11 = x.X, M12 = y.X, M13 = z.X, M14 = 0,
            M21 = x.Y, M22 = y.Y, M23 = z.Y, M24 = 0,
            M31 = x.Z, M32 = y.Z, M33 = z.Z, M34 = 0,
            M41 = -Vector3.Dot(x, eye), M42 = -Vector3.Dot(y, eye), M43 = -Vector3.Dot(z, eye), M44 = 1,
        };
    }

    public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>
    /// Returns the index on a match, else the complement of the insertion index; for [1,3,5] and 4,
    /// lo ends at 2 and the result is −3.
    /// </summary>
    public static int BinarySearch(float[] sorted, float value)
    {
        int lo = 0, hi = sorted.Length - 1;
        while (lo <= hi) { int m = lo + ((hi - lo) >> 1); int c = sorted[m].CompareTo(value); if (c == 0) return m; if (c < 0) lo = m + 1; else hi = m - 1; }
        return ~lo;
    }
    public static int BinarySearch(double[] sorted, double value)
    {
        int lo = 0, hi = sorted.Length - 1;
        while (lo <= hi) { int m = lo + ((hi - lo) >> 1); int c = sorted[m].CompareTo(value); if (c == 0) return m; if (c < 0) lo = m + 1; else hi = m - 1; }
        return ~lo;
    }

    /// <summary>
    /// Rounds toward negative infinity through double, so FloorDiv(−7, 2) is −4 where integer
    /// division gives −3.
    /// </summary>
    public static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

    /// <summary>
    /// Result has the sign of b; Mod(−7, 3) turns −1 into 2.
    /// </summary>
    public static int Mod(int a, int b) { int m = a % b; return m < 0 ? m + b : m; }

    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// t is not clamped, so callers must keep it in [0, 1].
    /// </summary>
    public static float SmoothStep(float t) => t * t * (3 - 2 * t);
}
