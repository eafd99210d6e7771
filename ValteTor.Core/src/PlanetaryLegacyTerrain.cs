using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Projects the existing chunk world onto the planetary address grid.  The
/// original terrain machine supplies the known column statistically; saved
/// cells written around the spawn-time anchor override it permanently.
/// </summary>
public sealed class PlanetaryLegacyTerrain
{
    readonly World _world;
    readonly ChunkGen _gen;
    readonly int _earthX, _earthZ;
    private CityRoadNetwork? _ownRoadDetailNetwork;
    private long _ownRoadDetailLandRevision = -1;
    private int _ownRoadDetailSceneRevision = -1;
    private readonly HashSet<(int X, int Z)> _ownRoadDetailCells = new(CellComparer.Instance);
    private readonly HashSet<(int X, int Z)> _ownRoadDetailBlocks = new(CellComparer.Instance);
    private int _ownSetDetailRevision = -1;
    private int _ownSetDetailInstall = -1;
    private readonly Dictionary<(int X, int Z), List<Vector3>> _ownSetSupports =
        new((IEqualityComparer<(int X, int Z)>)CellComparer.Instance);
    private readonly HashSet<(int X, int Z)> _ownRoadSteepCells = new(CellComparer.Instance);

    readonly record struct BulkColumn(int WorldX, int WorldZ, int FirstY);

    /// <summary>Fills a one-radius cubic plot once its existing chunks are
    /// ready.  Pending chunks and high-building blocks deliberately await a
    /// later rebuild; a greedy ceiling is never mistaken for complete data.</summary>
    bool TryFillCells(SpaceBody body, int ox, int oy, int oz, int sizeX, int sizeY, int sizeZ, Span<BlockType> destination)
    {
        // Part worlds, plots below the body origin and plots wider than 18 columns in X or Z are
        // refused; the caller then samples cell by cell.
        if (_world.Edition == WorldEdition.Parts || _world.PartWorld != null || oy < 0 ||
            sizeX > 18 || sizeZ > 18)
        {
            return false;
        }
        // A surface chart owns these cells, so bulk reading the plain projection here would
        // conflict with the chart's addressing.
        if (_world.SurfaceChartOverlaps(body, ox, oy, oz, sizeX, sizeY, sizeZ)) return false;
        int radius = (int)PlanetaryUniverse.Body(body).Radius;
        // One prepared column per (dx, dz), indexed dx * sizeZ + dz. Every column is resolved
        // before any block is written, so a column outside the body fails the plot without a
        // partial fill.
        Span<BulkColumn> prepared = stackalloc BulkColumn[sizeX * sizeZ];
        for (int dx = 0; dx < sizeX; dx++)
            for (int dz = 0; dz < sizeZ; dz++)
            {
                if (!OriginalColumn(body, ox + dx, oz + dz, out int x, out int z)) return false;
                // checked: a first Y that overflows throws rather than wrapping into a
                // valid-looking height. Example: oy 6400, radius 6400, drop 3 gives firstY 3.
                int firstY = checked(oy - radius + ColumnDrop(body, ox + dx, oz + dz));
                prepared[dx * sizeZ + dz] = new BulkColumn(x, z, firstY);
            }
        for (int dx = 0; dx < sizeX; dx++)
            for (int dz = 0; dz < sizeZ; dz++)
        {
            var column = prepared[dx * sizeZ + dz];
            int x = column.WorldX, z = column.WorldZ, firstY = column.FirstY;
            Chunk? existing = null;
            // Only columns whose vertical span overlaps 0..Height load a chunk; fully buried or
            // fully airborne columns never touch the world.
            if (firstY < _world.Height && (long)firstY + sizeY > 0)
            {
                existing = _world.ChunkAt(x >> 4, z >> 4);
                if (existing == null) { _world.EnsureArea(x, z, x, z); existing = _world.ChunkAt(x >> 4, z >> 4); }
            }
            int lx = x & 15, lz = z & 15;
            for (int dy = 0; dy < sizeY; dy++)
            {
                int y = checked(firstY + dy);
                // Below the old world is solid Stone and above it is Air, so the plot stays closed
                // at both ends of the legacy column.
                BlockType block = y < 0 ? BlockType.Stone : y >= _world.Height ? BlockType.Air
                    : existing == null ? BlockType.Air : existing.GetLocal(lx, y, lz);
                // Values of 251 and above are not written as plain cells; returning false leaves
                // the whole plot for a later rebuild instead of filling it with a greedy value.
                if ((byte)block >= 251) return false;
                // The destination is laid out X-major, then Y, then Z: index (dx * sizeY + dy) *
                // sizeZ + dz.
                destination[(dx * sizeY + dy) * sizeZ + dz] = block;
            }
        }
        return true;
    }

    public PlanetVector ToGlobalSmooth(Vector3 original)
    {
        var planet = PlanetaryUniverse.Body(SpaceBody.Earth);
        double localX = original.X - _earthX, localZ = original.Z - _earthZ;
        double r = planet.Radius;
        // Smooth drop of a sphere of radius r below its tangent plane at the anchor. Example: r
        // 1000 and 100 blocks out gives a drop of about 5.01. The Max clamps to zero beyond the
        // horizon instead of producing NaN.
        double drop = r - Math.Sqrt(Math.Max(0d, r * r - localX * localX - localZ * localZ));
        // Unlike ToGlobal, the drop is not floored, so Y varies continuously between columns.
        return planet.Center + new PlanetVector(localX, r + original.Y - drop, localZ);
    }

