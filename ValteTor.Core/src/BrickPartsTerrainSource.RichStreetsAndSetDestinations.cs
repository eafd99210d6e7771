/*
 * Builds the brick-part layouts for the rich attraction sites, the town street furniture, the set
 * destinations and two terrain queries for the town plan. Site builders place every part through
 * Part, Pillar or PlantTree with coordinates local to the WorldAttractionSite they are given, and
 * SetLocalSite derives child sites so that nested sets follow the parent's origin and quarter
 * turns. _world.PartsLayoutVersion chooses between PlantTree trees and hand-stacked legacy trees,
 * and it decides whether the western canyon is built. The static Ridderburcht and science helpers
 * read town-plan coordinates relative to BrickRealTownPlan's origin and return null where they do
 * not apply.
 */
namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    void RichSki(WorldAttractionSite s)
    {
        // High and exposed slalom poles crossing the large glacier.
        for (var z = -20; z <= 16; z += 2)
        {
            // Integer division makes the poles taller toward the north, for example z = -20 gives
            // 2 + 36 / 3 = 14 and z = 16 gives 2.
            var h = 2 + (16 - z) / 3;
            foreach (var x in new[] { -16, 13 })
            {
                // Converts height into 0.6-unit courses, rounding up so the pole reaches h, for
                // example h = 14 gives ceil(13 / 0.6) = 22.
                var studs = (int)Math.Ceiling((h - 1) / 0.6d);
                Pillar(s, x, z, studs, 1, 1d);
                // The cap sits on top of the stack at 1 + studs * 0.6, and its turn argument
                // mirrors between the west (-16) and east (13) poles.
                Part(s, "3039", 1, x, 1d + studs * 0.6d, z, x < 0 ? 3 : 1);
                // The footing plate is pushed one cell outward, away from the course.
                Part(s, "3022", 1, x + (x < 0 ? -1 : 1), 0.8d, z);
            }
        }
        // Snow-topped winter firs keep their growth tip where real fir trees do.
        foreach (var x in new[] { -23, 20 })
            foreach (var z in new[] { -22, -5, 10 })
                RichSnowTree(s, x, z);
        RichKiosk(s, -24, 19, Apple, true);
        RichBench(s, -23, 17);
        // Timber wall and decks overlook both the nine-metre jump and training mound.
        foreach (var z in new[] { 18, -21 })
        {
            // The z = -21 deck stands on ground raised to 14 and the z = 18 deck on ground at 1,
            // yet both get round((deck - h) / 0.6) = 11 courses of support.
            var h = z < 0 ? 14d : 1d;
            var deck = z < 0 ? 20.8d : 7.8d;
            foreach (var x in new[] { 3, 10 })
                Pillar(s, x, z, (int)Math.Round((deck - h) / 0.6d), 194, h);
            for (var x = 3; x <= 10; x++)
                Part(s, "3022", 1, x, deck, z);
        }
        // A 16 by 4 tile pad covers x -13..2 and z 17..20, and the Apple tiles along its z = 20
        // edge fall every third cell.
        for (var z = 17; z <= 20; z++)
            for (var x = -13; x <= 2; x++)
                Part(s, "3068b", 1, x, 0.8d, z);
        for (var x = -12; x <= 0; x += 3)
            Part(s, "3070b", Apple, x, 0.8d, 20);
    }
    void RichSnowTree(WorldAttractionSite s, int x, int z)
    {
        // Newer layouts hand the fir to PlantTree, seeding it from the site position plus scaled
        // local offsets so that neighbouring trees differ; the return skips the legacy stack.
        if (_world.PartsLayoutVersion >= BrickCityPlan.DetailLayoutVersion)
        {
            PlantTree(s, x, 1, z, new(TreeKind.Fir,
                Hash(s.X + x * 3, s.Z + z * 5), 0, true, 2));
            return;
        }
        // The legacy fir is five trunk rounds, four foliage pieces turned 0..3 at alternating
        // heights of 3.4 and 4.0, two snow caps per layer and a tip at 4.8.
        for (var i = 0; i < 5; i++)
            Part(s, "3062b", Bark, x, 1 + i * 0.6d, z);
        foreach (var y in new[] { 0, 1, 2, 3 })
            Part(s, "2423", 28, x - 0.5d, 3.4d + y % 2 * 0.6d, z - 0.5d, y);
        foreach (var y in new[] { 0, 1 })
            foreach (var r in new[] { 0, 2 })
                Part(s, "3039", 1, x - 0.5d, 3.6d + y * 0.6d, z - 0.5d, r);
        Part(s, "6141", 1, x, 4.8, z);
    }
    void RichIceRink(WorldAttractionSite s)
    {
        // Side walls run along z -14..11 at x = -16 and x = 15, each cell a brick topped by an
        // Apple plate.
        foreach (var x in new[] { -16, 15 })
            for (var z = -14; z < 12; z++)
            {
                // Freestanding ice blocks sit under standard planks.
                Part(s, "3003", 1, x, 1, z);
                Part(s, "3022", Apple, x, 1.6d, z);
            }
        // End walls span x -15..14, and the z = 12 wall leaves out |x| < 4 (x -3..3), which opens
        // a seven-cell gap.
        for (var x = -15; x < 15; x++)
            foreach (var z in new[] { -16, 12 })
                if (z != 12 || Math.Abs(x) >= 4)
                {
                    Part(s, "3003", 1, x, 1, z);
                    Part(s, "3022", Apple, x, 1.6d, z);
                }
        // 1x8 slotted brick canopy, structural four-way posts and tall decorative tips
        // are the rink's real brick equivalents of roof trim and lantern poles.
        RichCanopy(s, 17, 3, 5, 8, 23, 4.8d);
        RichBench(s, 18, 4);
        RichBench(s, -21, 7);
        foreach (var x in new[] { -20, 19 })
            RichSnowTree(s, x, -21);
        // Three tile lines at x -10, 0 and 10 run the full length of the rink between the side
        // walls.
        foreach (var x in new[] { -10, 0, 10 })
            for (var z = -14; z < 12; z++)
                Part(s, "3068b", 1, x, 0.8d, z);
    }
    void RichCityLamp(WorldAttractionSite s, int x, int z)
    {
        // The lamp base is a brick and a plate, and the eight round bricks that follow carry the
        // post from 1.8 up to 6.0.
        Part(s, "3003", 26, x, 1, z);  Part(s, "3022", 194, x, 1.6d, z);
        for (var i = 0; i < 8; i++)
            Part(s, "3062b", 26, x + .25d, 1.8+i*.6d, z+.25d);
        Part(s, "3659", 26, x - .5d, 6.4, z + .25d);
        // Each side arm hangs 0.75 out from the post under the arch and carries two white bricks,
        // a slope and a round finial.
        foreach (var side in new[] { -0.75d, 0.75d })
        {
            Part(s, "3022", 26, x + side, 6.6d, z);
            Part(s, "3005", 1, x + side + .25d, 6.8, z + .25d);
            Part(s, "3005", 1, x + side + .25d, 7.4, z + .25d);
            Part(s, "3037", 26, x + side - .5d, 8, z);
            Part(s, "3062b", 26, x + side + .25d, 8.6, z + .25d);
        }
    }
    void RichCityTree(WorldAttractionSite s, int x, int z, bool blossom)
    {
        var h = Hash(s.X + x, s.Z + z);
        if (_world.PartsLayoutVersion >= BrickCityPlan.DetailLayoutVersion)
        {
            // Bits above the lowest four pick the species: 0–5 gives LeafOak, 6–7 BlackTrunkOak, 8
            // LightWood and 9 Fir, while blossom always overrides the roll.
            var roll = (h >> 4) % 10;
            var kind = blossom ? TreeKind.CherryBlossom :
                roll < 6 ? TreeKind.LeafOak :
                roll < 8 ? TreeKind.BlackTrunkOak :
                roll < 9 ? TreeKind.LightWood : TreeKind.Fir;
            PlantTree(s, x, 1, z, new(kind, h, 1, true));
            // Eight surrounding tiles ring the trunk cell and leave the centre free for the trunk.
            for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++)
                    if (dx != 0 || dz != 0)
                        Part(s, "3068b", 194, x + dx, 1, z + dz);
            return;
        }
        // The legacy trunk is 6 to 8 rounds, so the canopy starts at top = 1 + trunk * 0.6, for
        // example 5.2 for seven rounds.
        var trunk = 6 + (int)(h % 3);
        for (var i = 0; i < trunk; i++)
            Part(s, "3941", Bark, x, 1 + i * .6d, z);
        var top = 1 + trunk * .6d;
        foreach (var dx in new[] { -1, 1 })
        {
            // Four bark bricks one course below the top stick out in ±x and ±z to carry the
            // canopy.
            Part(s, "3003", Bark, x + dx, top - .6d, z);
            Part(s, "3003", Bark, x, top - .6d, z + dx);
        }
        // Each tier places four spokes at 0°, 90°, 180° and 270°, with radius 1.5 on the two lower
        // tiers and 0.4 on the crown; the spoke index doubles as the part's turn.
        for (var tier = 0; tier < 3; tier++)
            for (var spoke = 0; spoke < 4; spoke++)
            {
                var angle = spoke * Math.PI * .5d;
                var radius = tier == 2 ? .4d : 1.5d;
                var px = x - .5d + Math.Cos(angle) * radius;
                var pz = z - .5d + Math.Sin(angle) * radius;
                Part(s, tier == 1 ? "2423" : "2417", 28,
                    px, top + tier * .6d, pz, spoke);
                // Blossom puts a pink brick and two round plates on each spoke of the two lower
                // tiers only.
                if (blossom && tier < 2)
                {
                    Part(s, "3003", 222, px + .5d, top + .2d + tier * .6d, pz + .5d);
                    Part(s, "6141", 1, px + .75d, top + .8d + tier * .6d, pz + .75d);
                    Part(s, "6141", Apple, px + 1.25d, top + .8d + tier * .6d, pz + .75d);
                }
            }
        for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
                if (dx != 0 || dz != 0)
                    Part(s, "3068b", 194, x + dx, 1, z + dz);
    }
    void RichPlanter(WorldAttractionSite s, int x, int z, int colour, bool tall = false)
    {
        // Two bricks in the given colour form the box, and two foliage pieces turned 0 and 2 sit
        // on it at 1.6.
        for (var dx = 0; dx < 2; dx++) Part(s, "3003", colour, x + dx, 1, z);
        for (var i = 0; i < 2; i++)
            Part(s, "2423", 28, x - .5d + i, 1.6d, z - .5d, i * 2);
        // Four offsets place two rows of round plates, Apple in front at z + 0.25 and colour 1
        // behind at z + 0.75.
        foreach (var dx in new[] { 0d, .5d, 1d, 1.5d })
        {
            Part(s, "6141", Apple, x + dx, 1.8d, z + .25d);
            Part(s, "6141", 1, x + dx, 1.8d, z + .75d);
        }
        if (tall)
        {
            // A tall planter adds a three-brick stack and a topper at 3.4.
            for (var i = 0; i < 3; i++) Part(s, "3003", 28, x + .5d, 1.6d + i * .6d, z);
            Part(s, "2417", 28, x - .5d, 3.4d, z - .5d);
        }
    }
    void RichStreetBin(WorldAttractionSite s, int x, int z)
    {
        Part(s, "3003", 194, x, 1, z);
        Part(s, "3003", 28, x, 1.6d, z);
        Part(s, "3022", 26, x, 2.2d, z);
        Part(s, "3070b", 1, x + .25d, 2.4d, z + .25d);
    }
    void BuildRichStreets(WorldAttractionSite town)
    {
        foreach (var x in new[] { -122, -96, -70, -44, 12, 38, 64, 90, 116, 142 })
        {
            // Bit 2 of x picks the planter colour, and the south row takes the opposite colour,
            // for example x = -122 has the bit set, giving colour 1 at z = -13 and 222 at z = 11.
            RichPlanter(town, x, -13, (x & 4) == 0 ? 222 : 1);
            RichPlanter(town, x, 11, (x & 4) == 0 ? 1 : 222);
            // Only x = -122 and x = -70 give (x + 122) divisible by 52, so just two bins are
            // placed.
            if ((x + 122) % 52 == 0) RichStreetBin(town, x + 5, -6);
        }
        foreach (var x in new[] { -132, -80, -28, 24, 76, 128 })
            foreach (var z in new[] { -84, 56 })
            {
                RichPlanter(town, x, z, 1);
                for (var i = 0; i < 3; i++)
                {
                    // Three round bricks with caps stand 1.5 apart in front of each planter at z +
                    // 2.75.
                    Part(town, "3062b", 26, x + i * 1.5d, 1, z + 2.75d);
                    Part(town, "6141", 1, x + i * 1.5d, 1.6d, z + 2.75d);
                }
            }
        // Tall planters and benches frame a chequered plaza.
        foreach (var z in new[] { 14, 48 })
        {
            RichPlanter(town, -36, z, 222, true);
            RichPlanter(town, -21, z, 1, true);
            CityBench(town, -31, z + 2);
        }
        // The checkerboard covers x -36..-29 and z 29..36, using colour 1 where dx + dz is even
        // and 26 where it is odd.
        for (var dx = 0; dx < 8; dx++)
            for (var dz = 0; dz < 8; dz++)
                Part(town, "3068b", ((dx + dz) & 1) == 0 ? 1 : 26, -36 + dx, 1, 29 + dz);
        foreach (var x in new[] { -37, -27 })
            CityBench(town, x, 38);
        // A roofed shelter on two posts with a bench and a signpost beside it.
        foreach (var x in new[] { -63, -53 })
            for (var i = 0; i < 8; i++)
                Part(town, "3062b", 26, x, 1 + i * .6d, 176);
        // Seven by four plates at 5.8 sit exactly on the posts, whose eighth round brick ends at 1
        // + 7 * 0.6 + 0.6 = 5.8.
        for (var x = -64; x <= -52; x += 2)
            for (var z = 175; z <= 178; z++)
                Part(town, "3020", 1, x, 5.8d, z);
        CityBench(town, -61, 177);
        // The signpost's six rounds end at 4.6, where the colour-23 brick and its top tile sit.
        for (var i = 0; i < 6; i++)
            Part(town, "3062b", 26, -50, 1 + i * .6d, 174);
        Part(town, "3003", 23, -50, 4.6d, 174);
        Part(town, "3070b", 1, -49.75d, 5.2d, 174.25d);
        // Trees on the negative-x side are built with the flag set to true, and each tree gets a
        // planter 4 cells east plus a bench and a lamp on the RidderburchtZ0 row.
        foreach (var treeX in new[] { -145, -78, 78, 145 })
        {
            CityTree(town, treeX, 222, treeX < 0);
            RichPlanter(town, treeX + 4, 222, 1);
            CityBench(town, treeX - 6, RidderburchtZ0);
            CityLamp(town, treeX + 7, RidderburchtZ0);
        }
    }
    static sbyte[] BuildRidderburchtGrid()
    {
        // The grid is 24 columns by 7 rows, and the + 7 offset maps cell X in -7..16 to columns
        // 0..23, with unfilled cells left at 0.
        var grid = new sbyte[24 * 7];
        foreach (var cell in RidderburchtCells)
            grid[(cell.Z - RidderburchtZ0) * 24 + cell.X + 7] = (sbyte)cell.U;
        return grid;
    }
    static int? RidderburchtUnderground(int x, int z)
    {
        // Subtraction binds tighter than >>, so offsets are halved with an arithmetic shift that
        // rounds down, for example -13 >> 1 = -7, which maps to column 0.
        int gx = (x - BrickRealTownPlan.OriginX >> 1) + 7, gz = (z - BrickRealTownPlan.OriginZ >> 1) - RidderburchtZ0;
        // Casting to uint turns negative indices into large values, so one comparison rejects both
        // sides of the grid.
        if ((uint)gx >= 24 || (uint)gz >= 7) return null;
        int value = RidderburchtGrid[gz * 24 + gx];
        // A stored 0 means no entry, so it becomes null rather than a value.
        return value == 0 ? null : value;
    }
    static int? ScienceGround(int x, int z, int ground)
    {
        if (ground <= 40) return null;
        // The + 0.5 measures from cell centres relative to the town origin.
        float p = x - BrickRealTownPlan.OriginX + .5f, q = z - BrickRealTownPlan.OriginZ + .5f;
        if (q <= ScienceNorth || q >= 660 || p <= ScienceWest || p >= ScienceEast) return null;
        // The smoothstep 3t² − 2t³ eases the rise from the north edge, for example t = 0.5 stays
        // 0.5 and t = 0.25 becomes 0.156.
        float t = (q - ScienceNorth) / ScienceRise; t = t * t * (3 - 2 * t);
        // Edge is 1 in the interior and falls linearly to 0 over ScienceSides at the west and east
        // borders.
        float edge = Math.Clamp((p - ScienceWest) / ScienceSides, 0, 1) * Math.Clamp((ScienceEast - p) / ScienceSides, 0, 1);
        // At t = 0 the ground is flattened to 40, and the full ground height returns as t reaches
        // 1.
        float local = 40f + (ground - 40) * t;
        // With edge 0 the terrain keeps ground; with edge 1 it takes local, e.g. ground 60 at t =
        // 1 gives 60.
        return (int)MathF.Round(ground - (ground - local) * edge);
    }
    // North-south science avenues beside the road: x = -700 and x = -188.
    internal static bool ScienceRoadWorld(int x, int z)
    {
        float p = x - BrickRealTownPlan.OriginX + .5f, q = z - BrickRealTownPlan.OriginZ + .5f;
        // Each avenue is 20 columns wide because |p + 700| ≤ 9.5 with the 0.5 centre offset, and
        // both span q 226..304.
        return q is >= 226 and <= 304 && (MathF.Abs(p + 700) <= 9.5f || MathF.Abs(p + 188) <= 9.5f);
    }
    void BuildSetDestinations(IReadOnlyList<WorldAttractionSite> sites)
    {
        // Sites are dispatched by exact Id, and sites with any other Id get nothing here.
        foreach (var s in sites)
            if (s.Id == "brickski") SetSkiVillage(s);
            else if (s.Id == "brickpark") SetFairground(s);
        // The canyon is built only for layouts older than CompactLayoutVersion.
        if (_world.PartsLayoutVersion < BrickCityPlan.CompactLayoutVersion)
            SetWesternCanyon();
    }
    WorldAttractionSite SetLocalSite(WorldAttractionSite parent, string id, int x, int z, int turn = 0, int raise = 0)
    {
        // The local offset is rotated by the parent's quarter turns before it is added, so child
        // sites follow a turned parent; the int casts truncate the rotated coordinates.
        var p = BrickPartPlacement.Rotate(new(x, 0, z), parent.QuarterTurns);
        // Turns wrap into 0..3, for example parent 3 plus turn 3 gives 6 & 3 = 2, and raise lifts
        // the child's base.
        return new(id, id, default, parent.X + (int)p.X, parent.BaseY + raise, parent.Z + (int)p.Z, (parent.QuarterTurns + turn) & 3);
    }
    void SetSkiVillage(WorldAttractionSite s)
    {
        SetAlpineLodge(SetLocalSite(s, "alpine-lodge-10325", -31, -3, 3), true, Apple);
        SetAlpineLodge(SetLocalSite(s, "ski-cafe-41756", 32, 1, 1), false, 23);
        SetAlpineLodge(SetLocalSite(s, "ski-hire", -30, 19, 3), false, 28);
        SetSnowMountain(s);
        SetAlpineLodge(SetLocalSite(s, "summit-refuge", 0, -43, 0, 12), false, Apple);
        for (var z = -37; z <= -24; z++)
        {
            // The summit walkway is level at 13 up to z = -28 and then climbs 0.2 per row to 13.8
            // at z = -24.
            var deck = z >= -28 ? 13.0d + (z + 28) * .2d : 13d;
            for (var x = -2; x < 3; x++) Part(s, "3022", Bark, x, deck - .2d, z);
            // Rails at x = ±3 are a bark brick with a white plate on the walkway edge.
            foreach (var x in new[] { -3, 3 }) { Part(s, "3003", Bark, x, deck, z); Part(s, "3022", 1, x, deck + .6d, z); }
        }

        // Two tile borders run at x = -22 and x = 17 every two cells, and a cross row at z = 24
        // closes them.
        for (var z = -13; z <= 25; z += 2)
            foreach (var x in new[] { -22, 17 })
                Part(s, "3031", 1, x, .8d, z);
        for (var x = -22; x <= 18; x += 2) Part(s, "3031", 1, x, .8d, 24);
        foreach (var t in new[] { (-40, -36), (-39, -21), (-40, 2), (-40, 24),
            (45, -27), (44, -9), (45, 17), (-22, -55), (21, -55) })
            SetFir(s, t.Item1, t.Item2, 1, t.Item1 % 2 == 0 ? 5 : 4);
        foreach (var x in new[] { -18, 15 })
        {
            RichBench(s, x, 23, Bark);
            // The eight rounds at z = 20 end at 5.8, where the sign plate, brick and slope cap the
            // post.
            for (var y = 0; y < 8; y++) Part(s, "3062b", 26, x, 1 + y * .6d, 20);
            Part(s, "4032a", 1, x - .25d, 5.8, 19.75);
            Part(s, "3003", 24, x - .5d, 6, 19.5);
            Part(s, "3037", 26, x - 1, 6.6, 19.5);
        }
        foreach (var x in new[] { 22, -22 })
        {
            for (var i = 0; i < 4; i++)
            {
                // Each gate has four half-width columns of two bricks that alternate between Apple
                // and colour 24 on plates at 0.8, and a bark beam spans them at 2.2.
                Part(s, "3005", i % 2 == 0 ? Apple : 24, x + i * .5d, 1, 18);
                Part(s, "3005", i % 2 == 0 ? Apple : 24, x + i * .5d, 1.6d, 18);
                Part(s, "3023", 1, x + i * .5d, .8d, 18);
            }
            Part(s, "3666", Bark, x, 2.2d, 18);
        }
    }
    // Main mountain is staggered for a lightweight 4x4 brick seam.
    void SetSnowMountain(WorldAttractionSite s)
    {
        for (var course = 0; course < 5; course++)
        {
            // Each of the five courses shrinks the ellipse and moves it one cell north, from radii
            // 22 by 19 at z = -39 to 12 by 12 at z = -43, rising 2.4 per course.
            var rx = 22.0d - course * 2.5d;
            var rz = 19.0d - course * 1.75d;
            var centreZ = -39.0d - course;
            var deck = 1 + course * 2.4d;
            var snowRim = deck + 2.4d;
            var cells = new HashSet<(int X, int Z)>();
            // 112 samples trace the ellipse rim, and the HashSet lets only the first sample that
            // rounds to a cell place the four-brick wall stack there.
            for (var i = 0; i < 112; i++)
            {
                var angle = i * Math.PI * 2 / 112;
                var x = (int)Math.Round(Math.Sin(angle) * rx);
                var z = (int)Math.Round(centreZ + Math.Cos(angle) * rz);
                if (cells.Add((x, z)))
                {
                    for (var y = 0; y < 4; y++) Part(s, "3003", 1, x, deck + y * .6d, z);
                    // Snow slopes go on every third new sample, turned 2 on the south half and 0
                    // on the north half.
                    if (i % 3 == 0) Part(s, "3039", 1, x, snowRim, z, z > centreZ ? 2 : 0);
                }
            }
            for (var x = -(int)rx; x < (int)rx; x += 2)
                for (var z = (int)(centreZ - rz); z < (int)(centreZ + rz); z += 2)
                {
                    // Blend measures the centre of each two-cell step against the ellipse, and the
                    // 0.93 cut keeps fill plates inside the rim walls, for example course 0 lays
                    // them at 3.2 under a rim at 3.4.
                    var blend = (x + 1) * (x + 1) / (rx * rx) + (z + 1 - centreZ) * (z + 1 - centreZ) / (rz * rz);
                    if (blend < .93)
                        Part(s, "3031", 1, x, snowRim - .2d, z);
                }
        }
    }
}
