using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The world's terrain generator. Every answer is a pure function of the world seed, the edition
/// and the world's charts, regions and landscape, so the near chunks, the distant mesh (which
/// queries from a background thread) and the map all see the same ground.
/// <para>Classic and brick worlds get seeded noise terrain: a height field with seas, lakes,
/// hills and mountains, surface bands (sand, grass, gravel, stone), water up to layer 34, forests
/// with oak trees, flowers, scattered props and landmark structures, and a flat clearing around
/// the spawn. Parts worlds take their ground from the parts terrain source and only keep its water
/// in the chunks; an own-city landscape fills its columns from the landscape cells; moon and mars
/// regions and surface charts get their own bodies' ground.</para>
/// </summary>
public sealed partial class ChunkGen : IChunkSource
{
    /// <summary>The top water layer of the sea: water fills every cell from the ground up to and
    /// including this y, so its surface lies at 35.</summary>
    public const int SeaLayer = 34;

    // The spawn clearing is flat out to ClearRadius and blends back into the land over ClearBlend.
    private const int ClearRadius = 14, ClearBlend = 10;

    private readonly World _world;
    private readonly Noise _continent, _hills, _ridges, _mountains, _lakes, _forest, _bodies, _scatter;
    private readonly int _spawnX, _spawnZ, _clearY;
    private PlanetaryUniverse? _chartTerrain;

    public ChunkGen(World world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        int seed = world.Seed;
        _continent = new Noise(seed ^ 0x1C0A7);
        _hills = new Noise(seed ^ 0x2B1E5);
        _ridges = new Noise(seed ^ 0x3D9F1);
        _mountains = new Noise(seed ^ 0x4A3C7);
        _lakes = new Noise(seed ^ 0x5E6B3);
        _forest = new Noise(seed ^ 0x6F2D9);
        _bodies = new Noise(seed ^ 0x7B4E1);
        _scatter = new Noise(seed ^ 0x18C35);
        (_spawnX, _spawnZ) = FindSpawnColumn();
        // The clearing floor is the natural ground at the chosen column, kept above the beach so
        // the clearing is always grass.
        _clearY = Math.Min(Math.Max((int)MathF.Round(NaturalHeight(_spawnX, _spawnZ)), SeaLayer + 3), world.Height - 8);
    }

    public WorldEdition Edition => _world.Edition;
    public int PartsLayoutVersion => _world.PartsLayoutVersion;

    /// <summary>The floor of the spawn clearing: the first free layer the player stands in at spawn.</summary>
    public int ClearY => NaturalTerrain ? _clearY : (int)MathF.Floor(Spawn().Y);

    public SpaceBody GetSpaceBodyAt(int x, int z) => _world.SpaceBodyAt(x, z);

    /// <summary>Ordinary noise terrain: classic and brick worlds. Parts worlds take their ground
    /// from the parts terrain source or the own landscape.</summary>
    private bool NaturalTerrain => _world.Edition != WorldEdition.Parts;

    /// <summary>The own landscape of a parts world built on one, else null.</summary>
    private CityLandscape? OwnCity => _world.CustomLandscape ? _world.Landscape : null;

    /// <summary>The parts terrain source that owns the ground of a parts city, else null.</summary>
    private BrickPartsTerrainSource? PartsGround =>
        _world.Edition == WorldEdition.Parts && !_world.CustomLandscape ? _world.PartsTerrainSource : null;

    /// <summary>Where a player starts: the middle of the spawn clearing, the layout's spawn in a
    /// parts city, or the driest landscape cell nearest the centre of an own city.</summary>
    public Vector3 Spawn()
    {
        if (OwnCity is { } land) return OwnCitySpawn(land);
        if (_world.Edition == WorldEdition.Parts) return BrickCityPlan.SpawnForLayout(_world.PartsLayoutVersion);
        return new Vector3(_spawnX + 0.5f, _clearY, _spawnZ + 0.5f);
    }

    private Vector3 OwnCitySpawn(CityLandscape land)
    {
        int centre = CityLandscape.Centre;
        // Square rings outward, two blocks (one landscape cell) at a time; inner rows of a ring
        // only visit its two side cells. The first dry cell wins, else the centre itself.
        for (int r = 0; r <= 512; r += 2)
            for (int dz = -r; dz <= r; dz += 2)
                for (int dx = -r; dx <= r; dx += Math.Abs(dz) == r ? 2 : 2 * r)
                {
                    var cell = land.Cell(centre + dx, centre + dz);
                    if (cell.Water > cell.Height) continue;
                    return new Vector3(centre + dx + 0.5f, Math.Min(cell.Height, _world.Height - 1) + 1, centre + dz + 0.5f);
                }
        var middle = land.Cell(centre, centre);
        return new Vector3(centre + 0.5f, Math.Min(middle.Height, _world.Height - 1) + 1, centre + 0.5f);
    }

