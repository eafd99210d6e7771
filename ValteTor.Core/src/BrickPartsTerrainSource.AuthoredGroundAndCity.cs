/*
 * Reshapes generated terrain parts around authored places and builds the legacy city dressing. It
 * lowers surface heights for baked figure columns, a figure pad, a ski run and canyon venue cuts,
 * then rebuilds the affected columns or side walls from strata-coloured bricks.
 * CorrectAuthoredFigureGround matches rebuilt parts against a chunk's existing ones, appending
 * only new parts and marking unmatched old indices in a per-chunk bitmap that
 * IsRetiredAuthoredFigureGroundSlot reads back, so surviving indices never shift. The remaining
 * methods place a chess garden, pick paving colours per block and assemble the pre-version-8 city
 * from lamps, trees, benches, a rail ring and a ramp.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Only ever lowers the column. Coordinates are rounded down to even blocks, so both blocks of
    /// a 2-block column get the same answer, and +0.5 measures from the column centre.
    /// </summary>
    private int AuthoredFigureGround(int x, int z, int original)
    {
        if (_world.PartsLayoutVersion < 9) return original;
        // A baked height wins over the figure and run shapes, but only on Earth; the key is the
        // even-rounded world column, not the town-relative one.
        if (BakedFigureGroundColumns.TryGetValue((x & ~1, z & ~1), out int baked) && _world.SpaceBodyAt(x, z) == SpaceBody.Earth) return Math.Min(original, baked);
        float dx = (x - BrickRealTownPlan.OriginX & ~1) + 0.5f, dz = (z - BrickRealTownPlan.OriginZ & ~1) + 0.5f;
        bool figure = MathF.Abs(dx + 318f) < 4f && MathF.Abs(dz + 736f) < 4f;
        bool run = dx > 65f && dx < 112f && dz >= -350f && dz < -342f;
        // Precedence makes this (neither shape) or (not on Earth).
        if (!figure && !run || _world.SpaceBodyAt(x, z) != SpaceBody.Earth) return original;
        if (figure) return Math.Min(original, Math.Min(_world.Height - 12, 78));
        // Along the run the height falls linearly from 100 at its start to 40 at its end, e.g.
        // halfway gives round(100 - 30) = 70, and never exceeds Height - 12 or the original
        // height.
        return !(BrickRealTownPlan.PolylineDistance(BrickRealTownPlan.SkiRun, dx, dz, out float along) < 7.0f) ? original :
            Math.Min(original, Math.Min(_world.Height - 12,
                (int)MathF.Round(100f - 60f * along / AuthoredSkiRunLength)));
    }
    /// <summary>
    /// Cheap chunk filter for the lowering above, with a chunk spanning 16 blocks from cx * 16;
    /// each test pads its shape slightly so neighbour-driven rebuilds at chunk edges are not
    /// missed.
    /// </summary>
    private bool NearAuthoredFigureGroundChunk(int cx, int cz)
    {
        if (_world.PartsLayoutVersion < 9) return false;
        // A baked column counts when it lies from 4 blocks before the chunk to 2 blocks past its
        // end on both axes.
        foreach (var ((x, z), _) in BakedFigureGroundColumns) if (x + 4 >= cx * 16 && x - 2 < cx * 16 + 16 && z + 4 >= cz * 16 && z - 2 < cz * 16 + 16) return true;
        int wx = cx * 16 - BrickRealTownPlan.OriginX, wz = cz * 16 - BrickRealTownPlan.OriginZ;
        const float figureX = -318f, figureZ = -736f;
        return wx < figureX + 6f && wx + 16 > figureX - 6f && wz < figureZ + 6f && wz + 16 > figureZ - 6f || wx < 114 && wx + 16 > 63 && wz < -340 && wz + 16 > -352;
    }

    /// <summary>
    /// sx and sz are stud coordinates, halved to blocks. Only acts when this column or one 2 blocks
    /// away on an axis is baked, then copies the colour of the highest existing 3031 plate in
    /// parts[from..to) onto every 3031 in wanted; with no such plate, wanted is left alone.
    /// </summary>
    private void KeepBakedFigureColumnColour(List<BrickPartPlacement> parts, List<BrickPartPlacement> wanted, int from, int to, int sx, int sz)
    {
        int x = sx / 2, z = sz / 2;
        if (!BakedFigureGroundColumns.ContainsKey((x, z)) && !BakedFigureGroundColumns.ContainsKey((x - 2, z)) &&
            !BakedFigureGroundColumns.ContainsKey((x + 2, z)) && !BakedFigureGroundColumns.ContainsKey((x, z - 2)) &&
            !BakedFigureGroundColumns.ContainsKey((x, z + 2))) return;
        int colour = -1, highest = int.MinValue;
        for (int i = from; i < to; i++)
            if (parts[i].PartId == "3031" && parts[i].PlateY > highest) { highest = parts[i].PlateY; colour = parts[i].Colour; }
        if (colour < 0) return;
        for (int i = 0; i < wanted.Count; i++)
            if (wanted[i].PartId == "3031") wanted[i] = wanted[i] with { Colour = colour };
    }

    /// <summary>
    /// Looks up bit slot &amp; 63 of word slot / 64 in the chunk's retired bitmap, e.g. slot 130
    /// tests bit 2 of word 2; an undecodable id, a chunk without a bitmap or a slot past its end
    /// reads as not retired.
    /// </summary>
    private bool IsRetiredAuthoredFigureGroundSlot(long id) =>
        BrickPartWorld.TryGeneratedAddress(id, out int cx, out int cz, out int slot) &&
        _authoredFigureGroundRetired.TryGetValue((cx, cz), out var retired) && slot / 64 < retired.Length &&
        (retired[slot / 64] & 1UL << (slot & 63)) != 0;

    public static IReadOnlyList<(int X0, int Z0, int X1, int Z1)> CanyonVenueGroundCuts => CanyonVenueCuts;

    /// <summary>
    /// Venue lowering applies only from layout version 9.
    /// </summary>
    private bool CanyonVenueColumn(int x, int z) => _world.PartsLayoutVersion >= 9 && CanyonVenueColumnWorld(x, z);
    private static bool CanyonVenueColumnWorld(int x, int z)
    {
        // The outer box rejects most columns before the rectangles are scanned; rectangle bounds
        // are half-open.
        int wx = x - BrickRealTownPlan.OriginX & ~1, wz = z - BrickRealTownPlan.OriginZ & ~1;
        if (wx < -1336 || wx >= -1128 || wz < 32 || wz >= 126) return false;
        foreach (var cut in CanyonVenueCuts) if (wx >= cut.X0 && wx < cut.X1 && wz >= cut.Z0 && wz < cut.Z1) return true;
        return false;
    }
    /// <summary>
    /// Venue columns are capped at block height 40.
    /// </summary>
    private int CanyonVenueGround(int x, int z, int original) => !CanyonVenueColumn(x, z) ? original : Math.Min(original, 40);

    /// <summary>
    /// ox and oz are stud origins, halved to blocks; each cut is padded by 2 blocks so columns
    /// whose neighbours sit in a cut are also reached.
    /// </summary>
    private bool NearCanyonVenueChunk(int ox, int oz)
    {
        if (_world.PartsLayoutVersion < 9) return false;
        int wx = ox / 2 - BrickRealTownPlan.OriginX, wz = oz / 2 - BrickRealTownPlan.OriginZ;
        foreach (var cut in CanyonVenueCuts) if (wx < cut.X1 + 2 && wx + 16 > cut.X0 - 2 && wz < cut.Z1 + 2 && wz + 16 > cut.Z0 - 2) return true;
        return false;
    }

    /// <summary>
    /// First shifts existing parts of lowered columns down, then appends side walls for each column
    /// of the chunk. Parts with indices from terrainEnd up to supportStart are left where they are.
    /// </summary>
    private void CorrectCanyonVenueTerrain(System.Collections.Generic.List<BrickPartPlacement> parts, int ox, int oz, int terrainEnd, int supportStart)
    {
        if (!NearCanyonVenueChunk(ox, oz)) return;
        int n = parts.Count;
        for (int i = 0; i < n; i++)
        {
            if (i >= terrainEnd && i < supportStart) continue;
            BrickPartPlacement p = parts[i];
            // Parts are grouped by their 4-stud column, whose block coordinate is the stud
            // coordinate halved.
            int x = p.StudX & ~3, z = p.StudZ & ~3, sx = x / 2, sz = z / 2;
            if (!CanyonVenueColumn(sx, sz)) continue;
            int now = CanyonVenueGround(sx, sz, LegacySurfaceBlock(sx, sz));
            // One block is 5 plate heights, so a column lowered from 48 to 40 moves its parts down
            // 40 plates.
            int cells = (LegacySurfaceBlock(sx, sz) - now) * 5;
            if (cells == 0) continue;
            // Preserve ordinary path colours.
            int colour = p.Colour;
            // Plates and tiles sitting at the old surface top plate are recoloured to 5.
            if (p.PlateY >= (LegacySurfaceBlock(sx, sz) + 1) * 5 - 1 && (p.PartId == "3031" || p.PartId == "3022")) colour = 5;
            parts[i] = p with { PlateY = Math.Max(0, p.PlateY - cells), Colour = colour };
        }
        var known = new HashSet<BrickPartPlacement>(parts);
        // Walks the 8 by 8 grid of 4-stud columns in the 32-stud chunk.
        for (int x = ox; x < ox + 32; x += 4) for (int z = oz; z < oz + 32; z += 4)
        {
            int sx = x / 2, sz = z / 2;
            int legacy = LegacySurfaceBlock(sx, sz), now = CanyonVenueGround(sx, sz, legacy);
            int oldTop = (legacy + 1) * 5 - 1, top = (now + 1) * 5 - 1;
            int w = LegacySurfaceBlock(sx - 2, sz), e = LegacySurfaceBlock(sx + 2, sz), north = LegacySurfaceBlock(sx, sz - 2), south = LegacySurfaceBlock(sx, sz + 2);
            int lowest = Math.Min(Math.Min(w, e), Math.Min(north, south));
            // Rows are 3 plates tall, counted down from the old top to just below the lowest
            // neighbour and rounded up, clamped to 3..40. E.g. legacy 48 and lowest neighbour 44
            // give oldTop 244 and (244 - 216 + 2) / 3 = 10.
            int main = Math.Min(40, Math.Max(3, (oldTop - ((lowest + 1) * 5 - 9) + 2) / 3));
            SidePlates(w, CanyonVenueGround(sx - 2, sz, w), x, z, 1);
            SidePlates(e, CanyonVenueGround(sx + 2, sz, e), x + 3, z, 1);
            SidePlates(north, CanyonVenueGround(sx, sz - 2, north), x, z, 0);
            SidePlates(south, CanyonVenueGround(sx, sz + 2, south), x, z + 3, 0);
            // Adds wall rows for one face, from row main down to the depth this face's neighbour
            // needs; when main is larger no rows are added.
            void SidePlates(int oldSouth, int byCell, int baseX, int baseZ, int alongX)
            {
                int originalCells = Math.Min(40, Math.Max(3, (oldTop - ((oldSouth + 1) * 5 - 10) + 2) / 3));
                for (int d = main, progress = 0; d <= originalCells; d++, progress++)
                {
                    int y = oldTop - d * 3;
                    int stratum = CanyonStrataColour(y / 5);
                    // Stratum 194 is built as a thin 3010 wall on this side's face, where exposed,
                    // instead of full bricks.
                    if (stratum == 194)
                    {
                        // A 3010 is placed only where the row rises above this face's neighbour
                        // surface.
                        if (y + 3 > (oldSouth + 1) * 5) parts.Add(new(0, "3010", 194, baseX, y, baseZ, alongX, 0));
                        continue;
                    }
                    int testY = oldTop - d * 3;
                    int mask = 0;
                    // Bit side * 2 + depth marks a 2x2 quarter of the column that stands above the
                    // lower of its two neighbours; the inner loop stops at the first unexposed
                    // depth for a side.
                    for (int side = 0; side < 2; side++) for (int depth = 0; depth < 2; depth++)
                    {
                        int neighbourY = (Math.Min(side == 0 ? oldSouth : north, depth == 0 ? w : south) + 1) * 5;
                        if (testY + 3 > neighbourY) mask |= 1 << side * 2 + depth; else break;
                    }
                    // In stratum 21, two exposed quarters sharing a depth are merged into one 2x4
                    // brick in Apple colour, clearing both bits.
                    if (stratum == 21) for (int pair = 0; pair < 2; pair++)
                    {
                        int both = 1 << pair | 1 << 2 + pair;
                        if ((mask & both) == both) { parts.Add(new BrickPartPlacement(0, "3001", Apple, x, y, z + pair * 2, 0)); mask &= ~both; }
                    }
                    // Quarters sharing a side are merged the same way, turned across X.
                    for (int pair = 0; pair < 2; pair++)
                    {
                        int both = 3 << pair * 2;
                        if ((mask & both) == both) { parts.Add(new BrickPartPlacement(0, "3001", Apple, x + pair * 2, y, z, 1)); mask &= ~both; }
                    }
                    // Whatever quarters remain are filled with single 2x2 bricks in the stratum
                    // colour.
                    for (int side = 0; side < 2; side++) for (int depth = 0; depth < 2; depth++)
                        if ((mask & 1 << (side * 2 + depth)) != 0)
                            parts.Add(new BrickPartPlacement(0, "3003", stratum, x + side * 2, y, z + depth * 2, 0));
                }
            }
        }
    }
    /// <summary>
    /// columns holds the first part index of each of the 64 column slots plus an end index, so
    /// columns[slot + 1] bounds slot. A null table returns without touching the retired map.
    /// </summary>
    void CorrectAuthoredFigureGround(System.Collections.Generic.List<BrickPartPlacement> parts, int cx, int cz, int[]? columns)
    {
        if (columns is null) return;
        int original = parts.Count, x0 = cx * 32, z0 = cz * 32;
        var retiredByte = new ulong[(original + 63) / 64];
        bool any = false;
        // A 10 by 10 grid covers the 8 by 8 columns plus a one-column border, each step being 2
        // blocks, so neighbour heights at the chunk edge are available.
        int[,] ownRaw = new int[10, 10], baked = new int[10, 10];
        for (int lx = 0; lx < 10; lx++) for (int lz = 0; lz < 10; lz++)
        {
            int wx = x0 / 2 + (lx - 1) * 2, wz = z0 / 2 + (lz - 1) * 2;
            ownRaw[lx, lz] = PublishedV10SurfaceBlock(wx, wz);
            baked[lx, lz] = AuthoredFigureGround(wx, wz, ownRaw[lx, lz]);
        }
        var authoredColumn = new List<BrickPartPlacement>(128);
        for (int sx = 0; sx < 8; sx++) for (int sz = 0; sz < 8; sz++)
        {
            int lx = sx + 1, lz = sz + 1;
            bool changed = ownRaw[lx, lz] != baked[lx, lz];
            // A column is rebuilt when its own height or any neighbour's changed, since a
            // neighbour's drop exposes this column's sides; the offsets are halved into grid
            // steps.
            foreach (var (dx, dz) in NeighbourColumns) changed |= ownRaw[lx + dx / 2, lz + dz / 2] != baked[lx + dx / 2, lz + dz / 2];
            if (!changed) continue;
            int slot = sx * 8 + sz;
            // relief is the lowest baked neighbour height, passed so the rebuilt column reaches
            // down to its deepest exposed side.
            int relief = Math.Min(Math.Min(baked[lx - 1, lz], baked[lx + 1, lz]), Math.Min(baked[lx, lz - 1], baked[lx, lz + 1]));
            int x = x0 + sx * 4, z = z0 + sz * 4;
            authoredColumn.Clear();
            NewDistrictColumn(authoredColumn, x, z, baked[lx, lz], relief);
            KeepBakedFigureColumnColour(parts, authoredColumn, columns[slot], columns[slot + 1], x, z);
            // Existing parts are counted as a multiset, equal placements queued by index, so
            // duplicates are matched one for one.
            var remaining = new Dictionary<BrickPartPlacement, System.Collections.Generic.Queue<int>>();
            for (int i = columns[slot]; i < columns[slot + 1]; i++)
            {
                var p = parts[i];
                if (!remaining.TryGetValue(p, out var q)) remaining.Add(p, q = new());
                q.Enqueue(i);
            }
            // Keep generator order; insert only parts not already present.
            foreach (var part in authoredColumn)
                if (remaining.TryGetValue(part, out var q) && q.Count > 0) q.Dequeue();
                else
                {
                    // The list length is capped at 4096 parts per chunk; passing it throws instead
                    // of assigning indices past that budget.
                    if (parts.Count >= 4096) throw new InvalidOperationException($"Authored figure ground exceeds the stable generated slot budget in chunk {cx},{cz}.");
                    parts.Add(part);
                }
            // Old parts with no match stay in the list and are only flagged, keeping every index
            // stable.
            foreach (var q in remaining.Values) foreach (var i in q) { retiredByte[i / 64] |= 1UL << (i & 63); any = true; }
        }
        // A bitmap is stored only when some part was retired; otherwise any earlier bitmap for the
        // chunk is dropped.
        if (any) _authoredFigureGroundRetired[(cx, cz)] = retiredByte; else _authoredFigureGroundRetired.TryRemove((cx, cz), out _);
    }

    /// <summary>
    /// Extends canyon cliffs below the first 40 rows, matching the 40-row cap of the venue side
    /// walls above. The early exit rejects chunks far outside the canyon bounds, padded by 70
    /// blocks, or 12 on the X1 side.
    /// </summary>
    void AppendGrandCanyonCliffSupport(System.Collections.Generic.List<BrickPartPlacement> parts, int ox, int oz)
    {
        if (_world.PartsLayoutVersion < 9) return;
        int cx = ox / 2, cz = oz / 2;
        if (cx + 16 < BrickRealTownPlan.OriginX + CanyonX0 - 70 || cx > BrickRealTownPlan.OriginX + CanyonX1 + 12 ||
            cz + 16 < BrickRealTownPlan.OriginZ + CanyonZ0 - 70 || cz > BrickRealTownPlan.OriginZ + CanyonZ1 + 70) return;
        for (int x = ox; x < ox + 32; x += 4) for (int z = oz; z < oz + 32; z += 4)
        {
            int sx = x / 2, sz = z / 2;
            if (_world.SpaceBodyAt(sx, sz) != SpaceBody.Earth || !CanyonShapesWorld(sx, sz)) continue;
            int own = LegacySurfaceBlock(sx, sz), w = LegacySurfaceBlock(sx - 2, sz), e = LegacySurfaceBlock(sx + 2, sz), n = LegacySurfaceBlock(sx, sz - 2), s = LegacySurfaceBlock(sx, sz + 2);
            int lowestCliff = Math.Min(Math.Min(w, e), Math.Min(n, s));
            int oldTop = (own + 1) * 5 - 1, cliffTop = (lowestCliff + 1) * 5;
            // Rows count 3-plate steps from the old top to the lowest neighbour, rounded up. E.g.
            // own 70 and lowest 40 give (354 - 205 + 2) / 3 = 50, so rows 41 to 50 are added from
            // y 231 down to 204.
            for (int rows = (oldTop - cliffTop + 2) / 3, row = 41; row <= rows; row++)
            {
                int y = oldTop - row * 3;
                int stratum = CanyonStrataColour(y / 5);
                if (stratum == 194) 
                {
                    // Each exposed face gets its own thin wall: west at x, east at x + 3, north at
                    // z, south at z + 3.
                    if (y + 3 > (w + 1) * 5) parts.Add(new(0, "3010", 194, x, y, z, 1));
                    if (y + 3 > (e + 1) * 5) parts.Add(new(0, "3010", 194, x + 3, y, z, 1));
                    if (y + 3 > (n + 1) * 5) parts.Add(new(0, "3010", 194, x, y, z, 0));
                    if (y + 3 > (s + 1) * 5) parts.Add(new(0, "3010", 194, x, y, z + 3, 0));
                    continue;
                }
                int mask = 0;
                for (int side = 0; side < 2; side++) for (int depth = 0; depth < 2; depth++)
                    if (y + 3 > (Math.Min(side == 0 ? w : e, depth == 0 ? n : s) + 1) * 5) mask |= 1 << (side * 2 + depth);
                // Merging uses the same bit layout as the venue walls above: pairs sharing a depth
                // first, then pairs sharing a side.
                if (stratum == 21) 
                {
                    for (int side = 0; side < 2; side++)
                    {
                        int bothAlongX = 1 << side | 1 << 2 + side;
                        if ((mask & bothAlongX) == bothAlongX)
                        { parts.Add(new BrickPartPlacement(0, "3001", Apple, x, y, z + side * 2)); mask &= ~bothAlongX; }
                    }
                    for (int depth = 0; depth < 2; depth++)
                    {
                        int bothAcross = 3 << depth * 2;
                        if ((mask & bothAcross) == bothAcross)
                        { parts.Add(new BrickPartPlacement(0, "3001", Apple, x + depth * 2, y, z, 1)); mask &= ~bothAcross; }
                    }
                }
                for (int side = 0; side < 2; side++) for (int depth = 0; depth < 2; depth++)
                    if ((mask & (1 << (side * 2 + depth))) != 0)
                        parts.Add(new BrickPartPlacement(0, "3003", stratum, x + side * 2, y, z + depth * 2));
            }
        }
    }

    /// <summary>
    /// Draws the garden in a frame offset by (-50, -80) from the site, with the site base forced to
    /// 40; nothing is built when town landmarks are off.
    /// </summary>
    private void AppendChessGarden(WorldAttractionSite s)
    {
        if (!TownLandmarksEnabled) return;
        var site = s with { BaseY = 40 };
        var frame = new LandmarkFrame(site, -50, -80, 0);
        for (int dx = 0; dx < 8; dx++) for (int dz = 0; dz < 8; dz++)
            LPart(in frame, "3031", (dx + dz) % 2 == 0 ? 26 : 1, (3 - dx) * 2, (3 - dz) * 2, 1, 0);
        // Only the outer ring of a 10 by 10 grid is placed, framing the board in colour 194.
        for (int x = -5; x < 5; x++) for (int z = -5; z < 5; z++)
            if (x == -5 || x == 4 || z == -5 || z == 4)
                LPart(in frame, "3031", 194, x * 2, z * 2, 1, 0);
        LPlates(in frame, -2, 10, 2, 22, 1, 1, 5);
        LPlates(in frame, -2, -14, 2, -10, 1, 1, 5);
        LPlates(in frame, -14, -2, -10, 2, 1, 1, 5);
        LPlates(in frame, 10, -2, 14, 2, 1, 1, 5);
        // The two side values place low blocks just inside each end of the four paths, leaving the
        // paths open.
        foreach (int side in new[] { -1, 1 })
        {
            double from = side < 0 ? -14 : 12, to = side < 0 ? -12 : 14;
            LBlock(in frame, -14, from, -2, to, 1, 1.2, 28, false, null);
            LBlock(in frame, 2, from, 14, to, 1, 1.2, 28, false, null);
            LBlock(in frame, from, -12, to, -2, 1, 1.2, 28, false, null);
            LBlock(in frame, from, 2, to, 12, 1, 1.2, 28, false, null);
        }
        foreach (var (dx, dz, flip) in new[] { (-17, -17, false), (17, -17, true), (-17, 17, true), (17, 17, false) })
            CityTree(site, -50 + dx, -80 + dz, flip);
        foreach (var (dx, dz) in new[] { (-11, 11), (11, 11), (-11, -11), (11, -11) })
            CityLamp(site, -50 + dx, -80 + dz);
        foreach (int x in ChessBenchX) CityBench(site, -50 + x, -80 + ChessBenchZ);
        foreach (int x in new[] { -11, -7, 7, 11 }) RichPlanter(site, -50 + x, -65, 222, false);
    }

    /// <summary>
    /// Colours one block by its offset from Centre. The first street containing it decides;
    /// otherwise the regions below are tried in order, so earlier ones win where they overlap, and
    /// 28 is the fallback.
    /// </summary>
    public static int CityPavingColour(int x, int z)
    {
        int dx = x - Centre, dz = z - Centre;
        foreach (var street in CityStreets)
        {
            if (!street.Contains(dx, dz, 0)) continue;
            int along = street.AlongX ? dx : dz, across = street.AlongX ? dz : dx;
            bool nearCrossing = false, crossingBand = false;
            foreach (var other in CityStreets)
                if (other.AlongX != street.AlongX && across >= other.Start && across <= other.End)
                {
                    int distance = Math.Abs(along - other.Axis);
                    nearCrossing |= distance <= 10;
                    crossingBand |= distance >= 12 && distance <= 15;
                }
            // Between 12 and 15 blocks from a crossing street's axis, every other across position
            // is colour 1, forming crossing stripes.
            if (crossingBand && (across - street.Axis + 6 & 1) == 0) return 1;
            // The centre line is dashed six blocks on, six off; the double modulo keeps negatives
            // in range, e.g. along -5 gives 7, which is off.
            if (!nearCrossing && across == street.Axis && (along % 12 + 12) % 12 < 6) return 1;
            return 26;
        }
        // Blocks within 4 of a street but not on it get colour 194.
        if (CityStreets.Any(s => s.Contains(dx, dz, 4))) return 194;
        if (Math.Abs(dx + 310) <= 65 && Math.Abs(dz + 73) <= 55) return 5;
        if (Math.Abs(dx - 310) <= 42 && Math.Abs(dz - 164) <= 38) return 194;
        if (Math.Abs(dx + 310) < 75 && Math.Abs(dz + 300) < 75) return 1;
        if (Math.Abs(dx + 300) < 80 && Math.Abs(dz - 300) < 80) return 5;
        if (Math.Abs(dx - 112) < 70 && Math.Abs(dz + 310) < 55) return 194;
        if (BrickCityPlan.Plaza.Contains(dx, dz)) return 194;
        // The park strip is excluded so the central bounds do not pave over it.
        bool park = dz >= -16 && dz <= 12 && (dx >= -134 && dx <= -40 || dx >= 0 && dx <= 145);
        if (BrickCityPlan.CentralBounds.Contains(dx, dz) && !park) return 194;
        return 28;
    }

    /// <summary>
    /// x and z are studs of a 4-stud column, covering four blocks. If all four report colour 28,
    /// one 4x4 plate in the fallback colour is laid; otherwise each block gets a 2x2 tile, or a 2x2
    /// plate when the tile does not support that colour, one plate below top.
    /// </summary>
    private static void CityGround(List<BrickPartPlacement> parts, int x, int z, int top, int fallback, int layoutVersion)
    {
        int bx = x / 2, bz = z / 2;
        if (CityPavingColour(bx, bz, layoutVersion) == 28 && CityPavingColour(bx + 1, bz, layoutVersion) == 28 &&
            CityPavingColour(bx, bz + 1, layoutVersion) == 28 && CityPavingColour(bx + 1, bz + 1, layoutVersion) == 28)
        {
            parts.Add(new BrickPartPlacement(0, "3031", fallback, x, top - 1, z, 0, 0));
            return;
        }
        for (int dx = 0; dx < 2; dx++) for (int dz = 0; dz < 2; dz++)
        {
            int colour = CityPavingColour(bx + dx, bz + dz, layoutVersion);
            parts.Add(new BrickPartPlacement(0, BrickPartCatalog.GetPart("3068b").SupportsColour(colour) ? "3068b" : "3022", colour, x + dx * 2, top - 1, z + dz * 2, 0, 0));
        }
    }

    /// <summary>
    /// Layout version 8 and later builds the compact city instead. Otherwise the legacy city is
    /// placed in order: infill houses, street lamps, trees and benches, a statue, the rail ring,
    /// the ramp, then districts.
    /// </summary>
    private void BuildCity()
    {
        if (_world.PartsLayoutVersion >= 8) { BuildCompactCity(); return; }
        var site = new WorldAttractionSite("city", "Stad", Vector3.Zero, Centre, 40, Centre);

        // House wall colours cycle through these six by house counter.
        int[] wall = [5, Apple, 222, 322, 194, 324];
        int p9House = 0;
        foreach (int x in new[] { -105, -35, 35, 105 })
        foreach (int z in new[] { -86, 42, 94 })
        {
            // The house at (-105, 42) is moved to z 44 and built with 3 instead of 5.
            int zOffset = z == 42 && x == -105 ? 44 : z;
            int aisleOffset = x == -35 || x == 105 ? 2 : 0;
            var home = new WorldAttractionSite("cityhouse" + p9House++, "Straathuis", Vector3.Zero, Centre + zOffset, 40,
                Centre + x + (aisleOffset == 0 ? 12 : -12), aisleOffset);
            if (_world.PartsLayoutVersion >= 7)
                QualityInfillBuilding(home, p9House - 1, zOffset == 44 ? 3 : 5);
            else
                CityInfillBuilding(home, wall[(p9House - 1) % wall.Length], 3, zOffset == 44 ? 3 : 5);
        }

        foreach (var street in BrickCityPlan.Streets)
            for (int a = street.Start + 16; a < street.End - 12; a += 28)
                foreach (int side in new[] { -1, 1 })
                {
                    // Lamps stand 9 blocks either side of the street axis every 28 blocks,
                    // skipping road blocks and the spawn area.
                    int x = street.AlongX ? a : street.Axis + side * 9;
                    int z = street.AlongX ? street.Axis + side * 9 : a;
                    if (!BrickCityPlan.IsRoadWorld(Centre + x, Centre + z) && !NearCitySpawn(x, z))
                        CityLamp(site, x, z);
                }

        foreach (int x in new[] { -126, -100, -74, -48, 8, 34, 60, 86, 112, 138 })
        foreach (int z in new[] { -7, 5 })
        {
            // Precedence makes this (x + z) & 2, alternating tree flips.
            CityTree(site, x, z, (x + z & 2) == 0);
            if (z == 5) CityBench(site, x + 4, z + 1); // clear of the tree crown.
        }

        foreach (int x in new[] { -138, -86, -40, 42, 94, 146 })
        foreach (int z in new[] { -83, -63, 57, 77 })
            if (!BrickCityPlan.IsRoadWorld(Centre + x, Centre + z))
            {
                // Each of these trees gets a single 2x2 brick on either side.
                CityTree(site, x, z, (x + z) % 3 == 0);
                foreach (int side in new[] { -1, 1 })
                    Part(site, "3003", 1, x + side, 1, z + 1);
            }

        // Statue plinth, close to its bench.
        for (int x = -12; x <= -5; x++) for (int z = 40; z <= 47; z++)
        {
            bool edge = x == -12 || x == -5 || z == 40 || z == 47;
            // An 8 by 8 plinth: a rim of bricks in colour 1 around a tiled centre in colour 23.
            Part(site, edge ? "3003" : "3068b", edge ? 1 : 23, x, edge ? 1 : 1.05, z);
        }
        // Five layers of four round bricks, each layer 0.6 blocks higher, form the statue column,
        // topped by a round plate.
        for (int y = 0; y < 5; y++) for (int dx = 0; dx < 2; dx++) for (int dz = 0; dz < 2; dz++)
            Part(site, "3062b", 1, -9 + dx * .5, 1.2 + y * .6, 43 + dz * .5);
        Part(site, "4032a", 23, -9, 4.2, 43);
        CityBench(site, -10, 35);
        CityTree(site, -9, 14, true);

        var train = BrickCityPlan.Find("bricktrain");
        var gateSeen = new HashSet<(int X, int Z)>();
        var railSeen = new HashSet<(int X, int Z)>();
        // 720 steps of half a degree trace two rails at radius 29.5 and 30.5; positions are
        // doubled to studs and deduplicated so no stud gets two rails.
        for (int i = 0; i < 720; i++)
        {
            double a = i * Math.PI / 360;
            foreach (double radius in new[] { 29.5, 30.5 })
            {
                int x = (int)Math.Round((train.X + .5 + Math.Cos(a) * radius) * 2), z = (int)Math.Round((train.Z + .5 + Math.Sin(a) * radius) * 2);
                if (railSeen.Add((x, z))) Add(new(0, "3070b", 26, 16384 + x, 206, 16384 + z));
            }
            // Every 8th step, every four degrees, a post is placed on radius 30, deduplicated by
            // block.
            if (i % 8 == 0)
            {
                int gx = (int)Math.Round(train.X + .5 + Math.Cos(a) * 30), gz = (int)Math.Round(train.Z + .5 + Math.Sin(a) * 30);
                if (gateSeen.Add((gx, gz))) Part(site, "3022", Bark, gx, 1, gz);
            }
        }
        // Builds a 5-wide ramp that drops one plate per step away from the centre over 35 steps,
        // stacked from the local surface.
        for (int i = 0; i <= 34; i++) for (int side = -2; side <= 2; side++)
        {
            int bx = Centre + side, bz = Centre + 224 + i;
            int cells = (SurfaceBlock(bx, bz) + 1) * 5;
            // Parts use site-relative height in blocks: plates times 0.2 minus the base 40. Bricks
            // of 3 plates fill while they fit, plates fill the rest and a tile caps the step, e.g.
            // surface 35 and step 0 give bricks from 180 to 201 and a tile at 204.
            for (; cells + 3 <= 204 - i; cells += 3) Part(site, "3003", 194, side, (cells * .2d) - 40, 224 + i);
            for (; cells < 204 - i; cells++) Part(site, "3022", 194, side, (cells * .2d) - 40, 224 + i);
            Part(site, "3068b", 194, side, ((204 - i) * .2d) - 40, 224 + i);
        }

        BuildThemeDistricts();
        if (_world.PartsLayoutVersion >= 3)
            BuildRichStreets(site);
    }

    private static bool NearCitySpawn(int x, int z) => x >= -13 && x <= -4 && z >= 20 && z <= 29;
    private void CityLamp(WorldAttractionSite s, int x, int z)
    {
        // Newer layout versions use the compact or rich lamp; the code below is the oldest form.
        if (_world.PartsLayoutVersion >= 4) { CompactCityLamp(s, x, z); return; }
        if (_world.PartsLayoutVersion >= 3) { RichCityLamp(s, x, z); return; }
        Part(s, "3003", 26, x, 1, z);
        // Ten round 1x1 bricks, 0.6 apart and offset by a quarter block, form the pole.
        for (int y = 0; y < 10; y++) Part(s, "3062b", 26, x + .25d, 1.6d + y * .6d, z + .25d);
        Part(s, "3003", 1, x, 7.6, z);
        Part(s, "3022", 26, x, 8.2, z);
    }
    private void CityBench(WorldAttractionSite s, int x, int z)
    {
        // Legs at dx 0 and 3 carry a 4-long seat at 1.6 and a back row one block behind at 1.8.
        foreach (int dx in new[] { 0, 3 }) Part(s, "3003", 26, x + dx, 1, z);
        for (int dx = 0; dx < 4; dx++) { Part(s, "3022", Bark, x + dx, 1.6d, z); Part(s, "3003", Bark, x + dx, 1.8d, z + 1); }
    }
}
