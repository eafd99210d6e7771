/*
 * Builds attractions and small pieces by writing blocks through an IBlockSink at offsets from an
 * origin. It also supplies sinks that sit between a structure's Build delegate and its target.
 * RotatedSink turns coordinates about a centre and passes them to an inner sink, ClipSink keeps
 * only writes inside one chunk, and BoundsSink records the extent of non-air writes instead of
 * storing them. Builders rely on write order: clearing and overlay steps come after what they
 * replace.
 */
namespace ValteTor.Core;

/// <summary>
/// The registered buildable structures, available to the hotbar.
/// </summary>
public static partial class StructureRegistry
{
    /// <summary>
    /// A 5x5 plank floor at y+1 with three-log corner posts and a stripe band on the z+2 side.
    /// </summary>
    private static void AttractionStall(IBlockSink w, int x, int y, int z, BlockType stripe)
    {
        Box(w, x - 2, y + 1, z - 2, x + 2, y + 1, z + 2, BlockType.OakPlanks);
        foreach (int dx in new[] { -2, 2 }) foreach (int dz in new[] { -2, 2 }) Col(w, x + dx, y + 2, z + dz, 3, BlockType.OakLog);
        Box(w, x - 2, y + 2, z + 2, x + 2, y + 3, z + 2, stripe);
        S(w, x, y + 2, z - 2, BlockType.OakPlanks);
        // -2 % 2, 0 % 2 and 2 % 2 are 0, giving stripe columns; -1 % 2 and 1 % 2 are not, giving
        // white.
        for (int dx = -2; dx <= 2; dx++) Box(w, x + dx, y + 5, z - 2, x + dx, y + 5, z + 2, dx % 2 == 0 ? stripe : BlockType.WoolWhite);
    }