    /// <summary>The first free layer above the generated ground (the top solid block's y plus one),
    /// the same value a freshly generated chunk's GroundLocal gives. Trees and structures do not
    /// count; their pads do.</summary>
    public int GroundAt(int x, int z)
    {
        if (_world.TryGetSurfaceChartGround(x, z, out int charted)) return charted + 1;
        if (PartsGround is { } parts) return parts.SurfaceBlock(x, z) + 1;
        SpaceBody body = _world.SpaceBodyAt(x, z);
        if (body != SpaceBody.Earth) return BodyGround(body, x, z);
        if (OwnCity is { } land) return Math.Min(land.Cell(x, z).Height, _world.Height - 1) + 1;
        return EarthGround(x, z);
    }

    /// <summary>The top solid block of the generated column (water is never returned).</summary>
    public BlockType SurfaceBlockAt(int x, int z)
    {
        if (_world.TryGetSurfaceChart(x, z, out var chart) && _world.TryGetSurfaceChartGround(x, z, out int charted))
            return chart.Half > 0 ? BlockType.Snow
                : (_chartTerrain ??= new PlanetaryUniverse(_world.Seed)).NonImportedGeneratedCell(chart.ToCell(x, charted, z));
        SpaceBody body = _world.SpaceBodyAt(x, z);
        if (body != SpaceBody.Earth) return BodySurface(body);
        if (OwnCity is { } land) return CityGrounds.FarBlock(land.Cell(x, z).Ground);
        if (PartsGround is { } parts) return BrickPartsTerrainSource.FarBlock(x, z, parts.SurfaceBlock(x, z));
        return SurfaceFor(EarthGround(x, z));
    }

    /// <summary>True when the generated column holds sea or lake water, without loading its chunk.</summary>
    public bool HasGeneratedSeaWater(int x, int z)
    {
        if (_world.SpaceBodyAt(x, z) != SpaceBody.Earth) return false;
        if (OwnCity is { } land)
        {
            var cell = land.Cell(x, z);
            return cell.Water > cell.Height;
        }
        if (PartsGround is { } parts) return parts.HasWater(x, z);
        return EarthGround(x, z) <= SeaLayer;
    }

    /// <summary>How wooded the land is, 0 (open meadow) to 1 (dense forest). Trees grow with this
    /// density; parts and own-city worlds have no generated forest.</summary>
    public float ForestDensityAt(int x, int z) => NaturalTerrain ? ForestField(x, z) : 0f;

    private float ForestField(int x, int z) =>
        Math.Clamp((_forest.Fractal(x, z, 3, 1f / 320f) - 0.40f) * 3.5f, 0f, 1f);

    // ----- height field ---------------------------------------------------

    /// <summary>The raw noise ground before any pad or clearing: continents and seas, rolling
    /// hills, lake basins and ridged mountain ranges.</summary>
    private float NaturalHeight(int x, int z)
    {
        float baseHeight = 38f + (_continent.Fractal(x, z, 5, 1f / 1100f) - 0.47f) * 58f;
        // 0 at the coast, 1 a good way inland: hills soften and mountains vanish towards the sea.
        float land = Math.Clamp((baseHeight - 33f) / 10f, 0f, 1f);
        float hills = _hills.Fractal(x, z, 4, 1f / 170f) - 0.5f;
        float ridge = 1f - MathF.Abs(_ridges.Fractal(x, z, 4, 1f / 460f) * 2f - 1f);
        float range = Mathx.SmoothStep(Math.Clamp((_mountains.Fractal(x, z, 3, 1f / 1500f) - 0.5f) * 5f, 0f, 1f));
        float lake = Mathx.SmoothStep(Math.Clamp((0.36f - _lakes.Fractal(x, z, 3, 1f / 240f)) / 0.1f, 0f, 1f));
        float h = baseHeight + hills * 24f * (0.4f + 0.6f * land) + range * land * ridge * ridge * 60f - lake * 16f;
        // Peaks ease in under the top of low worlds (96 or 128 high) instead of being cut flat;
        // in a 256-high world the knee lies above every peak.
        float knee = _world.Height - 44f;
        return h <= knee ? h : knee + 40f * MathF.Tanh((h - knee) / 40f);
    }

