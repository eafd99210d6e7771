namespace ValteTor.Core;

/// <summary>
/// The registry's own list operations and the small block helpers every builder uses.
/// </summary>
public static partial class StructureRegistry
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, StructInfo> Measured = new();

    private static void Add(string name, BlockType icon, System.Action<IBlockSink, int, int, int> build) =>
        All.Add(new Structure(name, icon, build));

    /// <summary>The index of the structure with exactly this name, or -1.</summary>
    public static int IndexOf(string name) => All.FindIndex(s => s.Name == name);

    /// <summary>Builds a structure at (x, y, z), turned by quarter turns around its own centre.</summary>
    public static void BuildRotated(Structure structure, IBlockSink sink, int x, int y, int z, int quarterTurns) =>
        structure.Build(new RotatedSink(sink, x, z, quarterTurns), x, y, z);

    /// <summary>
    /// Height above its base and footprint half-width of a structure, measured once by building it
    /// into a bounds sink; an unknown index or a structure that places nothing measures 0.
    /// </summary>
    public static StructInfo MeasuredInfo(int index)
    {
        if (index < 0 || index >= All.Count) return new StructInfo(0, 0);
        return Measured.GetOrAdd(index, static i =>
        {
            const int BaseY = 64;
            var bounds = new BoundsSink();
            All[i].Build(bounds, 0, BaseY, 0);
            if (!bounds.Any) return new StructInfo(0, 0);
            int radius = Math.Max(Math.Max(-bounds.MinX, bounds.MaxX), Math.Max(-bounds.MinZ, bounds.MaxZ));
            return new StructInfo(bounds.MaxY - BaseY + 1, radius);
        });
    }

    private static void S(IBlockSink w, int x, int y, int z, BlockType type) => w.Set(x, y, z, type);

    /// <summary>Fills the box between two corners, both included, in any corner order.</summary>
    private static void Box(IBlockSink w, int x0, int y0, int z0, int x1, int y1, int z1, BlockType type)
    {
        for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
            for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                    w.Set(x, y, z, type);
    }

    /// <summary>A column of height blocks from y upwards.</summary>
    private static void Col(IBlockSink w, int x, int y, int z, int height, BlockType type)
    {
        for (int h = 0; h < height; h++) w.Set(x, y + h, z, type);
    }

    /// <summary>Only the four sides of the box, every layer from y0 to y1; the inside stays as it was.</summary>
    private static void Walls(IBlockSink w, int x0, int y0, int z0, int x1, int y1, int z1, BlockType type)
    {
        Box(w, x0, y0, z0, x1, y1, z0, type);
        Box(w, x0, y0, z1, x1, y1, z1, type);
        Box(w, x0, y0, z0, x0, y1, z1, type);
        Box(w, x1, y0, z0, x1, y1, z1, type);
    }

    /// <summary>A square one block thick, radius blocks out from (x, z) on every side.</summary>
    private static void Plate(IBlockSink w, int x, int y, int z, int radius, BlockType type) =>
        Box(w, x - radius, y, z - radius, x + radius, y, z + radius, type);

    /// <summary>
    /// A pointed cone height blocks tall from y upwards: each layer a diamond whose radius shrinks
    /// by one every two layers, ending in a single block.
    /// </summary>
    private static void Spike(IBlockSink w, int x, int y, int z, int height, BlockType type)
    {
        for (int layer = 0; layer < height; layer++)
        {
            int radius = (height - 1 - layer) / 2;
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                    if (Math.Abs(dx) + Math.Abs(dz) <= radius)
                        w.Set(x + dx, y + layer, z + dz, type);
        }
    }

    /// <summary>
    /// A four-legged animal facing +x: legs legHeight high under the corners, then a body length
    /// long along x, width wide along z and bodyHeight high on top of them. The head is the
    /// caller's.
    /// </summary>
    private static void Quad(IBlockSink w, int x, int y, int z, int legHeight, int length, int width, int bodyHeight, BlockType body, BlockType legs)
    {
        int x0 = x - length / 2, x1 = x0 + length - 1;
        int z0 = z - (width - 1) / 2, z1 = z0 + width - 1;
        foreach (int lx in new[] { x0, x1 })
            foreach (int lz in new[] { z0, z1 })
                Col(w, lx, y, lz, legHeight, legs);
        Box(w, x0, y + legHeight, z0, x1, y + legHeight + bodyHeight - 1, z1, body);
    }

    private static void BuildBrickRailStation(IBlockSink w, int x, int y, int z)
    {
        // Track along the back, a raised platform under a red canopy and a red station hall
        // that opens onto both the platform and the street.
        AttractionSite(w, x, y, z, 22, 16, 14, BlockType.Stone);
        Box(w, x - 22, y, z - 13, x + 22, y, z - 8, BlockType.Grind);
        for (int dx = -22; dx <= 22; dx += 2)
            Box(w, x + dx, y, z - 12, x + dx, y, z - 9, BlockType.OakPlanks);
        foreach (int rail in new[] { -12, -9 })
            Box(w, x - 22, y + 1, z + rail, x + 22, y + 1, z + rail, BlockType.Leisteen);

        // The platform edge facing the track is yellow.
        Box(w, x - 18, y + 1, z - 7, x + 18, y + 1, z - 3, BlockType.StoneBricks);
        Box(w, x - 18, y + 1, z - 7, x + 18, y + 1, z - 7, BlockType.WoolYellow);
        foreach (int sx in new[] { -16, 16 })
            Col(w, x + sx, y + 2, z - 4, 4, BlockType.WoolWhite);
        Box(w, x - 17, y + 6, z - 7, x + 17, y + 6, z - 3, BlockType.WoolRed);
        foreach (int lx in new[] { -10, 10 })
            S(w, x + lx, y + 2, z - 6, BlockType.Lantern);
        BrickActivityBenches(w, x - 8, y + 1, z - 5);
        S(w, x + 6, y + 2, z - 4, BlockType.Staandeklok);

        Box(w, x - 11, y + 1, z - 1, x + 11, y + 1, z + 7, BlockType.OakPlanks);
        Walls(w, x - 12, y + 1, z - 2, x + 12, y + 7, z + 8, BlockType.WoolRed);
        Box(w, x - 13, y + 8, z - 3, x + 13, y + 8, z + 9, BlockType.Leisteen);
        BrickSetWindows(w, x, y, z, -9, 11, 8, 3);
        // Doorways onto the platform and onto the street, with a step down at the street side.
        Box(w, x - 1, y + 2, z - 2, x + 1, y + 4, z - 2, BlockType.Air);
        Box(w, x - 1, y + 2, z + 8, x + 1, y + 4, z + 8, BlockType.Air);
        Box(w, x - 1, y + 1, z + 9, x + 1, y + 1, z + 9, BlockType.StoneBricks);
        S(w, x - 8, y + 2, z + 4, BlockType.Tafel);
        S(w, x - 8, y + 2, z + 3, BlockType.Stoel);

        BrickSetDoorArch(w, x + 5, y, z + 12, BlockType.WoolRed);
        BrickSetControl(w, x, y, z, 14);
    }

    private static void BuildBrickSpaceBase(IBlockSink w, int x, int y, int z)
    {
        // A rocket on its launch pad beside a gantry, and a glass dome with a starry floor.
        AttractionSite(w, x, y, z, 22, 20, 24, BlockType.Leisteen);
        Box(w, x + 6, y, z - 14, x + 18, y, z - 2, BlockType.Graniet);
        Walls(w, x + 6, y, z - 14, x + 18, y, z - 2, BlockType.WoolYellow);

        Box(w, x + 11, y + 1, z - 9, x + 13, y + 16, z - 7, BlockType.WoolWhite);
        Box(w, x + 11, y + 17, z - 9, x + 13, y + 17, z - 7, BlockType.WoolRed);
        Col(w, x + 12, y + 18, z - 8, 2, BlockType.WoolRed);
        // Fins on all four sides at the foot of the rocket.
        Box(w, x + 10, y + 1, z - 8, x + 14, y + 3, z - 8, BlockType.WoolRed);
        Box(w, x + 12, y + 1, z - 10, x + 12, y + 3, z - 6, BlockType.WoolRed);
        S(w, x + 12, y + 12, z - 6, BlockType.Glass);

        Col(w, x + 16, y + 1, z - 8, 18, BlockType.Koper);
        Box(w, x + 14, y + 14, z - 8, x + 15, y + 14, z - 8, BlockType.Koper);
        S(w, x + 16, y + 19, z - 8, BlockType.Lamp);

        const int Dome = 7;
        for (int dx = -Dome; dx <= Dome; dx++)
            for (int dz = -Dome; dz <= Dome; dz++)
            {
                int flat = dx * dx + dz * dz;
                if (flat > Dome * Dome) continue;
                S(w, x - 10 + dx, y, z + 3 + dz, BlockType.Sterrenhemel);
                for (int dy = 1; dy <= Dome; dy++)
                {
                    // Only the shell between radius 6 and 7 is glass; the inside stays open.
                    int r2 = flat + dy * dy;
                    if (r2 > (Dome - 1) * (Dome - 1) && r2 <= Dome * Dome)
                        S(w, x - 10 + dx, y + dy, z + 3 + dz, BlockType.Glass);
                }
            }
        Box(w, x - 11, y + 1, z + 3 + Dome - 1, x - 9, y + 3, z + 3 + Dome, BlockType.Air);
        Col(w, x - 10, y + Dome + 1, z + 3, 4, BlockType.Koper);
        S(w, x - 10, y + Dome + 5, z + 3, BlockType.Lamp);
        S(w, x - 12, y + 1, z + 1, BlockType.Telescoop);

        BrickSetDoorArch(w, x + 5, y, z + 15, BlockType.WoolBlue);
        BrickSetControl(w, x, y, z, 17);
    }
}
