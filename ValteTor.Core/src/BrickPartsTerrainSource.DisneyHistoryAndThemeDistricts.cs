/*
 * Rebuilds chunk terrain where the published surface height differs from the Disney history
 * ground, and lays out the brick theme districts. CorrectDisneyHistoryTerrain samples both heights
 * over the chunk's 8x8 grid of 4-stud columns plus a one-column border. It regenerates each column
 * where that column or a neighbour differs, reuses existing equal parts, and records the displaced
 * ordinals in a per-chunk bitset. AppendDisneyHistoryTerrain then adds the new parts within a
 * 4096-slot budget, first calling CompactDisneyHistorySupports to merge plain support bricks if
 * the budget is exceeded. BuildThemeDistricts and the builders it calls place fixed parts on
 * attraction sites in site-local stud and height units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// columns[x]..columns[x+1] holds the part ordinals of cell x (0..63). The range from
    /// columns[64] to countryEnd is retired as a whole when exposed. Parts from v7SuffixStart to
    /// the end are bucketed by position because they are not indexed per cell. A null columns array
    /// leaves the chunk untouched.
    /// </summary>
    private void CorrectDisneyHistoryTerrain(
        List<BrickPartPlacement> parts, int cx, int cz, int[]? columns, int countryEnd, int v7SuffixStart)
    {
        if (columns is null) return;
        int count = parts.Count, studX = cx * 32, studZ = cz * 32;
        // One bit per ordinal that exists before additions, 64 per word; 130 parts need 3 words.
        var retired = new ulong[(count + 63) / 64];
        bool any = false, exposed = false;
        // v7Retired stays null when the chunk has no entry, and V7Hidden then treats every ordinal
        // as visible.
        _newDistrictRetired.TryGetValue((cx, cz), out var v7Retired);
        var v7Cells = new List<int>?[64];
        for (int i = v7SuffixStart; i < count; i++)
        {
            var p = parts[i];
            int lx = p.StudX - studX, lz = p.StudZ - studZ;
            // Suffix parts outside the chunk's 32x32 studs are ignored.
            if (lx is < 0 or >= 32 || lz is < 0 or >= 32) continue;
            // Same indexing as x = cx8 * 8 + cz8 below; lx 13, lz 6 gives 3 * 8 + 1 = 25.
            int cell = lx / 4 * 8 + lz / 4;
            (v7Cells[cell] ??= new()).Add(i);
        }
        var published = new int[10, 10];
        var disney = new int[10, 10];
        for (int tx = 0; tx < 10; tx++)
            for (int tz = 0; tz < 10; tz++)
            {
                // Indices 1..8 are the chunk's cells, and 0 and 9 are border samples in
                // neighbouring chunks. World units are half studs (32 studs per chunk, 16 units),
                // so tx 0 samples cx * 16 - 2.
                int worldX = cx * 16 + (tx - 1) * 2, worldZ = cz * 16 + (tz - 1) * 2;
                published[tx, tz] = PublishedV7SurfaceBlock(worldX, worldZ);
                disney[tx, tz] = DisneyHistoryGround(worldX, worldZ, published[tx, tz]);
            }
        var retainedReplacement = new List<BrickPartPlacement>(128);
        var additions = new List<BrickPartPlacement>();
        // Identical plates are interchangeable. Matching exact
        // definitions keeps support, pillar, and roof silhouettes intact.
        var available = new Dictionary<BrickPartPlacement, Queue<int>>();
        // Ordinals beyond the v7 bitset's length count as visible.
        bool V7Hidden(int ordinal)
            => v7Retired is not null && ordinal / 64 < v7Retired.Length && (v7Retired[ordinal / 64] & (1UL << (ordinal & 63))) != 0;

        void Retire(int ordinal)
        {
            retired[ordinal / 64] |= 1UL << (ordinal & 63);
            any = true;
        }

        // Parts hidden by the v7 set are never queued, so they are neither reused nor retired
        // here.
        void Available(int ordinal)
        {
            if (V7Hidden(ordinal)) return;
            var part = parts[ordinal];
            if (!available.TryGetValue(part, out var queue)) available[part] = queue = new();
            queue.Enqueue(ordinal);
        }

        for (int cx8 = 0; cx8 < 8; cx8++)
            for (int cz8 = 0; cz8 < 8; cz8++)
            {
                int x = cx8 * 8 + cz8;
                int worldSlabX = studX + cx8 * 4;
                int worldSlabZ = studZ + cz8 * 4;
                int quarterX = worldSlabX / 2, quarterZ = worldSlabZ / 2;
                int disneyX = cx8 + 1, disneyZ = cz8 + 1;
                int existingTop = published[disneyX, disneyZ];
                int interpolatedTop = disney[disneyX, disneyZ];
                // The chunk counts as exposed if any cell's height changes or any cell lies at
                // distance 0 from the district.
                exposed |= existingTop != interpolatedTop || DisneyHistoryDistance(
                    quarterX - BrickRealTownPlan.OriginX, quarterZ - BrickRealTownPlan.OriginZ,
                    out _, out _) == 0f;
                bool replace = existingTop != interpolatedTop;
                // Offsets are halved into the 10x10 grid; the border samples let edge cells see
                // neighbours outside the chunk.
                foreach (var (dx, dz) in NeighbourColumns)
                    replace |= published[disneyX + dx / 2, disneyZ + dz / 2] !=
                        disney[disneyX + dx / 2, disneyZ + dz / 2];
                if (!replace) continue;
                // The lowest ground among the four orthogonal neighbours, passed to
                // NewDistrictColumn as the seam.
                int seam = Math.Min(
                    Math.Min(disney[disneyX - 1, disneyZ], disney[disneyX + 1, disneyZ]),
                    Math.Min(disney[disneyX, disneyZ - 1], disney[disneyX, disneyZ + 1]));
                retainedReplacement.Clear();
                NewDistrictColumn(retainedReplacement, worldSlabX, worldSlabZ, interpolatedTop, seam);
                // Inside a zoned district at height 34 or more, the top 3031 plate takes the
                // zone's layout colour. For top 34 that plate sits at PlateY (34 + 1) * 5 - 1 =
                // 174.
                if (interpolatedTop >= 34 &&
                    DisneyHistoryDistance(quarterX - BrickRealTownPlan.OriginX, quarterZ - BrickRealTownPlan.OriginZ,
                        out _, out int zone) == 0 && zone != 0)
                {
                    for (int i = 0; i < retainedReplacement.Count; i++)
                    {
                        var part = retainedReplacement[i];
                        if (part.PartId == "3031" && part.PlateY == (interpolatedTop + 1) * 5 - 1)
                            retainedReplacement[i] = part with { Colour = LayoutColour(part.Definition, zone) };
                    }
                }
                // Each replacement part consumes one equal existing ordinal, parts with no match
                // become additions, and leftover existing parts are retired. Three equal plates
                // against a need for two retire one.
                available.Clear();
                for (int i = columns[x]; i < columns[x + 1]; i++) Available(i);
                if (v7Cells[x] is { } v7Column) foreach (int i in v7Column) Available(i);
                foreach (var part in retainedReplacement)
                {
                    if (available.TryGetValue(part, out var queue) && queue.Count > 0) queue.Dequeue();
                    else additions.Add(part);
                }
                foreach (var queue in available.Values)
                    foreach (int ordinal in queue) Retire(ordinal);
            }
        // Additions land after the ordinals that retired covers, so new parts are never marked.
        AppendDisneyHistoryTerrain(parts, additions, cx, cz);
        // A suffix only hides hull texture; it cannot cut a mountain's gully.
        if (exposed)
            for (int i = columns[64]; i < countryEnd; i++) Retire(i);
        // The bitset is stored only if something was retired; otherwise an entry from an earlier
        // run is removed.
        if (any) _disneyHistoryRetired[(cx, cz)] = retired;
        else _disneyHistoryRetired.TryRemove((cx, cz), out _);
    }

    private void AppendDisneyHistoryTerrain(
        List<BrickPartPlacement> parts, List<BrickPartPlacement> additions, int cx, int cz)
    {
        // Retained Toy Story parts count against the same budget. With 3900 parts and 100
        // retained, 96 slots remain.
        int retainedIoslands = _toyStoryLandscape.TryGetValue((cx, cz), out var ioslands) ? ioslands.Count : 0;
        int available = 4096 - parts.Count - retainedIoslands;
        int required = additions.Count;

        // Reuse larger support pieces for the same regions before
        // treating a budget overflow as a planning error.
        if (additions.Count > available) additions = CompactDisneyHistorySupports(additions);
        // The message reports both the original and the compacted addition counts.
        if (additions.Count > available)
            throw new InvalidOperationException(
                $"Disney history terrain exceeds the stable generated slot budget in chunk {cx},{cz} " +
                $"(prefix {parts.Count}, additions {required}, compact {additions.Count}, available {available}).");
        parts.AddRange(additions);
    }

    private static List<BrickPartPlacement> CompactDisneyHistorySupports(
        List<BrickPartPlacement> additions)
    {
        // Each cell tries these assets in order, paired with quarter turns, and the first that
        // fits wins, so earlier entries are preferred.
        var assets = new[]
        {
            ("4204", 0), ("4204", 1), ("4201", 0), ("4202", 0), ("4202", 1),
            ("6213", 0), ("6213", 1), ("2356", 0), ("2356", 1), ("30144", 0), ("30144", 1),
            ("3007", 0), ("3007", 1), ("30145", 0), ("2456", 0), ("2456", 1),
            ("3001", 0), ("3001", 1), ("3031", 0), ("3003", 0)
        };
        // A cell is two studs along X at one plate height and one Z, split by colour.
        var cells = new HashSet<(int X, int Y, int Z, int Colour)>();
        var compacted = new List<BrickPartPlacement>(additions.Count);
        foreach (var part in additions)
        {
            // Only unrotated, collidable 3001 or 3003 parts at a whole plate, in a colour that
            // 3003 supports, are broken into cells; all other parts pass through unchanged.
            if (part.PartId is not "3001" and not "3003" ||
                part.QuarterTurns != 0 || part.SubPlateY != 0 || part.FineTurns != 0 ||
                !part.Collidable || !BrickPartCatalog.GetPart("3003").SupportsColour(part.Colour))
            {
                compacted.Add(part);
                continue;
            }
            // Only the width along X is expanded, at the part's StudZ. A repeated cell throws
            // because two supports would occupy one place.
            for (int x = part.StudX; x < part.StudX + part.WidthStuds; x += 2)
                if (!cells.Add((x, part.PlateY, part.StudZ, part.Colour)))
                    throw new InvalidOperationException("Disney history support cells overlap.");
        }

        // The sorted snapshot lets cells be removed during the loop; the Contains check skips
        // cells an earlier asset already used.
        foreach (var cell in cells.OrderBy(cell => cell.Y).ThenBy(cell => cell.X).ThenBy(cell => cell.Z).ThenBy(cell => cell.Colour).ToArray())
        {
            if (!cells.Contains(cell)) continue;
            foreach (var (assetId, turns) in assets)
            {
                var asset = BrickPartCatalog.GetPart(assetId);
                if (!asset.SupportsColour(cell.Colour)) continue;
                // An odd quarter turn swaps the footprint's width and depth.
                int width = (turns & 1) == 0 ? asset.StudX : asset.StudZ;
                int depth = (turns & 1) == 0 ? asset.StudZ : asset.StudX;
                // A cell is three plates tall, so height is at least 3. The fit check looks at
                // every 2-stud, 3-plate cell the asset would cover.
                int height = Math.Max(3, asset.HeightPlates);
                bool fits = true;
                for (int dx = 0; dx < width && fits; dx += 2)
                for (int dz = 0; dz < depth && fits; dz += 2)
                for (int dy = 0; dy < height; dy += 3)
                    if (!cells.Contains((cell.X + dx, cell.Y + dy, cell.Z + dz, cell.Colour))) { fits = false; break; }
                if (!fits) continue;
                for (int dx = 0; dx < width; dx += 2)
                for (int dz = 0; dz < depth; dz += 2)
                for (int dy = 0; dy < height; dy += 3)
                    cells.Remove((cell.X + dx, cell.Y + dy, cell.Z + dz, cell.Colour));
                // Assets under three plates are stacked to fill the height: HeightPlates 1 gives
                // copies at dy 0, 1 and 2. HeightPlates 6 consumes cells at dy 0 and 3 and places
                // one piece.
                for (int dy = 0; dy < height; dy += asset.HeightPlates)
                    compacted.Add(new BrickPartPlacement(0, assetId, cell.Colour, cell.X, cell.Y + dy, cell.Z, turns, 0));
                break;
            }
        }
        return compacted;
    }

    private void BuildThemeDistricts()
    {
        int k = 0;
        // Six western sites. k is post-incremented in the site name, so inside the body it runs
        // 1..6 and each k % 3 variant occurs twice.
        foreach (int offset in new[] { -339, -310, -281 })
        foreach (int side in new[] { -1, 1 })
        {
            // Sites on side -1 get facing 0, and those on side 1 get facing 2.
            int facing = side < 0 ? 0 : 2;
            var site = new WorldAttractionSite($"western{k++}",
                "Western", new Vector3(),
                Centre + offset, 40, 8119 + side * 26, facing);
            // Two storeys: ground walls from 1.0, an upper floor and walls at 5.4, and a cornice
            // at 8.2.
            Floor(site, -11, -12, 11, 12, 5, 1.0);
            CityWalls(site, -10, -12, 10, 10, Bark, 7, 1.0, true, int.MinValue, false);
            Floor(site, -11, -13, 11, 11, 5, 5.4);
            CityWalls(site, -10, -12, 10, 10, 5, 5, 5.4, false, int.MinValue, false);
            CityCornice(site, -10, -12, 10, 10, 8.2, true);
            // The parapet has four courses for x -4..4 and two elsewhere, so it peaks in the
            // middle.
            for (int x = -10; x < 10; x += 2)
            for (int b = 0; b < (Math.Abs(x) < 5 ? 4 : 2); b++)
                CityWallBrick(site, Bark, x, 8.8 + b * 0.6, 9.0, 0);
            // Porch plates cover x -10..9 and z 10..15, with posts at z 14.
            for (int px = -10; px < 10; px++)
            for (int raw = 10; raw < 16; raw++)
                Part(site, "3022", Bark, px, 0.8, raw,
                    0, null, null, 0);
            foreach (int postX in new[] { -9, 8 })
                Pillar(site, postX, 14, 6, Bark, 0.8);
            for (int x = -10; x < 10; x += 2)
                Part(site, "3020", 5, x, 4.2, 12d, 0, null, null, 0);
            // k % 3 picks the porch variant: 1 gives a railing on short pillars, 2 gives two tall
            // posts, and 0 gives a staggered brick row.
            if (k % 3 == 1)
            {
                for (int x = -8; x < 8; x += 2)
                    Part(site, "3010", 1, x, 5.8, 11d,
                        0, null, null, 0);
                for (int x = -8; x <= 8; x += 4)
                    Pillar(site, x, 11, 2, 1, 4.6);
            }
            if (k % 3 == 2)
                foreach (int x in new[] { -6, 5 })
                    Pillar(site, x, 10, 8, 1, 1.0);
            if (k % 3 == 0)
                for (int i = 0; i < 5; i++)
                    Part(site, "3003", 24, -2 + i, 8.8 + i % 2 * 0.6, 10d,
                        0, null, null, 0);
            CityBench(site, -7, 16);
        }
        // Plaza: four pillars carrying a ring of beams under a flat roof.
        var plaza = new WorldAttractionSite("western-plaza",
            "Westernplein", new Vector3(),
            Centre - 310, 40, 8119, 0);
        // Four pillars at the corners of the plaza roof.
        foreach (int px in new[] { -49, -42 })
        foreach (int pz in new[] { -46, -39 })
            Pillar(plaza, px, pz, 17, Bark, 1.0);
        // Seven beam courses from 11.2 to 14.8 run along X on both pillar rows.
        for (int arm = 0; arm < 7; arm++)
        {
            for (int x = -49; x < -41; x++)
            foreach (int pz in new[] { -46, -39 })
                Part(plaza, "3003", 5, x, 11.2 + arm * 0.6, pz,
                    0, null, null, 0);
        }
        // Beams along Z run only from -45 to -40, so they do not double the X beams at the
        // corners.
        for (int arm = 0; arm < 7; arm++)
        {
            for (int pz = -45; pz < -39; pz++)
            foreach (int px in new[] { -49, -42 })
                Part(plaza, "3003", 5, px, 11.2 + arm * 0.6, pz,
                    0, null, null, 0);
        }
        Floor(plaza, -50, -47, -40, -37,
            26, 15.6);
        // Four corner markers, each a 7-brick stack with a lower 3-brick stack two studs over,
        // bridged by a 3022 plate at 2.2.
        foreach (int cx in new[] { -53, 51 })
        foreach (int cz in new[] { -35, 34 })
        {
            for (int i = 0; i < 7; i++)
                Part(plaza, "3003", 28, cx, 1.0 + i * 0.6, cz, 0, null, null, 0);
            for (int i = 0; i < 3; i++)
                Part(plaza, "3003", 28, cx + 2, 2.2 + i * 0.6, cz, 0, null, null, 0);
            Part(plaza, "3022", 28, cx + 1, 2.2, cz, 0, null, null, 0);
        }
        BuildKnightCastle();
        BuildExtraThemeDistricts();
    }

    /// <summary>
    /// Lays out the castle: a gate approach, a curtain wall with merlons and a gate, four corner
    /// towers, a ramp to a landing, a keep and scattered stacks.
    /// </summary>
    private void BuildKnightCastle()
    {
        var site = new WorldAttractionSite("knights-castle", "Ridderkasteel",
            new Vector3(), Centre + 310, 40, Centre + 164, 0);
        // Ground plates for the gate approach cover x -52..-38 and z -4..4.
        for (int x = -52; x < -37; x++)
        for (int z = -4; z <= 4; z++)
            Part(site, "3022", Bark, x, 0.8, z, 0, null, null, 0);
        // Walls along X at z -38 and 37 have 12 courses each. A merlon goes wherever a is
        // divisible by 4 (a & 3 == 0).
        foreach (int outer in new[] { -38, 37 })
        for (int a = -40; a < 40; a += 2)
        {
            for (int b = 0; b < 12; b++)
                CityWallBrick(site, 194, a, 1.0 + b * 0.6, outer, 0);
            Part(site, "3020", 194, a, 8.2, outer - 1, 0, null, null, 0);
            if ((a & 3) == 0)
                CityWallBrick(site, 194, a, 8.6, outer, 0);
        }
        // Here a is always odd, and a & 3 == 1 picks -35, -31, …, 1, 5 (two's complement gives -35
        // & 3 = 1).
        foreach (int side in new[] { -40, 39 })
        for (int a = -37; a < 37; a += 2)
        {
            // The odd a from -5 to 5 are skipped on the x -40 wall to leave the gate opening.
            if (side == -40 && Math.Abs(a) < 6) continue; // gate
            for (int b = 0; b < 12; b++)
                CityWallBrick(site, 194, side, 1.0 + b * 0.6, a, 1);
            Part(site, "3020", 194, side - 1, 8.2, a, 1, null, null, 0);
            if ((a & 3) == 1)
                CityWallBrick(site, 194, side, 8.6, a, 1);
        }
        // Gate columns at z -7 and 6 rise 19 courses, with 3659 arches across them at 9.4 and a
        // floor over the gate at 11.2.
        foreach (int gz in new[] { -7, 6 })
        for (int t = 0; t < 19; t++)
            Part(site, "3003", 194, -40d, 1.0 + t * 0.6,
                gz, 0, null, null, 0);
        for (int t = -6; t < 6; t += 2)
            Part(site, "3659", 1, -40d, 9.4, t, 1, null, null, 0);
        Floor(site, -41, -7, -37, 7, 194, 11.2);
        // Four corner towers with a flat top, pillars, a spire and a cap.
        foreach (int tx in new[] { -35, 31 })
        foreach (int tz in new[] { -33, 29 })
        {
            // The four corners sit at offsets (0,0), (5,0), (5,5) and (0,5). Corners 0 and 2 fill
            // the rows at z tz and tz+5, and corners 1 and 3 fill the columns at x tx+5 and tx,
            // giving 20 courses of a 6x6 shell.
            for (int level = 0; level < 20; level++)
            for (int corner = 0; corner < 4; corner++)
            {
                int x = tx + (corner is 1 or 2 ? 5 : 0);
                int z = tz + (corner >= 2 ? 5 : 0);
                Part(site, "3003", 194, x, 1.0 + level * 0.6, z, 0, null, null, 0);
                for (int run = 1; run < 5; run++)
                {
                    if (corner % 2 == 0)
                        Part(site, "3003", 194, tx + run, 1.0 + level * 0.6,
                            tz + (corner == 0 ? 0 : 5), 0, null, null, 0);
                    else
                        Part(site, "3003", 194, tx + (corner == 1 ? 5 : 0), 1.0 + level * 0.6,
                            tz + run, 0, null, null, 0);
                }
            }
            Floor(site, tx, tz, tx + 6, tz + 6, 194, 13.2);
            foreach (int px in new[] { tx, tx + 5 })
            foreach (int pz in new[] { tz, tz + 5 })
                Pillar(site, px, pz, 3, 194, 13.2);
            // The spire stands at a 2.25-stud offset, and its cap colour depends on which side of
            // x 0 the tower lies.
            for (int i = 0; i < 7; i++)
                Part(site, "3062b", 26, tx + 2.25, 13.4 + i * 0.6, tz + 2.25, 0, null, null, 0);
            for (int i = 0; i < 4; i++)
                Part(site, "3003", tx < 0 ? Apple : 23, tx + 2 + i, 16.4, tz + 2, 0, null, null, 0);
        }
        // Ramp of 36 steps in three lanes, each step a tile at h - 0.2 over floor((h - 1.0) / 0.6)
        // support bricks. At i 0 there are no bricks and the tile sits at 1.0; at i 4, h is 2.0,
        // giving one brick and a tile at 1.8.
        for (int i = 0; i < 36; i++)
        for (int lane = 0; lane < 3; lane++)
        {
            double h = 1.2 + i * 0.2;
            for (int rungs = 0; rungs < Math.Floor((h - 1.0) / 0.6); rungs++)
                Part(site, "3003", 194, 35 + lane, 1.0 + rungs * 0.6,
                    -20 + i, 0, null, null, 0);
            Part(site, "3068b", 194, 35 + lane, h - 0.2,
                -20 + i, 0, null, null, 0);
        }
        Floor(site, 35, 15, 40, 18,
            194, 8.4);
        // The keep has ground walls, a floor at 9.6, upper walls and a roof at 13.8.
        CityWalls(site, -12, -18, 13, 3, 5, 14, 1.0, true, int.MinValue, false);
        Floor(site, -13, -19, 14, 4, 194, 9.6);
        CityWalls(site, -12, -18, 13, 3,
            194, 7, 9.6, false, int.MinValue, false);
        CityRoof(site, -12, -18, 13, 3,
            13.8, true, true);
        // Seven stacks alternate between z 15 and 19 and are 1, 2 or 3 bricks high by i % 3.
        for (int i = 0; i < 7; i++)
        {
            int cx = -22 + i * 5, cz = 15 + i % 2 * 4;
            for (int b = 0; b < 1 + i % 3; b++)
                Part(site, "3003", 194, cx, 1.0 + b * 0.6, cz, 0, null, null, 0);
        }
    }

    private void BuildExtraThemeDistricts()
    {
        BuildPirateHarbour();
        // The polar station has a walled building, a ring-built dome, an ice-tile field and two
        // capped posts.
        var polar = new WorldAttractionSite("polar-station", "Poolstation",
            new Vector3(), Centre - 310, 40, Centre - 300, 0);
        Floor(polar, 10, -28, 36, -3, 1, 1.0);
        CityWalls(polar, 12, -26, 34, -6, 1, 7, 1.0, true, int.MinValue, false);
        CityCornice(polar, 12, -26, 34, -6, 5.2, true);
        CityRoof(polar, 12, -26, 34, -6, 5.6, true, true);
        // Each ring is 0.7 studs narrower and 0.6 higher than the one below. It has (int)(r * 6)
        // positions, so ring 0 (r 8) has 48.
        for (int ring = 0; ring < 8; ring++)
        {
            double r = 8.0 - ring * 0.7;
            int count = (int)(r * 6.0);
            var placed = new HashSet<(int, int)>();
            for (int i = 0; i < count; i++)
            {
                double angle = i * 2 * Math.PI / count;
                double px = -27.0 + Math.Sin(angle) * r, pz = 7.0 + Math.Cos(angle) * r;
                // The first five rings leave a doorway where pz > 10 within 2 studs of the dome's
                // centre x (-27).
                if (ring < 5 && pz > 10 && Math.Abs(px + 27) < 2) continue;
                int cx = (int)Math.Round(px), cz = (int)Math.Round(pz);
                // Rounding can map two angles to one stud, so each ring places at most one brick
                // per stud.
                if (!placed.Add((cx, cz))) continue;
                Part(polar, "3003", 1, cx, 1.0 + ring * 0.6, cz, 0, null, null, 0);
            }
        }
        for (int x = -11; x < 17; x++)
        for (int z = 14; z < 32; z++)
            Part(polar, "3068b", 23, x, 0.85, z, 0, null, null, 0);
        foreach (int px in new[] { -8, 8 })
        {
            for (int i = 0; i < 6; i++)
                Part(polar, "3003", 1, px, 1.0 + i * 0.6, 34d, 0, null, null, 0);
            Part(polar, "3037", 1, px, 4.6, 34d, 0, null, null, 0);
        }

        var observatory = new WorldAttractionSite("space-observatory", "Observatorium",
            new Vector3(), Centre + 112, 40, Centre - 315, 0);
        Floor(observatory, -34, -32, 35, 32, 194, 1.0);
        foreach (int x in new[] { -29, 24 })
        {
            CityWalls(observatory, x, -25, x + 7, 6, 1, 7, 1.0, true, int.MinValue, false);
            CityRoof(observatory, x, -25, x + 7, 6, 5.6, false, true);
        }
        // Six plate rings of radius 8..13 with 90 positions each; radii 9 and 12 use colour 24.
        for (int r = 8; r <= 13; r++)
        for (int i = 0; i < 90; i++)
        {
            double angle = i * 2 * Math.PI / 90.0;
            Part(observatory, "3022", r % 3 == 0 ? 24 : 1, Math.Round(Math.Sin(angle) * r), 1.0,
                Math.Round(Math.Cos(angle) * r), 0, null, null, 0);
        }
        // The telescope is a 14-brick column at (-1,-1) beside eight 3062b cylinders at (2,-1),
        // topped by four 3037 pieces in all four turns.
        for (int i = 0; i < 14; i++)
        {
            Part(observatory, "3003", 1, -1d, 1.2 + i * 0.6, -1d, 0, null, null, 0);
            if (i < 8)
                Part(observatory, "3062b", 194, 2d, 1.2 + i * 0.6, -1d, 0, null, null, 0);
        }
        for (int turns = 0; turns < 4; turns++)
            Part(observatory, "3037", Apple, -2d, 9.6, -2d, turns, null, null, 0);
        foreach (int px in new[] { -24, 22 })
        for (int i = 0; i < 6; i++)
            Part(observatory, "3062b", 194, px, 6.2 + i * 0.6, -16d, 0, null, null, 0);

        var temple = new WorldAttractionSite("jungle-temple", "Jungletempel",
            new Vector3(), Centre + 330, 40, Centre - 170, 0);
        // Levels shrink by two studs per side, with half running from 20 down to 2. The X loop
        // covers full-width rows at z ±half, and the Z loop skips those corners. A floor then caps
        // each level.
        for (int level = 0; level < 10; level++)
        {
            int half = 20 - level * 2;
            for (int x = -half; x <= half; x++)
            foreach (int z in new[] { -half, half })
                Part(temple, "3003", 5, x, 1.0 + level * 0.6, z, 0, null, null, 0);
            for (int z = -half + 1; z < half; z++)
            foreach (int x in new[] { -half, half })
                Part(temple, "3003", 5, x, 1.0 + level * 0.6, z, 0, null, null, 0);
            Floor(temple, -half, -half, half + 1, half + 1, 5, 1.6 + level * 0.6);
        }
        for (int step = 0; step <= 20; step++)
        for (int x = -2; x <= 2; x++)
        {
            int z = 22 - step;
            // step * 3 / 2 is integer division before the 0.2 scale, so rises alternate 0.2 and
            // 0.4: steps 1, 2 and 3 give 1.2, 1.6 and 1.8, and step 20 gives 7.0.
            double h = 1.0 + step * 3 / 2 * 0.2;
            Part(temple, "3068b", 194, x, h - 0.2, z, 0, null, null, 0);
        }
        // Each of the eight spots gets two offset trees and a 4-brick stack seven studs further
        // along Z.
        foreach (int tx in new[] { -36, -28, 28, 36 })
        foreach (int tz in new[] { -33, 31 })
        {
            CityTree(temple, tx, tz, false);
            CityTree(temple, tx + 2, tz + 2, false);
            for (int i = 0; i < 4; i++)
                Part(temple, "3003", 5, tx, 1.0 + i * 0.6, tz + 7, 0, null, null, 0);
        }

        var pits = new WorldAttractionSite("racing-pits", "Pitstraat",
            new Vector3(), Centre + 244, 40, Centre, 1);
        CityWalls(pits, -20, -12, 20, 2, Apple, 7, 1.0, true, int.MinValue, false);
        Floor(pits, -21, -13, 21, 3, 1, 5.4);
        foreach (int px in new[] { -17, 16 })
            Pillar(pits, px, 7, 13, 26, 1.0);
        // (x + row) & 1 gives a checker banner three rows high; x -17 on row 0 takes colour 26.
        for (int x = -17; x < 17; x++)
        for (int row = 0; row < 3; row++)
            Part(pits, "3003", ((x + row) & 1) == 0 ? 1 : 26, x, 8.2 + row * 0.6, 7d, 0, null, null, 0);
        // Tiles cover the forecourt at x -18..17 and z 12..17.
        for (int x = -18; x < 18; x++)
        for (int z = 12; z < 18; z++)
            Part(pits, "3068b", 26, x, 0.8, z, 0, null, null, 0);
    }
}
