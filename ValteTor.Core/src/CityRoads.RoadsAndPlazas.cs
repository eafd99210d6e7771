/*
 * Keeps the roads and plazas of one world in two id-keyed dictionaries that stay null until first
 * used, and caches a CityRoadNetwork built from them to answer every geometry query. An edit first
 * checks shape and limits, then tests each point against the build area, then builds a candidate
 * network that includes the change and checks crowding and per-chunk part room against it. The
 * change is kept only when all checks pass; Changed then stores the new network, bumps Revision
 * and tells the part world which chunks to regenerate. Roads and plazas draw ids from one shared
 * counter, which is raised past every id added or loaded. Loading from a save skips the area and
 * room checks and only drops the cached network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The roads and plazas a player lays on the ground of a world, with the
/// checks that keep them inside the build area and each chunk's part budget.
/// </summary>
public sealed class CityRoads
{
    public const int MaxRoads = 2048;
    public const int MaxPlazas = 1024;
    public const int MaxStrokesPerChunk = 24;
    public const int MaxRoadStuds = 2048;
    public const int MaxPlazaStuds = 256;
    public const int RingRadiusStuds = 18;

    /// <summary>
    /// Threshold used by Room: a chunk whose generated count plus this number still fits the chunk
    /// maximum is accepted without counting the parts the change adds or removes.
    /// </summary>
    private const int WorstPartsPerChunk = 2400;

    private readonly World _world;
    /// <summary>
    /// These dictionaries stay null until the first road or plaza arrives, and Clear sets them back
    /// to null, so every reader checks for null first.
    /// </summary>
    private Dictionary<int, CityRoad> _roads;
    private Dictionary<int, CityPlaza> _plazas;
    /// <summary>
    /// Cached network; null means Network rebuilds it from the current roads and plazas on next
    /// access.
    /// </summary>
    private CityRoadNetwork _network;
    /// <summary>
    /// Roads and plazas share this counter, so generated ids never collide between them.
    /// </summary>
    private int _nextId = 1;

    /// <summary>The next id handed out.</summary>
    internal int NextRoadId => _nextId;

    /// <summary>
    /// Rises on every successful add, remove, replace, load or clear, so a caller can detect a
    /// change by comparing values.
    /// </summary>
    public long Revision { get; private set; }
    public int RoadCount => _roads?.Count ?? 0;
    public int PlazaCount => _plazas?.Count ?? 0;
    public bool IsEmpty => RoadCount == 0 && PlazaCount == 0;

    /// <summary>
    /// Hands out the live dictionary values, or an empty array while no dictionary exists.
    /// </summary>
    public IEnumerable<CityRoad> Roads => (IEnumerable<CityRoad>?)_roads?.Values ?? System.Array.Empty<CityRoad>();
    public IEnumerable<CityPlaza> Plazas => (IEnumerable<CityPlaza>?)_plazas?.Values ?? System.Array.Empty<CityPlaza>();

    internal CityRoads(World world)
    {
        _world = world;
    }

    /// <summary>The road network, built on first use and dropped when the roads change.</summary>
    internal CityRoadNetwork Network =>
        _network ?? (_network = new CityRoadNetwork(Roads, Plazas, _world.CustomLandscape));

    /// <summary>
    /// World bounds are 0 through 32767 studs per axis. For a ring, Sensible reads X1 as the radius
    /// and requires radius plus 32 studs of margin on every side: a centre at 100 with radius 64
    /// reaches 4 and passes.
    /// </summary>
    private static bool InWorld(int stud) => stud >= 0 && stud < 32768;

    /// <summary>Does this road lie inside the world and stay within the size limits?</summary>
    public static bool Sensible(in CityRoad road) =>
        road.Id >= 0 && Enum.IsDefined(road.Kind) && Enum.IsDefined(road.Shape)
        && InWorld(road.X0) && InWorld(road.Z0)
        && (road.Shape == CityRoadShape.Ring
            ? road.X1 is >= 8 and <= 64 && road.Z1 == 0
              && InWorld(road.X0 - road.X1 - 32) && InWorld(road.Z0 - road.X1 - 32)
              && InWorld(road.X0 + road.X1 + 32) && InWorld(road.Z0 + road.X1 + 32)
            : InWorld(road.X1) && InWorld(road.Z1)
              && (road.X0 != road.X1 || road.Z0 != road.Z1)
              && (road.Shape != CityRoadShape.Curve || (InWorld(road.BendX) && InWorld(road.BendZ)))
              && Math.Abs(road.X1 - road.X0) <= MaxRoadStuds
              && Math.Abs(road.Z1 - road.Z0) <= MaxRoadStuds
              && (road.Shape != CityRoadShape.Curve
                  || (Math.Abs(road.BendX - road.X0) <= MaxRoadStuds
                      && Math.Abs(road.BendZ - road.Z0) <= MaxRoadStuds)));

    /// <summary>Does this plaza lie inside the world, at most MaxPlazaStuds on a side?</summary>
    public static bool Sensible(in CityPlaza plaza) =>
        plaza.Id >= 0 && Enum.IsDefined(plaza.Kind)
        && InWorld(plaza.X0) && InWorld(plaza.Z0) && InWorld(plaza.X1) && InWorld(plaza.Z1)
        && plaza.X1 > plaza.X0 && plaza.Z1 > plaza.Z0
        && plaza.X1 - plaza.X0 <= MaxPlazaStuds && plaza.Z1 - plaza.Z0 <= MaxPlazaStuds;

    /// <summary>
    /// Tests only the two given corners. Each must lie in the landscape's build area when a
    /// landscape exists, and each must sit on Earth. Roads pass each flattened point twice; plazas
    /// pass their rectangle corners, so a plaza's interior is not sampled.
    /// </summary>
    private bool InArea(float minX, float minZ, float maxX, float maxZ, out string reason)
    {
        reason = "";
        var terrain = _world.Landscape;
        if (terrain != null && (!terrain.InBuildArea(minX, minZ) || !terrain.InBuildArea(maxX, maxZ)))
        {
            reason = "Dit ligt buiten je bouwgebied.";
            return false;
        }
        if (_world.SpaceBodyAt(minX, minZ) != SpaceBody.Earth
            || _world.SpaceBodyAt(maxX, maxZ) != SpaceBody.Earth)
        {
            reason = "Dit ligt buiten je bouwgebied.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// An id of 0 asks for the next free id, and a given id is kept. The road is inserted first,
    /// checked against a candidate network, and removed again if its chunks are crowded or lack
    /// part room.
    /// </summary>
    public bool TryAdd(CityRoad road, out CityRoad added, out string reason)
    {
        added = road;
        if (road.Id == 0) added = road = road with { Id = _nextId };
        if (!Sensible(in road)) { reason = "Deze weg kan hier niet."; return false; }
        if (RoadCount >= MaxRoads)
        { reason = "Je wereld heeft het maximum aan wegen bereikt."; return false; }
        if (_roads?.ContainsKey(road.Id) == true) { reason = "Deze weg bestaat al."; return false; }
        // Every point of the road must lie in the build area.
        foreach (var point in CityRoadNetwork.Flatten(in road))
            if (!InArea(point.X, point.Y, point.X, point.Y, out reason)) return false;
        // Network must be read before the insert. It builds lazily from the dictionary, so reading
        // it afterwards would include the new road, and Room would then compare the new state with
        // itself.
        var before = Network;
        (_roads ??= new Dictionary<int, CityRoad>()).Add(road.Id, road);
        // The candidate is built directly rather than through Network, so a rejected road leaves
        // the cached network untouched.
        var after = new CityRoadNetwork(Roads, Plazas, _world.CustomLandscape);
        var changed = after.ChunksOf(road.Id);
        if (after.Crowded(changed)) { _roads.Remove(road.Id);
            reason = "Hier liggen al genoeg wegen dicht bij elkaar."; return false; }
        if (!Room(before, after, changed))
        { _roads.Remove(road.Id);
            reason = "Dit stukje land zit vol: hier passen geen onderdelen meer bij.";
            return false; }
        // Keeps the counter above an explicit id: adding id 40 while the counter is 12 moves it to
        // 41.
        _nextId = Math.Max(_nextId, road.Id + 1);
        Changed(after, changed);
        reason = ""; return true;
    }

    public bool Remove(int id)
    {
        if (_roads == null || !_roads.ContainsKey(id)) return false;
        // Chunks are read before the road leaves the dictionary, because the network could not
        // report them afterwards. Changed(null) then forces a rebuild on next use.
        var changed = Network.ChunksOf(id);
        _roads.Remove(id);
        Changed(null, changed);
        return true;
    }

    /// <summary>
    /// Replace swaps up to 8 roads for up to 8 others and needs both sides non-empty. Build allows
    /// up to 16 per side, and one side may be empty but not both.
    /// </summary>
    internal bool TryReplaceExpected(CityRoad[] expected, CityRoad[] desired, out CityRoad[] installed, out string reason) =>
        TryChangeExpected(expected, desired, 8, false, out installed, out reason);

    internal bool TryBuildExpected(CityRoad[] expected, CityRoad[] desired, out CityRoad[] installed, out string reason) =>
        TryChangeExpected(expected, desired, 16, true, out installed, out reason);

    /// <summary>
    /// Applies an all-or-nothing change guarded by the expected roads, each of which must still be
    /// stored with exactly the same values. Otherwise it fails with the default reason that the
    /// junction changed. All work is done on a copy of the dictionary and a local id counter, so
    /// any failure leaves the layer as it was.
    /// </summary>
    private bool TryChangeExpected(CityRoad[] expected, CityRoad[] desired, int maximum, bool allowEmpty,
        out CityRoad[] installed, out string reason)
    {
        installed = System.Array.Empty<CityRoad>();
        reason = "Deze aansluiting is intussen gewijzigd.";
        if (expected == null || desired == null || expected.Length > maximum
            || desired.Length > maximum || expected.Length + desired.Length == 0
            || (expected.Length != 0 && _roads == null)
            || (!allowEmpty && (expected.Length == 0 || desired.Length == 0)))
            return false;

        // Rejects an expected id that repeats, and any expected road that differs from the stored
        // one.
        var expectedIds = new HashSet<int>();
        foreach (var road in expected)
            if (!expectedIds.Add(road.Id) || !_roads.TryGetValue(road.Id, out var current) || current != road)
                return false;
        // The count is net: with 2047 roads, replacing 2 by 3 gives 2048 and passes, while
        // replacing 1 by 3 gives 2049 and fails.
        if (RoadCount - expected.Length + desired.Length > MaxRoads)
        { reason = "Je wereld heeft het maximum aan wegen bereikt."; return false; }

        var roads = _roads == null ? new Dictionary<int, CityRoad>() : new Dictionary<int, CityRoad>(_roads);
        var nextId = _nextId;
        var accepted = new CityRoad[desired.Length];
        var desiredIds = new HashSet<int>();
        for (var index = 0; index < desired.Length; index++)
        {
            var road = desired[index];
            if (road.Id == 0) road = road with { Id = nextId++ };
            // A desired road may reuse an expected road's id, replacing that road in place. It may
            // not take the id of any other existing road or repeat an id within the desired set.
            if (!desiredIds.Add(road.Id) || (roads.ContainsKey(road.Id) && !expectedIds.Contains(road.Id))
                || !Sensible(in road))
            { reason = "Deze vervangende weg kan hier niet."; return false; }
            foreach (var point in CityRoadNetwork.Flatten(in road))
                if (!InArea(point.X, point.Y, point.X, point.Y, out reason)) return false;
            accepted[index] = road;
            nextId = Math.Max(nextId, road.Id + 1);
        }

        // Expected ids that reappear among the desired roads are overwritten below rather than
        // removed.
        foreach (var id in expectedIds)
            if (!desiredIds.Contains(id)) roads.Remove(id);
        foreach (var road in accepted) roads[road.Id] = road;
        var before = Network;
        var after = new CityRoadNetwork(roads.Values, Plazas, _world.CustomLandscape);
        // Chunks are gathered from both sides: where the old roads lay in the current network and
        // where the new ones lie in the candidate. This way both cleared and newly covered ground
        // is rechecked and regenerated.
        var changed = new HashSet<(int X, int Z)>();
        foreach (var road in expected) changed.UnionWith(before.ChunksOf(road.Id));
        foreach (var road in accepted) changed.UnionWith(after.ChunksOf(road.Id));
        if (after.Crowded(changed) || !Room(before, after, changed))
        { reason = "Hier is geen ruimte voor de afgeronde aansluiting."; return false; }

        // Only now is the copy committed, together with the ids it consumed.
        _roads = roads;
        _nextId = nextId;
        Changed(after, changed);
        installed = accepted;
        reason = "";
        return true;
    }

    /// <summary>
    /// Works like adding a road, but there is no crowding check and only the plaza's corners are
    /// tested against the build area.
    /// </summary>
    public bool TryAdd(CityPlaza plaza, out CityPlaza added, out string reason)
    {
        added = plaza;
        if (plaza.Id == 0) added = plaza = new CityPlaza(_nextId, plaza.Kind,
            plaza.X0, plaza.Z0, plaza.X1, plaza.Z1);
        if (!Sensible(in plaza)) { reason = "Dit plein kan hier niet."; return false; }
        if (PlazaCount >= MaxPlazas)
        { reason = "Je wereld heeft het maximum aan pleinen bereikt."; return false; }
        if (_plazas?.ContainsKey(plaza.Id) == true) { reason = "Dit plein bestaat al."; return false; }
        // Plaza bounds are in half-stud cells, so halving gives world coordinates: cells 10 to 14
        // span 5 to 7.
        if (!InArea(plaza.X0 * 0.5f, plaza.Z0 * 0.5f, plaza.X1 * 0.5f, plaza.Z1 * 0.5f, out reason))
            return false;
        var before = Network;
        (_plazas ??= new Dictionary<int, CityPlaza>()).Add(plaza.Id, plaza);
        var after = new CityRoadNetwork(Roads, Plazas, _world.CustomLandscape);
        // A plaza's chunks come from its rectangle alone, so no network is needed to find them.
        var changed = CityRoadNetwork.ChunksOf(in plaza);
        if (!Room(before, after, changed))
        { _plazas.Remove(plaza.Id);
            reason = "Dit stukje land zit vol: hier passen geen onderdelen meer bij.";
            return false; }
        _nextId = Math.Max(_nextId, plaza.Id + 1);
        Changed(after, changed);
        reason = ""; return true;
    }

    public bool RemovePlaza(int id)
    {
        // Remove hands back the removed plaza, so its rectangle's chunks can still be invalidated
        // after it is gone.
        if (_plazas == null || !_plazas.Remove(id, out var plaza)) return false;
        Changed(null, CityRoadNetwork.ChunksOf(in plaza));
        return true;
    }

    /// <summary>
    /// Commits a change. It stores the network already built for the new state, or null to have it
    /// rebuilt, bumps Revision, and asks the part world, if present, to regenerate only the touched
    /// chunks.
    /// </summary>
    private void Changed(CityRoadNetwork network, HashSet<(int X, int Z)> chunks)
    {
        _network = network;
        Revision++;
        _world.PartWorld?.InvalidateGeneratedChunks(chunks);
    }

    /// <summary>Can every touched chunk take the change within its 4096 parts?</summary>
    private bool Room(CityRoadNetwork before, CityRoadNetwork after, HashSet<(int X, int Z)> chunks)
    {
        // Without a part world or a parts terrain source there is no budget to check, so any
        // change fits.
        if (_world.PartWorld == null || _world.PartsTerrainSource is not { } source) return true;
        foreach (var (cx, cz) in chunks)
        {
            var generated = _world.PartWorld.GeneratedChunk(cx, cz).Count;
            // This is the cheap pass: a chunk with 1000 generated parts is accepted outright when
            // 1000 + 2400 stays within the maximum.
            if (generated + WorstPartsPerChunk <= BrickPartWorld.MaximumPartsPerChunk)
                continue;
            // Over a chunk that is already dense, the change must fit once its
            // parts before and after are counted.
            if (generated - before.CountParts(source, cx, cz) + after.CountParts(source, cx, cz)
                > BrickPartWorld.MaximumPartsPerChunk)
                return false;
        }
        return true;
    }

    /// <summary>Does a road or plaza touch this chunk?</summary>
    internal bool TouchesChunk(int chunkX, int chunkZ) => !IsEmpty && Network.Touches(chunkX, chunkZ);

    /// <summary>Is this ground lifted by a road or plaza?</summary>
    public bool Covers(float x, float z) => !IsEmpty && Network.Lift(x, z) > 0;

    /// <summary>Is this ground on a road's carriageway?</summary>
    public bool OnCarriageway(float x, float z) => RoadCount > 0 && Network.OnCarriageway(x, z);

    /// <summary>The lifting road's limit here; false when none lifts it.</summary>
    internal bool VergeSample(float x, float z, out bool carriageway, out float inset)
    {
        // These are the results when no road lifts the point: not carriageway, and an inset of
        // negative infinity.
        carriageway = false;
        inset = float.NegativeInfinity;
        return RoadCount > 0 && Network.VergeSample(x, z, out carriageway, out inset);
    }

    /// <summary>Does this square come within the margin of a junction?</summary>
    internal bool NearJunction(Vector2 min, Vector2 max, float margin) =>
        RoadCount > 0 && Network.NearJunction(min, max, margin);

    /// <summary>The boards to lift this ground by. 0 where none cover it.</summary>
    public int Lift(float x, float z) => IsEmpty ? 0 : Network.Lift(x, z);

    /// <summary>The plaza under this point, if any.</summary>
    public bool PlazaAt(float x, float z, out CityPlaza plaza)
    {
        plaza = default;
        if (PlazaCount == 0) return false;
        // Plazas are found by a linear scan, and the first one in dictionary order whose half-open
        // cell range holds the point wins. For example, x = 5.3 falls in cell 10, inside a plaza
        // spanning cells 10 to 12.
        var cellX = (int)MathF.Floor(x * 2f);
        var cellZ = (int)MathF.Floor(z * 2f);
        foreach (var candidate in _plazas.Values)
        {
            if (cellX >= candidate.X0 && cellX < candidate.X1
                && cellZ >= candidate.Z0 && cellZ < candidate.Z1)
            { plaza = candidate; return true; }
        }
        return false;
    }

    /// <summary>The road under this point, if any.</summary>
    public bool RoadAt(float x, float z, out CityRoad road) => Network.RoadAt(x, z, out road);

    /// <summary>Is there a road in this square?</summary>
    public bool RoadIn(Vector2 min, Vector2 max) => RoadCount > 0 && Network.RoadIn(min, max);

    /// <summary>The point this one should land on, snapped to the roads.</summary>
    public bool Snap(Vector2 point, out Vector2 on) { on = point;
        // With no roads the network is not built, and the point comes back as given with false.
        return RoadCount > 0 && Network.Snap(point, out on); }

    /// <summary>The pointer, squared off against where the drag stands.</summary>
    public bool SnapSquare(Vector2 from, Vector2 pointer, out Vector2 on) { on = pointer;
        return RoadCount > 0 && Network.SnapSquare(from, pointer, out on); }

    /// <summary>The pointer pulled onto the drag's line.</summary>
    public bool SnapAlong(Vector2 from, Vector2 direction, Vector2 pointer, out Vector2 on) { on = pointer;
        return RoadCount > 0 && Network.SnapAlong(from, direction, pointer, out on); }

    /// <summary>Adds the chunks around this region that a road or plaza touches.</summary>
    internal void AddChunksOnGround(int regionX, int regionZ, HashSet<(int X, int Z)> chunks)
    {
        // Looks at the 3 by 3 block of chunks centred on regionX, regionZ. An empty layer returns
        // early, so no network is built.
        if (IsEmpty) return;
        for (var cx = regionX - 1; cx <= regionX + 1; cx++)
            for (var cz = regionZ - 1; cz <= regionZ + 1; cz++)
                if (Network.Touches(cx, cz)) chunks.Add((cx, cz));
    }

    internal IEnumerable<(int X, int Z)> Chunks => IsEmpty ? System.Array.Empty<(int, int)>()
        : Network.Chunks;

    /// <summary>
    /// This is the path for saved roads. It needs a positive id and applies the same shape, count
    /// and duplicate checks as adding. It skips the build-area, crowding and part-room checks, does
    /// not invalidate part chunks, and only drops the cached network.
    /// </summary>
    internal bool TryLoad(in CityRoad road)
    {
        if (road.Id <= 0 || !Sensible(in road) || RoadCount >= MaxRoads
            || _roads?.ContainsKey(road.Id) == true) return false;
        (_roads ??= new Dictionary<int, CityRoad>()).Add(road.Id, road);
        _nextId = Math.Max(_nextId, road.Id + 1);
        _network = null;
        Revision++;
        return true;
    }

    internal bool TryLoad(in CityPlaza plaza)
    {
        if (plaza.Id <= 0 || !Sensible(in plaza) || PlazaCount >= MaxPlazas
            || _plazas?.ContainsKey(plaza.Id) == true) return false;
        (_plazas ??= new Dictionary<int, CityPlaza>()).Add(plaza.Id, plaza);
        _nextId = Math.Max(_nextId, plaza.Id + 1);
        _network = null;
        Revision++;
        return true;
    }

    /// <summary>
    /// When nothing was ever added it returns without bumping Revision. Otherwise it forgets
    /// everything and restarts ids at 1.
    /// </summary>
    internal void Clear()
    {
        if (_roads == null && _plazas == null) return;
        _roads = null;
        _plazas = null;
        _network = null;
        _nextId = 1;
        Revision++;
    }

    /// <summary>The road layer as save lines: one key per road and plaza.</summary>
    internal IEnumerable<string> SaveLines()
    {
        // Roads come first, then plazas, each sorted by id, so the same layer always yields the
        // same lines. Invariant formatting keeps numbers free of culture settings, fields are
        // separated by a vertical bar, and Green is written as 1 or 0.
        foreach (var road in Roads.OrderBy(r => r.Id))
            yield return FormattableString.Invariant($"cityRoad={
                road.Id}|{CityRoadNames.Name(road.Kind)}|{CityRoadNames.Name(road.Shape)}|{
                road.X0}|{road.Z0}|{road.X1}|{road.Z1}|{road.BendX}|{road.BendZ}|{
                (road.Green ? 1 : 0)}");
        // Plaza lines carry no shape, bend or green fields.
        foreach (var plaza in Plazas.OrderBy(p => p.Id))
            yield return FormattableString.Invariant($"cityPlaza={
                plaza.Id}|{CityRoadNames.Name(plaza.Kind)}|{
                plaza.X0}|{plaza.Z0}|{plaza.X1}|{plaza.Z1}");
    }
}
