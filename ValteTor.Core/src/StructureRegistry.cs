namespace ValteTor.Core;

/// <summary>
/// Interior structures the player can visit. Each registered structure has a name, an icon
/// block and a builder that places its blocks around a site centre.
/// </summary>
public static partial class StructureRegistry
{
    public static readonly List<Structure> All = [];

    /// <summary>
    /// Per-site details, parallel to <see cref="All"/>: how close other spawns (and arrivals)
    /// must stay, where the entrance faces and an interior point for the companion escorts.
    /// The companion's home sits behind the back wall, so an arrival at the interior point is
    /// far enough from the home that the escort does not walk straight back out.
    /// </summary>
    private static StructInfo[] _info =
    {
        new() { Clearance = 34, Inner1 = (0, 19),  EntranceFacing = 3 }, //  0 playhouse
        new() { Clearance = 45, Inner1 = (0, 12),  EntranceFacing = 3 }, //  1 record shop
        new() { Clearance = 46, Inner1 = (0, 14),  EntranceFacing = 3 }, //  2 cinema
        new() { Clearance = 46, Inner1 = (0, 12),  EntranceFacing = 3 }, //  3 toy shop
        new() { Clearance = 46, Inner1 = (0, 14),  EntranceFacing = 3 }, //  4 pizzeria
        new() { Clearance = 35, Inner1 = (0, 12),  EntranceFacing = 3 }, //  5 little village with church
        new() { Clearance = 35, Inner1 = (0, 14),  EntranceFacing = 3 }, //  6 shack
        new() { Clearance = 34, Inner1 = (0, 10),  EntranceFacing = 3 }, //  7 lighthouse
        new() { Clearance = 35, Inner1 = (0, 7),   EntranceFacing = 3 }, //  8 garage
        new() { Clearance = 34, Inner1 = (0, 9),   EntranceFacing = 3 }, //  9 swimming pool
        new() { Clearance = 34, Inner1 = (0, 9),   EntranceFacing = 3 }, // 10 bowling alley
        new() { Clearance = 35, Inner1 = (0, 6),   EntranceFacing = 3 }, // 11 bakery
        new() { Clearance = 35, Inner1 = (0, 9),   EntranceFacing = 3 }, // 12 camping car (replaces school 1)
        new() { Clearance = 35, Inner1 = (0, 8),   EntranceFacing = 3 }, // 13 skate park
        // 14 camping field = 15 make-up salon; 16 classroom = 17 ice cream shack; 18 cottage = 19 school bus
        new() { Clearance = 35, Inner1 = (0, 6),   EntranceFacing = 3 }, // 20 hospital
        new() { Clearance = 40, Inner1 = (-5, -5), EntranceFacing = 3 }, // 21 umbrella stand
        new() { Clearance = 37, Inner1 = (0, 7),   EntranceFacing = 3 }, // 22 tent
        new() { Clearance = 47, Inner1 = (0, 9),   EntranceFacing = 3 }, // 23 space ship
        new() { Clearance = 36, Inner1 = (0, 7),   EntranceFacing = 3 }, // 24 caravan
        new() { Clearance = 36, Inner1 = (0, 7),   EntranceFacing = 3 }, // 25 garden club
        new() { Clearance = 48, Inner1 = (0, 8),   EntranceFacing = 3 }, // 26 your own house
        // 27 French house = 28 Dutch house; 29 town house = 30 sports house; 31 sunny house = 32 messy big sister room
        new() { Clearance = 35, Inner1 = (0, 8),   EntranceFacing = 3 }, // 33 safari truck
        new() { Clearance = 35, Inner1 = (0, 9),   EntranceFacing = 3 }, // 34 castle
        new() { Clearance = 34, Inner1 = (0, 10),  EntranceFacing = 3 }, // 35 bubble garden
    };

    // ----- attractions: bold, simple LEGO-style shapes from flat bricks -----

    private static void RegisterBrickActivityStructures()
    {
        Add("LEGO Helikopterhaven", BlockType.Grind, BuildBrickHeliport);
        Add("LEGO Skihelling", BlockType.Snow, BuildBrickSkiSlope);
        Add("LEGO Race- en botsautopark", BlockType.Leisteen, BuildBrickRacePark);
        Add("LEGO Winkelstraat", BlockType.WoolPurple, BuildBrickShoppingStreet);
        Add("LEGO Feestdisco", BlockType.Grind, BuildBrickDisco);
        Add("LEGO Bowlingbaan", BlockType.Bricks, BuildBrickBowling);
        Add("LEGO Boogschietpark", BlockType.Marble, BuildBrickArchery);
    }

    private static void BrickActivityBenches(IBlockSink w, int x, int y, int z)
    {
        S(w, x - 1, y + 1, z, BlockType.Bank);
        S(w, x + 1, y + 1, z, BlockType.Bank);
    }

    private static void BrickActivityAwning(IBlockSink w, int x, int y, int z, int radius, BlockType colour)
    {
        // A simple roof canopy with narrow posts, so attractions have a LEGO shop or rides
        // silhouette without hiding the interior from the player.
        foreach (int sx in new[] { -radius, radius })
            Col(w, x + sx, y + 1, z, 5, BlockType.WoolWhite);
        // The canopy runs one block past each post. (t & 1) alternates colour for negative t as
        // well.
        for (int t = -radius - 1; t <= radius + 1; t++)
            Box(w, x + t, y + 5, z - 1, x + t, y + 5, z + 1, (t & 1) == 0 ? colour : BlockType.WoolWhite);
    }

