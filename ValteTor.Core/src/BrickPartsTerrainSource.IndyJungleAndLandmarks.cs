/*
 * Builds hand-placed brick content for the brick world and reshapes terrain around several set
 * areas. Two attraction buildings are assembled from room, roof, furniture and part helpers. The
 * Indy area gets cut terrain and colours: IndyOutside gives a signed distance to rock cuts and a
 * river channel, and both IndyGround and IndyColour use it. For jungle chunks,
 * CorrectJungleTerrain regenerates changed columns, reuses equal existing parts, and records the
 * leftover generated slots in the shared _jungleRetired bitsets that IsRetiredJungleSlot reads.
 * Town landmarks are chosen by kind, seeded from LHash, and drawn through raster, disc and block
 * helpers.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Builds the main room with its storeys and roof, then a narrower second room with its own
    /// storeys and roof, then tall columns, stepped rails, furniture and two fences.
    /// </summary>
    private void IconHaunted(WorldAttractionSite s, BrickIconicSet p)
    {
        IconStoreys(s, p.MainRoom, 28, 28);
        IconRoof(s, -7, -9, 14, 16, 10.8, 26);
        var filigree = new BrickIconicRoom(6, -6, 6, 10, 2);
        IconStoreys(s, filigree, 28, 28);
        IconRoof(s, 5, -7, 8, 12, 7.6, 26);

        // Two columns at x 8 and 10, each 19 parts tall and 0.6 apart, so the highest part starts
        // at 1.2 + 18 * 0.6 = 12.0, just under the roof placed at 12.6.
        for (int column = 0; column < 19; column++)
        foreach (int x in new[] { 8, 10 })
        {
            IconPart(s, "3003", 28, x, 1.2 + column * 0.6, -7);
        }

        IconRoof(s, 7, -8, 6, 5, 12.6, 26);
        // Each post starts 3.2 higher than the one before, and each rail within it moves one unit
        // in x and 0.2 up, giving a stepped run: post 0 puts parts at (2, 2.4), (3, 2.6), (4, 2.8)
        // and (5, 3.0). That is 12 parts in all.
        for (int post = 0; post < 3; post++)
        for (int rail = 0; rail < 4; rail++)
        {
            IconPart(
                s,
                "3022",
                Bark,
                2 + rail,
                2.4 + post * 3.2 + rail * 0.2,
                6);
        }

        IconTable(s, 1, 1.2, -5, Bark);
        IconBed(s, 1, 4.4, -5);
        IconBed(s, 1, 7.6, -5);
        // Five parts stacked from 1.2 to 3.6 at x -10, with the two parts at x -11 and -9 placed
        // beside the top of the stack.
        for (int spine = 0; spine < 5; spine++) IconPart(s, "3062b", Bark, -10, 1.2 + spine * 0.6, 11);
        foreach (int eye in new[] { -11, -9 })
        {
            IconPart(s, "2417", 28, eye, 3.6, 11, 1);
        }

        IconFence(s, -12, -3, 1.2, 15, 26);
        IconFence(s, 3, 13, 1.2, 15, 26);
    }

    /// <summary>
    /// Draws a two-layer backing strip and then a 5-row by 3-column dot glyph for each character,
    /// half a unit in front of the backing. A character with no entry in SetLetters draws nothing
    /// but keeps its slot, because glyph x uses the character index c.
    /// </summary>
    private void IconSign(WorldAttractionSite s, string text, double z, double y)
    {
        // Each letter cell occupies three 0.5-stud columns.
        double width = text.Length * 1.5 - 0.5;
        // For "FISH", width is 4 * 1.5 - 0.5 = 5.5 and start is -2.75, so the text is centred on x
        // = 0.
        double start = -width / 2;
        // The backing reaches half a unit past the text on each side in whole-unit steps. For
        // "FISH" x runs -3.25, -2.25 … 2.75, which is seven positions with two layers each.
        for (double x = start - 0.5; x < start + width + 0.5; x++)
        for (int layer = 0; layer < 2; layer++) IconPart(s, "3004", 26, x, y + layer * 0.6, z);
        for (int c = 0; c < text.Length; c++)
        {
            if (!SetLetters.TryGetValue(text[c], out var rows)) continue;
            for (int row = 0; row < 5; row++)
            for (int column = 0; column < 3; column++)
            if (rows[row][column] == '1') IconPart(s, "3070b", 24, start + c * 1.5 + column * 0.5, y + 1 - row * 0.2, z + 0.5);
        }
    }

    /// <summary>
    /// Lays a floor, an open ground-floor room with a door and a low roof, then the main room's
    /// storeys and an upper roof, followed by rails, nets, rods, dock posts, a sign and a tree.
    /// </summary>
    private void IconFishing(WorldAttractionSite s, BrickIconicSet p)
    {
        IconFloor(s, -9, -11, 18, 10, 1.2, Bark);

        BrickIconicRoom open = new BrickIconicRoom(-7, -9, 14, 14, 1);

        IconRoomFloor(s, open, 1.2, hole: false, Bark);
        IconRoomWalls(s, open, 1.2, 28, door: true);
        IconRoof(s, -8, -10, 16, 16, 4.4, 26);
        IconStoreys(s, p.MainRoom, 28, 28);
        IconRoof(s, 7, -10, 10, 14, 7.6, 26);
        // Rail columns at x -8, -5, -2, 1 and 4, each four parts tall from 1.2 to 3.0 along z = 8.
        for (int column = -8; column < 7; column += 3)
        for (int rail = 0; rail < 4; rail++)
            IconPart(s, "3062b", Bark, column, 1.2 + rail * 0.6, 8);
        for (int net = -8; net < 7; net += 2) IconPart(s, "3037", 26, net, 3.6, 7, 2);
        IconTable(s, 1, 1.2, -6, Bark);
        IconTable(s, 12, 4.4, -7, Bark);
        // Four rods at z -6, -4, -2 and 0.
        for (int rod = -6; rod < 2; rod += 2)
        {
            // Wooden handle, brass stud counter-balance, line.
            IconPart(s, "3003", Bark, 5, 1.2, rod);
            IconPart(s, "4032a", 194, 5, 1.8, rod);
            IconPart(s, "3062b", Bark, 5.25, 2, rod + 0.25);
        }
        // Posts at z -8, -5, -2, 1, 4 and 7 on both x = -9 and x = 17, set at 0.6, below the 1.2
        // floor.
        for (int dock = -8; dock < 8; dock += 3)
        foreach (int post in new[] { -9, 17 }) IconPart(s, "3062b", Bark, post, 0.6, dock);
        IconSign(s, "FISH", 5, 3.4);
        IconTree(s, -13, 10, 1.2, 8);
    }

    /// <summary>
    /// Returns a signed distance that is zero or negative inside any rock cut or the river channel
    /// and positive outside. Each box term takes the largest per-axis overshoot, which is negative
    /// inside the box. The minimum over all shapes picks the nearest one. If IndyCuts is empty,
    /// rock stays at float.MaxValue and the river alone decides.
    /// </summary>
    private static float IndyOutside(float lx, float lz)
    {
        float rock = float.MaxValue;
        foreach ((float x0, float z0, float x1, float z1) in BrickRealTownPlan.IndyCuts)
            rock = MathF.Min(rock, MathF.Max(MathF.Max(x0 - lx, lx - x1), MathF.Max(z0 - lz, lz - z1)));
        // The canyon centre is sampled at x clamped to the river's span. Example: lx = -1500 and
        // lz = c give river = max(-52, -42) = -42, which is inside.
        float c = CanyonRiverZ(Math.Clamp(lx, -1552f, -1396f));
        float river = MathF.Max(MathF.Max(-1552f - lx, lx + 1396f), MathF.Max(c - 42 - lz, lz - c - 50));
        return MathF.Min(rock, river);
    }
    /// <summary>
    /// A quick bounding-box reject so that points far from the area skip the per-cut loop.
    /// </summary>
    private static bool NearIndy(float lx, float lz) => lx > -1592 && lx < -1384 && lz > -140 && lz < 120;
    /// <summary>
    /// Returns null to leave ground unchanged. Coordinates are local cell centres (+0.5).
    /// </summary>
    private static int? IndyGround(int x, int z, int ground)
    {
        float lx = x - BrickRealTownPlan.OriginX + 0.5f, lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        if (!NearIndy(lx, lz)) return null;
        const int floor = 36;
        // The landing ramp rises from 36 to 40 across 10.5 units. At lx = -1396.75, u is 0.5 and
        // the target is 38. Ground at 45 is lowered to 38, and ground at 30 is first raised to 36,
        // which then wins the Min.
        if (lx >= -1402 && lx < -1391.5f && MathF.Abs(lz + 10) < 3.5f)
        {
            float u = (lx + 1402) / 10.5f;
            return Math.Min(ground < floor ? floor : ground, (int)MathF.Round(floor + (40 - floor) * u));
        }
        float o = IndyOutside(lx, lz);
        // Inside a cut or the river the ground is lowered to the floor and never raised.
        if (o <= 0) return Math.Min(ground, floor);
        // Terraces climb 8 for every 3 units of distance. For o = 4, ceil(1.33) = 2 gives 52:
        // ground at 60 is lowered to 52, and ground at 50 gets null.
        int fill = floor + 8 * (int)MathF.Ceiling(o / 3);
        return fill < ground ? fill : null;
    }
    // One deterministic composition for land and its waterbed/floor.
    private static int? IndyColour(int x, int z, int ground)
    {
        float lx = x - BrickRealTownPlan.OriginX + 0.5f, lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        // Ground under 36 has already been cut away, so no colour is given there.
        if (!NearIndy(lx, lz) || ground < 36) return null;
        bool landing = lx >= -1402 && lx < -1391.5f && MathF.Abs(lz + 10) < 3.5f;
        // Reused height slots elsewhere are never authored as Indy dirt/floors.
        if (!landing && (ground != 36 || IndyOutside(lx, lz) > 0)) return null;
        // The strip tuple is read as a half-open box (x0, z0, x1, z1).
        var strip = BrickRealTownPlan.IndyStrip;
        if (landing || lx >= strip.Item1 && lx < strip.Item3 && lz >= strip.Item2 && lz < strip.Item4)
            return Bark;
        var q = new Vector2(lx, lz);
        float halfWidth = PathHalf;
        foreach (Vector2[] track in BrickRealTownPlan.IndyTracks)
        for (int i = 0; i + 1 < track.Length; i++)
        {
            Vector2 origin = track[i], delta = track[i + 1] - origin;
            // Projects the point onto each track segment, clamped to the segment's ends, so track
            // ends are rounded. A point within PathHalf of any segment is coloured as path.
            float u = Math.Clamp(Vector2.Dot(q - origin, delta) / delta.LengthSquared(), 0f, 1f);
            if (Vector2.DistanceSquared(q, origin + delta * u) < halfWidth * halfWidth) return Bark;
        }
        return 5;
    }
    private void AppendIndyTempleFoundation(List<BrickPartPlacement> parts, int chunkX, int chunkZ)
    {
        // 6 x 1 plates make the stone mass under the ruin solid, each
        // written by the chunk that holds its corner stud.
        if (_world.PartsLayoutVersion < 9) return;
        // Block coordinates times 2 give stud coordinates, and a chunk spans 32 studs.
        int x0 = (BrickRealTownPlan.OriginX + IndyFoundationX) * 2, z0 = (BrickRealTownPlan.OriginZ + IndyFoundationZ) * 2;
        int chunkX0 = chunkX * 32, chunkZ0 = chunkZ * 32;
        // A coarse early exit for chunks well away from the foundation. The per-plate ChunkOfStud
        // test below decides which chunk owns each plate.
        if (chunkX0 > x0 + 2 * IndyFoundationStudWidth || chunkX0 + 32 <= x0 || chunkZ0 > z0 + 4 * IndyFoundationStudDepth || chunkZ0 + 32 <= z0) return;
        for (int column = 0; column < IndyFoundationColumns; column++)
        for (int row = 0; row < IndyFoundationRows; row++)
        {
            int x = x0 + column * IndyFoundationStudWidth, z = z0 + row * IndyFoundationStudDepth;
            if (BrickPartWorld.ChunkOfStud(x) != chunkX || BrickPartWorld.ChunkOfStud(z) != chunkZ) continue;
            parts.Add(new BrickPartPlacement(0, "30072", Bark, x, IndyFoundationPlate, z, 0, 0));
        }
    }

    /// <summary>
    /// A part cannot be removed if it has a negative Id while _ownCity is set, or if it is a
    /// landscape part while _scenerySuffix is non-empty. From layout version 9 on, a generated
    /// (negative-Id) plate also cannot be removed if it matches a foundation plate exactly. That
    /// means the same part, colour, plate row, zero sub-row and zero turns, with its stud offset
    /// inside the grid and a whole multiple of the plate width and depth. Any differing field makes
    /// it removable.
    /// </summary>
    public bool CanRemoveTerrainPart(BrickPartPlacement part) =>
        !(_ownCity != null && part.Id < 0) && (_scenerySuffix.Count == 0 || !IsLandscapePart(part.Id)) && (_world.PartsLayoutVersion < 9
        || part.Id >= 0 || part.PartId != "30072" || part.Colour != Bark || part.PlateY != IndyFoundationPlate || part.SubPlateY != 0 || part.QuarterTurns != 0 || part.FineTurns != 0
        || (part.StudX - (BrickRealTownPlan.OriginX + IndyFoundationX) * 2) is < 0 or >= IndyFoundationColumns * IndyFoundationStudWidth || (part.StudZ - (BrickRealTownPlan.OriginZ + IndyFoundationZ) * 2) is < 0 or >= IndyFoundationRows * IndyFoundationStudDepth
        || ((part.StudX - (BrickRealTownPlan.OriginX + IndyFoundationX) * 2) % IndyFoundationStudWidth) != 0 || ((part.StudZ - (BrickRealTownPlan.OriginZ + IndyFoundationZ) * 2) % IndyFoundationStudDepth) != 0);
    /// <summary>
    /// Inside the jungle envelope (margin 40), from layout version 9, and only on Earth, the height
    /// comes from JungleGround. Anywhere else the original height is returned.
    /// </summary>
    int JungleSurfaceBlock(int x, int z, int original)
    {
        return BrickRealTownPlan.JungleEnvelope(x - BrickRealTownPlan.OriginX + .5f, z - BrickRealTownPlan.OriginZ + .5f, 40f)
           && _world.PartsLayoutVersion >= 9 && _world.SpaceBodyAt(x, z) == SpaceBody.Earth
            ? BrickRealTownPlan.JungleGround(x - BrickRealTownPlan.OriginX + .5f, z - BrickRealTownPlan.OriginZ + .5f, original)
            : original;
    }

    /// <summary>
    /// A result of 0 means no jungle colour override. The envelope margin here is 0, so the colour
    /// area is tighter than the height area. When no ground is known, SurfaceBlock supplies it.
    /// </summary>
    int JungleTopColour(int x, int z, int? knownGround)
    {
        float fx = x - BrickRealTownPlan.OriginX + .5f, fz = z - BrickRealTownPlan.OriginZ + .5f;
        return BrickRealTownPlan.JungleEnvelope(fx, fz, 0)
            && _world.PartsLayoutVersion >= 9
            && _world.SpaceBodyAt(x, z) == SpaceBody.Earth
            ? BrickRealTownPlan.JungleColour(fx, fz, knownGround ?? SurfaceBlock(x, z))
            : 0;
    }
    /// <summary>
    /// Tests the centre of a 16-block chunk against the envelope with a wider margin of 52, so
    /// chunks touching the edge still count.
    /// </summary>
    bool NearJungleChunk(int cx, int cz) =>
        _world.PartsLayoutVersion >= 9
        && BrickRealTownPlan.JungleEnvelope(cx * 16 - BrickRealTownPlan.OriginX + 8, cz * 16 - BrickRealTownPlan.OriginZ + 8, 52);

    /// <summary>
    /// A slot is retired only if its id decodes to a chunk and ordinal and that chunk's bitset has
    /// the ordinal's bit set. For example, ordinal 130 is word 2, bit 2. Ordinals past the end of
    /// the bitset are not retired.
    /// </summary>
    bool IsRetiredJungleSlot(long id)
    {
        return BrickPartWorld.TryGeneratedAddress(id, out int cx, out int cz, out int ordinal)
            && _jungleRetired.TryGetValue((cx, cz), out ulong[]? bits)
            && ordinal / 64 < bits.Length && (bits[ordinal / 64] & 1UL << (ordinal & 63)) != 0;
    }

    /// <summary>
    /// Regenerates each changed 4-stud column of a chunk and matches the new parts against the
    /// existing ones by value. Matched parts keep their old ordinals, unmatched new parts are
    /// appended, and unused old slots are flagged in _jungleRetired. Those bits cover only the
    /// first oldCount ordinals, so appended parts are never flagged.
    /// </summary>
    void CorrectJungleTerrain(List<BrickPartPlacement> parts, int cx, int cz, int[]? columns, int countEnd, int suffixStart, int suffixEnd)
    {
        if (columns == null) return;
        int oldCount = parts.Count, x0 = cx * 32, z0 = cz * 32;
        ulong[] bits = new ulong[(oldCount + 63) / 64];
        bool changed = false, generatedChanged = false;
        // A 10 by 10 grid of 2-block columns: the chunk's 8 by 8 plus a one-column border, so
        // neighbours can be read without bounds checks.
        var target = new int[10, 10];
        var occupied = new int[10, 10];
        for (int lx = 0; lx < 10; lx++)
        for (int lz = 0; lz < 10; lz++)
        {
            int x = x0 / 2 + (lx - 1) * 2, z = z0 / 2 + (lz - 1) * 2;
            target[lx, lz] = PublishedV28SurfaceBlock(x, z);
            occupied[lx, lz] = JungleSurfaceBlock(x, z, target[lx, lz]);
        }
        var old = new List<int>[64];
        for (int ordinal = suffixStart; ordinal < suffixEnd; ordinal++)
        {
            var part = parts[ordinal];
            int sx = part.StudX - x0, sz = part.StudZ - z0;
            // Buckets suffix parts by column index sx/4*8 + sz/4, which runs 0–63. Parts outside
            // the chunk are ignored.
            if (sx is >= 0 and < 32 && sz is >= 0 and < 32) (old[sx / 4 * 8 + sz / 4] ??= []).Add(ordinal);
        }
        var added = new List<BrickPartPlacement>(128);
        var unmatched = new List<BrickPartPlacement>();
        var available = new Dictionary<BrickPartPlacement, Queue<int>>();
        // Slots already retired by other districts are not counted as existing, so they are never
        // matched and brought back.
        bool Hidden(int ordinal)
        {
            long id = BrickPartWorld.GeneratedId(cx, cz, ordinal);
            return IsRetiredNewDistrictSlot(id) || IsRetiredDisneyHistorySlot(id) || IsRetiredAuthoredFigureGroundSlot(id);
        }

        void Existing(int ordinal)
        {
            if (Hidden(ordinal)) return;
            var part = parts[ordinal];
            // BrickPartPlacement is used as a dictionary key, so equal parts share one queue of
            // ordinals. This makes the match a multiset match.
            if (!available.TryGetValue(part, out var queue)) available[part] = queue = new();
            queue.Enqueue(ordinal);
        }

        for (int lx = 0; lx < 8; lx++)
        for (int lz = 0; lz < 8; lz++)
        {
            int x = x0 + lx * 4, z = z0 + lz * 4, ox = x / 2, oz = z / 2;
            int col = occupied[lx + 1, lz + 1];
            // A column is rebuilt if it takes a jungle colour, if its own height changed, or if
            // any neighbour's height changed, since neighbours affect its skirt.
            bool columnChanged = JungleTopColour(ox, oz, col) != 0 || target[lx + 1, lz + 1] != col;
            foreach ((int nx, int nz) in NeighbourColumns)
                columnChanged |= target[lx + 1 + nx / 2, lz + 1 + nz / 2] != occupied[lx + 1 + nx / 2, lz + 1 + nz / 2];
            if (!columnChanged) continue;
            changed = true;
            // The skirt is the lowest of the four orthogonal neighbours' heights.
            int skirt = Math.Min(Math.Min(occupied[lx, lz + 1], occupied[lx + 2, lz + 1]), Math.Min(occupied[lx + 1, lz], occupied[lx + 1, lz + 2]));
            added.Clear();
            NewDistrictColumn(added, x, z, col, skirt);
            int liveColour = JungleTopColour(ox, oz, col);
            // Walks backwards so that replacing one part with two does not move entries that have
            // not been visited yet. Each matching part becomes two parts two studs apart.
            for (int i = added.Count - 1; i >= 0; i--)
            {
                var authored = added[i];
                if (authored.PartId == "3001" && authored.Colour == 26)
                {
                    added.RemoveAt(i); added.Insert(i, new(0, "3003", Bark, authored.StudX, authored.PlateY, authored.StudZ, 0, 0));
                    added.Insert(i + 1, new(0, "3003", Bark, authored.StudX + 2, authored.PlateY, authored.StudZ, 0, 0));
                }
            }
            if (liveColour != 0 && col >= 34)
                for (int i = 0; i < added.Count; i++)
                {
                    var authored = added[i];
                    // Only the top part of the column is recoloured. For col 40 that is plate row
                    // (40 + 1) * 5 - 1 = 204.
                    if (authored.PartId == "3031" && authored.PlateY == (col + 1) * 5 - 1)
                        added[i] = authored with { Colour = LayoutColour(authored.Definition, liveColour) };
                }
            available.Clear(); int old8 = lx * 8 + lz;
            // columns[old8]..columns[old8 + 1] are this column's original generated ordinals, and
            // old[old8] adds its suffix parts.
            for (int j = columns[old8]; j < columns[old8 + 1]; j++) Existing(j);
            if (old[old8] != null) foreach (int j in old[old8]) Existing(j);
            foreach (var part in added)
            {
                // Each new part consumes one equal existing part if one is left; otherwise it is
                // appended as new.
                if (available.TryGetValue(part, out var queue) && queue.Count > 0) queue.Dequeue();
                else unmatched.Add(part);
            }
            // Existing parts that no new part consumed are retired.
            foreach (var queue in available.Values)
            foreach (int ordinal in queue)
            { bits[ordinal / 64] |= 1UL << (ordinal & 63); generatedChanged = true; }
        }
        // 4096 is the chunk's slot budget. Unmatched parts are compacted first, and the method
        // throws only if they still do not fit.
        if (parts.Count + unmatched.Count > 4096)
            unmatched = CompactDisneyHistorySupports(unmatched);
        if (parts.Count + unmatched.Count > 4096)
            throw new InvalidOperationException($"Jungle terrain exceeds stable generated slot budget in {cx},{cz}.");
        parts.AddRange(unmatched);
        // Once any column has changed, every ordinal from columns[64] up to countEnd is retired as
        // well.
        if (changed)
            for (int ordinal = columns[64]; ordinal < countEnd; ordinal++)
            { bits[ordinal / 64] |= 1UL << (ordinal & 63); generatedChanged = true; }
        // A bitset is stored only when something was retired; otherwise any earlier entry for the
        // chunk is removed.
        if (generatedChanged) _jungleRetired[(cx, cz)] = bits; else _jungleRetired.TryRemove((cx, cz), out _);
    }
    static int? LakeMoreGround(int x, int z, int ground)
    {
        float lx = x - BrickRealTownPlan.OriginX + 0.5f, lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        // Outside the lake box the ground is left alone.
        if (lz < 48 || lz > 90 || lx < 822 || lx >= 981) return null;
        if (lx >= 886 && lx < 898)
            return lz >= 66 ? null : lz < 56 ? 39 - (int)MathF.Floor((lz - 48) / 2) : 35;
        if (lx < 886)
        {
            // The west shore drops 1 every 3.6 units and never goes below 30. For lz 66.5,
            // floor(5.14) = 5 gives 35.
            int shore = Math.Max(30, 40 - (int)MathF.Floor((lz - 48) / 3.6f));
            // Shore levels of 33 or less do not raise lower ground. Within 4 units of lx 822,
            // height blends linearly from ground to shore: lx 824.5 takes 2.5/4 of the difference.
            return shore <= 33 && ground < shore ? null:
                lx < 826 ? (int)MathF.Round(ground + (shore - ground) * (lx - 822) / 4) : shore;
        }
        if (lx >= 970 && lz < 60)
        {
            // The pier slope only ever raises ground.
            int pier = 40 - (int)MathF.Floor((lz - 48) / 2);
            return pier > ground ? pier : null;
        }
        return null;
    }
    public static bool LakeMoreClearOfTrees(int x, int z)
    {
        float lx = x - BrickRealTownPlan.OriginX + 0.5f, lz = z - BrickRealTownPlan.OriginZ + 0.5f;
        if (lx >= 818 && lx < 992 && lz >= 46 && lz < 92) return true;
        // dx and dz are distances outside the rectangle [908, 952] by [114, 158], and 144 is 12
        // squared. Trees are kept out inside the lake box margin and within 12 units of that
        // rectangle.
        float dx = MathF.Max(MathF.Max(908 - lx, 0), lx - 952), dz = MathF.Max(MathF.Max(114 - lz, 0), lz - 158);
        return dx * dx + dz * dz < 144;
    }
    void AppendTownLandmarks(WorldAttractionSite s)
    {
        if (!TownLandmarksEnabled) return;
        foreach (var l in BrickRealTownPlan.TownLandmarks)
        {
            // BaseY is set fresh on every landmark from its own ground height.
            s = s with { BaseY = BrickRealTownPlan.LandmarkGround(l.X, l.Z) };
            var f = new LandmarkFrame(s, l.X, l.Z, l.Turns);
            // The shift binds tighter than &, so the seed is bits 4–19 of the hash, in 0..65535.
            // The hedge maze and ball pit use linear seeds from X and Z instead. Kinds not listed
            // draw nothing.
            int seed = (int)LHash(l.X, l.Z) >>> 4 & 0xFFFF;
            switch (l.Kind)
            {
                case BrickRealTownPlan.TownLandmarkKind.RainbowArch:
                    LandmarkRainbowArch(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.BlockStack:
                    LandmarkBlockStack(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.HedgeMaze:
                    LandmarkHedgeMaze(f, l.Size, l.X * 31 + l.Z);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.CircusTent:
                    LandmarkCircusTent(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.BallPit:
                    LandmarkBallPit(f, l.Size, l.X * 17 + l.Z);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Carousel:
                    LandmarkCarousel(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.FerrisWheel:
                    LandmarkFerrisWheel(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.WesternStreet:
                    LandmarkWesternStreet(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Sandcastle:
                    LandmarkSandcastle(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.SpaceDomes:
                    LandmarkSpaceDomes(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Rocket:
                    LandmarkRocket(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Dollhouse:
                    LandmarkDollhouse(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Fort:
                    LandmarkFort(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.WaterTower:
                    LandmarkWaterTower(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Windmill:
                    LandmarkWindmill(f, l.Size, seed);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Quidditch:
                    LandmarkQuidditch(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.ChessPlaza:
                    LandmarkChessPlaza(f, l.Size);
                    break;
                case BrickRealTownPlan.TownLandmarkKind.Cottages:
                    LandmarkCottages(f, l.Size);
                    break;
            }
        }
    }
    /// <summary>
    /// Multiply-xor mixing with wrapping arithmetic. On int, &gt;&gt;&gt; is a logical shift, so
    /// the result depends only on a and b.
    /// </summary>
    static uint LHash(int a, int b) { unchecked { int h = (a * (int)0x9E3779B1) ^ (b * (int)0x85EBCA77); h = (h ^ (h >>> 15)) * unchecked((int)0x85EBCA77); return (uint)(h ^ (h >>> 13)); } }

    // Greedy rasteriser: each unfilled cell grows a maximal run along
    // its row, then extends over following rows of the same colour.
    void LRaster(in LandmarkFrame f, int[,] cells, double u0, double v0, double y, double height, bool tall = true)
    {
        // Cell (i, j) maps to (u0 + i, v0 + j), and colour 0 is empty. For two rows of [A, A, B],
        // the raster emits one 2x2 A block and one 1x2 B block instead of six.
        int w = cells.GetLength(0), h = cells.GetLength(1);
        var done = new bool[w, h];
        bool RowMatches(int i0, int row, int width, int colour)
        {
            for (int k = 0; k < width; k++) if (done[i0 + k, row] || cells[i0 + k, row] != colour) return false;
            return true;
        }
        for (int j = 0; j < h; j++)
        for (int i = 0; i < w; i++)
        {
            int c = cells[i, j];
            if (c == 0 || done[i, j]) continue;
            int runW = 1; while (i + runW < w && !done[i + runW, j] && cells[i + runW, j] == c) runW++;
            int runH = 1; while (j + runH < h && RowMatches(i, j + runH, runW, c)) runH++;
            for (int q = 0; q < runW; q++) for (int t = 0; t < runH; t++) done[i + q, j + t] = true;
            LBlock(f, u0 + i, v0 + j, u0 + i + runW, v0 + j + runH, y, height, c, tall);
        }
    }
    /// <summary>
    /// Samples cell centres (i + .5, j + .5) around the centre and merges runs of equal colour
    /// along each row. Each run is stacked in layers 0.2 apart. For radius 2, row -2 keeps only i =
    /// -1 and 0 (2.5 ≤ 4), while i = 1 gives 4.5 and is dropped.
    /// </summary>
    void LDisc(in LandmarkFrame f, double cu, double cv, double radius, double y,
        int layers, Func<double, double, int> colourAt)
    {
        int bound = (int)Math.Ceiling(radius);
        int Colour(int i, int j)
        {
            double x = i + .5, z = j + .5;
            return x * x + z * z > radius * radius ? 0 : colourAt(x, z);
        }
        for (int j = -bound; j < bound; j++)
        for (int i = -bound; i < bound; )
        {
            int c = Colour(i, j);
            if (c == 0) { i++; continue; }
            int start = i++;
            while (i < bound && Colour(i, j) == c) i++;
            for (int layer = 0; layer < layers; layer++)
                LTile(f, PlateFill, cu + start, cv + j, (i - start) * 2, 2, y + layer * .2, c, false);
        }
    }
    void LandmarkRainbowArch(in LandmarkFrame f, int span)
    {
        double r = span / 2.0;
        const double apexHeight = 3.0;
        // Enough 0.6-high bands to reach past the apex plus the outermost ring.
        int bands = (int)Math.Ceiling((apexHeight + r + RainbowBands.Length) / .6);
        // Solve each arc from its band's centre height.
        for (int band = 0; band < bands; band++)
        {
            double y = 1 + band * .6, d = band * .6 + .3 - apexHeight;
            for (int k = 0; k < RainbowBands.Length; k++)
            {
                double inner = r + k, outer = inner + 1;
                // d is the band centre's height above the apex height of 3. At or below it, a
                // ring's full radii form the legs; above it, the half-chord sqrt(r² - d²) narrows
                // toward the top. If b is not positive, the band lies above that ring and is
                // skipped.
                double a = d <= 0 ? inner : inner > d ? Math.Sqrt(inner * inner - d * d) : 0;
                double b = d <= 0 ? outer : outer > d ? Math.Sqrt(outer * outer - d * d) : -1;
                if (b <= 0) continue;
                double secant = Math.Floor(a);
                // The extent is rounded outward and is at least one unit wide. For span 10, ring
                // 0, band 5: d = 0.3, a ≈ 4.99 and b ≈ 5.99, giving blocks from -6 to -4 and from
                // 4 to 6.
                double sideEdge = Math.Max(secant + 1, Math.Ceiling(b));
                // Once the inner chord has closed, a single block spans the top.
                if (secant <= 0)
                    LBlock(f, -sideEdge, -.5, sideEdge, .5, y, .6, RainbowBands[k], false);
                else
                {
                    LBlock(f, -sideEdge, -.5, -secant, .5, y, .6, RainbowBands[k], false);
                    LBlock(f, secant, -.5, sideEdge, .5, y, .6, RainbowBands[k], false);
                }
            }
        }
    }

    /// <summary>
    /// Stacks 3, 2 and 1 blocks, six in all. Since there are six colours and offset advances once
    /// per block, each colour is used exactly once, starting at v mod 6.
    /// </summary>
    void LandmarkBlockStack(in LandmarkFrame f, int edge, int v = 0)
    {
        int[] colours = [Apple, 24, 23, 28, 26, 1];
        int offset = v % colours.Length;
        double cell = edge, gap = 0.5;
        const double half = 0.5;
        double span = cell + gap;
        for (int lay = 0; lay < 3; lay++)
        {
            int n = 3 - lay;
            double lower = lay * span / 2; // each tier centred above the one beneath
            for (int a = 0; a < n; a++)
            {
                // Math.Round rounds halves to even. With edge 4, span is 4.5 and tier 1's first
                // block sits at 2.25; doubled that is 4.5, which rounds to 4, giving 2.0.
                double u0 = Math.Round((lower + a * span) * 2) / 2;
                double y = 1 + lay * (edge + .6);
                int cl = colours[offset++ % colours.Length];
                LBlock(f, u0, 0, u0 + cell, cell, y, cell, cl);
                LPlates(f, u0 + half, half, u0 + cell - half, cell - half,
                    y + Math.Round(cell / .6) * .6, 1, 1);
            }
        }
    }
}
