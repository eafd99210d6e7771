/*
 * Answers collision queries for placed brick parts by working in each part's local frame, where X
 * and Z span the body centred on zero and Y runs up from zero. Public entry points take
 * world-space input and map it into local space through the placement: points and directions
 * through ToLocal and RotateToLocal, boxes through LocalBounds. Point containment, box overlap and
 * ray casting test one set of shape volumes: box bodies, round sections, leaf sheets and
 * connectors, slope profiles, the arch cutout, fixed panel solids and top studs. Sphere sweeps
 * march along the move using an unsigned distance to the same volumes, so a volume added to one
 * path needs a matching change in the others. Bounds are cached per PartId in one shared
 * concurrent dictionary and also on each definition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

public static class BrickPartCollision
{
    /// <summary>
    /// Tolerance that makes touching faces count as not overlapping: box tests shrink every
    /// comparison by it, ray hits probe four times it on each side of a surface, and sweeps report
    /// contact within it of the radius.
    /// </summary>
    private const float Epsilon = 0.00005f;

    /// <summary>
    /// Shared across all definitions and keyed only by PartId, so two definitions with the same id
    /// get whichever bounds were stored first, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (Vector3 Min, Vector3 Max)> BoundsCache = new();

    /// <summary>
    /// Five fixed boxes in local space, independent of the definition's body size: a thin slab at Z
    /// 0.15 to 0.25 covering X -1 to 1 and Y 0 to 1.8, two side posts at X ±0.9 to ±1, and bottom
    /// and top rails between the posts at Y 0 to 0.2 and 1.7 to 1.8.
    /// </summary>
    private static readonly (Vector3 Min, Vector3 Max)[] PanelSolids =
    [
        (new(-1, 0, 0.15f), new(1, 1.8f, 0.25f)),
        (new(-1, 0, -0.25f), new(-0.9f, 1.8f, 0.15f)),
        (new(0.9f, 0, -0.25f), new(1, 1.8f, 0.15f)),
        (new(-0.9f, 0, -0.25f), new(0.9f, 0.2f, 0.15f)),
        (new(-0.9f, 1.7f, -0.25f), new(0.9f, 1.8f, 0.15f))
    ];

    /// <summary>
    /// Shapes whose collision volume depends on geometry collide with nothing when that geometry is missing.
    /// </summary>
    public static bool Supports(BrickPartDefinition p) => p.Shape switch
    {
        BrickPartShape.Brick or BrickPartShape.Plate or BrickPartShape.Tile or BrickPartShape.Slope
            or BrickPartShape.Arch => true,
        BrickPartShape.RoundBrick or BrickPartShape.RoundPlate or BrickPartShape.RoundTile =>
            p.Geometry?.RoundSections.Count > 0,
        BrickPartShape.Leaf => p.Geometry?.LeafLobes.Count > 0,
        BrickPartShape.CurvedSlope => p.Geometry?.TopProfile.Count > 1,
        BrickPartShape.Baseplate or BrickPartShape.Panel => p.Geometry is not null,
        _ => false
    };

    /// <summary>
    /// Returns the local axis-aligned bounds of the whole part, studs included. It checks the box
    /// stored on the definition first, then the shared dictionary, and computes the bounds only
    /// when both miss.
    /// </summary>
    public static (Vector3 Min, Vector3 Max) Bounds(BrickPartDefinition p)
    {
        // A non-null StrongBox means the bounds were already stored, which a bare value tuple
        // could not show.
        if (p.CollisionBounds is { } cached)
        {
            return cached.Value;
        }
        // The TryGetValue in front skips evaluating ComputeBounds on a hit, because the GetOrAdd
        // argument is computed before the call. Two threads can both compute on a miss, but both
        // get back the one value the dictionary keeps.
        if (!BoundsCache.TryGetValue(p.PartId, out var cachedBounds))
        {
            cachedBounds = BoundsCache.GetOrAdd(p.PartId, ComputeBounds(p));
        }
        // Storing the result on the definition lets later calls skip the dictionary lookup
        // entirely.
        p.CollisionBounds = new StrongBox<(Vector3 Min, Vector3 Max)>(cachedBounds);
        return cachedBounds;
    }

    /// <summary>
    /// Starts from the body box, widens X and Z to cover leaf lobe discs and round section radii
    /// when geometry exists, then adds each stud as a 0.3-wide square reaching 0.1 above the body.
    /// Example: width 1, depth 1, height 1.2 and one stud at (0.25, 0.25): the stud reaches X and Z
    /// 0.4, inside 0.5, so only max Y grows, to 1.3.
    /// </summary>
    private static (Vector3 Min, Vector3 Max) ComputeBounds(BrickPartDefinition p)
    {
        float halfWidth = (float)p.BodyWidthWorld * 0.5f;
        float halfDepth = (float)p.BodyDepthWorld * 0.5f;
        var min = new Vector3(-halfWidth, 0, -halfDepth);
        var max = new Vector3(halfWidth, (float)p.BodyHeightWorld, halfDepth);
        if (p.Geometry is { } g)
        {
            foreach (var lobe in g.LeafLobes)
            {
                min.X = MathF.Min(min.X, (float)(lobe.X - lobe.Radius));
                min.Z = MathF.Min(min.Z, (float)(lobe.Z - lobe.Radius));
                max.X = MathF.Max(max.X, (float)(lobe.X + lobe.Radius));
                max.Z = MathF.Max(max.Z, (float)(lobe.Z + lobe.Radius));
            }
            foreach (var section in g.RoundSections)
            {
                min.X = MathF.Min(min.X, -(float)section.OuterRadius);
                min.Z = MathF.Min(min.Z, -(float)section.OuterRadius);
                max.X = MathF.Max(max.X, (float)section.OuterRadius);
                max.Z = MathF.Max(max.Z, (float)section.OuterRadius);
            }
        }
        foreach (var stud in p.TopStudSpan)
        {
            // The Y in the lower corner is the body height, so Vector3.Min keeps the existing 0
            // there and only X and Z can shrink.
            min = Vector3.Min(min, new Vector3((float)stud.X - 0.15f, (float)p.BodyHeightWorld, (float)stud.Z - 0.15f));
            max = Vector3.Max(max, new Vector3((float)stud.X + 0.15f, (float)p.BodyHeightWorld + 0.1f, (float)stud.Z + 0.15f));
        }
        return (min, max);
    }

    private static bool Round(BrickPartDefinition p) => p.Shape is BrickPartShape.RoundBrick or BrickPartShape.RoundPlate or BrickPartShape.RoundTile;
    /// <summary>
    /// Height of the top surface at local depth z. A Slope is flat at full height for z &gt;= 0 and
    /// ramps linearly from 0.1 at the front edge up to full height at z = 0. Example: height 1.2,
    /// half depth 1, z = -0.5 gives 0.1 + 1.1 × 0.5 = 0.65. A CurvedSlope interpolates its
    /// TopProfile. Every other shape, and a CurvedSlope without geometry, returns the body height.
    /// </summary>
    private static float TopAt(BrickPartDefinition p, float z)
    {
        float height = (float)p.BodyHeightWorld;
        if (p.Shape == BrickPartShape.Slope)
        {
            float depth = (float)p.BodyDepthWorld * 0.5f;
            return z < 0 ? 0.1f + (height - 0.1f) * Math.Clamp((z + depth) / depth, 0f, 1f) : height;
        }
        if (p.Shape == BrickPartShape.CurvedSlope && p.Geometry is { } profile)
        {
            var points = profile.TopProfile;
            // Depths in front of the first profile point and behind the last are clamped to the
            // end heights. The search takes the first point at or beyond z, so it interpolates
            // correctly only when the points increase in Z.
            if (z <= points[0].Z)
            {
                return (float)points[0].Y;
            }
            for (int index = 1; index < points.Count; index++)
            {
                if (z <= points[index].Z)
                {
                    var a = points[index - 1];
                    var b = points[index];
                    return (float)(a.Y + (b.Y - a.Y) * (z - a.Z) / (b.Z - a.Z));
                }
            }
            return (float)points[^1].Y;
        }
        return height;
    }
    /// <summary>
    /// Underside of the arch opening: a circle of radius 0.5 centred at Y = -0.1, floored at 0 and
    /// flat outside |x| &lt; 0.5. Example: x = 0.3 gives sqrt(0.25 - 0.09) - 0.1 = 0.3, and x = 0
    /// gives the peak of 0.4.
    /// </summary>
    private static float ArchBottom(float x) => Math.Abs(x) >= 0.5f ? 0 : MathF.Max(0, MathF.Sqrt(MathF.Max(0, 0.25f - x * x)) - 0.1f);
    /// <summary>
    /// Inclusive test, so a point on the rim counts as inside.
    /// </summary>
    private static bool Circle(float x, float z, float cx, float cz, float radius) => MathF.Pow(x - cx, 2) + MathF.Pow(z - cz, 2) <= radius * radius;
    /// <summary>
    /// Reports whether an XZ point lies in a round section's hole. A radius of zero or less means
    /// no hole. Radii up to 0.150001 use the geometry's axle outline through ContainsHole when one
    /// exists; all others use a circle centred on the local axis.
    /// </summary>
    private static bool RoundHole(BrickPartGeometry g, double radius, float x, float z)
    {
        if (radius <= 0)
        {
            return false;
        }
        return radius <= 0.150001 && g.AxleHoleOutline.Count > 0
            ? g.ContainsHole(x, z)
            : Circle(x, z, 0, 0, (float)radius);
    }
    /// <summary>
    /// Box form of the hole test: the box's XZ footprint counts as in the hole only if it lies
    /// wholly inside, so a box that merely touches the hole still meets the solid.
    /// </summary>
    private static bool RoundHole(BrickPartGeometry g, double radius, Vector3 min, Vector3 max)
    {
        if (radius <= 0)
        {
            return false;
        }
        return radius <= 0.150001 && g.AxleHoleOutline.Count > 0
            ? InsideHole(g, min, max)
            : RectInsideCircle(0, 0, (float)radius, min, max);
    }

    /// <summary>
    /// Point-in-solid test in local space, shared by Raycast for its start point and for checking
    /// each candidate hit. When studs is true, stud rings are checked first, because they sit above
    /// the body and the height test that follows would reject them.
    /// </summary>
    private static bool Contains(BrickPartDefinition p, Vector3 v, bool studs)
    {
        float h = (float)p.BodyHeightWorld, halfWidth = (float)p.BodyWidthWorld * 0.5f, halfDepth = (float)p.BodyDepthWorld * 0.5f;
        if (studs && v.Y >= h && v.Y <= h + 0.1f)
        {
            foreach (var stud in p.TopStudSpan)
            {
                // A stud is a ring from the hole radius out to 0.15. A null geometry or a zero
                // hole radius makes it a solid disc.
                if (Circle(v.X, v.Z, (float)stud.X, (float)stud.Z, 0.15f)
                    && (p.Geometry is null || p.Geometry.TopStudHoleRadiusWorld == 0
                        || !Circle(v.X, v.Z, (float)stud.X, (float)stud.Z, (float)p.Geometry.TopStudHoleRadiusWorld)))
                {
                    return true;
                }
            }
        }
        // Every volume below this point lies between Y 0 and the body height.
        if (v.Y < 0 || v.Y > h)
        {
            return false;
        }
        // Round shapes are the union of their sections, each a ring with its own vertical range.
        // Geometry is dereferenced without a check, which relies on round parts carrying geometry,
        // as Supports requires.
        if (Round(p))
        {
            foreach (var section in p.Geometry!.RoundSections)
            {
                if (v.Y >= section.MinY && v.Y <= section.MaxY && Circle(v.X, v.Z, 0, 0, (float)section.OuterRadius) && !RoundHole(p.Geometry, section.InnerRadius, v.X, v.Z))
                {
                    return true;
                }
            }
            return false;
        }
        // Leaf parts are tested before the footprint clip below, because their lobes can reach
        // past the body's width and depth.
        if (p.Shape == BrickPartShape.Leaf)
        {
            var g = p.Geometry!;
            if (v.Y >= g.SheetBottomY && v.Y <= g.SheetTopY && g.ContainsLeafSheet(v.X, v.Z))
            {
                return true;
            }
            // Connector tubes with radius 0.15 to 0.2 exist only from Y 0 up to the sheet bottom.
            if (v.Y <= g.SheetBottomY)
            {
                foreach (var connector in g.LeafConnectors)
                {
                    if (Circle(v.X, v.Z, (float)connector.X, (float)connector.Z, 0.2f)
                        && !Circle(v.X, v.Z, (float)connector.X, (float)connector.Z, 0.15f))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        // Every shape handled after this point is confined to the body footprint.
        if (Math.Abs(v.X) > halfWidth || Math.Abs(v.Z) > halfDepth)
        {
            return false;
        }
        if (p.Shape == BrickPartShape.Panel)
        {
            foreach (var solid in PanelSolids)
            {
                if (v.X >= solid.Min.X && v.X <= solid.Max.X && v.Y >= solid.Min.Y && v.Y <= solid.Max.Y && v.Z >= solid.Min.Z && v.Z <= solid.Max.Z)
                {
                    return true;
                }
            }
            return false;
        }
        if (p.Shape is BrickPartShape.Slope or BrickPartShape.CurvedSlope)
        {
            return v.Y <= TopAt(p, v.Z);
        }
        if (p.Shape == BrickPartShape.Arch)
        {
            return v.Y >= ArchBottom(v.X);
        }
        // Any other shape, including one that Supports rejects, contains nothing.
        return p.Shape is BrickPartShape.Brick or BrickPartShape.Plate or BrickPartShape.Tile or BrickPartShape.Baseplate;
    }

    /// <summary>
    /// True when the disc and the box's XZ footprint overlap by more than Epsilon. It measures from
    /// the centre to the nearest point of the rectangle, so a disc that only touches an edge
    /// returns false.
    /// </summary>
    private static bool CircleRect(float x, float z, float radius, Vector3 min, Vector3 max)
    {
        float dx = x - Math.Clamp(x, min.X, max.X), dz = z - Math.Clamp(z, min.Z, max.Z);
        return dx * dx + dz * dz < radius * radius - Epsilon * Epsilon;
    }
    /// <summary>
    /// True when the footprint's farthest corner is strictly inside the circle, meaning the whole
    /// rectangle is inside. Example: radius 0.15 at the origin and a rectangle of ±0.1 gives 0.02
    /// &lt; 0.0225, so true.
    /// </summary>
    private static bool RectInsideCircle(float x, float z, float radius, Vector3 min, Vector3 max)
    {
        float dx = MathF.Max(Math.Abs(min.X - x), Math.Abs(max.X - x));
        float dz = MathF.Max(Math.Abs(min.Z - z), Math.Abs(max.Z - z));
        return dx * dx + dz * dz < radius * radius;
    }
    /// <summary>
    /// The box's footprint counts as inside a hole only if it lies in one hole circle and all four
    /// corners also pass the geometry's ContainsHole test.
    /// </summary>
    private static bool InsideHole(BrickPartGeometry g, Vector3 min, Vector3 max)
    {
        foreach (var hole in g.Holes)
        {
            if (RectInsideCircle((float)hole.X, (float)hole.Z, (float)hole.Radius, min, max)
                && g.ContainsHole(min.X, min.Z) && g.ContainsHole(min.X, max.Z) && g.ContainsHole(max.X, min.Z) && g.ContainsHole(max.X, max.Z))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the squared XZ distance between segment ab and the box footprint, or 0 when they
    /// cross; the Y of each Vector2 holds Z. Callers compare the result with a squared half width.
    /// </summary>
    private static float DistanceSegmentRect(Vector2 a, Vector2 b, Vector3 min, Vector3 max)
    {
        // Squared distance from a point to a segment. A segment of near-zero length is treated as
        // its start point.
        static float PointSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            var d = end - start;
            float t = d.LengthSquared() < 0.000000000001f ? 0 : Math.Clamp(Vector2.Dot(point - start, d) / d.LengthSquared(), 0f, 1f);
            return Vector2.DistanceSquared(point, start + d * t);
        }
        var direction = b - a;
        float low = 0, high = 1;
        // Clips the parameter range [low, high] of the segment against one slab of the rectangle.
        // When the range is still non-empty after both slabs, some part of the segment lies
        // inside.
        static bool ClipSlab(float origin, float delta, float min, float max, ref float low, ref float high)
        {
            // A segment parallel to the slab crosses it only if its start lies between the slab
            // faces.
            if (Math.Abs(delta) < 0.00000001)
            {
                return origin >= min && origin <= max;
            }
            float first = (min - origin) / delta, second = (max - origin) / delta;
            if (first > second)
            {
                (first, second) = (second, first);
            }
            low = MathF.Max(low, first);
            high = MathF.Min(high, second);
            return low <= high;
        }
        bool crosses = ClipSlab(a.X, direction.X, min.X, max.X, ref low, ref high) && ClipSlab(a.Y, direction.Y, min.Z, max.Z, ref low, ref high);
        if (crosses)
        {
            return 0;
        }
        // When the segment misses the rectangle, the closest pair is either an endpoint against
        // the rectangle or a rectangle corner against the segment, so checking these six cases is
        // enough.
        float distance = Math.Min(
            Vector2.DistanceSquared(a, new(Math.Clamp(a.X, min.X, max.X), Math.Clamp(a.Y, min.Z, max.Z))),
            Vector2.DistanceSquared(b, new(Math.Clamp(b.X, min.X, max.X), Math.Clamp(b.Y, min.Z, max.Z))));
        foreach (var corner in new[] { new Vector2(min.X, min.Z), new Vector2(min.X, max.Z), new Vector2(max.X, min.Z), new Vector2(max.X, max.Z) })
        {
            distance = Math.Min(distance, PointSegment(corner, a, b));
        }
        return distance;
    }

    /// <summary>
    /// Box-versus-solid test in local space using strict overlap shrunk by Epsilon, the box
    /// counterpart of Contains with the same shape dispatch. Stud rings come first because they lie
    /// above the body's vertical range.
    /// </summary>
    private static bool LocalOverlap(BrickPartDefinition p, Vector3 min, Vector3 max, bool studs)
    {
        float h = (float)p.BodyHeightWorld;
        // The box must reach into the stud band between the body height and 0.1 above it.
        if (studs && min.Y < h + 0.1f - Epsilon && max.Y > h + Epsilon)
        {
            foreach (var stud in p.TopStudSpan)
            {
                // A stud counts when its outer disc meets the footprint and the footprint is not
                // wholly inside the stud's hole. A missing or non-positive hole radius means a
                // solid stud.
                if (CircleRect((float)stud.X, (float)stud.Z, 0.15f, min, max)
                    && (p.Geometry?.TopStudHoleRadiusWorld is not { } studHoleRadius || studHoleRadius <= 0
                        || !RectInsideCircle((float)stud.X, (float)stud.Z, (float)studHoleRadius, min, max)))
                {
                    return true;
                }
            }
        }
        // Boxes wholly above the body top or below its base cannot meet any remaining volume.
        if (min.Y >= h - Epsilon || max.Y <= Epsilon)
        {
            return false;
        }
        if (Round(p))
        {
            foreach (var section in p.Geometry!.RoundSections)
            {
                if (min.Y < section.MaxY - Epsilon && max.Y > section.MinY + Epsilon && CircleRect(0, 0, (float)section.OuterRadius, min, max) && !RoundHole(p.Geometry, section.InnerRadius, min, max))
                {
                    return true;
                }
            }
            return false;
        }
        if (p.Shape == BrickPartShape.Leaf)
        {
            var g = p.Geometry!;
            // A box that fits inside a leaf hole misses the sheet and the connectors, so it is
            // rejected before either is tested.
            if (InsideHole(g, min, max))
            {
                return false;
            }
            if (min.Y < g.SheetTopY - Epsilon && max.Y > g.SheetBottomY + Epsilon)
            {
                foreach (var lobe in g.LeafLobes)
                {
                    if (CircleRect((float)lobe.X, (float)lobe.Z, (float)lobe.Radius, min, max))
                    {
                        return true;
                    }
                }
                foreach (var branch in g.LeafBranches)
                {
                    // The distance from DistanceSegmentRect is squared, so it is compared with
                    // (width / 2)², which is Width² × 0.25.
                    if (DistanceSegmentRect(new((float)branch.AX, (float)branch.AZ), new((float)branch.BX, (float)branch.BZ), min, max) < branch.Width * branch.Width * 0.25)
                    {
                        return true;
                    }
                }
            }
            if (min.Y < g.SheetBottomY - Epsilon)
            {
                foreach (var connector in g.LeafConnectors)
                {
                    if (CircleRect((float)connector.X, (float)connector.Z, 0.2f, min, max)
                        && !RectInsideCircle((float)connector.X, (float)connector.Z, 0.15f, min, max))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        // Leaf and round parts have returned by now; the remaining shapes are first clipped to the
        // body box, and a box that shrinks to nothing misses.
        float halfWidth = (float)p.BodyWidthWorld * 0.5f, halfDepth = (float)p.BodyDepthWorld * 0.5f;
        min = Vector3.Max(min, new(-halfWidth, 0f, -halfDepth));
        max = Vector3.Min(max, new(halfWidth, h, halfDepth));
        if (min.X >= max.X - Epsilon || min.Y >= max.Y - Epsilon || min.Z >= max.Z - Epsilon)
        {
            return false;
        }
        if (p.Shape == BrickPartShape.Panel)
        {
            foreach (var solid in PanelSolids)
            {
                if (min.X < solid.Max.X - Epsilon && max.X > solid.Min.X + Epsilon && min.Y < solid.Max.Y - Epsilon && max.Y > solid.Min.Y + Epsilon && min.Z < solid.Max.Z - Epsilon && max.Z > solid.Min.Z + Epsilon)
                {
                    return true;
                }
            }
            return false;
        }
        if (p.Shape is BrickPartShape.Slope or BrickPartShape.CurvedSlope)
        {
            // The top is piecewise linear in Z, so its highest point over the box's depth is at
            // one of the two ends or at a profile vertex between them. Without geometry the list
            // is empty and only the ends are checked.
            float top = MathF.Max(TopAt(p, min.Z), TopAt(p, max.Z));
            foreach (var point in p.Geometry?.TopProfile ?? [])
            {
                if (point.Z > min.Z && point.Z < max.Z)
                {
                    top = Math.Max(top, (float)point.Y);
                }
            }
            return min.Y < top - Epsilon;
        }
        if (p.Shape == BrickPartShape.Arch)
        {
            // ArchBottom falls as |x| grows, so the lowest underside over the box's X range is at
            // the end farther from the centre. The box overlaps when its top rises above that end.
            return max.Y > ArchBottom(Math.Abs(min.X) > Math.Abs(max.X) ? min.X : max.X) + Epsilon;
        }
        // Only plain box shapes reach this point. For them, Supports gives the answer, which for a
        // Baseplate also requires geometry.
        return Supports(p);
    }

    /// <summary>
    /// Converts a world-space box to local space by moving all eight corners, with bit 0, 1 and 2
    /// of the index picking X, Y and Z. The result bounds the rotated box, so for rotations that
    /// are not multiples of 90 degrees it is larger than the box itself.
    /// </summary>
    private static (Vector3 Min, Vector3 Max) LocalBounds(BrickPartPlacement p, Vector3 min, Vector3 max)
    {
        var localMin = new Vector3(float.MaxValue);
        var localMax = new Vector3(float.MinValue);
        var origin = p.ModelOrigin;
        for (int corner = 0; corner < 8; corner++)
        {
            var c = p.RotateToLocal(new Vector3((corner & 1) == 0 ? min.X : max.X, (corner & 2) == 0 ? min.Y : max.Y, (corner & 4) == 0 ? min.Z : max.Z) - origin);
            localMin = Vector3.Min(localMin, c);
            localMax = Vector3.Max(localMax, c);
        }
        return (localMin, localMax);
    }

    /// <summary>
    /// World-space box test against one placed part. Because of the widening in LocalBounds, a
    /// rotated part can report overlap for a box that only comes near it.
    /// </summary>
    public static bool Overlaps(BrickPartPlacement part, Vector3 min, Vector3 max, bool includeStuds = true)
    {
        var local = LocalBounds(part, min, max);
        return LocalOverlap(part.Definition, local.Min, local.Max, includeStuds);
    }

    /// <summary>
    /// Intersects the two placements' world bounds shrunk by Epsilon on every side; an empty result
    /// means no overlap. Studs are left out of both part tests, so stud volumes never make two
    /// parts collide.
    /// </summary>
    public static bool PartsOverlap(BrickPartPlacement a, BrickPartPlacement b)
    {
        var ab = a.Bounds;
        var bb = b.Bounds;
        var min = Vector3.Max(ab.Min, bb.Min) + new Vector3(Epsilon);
        var max = Vector3.Min(ab.Max, bb.Max) - new Vector3(Epsilon);
        if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
        {
            return false;
        }
        // Each part must have solid inside the shared region. For pairs that are not both round,
        // passing this test is taken as overlap.
        if (!Overlaps(a, min, max, false) || !Overlaps(b, min, max, false))
        {
            return false;
        }
        // Two round parts get a finer ring-against-ring test using their horizontal axis distance,
        // since both rings are centred on their part's origin.
        if (Round(a.Definition) && Round(b.Definition))
        {
            float horizontal = Vector2.Distance(new(a.ModelOrigin.X, a.ModelOrigin.Z), new(b.ModelOrigin.X, b.ModelOrigin.Z));
            foreach (var first in a.Definition.Geometry!.RoundSections)
            {
                foreach (var second in b.Definition.Geometry!.RoundSections)
                {
                    // A pair of sections collides unless their vertical ranges are disjoint, they
                    // are too far apart, or one ring sits wholly inside the other's hole. Example:
                    // axes 0.5 apart with outer radii 0.3 and 0.3 gives 0.5 < 0.6, so they are not
                    // too far apart.
                    if (a.ModelOrigin.Y + first.MinY >= b.ModelOrigin.Y + second.MaxY - Epsilon
                        || b.ModelOrigin.Y + second.MinY >= a.ModelOrigin.Y + first.MaxY - Epsilon
                        || horizontal >= first.OuterRadius + second.OuterRadius - Epsilon
                        || horizontal + first.OuterRadius <= second.InnerRadius + Epsilon
                        || horizontal + second.OuterRadius <= first.InnerRadius + Epsilon)
                    {
                        continue;
                    }
                    return true;
                }
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Finds the height of a surface the part offers under a world-space footprint; the Vector2 Y
    /// components hold Z. The search is limited to the window from minimumY to maximumY, and the
    /// method returns null when no surface falls inside it.
    /// </summary>
    public static float? SupportHeight(BrickPartPlacement part, Vector2 min, Vector2 max, float minimumY, float maximumY)
    {
        // The box reaches 0.001 past maximumY so a surface lying exactly at the window top still
        // overlaps.
        Vector3 worldMin = new(min.X, minimumY, min.Y), worldMax = new(max.X, maximumY + 0.001f, max.Y);
        var p = part.Definition;
        var localBounds = LocalBounds(part, worldMin, worldMax);
        if (!LocalOverlap(p, localBounds.Min, localBounds.Max, true))
        {
            return null;
        }
        // The body top is taken as originY + height; slopes replace it with their highest point
        // under the footprint.
        float height = (float)p.BodyHeightWorld, originY = part.OriginFor(p).Y, top = originY + height;
        if (p.Shape is BrickPartShape.Slope or BrickPartShape.CurvedSlope)
        {
            // The footprint's local depth is clamped to the body, and only the two ends are
            // evaluated. Unlike LocalOverlap, profile vertices between the ends are not
            // considered.
            float depth = (float)p.BodyDepthWorld * 0.5f, z0 = Math.Clamp(localBounds.Min.Z, -depth, depth), z1 = Math.Clamp(localBounds.Max.Z, -depth, depth);
            top = originY + Math.Max(TopAt(p, z0), TopAt(p, z1));
        }
        // The body top is kept only when it falls inside the window, allowing 0.0001 above
        // maximumY.
        float? result = top <= maximumY + 0.0001f && top >= minimumY ? top : null;
        // For leaves the sheet top replaces the body top whenever it lies in the window.
        if (p.Shape == BrickPartShape.Leaf)
        {
            float sheetTop = originY + (float)p.Geometry!.SheetTopY;
            if (sheetTop <= maximumY && sheetTop >= minimumY)
            {
                result = sheetTop;
            }
        }
        // The stud top takes precedence over both when it is in the window and a stud ring meets
        // the footprint. Example: originY 0, height 1.2 and a window of 1.0 to 1.35 over a stud
        // gives 1.3, not 1.2.
        float studTop = originY + height + 0.1f;
        if (studTop <= maximumY + 0.0001f && studTop >= minimumY)
        {
            foreach (var stud in p.TopStudSpan)
            {
                if (CircleRect((float)stud.X, (float)stud.Z, 0.15f, localBounds.Min, localBounds.Max)
                    && (p.Geometry?.TopStudHoleRadiusWorld is not { } radius || radius <= 0
                        || !RectInsideCircle((float)stud.X, (float)stud.Z, (float)radius, localBounds.Min, localBounds.Max)))
                {
                    result = studTop;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A possible surface crossing: T is the distance along the unnormalised local ray and Normal
    /// is the surface normal in local space.
    /// </summary>
    private readonly record struct Candidate(float T, Vector3 Normal)
    {
    }

    /// <summary>
    /// Casts a ray against one placed part. The method gathers crossings with every plane and
    /// cylinder that could bound the shape, which may be more surfaces than the shape uses, then
    /// sorts them. The first crossing that goes from outside to inside according to Contains
    /// becomes the hit. T, maximum and the reported distance are measured in lengths of direction.
    /// </summary>
    public static bool Raycast(BrickPartPlacement part, Vector3 origin, Vector3 direction, float maximum, out BrickPartRayHit hit)
    {
        hit = default;
        var p = part.Definition;
        origin = part.ToLocal(origin);
        direction = part.RotateToLocal(direction);
        // A ray starting inside the solid hits at distance 0, with a normal facing back along the
        // ray.
        if (Contains(p, origin, true))
        {
            hit = new BrickPartRayHit(true, part.Id, part.ToWorld(origin), -part.RotateToWorld(direction), 0);
            return true;
        }
        var candidates = new List<Candidate>(64);
        // Adds the crossing with the plane normal · x = offset. The normal need not be unit
        // length; planes parallel to the ray are skipped.
        void AddPlane(Vector3 normal, float offset)
        {
            float denominator = Vector3.Dot(normal, direction);
            if (Math.Abs(denominator) < 0.00000001)
            {
                return;
            }
            float t = (offset - Vector3.Dot(normal, origin)) / denominator;
            if (t >= 0 && t <= maximum)
            {
                candidates.Add(new Candidate(t, normal));
            }
        }
        // Adds crossings with an infinite vertical cylinder around (x, z), solving the quadratic
        // in t from X and Z only. A vertical ray, or a radius of zero or less, adds nothing. The
        // inner flag reverses the normal for hole walls.
        void AddCylinder(float x, float z, float radius, bool inner = false)
        {
            float dx = origin.X - x, dz = origin.Z - z;
            float a = direction.X * direction.X + direction.Z * direction.Z;
            if (a < 0.000000000001f || radius <= 0)
            {
                return;
            }
            float b = 2f * (dx * direction.X + dz * direction.Z), c = dx * dx + dz * dz - radius * radius, det = b * b - 4f * a * c;
            if (det < 0)
            {
                return;
            }
            float root = MathF.Sqrt(det);
            foreach (float t in new[] { (-b - root) / (2f * a), (-b + root) / (2f * a) })
            {
                if (t < 0 || t > maximum)
                {
                    continue;
                }
                var q = origin + direction * t;
                candidates.Add(new Candidate(t, Vector3.Normalize(new Vector3(q.X - x, 0, q.Z - z)) * (inner ? -1 : 1)));
            }
        }

        var geometry = p.Geometry;
        float halfWidth = (float)p.BodyWidthWorld * 0.5f, halfDepth = (float)p.BodyDepthWorld * 0.5f, height = (float)p.BodyHeightWorld;
        // Body box faces are added for every shape, including round and leaf shapes; crossings
        // that do not bound the solid fail the inside test later.
        AddPlane(Vector3.UnitY, 0); AddPlane(Vector3.UnitY, height);
        AddPlane(Vector3.UnitX, -halfWidth); AddPlane(Vector3.UnitX, halfWidth);
        AddPlane(Vector3.UnitZ, -halfDepth); AddPlane(Vector3.UnitZ, halfDepth);
        if (p.Shape == BrickPartShape.Panel)
        {
            foreach (var solid in PanelSolids)
            {
                AddPlane(Vector3.UnitY, solid.Min.Y); AddPlane(Vector3.UnitY, solid.Max.Y);
                AddPlane(Vector3.UnitX, solid.Min.X); AddPlane(Vector3.UnitX, solid.Max.X);
                AddPlane(Vector3.UnitZ, solid.Min.Z); AddPlane(Vector3.UnitZ, solid.Max.Z);
            }
        }
        else if (p.Shape is BrickPartShape.Slope or BrickPartShape.CurvedSlope)
        {
            // Each pair of profile points adds the plane y - slope·z = a.Y - slope·a.Z through
            // both. Example: a at (z -0.5, y 0.1) and b at (0, 1.2) give slope 2.2 and offset 1.2.
            if (p.Geometry?.TopProfile.Count > 1)
            {
                for (int index = 1; index < p.Geometry.TopProfile.Count; index++)
                {
                    var a = p.Geometry.TopProfile[index - 1];
                    var b = p.Geometry.TopProfile[index];
                    float slope = (float)((b.Y - a.Y) / (b.Z - a.Z));
                    AddPlane(new Vector3(0, 1, -slope), (float)(a.Y - slope * a.Z));
                }
            }
            else
            {
                // Plane through (0, height) and (-halfDepth, 0.1), the ramp that TopAt uses for a
                // plain slope.
                float slope = (height - 0.1f) / halfDepth;
                AddPlane(new Vector3(0, 1, -slope), height);
            }
        }
        // The arch cutout is a cylinder along Z with radius 0.5 centred at X 0, Y -0.1, solved in
        // X and Y. Its normal points toward the axis, out of the solid. The planes at X ±0.5 bound
        // the opening's sides.
        if (p.Shape == BrickPartShape.Arch)
        {
            float y = origin.Y + 0.1f;
            float a = direction.X * direction.X + direction.Y * direction.Y;
            float b = 2 * (origin.X * direction.X + y * direction.Y);
            float c = origin.X * origin.X + y * y - 0.25f;
            float det = b * b - 4 * a * c;
            if (a > 0.000000000001f && det >= 0)
            {
                foreach (float t in new[] { (-b - MathF.Sqrt(det)) / (2 * a), (-b + MathF.Sqrt(det)) / (2 * a) })
                {
                    if (t < 0 || t > maximum)
                    {
                        continue;
                    }
                    var q = origin + direction * t;
                    candidates.Add(new Candidate(t, -Vector3.Normalize(new Vector3(q.X, q.Y + 0.1f, 0))));
                }
            }
            AddPlane(Vector3.UnitX, -0.5f); AddPlane(Vector3.UnitX, 0.5f);
        }
        if (geometry is not null)
        {
            foreach (var section in geometry.RoundSections)
            {
                // Each section adds its caps plus outer and inner walls. An inner radius of 0 adds
                // no cylinder.
                AddPlane(Vector3.UnitY, (float)section.MinY); AddPlane(Vector3.UnitY, (float)section.MaxY);
                AddCylinder(0, 0, (float)section.OuterRadius);
                AddCylinder(0, 0, (float)section.InnerRadius, true);
            }
            if (p.Shape == BrickPartShape.Leaf)
            {
                AddPlane(Vector3.UnitY, (float)geometry.SheetBottomY); AddPlane(Vector3.UnitY, (float)geometry.SheetTopY);
                foreach (var lobe in geometry.LeafLobes)
                {
                    AddCylinder((float)lobe.X, (float)lobe.Z, (float)lobe.Radius);
                }
                foreach (var connector in geometry.LeafConnectors)
                {
                    AddCylinder((float)connector.X, (float)connector.Z, 0.2f);
                    AddCylinder((float)connector.X, (float)connector.Z, 0.15f, true);
                }
                // A branch is a strip with rounded ends: two planes offset half the width either
                // side of its axis line, and a cylinder of half the width at each end. A
                // zero-length branch gets only the end cylinders.
                foreach (var branch in geometry.LeafBranches)
                {
                    var start = new Vector2((float)branch.AX, (float)branch.AZ);
                    var end = new Vector2((float)branch.BX, (float)branch.BZ);
                    var axis = end - start;
                    if (axis.LengthSquared() > 0.0000000001f)
                    {
                        var normal = Vector2.Normalize(new Vector2(-axis.Y, axis.X));
                        float offset = Vector2.Dot(normal, start);
                        AddPlane(new Vector3(normal.X, 0, normal.Y), offset + (float)branch.Width * 0.5f);
                        AddPlane(new Vector3(normal.X, 0, normal.Y), offset - (float)branch.Width * 0.5f);
                    }
                    AddCylinder(start.X, start.Y, (float)branch.Width * 0.5f);
                    AddCylinder(end.X, end.Y, (float)branch.Width * 0.5f);
                }
            }
            // Holes without an axle outline are circular walls. Otherwise each outline edge,
            // shifted by the hole centre, adds a plane perpendicular to that edge.
            foreach (var hole in geometry.Holes)
            {
                if (geometry.AxleHoleOutline.Count == 0)
                {
                    AddCylinder((float)hole.X, (float)hole.Z, (float)hole.Radius, true);
                    continue;
                }
                for (int index = 0; index < geometry.AxleHoleOutline.Count; index++)
                {
                    var a = geometry.AxleHoleOutline[index];
                    var b = geometry.AxleHoleOutline[(index + 1) % geometry.AxleHoleOutline.Count];
                    var normal = Vector2.Normalize(new Vector2((float)(b.Z - a.Z), (float)(a.X - b.X)));
                    AddPlane(new Vector3(normal.X, 0, normal.Y), normal.X * (float)(a.X + hole.X) + normal.Y * (float)(a.Z + hole.Z));
                }
            }
        }
        foreach (var stud in p.TopStudSpan)
        {
            AddCylinder((float)stud.X, (float)stud.Z, 0.15f);
            if (p.Geometry?.TopStudHoleRadiusWorld is > 0)
            {
                AddCylinder((float)stud.X, (float)stud.Z, (float)p.Geometry.TopStudHoleRadiusWorld, true);
            }
        }
        // The plane at the stud tops is added only when the part has studs.
        if (p.TopStudCount > 0)
        {
            AddPlane(Vector3.UnitY, height + 0.1f);
        }
        // Sorting by distance makes the first accepted crossing the nearest one.
        candidates.Sort((first, second) => first.T.CompareTo(second.T));
        foreach (var candidate in candidates)
        {
            var position = origin + direction * candidate.T;
            // A crossing is a real hit only when the point just ahead is inside and the point just
            // behind is outside. This rejects extra surfaces and exits.
            if (!Contains(p, position + direction * Epsilon * 4, true) || Contains(p, position - direction * Epsilon * 4, true))
            {
                continue;
            }
            var normal = candidate.Normal;
            // The normal is turned to face against the ray, whatever sign it was given.
            if (Vector3.Dot(normal, direction) > 0)
            {
                normal = -normal;
            }
            // The normal is renormalised because slope plane normals are not unit length.
            hit = new BrickPartRayHit(true, part.Id, part.ToWorld(position), Vector3.Normalize(part.RotateToWorld(normal)), candidate.T);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Euclidean (not squared) distance from a point to a segment, with a near-zero-length segment
    /// treated as its start point.
    /// </summary>
    private static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
    {
        var delta = b - a;
        float denominator = delta.LengthSquared();
        float t = denominator < 0.000000000001f ? 0f : Math.Clamp(Vector2.Dot(point - a, delta) / denominator, 0, 1);
        return Vector2.Distance(point, a + delta * t);
    }

    /// <summary>
    /// Zero for points inside the box.
    /// </summary>
    private static float BoxDistance(Vector3 point, Vector3 min, Vector3 max)
        => Vector3.Distance(point, Vector3.Clamp(point, min, max));

    /// <summary>
    /// Unsigned distance to a ring around the local Y axis between minY and maxY, zero inside;
    /// callers shift the point to move the axis. Radial and vertical excess combine as a
    /// hypotenuse. Example: radius 0.4 from the axis, outer 0.3, and Y inside the range gives 0.1.
    /// </summary>
    private static float RingDistance(Vector3 point, float minY, float maxY, float outer, float inner, BrickPartGeometry? cross = null)
    {
        float radial = new Vector2(point.X, point.Z).Length();
        float outside = MathF.Max(0, radial - outer);
        if (inner > 0)
        {
            // Small inner radii with an axle outline measure, for points inside the outline, the
            // distance to its nearest edge instead of a circular hole.
            if (cross?.AxleHoleOutline.Count > 0 && inner <= 0.150001f)
            {
                if (cross.ContainsHole(point.X, point.Z))
                {
                    float nearest = float.PositiveInfinity;
                    for (int i = 0; i < cross.AxleHoleOutline.Count; i++)
                    {
                        var start = cross.AxleHoleOutline[i];
                        var end = cross.AxleHoleOutline[(i + 1) % cross.AxleHoleOutline.Count];
                        nearest = MathF.Min(nearest, SegmentDistance(new(point.X, point.Z), new((float)start.X, (float)start.Z), new((float)end.X, (float)end.Z)));
                    }
                    outside = MathF.Max(outside, nearest);
                }
            }
            else
            {
                outside = MathF.Max(outside, inner - radial);
            }
        }
        float vertical = point.Y - Math.Clamp(point.Y, minY, maxY);
        return MathF.Sqrt(outside * outside + vertical * vertical);
    }

    /// <summary>
    /// Distance to the leaf sheet: the nearest lobe disc or branch strip in XZ, raised to at least
    /// the depth a point sits inside any hole, then combined with the distance outside the sheet's
    /// Y range.
    /// </summary>
    private static float LeafSheetDistance(BrickPartGeometry geometry, Vector3 point)
    {
        float best = float.PositiveInfinity;
        var flat = new Vector2(point.X, point.Z);
        foreach (var lobe in geometry.LeafLobes)
        {
            best = MathF.Min(best, MathF.Max(0, Vector2.Distance(flat, new((float)lobe.X, (float)lobe.Z)) - (float)lobe.Radius));
        }
        foreach (var branch in geometry.LeafBranches)
        {
            best = MathF.Min(best, MathF.Max(0, SegmentDistance(flat, new((float)branch.AX, (float)branch.AZ), new((float)branch.BX, (float)branch.BZ)) - (float)branch.Width * 0.5f));
        }
        foreach (var hole in geometry.Holes)
        {
            best = MathF.Max(best, MathF.Max(0, (float)hole.Radius - Vector2.Distance(flat, new((float)hole.X, (float)hole.Z))));
        }
        float vertical = point.Y - Math.Clamp(point.Y, (float)geometry.SheetBottomY, (float)geometry.SheetTopY);
        return MathF.Sqrt(best * best + vertical * vertical);
    }

    /// <summary>
    /// Distance to the slope's cross-section in the ZY plane, extruded along X. Points inside the
    /// profile get 0, and points outside get the distance to its nearest edge. Without a profile
    /// the outline is the plain slope: the front lip of 0.1, the ramp up to (0, height), the flat
    /// top and the back wall.
    /// </summary>
    private static float ProfileDistance(BrickPartDefinition part, Vector3 point)
    {
        float halfDepth = (float)part.BodyDepthWorld * 0.5f;
        float height = (float)part.BodyHeightWorld;
        float inside = 0;
        var point2 = new Vector2(point.Z, point.Y);
        void Edge(float az, float ay, float bz, float by) => inside = MathF.Min(inside, SegmentDistance(point2, new(az, ay), new(bz, by)));
        if (point.Z < -halfDepth || point.Z > halfDepth || point.Y < 0 || point.Y > TopAt(part, point.Z))
        {
            inside = SegmentDistance(point2, new(-halfDepth, 0), new(halfDepth, 0));
            var profile = part.Geometry?.TopProfile;
            if (profile is not null && profile.Count > 1)
            {
                Edge(-halfDepth, 0, -halfDepth, (float)profile[0].Y);
                Edge(halfDepth, 0, halfDepth, (float)profile[^1].Y);
                for (int i = 1; i < profile.Count; i++)
                {
                    Edge((float)profile[i - 1].Z, (float)profile[i - 1].Y, (float)profile[i].Z, (float)profile[i].Y);
                }
            }
            else
            {
                Edge(-halfDepth, 0, -halfDepth, 0.1f);
                Edge(-halfDepth, 0.1f, 0, height);
                Edge(0, height, halfDepth, height);
                Edge(halfDepth, height, halfDepth, 0);
            }
        }
        var halfWidth = (float)part.BodyWidthWorld * 0.5f;
        float transverse = MathF.Max(0, MathF.Abs(point.X) - halfWidth);
        return MathF.Sqrt(transverse * transverse + inside * inside);
    }

    /// <summary>
    /// Distance to the arch cross-section in the XY plane, extruded along Z. The outline is the
    /// top, both sides, two base feet ending where the opening circle meets Y 0 at X ±0.5·cos(asin
    /// 0.2), and the arc itself. The arc's nearest point comes from clamping the point's angle
    /// around the circle centre to the arc's span.
    /// </summary>
    private static float ArchDistance(BrickPartDefinition part, Vector3 point)
    {
        float halfWidth = (float)part.BodyWidthWorld * 0.5f;
        float halfDepth = (float)part.BodyDepthWorld * 0.5f;
        float height = (float)part.BodyHeightWorld;
        float inside = 0;
        var point2 = new Vector2(point.X, point.Y);
        if (point.X < -halfWidth || point.X > halfWidth || point.Y < ArchBottom(point.X) || point.Y > height)
        {
            inside = SegmentDistance(point2, new(-halfWidth, height), new(halfWidth, height));
            inside = MathF.Min(inside, SegmentDistance(point2, new(-halfWidth, 0), new(-halfWidth, height)));
            inside = MathF.Min(inside, SegmentDistance(point2, new(halfWidth, 0), new(halfWidth, height)));
            inside = MathF.Min(inside, SegmentDistance(point2, new(-halfWidth, 0), new(-0.5f * MathF.Cos(MathF.Asin(0.2f)), 0)));
            inside = MathF.Min(inside, SegmentDistance(point2, new(0.5f * MathF.Cos(MathF.Asin(0.2f)), 0), new(halfWidth, 0)));
            float angle = Math.Clamp(MathF.Atan2(point.Y + 0.1f, point.X), MathF.Asin(0.2f), MathF.PI - MathF.Asin(0.2f));
            inside = MathF.Min(inside, Vector2.Distance(point2, new(0.5f * MathF.Cos(angle), 0.5f * MathF.Sin(angle) - 0.1f)));
        }
        float transverse = MathF.Max(0, MathF.Abs(point.Z) - halfDepth);
        return MathF.Sqrt(transverse * transverse + inside * inside);
    }

    /// <summary>
    /// Unsigned distance from a local point to the part's solid, zero inside, used by SweepSphere
    /// to size its steps. Any round sections take precedence over the shape; otherwise the shape
    /// chooses leaf, slope, arch, panel or plain box. Stud rings are then merged in with a minimum.
    /// </summary>
    private static float ShapeDistance(BrickPartDefinition part, Vector3 point)
    {
        float value;
        if (part.Geometry?.RoundSections.Count > 0)
        {
            value = float.PositiveInfinity;
            foreach (var section in part.Geometry.RoundSections)
            {
                value = MathF.Min(value, RingDistance(point, (float)section.MinY, (float)section.MaxY, (float)section.OuterRadius, (float)section.InnerRadius, part.Geometry));
            }
        }
        else if (part.Shape == BrickPartShape.Leaf)
        {
            var geometry = part.Geometry!;
            value = LeafSheetDistance(geometry, point);
            foreach (var connector in geometry.LeafConnectors)
            {
                value = MathF.Min(value, RingDistance(point - new Vector3((float)connector.X, 0, (float)connector.Z), 0, (float)geometry.SheetBottomY, 0.2f, 0.15f));
            }
        }
        else if (part.Shape is BrickPartShape.Slope or BrickPartShape.CurvedSlope)
        {
            value = ProfileDistance(part, point);
        }
        else if (part.Shape == BrickPartShape.Arch)
        {
            value = ArchDistance(part, point);
        }
        else if (part.Shape == BrickPartShape.Panel)
        {
            value = float.PositiveInfinity;
            foreach (var solid in PanelSolids)
            {
                value = MathF.Min(value, BoxDistance(point, solid.Min, solid.Max));
            }
        }
        else
        {
            value = BoxDistance(point, new Vector3(-(float)part.BodyWidthWorld * 0.5f, 0, -(float)part.BodyDepthWorld * 0.5f), new Vector3((float)part.BodyWidthWorld * 0.5f, (float)part.BodyHeightWorld, (float)part.BodyDepthWorld * 0.5f));
        }
        foreach (var stud in part.TopStudSpan)
        {
            // Each stud is a ring from the body top to 0.1 above it, with the geometry's stud hole
            // as its inner radius.
            value = MathF.Min(value, RingDistance(point - new Vector3((float)stud.X, 0, (float)stud.Z), (float)part.BodyHeightWorld, (float)part.BodyHeightWorld + 0.1f, 0.15f, (float)(part.Geometry?.TopStudHoleRadiusWorld ?? 0)));
        }
        return value;
    }

    /// <summary>
    /// Sphere-swept linear motion. Returns the fraction of the move at which the sphere first touches the part.
    /// </summary>
    public static bool SweepSphere(BrickPartPlacement part, Vector3 from, Vector3 to, float radius, out float fraction, out Vector3 normal)
    {
        // Defaults returned on every miss or rejected input.
        fraction = 0;
        normal = Vector3.UnitY;
        // Non-finite input and radii outside (0, 4] are rejected with no hit.
        if (!float.IsFinite(radius) || radius <= 0 || radius > 4 || !float.IsFinite(from.X) || !float.IsFinite(from.Y) || !float.IsFinite(from.Z) || !float.IsFinite(to.X) || !float.IsFinite(to.Y) || !float.IsFinite(to.Z))
        {
            return false;
        }
        var start = part.ToLocal(from);
        var delta = part.RotateToLocal(to - from);
        float total = delta.Length();
        float t = 0;
        // Sphere tracing: each step advances by the free gap between the sphere and the nearest
        // surface, so the sphere cannot skip past one. After 128 steps without contact the sweep
        // reports no hit.
        for (int step = 0; step < 128; step++)
        {
            var p = start + delta * t;
            float rawDistance = ShapeDistance(part.Definition, p);
            // Contact is reported within Epsilon of touching, and a start already in contact gives
            // fraction 0.
            if (rawDistance <= radius + Epsilon)
            {
                // Central differences of the distance with a step of 0.0001 point away from the
                // nearest surface and serve as the contact normal.
                var gradient = new Vector3(
                    ShapeDistance(part.Definition, p + Vector3.UnitX * 0.0001f) - ShapeDistance(part.Definition, p - Vector3.UnitX * 0.0001f),
                    ShapeDistance(part.Definition, p + Vector3.UnitY * 0.0001f) - ShapeDistance(part.Definition, p - Vector3.UnitY * 0.0001f),
                    ShapeDistance(part.Definition, p + Vector3.UnitZ * 0.0001f) - ShapeDistance(part.Definition, p - Vector3.UnitZ * 0.0001f));
                // Deep inside the solid the distance is 0 everywhere and the gradient vanishes. In
                // that case the normal falls back to the reverse of the motion, or to +Y for a
                // zero-length move.
                if (gradient.LengthSquared() < 0.000000000001f)
                {
                    gradient = total > 0.00000001f ? -delta / total : Vector3.UnitY;
                }
                fraction = t;
                normal = part.RotateToWorld(Vector3.Normalize(gradient));
                return true;
            }
            if (total < 0.00000001f)
            {
                return false;
            }
            // The gap is converted to a fraction of the move. Example: move length 2, distance 0.7
            // and radius 0.25 advance t by 0.225.
            t += (rawDistance - radius) / total;
            // Passing the end of the move without contact means no hit.
            if (t > 1)
            {
                return false;
            }
        }
        return false;
    }
}