    private static void BuildAttractionPool(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 16, 16, 10, BlockType.StoneBricks);
        Box(w, x - 14, y + 1, z - 10, x + 14, y + 3, z + 10, BlockType.Marble);
        // Written after the marble so that, for the inner 21x13 cells, water is the later write.
        Box(w, x - 10, y + 1, z - 6, x + 10, y + 3, z + 6, BlockType.Water);
        // Outside the +z rim the steps rise toward it: one layer at z+14, two at z+13, three at
        // z+11 and z+12.
        Box(w, x - 2, y + 1, z + 14, x + 2, y + 1, z + 14, BlockType.Marble); Box(w, x - 2, y + 1, z + 13, x + 2, y + 2, z + 13, BlockType.Marble); Box(w, x - 2, y + 1, z + 11, x + 2, y + 3, z + 12, BlockType.Marble);
        // Inside the water area they overwrite it, from three layers at z+5..z+6 down to one at
        // z+3.
        Box(w, x - 2, y + 1, z + 3, x + 2, y + 1, z + 3, BlockType.Marble); Box(w, x - 2, y + 1, z + 4, x + 2, y + 2, z + 4, BlockType.Marble); Box(w, x - 2, y + 1, z + 5, x + 2, y + 3, z + 6, BlockType.Marble);
        Walls(w, x - 14, y + 4, z - 10, x + 14, y + 4, z + 10, BlockType.Glass);
        // Cuts a gap 5 wide and 3 high in the glass at the z+10 edge, in line with the steps.
        Box(w, x - 2, y + 4, z + 10, x + 2, y + 6, z + 10, BlockType.Air);
        foreach (int side in new[] { -13, 13 })
        {
            // Three two-block plank rows per side, each with wool above the second block: pink at
            // x-13, blue at x+13.
            foreach (int posInSide in new[] { -4, 2, 7 })
            {
                Box(w, x + side, y + 4, z + posInSide, x + side, y + 4, z + posInSide + 1, BlockType.OakPlanks);
                S(w, x + side, y + 5, z + posInSide + 1, side < 0 ? BlockType.WoolPink : BlockType.WoolBlue);
            }
        }
        Col(w, x + 12, y + 4, z - 8, 5, BlockType.OakLog);
        Box(w, x + 11, y + 8, z - 9, x + 13, y + 8, z - 7, BlockType.WoolRed);
        Box(w, x + 11, y + 10, z - 9, x + 13, y + 10, z - 7, BlockType.WoolWhite);
        Col(w, x + 11, y + 9, z - 9, 2, BlockType.OakLog);
        Col(w, x + 13, y + 9, z - 9, 2, BlockType.OakLog);
    }

    private static void BuildAttractionStation(IBlockSink w, int x, int y, int z)
    {
        // All of it lies from x+3 to x+15, on the +x side of the origin, and that space is set to
        // air before anything else.
        Box(w, x + 3, y, z - 10, x + 15, y + 7, z + 10, BlockType.Air);
        Box(w, x + 3, y - 1, z - 10, x + 15, y - 1, z + 10, BlockType.StoneBricks);
        Box(w, x + 3, y - 1, z - 10, x + 3, y - 1, z + 10, BlockType.WoolYellow);
        Box(w, x + 8, y - 1, z - 6, x + 15, y - 1, z + 6, BlockType.OakPlanks);
        // The following air box hollows the brick shell. A doorway three wide and three high is
        // then cut at z-1..z+1 in the x+8 wall, with glass at z-4..z-3 and z+3..z+4.
        Walls(w, x + 8, y, z - 6, x + 15, y + 3, z + 6, BlockType.Bricks);
        Box(w, x + 9, y, z - 5, x + 14, y + 3, z + 5, BlockType.Air);
        Box(w, x + 8, y, z - 1, x + 8, y + 2, z + 1, BlockType.Air);
        foreach (int zDoor in new[] { -4, 3 }) Box(w, x + 8, y + 1, z + zDoor, x + 8, y + 2, z + zDoor + 1, BlockType.Glass);
        Box(w, x + 9, y + 4, z - 6, x + 15, y + 4, z + 6, BlockType.Leisteen);
        Box(w, x + 4, y + 4, z - 9, x + 8, y + 4, z + 9, BlockType.WoolRed);
        foreach (int ix in new[] { -9, 9 }) Col(w, x + 7, y, z + ix, 4, BlockType.OakLog);
        foreach (int offZ in new[] { -6, 5 }) Box(w, x + 6, y, z + offZ, x + 6, y, z + offZ + 1, BlockType.OakPlanks);
        S(w, x + 14, y, z + 4, BlockType.Lantern);
        Col(w, x + 11, y + 5, z, 2, BlockType.Koper);
        S(w, x + 11, y + 7, z, BlockType.Gold);
    }

    private static void BuildAttractionPicnicPark(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 12, 12, 7, BlockType.Grass);
        Box(w, x - 1, y, z - 12, x + 1, y, z + 12, BlockType.Path);
        Box(w, x - 12, y, z - 1, x + 12, y, z + 1, BlockType.Path);
        // The tables sit at (-7,-6) and (7,6): a five-long top at y+2 on two log legs, with bench
        // rows two blocks away on either side in z.
        foreach ((int tableX, int tableZ) in new[] { (-7, -6), (7, 6) })
        {
            Box(w, x + tableX - 2, y + 2, z + tableZ, x + tableX + 2, y + 2, z + tableZ, BlockType.OakPlanks);
            Col(w, x + tableX - 1, y + 1, z + tableZ, 1, BlockType.OakLog); Col(w, x + tableX + 1, y + 1, z + tableZ, 1, BlockType.OakLog);
            foreach (int side in new[] { -2, 2 })
            {
                Box(w, x + tableX - 2, y + 1, z + tableZ + side, x + tableX + 2, y + 1, z + tableZ + side, BlockType.OakPlanks);
                // Written after the bench row, so it replaces the row's middle plank.
                S(w, x + tableX, y + 1, z + tableZ + side, BlockType.Bank);
            }
        }
        AttractionTree(w, x - 8, y, z + 8, false); AttractionTree(w, x + 8, y, z - 8, false);
        foreach (int flowerX in new[] { -5, 5 }) foreach (int flowerZ in new[] { -10, 10 }) S(w, x + flowerX, y + 1, z + flowerZ, BlockType.FlowerRed);
    }

    private static void AttractionTree(IBlockSink w, int x, int y, int z, bool snowy)
    {
        // A trunk from y+1 to y+5. With snowy set, the y+5 layer and the y+7 top become snow.
        Col(w, x, y + 1, z, 5, BlockType.OakLog);
        Plate(w, x, y + 4, z, 2, BlockType.Leaves); Plate(w, x, y + 5, z, 2, snowy ? BlockType.Snow : BlockType.Leaves); Plate(w, x, y + 6, z, 1, BlockType.Leaves); S(w, x, y + 7, z, snowy ? BlockType.Snow : BlockType.Leaves);
    }

    /// <summary>A 3x3 wool cloth one block above the given floor height.</summary>
    private static void PlaceTableCloth(int cx, int cz, int fy, BlockType wool, ref BuildContext ctx)
    { for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++) S(ctx.w, ctx.x + cx + dx, ctx.y + fy + 1, ctx.z + cz + dz, wool); }

    /// <summary>A small garden tree: one log with a top block.</summary>
    private static void PlaceGardenTree(int cx, int cz, int fy, BlockType top, ref BuildContext ctx)
    { S(ctx.w, ctx.x + cx, ctx.y + fy + 1, ctx.z + cz, BlockType.OakLog); S(ctx.w, ctx.x + cx, ctx.y + fy + 2, ctx.z + cz, top); }

    /// <summary>Small stone hut with a door, a switch, a diamond and a lantern.</summary>
    private static void BuildStoneHut(int vx, int vy, int vz, ref BuildContext ctx)
    {
        const BlockType S2 = BlockType.StoneBricks, D = BlockType.Deur, Sc = BlockType.Schakelaar;
        const BlockType Di = BlockType.Diamond, Gl = BlockType.Lantern;
        IBlockSink w = ctx.w;
        // Only vy is added to ctx.y; vx and vz are used as given. The walls are three high at vx±1
        // from vz-2 to vz, plus the back row at vz-2, so the front centre stays open.
        for (int dy = 0; dy <= 2; dy++)
        {
            S(w, vx - 1, ctx.y + vy + dy, vz, S2); S(w, vx + 1, ctx.y + vy + dy, vz, S2);
            S(w, vx - 1, ctx.y + vy + dy, vz - 1, S2); S(w, vx + 1, ctx.y + vy + dy, vz - 1, S2);
            S(w, vx - 1, ctx.y + vy + dy, vz - 2, S2); S(w, vx, ctx.y + vy + dy, vz - 2, S2); S(w, vx + 1, ctx.y + vy + dy, vz - 2, S2);
        }
        for (int dx = -1; dx <= 1; dx++) for (int dz = -2; dz <= 0; dz++) S(w, vx + dx, ctx.y + vy + 3, vz + dz, S2);
        // Two door blocks with stone above. The switch sits outside at (vx+1, vz+1); the diamond
        // and lantern sit inside at vz-1.
        S(w, vx, ctx.y + vy, vz, D); S(w, vx, ctx.y + vy + 1, vz, D); S(w, vx, ctx.y + vy + 2, vz, S2);
        S(w, vx + 1, ctx.y + vy, vz + 1, Sc);
        S(w, vx, ctx.y + vy, vz - 1, Di); S(w, vx, ctx.y + vy + 2, vz - 1, Gl);
    }

    /// <summary>Sink and origin shared by the small build helpers.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct BuildContext { public IBlockSink w; public int x, y, z; }
}

