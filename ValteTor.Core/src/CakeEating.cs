/*
 * Models cake blocks as up to six 60-degree pie slices in the block's XZ plane and answers point,
 * box and ray queries against exactly those slices. Each remaining slice is a convex hexagon made
 * of the block centre and five arc points. SliceVertex builds these hexagons, and
 * ContainsCakePoint, Overlaps and RayFood all share them. TryBounds wraps the remaining slices in
 * a box, which Overlaps uses as a quick reject. Cake and fruit cake each step down through
 * NextBite from six portions to Air. Edible blocks that are not cakes, such as the cupcake, are
 * treated as the full unit cube.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>Cake geometry: every remaining portion is a pie slice around the
/// block centre, and the renderer and collider share the same polygon.
/// A cupcake is a single portion that uses the full block bounds.</summary>
public static class CakeEating
{
    /// <summary>
    /// Local block units: slices are centred at (0.5, 0.5) in XZ, reach 0.43 outward and span 0.05
    /// to 0.55 in height.
    /// </summary>
    public const float FruitCakeCenter = 0.5f;
    public const float FruitCakeRadius = 0.43f;
    public const float FruitCakeBottom = 0.05f;
    public const float FruitCakeTop = 0.55f;
    /// <summary>
    /// Six slices of PI/3 make a full circle. Each slice's arc is split into four segments, which
    /// gives five arc points.
    /// </summary>
    public const float FruitCakeSliceRadians = MathF.PI / 3f;
    public const int FruitCakeArcSegments = 4;

    public static bool IsFruitCake(BlockType block)
        => block >= BlockType.FruitCake && block <= BlockType.FruitCake5;

    /// <summary>
    /// Uses enum order: every value from Cake5 through Cake1, and from FruitCake5 through
    /// FruitCake1, counts as partial.
    /// </summary>
    public static bool IsPartialCake(BlockType block)
        => block is >= BlockType.Cake5 and <= BlockType.Cake1
            or >= BlockType.FruitCake5 and <= BlockType.FruitCake1;

    public static bool IsCake(BlockType block)
        => block == BlockType.Cake || IsPartialCake(block) || IsFruitCake(block);

    public static bool IsEdible(BlockType block)
        => IsCake(block) || block == BlockType.Cupcake;

    /// <summary>
    /// Unknown blocks give 0, so the slice loops in the queries below run zero times.
    /// </summary>
    public static int Portions(BlockType block) => block switch
    {
        BlockType.Cake => 6,
        BlockType.Cake5 => 5,
        BlockType.Cake4 => 4,
        BlockType.Cake3 => 3,
        BlockType.Cake2 => 2,
        BlockType.Cupcake => 1,
        BlockType.Cake1 => 1,
        BlockType.FruitCake => 6,
        BlockType.FruitCake5 => 5,
        BlockType.FruitCake4 => 4,
        BlockType.FruitCake3 => 3,
        BlockType.FruitCake2 => 2,
        BlockType.FruitCake1 => 1,
        _ => 0
    };

    /// <summary>
    /// Each bite removes one portion. The last portion and a cupcake turn into Air, and non-edible
    /// blocks are returned unchanged.
    /// </summary>
    public static BlockType NextBite(BlockType block) => block switch
    {
        BlockType.Cake => BlockType.Cake5,
        BlockType.Cake5 => BlockType.Cake4,
        BlockType.Cake4 => BlockType.Cake3,
        BlockType.Cake3 => BlockType.Cake2,
        BlockType.Cake2 => BlockType.Cake1,
        BlockType.Cupcake => BlockType.Air,
        BlockType.Cake1 => BlockType.Air,
        BlockType.FruitCake => BlockType.FruitCake5,
        BlockType.FruitCake5 => BlockType.FruitCake4,
        BlockType.FruitCake4 => BlockType.FruitCake3,
        BlockType.FruitCake3 => BlockType.FruitCake2,
        BlockType.FruitCake2 => BlockType.FruitCake1,
        BlockType.FruitCake1 => BlockType.Air,
        _ => block
    };

    /// <summary>
    /// Maps every cake stage to its whole form, for example Cake3 to Cake and FruitCake2 to
    /// FruitCake.
    /// </summary>
    public static BlockType CanonicalBlock(BlockType block)
        => IsFruitCake(block) ? BlockType.FruitCake
            : IsPartialCake(block) ? BlockType.Cake
            : block;

    /// <summary>
    /// The angle is in radians from +X toward +Z, and the Y of the returned Vector2 is the block's
    /// Z.
    /// </summary>
    public static Vector2 FruitCakePoint(float angle, float radius = FruitCakeRadius)
        => new(
            FruitCakeCenter + MathF.Cos(angle) * radius,
            FruitCakeCenter + MathF.Sin(angle) * radius);

    /// <summary>
    /// Vertex 0 is the centre. Vertices 1 to 5 follow the arc at slice·60° plus 0, 15, 30, 45 and
    /// 60 degrees, so the six vertices run counterclockwise and form a convex polygon.
    /// </summary>
    private static Vector2 SliceVertex(int slice, int vertex) => vertex == 0
        ? new Vector2(FruitCakeCenter, FruitCakeCenter)
        : FruitCakePoint(
            (slice + ((vertex - 1f) / FruitCakeArcSegments)) * FruitCakeSliceRadians,
            FruitCakeRadius);

    public static Vector3 BiteTarget(BlockType block)
    {
        if (IsCake(block))
        {
            // Aims at the middle of the remaining arc, at half the radius. Example: 4 portions
            // cover 0° to 240°, so the angle is 120° and the target is about (0.39, 0.30, 0.69).
            var angle = Portions(block) * FruitCakeSliceRadians * 0.5f;
            var p = FruitCakePoint(angle, FruitCakeRadius * 0.5f);
            return new Vector3(p.X, 0.30f, p.Y);
        }

        // Other blocks use the centre of their bounds. For non-edible blocks TryBounds still
        // outputs the unit cube, which gives (0.5, 0.5, 0.5).
        TryBounds(block, out var min, out var max);
        return (min + max) * 0.5f;
    }

    /// <summary>True when the point lies on a remaining slice.</summary>
    public static bool ContainsCakePoint(BlockType block, Vector2 point)
    {
        if (!IsCake(block)) return false;

        // The point is on the cake if it lies inside any one remaining slice.
        for (var slice = 0; slice < Portions(block); slice++)
        {
            var contains = true;
            for (var vertex = 0; vertex < 6; vertex++)
            {
                var start = SliceVertex(slice, vertex);
                var delta = SliceVertex(slice, (vertex + 1) % 6) - start;
                var relative = point - start;
                // Cross product of the edge and the point offset. A negative value puts the point
                // to the right of a counterclockwise edge, which is outside. The tolerance counts
                // points on an edge as inside.
                if (delta.X * relative.Y - delta.Y * relative.X < -0.000001f)
                {
                    contains = false;
                    break;
                }
            }

            if (contains) return true;
        }

        return false;
    }

    public static bool ContainsCakePoint(BlockType block, float localX, float localZ)
        => ContainsCakePoint(block, new Vector2(localX, localZ));

    // Compatibility names for existing app/tool callers.
    public static bool ContainsFruitCakePoint(BlockType block, Vector2 point)
        => ContainsCakePoint(block, point);
    public static bool ContainsFruitCakePoint(BlockType block, float localX, float localZ)
        => ContainsCakePoint(block, localX, localZ);

    public static bool TryBounds(BlockType block, out Vector3 min, out Vector3 max)
    {
        // The outputs start as the unit cube, so callers still get usable bounds when false is
        // returned for non-edible blocks.
        min = Vector3.Zero;
        max = Vector3.One;
        if (!IsEdible(block)) return false;
        if (IsCake(block))
        {
            // Starting from the centre column keeps the slice apex inside the box. The box then
            // grows over every arc point of the remaining slices: 4 per portion plus the closing
            // point. Example: one portion covers 0° to 60°, giving X 0.5..0.93 and Z 0.5..about
            // 0.87.
            min = new Vector3(FruitCakeCenter, FruitCakeBottom, FruitCakeCenter);
            max = new Vector3(FruitCakeCenter, FruitCakeTop, FruitCakeCenter);
            for (var i = 0; i <= Portions(block) * FruitCakeArcSegments; i++)
            {
                var p = FruitCakePoint(
                    i * FruitCakeSliceRadians / FruitCakeArcSegments,
                    FruitCakeRadius);
                min.X = MathF.Min(min.X, p.X);
                min.Z = MathF.Min(min.Z, p.Y);
                max.X = MathF.Max(max.X, p.X);
                max.Z = MathF.Max(max.Z, p.Y);
            }

            return true;
        }

        // Other edible blocks, such as the cupcake, fill the whole unit cube.
        return true;
    }

    internal static bool Overlaps(BlockType block, int x, int y, int z,
        Vector3 min, Vector3 max)
    {
        // Blocks without edible bounds are tested as a full unit cube.
        if (!TryBounds(block, out var localMin, out var localMax))
        {
            localMin = Vector3.Zero;
            localMax = Vector3.One;
        }

        var offset = new Vector3(x, y, z);
        localMin += offset;
        localMax += offset;

        // Box test against the block's world-space bounds. The comparisons are strict, so faces
        // that only touch do not overlap.
        if (!(min.X < localMax.X && max.X > localMin.X
            && min.Y < localMax.Y && max.Y > localMin.Y
            && min.Z < localMax.Z && max.Z > localMin.Z))
            return false;

        // From here on only the XZ footprint is checked, because the box test has already settled
        // the height.
        if (!IsCake(block)) return true;

        var local2Min = new Vector2(min.X - x, min.Z - z);
        var local2Max = new Vector2(max.X - x, max.Z - z);

        // Separating-axis test between the XZ rectangle of the query box and each slice hexagon.
        // Axes -2 and -1 are the box's X and Z directions, and axes 0 to 5 are the normals of the
        // six slice edges. If any one slice has no separating axis, the shapes overlap.
        for (var slice = 0; slice < Portions(block); slice++)
        {
            var separated = false;
            for (var axis = -2; axis < 6; axis++)
            {
                Vector2 normal;
                float vMin, vMax;
                if (axis == -2)
                {
                    normal = Vector2.UnitX;
                }
                else if (axis == -1)
                {
                    normal = Vector2.UnitY;
                }
                else
                {
                    var edge = SliceVertex(slice, (axis + 1) % 6) - SliceVertex(slice, axis);
                    normal = new Vector2(edge.Y, -edge.X);
                }

                vMin = float.PositiveInfinity;
                vMax = float.NegativeInfinity;
                for (var vertex = 0; vertex < 6; vertex++)
                {
                    var value = Vector2.Dot(SliceVertex(slice, vertex), normal);
                    vMin = MathF.Min(vMin, value);
                    vMax = MathF.Max(vMax, value);
                }

                // Projects the rectangle by picking, per component, the corner that gives the
                // smallest or largest dot product with the normal.
                var boxMin = normal.X * (normal.X >= 0 ? local2Min.X : local2Max.X)
                    + normal.Y * (normal.Y >= 0 ? local2Min.Y : local2Max.Y);
                var boxMax = normal.X * (normal.X >= 0 ? local2Max.X : local2Min.X)
                    + normal.Y * (normal.Y >= 0 ? local2Max.Y : local2Min.Y);
                // Projections that only touch count as separated, which matches the strict box
                // test above.
                if (boxMin >= vMax || boxMax <= vMin)
                {
                    separated = true;
                    break;
                }
            }

            if (!separated) return true;
        }

        return false;
    }

    /// <summary>
    /// Gives the nearest entry distance, measured in lengths of direction, and the normal of the
    /// face hit. Blocks that are not cakes fall back to a box cast against the output of TryBounds.
    /// </summary>
    internal static bool RayFood(BlockType block, Vector3 origin, Vector3 direction,
        out float distance, out Vector3 normal)
    {
        if (!IsCake(block))
        {
            TryBounds(block, out var min, out var max);
            return RayBounds(origin, direction, min, max, out distance, out normal);
        }

        // Clips the ray against each slice as a convex prism with a bottom, a top and six side
        // planes, keeping the nearest entry over all slices. On a miss, distance stays at
        // +infinity and the method returns false.
        distance = float.PositiveInfinity;
        normal = Vector3.Zero;
        for (var slice = 0; slice < Portions(block); slice++)
        {
            // Entry starts at 0, so a ray that starts inside a slice reports distance 0 with a
            // zero normal.
            var entry = 0.0f;
            var exit = float.PositiveInfinity;
            var entryNormal = Vector3.Zero;
            var inside = true;
            for (var axis = -2; axis < 6; axis++)
            {
                Vector3 planeNormal;
                float planeDistance;
                if (axis == -2)
                {
                    // Each plane is a normal n and an offset d, with the inside where n·p ≤ d.
                    // Here -Y with -0.05 expresses y ≥ 0.05.
                    planeNormal = -Vector3.UnitY;
                    planeDistance = -FruitCakeBottom;
                }
                else if (axis == -1)
                {
                    planeNormal = Vector3.UnitY;
                    planeDistance = FruitCakeTop;
                }
                else
                {
                    var start = SliceVertex(slice, axis);
                    var edge = SliceVertex(slice, (axis + 1) % 6) - start;
                    // The right-hand normal of a counterclockwise edge points outward. It is
                    // normalised so that d is a true distance.
                    var n2 = Vector2.Normalize(new Vector2(edge.Y, -edge.X));
                    planeNormal = new Vector3(n2.X, 0, n2.Y);
                    planeDistance = Vector2.Dot(n2, start);
                }

                var facing = Vector3.Dot(planeNormal, direction);
                // A positive signedDistance means the origin is on the inside of this plane.
                var signedDistance = planeDistance - Vector3.Dot(planeNormal, origin);
                // A ray parallel to a plane misses the slice if its origin is outside that plane;
                // otherwise the plane does not limit it.
                if (MathF.Abs(facing) < 0.0000001f)
                {
                    if (signedDistance < -0.000001f)
                    {
                        inside = false;
                        break;
                    }

                    continue;
                }

                var hit = signedDistance / facing;
                // Moving against the normal enters the half-space, so the latest entry wins.
                // Moving along the normal leaves it, so the earliest exit wins.
                if (facing < 0)
                {
                    if (hit > entry)
                    {
                        entry = hit;
                        entryNormal = planeNormal;
                    }
                }
                else
                {
                    exit = MathF.Min(exit, hit);
                }

                if (entry > exit + 0.000001f)
                {
                    inside = false;
                    break;
                }
            }

            // The check exit ≥ 0 rejects slices that lie wholly behind the origin.
            if (inside && exit >= 0 && entry < distance)
            {
                distance = entry;
                normal = entryNormal;
            }
        }

        return float.IsFinite(distance);
    }

    internal static bool RayBounds(Vector3 origin, Vector3 direction,
        Vector3 min, Vector3 max, out float distance, out Vector3 normal)
    {
        // Slab test over X, Y and Z, using the same parametric distance as RayFood.
        var entry = float.NegativeInfinity;
        var exit = float.PositiveInfinity;
        normal = Vector3.Zero;

        for (var axis = 0; axis < 3; axis++)
        {
            var start = axis switch { 0 => origin.X, 1 => origin.Y, _ => origin.Z };
            var delta = axis switch { 0 => direction.X, 1 => direction.Y, _ => direction.Z };
            var low = axis switch { 0 => min.X, 1 => min.Y, _ => min.Z };
            var high = axis switch { 0 => max.X, 1 => max.Y, _ => max.Z };

            // On an axis the ray runs parallel to, the ray either misses outright or is not
            // limited at all.
            if (MathF.Abs(delta) < 0.0000001f)
            {
                if (start < low || start > high)
                {
                    distance = 0;
                    return false;
                }
                continue;
            }

            var t0 = (low - start) / delta;
            var t1 = (high - start) / delta;
            var axisNormal = axis switch { 0 => Vector3.UnitX, 1 => Vector3.UnitY, _ => Vector3.UnitZ };
            // The face normal points against the ray's travel on that axis, for example -X for a
            // ray moving toward +X.
            axisNormal *= delta > 0 ? -1 : 1;
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > entry)
            {
                entry = t0;
                normal = axisNormal;
            }
            exit = MathF.Min(exit, t1);
            if (entry > exit)
            {
                distance = 0;
                return false;
            }
        }

        // An origin inside the box gives distance 0. A box wholly behind the origin has exit below
        // 0, so the method returns false.
        distance = MathF.Max(0, entry);
        return exit >= distance;
    }
}
