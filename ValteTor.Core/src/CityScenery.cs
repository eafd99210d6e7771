using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace ValteTor.Core;

/// <summary>The town's scenery objects, kept per 16-stud chunk and by id, which
/// may only be placed where <see cref="CanAdd"/> allows it.</summary>
public sealed class CityScenery
{
    /// <summary>Cap on the props per world (and in a loaded world file).</summary>
    public const int MaxProps = 32768;
    /// <summary>Anti-spam: the most objects one chunk may hold.</summary>
    public const int MaxPerChunk = 48;
    /// <summary>How many studs around its own spot the terrain a scenery object
    /// touches reaches.</summary>
    public const int PropReach = 10;

    private readonly World _world;
    private Dictionary<(int X, int Z), List<CityProp>>? _chunks;
    private Dictionary<int, CityProp>? _byId;
    private int _nextId = 1;

    /// <summary>Unique instance stamp.</summary>
    public long Identity { get; } = Interlocked.Increment(ref s_identities);
    private static long s_identities;
    /// <summary>Incremented on every (dis)appearance.</summary>
    public long Revision { get; private set; }

    /// <summary>Number of props</summary>
    public int Count => _byId?.Count ?? 0;
    /// <summary>The next free prop id</summary>
    public int NextId => _nextId;

    internal CityScenery(World world) => _world = world;

    private static (int X, int Z) ChunkOf(in CityProp prop) =>
        (BrickPartWorld.ChunkOfStud(prop.StudX), BrickPartWorld.ChunkOfStud(prop.StudZ));

    /// <summary>The prop with this id</summary>
    public bool TryGet(int id, out CityProp prop)
    {
        prop = default;
        return _byId is not null && _byId.TryGetValue(id, out prop);
    }

    /// <summary>All props (for saving)</summary>
    public IEnumerable<CityProp> All => _byId?.Values ?? (IEnumerable<CityProp>)Array.Empty<CityProp>();

    /// <summary>The props of one 16-stud chunk</summary>
    internal IReadOnlyList<CityProp> InChunk(int chunkX, int chunkZ) =>
        _chunks is not null && _chunks.TryGetValue((chunkX, chunkZ), out var list) ? list : Array.Empty<CityProp>();

    /// <summary>If the values are within range</summary>
    internal static bool Sensible(in CityProp prop) =>
        prop.Id >= 0 && CityProps.IsValid(prop.Kind) && prop.Variant <= 2 && prop.Turn <= 3 &&
        Math.Abs((long)prop.StudX) <= 4_000_000 && Math.Abs((long)prop.StudZ) <= 4_000_000 &&
        prop.StudX >= 0 && prop.StudZ >= 0 && prop.StudX < 32768 && prop.StudZ < 32768 &&
        prop.PlateY >= -1 && prop.PlateY <= 2936;

    /// <summary>Can this object be placed here? It must lie in the world and the
    /// build area, not in water, not in a full chunk, and be accepted by the
    /// terrain.</summary>
    public bool CanAdd(in CityProp prop, out string reason)
    {
        reason = "";
        var source = _world.PartsTerrainSource;
        if (source is null) { reason = "Hier kun je geen landschap neerzetten."; return false; }
        if (!Sensible(prop)) { reason = "Dit object is niet geldig."; return false; }
        if (Count >= MaxProps) { reason = "Je wereld heeft het maximum aan objecten bereikt."; return false; }
        if (InChunk(ChunkOf(in prop).X, ChunkOf(in prop).Z).Count >= MaxPerChunk) { reason = "Hier staan al genoeg objecten dicht bij elkaar."; return false; }
        // Studs are half units: stud 100 is position 50, and the 16384 limit equals the 32768 stud
        // limit in Sensible.
        float x = prop.StudX * 0.5f, z = prop.StudZ * 0.5f;
        if (!(x >= 0 && z >= 0 && x < 16384f && z < 16384f)
            || _world.SpaceBodyAt(x, z) != SpaceBody.Earth) { reason = "Hier kun je geen landschap neerzetten."; return false; }
        var landscape = _world.Landscape;
        if (landscape is not null && !landscape.InBuildArea(x, z)) { reason = "Dit ligt buiten je bouwgebied."; return false; }
        // an underwater slot must not stand in water
        if (prop.PlateY < 0 && source.HasWater((int)MathF.Floor(x), (int)MathF.Floor(z))) { reason = "Dit kan niet in het water staan."; return false; }
        return source.CanAddProp(in prop, out reason);
    }

