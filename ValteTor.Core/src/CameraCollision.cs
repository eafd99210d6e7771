using System.Numerics;

namespace ValteTor.Core;

/// <summary>Keeps the third-person camera out of world blocks: when the anchor→camera
/// segment passes through a solid block, the camera is pulled back to just in front of the
/// first hit, so walls and the ceiling never swallow the view.</summary>
public static class CameraCollision
{
    /// <summary>Half-size of the cube around the camera that must stay clear of solid
    /// blocks.</summary>
    public const float Clearance = 0.16f;

    /// <summary>Samples the segment in eighth-block steps and bisects the first hit for a
    /// precise, jitter-free stop. A non-finite anchor leaves the desired point untouched and a
    /// non-finite target falls back to the anchor, so NaN can never pin the camera.</summary>
    public static Vector3 Resolve(World world, Vector3 anchor, Vector3 desired)
    {
        if (world == null) return desired;             // headless/detached: nothing to test
        if (!Finite(anchor)) return desired;           // can't reason about a broken anchor
        if (!Finite(desired)) return anchor;

        Vector3 delta = desired - anchor;
        float length = delta.Length();
        if (length < 1e-4f) return desired;            // camera sits on the anchor already
        if (length > 64f) return anchor;               // runaway follow distance collapses

        // Without this check every sample could hit and the camera would snap to the anchor's
        // blocked position anyway.
        if (Blocked(world, anchor)) return anchor;     // pinned against geometry already

        const float step = 0.125f;
        // One sample per eighth block, at least one; e.g. length 2.05 gives ceil(16.4) = 17
        // samples.
        int samples = Math.Max(1, (int)MathF.Ceiling(length / step));

        float free = 0f;
        for (int i = 1; i <= samples; i++)
        {
            float t = i / (float)samples;
            if (!Blocked(world, anchor + delta * t))
            {
                free = t;
                continue;
            }

            // First hit: bisect [free, t] for the farthest still-clear point.
            float lo = free, hi = t;
            // Nine halvings shrink the bracket to 1/512 of one sample step, under a thousandth of
            // a block at step 0.125.
            for (int j = 0; j < 9; j++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Blocked(world, anchor + delta * mid)) hi = mid;
                else lo = mid;
            }

            // lo is always a point that tested clear, so the camera never ends inside a block;
            // free = 0 is the anchor, already known clear.
            return anchor + delta * lo;
        }

        return desired;
    }

    private static bool Finite(Vector3 p)
    {
        return float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
    }

    /// <summary>True when the camera's bounding cube overlaps any solid block.</summary>
    private static bool Blocked(World world, Vector3 eye)
    {
        // Floor rather than a cast so negative coordinates land in the right cell; with Clearance
        // 0.16 the cube spans at most two cells per axis.
        int x0 = (int)MathF.Floor(eye.X - Clearance);
        int x1 = (int)MathF.Floor(eye.X + Clearance);
        int y0 = (int)MathF.Floor(eye.Y - Clearance);
        int y1 = (int)MathF.Floor(eye.Y + Clearance);
        int z0 = (int)MathF.Floor(eye.Z - Clearance);
        int z1 = (int)MathF.Floor(eye.Z + Clearance);

        for (int y = y0; y <= y1; y++)
        for (int z = z0; z <= z1; z++)
        for (int x = x0; x <= x1; x++)
            if (world.IsSolid(x, y, z)) return true;
        return false;
    }
}

/// <summary>Value equality and hashing for integer grid cell pairs.</summary>
public sealed class CellComparer : IEqualityComparer<(int, int)>
{
    public static readonly CellComparer Instance = new();
    public bool Equals((int, int) a, (int, int) b) => a.Item1 == b.Item1 && a.Item2 == b.Item2;
    /// <summary>
    /// Multiply before XOR so (a, b) and (b, a) usually hash differently; overflow wraps in the
    /// default unchecked context.
    /// </summary>
    public int GetHashCode((int, int) cell) => cell.Item1 * 92821 ^ cell.Item2;
}
