/*
 * Holds one part's fixed shape data in world units and answers whether a point in the X–Z plane
 * falls on an open hole or on the leaf sheet. Every list is copied and wrapped read-only at
 * construction, so the geometry cannot change afterwards. ContainsLeafSheet first rules out hole
 * points through ContainsHole, then tests round lobes and then capsule-shaped branches. Non-finite
 * coordinates make both queries return false.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

public readonly record struct BrickLeafLobe(double X, double Z, double Radius);

public readonly record struct BrickLeafBranch(double AX, double AZ, double BX, double BZ, double Width);
public readonly record struct BrickPartHole(double X, double Z, double Radius);
public readonly record struct BrickRoundSection(double MinY, double MaxY, double OuterRadius, double InnerRadius);
public readonly record struct BrickSlopeProfilePoint(double Z, double Y);

public sealed class BrickPartGeometry
{
    public double BodyHeightWorld { get; }
    public double SheetBottomY { get; }
    public double SheetTopY { get; }
    public double TopStudHoleRadiusWorld { get; }
    public IReadOnlyList<BrickLeafLobe> LeafLobes { get; }
    public IReadOnlyList<BrickLeafBranch> LeafBranches { get; }
    public IReadOnlyList<BrickPartHole> Holes { get; }
    public IReadOnlyList<BrickStudPosition> LeafConnectors { get; }
    public IReadOnlyList<BrickRoundSection> RoundSections { get; }
    public IReadOnlyList<BrickSlopeProfilePoint> TopProfile { get; }
    public IReadOnlyList<BrickStudPosition> AxleHoleOutline { get; }
    public IReadOnlyList<BrickCatalogSource> MeasurementSources { get; }

    internal BrickPartGeometry(double bodyHeightWorld,
                               double sheetBottomY = 0, double sheetTopY = 0, double topStudHoleRadiusWorld = 0,
                               BrickLeafLobe[]? leafLobes = null, BrickLeafBranch[]? leafBranches = null,
                               BrickPartHole[]? holes = null, BrickStudPosition[]? leafConnectors = null,
                               BrickRoundSection[]? roundSections = null, BrickSlopeProfilePoint[]? topProfile = null,
                               BrickStudPosition[]? axleHoleOutline = null, BrickCatalogSource[]? measurementSources = null)
    {
        BodyHeightWorld = bodyHeightWorld;
        SheetBottomY = sheetBottomY;
        SheetTopY = sheetTopY;
        TopStudHoleRadiusWorld = topStudHoleRadiusWorld;
        LeafLobes = Freeze(leafLobes);
        LeafBranches = Freeze(leafBranches);
        Holes = Freeze(holes);
        LeafConnectors = Freeze(leafConnectors);
        RoundSections = Freeze(roundSections);
        TopProfile = Freeze(topProfile);
        AxleHoleOutline = Freeze(axleHoleOutline);
        MeasurementSources = Freeze(measurementSources);
    }

    /// <summary>
    /// A null array becomes an empty list, and a non-null one is cloned first, so later writes to
    /// the caller's array do not reach the geometry.
    /// </summary>
    private static IReadOnlyList<T> Freeze<T>(T[]? source)
        => Array.AsReadOnly(source is null ? [] : (T[])source.Clone());

    public bool ContainsHole(double x, double z)
    {
        if (!double.IsFinite(x) || !double.IsFinite(z)) return false;
        foreach (BrickPartHole hole in Holes)
        {
            // The offsets are taken from the hole centre, so the axle outline is read in
            // hole-relative coordinates, and the same outline is applied to every hole.
            double dx = x - hole.X, dz = z - hole.Z;
            // The test is strict, so a point exactly on the rim counts as solid: with radius 2, a
            // point at distance 2 skips this hole.
            if (dx * dx + dz * dz >= hole.Radius * hole.Radius) continue;
            // When an axle outline is present, only points inside that
            // polygon are open; the rest of the disc remains solid.
            if (AxleHoleOutline.Count == 0 || PointInPolygon(AxleHoleOutline, dx, dz)) return true;
        }
        return false;
    }

    public bool ContainsLeafSheet(double x, double z)
    {
        if (!double.IsFinite(x) || !double.IsFinite(z) || ContainsHole(x, z)) return false;
        foreach (BrickLeafLobe lobe in LeafLobes)
        {
            double dx = x - lobe.X, dz = z - lobe.Z;
            // Unlike holes, the lobe boundary is inclusive, so a point on a lobe's edge is sheet.
            if (dx * dx + dz * dz <= lobe.Radius * lobe.Radius) return true;
        }
        foreach (BrickLeafBranch branch in LeafBranches)
        {
            double sx = branch.BX - branch.AX, sz = branch.BZ - branch.AZ;
            double lengthSquared = sx * sx + sz * sz;
            // t is the projection of the point onto segment A→B, clamped to the segment, and a
            // zero-length branch falls back to t = 0, a disc around A. For A(0,0), B(4,0) and
            // point (6,1), the raw value is 6/4, which clamps to 1.
            double t = lengthSquared <= 0 ? 0 : Math.Clamp(((x - branch.AX) * sx + (z - branch.AZ) * sz) / lengthSquared, 0, 1);
            double px = x - branch.AX - sx * t, pz = z - branch.AZ - sz * t;
            // Width is the full width, so the limit is (Width/2)². Continuing the example, px = 2
            // and pz = 1 give 5, which exceeds 1 for Width 2, so the point is outside.
            if (px * px + pz * pz <= branch.Width * branch.Width * .25) return true;
        }
        return false;
    }

    private static bool PointInPolygon(IReadOnlyList<BrickStudPosition> polygon, double x, double z)
    {
        bool inside = false;
        // This is even-odd ray casting: j trails i and starts at the last vertex, so the closing
        // edge is included, and each crossing flips inside.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            BrickStudPosition pi = polygon[i], pj = polygon[j];
            // An edge counts only if it straddles z, which also guarantees pj.Z ≠ pi.Z before the
            // division. The point is inside when it lies left of the crossing x.
            if ((pi.Z > z) != (pj.Z > z)
                && x < (pj.X - pi.X) * (z - pi.Z) / (pj.Z - pi.Z) + pi.X)
                inside = !inside;
        }
        return inside;
    }
}