    /// <summary>Adds a prop</summary>
    public bool TryAdd(CityProp prop, out string reason) => TryAdd(prop, out _, out reason);

    /// <summary>Adds a prop and stores the id the list assigned</summary>
    public bool TryAdd(CityProp prop, out CityProp added, out string reason)
    {
        added = prop;
        // An id of 0 asks for a fresh id; any other id is kept as given, so the duplicate check
        // below covers both cases.
        if (prop.Id == 0) added = prop = prop with { Id = _nextId };
        if (_byId is not null && _byId.ContainsKey(prop.Id)) { reason = "Dit object bestaat al."; return false; }
        if (!CanAdd(in prop, out reason)) return false;
        Store(prop);
        Revision++;
        // The terrain source is known to be non-null here because CanAdd failed without it.
        _world.PartsTerrainSource!.SceneryLanternChanged(in prop, true);
        _world.PartsTerrainSource.InvalidateProp(in prop);
        return true;
    }

    /// <summary>Removes a prop</summary>
    public bool Remove(int id)
    {
        if (_byId is null || !_byId.Remove(id, out var prop)) return false;
        var key = ChunkOf(in prop);
        var list = _chunks![key];
        // Empty chunk lists are dropped so that ChunksWithProps and the chunk count used by Query
        // only cover chunks that hold props.
        list.RemoveAll(p => p.Id == id);
        if (list.Count == 0) _chunks.Remove(key);
        Revision++;
        // Remove invalidates before withdrawing the lantern, the reverse of the order used when
        // adding.
        _world.PartsTerrainSource!.InvalidateProp(in prop);
        _world.PartsTerrainSource.SceneryLanternChanged(in prop, false);
        return true;
    }

    /// <summary>Replaces a scenery item only while the caller still sees the exact
    /// item it edited. Id, spot, height and turn must stay the same.</summary>
    internal bool ReplaceExpected(in CityProp expected, in CityProp replacement, out string reason)
    {
        reason = "Dit groenobject is intussen gewijzigd.";
        if (_world.PartsTerrainSource is null) return false;
        // Only the look may change; a change of spot, height or turn would move the prop between
        // chunks or terrain, which this in-place swap does not handle. The item must still equal
        // what the caller saw.
        if (expected.Id != replacement.Id || expected.StudX != replacement.StudX ||
            expected.StudZ != replacement.StudZ || expected.PlateY != replacement.PlateY ||
            expected.Turn != replacement.Turn || !Sensible(in replacement) ||
            !TryGet(expected.Id, out var current) || current != expected)
            return false;
        var chunk = _chunks![ChunkOf(in expected)];
        var index = -1;
        // The chunk list is searched by full equality, so a stale copy that differs in any field
        // is not replaced.
        for (var i = 0; i < chunk.Count; i++) if (chunk[i] == expected) { index = i; break; }
        if (index < 0) return false;
        _byId![expected.Id] = replacement;
        chunk[index] = replacement;
        Revision++;
        // The old lantern is withdrawn before the new one is announced, and both old and new
        // footprints are invalidated, since the variant or kind may differ.
        _world.PartsTerrainSource.SceneryLanternChanged(in expected, false);
        _world.PartsTerrainSource.SceneryLanternChanged(in replacement, true);
        _world.PartsTerrainSource.InvalidateProp(in expected);
        _world.PartsTerrainSource.InvalidateProp(in replacement);
        reason = "";
        return true;
    }

    private void Store(in CityProp prop)
    {
        (_byId ??= new())[prop.Id] = prop;
        // Store also runs for loaded and caller-chosen ids, so the next id moves past the highest
        // id stored; at int.MaxValue it stays there instead of wrapping to a negative id.
        _nextId = Math.Max(_nextId, prop.Id == int.MaxValue ? prop.Id : prop.Id + 1);
        var key = ChunkOf(in prop);
        _chunks ??= new Dictionary<(int X, int Z), List<CityProp>>(CellComparer.Instance);
        if (!_chunks.TryGetValue(key, out var list)) _chunks[key] = list = new List<CityProp>(4);
        list.Add(prop);
    }

