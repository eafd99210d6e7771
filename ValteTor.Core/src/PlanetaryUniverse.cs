/*
 * Models a fixed set of planetary bodies as integer cell grids centred on each body. Block queries
 * layer stored edits over generated terrain, which comes from optional imported delegates or from
 * a seeded sine height function. Edits live in one dictionary that keeps only cells differing from
 * their generated block. Each change bumps Revision and stamps revisions on 16-cell chunks, which
 * ChunkRevision combines with a terrain epoch so callers can tell which chunks went stale. Raycast
 * and SweepSphere step through cells with SampleCell inside each body's shell of radius plus
 * MaxBuildHeight, and imported ray and sweep delegates win when they hit no farther.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace ValteTor.Core;

public sealed class PlanetaryUniverse
{
    /// <summary>
    /// Body looks entries up by (int)id, so the order here must follow the SpaceBody values. Each
    /// entry gives the id, centre, radius and surface gravity used throughout.
    /// </summary>
    private static readonly PlanetBody[] Definitions =
    [
        new(SpaceBody.Earth, new(0, -1_048_576, 0), 1_048_576, 9.81, 12_000),
        new(SpaceBody.Moon, new(4_000_000, 500_000, -4_000_000), 262_144, 1.62, 0),
        new(SpaceBody.Mars, new(-7_000_000, 1_000_000, -6_000_000), 524_288, 3.71, 6_000),
        new(SpaceBody.Mercury, new(5_000_000, 0, 1_000_000), 131_072, 3.70, 0),
        new(SpaceBody.Venus, new(-4_000_000, -300_000, 2_000_000), 393_216, 8.87, 9_000),
        new(SpaceBody.Jupiter, new(9_000_000, 2_000_000, 4_000_000), 786_432, 24.79, 16_000),
        new(SpaceBody.Saturn, new(-11_000_000, 2_000_000, 3_000_000), 655_360, 10.44, 14_000),
        new(SpaceBody.Uranus, new(5_000_000, 3_000_000, 11_000_000), 327_680, 8.69, 6_000),
        new(SpaceBody.Neptune, new(-5_000_000, 3_000_000, 13_000_000), 327_680, 11.15, 6_000),
        new(SpaceBody.DigPlanet, new(1_500_000, 800_000, 2_500_000), 150, 1.2, 0),
    ];

    /// <summary>
    /// When set, TryFillImportedCells uses this to fill whole boxes of cells in one call. Assigning
    /// ImportedCell clears it.
    /// </summary>
    private PlanetaryCellPrismReader? _importedPrismReader;
    private Func<PlanetCell, BlockType?>? _importedCell;
    /// <summary>
    /// Holds only cells whose block differs from GeneratedCell: SetCell and the restore paths drop
    /// entries equal to the generated block. ReplaceEdits swaps in a new dictionary, which is why
    /// this field is not readonly.
    /// </summary>
    private Dictionary<PlanetCell, BlockType> _edits = [];
    /// <summary>
    /// Keyed by chunk coordinates (cell &gt;&gt; 4 on each axis). The value is the Revision at the
    /// last change to that chunk or to a cell on its shared face.
    /// </summary>
    private readonly Dictionary<(SpaceBody Body, int X, int Y, int Z), long> _chunkRevisions = [];
    /// <summary>
    /// Shifted into the high 32 bits by ChunkRevision, so bumping it changes the revision of every
    /// chunk, edited or not.
    /// </summary>
    private long _terrainEpoch;
    public const int MaxRayCells = 8192;
    /// <summary>
    /// Cell budget for one top-level SweepSphere call; MaxSweepCells / 128 = 2048 also caps the
    /// number of 4-unit pieces a long sweep may split into.
    /// </summary>
    public const int MaxSweepCells = 262144;
    public const int MaxEdits = 8_388_608;
    /// <summary>
    /// Clamp for imported surface offsets. Native terrain stays inside the narrower
    /// NativeTerrainHeight band, and DigPlanet uses 2 for both.
    /// </summary>
    public const double MaxTerrainHeight = 512;
    public const double NativeTerrainHeight = 32;
    /// <summary>
    /// Edits are accepted up to body radius plus this; queries also use it to size each body's
    /// outer shell.
    /// </summary>
    public const double MaxBuildHeight = 768;
    private long _samples, _rayCells, _sweepCells;

    internal void AttachImportedPrismReader(PlanetaryCellPrismReader reader) => _importedPrismReader = reader;

    /// <summary>
    /// Returns false whenever the caller must sample cells one by one instead. That happens with no
    /// prism reader, with an edit possibly inside the box, or when the reader refuses.
    /// </summary>
    public bool TryFillImportedCells(
        SpaceBody body,
        int ox, int oy, int oz,
        int sizeX, int sizeY, int sizeZ,
        Span<BlockType> destination)
    {
        // A bad size on any axis is reported under sizeX.
        if (sizeX < 1 || sizeY < 1 || sizeZ < 1) throw new ArgumentOutOfRangeException(nameof(sizeX));
        // checked makes an oversized prism throw OverflowException instead of wrapping to a wrong
        // count.
        int count = checked(sizeX * sizeY * sizeZ);
        if (destination.Length != count) throw new ArgumentException("The cell buffer must match the complete prism.", nameof(destination));
        if (_importedPrismReader is null) return false;

        int maximumX = checked(ox + sizeX - 1);
        int maximumY = checked(oy + sizeY - 1);
        int maximumZ = checked(oz + sizeZ - 1);
        // An imported fill would hide stored edits, so the fill is refused if any overlapping
        // chunk has a revision entry. The arithmetic shift floors negative cells, e.g. ox = -5
        // with sizeX = 10 gives chunks -1 through 0. The map also holds neighbour stamps, so the
        // check can refuse boxes that only touch an edited chunk's face.
        if (_edits.Count != 0)
        {
            for (int cx = ox >> 4; cx <= (maximumX >> 4); cx++)
            for (int cy = oy >> 4; cy <= (maximumY >> 4); cy++)
            for (int cz = oz >> 4; cz <= (maximumZ >> 4); cz++)
                if (_chunkRevisions.ContainsKey((body, cx, cy, cz))) return false;
        }
        if (!_importedPrismReader(body, ox, oy, oz, sizeX, sizeY, sizeZ, destination)) return false;
        // Samples are counted only after a successful fill, one per cell of the prism.
        _samples += count;
        return true;
    }
    public int Seed { get; }
    public long Revision { get; private set; }
    public long SurfaceRevision { get; private set; }
    public int StoredEditCount => _edits.Count;
    public bool HasCellEdit(PlanetCell cell) => _edits.ContainsKey(cell);

    /// <summary>
    /// Drops an edit only while it still holds the persisted value, so a different block written
    /// since is kept. It marks the chunks changed but raises no CellChanged.
    /// </summary>
    internal void ReleaseImportedCellOverride(PlanetCell cell, BlockType persisted)
    {
        if (_edits.TryGetValue(cell, out BlockType value) && value == persisted)
        {
            _edits.Remove(cell);
            MarkChanged(cell);
        }
    }

    public Func<PlanetCell, BlockType?>? ImportedCell
    {
        get => _importedCell;
        // Assigning a per-cell source drops any attached prism reader, so TryFillImportedCells
        // returns false until AttachImportedPrismReader is called again.
        set
        {
            _importedCell = value;
            _importedPrismReader = null;
        }
    }
    /// <summary>
    /// The offsets are heights relative to the body radius and are clamped to the terrain limit. A
    /// null or non-finite result falls back to native terrain. Imported block results with a byte
    /// value of 251 or more are ignored in the same way.
    /// </summary>
    public Func<SpaceBody, Vector3, double?>? ImportedSurfaceOffset { get; set; }
    public Func<SpaceBody, Vector3, BlockType?>? ImportedSurfaceMaterial { get; set; }
    public Func<SpaceBody, Vector3, Tile?>? ImportedSurfaceTile { get; set; }
    public Func<long>? ImportedSurfaceTileRevision { get; set; }
    public Func<SpaceBody, Vector3, double?>? ImportedVisibleSurfaceOffset { get; set; }
    public Func<SpaceBody, Vector3, double, double?>? ImportedSurfaceDetailWidth { get; set; }
    public Func<SpaceBody, Vector3, double, double?>? ImportedSurfaceSupportError { get; set; }
    public Vector2? ImportedSurfaceGridOffset { get; set; }
    public Func<SpaceBody, Vector3, double, double?>? ImportedSurfaceDetailRange { get; set; }
    public Func<SpaceBody, Vector3, double?>? ImportedSurfaceWaterLevel { get; set; }
    public Func<long>? ImportedSurfaceWaterRevision { get; set; }
    public Func<PlanetVector, PlanetVector, double, PlanetSweepHit>? ImportedSphereSweep { get; set; }
    public Func<PlanetVector, PlanetVector, double, PlanetRayHit>? ImportedRaycast { get; set; }
    public Func<PlanetVector, bool>? ImportedWaterPad { get; set; }
    public Func<PlanetCell, PlanetaryCellFrame?>? ImportedCellFrame { get; set; }

    /// <summary>
    /// Falls back to PlanetaryCellFrame.For when the delegate is missing or returns null.
    /// </summary>
    public PlanetaryCellFrame CellFrame(PlanetCell cell) =>
        ImportedCellFrame?.Invoke(cell) ?? PlanetaryCellFrame.For(cell);

    /// <summary>
    /// Bumps only the global counters. Chunk revisions are unchanged, so chunk-level callers do not
    /// see this.
    /// </summary>
    public void InvalidateImportedTerrain()
    {
        Revision++;
        SurfaceRevision++;
    }

    /// <summary>
    /// Also bumps the epoch, which changes the value ChunkRevision returns for every chunk.
    /// </summary>
    public void InvalidateImportedGeometry()
    {
        _terrainEpoch++;
        InvalidateImportedTerrain();
    }

    /// <summary>
    /// Combines the epoch and the chunk's last edit revision. For example, epoch 2 with revision 5
    /// gives 0x2_0000_0005. A chunk never edited since the last restore gives just epoch &lt;&lt;
    /// 32.
    /// </summary>
    public long ChunkRevision(SpaceBody body, int cx, int cy, int cz) =>
        (_terrainEpoch << 32) ^ (_chunkRevisions.TryGetValue((body, cx, cy, cz), out long revision) ? revision : 0);
    public ReadOnlySpan<PlanetBody> Bodies => Definitions;
    /// <summary>
    /// Snapshot of the counters; the edit count is live, not reset by ResetCounters.
    /// </summary>
    public PlanetQueryCounters Counters => new(_samples, _rayCells, _sweepCells, _edits.Count);
    public PlanetaryUniverse(int seed) => Seed = seed;
    public void ResetCounters() => _samples = _rayCells = _sweepCells = 0;

    /// <summary>
    /// Throws for ids SpaceWorlds rejects before indexing the table.
    /// </summary>
    public static PlanetBody Body(SpaceBody id)
    {
        if (!SpaceWorlds.IsBodyValid(id)) throw new ArgumentOutOfRangeException(nameof(id));
        return Definitions[(int)id];
    }

    /// <summary>
    /// Ranks bodies by distance to their radius sphere, not to their centre, so a large body can
    /// win over a closer small one. Inside a body the distance is negative, and ties keep the
    /// earlier entry.
    /// </summary>
    public PlanetBody NearestBody(PlanetVector global)
    {
        PlanetBody result = Definitions[0];
        double best = double.MaxValue;
        foreach (PlanetBody body in Definitions)
        {
            double distance = (global - body.Center).Length - body.Radius;
            if (distance < best) { best = distance; result = body; }
        }
        return result;
    }

    /// <summary>
    /// Imported offsets are clamped to ±512 (±2 on DigPlanet). Otherwise the native sine terrain is
    /// used.
    /// </summary>
    public double SurfaceRadius(SpaceBody id, PlanetVector direction)
    {
        PlanetBody body = Body(id);
        PlanetVector normal = direction.Normalized;
        double? imported = ImportedSurfaceOffset?.Invoke(id, normal.ToVector3());
        if (imported is { } offset && double.IsFinite(offset))
            return body.Radius + Math.Clamp(offset, -TerrainHeightLimit(id), TerrainHeightLimit(id));
        return NativeSurfaceRadius(body, normal);
    }

    /// <summary>
    /// The phase maps the seed, read as unsigned, into [0, 2π): seed 0 gives 0 and seed -1 gives
    /// just under 2π. Both products lie in [-1, 1], so the offset stays within the sum of the two
    /// amplitudes. That is 29 for Earth (the default arm), 21 for Mars and 1.75 for DigPlanet. Each
    /// sum is inside NativeHeightLimit, which the early exits in GeneratedCellCore rely on.
    /// </summary>
    private double NativeSurfaceRadius(PlanetBody body, PlanetVector d)
    {
        double phase = (uint)Seed * (1.0 / 4294967296.0) * Math.PI * 2.0;
        double low = Math.Sin(d.X * 13 + phase) * Math.Cos(d.Z * 11 - phase) * Math.Sin(d.Y * 9 + 0.7);
        double high = Math.Sin(d.X * 61 - d.Y * 43 + phase) * Math.Cos(d.Z * 53 + 0.3);
        (double lowAmplitude, double highAmplitude) = body.Id switch
        {
            SpaceBody.Moon => (6.0, 2.0), SpaceBody.Mars => (17.0, 4.0), SpaceBody.Mercury => (8.0, 2.0),
            SpaceBody.Venus => (10.0, 3.0), SpaceBody.Jupiter => (10.0, 3.0), SpaceBody.Saturn => (8.0, 2.0),
            SpaceBody.Uranus => (6.0, 2.0), SpaceBody.Neptune => (9.0, 3.0), SpaceBody.DigPlanet => (1.25, 0.5), _ => (22.0, 7.0)
        };
        double offset = (low * lowAmplitude) + (high * highAmplitude);
        return body.Radius + offset;
    }

    /// <summary>
    /// Imported material wins when present. Moon and Mars have fixed materials, and other non-Earth
    /// bodies go to NewSurfaceMaterial. Earth is water wherever its terrain lies more than 3 units
    /// below the radius, which is the same sea level GeneratedCellCore fills.
    /// </summary>
    public BlockType SurfaceMaterial(SpaceBody id, PlanetVector direction)
    {
        BlockType? imported = ImportedSurfaceMaterial?.Invoke(id, direction.Normalized.ToVector3());
        if (imported is { } sampled && (byte)sampled < 251)
            return sampled;
        if (id == SpaceBody.Moon) return BlockType.Snow;
        if (id == SpaceBody.Mars) return BlockType.Terracotta;
        if (id != SpaceBody.Earth) return NewSurfaceMaterial(id, direction.Normalized);
        if (SurfaceRadius(id, direction) < Body(id).Radius - 3) return BlockType.Water;
        return BlockType.Grass;
    }

    /// <summary>
    /// Jupiter and Saturn alternate in bands by the latitude-like Y component. Earth, Moon and Mars
    /// throw here, and both callers handle them before reaching this.
    /// </summary>
    private static BlockType NewSurfaceMaterial(SpaceBody id, PlanetVector direction) => id switch
    {
        SpaceBody.Mercury => BlockType.Leisteen,
        SpaceBody.Venus => BlockType.Zandsteen,
        SpaceBody.Jupiter => Math.Sin(direction.Y * 35) > 0.25 ? BlockType.Terracotta : BlockType.WoolWhite,
        SpaceBody.Saturn => Math.Sin(direction.Y * 25) > 0 ? BlockType.Sand : BlockType.Zandsteen,
        SpaceBody.Uranus => BlockType.Ice,
        SpaceBody.Neptune => BlockType.WoolBlue,
        SpaceBody.DigPlanet => BlockType.Grass,
        _ => throw new ArgumentOutOfRangeException(nameof(id)),
    };

    private static double TerrainHeightLimit(SpaceBody id) =>
        id == SpaceBody.DigPlanet ? 2 : MaxTerrainHeight;

    private static double NativeHeightLimit(SpaceBody id) =>
        id == SpaceBody.DigPlanet ? 2 : NativeTerrainHeight;

    /// <summary>
    /// Water is drawn flat at radius - 3 rather than at the submerged terrain below it.
    /// </summary>
    public double VisibleSurfaceRadius(SpaceBody id, PlanetVector direction)
    {
        double? imported = ImportedVisibleSurfaceOffset?.Invoke(id, direction.Normalized.ToVector3());
        if (imported is { } offset && double.IsFinite(offset))
            return Body(id).Radius + Math.Clamp(offset, -TerrainHeightLimit(id), TerrainHeightLimit(id));
        if (SurfaceMaterial(id, direction) == BlockType.Water) return Body(id).Radius - 3;
        return SurfaceRadius(id, direction);
    }

    /// <summary>
    /// Measured against the nearest body's terrain, so the value is negative below ground.
    /// </summary>
    public double Altitude(PlanetVector global)
    {
        PlanetBody body = NearestBody(global);
        PlanetVector local = global - body.Center;
        return local.Length - SurfaceRadius(body.Id, local);
    }

    /// <summary>
    /// Sums every body's pull. Inside a body the strength grows linearly, delta × g/R giving g·d/R.
    /// Outside it falls as g·R²/d². Near DigPlanet the pull that other bodies exert on its centre
    /// is subtracted, scaled by a smoothstep weight. With radius 150 the weight is 0 beyond 406
    /// units and 1 within 182. At 294 the ramp is (406 - 294) / 224 = 0.5, which smoothsteps to
    /// 0.5.
    /// </summary>
    public PlanetVector Gravity(PlanetVector global)
    {
        PlanetVector total = PlanetVector.Zero;
        PlanetBody dig = Body(SpaceBody.DigPlanet);
        double digDistance = (global - dig.Center).Length;
        double digInfluence = Math.Clamp((dig.Radius + 256 - digDistance) / 224, 0, 1);
        digInfluence = digInfluence * digInfluence * (3 - (2 * digInfluence));
        foreach (PlanetBody body in Definitions)
        {
            PlanetVector delta = body.Center - global;
            double distance = delta.Length;
            double magnitude = distance <= body.Radius
                ? body.SurfaceGravity / body.Radius
                : body.SurfaceGravity * body.Radius * body.Radius / (distance * distance * distance);
            total += delta * magnitude;
            if (digInfluence > 0 && body.Id != SpaceBody.DigPlanet)
            {
                PlanetVector counterDelta = body.Center - dig.Center;
                double counterDistance = counterDelta.Length;
                double counterMagnitude = counterDistance <= body.Radius
                    ? body.SurfaceGravity / body.Radius
                    : body.SurfaceGravity * body.Radius * body.Radius / (counterDistance * counterDistance * counterDistance);
                total -= counterDelta * (counterMagnitude * digInfluence);
            }
        }
        return total;
    }

    /// <summary>
    /// Stored edits win over generated terrain, and each call counts one sample.
    /// </summary>
    public BlockType SampleCell(PlanetCell cell)
    {
        _samples++;
        return _edits.TryGetValue(cell, out BlockType block) ? block : GeneratedCell(cell);
    }

    public BlockType GeneratedCell(PlanetCell cell)
    {
        BlockType? imported = ImportedCell?.Invoke(cell);
        if (imported is { } sampled && (byte)sampled < 251)
            return sampled;
        // Reached when no imported cell applies; imported surface offsets are still consulted.
        return GeneratedCellCore(cell, importedSurface: true);
    }

    /// <summary>
    /// Skips both ImportedCell and ImportedSurfaceOffset, giving the purely seeded terrain.
    /// </summary>
    public BlockType NonImportedGeneratedCell(PlanetCell cell) =>
        GeneratedCellCore(cell, importedSurface: false);

    /// <summary>
    /// Cell coordinates are relative to the body centre, and the cell's centre point decides its
    /// block. The wide limit first rejects cells far above or below any possible surface. The
    /// narrower native limit then does the same when no imported offset applies. For example, Earth
    /// at R + 40 passes the first test but is air under native terrain.
    /// </summary>
    private BlockType GeneratedCellCore(PlanetCell cell, bool importedSurface)
    {
        PlanetBody body = Body(cell.Body);
        PlanetVector centre = new(cell.X + 0.5, cell.Y + 0.5, cell.Z + 0.5);
        double r = centre.Length;
        double limit = TerrainHeightLimit(cell.Body);
        if (r > body.Radius + limit) return BlockType.Air;
        // The extra 4 covers the deepest surface layer: below this, depth exceeds 4 on every body,
        // so the result would be stone anyway.
        if (r < body.Radius - limit - 4) return BlockType.Stone;
        PlanetVector dir = centre / r;
        double? imported = importedSurface ? ImportedSurfaceOffset?.Invoke(cell.Body, dir.ToVector3()) : null;
        double surface;
        if (imported is { } importedOffset && double.IsFinite(importedOffset))
        {
            double clampedOffset = Math.Clamp(importedOffset, -limit, limit);
            surface = body.Radius + clampedOffset;
        }
        else
        {
            double nativeLimit = NativeHeightLimit(cell.Body);
            if (r > body.Radius + nativeLimit) return BlockType.Air;
            if (r < body.Radius - nativeLimit - 4) return BlockType.Stone;
            surface = NativeSurfaceRadius(body, dir);
        }
        double depth = surface - r;
        // Above the terrain, Earth fills with water up to a fixed level 3 below the radius; other
        // bodies get air.
        if (depth < 0) return cell.Body == SpaceBody.Earth && r < body.Radius - 3 ? BlockType.Water : BlockType.Air;
        if (cell.Body == SpaceBody.Moon) return depth < 1 ? BlockType.Snow : BlockType.Stone;
        if (cell.Body == SpaceBody.Mars) return depth < 3 ? BlockType.Terracotta : BlockType.Stone;
        if (cell.Body == SpaceBody.DigPlanet) return depth < 1 ? BlockType.Grass : depth < 4 ? BlockType.Dirt : BlockType.Stone;
        // Remaining bodies get four layers of their surface material over stone.
        if (cell.Body != SpaceBody.Earth) return depth < 4 ? NewSurfaceMaterial(cell.Body, dir) : BlockType.Stone;
        return depth < 1 ? BlockType.Grass : depth < 4 ? BlockType.Dirt : BlockType.Stone;
    }

    /// <summary>
    /// Points beyond the outermost buildable shell return air without sampling or counting.
    /// Flooring sends negative fractions to the lower cell, e.g. -0.2 goes to -1.
    /// </summary>
    public BlockType Sample(PlanetVector global)
    {
        PlanetBody body = NearestBody(global);
        PlanetVector local = global - body.Center;
        if (local.LengthSquared > Math.Pow(body.Radius + MaxBuildHeight + 2, 2)) return BlockType.Air;
        return SampleCell(new(body.Id, (int)Math.Floor(local.X), (int)Math.Floor(local.Y), (int)Math.Floor(local.Z)));
    }

    public static bool Solid(BlockType block) => BlockRegistry.IsSolid(block);
    public bool IsSolid(PlanetVector global) => Solid(Sample(global));

    /// <summary>
    /// Writing the generated block deletes any stored edit instead of storing it. CellChanged
    /// reports the previous block, taken from the stored edit or else from generation. A new edit
    /// is refused once MaxEdits entries exist. Rewriting an unchanged stored value returns true and
    /// raises nothing.
    /// </summary>
    public bool SetCell(PlanetCell cell, BlockType block)
    {
        if (!ValidEdit(cell, block)) return false;
        BlockType generated = GeneratedCell(cell);
        BlockType old = _edits.TryGetValue(cell, out BlockType stored) ? stored : generated;
        if (block == generated)
        {
            if (_edits.Remove(cell)) { MarkChanged(cell); CellChanged?.Invoke(cell, old, block); }
            return true;
        }
        if (!_edits.ContainsKey(cell) && _edits.Count >= MaxEdits) return false;
        if (!_edits.TryGetValue(cell, out BlockType existing) || existing != block)
        {
            _edits[cell] = block;
            MarkChanged(cell);
            CellChanged?.Invoke(cell, old, block);
        }
        return true;
    }

    /// <summary>
    /// Sets several cells as one edit: when any entry is invalid, names a cell twice, or would push
    /// the stored edits past MaxEdits, nothing is changed and false is returned.
    /// </summary>
    public bool TrySetCells(ReadOnlySpan<PlanetEdit> edits)
    {
        // Every entry is checked, including duplicates, before anything changes.
        var seen = new HashSet<PlanetCell>();
        int added = 0;
        foreach (PlanetEdit edit in edits)
        {
            if (!ValidEdit(edit.Cell, edit.Block) || !seen.Add(edit.Cell)) return false;
            // Net change in stored entries: a new non-generated cell adds one, and resetting a
            // stored cell to generated removes one. For example, one of each gives added = 0.
            bool stored = _edits.ContainsKey(edit.Cell), generated = edit.Block == GeneratedCell(edit.Cell);
            if (!stored && !generated) added++;
            else if (stored && generated) added--;
        }
        if (_edits.Count + added > MaxEdits) return false;
        // Edits that return cells to their generated block go first, so the stored count never
        // passes MaxEdits part way through.
        foreach (PlanetEdit edit in edits) if (edit.Block == GeneratedCell(edit.Cell)) SetCell(edit.Cell, edit.Block);
        foreach (PlanetEdit edit in edits) if (edit.Block != GeneratedCell(edit.Cell)) SetCell(edit.Cell, edit.Block);
        return true;
    }

    /// <summary>
    /// Raised from SetCell, so also from TrySetCells; restores and ReleaseImportedCellOverride do
    /// not raise it.
    /// </summary>
    public event Action<PlanetCell, BlockType, BlockType>? CellChanged;
    /// <summary>
    /// Stamps the cell's chunk with the new Revision. A cell on a chunk face also stamps the
    /// neighbour across that face. For example X = 16 gives chunk 1 plus chunk 0, and X = -1 gives
    /// chunk -1 plus chunk 0.
    /// </summary>
    private void MarkChanged(PlanetCell cell)
    {
        Revision++;
        int cx = cell.X >> 4, cy = cell.Y >> 4, cz = cell.Z >> 4;
        _chunkRevisions[(cell.Body, cx, cy, cz)] = Revision;
        if ((cell.X & 15) == 0) _chunkRevisions[(cell.Body, cx - 1, cy, cz)] = Revision;
        if ((cell.X & 15) == 15) _chunkRevisions[(cell.Body, cx + 1, cy, cz)] = Revision;
        if ((cell.Y & 15) == 0) _chunkRevisions[(cell.Body, cx, cy - 1, cz)] = Revision;
        if ((cell.Y & 15) == 15) _chunkRevisions[(cell.Body, cx, cy + 1, cz)] = Revision;
        if ((cell.Z & 15) == 0) _chunkRevisions[(cell.Body, cx, cy, cz - 1)] = Revision;
        if ((cell.Z & 15) == 15) _chunkRevisions[(cell.Body, cx, cy, cz + 1)] = Revision;
    }

    /// <summary>
    /// Block values of 251 or more are refused, the same range the imported sources treat as no
    /// answer.
    /// </summary>
    private static bool ValidEdit(PlanetCell cell, BlockType block) =>
        (byte)block < 251 && CanEditCell(cell);

    /// <summary>
    /// A cell's centre must be within radius + MaxBuildHeight and, except on Moon and DigPlanet, no
    /// deeper than half the radius. On Earth that rejects centres below 524,288.
    /// </summary>
    public static bool CanEditCell(PlanetCell cell)
    {
        if (!SpaceWorlds.IsBodyValid(cell.Body)) return false;
        PlanetBody body = Body(cell.Body);
        double radius = new PlanetVector(cell.X + 0.5, cell.Y + 0.5, cell.Z + 0.5).Length;
        return radius <= body.Radius + MaxBuildHeight &&
               (cell.Body == SpaceBody.Moon || cell.Body == SpaceBody.DigPlanet || radius >= body.Radius * 0.5);
    }

    /// <summary>
    /// Sorted by body, then X, Y and Z, so the same edits always give the same array regardless of
    /// dictionary order.
    /// </summary>
    public PlanetEdit[] CaptureEdits()
    {
        PlanetEdit[] result = new PlanetEdit[_edits.Count];
        int index = 0;
        foreach (KeyValuePair<PlanetCell, BlockType> pair in _edits)
            result[index++] = new PlanetEdit(pair.Key, pair.Value);
        Array.Sort(result, static (a, b) =>
        {
            int order = a.Cell.Body.CompareTo(b.Cell.Body);
            if (order != 0) return order;
            order = a.Cell.X.CompareTo(b.Cell.X);
            if (order != 0) return order;
            order = a.Cell.Y.CompareTo(b.Cell.Y);
            return order != 0 ? order : a.Cell.Z.CompareTo(b.Cell.Z);
        });
        return result;
    }

    /// <summary>
    /// All or nothing: an invalid or duplicate entry returns false before anything changes. On
    /// success the set replaces every stored edit rather than merging, and no CellChanged is
    /// raised.
    /// </summary>
    public bool RestoreEdits(ReadOnlySpan<PlanetEdit> edits)
    {
        if (edits.Length > MaxEdits) return false;
        Dictionary<PlanetCell, BlockType> replacement = new(edits.Length);
        foreach (PlanetEdit edit in edits)
        {
            if (!ValidEdit(edit.Cell, edit.Block) || !replacement.TryAdd(edit.Cell, edit.Block)) return false;
        }
        RemoveGeneratedEdits(replacement);
        ReplaceEdits(replacement);
        return true;
    }

    /// <summary>
    /// The sequence must yield exactly count entries. Reading stops as soon as one more than count
    /// arrives, so the replacement never grows past MaxEdits.
    /// </summary>
    public bool RestoreEdits(IEnumerable<PlanetEdit> edits, int count)
    {
        if (edits is null || count < 0 || count > MaxEdits) return false;
        Dictionary<PlanetCell, BlockType> replacement = [];
        int actualCount = 0;
        foreach (PlanetEdit edit in edits)
        {
            if (++actualCount > count || !ValidEdit(edit.Cell, edit.Block) || !replacement.TryAdd(edit.Cell, edit.Block))
                return false;
        }
        if (actualCount != count) return false;
        RemoveGeneratedEdits(replacement);
        ReplaceEdits(replacement);
        return true;
    }

    private void RemoveGeneratedEdits(Dictionary<PlanetCell, BlockType> replacement)
    {
        foreach (KeyValuePair<PlanetCell, BlockType> pair in replacement)
            if (pair.Value == GeneratedCell(pair.Key)) replacement.Remove(pair.Key);
    }

    /// <summary>
    /// Takes the dictionary itself as the store. Chunk stamps are rebuilt for edited chunks only,
    /// without face neighbours. The epoch bump then changes every ChunkRevision value anyway.
    /// </summary>
    private void ReplaceEdits(Dictionary<PlanetCell, BlockType> replacement)
    {
        _edits = replacement;
        _chunkRevisions.Clear();
        foreach (PlanetCell cell in replacement.Keys)
            _chunkRevisions[(cell.Body, cell.X >> 4, cell.Y >> 4, cell.Z >> 4)] = Revision + 1;
        Revision++;
        _terrainEpoch++;
    }
    /// <summary>
    /// Moves the staging universe's edits in and leaves staging empty. The same seed keeps native
    /// generation identical, so edits validated against staging still differ from this universe's
    /// generated blocks.
    /// </summary>
    internal void ReplaceEditsFrom(PlanetaryUniverse staging)
    {
        if (staging is null || staging.Seed != Seed || ReferenceEquals(staging, this))
            throw new ArgumentException("A separate validated universe with the same seed is required.", nameof(staging));
        ReplaceEdits(staging._edits);
        staging._edits = [];
    }

    /// <summary>
    /// Invalid input returns a miss. Each body whose shell the ray meets before the current best is
    /// walked cell by cell, always stepping across the nearest axis boundary. At most MaxRayCells
    /// cells are visited per body.
    /// </summary>
    public PlanetRayHit Raycast(PlanetVector origin, PlanetVector direction, double maxDistance = 100000,
        bool selectable = false)
    {
        if (!origin.IsFinite || !direction.IsFinite || direction.LengthSquared < 1e-20 ||
            !double.IsFinite(maxDistance) || maxDistance <= 0)
            return default;
        direction = direction.Normalized;
        PlanetRayHit best = default; double bestDistance = maxDistance;
        foreach (PlanetBody body in Definitions)
        {
            if (!RaySphere(origin - body.Center, direction, body.Radius + MaxBuildHeight + 2,
                out double entry, out double exit) || exit < 0 || entry > bestDistance)
                continue;
            // The small nudges start just inside the shell and let the walk run just past its
            // exit.
            double distance = Math.Max(0, entry) + 0.0000001;
            double last = Math.Min(bestDistance, exit + 0.000001);
            PlanetVector local = origin + (direction * distance) - body.Center;
            int x = (int)Math.Floor(local.X), y = (int)Math.Floor(local.Y), z = (int)Math.Floor(local.Z);
            int stepX = Math.Sign(direction.X), stepY = Math.Sign(direction.Y), stepZ = Math.Sign(direction.Z);
            // Ray distance between successive boundaries on one axis; for example direction.X =
            // 0.5 gives 2.
            double deltaX = stepX == 0 ? double.PositiveInfinity : Math.Abs(1 / direction.X);
            double deltaY = stepY == 0 ? double.PositiveInfinity : Math.Abs(1 / direction.Y);
            double deltaZ = stepZ == 0 ? double.PositiveInfinity : Math.Abs(1 / direction.Z);
            // Distance to the first boundary ahead. For example local.X = 3.25 moving +X at 0.5
            // gives distance + (4 - 3.25) / 0.5 = distance + 1.5.
            double nextX = stepX == 0 ? double.PositiveInfinity : distance + ((((stepX > 0 ? x + 1 : x) - local.X) / direction.X));
            double nextY = stepY == 0 ? double.PositiveInfinity : distance + ((((stepY > 0 ? y + 1 : y) - local.Y) / direction.Y));
            double nextZ = stepZ == 0 ? double.PositiveInfinity : distance + ((((stepZ > 0 ? z + 1 : z) - local.Z) / direction.Z));
            // A hit in the starting cell reports a normal facing back along the ray.
            PlanetVector normal = -direction;
            for (int cells = 0; cells < MaxRayCells && distance <= last; cells++)
            {
                _rayCells++;
                var cell = new PlanetCell(body.Id, x, y, z);
                BlockType block = SampleCell(cell);
                // Cakes are hit only where the ray meets their shape in the cell's frame. The
                // world-space normal is snapped to its dominant axis, with Y preferred on ties and
                // then X.
                if (selectable && CakeEating.IsCake(block))
                {
                    PlanetaryCellFrame frame = CellFrame(cell);
                    Vector3 local_cake = frame.ToLocalPoint((origin - body.Center - new PlanetVector(x, y, z)).ToVector3());
                    if (CakeEating.RayFood(block, local_cake,
                            frame.ToLocalDirection(direction.ToVector3()), out float foodDistance, out Vector3 foodNormal) &&
                        foodDistance >= 0 && foodDistance <= last)
                    {
                        foodNormal = frame.ToWorldDirection(foodNormal);
                        Vector3 absolute = Vector3.Abs(foodNormal);
                        PlanetVector faceNormal = absolute.Y >= absolute.X && absolute.Y >= absolute.Z
                            ? new PlanetVector(0, Math.Sign(foodNormal.Y), 0)
                            : absolute.X >= absolute.Z
                                ? new PlanetVector(Math.Sign(foodNormal.X), 0, 0)
                                : new PlanetVector(0, 0, Math.Sign(foodNormal.Z));
                        bestDistance = foodDistance;
                        best = new PlanetRayHit(true, cell, block,
                            origin + (direction * foodDistance), faceNormal, foodDistance);
                        break;
                    }
                }
                else if (Solid(block) || (selectable && block != BlockType.Air && BlockRegistry.Get(block).Selectable))
                {
                    bestDistance = distance;
                    best = new PlanetRayHit(true, cell, block,
                        origin + (direction * distance), normal, distance);
                    break;
                }
                distance = Math.Min(nextX, Math.Min(nextY, nextZ));
                // When boundaries coincide within 1e-9, several axes step together and the last
                // one sets the normal.
                if (nextX <= distance + 0.000000001) { nextX += deltaX; x += stepX; normal = new(-stepX, 0, 0); }
                if (nextY <= distance + 0.000000001) { nextY += deltaY; y += stepY; normal = new(0, -stepY, 0); }
                if (nextZ <= distance + 0.000000001) { nextZ += deltaZ; z += stepZ; normal = new(0, 0, -stepZ); }
            }
        }
        // The imported ray is bounded by the best cell hit and wins ties.
        PlanetRayHit importedHit = ImportedRaycast?.Invoke(origin, direction, bestDistance) ?? default;
        return importedHit.Hit && (!best.Hit || importedHit.Distance <= best.Distance) ? importedHit : best;
    }

    /// <summary>
    /// Casts down from 771 units above the radius across 1288 units, reaching 517 below it. With no
    /// hit, it falls back to the bare surface radius.
    /// </summary>
    public PlanetVector SurfacePoint(SpaceBody id, PlanetVector direction)
    {
        PlanetBody body = Body(id);
        direction = direction.Normalized;
        PlanetVector start = body.Center + (direction * (body.Radius + MaxBuildHeight + 3));
        PlanetRayHit hit = Raycast(start, -direction, 1288, false);
        return hit.Hit ? hit.Point : body.Center + (direction * SurfaceRadius(id, direction));
    }

    /// <summary>
    /// Radius must lie in (0, 4]; any bad input is reported under radius. The cell budget is shared
    /// by every piece of the sweep.
    /// </summary>
    public PlanetSweepHit SweepSphere(PlanetVector start, PlanetVector end, double radius)
    {
        if (!start.IsFinite || !end.IsFinite || !double.IsFinite(radius) || radius <= 0 || radius > 4)
            throw new ArgumentOutOfRangeException(nameof(radius));
        int budget = 0;
        return SweepSphere(start, end, radius, ref budget);
    }

    /// <summary>
    /// A quick pass finds whether the segment's closest point comes within any body's shell; if
    /// none does, it is a miss.
    /// </summary>
    private PlanetSweepHit SweepSphere(PlanetVector start, PlanetVector end, double radius, ref int budget)
    {
        PlanetVector motion = end - start;
        bool near = false;
        foreach (PlanetBody body in Definitions)
        {
            PlanetVector startDelta = start - body.Center;
            double closest = motion.LengthSquared > 1e-12
                ? Math.Clamp(-PlanetVector.Dot(startDelta, motion) / motion.LengthSquared, 0, 1) : 0;
            double limit = body.Radius + MaxBuildHeight + radius + 2;
            near |= (startDelta + (motion * closest)).LengthSquared <= limit * limit;
        }
        if (!near) return default;
        double distance = motion.Length;
        // Long moves split into equal pieces of at most 4 units, and the first piece that hits
        // wins. For example, a move of 10 gives 3 pieces. A hit halfway through piece 1 maps to
        // 1/3 + 1/3 × 0.5 = 0.5.
        if (distance > 4)
        {
            int pieceCount = (int)Math.Ceiling(distance / 4);
            // 2048 pieces of at most 4 units each make up the 8192 limit in the message.
            if (pieceCount > MaxSweepCells / 128)
                throw new ArgumentOutOfRangeException(nameof(end),
                    "A collision sweep must be split into at most 8192m pieces.");
            for (int piece = 0; piece < pieceCount; piece++)
            {
                double from = piece / (double)pieceCount;
                double to = (piece + 1.0) / pieceCount;
                PlanetSweepHit pieceHit = SweepSphere(start + (motion * from),
                    start + (motion * to), radius, ref budget);
                if (pieceHit.Hit)
                {
                    pieceHit = pieceHit with { Fraction = from + ((to - from) * pieceHit.Fraction) };
                    return pieceHit;
                }
            }
            return default;
        }
        double fraction = 1;
        PlanetSweepHit best = default;
        foreach (PlanetBody body in Definitions)
        {
            PlanetVector start_local = start - body.Center, end_local = end - body.Center;
            double closest = motion.LengthSquared > 1e-12
                ? Math.Clamp(-PlanetVector.Dot(start_local, motion) / motion.LengthSquared, 0, 1) : 0;
            double limit = body.Radius + MaxBuildHeight + radius + 2;
            if ((start_local + (motion * closest)).Length > limit) continue;
            // Inclusive cell box around the swept sphere in body-local coordinates.
            int minimumX = (int)Math.Floor(Math.Min(start_local.X, end_local.X) - radius);
            int maximumX = (int)Math.Floor(Math.Max(start_local.X, end_local.X) + radius);
            int minimumY = (int)Math.Floor(Math.Min(start_local.Y, end_local.Y) - radius);
            int maximumY = (int)Math.Floor(Math.Max(start_local.Y, end_local.Y) + radius);
            int minimumZ = (int)Math.Floor(Math.Min(start_local.Z, end_local.Z) - radius);
            int maximumZ = (int)Math.Floor(Math.Max(start_local.Z, end_local.Z) + radius);
            long cells = (long)(maximumX - minimumX + 1) * (maximumY - minimumY + 1) * (maximumZ - minimumZ + 1);
            // When the box would exceed the remaining budget, a hit at the start with fraction 0
            // and the body's up vector is returned, so the mover stops.
            if (cells > MaxSweepCells - budget)
                return new(true, body.Id, start, body.Up(start), 0);
            for (int x = minimumX; x <= maximumX; x++)
            for (int y = minimumY; y <= maximumY; y++)
            for (int z = minimumZ; z <= maximumZ; z++)
            {
                budget++;
                _sweepCells++;
                var cell = new PlanetCell(body.Id, x, y, z);
                BlockType block = SampleCell(cell);
                if (!Solid(block)) continue;
                // Ordinary solids use the whole unit cell. Edible blocks use their own bounds,
                // turned by the cell frame.
                Vector3 boundsMinimum = Vector3.Zero, boundsMaximum = Vector3.One;
                if (CakeEating.IsEdible(block))
                {
                    CakeEating.TryBounds(block, out boundsMinimum, out boundsMaximum);
                    CellFrame(cell).TransformBounds(ref boundsMinimum, ref boundsMaximum);
                }
                // Each box is grown by the sphere radius, so testing the centre's straight path
                // against it gives the sphere's first contact. Equal fractions replace the earlier
                // hit.
                if (!RayBox(start_local, motion, new(x + boundsMinimum.X - radius, y + boundsMinimum.Y - radius,
                        z + boundsMinimum.Z - radius), new(x + boundsMaximum.X + radius,
                        y + boundsMaximum.Y + radius, z + boundsMaximum.Z + radius),
                    out double movingFraction, out PlanetVector normal) || movingFraction > fraction) continue;
                fraction = movingFraction;
                best = new(true, body.Id, start + (motion * movingFraction), normal, movingFraction);
            }
        }
        // The imported sweep, called once per piece, wins ties.
        PlanetSweepHit imported = ImportedSphereSweep?.Invoke(start, end, radius) ?? default;
        return imported.Hit && (!best.Hit || imported.Fraction <= best.Fraction) ? imported : best;
    }

    /// <summary>
    /// Expects a unit direction. Entry and exit are distances along it, and entry is negative when
    /// the origin is inside. For example, origin (0,0,-10) toward +Z with radius 5 gives entry 5
    /// and exit 15.
    /// </summary>
    private static bool RaySphere(
        PlanetVector origin, PlanetVector direction, double radius,
        out double entry, out double exit)
    {
        double middle = PlanetVector.Dot(origin, direction);
        double constant = origin.LengthSquared - (radius * radius);
        double discriminant = (middle * middle) - constant;
        if (discriminant < 0) { entry = exit = 0; return false; }
        double root = Math.Sqrt(discriminant);
        entry = -middle - root;
        exit = -middle + root;
        return true;
    }

    /// <summary>
    /// Slab test over the fraction 0 to 1 of motion. The normal comes from the axis that last
    /// pushed the entry fraction later.
    /// </summary>
    private static bool RayBox(
        PlanetVector origin, PlanetVector motion,
        PlanetVector minimum, PlanetVector maximum,
        out double fraction, out PlanetVector normal)
    {
        double near = 0, far = 1;
        normal = PlanetVector.Zero;
        PlanetVector foundNormal = PlanetVector.Zero;
        static bool Slab(ref double near, ref double far, ref PlanetVector foundNormal,
            double start, double speed, double low, double high, PlanetVector away)
        {
            // With no motion on an axis, the path hits only if the start already lies inside that
            // slab.
            if (Math.Abs(speed) < 1e-12)
                return start >= low && start <= high;
            double a = (low - start) / speed, b = (high - start) / speed;
            PlanetVector a_normal = away;
            // Moving toward negative values, the high face is met first, so the normal flips to
            // face positive.
            if (a > b)
            {
                (a, b) = (b, a);
                a_normal = -a_normal;
            }
            if (a > near) { near = a; foundNormal = a_normal; }
            far = Math.Min(far, b);
            return near <= far;
        }
        bool hit =
            Slab(ref near, ref far, ref foundNormal, origin.X, motion.X, minimum.X, maximum.X, -PlanetVector.UnitX) &&
            Slab(ref near, ref far, ref foundNormal, origin.Y, motion.Y, minimum.Y, maximum.Y, -PlanetVector.UnitY) &&
            Slab(ref near, ref far, ref foundNormal, origin.Z, motion.Z, minimum.Z, maximum.Z, -PlanetVector.UnitZ);
        fraction = near;
        // Starting inside the box leaves no entry face, so the normal faces back along the motion
        // and the fraction is 0.
        normal = foundNormal.LengthSquared > 0 ? foundNormal : -motion.Normalized;
        return hit && far >= 0 && near <= 1;
    }
}
