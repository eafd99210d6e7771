/*
 * Builds terrain meshes for a square window of the world from brick-part placements. RegionSteps
 * is the shared pipeline. It queries parts and writes plain bodies into a paged cell grid at
 * stud-by-plate resolution. It then finds exposed cell faces and merges them greedily into quads
 * per plane, emits top studs, and finally draws the remaining parts as models, road paint or
 * instance records. The public entry points only choose window size, query and flags, and the
 * *Steps forms expose the pipeline as an iterator that callers can spread over frames. Working
 * storage lives in a pooled Scratch that is taken when a run starts and handed back when its
 * iteration ends.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// Converts authored brick-part paint straight into ground chunk mesh passes. The visible
/// top plane and wall planes are derived together because adjacent parts can overlap only
/// after packed bricks are expanded back into the original 0.4-wide terrain paint.
/// </summary>
public static class BrickPartTerrainMeshBuilder
{
    /// <summary>
    /// Cap on owner-carrying quads that EmitSurfaceFaces may emit across all planes of one build; a
    /// plane whose detailed quads would exceed what is left is emitted as plain merged terrain
    /// instead.
    /// </summary>
    internal const int MaximumDetailedFaceQuads = 384;
    /// <summary>
    /// Byte figure derived from the quad cap at 288 bytes per quad.
    /// </summary>
    internal const int MaximumDetailedFaceBytes = MaximumDetailedFaceQuads * 288;
    /// <summary>
    /// Largest estimated footprint, 16 MiB, that a Scratch may have after Dispose and still be kept
    /// for reuse; a larger one is left to the garbage collector.
    /// </summary>
    internal const long ScratchByteBudget = 16L * 1024 * 1024;
    /// <summary>
    /// Colour value of parts that add no cells, faces or studs to the terrain pass; EmitPartObjects
    /// draws them only when studs are included.
    /// </summary>
    private const int HiddenColour = 40;
    /// <summary>
    /// Single pooled Scratch for unsliced runs, swapped in and out atomically; null while a run has
    /// borrowed it or before any run has returned one.
    /// </summary>
    private static Scratch? _retainedScratch;
    /// <summary>
    /// Separate pooled Scratch for sliced runs, so the two kinds of run keep their own buffers.
    /// </summary>
    private static Scratch? _retainedSlicedScratch;
    /// <summary>
    /// Estimated bytes held by the pooled unsliced Scratch only, or 0 when that slot is empty
    /// because the instance is borrowed or was never returned.
    /// </summary>
    internal static long RetainedScratchBytes => Volatile.Read(ref _retainedScratch)?.RetainedBytes ?? 0;

    /// <summary>
    /// Builds a whole chunk at once: the window is the chunk's footprint, studs are included, and
    /// cakes in the chunk are added at the end.
    /// </summary>
    public static MeshData Build(
        World world,
        Chunk chunk,
        TextureAtlas atlas,
        bool compactStuds,
        Func<BrickPartPlacement, int>? plateOffset = null,
        Func<int, int, int>? columnPlateOffset = null,
        bool? lighting = null,
        bool surfaceDetail = true) =>
        BuildRegion(
            world,
            chunk.OriginX,
            chunk.OriginZ,
            Chunk.SX,
            atlas,
            compactStuds,
            true,
            chunk,
            plateOffset,
            columnPlateOffset,
            lighting: lighting,
            surfaceDetail: surfaceDetail);

    /// <summary>
    /// Stepwise form of Build that writes into a caller-supplied mesh; part chunks for the window
    /// are warmed first, and each yielded value is a point where the caller may pause. Nothing runs
    /// until the sequence is enumerated.
    /// </summary>
    public static IEnumerable<int> ColumnSteps(
        MeshData mesh,
        World world,
        Chunk chunk,
        TextureAtlas atlas,
        bool compactStuds,
        Func<BrickPartPlacement, int>? plateOffset,
        Func<int, int, int>? columnPlateOffset,
        bool? lighting) =>
        RegionSteps(
            mesh,
            world,
            chunk.OriginX,
            chunk.OriginZ,
            Chunk.SX,
            atlas,
            compactStuds,
            true,
            chunk,
            plateOffset,
            columnPlateOffset,
            lighting: lighting,
            warm: (minimum, maximum) => world.PartWorld.WarmChunks(minimum, maximum));

    /// <summary>
    /// Builds a 32-unit far region in one call with no studs and no cakes; compactBodies turns
    /// modelled parts into instance records instead of appended geometry.
    /// </summary>
    public static MeshData BuildDistantRegion(
        World world,
        int originX,
        int originZ,
        TextureAtlas atlas,
        Func<BrickPartPlacement, int>? plateOffset = null,
        bool compactBodies = false,
        bool? lighting = null) =>
        BuildRegion(
            world,
            originX,
            originZ,
            32,
            atlas,
            false,
            false,
            null,
            plateOffset,
            null,
            compactBodies,
            lighting);

    /// <summary>
    /// Stepwise far region that always writes compact body records; when the world has a landscape,
    /// parts the terrain source reports as own land are dropped from the query result. sliced
    /// selects which pooled Scratch is used.
    /// </summary>
    public static IEnumerable<int> DistantRegionSteps(
        MeshData mesh,
        World world,
        int originX,
        int originZ,
        TextureAtlas atlas,
        Func<BrickPartPlacement, int>? plateOffset,
        bool? lighting,
        bool sliced) =>
        RegionSteps(
            mesh,
            world,
            originX,
            originZ,
            32,
            atlas,
            false,
            false,
            null,
            plateOffset,
            null,
            compactBodies: true,
            lighting: lighting,
            includePart: world.Landscape is null ? null : OwnCityFarPart(world),
            warm: (minimum, maximum) => world.PartWorld.WarmChunks(minimum, maximum),
            sliced: sliced);

    /// <summary>
    /// Keeps a part unless the terrain source says it is own land; with no terrain source the
    /// comparison is null != true, so every part is kept.
    /// </summary>
    private static Func<BrickPartPlacement, bool> OwnCityFarPart(World world) =>
        part => world.PartsTerrainSource?.IsOwnLandPart(part.Id) != true;

    /// <summary>
    /// Builds a 32-unit region from the terrain source's authored skyline parts instead of the
    /// general part query, with compact bodies and surface detail on but no studs.
    /// </summary>
    public static MeshData BuildAuthoredSkylineRegion(
        World world,
        int originX,
        int originZ,
        TextureAtlas atlas,
        Func<BrickPartPlacement, int>? plateOffset = null,
        bool? lighting = null) =>
        BuildRegion(
            world,
            originX,
            originZ,
            32,
            atlas,
            false,
            false,
            null,
            plateOffset,
            null,
            true,
            lighting,
            null,
            true,
            (minimum, maximum, parts) =>
                world.PartsTerrainSource!.QueryAuthoredSkylineParts(world.PartWorld, minimum, maximum, parts));

    /// <summary>
    /// Stepwise skyline region; warming and querying both go through the terrain source, which must
    /// be non-null when this is enumerated.
    /// </summary>
    public static IEnumerable<int> AuthoredSkylineRegionSteps(
        MeshData mesh,
        World world,
        int originX,
        int originZ,
        TextureAtlas atlas,
        Func<BrickPartPlacement, int>? plateOffset,
        bool? lighting,
        bool sliced) =>
        RegionSteps(
            mesh,
            world,
            originX,
            originZ,
            32,
            atlas,
            false,
            false,
            null,
            plateOffset,
            null,
            true,
            lighting,
            null,
            true,
            (minimum, maximum, parts) =>
                world.PartsTerrainSource!.QueryAuthoredSkylineParts(world.PartWorld, minimum, maximum, parts),
            (minimum, maximum) =>
                world.PartsTerrainSource!.WarmAuthoredSkylineChunks(world.PartWorld, minimum, maximum),
            sliced);

    /// <summary>
    /// Drains RegionSteps into a fresh mesh, so the one-shot entry points run exactly the same
    /// stages as the stepwise ones.
    /// </summary>
    private static MeshData BuildRegion(
        World world,
        int originX,
        int originZ,
        int size,
        TextureAtlas atlas,
        bool compactStuds,
        bool includeStuds,
        Chunk? chunk,
        Func<BrickPartPlacement, int>? plateOffset,
        Func<int, int, int>? columnPlateOffset,
        bool compactBodies = false,
        bool? lighting = null,
        Func<BrickPartPlacement, bool>? includePart = null,
        bool surfaceDetail = true,
        Action<Vector3, Vector3, List<BrickPartPlacement>>? query = null)
    {
        // Only this one-shot path sets CompactBrickStuds; stepwise callers prepare their own mesh.
        var mesh = new MeshData { CompactBrickStuds = compactStuds };
        // The loop body is empty: enumerating to the end performs every stage and returns the
        // scratch to its pool.
        foreach (var _ in RegionSteps(mesh, world, originX, originZ, size, atlas, compactStuds,
                     includeStuds, chunk, plateOffset, columnPlateOffset, compactBodies, lighting,
                     includePart, surfaceDetail, query))
        {
        }

        return mesh;
    }

    /// <summary>
    /// The window is size units square from (originX, originZ) and is handled internally in studs,
    /// two per unit, and plates, 0.2 units tall. The stages must keep this order: all cells must
    /// exist before faces are marked, batching changes owners that face marking and stud emission
    /// read, and face marking settles which imported owners are visible before part objects are
    /// emitted.
    /// </summary>
    private static IEnumerable<int> RegionSteps(
        MeshData mesh,
        World world,
        int originX,
        int originZ,
        int size,
        TextureAtlas atlas,
        bool compactStuds,
        bool includeStuds,
        Chunk? chunk,
        Func<BrickPartPlacement, int>? plateOffset,
        Func<int, int, int>? columnPlateOffset,
        bool compactBodies = false,
        bool? lighting = null,
        Func<BrickPartPlacement, bool>? includePart = null,
        bool surfaceDetail = true,
        Action<Vector3, Vector3, List<BrickPartPlacement>>? query = null,
        Func<Vector3, Vector3, IEnumerable<int>>? warm = null,
        bool sliced = false)
    {
        // The using declaration returns the scratch when enumeration completes or the enumerator
        // is disposed, not when the method first yields.
        using var scratch = Scratch.Take(sliced);
        // Half-open stud bounds of the window: originX 64 with size 32 gives x0 128 and x1 192.
        int x0 = originX * 2, z0 = originZ * 2;
        int x1 = x0 + size * 2, z1 = z0 + size * 2;
        // The query box reaches half a unit past the window on each side, matching the one-stud
        // ring of cells that FillCells writes outside it.
        var minimum = new Vector3(originX - 0.5f, 0, originZ - 0.5f);
        var maximum = new Vector3(originX + size + 0.5f, MaximumRenderY, originZ + size + 0.5f);
        // Warm-up steps are passed through unchanged, so callers see their values before the zeros
        // this method yields.
        if (warm is not null)
            foreach (var step in warm(minimum, maximum)) yield return step;
        var parts = scratch.Parts;
        // The scratch list is filled in place; a custom query replaces the general part-world
        // query entirely.
        if (query is not null) query(minimum, maximum, parts);
        else world.PartWorld.QueryPartList(minimum, maximum, parts);
        // Filtering acts on the query result, so excluded parts neither write cells nor hide
        // neighbouring faces.
        if (includePart is not null) parts.RemoveAll(part => !includePart(part));
        yield return 0;
        // A null lighting flag defers to the global ChunkMesher setting. Lights are collected over
        // the exact window, with no half-unit margin, into the fixed scratch array, and lightCount
        // bounds every later span over it; with no terrain source the count is 0.
        int lightCount = lighting is true || lighting is null && ChunkMesher.LightEffectsEnabled
            ? world.PartsTerrainSource?.CollectCityLights(
                new Vector3(originX, 0, originZ),
                new Vector3(originX + size, MaximumRenderY, originZ + size), scratch.CityLights) ?? 0
            : 0;

        // Sizes the cell grid before any part writes to it, because the grid rejects writes
        // outside its bounds.
        PrepareCells(scratch, parts, plateOffset, x0, z0, x1, z1);
        // Parts are processed in batches of PartsPerStep with a yield after each; 300 parts give
        // batches of 128, 128 and 44.
        for (int first = 0; first < parts.Count; first += PartsPerStep)
        {
            FillCells(
                mesh,
                world,
                atlas,
                scratch,
                parts,
                first,
                Math.Min(first + PartsPerStep, parts.Count),
                plateOffset,
                lightCount,
                includeStuds,
                x0,
                z0,
                x1,
                z1);
            yield return 0;
        }

        // Only the Parts edition registers imported owners in FillCells, so batching has nothing
        // to do in other editions.
        if (atlas.Edition == WorldEdition.Parts)
            BatchCoveredImportedBodies(
                scratch,
                parts,
                includeStuds,
                surfaceDetail && includeStuds,
                x0,
                z0,
                x1,
                z1,
                plateOffset);
        yield return 0;
        // Face planes are gathered before any part-owned surface is emitted. That lets adjacent
        // owners and neighbouring packed bricks prevent both hidden part faces and terrain passing
        // through exposed part faces, while every candidate still carries its source owner.
        for (int first = 0; first < scratch.Cells.Count; first += CellsPerStep)
        {
            // Each batch covers CellsPerStep cells in first-write order, but neighbours are looked
            // up across the whole grid, so cells from every part batch must already be present.
            MarkFaces(scratch, first, Math.Min(first + CellsPerStep, scratch.Cells.Count), x0, z0, x1, z1);
            yield return 0;
        }

        // Consumes the face masks: each merged quad removes its cells from its mask.
        foreach (var _ in EmitSurfaceFaces(mesh, atlas, scratch)) yield return 0;
        // Runs after batching so studs restored on batched bodies are included, and after all
        // cells exist so studs buried under a body are dropped.
        EmitGroundStuds(mesh, atlas, scratch, compactStuds);
        yield return 0;

        // Needs VisibleImported to be complete, which it is only after every MarkFaces batch has
        // run.
        for (int first = 0; first < parts.Count; first += PartsPerStep)
        {
            EmitPartObjects(
                mesh,
                world,
                atlas,
                scratch,
                parts,
                first,
                Math.Min(first + PartsPerStep, parts.Count),
                plateOffset,
                lightCount,
                includeStuds,
                surfaceDetail,
                compactStuds,
                compactBodies,
                originX,
                originZ,
                size);
            yield return 0;
        }

        // Reference models are appended to every region mesh whenever the static list holds any.
        if (BrickReferenceModels.Models.Count > 0)
            BrickReferenceModels.AppendTo(mesh, atlas, originX, originZ, size);
        // Only chunk builds pass a chunk, so only they add cakes.
        if (chunk is not null) EmitCakes(mesh, atlas, world, chunk, columnPlateOffset);
    }

    /// <summary>
    /// Scans the same plain-body parts that FillCells handles and records the lowest base plate and
    /// highest top plate after the offset. It then resets the grid to the window plus one stud on
    /// each side horizontally and to that plate span vertically.
    /// </summary>
    private static void PrepareCells(
        Scratch scratch,
        List<BrickPartPlacement> parts,
        Func<BrickPartPlacement, int>? plateOffset,
        int x0,
        int z0,
        int x1,
        int z1)
    {
        int minimum = int.MaxValue, maximum = int.MinValue;
        foreach (var part in parts)
        {
            var definition = part.Definition;
            if (part.Colour == HiddenColour ||
                part.SubPlateY != 0 ||
                definition.Geometry is not null ||
                definition.Shape is not (>= BrickPartShape.Brick and <= BrickPartShape.Tile)) continue;
            int plate = part.PlateY + (plateOffset?.Invoke(part) ?? 0);
            minimum = Math.Min(minimum, plate);
            maximum = Math.Max(maximum, plate + definition.HeightPlates);
        }

        // With no qualifying part the range stays inverted, so it collapses to an empty,
        // zero-height grid.
        if (minimum > maximum) minimum = maximum = 0;
        // Example: size 32 gives width and depth 66 studs; plates 3 to 10 give a height of 7 rows
        // starting at plate 3, and a body filling plates 3 to 9 fits exactly.
        scratch.Cells.Reset(x0 - 1, minimum, z0 - 1, x1 - x0 + 2, maximum - minimum, z1 - z0 + 2);
    }

    /// <summary>
    /// Turns plain brick-to-tile bodies into paint. Non-collidable ones paint their top straight
    /// into the up-facing mask of their top plane, collidable ones fill one cell per stud and
    /// plate, and both record studs. A later part overwrites cells of an earlier one at the same
    /// position. Other shapes are left for EmitPartObjects.
    /// </summary>
    private static void FillCells(
        MeshData mesh,
        World world,
        TextureAtlas atlas,
        Scratch scratch,
        List<BrickPartPlacement> parts,
        int first,
        int last,
        Func<BrickPartPlacement, int>? plateOffset,
        int lightCount,
        bool includeStuds,
        int x0,
        int z0,
        int x1,
        int z1)
    {
        var cells = scratch.Cells;
        var studs = scratch.Studs;
        var lights = scratch.CityLights.AsSpan(0, lightCount);
        for (int index = first; index < last; index++)
        {
            var part = parts[index];
            var definition = part.Definition;
            // Road paint parts use their base colour for the ground; the hidden check that follows
            // still uses the part's own colour.
            int groundColour = part.RoadPaintBaseColour != 0
                ? part.RoadPaintBaseColour
                : part.Colour;
            if (part.Colour == HiddenColour) continue;

            // The plate offset moves geometry only; the glow-block lookup and light sampling below
            // use the unshifted PlateY.
            int plate = part.PlateY + (plateOffset?.Invoke(part) ?? 0);
            if (part.SubPlateY == 0 && definition.Geometry is null && definition.Shape is
                    >= BrickPartShape.Brick and <= BrickPartShape.Tile)
            {
                // The block is found at two studs and five plates per unit; sitting in a Gloeiblok
                // makes the whole body fully emissive.
                float emission = world.Get(part.StudX / 2, part.PlateY / 5, part.StudZ / 2) == BlockType.Gloeiblok
                    ? 1f
                    : 0f;
                // A non-collidable body adds no cells, so it hides no neighbouring faces and has
                // no walls; only its top is drawn, clipped to the window without the ring.
                if (!part.Collidable)
                {
                    int topY = plate + definition.HeightPlates;
                    var paint = new Paint(groundColour, emission);
                    // Key (0, topY) is the same up-facing plane that MarkFaces fills, so these
                    // tops merge with body tops at that height, and whichever writes a position
                    // last wins.
                    if (!scratch.Faces.TryGetValue((0, topY), out var topMask))
                        scratch.Faces[(0, topY)] = topMask = scratch.Mask();
                    for (int x = Math.Max(x0, part.StudX); x < Math.Min(x1, part.StudX + part.WidthStuds); x++)
                    for (int z = Math.Max(z0, part.StudZ); z < Math.Min(z1, part.StudZ + part.DepthStuds); z++)
                    {
                        topMask[(x, z)] = paint;
                        if (includeStuds && definition.TopStudCount > 0)
                            studs[new(x, topY, z)] = paint;
                    }

                    // MaxY is in whole units with 0.1 of headroom: top plate 15 gives ceiling(3.1)
                    // = 4.
                    mesh.MaxY = Math.Max(mesh.MaxY, (int)Math.Ceiling(topY * 0.2 + 0.1));
                    continue;
                }

                // Detailed skyline parts are tagged with a negative owner so their cells still
                // block neighbouring faces while the part itself is drawn as a model.
                int owner = 0;
                // Detailed parts keep their cells for occlusion but are drawn as models by
                // EmitPartObjects, unless batching turns them into surface-owned terrain.
                bool detailed = atlas.Edition == WorldEdition.Parts && DetailedSurface(world, part);
                if (detailed)
                {
                    // Owners are numbered 0, 1, 2 in discovery order and stored on cells as -1,
                    // -2, -3, so plain terrain keeps owner 0 and positive values stay free for
                    // surface owners. Dictionary.Add throws if the same part Id arrives twice.
                    int imported = scratch.ImportedOwners.Count;
                    scratch.ImportedOwners.Add(part.Id, imported);
                    owner = -imported - 1;
                    // A body that reaches past the window has faces this build cannot judge, so it
                    // is marked visible at once.
                    if (part.StudX < x0 || part.StudZ < z0 ||
                        part.StudX + part.WidthStuds > x1 || part.StudZ + part.DepthStuds > z1)
                        scratch.VisibleImported.Add(imported);
                }
                var bodyPaint = new Paint(groundColour, emission, owner);
                int bodyTop = plate + definition.HeightPlates;
                // Cells are also written into the one-stud ring outside the window, so faces on
                // the window edge see neighbours from adjacent regions; ring cells never produce
                // faces themselves.
                for (int x = Math.Max(x0 - 1, part.StudX); x < Math.Min(x1 + 1, part.StudX + part.WidthStuds); x++)
                for (int z = Math.Max(z0 - 1, part.StudZ); z < Math.Min(z1 + 1, part.StudZ + part.DepthStuds); z++)
                {
                    // Each cell's light is sampled at its centre, 0.25 units in from the stud
                    // corner and 0.1 up from the plate base, and it never lowers the glow-block
                    // emission.
                    for (int y = plate; y < bodyTop; y++)
                        cells[new(x, y, z)] = lightCount == 0 ? bodyPaint :
                            new(groundColour, MathF.Max(emission,
                                CityLight(lights, new Vector3(
                                    x * 0.5f + 0.25f,
                                    (y - plate + part.PlateY) * 0.2f + 0.1f,
                                    z * 0.5f + 0.25f))), owner);

                    // Studs are kept only inside the window and not for detailed parts;
                    // EmitGroundStuds later drops any stud whose cell is occupied.
                    if (includeStuds && !detailed && definition.TopStudCount > 0 &&
                        x >= x0 && x < x1 && z >= z0 && z < z1)
                        studs[new(x, bodyTop, z)] = lightCount == 0 ? new(groundColour, emission) :
                            new(groundColour, MathF.Max(emission,
                                CityLight(lights, new Vector3(
                                    x * 0.5f + 0.25f,
                                    (part.PlateY + definition.HeightPlates) * 0.2f,
                                    z * 0.5f + 0.25f))));
                }

                mesh.MaxY = Math.Max(mesh.MaxY, (int)Math.Ceiling(bodyTop * 0.2 + 0.1));
            }
        }
    }

    /// <summary>
    /// Walks a batch of filled cells in first-write order. For each of the six directions whose
    /// adjacent grid cell is empty, it records the exposed face in a 2-D mask for that direction
    /// and plane. Negatively owned cells only mark their owner visible.
    /// </summary>
    private static void MarkFaces(
        Scratch scratch,
        int first,
        int last,
        int x0,
        int z0,
        int x1,
        int z1)
    {
        var cells = scratch.Cells;
        var faces = scratch.Faces;
        for (int order = first; order < last; order++)
        {
            var entry = cells.At(order);
            var (x, y, z) = entry.Key;
            // Ring cells exist only to hide faces; their own faces belong to the neighbouring
            // window.
            if (x < x0 || x >= x1 || z < z0 || z >= z1) continue;
            for (int dir = 0; dir < Neighbours.Length; dir++)
            {
                var neighbour = Neighbours[dir];
                // Any filled neighbour hides the face whatever its owner or colour, so touching
                // parts never draw the wall between them.
                if (cells.ContainsKey(new(x + neighbour.X, y + neighbour.Y, z + neighbour.Z)))
                    continue;
                if (entry.Value.Owner < 0)
                {
                    // Owned bodies are drawn as their own model; an exposed face only marks the
                    // owner visible instead of adding a terrain face on top of it.
                    scratch.VisibleImported.Add(-entry.Value.Owner - 1);
                    continue;
                }

                // The plane is the boundary coordinate on the face's fixed axis: the far side for
                // positive directions (y+1, z+1, x+1) and the cell's own coordinate for negative
                // ones. The other two coordinates become (a, b) in the order EmitFace expects.
                var (plane, a, b) = dir switch
                {
                    0 => (y + 1, x, z),
                    1 => (y, x, z),
                    2 => (z + 1, x, y),
                    3 => (z, x, y),
                    4 => (x + 1, z, y),
                    _ => (x, z, y)
                };
                if (!faces.TryGetValue((dir, plane), out var mask))
                    faces[(dir, plane)] = mask = scratch.Mask();
                // Opposite directions use different keys, so their faces never share a mask even
                // at the same plane value.
                mask[(a, b)] = entry.Value;
            }
        }
    }

    /// <summary>
    /// Emits top studs in plate, then Z, then X order and records the index range they occupy in
    /// OpaqueIdx. With compactStuds, an even-aligned 2×2 group of equal paint becomes one record in
    /// BrickStuds instead of four stud meshes.
    /// </summary>
    private static void EmitGroundStuds(
        MeshData mesh,
        TextureAtlas atlas,
        Scratch scratch,
        bool compactStuds)
    {
        var cells = scratch.Cells;
        var studs = scratch.Studs;
        var order = scratch.StudOrder;
        // A stud under a filled cell is buried, so it is removed before any emission.
        order.AddRange(studs.Keys);
        foreach (var cell in order)
            if (cells.ContainsKey(cell)) studs.Remove(cell);
        order.Clear();
        order.AddRange(studs.Keys);
        // This order puts the (even, even) corner of a 2×2 group before its other three studs, so
        // the compact check can take the whole group from its first cell.
        order.Sort((a, b) => a.Y != b.Y
            ? a.Y.CompareTo(b.Y)
            : a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        // Only individually meshed studs fall between GroundStudStart and GroundStudEnd; compact
        // groups go to BrickStuds.
        mesh.GroundStudStart = mesh.OpaqueIdx.Count;
        foreach (var cell in order)
        {
            if (!studs.TryGetValue(cell, out var paint)) continue;
            bool Same(int x, int z) =>
                studs.TryGetValue(new(x, cell.Y, z), out var other) && other == paint;
            // Paint equality covers emission and owner as well as colour; every stud paint carries
            // owner 0, so colour and emission must match.
            if (compactStuds && (cell.X & 1) == 0 && (cell.Z & 1) == 0 &&
                Same(cell.X + 1, cell.Z) && Same(cell.X, cell.Z + 1) &&
                Same(cell.X + 1, cell.Z + 1))
            {
                // Eight values per group: corner position in units, two values of 1, atlas tile, 1
                // and emission.
                var brick = mesh.BrickStuds;
                brick.Add(cell.X * 0.5f);
                brick.Add(cell.Y * 0.2f);
                brick.Add(cell.Z * 0.5f);
                brick.Add(1f);
                brick.Add(1f);
                brick.Add((int)BrickPalette.TileForColour(paint.Colour));
                brick.Add(1);
                brick.Add(paint.Emission);
                studs.Remove(cell);
                studs.Remove(new(cell.X + 1, cell.Y, cell.Z));
                studs.Remove(new(cell.X, cell.Y, cell.Z + 1));
                studs.Remove(new(cell.X + 1, cell.Y, cell.Z + 1));
            }
            else
            {
                // A single stud is centred on its stud cell at the plate height in units.
                BrickPartMeshBuilder.EmitStud(
                    mesh,
                    atlas,
                    BrickPalette.TileForColour(paint.Colour),
                    new Vector3(cell.X * 0.5f + 0.25f, cell.Y * 0.2f, cell.Z * 0.5f + 0.25f),
                    1,
                    paint.Emission);
                studs.Remove(cell);
            }
        }

        mesh.GroundStudEnd = mesh.OpaqueIdx.Count;
    }

    /// <summary>
    /// Draws each part in the batch that did not become terrain cells: visible imported bodies,
    /// road paint, other shapes and sub-plate parts. A part is drawn by one region only, either as
    /// an instance record or as a posed copy of a prototype mesh cached per part and colour.
    /// </summary>
    private static void EmitPartObjects(
        MeshData mesh,
        World world,
        TextureAtlas atlas,
        Scratch scratch,
        List<BrickPartPlacement> parts,
        int first,
        int last,
        Func<BrickPartPlacement, int>? plateOffset,
        int lightCount,
        bool includeStuds,
        bool surfaceDetail,
        bool compactStuds,
        bool compactBodies,
        int originX,
        int originZ,
        int size)
    {
        var prototypes = scratch.Prototypes;
        var lights = scratch.CityLights.AsSpan(0, lightCount);
        for (int index = first; index < last; index++)
        {
            var part = parts[index];
            // The invisible grey authoring lid has no model and no material; it is only
            // rendered when studs are included.
            bool render = part.Colour != HiddenColour || includeStuds;
            if (!render)
                continue;
            // Detailed parts stay registered only if batching did not absorb them, and those never
            // found on an exposed face are skipped.
            bool importedTerrain = scratch.ImportedOwners.TryGetValue(part.Id, out int owner);
            if (importedTerrain && !scratch.VisibleImported.Contains(owner)) continue;
            var definition = part.Definition;
            // A grouped body has already been emitted above as exact 0.4-unit cells.
            if (part.RoadPaintBaseColour == 0 &&
                part.Colour != HiddenColour &&
                !importedTerrain &&
                part.SubPlateY == 0 &&
                definition.Geometry is null &&
                definition.Shape is >= BrickPartShape.Brick and <= BrickPartShape.Tile)
                continue;

            // The part is drawn only by a region whose window contains ChunkOfStud(stud)·16 on
            // both axes, so a part that reaches into other windows is left to that one region.
            int streamChunkX = BrickPartWorld.ChunkOfStud(part.StudX) * 16;
            int streamChunkZ = BrickPartWorld.ChunkOfStud(part.StudZ) * 16;
            if (streamChunkX < originX || streamChunkX >= originX + size ||
                streamChunkZ < originZ || streamChunkZ >= originZ + size) continue;
            // The plate offset lifts the model by 0.2 units per plate.
            var animationOrigin = part.ModelOrigin + Vector3.UnitY * ((plateOffset?.Invoke(part) ?? 0) * 0.2f);
            // Light is sampled once at mid-body height and applied to all of the part's vertices.
            float localLight = lightCount == 0
                ? 0
                : CityLight(lights, part.ModelOrigin +
                    Vector3.UnitY * (float)(definition.BodyHeightWorld * 0.5));
            // Imported skyline bodies inside a glow block are fully lit whatever the city lights
            // give.
            if (importedTerrain &&
                world.Get(part.StudX / 2, part.PlateY / 5, part.StudZ / 2)
                    == BlockType.Gloeiblok)
                localLight = 1;
            // Flat brick-to-tile road parts already put their body into the cells in the base
            // colour, so EmitRoadPaint adds only the paint, plus a body for raised parts.
            if (part.RoadPaintBaseColour != 0)
            {
                EmitRoadPaint(mesh, atlas, part, animationOrigin, prototypes, localLight);
                continue;
            }

            // Compact records hold the catalogue index, colour, origin, turns, a constant 1 and
            // light. Hidden parts that get here because studs are included fall through to the
            // prototype path.
            if ((part.Colour != HiddenColour) && (compactStuds || compactBodies))
            {
                // PartIndices throws for a part id that is not in the catalogue.
                var body = mesh.BrickObjects;
                body.Add(PartIndices[part.PartId]);
                body.Add(part.Colour);
                body.Add(animationOrigin.X);
                body.Add(animationOrigin.Y);
                body.Add(animationOrigin.Z);
                body.Add(part.TotalTurns);
                body.Add(1);
                body.Add(localLight);
                mesh.MaxY = Math.Max(mesh.MaxY, (int)Math.Ceiling(animationOrigin.Y + part.Definition.BodyHeightWorld + 0.1));
                continue;
            }

            // Each quarter turn rotates by −90° about Y before translation.
            var pose = Matrix4x4.CreateRotationY(-part.TotalTurns * MathF.PI * 0.5f) *
                       Matrix4x4.CreateTranslation(animationOrigin);
            // The key leaves out includeStuds and surfaceDetail; both are fixed for one build, and
            // the cache is cleared when the scratch is disposed.
            if (!prototypes.TryGetValue((part.PartId, part.Colour), out var prototype))
                prototypes[(part.PartId, part.Colour)] =
                    prototype = BrickPartMeshBuilder.Build(
                        atlas,
                        part.PartId,
                        part.Colour,
                        includeStuds,
                        surfaceDetail && includeStuds);
            // Counts taken before appending bound the new vertices, so only this part's vertices
            // receive its light.
            int oldOpaque = mesh.Opaque.Count;
            int oldBlend = mesh.Blend.Count;
            BrickPartMeshBuilder.Append(mesh, prototype, pose);
            // Light only raises a vertex's existing light, never lowers it.
            if (localLight > 0)
            {
                for (int vertex = oldOpaque; vertex < mesh.Opaque.Count; vertex++)
                {
                    var lit = mesh.Opaque[vertex]; lit.LocalLight = MathF.Max(lit.LocalLight, localLight);
                    mesh.Opaque[vertex] = lit;
                }
            }

            if (localLight > 0)
                for (int vertex = oldBlend; vertex < mesh.Blend.Count; vertex++)
                {
                    var blend = mesh.Blend[vertex]; blend.LocalLight = MathF.Max(blend.LocalLight, localLight);
                    mesh.Blend[vertex] = blend;
                }
        }
    }

    /// <summary>
    /// Adds a cake mesh for each cake block in the chunk, placed at the world's carry base height
    /// for that block plus the column's plate offset.
    /// </summary>
    private static void EmitCakes(
        MeshData mesh,
        TextureAtlas atlas,
        World world,
        Chunk chunk,
        Func<int, int, int>? columnPlateOffset)
    {
        // The chunk's local X and Z run from 0 to 15 on each layer.
        for (int y = 0; y < chunk.Height; y++)
        for (int z = 0; z < 16; z++)
        for (int x = 0; x < 16; x++)
        {
            var block = chunk.GetLocal(x, y, z);
            if (!CakeEating.IsCake(block)) continue;
            int worldX = chunk.OriginX + x, worldZ = chunk.OriginZ + z;
            FruitCakeMesh.Emit(
                mesh,
                atlas,
                block,
                new Vector3(
                    worldX,
                    world.CakeCarryBaseHeightAt(worldX, y, worldZ) +
                        (columnPlateOffset?.Invoke(worldX, worldZ) ?? 0) * 0.2f,
                    worldZ),
                1,
                0);
        }
    }

    /// <summary>
    /// Step sizes of the pipeline: parts per batch in the fill and object passes, and cells per
    /// batch in face marking.
    /// </summary>
    private const int PartsPerStep = 128, CellsPerStep = 4096;
    /// <summary>
    /// Painted width of an ordinary road line in units, 0.15.
    /// </summary>
    internal const float RoadLineWidth = 15f / 100f;
    internal const float RoadCrossingStripeWidth = 0.5f;

    /// <summary>
    /// Draws a road paint part as one flat quad just above its body top, over a recoloured body
    /// when the part is raised, and tags the quad's vertices with their offset along the pattern
    /// axis. The caller's prototype cache also receives the recoloured body.
    /// </summary>
    internal static void EmitRoadPaint(
        MeshData mesh,
        TextureAtlas atlas,
        BrickPartPlacement part,
        Vector3 origin,
        Dictionary<(string PartId, int Colour), MeshData> prototypes,
        float localLight)
    {
        var definition = part.Definition;
        var pose = Matrix4x4.CreateRotationY(-part.TotalTurns * MathF.PI * 0.5f) *
                   Matrix4x4.CreateTranslation(origin);
        // Raised road parts also draw their body, recoloured with the road's base colour.
        if (part.SubPlateY != 0)
        {
            // The key colour is -1 minus the base colour: base 0 gives -1 and base 5 gives -6, so
            // it cannot match a non-negative part colour.
            var stackKey = (part.PartId, -1 - (int)part.RoadPaintBaseColour);
            if (!prototypes.TryGetValue(stackKey, out var stackBase))
            {
                // Built without studs and with surface detail, then edited in place, which is why
                // it is cached under its own key.
                stackBase = BrickPartMeshBuilder.Build(atlas, part.PartId, part.Colour, false, true);
                atlas.GetUV(BrickPalette.TileForColour(part.RoadPaintBaseColour), out float left, out float bottom,
                    out float right, out float top);
                // Every vertex is pointed at the centre of the base colour's tile, so the whole
                // body shows that flat colour.
                var tile = new Vector2((left + right) * 0.5f, (bottom + top) * 0.5f);
                for (int index = 0; index < stackBase.Opaque.Count; index++)
                {
                    var vertex = stackBase.Opaque[index];
                    // Vertices whose AtlasRect.Z is positive get the tile centre written into
                    // AtlasRect X and Y; all others get it as their UV.
                    if (vertex.AtlasRect.Z > 0)
                    {
                        vertex.AtlasRect.X = tile.X;
                        vertex.AtlasRect.Y = tile.Y;
                    }
                    else
                    {
                        vertex.UV = tile;
                    }

                    stackBase.Opaque[index] = vertex;
                }

                prototypes[stackKey] = stackBase;
            }

            BrickPartMeshBuilder.Append(mesh, stackBase, pose);
        }

        // Half extents in units: a stud is 0.5 units, so a 2×4 part gives 0.5 by 1.0.
        float width = definition.StudX * 0.25f, depth = definition.StudZ * 0.25f;
        byte style = part.RoadPaintStyle;
        // Style bits: 2 marks a stripe and 16 the cross axis; 4 or 8 together with the stripe bit
        // marks a diagonal, and bit 4 also picks the sign of the diagonal shift.
        bool stripe = (style & 2) != 0;
        bool crossAxis = (style & 16) != 0;
        bool canonicalDiagonal = stripe && (style & 12) != 0;
        // Diagonal stripes are 0.25 wide, other stripes RoadCrossingStripeWidth and plain lines
        // RoadLineWidth.
        float paintedWidth = stripe ? canonicalDiagonal ? 0.25f : RoadCrossingStripeWidth : RoadLineWidth;
        // Flat parts take the axis from the cross-axis bit, flipped by an odd quarter turn; raised
        // parts narrow their shorter local axis, X on a tie.
        bool alongX = part.SubPlateY == 0
            ? crossAxis ^ ((part.QuarterTurns & 1) != 0)
            : width <= depth;
        // Example: a plain line on a 2×4 part with alongX gives half extents 0.075 by 1.0, a strip
        // 0.15 by 2.0.
        if (alongX) width = paintedWidth * 0.5f;
        else depth = paintedWidth * 0.5f;
        // The ±0.125-unit diagonal shift is added after the pose, so it runs along world X or Z,
        // not along the part's rotated axes.
        var diagonalOffset = canonicalDiagonal
            ? (crossAxis
                ? Vector3.UnitX
                : Vector3.UnitZ) *
                ((style & 4) != 0 ? 0.125f : -0.125f)
            : Vector3.Zero;
        // The 0.002 lift keeps the paint off the body's own top plane.
        float paintY = (float)part.Definition.BodyHeightWorld + 0.002f;
        Vector3 Point(float x, float z) =>
            Vector3.Transform(new(x, paintY, z), pose) + diagonalOffset;
        // Marks where the quad's vertices start so that only they are retagged below.
        int oldOpaque = mesh.Opaque.Count;
        BrickPartMeshBuilder.Quad(
            mesh,
            atlas,
            BrickPalette.TileForColour(part.Colour),
            Point(-width, -depth),
            Point(-width, depth),
            Point(width, depth),
            Point(width, -depth),
            1,
            localLight);
        // The pattern origin takes the diagonal shift twice, while the quad corners took it once.
        var patternOrigin = Vector3.Transform(new(0, paintY, 0), pose) + diagonalOffset * 2;
        var patternNormal = Vector3.TransformNormal(
            alongX ? Vector3.UnitX : Vector3.UnitZ, pose);
        // Each vertex's signed distance along the pattern axis, as a world X/Z vector, replaces
        // its atlas rectangle together with the fixed values -64 and -9 for stripes or -8 for
        // lines.
        for (int index = oldOpaque; index < mesh.Opaque.Count; index++)
        {
            var vertex = mesh.Opaque[index];
            float distance = Vector3.Dot(vertex.Pos - patternOrigin, patternNormal);
            var along = patternNormal * distance;
            vertex.AtlasRect = new(
                along.X,
                along.Z,
                -64f,
                stripe ? -9 : -8);
            mesh.Opaque[index] = vertex;
        }

        // Unlike the body paths, this MaxY adds no headroom beyond the paint height.
        mesh.MaxY = Math.Max(mesh.MaxY, (int)Math.Ceiling(origin.Y + paintY));
    }

    /// <summary>
    /// Decides whether a plain body is drawn as its own model. Its top must be more than 0.301
    /// units above the ground top in its model-origin column, and the terrain source must list it
    /// as authored skyline. With no terrain source, a positive Id and a top above 0.301 suffice.
    /// Example: ground 2.0 and top 2.2 fail.
    /// </summary>
    private static bool DetailedSurface(World world, BrickPartPlacement part)
    {
        float top = (float)(part.PlateY * 0.2 + part.Definition.BodyHeightWorld);
        var source = world.PartsTerrainSource;
        if (source is null) return part.Id > 0 && top > 0.301f;
        if (top <= source.GroundTop((int)MathF.Floor(part.ModelOrigin.X),
                (int)MathF.Floor(part.ModelOrigin.Z)) + 0.301f) return false;
        return source.IsAuthoredSkylinePart(world.PartWorld, part);
    }
    /// <summary>
    /// The brightest single light wins and lights do not add; an empty span gives 0.
    /// </summary>
    private static float CityLight(ReadOnlySpan<BrickCityLight> lights, Vector3 position)
    {
        float result = 0;
        foreach (var light in lights) result = MathF.Max(result, light.Contribution(position));
        return result;
    }

    /// <summary>
    /// Converts a merged quad in mask coordinates into world corners and emits it. Horizontal faces
    /// scale a and b by 0.5 and the plane by 0.2; walls scale a by 0.5, b by 0.2 and the plane by
    /// 0.5. Example: dir 0, plane 10, a 4, b 6, width 2, height 1 spans X 2.0–3.0 and Z 3.0–3.5 at
    /// Y 2.0.
    /// </summary>
    private static void EmitFace(
        MeshData m, TextureAtlas atlas, int dir, int plane, int a, int b, int width,
        int height, Paint paint, SurfaceOwner? surface = null)
    {
        float left = a * 0.5f, bottom = b * (dir < 2 ? 0.5f : 0.2f);
        float right = (a + width) * 0.5f, top = (b + height) * (dir < 2 ? 0.5f : 0.2f);
        float fixedAxis = plane * (dir < 2 ? 0.2f : 0.5f);
        // Opposite directions list the same rectangle's corners in opposite winding order.
        var (p, q, r, s) = dir switch
        {
            0 => (new Vector3(left, fixedAxis, bottom), new Vector3(left, fixedAxis, top),
                new Vector3(right, fixedAxis, top), new Vector3(right, fixedAxis, bottom)),
            1 => (new Vector3(left, fixedAxis, top), new Vector3(left, fixedAxis, bottom),
                new Vector3(right, fixedAxis, bottom), new Vector3(right, fixedAxis, top)),
            2 => (new Vector3(right, bottom, fixedAxis), new Vector3(right, top, fixedAxis),
                new Vector3(left, top, fixedAxis), new Vector3(left, bottom, fixedAxis)),
            3 => (new Vector3(left, bottom, fixedAxis), new Vector3(left, top, fixedAxis),
                new Vector3(right, top, fixedAxis), new Vector3(right, bottom, fixedAxis)),
            4 => (new Vector3(fixedAxis, bottom, left), new Vector3(fixedAxis, top, left),
                new Vector3(fixedAxis, top, right), new Vector3(fixedAxis, bottom, right)),
            _ => (new Vector3(fixedAxis, bottom, right), new Vector3(fixedAxis, top, right),
                new Vector3(fixedAxis, top, left), new Vector3(fixedAxis, bottom, left))
        };
        // Surface-owned quads go through the mould surface path with coordinates relative to their
        // owning body; all others are flat tile quads shaded by Lights[dir].
        if (surface is { } owner)
            EmitPartSurface(m, atlas, dir, a, b, width, height, paint, owner, p, q, r, s);
        else
            BrickPartMeshBuilder.Quad(m, atlas, BrickPalette.TileForColour(paint.Colour), p, q, r, s,
                Lights[dir], paint.Emission);
    }

    /// <summary>
    /// Tests once per part id whether every outward triangle of the model lies on one of the body's
    /// box planes. The lock is needed because the cache is static and builds may run concurrently.
    /// The model is treated as centred on X and Z with its base at Y 0, within 0.00002 units.
    /// </summary>
    private static bool ExactImportedPlanes(BrickPartDefinition part)
    {
        // An owner is replaced only when every outer triangle of its model lies flat on the
        // body's boundary planes.
        bool Same(float a, float b) => MathF.Abs(a - b) < 0.00002f;
        lock (ImportedPlaneBodies)
        {
            if (ImportedPlaneBodies.TryGetValue(part.PartId, out bool cached)) return cached;
            var geometry = LDrawPartGeometry.Get(part.PartId);
            float halfX = (float)part.BodyWidthWorld * 0.5f, halfZ = (float)part.BodyDepthWorld * 0.5f;
            float height = (float)part.BodyHeightWorld;

            bool Outer(Vector3 p) => Same(MathF.Abs(p.X), halfX) || Same(MathF.Abs(p.Z), halfZ) || Same(p.Y, height);
            bool result = true;
            for (int triangle = 0; triangle < geometry.TriangleCount && result; triangle++)
            {
                // Only triangles of category 0 are examined.
                if (geometry.Categories[triangle] != 0) continue;
                int offset = triangle * 3;
                var a = geometry.Positions[(int)geometry.Indices[offset]];
                var b = geometry.Positions[(int)geometry.Indices[offset + 1]];
                var c = geometry.Positions[(int)geometry.Indices[offset + 2]];

                // Openings, bevels and diagonal walls on the exterior reject the body.
                if (!(Outer(a) || Outer(b) || Outer(c))) continue;
                // A triangle that touches the boundary passes only if all three vertices share one
                // side plane, or share Y at the base or the top.
                bool flat = Same(a.X, b.X) && Same(b.X, c.X) && Same(MathF.Abs(a.X), halfX) ||
                            Same(a.Z, b.Z) && Same(b.Z, c.Z) && Same(MathF.Abs(a.Z), halfZ) ||
                            Same(a.Y, b.Y) && Same(b.Y, c.Y) && (Same(a.Y, 0) || Same(a.Y, height));
                result = flat;
            }

            // True and false results alike are cached, so each model's geometry is inspected at
            // most once for the life of the process.
            ImportedPlaneBodies.Add(part.PartId, result);
            return result;
        }
    }
    /// <summary>
    /// Shared by all builds; every access goes through the lock in ExactImportedPlanes.
    /// </summary>
    private static readonly Dictionary<string, bool> ImportedPlaneBodies = new(StringComparer.Ordinal);

    /// <summary>
    /// Turns detailed bodies back into terrain where that is exact. The body must lie wholly inside
    /// the window, rest on filled cells under every stud of its footprint, and have only box-plane
    /// outer triangles. Such a body leaves the imported sets, so its model is not drawn. Its cells
    /// get a 1-based surface owner, or plain owner 0 when surface detail is off.
    /// </summary>
    private static void BatchCoveredImportedBodies(
        Scratch scratch,
        List<BrickPartPlacement> parts,
        bool includeStuds,
        bool surfaceDetail,
        int x0,
        int z0,
        int x1,
        int z1,
        Func<BrickPartPlacement, int>? plateOffset)
    {
        var cells = scratch.Cells;
        foreach (var part in parts)
        {
            if (!scratch.ImportedOwners.TryGetValue(part.Id, out int owner)) continue;
            var definition = part.Definition;
            // Only bodies fully inside the build window are batched.
            if (part.StudX < x0 || part.StudZ < z0 ||
                part.StudX + part.WidthStuds > x1 || part.StudZ + part.DepthStuds > z1) continue;
            int plate = part.PlateY + (plateOffset?.Invoke(part) ?? 0);
            int topY = plate + definition.HeightPlates;
            bool covered = true;
            // The inner break leaves only the Z loop; the outer condition then ends the X loop.
            for (int x = part.StudX; x < part.StudX + part.WidthStuds && covered; x++)
            for (int z = part.StudZ; z < part.StudZ + part.DepthStuds; z++)
                if (!cells.ContainsKey(new(x, plate - 1, z))) { covered = false; break; }
            if (!covered || !ExactImportedPlanes(definition)) continue;
            // Once its cells lose the negative owner, MarkFaces can no longer re-add this body as
            // visible.
            scratch.ImportedOwners.Remove(part.Id);
            scratch.VisibleImported.Remove(owner);
            int surfaceOwner = 0;
            if (surfaceDetail)
            {
                scratch.SurfaceOwners.Add(new(
                    part.StudX,
                    plate,
                    part.StudZ,
                    part.WidthStuds,
                    definition.HeightPlates,
                    part.DepthStuds));
                // Numbering starts at 1, so owner minus 1 indexes SurfaceOwners and 0 stays plain
                // terrain.
                surfaceOwner = scratch.SurfaceOwners.Count;
            }
            for (int x = part.StudX; x < part.StudX + part.WidthStuds; x++)
            for (int z = part.StudZ; z < part.StudZ + part.DepthStuds; z++)
            {
                // Only cells that still carry this body's owner are reassigned; cells a later part
                // overwrote keep that part's paint.
                for (int y = plate; y < topY; y++)
                    if (cells.TryGetValue(new(x, y, z), out var paint) && paint.Owner == -owner - 1)
                        cells[new(x, y, z)] = paint with { Owner = surfaceOwner };
                // Studs are restored because FillCells skipped them for detailed parts; owner 0
                // lets them group with plain studs.
                if (includeStuds && definition.TopStudCount > 0 &&
                    cells.TryGetValue(new(x, topY - 1, z), out var top) && top.Owner == surfaceOwner)
                    scratch.Studs[new(x, topY, z)] = top with { Owner = 0 };
            }
        }
    }

    /// <summary>
    /// Box of a batched body in studs and plates: corner stud X, base plate, corner stud Z, and its
    /// extents.
    /// </summary>
    private readonly record struct SurfaceOwner(int X, int Y, int Z, int Width, int Height, int Depth);
    /// <summary>
    /// A merged rectangle in a face mask: start (A, B), extents and the shared paint.
    /// </summary>
    private readonly record struct SurfaceQuad(int A, int B, int Width, int Height, Paint Paint);

    /// <summary>
    /// Emits all face masks with one yield per plane. Without surface owners each plane uses plain
    /// greedy merging in dictionary order; otherwise the planes are sorted and share the detailed
    /// quad budget.
    /// </summary>
    private static IEnumerable<int> EmitSurfaceFaces(MeshData mesh, TextureAtlas atlas, Scratch scratch)
    {
        if (scratch.SurfaceOwners.Count == 0)
        {
            foreach (var face in scratch.Faces)
            {
                OrderFace(scratch, face.Value);
                EmitPlainFace(mesh, atlas, face.Key, face.Value, scratch.FaceOrder);
                yield return 0;
            }

            yield break;
        }

        // Expand the grouped planes into real, smaller quads only where an individual part
        // surface is present. The detailed quad budget remains respected.
        var planes = scratch.FacePlanes;
        planes.AddRange(scratch.Faces.Keys);
        // The order key maps walls (dir 2–5) to 0–3 and top and bottom (dir 0, 1) to 4–5, then
        // sorts by plane, so walls draw from the budget first.
        planes.Sort((left, right) =>
        {
            int leftOrder = left.Dir < 2 ? left.Dir + 4 : left.Dir - 2;
            int rightOrder = right.Dir < 2 ? right.Dir + 4 : right.Dir - 2;
            int order = leftOrder.CompareTo(rightOrder);
            return order == 0 ? left.Plane.CompareTo(right.Plane) : order;
        });
        // The budget counts only owner-carrying quads and is spent plane by plane.
        int remaining = MaximumDetailedFaceQuads;
        foreach (var plane in planes)
        {
            remaining = EmitSurfacePlane(mesh, atlas, scratch, plane, remaining);
            yield return 0;
        }
    }

    /// <summary>
    /// Emits one plane and returns the budget left. A plane with owned paint is merged exactly; if
    /// that needs more owned quads than remain, or more than MaximumDetailedFaceQuads quads in all,
    /// the whole plane falls back to plain quads and the budget is unchanged. Example: with 10 left
    /// and 12 owned quads needed, taking stops at the 11th.
    /// </summary>
    private static int EmitSurfacePlane(
        MeshData mesh,
        TextureAtlas atlas,
        Scratch scratch,
        (int Dir, int Plane) plane,
        int remaining)
    {
        var mask = scratch.Faces[plane];
        // OrderFace sorts positions by B then A; greedy merging relies on this for its start
        // cells.
        OrderFace(scratch, mask);
        // Keep using the exact original greedy quads when a plane contains no surface owner.
        bool detailed = false;
        // Owner 0 everywhere leaves nothing to detail.
        foreach (var paint in mask.Values)
            if (paint.Owner != 0) { detailed = true; break; }
        if (!detailed)
        {
            EmitPlainFace(mesh, atlas, plane, mask, scratch.FaceOrder);
            return remaining;
        }

        var quads = scratch.SurfaceQuads;
        quads.Clear();
        int estimated = 0;
        bool exceededBudget = false;
        // With no budget left, detailed emission is not attempted.
        if (remaining > 0)
            foreach (var index in scratch.FaceOrder)
            {
                if (!TryTakeQuad(mask, index, out var nextQuad)) continue;
                quads.Add(nextQuad);
                if (nextQuad.Paint.Owner != 0) estimated++;
                // Each taken quad has removed its cells from the mask, so a fallback has to put
                // them back.
                if (estimated > remaining || quads.Count > MaximumDetailedFaceQuads)
                {
                    exceededBudget = true;
                    break;
                }
            }
        else exceededBudget = true;

        // Owner is part of Paint equality, so clearing it lets cells of different owners but equal
        // colour and emission merge into fewer quads.
        if (exceededBudget)
        {
            // Cells not yet taken lose their owner in place.
            foreach (var index in scratch.FaceOrder)
                if (mask.TryGetValue(index, out var paint)) mask[index] = paint with { Owner = 0 };
            // Taken quads are written back cell by cell with owner 0, restoring the full mask.
            foreach (var quad in quads)
                for (int a = 0; a < quad.Width; a++)
                for (int b = 0; b < quad.Height; b++)
                    mask[(quad.A + a, quad.B + b)] = quad.Paint with { Owner = 0 };
            EmitPlainFace(mesh, atlas, plane, mask, scratch.FaceOrder);
            return remaining;
        }

        // Only owned quads are charged; plain quads in a detailed plane cost nothing.
        remaining -= estimated;
        // The expanded quads retain their source owner.
        foreach (var quad in quads)
            EmitFace(
                mesh,
                atlas,
                plane.Dir,
                plane.Plane,
                quad.A,
                quad.B,
                quad.Width,
                quad.Height,
                quad.Paint,
                quad.Paint.Owner == 0 ? null : scratch.SurfaceOwners[quad.Paint.Owner - 1]);
        return remaining;
    }

    /// <summary>
    /// Fills the shared FaceOrder list with the mask's keys sorted by (b, a); the list is reused
    /// for each plane.
    /// </summary>
    private static void OrderFace(Scratch scratch, Dictionary<(int, int), Paint> mask)
    {
        var order = scratch.FaceOrder;
        order.Clear();
        order.AddRange(mask.Keys);
        order.Sort((a, b) => a.Item2 != b.Item2 ? a.Item2.CompareTo(b.Item2)
            : a.Item1.CompareTo(b.Item1));
    }
    /// <summary>
    /// Greedy merge from start: grows along A while the paint matches, then adds whole rows along B
    /// while every cell matches, removes the covered cells and returns the rectangle. Returns false
    /// if start was already taken. Example: matching cells (0,0), (1,0), (2,0), (0,1), (1,1) from
    /// (0,0) give width 3, height 1, since (2,1) is missing.
    /// </summary>
    private static bool TryTakeQuad(
        Dictionary<(int, int), Paint> mask,
        (int A, int B) start,
        out SurfaceQuad quad)
    {
        quad = default;
        if (!mask.TryGetValue(start, out var paint)) return false;
        int width = 1, height = 1;
        while (mask.TryGetValue((start.Item1 + width, start.Item2), out var next) && next == paint) width++;
        bool grow = true;
        while (grow)
        {
            for (int a = 0; a < width; a++)
                if (!mask.TryGetValue((start.Item1 + a, start.Item2 + height), out var next) || next != paint)
                {
                    grow = false;
                    break;
                }

            if (grow) height++;
        }

        for (int a = 0; a < width; a++)
        for (int b = 0; b < height; b++)
            mask.Remove((start.Item1 + a, start.Item2 + b));
        quad = new(start.Item1, start.Item2, width, height, paint);
        return true;
    }

    /// <summary>
    /// Greedy-merges a whole mask into face quads in the given start order; each quad keeps its
    /// paint but is emitted without a surface owner.
    /// </summary>
    private static void EmitPlainFace(
        MeshData mesh,
        TextureAtlas atlas,
        (int Dir, int Plane) plane,
        Dictionary<(int, int), Paint> mask,
        List<(int, int)> order)
    {
        foreach (var start in order)
            if (TryTakeQuad(mask, start, out var quad))
                EmitFace(
                    mesh,
                    atlas,
                    plane.Dir,
                    plane.Plane,
                    quad.A,
                    quad.B,
                    quad.Width,
                    quad.Height,
                    quad.Paint);
    }

    /// <summary>
    /// Maps the quad to fractions of the owning body's face and passes them, with the face's size
    /// in units, to the mould surface emitter. A is X for dir 0–3 and Z for 4–5; B is Z for top and
    /// bottom and Y for walls. Example: owner X 10, width 4 and quad A 11, width 2 give 0.25 to
    /// 0.75.
    /// </summary>
    private static void EmitPartSurface(
        MeshData mesh, TextureAtlas atlas, int dir, int a, int b, int width, int height,
        Paint paint, SurfaceOwner owner, Vector3 p, Vector3 q, Vector3 r, Vector3 s)
    {
        int originA = dir < 4 ? owner.X : owner.Z;
        int originB = dir < 2 ? owner.Z : owner.Y;
        int spanA = dir < 4 ? owner.Width : owner.Depth;
        int spanB = dir < 2 ? owner.Depth : owner.Height;
        // A zero or negative extent on either axis throws here before it can reach the division
        // below.
        if (spanA <= 0 || spanB <= 0)
            throw new InvalidOperationException("A component face requires positive physical dimensions.");
        var minimum = new Vector2((float)(a - originA) / spanA, (float)(b - originB) / spanB);
        var maximum = new Vector2((float)(a + width - originA) / spanA, (float)(b + height - originB) / spanB);
        BrickPartMeshBuilder.EmitMouldSurface(
            mesh,
            atlas,
            BrickPalette.TileForColour(paint.Colour),
            dir,
            p,
            q,
            r,
            s,
            minimum,
            maximum,
            spanA * 0.5f,
            spanB * (dir < 2 ? 0.5f : 0.2f),
            Lights[dir],
            paint.Emission);
    }

    /// <summary>
    /// Grid position in studs for X and Z and in plates for Y.
    /// </summary>
    private readonly record struct Cell(int X, int Y, int Z);
    /// <summary>
    /// Record equality compares colour, emission and owner, which is what greedy merging and stud
    /// grouping test.
    /// </summary>
    private readonly record struct Paint(int Colour, float Emission, int Owner = 0);

    /// <summary>
    /// This region is processed an extremely large number of times by online trip zoom. Its
    /// dictionaries and short-lived work lists are retained together and returned only up to a
    /// fixed byte budget. Cleanup is proportional to the fragment just built, preventing a large
    /// old grid from dominating every subsequent far region.
    /// </summary>
    private sealed class Scratch : IDisposable
    {
        /// <summary>
        /// Takes the pooled instance for this kind of run, or allocates one while another run holds
        /// it; _sliced records which slot Dispose returns it to.
        /// </summary>
        public static Scratch Take(bool sliced)
        {
            var scratch = sliced
                ? Interlocked.Exchange(ref _retainedSlicedScratch, null)
                : Interlocked.Exchange(ref _retainedScratch, null);
            scratch ??= new();
            scratch._sliced = sliced;
            return scratch;
        }

        public readonly CellGrid Cells = new();
        /// <summary>
        /// Top studs keyed by the cell at a body's top plate.
        /// </summary>
        public readonly Dictionary<Cell, Paint> Studs = new();
        /// <summary>
        /// Exposed-face masks per direction and plane, keyed by 2-D (a, b) coordinates; the masks
        /// are borrowed from _masks.
        /// </summary>
        public readonly Dictionary<(int Dir, int Plane), Dictionary<(int, int), Paint>> Faces = new();
        /// <summary>
        /// Pool of masks handed out in order by Mask and cleared on dispose, so their storage is
        /// reused across builds.
        /// </summary>
        private readonly List<Dictionary<(int, int), Paint>> _masks = [];
        private int _nextMask;
        /// <summary>
        /// Estimate set by Dispose from current capacities; read by the budget check and
        /// RetainedScratchBytes.
        /// </summary>
        public long RetainedBytes;
        public readonly List<(int, int)> FaceOrder = [];
        public readonly List<Cell> StudOrder = [];
        /// <summary>
        /// Prototype meshes cached for a single build only.
        /// </summary>
        public readonly Dictionary<(string PartId, int Colour), MeshData> Prototypes = new();
        public readonly List<SurfaceOwner> SurfaceOwners = [];
        public readonly List<SurfaceQuad> SurfaceQuads = [];
        public readonly List<BrickPartPlacement> Parts = [];
        public readonly List<(int Dir, int Plane)> FacePlanes = [];
        /// <summary>
        /// Part id to imported owner number n, which appears on cells as -n - 1.
        /// </summary>
        public readonly Dictionary<long, int> ImportedOwners = new();
        /// <summary>
        /// Imported owner numbers whose models must be drawn.
        /// </summary>
        public readonly HashSet<int> VisibleImported = [];
        /// <summary>
        /// Fixed-size light buffer; the count returned by CollectCityLights says how much of it is
        /// valid.
        /// </summary>
        public readonly BrickCityLight[] CityLights = new BrickCityLight[BrickCityLight.MaximumPerRegion];
        private bool _sliced;

        /// <summary>
        /// Hands out the next pooled mask and grows the pool only when every existing mask is in
        /// use.
        /// </summary>
        public Dictionary<(int, int), Paint> Mask()
        {
            if (_nextMask == _masks.Count) _masks.Add(new());
            return _masks[_nextMask++];
        }

        /// <summary>
        /// Clears every collection while keeping capacity, estimates the retained bytes from those
        /// capacities, and returns the instance to its slot only if it is under ScratchByteBudget
        /// and the slot is empty.
        /// </summary>
        public void Dispose()
        {
            Cells.Clear();
            Studs.Clear();
            Faces.Clear();
            FaceOrder.Clear();
            StudOrder.Clear();
            Prototypes.Clear();
            SurfaceOwners.Clear();
            SurfaceQuads.Clear();
            FacePlanes.Clear();
            ImportedOwners.Clear();
            VisibleImported.Clear();
            Parts.Clear();
            foreach (var mask in _masks) mask.Clear();
            _nextMask = 0;
            // Account for the current retained buffers before returning this instance for
            // another far window.
            RetainedBytes = Cells.Bytes + Studs.EnsureCapacity(0) * 48L +
                Faces.EnsureCapacity(0) * 40L + FaceOrder.Capacity * 8L +
                StudOrder.Capacity * 12L + Prototypes.EnsureCapacity(0) * 48L +
                _masks.Capacity * 8L + 512L + SurfaceOwners.Capacity * 32L +
                SurfaceQuads.Capacity * 40L + FacePlanes.Capacity * 8L +
                ImportedOwners.EnsureCapacity(0) * 32L +
                VisibleImported.EnsureCapacity(0) * 16L +
                Parts.Capacity * 48L;
            // EnsureCapacity(0) reports the current capacity without growing, so each cleared mask
            // still counts its storage.
            foreach (var mask in _masks) RetainedBytes += mask.EnsureCapacity(0)
                * 48L + 128;
            // An over-budget instance is simply not retained and its memory goes to the garbage
            // collector.
            if (RetainedBytes > ScratchByteBudget) return;
            // CompareExchange against null keeps an instance a concurrent run already returned and
            // drops this one.
            if (_sliced) Interlocked.CompareExchange(ref _retainedSlicedScratch, this, null);
            else Interlocked.CompareExchange(ref _retainedScratch, this, null);
        }
    }

    /// <summary>
    /// Arrays sized to the current build region plus a one-cell ring. Every lookup is a direct
    /// integer subtraction and indexed load; there is no hashing or boxed key traffic at all.
    /// </summary>
    private sealed class CellGrid
    {
        public int Count => _order.Count;
        /// <summary>
        /// Estimate covering the page pointer arrays, the order list and each allocated page at 12
        /// bytes per paint and 1 byte per flag.
        /// </summary>
        public long Bytes
        {
            get
            {
                long total = (_paint.Length + _filled.Length) * (long)IntPtr.Size +
                    _order.Capacity * (long)sizeof(int) + 48;
                foreach (var page in _paint) if (page is not null) total += page.Length * 12L + 24;
                foreach (var page in _filled) if (page is not null) total += page.Length + 24L;
                return total;
            }
        }

        /// <summary>
        /// Paint pages and matching flag pages; a page pair is allocated on the first write into it
        /// and kept afterwards.
        /// </summary>
        private Paint[][] _paint = [];
        private byte[][] _filled = [];
        // Sparse 4,096-cell pages keep allocation proportional to the populated build.
        private const int PageShift = 12, PageSize = 1 << PageShift, PageMask = PageSize - 1;
        /// <summary>
        /// Box origin and extents in studs and plates.
        /// </summary>
        private int _x0, _y0, _z0, _w, _h, _d;
        /// <summary>
        /// Linear indices of filled cells in first-write order; Clear and At both depend on it.
        /// </summary>
        private readonly List<int> _order = [];

        /// <summary>
        /// Clears the previous fill, sets the new box and grows the page arrays if needed. They
        /// never shrink, so pages from earlier, larger builds stay allocated. The page count rounds
        /// up: 66×66×7 = 30,492 cells need 8 pages, and checked makes an oversized box throw
        /// instead of wrapping.
        /// </summary>
        public void Reset(int x0, int y0, int z0, int width, int height, int depth)
        {
            Clear();
            _x0 = x0; _y0 = y0; _z0 = z0;
            // Negative extents become 0, giving an empty box in which every lookup misses.
            _w = Math.Max(0, width); _h = Math.Max(0, height); _d = Math.Max(0, depth);
            int pages = checked((int)(((long)_w * _h * _d + PageMask) >> PageShift));
            if (pages > _paint.Length)
            {
                Array.Resize(ref _paint, pages);
                Array.Resize(ref _filled, pages);
            }
        }

        public void Clear()
        {
            // Only flags listed in _order are reset, so clearing costs the number of cells written
            // rather than the box size; the paint values stay but can no longer be reached.
            foreach (int index in _order) _filled[index >> PageShift][index & PageMask] = 0;
            _order.Clear();
        }

        private int IndexOf(Cell c)
        {
            int x = c.X - _x0, y = c.Y - _y0, z = c.Z - _z0;
            // Casting to uint turns negative offsets into huge values, so one comparison per axis
            // rejects both sides.
            if ((uint)x >= (uint)_w || (uint)y >= (uint)_h || (uint)z >= (uint)_d) return -1;
            // X varies fastest, then Z, then Y.
            return (y * _d + z) * _w + x;
        }

        public bool ContainsKey(Cell c)
        {
            int index = IndexOf(c);
            // A missing page means no cell in it was ever written.
            return index >= 0 && _filled[index >> PageShift] is { } page && page[index & PageMask] != 0;
        }

        public bool TryGetValue(Cell c, out Paint paint)
        {
            int index = IndexOf(c);
            byte[]? page;
            if (index >= 0 && (page = _filled[index >> PageShift]) is not null &&
                page[index & PageMask] != 0)
            {
                paint = _paint[index >> PageShift][index & PageMask];
                return true;
            }

            paint = default;
            return false;
        }

        /// <summary>
        /// Write-only indexer: throws for a cell outside the box, allocates the page pair on first
        /// use, and records the index only the first time a cell is filled, so rewrites keep their
        /// original order.
        /// </summary>
        public Paint this[Cell c]
        {
            set
            {
                int index = IndexOf(c);
                if (index < 0) throw new ArgumentOutOfRangeException(nameof(c),
                    "Cell outside this build's bounds.");
                int page = index >> PageShift, local = index & PageMask;
                var filled = _filled[page] ??= new byte[PageSize];
                var paint = _paint[page] ??= new Paint[PageSize];
                if (filled[local] == 0)
                {
                    filled[local] = 1;
                    _order.Add(index);
                }

                paint[local] = value;
            }
        }

        /// <summary>
        /// Decodes the order-th filled cell back into coordinates. With w 66 and d 66, index 8915
        /// gives x 5, z 3 and y 2 before the origin is added.
        /// </summary>
        public KeyValuePair<Cell, Paint> At(int order)
        {
            int index = _order[order], slab = _w * _d;
            return new(new(
                index % _w + _x0,
                index / slab + _y0,
                index / _w % _d + _z0), _paint[index >> PageShift][index & PageMask]);
        }
    }

    /// <summary>
    /// Direction order is 0 up, 1 down, 2 +Z, 3 −Z, 4 +X, 5 −X; MarkFaces, EmitFace and Lights all
    /// index by it.
    /// </summary>
    private static readonly Cell[] Neighbours =
    [
        new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1), new(1, 0, 0), new(-1, 0, 0)
    ];

    /// <summary>
    /// Flat shade per face direction: full for tops and darkest for bottoms.
    /// </summary>
    private static readonly float[] Lights = [1f, 0.55f, 0.86f, 0.8f, 0.76f, 0.68f];
    /// <summary>
    /// Catalogue position per part id for compact body records; ToDictionary throws during type
    /// initialisation if the catalogue repeats an id.
    /// </summary>
    private static readonly Dictionary<string, int> PartIndices =
        BrickPartCatalog.Parts.Select((part, index) => (part.PartId, index))
            .ToDictionary(part => part.PartId, part => part.index);

    /// <summary>
    /// Upper bound of the vertical query window, derived from the tallest catalogue body.
    /// </summary>
    private static readonly float MaximumRenderY = (float)(600d + BrickPartCatalog.Parts.Max(part =>
        part.BodyHeightWorld) + 0.175 + 0.1);
}
