/*
 * Holds terrain helpers for a few plan areas and the generator for the quality-city buildings. The
 * Ninjago and Petra helpers shift world block coordinates into town-plan coordinates and return a
 * colour or a capped height, or null where they don't apply. Tree clearing checks a list of clear
 * circles through a 32-unit grid that is built once and cached in _overgangCells. Own-city code
 * fills chunk columns from a cell grid at half resolution and adds forest props cut to the chunk.
 * BuildQualityCity drives QualityBuilding, which stacks floor, walls, stair and room details per
 * storey, then adds roof, facade and approach, all placed through IconPart relative to a site.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Paving needs ground of at least 34 inside Ninjago. The point is shifted to plan coordinates
    /// with +1 and tested against half-open rectangles in list order, so the first rectangle that
    /// contains it supplies its value; no match gives null.
    /// </summary>
    private static int? NinjagoColour(int wx, int wz, int ground)
    {
        if (ground < 34 || !InNinjago(wx, wz)) return null;
        float gx = wx - BrickRealTownPlan.OriginX + 1f, gz = wz - BrickRealTownPlan.OriginZ + 1f;
        foreach (var (x0, z0, x1, z1, ruin) in BrickRealTownPlan.NinjagoPaving)
            if (gx >= x0 && gx < x1 && gz >= z0 && gz < z1) return ruin;
        return null;
    }
    /// <summary>
    /// Courses alternate by parity, 194 on even courses and 199 on odd ones; outside Ninjago the
    /// result is null.
    /// </summary>
    private static int? NinjagoRiser(int wx, int wz, int course)
    {
        if (!InNinjago(wx, wz)) return null;
        return (course & 1) == 0 ? 194 : 199;
    }
    /// <summary>
    /// Each circle is registered in every 32-unit cell its bounding square touches, so a lookup
    /// only tests the circles listed for one cell. Example: a circle at x 40 with r 10 spans 30 to
    /// 50, which is cells 0 and 1 on that axis.
    /// </summary>
    private static Dictionary<long, int[]> OvergangCells()
    {
        if (_overgangCells != null) return _overgangCells;
        var grid = new Dictionary<long, List<int>>();
        for (int i = 0; i < OvergangClearList.Length; i++)
        {
            var (x, z, r) = OvergangClearList[i];
            for (int cx = (int)MathF.Floor((x - r) / 32f); cx <= (int)MathF.Floor((x + r) / 32f); cx++)
                for (int cz = (int)MathF.Floor((z - r) / 32f); cz <= (int)MathF.Floor((z + r) / 32f); cz++)
                {
                    // Cell x goes in the upper 32 bits and z in the lower. The uint cast keeps a
                    // negative z from sign-extending over the x half. OvergangenClearOfTrees must
                    // pack keys the same way.
                    long key = ((long)cx << 32) | (uint)cz;
                    if (!grid.TryGetValue(key, out var list)) grid[key] = list = new();
                    list.Add(i);
                }
        }
        var result = new Dictionary<long, int[]>();
        foreach (var (key, cells) in grid) result[key] = cells.ToArray();
        return _overgangCells = result;
    }
    /// <summary>
    /// Shifts the block to plan coordinates at its centre (+.5), finds its grid cell and tests
    /// whether the centre lies strictly inside any circle listed there. A cell with no circles
    /// counts as not clear.
    /// </summary>
    public static bool OvergangenClearOfTrees(int x, int z)
    {
        float fx = x - BrickRealTownPlan.OriginX + .5f, fz = z - BrickRealTownPlan.OriginZ + .5f;
        long key = ((long)(int)MathF.Floor(fx / 32f) << 32) | (uint)(int)MathF.Floor(fz / 32f);
        if (!OvergangCells().TryGetValue(key, out var cells)) return false;
        var clearList = OvergangClearList;
        foreach (int idx in cells)
        {
            var (cx, cz, r) = clearList[idx];
            float dx = fx - cx, dz = fz - cz;
            if (dx * dx + dz * dz < r * r) return true;
        }
        return false;
    }

    /// <summary>
    /// Equal water and height counts as dry. Requires _ownCity to be set.
    /// </summary>
    private bool OwnCityWet(int x, int z)
    {
        var cell = _ownCity!.Cell(x, z);
        return cell.Water > cell.Height;
    }

    /// <summary>True when a generated part belongs to the own City tile's land.</summary>
    public bool IsOwnLandPart(long id)
        => _ownCity is not null
           && BrickPartWorld.TryGeneratedAddress(id, out int px, out int pz, out int w)
           && _ownLandEnd.TryGetValue((px, pz), out int end)
           && w < end;

    /// <summary>Each own-city cell becomes 2x2 columns of ordinary blocks: stone, the ground's far block and water.</summary>
    internal bool GenerateOwnCityColumns(Chunk chunk)
    {
        // Returns false without touching the chunk when there is no own city or the chunk is not
        // on Earth.
        if (_ownCity is null || _world.SpaceBodyAt(chunk.OriginX, chunk.OriginZ) != SpaceBody.Earth) return false;
        // Each cell covers 2x2 columns, so halving the origin gives the first cell, and the
        // arithmetic shift floors negative origins too. The 8x8 cells fill 16x16 columns.
        int city = chunk.OriginX >> 1, block = chunk.OriginZ >> 1;
        for (int hz = 0; hz < 8; hz++)
            for (int hx = 0; hx < 8; hx++)
            {
                var cell = _ownCity.CellAt(city + hx, block + hz);
                // Both levels are clamped to the top block so the fills stay inside the chunk.
                int ground = Math.Min(cell.Height, chunk.Height - 1), water = Math.Min(cell.Water, chunk.Height - 1);
                var far = CityGrounds.FarBlock(cell.Ground);
                for (int i = 0; i < 2; i++)
                    for (int k = 0; k < 2; k++)
                    {
                        int lx = hx * 2 + i, lz = hz * 2 + k;
                        // Up to three stone blocks lie under the surface, fewer near zero, and
                        // ground 0 gets none. Example: height 10 and water 12 give stone at 7–9,
                        // the far block at 10 and water at 11–12.
                        if (ground > 0) chunk.FillColumn(lx, lz, Math.Max(0, ground - 3), ground - 1, BlockType.Stone);
                        chunk.FillColumn(lx, lz, ground, ground, far);
                        if (water > ground) chunk.FillColumn(lx, lz, ground + 1, water, BlockType.Water);
                    }
            }
        return true;
    }

    /// <summary>Only organic templates become their own trees.</summary>
    private void AppendOwnForest(List<BrickPartPlacement> result, int chunkX, int chunkZ)
    {
        if (!CityLandscape.IsOrganicTemplate(_ownCity!.Template)) return;
        var props = new List<CityProp>(4);
        _ownCity.CollectForest(chunkX, chunkZ, props);
        if (props.Count == 0) return;
        var part = new List<BrickPartPlacement>(16);
        foreach (var p in props)
        {
            // Props are given in studs, two per block, so StudX*.5 is the block position and
            // StudX>>1 is the column used for ground height.
            float lx = p.StudX * .5f, lz = p.StudZ * .5f;
            float gy = GroundTop(p.StudX >> 1, p.StudZ >> 1);
            if (_world.InAuthoredScenePlot(lx, lz)) continue;
            // A tree is skipped if a one-block-wide box from just above the ground to three blocks
            // up overlaps the real town.
            if (_world.OverlapsRealTown(new Vector3(lx - .5f, gy + .1f, lz - .5f), new Vector3(lx + .5f, gy + 3.0f, lz + .5f))) continue;
            // The buffer is reused for every prop, so it is cleared before each emit.
            part.Clear();
            EmitProp(in p, part);
            foreach (var q in part)
            {
                // Once the chunk's part limit is reached the whole method returns, and the
                // remaining props are dropped.
                if (result.Count >= BrickPartWorld.MaximumPartsPerChunk) return;
                // A prop near an edge can emit parts into neighbouring chunks. Only parts whose
                // studs fall in this chunk are kept, and they are added as non-collidable.
                if (BrickPartWorld.ChunkOfStud(q.StudX) != chunkX || BrickPartWorld.ChunkOfStud(q.StudZ) != chunkZ) continue;
                result.Add(q with { Collidable = false });
            }
        }
    }

    /// <summary>
    /// The bay is the union of two half-open rectangles in plan coordinates. The second rectangle
    /// is wider and lies further along z.
    /// </summary>
    private static bool InPetraBay(float lx, float lz)
        => lx >= -1163 && lx < -1133 && lz >= -6 && lz < 18
        || lx >= -1172 && lx < -1124 && lz >= 18 && lz < 40f;

    private static int? PetraGround(int x, int z, int ground)
    {
        float lx = x - BrickRealTownPlan.OriginX + .5f, lz = z - BrickRealTownPlan.OriginZ + .5f;
        // Inside the bay the ground is capped at 36, and outside the bay null means the
        // ground is left as it is.
        return InPetraBay(lx, lz) ? Math.Min(ground, 36) : null;
    }
    private static int? PetraColour(int x, int z, int ground)
    {
        float lx = x - BrickRealTownPlan.OriginX + .5f, lz = z - BrickRealTownPlan.OriginZ + .5f;
        // Only ground that reaches 36 is coloured. Bay ground that PetraGround has capped
        // to 36 still qualifies.
        return ground >= 36 && InPetraBay(lx, lz) ? 5 : null;
    }

    /// <summary>The quality buildings of the layout's plan, and the square on older layouts.</summary>
    private void BuildQualityCity()
    {
        // Each building's offset is added to Centre, and the building is placed at height 40 with
        // its quarter turns. The set of buildings depends on the layout version.
        foreach (var building in BrickQualityCityPlan.ForLayout(_world.PartsLayoutVersion))
        {
            var site = new WorldAttractionSite(building.Id, building.Name, default, Centre + building.X, 40, Centre + building.Z, building.QuarterTurns);
            QualityBuilding(site, building);
        }
        if (_world.PartsLayoutVersion < 8) QualitySquare();
    }
    /// <summary>
    /// Tiles the half-open rectangle in 2x2 steps, with plates .2 below top. A step fully inside
    /// and clear of the hole gets one large plate. Steps cut by the far edge or touching the hole
    /// are filled unit by unit with small plates, leaving the hole units empty. Example: x0 -4 and
    /// x1 5 leave the last x step, at 4, one unit wide.
    /// </summary>
    private void QualityFloor(WorldAttractionSite s, int x0, int z0, int x1, int z1, double top, bool stairHole, int colour = 5)
    {
        // The stair hole is three studs wide on the low-x side and stops one stud short of the
        // back edge. It begins 10 studs in from that edge.
        bool Hole(int x, int z) => stairHole && x < x0 + 3 && z >= z1 - 10 && z < z1 - 1;
        for (int x = x0; x < x1; x += 2)
            for (int z = z0; z < z1; z += 2)
            {
                bool whole = x + 2 <= x1 && z + 2 <= z1;
                if (whole) for (int dx = 0; dx < 2; dx++) for (int dz = 0; dz < 2; dz++) whole &= !Hole(x + dx, z + dz);
                if (whole) IconPart(s, "3031", colour, x, top - .2, z, 0);
                else for (int dx = 0; dx < Math.Min(2, x1 - x); dx++) for (int dz = 0; dz < Math.Min(2, z1 - z); dz++) if (!Hole(x + dx, z + dz)) IconPart(s, "3022", colour, x + dx, top - .2, z + dz, 0);
            }
    }
    /// <summary>
    /// Each of the 16 steps rises .2 and moves .5 back from the front, so the top step ends 3.2 up,
    /// which is one storey in QualityBuilding. Steps are two parts wide at x and x+1, inside the
    /// three-unit hole that QualityFloor leaves on the low-x side of the floor above.
    /// </summary>
    private void QualityStair(WorldAttractionSite s, int halfWidth, int front, double bottom)
    {
        double x = -halfWidth + 1;
        for (int i = 0; i < 16; i++)
        {
            double y = bottom + (i + 1) * .2, z = front - 1 - (i + 1) * .5;
            IconPart(s, "3023", 1, x, y - .2, z, 0);
            IconPart(s, "3024", 1, x + 1, y - .2, z, 0);
            // Every third step (0, 3, … 15) gets a support column of i/3+1 pieces under its outer
            // edge.
            if (i % 3 == 0) for (int h = 0; h <= i / 3; h++) IconPart(s, "3005", 1, x - .5, bottom + h * .6, z, 0);
        }
        // A 3x2 landing at bottom+3 sits at front-10, at the far end of the run.
        for (int dx = 0; dx < 3; dx++) for (int dz = 0; dz < 2; dz++) IconPart(s, "3022", 5, x + dx, bottom + 3, front - 10 + dz, 0);
    }
    /// <summary>
    /// Frame swaps the along and depth axes for odd turns, so the same offsets serve x-facing and
    /// z-facing walls. From layout 8 the frame moves half a unit in depth, negatively for turns 1
    /// and 2. The flower box is added only for even turns and is placed unrotated and without that
    /// shift.
    /// </summary>
    private void QualityWindow(WorldAttractionSite s, double x, double y, double z, int turn = 0, bool flower = false)
    {
        IconPart(s, "60581", 40, x, y + .6, z, turn);
        double offset = _world.PartsLayoutVersion >= 8 ? .5 : 0;
        int quarters = turn & 3;
        bool side = quarters is 1 or 2;
        double face = side ? -offset : offset;
        void Frame(string id, double along, double yy, double depth)
        {
            if ((turn & 1) == 0) IconPart(s, id, 1, x + along, yy, z + depth + face, turn);
            else IconPart(s, id, 1, x + depth + face, yy, z + along, turn);
        }
        // Two posts three courses high stand at -.5 and 2 along the wall, with bars below and
        // above at .4 and 2.4.
        for (int h = 0; h < 3; h++) foreach (double across in new[] { -.5, 2d }) Frame("3005", across, y + .6 + h * .6, 0);
        Frame("3010", 0, y + .4, -.1);
        Frame("3010", 0, y + 2.4, -.1);
        if (flower && (turn & 1) == 0)
        {
            IconPart(s, "3020", 1, x, y + .2, z);
            IconPart(s, "3023", 26, x, y + .4, z + .5);
            IconPart(s, "2423", 28, x + .25, y + .6, z + .25);
            foreach (double off in new[] { .25, .75, 1.25 }) IconPart(s, "6141", Apple, x + off, y + .8, z + .75);
        }
    }
    /// <summary>
    /// Five courses, each .6 high, form a ring: front at z b-1, back at -b, and sides at -a and a-1
    /// between them, with a course of plates at bottom+3. Each window bay is two cells wide from
    /// its listed left cell and opens courses 1 to 3. Example: a 6 gives front and back bays at
    /// -5..-4 and 3..4.
    /// </summary>
    private void QualityWalls(WorldAttractionSite s, BrickQualityCityBuilding p, double bottom, int floor, int a, int b, int colour)
    {
        bool WindowAt(int cell, int[] bays)
        {
            foreach (int left in bays) if (cell >= left && cell < left + 2) return true;
            return false;
        }
        int[] leftBays = { -a + 1, a - 3 };
        int[] sideBays = { -b + 3, b - 5 };
        // Styles 5 and 11 on the ground floor get a wide opening (|x| under 4 or 5, four courses)
        // and no front windows or door frame.
        bool castleProof = floor == 0 && p.Style is 5 or 11;
        for (int h = 0; h < 5; h++)
        {
            for (int x = -a; x < a; x++)
            {
                // The ordinary door gap is the two cells at -1 and 0, four courses high.
                bool entrance = floor == 0 && x >= -1 && x < 1 && h < 4;
                if (castleProof && Math.Abs(x) < (p.Style == 5 ? 4 : 5) && h < 4) entrance = true;
                bool window = h is >= 1 and <= 3 && WindowAt(x, leftBays);
                // On the front wall only, styles 2 and 7 paint the x>0 half in another colour.
                int wall = p.Style == 2 && x > 0 ? 5 : p.Style == 7 && x > 0 ? Apple : colour;
                if (!entrance && !window) IconPart(s, "3003", wall, x, bottom + h * .6, b - 1, 0);
                if (h is < 1 or > 3 || !WindowAt(x, leftBays)) IconPart(s, "3003", colour, x, bottom + h * .6, -b, 0);
            }
            for (int z = -b + 1; z < b - 1; z++)
            {
                if (h is < 1 or > 3 || !WindowAt(z, sideBays)) { IconPart(s, "3003", colour, -a, bottom + h * .6, z, 0); IconPart(s, "3003", colour, a - 1, bottom + h * .6, z, 0); }
            }
        }
        foreach (int x in leftBays)
        {
            // Flower boxes go only on front windows above the ground floor in styles 1, 3, 4 and
            // 7. Back windows use turn 2.
            if (!castleProof) QualityWindow(s, x, bottom, b - .5, 0, floor > 0 && p.Style is 1 or 3 or 4 or 7);
            QualityWindow(s, x, bottom, -b, 2);
        }
        foreach (int z in sideBays) { QualityWindow(s, -a, bottom, z, 1); QualityWindow(s, a - .5, bottom, z, 3); }
        for (int x = -a; x < a; x += 2) { IconPart(s, "3020", 1, x, bottom + 3, b - .5); IconPart(s, "3020", 1, x, bottom + 3, -b - .5); }
        for (int z = -b + 1; z < b - 1; z += 2) { IconPart(s, "3020", 1, -a - .5, bottom + 3, z, 1); IconPart(s, "3020", 1, a - .5, bottom + 3, z, 1); }
        if (floor == 0 && !castleProof)
        {
            // From layout 8 the door frame moves .5 outward, matching the window frames.
            double front = b - .5 + (_world.PartsLayoutVersion >= 8 ? .5 : 0);
            foreach (double x in new[] { -1.5, 1d }) for (int h = 0; h < 4; h++) IconPart(s, "3005", 1, x, bottom + h * .6, front);
            IconPart(s, "3659", 1, -1, bottom + 2.4, front);
        }
    }
    /// <summary>
    /// Storeys are 3.2 apart from 1.2 + BaseLift, so two storeys with no lift put floors at 1.2 and
    /// 4.4 and the roof at 7.6. Styles 4 and 11 narrow upper storeys by two units on each side.
    /// Upper floors get a stair hole, and every storey but the top gets a stair.
    /// </summary>
    private void QualityBuilding(WorldAttractionSite s, BrickQualityCityBuilding p)
    {
        int a = p.Width / 2, b = p.Depth / 2;
        double roof = 0;
        for (int level = 0; level < p.Storeys; level++)
        {
            double bottom = 1.2 + p.BaseLift + level * 3.2;
            int fullA = p.Style is 4 or 11 && level > 0 ? a - 2 : a;
            QualityFloor(s, -fullA + 1, -b + 1, fullA - 1, b - 1, bottom, level > 0, p.Style == 8 ? 1 : 5);
            QualityWalls(s, p, bottom, level, fullA, b, level == 0 && p.Style == 9 ? 23 : p.Colour);
            // For styles 4 and 11 the stair uses the narrowed width even on the ground floor, so
            // it lines up with the hole in the narrower floor above.
            if (level < p.Storeys - 1) QualityStair(s, p.Style is 4 or 11 ? a - 2 : a, b, bottom);
            QualityRoomDetails(s, p, bottom, level, fullA, b);
        }
        roof = 1.2 + p.BaseLift + p.Storeys * 3.2;
        // The roof uses the narrowed width for styles 4 and 11, while the facade and approach use
        // the full a.
        int roofA = p.Style is 4 or 11 ? a - 2 : a;
        QualityFloor(s, -roofA + 1, -b + 1, roofA - 1, b - 1, roof, false, 1);
        QualityRoof(s, p, roof, roofA, b);
        QualityFacade(s, p, roof, a, b);
        QualityApproach(s, p, a, b);
    }
    /// <summary>
    /// Styles 2 and 8 to 11 are flat. They get a parapet course, front and back in the building
    /// colour (colour 1 for style 8) and sides in colour 1, plus extras for some styles, and then
    /// the method returns. All other styles get a pitched roof.
    /// </summary>
    private void QualityRoof(WorldAttractionSite s, BrickQualityCityBuilding p, double roof, int a, int b)
    {
        if (p.Style is 2 or >= 8 and <= 11)
        {
            for (int x = -a; x < a; x++) foreach (int z in new[] { -b, b - 1 }) IconPart(s, "3003", p.Style == 8 ? 1 : p.Colour, x, roof, z);
            foreach (int x in new[] { -a, a - 1 })
                for (int z = -b + 1; z < b - 1; z++) IconPart(s, "3003", 1, x, roof, z);
            if (p.Style == 8) for (int x = -a; x < a; x++) foreach (int z in new[] { -b - 1, b }) IconPart(s, "50950", 1, x, roof + .6, z);
            if (p.Style == 2)
            {
                // The loop named z supplies the x coordinate and x supplies z. This puts four
                // posts at x 0 and 2, z -5 and -3, a hollow 3x3 ring over them from roof+2.4, and
                // a 3x3 plate cap at roof+4.8.
                foreach (int z in new[] { 0, 2 }) foreach (int x in new[] { -5, -3 }) for (int h = 0; h < 4; h++) IconPart(s, "3062b", 26, z, roof + h * .6, x);
                for (int h = 0; h < 4; h++)
                    for (int z = 0; z < 3; z++)
                        for (int x = -5; x < -2; x++)
                            if (z == 0 || z == 2 || x == -5 || x == -3) IconPart(s, "3003", Bark, z, roof + 2.4 + h * .6, x);
                for (int z = 0; z < 3; z++) for (int x = -5; x < -2; x++) IconPart(s, "3022", 26, z, roof + 4.8, x);
            }
            if (p.Style is 9 or 11)
            {
                foreach (int x in new[] { 0, 3 }) { IconPart(s, "3031", Bark, x, roof, -3); IconPart(s, "2423", 28, x + .25, roof + .2, -2.75); }
            }
            return;
        }
        int slopeColour = p.Style == 3 ? Apple : 26;
        // With FacadeDetail, every pitched style other than 1 and 4 goes to SmoothGableRoof. The
        // stepped slopes, the style 0/6 columns and the style 7 gable below are therefore built
        // only without it.
        if (FacadeDetail && p.Style is not (1 or 4)) { SmoothGableRoof(s, p, roof, a, b); return; }
        if (p.Style == 1)
        {
            // Slopes step in three courses from front and back. A floor at roof+2 closes the top,
            // and two dormers sit on the front.
            for (int h = 0; h < 3; h++) for (int x = -a; x < a; x += 2) { IconPart(s, "3037", 26, x, roof + h * .6, -b + h); IconPart(s, "3037", 26, x, roof + h * .6, b - 1 - h, 2); }
            QualityFloor(s, -a + 1, -b + 3, a - 1, b - 3, roof + 2, false, 1);
            foreach (int x in new[] { -4, 2 }) QualityDormer(s, x, roof + .6, b - 1, 1);
        }
        else
        {
            // Slopes step in from both x sides by one unit per .6 course, a courses high. The
            // front gable narrows by one unit on each side per course. Example: a 4 gives gable
            // rows from -4..3 up to -1..0.
            for (int h = 0; h < a; h++)
                for (int z = -b; z < b; z += 2) { IconPart(s, "3037", slopeColour, -a + h, roof + h * .6, z, 1); IconPart(s, "3037", slopeColour, a - 1 - h, roof + h * .6, z, 3); }
            for (int h = 0; h < a; h++)
                for (int x = -a + h; x < a - h; x++) IconPart(s, "3003", p.Colour, x, roof + h * .6, b - 1);
            if (p.Style is 0 or 6)
                foreach (int x in new[] { -a + 1, a - 2 })
                    for (int h = 0; h < 7; h++) IconPart(s, "3003", Apple, x, roof + 1.2 + h * .6, -b + 2);
        }
        if (p.Style == 4)
        {
            // Style 4 adds a seven-course ring of six cells around a-2, b-3, topped with four
            // slopes at roof+4.2.
            for (int h = 0; h < 7; h++)
                foreach (var (dx, dz) in new[] { (-1, -1), (0, -2), (1, -1), (1, 0), (0, 1), (-1, 0) })
                    IconPart(s, "3003", 1, a - 2 + dx, roof + h * .6, b - 3 + dz);
            foreach (int x in new[] { a - 3, a - 1 }) foreach (int z in new[] { b - 5, b - 3 }) IconPart(s, "3037", 26, x, roof + 4.2, z);
        }
        // Style 7 repeats the front gable one unit further out, capped at four courses.
        if (p.Style == 7)
            for (int h = 0; h < 4; h++)
                for (int x = -a + h; x < a - h; x++) IconPart(s, "3003", Apple, x, roof + h * .6, b);
    }
    /// <summary>
    /// Two three-course cheeks at x and x+2.5 take the colour argument. A window part sits between
    /// them, and two slopes with opposite turns cover it at roof+1.8.
    /// </summary>
    private void QualityDormer(WorldAttractionSite s, int x, double roof, int z, int colour)
    {
        for (int h = 0; h < 3; h++) foreach (double a in new[] { 0, 2.5 }) IconPart(s, "3005", colour, x + a, roof + h * .6, z - .5);
        IconPart(s, "60581", 40, x + .5, roof, z - .5);
        for (int h = 0; h < 2; h++) IconPart(s, "3037", 26, x + h, roof + 1.8, z - .5, h == 0 ? 1 : 3);
    }
}
