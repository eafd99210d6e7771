/*
 * Keeps the build landscape as a grid of two-block tiles grouped into 8×8-tile regions. The grid
 * is computed on demand from a template and overridden region by region where edits, saved sculpts
 * or authored massifs and ridges apply. Reads go through Cell: it returns a stored region's tile
 * when one exists, and otherwise the template baseline raised by the strongest terrain feature.
 * Writes allocate a region filled with baseline tiles, record the prior array with the edit, and
 * OR change flags into a pending map that TakePending drains once per region. Revision and
 * WaterRevision rise on edits, loads, resets and feature changes, so callers can see that cached
 * geometry is stale.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace ValteTor.Core;

/// <summary>
/// The build landscape. A template supplies the baseline heightfield; edited
/// regions, cleared forest and authored terrain features are layered on top of it.
/// </summary>
public sealed class CityLandscape
{
    /// <summary>Half the side of the default buildable area, in blocks.</summary>
    public const int MaxBuildRadius = 1024;
    /// <summary>
    /// Equals 128 × 128, the number of region slots in the default window.
    /// </summary>
    public const int MaxRegions = 16384;

    /// <summary>The largest buildable radius.</summary>
    public const int WideBuildRadius = 6400;
    public const int MaxWideRegions = 65536;

    /// <summary>
    /// The block coordinate the buildable window is centred on. A region is
    /// allocated only when something edits in it.
    /// </summary>
    public const int Centre = MaxBuildRadius * 8;
    /// <summary>
    /// Height of the Flat template, the level the hills noise is added to, and the level at or
    /// below which a raised former sea tile is still sand.
    /// </summary>
    public const int BaseHeight = 40;
    public int BuildRadius => _buildRadius;

    /// <summary>
    /// Grow the buildable area. Every edited region and cleared-forest flag is
    /// kept at its absolute region address.
    /// </summary>
    public bool ExtendBuildArea(int radius)
    {
        // The radius must be a whole number of 16-block regions so the window edges fall on region
        // boundaries, and the window only ever grows; asking for the current radius succeeds
        // without work.
        if (radius < MaxBuildRadius || radius > WideBuildRadius || radius % 16 != 0) return false;
        if (radius < _buildRadius) return false;
        if (radius == _buildRadius) return true;
        // Example: a radius of 2048 gives a side of 256 regions and a first region of (8192 −
        // 2048) >> 4 = 384, where the default 1024 gave 128 regions from 448.
        int side = 2 * radius / 16, min = (Centre - radius) >> 4;
        if (_regions != null)
        {
            CityCell[][] regions = new CityCell[side * side][];
            for (int older = 0; older < _regions.Length; older++)
            {
                CityCell[] cells = _regions[older];
                if (cells == null) continue;
                // Each old slot is turned into its absolute region address and then into a slot of
                // the new window. Both windows are centred on the same block and the new one is no
                // smaller, so the result is always in range.
                int rx = _min + older % _side - min, rz = _min + older / _side - min;
                regions[rz * side + rx] = cells;
            }
            _regions = regions;
        }
        if (_bareForest != null)
        {
            // The cleared-forest bit array is rebuilt the same way, one bit per slot of the new
            // window.
            byte[] bare = new byte[(side * side + 7) / 8];
            for (int older = 0; older < _side * _side; older++)
            {
                if ((_bareForest[older >> 3] & (1 << (older & 7))) == 0) continue;
                int rx = _min + older % _side - min, bit = (_min + older / _side - min) * side + rx;
                bare[bit >> 3] |= (byte)(1 << (bit & 7));
            }
            _bareForest = bare;
        }
        // The window fields change only after both loops, because the loops read the old _side and
        // _min.
        _side = side; _min = min; _buildRadius = radius;
        return true;
    }
    public int MinimumHeight { get; }
    public int MaximumHeight { get; }
    public CityLandscapeTemplate Template { get; private set; }

    /// <summary>
    /// Bumped by every change to tiles, cleared forest or terrain features made through this class.
    /// </summary>
    public long Revision { get; private set; }
    /// <summary>
    /// Bumped when water may have changed: by Write only when a tile's water differs, and
    /// unconditionally by region replacement, loads, resets and feature changes.
    /// </summary>
    public long WaterRevision { get; private set; }
    public int EditedRegions { get; private set; }

    /// <summary>
    /// Called with block coordinates for each tree; a tree whose block returns true is hidden, and
    /// a null callback hides nothing.
    /// </summary>
    public Func<int, int, bool>? IsLocked { get; set; }

    /// <summary>
    /// An 8×8 block of tiles, stored row-major as z * 8 + x.
    /// </summary>
    public const int RegionCellCount = 64;
    const int AreaRegionSide = 128;
    /// <summary>
    /// 448: the first region of the default window, which spans blocks 7168 to 9215.
    /// </summary>
    const int AreaRegionMin = (Centre - MaxBuildRadius) / 16;
    internal const int CellSide = MaxBuildRadius;
    /// <summary>
    /// The same default window in tiles: 1024 tiles per side starting at tile 3584.
    /// </summary>
    internal const int CellMin = (Centre - MaxBuildRadius) / 2;
    /// <summary>
    /// The current region window; a slot index is (rz − _min) * _side + (rx − _min).
    /// </summary>
    int _side = AreaRegionSide, _min = AreaRegionMin;
    int _buildRadius = MaxBuildRadius;
    const int RegionAll = 0b111111;
    readonly Noise _noise;
    /// <summary>
    /// Accumulated change flags per absolute region address, waiting to be taken by TakePending.
    /// </summary>
    readonly Dictionary<(int, int), byte> _pending = new(CellComparer.Instance);
    /// <summary>
    /// Null until the first stored region; a null slot means the region shows its baseline plus
    /// features.
    /// </summary>
    CityCell[][]? _regions;
    readonly object _organicLock = new();
    /// <summary>
    /// Built lazily by Organic and rebuilt whenever Template no longer matches it.
    /// </summary>
    OrganicLand? _organic;
    readonly int _seed;
    readonly int _worldHeight;
    /// <summary>
    /// One bit per window slot, set when the region's procedural forest has been cleared; allocated
    /// on first use.
    /// </summary>
    byte[]? _bareForest;
    /// <summary>
    /// Trees generated for the feature layer held in _featureForestLayer, sorted by z then x;
    /// _featureForestChunks groups the same trees by region.
    /// </summary>
    CityProp[] _featureForest = [];
    TerrainFeatureLayer? _featureForestLayer;
    readonly Dictionary<(int X, int Z), CityProp[]> _featureForestChunks = [];
    TerrainFeatureLayer? _terrainFeatures;
    /// <summary>
    /// Water level of the shore templates: seabed tiles carry this water value, and FeatureCell
    /// uses it to recognise former sea.
    /// </summary>
    const int Sea = 34;

    internal const int MaximumTerrainFeatureTrees = 1500;
    public const int MaximumTerrainFeatures = 8;
    /// <summary>
    /// Half the side, in blocks, of the square around Centre that a feature's reach plus 16 must
    /// stay outside of.
    /// </summary>
    public const int TerrainFeatureBuildGuard = 1056;
    public const int MaximumTerrainFeatureText = 32768;
    public const string TerrainFeatureMinimumReader = "funcraft-native-terrain-features-v1";

    public CityLandscape(int seed, CityLandscapeTemplate template, int worldHeight)
    {
        // The landscape noise takes the seed XOR a fixed constant, so it differs from other noise
        // built from the same seed.
        _noise = new(seed ^ 0x4C414E44);
        // An unknown enum value falls back to Flat rather than failing.
        Template = IsValidTemplate(template) ? template : CityLandscapeTemplate.Flat;
        _seed = seed; _worldHeight = worldHeight;
        MinimumHeight = 3;
        // Example: a world height of 256 allows heights 3 to 244; a world height of 10 would give
        // −2, so the floor of MinimumHeight + 1 = 4 applies.
        MaximumHeight = Math.Max(MinimumHeight + 1, worldHeight - 12);
    }

    /// <summary>Whether a template value is a known one.</summary>
    public static bool IsValidTemplate(CityLandscapeTemplate template) => template is
        CityLandscapeTemplate.Flat or CityLandscapeTemplate.Hills or
        CityLandscapeTemplate.Island or CityLandscapeTemplate.Coast or
        CityLandscapeTemplate.Starter or
        CityLandscapeTemplate.MountainValley or CityLandscapeTemplate.CliffCoast or
        CityLandscapeTemplate.Archipelago or CityLandscapeTemplate.VolcanoIsland or
        CityLandscapeTemplate.Highlands;

    /// <summary>
    /// Any value not listed, including Flat, maps to "flat"; each name here is read back by
    /// TryParseTemplate.
    /// </summary>
    public static string TemplateName(CityLandscapeTemplate template) => template switch
    {
        CityLandscapeTemplate.Hills => "hills",
        CityLandscapeTemplate.Island => "island",
        CityLandscapeTemplate.Coast => "coast",
        CityLandscapeTemplate.Starter => "startstad",
        CityLandscapeTemplate.MountainValley => "valley",
        CityLandscapeTemplate.CliffCoast => "cliffs",
        CityLandscapeTemplate.Archipelago => "islands",
        CityLandscapeTemplate.VolcanoIsland => "volcano",
        CityLandscapeTemplate.Highlands => "highlands",
        _ => "flat"
    };

    public static bool TryParseTemplate(string? name, out CityLandscapeTemplate template)
    {
        // A null or unknown name maps to 255, which IsValidTemplate rejects, so the method returns
        // false and leaves 255 in the out value.
        template = name switch
        {
            "flat" => CityLandscapeTemplate.Flat,
            "hills" => CityLandscapeTemplate.Hills,
            "island" => CityLandscapeTemplate.Island,
            "coast" => CityLandscapeTemplate.Coast,
            "startstad" => CityLandscapeTemplate.Starter,
            "valley" => CityLandscapeTemplate.MountainValley,
            "cliffs" => CityLandscapeTemplate.CliffCoast,
            "islands" => CityLandscapeTemplate.Archipelago,
            "volcano" => CityLandscapeTemplate.VolcanoIsland,
            "highlands" => CityLandscapeTemplate.Highlands,
            _ => (CityLandscapeTemplate)255
        };
        return IsValidTemplate(template);
    }

    /// <summary>
    /// The test is half-open in block coordinates; with the default radius it accepts 7168 ≤ x &lt;
    /// 9216, and likewise for z.
    /// </summary>
    public bool InBuildArea(float x, float z) =>
        x >= Centre - _buildRadius && x < Centre + _buildRadius &&
        z >= Centre - _buildRadius && z < Centre + _buildRadius;

    /// <summary>World block coordinates; two blocks make a landscape tile.</summary>
    public CityCell Cell(int worldX, int worldZ) => CellAt(worldX >> 1, worldZ >> 1);
    /// <summary>
    /// Takes tile coordinates. The region is cx &gt;&gt; 3 and the tile within it is (cz &amp; 7) *
    /// 8 + (cx &amp; 7).
    /// </summary>
    internal CityCell CellAt(int cx, int cz)
    {
        // The array and the side are read into locals once, so a single lookup uses one consistent
        // array.
        CityCell[][]? regions = _regions;
        if (regions != null)
        {
            int side = _side, rx = (cx >> 3) - _min, rz = (cz >> 3) - _min;
            // The uint casts turn negative offsets into large values, so a single comparison
            // rejects both sides of the window.
            if ((uint)rx < side && (uint)rz < side && regions[rz * side + rx] is { } cells)
                return cells[(cz & 7) * 8 + (cx & 7)];
        }
        // A stored region is returned exactly as stored, so terrain features raise only tiles in
        // regions that have not been edited.
        return FeatureCell(cx, cz, BaselineCell(cx, cz));
    }

    public CityCell Baseline(int worldX, int worldZ) => BaselineCell(worldX >> 1, worldZ >> 1);
    /// <summary>
    /// Organic templates delegate to OrganicLand; Hills, Island and Coast are sampled at the tile's
    /// lower block corner, cx * 2.
    /// </summary>
    CityCell BaselineCell(int cx, int cz)
    {
        if (Template == CityLandscapeTemplate.Flat)
            return new((short)Math.Min(BaseHeight, MaximumHeight), CityGround.Grass, -1);
        if (IsOrganicTemplate(Template)) return Organic().Cell(cx, cz);
        int x = cx * 2, z = cz * 2;
        return Template switch
        {
            CityLandscapeTemplate.Hills => HillsCell(x, z),
            CityLandscapeTemplate.Island => IslandCell(x, z),
            _ => CoastCell(x, z)
        };
    }

    CityCell HillsCell(int x, int z)
    {
        float dx = x - Centre, dz = z - Centre;
        // The envelope is 0 within 36 blocks of Centre and rises linearly to 1 at 146 blocks, so
        // the middle stays at BaseHeight and the hills grow outward.
        float envelope = Math.Clamp((MathF.Sqrt(dx * dx + dz * dz) - 36f) / 110f, 0, 1);
        float broad = _noise.Fractal(x + 911, z - 417, 3, .0035f, 2, .5f);
        float ridge = _noise.Fractal(x - 233, z + 655, 2, .012f, 2, .5f);
        float offset = ((broad - .5f) * 58 + (ridge - .5f) * 7) * envelope;
        // Example: broad 0.8, ridge 0.6 and envelope 1 give 17.4 + 0.7 = 18.1, so the height is 58
        // and, being 18 above base, the ground is DarkGrass.
        int height = Math.Clamp(BaseHeight + (int)MathF.Round(offset), 36, MaximumHeight);
        int above = height - BaseHeight;
        CityGround ground = above >= 24 ? CityGround.Earth :
            above >= 15 || ridge > .68f ? CityGround.DarkGrass : CityGround.Grass;
        return new((short)height, ground, -1);
    }

    CityCell IslandCell(int x, int z)
    {
        float dx = x - Centre, dz = z - Centre;
        float n = _noise.Fractal(x + 1307, z - 911, 3, .004f, 2, .5f);
        // Land extends about 330 blocks from Centre, with noise moving the shore by up to ±85; for
        // example, 300 blocks out with noise 0.5 leaves an inland distance of 30.
        return ShoreCell(330 - MathF.Sqrt(dx * dx + dz * dz) + (n - .5f) * 170, n);
    }

    CityCell CoastCell(int x, int z)
    {
        float n = _noise.Fractal(x - 503, z + 1709, 3, .004f, 2, .5f);
        // The shoreline runs north–south about 190 blocks east of Centre, with noise moving it by
        // up to ±75; further east is sea.
        return ShoreCell(190 - (x - Centre) + (n - .5f) * 150, n);
    }

    CityCell ShoreCell(float inland, float noise)
    {
        // Seabed depth grows one block per 6 blocks offshore, capped at 7: an inland distance of
        // −30 gives 33 − 5 = 28, under water at Sea.
        if (inland < 0)
            return new((short)Math.Max(MinimumHeight, Sea - 1 - (int)MathF.Min(7, -inland / 6f)),
                CityGround.Sand, Sea);
        // Land rises from 35 to 40 over the first 70 blocks inland; an inland distance of 30 gives
        // 35 + round(2.14) = 37, which is above sand height, so grass.
        int height = Math.Min(MaximumHeight, 35 + (int)MathF.Round(MathF.Min(1, inland / 70f) * 5));
        return new((short)height, height <= 36 ? CityGround.Sand : noise > .62f ? CityGround.DarkGrass : CityGround.Grass, -1);
    }

    static bool Same(in CityCell a, in CityCell b) => a.Height == b.Height && a.Ground == b.Ground && a.Water == b.Water;
    /// <summary>
    /// A region counts as baseline only if all 64 tiles match the template, ignoring terrain
    /// features, since BaselineCell does not apply them.
    /// </summary>
    bool IsBaseline(CityCell[] region, int rx, int rz)
    {
        int left = rx * 8, top = rz * 8;
        for (int cell = 0; cell < RegionCellCount; cell++)
        {
            CityCell baseline = BaselineCell(left + (cell & 7), top + (cell >> 3));
            if (!Same(region[cell], baseline)) return false;
        }
        return true;
    }

    /// <summary>
    /// Turns an absolute region address into a slot of the current window, or −1 when it lies
    /// outside.
    /// </summary>
    int RegionIndex(int rx, int rz)
    {
        int x = rx - _min, z = rz - _min;
        if ((uint)x >= _side || (uint)z >= _side) return -1;
        return z * _side + x;
    }

    /// <summary>
    /// Always tests against the default 128-region window, whatever ExtendBuildArea has set.
    /// </summary>
    internal static bool CellInArea(int cx, int cz)
    {
        int rx = (cx >> 3) - AreaRegionMin;
        int rz = (cz >> 3) - AreaRegionMin;
        return (uint)rx < AreaRegionSide && (uint)rz < AreaRegionSide;
    }

    /// <summary>
    /// Copies each non-baseline region of the other landscape to the same absolute address here.
    /// The list names every such region found, including any that PutRegion drops because it is
    /// outside this window.
    /// </summary>
    internal List<(int X, int Z)> TakeOver(CityLandscape other)
    {
        List<(int, int)> regions = [];
        if (other._regions is null) return regions;
        for (int z = 0; z < other._side; z++)
            for (int x = 0; x < other._side; x++)
            {
                CityCell[]? cells = other._regions[z * other._side + x];
                if (cells is not { } || other.IsBaseline(cells, x + other._min, z + other._min)) continue;
                PutRegion(x + other._min, z + other._min, cells);
                regions.Add((x + other._min, z + other._min));
            }
        return regions;
    }

    /// <summary>
    /// Returns the live stored array, not a copy; null means outside the window or unedited.
    /// </summary>
    internal CityCell[]? RegionOf(int rx, int rz)
    {
        int index = _regions is null ? -1 : RegionIndex(rx, rz);
        return index < 0 ? null : _regions![index];
    }

    /// <summary>
    /// Yields absolute region addresses with the live arrays, in row-major slot order.
    /// </summary>
    public IEnumerable<(int X, int Z, CityCell[] Cells)> Regions()
    {
        if (_regions is null) yield break;
        for (int index = 0; index < _regions.Length; index++)
            if (_regions[index] is { } cells) yield return (_min + index % _side, _min + index / _side, cells);
    }

    public CityLandscapeEdit BeginEdit() => new(this);

    /// <summary>
    /// Returns false, and records nothing, when the tile is outside the window or already holds
    /// these values after clamping.
    /// </summary>
    internal bool Write(int cx, int cz, int height, CityGround ground, int water, CityLandscapeEdit edit)
    {
        height = Math.Clamp(height, MinimumHeight, MaximumHeight);
        // Water at or below the ground means a dry tile, stored as −1.
        if (water <= height) water = -1;
        int rx = cx >> 3, rz = cz >> 3, id = RegionIndex(rx, rz);
        if (id < 0) return false;
        _regions ??= new CityCell[_side * _side][];
        CityCell[]? owned = _regions[id];
        int cell = (cz & 7) * 8 + (cx & 7);
        CityCell old = owned?[cell] ?? BaselineCell(cx, cz);
        if (old.Height == height && old.Ground == ground && old.Water == water) return false;
        // The prior array, null for an unedited region, is recorded before anything changes, so
        // undo can restore it through PutRegion.
        edit.Record(rx, rz, owned);
        if (owned == null)
        {
            owned = new CityCell[RegionCellCount];
            // A new region starts as a full baseline copy, so only the written tile differs from
            // the template.
            for (int i = 0; i < RegionCellCount; i++) owned[i] = BaselineCell(rx * 8 + (i & 7), rz * 8 + (i >> 3));
            _regions[id] = owned;
            EditedRegions++;
        }
        owned[cell] = new((short)height, ground, (short)water);
        // Bit 16 marks any change, and bit 32 a height change. Bits 1, 2, 4 and 8 mark a tile on
        // the low-x, high-x, low-z or high-z border of its region. Example: tile (17, 24) has
        // local x 1 and local z 0, so a height change gives 16 | 32 | 4 = 52.
        byte mask = 0b10000;
        if (old.Height != height)
            mask |= (byte)(0b100000
                | ((cx & 7) == 0 ? 1 : 0) | ((cx & 7) == 7 ? 2 : 0)
                | ((cz & 7) == 0 ? 4 : 0) | ((cz & 7) == 7 ? 8 : 0));
        Mark(rx, rz, mask);
        Revision++;
        if (old.Water != water) WaterRevision++;
        return true;
    }

    /// <summary>
    /// Flags are ORed, so several writes before a TakePending merge into one mask.
    /// </summary>
    void Mark(int rx, int rz, byte mask) => _pending[(rx, rz)] = (byte)(_pending.GetValueOrDefault((rx, rz)) | mask);

    /// <summary>
    /// Removes the mask as it returns it, so each accumulated change is handed out once.
    /// </summary>
    internal bool TakePending(int rx, int rz, out byte mask) => _pending.Remove((rx, rz), out mask);

    /// <summary>Drop a region that is back to its baseline; otherwise return a copy of its cells.</summary>
    internal CityCell[]? SettleRegion(int rx, int rz)
    {
        // An out-of-window or unedited region gives null, the same as a region that has just been
        // dropped.
        int id = RegionIndex(rx, rz);
        CityCell[]? cells = id >= 0 && _regions is not null ? _regions[id] : null;
        if (cells is null) return null;
        if (IsBaseline(cells, rx, rz)) { _regions![id] = null; EditedRegions--; return null; }
        // A clone, so later writes into the live region cannot alter what the caller holds.
        return (CityCell[])cells.Clone();
    }

    /// <summary>Replace one region's cells, for an edit being undone or redone.</summary>
    internal void PutRegion(int rx, int rz, CityCell[]? cells)
    {
        int id = RegionIndex(rx, rz);
        if (id < 0) return;
        _regions ??= new CityCell[_side * _side][];
        // EditedRegions is kept equal to the number of non-null slots: it is incremented on null
        // to array and decremented on array to null.
        if (_regions[id] == null && cells != null) EditedRegions++;
        else if (_regions[id] != null && cells == null) EditedRegions--;
        // The caller's array is cloned so a snapshot held by an edit stays independent of later
        // writes.
        _regions[id] = cells is null ? null : (CityCell[])cells.Clone();
        // Every flag is set, because any tile of the replaced region may differ.
        Mark(rx, rz, 0b111111);
        Revision++;
        WaterRevision++;
    }

    /// <summary>
    /// Drops all stored regions, cleared forest, pending flags and features, and returns to the
    /// default window and radius.
    /// </summary>
    internal void Reset(CityLandscapeTemplate template)
    {
        _regions = null; _bareForest = null; _pending.Clear();
        _terrainFeatures = null;
        EditedRegions = 0; Template = template; _buildRadius = MaxBuildRadius;
        _side = AreaRegionSide; _min = AreaRegionMin;
        Revision++; WaterRevision++;
        // An organic cache is kept for an organic template; Organic rebuilds it anyway if its
        // template differs.
        if (!IsOrganicTemplate(template)) _organic = null;
    }

    public static bool IsOrganicTemplate(CityLandscapeTemplate template) =>
        template is CityLandscapeTemplate.Starter or CityLandscapeTemplate.MountainValley or
        CityLandscapeTemplate.CliffCoast or CityLandscapeTemplate.Archipelago or
        CityLandscapeTemplate.VolcanoIsland or CityLandscapeTemplate.Highlands;
    internal bool WithoutVolcanoMoat { get; init; }
    /// <summary>
    /// Double-checked lazy build. The volatile read lets the common path skip the lock, and the
    /// lock makes concurrent callers share one rebuilt OrganicLand.
    /// </summary>
    internal OrganicLand Organic()
    {
        OrganicLand? land = Volatile.Read(ref _organic);
        if (land is { } && land.Template == Template) return land;
        lock (_organicLock)
        {
            if (_organic is null || _organic.Template != Template)
                Volatile.Write(ref _organic, new OrganicLand(_seed, Template, _worldHeight, !WithoutVolcanoMoat));
            return _organic!;
        }
    }

    /// <summary>Stable cross-platform summary of the visible landscape.</summary>
    public ulong Print(int reach = 3000)
    {
        // FNV-1a 64-bit offset basis and prime, folded over whole field values rather than single
        // bytes. It samples every 14 blocks in x and every 22 in z; the default reach of 3000
        // gives 429 × 273 samples, including edits and features.
        ulong hash = 14695981039346656037UL;
        for (int x = Centre - reach; x < Centre + reach; x += 14)
            for (int z = Centre - reach; z < Centre + reach; z += 22)
            {
                CityCell c = Cell(x, z);
                hash = (hash ^ (uint)c.Height) * 1099511628211UL;
                hash = (hash ^ (byte)c.Ground) * 1099511628211UL;
                hash = (hash ^ (uint)c.Water) * 1099511628211UL;
            }
        return hash;
    }

    /// <summary>Waterfall records, excluding those that touch an edited region.</summary>
    public float[] Waterfalls()
    {
        // Non-organic templates have no waterfalls; with no stored regions the OrganicLand array
        // itself is returned.
        if (!IsOrganicTemplate(Template)) return [];
        float[] all = Organic().Falls;
        if (_regions is null) return all;
        List<float> kept = new(all.Length);
        // Records are seven floats; fields 0,1 and 3,4 are read as block positions of the two
        // ends, and a trailing partial record is ignored.
        for (int i = 0; i + 6 < all.Length; i += 7)
        {
            // A fall is dropped when either end lies in a stored region, since the sculpted
            // terrain may no longer match it.
            if (RegionOf((int)all[i] >> 4, (int)all[i + 1] >> 4) is not null ||
                RegionOf((int)all[i + 3] >> 4, (int)all[i + 4] >> 4) is not null) continue;
            for (int j = 0; j < 7; j++) kept.Add(all[i + j]);
        }
        return kept.ToArray();
    }

    /// <summary>
    /// False outside the window or before any forest has been cleared.
    /// </summary>
    bool ForestCleared(int rx, int rz) => _bareForest is not null &&
        RegionIndex(rx, rz) is var index && index >= 0 && (_bareForest[index >> 3] & (1 << (index & 7))) != 0;

    /// <summary>
    /// A tree stands only if its region, stud &gt;&gt; 5, is unedited and not cleared, and its
    /// block, stud &gt;&gt; 1, is not locked.
    /// </summary>
    bool TreeStands(in CityProp tree) =>
        RegionOf(tree.StudX >> 5, tree.StudZ >> 5) is null && !ForestCleared(tree.StudX >> 5, tree.StudZ >> 5) &&
        IsLocked?.Invoke(tree.StudX >> 1, tree.StudZ >> 1) != true;

    /// <summary>Standing procedural and generated trees in one region.</summary>
    internal void CollectForest(int chunkX, int chunkZ, List<CityProp> into)
    {
        if (!IsOrganicTemplate(Template)) return;
        // TileForest covers four regions per side, so trees are filtered to the one region asked
        // for.
        foreach (CityProp tree in Organic().TileForest(chunkX >> 2, chunkZ >> 2))
            if (tree.StudX >> 5 == chunkX && tree.StudZ >> 5 == chunkZ && TreeStands(tree))
                into.Add(tree);
        CollectTerrainFeatureForest(chunkX, chunkZ, into);
    }

    /// <summary>Every standing procedural or generated tree: x, ground y, z, kind. For audit rendering.</summary>
    public float[] StandingForest()
    {
        // Four floats per standing tree: x in blocks, ground height plus one, z in blocks and
        // variant; organic trees come first, then feature trees.
        if (!IsOrganicTemplate(Template)) return [];
        OrganicLand land = Organic();
        List<float> all = new(4096);
        foreach (CityProp tree in land.AllForest())
            if (TreeStands(tree))
            {
                all.Add(tree.StudX * 0.5f);
                all.Add(Cell(tree.StudX >> 1, tree.StudZ >> 1).Height + 1);
                all.Add(tree.StudZ * 0.5f);
                all.Add(tree.Variant);
            }
        foreach (CityProp tree in TerrainFeatureForest())
            if (TreeStands(tree))
            {
                all.Add(tree.StudX * 0.5f);
                all.Add(Cell(tree.StudX >> 1, tree.StudZ >> 1).Height + 1);
                all.Add(tree.StudZ * 0.5f);
                all.Add(tree.Variant);
            }
        return all.ToArray();
    }

    /// <summary>Clear the forest of every region within a radius that holds a procedural tree.</summary>
    public void ClearForest(float x, float z, float radius, List<(int X, int Z)>? cleared)
    {
        // Does nothing for non-organic templates or non-finite input.
        if (!IsOrganicTemplate(Template) || !float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(radius)) return;
        // The square around the circle is scanned. Example: (8200, 8200) with radius 20 covers
        // regions 511 to 513 on both axes, nine regions.
        int minRegionX = (int)MathF.Floor((x - radius) / 16), maxRegionX = (int)MathF.Floor((x + radius) / 16);
        int minRegionZ = (int)MathF.Floor((z - radius) / 16), maxRegionZ = (int)MathF.Floor((z + radius) / 16);
        OrganicLand land = Organic();
        for (int rz = minRegionZ; rz <= maxRegionZ; rz++)
            for (int rx = minRegionX; rx <= maxRegionX; rx++)
            {
                int id = RegionIndex(rx, rz);
                if (id < 0 || ForestCleared(rx, rz)) continue;
                bool catches = false;
                // Only a region holding at least one procedural tree is cleared, so clearing never
                // flags empty regions.
                foreach (CityProp tree in land.TileForest(rx >> 2, rz >> 2))
                    catches |= tree.StudX >> 5 == rx && tree.StudZ >> 5 == rz;
                if (!catches) continue;
                (_bareForest ??= new byte[(_side * _side + 7) / 8])[id >> 3] |= (byte)(1 << (id & 7));
                Mark(rx, rz, 0b111111);
                Revision++;
                cleared?.Add((rx, rz));
            }
    }

    public void SetForestCleared(int rx, int rz, bool bare)
    {
        int id = RegionIndex(rx, rz);
        // Outside the window, or already in the requested state, nothing is marked and Revision
        // does not change.
        if (id < 0 || ForestCleared(rx, rz) == bare) return;
        _bareForest ??= new byte[(_side * _side + 7) / 8];
        if (bare) _bareForest[id >> 3] |= (byte)(1 << (id & 7));
        else _bareForest[id >> 3] &= (byte)~(1 << (id & 7));
        Mark(rx, rz, 0b111111);
        Revision++;
    }

    /// <summary>Cleared regions, in row-major order, for saving.</summary>
    public IEnumerable<(int X, int Z)> ClearedForest()
    {
        // Addresses are absolute, so they can be restored after the window grows.
        if (_bareForest is null) yield break;
        for (int index = 0; index < _side * _side; index++)
            if ((_bareForest[index >> 3] & (1 << (index & 7))) != 0) yield return (_min + index % _side, _min + index / _side);
    }

    public double OrganicBuildMilliseconds => _organic?.BuildMilliseconds ?? 0;
    public int OrganicBakedCells => _organic?.BakedCells ?? 0;

    // ------------------------------------------------------------------
    // A sculpted region as text, for the saved file.
    // ------------------------------------------------------------------

    const int RawRegionBytes = RegionCellCount * 5;

    /// <summary>The largest accepted region text.</summary>
    public const int MaximumRegionTextLength = 1024;

    /// <summary>Compressed, so an ocean's worth of identical cells is a handful of bytes.</summary>
    public static string EncodeRegion(CityCell[] cells)
    {
        // Five bytes per tile: height as little-endian int16, ground as one byte, water as
        // little-endian int16, 320 bytes in all.
        Span<byte> raw = stackalloc byte[RawRegionBytes];
        for (int i = 0; i < RegionCellCount; i++)
        {
            Span<byte> b = raw.Slice(i * 5, 5);
            CityCell c = cells[i];
            BinaryPrimitives.WriteInt16LittleEndian(b, c.Height);
            b[2] = (byte)c.Ground;
            BinaryPrimitives.WriteInt16LittleEndian(b[3..], c.Water);
        }
        using MemoryStream compressed = new(RawRegionBytes);
        // The gzip stream must be disposed before reading the buffer so its trailer is written;
        // leaveOpen keeps the memory stream usable.
        using (GZipStream gzip = new(compressed, CompressionLevel.Optimal, leaveOpen: true)) gzip.Write(raw);
        // GetBuffer with the written length avoids copying the compressed bytes.
        return Convert.ToBase64String(compressed.GetBuffer(), 0, (int)compressed.Length);
    }

    /// <summary>Validates everything it reads. A hand-edited save cannot crash the build area.</summary>
    public bool TryLoadRegion(int rx, int rz, string text)
    {
        // Loading into a region that is already stored is refused, so a save cannot overwrite a
        // live edit.
        int index = RegionIndex(rx, rz);
        // Bound the base64 before decoding it, so a hand-edited save cannot force a large
        // allocation.
        if (index < 0 || string.IsNullOrEmpty(text) || text.Length > MaximumRegionTextLength || _regions?[index] is not null) return false;

        // 1024 base64 characters decode to at most 768 bytes.
        Span<byte> compressedText = stackalloc byte[1024];
        // A 1024-character base64 string decodes to at most 768 bytes, so the 1024-byte span
        // always fits.
        if (!Convert.TryFromBase64String(text, compressedText, out int compressedLength)) return false;

        // One byte larger than a region, so a payload that inflates past 320 bytes is read as 321
        // and rejected.
        byte[] raw = new byte[RawRegionBytes + 1];
        int read = 0;
        try
        {
            using GZipStream gzip = new(new MemoryStream(compressedText[..compressedLength].ToArray()), CompressionMode.Decompress);
            while (read < raw.Length)
            {
                int chunk = gzip.Read(raw, read, raw.Length - read);
                if (chunk == 0) break;
                read += chunk;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException) { return false; }
        // Short and overlong payloads both fail here.
        if (read != RawRegionBytes) return false;

        CityCell[] cells = new CityCell[RegionCellCount];
        for (int i = 0; i < RegionCellCount; i++)
        {
            ReadOnlySpan<byte> b = new(raw, i * 5, 5);
            int height = BinaryPrimitives.ReadInt16LittleEndian(b);
            int water = BinaryPrimitives.ReadInt16LittleEndian(b[3..]);
            CityGround ground = (CityGround)b[2];
            // Heights must be inside the landscape's range, water from −1 to MaximumHeight + 12,
            // and ground a known value.
            if (height < MinimumHeight || height > MaximumHeight || water < -1 ||
                water > MaximumHeight + 12 || !CityGrounds.IsValid(ground)) return false;
            // Water at or below the tile is normalised to −1, as Write does.
            cells[i] = new((short)height, ground, (short)(water <= height ? -1 : water));
        }
        // A region identical to the baseline is not a sculpture and is not stored.
        if (IsBaseline(cells, rx, rz)) return false;
        (_regions ??= new CityCell[_side * _side][])[index] = cells;
        EditedRegions++;
        Revision++;
        WaterRevision++;
        return true;
    }

    /// <summary>
    /// Rebuilds only when _terrainFeatures is a different object from the layer last built for, so
    /// repeated calls are cheap.
    /// </summary>
    internal IReadOnlyList<CityProp> TerrainFeatureForest()
    {
        TerrainFeatureLayer? layer = _terrainFeatures;
        if (!ReferenceEquals(layer, _featureForestLayer))
        {
            _featureForestLayer = layer;
            _featureForest = [];
            _featureForestChunks.Clear();
            if (layer is null) return _featureForest;
            HashSet<(int X, int Z)> seenRegions = [];
            PriorityQueue<CityProp, (float Suitability, int X, int Z)> best = new();
            // Features are visited in ordinal id order, so the result does not depend on their
            // order in the layer.
            foreach (TerrainFeatureState state in layer.Features.OrderBy(f => f.Definition.Id, StringComparer.Ordinal))
                foreach ((int rx, int rz) in state.Regions())
                {
                    // A region inside several envelopes is handled once, by the first feature in
                    // id order that does not block it.
                    if (state.IsBlocked(rx, rz) || !seenRegions.Add((rx, rz))) continue;
                    // Region centre in blocks; the tallest feature there owns the region and
                    // supplies its noise.
                    float tileX = rx * 16 + 8, tileZ = rz * 16 + 8;
                    float raw = 0; TerrainFeatureState? owner = null;
                    foreach (TerrainFeatureState candidate in layer.Features)
                    {
                        float c = candidate.Amount(tileX, tileZ);
                        if (c > raw) { raw = c; owner = candidate; }
                    }
                    // Regions where the tallest feature adds under four blocks get no trees.
                    if (owner is null || raw < 4) continue;
                    Noise noise = owner.Noise;
                    float density = noise.Fractal(tileX - Centre + 1831, tileZ - Centre - 791, 2, .008f, 2, .5f);
                    if (density < .43f) continue;
                    int trees = 3;
                    for (int i = 0; i < trees; i++)
                    {
                        float chance = noise.Rand(rx, rz, 963 + i * 7);
                        // Each of three slots keeps its tree when its random roll is within
                        // (density − 0.38) × 2.8. Example: density 0.6 accepts rolls up to 0.616.
                        if (chance > Math.Clamp((density - .38f) * 2.8f, 0, 1)) continue;
                        // Stud positions, two per block and 32 per region: x in three 6-stud bands
                        // from 7, z within 7 to 24.
                        int wx = rx * 32 + 7 + i * 6 + (int)(noise.Rand(rx, rz, 964 + i * 7) * 6);
                        int wz = rz * 32 + 7 + (int)(noise.Rand(rx, rz, 965 + i * 7) * 18);
                        int cx = wx >> 1, cz = wz >> 1;
                        float treeAmount = owner.Amount(cx + .5f, cz + .5f);
                        // Trees grow only where the feature adds at least four blocks and at most
                        // 58% of its rise, keeping upper slopes bare.
                        if (treeAmount < 4 || treeAmount > owner.Definition.Rise * 0.58f) continue;
                        CityCell c = Cell(cx, cz);
                        // The tile must be dry, above height 38 and grassy or earthy; slope is the
                        // larger height step two blocks along x or z, at most 3.
                        bool inlandGrowth = c.Water <= c.Height && c.Height > 38 &&
                            c.Ground is CityGround.Grass or CityGround.Earth or CityGround.DarkGrass;
                        if (!inlandGrowth) continue;
                        int slope = Math.Max(Math.Abs(Cell(cx + 2, cz).Height - c.Height),
                            Math.Abs(Cell(cx, cz + 2).Height - c.Height));
                        if (slope > 3) continue;
                        CityProp tree = new(0, CityPropKind.TreeFir,
                            (byte)Math.Min(2, (int)(noise.Rand(rx, rz, 966 + i * 7) * 3)), wx, -1, wz, 0);
                        // The priority is the negated roll, then position. Once over the cap, the
                        // tree with the highest roll is removed, so the 1500 lowest rolls survive.
                        best.Enqueue(tree, (-chance, wx, wz));
                        if (best.Count > MaximumTerrainFeatureTrees) best.Dequeue();
                    }
                }
            List<CityProp> ordered = new(best.Count);
            while (best.TryDequeue(out CityProp tree, out _)) ordered.Add(tree);
            // Sorted by z then x, and grouped by region for CollectForest.
            _featureForest = ordered.OrderBy(t => t.StudZ).ThenBy(t => t.StudX).ToArray();
            foreach (IGrouping<(int X, int Z), CityProp> group in _featureForest.GroupBy(t => (t.StudX >> 5, t.StudZ >> 5)))
                _featureForestChunks.Add(group.Key, group.ToArray());
        }
        return _featureForest;
    }

    void CollectTerrainFeatureForest(int chunkX, int chunkZ, List<CityProp> into)
    {
        // Called for its side effect of building the cache for the current layer.
        TerrainFeatureForest();
        if (_featureForestChunks.TryGetValue((chunkX, chunkZ), out CityProp[]? trees))
            foreach (CityProp tree in trees)
                if (TreeStands(tree)) into.Add(tree);
    }

    internal TerrainFeatureLayer? TerrainFeatures => _terrainFeatures;
    public int TerrainFeatureCount => _terrainFeatures?.Features.Length ?? 0;
    /// <summary>
    /// Checks that the id is valid and the kind is massif or ridge. Position, reach, half-width,
    /// rise, yaw and roughness must be finite and in range, with the half-width no larger than the
    /// reach. The reach plus 16 must not touch the guarded square, and the feature must keep at
    /// least 760 + reach + 16 blocks from offset (−180, −20). Example: X 1400, Z 0 and reach 200
    /// give a 344-block gap against 216.
    /// </summary>
    internal static bool ValidTerrainFeature(CityTerrainFeature? f) =>
        f is not null && TerrainId(f.Id) && f.Kind is "massif" or "ridge" &&
        Math.Abs((long)f.X) <= 4096 && Math.Abs((long)f.Z) <= 4096 &&
        f.Seed >= 0 && double.IsFinite(f.Reach) &&
        f.Reach is >= 128 and <= 600 &&
        double.IsFinite(f.HalfWidth) && f.HalfWidth >= 64 &&
        f.HalfWidth <= f.Reach &&
        double.IsFinite(f.Rise) && f.Rise is >= 8 and <= 160 &&
        double.IsFinite(f.Yaw) && f.Yaw is >= -180 and <= 180 &&
        double.IsFinite(f.Roughness) && f.Roughness is >= 0 and <= 1 &&
        // A feature stands clear of the guarded build area.
        !(Math.Max(0, Math.Abs(f.X) - TerrainFeatureBuildGuard) is var dxv &&
          Math.Max(0, Math.Abs(f.Z) - TerrainFeatureBuildGuard) is var dzv &&
          dxv * (double)dxv + dzv * (double)dzv < (f.Reach + 16) * (f.Reach + 16)) &&
        Math.Sqrt((f.X + 180) * (f.X + 180) + (f.Z + 20) * (f.Z + 20)) >=
            (760 + f.Reach + 16);
    /// <summary>
    /// Ids are 1–64 chars.
    /// </summary>
    internal static bool TerrainId(string? s) => s is not null && s.Length is > 0 and <= 64 &&
        s.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-');

    /// <summary>
    /// Replacing the layer invalidates the feature forest cache through its reference check.
    /// </summary>
    internal void SetTerrainFeatures(TerrainFeatureLayer layer) { _terrainFeatures = layer; Revision++; WaterRevision++; }

    CityCell FeatureCell(int cx, int cz, CityCell baseline)
    {
        TerrainFeatureLayer? layer = _terrainFeatures;
        if (layer is null) return baseline;
        // Features are sampled at the tile centre; only the strongest one applies, so overlaps
        // never sum.
        float wx = cx * 2 + 1, wz = cz * 2 + 1;
        float authored = 0; TerrainFeatureState? feature = null;
        foreach (TerrainFeatureState candidate in layer.Features)
        {
            float amount = candidate.Amount(wx, wz);
            if (amount > authored) { authored = amount; feature = candidate; }
        }
        // Whole blocks are added, capped at MaximumHeight; a tile that is not raised keeps its
        // baseline exactly.
        int height = Math.Min(MaximumHeight, baseline.Height + (int)MathF.Floor(authored));
        if (height <= baseline.Height) return baseline;
        float slope = MathF.Max(MathF.Abs(feature!.Amount(wx + 2, wz) - authored), MathF.Abs(feature.Amount(wx, wz + 2) - authored));
        float stone = feature.Noise.Value(wx * .014f, wz * .014f);
        // Example: baseline 40, amount 30.7 and rise 60 give height 70; since 30.7 exceeds 0.43 ×
        // 60 = 25.8, the ground is Rock.
        CityGround ground = height <= BaseHeight && baseline.Water == Sea ? CityGround.Sand :
            height > 204 ? CityGround.Snow :
            slope > 1.5f || authored > feature.Definition.Rise * .43f ? CityGround.Rock :
            slope > .7f || stone > .66f ? CityGround.Earth :
            baseline.Water == Sea ? CityGround.Grass : baseline.Ground;
        // Water survives only where it is still above the raised ground.
        return new((short)height, ground, baseline.Water > height ? baseline.Water : (short)-1);
    }

    internal string? SaveTerrainFeatures()
    {
        if (_terrainFeatures is not { } layer) return null;
        // A header of key and hash, then one line per feature with eleven pipe-separated fields;
        // the whole text is UTF-8 and then base64.
        StringBuilder text = new(layer.Key + "|" + layer.Hash + "\n");
        foreach (TerrainFeatureState state in layer.Features)
        {
            CityTerrainFeature f = state.Definition;
            // Invariant culture and round-trip formatting let LoadTerrainFeatures parse the
            // doubles back exactly.
            text.Append(FormattableString.Invariant($"{f.Id}|{f.Kind}|{f.X}|{f.Z}|{f.Reach:R}|{f.HalfWidth:R}|{f.Rise:R}|{f.Yaw:R}|{f.Seed}|{f.Roughness:R}|{Convert.ToBase64String(state.Blocked)}\n"));
        }
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text.ToString()));
    }

    internal bool LoadTerrainFeatures(string? encoded)
    {
        // Only the Starter template accepts features, and the encoded text is capped before
        // decoding.
        if (Template != CityLandscapeTemplate.Starter || encoded is null ||
            encoded.Length is <= 0 or > MaximumTerrainFeatureText) return false;
        try
        {
            string[] rows = Encoding.UTF8.GetString(Convert.FromBase64String(encoded))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The header plus one to MaximumTerrainFeatures rows.
            if (rows.Length is < 2 or > MaximumTerrainFeatures + 1) return false;
            string[] head = rows[0].Split('|');
            // The key must be a valid id and the hash exactly 64 hex digits.
            if (head.Length != 2 || !TerrainId(head[0]) || head[1].Length != 64 ||
                !head[1].All(Uri.IsHexDigit)) return false;
            List<TerrainFeatureState> states = [];
            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (string row in rows.Skip(1))
            {
                string[] p = row.Split('|');
                if (p.Length != 11) return false;
                static int I(string s) => int.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                CityTerrainFeature feature = new(p[0], p[1], I(p[2]), I(p[3]), D(p[4]), D(p[5]), D(p[6]), D(p[7]), I(p[8]), D(p[9]));
                // Each definition must pass validation and have a unique id; any failure rejects
                // the whole layer.
                if (!ValidTerrainFeature(feature) || !ids.Add(feature.Id)) return false;
                TerrainFeatureState empty = new(feature);
                byte[] blocked = Convert.FromBase64String(p[10]);
                // The blocked bits must match the box size that the definition itself produces.
                if (blocked.Length != empty.Blocked.Length) return false;
                states.Add(new(feature, blocked));
            }
            SetTerrainFeatures(new TerrainFeatureLayer(head[0], head[1], states.ToArray()));
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException) { return false; }
    }

    public CityVolcanoFeature? StarterVolcano =>
        Template == CityLandscapeTemplate.Starter ? OrganicLand.StarterVolcanoFeature : null;

    /// <summary>One authored massif or ridge, with the regions in which it has been blocked.</summary>
    internal sealed class TerrainFeatureState
    {
        internal readonly CityTerrainFeature Definition;
        internal readonly int MinX;
        internal readonly int MinZ;
        internal readonly int Side;
        internal readonly byte[] Blocked;
        internal readonly Noise Noise;
        internal readonly float Cos;
        internal readonly float Sin;
        bool _hasBlocked;

        internal TerrainFeatureState(CityTerrainFeature f, byte[]? blocked = null)
        {
            Definition = f;
            // The first region of a box around the reach circle with a 32-block margin. Example: X
            // 1400 and reach 200 give floor(9360 / 16) = 585.
            MinX = (int)Math.Floor((Centre + f.X - f.Reach - 32) / 16);
            MinZ = (int)Math.Floor((Centre + f.Z - f.Reach - 32) / 16);
            // That example's box is ceil(464 / 16) + 2 = 31 regions per side, with one bit per
            // region in Blocked.
            Side = (int)Math.Ceiling((2 * f.Reach + 64) / 16) + 2;
            Blocked = blocked ?? new byte[(Side * Side + 7) / 8];
            // Cached so Amount can skip the neighbour scan when nothing is blocked.
            _hasBlocked = Blocked.Any(b => b != 0);
            Noise = new(f.Seed ^ 0x54455252);
            float yaw = (float)(f.Yaw * Math.PI / 180);
            Cos = MathF.Cos(yaw);
            Sin = MathF.Sin(yaw);
        }

        /// <summary>
        /// Takes absolute region addresses; anything outside the box is unblocked.
        /// </summary>
        internal bool IsBlocked(int x, int z)
        {
            x -= MinX;
            z -= MinZ;
            return (uint)x < Side && (uint)z < Side && (Blocked[(z * Side + x) >> 3] & (1 << ((z * Side + x) & 7))) != 0;
        }

        /// <summary>
        /// Unlike IsBlocked there is no range check, so the address must lie inside the box.
        /// </summary>
        internal void Block(int x, int z)
        {
            int index = (z - MinZ) * Side + x - MinX;
            Blocked[index >> 3] |= (byte)(1 << (index & 7));
            _hasBlocked = true;
        }

        internal bool RegionInEnvelope(int x, int z)
        {
            // Clamps the feature centre into the region's square to get the nearest point, then
            // compares its distance with the reach.
            float dx = Math.Clamp(Centre + Definition.X, x * 16, (x + 1) * 16) - (Centre + Definition.X);
            float dz = Math.Clamp(Centre + Definition.Z, z * 16, (z + 1) * 16) - (Centre + Definition.Z);
            return dx * dx + dz * dz < Definition.Reach * Definition.Reach;
        }

        internal IEnumerable<(int X, int Z)> Regions()
        {
            for (int z = MinZ; z < MinZ + Side; z++)
                for (int x = MinX; x < MinX + Side; x++)
                    if (RegionInEnvelope(x, z)) yield return (x, z);
        }

        /// <summary>Height this feature adds at a world position, faded near blocked regions.</summary>
        internal float Amount(float worldX, float worldZ)
        {
            CityTerrainFeature f = Definition;
            float dx = worldX - Centre - f.X, dz = worldZ - Centre - f.Z;
            // Zero outside the reach circle and inside any blocked region.
            if (dx * dx + dz * dz >= f.Reach * f.Reach || IsBlocked((int)worldX >> 4, (int)worldZ >> 4)) return 0;
            // Rotates by yaw into along-axis and across-axis distances, scaled by reach and
            // half-width so the outline is a unit ellipse.
            float along = (dx * Cos + dz * Sin) / (float)f.Reach;
            float across = (-dx * Sin + dz * Cos) / (float)f.HalfWidth;
            // The axis bends by up to ±0.11 across, varying along its length.
            float wander = (Noise.Value(along * 3 + 17, 4.3f) - .5f) * .22f;
            float bent = across - wander;
            float distance = MathF.Sqrt(along * along + bent * bent);
            if (distance >= 1) return 0;
            // A smoothstep that ramps over the outer 40% of the ellipse, reaching 1 at distance
            // 0.6.
            float edge = Math.Clamp((1 - distance) * 2.5f, 0, 1);
            edge = edge * edge * (3 - 2 * edge);
            // A ridge peaks along its bent axis; a massif peaks at its centre.
            float profile = f.Kind == "ridge" ? MathF.Max(0, 1 - MathF.Abs(bent) * 1.6f) : MathF.Max(0, 1 - distance);
            float detail = .62f + .38f * Noise.Fractal(along * 270 + 91, across * 230 - 37, 3, .012f, 2, .5f);
            float crest = 1 - MathF.Abs(Noise.Value(along * 14 + 5, bent * 10 - 2) * 2 - 1);
            // A second smoothstep fades the outer quarter of the reach circle, so the shape
            // reaches zero before the circle's edge.
            float rim = Math.Clamp((1 - MathF.Sqrt(dx * dx + dz * dz) / (float)f.Reach) * 4, 0, 1);
            rim = rim * rim * (3 - 2 * rim);
            // Detail scales between 0.62 and 1, and roughness lowers crests by up to 30%.
            float shape = edge * rim * (.3f + .7f * profile) * detail * (1 - (float)f.Roughness * .3f * crest);
            if (!_hasBlocked) return (float)f.Rise * Math.Clamp(shape, 0, 1);
            // Within 32 blocks of a blocked region the height fades. Only the 5 × 5 regions around
            // the point are searched, and 32 means no blocked region is near.
            float nearest = 32;
            int regionX = (int)worldX >> 4, regionZ = (int)worldZ >> 4;
            for (int z = regionZ - 2; z <= regionZ + 2; z++)
                for (int x = regionX - 2; x <= regionX + 2; x++)
                    if (IsBlocked(x, z))
                    {
                        float ox = worldX - Math.Clamp(worldX, x * 16, (x + 1) * 16);
                        float oz = worldZ - Math.Clamp(worldZ, z * 16, (z + 1) * 16);
                        nearest = MathF.Min(nearest, MathF.Sqrt(ox * ox + oz * oz));
                    }
            float fade = nearest / 32;
            // Smoothstep of the distance fraction. Example: 16 blocks gives 0.5, and 8 blocks
            // gives 0.25² × 2.5 ≈ 0.16.
            fade = fade * fade * (3 - 2 * fade);
            return (float)f.Rise * Math.Clamp(shape, 0, 1) * fade;
        }
    }

    /// <summary>
    /// The layer's identity doubles as the cache key for TerrainFeatureForest, so a change must
    /// come as a new instance.
    /// </summary>
    internal sealed record TerrainFeatureLayer(string Key, string Hash, TerrainFeatureState[] Features);
}
