/*
 * Builds one far-terrain mesh around a viewer position: concentric heightfield rings whose grid
 * step grows with distance, then boxes and crossed quads standing in for world edits, landmarks,
 * trees and scatter props, all appended to one shared vertex list and one index list. BuildMesh
 * and BuildProxiesOnly both route into BuildMeshCore, which runs BuildRing once per ring and then
 * the proxy builders, each gated by a static disable flag, the world edition and whether the
 * viewer stands on Earth. Afterwards, vertices no triangle references are compacted away and every
 * index is rebased, and the lists are copied into a MeshData. Timings and counts from the last
 * build stay readable in public properties. The three hit lists are instance fields that the
 * generator fills on every build, so each build of one instance reuses them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ValteTor.Core;
using static ValteTor.Core.World;

namespace ValteTor.Render;

public class DistantTerrainMesh {
    /// <summary>
    /// Set at the end of every build: milliseconds for the rings, then edit plus landmark proxies,
    /// then tree plus scatter proxies, then vertex compaction.
    /// </summary>
    public string LastBuildBreakdown { get; protected set; } = "";
    /// <summary>
    /// Reused buffer filled by gen.CollectLandmarks on each build; the constructor argument is only
    /// a starting capacity.
    /// </summary>
    private readonly List<ChunkGen.LandmarkHit> _landmarks = new(256);
    /// <summary>
    /// Reused buffer filled by gen.CollectTrees once per tree tier.
    /// </summary>
    private readonly List<ChunkGen.TreeHit> _trees = new(4096);
    /// <summary>
    /// Reused buffer filled by gen.CollectScatterProps; scatter hits share the landmark hit type.
    /// </summary>
    private readonly List<ChunkGen.LandmarkHit> _scatter = new(256);
    /// <summary>
    /// Every emitted vertex takes the centre point of its tile's rectangle in this atlas, so one
    /// texel colour stands for the whole tile.
    /// </summary>
    private TextureAtlas _atlas;

    public DistantTerrainMesh(TextureAtlas atlas) {
        this._atlas = atlas ?? throw new ArgumentNullException(nameof(atlas));
    }
    /// <summary>
    /// Lets a derived class swap the atlas; only builds after the swap see the new UVs.
    /// </summary>
    protected void UseAtlas(TextureAtlas atlas) {
        _atlas = atlas ?? throw new ArgumentNullException(nameof(atlas));
    }
    
    /// <summary>
    /// Equal to the outermost ring distance in Rings.
    /// </summary>
    public const float Horizon = 5200f;

    /// <summary>
    /// Bounds every ring vertex height and the water plane height.
    /// </summary>
    private const float MinY = 2f;
    private const float MaxY = 250f;

    public double LastBuildMs { get; protected set; }
    public int LastSourceVertexCount { get; private set; }
    public int LastUnusedVerticesRemoved { get; private set; }
    /// <summary>
    /// Snaps a position to multiples of the finest ring step (6): x = 100 gives 100 / 6 ≈ 16.67,
    /// which rounds to 17, so x becomes 102.
    /// </summary>
    public static Vector2 MeshCenter(float x, float z) => new(MathF.Round(x / Rings[0].step) * Rings[0].step, MathF.Round(z / Rings[0].step) * Rings[0].step);
    /// <summary>
    /// Each entry is a ring's outer radius and its grid step; a ring covers the band from the
    /// previous entry's radius out to its own, with the step doubling ring by ring.
    /// </summary>
    private static readonly (float dist, int step)[] Rings = {
        (260f, 6), (520f, 12), (1000f, 24), (1900f, 48), (3200f, 96), (5200f, 192),
    };

    public const float YBias = 2f;
    public const float RebuildThreshold = 90f;

    /// <summary>
    /// Static flags, so setting one affects every instance's later builds.
    /// </summary>
    public static bool DisableLandmarkProxies = false;
    private const float ProxyRadius = 2200f;
    public int LandmarkProxyCount { get; private set; }
    public static bool DisableTreeProxies = false;
    public int TreeProxyCount { get; private set; }
    /// <summary>
    /// Passed as the limit argument of each tier's CollectTrees call, not checked against the total
    /// over all tiers.
    /// </summary>
    private const int TreeProxyCap = 9000;
    /// <summary>
    /// Tiers are stacked outward from nearSkip: with nearSkip 380 the bands are 380–600 (step 1),
    /// 600–860 (step 2) and 860–1200 (step 3).
    /// </summary>
    private static readonly (float radius, int step, float boxScale)[] TreeTiers = {
        (220f, 1, 1.00f),
        (260f, 2, 0.85f),
        (340f, 3, 0.70f),
    };

    public static bool DisableScatterProxies = false;
    private const float ScatterRadius = 1500f;
    /// <summary>
    /// Props shorter than this are skipped, and it is also the smallest box height emitted.
    /// </summary>
    private const int ScatterMinHeight = 4;
    public int ScatterProxyCount { get; private set; }

    public static bool DisableEditProxies = false;
    private const float EditProxyRadius = 2600f;
    /// <summary>
    /// One cap shared by own edits and stamped edits within a single build.
    /// </summary>
    private const int EditProxyCap = 6000;
    public int EditProxyCount { get; private set; }

    /// Cells whose four corners do not all share the same material.
    public int MaterialTransitionCellCount { get; private set; }
    /// Debug metric: triangles whose three vertices do not all share the
    /// same atlas UV. The material path splits cell corners separately per
    /// cell, so this must stay 0; nonzero means a triangle still spans
    /// atlas tiles and can bleed/clamp neighbouring textures.
    public int MixedAtlasUvTriangleCount { get; private set; }

    /// <summary>
    /// Walks the index list in triples; one or two trailing indices that do not form a triangle are
    /// ignored, and UVs are compared for exact equality.
    /// </summary>
    public static int CountMixedAtlasUvTriangles(IReadOnlyList<Vertex> vertices, IReadOnlyList<uint> indices) {
        var mixed = 0;
        for (var t = 0; t + 2 < indices.Count; t += 3) {
            var uv = vertices[(int)indices[t]].UV;
            if (uv != vertices[(int)indices[t + 1]].UV ||
                uv != vertices[(int)indices[t + 2]].UV) mixed++;
        }
        return mixed;
    }

    /// <summary>
    /// Heights 34 and below become water at a flat 35, height 35 sand, 36–61 grass, 62–66 gravel
    /// and 67 and up stone; land sits half a block above its height. Stone is tested before gravel,
    /// so 67 never falls into the gravel band.
    /// </summary>
    private static void Classify(int h, out Tile tile, out float y, out bool water) {
        if (h <= 34) { tile = Tile.Water; y = 35f; water = true; }
        else if (h <= 35) { tile = Tile.Sand; y = h + 0.5f; water = false; }
        else if (h >= 67) { tile = Tile.Stone; y = h + 0.5f; water = false; }
        else if (h >= 62) { tile = Tile.Gravel; y = h + 0.5f; water = false; }
        else { tile = Tile.GrassTop; y = h + 0.5f; water = false; }
    }

    /// <summary>
    /// Water only when all four corners are 34 or lower. Otherwise the rounded mean is used: 30,
    /// 30, 40, 41 gives (141 + 2) / 4 = 35, which is sand. A mean still in the water band is lifted
    /// to 35, so 20, 20, 20, 40 (mean 25) also comes out as sand rather than water.
    /// </summary>
    public static Tile RepresentativeCellTile(int h00, int h10, int h01, int h11) {
        if (h00 <= 34 && h10 <= 34 && h01 <= 34 && h11 <= 34)
            return Tile.Water;
        var rh = (h00 + h10 + h01 + h11 + 2) / 4;
        if (rh <= 34) rh = 35;
        Classify(rh, out var tile, out _, out _);
        return tile;
    }

    /// <summary>
    /// Full build: heightfield rings plus every enabled proxy kind; includeNearTerrain lets the
    /// rings reach in to the viewer.
    /// </summary>
    public MeshData BuildMesh(ChunkGen gen, EditedTopsSnapshot snap, float centerX, float centerZ,
                              float nearSkip = 380f, bool includeNearTerrain = false) =>
        BuildMeshCore(gen, snap, centerX, centerZ, nearSkip, includeNearTerrain, includeGround: true);

    /// Alleen proxy boxes (bomen/landmark-proxy/scatter/edit), GEEN heightfield-ring.
    public MeshData BuildProxiesOnly(ChunkGen gen, EditedTopsSnapshot snap, float centerX,
                                     float centerZ, float nearSkip = 380f) =>
        BuildMeshCore(gen, snap, centerX, centerZ, nearSkip, includeNearTerrain: false,
                      includeGround: false);

    /// <summary>
    /// Order matters: rings are emitted first, then proxies, then compaction, so the UV metric and
    /// MaxY are taken from the final, compacted lists.
    /// </summary>
    private MeshData BuildMeshCore(ChunkGen gen, EditedTopsSnapshot snap, float centerX, float centerZ,
                                   float nearSkip, bool includeNearTerrain, bool includeGround)
    {
        // sw times the whole build, while phase is restarted between stages to give the breakdown.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var phase = System.Diagnostics.Stopwatch.StartNew();
        var verts = new List<Vertex>(40_000);
        var idx = new List<uint>(240_000);
        // Landmark, tree and scatter proxies come only when the viewer is on Earth. Edit proxies
        // need only a non-Parts edition.
        var onEarth = gen.GetSpaceBodyAt((int)centerX, (int)centerZ) == SpaceBody.Earth;
        // In the Parts edition no proxies of any kind are built.
        var notParts = gen.Edition != WorldEdition.Parts;

        float prevR = 0f; MaterialTransitionCellCount = 0;
        // With the default nearSkip 380, innerNear is 304: the 260 ring is skipped and the 520
        // ring starts at max(260, 304) = 304. With includeNearTerrain it is 0, so every ring is
        // built.
        var innerNear = includeNearTerrain ? 0f : nearSkip * 0.8f;
        // Passed to BuildRing as the fallback radius for mixed-body cells; 0 turns that fallback
        // off. With nearSkip 380 it is 1020.
        var maxR = includeNearTerrain ? nearSkip + 640f : 0f;
        if (includeGround) foreach (var (dist, step) in Rings) {
            // A skipped ring still advances prevR, so the next ring never starts inside a radius
            // that was skipped.
            if (dist < innerNear) { prevR = dist; continue; }
            BuildRing(gen, snap, centerX, centerZ, step, MathF.Max(prevR, innerNear), dist, verts, idx, maxR);
            prevR = dist;
        }
        var ringMs = phase.Elapsed.TotalMilliseconds;
        phase.Restart();
        // Each count is reset before its builder, so a disabled or gated builder leaves 0 instead
        // of the previous build's value.
        EditProxyCount = 0;
        if (notParts && !DisableEditProxies) BuildEditProxies(gen, snap, centerX, centerZ, nearSkip, verts, idx);
        LandmarkProxyCount = 0;
        if (notParts && onEarth && !DisableLandmarkProxies)
            BuildLandmarkProxies(gen, centerX, centerZ, nearSkip, verts, idx);
        var buildingMs = phase.Elapsed.TotalMilliseconds;
        phase.Restart();
        TreeProxyCount = 0;
        if (notParts && onEarth && !DisableTreeProxies)
            BuildTreeProxies(gen, centerX, centerZ, nearSkip, verts, idx);
        ScatterProxyCount = 0;
        if (notParts && onEarth && !DisableScatterProxies)
            BuildScatterProxies(gen, centerX, centerZ, nearSkip, verts, idx);
        var treeMs = phase.Elapsed.TotalMilliseconds;
        phase.Restart();
        // Recorded before compaction so the removed-vertex count can be derived from it.
        LastSourceVertexCount = verts.Count;
        CompactReferencedVertices(verts, idx);
        LastUnusedVerticesRemoved = LastSourceVertexCount - verts.Count;
        var pack = phase.Elapsed.TotalMilliseconds;
        // Counted on the compacted lists; mixed cells get private corners, so this is expected to
        // stay 0.
        MixedAtlasUvTriangleCount = CountMixedAtlasUvTriangles(verts, idx);
        var data = new MeshData();
        data.Opaque.AddRange(verts);
        data.OpaqueIdx.AddRange(idx);
        // Raises MaxY to the ceiling of each vertex height, starting from the value a new MeshData
        // holds.
        foreach (var v in verts) data.MaxY = System.Math.Max(data.MaxY, (int)MathF.Ceiling(v.Pos.Y));

        sw.Stop();
        LastBuildMs = sw.Elapsed.TotalMilliseconds;
        LastBuildBreakdown = $"ringen={ringMs:0.0} gebouwen={buildingMs:0.0} bomen={treeMs:0.0} inpakken={pack:0.0}";
        return data;
    }

    /// OpenGL requires index < vertex_count at draw time — even for vertices
    /// that never enter a triangle. The compaction removes only never-referenced
    /// vertices and rebases every index, leaving the triangle set (visuals) exact.
    private static void CompactReferencedVertices(List<Vertex> vertices, List<uint> indices)
    {
        // -1 marks a vertex no index refers to; 0 marks a referenced one until it gets its new
        // slot.
        var remap = new int[vertices.Count];
        Array.Fill(remap, -1);
        foreach (var i in indices) remap[i] = 0;
        int next = 0;
        // Referenced vertices keep their order and move down in place, which is safe because next
        // never passes v. Example: five vertices with indices touching 0, 2 and 4 give remap 0,
        // -1, 1, -1, 2 and the list v0, v2, v4.
        for (int v = 0; v < remap.Length; v++)
            if (remap[v] >= 0) { remap[v] = next; vertices[next++] = vertices[v]; }
        // Every index is rewritten through remap; an empty index list leaves every vertex
        // unreferenced, so all are removed.
        for (int i = 0; i < indices.Count; i++) indices[i] = (uint)remap[indices[i]];
        if (next < vertices.Count) vertices.RemoveRange(next, vertices.Count - next);
    }

    /// <summary>
    /// Passes a fallback radius of 0, so off Earth every cell that touches another body is dropped.
    /// </summary>
    protected void BuildRing(ChunkGen gen, EditedTopsSnapshot snap, float centerX, float centerZ, int step, float innerR, float outerR,
                             List<Vertex> verts, List<uint> idx) =>
        BuildRing(gen, snap, centerX, centerZ, step, innerR, outerR, verts, idx, 0f);

    private void BuildRing(ChunkGen gen, EditedTopsSnapshot snap, float centerX, float centerZ, int step, float innerR, float outerR,
                             List<Vertex> verts, List<uint> idx, float fallbackRadius)
    {
        BlockType topBlock = default;
        // The origin is snapped to a multiple of step, so grid vertices fall on the same world
        // columns while the viewer moves within one step.
        var originX = (int)MathF.Round(centerX / step) * step;
        var originZ = (int)MathF.Round(centerZ / step) * step;
        var activeBody = gen.GetSpaceBodyAt((int)centerX, (int)centerZ);
        // Example: outerR 520, step 12 gives 520 / 12 ≈ 43.3, so 44 steps and gridR 528; n is then
        // 44 * 2 + 1 = 89 vertices per side.
        var gridR = MathF.Ceiling(outerR / step) * step;  // extend to grid cell edge
        var n = (int)(gridR / step) * 2 + 1;
        // The inner radius is pulled in by one step, so this ring keeps a band of cells
        // overlapping the finer ring at the seam.
        var innerN = MathF.Max(0f, innerR - step);
        var mi2 = innerN * innerN;
        var mo2 = outerR * outerR;
        // Heights are sampled one row and one column beyond the n vertices, so each vertex can
        // read its +X and +Z neighbour for relief shading.
        var ng = n + 1;
        var grid = new int[ng * ng];
        for (var zi = 0; zi < ng; zi++)
        {
            var wz = originZ - (int)gridR + zi * step;
            for (var xi = 0; xi < ng; xi++)
            {
                var wx = originX - (int)gridR + xi * step;
                var h = gen.GroundAt(wx, wz);
                // Apply frozen world edits so the distant ring matches what the player sees up close.
                if (snap is not null) {
                    // A negative result is treated as no edit at this column; otherwise, with
                    // ground at 60, a snap height of 55 replaces it while 50 is ignored.
                    var snapH = snap.Top(wx, wz, out topBlock);
                    if (snapH >= 0 && snapH >= h - 8) h = snapH; // only promote terrain within 8 blocks of the snap.
                }
                grid[zi * ng + xi] = h;
            }
        }

        // Cell indices a..d are offsets from here, so the n * n grid vertices must be appended
        // contiguously in row-major order before any other vertex of this ring.
        var baseVertex = verts.Count;
        // One tile per vertex; the cell loop compares the four corner tiles to decide between
        // shared and private corners.
        var tiles = new Tile[n * n];

        for (var zi = 0; zi < n; zi++)
        {
            var wz = originZ - (int)gridR + zi * step;
            for (var xi = 0; xi < n; xi++)
            {
                var wx = originX - (int)gridR + xi * step;
                var wh = grid[zi * ng + xi];
                Classify(wh, out var tile, out var y, out var water);
                // Shared source calibration for far Parts terrain.
                var farParts = !water && gen.Edition == WorldEdition.Parts
                    && gen.PartsLayoutVersion >= 9
                    && (tile == Tile.GrassTop || tile == Tile.Gravel || tile == Tile.Stone);
                if (farParts)
                    tile = BlockRegistry.Get(BrickPartsTerrainSource.FarBlock(wx, wz, wh - 1)).Top;
                // On another body the surface block decides the tile, and water classification is
                // undone, so height 20 there stays at 20.5 instead of being flattened to 35.
                if (gen.GetSpaceBodyAt(wx, wz) != SpaceBody.Earth) {
                    tile = BlockRegistry.Get(gen.SurfaceBlockAt(wx, wz)).Top;
                    y = wh + 0.5f;
                    water = false;
                }
                tiles[zi * n + xi] = tile;
                var nextX = grid[zi * ng + xi + 1];
                var nextZ = grid[(zi + 1) * ng + xi];
                // Example: +X neighbour 2 higher and +Z neighbour 1 lower gives 0.12 - 0.03 =
                // 0.09, so shade 1.01, inside the 0.55–1.05 clamp.
                var relief = (nextX - wh) * 0.06f + (nextZ - wh) * 0.03f;
                var shade = water ? 0.85f : System.Math.Clamp(0.92f + relief, 0.55f, 1.05f);
                // The near mesh multiplies grass by forest density; mirror it on the
                // finer rings (step < 96), raised gradually beyond 200 blocks.
                if (gen.Edition != WorldEdition.Parts && tile == Tile.GrassTop && step < 96) {
                    var density = gen.ForestDensityAt(wx, wz);
                    // Density 0 gives a factor of 1.10, density 1 gives 0.48.
                    shade *= System.Math.Clamp(1.10f - 0.62f * density, 0.40f, 1.10f);
                    // Deterministic value in 0..1 taken from ten bits of a position hash, so a
                    // column always gets the same extra lift.
                    var jit = (float)(unchecked((uint)(wx * 73856093 ^ wz * 19349663) >> 9) & 1023) / 1023f;
                    var rix = wx - originX; var riz = wz - originZ;
                    // Zero within 200 blocks of the ring origin, rising to 1 at 420; at distance
                    // 310 it is 0.5. Lift is density times 2 to 7 blocks, times this factor.
                    var field = System.Math.Clamp((MathF.Sqrt(rix * rix + riz * riz) - 200f) / 220f, 0f, 1f);
                    y += density * (2f + 5f * jit) * field;
                }
                // Land vertices are lowered by 2 blocks; water keeps its line at 35.
                y = System.Math.Clamp(y - (water ? 0f : 2f), MinY, MaxY);

                // Uses the tile's UV centre, matching how proxies and water planes sample the
                // atlas.
                _atlas.GetUV(tile, out var u0, out var v0, out var u1, out var v1);
                var cu = (u0 + u1) * 0.5f;
                var cv = (v0 + v1) * 0.5f;
                verts.Add(new Vertex(new Vector3(wx, y, wz), new Vector2(cu, cv), shade));
            }
        }

        var cells = n - 1;
        // Cell codes: 0 means outside the band or already merged into water, 1 means a land quad,
        // 2 means a candidate for the water planes.
        var cellSkip = new byte[cells * cells];
        for (var zi = 0; zi < cells; zi++)
        {
            for (var xi = 0; xi < cells; xi++)
            {
                // The cell centre is measured from the ring origin, not from the exact viewer
                // position, and must lie between the widened inner radius and outerR.
                var dcx = originX - (int)gridR + xi * step + step * 0.5f - originX;
                var dcz = originZ - (int)gridR + zi * step + step * 0.5f - originZ;
                var d2 = dcx * dcx + dcz * dcz;
                if (d2 < mi2 || d2 > mo2) continue;
                var wxLocal = originX - (int)gridR + xi * step;
                var wzLocal = originZ - (int)gridR + zi * step;
                // Off Earth, a cell with any corner on another body is dropped unless its nearest
                // point lies within fallbackRadius of the viewer.
                if (activeBody != SpaceBody.Earth) {
                    bool mixedSource = gen.GetSpaceBodyAt(wxLocal, wzLocal) != activeBody
                        || gen.GetSpaceBodyAt(wxLocal + step, wzLocal) != activeBody
                        || gen.GetSpaceBodyAt(wxLocal, wzLocal + step) != activeBody
                        || gen.GetSpaceBodyAt(wxLocal + step, wzLocal + step) != activeBody;
                    if (mixedSource) {
                        // Distance from the viewer to the cell's span along each axis, 0 when the
                        // viewer lies inside that span.
                        float dx = MathF.Max(0f, MathF.Max(wxLocal - centerX, centerX - (wxLocal + step)));
                        float dz = MathF.Max(0f, MathF.Max(wzLocal - centerZ, centerZ - (wzLocal + step)));
                        if (fallbackRadius <= 0f || dx * dx + dz * dz > fallbackRadius * fallbackRadius)
                            continue;
                    }
                }
                // Only all-Earth cells with all four corner heights at 34 or lower go to the water
                // planes; shore cells with any land corner stay land quads.
                var cornersWater = gen.GetSpaceBodyAt(wxLocal, wzLocal) == SpaceBody.Earth
                    && gen.GetSpaceBodyAt(wxLocal + step, wzLocal) == SpaceBody.Earth
                    && gen.GetSpaceBodyAt(wxLocal, wzLocal + step) == SpaceBody.Earth
                    && gen.GetSpaceBodyAt(wxLocal + step, wzLocal + step) == SpaceBody.Earth
                    && grid[zi * ng + xi]       <= 34 && grid[zi * ng + xi + 1]       <= 34
                    && grid[(zi + 1) * ng + xi] <= 34 && grid[(zi + 1) * ng + xi + 1] <= 34;
                cellSkip[zi * cells + xi] = cornersWater ? (byte)2 : (byte)1;
            }
        }

        // Land cells first, then greedy waterline planes over water runs.
        const float WaterLine = 35f;
        for (var zi = 0; zi < cells; zi++)
        {
            for (var xi = 0; xi < cells; xi++)
            {
                if (cellSkip[zi * cells + xi] != 1) continue;
                // Grid rows are n vertices wide, so c and d lie one row below a and b.
                var a = (uint)(baseVertex + zi * n + xi);
                var b = (uint)(baseVertex + zi * n + xi + 1);
                var c = (uint)(baseVertex + (zi + 1) * n + xi);
                var d = (uint)(baseVertex + (zi + 1) * n + xi + 1);
                var t00 = tiles[zi * n + xi];
                var t10 = tiles[zi * n + xi + 1];
                var t01 = tiles[(zi + 1) * n + xi];
                var t11 = tiles[(zi + 1) * n + xi + 1];
                // Uniform cells reuse the shared grid vertices as two triangles a-c-b and b-c-d.
                if (t00 == t10 && t00 == t01 && t00 == t11)
                {
                    idx.Add(a);
                    idx.Add(c);
                    idx.Add(b);
                    idx.Add(b);
                    idx.Add(c);
                    idx.Add(d);
                    continue;
                }
                MaterialTransitionCellCount++;
                // Mixed cells get one material from the corner heights rather than from any single
                // corner's tile.
                var cellTile = RepresentativeCellTile(
                    grid[zi * ng + xi], grid[zi * ng + xi + 1],
                    grid[(zi + 1) * ng + xi], grid[(zi + 1) * ng + xi + 1]);
                var repX = originX - (int)gridR + xi * step + step / 2;
                var repZ = originZ - (int)gridR + zi * step + step / 2;
                // Other planets: sample the material at the cell centre.
                // Earth keeps the cell representative.
                if (gen.GetSpaceBodyAt(repX, repZ) != SpaceBody.Earth) {
                    cellTile = BlockRegistry.Get(gen.SurfaceBlockAt(repX, repZ)).Top;
                }
                _atlas.GetUV(cellTile, out var cu0, out var cv0, out var cu1, out var cv1);
                var cellUv = new Vector2((cu0 + cu1) * 0.5f, (cv0 + cv1) * 0.5f);
                // Four privately owned vertices per mixed cell: no cell's UV
                // rewrite reaches any other cell, so a neighbouring material
                // change leaves this cell's own material intact instead of
                // overwriting a shared vertex.
                uint Corner(uint source) {
                    var corner = verts[(int)source];
                    corner.UV = cellUv;
                    verts.Add(corner);
                    return (uint)(verts.Count - 1);
                }
                var qa = Corner(a); var qb = Corner(b);
                var qc = Corner(c); var qd = Corner(d);
                // Same winding as the uniform path, so both kinds of cell face the same way.
                idx.Add(qa); idx.Add(qc); idx.Add(qb);
                idx.Add(qb); idx.Add(qc); idx.Add(qd);
            }
        }

        _atlas.GetUV(Tile.Water, out var wu0, out var wv0, out var wu1, out var wv1);
        var waterUv = new Vector2((wu0 + wu1) * 0.5f, (wv0 + wv1) * 0.5f);
        // Every water plane lies flat at the water line, with the fixed shade 0.85 also used for
        // water vertices in the grid.
        var waterY = System.Math.Clamp(WaterLine, MinY, MaxY);
        for (var zi = 0; zi < cells; zi++)
        {
            for (var xi = 0; xi < cells; xi++)
            {
                if (cellSkip[zi * cells + xi] != 2) continue;
                // Greedy merge: the run first widens along X while cells stay water, then grows
                // downward one row at a time while the whole width is water. Example: row 0 =
                // 2,2,2 and row 1 = 2,2,1 give width 3 and height 1, and row 1's first two cells
                // later form their own plane.
                var sw2 = 1;
                while (xi + sw2 < cells && cellSkip[zi * cells + xi + sw2] == 2) sw2++;
                var sh = 1;
                while (zi + sh < cells)
                {
                    var rowOk = true;
                    for (var k = 0; k < sw2; k++)
                        if (cellSkip[(zi + sh) * cells + xi + k] != 2) { rowOk = false; break; }
                    if (!rowOk) break;
                    sh++;
                }
                // Merged cells are cleared to 0 so the outer loops do not start a second plane
                // inside this one.
                for (var yy = 0; yy < sh; yy++)
                    for (var xx = 0; xx < sw2; xx++)
                        cellSkip[(zi + yy) * cells + xi + xx] = 0;
                // Both the X and Z extent account for the merged cell span.
                var x0 = originX - (int)gridR + xi * step;
                var z0 = originZ - (int)gridR + zi * step;
                var x1 = x0 + sw2 * step;
                var z1 = z0 + sh * step;
                // Four corners and two triangles in the same winding order as the land quads.
                var b = verts.Count;
                verts.Add(new Vertex(new Vector3(x0, waterY, z0), waterUv, 0.85f));
                verts.Add(new Vertex(new Vector3(x1, waterY, z0), waterUv, 0.85f));
                verts.Add(new Vertex(new Vector3(x0, waterY, z1), waterUv, 0.85f));
                verts.Add(new Vertex(new Vector3(x1, waterY, z1), waterUv, 0.85f));
                idx.Add((uint)b);     idx.Add((uint)(b + 2)); idx.Add((uint)(b + 1));
                idx.Add((uint)(b + 1)); idx.Add((uint)(b + 2)); idx.Add((uint)(b + 3));
            }
        }
    }

    // ----- horizon landmark proxies ---------------

    void BuildLandmarkProxies(ChunkGen gen, float centerX, float centerZ, float nearSkip,
                              List<Vertex> verts, List<uint> idx) {
        // Collects landmarks within ProxyRadius of the rounded viewer position.
        gen.CollectLandmarks((int)MathF.Round(centerX), (int)MathF.Round(centerZ), (int)ProxyRadius, _landmarks);
        var inner2 = nearSkip * nearSkip;
        var count = 0;
        foreach (var h in _landmarks) {
            var dx = h.X - centerX;
            var dz = h.Z - centerZ;
            // Landmarks inside nearSkip get no proxy.
            if (dx * dx + dz * dz < inner2) continue;
            var info = StructureRegistry.MeasuredInfo(h.Index);
            // Half-width is radius * 1.15 rounded and clamped to 3..30; height is scaled by 1.3
            // and clamped to 10..70.
            var s = System.Math.Clamp((int)MathF.Round(info.Radius * 1.15f), 3, 30);
            var height = System.Math.Clamp(info.Height * 1.3f, 10f, 70f);
            // The box takes the top texture of the structure's icon block.
            var tile = BlockRegistry.Get(StructureRegistry.All[h.Index].Icon).Top;
            // Two blocks down, matching the 2-block drop of land ring vertices.
            var baseY = h.BaseY - 2f;
            EmitBox(verts, idx, h.X - s, baseY, h.Z - s, h.X + s, baseY + height, h.Z + s, tile);
            count++;
        }
        LandmarkProxyCount = count;
    }

    void BuildScatterProxies(ChunkGen gen, float centerX, float centerZ, float nearSkip,
                             List<Vertex> verts, List<uint> idx) {
        gen.CollectScatterProps((int)MathF.Round(centerX), (int)MathF.Round(centerZ), (int)ScatterRadius, _scatter);
        var inner2 = nearSkip * nearSkip;
        // Beyond 700 blocks only the sparser second tier described below passes.
        var fine2 = 700f * 700f;
        var count = 0;
        foreach (var h in _scatter) {
            var dx = h.X - centerX;
            var dz = h.Z - centerZ;
            var d2 = dx * dx + dz * dz;
            if (d2 < inner2) continue;
            var info = StructureRegistry.MeasuredInfo(h.Index);
            if (info.Height < ScatterMinHeight) continue;
            // Two tiers: everything within 700 blocks, beyond that only props of
            // height 6 or more, one in four by position hash.
            if (d2 > fine2 && (info.Height < 6 || ((h.X * 73856093 ^ h.Z * 19349663) & 3) != 0)) continue;
            // Smaller scale and tighter clamps than landmarks: half-width 2..16, height up to 40.
            var s = System.Math.Clamp((int)MathF.Round(info.Radius * 1.05f), 2, 16);
            var height = System.Math.Clamp(info.Height * 1.15f, ScatterMinHeight, 40f);
            var tile = BlockRegistry.Get(StructureRegistry.All[h.Index].Icon).Top;
            var baseY = h.BaseY - 2f;
            EmitBox(verts, idx, h.X - s, baseY, h.Z - s, h.X + s, baseY + height, h.Z + s, tile);
            count++;
        }
        ScatterProxyCount = count;
    }

    /// Adds edited columns back as boxes, merged into runs of equal top height
    /// and material; own edits are walked before stamped entries.
    private void BuildEditProxies(ChunkGen gen, EditedTopsSnapshot snap, float centerX, float centerZ,
                                  float nearSkip, List<Vertex> verts, List<uint> idx)
    {
        // With no snapshot or an empty one, no edit proxies are built and EditProxyCount keeps the
        // 0 set by the caller.
        if (snap is null || snap.Count == 0) return;
        // own edits first -> within the shared cap they are never crowded out by
        // stamps; stamps get dropped first.
        var emitted = EmitEditColumns(gen, snap.OwnEntries(), centerX, centerZ, nearSkip, verts, idx, 0);
        // The stamped pass starts from the own-edit total, so EditProxyCount is the sum of both
        // passes.
        EditProxyCount = EmitEditColumns(gen, snap.StampedEntries(), centerX, centerZ, nearSkip, verts, idx, emitted);
    }

    /// <summary>
    /// Filters columns by body and distance, sorts them, joins adjacent X columns into row runs,
    /// then stacks runs with the same X span in consecutive Z rows into boxes. Returns the running
    /// count, starting from count0.
    /// </summary>
    private int EmitEditColumns(ChunkGen gen, IEnumerable<(int x, int z, int h, BlockType b)> entries,
                                float centerX, float centerZ, float nearSkip, List<Vertex> verts, List<uint> idx, int count0)
    {
        var activeBody = gen.GetSpaceBodyAt((int)centerX, (int)centerZ);
        var inner2 = nearSkip * nearSkip;
        var outer2 = EditProxyRadius * EditProxyRadius;
        var cols = new List<(int h, BlockType b, int z, int x)>();
        foreach (var (x, z, h, b) in entries) {
            // Off Earth only columns on the viewer's body pass; on Earth every body passes.
            if (activeBody != SpaceBody.Earth && gen.GetSpaceBodyAt(x, z) != activeBody) continue;
            var dx = x - centerX; var dz = z - centerZ;
            var d2 = dx * dx + dz * dz;
            if (d2 < inner2 || d2 > outer2) continue;
            cols.Add((h, b, z, x));
        }
        // Sorts tallest first, then by block, then by Z, then by X, so equal height and material
        // form one contiguous group scanned row by row from low X; the merging below depends on
        // this order.
        cols.Sort((p, q) => { var c = q.h.CompareTo(p.h); if (c == 0) c = p.b.CompareTo(q.b);
                              if (c == 0) c = p.z.CompareTo(q.z); return c == 0 ? p.x.CompareTo(q.x) : c; });
        // Open boxes keyed by X span, each holding its Z range and the lowest ground under it.
        var pending = new Dictionary<(int x0, int x1), (int z0, int z1, int bot)>();
        int i = 0, count = count0;
        while (i < cols.Count && count < EditProxyCap) {
            var (seedH, mat, z, x0) = cols[i];
            var x1 = x0;
            // The box bottom follows the lowest generated ground under the run.
            var bot = gen.GroundAt(x0, z);
            i++;
            // A run grows only over directly adjacent X columns with the same height, block and Z.
            while (i < cols.Count && cols[i].h == seedH && cols[i].b == mat && cols[i].z == z && cols[i].x == x1 + 1) {
                bot = System.Math.Min(bot, gen.GroundAt(x1 + 1, z));
                x1++;
                i++;
            }
            // Example: spans 5..8 at z 10 and 11 merge into one box over z 10..11; the same span
            // at z 13 then emits that box and opens a new one at 13.
            if (pending.TryGetValue((x0, x1), out var run)) {
                if (run.z1 == z - 1) {
                    run.z1 = z;
                    run.bot = System.Math.Min(run.bot, bot);
                    pending[(x0, x1)] = run;
                } else {
                    EmitOne(seedH, mat, (x0, x1), run, verts, idx, ref count);
                    pending[(x0, x1)] = (z, z, bot);
                }
            } else {
                pending[(x0, x1)] = (z, z, bot);
            }
            // When the height or material changes, or the list ends, every open box is emitted,
            // since later columns can never extend them.
            if (i >= cols.Count || cols[i].h != seedH || cols[i].b != mat) {
                foreach (var p in pending) EmitOne(seedH, mat, p.Key, p.Value, verts, idx, ref count);
                pending.Clear();
            }
        }
        return count;
    }

    private void EmitOne(int top, BlockType block, (int x0, int x1) run, (int z0, int z1, int bot) box,
                         List<Vertex> verts, List<uint> idx, ref int count) {
        // Refuses once the shared cap is reached, so flushing open boxes cannot exceed it.
        if (count >= EditProxyCap) return;
        // Keep the bottom below the top face so the box stays valid (at least 1 block tall).
        var y0 = MathF.Min(box.bot, top) - 2f;
        var y1 = top + 0.5f;
        if (y1 - y0 < 1f) y0 = y1 - 1f;
        // The box is padded 0.6 beyond the column coordinates on X and Z.
        EmitBox(verts, idx, run.x0 - 0.6f, y0, box.z0 - 0.6f, run.x1 + 0.6f, y1, box.z1 + 0.6f,
                BlockRegistry.Get(block).Top);
        count++;
    }

    /// Tree proxies in tiers outward from the skip radius, each tier with its own
    /// sampling step and box scale.
    private void BuildTreeProxies(ChunkGen gen, float centerX, float centerZ, float nearSkip,
                                  List<Vertex> verts, List<uint> idx)
    {
        // All tree proxies use the oak log top tile.
        var logTile = BlockRegistry.Get(BlockType.OakLog).Top;
        var ccx = (int)MathF.Round(centerX);
        var ccz = (int)MathF.Round(centerZ);
        var n = 0;
        var tier = 0;
        var inner = MathF.Max(0f, nearSkip);
        // Each tier's band starts where the previous one ended.
        foreach (var (radius, step, boxScale) in TreeTiers) {
            var min = (int)inner;
            var max = (int)(inner + radius);
            inner = max;
            gen.CollectTrees(ccx, ccz, min, max, step, TreeProxyCap, _trees);
            // Half-width 2.2 scaled per tier: 2.2, 1.87 and 1.54.
            var h = 2.2f * boxScale;
            foreach (var tr in _trees) {
                // Example: base 64, height 6, scale 1 gives y0 62.5 and y1 62 + 6 + 2.5 = 70.5.
                var y0 = tr.BaseY - 2f + 0.5f;
                var y1 = tr.BaseY - 2f + tr.Height * boxScale + 2.5f * boxScale;
                // The nearest tier gets a box; farther tiers a crossed pair of quads.
                if (tier == 0) EmitBox(verts, idx, tr.X - h, y0, tr.Z - h, tr.X + h, y1, tr.Z + h, logTile);
                else EmitCross(verts, idx, tr.X, y0, tr.Z, h, y1, logTile);
                n++;
            }
            tier++;
        }
        TreeProxyCount = n;
    }

    /// Two axis-aligned quads crossing at the column so the distant tree reads
    /// from every horizontal heading.
    private void EmitCross(List<Vertex> verts, List<uint> idx, float x, float y0, float z, float half, float yTop, Tile tile)
    {
        // One quad in the X-Y plane through z and one in the Z-Y plane through x, each also
        // emitted with reversed winding.
        _atlas.GetUV(tile, out var u0, out var v0, out var u1, out var v1);
        var uv = new Vector2((u0 + u1) * 0.5f, (v0 + v1) * 0.5f);
        var b = verts.Count;
        // Indices are offsets from b, so adding them before the vertices are appended still points
        // at the right slots.
        Quad(0, 1, 2, 3); Quad(4, 5, 6, 7);
        Quad(3, 2, 1, 0); Quad(7, 6, 5, 4);

        void Quad(int a, int bb, int cc, int dd) {
            idx.Add((uint)(b + a)); idx.Add((uint)(b + bb)); idx.Add((uint)(b + cc));
            // Each call adds one winding; the reversed calls above add the back faces.
            idx.Add((uint)(b + cc)); idx.Add((uint)(b + dd)); idx.Add((uint)(b + a));
        }
        verts.Add(new Vertex(new Vector3(x - half, y0, z), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x + half, y0, z), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x + half, yTop, z), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x - half, yTop, z), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x, y0, z - half), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x, y0, z + half), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x, yTop, z + half), uv, 0.88f));
        verts.Add(new Vertex(new Vector3(x, yTop, z - half), uv, 0.88f));
    }

    /// <summary>
    /// Eight corners: the bottom ones are shaded 0.72 and the top ones 1.00, giving the sides a
    /// vertical gradient.
    /// </summary>
    private void EmitBox(List<Vertex> verts, List<uint> idx, float x0, float y0, float z0, float x1, float y1, float z1, Tile tile)
    {
        _atlas.GetUV(tile, out var u0, out var v0, out var u1, out var v1);
        var uv = new Vector2((u0 + u1) * 0.5f, (v0 + v1) * 0.5f);
        var b = verts.Count;
        void Quad(int a, int bq, int c, int dq)
        {
            idx.Add((uint)(b + a)); idx.Add((uint)(b + bq)); idx.Add((uint)(b + c));
            idx.Add((uint)(b + c)); idx.Add((uint)(b + dq)); idx.Add((uint)(b + a));
        }
        verts.Add(new Vertex(new Vector3(x0, y0, z0), uv, 0.72f));
        verts.Add(new Vertex(new Vector3(x1, y0, z0), uv, 0.72f));
        verts.Add(new Vertex(new Vector3(x1, y0, z1), uv, 0.72f));
        verts.Add(new Vertex(new Vector3(x0, y0, z1), uv, 0.72f));
        verts.Add(new Vertex(new Vector3(x0, y1, z0), uv, 1.00f));
        verts.Add(new Vertex(new Vector3(x1, y1, z0), uv, 1.00f));
        verts.Add(new Vertex(new Vector3(x1, y1, z1), uv, 1.00f));
        verts.Add(new Vertex(new Vector3(x0, y1, z1), uv, 1.00f));
        // Five quads: the top face and four sides; no bottom face is emitted.
        Quad(4, 7, 6, 5); Quad(1, 0, 4, 5); Quad(3, 2, 6, 7); Quad(2, 1, 5, 6); Quad(0, 3, 7, 4);
    }
}
