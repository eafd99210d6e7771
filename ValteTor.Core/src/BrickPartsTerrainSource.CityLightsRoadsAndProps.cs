/*
 * Places and tracks the city's lamps, roads and props for generated chunks. Lamp heads are filed
 * per chunk in _cityLightChunks when they are laid out or when a scenery lantern is added, and get
 * a part id only once their chunk is generated, through RegisterCityLightChunk or
 * BindSceneryLantern, which also index them in _cityLightIds. The light queries then check that
 * the part under that id still sits where the head was filed. Road and scenery parts are appended
 * to a chunk's part list, and _scenerySuffix records where that tail starts, so ids at or past it
 * count as scenery. EmitProp turns one prop into parts and serves generation, capacity checks and
 * invalidation alike.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// Builds a tree at block position (x, z) from fixed parts, or hands off to RichCityTree from
    /// layout version 3 on. The simple form is a seven-part trunk, two canopy rings of four parts
    /// each and one cap part, plus eight more parts when blossom is set.
    /// </summary>
    private void CityTree(WorldAttractionSite s, int x, int z, bool blossom)
    {
        if (_world.PartsLayoutVersion >= 3)
        {
            RichCityTree(s, x, z, blossom);
            return;
        }
        // Trunk parts rise in 0.6 steps from y 1, so the seventh sits at 4.6, the height where the
        // lower canopy ring begins.
        for (int a = 0; a < 7; a++) Part(s, "3003", Bark, x, 1 + a * 0.6, z);
        for (int canopy = 0; canopy < 2; canopy++)
            for (int plot = 0; plot < 4; plot++)
            {
                // The four plots step a quarter turn each; plot 1 gives cos 0 and sin 1, so its
                // canopy part lands at (x - 1, z + 0.5) and its blossom at (x, z + 1.7).
                double angle = plot * Math.PI * 0.5;
                Part(s, "2417", 28, x - 1 + Math.Cos(angle) * 1.5, 4.6 + canopy * 0.6, z - 1 + Math.Sin(angle) * 1.5, plot);
                if (blossom) Part(s, "3003", 222, x + Math.Cos(angle) * 1.7, 5.1 + canopy * 0.6, z + Math.Sin(angle) * 1.7);
            }
        // The cap uses the same (x - 1, z - 1) centre as the canopy rings and sits above the upper
        // ring at 5.2.
        Part(s, "2417", 28, x - 1, 6.4, z - 1);
    }

    /// <summary>
    /// Files a lamp head under the chunk it lands in and counts it. The lamp gets no id here;
    /// RegisterCityLightChunk stamps it later from the ordinal.
    /// </summary>
    private void RegisterLantern(
        (int Cx, int Cz) chunk, int ordinal, BrickPartPlacement head)
    {
        // A chunk's list is created on first use, so chunks without lamps have no entry and the
        // queries skip them with one lookup.
        if (!_cityLightChunks.TryGetValue(chunk, out var list))
            _cityLightChunks[chunk] = list = new List<CityLantern>();
        list.Add(new CityLantern { Ordinal = ordinal, Head = head });
        CityLightCount++;
    }

    /// <summary>Lit city lights actually registered.</summary>
    public int CityLightCount { get; private set; }

    /// <summary>
    /// Empties all lamp bookkeeping. Lamps and scenery lanterns must be filed again before any
    /// light query can find them.
    /// </summary>
    private void ResetCityLighting()
    {
        _cityLightChunks.Clear();
        _cityLightIds.Clear();
        _sceneryLights.Clear();
        CityLightCount = 0;
    }

    /// <summary>Stamps the generated ids onto the lamps already filed for a
    /// chunk, counting from <paramref name="baseline"/>.</summary>
    private void RegisterCityLightChunk(int x, int z, int baseline)
    {
        // Only lamps filed through RegisterLantern are stamped here. Scenery lanterns are skipped
        // because BindSceneryLantern gives them ids while their chunk's scenery is appended. The
        // id comes from the ordinal offset by baseline, so baseline 40 and ordinal 3 give
        // GeneratedId for index 43, and a repeated call overwrites the same map entries.
        if (!_cityLightChunks.TryGetValue((x, z), out var list)) return;
        foreach (var light in list) { if (light.Scenery) continue; light.Id = BrickPartWorld.GeneratedId(x, z, baseline + light.Ordinal); _cityLightIds[light.Id] = light; }
    }

    /// <summary>A compact black street lamp; its yellow head is a registered
    /// city light.</summary>
    private void CompactCityLamp(
        WorldAttractionSite s, int x, int z)
    {
        // The lamp is a stack in site-local block units: a base at y 1, a part at 1.6, four post
        // parts from 1.8 in 0.6 steps, a plate at 4.2, the head at 4.4, then two more parts at 5
        // and 5.2. The posts, head and top part are shifted a quarter block to (x + 0.25, z +
        // 0.25).
        Part(s, "3003", 26, x, +1, z);
        Part(s, "4032a", 194, x, +1.6, z);
        for (int lever = 0; lever < 4; lever++)
            Part(s, "3062b", 26, x + 0.25, 1.8 + lever * 0.6,
                z + 0.25);
        Part(s, "3022", 26, x, +4.2, z);
        // Only the head goes through AddCityLantern and becomes a city light; every other part is
        // placed through Part and is not tracked.
        AddCityLantern(s, x + 0.25, 4.4, z + 0.25);
        Part(s, "3068b", 26, x, +5d, z);
        Part(s, "6141", 1, x + 0.25, +5.2, z + 0.25);
    }

    /// <summary>Adds a lamp head at a site-local position and files it as a
    /// city light under the chunk it lands in.</summary>
    private void AddCityLantern(
        WorldAttractionSite s, double x, double y, double z)
    {
        // The 0.25 offset is taken off before the position is rotated by the site's quarter turns,
        // and the site origin plus half a block is added afterwards.
        var quarterTurns = s.QuarterTurns;
        Vector3 world = BrickPartPlacement.Rotate(
            new Vector3((float)x - 0.25f, (float)y, (float)z - 0.25f),
            quarterTurns) + new Vector3(s.X + 0.5f, (float)s.BaseY, s.Z + 0.5f);
        // Studs are half a block wide, so a world coordinate is doubled and shifted by half a stud
        // before rounding: world X 10.25 gives 20.5 - 0.5 = 20, stud 20.
        int sx = (int)MathF.Round(world.X * 2 - 0.5f);
        int sz = (int)MathF.Round(world.Z * 2 - 0.5f);
        // Height is counted in 0.025 steps, eight to a 0.2 plate: y 4.4 on a site at base 0 gives
        // sub 176, which is plate 22 with offset 0 inside the plate.
        int sub = (int)MathF.Round(world.Y / 0.025f);
        BrickPartPlacement head = new(0, "3005", 24,
            sx, sub / 8, sz, quarterTurns, (byte)(sub % 8));
        var (cx, cz) = (BrickPartWorld.ChunkOfStud(sx),
            BrickPartWorld.ChunkOfStud(sz));
        // The ordinal is read before Add, so it equals the index the head takes in that chunk's
        // site list; read after Add it would be one too high.
        int ordinal = _sites.TryGetValue((cx, cz), out var home)
            ? home.Count : 0;    // the exact site Add will file it under
        Add(head);
        RegisterLantern((cx, cz), ordinal, head);
    }

    /// <summary>Places the street lamps along the two boulevards.</summary>
    private void BuildBoulevardLighting()
    {
        // All boulevard lamps are placed through this one shared site, so each CompactCityLamp
        // position is read in that site's frame.
        var planSite = new WorldAttractionSite(
            "citylights", "Straatverlichting", Vector3.Zero, Centre, 40,
            Centre, 0);
        // Eleven positions from -140 to 140 in steps of 28, each with a lamp in two rows 18 apart
        // at z -439 and -421, give 22 lamps.
        for (int d = -140; d <= 140; d += 28)
        {
            CompactCityLamp(planSite, d, -439);
            CompactCityLamp(planSite, d, -421);
        }
        // Seven positions from -402 to -234 in steps of 28, in two columns at x -173 and -155, add
        // 14 lamps, for 36 in all.
        for (int d = -402; d <= -234; d += 28)
        {
            CompactCityLamp(planSite, -173, d);
            CompactCityLamp(planSite, -155, d);
        }
    }

    /// <summary>Real lamp heads nearest the centre of the given box, at most
    /// 32, sorted by distance and then by ascending id. A lamp whose part is
    /// gone or was moved is skipped.</summary>
    public int CollectCityLights(
        Vector3 min, Vector3 max, Span<BrickCityLight> output)
    {
        // At most 32 lamps are returned even when the span is longer. The query returns 0 before
        // layout version 4 unless an own city exists, without a part world, for non-finite or
        // inverted boxes, and when the box lies more than 2e6 from the origin in X or Z.
        int n = Math.Min(output.Length, 32);
        if ((_world.PartsLayoutVersion < 4
            && _ownCity is null)
            || n == 0 || _world.PartWorld is null ||
            !float.IsFinite(min.X) || !float.IsFinite(min.Y) ||
            !float.IsFinite(min.Z) || !float.IsFinite(max.X) ||
            !float.IsFinite(max.Y) || !float.IsFinite(max.Z) ||
            min.X > max.X || min.Y > max.Y || min.Z > max.Z ||
            MathF.Max(MathF.Abs(min.X), MathF.Abs(max.X)) > 2e6f ||
            MathF.Max(MathF.Abs(min.Z), MathF.Abs(max.Z)) > 2e6f)
            return 0;
        Vector3 focus = (min + max) * 0.5f;
        int count = 0;
        // Chunks are 16 units wide, and the box is widened by 8 to match the lamp distance cutoff
        // below; a box from X 0 to 20 scans chunks -1 to 1.
        int x0 = (int)MathF.Floor((min.X - 8f) / 16f);
        int x1 = (int)MathF.Floor((max.X + 8f) / 16f);
        int z0 = (int)MathF.Floor((min.Z - 8f) / 16f);
        int z1 = (int)MathF.Floor((max.Z + 8f) / 16f);
        // A freak-distance viewpoint covers millions of chunks; never attempt
        // that scan for a decorative lighting source.
        if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 4096) return 0;
        for (int cx = x0; cx <= x1; cx++)
            for (int cz = z0; cz <= z1; cz++)
            {
                // Chunks with no filed lamps are skipped.
                if (!_cityLightChunks.TryGetValue((cx, cz), out var list))
                    continue;
                // Ids are only stamped once the chunk is generated.
                if (list.Count > 0 && list[^1].Id == 0)
                    _world.PartWorld.GeneratedChunk(cx, cz);
                foreach (var light in list)
                {
                    // A lamp counts while it is less than 8 units from the nearest point of the
                    // box, so lamps up to 8 units outside the box are kept.
                    Vector3 position = light.Position;
                    Vector3 nearest = Vector3.Clamp(position, min, max);
                    if (Vector3.DistanceSquared(position, nearest) >= 64f)
                        continue;
                    // The lamp is kept only while the part under its id still has the head's part
                    // id and stud position, so a removed, replaced or moved head drops out without
                    // the lamp being unfiled.
                    if (!_world.PartWorld.TryGet(light.Id, out var part) ||
                        part.PartId != light.Head.PartId ||
                        part.StudX != light.Head.StudX ||
                        part.PlateY != light.Head.PlateY ||
                        part.StudZ != light.Head.StudZ)
                        continue;
                    // Distances for ordering are measured to the box centre, not to the box.
                    var candidate = new BrickCityLight(light.Id, position);
                    float candidateDistance =
                        Vector3.DistanceSquared(position, focus);
                    // A bounded insertion sort keeps the n nearest: kept entries farther than the
                    // candidate, or as far with a higher id, shift one slot down, and one pushed
                    // past slot n - 1 is dropped. With n 2, output [1, 4] and a candidate at 2,
                    // the 4 is dropped, the candidate takes slot 1 and count stays 2.
                    int insert = count;
                    while (insert > 0)
                    {
                        var previous = output[insert - 1];
                        float previousDistance =
                            Vector3.DistanceSquared(previous.Position, focus);
                        if (previousDistance < candidateDistance ||
                            previousDistance == candidateDistance &&
                            previous.PartId < candidate.PartId) break;
                        if (insert < n) output[insert] = previous;
                        insert--;
                    }
                    // When the candidate is farther than all n kept entries, insert stays at n and
                    // nothing is written.
                    if (insert < n) output[insert] = candidate;
                    if (count < n) count++;
                }
            }
        return count;
    }

    /// <summary>City lights within 28 units of <paramref name="eye"/>, nearest
    /// first, capped by the dynamic light budget of the quality level.</summary>
    public int CollectDynamicCityLights(
        Vector3 eye, Span<BrickCityLight> output, int quality, bool enabled)
    {
        // The quality level's light budget caps the result, and a budget of zero or an empty span
        // returns nothing.
        int n = Math.Min(output.Length, BrickCityLight.DynamicBudget(quality, enabled));
        if (n == 0 || !float.IsFinite(eye.X) || !float.IsFinite(eye.Y) ||
            !float.IsFinite(eye.Z))
            return 0;
        Vector3 reach = new(28f);
        // The cube of half-size 28 is centred on the eye, so the results come back sorted by
        // distance from the eye.
        int count = CollectCityLights(eye - reach, eye + reach, output.Slice(0, n));
        // In that order, lamps more than 28 units away (784 squared), whether from the cube
        // corners or the 8-unit margin of CollectCityLights, all sit at the tail, so they are
        // trimmed from the end.
        while (count > 0 &&
            Vector3.DistanceSquared(output[count - 1].Position, eye) > 784f)
            count--;
        return count;
    }

    /// <summary>Glow positions of the lamps within <paramref name="range"/> of
    /// <paramref name="eye"/>, each with the drop to the surface below its
    /// head (measured once and cached).</summary>
    public int CollectLampGlows(
        Vector3 eye, float range,
        Span<(Vector3 Position, float Drop)> output)
    {
        // These are the same preconditions as CollectCityLights, except that an empty output span
        // ends early and there is neither a box check nor a cap of 32.
        if ((_world.PartsLayoutVersion < 4
            && _ownCity is null)
            || _world.PartWorld is null || output.Length == 0 ||
            !float.IsFinite(range) || !float.IsFinite(eye.X) ||
            !float.IsFinite(eye.Y) || !float.IsFinite(eye.Z) ||
            MathF.Max(MathF.Abs(eye.X), MathF.Abs(eye.Z)) > 2e6f)
            return 0; // never copy NaN coordinates
        int n = 0;
        // Only chunks overlapping the range square around the eye are scanned, with no margin and
        // no limit on their number.
        int x0 = (int)MathF.Floor(
            (eye.X - range) / 16f);
        int x1 = (int)MathF.Floor(
            (eye.X + range) / 16f);
        int z0 = (int)MathF.Floor(
            (eye.Z - range) / 16f);
        int z1 = (int)MathF.Floor(
            (eye.Z + range) / 16f);
        for (int cx = x0; cx <= x1; cx++)
            for (int cz = z0; cz <= z1; cz++)
            {
                // A chunk whose first lamp is still unstamped is skipped whole; unlike
                // CollectCityLights, this query does not call GeneratedChunk to stamp it.
                if (!_cityLightChunks.TryGetValue((cx, cz), out var list)
                    || list.Count == 0 || list[0].Id == 0) continue;
                foreach (var light in list)
                {
                    Vector3 p = light.Position;
                    // A moved or removed lamp claims no glow slot.
                    if (Vector3.DistanceSquared(p, eye) > range * range) continue;
                    if (!_world.PartWorld.TryGet(light.Id, out var part) ||
                        part.PartId != light.Head.PartId ||
                        part.StudX != light.Head.StudX ||
                        part.PlateY != light.Head.PlateY ||
                        part.StudZ != light.Head.StudZ) continue;
                    // A negative Drop means not yet measured. The value is measured once and kept
                    // on the lamp until BindSceneryLantern resets it.
                    if (light.Drop < 0)
                    {
                        // The probe starts 0.05 below the head origin and casts 9 units down
                        // against both the part world and the real town; the nearer hit wins.
                        Vector3 top = light.Head.ModelOrigin
                            - new Vector3(0, 0.05f, 0);
                        var lit = _world.PartWorld.Raycast(
                            top, -Vector3.UnitY, 9f);
                        var real = _world.RaycastRealTown(
                            top, -Vector3.UnitY, 9f);
                        float under = MathF.Min(
                            lit.Hit ? Vector3.Distance(
                                top, lit.Point) : float.MaxValue,
                            real.Hit ? real.Distance : float.MaxValue);
                        // The drop runs from the glow position to the surface: the hit distance
                        // plus the 0.05 start offset plus the height of p above the head origin. A
                        // hit 2 units down with p 0.3 above the origin gives 2.35; no hit within 9
                        // stores 0.
                        light.Drop = under < 9f
                            ? under + 0.05f +
                                (p.Y - light.Head.ModelOrigin.Y) : 0;
                    }
                    // Glows are written in chunk scan order, not by distance, and the scan stops
                    // as soon as the span is full.
                    output[n++] = (p, light.Drop);
                    if (n == output.Length) return n;
                }
            }
        return n;
    }

    /// <summary>Bounds around a registered city light. False when the id is
    /// not a registered light.</summary>
    public bool TryCityLightBounds(
        long id, out Vector3 min, out Vector3 max)
    {
        // The 8-unit half-size matches the lamp cutoff of CollectCityLights and the area
        // InvalidateProp clears, so a query with these bounds reaches the light itself.
        min = max = Vector3.Zero;
        if (!_cityLightIds.TryGetValue(id, out var light)) return false;
        min = light.Position - new Vector3(8f);
        max = light.Position + new Vector3(8f);
        return true;
    }

    private void AppendCityRoads(
        List<BrickPartPlacement> result, int chunkX, int chunkZ, int publishedEnd)
    {
        var roads = _world.Roads;
        // Nothing is emitted without a road network, or when the network does not touch this
        // chunk.
        if (roads is null || roads.IsEmpty || !roads.Network.Touches(chunkX, chunkZ))
            return;
        int start = result.Count;
        roads.Network.Emit(this, chunkX, chunkZ, result, publishedEnd);
        // Road parts mark the start of the chunk's scenery suffix only when no start is recorded
        // for it yet; an existing start is kept.
        if (result.Count > start && !_scenerySuffix.ContainsKey((chunkX, chunkZ)))
            _scenerySuffix[(chunkX, chunkZ)] = start;
    }

    /// <summary>
    /// There are five plates per block, so surface block 3 gives plate 20.
    /// </summary>
    internal int RoadPlate(int x, int z) => (SurfaceBlock(x, z) + 1) * 5;

    internal bool TryPhotoPavementPlot(
        in CityRoad road, out Vector2 min, out Vector2 max)
    {
        min = max = Vector2.Zero;
        // Photo pavement plots exist only in an own city built from the Starter template;
        // otherwise the bounds stay zero and the result is false.
        bool starter = _ownCity is not null
            && _ownCity.Template == CityLandscapeTemplate.Starter;
        return starter && CityStarter.TryPhotoPavementPlot(in road, out min, out max);
    }

    internal bool RoadClosed(int x, int z)
    {
        // An own city never closes roads. Otherwise a road at (x, z) is closed when any of the
        // nine cells from (x, z) to (x + 2, z + 2) is paved in the real town plan.
        if (_ownCity is not null) return false;
        for (int dx = 0; dx <= 2; dx++)
            for (int dz = 0; dz <= 2; dz++)
                if (BrickRealTownPlan.PavedAtWorld(x + dx, z + dz))
                    return true;
        return false;
    }

    /// <summary>Adds the parts of the placed props that land in this chunk,
    /// and records where that scenery suffix starts.</summary>
    private void AppendCityScenery(
        List<BrickPartPlacement> result, int chunkX, int chunkZ)
    {
        var scenery = _world.Scenery;
        // Without scenery the chunk has no suffix, so any recorded start is removed; the Count
        // check skips the lookup when nothing is recorded at all.
        if (scenery is null || scenery.Count == 0)
        {
            if (_scenerySuffix.Count > 0)
                _scenerySuffix.Remove((chunkX, chunkZ));
            return;
        }
        int start = result.Count;
        // Chunks are 32 studs wide, so minX and minZ are the chunk's first stud.
        int minX = chunkX * 32;
        int minZ = chunkZ * 32;
        List<BrickPartPlacement>? scratch = null;
        // Props are gathered from this chunk and its eight neighbours because a prop's parts can
        // cross a chunk border; only the parts that land in this chunk are kept below.
        for (int cx = chunkX - 1; cx <= chunkX + 1; cx++)
            for (int cz = chunkZ - 1; cz <= chunkZ + 1; cz++)
            {
                var props = scenery.InChunk(cx, cz);
                for (int i = 0; i < props.Count; i++)
                {
                    CityProp prop = props[i];
                    // Trees inside an authored scene plot are not emitted; the check turns studs
                    // into world units at 0.5 each.
                    if (CityProps.IsTree(prop.Kind) &&
                        _world.InAuthoredScenePlot(prop.StudX * 0.5f, prop.StudZ * 0.5f))
                        continue;
                    // Props farther than 10 studs outside this 32-stud chunk are skipped
                    // without being emitted.
                    if (prop.StudX < minX - 10 || prop.StudX >= minX + 32 + 10 ||
                        prop.StudZ < minZ - 10 || prop.StudZ >= minZ + 32 + 10)
                        continue;
                    // One scratch list is reused across props and cleared before each one.
                    scratch ??= new List<BrickPartPlacement>();
                    scratch.Clear();
                    // EmitProp reports the head's index among this prop's own parts, or -1.
                    int lamp = EmitProp(in prop, scratch);
                    for (int p = 0; p < scratch.Count; p++)
                    {
                        BrickPartPlacement part = scratch[p];
                        if (BrickPartWorld.ChunkOfStud(part.StudX) != chunkX ||
                            BrickPartWorld.ChunkOfStud(part.StudZ) != chunkZ)
                            continue;
                        // 4096 parts is the chunk's limit. Once it is reached, the rest of this
                        // prop's parts are dropped, and later props stop at their first part in
                        // the chunk.
                        if (result.Count >= 4096) break;
                        // The head's index in result becomes its ordinal, so BindSceneryLantern
                        // gets the same number the head's generated id will carry.
                        if (p == lamp)
                            BindSceneryLantern(in prop, in part, chunkX, chunkZ, result.Count);
                        result.Add(part);
                    }
                }
            }
        // A chunk that gained scenery records where its suffix starts; one that gained none loses
        // any start recorded earlier for it.
        if (result.Count > start)
        {
            _scenerySuffix[(chunkX, chunkZ)] = start;
            return;
        }
        _scenerySuffix.Remove((chunkX, chunkZ));
    }

    /// <summary>True for a generated landscape part: any generated part of an
    /// own city, else a part of the scenery suffix of its chunk.</summary>
    public bool IsLandscapePart(long id) =>
        id < 0 && (_ownCity is not null
            || BrickPartWorld.TryGeneratedAddress(id, out int cx, out int cz, out int ordinal)
            && _scenerySuffix.TryGetValue((cx, cz), out int start) && ordinal >= start);

    /// <summary>
    /// Same test as IsLandscapePart without the own-city shortcut: a negative id is scenery when
    /// its chunk has a recorded suffix start and its ordinal is at or past it. With start 120,
    /// ordinal 130 is scenery and ordinal 100 is not.
    /// </summary>
    public bool IsSceneryPart(long id) =>
        id < 0 && BrickPartWorld.TryGeneratedAddress(
            id, out int cx, out int cz, out int ordinal) &&
        _scenerySuffix.TryGetValue((cx, cz), out int start) &&
        ordinal >= start;

    /// <summary>Check that a prop's parts still fit in the chunks they land in.</summary>
    public bool CanAddProp(in CityProp prop, out string reason)
    {
        reason = "";
        var parts = new List<BrickPartPlacement>();
        // The prop is emitted into a throwaway list only to count its parts per chunk.
        EmitProp(in prop, parts);
        var perChunk = new Dictionary<(int, int), int>(CellComparer.Instance);
        foreach (var part in parts)
        {
            var key = (BrickPartWorld.ChunkOfStud(part.StudX),
                BrickPartWorld.ChunkOfStud(part.StudZ));
            perChunk[key] = perChunk.GetValueOrDefault(key) + 1;
        }
        // Each chunk the prop touches must pass: its generated parts plus the prop's parts there
        // may not exceed 4096, the same limit AppendCityScenery enforces. The reason stays empty
        // on success.
        foreach (var chunk in perChunk)
            if (_world.PartWorld!.GeneratedChunk(chunk.Key.Item1, chunk.Key.Item2).Count
                + chunk.Value > 4096)
            { reason = "Dit stukje land zit vol: hier passen geen onderdelen meer bij."; return false; }
        return true;
    }

    internal void InvalidateProp(in CityProp prop)
    {
        // Without a part world there is nothing to invalidate.
        if (_world.PartWorld is null) return;
        var parts = new List<BrickPartPlacement>();
        // The prop is emitted again only to learn which chunks its parts touch and where a lantern
        // head sits.
        int lampOrdinal = EmitProp(in prop, parts);
        var chunks = new HashSet<(int, int)>(CellComparer.Instance);
        foreach (var part in parts)
            chunks.Add((BrickPartWorld.ChunkOfStud(part.StudX), BrickPartWorld.ChunkOfStud(part.StudZ)));
        _world.PartWorld.InvalidateGeneratedChunks(chunks);
        // For a lantern, the 8-unit cube around the head is also invalidated for city lights and
        // touched, matching the reach CollectCityLights uses.
        if (lampOrdinal >= 0)
        {
            Vector3 lamp = parts[lampOrdinal].ModelOrigin;
            Vector3 radius = new(8f);
            _world.PartWorld.InvalidateCityLightArea(lamp - radius, lamp + radius);
            _world.TouchArea(lamp - radius, lamp + radius);
        }
    }

    /// <summary>Add/remove the city light of one placed scenery lantern.</summary>
    internal void SceneryLanternChanged(in CityProp prop, bool added)
    {
        // Only lantern props carry a light; other kinds return at once.
        if (prop.Kind != CityPropKind.Lantern) return;
        if (!added)
        {
            // Removal finds the lamp by prop id, drops its id mapping if it was stamped, takes it
            // out of its head's chunk list by reference, deletes that list once it is empty, and
            // lowers the count.
            if (!_sceneryLights.Remove(prop.Id, out var gone)) return;
            if (gone.Id != 0) _cityLightIds.Remove(gone.Id);
            var key = (BrickPartWorld.ChunkOfStud(gone.Head.StudX), BrickPartWorld.ChunkOfStud(gone.Head.StudZ));
            if (_cityLightChunks.TryGetValue(key, out var ls) && ls.Remove(gone) && ls.Count == 0) _cityLightChunks.Remove(key);
            CityLightCount--;
            return;
        }
        var parts = new List<BrickPartPlacement>();
        // Adding emits the prop only to find its head. The lamp is filed under the head's chunk
        // without an id, which BindSceneryLantern assigns when that chunk's scenery is appended.
        int idx = EmitProp(in prop, parts);
        if (idx < 0) return;   // defensive: a lantern prop always emits its bulb
        var light = new CityLantern { Head = parts[idx], Scenery = true };
        _sceneryLights[prop.Id] = light;
        var k = (BrickPartWorld.ChunkOfStud(light.Head.StudX), BrickPartWorld.ChunkOfStud(light.Head.StudZ));
        if (!_cityLightChunks.TryGetValue(k, out var fresh)) _cityLightChunks[k] = fresh = new List<CityLantern>();
        fresh.Add(light);
        CityLightCount++;
    }

    /// <summary>Rebuilds the scenery lantern lights from the current scenery,
    /// with ids deferred to the next generation of their chunks.</summary>
    internal void RestoreSceneryLanterns()
    {
        // The keys are copied because removal changes _sceneryLights during the loop. The prop
        // built here carries only the id and the Lantern kind, which is all the removal path
        // reads.
        foreach (int id in new List<int>(_sceneryLights.Keys))
            SceneryLanternChanged(new(id, CityPropKind.Lantern, 0, 0, 0, 0, 0), false);
        var scenery = _world.Scenery;
        if (scenery is null || scenery.Count <= 0) return;
        // Every current prop is offered again, and non-lantern props return at once inside
        // SceneryLanternChanged.
        foreach (var prop in scenery.All)
            SceneryLanternChanged(in prop, true);
    }

    internal void SceneryChunksInvalidated(IReadOnlyCollection<(int X, int Z)> chunks)
    {
        // Nothing is done without scenery lanterns. Otherwise scenery lamps filed under the
        // invalidated chunks lose their ids and leave _cityLightIds until their chunk's scenery is
        // appended again and BindSceneryLantern restamps them; other lamps keep their ids.
        if (_sceneryLights.Count == 0) return;
        foreach (var key in chunks)
            if (_cityLightChunks.TryGetValue(key, out var lights))
                foreach (var light in lights)
                    if (light.Scenery && light.Id != 0)
                    {
                        _cityLightIds.Remove(light.Id);
                        light.Id = 0;
                    }
    }

    private void BindSceneryLantern(
        in CityProp prop, in BrickPartPlacement head, int chunkX,
        int chunkZ, int ordinal)
    {
        // This runs from AppendCityScenery with the index the head will take in the chunk; props
        // whose lamp was never added are ignored.
        if (!_sceneryLights.TryGetValue(prop.Id, out var light)) return;
        // The previous id is unmapped first, so an id from an earlier generation cannot still
        // point at this lamp after the head moves.
        if (light.Id != 0) _cityLightIds.Remove(light.Id);
        light.Head = head;
        light.Ordinal = ordinal;
        light.Id = BrickPartWorld.GeneratedId(chunkX, chunkZ, ordinal);
        // Resetting Drop makes CollectLampGlows measure the drop again for the new head.
        light.Drop = -1;
        _cityLightIds[light.Id] = light;
    }

    /// <summary>Plate a prop stands on: its saved plate when it has one, else
    /// the surface under it plus the highest road lift at the four corners
    /// of its cell.</summary>
    private int PropPlate(in CityProp prop)
    {
        // A saved plate of zero or more wins; a negative plate means the plate is derived.
        if (prop.PlateY >= 0) return prop.PlateY;
        // A stud shifted right by one is its block, so stud 10 is block 5, and a surface block of
        // 3 gives base plate 20.
        int basePlate = (SurfaceBlock(prop.StudX >> 1, prop.StudZ >> 1) + 1)
            * 5;
        var roads = _world.Roads;
        // Without roads there is no lift to probe.
        if (roads is null || roads.IsEmpty) return basePlate;
        // The lift is sampled at four points a quarter block around the stud's world position:
        // stud 10 is at 5.0 and is sampled at 4.75 and 5.25. The highest lift is added to the base
        // plate.
        float fx = prop.StudX * 0.5f, fz = prop.StudZ * 0.5f;
        int lift = Math.Max(Math.Max(roads.Lift(fx - 0.25f, fz - 0.25f),
            roads.Lift(fx + 0.25f, fz - 0.25f)),
            Math.Max(roads.Lift(fx - 0.25f, fz + 0.25f),
            roads.Lift(fx + 0.25f, fz + 0.25f)));
        return basePlate + lift;
    }

    /// <summary>The parts one city prop is built from, added to
    /// <paramref name="parts"/> without being placed.
    /// Returns the index of a lantern's lit head among them, else -1.</summary>
    public int EmitProp(in CityProp prop, List<BrickPartPlacement> parts)
    {
        // Every kind starts from the plate PropPlate gives; trees turn it into a height at 0.2 per
        // plate.
        var np = new BrickPartsTerrainSource.PropStamp();
        np.parts = parts;
        np.plate = PropPlate(in prop);
        switch (prop.Kind)
        {
            case CityPropKind.TreeRound or CityPropKind.TreeBirch or CityPropKind.TreeBlossom
                or CityPropKind.TreeAutumn or CityPropKind.TreePoplar or CityPropKind.TreeFir
                or CityPropKind.TreePalm or CityPropKind.TreeFruit or CityPropKind.TreeWillow
                or CityPropKind.Bush:
            {
                // Each tree kind maps to its own TreeKind, and TreeRound and any unmatched kind
                // grow a round tree.
                var kind = prop.Kind switch
                {
                    CityPropKind.TreeBirch => BrickPartsTerrainSource.TreeKind.Birch,
                    CityPropKind.TreeBlossom => BrickPartsTerrainSource.TreeKind.Blossom,
                    CityPropKind.TreeAutumn => BrickPartsTerrainSource.TreeKind.Autumn,
                    CityPropKind.TreePoplar => BrickPartsTerrainSource.TreeKind.Poplar,
                    CityPropKind.TreeFir => BrickPartsTerrainSource.TreeKind.Fir,
                    CityPropKind.TreePalm => BrickPartsTerrainSource.TreeKind.Palm,
                    CityPropKind.TreeFruit => BrickPartsTerrainSource.TreeKind.Fruit,
                    CityPropKind.TreeWillow => BrickPartsTerrainSource.TreeKind.Willow,
                    CityPropKind.Bush => BrickPartsTerrainSource.TreeKind.Bush,
                    _ => BrickPartsTerrainSource.TreeKind.Round,
                };
                // A tree on a snow cell of the own city gets its snow
                // dressing; without a city there is no snow.
                int snowDress = _ownCity is null ? 0 :
                    (_ownCity!.Cell(prop.StudX >> 1, prop.StudZ >> 1)
                        .Ground == global::ValteTor.Core.CityGround.Snow ? 2 : 0);
                // The tree's shape is seeded from a hash of its stud position, so a tree at the
                // same stud grows the same each time. Trees never carry a lamp and return -1.
                GrowTree(new TreeEmit(np.EmitTreePart),
                    new TreeSpec(kind, Hash(prop.StudX, prop.StudZ),
                        prop.Variant, false, snowDress, -1),
                    prop.StudX * 0.5, np.plate * 0.2, prop.StudZ * 0.5);
                return -1;
            }
        }

        // Other kinds are placed by PropStamp relative to the prop's stud, with the turn masked to
        // 0-3 (5 becomes 1) and the variant picking colours or extra parts.
        np.sx = prop.StudX;
        np.sz = prop.StudZ;
        np.turn = prop.Turn & 3;
        np.v = prop.Variant;
        int lampOrdinal = -1;
        switch (prop.Kind)
        {
            case CityPropKind.FlowerRed: np.AddFlower(parts, Apple); break;
            case CityPropKind.FlowerYellow: np.AddFlower(parts, 24); break;
            case CityPropKind.FlowerWhite: np.AddFlower(parts, 1); break;
            case CityPropKind.FlowerBlue: np.AddFlower(parts, 23); break;
            case CityPropKind.Grass:
                if (np.v == 2) {
                    np.Place(parts, "2417", 37, -2, 0, -3, 0, false);
                } else np.Place(parts, "2423", np.v == 0 ? 28 : 141, -1, 0, -2, 0, false);
                break;
            case CityPropKind.Fern:
                np.Place(parts, "3062b", 28, 0, 0, 0, 0, false);
                np.Place(parts, "2417", np.v == 0 ? 28 : np.v == 1 ? 141 : 37, -2, 3, -2, 0, false);
                np.Place(parts, "2423", np.v == 1 ? 28 : 141, -1, 1, -2, 1, false);
                break;
            case CityPropKind.RockSmall:
            {
                int rock = np.v == 0 ? 194 : np.v == 1 ? 199 : 5; // + dark bluish grey + tan
                np.Place(parts, "3003", rock, 0, 0, 0, 0, true);
                np.Place(parts, "3022", rock, 0, 3, 0, 0, true);
                np.Place(parts, "3004", rock, 2, 0, 0, 1, true);
                if (np.v != 2)
                    np.Place(parts, "6141", 28, 0, 4, 0, 0, false);
                break;
            }
            case CityPropKind.RockLarge:
            {
                int middle = np.v == 1 ? 199 : 194;
                np.Place(parts, "30145", 194, 0, 0, 0, 0, true);
                np.Place(parts, "3942c", middle, 0, 9, 0, 0, true);
                np.Place(parts, "3003", middle, 2, 0, 0, 0, true);
                np.Place(parts, "3003", middle, -2, 0, 1, 0, true);
                np.Place(parts, "3003", middle, 0, 0, 2, 0, true);
                np.Place(parts, "3003", middle, 1, 0, -2, 0, true);
                np.Place(parts, "3003", middle, 2, 3, 0, 0, true);
                np.Place(parts, "3003", middle, -2, 3, 1, 0, true);
                if (np.v == 2) { np.Place(parts, "3003", middle, 3, 0, 2, 0, true); np.Place(parts, "3022", middle, 3, 3, 2, 0, true); }
                break;
            }
            case CityPropKind.FenceWood:
                np.AddFence(parts, Bark);
                break;
            case CityPropKind.FenceWhite:
                np.AddFence(parts, 1);
                break;
            case CityPropKind.Hedge:
            {
                int leaf = np.v == 1 ? 141 : 28;
                int rows = np.v == 2 ? 3 : 2;
                for (int tier = 0; tier < rows; tier++)
                {
                    np.Place(parts, "3003", leaf, 0, tier * 3, 0, 0, true);
                    np.Place(parts, "3003", leaf, 2, tier * 3, 0, 0, true);
                }
                np.Place(parts, "3022", 37, 0, rows * 3, 0, 0, true); // leaf cap
                np.Place(parts, "3022", np.v == 1 ? 28 : 37, 2, rows * 3, 0, 0, true);
                break;
            }
            case CityPropKind.Lantern:
            {
                // The lantern follows the CompactCityLamp stack, counted in 0.2 steps from the
                // base: 0.6 becomes 3, the plate at 4.2 becomes 16 and the head at 4.4 becomes 17.
                int post = np.v == 1 ? 194 : np.v == 2 ? 1 : 26;
                np.Place(parts, "3003", post, 0, 0, 0, 0, true);
                np.Place(parts, "4032a", 194, 0, 3, 0, 0, true);
                for (int lever = 0; lever < 4; lever++)
                    np.Place(parts, "3062b", post, 0, 4 + lever * 3, 0, 0, true);
                np.Place(parts, "3022", post, 0, 16, 0, 0, true);
                // lampOrdinal takes the count before the head is placed, which is the head's index
                // in parts while each Place call adds one part.
                lampOrdinal = parts.Count;
                np.Place(parts, "3005", 24, 0, 17, 0, 0, true);
                np.Place(parts, "3068b", post, 0, 20, 0, 0, true);
                np.Place(parts, "6141", 1, 0, 21, 0, 0, true);
                break;
            }
            case CityPropKind.Bench:
            {
                // The seat colour follows the variant; the bench stands on parts at offsets 0 and
                // 6, with four pairs of seat parts at offsets 0, 2, 4 and 6.
                int seat = np.v == 1 ? 1 : np.v == 2 ? 194 : Bark;
                np.Place(parts, "3003", 26, 0, 0, 0, 0, true);
                np.Place(parts, "3003", 26, 6, 0, 0, 0, true);
                for (int plank = 0; plank < 4; plank++)
                {
                    np.Place(parts, "3022", seat, plank * 2, 3, 0, 0, true);
                    np.Place(parts, "3003", seat, plank * 2, 4, 2, 0, true);
                }
                break;
            }
        }
        // Kinds with no case add nothing, and every kind except Lantern returns -1.
        return lampOrdinal;
    }
}
