using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Amanatides-Woo DDA. The direction is normalized first, so the reach means blocks, and the
/// reach is trimmed by the world's surface chart before the walk starts.
/// </summary>
public static class VoxelRay
{
    public static RayHit Cast(World w, Vector3 origin, Vector3 dir, float maxDist)
    {
        // Parts sit free of the grid, so they cannot be found by walking it.
        if (w.PartWorld != null)
            return w.RaycastPartInteraction(origin, dir, maxDist);
        // A zero direction normalizes to NaN components, so every step below is then inf or NaN
        // and the walk ends at once.
        dir = Vector3.Normalize(dir);
        // Only the trimmed length bounds the walk and the hits; the device test is given the same
        // length.
        maxDist = w.SurfaceChartRayLength(origin, dir, maxDist);
        var hasDevice = w.TryRaycastCircuitDevice(origin, dir, maxDist, out var deviceHit, out var deviceDistance);
        var x = (int)MathF.Floor(origin.X);
        var y = (int)MathF.Floor(origin.Y);
        var z = (int)MathF.Floor(origin.Z);
        var sx = dir.X > 0 ? 1 : dir.X < 0 ? -1 : 0;
        var sy = dir.Y > 0 ? 1 : dir.Y < 0 ? -1 : 0;
        var sz = dir.Z > 0 ? 1 : dir.Z < 0 ? -1 : 0;
        const float inf = float.PositiveInfinity;
        // tdx is the ray length needed to cross one whole cell along X, so for dir.X = 0.5 it is
        // 2.
        var tdx = sx != 0 ? MathF.Abs(1f / dir.X) : inf;
        var tdy = sy != 0 ? MathF.Abs(1f / dir.Y) : inf;
        var tdz = sz != 0 ? MathF.Abs(1f / dir.Z) : inf;
        // tmx is the length to the first X boundary: from x = 2.25 heading +X that is 0.75 * tdx.
        var tmx = sx != 0 ? NextBound(origin.X, x, sx) * tdx : inf;
        var tmy = sy != 0 ? NextBound(origin.Y, y, sy) * tdy : inf;
        var tmz = sz != 0 ? NextBound(origin.Z, z, sz) * tdz : inf;
        var px = x;
        var py = y;
        var pz = z;
        var t = 0f;
        // 512 steps bounds the walk.
        for (var i = 0; i < 512 && t <= maxDist; i++)
        {
            // The walk visits cells in order of entry, so the first cell past a device's own
            // entry ends the search: nothing later could be the one under your eye.
            if (hasDevice && deviceDistance <= t)
                return deviceHit;
            if (w.InBounds(x, y, z))
            {
                var b = w.Get(x, y, z);
                if (CakeEating.IsCake(b))
                {
                    // A cake answers with its own shape and hands back the face the ray came in by,
                    // snapped to its dominant axis. A miss walks on to the next cell.
                    var cell = new Vector3(x, y, z);
                    if (CakeEating.RayFood(b, origin - cell, dir, out var bite, out var biteFace) && bite <= maxDist)
                    {
                        if (hasDevice && deviceDistance <= bite) return deviceHit;
                        // This check repeats the outer one, so b is always a cake at this point.
                        if (CakeEating.IsCake(b))
                        {
                            var abs = Vector3.Abs(biteFace);
                            biteFace = abs.Y >= abs.X && abs.Y >= abs.Z
                                ? Vector3.UnitY * Math.Sign(biteFace.Y)
                                : abs.X >= abs.Z
                                    ? Vector3.UnitX * Math.Sign(biteFace.X)
                                    : Vector3.UnitZ * Math.Sign(biteFace.Z);
                        }
                        // The neighbour cell is taken from the snapped face, not from the previous
                        // cell, because the hit lies inside the cake's own shape.
                        return new RayHit { Hit = true, X = x, Y = y, Z = z,
                            NX = x + (int)biteFace.X, NY = y + (int)biteFace.Y, NZ = z + (int)biteFace.Z,
                            Block = b };
                    }
                }
                // Air and cells that cannot be selected are walked through.
                else if (b != BlockType.Air && BlockRegistry.Get(b).Selectable)
                    return new RayHit { Hit = true, X = x, Y = y, Z = z, NX = px, NY = py, NZ = pz, Block = b };
            }
            // The previous cell becomes the face neighbour for a hit in the next cell.
            px = x;
            py = y;
            pz = z;
            // Ties go to X, then Y, so a ray through an edge or corner steps one axis at a time
            // and never skips a cell.
            if (tmx <= tmy && tmx <= tmz)
            {
                x += sx; t = tmx; tmx += tdx;
            }
            else if (tmy <= tmz)
            {
                y += sy; t = tmy; tmy += tdy;
            }
            else
            {
                z += sz; t = tmz; tmz += tdz;
            }
        }
        // Past the step limit or the range, a device still found counts as the hit.
        return hasDevice ? deviceHit : new RayHit { Hit = false };

        // Distance from s to the cell boundary ahead in the step direction, in cell units: 0 to 1.
        static float NextBound(float s, int p, int sign) => sign > 0 ? p + 1 - s : s - p;
    }
}
