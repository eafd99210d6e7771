/*
 * Computes the surface height of each terrain column and generates the brick part placements for
 * one chunk. Height comes from LegacySurfaceBlock, and SurfaceBlock then passes it through a fixed
 * chain of ground overrides, each taking the previous result. Generate walks the chunk's 8×8
 * columns and stacks support bricks and a top plate on each. It records where each column's parts
 * start, then runs correction and append passes in a fixed order, handing them those recorded
 * indices. A non-null _ownCity sends heights, water and generation down a separate own-city path
 * instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// The first threshold that matches wins, measured from base height 40. For example,
    /// surfaceBlock 60 gives relief 20, which is below 24, so the result is WoolGreen unless
    /// SnowRelief or RockRelief is 20 or less.
    /// </summary>
    public static BlockType ReliefBlock(int surfaceBlock)
    {
        int relief = surfaceBlock - 40;
        if (relief >= SnowRelief) return BlockType.WoolWhite;
        if (relief >= RockRelief) return BlockType.StoneBricks;
        if (relief >= 24) return BlockType.Chocolate;
        return BlockType.WoolGreen;
    }
    public bool TownLandmarksEnabled { get; set; } = true;
    private readonly Dictionary<(int, int), HashSet<int>> _arcadeGreenerySlots = new();
    private int _facadeWall = 1;
    private readonly ConcurrentDictionary<(int, int), ulong[]> _authoredFigureGroundRetired = new();
    /// <summary>
    /// Lantern lists per chunk key; _cityLightIds indexes the same lanterns by a long id.
    /// </summary>
    private readonly Dictionary<(int, int), List<CityLantern>> _cityLightChunks = new();
    private readonly Dictionary<long, CityLantern> _cityLightIds = new();
    private readonly Dictionary<(int, int), int> _scenerySuffix = new(CellComparer.Instance);
    private readonly Dictionary<int, CityLantern> _sceneryLights = new();
    /// <summary>
    /// Placements and platforms per chunk share CellComparer, so lookups must use the same (chunkX,
    /// chunkZ) tuples that writers used.
    /// </summary>
    private readonly Dictionary<(int, int), List<BrickPartPlacement>> _sites = new(CellComparer.Instance);
    private readonly Dictionary<(int, int), List<(int Slot, int X, int Y, int Z, BlockType Original)>> _localBindings =
        new(CellComparer.Instance);
    private readonly Dictionary<long, (int X, int Y, int Z, BlockType Original)> _bindings = new();
    private readonly Dictionary<(int StudX, int PlateY, int StudZ), int> _floorSlots = new();
    /// <summary>
    /// Read by LegacySurfaceBlock with the chunk of the stud coordinate (block × 2), so platforms
    /// must be filed under the chunk that holds the surface columns they flatten.
    /// </summary>
    private readonly Dictionary<(int, int), List<SitePlatform>> _platforms = new(CellComparer.Instance);
    /// <summary>
    /// Flat copy of every platform; BuildPlatformCells indexes it the first time PlatformDistance
    /// runs, and that index is then kept.
    /// </summary>
    private readonly List<SitePlatform> _allPlatforms = new();
    /// <summary>
    /// Rectangular pads that force ground 40 in layout version 8 and later; the bounds are in
    /// coordinates relative to Centre.
    /// </summary>
    private readonly Dictionary<(int, int), List<BrickCityPlan.Bounds>> _compactPads = new(CellComparer.Instance);
    /// <summary>
    /// The seed drives all noise, so equal seeds give equal terrain. A non-null Landscape switches
    /// Earth heights, water and chunk generation to the own-city path.
    /// </summary>
    public BrickPartsTerrainSource(World world)
    {
        _world = world;
        _seed = world.Seed;
        _noise = new Noise(_seed);
        _ownCity = world.Landscape;
    }

    /// <summary>
    /// Outermost step of the height chain: the jungle override is applied last, on top of every
    /// other layer.
    /// </summary>
    public int SurfaceBlock(int x, int z) => JungleSurfaceBlock(
        x, z, PublishedV28SurfaceBlock(x, z));

    private readonly ConcurrentDictionary<(int, int), ulong[]>
        _disneyHistoryRetired = new();
    private readonly Dictionary<(int, int), HashSet<int>>
        _publishedFireFountain = new();
    private readonly ConcurrentDictionary<(int, int), ulong[]>
        _jungleRetired = new();

    private readonly ConcurrentDictionary<(int, int), ulong[]>
        _newDistrictRetired = new();
    private readonly Dictionary<(int, int), int> _ownLandEnd = new(CellComparer.Instance);
    private readonly Dictionary<(int, int), int> _skylineGeneratedStarts = new(CellComparer.Instance);
    private readonly Dictionary<(int, int), List<BrickPartPlacement>> _toyStoryLandscape = new();
    private readonly ConcurrentDictionary<(int, int), (int Count, IReadOnlyList<BrickPartPlacement> Parts)>
        _toyStoryLandscapeSuffix = new();
    private readonly ConcurrentDictionary<(int, int), int> _toyStoryLandscapeStarts = new();

    /// <summary>
    /// Each step below wraps the one before it. The order is legacy, then canyon venue, new
    /// district, Disney history, authored figure ground, and finally jungle in SurfaceBlock. A
    /// later layer sees and may replace every earlier result.
    /// </summary>
    private int PublishedSurfaceBlock(int x, int z) =>
        CanyonVenueGround(x, z, LegacySurfaceBlock(x, z));

    private int PublishedV7SurfaceBlock(int x, int z) =>
        NewDistrictGround(x, z, PublishedSurfaceBlock(x, z));

    private int PublishedV10SurfaceBlock(int x, int z) =>
        DisneyHistoryGround(x, z, PublishedV7SurfaceBlock(x, z));

    private int PublishedV28SurfaceBlock(int x, int z) =>
        AuthoredFigureGround(x, z, PublishedV10SurfaceBlock(x, z));

    private int LegacySurfaceBlock(int x, int z)
    {
        // The attached provenance field owns published ground only where its proven cover is
        // populated and not retired; every legacy/generated/parts surface remains behind it.
        if (_world.TryGetSurfaceChartGround(x, z, out var charted))
        {
            return charted;
        }
        // Moon and any other non-Earth body get gentle noise relief around 46 and 54; only Earth
        // consults the plans below.
        switch (_world.SpaceBodyAt(x, z))
        {
            case SpaceBody.Moon: return 46 + (int)(_noise.Fractal(x, z, 2, 0.003f, 2f) * 6);
            case SpaceBody.Earth:
                if (_ownCity != null)
                {
                    // Own-city heights are returned as stored and skip every later check.
                    var height = _ownCity.Cell(x, z).Height;
                    return height;
                }
                // These feature grounds are tested in order, and the first that yields a value
                // wins over the town plan and everything after it.
                if (_world.PartsLayoutVersion >= 9 && RidderburchtUnderground(x, z) is { } ridderburchtGround) return ridderburchtGround;
                if (_world.PartsLayoutVersion >= 9 && CultureTunnelGround(x, z) is { } cultureGround) return cultureGround;
                if (_world.PartsLayoutVersion >= 9 && NinjagoCanalGround(x, z) is { } ninjagoGround) return ninjagoGround;
                if (_world.PartsLayoutVersion >= 9 && BrickRealTownPlan.PublishedTerrainContainsWorld(x, z))
                {
                    return BrickRealTownPlan.GroundAtWorld(x, z);
                }
                if (ReferenceScenes && ReferenceGround(x, z) is { } referenceGround) return referenceGround;
                // Layout version 8 and later replaces the older fixed-shape Earth rules that
                // follow this block.
                if (_world.PartsLayoutVersion >= 8)
                {
                    if (_compactPads.TryGetValue((BrickPartWorld.ChunkOfStud(x * 2),
                            BrickPartWorld.ChunkOfStud(z * 2)), out var compact))
                    {
                        // Any pad containing the column flattens it to 40, even ahead of
                        // platforms.
                        foreach (var pad in compact)
                        {
                            if (pad.Contains(x - Centre, z - Centre)) return 40;
                        }
                    }
                    if (_platforms.TryGetValue((BrickPartWorld.ChunkOfStud(x * 2),
                            BrickPartWorld.ChunkOfStud(z * 2)), out var landings))
                    {
                        foreach (var p in landings)
                        {
                            // Rotates the offset into the site's own frame by its quarter turns.
                            // For example, with 1 turn, lx 3 and lz 0 give px 0 and pz -3, so the
                            // footprint test below works for any facing.
                            int lx = x - p.Site.X, lz = z - p.Site.Z;
                            (int px, int pz) = (p.Site.QuarterTurns & 3) switch
                            {
                                1 => (lz, -lx),
                                2 => (-lx, -lz),
                                3 => (-lz, lx),
                                _ => (lx, lz)
                            };
                            // The footprint reaches 2 behind and 4 ahead on each axis, and on the
                            // front it reaches at least Front + 7. With RadiusX 5, px from -7 to 9
                            // is levelled to the site's BaseY.
                            if (px >= -p.RadiusX - 2 && px <= p.RadiusX + 4 && pz >= -p.RadiusZ - 2 &&
                                pz <= Math.Max(p.RadiusZ + 4, p.Front + 7)) return p.Site.BaseY;
                        }
                    }
                    if (!BrickCompactCityPlan.ContainsWorld(x, z))
                    {
                        // edge is the largest distance past any side of the compact city bounds.
                        // For example, with MaxX 100 and west 130, edge is 30.
                        var c0 = BrickCompactCityPlan.Bounds;
                        int west = x - Centre, north = z - Centre;
                        int edge = Math.Max(Math.Max(c0.MinX - west, west - c0.MaxX),
                            Math.Max(c0.MinZ - north, north - c0.MaxZ));
                        // Floor keeps negative coordinates on the same 2-block grid, so each pair
                        // of columns shares one sample; for example, x = -3 samples at -4 + 1903.
                        float outer = _noise.Fractal(
                            (int)Math.Floor(x / 2.0) * 2 + 1903, (int)Math.Floor(z / 2.0) * 2 - 3371, 2, 0.0017f, 2f);
                        if (_world.PartsLayoutVersion >= 9)
                        {
                            // Each override below gets the current groundY and replaces it only
                            // when it returns a value. Order matters, since later rules build on
                            // earlier ones, and only the canyon, new-area and volcano results are
                            // capped.
                            int groundY = DetailLandscape(x, z, edge, outer);
                            if (ConnectionsLandscape(x, z, groundY) is { } connected) groundY = connected;
                            if (BrickRealTownPlan.CountryRiverGround(
                                    x - BrickRealTownPlan.OriginX + 0.5f,
                                    z - BrickRealTownPlan.OriginZ + 0.5f) is { } riverBottom && riverBottom <
                                groundY)
                            {
                                // The river bottom is blended in only where it lies below the
                                // land, and it is faded out near platforms. For example, with
                                // groundY 60, a bottom of 36 and a platform 32 away, t = 0.5 and
                                // the ground becomes 48; within 8 the land is kept.
                                groundY = (int)MathF.Round(groundY +
                                    (riverBottom - groundY) * Math.Clamp((PlatformDistance(x, z) - 8) / 48f, 0f, 1f));
                            }
                            // The is var pattern always matches, so only the non-zero test decides
                            // whether the adjustment is applied.
                            if (BrickRealTownPlan.RegionElevationNearWorld(x, z) is var adjustment && adjustment != 0)
                            {
                                groundY = (int)MathF.Round(groundY + adjustment);
                            }
                            if (GrandCanyonGround(x, z, groundY) is { } grandGround)
                            {
                                // Raised features are capped so they stay
                                // 12 below the world height.
                                groundY = Math.Min(_world.Height - 12, grandGround);
                            }
                            if (NewAreasGround(x, z, groundY) is { } newAreasGround)
                            {
                                groundY = Math.Min(_world.Height - 12, newAreasGround);
                            }
                            if (LakeMoreGround(x, z, groundY) is { } lakeGround)
                            {
                                groundY = lakeGround;
                            }
                            if (StrandGround(x, z, groundY) is { } parabahnGround)
                            {
                                groundY = parabahnGround;
                            }
                            if (ScienceGround(x, z, groundY) is { } scienceGround)
                            {
                                groundY = scienceGround;
                            }
                            if (VolcanoGround(x, z, groundY) is { } volcanoGround)
                            {
                                groundY = Math.Min(_world.Height - 12, volcanoGround);
                            }
                            if (PetraGround(x, z, groundY) is { } petraGround)
                            {
                                groundY = petraGround;
                            }
                            if (IndyGround(x, z, groundY) is { } indyGround)
                            {
                                groundY = indyGround;
                            }
                            if (ConnectionsGround(x, z, groundY) is { } connectionGround) groundY = connectionGround;
                            return groundY;
                        }
                        // Version 8 without the version 9 rules: the noise ranges ±10 around 40,
                        // fading in over the first 96 blocks past the city edge. For example, edge
                        // 48 gives half the amplitude.
                        return 40 + (int)((outer * 20f - 10f) * Math.Min(1f, edge / 96f));
                    }
                    return BrickCompactCityPlan.GroundAt(x, z);
                }
                // Pre-version-8 Earth layout, measured from Centre.
                double dx = x - Centre, dz = z - Centre;
                // A ramp that drops one block every 5 of dz. At dz 224 the height is 39, at 229 it
                // is 38, and at 259 it is 39 - 7 = 32.
                if (CityArchitecture && Math.Abs(dx) <= 4 && dz >= 224 && dz <= 259)
                    return 39 - (int)Math.Ceiling((dz - 224) * 0.2);
                if (CityArchitecture && Math.Abs(dx + 310) <= 4 && dz >= 245 && dz <= 274)
                    return 39 - (int)Math.Ceiling((dz - 245) * 0.2);
                // A rectangular ring: inside the 50×46 box but outside the 42×38 inner box, the
                // ground is 30.
                if (CityArchitecture && Math.Abs(dx - 310) < 50 && Math.Abs(dz - 164) < 46 &&
                    (Math.Abs(dx - 310) > 42 || Math.Abs(dz - 164) > 38)) return 30;
                if (_platforms.TryGetValue((BrickPartWorld.ChunkOfStud(x * 2), BrickPartWorld.ChunkOfStud(z * 2)),
                        out var sites))
                    foreach (var p in sites)
                    {
                        int lx = x - p.Site.X, lz = z - p.Site.Z;
                        (int px, int pz) = (p.Site.QuarterTurns & 3) switch
                        {
                            1 => (lz, -lx),
                            2 => (-lx, -lz),
                            3 => (-lz, lx),
                            _ => (lx, lz)
                        };
                        if (px >= -p.RadiusX - 2 && px <= p.RadiusX + 4 && pz >= -p.RadiusZ - 2 &&
                            pz <= Math.Max(p.RadiusZ + 4, p.Front + 7))
                            return p.Site.BaseY;
                    }
                if (CityArchitecture)
                {
                    // Ellipse tests: semi-axes 160×38 centred at dz 260, and 73×60 at (-300, 312);
                    // without city architecture, 34×26 at (104, 48). All three sink the ground to
                    // 30.
                    if (dx * dx / 25600.0 + (dz - 260) * (dz - 260) / 1444.0 < 1) return 30;
                    if ((dx + 300) * (dx + 300) / 5329.0 + (dz - 312) * (dz - 312) / 3600.0 < 1) return 30;
                }
                else if ((dx - 104) * (dx - 104) / 1156.0 + (dz - 48) * (dz - 48) / 676.0 < 1) return 30;
                if (_world.PartsLayoutVersion >= 7 && BrickQualityCityPlan.ContainsWorld(x, z))
                    return BrickQualityCityPlan.GroundAt(x, z);
                if (_world.PartsLayoutVersion >= 6 && BrickRecentSetPlan.ContainsWorld(x, z)) return 40;
                // Everything within 720 blocks of Centre (720² = 518400) that no rule above
                // claimed is flat at 40.
                if (dx * dx + dz * dz < 518400.0) return 40;
                float outer2 = _noise.Fractal(
                    (int)Math.Floor(x / 2.0) * 2 + 1903, (int)Math.Floor(z / 2.0) * 2 - 3371, 2, 0.0017f, 2f);
                return 30 + (int)(outer2 * 20f);
            default: return 54 + (int)(_noise.Fractal(x, z, 2, 0.003f, 2f) * 6);
        }
    }

    /// <summary>
    /// Floor division on both signs. For example, -1 and -PlatformCell both map to cell -1, while 0
    /// maps to cell 0.
    /// </summary>
    private static int PlatformCellOf(int v) =>
        v < 0 ? (v + 1) / PlatformCell - 1 : v / PlatformCell;

    /// <summary>
    /// Returns the distance to the nearest platform footprint, 0 inside one, or 1e9 when no
    /// platform origin lies within PlatformCell on both axes. The 3×3 cell scan covers that reach.
    /// </summary>
    private float PlatformDistance(int x, int z)
    {
        _platformCells ??= BuildPlatformCells();
        float best = 1e9f;
        int cx = PlatformCellOf(x), cz = PlatformCellOf(z);
        for (int ix = cx - 1; ix <= cx + 1; ix++)
        for (int iz = cz - 1; iz <= cz + 1; iz++)
        {
            // The cast to uint keeps a negative iz from sign-extending into the ix half of the
            // key; the same packing is used in BuildPlatformCells.
            if (!_platformCells.TryGetValue(((long)ix << 32) | (uint)iz, out var landings)) continue;
            foreach (var p in landings)
            {
                int lx = x - p.X, lz = z - p.Z;
                if (Math.Abs(lx) > PlatformCell || Math.Abs(lz) > PlatformCell) continue;
                var (px, pz) = (p.Turns & 3) switch
                {
                    1 => (lz, -lx),
                    2 => (-lx, -lz),
                    3 => (-lz, lx),
                    _ => (lx, lz)
                };
                // The box bounds match the footprint test in LegacySurfaceBlock. For example, with
                // RadiusX 5 and px 12, dx is 12 - 9 = 3.
                float dx = Math.Max(Math.Max(-p.RadiusX - 2 - px, 0), px - (p.RadiusX + 4));
                float dz = Math.Max(Math.Max(-p.RadiusZ - 2 - pz, 0), pz - p.FarZ);
                best = Math.Min(best, MathF.Sqrt(dx * dx + dz * dz));
            }
        }
        return best;
    }

    private readonly partial record struct PlatformReach(
        int X, int Z, int Turns, int RadiusX, int RadiusZ, int FarZ);

    /// <summary>
    /// Each platform is bucketed by the cell of its site origin only, which is why lookups scan the
    /// neighbouring cells too. FarZ is precomputed here.
    /// </summary>
    private Dictionary<long, List<PlatformReach>> BuildPlatformCells()
    {
        var cells = new Dictionary<long, List<PlatformReach>>();
        foreach (var p in _allPlatforms)
        {
            long key = ((long)PlatformCellOf(p.Site.X) << 32) | (uint)PlatformCellOf(p.Site.Z);
            if (!cells.TryGetValue(key, out var bucket)) cells.Add(key, bucket = new());
            bucket.Add(new(p.Site.X, p.Site.Z, p.Site.QuarterTurns, p.RadiusX, p.RadiusZ,
                Math.Max(p.RadiusZ + 4, p.Front + 7)));
        }
        return cells;
    }

    /// <summary>
    /// Noise relief beyond the compact city. The endpoint swing of ±15 fades in over 60 blocks of
    /// edge, and the ribbed detail grows from edge 14 to edge 134.
    /// </summary>
    private int DetailLandscape(int x, int z, int edge, float outer)
    {
        float envelope = Math.Min(1f, edge / 60f);
        float endpointInfluence = (outer * 30f - 15f) * envelope;
        float relief = Math.Clamp((edge - 14) / 120f, 0, 1);
        float detail = _noise.Fractal(x + 771, z - 553, 4, 0.0022f, 2f, 0.5f);
        float rib = MathF.Pow(relief, 1.2f) * (6 + MathF.Pow(detail, 1.8f) * 170);
        float vertical = endpointInfluence + rib;
        // Build upward by compressing large heights rather than clipping them.
        float height = vertical > 0 ? 95 * MathF.Tanh(vertical / 95) : Math.Max(vertical, -10);
        // The relief is scaled to 0 within 8 of a platform and within 4 of published town terrain.
        // Each factor reaches full height 48 blocks later.
        height *= Math.Clamp((PlatformDistance(x, z) - 8) / 48f, 0, 1);
        height *= Math.Clamp((BrickRealTownPlan.PublishedTerrainDistanceWorld(x, z) - 4) / 48f, 0, 1);
        return Math.Min(_world.Height - 12, 40 + (int)Math.Round(height));
    }

    /// <summary>
    /// Uses the full SurfaceBlock chain, so every override layer can create or remove water; below
    /// height 34 counts as wet.
    /// </summary>
    public bool HasWater(int x, int z)
    {
        if (_world.SpaceBodyAt(x, z) != SpaceBody.Earth) return false;
        if (_ownCity != null) return OwnCityWet(x, z);
        if (_world.PartsLayoutVersion >= 8 && BrickCompactCityPlan.IsCanyon(x, z))
            return BrickCompactCityPlan.HasWater(x, z);
        return SurfaceBlock(x, z) < 34;
    }
    /// <summary>
    /// Same rule as HasWater, but it reads only legacy plus canyon-venue ground, so later override
    /// layers do not affect the water that Generate places.
    /// </summary>
    private bool PublishedHasWater(int x, int z)
    {
        if (_world.SpaceBodyAt(x, z) != SpaceBody.Earth) return false;
        if (_ownCity != null) return OwnCityWet(x, z);
        if (_world.PartsLayoutVersion >= 8 && BrickCompactCityPlan.IsCanyon(x, z))
            return BrickCompactCityPlan.HasWater(x, z);
        return PublishedSurfaceBlock(x, z) < 34;
    }
    public float GroundTop(int x, int z) => SurfaceBlock(x, z) + 1f; // top of the top Lego brick
    /// <summary>
    /// Non-own-city and off-Earth worlds use the fixed water layer 34.
    /// </summary>
    public int WaterLayer(int x, int z) =>
        _ownCity == null || _world.SpaceBodyAt(x, z) != SpaceBody.Earth ? 34 : _ownCity.Cell(x, z).Water;

    public IReadOnlyList<BrickPartPlacement> Generate(int chunkX, int chunkZ)
    {
        // Only the chunk's corner column decides whether the own-city path is taken. _ownLandEnd
        // records how many land parts precede the forest, scenery and roads.
        if (_ownCity != null && _world.SpaceBodyAt(chunkX * 16, chunkZ * 16) == SpaceBody.Earth)
        {
            var stage = GenerateOwnCity(chunkX, chunkZ);
            _ownLandEnd[(chunkX, chunkZ)] = stage.Count;
            AppendOwnForest(stage, chunkX, chunkZ);
            AppendCityScenery(stage, chunkX, chunkZ);
            AppendCityRoads(stage, chunkX, chunkZ, 0);
            return stage;
        }
        var parts = new List<BrickPartPlacement>(600);
        bool shapedSource = NearNewDistrictChunk(chunkX, chunkZ);
        bool historySource = NearDisneyHistoryChunk(chunkX, chunkZ);
        bool figureSource = NearAuthoredFigureGroundChunk(chunkX, chunkZ);
        bool jungleSource = NearJungleChunk(chunkX, chunkZ);
        // Allocated only when some correction pass needs it. It has 64 column start indices plus
        // one end index at slot 64.
        int[] sourceByColumn = shapedSource || historySource || figureSource || jungleSource
            ? new int[65] : null;
        int sourceFill = 0;
        // A chunk is 32 studs wide; stepping by 4 studs gives 8×8 columns, each 2 blocks wide.
        int originX = chunkX * 32, originZ = chunkZ * 32;
        for (int px = originX; px < originX + 32; px += 4)
        for (int pz = originZ; pz < originZ + 32; pz += 4)
        {
            // Column plus 64 is the after-retirement end; every hill block still precedes it.
            if (sourceByColumn != null) sourceByColumn[sourceFill++] = parts.Count;
            int x = px / 2, z = pz / 2; // base terrain remains one Lego block per studded block
            int surfaceBlock = LegacySurfaceBlock(x, z);
            // Heights are in units where one block is 5, so a column with surface below 1 gets
            // nothing.
            int top = (surfaceBlock + 1) * 5;
            if (top < 10) continue;
            // These are the four neighbouring columns, 2 blocks away; the lowest one sets how deep
            // the exposed side must go.
            int w = LegacySurfaceBlock(x - 2, z), e = LegacySurfaceBlock(x + 2, z), north = LegacySurfaceBlock(x, z - 2), south = LegacySurfaceBlock(x, z + 2);
            int n = Math.Min(Math.Min(w, e), Math.Min(north, south));
            // This gives enough 3-unit rows to reach below the lowest neighbour, with at least 3.
            // For example, top 255 (surface 50) with n 45 gives (254 - 221 + 2) / 3 = 11 rows.
            int riseBlocks = Math.Max(3, (top - 1 - ((n + 1) * 5 - 9) + 2) / 3);
            if (_world.PartsLayoutVersion >= 9)
            {
                riseBlocks = Math.Min(riseBlocks,
                    CanyonShapesWorld(x, z) ? 40 : 20);
            }
            bool compact = _world.PartsLayoutVersion >= 8 && BrickCompactCityPlan.IsCanyon(x, z);
            bool realCanyon = _world.PartsLayoutVersion >= 9 && _world.SpaceBodyAt(x, z) == SpaceBody.Earth && !compact;
            // Colour code for the plain side bricks; the volcano and Ninjago rules below may
            // replace it.
            int rockWall = realCanyon
                ? LayoutColour(BrickPartCatalog.GetPart("3001"), surfaceBlock - 40 >= RockRelief ? 194 : 192)
                : 26;
            if (VolcanoSupport(x, z) is { } volcanoWall) rockWall = LayoutColour(BrickPartCatalog.GetPart("3001"), volcanoWall);
            if (realCanyon && NinjagoRiser(x, z, 1) is { } ninjagoStep1) rockWall = LayoutColour(BrickPartCatalog.GetPart("3001"), ninjagoStep1);
            bool pristineCanyon = _world.PartsLayoutVersion >= 9 && CanyonShapesWorld(x, z);
            for (int riseBlock = 1; riseBlock <= riseBlocks; riseBlock++)
            {
                // Compact-canyon columns use four 2×2 bricks per row, with colours cycling every 4
                // rows.
                if (compact)
                {
                    for (int lx = 0; lx < 2; lx++)
                    for (int lz = 0; lz < 2; lz++)
                        parts.Add(new(0, "3003", riseBlock % 4 == 0 ? 21 : riseBlock % 4 == 1 ? 192 : 5,
                            px + lx * 2, top - 1 - riseBlock * 3, pz + lz * 2));
                    continue;
                }
                // Only rows that rise above the lowest neighbour's top are shown.
                if (pristineCanyon && top - 1 - riseBlock * 3 + 3 > (n + 1) * 5)
                {
                    int pristine = CanyonStrataColour((top - 1 - riseBlock * 3) / 5);
                    // As in the cliff support below row 40, a quarter whose two outer neighbours
                    // both stand above the row is hidden and left out.
                    for (int lx = 0; lx < 2; lx++)
                    for (int lz = 0; lz < 2; lz++)
                        if (top - 1 - riseBlock * 3 + 3 > (Math.Min(lx == 0 ? w : e, lz == 0 ? north : south) + 1) * 5)
                            parts.Add(new(0, "3003", pristine, px + lx * 2, top - 1 - riseBlock * 3, pz + lz * 2));
                    continue;
                }
                // Only the first 6 visible rows get the banded wall colours. After that the
                // overrides apply in turn, so a strand colour wins over winter, Ninjago and
                // volcano.
                if (realCanyon && riseBlock <= 6 && top - 1 - riseBlock * 3 + 3 > (n + 1) * 5)
                {
                    bool heightDepth = surfaceBlock - 40 >= RockRelief;
                    int wall = heightDepth
                        ? (riseBlock & 1) == 0 ? 194 : 1
                        : BrickRealTownPlan.BeachAtWorld(x, z) || BrickRealTownPlan.CountryBeachAtWorld(x, z) ? 5
                        : (riseBlock & 1) == 0 ? 5 : 192;
                    if (VolcanoRiser(x, z, riseBlock) is { } volcanoRiser) wall = volcanoRiser;
                    if (NinjagoRiser(x, z, riseBlock) is { } ninjagoSupport) wall = ninjagoSupport;
                    if (WinterRiser(x, z) is { } winterWall) wall = winterWall;
                    if (StrandRiser(x, z) is { } strandWall) wall = strandWall;
                    for (int lx = 0; lx < 2; lx++)
                    for (int lz = 0; lz < 2; lz++)
                        parts.Add(new(0, "3003", wall, px + lx * 2, top - 1 - riseBlock * 3, pz + lz * 2));
                    continue;
                }
                // Every other row falls back to two bricks at pz and pz + 2.
                for (int lx = 0; lx < 2; lx++)
                    parts.Add(new(0, "3001", rockWall, px, top - 1 - riseBlock * 3, pz + lx * 2));
            }
            int surfaceX = x, surfaceZ = z;
            bool rolledCanyon = compact;
            bool baseCanyon = realCanyon;
            bool bareEarthBase = true;
            int baseColour = TopColour(surfaceX, surfaceZ, rolledCanyon, baseCanyon, bareEarthBase);
            // VolcanoTop may place the column's top itself; the column then skips both the normal
            // top and the water plates.
            bool volcanoTopDone = realCanyon && VolcanoTop(parts, x, z, px, pz, top);
            if (volcanoTopDone) continue;
            // City ground replaces the plain top only on dry Earth columns inside the city.
            if (CityArchitecture && _world.SpaceBodyAt(x, z) == SpaceBody.Earth &&
                CityContainsWorld(x, z) && !PublishedHasWater(x, z))
            {
                CityGround(parts, px, pz, top, baseColour, _world.PartsLayoutVersion);
            }
            else if (baseColour == 21)
            {
                // Colour 21 is built from four 2×2 plates; every other colour uses one 4×4 plate.
                for (int lx = 0; lx < 2; lx++)
                for (int lz = 0; lz < 2; lz++)
                    parts.Add(new(0, "3022", 21, px + lx * 2, top - 1, pz + lz * 2));
            }
            else
            {
                parts.Add(new(0, "3031", baseColour, px, top - 1, pz));
            }
            // Water plates sit at 174 = (34 + 1) × 5 - 1, the top row of a surface at the water
            // layer. They do not collide.
            if (PublishedHasWater(x, z))
                for (int lx = 0; lx < 2; lx++)
                for (int lz = 0; lz < 2; lz++)
                    parts.Add(new(0, "3022", 23, px + lx * 2, 174, pz + lz * 2) { Collidable = false });
        }
        // Marks the end of base terrain; this is also the end index stored in slot 64.
        int landTreeEnd = parts.Count;
        if (sourceByColumn != null) sourceByColumn[64] = landTreeEnd;
        // The counts taken around this call and before each later pass are handed to the
        // corrections. They use them to tell base terrain, extras and parts from earlier passes
        // apart, so reordering passes shifts those indices.
        int treeEnd = AddChunkExtras(parts, chunkX, chunkZ, originX, originZ);
        int dangerTreeEnd = parts.Count;
        AppendGrandCanyonCliffSupport(parts, originX, originZ);
        CorrectCanyonVenueTerrain(parts, originX, originZ, landTreeEnd, dangerTreeEnd);
        int treesBeforeNewDistrict = parts.Count;
        CorrectNewDistrictTerrain(parts, chunkX, chunkZ, shapedSource ? sourceByColumn : null, treeEnd);
        CorrectDisneyHistoryTerrain(parts, chunkX, chunkZ,
            historySource ? sourceByColumn : null, treeEnd, treesBeforeNewDistrict);
        int treesBeforeLandscape = parts.Count;
        AppendToyStoryLandscape(parts, chunkX, chunkZ);
        CorrectAuthoredFigureGround(parts, chunkX, chunkZ, figureSource ? sourceByColumn : null);
        CorrectJungleTerrain(parts, chunkX, chunkZ, jungleSource ? sourceByColumn : null,
            treeEnd, treesBeforeLandscape, treesBeforeNewDistrict);
        AppendIndyTempleFoundation(parts, chunkX, chunkZ);
        // Roads get the count before scenery, while the own-city path passes 0.
        int roadsStart = parts.Count;
        AppendCityScenery(parts, chunkX, chunkZ);
        AppendCityRoads(parts, chunkX, chunkZ, roadsStart);
        return parts;
    }
}
