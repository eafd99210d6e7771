namespace ValteTor.Core;

/// <summary>
/// A shared, exact read of the water column above a site, taken from the block grid.
/// </summary>
public static class WaterSurfaceQuery
{
    public static bool TryFind(World world, int x, int z, out int waterY)
    {
        waterY = -1;
        // y = 1 only tests x and z against the bounds.
        if (world is null || !world.InBounds(x, 1, z))
            return false;
        // Chunks are 16 by 16 columns; the shift and mask stay correct for negative x and z.
        var chunk = world.ChunkAt(x >> 4, z >> 4);
        if (chunk is null)
            return false;
        var lx = x & 15;
        var lz = z & 15;
        // The scan starts two below the ground, never under 1, and stops at Height - 2 so that y +
        // 1 stays inside the column.
        var low = Math.Max(1, chunk.GroundLocal(lx, lz) - 2);
        var high = world.Height - 2;
        for (var y = low; y <= high; y++)
            if (chunk.GetLocal(lx, y, lz) == BlockType.Water && chunk.GetLocal(lx, y + 1, lz) != BlockType.Water)
            {
                waterY = y;
                return true;
            }
        return false;
    }
}