    private static void BuildBrickHeliport(IBlockSink w, int x, int y, int z)
    {
        // Site sizes differ per builder. The building offsets below are chosen to fit inside the
        // site each builder passes.
        AttractionSite(w, x, y, z, 22, 22, 12, BlockType.WoolGreen);

        // Landing pad and low control house.
        for (int dx = -11; dx <= 11; dx++)
            for (int dz = -11; dz <= 11; dz++)
            {
                // Manhattan distance. Limiting it to 16 inside a 23 by 23 square cuts the corners
                // off, so the pad is an octagon.
                int d = Math.Abs(dx) + Math.Abs(dz);
                if (d <= 16)
                {
                    // White marks every boundary of the octagon: the straight sides at ±11 and the
                    // cut corners at d == 16.
                    bool edge = Math.Abs(dx) == 11 || Math.Abs(dz) == 11 || d == 16;
                    // The pad is shifted 6 blocks back, so its centre is at z - 6.
                    S(w, x + dx, y, z - 6 + dz, edge ? BlockType.WoolWhite : BlockType.Leisteen);
                }
            }

        foreach (int sx in new[] { -3, 3 })
            Box(w, x + sx, y, z - 11, x + sx, y, z - 1, BlockType.WoolYellow);
        Box(w, x - 3, y, z - 6, x + 3, y, z - 6, BlockType.WoolYellow);

        Walls(w, x - 21, y + 1, z - 14, x - 14, y + 6, z + 3, BlockType.WoolWhite);
        Box(w, x - 22, y + 7, z - 15, x - 13, y + 7, z + 4, BlockType.WoolBlue);
        // Air is placed after Walls to carve a doorway in the front wall at z + 3.
        Box(w, x - 16, y + 1, z + 3, x - 14, y + 3, z + 3, BlockType.Air);
        // Carves a window in the side wall at x - 14 facing the pad.
        Box(w, x - 14, y + 3, z - 11, x - 14, y + 4, z - 7, BlockType.Air);
        S(w, x - 18, y + 1, z - 9, BlockType.Tafel);
        S(w, x - 18, y + 1, z - 7, BlockType.Stoel);

        // White control tower with a red top.
        Col(w, x + 17, y + 1, z - 15, 11, BlockType.WoolWhite);
        Box(w, x + 17, y + 10, z - 15, x + 21, y + 11, z - 15, BlockType.WoolRed);

        Box(w, x - 2, y, z + 7, x + 2, y, z + 22, BlockType.Stone);
        BrickActivityBenches(w, x + 14, y, z + 12);
        BrickSetControl(w, x, y, z, 19);
    }

    private static void BuildBrickSkiSlope(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 24, 26, 18, BlockType.WoolWhite);

        // Long snow ramp with two lanes, slanted snowy walls and a lift at the top.
        for (int dz = -20; dz <= 16; dz++)
        {
            // Ramp height falls one block per three rows towards the front. At dz = 16 it is 1 +
            // 0/3 = 1, and at dz = -20 it is 1 + 36/3 = 13, which matches the top of the lift
            // platform at y + 13.
            int high = 1 + (16 - dz) / 3;
            Box(w, x - 13, y + 1, z + dz, x + 3, y + high, z + dz, BlockType.WoolWhite);
            // The ice lanes are laid on the top layer of each white ramp row, replacing the white
            // block already placed there.
            Box(w, x - 8, y + high, z + dz, x - 2, y + high, z + dz, BlockType.Ice);
            Box(w, x + 8, y + 1, z + dz, x + 10, y + high, z + dz, BlockType.WoolBlue);
            if (dz == -10 || dz == 0 || dz == 10)
                foreach (int wx in new[] { -13, 3 })
                {
                    Col(w, x + wx, y + high + 1, z + dz, 3, BlockType.WoolRed);
                    // The flag block sits one step towards the slope's middle from its pole: +1
                    // for the left wall at -13 and -1 for the right wall at 3.
                    S(w, x + wx + (wx < 0 ? 1 : -1), y + high + 3, z + dz, BlockType.WoolYellow);
                }
        }
        // The lift block spans y + 1 to y + 13, so its top is level with the highest ramp row at
        // dz = -20.
        Box(w, x - 13, y + 1, z - 23, x + 10, y + 13, z - 18, BlockType.WoolWhite);
        Box(w, x - 13, y + 13, z - 23, x + 10, y + 13, z - 18, BlockType.WoolBlue);
        foreach (int cx in new[] { -9, -1 })
            Col(w, x + cx, y + 14, z - 21, 3, BlockType.WoolRed);
        Box(w, x - 9, y + 17, z - 21, x - 1, y + 17, z - 21, BlockType.WoolYellow);
        Box(w, x - 8, y, z + 17, x - 2, y, z + 20, BlockType.WoolBlue);