    /// <summary>Earth ground of classic terrain: the natural height levelled under the spawn
    /// clearing, landmark and prop pads.</summary>
    private int EarthGround(int x, int z)
    {
        float h = NaturalHeight(x, z);
        // A site only ever reaches into its own cell, so one lookup per kind is enough.
        var landmark = LandmarkSite(Mathx.FloorDiv(x, LandmarkCell), Mathx.FloorDiv(z, LandmarkCell));
        if (landmark.Valid) h = Level(h, x, z, landmark.X, landmark.Z, landmark.BaseY, landmark.Pad, LandmarkBlend);
        var prop = ScatterSite(Mathx.FloorDiv(x, ScatterCell), Mathx.FloorDiv(z, ScatterCell));
        if (prop.Valid) h = Level(h, x, z, prop.X, prop.Z, prop.BaseY, prop.Pad, ScatterBlend);
        h = Level(h, x, z, _spawnX, _spawnZ, _clearY, ClearRadius, ClearBlend);
        return Math.Clamp((int)MathF.Round(h), 1, _world.Height - 2);
    }

    /// <summary>Flat at <paramref name="level"/> within <paramref name="radius"/> of the centre,
    /// easing back to <paramref name="h"/> over the next <paramref name="blend"/> blocks.</summary>
    private static float Level(float h, int x, int z, int cx, int cz, int level, int radius, int blend)
    {
        long dx = x - cx, dz = z - cz, d2 = dx * dx + dz * dz, outer = radius + blend;
        if (d2 >= outer * outer) return h;
        if (d2 <= (long)radius * radius) return level;
        float t = Mathx.SmoothStep((MathF.Sqrt(d2) - radius) / blend);
        return Mathx.Lerp(level, h, t);
    }

    /// <summary>Surface bands by ground height, the same bands the distant mesh draws: gravel on
    /// the deep sea floor, sand on the shallows and beach (up to 35), grass up to 61, gravel up
    /// to 66 and bare stone above.</summary>
    private static BlockType SurfaceFor(int ground) => ground switch
    {
        <= 28 => BlockType.Grind,
        <= 35 => BlockType.Sand,
        >= 67 => BlockType.Stone,
        >= 62 => BlockType.Grind,
        _ => BlockType.Grass
    };

    // ----- other bodies -----------------------------------------------------

    private float BodyHeight(SpaceBody body, int x, int z) => body switch
    {
        SpaceBody.Moon => 44f + _bodies.Fractal(x, z, 3, 1f / 90f) * 12f,
        SpaceBody.Mars => 42f + _bodies.Fractal(x + 7919, z - 7919, 4, 1f / 150f) * 22f,
        _ => 42f
    };

    /// <summary>Ground of a moon or mars region, levelled around the region's landing spot.</summary>
    private int BodyGround(SpaceBody body, int x, int z)
    {
        float h = BodyHeight(body, x, z);
        if (_world.TryGetSpaceRegion(body, out var region))
        {
            int landing = (int)MathF.Round(BodyHeight(body, region.CenterX, region.CenterZ));
            h = Level(h, x, z, region.CenterX, region.CenterZ, landing, SpaceWorlds.LandingClearRadius, 8);
        }
        return Math.Clamp((int)MathF.Round(h), 1, _world.Height - 2);
    }

    private static BlockType BodySurface(SpaceBody body) => body switch
    {
        SpaceBody.Moon => BlockType.Maan,
        SpaceBody.Mars => BlockType.Terracotta,
        _ => BlockType.Stone
    };

    // ----- chunk filling ------------------------------------------------------

    /// <summary>Fills a fresh (all air) chunk with the generated blocks of its columns.</summary>
    public void GenerateChunk(Chunk c)
    {
        if (_world.TryGenerateSurfaceChartChunk(c)) return;
        if (_world.CustomLandscape && _world.PartsTerrainSource is { } own && own.GenerateOwnCityColumns(c)) return;
        var parts = PartsGround;
        int top = c.Height - 1;
        bool earth = false;
        for (int lz = 0; lz < Chunk.SZ; lz++)
            for (int lx = 0; lx < Chunk.SX; lx++)
            {
                int x = c.OriginX + lx, z = c.OriginZ + lz;
                SpaceBody body = _world.SpaceBodyAt(x, z);
                if (parts != null)
                {
                    // The bricks are the solid ground of a parts world; the chunk only keeps the
                    // water that stands on them.
                    if (body == SpaceBody.Earth && parts.HasWater(x, z))
                        c.FillColumn(lx, lz, Math.Max(0, (int)parts.GroundTop(x, z)), Math.Min(top, parts.WaterLayer(x, z)), BlockType.Water);
                    continue;
                }
                if (body != SpaceBody.Earth)
                {
                    int ground = BodyGround(body, x, z);
                    c.FillColumn(lx, lz, 0, ground - 2, BlockType.Stone);
                    c.FillColumn(lx, lz, ground - 1, ground - 1, BodySurface(body));
                    continue;
                }
                earth = true;
                FillEarthColumn(c, lx, lz, EarthGround(x, z));
            }
        if (!earth || !NaturalTerrain) return;
        PlantGround(c);
        PlantTrees(c);
        StampSites(c);
    }

