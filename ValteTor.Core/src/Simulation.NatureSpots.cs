/*
 * Decides whether a cell may get nature. IsOpenNatureSpot needs up to eight air cells straight
 * above the spot, and no block that IsBuiltBlock calls built in a 7×7 footprint covering the
 * spot's level and the three levels above it.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// True where nature may be placed: open sky above the spot and no built blocks close by.
    /// </summary>
    public bool IsOpenNatureSpot(int x, int y, int z)
    {
        if (World == null) return false;
        // Scans upward one cell at a time. Leaving the world ends the scan without failing, so a
        // spot near the top edge passes with fewer checks. Any non-air block in the column rejects
        // the spot at once.
        for (int d = 1; d <= 8; d++)
        {
            int yy = y + d;
            if (!World.InBounds(x, yy, z)) break;
            if (World.Get(x, yy, z) != BlockType.Air) return false;
        }

        // The box covers dx and dz from -3 to 3 and dy from 0 to 3, which is 7×7×4 = 196 cells and
        // includes the spot itself. Cells outside the world are skipped, never counted as built.
        for (int dx = -3; dx <= 3; dx++)
            for (int dz = -3; dz <= 3; dz++)
                for (int dy = 0; dy <= 3; dy++)
                {
                    int wx = x + dx, wy = y + dy, wz = z + dz;
                    if (World.InBounds(wx, wy, wz) && IsBuiltBlock(World.Get(wx, wy, wz))) return false;
                }
        return true;
    }

    /// <summary>
    /// The block first goes through CircuitBlocks.LightModel, so the switch matches on that result
    /// rather than on b directly. Any result not listed counts as not built.
    /// </summary>
    private static bool IsBuiltBlock(BlockType b) => CircuitBlocks.LightModel(b) switch
    {
        BlockType.Cobblestone or BlockType.OakPlanks or BlockType.Glass or BlockType.Bricks
            or BlockType.Bookshelf or BlockType.StoneBricks or BlockType.Marble or BlockType.WoolWhite
            or BlockType.WoolRed or BlockType.WoolOrange or BlockType.WoolYellow or BlockType.WoolGreen
            or BlockType.WoolBlue or BlockType.WoolPurple or BlockType.WoolPink or BlockType.Path
            or BlockType.Werkbank or BlockType.Kist or BlockType.Schakelaar or BlockType.SchakelaarAan
            or BlockType.Lamp or BlockType.LampAan or BlockType.Deur or BlockType.DeurOpen
            or BlockType.Gloeiblok or BlockType.Knop or BlockType.KnopIngedrukt or BlockType.Luik
            or BlockType.LuikOpen or BlockType.Stoel or BlockType.Tafel or BlockType.Kast
            or BlockType.Oven or BlockType.OvenAan or BlockType.Muziekdoos or BlockType.BedHoofd
            or BlockType.BedVoet or BlockType.Bank or BlockType.Feestlampion or BlockType.Troon
            or BlockType.CircuitDevice => true,
        _ => false,
    };
}
