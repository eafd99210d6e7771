/*
 * Stores a world position in doubles, does vector arithmetic on it, and converts to single
 * precision only when producing a Vector3. RelativeTo subtracts in double before casting, so
 * points far from the world origin keep small offsets relative to a nearby origin.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

/// <summary>
/// Double-precision position. Rendered geometry remains floating-point and is
/// obtained through <see cref="RelativeTo"/> or <see cref="ToVector3"/>.
/// </summary>
public readonly record struct PlanetVector(double X, double Y, double Z)
{
    public static readonly PlanetVector Zero = new(0, 0, 0);
    public static readonly PlanetVector UnitX = new(1, 0, 0);
    public static readonly PlanetVector UnitY = new(0, 1, 0);
    public static readonly PlanetVector UnitZ = new(0, 0, 1);

    public double LengthSquared => X * X + Y * Y + Z * Z;

    public double Length => Math.Sqrt(LengthSquared);

    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

    /// <summary>
    /// Zero and any vector no longer than 1e-12 return UnitY instead of dividing by a near-zero
    /// length.
    /// </summary>
    public PlanetVector Normalized => Length > 1e-12 ? this / Length : UnitY;

    /// <summary>
    /// For example, X = 1,000,000.01 becomes 1,000,000 as a float, but relative to an origin at
    /// 1,000,000 it keeps 0.01.
    /// </summary>
    public Vector3 RelativeTo(PlanetVector origin) => new(
        (float)(X - origin.X),
        (float)(Y - origin.Y),
        (float)(Z - origin.Z));

    public Vector3 ToVector3() => new((float)X, (float)Y, (float)Z);

    /// <summary>
    /// R gives round-trippable digits; the invariant culture keeps a period as the decimal
    /// separator.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"({X:R}, {Y:R}, {Z:R})");

    public static PlanetVector From(Vector3 value) => new(value.X, value.Y, value.Z);

    public static PlanetVector operator +(PlanetVector a, PlanetVector b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static PlanetVector operator -(PlanetVector a, PlanetVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static PlanetVector operator -(PlanetVector a) => new(-a.X, -a.Y, -a.Z);

    public static PlanetVector operator *(PlanetVector a, double b) => new(a.X * b, a.Y * b, a.Z * b);

    public static PlanetVector operator *(double b, PlanetVector a) => a * b;

    public static PlanetVector operator /(PlanetVector a, double b) => new(a.X / b, a.Y / b, a.Z / b);

    public static double Dot(PlanetVector a, PlanetVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static PlanetVector Cross(PlanetVector a, PlanetVector b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    public static double Distance(PlanetVector a, PlanetVector b) => (a - b).Length;

    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate past a or b.
    /// </summary>
    public static PlanetVector Lerp(PlanetVector a, PlanetVector b, double t) => a + (b - a) * t;
}