        BrickActivityAwning(w, x + 17, y, z + 7, 4, BlockType.WoolRed);
        BrickActivityBenches(w, x + 17, y, z + 5);
        foreach (int px in new[] { -21, 21 })
            BrickSetTree(w, x + px, y, z - 14);
        S(w, x + 5, y + 14, z - 19, BlockType.Knop);

        BrickSetControl(w, x, y, z, 23);
    }

    private static void BuildBrickRacePark(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 32, 28, 11, BlockType.WoolGreen);

        // Chunky oval track: red-and-white LEGO curbs around a grey road loop.
        for (int dx = -30; dx <= 10; dx++)
            for (int dz = -26; dz <= 16; dz++)
            {
                // The track is centred on (-10, -5). The outer ellipse has half-axes of 19 along x
                // and 20 along z, and the inner one has 11 and 12.
                double outerD = (dx + 10) / 19d, outerZ = (dz + 5) / 20d;
                double innerD = (dx + 10) / 11d, innerZ = (dz + 5) / 12d;
                double outer = outerD * outerD + outerZ * outerZ;
                double inner = innerD * innerD + innerZ * innerZ;
                // Road blocks fill the ring between the ellipses, with outer ≤ 1 and inner ≥ 1.
                if (outer <= 1 && inner >= 1)
                    S(w, x + dx, y, z + dz, BlockType.Leisteen);
                // Curbs are placed after the road, so at outer == 1 the curb colour replaces the
                // road block. The band from 1 to 1.12 lies just outside the road.
                if (outer <= 1.12 && outer >= 1)
                    S(w, x + dx, y, z + dz, (dx + dz & 3) < 2 ? BlockType.WoolRed : BlockType.WoolWhite);
                // The inner curb band runs from 0.84 to 1 inside the hole and also replaces the
                // road at inner == 1.
                if (inner >= 0.84 && inner <= 1)
                    S(w, x + dx, y, z + dz, (dx + dz & 3) < 2 ? BlockType.WoolRed : BlockType.WoolWhite);
            }

        // Start/finish gate and scoreboard.
        for (int dx = -14; dx <= -6; dx++)
            for (int dz = 8; dz <= 9; dz++)
                S(w, x + dx, y, z + dz, (dx + dz & 1) == 0 ? BlockType.WoolWhite : BlockType.Leisteen);
        Box(w, x - 18, y, z + 12, x - 2, y, z + 17, BlockType.Leisteen);
        foreach (int sx in new[] { -16, -4 })
            Col(w, x + sx, y + 1, z + 9, 7, BlockType.WoolWhite);
        for (int sx = -16; sx <= -4; sx++)
            Box(w, x + sx, y + 7, z + 9, x + sx, y + 8, z + 9, (sx & 1) == 0 ? BlockType.WoolWhite : BlockType.Leisteen);

        // Bumper car floor with a low fence, corner posts and a red roof.
        Box(w, x + 13, y, z - 16, x + 29, y, z + 10, BlockType.WoolBlue);
        Walls(w, x + 13, y + 1, z - 16, x + 29, y + 1, z + 10, BlockType.WoolYellow);
        // Gap in the front fence at z + 10 for entering the bumper floor.
        Box(w, x + 19, y + 1, z + 10, x + 23, y + 3, z + 10, BlockType.Air);
        foreach (var (cx, cz) in new[] { (13, -16), (29, -16), (13, 10), (29, 10) })
            Col(w, x + cx, y + 2, z + cz, 7, BlockType.WoolWhite);
        Box(w, x + 13, y + 9, z - 16, x + 29, y + 9, z + 10, BlockType.WoolRed);

        // Visitor island and practice area.
        Box(w, x - 18, y, z + 17, x + 24, y, z + 21, BlockType.Stone);
        BrickActivityBenches(w, x - 22, y, z + 22);
        BrickSetControl(w, x, y, z, 25);
    }

    private static void BuildBrickShoppingStreet(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 22, 22, 12, BlockType.Stone);

        // Pedestrian street with two storefronts, awnings and displayed goods.
        Box(w, x - 4, y, z - 22, x + 4, y, z + 22, BlockType.Sand);
        foreach (int row in new[] { -1, 1 })
            foreach (int block in new[] { -10, 7 })
            {
                int bx = row * 13;
                BlockType colour = row < 0 ? BlockType.WoolRed : BlockType.WoolBlue;
                // The colour depends on both the side and the block: red or blue for the rear
                // block, yellow or green for the front one.
                if (block > 0) colour = row < 0 ? BlockType.WoolYellow : BlockType.WoolGreen;
                // The building is centred at bx = ±13, so its street-side wall is at x ± 6. That
                // is the x the door below is cut into.
                Walls(w, x + bx - 7, y + 1, z + block - 6, x + bx + 7, y + 6, z + block + 6, colour);
                int doorX = row * 6;
                // Air cut after Walls opens a 5-wide doorway in the street-facing wall.
                Box(w, x + doorX, y + 1, z + block - 2, x + doorX, y + 3, z + block + 2, BlockType.Air);
                // White strip above the doorway, spanning the wall width.
                Box(w, x + doorX, y + 4, z + block - 5, x + doorX, y + 5, z + block + 5, BlockType.WoolWhite);
                BrickSetGableRoof(w, x + bx, y, z + block, 8, 7, 7, colour);
                Box(w, x + bx - 3, y + 1, z + block - 3, x + bx + 3, y + 1, z + block - 3, BlockType.OakPlanks);
                S(w, x + bx + row * 3, y + 1, z + block + 3, BlockType.Kist);
                S(w, x + bx - 2, y + 2, z + block - 3, block < 0 ? (row < 0 ? BlockType.Appel : BlockType.FruitCake) : BlockType.WoolYellow);
                S(w, x + bx + 2, y + 2, z + block - 3, block < 0 ? BlockType.Watermelon : BlockType.WoolBlue);
            }

        BrickActivityBenches(w, x - 14, y, z + 17);
        BrickSetTree(w, x + 17, y, z + 18);
        foreach (int mx in new[] { -8, 8 })
            foreach (int mz in new[] { -12, 4 })
            {
                S(w, x + mx, y + 1, z + mz, BlockType.Knop);
                S(w, x + mx, y + 1, z + mz - 3, BlockType.OakPlanks);
                // Clears the three blocks above each plank.
                Box(w, x + mx, y + 2, z + mz - 3, x + mx, y + 4, z + mz - 3, BlockType.Air);
            }

        BrickSetControl(w, x, y, z, 19);
    }

    private static void BuildBrickDisco(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 22, 22, 12, BlockType.Stone);

        // Blue-walled hall with a white-and-blue roof.
        for (int dx = -18; dx <= 18; dx++)
            for (int dz = -18; dz <= 18; dz++)
            {
                // Same octagon rule as the heliport pad. Walls stand where |dx| or |dz| is 18, or
                // where d == 26.
                int d = Math.Abs(dx) + Math.Abs(dz);
                if (d <= 26)
                {
                    if (Math.Abs(dx) == 18 || Math.Abs(dz) == 18 || d == 26)
                        Col(w, x + dx, y + 1, z - 3 + dz, 7, BlockType.WoolBlue);
                    S(w, x + dx, y + 8, z - 3 + dz, BlockType.WoolWhite);
                    // The inner blue layer at y + 9 is smaller than the white roof at y + 8, which
                    // leaves a white rim.
                    if (Math.Abs(dx) <= 15 && Math.Abs(dz) <= 15 && d <= 22)
                        S(w, x + dx, y + 9, z - 3 + dz, BlockType.WoolBlue);
                }
            }
        // Entrance cut through the front wall, which sits at z - 3 + 18 = z + 15.
        Box(w, x - 2, y + 1, z + 15, x + 2, y + 4, z + 15, BlockType.Air);

        // Large disco floor with a visible meter pad.
        for (int dx = -10; dx <= 10; dx++)
            for (int dz = -12; dz <= 6; dz++)
                S(w, x + dx, y, z + dz, (dx / 3 + dz / 3 & 1) == 0 ? BlockType.WoolWhite : BlockType.WoolBlue);
        Box(w, x - 5, y + 1, z - 15, x + 5, y + 1, z - 14, BlockType.Leisteen);
        S(w, x, y + 2, z - 14, BlockType.Muziekdoos);
        foreach (int px in new[] { -8, 8 })
            Box(w, x + px, y + 1, z - 15, x + px + 1, y + 4, z - 14, BlockType.Leisteen);
        S(w, x - 4, y, z + 8, BlockType.NotepadC);
        S(w, x, y, z + 8, BlockType.NotepadE);
        S(w, x + 4, y, z + 8, BlockType.NotepadG);

        BrickActivityBenches(w, x - 14, y, z + 6);
        BrickActivityBenches(w, x + 14, y, z + 6);
        S(w, x, y + 1, z + 9, BlockType.Knop);
        BrickSetControl(w, x, y, z, 19);
    }

    private static void BuildBrickBowling(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 20, 24, 12, BlockType.Stone);

        // Red lane wall, white arched roof and three LEGO lanes.
        Walls(w, x - 19, y + 1, z - 22, x + 19, y + 7, z + 17, BlockType.WoolRed);
        Box(w, x - 5, y + 1, z + 17, x + 5, y + 4, z + 17, BlockType.Air);
        for (int dx = -20; dx <= 20; dx++)
        {
            // Arched roof. At dx = 0 it is 8 + 20/6 = 11, and at dx = ±20 it is 8 + 0 = 8, one
            // block above the walls' top at y + 7.
            int h = 8 + (20 - Math.Abs(dx)) / 6;
            Box(w, x + dx, y + h, z - 23, x + dx, y + h, z + 18, BlockType.WoolWhite);
        }
        foreach (int lane in new[] { -8, 0, 8 })
        {
            Box(w, x + lane - 2, y, z - 19, x + lane + 2, y, z + 12, BlockType.OakPlanks);
            foreach (int side in new[] { -3, 3 })
                Box(w, x + lane + side, y, z - 19, x + lane + side, y, z + 12, BlockType.Leisteen);
            // Yellow foul line placed over the plank lane at z + 11.
            Box(w, x + lane - 2, y, z + 11, x + lane + 2, y, z + 11, BlockType.WoolYellow);
            for (int rank = 0; rank < 4; rank++)
                for (int k = 0; k <= rank; k++)
                {
                    // Pins form a triangle. Rank 0 is one pin at the lane centre at z - 11. Rank 3
                    // is four pins at lane -3, -1, +1 and +3 at z - 17, since each rank moves 2
                    // back.
                    int px = lane - rank + 2 * k;
                    int pz = -11 - rank * 2;
                    S(w, x + px, y + 1, z + pz, BlockType.WoolWhite);
                    S(w, x + px, y + 2, z + pz, BlockType.WoolRed);
                }
            BrickActivityBenches(w, x + lane, y, z + 15);
            S(w, x + lane, y + 1, z + 12, BlockType.Knop);
        }

        BrickSetControl(w, x, y, z, 21);
    }

    private static void BuildBrickArchery(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 22, 22, 12, BlockType.WoolGreen);

        // Three-lane archery park with big target backs, shooting lines and safe sand.
        Box(w, x - 18, y + 1, z - 16, x + 18, y + 7, z - 16, BlockType.OakPlanks);
        foreach (int lane in new[] { -10, 0, 10 })
        {
            foreach (int side in new[] { -3, 3 })
                Col(w, x + lane + side, y + 1, z - 12, 6, BlockType.OakPlanks);
            Box(w, x + lane - 3, y + 6, z - 12, x + lane + 3, y + 6, z - 12, BlockType.OakPlanks);
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                {
                    // Chebyshev distance gives square rings: yellow centre, red ring 1, white ring
                    // 2.
                    int ring = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    S(w, x + lane + dx, y + 3 + dy, z - 11, ring == 0 ? BlockType.WoolYellow : ring == 1 ? BlockType.WoolRed : BlockType.WoolWhite);
                }
            Box(w, x + lane - 2, y, z + 9, x + lane + 2, y, z + 10, BlockType.WoolYellow);
            Box(w, x + lane - 2, y, z + 11, x + lane + 2, y, z + 14, BlockType.Sand);
            S(w, x + lane, y + 1, z + 9, BlockType.Knop);
        }
        foreach (int side in new[] { -20, 20 })
        {
            Box(w, x + side, y + 1, z - 15, x + side, y + 1, z + 12, BlockType.OakPlanks);
            BrickSetTree(w, x + side, y, z + 15);
        }

        BrickActivityAwning(w, x - 10, y, z + 16, 4, BlockType.WoolGreen);
        BrickActivityBenches(w, x + 11, y, z + 17);
        BrickSetControl(w, x, y, z, 19);
    }

    private static void RegisterBrickEditionStructures()
    {
        Add("LEGO Home Alone-speelhuis", BlockType.Zandsteen, BuildBrickPlayHouse);
        Add("LEGO Pretpark", BlockType.WoolPurple, BuildBrickThemePark);
        Add("LEGO Schaatswereld", BlockType.Ice, BuildBrickIceWorld);
        Add("LEGO Luchthaven", BlockType.Grind, BuildBrickAirport);
        Add("LEGO Brandweerkazerne", BlockType.WoolRed, BuildBrickFireStation);
        Add("LEGO Politiebureau", BlockType.Grind, BuildBrickPoliceStation);
        Add("LEGO Treinstation", BlockType.WoolPurple, BuildBrickRailStation);
        Add("LEGO Ruimtebasis", BlockType.Sterrenhemel, BuildBrickSpaceBase);
        // The activity and friends-world registrations run after this method's own additions.
        RegisterBrickActivityStructures();
        RegisterFriendsWorldStructures();
    }

    /// <summary>
    /// front is the z offset of the row at the site's front. Each builder passes its own value. The
    /// row is a switch with stone beside it and white posts with lamps 3 blocks either side.
    /// </summary>
    private static void BrickSetControl(IBlockSink w, int x, int y, int z, int front)
    {
        S(w, x, y + 1, z + front, BlockType.Schakelaar);
        S(w, x + 1, y + 1, z + front, BlockType.Stone);
        foreach (int s in new[] { -3, 3 })
        {
            S(w, x + s, y + 1, z + front, BlockType.WoolWhite);
            S(w, x + s, y + 2, z + front, BlockType.Lamp);
        }
    }

    private static void BrickSetDoorArch(IBlockSink w, int x, int y, int z, BlockType colour)
    {
        foreach (int sx in new[] { -1, 1 })
            Col(w, x + sx, y + 1, z, 4, colour);
        Box(w, x - 1, y + 4, z, x + 1, y + 4, z, colour);
        // The door column is placed after the arch posts and takes the centre, which the posts
        // leave empty.
        Col(w, x, y + 1, z, 3, BlockType.Deur);
    }

    private static void BrickSetWindows(IBlockSink w, int x, int y, int z,
        int left, int right, int front, int bottom)
    {
        // Framed window openings give brick buildings curb appeal and a clear outside view.
        for (int dx = left; dx <= right; dx += 5)
        {
            // Each window is a 3 by 3 white frame with a 1 by 2 air opening. Frames repeat every 5
            // blocks from left while dx ≤ right, so -7 to 8 gives -7, -2, 3 and 8.
            Box(w, x + dx - 1, y + bottom, z + front, x + dx + 1, y + bottom + 2, z + front, BlockType.WoolWhite);
            Box(w, x + dx, y + bottom, z + front, x + dx, y + bottom + 1, z + front, BlockType.Air);
        }
    }

    private static void BrickSetStairs(IBlockSink w, int x, int y, int z,
        int steps, BlockType colour)
    {
        // Step s is a 3-wide slab from y + 1 to y + s, set s - 1 blocks back from z. The last
        // step's top is at y + steps, steps - 1 blocks behind z.
        for (int s = 1; s <= steps; s++)
            Box(w, x - 1, y + 1, z - s + 1, x + 1, y + s, z - s + 1, colour);
        // Three-block-wide opening so a character can actually walk up.
        for (int s = 1; s <= steps; s++)
            Box(w, x - 1, y + s + 1, z - s + 1, x + 1, y + s + 3, z - s + 1, BlockType.Air);
    }

    private static void BrickSetGableRoof(IBlockSink w, int x, int y, int z,
        int rx, int rz, int eaves, BlockType colour)
    {
        // Pitched roof: each layer is one block lower towards the eaves so there are no
        // one-block overhangs, and the ridge spans the whole building depth.
        for (int dx = -rx; dx <= rx; dx++)
        {
            // Eaves plus half the distance from the edge. With rx = 8 and eaves = 7 the ridge is
            // at 7 + 4 = 11 and the edges at 7.
            int high = eaves + (rx - Math.Abs(dx)) / 2;
            Box(w, x + dx, y + high, z - rz, x + dx, y + high, z + rz, colour);
        }
    }

    private static void BrickSetTree(IBlockSink w, int x, int y, int z)
    {
        Col(w, x, y + 1, z, 3, BlockType.OakPlanks);
        for (int h = 3; h <= 7; h++)
        {
            // Crown radius by height: h 3 and 4 give 2, h 5 and 6 give 1, and h 7 gives 0, a
            // single yellow top.
            int r = (8 - h) / 2;
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                    if (Math.Abs(dx) + Math.Abs(dz) <= r + 1)
                        S(w, x + dx, y + h, z + dz, h == 7 ? BlockType.WoolYellow : BlockType.WoolGreen);
        }
    }

    private static void BuildBrickPlayHouse(IBlockSink w, int x, int y, int z)
    {
        // Large yard with a front path makes this a proper play house.
        AttractionSite(w, x, y, z, 16, 14, 20, BlockType.WoolWhite);

        // Sand walls on a plank floor, with an upper floor inside.
        Box(w, x - 10, y, z - 8, x + 10, y, z + 7, BlockType.OakPlanks);
        Walls(w, x - 10, y + 1, z - 8, x + 10, y + 10, z + 7, BlockType.Sand);
        Box(w, x - 9, y + 6, z - 7, x + 9, y + 6, z + 6, BlockType.OakPlanks);

        // White bands at the floor levels and two rows of front windows.
        foreach (int fy in new[] { 1, 6, 10 })
            Walls(w, x - 10, y + fy, z - 8, x + 10, y + fy, z + 7, BlockType.WoolWhite);
        BrickSetWindows(w, x, y, z, -7, 8, 7, 3);
        BrickSetWindows(w, x, y, z, -7, 8, 7, 8);
        Box(w, x - 1, y + 1, z + 7, x + 1, y + 3, z + 7, BlockType.Air);

        // Sand path to the front door.
        Box(w, x - 2, y, z + 8, x + 2, y, z + 12, BlockType.Sand);

        BrickSetGableRoof(w, x, y, z - 1, 11, 9, 11, BlockType.Leisteen);

        // Chimneys on both sides of the roofline.
        foreach (int cx in new[] { -8, 8 })
        {
            Box(w, x + cx, y + 12, z - 5, x + cx + 1, y + 19, z - 4, BlockType.Sand);
            Box(w, x + cx - 1, y + 20, z - 6, x + cx + 2, y + 20, z - 3, BlockType.WoolWhite);
        }

        // Six steps from z + 5 end at z + 0 with their top at y + 6, level with the upper floor.
        BrickSetStairs(w, x - 7, y, z + 5, 6, BlockType.OakPlanks);
        Box(w, x - 4, y + 1, z - 5, x, y + 1, z - 4, BlockType.OakPlanks);
        Box(w, x + 4, y + 7, z - 5, x + 7, y + 7, z - 3, BlockType.WoolRed);

        // Little tree in the yard, a doorway and a music box near the path.
        BrickSetTree(w, x - 13, y, z + 9);
        BrickSetDoorArch(w, x + 5, y, z + 11, BlockType.Sand);
        S(w, x - 5, y + 1, z + 11, BlockType.Muziekdoos);
        BrickSetControl(w, x, y, z, 13);
    }

    private static void BuildBrickThemePark(IBlockSink w, int x, int y, int z)
    {
        BuildAttractionThemePark(w, x, y, z);
        // Red banners on white poles either side of the entrance.
        foreach (int sx in new[] { -20, 20 })
        {
            Col(w, x + sx, y + 1, z + 21, 8, BlockType.WoolWhite);
            // Each banner extends two blocks towards the entrance's middle, from x - 20 to x - 18
            // and from x + 18 to x + 20.
            Box(w, x + sx - (sx > 0 ? 2 : 0), y + 7, z + 21,
                x + sx + (sx < 0 ? 2 : 0), y + 8, z + 21, BlockType.WoolRed);
        }
        // Conveyor strip at the entrance.
        Box(w, x - 7, y, z + 20, x - 4, y, z + 20, BlockType.BandOost);
        BrickSetControl(w, x, y, z, 21);
    }

    private static void BuildBrickIceWorld(IBlockSink w, int x, int y, int z)
    {
        AttractionSite(w, x, y, z, 20, 18, 12, BlockType.WoolWhite);
        // Oval skating pond with a low blue rim, open at the front, and a wooden hut.
        for (int dx = -14; dx <= 14; dx++)
            for (int dz = -11; dz <= 11; dz++)
            {
                // Both sides are scaled by 121 · 196 = 23716, so this tests dx²/196 + dz²/121 ≤ 1.
                // That is an ellipse with half-axes 14 and 11.
                int r = dx * dx * 121 + dz * dz * 196;
                if (r <= 23716)
                    S(w, x + dx, y, z + dz, BlockType.Ice);
                // Rim cells are inside the pond ellipse but outside a 13 by 10 ellipse, since 100
                // · 169 = 16900.
                if (r <= 23716 && dx * dx * 100 + dz * dz * 169 > 16900)
                    if (Math.Abs(dx) > 2 || dz < 8)
                        S(w, x + dx, y + 1, z + dz, BlockType.WoolBlue);
            }
        Walls(w, x + 11, y + 1, z - 15, x + 18, y + 5, z - 5, BlockType.OakPlanks);
        Box(w, x + 13, y + 1, z - 5, x + 15, y + 3, z - 5, BlockType.Air);
        BrickSetGableRoof(w, x + 14, y, z - 10, 5, 6, 6, BlockType.WoolRed);
        foreach (int tx in new[] { -17, 17 })
            BrickSetTree(w, x + tx, y, z + 9);

        // Blue counter with a tall sign post.
        Box(w, x - 9, y + 1, z - 16, x + 6, y + 1, z - 14, BlockType.WoolBlue);
        Col(w, x - 2, y + 2, z - 15, 10, BlockType.WoolWhite);
        Box(w, x - 4, y + 12, z - 15, x, y + 12, z - 15, BlockType.WoolYellow);
        Box(w, x - 2, y + 12, z - 17, x - 2, y + 12, z - 13, BlockType.WoolYellow);
        // Jump pad and music box near the entrance.
        S(w, x - 6, y, z + 14, BlockType.Springpad);
        S(w, x - 5, y + 1, z + 16, BlockType.Muziekdoos);
        BrickSetDoorArch(w, x + 5, y, z + 15, BlockType.WoolBlue);
        BrickSetControl(w, x, y, z, 17);
    }

    private static void BuildBrickAirport(IBlockSink w, int x, int y, int z)
    {
        // Runway, boxy terminal and a control tower.
        AttractionSite(w, x, y, z, 24, 20, 16, BlockType.WoolGreen);
        Box(w, x - 22, y, z - 18, x - 8, y, z + 15, BlockType.Leisteen);
        for (int dz = -16; dz <= 13; dz += 5)
            Box(w, x - 15, y, z + dz, x - 15, y, z + dz + 2, BlockType.WoolWhite);

        // Terminal: white LEGO boxy building with a blue roof.
        Box(w, x, y, z - 8, x + 21, y, z + 11, BlockType.WoolWhite);
        Walls(w, x, y + 1, z - 8, x + 21, y + 7, z + 10, BlockType.WoolWhite);
        Box(w, x, y + 7, z + 10, x + 21, y + 7, z + 10, BlockType.WoolBlue);
        Box(w, x - 1, y + 8, z - 9, x + 22, y + 8, z + 11, BlockType.WoolBlue);
        BrickSetWindows(w, x, y, z, 9, 19, 10, 3);
        Box(w, x + 2, y + 1, z + 10, x + 5, y + 3, z + 10, BlockType.Air);
        Box(w, x + 7, y + 1, z - 5, x + 13, y + 1, z - 4, BlockType.WoolBlue);

        // Control tower: blue roof and an observation deck.
        Walls(w, x + 14, y + 1, z - 16, x + 20, y + 14, z - 10, BlockType.WoolWhite);
        Box(w, x + 14, y + 12, z - 16, x + 20, y + 12, z - 10, BlockType.WoolBlue);
        Box(w, x + 13, y + 16, z - 17, x + 21, y + 16, z - 9, BlockType.WoolBlue);
        Box(w, x + 16, y + 13, z - 10, x + 18, y + 15, z - 10, BlockType.Air);
        Box(w, x + 16, y + 12, z - 9, x + 18, y + 12, z - 3, BlockType.WoolWhite);
        // Twelve steps from z + 8 end at z - 3 at y + 12, where the walkway at y + 12 from z - 9
        // to z - 3 continues to the tower.
        BrickSetStairs(w, x + 17, y, z + 8, 12, BlockType.WoolWhite);

        Box(w, x - 6, y, z + 17, x - 2, y, z + 17, BlockType.BandOost);
        Box(w, x - 6, y + 1, z + 17, x - 5, y + 1, z + 17, BlockType.OakPlanks);
        BrickSetDoorArch(w, x + 5, y, z + 17, BlockType.WoolBlue);
        BrickSetControl(w, x, y, z, 19);
    }

    private static void BuildBrickFireStation(IBlockSink w, int x, int y, int z)
    {
        // Two-bay station with a fire truck and an alarm siren.
        AttractionSite(w, x, y, z, 20, 16, 15, BlockType.Stone);

        // Low red bay annex with two open garage bays.
        Walls(w, x - 16, y + 1, z - 10, x + 8, y + 7, z + 7, BlockType.WoolRed);
        Box(w, x - 17, y + 8, z - 11, x + 9, y + 8, z + 8, BlockType.WoolWhite);
        foreach (int bay in new[] { -9, 1 })
            Box(w, x + bay - 3, y + 1, z + 7, x + bay + 3, y + 4, z + 7, BlockType.Air);

        // Taller white house section at the back with a red roof.
        Walls(w, x + 10, y + 1, z - 7, x + 18, y + 12, z + 7, BlockType.WoolWhite);
        Box(w, x + 11, y + 10, z - 6, x + 17, y + 10, z + 6, BlockType.WoolRed);
        Box(w, x + 9, y + 14, z - 8, x + 19, y + 14, z + 8, BlockType.WoolRed);
        Box(w, x + 12, y + 1, z + 7, x + 14, y + 3, z + 7, BlockType.Air);
        // Ten steps from z + 5 end at z - 4 at y + 10, on the inner red floor at y + 10.
        BrickSetStairs(w, x + 15, y, z + 5, 10, BlockType.WoolWhite);

        // Red fire truck with wheels and a yellow ladder.
        Box(w, x - 11, y + 1, z - 5, x - 7, y + 3, z + 3, BlockType.WoolRed);
        Box(w, x - 11, y + 4, z, x - 7, y + 4, z + 3, BlockType.WoolWhite);
        foreach (int ex in new[] { -12, -6 })
            foreach (int ez in new[] { -3, 2 })
                S(w, x + ex, y + 1, z + ez, BlockType.Leisteen);
        Box(w, x - 9, y + 4, z - 5, x - 9, y + 5, z - 1, BlockType.WoolYellow);

        BrickSetDoorArch(w, x + 5, y, z + 13, BlockType.WoolRed);
        S(w, x - 5, y + 1, z + 13, BlockType.Muziekdoos);
        // Yellow siren on top of the back tower.
        S(w, x + 18, y + 15, z - 7, BlockType.WoolYellow);
        BrickSetControl(w, x, y, z, 15);
    }

    private static void BuildBrickPoliceStation(IBlockSink w, int x, int y, int z)
    {
        // Neat white station with blue band and trim, cells window and patrol car.
        AttractionSite(w, x, y, z, 20, 16, 15, BlockType.Stone);
        Walls(w, x - 16, y + 1, z - 8, x + 16, y + 8, z + 8, BlockType.WoolWhite);
        Walls(w, x - 16, y + 5, z - 8, x + 16, y + 6, z + 8, BlockType.WoolBlue);
        Box(w, x - 17, y + 9, z - 9, x + 17, y + 9, z + 9, BlockType.WoolBlue);
        BrickSetWindows(w, x, y, z, -12, 13, 8, 2);
        Box(w, x - 1, y + 1, z + 8, x + 1, y + 3, z + 8, BlockType.Air);

        // Enclosed staircase to a rooftop lookout deck with a low rail.
        Box(w, x + 3, y + 9, z - 5, x + 10, y + 9, z + 3, BlockType.WoolWhite);
        foreach (int ex in new[] { 5, 8 })
            Box(w, x + ex, y + 9, z - 3, x + ex, y + 9, z + 1, BlockType.WoolYellow);
        Box(w, x + 5, y + 9, z - 1, x + 8, y + 9, z - 1, BlockType.WoolYellow);
        // Nine steps from z + 6 end at z - 2 at y + 9, at roof level next to the lookout deck.
        BrickSetStairs(w, x + 13, y, z + 6, 9, BlockType.WoolWhite);

        for (int dx = -14; dx <= -6; dx += 2)
            Col(w, x + dx, y + 1, z - 3, 4, BlockType.Leisteen);
        Box(w, x - 14, y + 5, z - 3, x - 6, y + 5, z - 3, BlockType.Leisteen);

        // Small blue block and a white mast with a blue light on top.
        Box(w, x - 13, y + 1, z - 6, x - 11, y + 1, z - 5, BlockType.WoolBlue);
        Col(w, x - 12, y + 10, z - 6, 5, BlockType.WoolWhite);
        S(w, x - 12, y + 15, z - 6, BlockType.WoolBlue);

        BrickSetDoorArch(w, x + 5, y, z + 13, BlockType.WoolBlue);
        Box(w, x + 4, y + 1, z + 9, x + 4, y + 3, z + 12, BlockType.WoolWhite);
        Box(w, x + 6, y + 1, z + 9, x + 6, y + 3, z + 12, BlockType.WoolWhite);
        Box(w, x + 4, y + 1, z + 9, x + 6, y + 3, z + 9, BlockType.WoolBlue);
        Box(w, x + 4, y + 4, z + 9, x + 6, y + 4, z + 13, BlockType.WoolWhite);
        S(w, x - 5, y + 1, z + 13, BlockType.Luik);
        BrickSetControl(w, x, y, z, 15);
    }
}
