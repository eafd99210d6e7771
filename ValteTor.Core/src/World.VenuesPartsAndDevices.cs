/*
 * Answers geometry questions for the parts-based world: which surfaces can hold a box up, whether
 * a box overlaps fixed venue furniture, food or circuit devices, and what a ray hits first.
 * Support queries return the highest surface top inside a vertical window. Overlap queries reject
 * far-off boxes with coarse bounds checks before testing each solid. Part edits and a swap of the
 * part world mark chunks dirty so they mesh again. Circuit device colliders are kept in a
 * double-buffered list with a grid of index bins, which is rebuilt only when the device set
 * changes.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Returns the highest surface top inside [minimumY, maximumY] whose plan footprint overlaps
    /// min..max, or null. The floor counts at 41.3 only when the window reaches down to it. Kart
    /// and runner solids are tested only when the coarse proximity check passes.
    /// </summary>
    private float? ArcadeVenueSupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY)
    {
        if (!HasArcadeVenueGeometry || minimumY > 42.44f ||
            maximumY < 41.3f) return null;
        float? height = null;
        if (minimumY <= 41.3f && ArcadeFloorFootprint(min, max))
            height = 41.3f;
        if (NearKartSolids(min, max))
            for (var index = 0; index < ArcadeRound.KartBarriers.Count + ArcadeRound.KartObstacles.Count; index++)
                Consider(ArcadeKartSolid(index), ArcadeGameKind.KartTimeTrial);
        if (NearRunnerSolids(min, max))
            for (var index = 0; index < ArcadeVenuePlan.RunnerRails.Count; index++)
                Consider(ArcadeVenuePlan.RunnerRails[index], ArcadeGameKind.LaneRunner);
        return height;

        // Solid positions are relative to the floor, so the top is 41.3 plus the centre height
        // plus half the size. A top must also be strictly higher than the best found so far.
        // Example: Position.Y 0.5 and Size.Y 1 give a top of 42.3.
        void Consider(ArcadeKartObstacle solid, ArcadeGameKind kind)
        {
            var top = 41.3f + solid.Position.Y + solid.Size.Y * 0.5f;
            if (top < minimumY || top > maximumY) return;
            if (height is { } current && current >= top) return;
            if (!ArcadeSolidFootprint(min, max, solid, kind)) return;
            height = top;
        }
    }

    /// <summary>
    /// The floor is treated as a thin slab from 41.05 to just under 41.3. A box only resting on the
    /// floor's top face therefore does not count as overlapping it.
    /// </summary>
    private bool OverlapsArcadeVenueGeometry(Vector3 min, Vector3 max)
    {
        if (!HasArcadeVenueGeometry || min.Y >= 42.44f ||
            max.Y <= 41.05f) return false;
        var low = new Vector2(min.X, min.Z);
        var high = new Vector2(max.X, max.Z);
        if (min.Y < 41.299988f &&
            max.Y > 41.05f && ArcadeFloorFootprint(low, high)) return true;
        if (NearKartSolids(low, high))
            for (var index = 0; index < ArcadeRound.KartBarriers.Count + ArcadeRound.KartObstacles.Count; index++)
                if (OverlapsSolid(ArcadeKartSolid(index), ArcadeGameKind.KartTimeTrial)) return true;
        if (NearRunnerSolids(low, high))
            for (var index = 0; index < ArcadeVenuePlan.RunnerRails.Count; index++)
                if (OverlapsSolid(ArcadeVenuePlan.RunnerRails[index], ArcadeGameKind.LaneRunner)) return true;
        return false;

        // The bounds are shrunk by 0.00001, so boxes that only touch a solid's top or bottom face
        // are not reported as overlapping.
        bool OverlapsSolid(ArcadeKartObstacle solid, ArcadeGameKind kind)
        {
            var bottom = 41.3f + solid.Position.Y - solid.Size.Y * 0.5f;
            var top = bottom + solid.Size.Y;
            return min.Y < top - 0.00001f && max.Y > bottom + 0.00001f &&
                ArcadeSolidFootprint(low, high, solid, kind);
        }
    }

    public bool HasAreaFrames => _areaFrames.Length != 0;
    public IReadOnlyList<AreaFrame> AreaFrames => _areaFrames;
    public int AreaFramesRevision { get; private set; }
    /// <summary>
    /// Uses the format "x0,z0,x1,z1,shiftX,shiftZ", with frames joined by ';'. A null value means
    /// there are no frames.
    /// </summary>
    public string? AreaFramesText
    {
        get => _areaFrames.Length == 0 ? null : string.Join(";", Array.ConvertAll(_areaFrames, f =>
            FormattableString.Invariant($"{f.X0},{f.Z0},{f.X1},{f.Z1},{f.ShiftX},{f.ShiftZ}")));
        // All or nothing: any bad entry clears every frame already parsed. An empty value, or one
        // longer than 1024 characters, also leaves no frames. A trailing ';' yields an empty entry
        // with one part, so it clears everything too. The revision increases on every set, even
        // when the frames are unchanged.
        set
        {
            var frames = new List<AreaFrame>();
            if (!string.IsNullOrEmpty(value) && value.Length <= 1024)
            {
                foreach (var text in value.Split(';'))
                {
                    var parts = text.Split(',');
                    // Having more than MostAreaFrames entries counts as bad input and discards the
                    // whole list, rather than truncating it.
                    if (parts.Length != 6 || frames.Count >= MostAreaFrames)
                    {
                        frames.Clear();
                        break;
                    }
                    var numbers = new int[6];
                    var valid = true;
                    for (var index = 0; index < 6 && valid; index++)
                        valid = int.TryParse(parts[index],
                            NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out numbers[index]) &&
                            Math.Abs(numbers[index]) <= 65536;
                    // Each number must be within ±65536, and each frame must have x0 < x1 and z0 <
                    // z1. Example: "0,0,16,16,100,0" parses to one frame, while "16,0,0,16,0,0"
                    // clears everything.
                    if (!valid || numbers[0] >= numbers[2] || numbers[1] >= numbers[3])
                    {
                        frames.Clear();
                        break;
                    }
                    frames.Add(new AreaFrame(numbers[0], numbers[1],
                        numbers[2], numbers[3], numbers[4], numbers[5]));
                }
            }
            _areaFrames = frames.ToArray();
            AreaFramesRevision++;
        }
    }

    /// <summary>
    /// Frames are scanned in stored order, so the first frame containing the point wins wherever
    /// frames overlap.
    /// </summary>
    public bool TryAreaFrame(float planX, float planZ, out AreaFrame frame)
    {
        foreach (var candidate in _areaFrames)
            if (candidate.Contains(planX, planZ))
            {
                frame = candidate;
                return true;
            }
        frame = default;
        return false;
    }

    /// <summary>
    /// The bounds are inclusive. Shifting right by 4 turns block coordinates into 16-wide chunk
    /// indices, and this rounds toward negative infinity for negative values too.
    /// </summary>
    internal bool HasGeneratedBaselineInArea(int minX, int minZ, int maxX, int maxZ)
    {
        for (var cx = minX >> 4; cx <= maxX >> 4; cx++)
        {
            for (var cz = minZ >> 4; cz <= maxZ >> 4; cz++)
            {
                if (!_generatedBaseline.TryGetValue(Key(cx, cz), out var entries)) continue;
                // Each key packs the local x in its low four bits and the local z in the next
                // four. Example: 37 decodes to local x 5 and z 2.
                foreach (var packed in entries.Keys)
                {
                    var x = cx * 16 + packed % 16;
                    var z = cz * 16 + packed / 16 % 16;
                    if (x >= minX && x <= maxX && z >= minZ && z <= maxZ) return true;
                }
            }
        }
        return false;
    }

    private bool BoardGameGeometryAvailable
        => _partWorld is not null && WorldEditions.UsesBrickParts(Edition) && PartsLayoutVersion >= 9;

    /// <summary>
    /// A coarse plan check that uses half extents of 1.85 on x and 2.55 on z around the origin. The
    /// Vector2 Y component carries world Z.
    /// </summary>
    private static bool NearBoardFurniture(Vector2 min, Vector2 max, Vector3 origin)
        => min.X < origin.X + 1.85f && max.X > origin.X - 1.85f &&
            min.Y < origin.Z + 2.55f && max.Y > origin.Z - 2.55f;

    /// <summary>
    /// Builds body number index as a box from a centre and a full size, offset by the venue origin.
    /// Index 0 is a wide thin slab just under the top height. Indexes 1 to 4 are thin posts at the
    /// (±1.4, ±1.4) corners. Indexes 5 and 6 are low slabs at z ±2.25, and 7 and 8 are tall posts
    /// at x ±1.28. Example: index 3 gives (3-1)%2 = 0, so x is -1.4, and (3-1)/2 = 1, so z is +1.4.
    /// </summary>
    private static void BoardFurnitureBody(BoardGameKind kind, int index,
        out Vector3 min, out Vector3 max)
    {
        const float top = 1.05f;
        var local = index switch
        {
            0 => (new Vector3(0, top - 0.07f, 0), new Vector3(3.65f, 0.22f, 3.65f)),
            <= 4 => (new Vector3((index - 1) % 2 == 0 ? -1.4f : 1.4f, (top - 0.2f) * 0.5f,
                (index - 1) / 2 == 0 ? -1.4f : 1.4f), new Vector3(0.22f, top - 0.2f, 0.22f)),
            <= 6 => (new Vector3(0, 0.5f, index == 5 ? -2.25f : 2.25f),
                new Vector3(2.2f, 0.15f, 0.5f)),
            _ => (new Vector3(index == 7 ? -1.28f : 1.28f, top + 1.06f, -0.25f),
                new Vector3(0.15f, 2.3f, 0.32f))
        };
        var origin = BoardGameVenuePlan.Origin(kind);
        min = origin + local.Item1 - local.Item2 * 0.5f;
        max = origin + local.Item1 + local.Item2 * 0.5f;
    }

    private bool OverlapsBoardGameGeometry(Vector3 min, Vector3 max)
    {
        if (!BoardGameGeometryAvailable || max.Y <= 41.3f ||
            min.Y > 44.7f) return false;
        // Kinds 1 and 2 are reached by casting the loop value. Kind 1 has 7 bodies (indexes 0 to
        // 6) and kind 2 has all 9.
        for (var value = 1; value <= 2; value++)
        {
            var kind = (BoardGameKind)(byte)value;
            if (!NearBoardFurniture(new Vector2(min.X, min.Z), new Vector2(max.X, max.Z),
                BoardGameVenuePlan.Origin(kind))) continue;
            for (var index = 0; index < (value == 1 ? 7 : 9); index++)
            {
                BoardFurnitureBody(kind, index, out var bodyMin, out var bodyMax);
                // The plan sides are strict. The vertical sides are shrunk by 0.00001 so that
                // standing on a body's top does not count as overlap.
                if (min.X < bodyMax.X && max.X > bodyMin.X && min.Z < bodyMax.Z && max.Z > bodyMin.Z &&
                    min.Y < bodyMax.Y - 0.00001f && max.Y > bodyMin.Y + 0.00001f) return true;
            }
        }
        return false;
    }

    private float? BoardGameSupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY)
    {
        if (!BoardGameGeometryAvailable || maximumY < 41.3f ||
            minimumY > 44.7f) return null;
        float? support = null;
        for (var value = 1; value <= 2; value++)
        {
            var kind = (BoardGameKind)(byte)value;
            if (!NearBoardFurniture(min, max, BoardGameVenuePlan.Origin(kind))) continue;
            for (var index = 0; index < (value == 1 ? 7 : 9); index++)
            {
                BoardFurnitureBody(kind, index, out var bodyMin, out var bodyMax);
                // Keeps the body with the highest top inside the window whose footprint strictly
                // overlaps the query. Here min.Y and max.Y are plan Z values compared against the
                // body's Z range.
                if (bodyMax.Y < minimumY || bodyMax.Y > maximumY ||
                    (support.HasValue && bodyMax.Y <= support.Value) ||
                    min.X >= bodyMax.X || max.X <= bodyMin.X || min.Y >= bodyMax.Z || max.Y <= bodyMin.Z)
                    continue;
                support = bodyMax.Y;
            }
        }
        return support;
    }

    /// <summary>
    /// Samples the support under the inner 0.18 to 0.82 part of the cell, from just above y down to
    /// about one block below. Food in that cell therefore rests on a part surface up to one block
    /// lower. Example: a part top at y-0.4 returns y-0.4. With no part world or no support, the
    /// result is y.
    /// </summary>
    public float CakeCarryBaseHeightAt(int x, int y, int z)
    {
        if (PartWorld is not { } parts) return y;
        var support = parts.SupportHeight(new(x + 0.18f, z + 0.18f), new(x + 0.82f, z + 0.82f),
            y + 0.001f, y - 1.001f);
        return support is { } height ? height : y;
    }

    public bool OverlapsPartFood(Vector3 min, Vector3 max)
    {
        if (PartWorld is null) return false;
        var minX = (int)MathF.Floor(min.X);
        var maxX = (int)MathF.Floor(max.X);
        var minZ = (int)MathF.Floor(min.Z);
        var maxZ = (int)MathF.Floor(max.Z);
        // Cells one layer above and below are scanned as well, because food at cell y may sit
        // lower than y. The range is clamped to the world's vertical bounds.
        var minY = Math.Max(0, (int)MathF.Floor(min.Y) - 1);
        var maxY = Math.Min(Height - 1, (int)MathF.Floor(max.Y) + 1);
        for (var x = minX; x <= maxX; x++)
            for (var z = minZ; z <= maxZ; z++)
                for (var y = minY; y <= maxY; y++)
                {
                    var block = Get(x, y, z);
                    if (!CakeEating.IsEdible(block)) continue;
                    // The food model is drawn lowered by y minus its base height. The query box is
                    // raised by the same amount so that it can be tested in the cell's own frame.
                    // Example: a base of y-0.4 lifts the box by 0.4.
                    var carryLift = new Vector3(0, y - CakeCarryBaseHeightAt(x, y, z), 0);
                    if (CakeEating.Overlaps(block, x, y, z, min + carryLift, max + carryLift)) return true;
                }
        return false;
    }

    /// <summary>
    /// Walks the ray through the grid one cell at a time, up to 512 steps or until the travelled
    /// distance passes the maximum. At each step it tests three vertical cells, since lowered food
    /// can be drawn in the cell below its own. The distance narrows to the nearest food hit found
    /// so far.
    /// </summary>
    internal bool TryRaycastPartFood(Vector3 origin, Vector3 direction, float maximum,
        out RayHit hit, out float distance)
    {
        hit = default;
        distance = maximum;
        if (PartWorld is null) return false;
        var x = (int)MathF.Floor(origin.X);
        var y = (int)MathF.Floor(origin.Y);
        var z = (int)MathF.Floor(origin.Z);
        var stepX = Math.Sign(direction.X);
        var stepY = Math.Sign(direction.Y);
        var stepZ = Math.Sign(direction.Z);
        // Each delta is the ray length needed to cross one cell on that axis. Each max value is
        // the ray length to the first boundary on that axis. An axis with zero direction never
        // advances.
        var deltaX = stepX == 0 ? float.PositiveInfinity : MathF.Abs(1 / direction.X);
        var deltaY = stepY == 0 ? float.PositiveInfinity : MathF.Abs(1 / direction.Y);
        var deltaZ = stepZ == 0 ? float.PositiveInfinity : MathF.Abs(1 / direction.Z);
        var maxX = stepX == 0 ? float.PositiveInfinity : (stepX > 0 ? x + 1 - origin.X : origin.X - x) * deltaX;
        var maxY = stepY == 0 ? float.PositiveInfinity : (stepY > 0 ? y + 1 - origin.Y : origin.Y - y) * deltaY;
        var maxZ = stepZ == 0 ? float.PositiveInfinity : (stepZ > 0 ? z + 1 - origin.Z : origin.Z - z) * deltaZ;
        var traveled = 0f;
        // The set is reused across calls and cleared each time. A cell already tested as a
        // neighbour of an earlier step is skipped rather than tested again.
        var checkedCells = _foodCellsChecked ??= [];
        checkedCells.Clear();
        for (var steps = 0; steps < 512 && traveled <= maximum; steps++)
        {
            for (var middle = y - 1; middle <= y + 1; middle++)
            {
                if (!InBounds(x, middle, z) || !checkedCells.Add((x, middle, z))) continue;
                var block = Get(x, middle, z);
                if (!CakeEating.IsEdible(block)) continue;
                // The ray is moved into the food's local frame by subtracting the cell origin with
                // its lowered base height.
                var carryOrigin = new Vector3(x, CakeCarryBaseHeightAt(x, middle, z), z);
                if (!CakeEating.RayFood(block, origin - carryOrigin, direction, out var foodDistance, out var normal) ||
                    foodDistance > distance) continue;
                var absolute = Vector3.Abs(normal);
                // Snaps the surface normal to its dominant axis so that the neighbour cell
                // NX/NY/NZ is a single face step. Ties go first to Y and then to X.
                normal = absolute.Y >= absolute.X && absolute.Y >= absolute.Z
                    ? Vector3.UnitY * MathF.Sign(normal.Y)
                    : absolute.X >= absolute.Z ? Vector3.UnitX * MathF.Sign(normal.X) : Vector3.UnitZ * MathF.Sign(normal.Z);
                distance = foodDistance;
                hit = new RayHit { Hit = true, X = x, Y = middle, Z = z,
                    NX = x + (int)normal.X, NY = middle + (int)normal.Y, NZ = z + (int)normal.Z, Block = block };
            }
            // Steps along whichever axis reaches its next boundary first. The travelled distance
            // becomes that boundary's ray length.
            if (maxX <= maxY && maxX <= maxZ)
            {
                x += stepX;
                traveled = maxX;
                maxX += deltaX;
            }
            else if (maxY <= maxZ)
            {
                y += stepY;
                traveled = maxY;
                maxY += deltaY;
            }
            else
            {
                z += stepZ;
                traveled = maxZ;
                maxZ += deltaZ;
            }
        }
        return hit.Hit;
    }

    /// <summary>
    /// Returns default for a non-finite or non-positive range or a near-zero direction. The range
    /// is capped at 1024 and may be shortened further by SurfaceChartRayLength. Part, food and
    /// device hits are then taken in turn. Each later test is limited to the best distance so far,
    /// so a nearer food or device hit replaces the part hit.
    /// </summary>
    internal RayHit RaycastPartInteraction(Vector3 origin, Vector3 direction, float maximum)
    {
        if (!float.IsFinite(maximum) || maximum <= 0 ||
            !float.IsFinite(direction.LengthSquared()) || direction.LengthSquared() < 1e-12f)
            return default;
        direction = Vector3.Normalize(direction);
        maximum = Math.Min(maximum, 1024f);
        maximum = SurfaceChartRayLength(origin, direction, maximum);
        // PartWorld is dereferenced without a null check here.
        var parts = PartWorld!.Raycast(origin, direction, maximum);
        var best = parts.Hit ? parts.Distance : maximum;
        var result = default(RayHit);
        if (parts.Hit)
        {
            int x;
            int y;
            int z;
            BlockType block;
            // A part bound to terrain reports its bound cell and the block currently known there,
            // falling back to the template block. Any other part reports the cell 0.002 past the
            // hit point along the ray as Stone.
            if (PartsTerrainSource is { } terrain &&
                terrain.TryBinding(parts.PartId, out x, out y, out z, out var templateBlock))
            {
                block = TryGetKnownBlock(x, y, z, out var known) ? known : templateBlock;
            }
            else
            {
                var inside = parts.Point + direction * 0.002f;
                x = (int)MathF.Floor(inside.X);
                y = (int)MathF.Floor(inside.Y);
                z = (int)MathF.Floor(inside.Z);
                block = BlockType.Stone;
            }
            var absolute = Vector3.Abs(parts.Normal);
            var normal = absolute.Y >= absolute.X && absolute.Y >= absolute.Z
                ? Vector3.UnitY * MathF.Sign(parts.Normal.Y)
                : absolute.X >= absolute.Z
                    ? Vector3.UnitX * MathF.Sign(parts.Normal.X)
                    : Vector3.UnitZ * MathF.Sign(parts.Normal.Z);
            result = new RayHit { Hit = true, X = x, Y = y, Z = z,
                NX = x + (int)normal.X, NY = y + (int)normal.Y, NZ = z + (int)normal.Z, Block = block };
        }
        // Device hits are found with `<=`, so a device at exactly the same distance as the current
        // best hit replaces it.
        if (TryRaycastPartFood(origin, direction, best, out var foodHit, out var foodDistance))
        {
            result = foodHit;
            best = foodDistance;
        }
        if (TryRaycastCircuitDevice(origin, direction, best, out var deviceHit, out _)) result = deviceHit;
        return result;
    }

    internal Func<Vector3, Vector3, bool>? KinematicPartOverlap { get; set; }
    public BrickPartWorld? PartWorld
    {
        get => _partWorld;
        // Returning early on the same instance avoids adding the handlers a second time. Handlers
        // move from the old world to the new one, and every loaded chunk is then marked for
        // meshing again.
        set
        {
            if (ReferenceEquals(value, _partWorld)) return;
            if (_partWorld is not null)
            {
                _partWorld.PartChanged -= PartChanged;
                _partWorld.GeneratedInvalidated -= PartGenerationChanged;
                _partWorld.GeneratedChunksInvalidated -= PartChunksInvalidated;
            }
            _partWorld = value;
            if (_partWorld is not null)
            {
                _partWorld.PartChanged += PartChanged;
                _partWorld.GeneratedInvalidated += PartGenerationChanged;
                _partWorld.GeneratedChunksInvalidated += PartChunksInvalidated;
            }
            PartGenerationChanged();
        }
    }

    /// <summary>
    /// Sets Dirty and bumps MeshVersion on every loaded chunk.
    /// </summary>
    private void PartGenerationChanged()
    {
        foreach (var chunk in _chunks.Values)
        {
            chunk.Dirty = true;
            chunk.MeshVersion++;
        }
    }

    /// <summary>Marks every loaded chunk for meshing again, for a setting that changes how chunks mesh.</summary>
    public void InvalidateAllMeshes() => PartGenerationChanged();

    private void PartChanged(BrickPartChange change)
    {
        // Touches every chunk under the placement's plan bounds, widened by 0.01. A part whose
        // edge lies on a chunk border therefore also refreshes the chunk next to it. A null
        // placement, as in an add or a removal, touches nothing.
        void touch(BrickPartPlacement? value)
        {
            if (value is not BrickPartPlacement placement) return;
            var bounds = placement.Bounds;
            var minChunkX = (int)MathF.Floor(bounds.Item1.X - 0.01f) >> 4;
            var minChunkZ = (int)MathF.Floor(bounds.Item1.Z - 0.01f) >> 4;
            var maxChunkX = (int)MathF.Floor(bounds.Item2.X + 0.01f) >> 4;
            var maxChunkZ = (int)MathF.Floor(bounds.Item2.Z + 0.01f) >> 4;
            for (var cx = minChunkX; cx <= maxChunkX; cx++)
                for (var cz = minChunkZ; cz <= maxChunkZ; cz++)
                    Touch(cx, cz);
        }
        // Both the old and the new placement are touched, so a moved part refreshes the chunks it
        // left as well as those it entered.
        touch(change.Before);
        touch(change.After);
        // When the changed part has a light area, that area is invalidated in the part world, and
        // the chunks it covers are touched using Chunk.SX-wide cells.
        if (PartsTerrainSource is { } terrain &&
            terrain.TryCityLightBounds(change.Id, out var lightMin, out var lightMax))
        {
            _partWorld!.InvalidateCityLightArea(lightMin, lightMax);
            var minCell = (int)MathF.Floor(lightMin.X / Chunk.SX);
            var maxCell = (int)MathF.Floor(lightMax.X / Chunk.SX);
            var minCellZ = (int)MathF.Floor(lightMin.Z / Chunk.SX);
            var maxCellZ = (int)MathF.Floor(lightMax.Z / Chunk.SX);
            for (var cx = minCell; cx <= maxCell; cx++)
                for (var cz = minCellZ; cz <= maxCellZ; cz++)
                    Touch(cx, cz);
        }
    }

    public bool OverlapsPartGeometry(Vector3 min, Vector3 max)
    {
        // A null ambient-life delegate counts as no overlap.
        return OverlapsPartStaticGeometry(min, max) || AmbientLifeOverlap?.Invoke(min, max) == true;
    }

    public float? PartSupportHeight(Vector2 min, Vector2 max, float maximumY,
        float minimumY = -100)
    {
        // Combines several support sources and returns the highest top found, or null when none
        // lies in the window. Real-town support is consulted only when a part world is set.
        float? support = PartWorld?.SupportHeight(min, max, maximumY, minimumY);
        if (_partWorld is not null)
        {
            if (RealTownSupportHeight(min, max, maximumY, minimumY) is { } realTownSupport &&
                (!support.HasValue || realTownSupport > support.Value))
                support = realTownSupport;
        }
        if (ChessSupportHeight(min, max, maximumY, minimumY) is { } chessSupport &&
            (!support.HasValue || chessSupport > support.Value)) support = chessSupport;
        var arcadeSupport = ArcadeVenueSupportHeight(min, max, maximumY, minimumY);
        if (BoardGameSupportHeight(min, max, maximumY, minimumY) is { } boardSupport &&
            (!support.HasValue || boardSupport > support.Value)) support = boardSupport;
        if (GardenGameSupportHeight(min, max, maximumY, minimumY) is { } gardenSupport &&
            (!support.HasValue || gardenSupport > support.Value)) support = gardenSupport;
        // The arcade value is computed earlier but compared last. This gives the same maximum,
        // with arcade winning only when it is strictly higher.
        return arcadeSupport.HasValue && (!support.HasValue || arcadeSupport.Value > support.Value)
            ? arcadeSupport.Value : support;
    }

    /// <summary>
    /// Works the same way as PartSupportHeight, except that it takes real-town support from the
    /// static variant.
    /// </summary>
    internal float? PartStaticSupportHeight(Vector2 min, Vector2 max, float maximumY,
        float minimumY = -100)
    {
        float? support = PartWorld?.SupportHeight(min, max, maximumY, minimumY);
        if (_partWorld is not null)
        {
            if (RealTownStaticSupportHeight(min, max, maximumY, minimumY) is { } realTownSupport &&
                (!support.HasValue || realTownSupport > support.Value))
                support = realTownSupport;
        }
        if (ChessSupportHeight(min, max, maximumY, minimumY) is { } chessSupport &&
            (!support.HasValue || chessSupport > support.Value)) support = chessSupport;
        var arcadeSupport = ArcadeVenueSupportHeight(min, max, maximumY, minimumY);
        if (BoardGameSupportHeight(min, max, maximumY, minimumY) is { } boardSupport &&
            (!support.HasValue || boardSupport > support.Value)) support = boardSupport;
        if (GardenGameSupportHeight(min, max, maximumY, minimumY) is { } gardenSupport &&
            (!support.HasValue || gardenSupport > support.Value)) support = gardenSupport;
        return arcadeSupport.HasValue && (!support.HasValue || arcadeSupport.Value > support.Value)
            ? arcadeSupport.Value : support;
    }

    /// <summary>
    /// The water-pad set is rebuilt on every call, even when the colliders turn out to be
    /// unchanged. Colliders are collected into the spare list and compared in order with the
    /// current one. Only when they differ are the lists swapped and the bins rebuilt.
    /// </summary>
    internal void SetCircuitDeviceColliders(IEnumerable<CircuitDeviceView> views)
    {
        _nextDeviceColliders.Clear();
        _circuitWaterPads.Clear();
        foreach (var view in views)
        {
            if (view.Kind == CircuitDeviceKind.BubbleLift)
                _circuitWaterPads.Add(Simulation.PackPos(view.X, view.Y, view.Z));
            foreach (var part in CircuitDevices.Geometry(view))
                if (part.Solid) _nextDeviceColliders.Add(new DeviceCollider(Simulation.PackPos(
                    view.X, view.Y, view.Z), view.X, view.Y, view.Z, part.Min, part.Max));
        }
        var changed = _nextDeviceColliders.Count != _deviceColliders.Count;
        for (var index = 0; !changed && index < _deviceColliders.Count; index++)
            if (_deviceColliders[index] != _nextDeviceColliders[index]) changed = true;
        // Returning here keeps the current bins valid, since they hold indexes into the unchanged
        // current list.
        if (!changed) return;
        (_deviceColliders, _nextDeviceColliders) = (_nextDeviceColliders, _deviceColliders);
        // Emptied bins go to a pool and are reused below, which avoids allocating new lists on
        // each rebuild.
        foreach (var bin in _deviceColliderBins.Values)
        {
            bin.Clear();
            _deviceColliderBinPool.Add(bin);
        }
        _deviceColliderBins.Clear();
        for (var index = 0; index < _deviceColliders.Count; index++)
        {
            var collider = _deviceColliders[index];
            var minCell = (int)MathF.Floor(collider.Min.X / ResidentCell);
            var maxCell = (int)MathF.Floor(collider.Max.X / ResidentCell);
            var minCellZ = (int)MathF.Floor(collider.Min.Z / ResidentCell);
            var maxCellZ = (int)MathF.Floor(collider.Max.Z / ResidentCell);
            for (var cx = minCell; cx <= maxCell; cx++)
                for (var cz = minCellZ; cz <= maxCellZ; cz++)
                {
                    // The cell x goes in the high 32 bits and z in the low 32 bits. The uint cast
                    // stops a negative z from sign-extending into x's bits. Example: cz -1 sets
                    // only the low 32 bits.
                    var key = ((long)cx << 32) ^ (uint)cz;
                    if (!_deviceColliderBins.TryGetValue(key, out var bin))
                    {
                        var poolIndex = _deviceColliderBinPool.Count - 1;
                        if (poolIndex >= 0)
                        {
                            bin = _deviceColliderBinPool[poolIndex];
                            _deviceColliderBinPool.RemoveAt(poolIndex);
                        }
                        else bin = [];
                        _deviceColliderBins.Add(key, bin);
                    }
                    // A collider that spans several cells is added to each bin it covers.
                    bin.Add(index);
                }
        }
    }
    internal bool IsCircuitWaterPad(int x, int y, int z)
        => _circuitWaterPads.Contains(Simulation.PackPos(x, y, z));
    /// <summary>
    /// Looks up only the bins under the box. A collider listed in several bins may be tested more
    /// than once, which does not change the result. Colliders whose Key equals ignoredKey are
    /// skipped.
    /// </summary>
    public bool IntersectsCircuitDevices(Vector3 min, Vector3 max, long ignoredKey = long.MinValue)
    {
        if (_deviceColliders.Count == 0) return false;
        var minCell = (int)MathF.Floor(min.X / ResidentCell);
        var maxCell = (int)MathF.Floor(max.X / ResidentCell);
        var minCellZ = (int)MathF.Floor(min.Z / ResidentCell);
        var maxCellZ = (int)MathF.Floor(max.Z / ResidentCell);
        for (var cx = minCell; cx <= maxCell; cx++)
            for (var cz = minCellZ; cz <= maxCellZ; cz++)
            {
                if (!_deviceColliderBins.TryGetValue(((long)cx << 32) ^ (uint)cz, out var bin)) continue;
                foreach (var colliderIndex in bin)
                {
                    var collider = _deviceColliders[colliderIndex];
                    if (collider.Key != ignoredKey && DeviceBoxesOverlap(
                        min, max, collider.Min, collider.Max)) return true;
                }
            }
        return false;
    }

    /// <summary>
    /// Every axis is shrunk by 1e-4, so boxes that only share a face do not count as overlapping.
    /// </summary>
    internal static bool DeviceBoxesOverlap(Vector3 min, Vector3 max,
        Vector3 otherMin, Vector3 otherMax)
        => min.X < otherMax.X - 1e-4f && max.X > otherMin.X + 1e-4f &&
            min.Y < otherMax.Y - 1e-4f && max.Y > otherMin.Y + 1e-4f &&
            min.Z < otherMax.Z - 1e-4f && max.Z > otherMin.Z + 1e-4f;

    /// <summary>
    /// Scans every collider rather than the bins and keeps the nearest hit, with later ties
    /// winning. The reported neighbour cell comes from nudging the hit point 0.01 outward along the
    /// face normal and flooring the result.
    /// </summary>
    public bool TryRaycastCircuitDevice(Vector3 origin, Vector3 direction, float maxDistance,
        out RayHit hit, out float distance)
    {
        hit = default; distance = maxDistance;
        if (!float.IsFinite(maxDistance) || maxDistance <= 0 ||
            !float.IsFinite(direction.LengthSquared()) || direction.LengthSquared() < 1e-6f) return false;
        direction = Vector3.Normalize(direction);
        var found = false;
        foreach (var collider in _deviceColliders)
            if (DeviceRayBox(origin, direction, collider.Min, collider.Max,
                out var boxDistance, out var normal) && boxDistance <= distance)
            {
                distance = boxDistance; found = true;
                var hitPoint = origin + direction * boxDistance + normal * 0.01f;
                hit = new RayHit { Hit = true, X = collider.X, Y = collider.Y, Z = collider.Z,
                    Block = BlockType.CircuitDevice,
                    NX = (int)MathF.Floor(hitPoint.X), NY = (int)MathF.Floor(hitPoint.Y),
                    NZ = (int)MathF.Floor(hitPoint.Z) };
            }
        return found;
    }
}