    /// <summary>Props whose spot falls inside an x/z rectangle</summary>
    public IReadOnlyList<CityProp> Query(Vector2 min, Vector2 max)
    {
        var found = new List<CityProp>();
        if (_chunks is null || !float.IsFinite(min.X) || !float.IsFinite(min.Y) ||
            !float.IsFinite(max.X) || !float.IsFinite(max.Y)) return found;
        // Clamping to ±1e7 keeps the estimate finite for huge rectangles; only the branch choice
        // uses it, never the loop bounds.
        var cells = ((Math.Clamp((double)max.X, -1e7, 1e7) - Math.Clamp((double)min.X, -1e7, 1e7)) / 16d + 1d)
                  * ((Math.Clamp((double)max.Y, -1e7, 1e7) - Math.Clamp((double)min.Y, -1e7, 1e7)) / 16d + 1d);
        // Estimates how many chunk cells the rectangle spans; when that exceeds the number of
        // occupied chunks, scanning every prop is cheaper than probing empty cells. Example: a
        // 0..160 by 0..160 rectangle gives (10+1)*(10+1) = 121 cells.
        if (cells > _chunks.Count)
        {
            foreach (var prop in _byId!.Values)
                if (InRect(in prop, ref min, ref max)) found.Add(prop);
            return found;
        }
        // Chunk indices use floor division, so negative coordinates map to the chunk below zero:
        // -1 lands in chunk -1, not 0.
        for (var cx = (int)MathF.Floor(min.X / 16f); cx <= (int)MathF.Floor(max.X / 16f); cx++)
            for (var cz = (int)MathF.Floor(min.Y / 16f); cz <= (int)MathF.Floor(max.Y / 16f); cz++)
                if (_chunks.TryGetValue((cx, cz), out var list))
                    foreach (var prop in list)
                        if (InRect(in prop, ref min, ref max)) found.Add(prop);
        return found;
    }

    private static bool InRect(in CityProp p, ref Vector2 min, ref Vector2 max) =>
        p.StudX * 0.5f >= min.X && p.StudX * 0.5f <= max.X && p.StudZ * 0.5f >= min.Y && p.StudZ * 0.5f <= max.Y;

    /// <summary>Props whose spot falls inside a 3-D volume</summary>
    public IReadOnlyList<CityProp> Query(Vector3 min, Vector3 max) =>
        Query(new Vector2(min.X, min.Z), new Vector2(max.X, max.Z));

    /// <summary>Appends, for every below-ground scenery item in one chunk, the
    /// chunks its spot plus a <see cref="PropReach"/> margin covers.</summary>
    internal void AddChunksOnGround(int regionX, int regionZ, HashSet<(int X, int Z)> chunks)
    {
        if (_chunks is null || !_chunks.TryGetValue((regionX, regionZ), out var list)) return;
        foreach (var prop in list)
        {
            // Only below-ground items reach into neighbouring terrain; the margin of PropReach
            // studs on each side can span up to two extra chunks per axis.
            if (prop.PlateY >= 0) continue;
            for (var cx = BrickPartWorld.ChunkOfStud(prop.StudX - PropReach);
                 cx <= BrickPartWorld.ChunkOfStud(prop.StudX + PropReach); cx++)
                for (var cz = BrickPartWorld.ChunkOfStud(prop.StudZ - PropReach);
                     cz <= BrickPartWorld.ChunkOfStud(prop.StudZ + PropReach); cz++)
                    chunks.Add((cx, cz));
        }
    }

    #region Loading

    /// <summary>Inserts a prop read from a world file, without the terrain checks</summary>
    internal bool TryLoad(in CityProp prop)
    {
        // Loaded props must already have an id; 0 would collide with the assign-on-add rule of
        // TryAdd.
        if (prop.Id <= 0 || !Sensible(in prop) || Count >= MaxProps ||
            (_byId is not null && _byId.ContainsKey(prop.Id))) return false;
        if (InChunk(ChunkOf(in prop).X, ChunkOf(in prop).Z).Count >= MaxPerChunk) return false;
        var landscape = _world.Landscape;
        // Loading skips the world-edge, water and terrain checks but still enforces the build area
        // and chunk cap, so a file cannot exceed them.
        if (landscape is not null && !landscape.InBuildArea(prop.StudX * 0.5f, prop.StudZ * 0.5f)) return false;
        Store(prop);
        Revision++;
        return true;
    }

    /// <summary>Removes all props (before loading)</summary>
    internal void Clear()
    {
        // Clearing an already empty list leaves the revision alone, so listeners see no spurious
        // change.
        if (_byId is null) return;
        _byId = null;
        _chunks = null;
        // Resetting the next id lets a loaded world start from 1; TryLoad then raises it past
        // every loaded id.
        _nextId = 1;
        Revision++;
    }
    #endregion

    /// <summary>The chunks with props (for resending everything on a revision change)</summary>
    internal IEnumerable<(int X, int Z)> ChunksWithProps => _chunks?.Keys ?? (IEnumerable<(int X, int Z)>)Array.Empty<(int, int)>();
}