    public World OriginalWorld => _world;

    public int EarthOriginX => _earthX;

    public int EarthOriginZ => _earthZ;

    public PlanetaryLegacyTerrain(World world, ChunkGen gen, Vector3 originalSpawn)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _gen = gen ?? throw new ArgumentNullException(nameof(gen));
        // Same rounding rule as Game.Start and Respawn.  Spawn may lie in an
        // expanded house bed, so never read its owner as the Earth anchor.
        _earthX = (int)Math.Floor(originalSpawn.X);
        _earthZ = (int)Math.Floor(originalSpawn.Z);
    }

    /// <summary>Attaches the source strictly to the Earth body; saved deltas
    /// are imported and further edits belong to the resulting planetary
    /// world.  Construction owns the chart/origin invariant.</summary>
    public void Attach(PlanetaryUniverse universe)
    {
        // Every imported callback is wired before InvalidateImportedTerrain, so the rebuild it
        // triggers already sees the full set.
        universe.ImportedCell = Sample;
        universe.AttachImportedPrismReader(new PlanetaryCellPrismReader(TryFillCells));
        universe.ImportedSurfaceOffset = SurfaceOffset;
        universe.ImportedVisibleSurfaceOffset = VisibleSurfaceOffset;
        universe.ImportedSurfaceMaterial = SurfaceMaterial;
        // Tiles and their revision are exposed only for custom landscapes; otherwise null leaves
        // the universe on its own material fallback.
        universe.ImportedSurfaceTile = _world.CustomLandscape ? SurfaceTile : null;
        universe.ImportedSurfaceTileRevision = _world.CustomLandscape ? () => _world.Landscape!.Revision : null;
        // Persistence v9 exposes one-block parting Water; v8's isolated pools
        // keep the established sea rendering and terrain authority.
        bool realSetWater = _world.Edition == WorldEdition.Parts && _world.PartsLayoutVersion >= 9;
        // Water level and water revision are shared by the v9 parts layout and custom landscapes;
        // the older parts layout leaves both null.
        bool partsWater = realSetWater || _world.CustomLandscape;
        universe.ImportedSurfaceWaterLevel = partsWater ? SurfaceWaterLevel : null;
        universe.ImportedSurfaceDetailWidth =
            _world.CustomLandscape ? OwnRoadSurfaceDetailWidth :
            realSetWater ? SurfaceDetailWidth : null;
        universe.ImportedSurfaceSupportError =
            _world.CustomLandscape ? OwnBuildingSurfaceError : null;
        // The parity of the anchor keeps two-block grid alignment consistent with the & ~1 snap in
        // SurfaceWaterLevel.
        universe.ImportedSurfaceGridOffset = _world.CustomLandscape
            ? new Vector2(_earthX & 1, _earthZ & 1) : null;
        universe.ImportedSurfaceDetailRange = realSetWater ? SurfaceDetailRange : null;
        universe.ImportedSurfaceWaterRevision = partsWater
            ? () => (_world.PartWorld?.GenerationRevision ?? 0L) +
                    (_world.Landscape?.WaterRevision ?? 0L)
            : null;
        universe.ImportedSphereSweep = (start, end, radius) =>
        {
            return _world.SweepPlanetaryDevices(this, start, end, radius);
        };
        universe.ImportedRaycast = (origin, direction, distance) =>
        {
            return _world.RaycastPlanetaryDevices(this, origin, direction, distance);
        };
        universe.ImportedWaterPad = feet =>
        {
            return _world.IsPlanetaryWaterPad(this, feet);
        };
        universe.ImportedCellFrame = ImportedFrame;
        universe.InvalidateImportedTerrain();
    }

    bool Origin(SpaceBody body, out int ox, out int oz)
    {
        ox = _earthX;
        oz = _earthZ;
        // Earth is always anchored at spawn; other bodies need a space region, and a body without
        // one has no original terrain.
        if (body == SpaceBody.Earth) return true;
        if (!_world.TryGetSpaceRegion(body, out var region)) return false;
        ox = region.CenterX;
        oz = region.CenterZ;
        return true;
    }

    bool OriginalColumn(SpaceBody body, int bodyX, int bodyZ, out int x, out int z)
    {
        x = z = 0;
        if (!Origin(body, out int ox, out int oz)) return false;
        long ax = (long)ox + bodyX, az = (long)oz + bodyZ;
        // Original columns are confined to 0..16383 on both axes. long arithmetic keeps origin
        // plus offset from overflowing before this check.
        if (ax < 0 || az < 0 || ax >= 16384 || az >= 16384) return false;
        x = (int)ax;
        z = (int)az;
        // The column must also belong to the requested body, so one body's address cannot read
        // another body's region.
        return _world.SpaceBodyAt(x, z) == body;
    }

    /// <summary>Distance from the sampled terrain sphere to its identical
    /// clipped-cube surface.  The value is monotone in address length and
    /// provides C2 height continuity without special casing any seam.</summary>
    public static int ColumnDrop(SpaceBody body, int x, int z)
    {
        double r = PlanetaryUniverse.Body(body).Radius;
        // h <= 0 means the column lies at or beyond the sphere's horizontal extent, and that is
        // rejected. Example: r 100 and x = 100, z = 0 gives h = 0, which throws.
        double h = r * r - (double)x * x - (double)z * z;
        if (h <= 0) throw new ArgumentOutOfRangeException(nameof(x));
        // The drop is floored to whole blocks. Example: r 100 and x = 20 gives 100 - 97.98 = 2.02,
        // so the drop is 2.
        return (int)Math.Floor(r - Math.Sqrt(h));
    }

    public PlanetVector ToGlobal(Vector3 original) => ToGlobal(_world.SpaceBodyAt(original.X, original.Z), original);

    public PlanetVector ToGlobal(SpaceBody body, Vector3 original)
    {
        // A chart on the same body takes precedence over the spherical projection.
        if (_world.TryGetSurfaceChart(original.X, original.Z, out var chart) && chart.Body == body)
            return chart.ToGlobal(original);
        if (!Origin(body, out int ox, out int oz))
            throw new InvalidOperationException("Geen oud terrein voor deze planeet.");
        var planet = PlanetaryUniverse.Body(body);
        double localX = original.X - ox, localZ = original.Z - oz;
        // The drop uses the floored column, matching how cells are assigned in TryFillCells and
        // Sample, so blocks line up with cells.
        int drop = ColumnDrop(body, (int)Math.Floor(localX), (int)Math.Floor(localZ));
        return planet.Center +
               new PlanetVector(localX, planet.Radius + original.Y - drop, localZ);
    }

    public bool TryToOriginal(PlanetVector global, out Vector3 original, out SpaceBody body)
    {
        original = default;
        body = SpaceBody.Earth;
        if (TryChart(global, out var chart, out original))
        {
            body = chart.Body;
            return true;
        }
        double bestError = double.MaxValue;
        // Bodies 0..2 are tried in turn. The candidate with the smallest height mismatch wins, and
        // ties keep the earlier body.
        for (int i = 0; i < 3; i++)
        {
            var candidateBody = (SpaceBody)i;
            var planet = PlanetaryUniverse.Body(candidateBody);
            var local = global - planet.Center;
            // Only the upper hemisphere within the 16384 address range can map back to an original
            // column.
            if (local.Y <= 0 || Math.Abs(local.X) >= 16384 || Math.Abs(local.Z) >= 16384) continue;
            int bx = (int)Math.Floor(local.X), bz = (int)Math.Floor(local.Z);
            if (!OriginalColumn(candidateBody, bx, bz, out int x, out int z)) continue;
            double relativeHeight = local.Y - planet.Radius + ColumnDrop(candidateBody, bx, bz);
            if (Math.Abs(relativeHeight) >= bestError) continue;
            bestError = Math.Abs(relativeHeight);
            body = candidateBody;
            original = new Vector3(x + (float)(local.X - bx), (float)relativeHeight,
                z + (float)(local.Z - bz));
        }
        // The mismatch must be under 10000 blocks; bestError stays MaxValue when no candidate
        // qualifies.
        return bestError < 10000;
    }

    public bool TryToOriginal(PlanetCell cell, out int x, out int y, out int z)
    {
        x = y = z = 0;
        // Charts are tried before the spherical projection, and the first chart that accepts the
        // cell wins.
        foreach (var chart in _world.AddressCharts)
        {
            if (chart.TryToOriginal(cell, _world.Height, out x, out y, out z)) return true;
        }
        if (cell.Y < 0 || !OriginalColumn(cell.Body, cell.X, cell.Z, out x, out z)) return false;
        // checked: Y is relative to the body radius plus the column drop. Example: cell Y 6405,
        // radius 6400, drop 2 gives y 7.
        y = checked(cell.Y - (int)PlanetaryUniverse.Body(cell.Body).Radius +
            ColumnDrop(cell.Body, cell.X, cell.Z));
        // Only Y values inside 0..Height map to a writable original block.
        return y >= 0 && y < _world.Height;
    }

    public BlockType? Sample(PlanetCell cell)
    {
        foreach (var chart in _world.AddressCharts)
            if (chart.TryToOriginal(cell, _world.Height, out int cx, out int cy, out int cz))
                return ChartSample(cx, cy, cz);
        if (cell.Y < 0 || !OriginalColumn(cell.Body, cell.X, cell.Z, out int x, out int z)) return null;
        int relativeY = checked(cell.Y - (int)PlanetaryUniverse.Body(cell.Body).Radius +
            ColumnDrop(cell.Body, cell.X, cell.Z));
        if (_world.PartWorld != null)
        {
            // In part worlds this path yields only Water or Air; solid blocks come from elsewhere.
            if (relativeY < 0 || relativeY >= _world.Height) return BlockType.Air;
            // Water stays an exact overlay.  Never let it hide Reserved writes;
            // the owning Brick sample/halo repair will replace this greedy value.
            if (_world.TryGetKnownBlock(x, relativeY, z, out BlockType known))
                return known == BlockType.Water ? BlockType.Water : BlockType.Air;
            var parts = _world.PartsTerrainSource;
            // Water fills from the ground top up to and including the water layer.
            return parts != null && parts.HasWater(x, z) &&
                   relativeY >= parts.GroundTop(x, z) &&
                   relativeY <= parts.WaterLayer(x, z) ? BlockType.Water : BlockType.Air;
        }
        // Below the original world a normal world reports granite, the deep rock, unlike the
        // Stone used by bulk filling.
        if (relativeY < 0) return BlockType.Graniet;
        if (relativeY >= _world.Height) return BlockType.Air;
        // Missing chunks are generated first, so Get never reads an unloaded area as Air.
        if (_world.ChunkAt(x >> 4, z >> 4) == null) _world.EnsureArea(x, z, x, z);
        return _world.Get(x, relativeY, z);
    }

    /// <summary>If a terrestrial planetary ray meets the old supporting terrain
    /// before escaping, return that sphere's outward radial offset.  The
    /// projected direction is the same function used to assign cells, so the
    /// support cube is a chart of, never a hole or offset from, the ground.</summary>
    private double? SurfaceOffset(SpaceBody body, Vector3 direction)
    {
        // direction.Y <= 0 is the lower hemisphere, which has no legacy terrain.
        if (direction.Y <= 0) return null;
        double r = PlanetaryUniverse.Body(body).Radius;
        // direction times r gives a body-relative column; its generated ground height becomes the
        // radial offset.
        int ox = (int)Math.Floor(direction.X * r);
        int oz = (int)Math.Floor(direction.Z * r);
        if (!OriginalColumn(body, ox, oz, out int x, out int z)) return null;
        return _gen.GroundAt(x, z);
    }

    /// <summary>South edges of Brick-seeded sea columns are real surface.  The
    /// ordinary crossing stops at the retained steelhead cap, so expose the lake
    /// only in the grid/shader layer; player surfaces, gravel, walls and support
    /// cubes stay on that exact terrain layer.</summary>
    private double? VisibleSurfaceOffset(SpaceBody body, Vector3 direction)
    {
        double? ordinary = SurfaceOffset(body, direction);
        if (ordinary == null || !HasSurfaceWater(body, direction)) return ordinary;
        double r = PlanetaryUniverse.Body(body).Radius;
        int waterLayer = ChunkGen.SeaLayer;
        if (_world.CustomLandscape &&
            OriginalColumn(body, (int)Math.Floor(direction.X * r),
                (int)Math.Floor(direction.Z * r), out int x, out int z))
            waterLayer = _world.PartsTerrainSource!.WaterLayer(x, z);
        // The visible surface is raised to one block above the water layer when that is higher
        // than the ground. 34 is the sea layer outside custom landscapes.
        return Math.Max(ordinary.Value, waterLayer + 1);
    }

    private bool HasSurfaceWater(SpaceBody body, Vector3 direction)
    {
        if (body != SpaceBody.Earth || direction.Y <= 0) return false;
        double r = PlanetaryUniverse.Body(body).Radius;
        if (!OriginalColumn(body, (int)Math.Floor(direction.X * r),
            (int)Math.Floor(direction.Z * r), out int x, out int z)) return false;
        if (_world.CustomLandscape) return _world.PartsTerrainSource!.HasWater(x, z);
        // Only a generated patch is revealed, without depending on whether its
        // bounded body-chunk cache happens to be loaded at that edge.
        if (_world.ChunkAt(x >> 4, z >> 4) == null)
            return _gen.HasGeneratedSeaWater(x, z);
        return _world.Get(x, ChunkGen.SeaLayer, z) == BlockType.Water;
    }

    /// <summary>While the Brick rollout is active, one point height is enough
    /// for every real player collider.  Eight planetary cells stay inside one
    /// parting cell, and no truly terrestrial Water is touched here.</summary>
    private double? SurfaceWaterLevel(SpaceBody body, Vector3 direction)
    {
        if (body != SpaceBody.Earth || direction.Y <= 0) return null;
        var source = _world.PartsTerrainSource;
        if (source == null) return null;
        double r = PlanetaryUniverse.Body(body).Radius;
        if (!OriginalColumn(body, (int)Math.Floor(direction.X * r),
            (int)Math.Floor(direction.Z * r), out int x, out int z)) return null;
        // & ~1 snaps to the even corner of a two-by-two cell; all four columns share one water
        // height. Example: 7 becomes 6.
        int cx = x & ~1, cz = z & ~1;
        if (!source.HasWater(cx, cz)) return null;
        return source.WaterLayer(cx, cz) + 1.0;
    }

    /// <summary>Expose the exact rendered Acre, Test Track or Nexus Divide tile
    /// in still unloaded planetary chunks.  The ordinary map tile remains the
    /// controlled material fallback.</summary>
    private Tile? SurfaceTile(SpaceBody body, Vector3 direction)
    {
        var land = _world.Landscape;
        if (body != SpaceBody.Earth || direction.Y <= 0 || land == null) return null;
        double r = PlanetaryUniverse.Body(body).Radius;
        if (!OriginalColumn(body, (int)Math.Floor(direction.X * r),
            (int)Math.Floor(direction.Z * r), out int x, out int z)) return null;
        var cell = land.Cell(x, z);
        // A water level above the ground height selects the water colour instead of the ground
        // colour.
        return BrickPalette.TileForColour(cell.Water > cell.Height
            ? 23 : CityGrounds.FarColour(cell.Ground));
    }

    private BlockType? SurfaceMaterial(SpaceBody body, Vector3 direction)
    {
        if (direction.Y <= 0) return null;
        double r = PlanetaryUniverse.Body(body).Radius;
        int ox = (int)Math.Floor(direction.X * r);
        int oz = (int)Math.Floor(direction.Z * r);
        if (!OriginalColumn(body, ox, oz, out int x, out int z)) return null;
        // Surface water overrides the generated block, so material agrees with HasSurfaceWater.
        if (HasSurfaceWater(body, direction)) return BlockType.Water;
        return _gen.SurfaceBlockAt(x, z);
    }

    /// <summary>Return every one-block support cube of a placed custom structure
    /// in the same seamless projection used by spawning, controls and surfaces.</summary>
    private double? OwnRoadSurfaceDetailWidth(SpaceBody body, Vector3 direction, double width)
    {
        // Only near-vertical directions on Earth and a finite width in (0, 1024] are handled.
        if (body != SpaceBody.Earth || direction.Y < 0.999f || !double.IsFinite(width) ||
            width <= 0 || width > 1024) return null;
        var roads = _world.Roads?.Network;
        if (roads == null) return null;
        var land = _world.Landscape;
        if (land == null) return null;
        // The cache rebuilds when the network instance, landscape revision or placed-set revision
        // changes.
        if (roads != _ownRoadDetailNetwork || land.Revision != _ownRoadDetailLandRevision ||
            _world.PlacedTownSetRevision != _ownRoadDetailSceneRevision)
        {
            _ownRoadDetailNetwork = roads;
            _ownRoadDetailLandRevision = land.Revision;
            _ownRoadDetailSceneRevision = _world.PlacedTownSetRevision;
            _ownRoadDetailCells.Clear();
            _ownRoadDetailBlocks.Clear();
            _ownRoadSteepCells.Clear();
            foreach (var cell in roads.ChunksOfKind(CityRoadKind.Country)) _ownRoadDetailCells.Add(cell);
            // Farm plots bring marker-free grounds and posts off the road grid.
            // Keep their ONE-block support tiles available to bridge cracks.
            foreach (var placed in _world.PlacedTownSets)
            {
                if (!CityModelVariants.TryParse(placed.Model, out var recipe) ||
                    !CityOwnModels.IsFarmPlot(recipe.Source)) continue;
                // The corners of the plot footprint are rotated with the placement; every 16-block
                // cell between them is added.
                var p = BrickPartPlacement.Rotate(new Vector3(-76, 0, -124), placed.QuarterTurns) + placed.Position;
                var q = BrickPartPlacement.Rotate(new Vector3(76, 0, -82), placed.QuarterTurns) + placed.Position;
                for (int cx = (int)MathF.Floor(MathF.Min(p.X, q.X) / 16);
                     cx <= (int)MathF.Floor(MathF.Max(p.X, q.X) / 16); cx++)
                    for (int cz = (int)MathF.Floor(MathF.Min(p.Z, q.Z) / 16);
                         cz <= (int)MathF.Floor(MathF.Max(p.Z, q.Z) / 16); cz++)
                        _ownRoadDetailCells.Add((cx, cz));
            }
            // Coarse optimisation for broad camera tolerances: track the sixteen
            // ONE-block cells in each 128 x 128 coordinate block, not every block
            // in a 4096 x 4096 chart.  Exact 16 m retained also inserts steep cells.
            foreach (var cell in _ownRoadDetailCells)
            {
                // Eight 16-block cells make one 128-block coarse tile.
                _ownRoadDetailBlocks.Add(((int)MathF.Floor(cell.X / 8.0f),
                    (int)MathF.Floor(cell.Z / 8.0f)));
                int lowest = int.MaxValue, highest = int.MinValue;
                // Nine samples per cell at offsets 0, 8 and 15. A rise above 2 or any water marks
                // the cell steep.
                foreach (int ox in new[] { 0, 8, 15 })
                foreach (int oz in new[] { 0, 8, 15 })
                {
                    var surface = land.Cell(cell.X * 16 + ox, cell.Z * 16 + oz);
                    lowest = Math.Min(lowest, surface.Height);
                    highest = Math.Max(highest, surface.Height);
                    if (surface.Water > surface.Height) _ownRoadSteepCells.Add(cell);
                }
                if (highest - lowest > 2) _ownRoadSteepCells.Add(cell);
            }
        }
        if (_ownRoadDetailCells.Count == 0) return null;

        double r = PlanetaryUniverse.Body(body).Radius;
        double x0 = direction.X * r + _earthX;
        double z0 = direction.Z * r + _earthZ;
        double halfWidth = width * 0.5 + 0.25;

        // One-block chart cells always feed Exact.  Only recipients that are
        // already far enough away (128 m here) need the coarse overview.
        int tile = width > 64 ? 128 : 16;
        var candidates = width > 64 ? _ownRoadDetailBlocks : _ownRoadDetailCells;
        bool any = false;
        for (int x = (int)Math.Floor((x0 - halfWidth) / tile);
             x <= Math.Floor((x0 + halfWidth) / tile); x++)
            for (int z = (int)Math.Floor((z0 - halfWidth) / tile);
                 z <= Math.Floor((z0 + halfWidth) / tile); z++)
            {
                if (!candidates.Contains((x, z))) continue;
                // A steep cell in fine mode returns 2 immediately, the finest answer, regardless
                // of other cells.
                if (tile == 16 && _ownRoadSteepCells.Contains((x, z)))
                    return 2.0;
                any = true;
            }
        return any ? 16.0 : null;
    }

    /// <summary>Actual supporting block membership for placed Brick towers.
    /// Their foundations are taller than the generic 64 m support ring, so
    /// derive the support height and include the exact defining steelhead
    /// boxes rather than relying on a broad wall-shell distance test.</summary>
    private double? OwnBuildingSurfaceError(SpaceBody body, Vector3 direction, double width)
    {
        if (body != SpaceBody.Earth || direction.Y < 0.999f || !double.IsFinite(width) ||
            width <= 0 || width > 1024) return null;
        // Rebuilds when the placed sets or the installed real-town geometry revision change.
        if (_ownSetDetailRevision != _world.PlacedTownSetRevision ||
            _ownSetDetailInstall != World.RealTownGeometryRevision)
        {
            _ownSetDetailRevision = _world.PlacedTownSetRevision;
            _ownSetDetailInstall = World.RealTownGeometryRevision;
            _ownSetSupports.Clear();
            foreach (var set in _world.PlacedTownSets)
            {
                if (!CityModelVariants.TryParse(set.Model, out var recipe)) continue;
                if (!CityOwnModels.TryGetBoxes(recipe.Source, out var ownBoxes) &&
                    (World.RealTownModelBoxes == null ||
                     !World.RealTownModelBoxes.TryGetValue(recipe.Source, out ownBoxes))) continue;
                // The support height is the lowest box bottom in world Y; only boxes starting
                // within 0.05 of it are sampled.
                float support = float.MaxValue;
                foreach (var geometry in ownBoxes)
                {
                    var local = CityModelVariants.Apply(recipe, geometry.Min, geometry.Max);
                    support = Math.Min(support, local.Min.Y + set.Position.Y);
                }

                var unique = new HashSet<(float X, float Z)>();
                foreach (var geometry in ownBoxes)
                {
                    var local = CityModelVariants.Apply(recipe, geometry.Min, geometry.Max);
                    // The variant is derived for the whole collection: a mirrored
                    // Castle mound remains at its farther Y but has a new far edge.
                    var first = BrickPartPlacement.Rotate(local.Min, set.QuarterTurns) + set.Position;
                    var second = BrickPartPlacement.Rotate(local.Max, set.QuarterTurns) + set.Position;
                    var min = Vector3.Min(first, second);
                    var max = Vector3.Max(first, second);
                    if (min.Y > support + 0.05f) continue;
                    // Each box is sampled at its two edges inset by 0.05 and at its centre in each
                    // axis, nine points in all, so samples stay inside the box. unique drops
                    // duplicates shared between boxes.
                    float[] xs = { min.X + .05f, (min.X + max.X) * .5f, max.X - .05f };
                    float[] zs = { min.Z + .05f, (min.Z + max.Z) * .5f, max.Z - .05f };
                    foreach (float cx in xs)
                        foreach (float cz in zs)
                        {
                            if (!unique.Add((cx, cz))) continue;
                            var column = ((int)MathF.Floor(cx / 16), (int)MathF.Floor(cz / 16));
                            if (!_ownSetSupports.TryGetValue(column, out var columns))
                                _ownSetSupports[column] = columns = new List<Vector3>();
                            columns.Add(new Vector3(cx, support, cz));
                        }
                }
            }
        }
        if (_ownSetSupports.Count == 0) return null;

        double r = PlanetaryUniverse.Body(SpaceBody.Earth).Radius;
        double groundAt(double x, double z)
        {
            int cx = (int)x + _earthX, cz = (int)z + _earthZ;
            return r + _gen.GroundAt(cx, cz) -
                   ColumnDrop(SpaceBody.Earth, (int)x, (int)z);
        }

        // Every child -- including ordinary gravel, map detail and roofs -- uses
        // one-block chart CELLS.  This snap is deliberately not recipient width.
        double cx0 = Math.Round(direction.X / direction.Y * r - width * .5) + (_earthX & 1);
        double cz0 = Math.Round(direction.Z / direction.Y * r - width * .5) + (_earthZ & 1);
        double cx1 = cx0 + width, cz1 = cz0 + width;
        double error = 0;
        double c4 = groundAt(cx0, cz0), c5 = groundAt(cx0, cz1);
        double c6 = groundAt(cx1, cz1), c7 = groundAt(cx1, cz0);
        int minChunkX = (int)Math.Floor((cx0 + _earthX) / 16.0);
        int maxChunkX = (int)Math.Floor((cx1 + _earthX) / 16.0);
        int minChunkZ = (int)Math.Floor((cz0 + _earthZ) / 16.0);
        int maxChunkZ = (int)Math.Floor((cz1 + _earthZ) / 16.0);
        for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
            for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
            {
                if (!_ownSetSupports.TryGetValue((chunkX, chunkZ), out var columns)) continue;
                foreach (var support in columns)
                {
                    double x = support.X - _earthX, z = support.Z - _earthZ;
                    if (x < cx0 || x > cx1 || z < cz0 || z > cz1) continue;
                    int supportY = _gen.GroundAt((int)MathF.Floor(support.X), (int)MathF.Floor(support.Z));
                    // Supports further than 1.1 blocks from the generated ground are ignored.
                    if (Math.Abs(supportY - support.Y) > 1.1) continue;
                    double u = Math.Clamp((x - cx0) / width, 0, 1);
                    double v = Math.Clamp((z - cz0) / width, 0, 1);
                    // The square is split on its u = v diagonal into two triangles, and the planar
                    // shell height is interpolated within the one that holds the point.
                    double shell = v >= u
                        ? c4 * (1 - v) + c5 * (v - u) + c6 * u
                        : c4 * (1 - u) + c6 * v + c7 * (u - v);
                    double actual = r - ColumnDrop(SpaceBody.Earth,
                        (int)Math.Floor(x), (int)Math.Floor(z)) + supportY;
                    error = Math.Max(error, Math.Abs(actual - shell));
                }
            }
        // Only a deviation above 0.75 blocks is reported; smaller ones return null.
        return error > 0.75 ? error : null;
    }

    private double? SurfaceDetailWidth(SpaceBody body, Vector3 direction, double width)
    {
        if (!SurfaceDetailPatch(body, direction, width, out double x0, out double z0, out double x1, out double z1))
            return null;
        bool historic = false;
        // Plot and lagoon checks run only for widths up to 256. A patch wholly inside a listed
        // area gets no override.
        if (width <= 256)
        {
            for (int i = 0; i < BrickRealTownPlan.CanyonPlots.Length; i++)
            {
                var p = BrickRealTownPlan.CanyonPlots[i];
                if (Contains(p.X0, p.Z0, p.X1, p.Z1)) return null;
                historic |= Intersects(p.X0, p.Z0, p.X1, p.Z1);
            }
            // New venues in the old gap also carry exposed brown earth/snow.
            // Ordinary-world basin tiles stay coarse; drive-in terrace footprints
            // are combined later in RealTownOwnTerrain.GroundTile.
            for (int i = 0; i < BrickPartsTerrainSource.CanyonVenueGroundCuts.Count; i++)
            {
                var p = BrickPartsTerrainSource.CanyonVenueGroundCuts[i];
                if (Contains(p.X0, p.Z0, p.X1, p.Z1)) return null;
                historic |= Intersects(p.X0, p.Z0, p.X1, p.Z1);
            }
            // Canyon overlaps return 2 before lagoons are checked.
            if (historic) return 2.0; // parting side skirt, not a lake tile
            foreach (var (_, lx0, lz0, lx1, lz1) in BrickRealTownPlan.DisneySetLagoons)
            {
                if (Contains(lx0, lz0, lx1, lz1)) return null;
                historic |= Intersects(lx0, lz0, lx1, lz1);
            }
            foreach (var lagoon in BrickRealTownPlan.NewSetExpansionLagoons)
            {
                if (Contains(lagoon.MinX, lagoon.MinZ, lagoon.MaxX, lagoon.MaxZ)) return null;
                historic |= Intersects(lagoon.MinX, lagoon.MinZ, lagoon.MaxX, lagoon.MaxZ);
            }
            if (historic) return 2.0;
        }
        // Mountain widths come before the region checks.
        var mountain = MountainSurfaceDetailWidth(x0, z0, x1, z1);
        if (mountain != null) return mountain.Value;
        // Only regions 28 through 31 are considered here.
        for (int i = 28; i < 32; i++)
        {
            var bounds = BrickRealTownPlan.Regions[i].Bounds;
            if (Contains(bounds.MinX, bounds.MinZ, bounds.MaxX, bounds.MaxZ)) return null;
            historic |= Intersects(bounds.MinX, bounds.MinZ, bounds.MaxX, bounds.MaxZ);
        }
        foreach (var region in BrickRealTownPlan.NewSetExpansionRegions)
        {
            var bounds = region.Bounds;
            if (Contains(bounds.MinX, bounds.MinZ, bounds.MaxX, bounds.MaxZ)) return null;
            historic |= Intersects(bounds.MinX, bounds.MinZ, bounds.MaxX, bounds.MaxZ);
        }
        return historic ? 8.0 : null;

        bool Contains(double a, double b, double c, double d) => x0 >= a && z0 >= b && x1 <= c && z1 <= d;
        bool Intersects(double a, double b, double c, double d) => x0 < c && x1 > a && z0 < d && z1 > b;
    }

    private double? SurfaceDetailRange(SpaceBody body, Vector3 direction, double width)
    {
        if (!SurfaceDetailPatch(body, direction, width, out double x0, out double z0,
            out double x1, out double z1)) return null;
        // Patches in a mountain zone report a range of 1000.
        return MountainSurfaceDetailWidth(x0, z0, x1, z1) != null ? 1000.0 : null;
    }

    private bool SurfaceDetailPatch(SpaceBody body, Vector3 direction, double width,
        out double x0, out double z0, out double x1, out double z1)
    {
        x0 = z0 = x1 = z1 = 0;
        if (body != SpaceBody.Earth || direction.Y < 0.999f || !double.IsFinite(width) ||
            width <= 0 || width > 1024) return false;
        double r = PlanetaryUniverse.Body(body).Radius;
        double x = direction.X * r + _earthX - BrickRealTownPlan.OriginX;
        double z = direction.Z * r + _earthZ - BrickRealTownPlan.OriginZ;
        // The patch is padded by 0.25 on every side, as in OwnRoadSurfaceDetailWidth.
        double half = width * .5 + .25;
        x0 = x - half; z0 = z - half; x1 = x + half; z1 = z + half;
        return true;
    }

    private static double? MountainSurfaceDetailWidth(
        double x0, double z0, double x1, double z1)
    {
        // The derived East Meadow terrace is staggered through the planet's one-
        // block surface cells.  Its Wood border just above z=-348 aligns to
        // those cells; without this patch its 32 m base would still classify as
        // the long-established 16 m Mountain terrace and leave Exact seams.
        if (x0 < 248 && x1 > 92 && z0 < -332 && z1 > -448 &&
            !(x0 >= 108 && z0 >= -432 && x1 <= 232 && z1 <= -348)) return 4.0;
        // Keep the whole River Valley fan on one grid: its road and market
        // topography spans both 16 m Mountain cells and coarse astral widths.
        return x0 < 292 && x1 > 0 && z0 < -230 && z1 > -342 ? 32.0 : null;
    }

    /// <summary>Samples an original-world cell addressed through a surface
    /// chart; saved part worlds only expose their known Water there.</summary>
    private BlockType ChartSample(int x, int y, int z)
    {
        if (_world.PartWorld != null)
        {
            // A saved player exception has already won.  Use the end-owned
            // per-world ground for unexcepted samples; this deliberately gives
            // old geographic and cached Flat cells the same identity.
            if (_world.TryGetKnownBlock(x, y, z, out BlockType known))
                return known == BlockType.Water ? BlockType.Water : BlockType.Air;
            return BlockType.Air;
        }
        // The chunk is generated before reading, as in Sample.
        if (_world.ChunkAt(x >> 4, z >> 4) == null) _world.EnsureArea(x, z, x, z);
        return _world.Get(x, y, z);
    }

    /// <summary>Writes a block into the original world cell behind a planetary
    /// address, loading its area first.</summary>
    public bool TrySetOriginal(PlanetCell cell, BlockType block)
    {
        if (!TryToOriginal(cell, out int x, out int y, out int z)) return false;
        // The area is loaded before Set so the write lands in a generated chunk.
        _world.EnsureArea(x, z, x, z);
        _world.Set(x, y, z, block);
        return true;
    }

    /// <summary>Find the exact planetary chart that is the current ground cell.
    /// When charts abut, choose the one whose original full-size integer grid
    /// contains this cell; ambiguous projection targets (corners) remain a Set
    /// Ground concern for the host.</summary>
    public bool TryChart(PlanetVector global, out PlanetarySurfaceChart chart, out Vector3 original)
    {
        foreach (var candidate in _world.AddressCharts)
        {
            Vector3 point = candidate.ToOriginal(global);
            // The first chart whose containment and height range accept the point wins.
            if (candidate.Contains(point.X, point.Z) && point.Y >= 0 && point.Y < _world.Height)
            {
                chart = candidate;
                original = point;
                return true;
            }
        }
        chart = default!;
        original = default;
        return false;
    }

    /// <summary>Project an original-world horizontal basis onto the derived
    /// position chosen by TryChart/Orient, without adding a second surface
    /// method.  Original, unreplaced foot transitions retain their old basis.</summary>
    public PlanetVector ToGlobalDirection(Vector3 original, PlanetVector localDirection) =>
        _world.TryGetSurfaceChart(original.X, original.Z, out var chart)
            ? chart.ToGlobalDirection(localDirection) : localDirection;

    public PlanetVector ToLocalDirection(Vector3 original, PlanetVector globalDirection) =>
        _world.TryGetSurfaceChart(original.X, original.Z, out var chart)
            ? chart.ToLocalDirection(globalDirection) : globalDirection;

    /// <summary>Orient ordinary Earth terrain once inside an ideal chart.
    /// The old-world body check prevents saved sinkhole cells beneath a chart
    /// from stealing an Earth foot.</summary>
    public Quaternion Orientation(Vector3 original) =>
        _world.TryGetSurfaceChart(original.X, original.Z, out var chart) ? chart.Rotation
        : ContinuousPlanetaryFlight.Upright(PlanetaryUniverse.Body(
            _world.SpaceBodyAt(original.X, original.Z)).Up(ToGlobal(original)));

    public PlanetaryCellFrame? ImportedFrame(PlanetCell cell)
    {
        foreach (var chart in _world.AddressCharts)
        {
            if (!chart.TryToOriginal(cell, _world.Height, out _, out _, out _)) continue;
            // Compare like-sized cells, not a block in one chart with an
            // arbitrary number of blocks crossed to reach another chart.
            PlanetCell origin = chart.Side switch
            {
                1 => new PlanetCell(cell.Body, 0, -10000, 0),
                2 => new PlanetCell(cell.Body, 10000, 0, 0),
                3 => new PlanetCell(cell.Body, -10000, 0, 0),
                4 => new PlanetCell(cell.Body, 0, 0, 10000),
                5 => new PlanetCell(cell.Body, 0, 0, -10000),
                _ => new PlanetCell(cell.Body, 0, 10000, 0)
            };
            return PlanetaryCellFrame.For(origin);
        }
        return null;
    }
}