    private static void FillEarthColumn(Chunk c, int lx, int lz, int ground)
    {
        int surfaceY = ground - 1;
        BlockType surface = SurfaceFor(ground);
        // Three layers of dirt under grass, sand under sand, straight stone under gravel and rock.
        BlockType filler = surface == BlockType.Grass ? BlockType.Dirt : surface == BlockType.Sand ? BlockType.Sand : BlockType.Stone;
        int fillerFrom = Math.Max(0, surfaceY - 3);
        c.FillColumn(lx, lz, 0, fillerFrom - 1, BlockType.Stone);
        c.FillColumn(lx, lz, fillerFrom, surfaceY - 1, filler);
        c.FillColumn(lx, lz, surfaceY, surfaceY, surface);
        c.FillColumn(lx, lz, ground, Math.Min(SeaLayer, c.Height - 1), BlockType.Water);
    }

    /// <summary>Tall grass, flowers and (in the woods) toadstools on open grass.</summary>
    private void PlantGround(Chunk c)
    {
        for (int lz = 0; lz < Chunk.SZ; lz++)
            for (int lx = 0; lx < Chunk.SX; lx++)
            {
                int ground = c.GroundLocal(lx, lz);
                if (ground <= SeaLayer + 1 || ground >= c.Height || c.GetLocal(lx, ground - 1, lz) != BlockType.Grass) continue;
                int x = c.OriginX + lx, z = c.OriginZ + lz;
                float roll = _scatter.Rand(x, z, 31), wood = ForestField(x, z);
                // Meadows carry more flowers, woods a few toadstools.
                float flowers = 0.05f + 0.025f * (1f - wood);
                BlockType plant = roll < 0.05f ? BlockType.TallGrass
                    : roll < flowers ? Flowers[(int)(_scatter.Rand(x, z, 32) * Flowers.Length) % Flowers.Length]
                    : roll < flowers + 0.006f * wood ? BlockType.MushroomRed
                    : BlockType.Air;
                if (plant != BlockType.Air) c.SetLocal(lx, ground, lz, plant);
            }
    }

    private static readonly BlockType[] Flowers =
        { BlockType.FlowerRed, BlockType.FlowerYellow, BlockType.FlowerBlue, BlockType.FlowerPink };

    /// <summary>Picks the spawn column: the first spot, spiralling out from the middle of the
    /// world, on gentle grass land with a sizeable stretch of water 60 to 220 blocks away for the
    /// boat and the treasure island.</summary>
    private (int X, int Z) FindSpawnColumn()
    {
        int cx = _world.SizeX / 2, cz = _world.SizeZ / 2;
        for (int ring = 0; ring <= 2400; ring += 24)
        {
            int steps = ring == 0 ? 1 : Math.Max(8, ring / 12);
            for (int s = 0; s < steps; s++)
            {
                float a = s * MathF.Tau / steps;
                int x = cx + (int)MathF.Round(MathF.Cos(a) * ring), z = cz + (int)MathF.Round(MathF.Sin(a) * ring);
                if (GoodSpawn(x, z)) return (x, z);
            }
        }
        return (cx, cz);
    }

    private bool GoodSpawn(int x, int z)
    {
        float h = NaturalHeight(x, z);
        if (h < 38f || h > 52f) return false;
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.Tau / 8;
            float edge = NaturalHeight(x + (int)(MathF.Cos(a) * ClearRadius), z + (int)(MathF.Sin(a) * ClearRadius));
            if (edge < 37f || MathF.Abs(edge - h) > 4f) return false;
        }
        int wet = 0;
        for (int r = 60; r <= 220; r += 20)
            for (int k = 0; k < 24; k++)
            {
                float a = k * MathF.Tau / 24;
                if (NaturalHeight(x + (int)(MathF.Cos(a) * r), z + (int)(MathF.Sin(a) * r)) <= 30f && ++wet >= 8) return true;
            }
        return false;
    }
}
