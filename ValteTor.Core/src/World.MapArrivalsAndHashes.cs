/*
 * Holds World members that restore space-region layouts from a versioned text profile and rebuild
 * every loaded chunk whose region or surface chart changes. Further members remove block edits
 * that still hold an expected type, and support world-map travel with a table of named arrival
 * points, a ring search for a free standing spot, and the footprint, water, support and clearance
 * checks behind that search. It also has FNV-style hash steps and small helpers for lane normals,
 * resident vehicle search, binary ride reading and lane clamping, which pass state through the
 * small structs at the end. Both chunk-rebuild paths raise a counter that suppresses circuit
 * identity events and lower it again in a finally block.
 */
using System.IO;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Accepts an empty string (no regions, no charts), "v1|regions" or "v2|regions|charts". All
    /// validation happens before any field is changed, so a false return leaves the world as it
    /// was. Text equal to the current profile returns true without doing any work.
    /// </summary>
    public bool TryRestoreSpaceRegions(string text)
    {
        if (text == null || text.Length > 256)
        {
            return false;
        }

        if (string.Equals(text, _spaceRegionProfile, StringComparison.Ordinal))
        {
            return true;
        }

        var restored = new List<SpaceRegion>(2);
        var charts = new List<PlanetarySurfaceChart>(2);
        if (text.Length > 0)
        {
            string regions;
            // The v2 form must split into exactly three groups, so any extra '|' fails. The chart
            // group is parsed before the regions are read.
            if (text.StartsWith("v2|", StringComparison.Ordinal))
            {
                var groups = text.Split('|');
                if (groups.Length != 3 || !TryParseSurfaceCharts(groups[2], charts))
                {
                    return false;
                }

                regions = groups[1];
            }
            else if (text.StartsWith("v1|", StringComparison.Ordinal))
            {
                regions = text[3..];
            }
            else
            {
                return false;
            }

            if (regions.Length > 0)
            {
                // Each entry is "body,x,z" and there may be at most two entries. For example,
                // "v1|3,1024,2048" gives one region if body 3 is a destination.
                var entries = regions.Split(';');
                if (entries.Length > 2)
                {
                    return false;
                }
                foreach (var entry in entries)
                {
                    var fields = entry.Split(',');
                    // NumberStyles.None allows digits only, so signs, spaces and negative values
                    // fail to parse. Both origins must be multiples of Chunk.SX and lie within
                    // 1024..15360 inclusive.
                    if (fields.Length != 3 ||
                        !ParseSpaceInt(fields[0], out var rawBody) ||
                        !ParseSpaceInt(fields[1], out var originX) ||
                        !ParseSpaceInt(fields[2], out var originZ) ||
                        !SpaceWorlds.IsDestination((SpaceBody)rawBody) ||
                        originX % Chunk.SX != 0 || originZ % Chunk.SX != 0 ||
                        originX < 1024 ||
                        originX > 15360 ||
                        originZ < 1024 ||
                        originZ > 15360)
                    {
                        return false;
                    }
                    var candidate = new SpaceRegion((SpaceBody)rawBody, originX, originZ);
                    // Rejects a second region for the same body and any region that overlaps one
                    // already accepted.
                    foreach (var previous in restored)
                    {
                        if (previous.Body == candidate.Body || previous.Overlaps(candidate))
                        {
                            return false;
                        }
                    }
                    restored.Add(candidate);
                }
            }
        }

        // Sorting by body makes the order of the input irrelevant, both for the SequenceEqual
        // check on charts and for the stored layout.
        restored.Sort((a, b) => a.Body.CompareTo(b.Body));
        charts.Sort((a, b) => a.Body.CompareTo(b.Body));
        if (!ValidSurfaceChartLayout(charts, restored))
        {
            return false;
        }

        // A loaded chunk counts as affected when the region or chart containing its origin differs
        // between the old and new layouts. A default region or a null chart stands for "none", so
        // a chunk that moves into or out of any region is affected too.
        var affectedChunks = new List<long>();
        foreach (var pair in _chunks)
        {
            SpaceRegion currentRegion = default;
            foreach (var candidate in _spaceRegions)
            {
                if (candidate.Contains(pair.Value.OriginX, pair.Value.OriginZ))
                {
                    currentRegion = candidate;
                    break;
                }
            }
            SpaceRegion restoredRegion = default;
            foreach (var candidate in restored)
            {
                if (candidate.Contains(pair.Value.OriginX, pair.Value.OriginZ))
                {
                    restoredRegion = candidate;
                    break;
                }
            }
            var currentChart = _surfaceCharts.FirstOrDefault(chart => chart.Contains(
                pair.Value.OriginX, pair.Value.OriginZ));
            var restoredChart = charts.FirstOrDefault(chart => chart.Contains(
                pair.Value.OriginX, pair.Value.OriginZ));
            if (currentRegion != restoredRegion || currentChart != restoredChart)
            {
                affectedChunks.Add(pair.Key);
            }
        }

        _spaceRegions.Clear();
        _spaceRegions.AddRange(restored);
        // The chart revision and the invalidation of generated part content happen only when the
        // sorted chart list actually differs, not when only the regions change.
        var surfacePublicationChanged = !_surfaceCharts.SequenceEqual(charts);
        _surfaceCharts.Clear();
        _surfaceCharts.AddRange(charts);
        IndexSurfaceCharts();
        if (surfacePublicationChanged)
        {
            SurfaceChartRevision++;
            PartWorld?.InvalidateGenerated();
        }
        // The profile is re-serialized from the installed state rather than copied from the input
        // text.
        _spaceRegionProfile = SerializeSpaceRegions();
        if (affectedChunks.Count > 0)
        {
            // Circuit cells in affected chunks are dropped before regeneration, so
            // RegisterGeneratedCircuitCells refills them from the new generation instead of
            // keeping entries from the old layout. A cell's chunk comes from x>>4 and z>>4; for
            // example, x=37 lies in chunk 2.
            var affected = new HashSet<long>(affectedChunks);
            var naturalToRemove = new List<long>();
            foreach (var pair in _naturalCircuitCells)
            {
                if (affected.Contains(Key(pair.Value.X >> 4, pair.Value.Z >> 4)))
                {
                    naturalToRemove.Add(pair.Key);
                }
            }
            foreach (var key in naturalToRemove)
            {
                _naturalCircuitCells.Remove(key);
            }
            var displayToRemove = new List<long>();
            foreach (var pair in _knownCircuitCells)
            {
                if (affected.Contains(Key(pair.Value.X >> 4, pair.Value.Z >> 4)))
                {
                    displayToRemove.Add(pair.Key);
                }
            }
            foreach (var key in displayToRemove)
            {
                _knownCircuitCells.Remove(key);
            }

            // The counter is paired with the decrement in finally, so an exception during
            // regeneration still restores event delivery.
            _suppressCircuitIdentityEvents++;
            try
            {
                foreach (var key in affectedChunks)
                {
                    var old = _chunks[key];
                    // Each chunk is rebuilt from scratch, regenerated, and then has the player
                    // edits reapplied. The mesh version ends strictly above the old one: if the
                    // old version is 4 and the new chunk reports 0, the result is 5.
                    var regenerated = new Chunk(old.CX, old.CZ, Height);
                    _chunks[key] = regenerated;
                    _gen?.GenerateChunk(regenerated);
                    RegisterGeneratedCircuitCells(regenerated);
                    ReapplyEdits(regenerated, key);
                    regenerated.MeshVersion = Math.Max(regenerated.MeshVersion, old.MeshVersion + 1);
                }
                // Raised once for the whole batch, not once per chunk.
                CircuitRevision++;
            }
            finally
            {
                _suppressCircuitIdentityEvents--;
            }
        }
        return true;
    }

    /// <summary>
    /// Digits only, in the invariant culture. Values that are empty, signed or overflow int return
    /// false.
    /// </summary>
    private static bool ParseSpaceInt(string value, out int number) =>
        int.TryParse(value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Rejects a pilot without a car and any non-finite position or yaw. Forward is (sin yaw, cos
    /// yaw), so yaw 0 faces +Z and yaw π/2 faces +X. Speed is zeroed so the placed car starts at
    /// rest.
    /// </summary>
    public bool DebugPlaceDrivenVehicle(int pilot, Vector3 bottom, float yaw)
    {
        var car = PilotCar(pilot);
        if (car == null || !float.IsFinite(bottom.X) || !float.IsFinite(bottom.Y) ||
            !float.IsFinite(bottom.Z) || !float.IsFinite(yaw))
        {
            return false;
        }
        car.Centre = new Vector2(bottom.X, bottom.Z);
        car.Y = bottom.Y;
        car.Forward = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        car.Speed = 0f;
        PublishCars();
        RealTownTrafficRevision++;
        return true;
    }

    // Removes only edits that still hold the expected block and restores the generated
    // cell underneath, leaving unrelated edits intact.
    internal int RemoveMatchingWorldAttractionOverrides(
        IEnumerable<(int X, int Y, int Z, BlockType Type)> expected)
    {
        // Out-of-bounds positions are skipped. Block (37, y, -5) maps to chunk (2, -1), because
        // the right shift is arithmetic, and to local (5, y, 11), because -5 & 15 = 11.
        var removed = 0;
        var changed = new HashSet<long>();
        _suppressCircuitIdentityEvents++;
        try
        {
            foreach (var value in expected)
            {
                if (!InBounds(value.X, value.Y, value.Z))
                {
                    continue;
                }
                var key = Key(value.X >> 4, value.Z >> 4);
                var local = LocalIdx(value.X & 15, value.Y, value.Z & 15);
                if (_edits.TryGetValue(key, out var editsPerChunk) &&
                    editsPerChunk.TryGetValue(local, out var stored) &&
                    stored == (byte)value.Type)
                {
                    editsPerChunk.Remove(local);
                    // The per-chunk dictionary is dropped when it empties, so a chunk with no
                    // edits has no entry left in _edits.
                    if (editsPerChunk.Count == 0)
                    {
                        _edits.Remove(key);
                    }
                    removed++;
                    changed.Add(key);
                    // The restored block is the generated baseline if one is recorded, otherwise a
                    // natural circuit cell at that spot, and otherwise air.
                    var restored = BlockType.Air;
                    if (_generatedBaseline.TryGetValue(key, out var generatedPerChunk) &&
                        generatedPerChunk.TryGetValue(local, out var generatedType))
                    {
                        restored = (BlockType)generatedType;
                    }
                    else if (_naturalCircuitCells.TryGetValue(CircuitKey(
                        value.X, value.Y, value.Z), out var naturalCell))
                    {
                        restored = naturalCell.Block;
                    }
                    RecordCircuitCell(value.X, value.Y, value.Z, restored);
                }
            }

            // With no match, nothing is rebuilt and EditRevision stays unchanged.
            if (removed == 0)
            {
                return 0;
            }

            EditRevision++;

            foreach (var key in changed)
            {
                // Chunks that are not loaded only lose their edits here. The key is split back
                // into cx from its high 32 bits and cz from its low 32 bits.
                if (_chunks.TryGetValue(key, out var oldChunk))
                {
                    var cx = (int)(key >> 32);
                    var cz = (int)(uint)key;
                    var fresh = new Chunk(cx, cz, Height);
                    _chunks[key] = fresh;
                    _gen?.GenerateChunk(fresh);
                    RegisterGeneratedCircuitCells(fresh);
                    ReapplyEdits(fresh, key);
                    fresh.Dirty = true;
                    // Uses the larger of the fresh and old versions plus one, so the version
                    // always rises. The four chunks that share an edge are touched as well;
                    // diagonal neighbours are not.
                    fresh.MeshVersion = Math.Max(fresh.MeshVersion, oldChunk.MeshVersion) + 1;
                    Touch(cx - 1, cz);
                    Touch(cx + 1, cz);
                    Touch(cx, cz - 1);
                    Touch(cx, cz + 1);
                }
            }
            return removed;
        }
        finally
        {
            _suppressCircuitIdentityEvents--;
        }
    }

    /// <summary>
    /// The base table comes first and the extra rows are appended in a fixed order. Array.FindIndex
    /// in the arrival lookup returns the first row whose id matches, so order decides which row
    /// wins if ids repeat.
    /// </summary>
    private static ValueTuple<string, float, float, SpaceBody>[] BuildWorldMapArrivals()
    {
        var rows = new List<ValueTuple<string, float, float, SpaceBody>>(
            PublishedV7WorldMapArrivals());
        AddDisneyHistoryArrivals(rows);
        AddHarryPotterExpansionArrivals(rows);
        AddToyStoryArrivals(rows);
        AddJungleArrivals(rows);
        return rows.ToArray();
    }

    /// <summary>
    /// Each of these helpers appends one Earth row of (id, X, Z, body) to the list it is given.
    /// </summary>
    private static void AddDisneyHistoryArrivals(
        List<ValueTuple<string, float, float, SpaceBody>> rows)
    {
        rows.Add(("disney-history-trial", 2260f, -224f, SpaceBody.Earth));
    }
    private static void AddHarryPotterExpansionArrivals(
        List<ValueTuple<string, float, float, SpaceBody>> rows)
    {
        rows.Add(("harrypotter-expansion", 1342f, 400f, SpaceBody.Earth));
    }
    private static void AddToyStoryArrivals(
        List<ValueTuple<string, float, float, SpaceBody>> rows)
    {
        rows.Add(("toystory", 2020f, 222f, SpaceBody.Earth));
    }
    private static void AddJungleArrivals(
        List<ValueTuple<string, float, float, SpaceBody>> rows)
    {
        rows.Add(("jungle", 1234f, 135f, SpaceBody.Earth));
    }

    /// <summary>
    /// X and Z are offsets in plan space. For Earth rows they are added to the plan origin plus the
    /// map shift; for the single Moon row, "maanbasis", they are added to a fixed base point.
    /// </summary>
    private static ValueTuple<string, float, float, SpaceBody>[] PublishedV7WorldMapArrivals() =>
    [
        ("centrum", 58.5f, -5.5f, SpaceBody.Earth),
        ("heartlake-park", 244.0f, 6.0f, SpaceBody.Earth),
        ("pretpark", 152.0f, -52.0f, SpaceBody.Earth),
        ("luchthaven", -14.0f, -110.0f, SpaceBody.Earth),
        ("stadsstrand", 134.0f, 82.0f, SpaceBody.Earth),
        ("haven", 112.0f, 196.0f, SpaceBody.Earth),
        ("speelstad", -460.0f, 0.0f, SpaceBody.Earth),
        ("wildwest", -980.0f, 20.0f, SpaceBody.Earth),
        ("grandcanyon", -1330.0f, 250.0f, SpaceBody.Earth),
        ("avonturenkloof", -1408.0f, -11.5f, SpaceBody.Earth),
        ("route66", -1040.0f, 64.0f, SpaceBody.Earth),
        ("wetenschapspark", -136.0f, 325.0f, SpaceBody.Earth),
        ("vulkaan", -636.0f, -480.0f, SpaceBody.Earth),
        ("ridderburcht", 69.0f, 450.0f, SpaceBody.Earth),
        ("heartlake", 250.0f, 310.0f, SpaceBody.Earth),
        ("zakenwijk", 429.0f, 270.0f, SpaceBody.Earth),
        ("ninjago", 268.5f, 481.0f, SpaceBody.Earth),
        ("villapark", 382.0f, 860.0f, SpaceBody.Earth),
        ("sportpark", 640.0f, 490.0f, SpaceBody.Earth),
        ("museumkwartier", 585.0f, 670.0f, SpaceBody.Earth),
        ("zakenwijk-hoog", 640.0f, 810.0f, SpaceBody.Earth),
        ("strandresort", 700.0f, 247.0f, SpaceBody.Earth),
        ("cultuurkwartier", 350.0f, 6.0f, SpaceBody.Earth),
        ("voertuigen", 560.0f, -392.0f, SpaceBody.Earth),
        ("meer", 856.0f, 62.0f, SpaceBody.Earth),
        ("havendorp", 832.0f, -21.6f, SpaceBody.Earth),
        ("toverbos", 1058.0f, 80.0f, SpaceBody.Earth),
        ("toverwereld", 1046.0f, 284.0f, SpaceBody.Earth),
        ("sprookjesland", 1000.0f, -224.0f, SpaceBody.Earth),
        ("bergdorp", 170.0f, -350.0f, SpaceBody.Earth),
        ("winterdorp", 560.0f, -490.0f, SpaceBody.Earth),
        ("maanbasis", -8.0f, -2.5f, SpaceBody.Moon),
        ("shoppingcenter", 922.0f, 900.0f, SpaceBody.Earth),
        ("disneysets", 1626.0f, -224.0f, SpaceBody.Earth),
    ];

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this requires PartWorld together with either
    /// layout version 9 or later, or a custom landscape that has area frames.
    /// </summary>
    public bool WorldMapTravelAllowed =>
        PartWorld != null && (PartsLayoutVersion >= 9 ||
                              CustomLandscape && HasAreaFrames);

    /// <summary>
    /// A custom landscape returns the area frame's shift if one covers the point, otherwise null,
    /// which blocks travel. The default landscape always returns (0, 0).
    /// </summary>
    public (int ShiftX, int ShiftZ)? MapShift(float planX, float planZ)
    {
        if (CustomLandscape && TryAreaFrame(planX, planZ, out var frame))
        {
            return (frame.ShiftX, frame.ShiftZ);
        }
        return CustomLandscape ? null : (0, 0);
    }

    /// <summary>
    /// Failures before the loading check keep the default "not on this map" reason, while the
    /// loading, Moon and no-free-spot failures set their own messages. On success the reason is
    /// empty and feet is the standing point.
    /// </summary>
    public bool TryFindWorldMapAreaArrival(string areaId, float halfWidth, float bodyHeight,
        out Vector3 feet, out SpaceBody body, out string reason)
    {
        feet = default;
        body = SpaceBody.Earth;
        reason = "Dit gebied staat niet op deze wereldkaart.";
        if (string.IsNullOrEmpty(areaId) || areaId.Length > 64)
        {
            return false;
        }

        var index = Array.FindIndex(WorldMapArrivals, arrival => arrival.Id == areaId);
        if (index < 0)
        {
            return false;
        }
        // Size limits: halfWidth must be within 0.1..0.75 and bodyHeight within 0.5..3. NaN and
        // infinity fail here as well.
        if (!float.IsFinite(halfWidth) || !float.IsFinite(bodyHeight) ||
            halfWidth < 0.1f || halfWidth > 0.75f ||
            bodyHeight < 0.5f ||
            bodyHeight > 3f)
        {
            return false;
        }
        if (Edition != WorldEdition.Parts || !WorldMapTravelAllowed || PartsTerrainSource == null)
        {
            return false;
        }
        if (RealTownModelBoxes == null)
        {
            reason = "De gebouwen laden nog. Probeer de reis zo opnieuw.";
            return false;
        }

        var arrival = WorldMapArrivals[index];
        body = arrival.Body;
        var shift = MapShift(arrival.X, arrival.Z);
        // A custom landscape allows only Earth arrivals.
        if (!shift.HasValue || CustomLandscape && body != SpaceBody.Earth)
        {
            return false;
        }
        if (body == SpaceBody.Moon && !MoonBaseChart.HasValue)
        {
            reason = "Maanbasis Beta is hier niet beschikbaar.";
            return false;
        }
        // Search outward in square rings of up to eight blocks around the arrival point.
        float targetX = (body == SpaceBody.Moon ? 16128 :
            BrickRealTownPlan.OriginX + shift.Value.ShiftX) + arrival.X;
        float targetZ = (body == SpaceBody.Moon ? 16128 :
            BrickRealTownPlan.OriginZ + shift.Value.ShiftZ) + arrival.Z;
        // Ring 0 is the target cell itself, and ring r visits only the cells whose Chebyshev
        // distance is exactly r (8 cells for ring 1, 16 for ring 2). That makes at most 17×17 =
        // 289 candidates, tried nearest rings first.
        for (var ring = 0; ring <= 8; ring++)
        {
            for (var dx = -ring; dx <= ring; dx++)
            {
                for (var dz = -ring; dz <= ring; dz++)
                {
                    if (ring > 0 && Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                    {
                        continue;
                    }
                    if (TryWorldMapStandingSpot(targetX + dx, targetZ + dz, body, halfWidth,
                        bodyHeight, out feet))
                    {
                        reason = "";
                        return true;
                    }
                }
            }
        }
        feet = default;
        reason = "Bij deze ingang is nu geen veilige vrije plek. Maak ruimte en probeer opnieuw.";
        return false;
    }

    /// <summary>
    /// Unlike the arrival search, this starts at ring 1, so the exact starting cell is never tried.
    /// Candidates snap to cell centres: x=12.7 with dx=0 becomes 12.5.
    /// </summary>
    internal bool TryFindStandingSpotNear(float x, float z, SpaceBody body,
        float halfWidth, float height, int reach, out Vector3 feet)
    {
        feet = default;
        if (PartWorld == null || PartsTerrainSource == null)
        {
            return false;
        }
        for (var ring = 1; ring <= reach; ring++)
        {
            for (var dx = -ring; dx <= ring; dx++)
            {
                for (var dz = -ring; dz <= ring; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == ring &&
                        TryWorldMapStandingSpot(MathF.Floor(x) + dx + 0.5f, MathF.Floor(z) + dz + 0.5f,
                            body, halfWidth, height, out feet))
                    {
                        return true;
                    }
                }
            }
        }
        feet = default;
        return false;
    }

    private bool TryWorldMapStandingSpot(float x, float z, SpaceBody body,
        float halfWidth, float height, out Vector3 feet) =>
        TryStandingSpotOnFloor(x, z, body, halfWidth, height, null, out feet);

    /// <summary>
    /// Passing floorTop replaces the terrain ground height as the reference for the support search.
    /// </summary>
    private bool TryStandingSpotOnFloor(float x, float z, SpaceBody body, float halfWidth,
        float height, float? floorTop, out Vector3 feet)
    {
        feet = default;
        // The footprint's low edge may touch 0, but its high edge must stay strictly below the
        // world size. The point must also lie on the requested body.
        if (x - halfWidth < 0f || z - halfWidth < 0f ||
            x + halfWidth >= SizeX || z + halfWidth >= SizeZ ||
            SpaceBodyAt(x, z) != body)
        {
            return false;
        }
        if (WorldMapWaterAt(x, z))
        {
            return false;
        }
        var ground = floorTop ?? PartsTerrainSource.GroundTop((int)MathF.Floor(x), (int)MathF.Floor(z));
        // Support is searched in a band from 0.45 above to 0.3 below the ground. A missing or
        // negative support fails, and so does a body top that would reach 600.
        var support = PartSupportHeight(new Vector2(x - halfWidth, z - halfWidth),
            new Vector2(x + halfWidth, z + halfWidth), ground + 0.45f, ground - 0.3f);
        if (support is not { } supported || supported < 0 || supported + height >= 600)
        {
            return false;
        }
        // The box starts 0.01 above the support so the floor being stood on does not count as an
        // overlap.
        var min = new Vector3(x - halfWidth, supported + 0.01f, z - halfWidth);
        var max = new Vector3(x + halfWidth, supported + height, z + halfWidth);
        if (OverlapsPartGeometry(min, max))
        {
            return false;
        }
        // A non-collidable part with this id and colour inside the box also rejects the spot.
        foreach (var p in PartWorld.QueryParts(min, max))
        {
            if (!p.Collidable && p.PartId == "3022" && p.Colour == 23)
            {
                return false;
            }
        }
        // Each corner just outside the footprint must be dry and supported at nearly the same height.
        var probeOffset = halfWidth + 0.2f;
        foreach (var sx in new[] { -1f, 1f })
        {
            foreach (var sz in new[] { -1f, 1f })
            {
                var probe = new Vector2(x + sx * probeOffset, z + sz * probeOffset);
                if (WorldMapWaterAt(probe.X, probe.Y))
                {
                    return false;
                }
                var feature = PartSupportHeight(probe - new Vector2(0.025f), probe + new Vector2(0.025f),
                    supported + 0.03f, supported - 0.16f);
                if (feature is not { } ramp || MathF.Abs(ramp - supported) > 0.13f)
                {
                    return false;
                }
            }
        }
        feet = new Vector3(x, supported, z);
        return true;
    }

    /// <summary>
    /// Checks the cell itself and also the cell with both coordinates cleared to even. For x=5.7
    /// that means columns 5 and 4; for x=-3.2, floor gives -4 and the even cell is also -4.
    /// </summary>
    private bool WorldMapWaterAt(float x, float z)
    {
        var minX = (int)MathF.Floor(x);
        var minZ = (int)MathF.Floor(z);
        return PartsTerrainSource.HasWater(minX, minZ) ||
            PartsTerrainSource.HasWater(minX & ~1, minZ & ~1);
    }
    public WorldEdition Edition { get; }
    public int PartsLayoutVersion { get; }
    /// <summary>
    /// One step mixes a byte by XOR and then multiplies by the 64-bit FNV prime, with wrapping
    /// ulong arithmetic.
    /// </summary>
    internal static void Hash(ref ulong value, byte part)
    {
        value = (value ^ part) * 1099511628211UL;
    }
    /// <summary>
    /// Hashes the four bytes from low to high, so 0x01020304 feeds 04, 03, 02, 01. A value of -1
    /// feeds four 0xFF bytes.
    /// </summary>
    internal static void Hash(ref ulong value, int part)
    {
        var bits = unchecked((uint)part);
        for (var shift = 0; shift < 32; shift += 8)
        {
            Hash(ref value, unchecked((byte)(bits >> shift)));
        }
    }
    /// <summary>
    /// Same scheme over all eight bytes, low byte first.
    /// </summary>
    internal static void Hash(ref ulong value, long part)
    {
        var bits = unchecked((ulong)part);
        for (var shift = 0; shift < 64; shift += 8)
        {
            Hash(ref value, unchecked((byte)(bits >> shift)));
        }
    }
    /// <summary>
    /// For a looped line, the tangent is a central difference that wraps at both ends. For an open
    /// line, the index is clamped, so the end points use one-sided differences. The normal rotates
    /// the tangent a quarter turn, so (1,0) gives (0,1), and UnitY stands in when the tangent is
    /// near zero length.
    /// </summary>
    private static Vector2 SideNormal(IReadOnlyList<Vector2> line, int i, ref LifeLaneLine authority,
        ref LaneSamples body)
    {
        var tangent = authority.line.Item2 ? line[(i + 1) % body.count] - line[(i + body.count - 1) % body.count]
            : line[Math.Min(i + 1, body.count - 1)] - line[Math.Max(i - 1, 0)];
        return tangent.LengthSquared() > 1.0e-8f ? Vector2.Normalize(new(-tangent.Y, tangent.X))
            : Vector2.UnitY;
    }
    /// <summary>
    /// Records the pair of sample indices and the unit left normal of the smoothed segment between
    /// them, with UnitY for a degenerate segment.
    /// </summary>
    private static void AddSideSegment(int a, int b, ref LaneSamples body, ref LaneSideSegments rail)
    {
        var segment = body.smooth[b] - body.smooth[a];
        var normal = segment.LengthSquared() > 1.0e-8f ? Vector2.Normalize(new(-segment.Y, segment.X)) : Vector2.UnitY;
        rail.sideSegments.Add((a, b, normal));
    }
    /// <summary>
    /// Skips slots that already have a vehicle, or whose purpose target lies more than 2.2
    /// vertically from the searcher. Squared horizontal distance picks the nearest target that is
    /// directly visible. A target visible only through glass is kept as a separate fallback, and
    /// only when it was not taken as a direct match.
    /// </summary>
    private void TryUseParkedCar(ResidentSlot slot, ref BuildingTravelerSearch search)
    {
        if (slot.Vehicle >= 0)
        {
            return;
        }
        if (!ResidentPurpose(slot, out var target) || MathF.Abs(target.Position.Y - search.feet.Y) > 2.2f)
        {
            return;
        }
        var distance = Vector2.DistanceSquared(new Vector2(search.feet.X, search.feet.Z), new Vector2(target.Position.X, target.Position.Z));
        if (distance < search.best &&
            TownResidentVisible(search.feet, target.Position, slot.Building, slot.Of.Instances, false))
        {
            search.best = distance;
            search.nearest = target;
            return;
        }
        if (distance < search.bestBehindGlass && TownResidentVisible(
            search.feet, target.Position, slot.Building, slot.Of.Instances, true))
        {
            search.bestBehindGlass = distance;
            search.behindGlass = target;
        }
    }
    /// <summary>
    /// Reads a four-byte float and throws InvalidDataException on NaN or infinity.
    /// </summary>
    private static float RideFloat(ref RideReader a)
    {
        var result = a.reader.ReadSingle();
        if (!float.IsFinite(result))
        {
            throw new InvalidDataException("Ride value is not finite.");
        }
        return result;
    }
    private static Vector3 RideVector(ref RideReader a)
    {
        // C# evaluates arguments left to right, so the floats are read as X, Y, Z.
        return new(RideFloat(ref a), RideFloat(ref a), RideFloat(ref a));
    }
    /// <summary>
    /// Loop lanes pass v through unchanged. Other lanes clamp it to from..to, which Math.Clamp
    /// requires to be ordered, since it throws when from exceeds to.
    /// </summary>
    private static float LaneClamp(float v, ref RouteLane a)
    {
        return a.lane.Loop ? v : Math.Clamp(v, a.from, a.to);
    }
    /// <summary>
    /// True when a binding exists for the building's model and torso, its vehicle is negative
    /// (meaning any vehicle) or equal to the state's vehicle, and its story id is present in the
    /// plan's mini-story list.
    /// </summary>
    private static bool MiniStory(MiniStoryState state)
    {
        TownMiniStoryBinding binding;
        return MiniBindings.Value.TryGetValue((BrickRealTownPlan.Buildings[state.Id.Building].Model,
            state.Id.Torso), out binding) && (binding.Vehicle < 0 || binding.Vehicle == state.Id.Vehicle) &&
            Array.Exists(BrickRealTownPlan.MiniStories, story => story.Id == binding.StoryId);
    }

    internal readonly partial record struct ImportedTrainPassenger(
        int Local, string Model, int Train, int Car, int Seat, bool Moved, bool Outside);

    /// <summary>
    /// These structs bundle the arguments that the helpers above take by ref; in line, Item2 is the
    /// Loop flag read by SideNormal.
    /// </summary>
    private struct LifeLaneLine { public (string Job, bool Loop, float Deck, float Reach, Vector2[] Stroke) line; }
    private struct LaneSamples { public Vector2[] smooth; public int count; }
    private struct LaneSideSegments { public List<(int a, int b, Vector2 dir)> sideSegments; }
    /// <summary>
    /// Holds the search origin, the best squared distances found so far for direct and
    /// through-glass targets, and the matching targets.
    /// </summary>
    private struct BuildingTravelerSearch
    {
        public Vector3 feet;
        public float best, bestBehindGlass;
        public RealTownResidentPurpose? nearest, behindGlass;
    }
    private struct RideReader { public BinaryReader reader; }
    private struct RouteLane { public LifeLane lane; public float from, to; }
}
