/*
 * Builds fixed reference scenes: a square, a forest, a bridge, a village and a street with a shop.
 * Each scene method receives a WorldAttractionSite and passes it, with hand-picked coordinates,
 * part numbers and colour codes, to Part, Centred and the Ref* and City* helpers. Heights mostly
 * step by 0.6 per brick course and by 0.2 for a plate or tile. ReferenceShop relies on
 * WallCourseX, WallCourseZ and SignLetters. StreetLampHero sets the shared _nextIsLantern flag
 * just before one placement, so that order matters.
 */
using System.Buffers;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Lays the ground and then stacks features on it. In the checkered square, x &gt;&gt; 1 and z
    /// &gt;&gt; 1 group cells into two-by-two blocks before the parity test.
    /// </summary>
    void ReferenceSquare(WorldAttractionSite s)
    {
        // Checkered square and a striped terrace south of it.
        RefTiles(s, -14, -14, 15, 14, (x, z) => (((x >> 1) + (z >> 1)) & 1) == 0 ? 194 : 1, 1.0);
        // The stripe appears only on row z = 18, for five of every eight x. The double modulo
        // keeps negative x in 0..7: x = -3 gives -3 % 8 = -3, then 5, so colour 26.
        RefTiles(s, -40, 14, 40, 22, (x, z) => z == 18 && (((x % 8) + 8) % 8) < 5 ? 24 : 26, 1.0);
        // Six by four 3068b tiles at height 1 across the middle of the terrace, stepping every
        // second z.
        for (var x = -3; x < 3; x++)
        {
            for (var z = 14; z < 22; z += 2)
            {
                Part(s, "3068b", 1, x, 1, z);
            }
        }
        // One entry per block of bricks, so the array length sets the block count (15). The
        // colours repeat after the eighth entry.
        var studs = new[] { Apple, 106, 24, 28, 107, 23, 140, 324, Apple, 106, 24, 28, 107, 23, 140 };
        for (var i = 0; i < studs.Length; i++)
        {
            // The angle is 13 degrees per block plus a jitter of -6 to +6. For example i = 0 gives
            // -6, i = 1 gives 13, and i = 2 gives 26 + 2 * 3 = 32.
            var angle = i * 13 + ((i * 7 % 5) - 2) * 3; // deliberately irregular
            var radians = angle * Math.PI / 180;
            // Each block has two storeys, two sides and four columns, so 16 bricks. Each block
            // sits 1.2 higher than the one before.
            for (var storey = 0; storey < 2; storey++)
                for (var side = -1; side <= 1; side += 2)
                    for (var column = 0; column < 4; column++)
                    {
                        var cos = Math.Cos(radians);
                        var sin = Math.Sin(radians);
                        var along = side;
                        // The four columns run -1.5 to 1.5, centring the row on the block's axis.
                        var across = column - 1.5;
                        // Rotates the local (along, across) offset about the origin by the block's
                        // angle in the x–z plane. It also passes the same angle to Centred, so
                        // each brick turns with its position.
                        Centred(s, "3001", studs[i], along * cos - across * sin,
                            1 + i * 1.2 + storey * 0.6, along * sin + across * cos, 0, angle);
                    }
        }

        // Lamps at the four corners (±12, ±12) of the square.
        foreach (var x in new[] { -12, 12 })
        {
            foreach (var z in new[] { -12, 12 })
            {
                RefLamp(s, x, z, 8);
            }
        }

        // Lamps along the terrace.
        foreach (var x in new[] { -6, -3, 0, 3, 6 })
        {
            RefLamp(s, x, 14, 7);
        }

        RefTower(s, -30, -24, 8, 6, 13, 194);

        // Chess table: brick legs under a plate top, with panels below.
        var x0 = 16; var z0 = -8;
        // The table has four legs at x0 or x0 + 5 and z0 or z0 + 3. Each leg has four 3005 courses
        // from height 1, so the legs end at 1 + 4 * 0.6 = 3.4, where the top goes.
        foreach (var x in new[] { x0, x0 + 5 })
        {
            foreach (var z in new[] { z0, z0 + 3 })
            {
                for (var layer = 0; layer < 4; layer++)
                {
                    Part(s, "3005", 23, x, 1 + layer * 0.6, z);
                }
            }
        }
        // A six by four field of 3022 forms the table top at 3.4.
        for (var x = x0; x < x0 + 6; x++)
        {
            for (var z = z0; z < z0 + 4; z++)
            {
                Part(s, "3022", 1, x, 3.4, z);
            }
        }
        // Edge rows just outside the top on both z sides, 0.2 higher at 3.6.
        for (var x = x0; x < x0 + 6; x++)
        {
            Part(s, "3022", 1, x, 3.6, z0 - 1);
            Part(s, "3022", 1, x, 3.6, z0 + 4);
        }

        // Three courses of 60581 (colour 40) fill the front under the top, between the legs at z0
        // + 3.
        for (var x = x0 + 1; x < x0 + 5; x++)
        {
            for (var layer = 0; layer < 3; layer++)
            {
                Part(s, "60581", 40, x, 1 + layer * 0.6, z0 + 3);
            }
        }
        for (var z = z0 + 1; z < z0 + 3; z++)
        {
            for (var layer = 0; layer < 3; layer++)
            {
                // The side panels at x0 + 5 pass a trailing 1, as WallCourseZ does for pieces
                // running along z.
                Part(s, "60581", 40, x0 + 5, 1 + layer * 0.6, z, 1);
            }
        }

        Part(s, "3010", Bark, x0 + 1, 1, z0 + 1);
        RefTree(s, -18, 8, true, 7);
        RefTree(s, 20, 8, false, 6);
        CityBench(s, -9, 6);
        CityBench(s, 5, 7);
    }

    /// <summary>
    /// Ground plates every 2 units cover x -40..38 and z -40..2. Trees are then scattered from a
    /// seed taken from the site position.
    /// </summary>
    void ReferenceForest(WorldAttractionSite s)
    {
        for (var x = -40; x < 40; x += 2)
        {
            for (var z = -40; z < 4; z += 2)
            {
                Part(s, "3031", 1, x, 1, z);
            }
        }

        // Scattered firs, denser towards the back.
        var random = Hash(s.X, s.Z);
        for (var i = 0; i < 44; i++)
        {
            // A linear congruential step on uint, with unchecked allowing the wraparound. The same
            // site position therefore always gives the same trees.
            random = unchecked(random * 1664525u + 1013904223u);
            // Dropping the low 8 bits before the modulo gives x in -38..37. The next step gives z
            // in -40..-1.
            var x = -38 + (int)((random >> 8) % 76);
            random = unchecked(random * 1664525u + 1013904223u);
            var z = -40 + (int)((random >> 8) % 40);
            // Trees behind z = -14 always take the true flag. Elsewhere the low bit of the current
            // random value decides.
            var dense = z < -14;
            // Skips any spot with x² + z² below 30, about 5.5 units from the origin. For example,
            // (3, -4) gives 25 and places no tree. The height argument 10..14 comes from random %
            // 5.
            if (x * x + z * z >= 30)
                RefFir(s, x, z, 10 + (int)(random % 5), dense || (random & 1) == 0);
        }
        // Six firs in a front row at x = -30, -18, ..., 30, with z alternating between 12 and 16.
        for (var i = 0; i < 6; i++)
        {
            RefFir(s, -30 + i * 12, 12 + (i % 2) * 4, 13, false);
        }

        // Mast of eight round bricks, ringed with foliage.
        for (var course = 0; course < 8; course++)
        {
            // Eight 3941 courses rise from height 1 at (16, 10).
            Part(s, "3941", 5, 16, 1 + course * 0.6, 10);
        }
        for (var course = 0; course < 5; course++)
        {
            // Five 2417 pieces on a circle of radius 2.5 around (15.5, 9.5), 1.25 radians apart,
            // all at 5.8. The rotation argument course & 3 runs 0, 1, 2, 3, 0.
            Part(s, "2417", 28, 15.5 + Math.Cos(course * 1.25) * 2.5,
                5.8, 9.5 + Math.Sin(course * 1.25) * 2.5, course & 3);
        }
    }

    void ReferenceBridge(WorldAttractionSite s)
    {
        // Two rows of ground plates.
        for (var x = -58; x < 58; x += 2)
        {
            foreach (var z in new[] { -24, 16 })
            {
                // Plate rows along z = -24 and z = 16, spaced 2 apart in x.
                Part(s, "3031", 5, x, 1, z);
            }
        }

        // Mixed tile patch beside the bridge.
        for (var x = -40; x < -6; x++)
        {
            for (var z = 18; z < 24; z++)
            {
                // The colour is 1 when x + z is a multiple of 3, including negative sums. For
                // example, -40 + 19 = -21 gives 1. Other sums give 194.
                Part(s, "3068b", (x + z) % 3 == 0 ? 1 : 194, x, 1, z);
            }
        }

        // Piers of stacked 2 x 2 bricks in two-course bands.
        foreach (var x in new[] { -48, -36, -24, -12, 0, 12, 24, 36, 48 })
        {
            // Nine piers 12 apart, each made of two 2-by-2 groups at z = -3 and z = 1. They start
            // at -8.2 so the top course lands at -8.2 + 21 * 0.6 = 4.4.
            foreach (var z in new[] { -3, 1 })
            {
                for (var course = 0; course < 22; course++)
                {
                    for (var a = 0; a < 2; a++)
                    {
                        for (var b = 0; b < 2; b++)
                        {
                            // Each course places four 3003 at offsets (a, b) in {0,1}². The colour
                            // changes every two courses: courses 0–1 use 199 and 2–3 use 194.
                            Part(s, "3003", ((course / 2) % 2) == 0 ? 199 : 194, x + a, -8.2 + course * 0.6, z + b);
                        }
                    }
                }
            }
        }
        // Two deck courses at 5.0 and 5.6 sit on the pier tops, 3001 every 2 in x across z -3..3.
        for (var row = 0; row < 2; row++)
        {
            for (var x = -56; x < 56; x += 2)
            {
                for (var z = -3; z <= 3; z++)
                {
                    Centred(s, "3001", 26, x + 1, 5 + row * 0.6, z);
                }
            }
        }
        for (var x = -56; x < 56; x += 2)
        {
            for (var z = -3; z <= 3; z++)
            {
                // The deck plates go at 6.2, one course above the upper 3001 row.
                Centred(s, "3020", 199, x + 1, 6.2, z);
            }
        }

        // Apple handrails on both south and north edges.
        foreach (var cz in new[] { -3, 3 })
        {
            // Moves each rail 0.25 outward from the deck edge, to -3.25 and 3.25.
            var outer = cz + (cz < 0 ? -0.25 : 0.25);
            for (var x = -56; x < 56; x += 2)
            {
                Centred(s, "3010", Apple, x + 1, 6.4, outer);
                // The top rail at 10.6 sits above the six post courses (7.0 to 10.0).
                Centred(s, "3010", Apple, x + 1, 10.8 - 0.2, outer);
            }
            // Posts every 4 units from -56 to 56 inclusive, each six 3005 high.
            for (var x = -56; x <= 56; x += 4)
            {
                for (var rise = 1; rise < 7; rise++)
                {
                    Centred(s, "3005", Apple, x + 0.25, 6.4 + rise * 0.6, outer);
                }
            }
            // Two braces per four-unit bay. They start at x + 0.75 and x + 3.25 and move 0.5
            // toward each other per rise, so at rise 6 they have swapped ends and cross in an X.
            for (var x = -56; x < 56; x += 4)
            {
                for (var rise = 1; rise < 7; rise++)
                {
                    Centred(s, "3005", Apple, x + 0.75 + (rise - 1) * 0.5, 6.4 + rise * 0.6, outer);
                    Centred(s, "3005", Apple, x + 3.25 - (rise - 1) * 0.5, 6.4 + rise * 0.6, outer);
                }
            }
        }

        // Striped column, lamps and three towers.
        for (var layer = 0; layer < 10; layer++)
        {
            // Ten courses alternate colour 1 and Apple, from heights 1 to 6.4.
            Part(s, "3941", layer % 2 == 0 ? 1 : Apple, -30, 1 + layer * 0.6, -26);
        }
        // An extra Apple course at 7 and a 3022 cap at 7.6 finish the column.
        Part(s, "3941", Apple, -30, 7, -26);
        Part(s, "3022", 26, -30, 7.6, -26);
        foreach (var x in new[] { -36, -24, -12 })
        {
            RefLamp(s, x, 17, 6);
        }
        RefTower(s, 24, -36, 6, 5, 18, 194);
        RefTower(s, 33, -37, 8, 6, 14, 1);
        RefTower(s, 44, -35, 6, 6, 20, 26);
    }

    void ReferenceVillage(WorldAttractionSite s)
    {
        // A tile band at z 10..18 in colour 26, and a band at 5..10 in 194.
        RefTiles(s, -50, 10, 50, 18, (x, z) => 26);
        RefTiles(s, -50, 5, 50, 10, (x, z) => 194);

        // Houses built by the quality building generator.
        void House(string id, int x, int z, int turn, int w, int e, int storeys, int colour, int style)
        {
            // House ignores s. Each house gets its own site from its offsets and its own
            // BrickQualityCityBuilding, both handed to QualityBuilding.
            var building = new BrickQualityCityBuilding(id, id, 0, x, z, turn, w, e, storeys, colour, style, 0, "", "");
            var site = new WorldAttractionSite(id, id, default, 9192 + x, 40, 8192 + z, turn);
            QualityBuilding(site, building);
        }
        // Four houses along z = -14. House b uses colour 194 with style 6, and house d has three
        // storeys.
        House("ref-house-a", -30, -14, 0, 14, 12, 2, 5, 0);
        House("ref-house-b", -8, -14, 0, 12, 12, 2, 194, 6);
        House("ref-house-c", 14, -14, 0, 16, 12, 2, 24, 0);
        House("ref-house-d", 36, -14, 0, 12, 12, 3, 23, 0);
        foreach (var x in new[] { -38, -18, 2, 22, 42 })
        {
            RefTree(s, x, 6, false, 5);
        }
        foreach (var x in new[] { -20, -4, 12, 28 })
        {
            RefLamp(s, x, 8, 6);
        }
        CityBench(s, -30, 2);
    }

    /// <summary>
    /// Fills one course along x from x0 to x1, centred on zc. It places 2-long 3010 pieces
    /// greedily. Odd courses open with a 1-long 3004 so the joints stagger against the course
    /// below.
    /// </summary>
    void WallCourseX(WorldAttractionSite s, int colour, double x0, double x1, double zc, double y, int course)
    {
        var x = x0;
        var first = true;
        // The 1e-6 margins stop rounding leftovers from adding a sliver piece.
        while (x < x1 - 1e-6)
        {
            var left = x1 - x;
            var length = first && (course & 1) == 1 ? 1.0 : 2.0;
            // A piece that would overrun the end shrinks to 1 if about one unit is left, otherwise
            // to 0.5 (3005). For example, 21 units in course 0 gives ten 3010 and one 3004. In
            // course 1 it gives one 3004 and then ten 3010.
            if (length > left + 1e-6) length = left >= 0.999999 ? 1.0 : 0.5;
            var type = length >= 2 ? "3010" : length >= 1 ? "3004" : "3005";
            // The piece is centred, so its centre is the running start plus half its length.
            Centred(s, type, colour, x + length / 2, y, zc);
            x += length;
            first = false;
        }
    }

    /// <summary>
    /// Same course-filling rule as WallCourseX, but running along z at fixed xc.
    /// </summary>
    void WallCourseZ(WorldAttractionSite s, int colour, double z0, double z1, double xc, double y, int course)
    {
        var z = z0;
        var first = true;
        while (z < z1 - 1e-6)
        {
            var left = z1 - z;
            var length = first && (course & 1) == 1 ? 1.0 : 2.0;
            if (length > left + 1e-6) length = left >= 0.999999 ? 1.0 : 0.5;
            var type = length >= 2 ? "3010" : length >= 1 ? "3004" : "3005";
            // Pieces of length 1 or more get a trailing 1. The half pieces get 0.
            Centred(s, type, colour, xc, y, z + length / 2, length >= 1 ? 1 : 0);
            z += length;
            first = false;
        }
    }

    // Writes text in a three-by-five dot font, one tile per lit dot.
    void SignLetters(WorldAttractionSite s, string text, double xLeft, double yBottom, double zFront, int colour)
    {
        var x = xLeft;
        foreach (var ch in text)
        {
            // Characters missing from SignFont, such as a space, still advance the cursor by 2.
            if (!SignFont.TryGetValue(ch, out var rows)) { x += 2; continue; }
            for (var row = 0; row < 5; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    // A lit dot is the character '1' in the glyph's row string.
                    if (rows[row][column] != '1') continue;
                    // Row 0 is the top of the glyph. Rows sit 0.2 apart, from yBottom + 0.8 down
                    // to yBottom, and columns 0.5 apart, so a glyph is 1.5 wide with a 0.5 gap
                    // before the next.
                    Centred(s, "3070b", colour, x + column * 0.5 + 0.25, yBottom + (4 - row) * 0.2, zFront);
                }
            }
            x += 2;
        }
    }

    /// <summary>
    /// Each unit of x from -40 to 39 gets road tiles, a centre line, kerbs and pavement. The shop,
    /// lamps and trees come after.
    /// </summary>
    void ReferenceStreet(WorldAttractionSite s)
    {
        for (var x = -40; x < 40; x++)
        {
            for (var z = -4; z <= 4; z++)
            {
                // The z = 0 row is left for the centre line.
                if (z != 0) Part(s, "3068b", 26, x + 0.5, 1, z);
            }
            // Centre line, dashed on one side.
            Centred(s, "3069b", 26, x + 0.5, 1, -0.25);
            // The north half of the centre line is colour 1 for three of every six x. The modulo
            // is kept non-negative, so x = -1 gives 5 and colour 26.
            Centred(s, "3069b", ((x % 6) + 6) % 6 < 3 ? 1 : 26, x + 0.5, 1, 0.25);
            // Kerb courses either side.
            foreach (var zc in new[] { -4.75, 4.75 })
            {
                // Kerbs at ±4.75 sit at 0.8, below the tile height of 1.
                Centred(s, "3004", 194, x + 0.5, 0.8, zc);
            }
            // Pavement tiles either side.
            for (var course = 0; course < 5; course++)
            {
                // Five pavement rows each side at 1.2, z = ±5.5 to ±9.5.
                Part(s, "3068b", 194, x + 0.5, 1.2, 5.5 + course);
                Part(s, "3068b", 194, x + 0.5, 1.2, -5.5 - course);
            }
        }

        ReferenceShop(s);
        foreach (var x in new[] { -24, -12, 0, 12, 24 })
        {
            // Lamps on the shop side at z = 5 take dir -1.
            StreetLampHero(s, x, 5, -1);
        }

        // Lamps on the far side of the street.
        foreach (var x in new[] { -18, 6, 30 })
        {
            // Lamps on the far side at z = -6 take dir 1, so their arms point the other way.
            StreetLampHero(s, x, -6, 1);
        }

        // Street trees.
        PlantTree(s, -26, 1, -13, new TreeSpec(TreeKind.Round, 1, 1, true, 0, 0));
        PlantTree(s, -8, 1, -14, new TreeSpec(TreeKind.Round, 2, 2, true, 0, 0));
        PlantTree(s, 10, 1, -13, new TreeSpec(TreeKind.Blossom, 3, 1, true, 0, -1));
        PlantTree(s, 24, 1, -14, new TreeSpec(TreeKind.Blossom, 5, 1, true, 0, -1));
        PlantTree(s, -38, 1, -14, new TreeSpec(TreeKind.Fruit, 4, 2, true, 0, -1));
    }

    // Street lamp: base plate, round-brick pole, arm and a hanging lantern
    // on the side given by dir.
    void StreetLampHero(WorldAttractionSite s, double x, double z, int dir)
    {
        // The pole stands a quarter unit in from the corner, off the plate's centre.
        var lanternX = x + 0.25;
        var lanternZ = z + 0.25;
        Centred(s, "3022", 26, x + 0.5, 1.4, z + 0.5);
        // Eight round bricks from 1.6 to 5.8. The cap level is then 1.6 + 8 * 0.6 = 6.4.
        for (var level = 0; level < 8; level++)
        {
            Centred(s, "3062b", 26, lanternX, 1.6 + level * 0.6, lanternZ);
        }
        var top = 6.4;
        Centred(s, "4589", 26, lanternX, top, lanternZ);
        // The arm starts at z for dir < 0 and at z + 0.5 otherwise. It reaches one unit further in
        // dir. For example, z = 5 and dir = -1 give 5 and 4.
        var legR1 = dir < 0 ? z : z + 0.5;
        var legR2 = legR1 + dir;
        Centred(s, "3023", 26, lanternX, top - 0.2, legR1, 1);
        Centred(s, "3023", 26, lanternX, top - 0.2, legR2, 1);
        // Everything below the arm hangs from the far end legR2, stepping down from the cap.
        Centred(s, "3960", 26, x + 0.5, top - 0.6, legR2);
        // The flag is set immediately before the 3941 that forms the lantern, so keep these two
        // calls together.
        _nextIsLantern = true;
        Centred(s, "3941", 1, x + 0.5, top - 1.2, legR2);
        Centred(s, "4032a", 26, x + 0.5, top - 1.4, legR2);
    }

    // Centre of the half-unit cell that holds v.
    static double Snap1(double v) => Math.Floor(v * 2) / 2 + 0.25;

    /// <summary>
    /// Builds a trunk, five branches with clumps, a ringed canopy and buds, all placed relative to
    /// x, z. Seed rotates the layout.
    /// </summary>
    void LeafyTree(WorldAttractionSite s, double x, double z, TreePalette palette,
        int trunk, int seed)
    {
        // Layers 0–1 are Deep. Above that, a layer is Light when (layer * 3 + bu + seed) % 5 is 0,
        // otherwise Main. For example, layer 5 with bu = 0 and seed = 0 gives 15 and Light.
        int Pick(int layer, int bu)
        {
            // Lower layers deep; above that mostly main, with some light.
            if (layer >= 2 && (layer * 3 + bu + seed) % 5 != 0) return palette.Main;
            if (layer >= 2) return palette.Light;
            return palette.Deep;
        }

        // Round-brick trunk with a ring of smaller rounds: eight at the base,
        // four above, two at the top.
        var collar = new (double, double)[]
        {
            (0.75, 0.25), (-0.75, -0.25), (-0.25, 0.75), (0.25, -0.75),
            (0.75, -0.25), (-0.75, 0.25), (0.25, 0.75), (-0.25, -0.75),
        };
        for (var level = 0; level < trunk; level++)
        {
            // The bottom level takes all eight collar pieces, the top level two, and the others
            // four. With trunk = 1 the bottom rule wins.
            var steps = level == 0 ? 8 : level >= trunk - 1 ? 2 : 4;
            Centred(s, "3941", DarkBark, x, 1 + level * 0.6, z);
            for (var i = 0; i < steps; i++)
            {
                // Above the base only the first four collar entries are used. They are indexed
                // from seed + level, so the ring turns from level to level.
                var k = collar[(i + (level < 1 ? 0 : seed + level)) % (level == 0 ? 8 : 4)];
                Centred(s, "3062b", DarkBark, x + k.Item1, 1 + level * 0.6, z + k.Item2);
            }
        }

        // Canopy is the height just above the trunk. For example, trunk 7 gives 1 + 4.2 = 5.2.
        var canopy = 1 + trunk * 0.6;

        // Five branches, each stepping outwards to a clump position.
        var clumps = new (double X, double Y, double Z)[5];
        for (var i = 0; i < 5; i++)
        {
            // Branches are 72° apart, with the whole set turned by 29° per seed.
            var angle = (i * 72 + seed * 29) * Math.PI / 180;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            // Each branch has 2 or 3 steps, each 0.5 further out and 0.6 higher, snapped to
            // half-unit cells.
            var bushiness = 2 + (i + seed) % 2;
            for (var step = 0; step < bushiness; step++)
            {
                Centred(s, "3062b", DarkBark,
                    Snap1(x + cos * (0.75 + step * 0.5)), canopy - 1.2 + step * 0.6,
                    Snap1(z + sin * (0.75 + step * 0.5)));
            }
            // The clump lies at radius 1.6 + bushiness * 0.5 (2.6 or 3.1), above canopy + 0.4 +
            // bushiness * 0.5. Odd branches are a further 0.6 higher.
            clumps[i] = (x + cos * (1.6 + bushiness * 0.5), canopy + 0.4 + bushiness * 0.5 + i % 2 * 0.6,
                z + sin * (1.6 + bushiness * 0.5));
        }

        // The canopy: 14 rings of leaves, widest in the middle.
        for (var ring = 0; ring < 14; ring++)
        {
            // h runs from 0 to 1 over the 14 rings, and ring bottoms rise 0.32 each.
            var h = ring / 13.0;
            var bottom = canopy - 0.6 + ring * 0.32;
            // The radius follows a sine arch, about 1.34 at ring 0, peaking near 3.05 and falling
            // to 0.35 at the top. Pieces sit at 0.75 of it.
            var outer = 2.7 * Math.Sin(Math.PI * (0.12 + h * 0.88)) + 0.35;
            var steps = ring < 2 ? 4 : ring < 12 ? 6 : 3;
            for (var step = 0; step < steps; step++)
            {
                // The angle in degrees twists 47° per ring, and the same value is passed as the
                // piece's rotation.
                var bu = ring * 47 + step * (360.0 / steps) + seed * 23;
                var a = bu * Math.PI / 180;
                // Every third position by ring + step takes 2423 instead of 2417.
                var cap = (ring + step) % 3 != 0;
                Centred(s, cap ? "2417" : "2423", Pick(ring, step),
                    x + Math.Cos(a) * outer * 0.75, bottom,
                    z + Math.Sin(a) * outer * 0.75, 0, bu);
            }
        }

        // Leaf clusters at each clump, topped with buds.
        for (var c = 0; c < 5; c++)
        {
            var (cx, cy, cz) = clumps[c];
            for (var ring = 0; ring < 3; ring++)
            {
                for (var step = 0; step < 3; step++)
                {
                    var bu = c * 61 + ring * 53 + step * 120 + seed * 17;
                    var a = bu * Math.PI / 180;
                    // Three rings of three leaves 120° apart at radius 0.45, rising 0.3. Pick(ring
                    // + 1) makes the lowest ring Deep.
                    Centred(s, "2423", Pick(ring + 1, step + c),
                        cx + Math.Cos(a) * 0.45, cy + ring * 0.3, cz + Math.Sin(a) * 0.45, 0, bu);
                }
            }
            for (var ring = 0; ring < 4; ring++)
            {
                var bu = (c * 47 + ring * 90 + seed * 13) * Math.PI / 180;
                // The first bud sits on the clump centre and the rest 0.75 out. Odd rings use 6141
                // raised 0.3, and ring 3 is Light.
                var reach = ring == 0 ? 0d : 0.75;
                var bud = ring % 2 == 0 ? "3062b" : "6141";
                Centred(s, bud, ring == 3 ? palette.Light : palette.Bud,
                    Snap1(cx + Math.Cos(bu) * reach), cy + 0.9 + (bud == "6141" ? 0.3 : 0),
                    Snap1(cz + Math.Sin(bu) * reach));
            }
        }

        // Single buds around the canopy's crest.
        for (var i = 0; i < 6; i++)
        {
            var bu = (i * 60 + seed * 41) * Math.PI / 180;
            var reach = i % 2 == 0 ? 1d : 1.8;
            // 4.48 is 14 × 0.32, one ring step above the last ring's bottom. Buds then drop 0.1 or
            // 0.7 from there, alternating between radius 1 and 1.8.
            Centred(s, "6141", i % 3 == 0 ? palette.Light : palette.Bud,
                Snap1(x + Math.Cos(bu) * reach), canopy - 0.6 + 4.48 - (i % 2 == 0 ? 0.1 : 0.7),
                Snap1(z + Math.Sin(bu) * reach));
        }
    }

    // Two-storey shop with a sign, shop windows, an upper floor with
    // windows and flower boxes, a roof parapet and side walls.
    void ReferenceShop(WorldAttractionSite s)
    {
        // Y(0) is 1.4 and Y(7) is 5.6.
        double Y(int course) => 1.4 + course * 0.6;         // ground-floor course height

        // The upper floor starts 0.2 above Y(7) to clear the deck plates. So U(0) is 5.8 and U(6)
        // is 9.4.
        double U(int course) => Y(7) + 0.2 + course * 0.6;  // upper-floor course height

        // Five one-unit piers with four-unit openings between them.
        var piers = new[] { -10.5, -5.5, -0.5, 4.5, 9.5 };
        WallCourseX(s, 199, -10.5, 10.5, 10.25, Y(0), 0);
        // Courses 1–3 only fill the piers, which leaves the shop windows open.
        for (var course = 1; course <= 3; course++)
        {
            foreach (var x0 in piers) WallCourseX(s, 154, x0, x0 + 1, 10.25, Y(course), course);
        }
        WallCourseX(s, 1, -10.5, 10.5, 10.25, Y(4), 4);
        // A colour list for the stacks behind the windows.
        var signs = new[] { 21, 23, 24, 28, 1, 222, 106, 107 };
        for (var pane = 0; pane < 4; pane++)
        {
            // Each pane runs from one pier's end to the next pier. For example, pane 0 spans -9.5
            // to -5.5, with mullions at -8.5 and -6.5.
            var left = piers[pane] + 1;
            var right = piers[pane + 1];
            foreach (var mull in new[] { left + 1, left + 3 })
                Centred(s, "60581", 40, mull, Y(1), 10.75);
            for (var course = 0; course < 3; course++)
            {
                for (var x = left + 0.25; x < right; x += 0.5)
                {
                    // The index mixes x, course and pane. Math.Round rounds halves to even: x =
                    // -9.25 in pane 0, course 0 gives -130, then 130 % 8 = 2, colour 24.
                    var idx = (int)Math.Abs(Math.Round(x * 14) + course * 5 + pane * 3) % signs.Length;
                    Centred(s, "3005", signs[idx], x, Y(0) + course * 0.6, 12);
                }
            }
            // Eight 3040b per pane alternate 21 and 1 by half-unit position, at the top course z
            // 9.5.
            for (var x = left; x < right - 0.01; x += 0.5)
                Centred(s, "3040b", ((int)Math.Round((x - left) * 2) & 1) == 0 ? 21 : 1, x + 0.25, Y(4), 9.5);
        }
        foreach (var x0 in piers)
        {
            // The pier faces at z 9.75 follow the wall colours: 199 for the bottom course and 154
            // above.
            for (var course = 0; course < 4; course++)
                Centred(s, "3004", course == 0 ? 199 : 154, x0 + 0.5, Y(course), 9.75);
            Centred(s, "3004", 1, x0 + 0.5, Y(4), 9.75);
        }
        for (var course = 5; course <= 6; course++)
            WallCourseX(s, 154, -10.5, 10.5, 10.25, Y(course), course);
        // Ten characters advance 2 each, so the text runs from -9.5 to 10.5.
        SignLetters(s, "BRICK SHOP", -9.5, Y(5) + 0.1, 9.75, 1);

        // First-floor deck along the front.
        for (var x = -10.5; x < 9.49; x += 2) Centred(s, "3020", 1, x + 1, Y(7), 10);
        // The 3020 centres run -9.5 to 8.5, and a single 3022 at 10 ends the row.
        Centred(s, "3022", 1, 10, Y(7), 10);

        // Checkered floor inside the shop.
        for (var column = -10; column < 10; column++)
            for (var student = 11; student < 15; student++)
                Part(s, "3068b", (column + student) % 2 == 0 ? 1 : 194, column + 0.5, 1.2, student + 0.5);

        // Upper storey front: wall with four window openings.
        var columns = new[] { -7.5, -2.5, 2.5, 7.5 };
        for (var course = 0; course < 6; course++)
        {
            // Edge tracks where the last window ended, so each wall segment runs from it to the
            // next window's left side.
            var edge = -10.5;
            foreach (var x0 in columns)
            {
                var l = x0 - 1.5;
                var r = x0 + 1.5;
                WallCourseX(s, 154, edge, l, 10.25, U(course), course);
                // Courses 0 and 4 run across the window in colour 1, as sill and lintel.
                if (course == 0 || course == 4)
                {
                    WallCourseX(s, 1, l, r, 10.25, U(course), course);
                }
                else if (course is >= 1 and <= 3)
                {
                    // Jambs sit at each side. Glazing 3005 in colour 40 is set 0.5 forward at four
                    // positions, x0 ± 0.25 and x0 ± 0.75.
                    Centred(s, "3005", 1, l + 0.25, U(course), 10.25);
                    Centred(s, "3005", 1, r - 0.25, U(course), 10.25);
                    for (var x = l + 0.75; x < r - 0.5; x += 0.5) Centred(s, "3005", 40, x, U(course), 10.75);
                }
                else WallCourseX(s, 154, l, r, 10.25, U(course), course);
                // The next segment starts at this window's right side.
                edge = r;
            }
            // Closes the course from the last window to the wall end.
            WallCourseX(s, 154, edge, 10.5, 10.25, U(course), course);
        }
        foreach (var x0 in columns)
        {
            for (var course = 1; course <= 3; course++)
            {
                // Behind each window, courses 1–3 add a back panel at z 12 and side pieces at
                // 11.5.
                WallCourseX(s, 140, x0 - 1, x0 + 1, 12.0, U(course), course);
                Centred(s, "3005", 1, x0 - 0.75, U(course), 11.5);
                Centred(s, "3005", 1, x0 + 0.75, U(course), 11.5);
            }
            // Six 3040b across the window width sit above it at U(4).
            for (var x = x0 - 1.5; x < x0 + 1.49; x += 0.5) Centred(s, "3040b", 1, x + 0.25, U(4), 9.5);
            Centred(s, "3020", 21, x0, U(1), 9.5);
            // (int) truncates toward zero. For example, x0 = -7.5 gives 12, so each window starts
            // the colours at a different point.
            for (var plant = 0; plant < 4; plant++) Centred(s, "6141", FlowerColours[(plant + (int)(x0 + 20)) % FlowerColours.Length],
                x0 - 0.75 + plant * 0.5, U(1) + 0.2, 9.5);
        }

        // Roof deck with a front parapet and a tile cap.
        var d = U(6);
        // The roof deck at d = U(6) uses the same plate row as the first floor.
        for (var x = -10.5; x < 9.49; x += 2) Centred(s, "3020", 1, x + 1, d, 10);
        Centred(s, "3022", 1, 10, d, 10);
        for (var x = -10.5; x < 9.49; x += 2) Centred(s, "3037", 154, x + 1, d + 0.2, 10);
        Centred(s, "3039", 154, 10, d + 0.2, 10);
        // Two parapet courses at z 11.25 sit on the roof slopes, with a tile cap at d + 1.4.
        WallCourseX(s, 154, -10.5, 10.5, 11.25, d + 0.2, 0);
        WallCourseX(s, 154, -10.5, 10.5, 11.25, d + 0.8, 1);
        for (var x = -10.5; x < 10.49; x++)
            Centred(s, "3069b", 1, x + 0.5, d + 1.4, 11.25);
        // Roof plates.
        for (var x = -10.0; x < 9.9; x += 2)
            for (var z = 11.0; z < 19.4; z++) Centred(s, "3020", 26, x + 1, d, z + 0.5);

        // Back wall.
        for (var storey = 0; storey < 7; storey++)
            WallCourseX(s, storey == 0 ? 199 : 154, -10.0, 10.0, 19.75, Y(storey), storey);
        // Upper back wall courses continue above the seven ground courses.
        for (var storey = 0; storey < 6; storey++)
            WallCourseX(s, 154, -10.0, 10.0, 19.75, U(storey), storey);
        // First-floor plates.
        for (var x = -10.0; x < 9.9; x += 2)
            for (var z = 11.0; z < 19.4; z++)
                Centred(s, "3020", 194, x + 1, Y(7), z + 0.5);
        // Side walls, each with an upper-floor window.
        foreach (var x in new[] { -10.25, 10.25 })
        {
            // The side walls run z 10.5 to 20 at x = ±10.25 and follow the front's colour scheme
            // by course.
            WallCourseZ(s, 199, 10.5, 20.0, x, Y(0), 0);
            for (var course = 1; course <= 3; course++)
                WallCourseZ(s, 154, 10.5, 20.0, x, Y(course), course);
            WallCourseZ(s, 1, 10.5, 20.0, x, Y(4), 4);
            for (var course = 5; course <= 6; course++)
                WallCourseZ(s, 154, 10.5, 20.0, x, Y(course), course);
            for (var course = 0; course < 6; course++)
            {
                // In the upper courses 1–3 the side wall breaks between z 13 and 16 for a window.
                // It has jambs at 13.25 and 15.75 and glazing moved 0.5 toward the inside.
                if (course >= 1 && course <= 3)
                {
                    WallCourseZ(s, 154, 10.5, 13.0, x, U(course), course);
                    Centred(s, "3005", 1, x, U(course), 13.25);
                    Centred(s, "3005", 1, x, U(course), 15.75);
                    WallCourseZ(s, 154, 16.0, 20.0, x, U(course), course);
                    for (var cz = 13.75; cz < 15.5; cz += 0.5)
                        Centred(s, "3005", 40, x + (x < 0 ? 0.5 : -0.5), U(course), cz);
                    // Skips the full-length course below, which would close the window.
                    continue;
                }
                WallCourseZ(s, course == 0 || course == 4 ? 1 : 154, 10.5, 20.0,
                    x, U(course), course);
            }
            // The side parapets start at z 11.0, behind the front parapet.
            for (var course = 0; course < 2; course++)
                WallCourseZ(s, 154, 11.0, 20.0, x, d + 0.2 + course * 0.6, course);
        }
    }
}
