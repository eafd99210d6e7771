/*
 * Lays out themed attraction scenes from catalog parts, with every coordinate given relative to a
 * WorldAttractionSite. Each scene method combines the class's general helpers (Part, Room, Floor,
 * Pillar, Strip, Tree) with the small builders here: table, counter, fence, door, stairs, shelves
 * and water. Most pieces go through Part with a site-local x, height and z. Water surfaces are the
 * exception: they build a BrickPartPlacement directly, applying the site's quarter turns and
 * origin themselves, so they can be marked non-collidable. Call order within a scene matters only
 * where one piece is meant to sit on another's height.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Two stacked parts at heights 1 and 1.6 form the base, a plus of five parts (the centre and
    /// its four neighbours) sits at 2.2, and a small part at 2.4 is offset by a quarter cell from
    /// the centre.
    /// </summary>
    private void FriendsTable(WorldAttractionSite s, int x, int z)
    {
        Part(s, "3941", Bark, x, 1, z);
        Part(s, "3941", Bark, x, 1.6, z);
        foreach (var (dx, dz) in new[] { (0, 0), (-1, 0), (1, 0), (0, -1), (0, 1) })
            Part(s, "4150", 1, x + dx, 2.2, z + dz);
        Part(s, "6141", Apple, x + 0.25, 2.4, z + 0.25);
    }

    /// <summary>
    /// Three columns at x-1, x and x+1 each stack three parts at 1, 1.6 and 1.8. Two parts then sit
    /// on the centre column with bound BlockType.Air, unlike the base beneath them.
    /// </summary>
    private void FriendsCounter(WorldAttractionSite s, int x, int z)
    {
        foreach (int i in new[] { -1, 0, 1 })
        {
            Part(s, "3003", 222, x + i, 1, z);
            Part(s, "3022", 1, x + i, 1.6, z);
            Part(s, "3068b", 1, x + i, 1.8, z);
        }
        Part(s, "3003", Apple, x, 2, z, turn: 0, bound: BlockType.Air);
        Part(s, "3022", Apple, x, 2.6, z, turn: 0, bound: BlockType.Air);
    }

    /// <summary>
    /// The run follows x when z0 equals z1; otherwise it follows z and uses only x0. Pillars go
    /// every 3 cells up to and including the end, and rails go every 2 cells stopping before it.
    /// For (-19,5)-(-4,5), pillars land at -19, -16 … -4 and rails at -19 … -5. For 4 to 20, the
    /// last pillar is at 19.
    /// </summary>
    private void FriendsFence(WorldAttractionSite s, int x0, int z0, int x1, int z1)
    {
        if (z0 == z1)
        {
            for (int x = x0; x <= x1; x += 3)
                Pillar(s, x, z0, 3, 1);
            for (int x = x0; x < x1; x += 2)
                Part(s, "3010", 1, x, 2.2, z0);
        }
        else
        {
            for (int z = z0; z <= z1; z += 3)
                Pillar(s, x0, z, 3, 1);
            for (int z = z0; z < z1; z += 2)
                Part(s, "3010", 1, x0, 2.2, z, turn: 1);
        }
    }

    private void FriendsDoor(WorldAttractionSite s)
    {
        // The bell cell at (6, 8) carries BlockType.Deurbel. Posts at x 4 and 6 frame the door
        // column at x 5, z 9.
        Part(s, "3003", Apple, 6, 1, 8, turn: 0, bound: BlockType.Deurbel);
        foreach (int x in new[] { 4, 6 })
            Pillar(s, x, 9, 5, 1);
        Part(s, "3659", 1, 4, 4, 9);
        // The three layers at x = 5 keep the door (Deur) collision type, which sets the cell
        // between the door posts apart from the rest of the site.
        for (int height = 1; height <= 3; height++)
        {
            Part(s, "3003", 322, 5, height, 9, bound: BlockType.Deur);
            Part(s, "3022", 1, 5, height + 0.6, 9, bound: BlockType.Deur);
            Part(s, "3022", 1, 5, height + 0.8, 9, bound: BlockType.Deur);
        }
    }

    /// <summary>
    /// Step i covers z from front-i to front+1-i at height start + i*0.2, so the stair rises as z
    /// falls. In FriendsHotel, 29 steps from front 15 and start 0.8 end with step 28 at z -13 and
    /// height 6.4, directly below the 6.6 landing that begins at z -13.
    /// </summary>
    private void FriendsStairs(
        WorldAttractionSite s,
        int x0,
        int x1,
        int front,
        int steps,
        double start = 1
    )
    {
        for (int i = 0; i < steps; i++)
            Strip(s, x0, front - i, x1, front + 1 - i, 1, start + i * 0.2);
    }

    /// <summary>
    /// Four shelves sit 0.8 apart. Each has a base part and four alternately coloured parts at
    /// half-cell steps from x to x+1.5, for example heights 3.4 and 3.6 on the top shelf. Two side
    /// columns at x and x+2 reach 1 + 5*0.6 = 4.0.
    /// </summary>
    private void FriendsBooks(WorldAttractionSite s, int x, int z)
    {
        for (int shelf = 0; shelf < 4; shelf++)
        {
            Part(s, "3020", 1, x, 1 + shelf * 0.8, z);
            for (int i = 0; i < 4; i++)
            {
                Part(
                    s,
                    "3005",
                    i % 2 == 0 ? Apple : 24,
                    x + i * 0.5,
                    1.2 + shelf * 0.8,
                    z
                );
            }
        }
        foreach (int dx in new[] { 0, 2 })
            for (int i = 0; i < 6; i++)
                Part(s, "3004", 1, x + dx, 1 + i * 0.6, z, turn: 1);
    }

    /// <summary>
    /// The loops at 105–106 are named z and x, but they supply the first and second coordinate of
    /// each table. Chairs sit 3 cells to either side along that first coordinate, one in each
    /// colour.
    /// </summary>
    private void FriendsCafe(WorldAttractionSite s)
    {
        Room(s, -18, -15, 19, 5, 222, true, 9);
        for (int x = -18; x < 19; x += 2)
            Part(s, "3001", 324, x, 5.8, 4);
        FriendsAwning(s, -15, 16, 5, 5.4);
        FriendsHeart(s, 0, 4, 6.4);
        foreach (int z in new[] { -10, 10 })
            foreach (int x in new[] { -5, 11 })
            {
                FriendsTable(s, z, x);
                FriendsChair(s, z - 3, x, 222);
                FriendsChair(s, z + 3, x, 322);
            }
        // A counter row along z = -12 with a top layer at 1.6; the two items after it stand on
        // that counter.
        for (int z = -14; z <= 12; z += 2)
        {
            Part(s, "3001", 324, z, 1, -12);
            Part(s, "3020", 1, z, 1.6, -12);
        }
        foreach (int x in new[] { -10, -7 })
        {
            Part(s, "3003", 194, x, 1.8, -12);
            Part(s, "3062b", 194, x + 0.25, 2.4, -12);
            Part(s, "4150", 1, x, 2.4, -11);
        }
        FriendsFlower(s, -19, 9);
        FriendsFlower(s, 19, 9);
    }

    private void FriendsAnimals(WorldAttractionSite s)
    {
        // Two pens centred on x -13 and 10, each taking its wall colour from the sign of x. Inside
        // each, parts alternate sides at z -16, -13 and -10.
        foreach (int x in new[] { -13, 10 })
        {
            Room(s, x - 6, -19, x + 7, -6, x < 0 ? 222 : 324, true, 7);
            Floor(s, x - 5, -18, x + 6, -7, 28);
            for (int z = -16; z <= -10; z += 3)
            {
                Part(s, "3003", 5, x - 4, 1, z);
                Part(s, "4150", 1, x + 3, 1, z);
            }
        }
        // The front fences leave a gap from x -4 to 4. Because the side fences vary only z, they
        // take the vertical branch, giving pillars at z -18, -15 … 6 and turned rails.
        FriendsFence(s, -19, 5, -4, 5);
        FriendsFence(s, 4, 5, 20, 5);
        FriendsFence(s, -20, -18, -20, 6);
        FriendsFence(s, 20, -18, 20, 6);
        for (int x = -16; x < 16; x += 4)
            for (int z = -2; z <= 4; z += 3)
                Part(s, "3022", 28, x, 0.8, z);
        FriendsHeart(s, 0, -18, 3.4);
        Tree(s, -19, 11);
        Tree(s, 18, 10);
        foreach (int x in new[] { -8, 8 })
        {
            Part(s, "3003", 5, x, 1, 1);
            Part(s, "4150", 1, x, 1.6, 1);
            Part(s, "6141", Apple, x + 0.25, 1.8, 1.25);
        }
    }

    private void FriendsBeach(WorldAttractionSite s)
    {
        // The basin surface sits at top 4, and the deck at 4.2 continues beside it.
        FriendsWaterBasin(s, 1, -19, 20, -1, 5);
        Floor(s, -1, 0, 23, 4, 5, 4.2);
        FriendsStairs(s, 17, Apple, 19, 16);
        FriendsWaterSteps(s, 5, -1);
        Room(s, -19, -15, -3, 1, 322, false, 7);
        // Every x cell but only every second z row gets a roof part at 5.2.
        for (int x = -19; x < -3; x++)
            for (int z = -16; z < 2; z += 2)
                Part(s, "3037", 1, x, 5.2, z);
        FriendsAwning(s, -19, -3, 2, 4.8);
        // Two shades, each on a pillar with a 4×4 canopy. Height drops 0.2 per ring out from the
        // centre, so the inner ring (max offset 1) sits at 8.2 and the outer ring (offset 3) at
        // 7.8. Colour 24 is used where dx+dz is 0 or ±4, and 23 where it is ±2 or ±6.
        foreach (int x in new[] { 5, 12 })
        {
            Pillar(s, x, 2, 7, 1, 4.2);
            for (int dx = -3; dx <= 3; dx += 2)
                for (int dz = -3; dz <= 3; dz += 2)
                    Part(
                        s,
                        "3020",
                        (dx + dz) % 4 == 0 ? 24 : 23,
                        x + dx,
                        8.4 - Math.Max(Math.Abs(dx), Math.Abs(dz)) * 0.2,
                        2 + dz
                    );
        }
        Tree(s, -19, 12);
        Tree(s, 19, 12);
        FriendsTable(s, -10, 10);
        // Parts stacked 0.6 apart, starting on the 4.2 deck.
        foreach (int x in new[] { 6, 10, 14 })
            for (int i = 0; i < 4; i++)
                Part(s, "50950", 1, x, 4.2 + i * 0.6, 3);
    }

    private void FriendsMusic(WorldAttractionSite s)
    {
        // A low circular floor and a broad edge wall.
        for (int x = -18; x <= 18; x++)
        {
            for (int z = -18; z <= 3; z++)
            {
                // Distances are measured from x 0, z -4. The z < -4 tests keep only the half ring
                // behind that centre, leaving the front open. At x 3, z -8 the distance is 5, so
                // that cell gets floor. At x 10, z -18 it is √296 ≈ 17.2, so that cell gets wall.
                // In C# an odd negative sum gives remainder -1, which still picks the second
                // colour, so the checker continues across zero.
                double distance = Math.Sqrt(x * x + (z + 4) * (z + 4));
                if (distance < 15 && z < -4)
                    Part(s, "3022", (x + z) % 2 == 0 ? 23 : 1, x, 2.8, z);
                if (distance >= 16 && distance < 18 && z < -4)
                    for (int height = 0; height < 7; height++)
                        Part(s, "3003", x % 2 == 0 ? 222 : 322, x, 1 + height * 0.6, z);
            }
        }
        FriendsStairs(s, -3, 4, 5, 10);
        // Two double-wide columns seven parts tall stand at the ends of the stage edge, z -5, each
        // with parts at levels 2 and 4 just in front.
        foreach (int side in new[] { -15, 14 })
        {
            for (int height = 0; height < 7; height++)
                for (int dx = 0; dx < 2; dx++)
                    Part(s, "3003", 26, side + dx, 1 + height * 0.6, -5);
            foreach (int level in new[] { 2, 4 })
                Part(s, "4150", 1, side + 0.5, level, -4);
        }
        foreach (int x in new[] { -9, -5, 5, 9 })
        {
            Part(s, "3062b", 194, x, 3, -11);
            Part(s, "3062b", 194, x, 3.6, -11);
            Part(s, "6141", Apple, x, 4.2, -11);
        }
        FriendsHeart(s, 0, -18, 5.2);
        foreach (int x in new[] { -16, -8, 6, 14 })
            for (int z = 3; z <= 7; z += 4)
                FriendsChair(s, x, z, 222);
        foreach (int x in new[] { -6, 6 })
        {
            // These two seats use BlockType.Glass as their bound.
            Part(s, "3003", 222, x, 1, 11, bound: BlockType.Glass);
            Part(s, "4150", 1, x, 1.6, 11, bound: BlockType.Glass);
        }
    }

    private void FriendsWaterSurface(WorldAttractionSite s, int x, int z, double top)
    {
        // The local point sits 0.2 below top. After rotation by the site's quarter turns, it is
        // shifted by the site origin plus half a cell in x and z. Height is counted in 0.025
        // steps: a world Y of 3.8 gives 152, which becomes layer 19 with sub-step 0, and 4.1 gives
        // 164, which becomes layer 20 with sub-step 4. X and z map to a half-cell grid, so a world
        // X of 13.5 becomes 26.
        var part = BrickPartCatalog.GetPart("3022");
        Vector3 relative = BrickPartPlacement.Rotate(new Vector3(x, (float)(top - 0.2), z), s.QuarterTurns);
        Vector3 world = relative + new Vector3(s.X + 0.5f, (float)s.BaseY, s.Z + 0.5f);
        int height = (int)MathF.Round(world.Y / 0.025f);
        var placement = new BrickPartPlacement(
            0,
            part.PartId,
            23,
            (int)MathF.Round(world.X * 2 - 1),
            height / 8,
            (int)MathF.Round(world.Z * 2 - 1),
            s.QuarterTurns,
            (byte)(height % 8)
        ) { Collidable = false };  // A water plane, not an invisible walking floor.
        // Added directly rather than through Part, so the Collidable flag set above is kept.
        Add(placement);
    }

    private void FriendsWaterBasin(
        WorldAttractionSite s,
        int x0,
        int z0,
        int x1,
        int z1,
        int colour = 1
    )
    {
        // Water fills x0..x1 by z0..z1. The rim runs one cell outside: the x sides span z0-1..z1+1
        // and include the corners, while the z sides cover only x0..x1 so the corners are not
        // placed twice.
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
                FriendsWaterSurface(s, x, z, 4);
        foreach (int x in new[] { x0 - 1, x1 + 1 })
            for (int z = z0 - 1; z <= z1 + 1; z++)
                Pillar(s, x, z, 5, colour);
        foreach (int z in new[] { z0 - 1, z1 + 1 })
            for (int x = x0; x <= x1; x++)
                Pillar(s, x, z, 5, colour);
    }

    /// <summary>
    /// Step i spans z from front-15+i to front-14+i at height 1 + i*0.2. Unlike FriendsStairs, this
    /// climbs as z grows, reaching 4.0 on the last step at z front..front+1, just under the 4.2
    /// deck.
    /// </summary>
    private void FriendsWaterSteps(WorldAttractionSite s, int x, int front)
    {
        // Walkable steps into the tub; the basin itself is open water.
        for (int i = 0; i < 16; i++)
            Strip(s, x, front - 15 + i, x + 3, front - 14 + i, 1, 1 + i * 0.2);
    }

    private void FriendsPool(WorldAttractionSite s)
    {
        // The same layout as FriendsWaterBasin, written inline: water from x -11 to 10 and z -15
        // to 2, with a rim one cell outside on every side.
        for (int x = -11; x <= 10; x++)
            for (int z = -15; z <= 2; z++)
                FriendsWaterSurface(s, x, z, 4);
        foreach (int x in new[] { -12, 11 })
            for (int z = -16; z <= 3; z++)
                Pillar(s, x, z, 5, 1);
        foreach (int z in new[] { -16, 3 })
            for (int x = -12; x <= 11; x++)
                Pillar(s, x, z, 5, 1);
        Floor(s, -20, 3, 14, 7, 1, 4.2);
        FriendsStairs(s, -20, -15, Apple, 16);
        // A 16-step ramp inside the pool, from height 1 at z -13 up to 4.0 at z 2, just inside the
        // rim at z 3.
        for (int i = 0; i < 16; i++)
            Strip(s, -4, -13 + i, 4, -12 + i, 1, 1 + i * 0.2);
        foreach (int side in new[] { -18, 17 })
        {
            Room(s, side - 2, -14, side + 3, 0, 322, true, 7);
            FriendsFlower(s, side, 4);
        }
        FriendsHeart(s, 0, -16, 4.6);
    }

    private void FriendsVet(WorldAttractionSite s)
    {
        Room(s, -19, -16, 20, 5, 1, true, 9);
        for (int x = -18; x < 20; x += 2)
            Part(s, "3001", 324, x, 4.6, 4);
        Room(s, -18, -15, -3, 0, 324, false, 7);
        foreach (int x in new[] { -11, 9 })
        {
            Floor(s, x - 2, -11, x + 3, -8, 1, 2.2);
            Pillar(s, x, -10, 2, 194);
        }
        // A crossbar at 5.8 from x -1 to 1, crossing a five-part column at x 0 that climbs from
        // 4.6 to 7.0.
        for (int x = -1; x <= 1; x++)
            Part(s, "3003", Apple, x, 5.8, 4);
        for (int height = 0; height < 5; height++)
            Part(s, "3003", Apple, 0, 4.6 + height * 0.6, 4);
        // Two low pens at 1.2, each with a fence along its z-1 edge.
        foreach (int z in new[] { -11, -5 })
        {
            Floor(s, 8, z, 15, z + 3, 23, 1.2);
            FriendsFence(s, 8, z - 1, 15, z - 1);
        }
        FriendsAwning(s, -8, 9, 5, 5.8);
        FriendsFlower(s, -19, 10);
        FriendsFlower(s, 19, 10);
    }

    private void FriendsCabin(WorldAttractionSite s, int x, int z, int colour)
    {
        // The walls span x-7..x+8. Each roof layer y moves both slopes one cell inward and fills y
        // parts beneath them. Layer 0 puts slopes at x-8 and x+7 at 5.2; layer 6 puts them at x-2
        // and x+1 at 8.8, each on six fill parts. Roof rows repeat every 2 cells in z, from side
        // -7 to 5.
        Room(s, x - 7, z - 6, x + 8, z + 6, colour, false, 7);
        for (int y = 0; y < 7; y++)
            for (int side = -7; side <= 6; side += 2)
            {
                for (int inset = 0; inset < y; inset++)
                {
                    Part(s, "3003", 1, x - 8 + y, 5.2 + inset * 0.6, z + side);
                    Part(s, "3003", 1, x + 7 - y, 5.2 + inset * 0.6, z + side);
                }
                Part(s, "3039", 1, x - 8 + y, 5.2 + y * 0.6, z + side, turn: 3);
                Part(s, "3039", 1, x + 7 - y, 5.2 + y * 0.6, z + side, turn: 1);
            }
        foreach (int off in new[] { -4, 3 })
            Floor(s, x + off, z - 3, x + off + 3, z + 1, 23, 1.6);
    }

    private void FriendsCamp(WorldAttractionSite s)
    {
        FriendsCabin(s, -12, -11, 222);
        FriendsCabin(s, 11, -11, 324);
        foreach (int x in new[] { -7, 6 })
        {
            for (int z = 0; z < 5; z += 2)
                Part(s, "3001", 192, x, 1, z);
            Part(s, "3020", 1, x, 1.6, 1);
        }
        for (int i = 0; i < 4; i++)
            Part(s, "3039", Apple, -1, 1, 1, i);
        foreach (int x in new[] { -20, 19 })
            Tree(s, x, 9);
        foreach (int x in new[] { -5, 5 })
            Pillar(s, x, 11, 4, 1);
    }

    private void FriendsBakery(WorldAttractionSite s)
    {
        Room(s, -18, -15, 19, 5, 324, true, 9);
        for (int x = -18; x < 19; x += 2)
            Part(s, "3001", 222, x, 4.6, 4);
        FriendsAwning(s, -17, 18, 5, 5.2);
        // Each counter is a 4-wide wall five parts high at z -12, with a front row at 1.6 and a
        // top at 2.8 at z -11. Two items sit on top, at x and x+2.
        foreach (int x in new[] { -12, 10 })
        {
            for (int y = 0; y < 5; y++)
                for (int dx = 0; dx < 4; dx++)
                    Part(s, "3003", 1, x + dx, 1 + y * 0.6, -12);
            for (int dx = 0; dx < 4; dx++)
                Part(s, "3003", 26, x + dx, 1.6, -11);
            for (int dx = 0; dx < 4; dx++)
                Part(s, "3003", 222, x + dx, 2.8, -11);
            foreach (int cake in new[] { 0, 2 })
                Part(s, "6141", Apple, x + cake, 3.4, -10.5);
        }
        Floor(s, -5, -9, 6, -6, 1, 2.2);
        foreach (int x in new[] { -10, 9 })
        {
            FriendsTable(s, x, 1);
            Part(s, "4150", 1, x, 2.6, 1);
            Part(s, "6141", Apple, x + 0.25, 2.8, 1.25);
        }
        FriendsHeart(s, 0, 4, 6.4);
        FriendsFlower(s, -19, 10);
        FriendsFlower(s, 19, 10);
    }

    private void FriendsGarden(WorldAttractionSite s)
    {
        for (int x = -17; x <= 17; x++)
            for (int z = -19; z <= 1; z++)
            {
                // The outline is an octagon centred at x 0, z -9. The sides are at |x| 16 (z
                // within 6), the ends at |z+9| 10 (x within 12), and the corners are diagonals
                // where the two offsets sum to 22, joining (16,6) to (12,10). Pillars go only
                // where x+z is a multiple of 3, because C# remainders of negative sums are -1 or
                // -2, not 0. Every outline cell is capped at 6.4.
                int ax = Math.Abs(x), dz = Math.Abs(z + 9);
                if ((ax == 16 && dz <= 6) ||
                    (dz == 10 && ax <= 12) ||
                    ax + dz == 22)
                {
                    if (z == 1 && ax < 4)
                        continue;  // Entrance gap.
                    if ((x + z) % 3 == 0)
                        Pillar(s, x, z, 9, 1);
                    Part(s, "3022", 1, x, 6.4, z);
                }
            }
        foreach (int x in new[] { -10, 10 })
            foreach (int z in new[] { -14, -6 })
            {
                Floor(s, x - 3, z - 2, x + 4, z + 3, 28, 1.2);
                Tree(s, x, z);
                FriendsFlower(s, x - 2, z + 1, 1.2);
            }
        foreach (int x in new[] { -18, -6, 6, 18 })
            FriendsFlower(s, x, 11);
        for (int x = -12; x < 13; x += 2)
            Part(s, "3659", 1, x, 4.6, 1);
        FriendsHeart(s, 0, -19, 6.4);
    }

    private void FriendsMarina(WorldAttractionSite s)
    {
        Room(s, -20, -17, -3, -1, 322, true, 8);
        FriendsWaterBasin(s, -1, -18, 20, 5, 1);
        FriendsWaterSteps(s, 3, 5);
        // Three docks, each a 4-wide deck at 4.2 running from z -18 to 6, with pillars at z -18,
        // -9 and 2.
        int[] shelf = { 0, 8, 16 };
        foreach (int x in shelf)
        {
            Floor(s, x, -18, x + 3, 6, Bark, 4.2);
            foreach (int z in new[] { -18, -9, 2 })
                Pillar(s, x, z, 5, 1);
        }
        Floor(s, -2, 6, 23, 10, Bark, 4.2);
        FriendsStairs(s, 17, Apple, 25, 16);
        FriendsDoor(s);
        FriendsTable(s, -11, 10);
        Tree(s, -20, 10);
        // A two-wide tower of 16 layers whose colour changes every two layers (z%4 < 2). The top
        // layer is at 10.0, with two more parts above at 10.6 and 10.8.
        for (int z = 0; z < 16; z++)
        {
            Part(s, "3003", z % 4 < 2 ? Apple : 1, 18, 1 + z * 0.6, -20);
            Part(s, "3003", z % 4 < 2 ? Apple : 1, 19, 1 + z * 0.6, -20);
        }
        Part(s, "3031", 1, 18, 10.6, -20);
        Part(s, "6141", Apple, 18.5, 10.8, -19.5);
    }

    private void FriendsLibrary(WorldAttractionSite s)
    {
        Room(s, -19, -17, 20, 5, 324, false, 11, 1, 13);
        // The upper floor at 5.2 is split into a back strip, two side strips and a short piece by
        // the stairs, leaving the middle of the room open below. The shelves are then repeated on
        // this level at z -14.
        Floor(s, -18, -16, 20, -9, 1, 5.2);
        Floor(s, -18, -9, -9, 4, 1, 5.2);
        Floor(s, 17, -9, 20, 4, 1, 5.2);
        Floor(s, 11, -9, 17, -8, 1, 5.2);
        FriendsStairs(s, 12, 16, 12, Apple, 1);
        foreach (int x in new[] { -15, -8, 6, 13 })
            FriendsBooks(s, x, -14);
        foreach (int x in new[] { -15, -8, 6, 13 })
            for (int row = 0; row < 3; row++)
            {
                Part(s, "3020", 1, x, 5.2 + row * 0.8, -14);
                for (int i = 0; i < 4; i++)
                    Part(s, "3005", i % 2 == 0 ? Apple : 24, x + i * 0.5, 5.4 + row * 0.8, -14);
            }
        // A ceiling at 8 over the whole site.
        Floor(s, -20, -18, 22, 6, 1, 8);
        FriendsHeart(s, 0, 4, 6.4);
        FriendsDoor(s);
        // The door tiles here are four quarter-cell bricks on each of three layers, colours in a
        // checker pattern, using the same door (Deur) collision as FriendsDoor.
        for (int height = 1; height <= 3; height++)
            foreach (double x in new[] { 0, 0.5 })
                foreach (double z in new[] { 0, 0.5 })
                    Part(s, "3005", x == z ? Apple : 24, 5 + x, height, 9 + z,
                        bound: BlockType.Deur);
        FriendsTable(s, -10, 0);
        FriendsTable(s, 8, 0);
    }

    private void FriendsCinema(WorldAttractionSite s)
    {
        Room(s, -20, -19, 21, 5, 324, true, 12);
        // The loop variable named z supplies x: the screen spans x -13..13 at z -17, eight rows
        // from height 2. The `is` pattern binds tighter than ||, so the border colour applies to
        // rows 0 and 7 and to both end columns.
        for (int z = -13; z <= 13; z++)
            for (int y = 0; y < 8; y++)
                Part(s, "3003", y is 0 or 7 || Math.Abs(z) == 13 ? 26 : 1,
                    z, 2 + y * 0.6, -17);
        // A 3×4 grid of seats, with y used as z.
        foreach (int y in new[] { -9, -4, 1 })
            foreach (int x in new[] { -14, -9, 8, 13 })
                FriendsChair(s, x, y, 222);
        FriendsAwning(s, -18, 19, 5, 6.4);
        foreach (int x in new[] { -16, -12, -8, 8, 12, 16 })
            Part(s, "6141", Apple, x, 6.2, 6);
        FriendsHeart(s, 0, 4, 8.2);
        FriendsFlower(s, -20, 11);
        FriendsFlower(s, 20, 11);
    }

    private void FriendsHotel(WorldAttractionSite s)
    {
        Room(s, -19, -17, 20, 5, 222, false, 9);
        // The floor reaches x 20 when CityArchitecture is set, otherwise 22.
        Floor(s, -20, -18, CityArchitecture ? 20 : 22, 6, 1, 6.6);
        Room(s, -18, -16, -3, 1, 324, true, 8, 6.6);
        Room(s, 4, -16, 19, 1, 324, true, 8, 6.6);
        FriendsStairs(s, 21, 24, 15, 29, 0.8);
        Floor(s, 20, -18, 24, -13, 1, 6.6);
        foreach (int x in new[] { -14, 8 })
            foreach (int z in new[] { -11, -4 })
            {
                // Each bed is a 23-coloured slab at 2.2, with a 2-wide layer at 2.4 on its low-x
                // end.
                Floor(s, x, z, x + 5, z + 3, 23, 2.2);
                Floor(s, x, z, x + 1, z + 3, 1, 2.4);   // One pillow.
            }
        foreach (int x in new[] { -15, 12 })
            FriendsFlower(s, x, 2, 6.6);
        FriendsDoor(s);
        FriendsHeart(s, 0, 4, 7.4);
        FriendsAwning(s, -9, 10, 5, 5.8);
    }
}