/// <summary>A multi-block structure placed at a world position (its bottom-centre).</summary>
public sealed class Structure
{
    public string Name;
    public BlockType Icon;
    public System.Action<IBlockSink, int, int, int> Build;
    public Structure(string n, BlockType icon, System.Action<IBlockSink, int, int, int> b) { Name = n; Icon = icon; Build = b; }
}

/// <summary>Clips sink output at one chunk so large structures generate without race-sensitive neighbours.</summary>
public sealed class ClipSink : IBlockSink
{
    private readonly Chunk _c;
    public ClipSink(Chunk c) { _c = c; }
    public void Set(int x, int y, int z, BlockType t)
    {
        // Writes outside the 16x16 columns or outside y 0..Height-1 are dropped. With OriginX 32,
        // x 47 gives lx 15 and is kept, while x 48 is dropped.
        int lx = x - _c.OriginX, lz = z - _c.OriginZ;
        if (lx >= 0 && lx < 16 && lz >= 0 && lz < 16 && y >= 0 && y < _c.Height)
            _c.SetLocal(lx, y, lz, t);
    }
}

/// <summary>Rotates a structure by quarter-turns around a centre point.</summary>
public sealed class RotatedSink : IBlockSink
{
    private readonly IBlockSink _inner;
    private readonly int _centerX;
    private readonly int _centerZ;
    private readonly int _turns;
    /// <summary>
    /// &amp; 3 folds any count into 0..3, so -1 acts as 3 and 5 as 1.
    /// </summary>
    public RotatedSink(IBlockSink inner, int centerX, int centerZ, int quarterTurns) { _inner = inner; _centerX = centerX; _centerZ = centerZ; _turns = quarterTurns & 3; }
    public void Set(int x, int y, int z, BlockType t)
    {
        int deltaX = x - _centerX, deltaZ = z - _centerZ;
        // One turn maps (dx, dz) to (-dz, dx): (1, 0) becomes (0, 1), and after two turns (-1, 0).
        // y passes through unchanged.
        var (nx, nz) = _turns switch { 1 => (-deltaZ, deltaX), 2 => (-deltaX, -deltaZ), 3 => (deltaZ, -deltaX), _ => (deltaX, deltaZ) };
        _inner.Set(_centerX + nx, y, _centerZ + nz, t);
    }
}

/// <summary>Measures the occupied box of a structure without writing into the world.</summary>
public sealed class BoundsSink : IBlockSink
{
    public bool Any;
    public void Set(int x, int y, int z, BlockType t)
    {
        // Air writes, such as clearing steps, leave the box unchanged.
        if (t == BlockType.Air) return;
        Any = true;
        if (x < MinX) MinX = x; if (x > MaxX) MaxX = x;
        if (y < MinY) MinY = y; if (y > MaxY) MaxY = y;
        if (z < MinZ) MinZ = z; if (z > MaxZ) MaxZ = z;
    }

    /// <summary>
    /// These start at opposite extremes so the first non-air write sets both bounds; while Any is
    /// false they keep these values.
    /// </summary>
    public int MinX = int.MaxValue, MaxX = int.MinValue, MinY = int.MaxValue, MaxY = int.MinValue, MinZ = int.MaxValue, MaxZ = int.MinValue;
}

public readonly struct StructInfo
{
    public readonly int Height, Radius;
    public StructInfo(int h, int r) { Height = h; Radius = r; }
    /// <summary>How close other spawns and arrivals must stay, an interior point for escorts and the side the entrance faces.</summary>
    public int Clearance { get; init; }
    public (int X, int Z) Inner1 { get; init; }
    public int EntranceFacing { get; init; }
}
