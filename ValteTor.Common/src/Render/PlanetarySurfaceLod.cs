/*
 * Builds a planet's far surface mesh from the leaves of a cube-sphere quadtree, either in one
 * locked call or as a sequence of steps that can be resumed. A per-universe, per-body sample cache
 * keeps corner radii, centre radii, detail, support errors, materials and own-grid heights between
 * builds, and its object serves as the lock for each step. Ground tiles, shoreline tests and water
 * probes use separate per-universe caches that are cleared when their source or revision changes.
 * Refinement takes the most important patch from a priority queue and splits it into four until
 * the leaf budget or the importance floor stops it. Water is then probed and flooded across
 * leaves, and each leaf is emitted as textured quads with skirts or joins towards coarser
 * neighbours. Pack turns the finished quad list into a flat float array.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>
/// The visible sphere is made only from leaves of a cube-sphere quadtree.
/// Leaves are split by priority from distance, corner relief, coastlines and
/// imported detail, so a sharp crater or ravine cannot hide inside a globally
/// coarse mesh.  Each surface vertex sits along its own direction at the
/// sampled radius, and skirts hang below leaf edges, so level changes tear
/// nothing.
/// </summary>
public static partial class PlanetarySurfaceLod
{
    /// <summary>
    /// Default leaf budget. Each split turns one queued patch into four, so refinement stops once
    /// one more split would push the queue past the budget.
    /// </summary>
    public const int MaximumLeafPatches = 8192;
    public const int MaximumOwnCityLeafPatches = 12288;
    public const int MaximumOwnCityPackedQuads = 40960;
    /// <summary>
    /// Any budget at or above this count makes the build ultra: shoreline refinement then starts at
    /// smaller patches and gives them more importance, and water leaves on a visible coast are
    /// ranked first.
    /// </summary>
    public const int MaximumUltraOwnCityLeafPatches = 24576;
    public const int MaximumUltraOwnCityPackedQuads = 81920;
    /// <summary>
    /// Deepest quadtree level. Corner keys scale x and y to this depth, and WaterLookupBits leaves
    /// room for this depth plus the four bits of up to 16 water cells.
    /// </summary>
    public const int MaximumDepth = 20;
    /// <summary>
    /// Cap on the combined entry count of a body's sample cache before Fresh drops it;
    /// MaximumFineSurfaceSamples applies when fineness is above 1.
    /// </summary>
    private const int MaximumSurfaceSamples = 65536;
    private const int MaximumFineSurfaceSamples = 262144;
    /// <summary>
    /// Distance that ground overlay quads are lifted along the leaf's up direction so they draw
    /// above the base quad.
    /// </summary>
    private const float GroundOverlayLift = 0.3f;
    /// <summary>
    /// Per-build cap on ground overlay quads, shared by all leaves through a ref counter; overlay
    /// cells past it are not drawn.
    /// </summary>
    private const int MaximumGroundQuads = 6144;
    private const int MaximumFineGroundQuads = 6144;
    // Leaves wider than this sample their ground material in two-by-two
    // blocks instead of per cell.
    private const double GroundFullSampleWidth = 24.0;
    private const int MaximumShorelineSamples = 65_536;
    /// <summary>
    /// Leaves wider than this are skipped by the first water pass, though flooding can still reach
    /// leaves up to 2048 wide.
    /// </summary>
    private const int MaximumWaterDetailWidth = 512;
    /// <summary>
    /// Sample spacing of the cheap first water probe in WaterProbe.
    /// </summary>
    private const double WaterProbeSpacing = 32.0;
    /// <summary>
    /// Upper bound on water and ground cells per leaf side, so a leaf's water grid has at most 17
    /// by 17 sample points.
    /// </summary>
    private const int MaximumWaterCells = 16;
    /// <summary>
    /// Per-build budget of estimated water quads; the ground and water leaf caches are also cleared
    /// once they grow past this count.
    /// </summary>
    private const int MaximumWaterQuads = 16_384;
    /// <summary>
    /// Bits of the fixed-point per-face coordinate used to find neighbouring leaves of any depth
    /// while flooding water.
    /// </summary>
    private const int WaterLookupBits = 26;
    /// <summary>
    /// Light direction for the per-leaf shading term in Emit.
    /// </summary>
    private static readonly Vector3 Sun = Vector3.Normalize(new Vector3(-0.4f, 0.75f, -0.3f));
    /// <summary>
    /// Keyed weakly by universe, so cached samples live only as long as that universe object is
    /// reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<PlanetaryUniverse, Dictionary<SpaceBody, SurfaceSamples>> Samples = new();
    private static readonly ConditionalWeakTable<PlanetaryUniverse, GroundCache> GroundCaches = new();
    private static readonly ConditionalWeakTable<PlanetaryUniverse, ShorelineSamples> Shorelines = new();
    /// <summary>
    /// Tile drawn for water surfaces, and compared against ground tiles to recognise water ground.
    /// </summary>
    private static readonly Tile Water = BrickPalette.TileForColour(23);
    private static readonly ConditionalWeakTable<PlanetaryUniverse, WaterCache> WaterCaches = new();

    /// <summary>
    /// Runs every step of BuildSteps while holding the body's sample lock and keeps the last
    /// non-null step, which is the finished mesh; earlier steps yield null. A stepwise build of the
    /// same body blocks on this lock between its own steps.
    /// </summary>
    public static MeshData Build(PlanetaryUniverse universe, SpaceBody id, PlanetVector viewerLocal, TextureAtlas atlas,
        int maxLeafPatches = MaximumLeafPatches, double fineness = 1.0, PlanetarySurfaceView? view = null)
    {
        ArgumentNullException.ThrowIfNull(universe);
        ArgumentNullException.ThrowIfNull(atlas);
        // The sample lock is held while every step runs to completion.
        SurfaceSamples known = KnownSamples(universe, id);
        MeshData? result = null;
        lock (known)
        {
            // Enumeration is lazy, so even the cache refresh in BuildSteps runs here, inside the
            // lock.
            foreach (MeshData? step in BuildSteps(universe, id, viewerLocal, atlas, maxLeafPatches,
                fineness, view, known))
                if (step != null) result = step;
        }
        // BuildKnowing always ends by yielding the mesh, so result is set once enumeration
        // completes.
        return result!;
    }

    /// <summary>Starts the same build, but runs it in bounded steps.  Each
    /// Step takes the sample lock for one step only, so a caller must not hold
    /// that lock while stepping; Mesh holds the mesh once it is produced.</summary>
    public static FarSurfaceBuild BeginBuild(PlanetaryUniverse universe, SpaceBody id, PlanetVector viewerLocal,
        TextureAtlas atlas, int maxLeafPatches = MaximumLeafPatches, double fineness = 1.0,
        PlanetarySurfaceView? view = null)
    {
        ArgumentNullException.ThrowIfNull(universe);
        ArgumentNullException.ThrowIfNull(atlas);
        SurfaceSamples known = KnownSamples(universe, id);
        // No work runs here; the enumerator starts on the first Step, so even the cache refresh
        // happens under that step's lock.
        return new FarSurfaceBuild(known,
            BuildSteps(universe, id, viewerLocal, atlas, maxLeafPatches, fineness, view, known).GetEnumerator());
    }

    /// <summary>
    /// Returns the shared sample cache for this universe and body, creating it on first use. The
    /// dictionary lock covers only lookup and insertion; the returned object is the lock for the
    /// build itself.
    /// </summary>
    private static SurfaceSamples KnownSamples(PlanetaryUniverse universe, SpaceBody id)
    {
        var byUniverse = Samples.GetValue(universe, _ => new Dictionary<SpaceBody, SurfaceSamples>());
        SurfaceSamples known;
        lock (byUniverse)
            if (!byUniverse.TryGetValue(id, out known!))
                byUniverse[id] = known = new SurfaceSamples();
        return known;
    }

    /// <summary>
    /// The build as steps: the body's sample cache is first dropped if the surface changed or it
    /// grew past its cap (larger for fine builds), then the quadtree is refined and emitted. Ultra
    /// own-city budgets refine coasts further. Runs lazily, so each step happens under the caller's
    /// sample lock.
    /// </summary>
    private static IEnumerable<MeshData?> BuildSteps(PlanetaryUniverse universe, SpaceBody id,
        PlanetVector viewerLocal, TextureAtlas atlas, int maxLeafPatches, double fineness,
        PlanetarySurfaceView? view, SurfaceSamples known)
    {
        // Runs on the first step, so caches are checked once per build. Example: a cache of 70000
        // entries at the current revision survives at fineness 2 (cap 262144) but is dropped at
        // fineness 1 (cap 65536).
        known.Fresh(universe.SurfaceRevision, fineness > 1 ? MaximumFineSurfaceSamples : MaximumSurfaceSamples);
        bool ultra = maxLeafPatches >= MaximumUltraOwnCityLeafPatches;
        foreach (MeshData? step in BuildKnowing(universe, id, viewerLocal, atlas, maxLeafPatches, fineness, known, view, ultra))
            yield return step;
    }

    /// <summary>Refines the quadtree by priority, probes water, then emits
    /// every leaf, yielding null between bounded batches and the finished
    /// mesh last.</summary>
    private static IEnumerable<MeshData?> BuildKnowing(PlanetaryUniverse universe, SpaceBody id,
        PlanetVector viewerLocal, TextureAtlas atlas, int maxLeafPatches, double fineness,
        SurfaceSamples known, PlanetarySurfaceView? view, bool ultra)
    {
        var body = PlanetaryUniverse.Body(id);
        var mesh = new MeshData();
        var corners = known.Corners;
        // Shoreline refinement needs a view, Earth, an imported grid offset and either ultra mode
        // or a view that asks for it; Shoreline itself still returns null when no water level
        // source is set.
        ShorelineSamples? shoreline = view != null && (ultra || view.RefineShores) && id == SpaceBody.Earth &&
            universe.ImportedSurfaceGridOffset != null ? Shoreline(universe) : null;
        // Min-priority queue keyed by negated importance, so the most important patch is dequeued
        // first; after refinement its remaining contents are exactly the leaves.
        var queue = new PriorityQueue<(int Face, int X, int Y, int Depth), double>();
        Dictionary<(int, int, int, int), WaterLeaf>? water = null;
        // leaves, vertex and water are assigned only after refinement; the local functions that
        // read them are reached only through Emit, which runs later.
        HashSet<(int Face, int X, int Y, int Depth)> leaves = null!;
        Func<int, int, int, int, Vector3> vertex = null!;
        // Remaining ground overlay quads; set before emission and decremented by GroundOverlay
        // across all leaves.
        int groundBudget = 0;

        (PlanetVector Direction, double Radius) Corner(int face, int x, int y, int depth)
        {
            int shift = MaximumDepth - depth;
            // Packs face and corner position into one key with x and y scaled to MaximumDepth, so
            // a corner shared by patches of different depths is sampled once. Example: x 1 at
            // depth 3 shifts by 17 and x 2 at depth 4 by 16, both giving 131072.
            long key = (long)face << 42 | (long)x << shift << 21 | (long)y << shift;
            if (!corners.TryGetValue(key, out var corner))
            {
                PlanetVector direction = Direction(face, x, y, 1 << depth);
                // Corners use VisibleSurfaceRadius, while patch centres in Consider use
                // SurfaceRadius.
                corners[key] = corner = (direction, universe.VisibleSurfaceRadius(id, direction));
            }
            return corner;
        }

        // Computes one patch's importance from several independent tests and queues it. Each test
        // can only raise the value, and every test requires depth below MaximumDepth, so a patch
        // at that depth gets priority 0 and is never split.
        void Consider(int face, int x, int y, int depth)
        {
            int n = 1 << depth;
            var key = (face, x, y, depth);
            // Direction through the patch centre, found at twice the resolution so odd indices
            // land midway between corners.
            PlanetVector centre = Direction(face, x * 2 + 1, y * 2 + 1, n * 2);
            if (!known.Middles.TryGetValue(key, out double radius))
                known.Middles[key] = radius = universe.SurfaceRadius(id, centre);
            double distance = PlanetVector.Distance(viewerLocal, centre * radius);
            // Distance term: patch width over the scaled viewer distance, with a floor of 8 on the
            // divisor. Example: width 64 at distance 1000 and fineness 1 gives 64 / 120, about
            // 0.53; at distance 20 the floor applies and gives 8.
            double importance = depth >= MaximumDepth ? 0 :
                body.Radius * 2.0 / n / Math.Max(8.0, distance * 0.12 / fineness);
            double width = body.Radius * 2.0 / n;
            bool seen = view != null && view.Sees(centre * radius, width);
            // Coastline test, only on face 0 and in view: a patch 8 to 256 wide (from 4 in ultra)
            // whose 3 by 3 water samples disagree gets at least half its width, capped at 8 (16 in
            // ultra).
            if (shoreline != null && seen && face == 0 && depth < MaximumDepth &&
                width >= (ultra ? 4 : 8) && width <= 256 && MixedShoreline(universe, id, face, x, y, depth, shoreline))
                importance = Math.Max(importance, Math.Min(ultra ? 16 : 8, width / 2));
            // Relief test for patches of moderate width that are in view, or, without a view,
            // within a distance that grows with width. The minimum width is 4 with a view, else 16
            // for fine builds and 32 otherwise.
            if (depth < MaximumDepth && width >= (view != null ? 4 : fineness > 1 ? 16 : 32) && width <= 1024 &&
                (view != null ? seen : distance < (universe.ImportedSurfaceTile != null ? 5000 : 1500) + width * 0.75))
            {
                double r0 = Corner(face, x, y, depth).Radius, r1 = Corner(face, x, y + 1, depth).Radius;
                double r2 = Corner(face, x + 1, y + 1, depth).Radius, r3 = Corner(face, x + 1, y, depth).Radius;
                int cx = x * 2, cy = y * 2, child = depth + 1;
                // Relief is the largest gap between the linear midpoint of two parent corner radii
                // and the sampled radius at the child corner there: first the centre against
                // diagonal r0 and r2, then the four edge midpoints. Example: corners 100 and 104
                // with a midpoint radius of 97 give relief 5, which without a view yields
                // importance 1 at fineness 1.
                double relief = Math.Abs((r0 + r2) * 0.5 - Corner(face, cx + 1, cy + 1, child).Radius);
                relief = Math.Max(relief, Math.Abs((r0 + r1) * 0.5 - Corner(face, cx, cy + 1, child).Radius));
                relief = Math.Max(relief, Math.Abs((r1 + r2) * 0.5 - Corner(face, cx + 1, cy + 2, child).Radius));
                relief = Math.Max(relief, Math.Abs((r2 + r3) * 0.5 - Corner(face, cx + 2, cy + 1, child).Radius));
                relief = Math.Max(relief, Math.Abs((r3 + r0) * 0.5 - Corner(face, cx + 1, cy, child).Radius));
                importance = Math.Max(importance, view != null ?
                    view.ReliefImportance(relief, centre * radius, width) : relief * 0.2 * fineness);
            }
            // With a view that asks for it, a seen patch on the own grid splits when either
            // triangle's centroid lies more than 1.25 above the grid column, with importance 64
            // times that gap.
            if ((view?.ProtectOverestimatedSurface ?? false) && seen && HasOwnSurfaceGrid(universe, id, face, centre) &&
                depth < MaximumDepth && width >= 4 && width <= 1024)
            {
                Vector3 a = CornerPoint(face, x, y, depth), b = CornerPoint(face, x, y + 1, depth);
                Vector3 c = CornerPoint(face, x + 1, y + 1, depth), d = CornerPoint(face, x + 1, y, depth);
                double over = Math.Max(OverSurface((a + b + c) / 3f), OverSurface((a + c + d) / 3f));
                if (over > 1.25) importance = Math.Max(importance, over * 64);
            }
            // Imported support error, cached per patch including null, raises importance to 64
            // times any finite positive error within 1500 plus three quarters of the width.
            if (depth < MaximumDepth && width <= 1024 && distance < 1500 + width * 0.75 &&
                universe.ImportedSurfaceSupportError != null)
            {
                if (!known.SupportErrors.TryGetValue(key, out double? error))
                    known.SupportErrors[key] = error = universe.ImportedSurfaceSupportError(id, centre.ToVector3(), width);
                if (error is double support && double.IsFinite(support) && support > 0)
                    importance = Math.Max(importance, support * 64);
            }
            // Imported detail: where a spacing between 2 and 256 applies within its range,
            // importance becomes width over spacing, so a near patch keeps splitting until it is
            // about as wide as the spacing.
            if (depth < MaximumDepth && width <= 1024 && distance < 1500 + width * 0.75)
            {
                var detail = DetailOf(face, x, y, depth, centre, width);
                if (detail.Detail is double spacing && double.IsFinite(spacing) && spacing >= 2 && spacing <= 256 &&
                    distance < detail.Range + width * 0.75)
                {
                    importance = Math.Max(importance, width / spacing);
                    double r0 = Corner(face, x, y, depth).Radius, r1 = Corner(face, x, y + 1, depth).Radius;
                    double r2 = Corner(face, x + 1, y + 1, depth).Radius, r3 = Corner(face, x + 1, y, depth).Radius;
                    int cx = x * 2, cy = y * 2, child = depth + 1;
                    // Unlike relief, sag is signed: only midpoints lying below the average of
                    // their corners raise importance.
                    double sag = (r0 + r2) * 0.5 - Corner(face, cx + 1, cy + 1, child).Radius;
                    sag = Math.Max(sag, (r0 + r1) * 0.5 - Corner(face, cx, cy + 1, child).Radius);
                    sag = Math.Max(sag, (r1 + r2) * 0.5 - Corner(face, cx + 1, cy + 2, child).Radius);
                    sag = Math.Max(sag, (r2 + r3) * 0.5 - Corner(face, cx + 2, cy + 1, child).Radius);
                    sag = Math.Max(sag, (r3 + r0) * 0.5 - Corner(face, cx + 1, cy, child).Radius);
                    importance = Math.Max(importance, sag);
                }
            }
            // Negated so the min-priority queue returns the largest importance first.
            queue.Enqueue(key, -importance);
        }

        // Height of a point above its own-grid column: Y loses the radius and regains the column
        // drop that OwnPoint subtracts, then is compared with the sampled height plus 1. Returns 0
        // where the grid has no height.
        double OverSurface(Vector3 point)
        {
            int gx = (int)Math.Floor(point.X), gz = (int)Math.Floor(point.Z);
            if (OwnHeight(gx, gz) is not double height) return 0;
            return point.Y - body.Radius + PlanetaryLegacyTerrain.ColumnDrop(id, gx, gz) - height - 1;
        }

        (double? Detail, double Range) DetailOf(int face, int x, int y, int depth, PlanetVector direction, double width)
        {
            if (known.Details.TryGetValue((face, x, y, depth), out var cached)) return cached;
            // The range is only requested when a detail width exists.
            double? detail = universe.ImportedSurfaceDetailWidth?.Invoke(id, direction.ToVector3(), width);
            double? range = detail == null ? null :
                universe.ImportedSurfaceDetailRange?.Invoke(id, direction.ToVector3(), width);
            // A missing range, or one that is not finite or is negative, falls back to 1500; the
            // pair is cached per patch.
            return known.Details[(face, x, y, depth)] =
                (detail, range is double r && double.IsFinite(r) && r >= 0 ? r : 1500);
        }

        // World position of a leaf corner. Near the centre of face 0 on Earth with an imported
        // grid it snaps to the own grid cell and its column height; otherwise it lies 1.75 below
        // the sampled radius along its direction.
        Vector3 CornerPoint(int face, int x, int y, int depth)
        {
            var corner = Corner(face, x, y, depth);
            if (id == SpaceBody.Earth && face == 0 && universe.ImportedSurfaceGridOffset is Vector2 offset &&
                corner.Direction.Y > 0.999)
            {
                var cell = GridPoint(corner.Direction, offset);
                if (OwnHeight(cell.X, cell.Z) is double height) return OwnPoint(cell.X, cell.Z, height);
            }
            return (corner.Direction * (corner.Radius - 1.75)).ToVector3();
        }

        (double X, double Z) GridPoint(PlanetVector direction, Vector2 offset) =>
            OwnSurfaceGridPoint(id, direction, offset);

        // Imported height of a grid column, cached by truncated grid coordinates including null
        // results; the sample point is the cell on the plane y = 1 in radius units, matching
        // SurfaceSampleDirection.
        double? OwnHeight(double x, double z)
        {
            var key = ((int)x, (int)z);
            if (!known.OwnGridHeights.TryGetValue(key, out double? height))
                known.OwnGridHeights[key] = height = universe.ImportedSurfaceOffset?.Invoke(id,
                    new Vector3((float)(x / body.Radius), 1f, (float)(z / body.Radius)));
            return height;
        }

        double? GridWaterLevel(double x, double z)
        {
            var key = ((int)x, (int)z);
            if (!known.OwnGridWaterLevels.TryGetValue(key, out double? level))
                known.OwnGridWaterLevels[key] = level = universe.ImportedSurfaceWaterLevel?.Invoke(id,
                    new Vector3((float)(x / body.Radius), 1f, (float)(z / body.Radius)));
            return level;
        }

        // Only called where the grid offset is known, hence the forced Value.
        double? OwnWaterLevel(PlanetVector direction)
        {
            var cell = GridPoint(direction, universe.ImportedSurfaceGridOffset!.Value);
            return GridWaterLevel(cell.X, cell.Z);
        }

        // Turns a grid column into a point. A column below 37.25 that has no water level, or
        // stands at or above it, takes min(height, 35.5) instead of height - 1.75. Example: dry
        // height 30 gives 30, dry 36 gives 35.5, height 30 under level 32 stays 28.25, and 40
        // gives 38.25. The column drop is subtracted last.
        Vector3 OwnPoint(double x, double z, double height)
        {
            int drop = PlanetaryLegacyTerrain.ColumnDrop(id, (int)x, (int)z);
            double top = height - 1.75, shore = Math.Min(height, 35.5);
            if (top < shore)
            {
                double? level = GridWaterLevel(x, z);
                if (level == null || height >= level.Value) top = shore;
            }
            return new Vector3((float)x, (float)(body.Radius + top - drop), (float)z);
        }

        // Raises an interpolated coast point to the own-grid land point when that column is below
        // 37.25, the range where OwnPoint lifts dry columns; X and Z keep the interpolated values
        // and Y never goes down.
        Vector3 DryCoastPoint(PlanetVector direction, Vector3 interpolated)
        {
            if (!HasOwnSurfaceGrid(universe, id, 0, direction)) return interpolated;
            var cell = GridPoint(direction, universe.ImportedSurfaceGridOffset!.Value);
            if (OwnHeight(cell.X, cell.Z) is not double height || height >= 37.25) return interpolated;
            Vector3 land = OwnPoint(cell.X, cell.Z, height);
            return new Vector3(interpolated.X, Math.Max(interpolated.Y, land.Y), interpolated.Z);
        }

        // Decides whether this leaf must hang a skirt towards a neighbour position: always at a
        // face border, never beside a same-depth leaf, and otherwise only when an ancestor down to
        // depth 3 is a leaf, meaning the neighbour is coarser. When none is, the area is split
        // finer and those leaves find this one as their coarser neighbour.
        bool NeedsSkirt(int face, int x, int y, int depth)
        {
            int cells = 1 << depth;
            if (x < 0 || y < 0 || x >= cells || y >= cells) return true;
            if (leaves.Contains((face, x, y, depth))) return false;
            while (depth > 3)
            {
                x /= 2; y /= 2; depth--;
                if (leaves.Contains((face, x, y, depth))) return true;
            }
            return false;
        }

        bool IsLeaf(int face, int x, int y, int depth) =>
            x >= 0 && y >= 0 && x < 1 << depth && y < 1 << depth && leaves.Contains((face, x, y, depth));

        void Surface(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Tile tile, float light) =>
            Quad(mesh, atlas, a, b, c, d, tile, light);

        // Emits one leaf: water leaves go to EmitWaterLeaf and return, others draw a surface quad,
        // an optional ground overlay and up to four side quads.
        void Emit(int face, int x, int y, int depth)
        {
            int n = 1 << depth;
            PlanetVector da = Corner(face, x, y, depth).Direction, db = Corner(face, x, y + 1, depth).Direction;
            PlanetVector dc = Corner(face, x + 1, y + 1, depth).Direction, dd = Corner(face, x + 1, y, depth).Direction;
            PlanetVector centre = (da + db + dc + dd).Normalized;
            double width = body.Radius * 2.0 / n;
            // Materials are cached per patch under the sample lock.
            if (!known.Materials.TryGetValue((face, x, y, depth), out BlockType material))
            {
                material = universe.SurfaceMaterial(id, centre);
                // Ice only stays when every corner is ice as well.
                if (material == BlockType.Ice &&
                    (universe.SurfaceMaterial(id, da) != BlockType.Ice || universe.SurfaceMaterial(id, db) != BlockType.Ice ||
                     universe.SurfaceMaterial(id, dc) != BlockType.Ice || universe.SurfaceMaterial(id, dd) != BlockType.Ice))
                    material = BlockType.Dirt;
                known.Materials[(face, x, y, depth)] = material;
            }
            var block = BlockRegistry.Get(material);
            Vector3 a = CornerPoint(face, x, y, depth), b = CornerPoint(face, x, y + 1, depth);
            Vector3 c = CornerPoint(face, x + 1, y + 1, depth), d = CornerPoint(face, x + 1, y, depth);
            // Shading with a floor: 0.54 facing away from the sun, 1.0 facing it directly.
            float light = 0.54f + 0.46f * MathF.Max(0f, Vector3.Dot(centre.ToVector3(), Sun));
            GroundLeaf? ground = Ground(universe, id, face, x, y, depth);
            // Own cells are depth-20 face-0 Earth leaves with imported ground; all four corners
            // take the centre column's height below, so the leaf is drawn as a flat column top.
            bool ownCell = id == SpaceBody.Earth && ground != null && depth == MaximumDepth && face == 0;
            Vector2 ownOffset = universe.ImportedSurfaceGridOffset ?? Vector2.Zero;
            double ownHeight = 0;

            // Neighbour offsets per side: 0 is x - 1, 1 is y + 1, 2 is x + 1, 3 is y - 1, matching
            // the edges a-b, b-c, c-d and d-a.
            int NeighbourX(int side) => side == 0 ? x - 1 : side == 2 ? x + 1 : x;
            int NeighbourY(int side) => side == 3 ? y - 1 : side == 1 ? y + 1 : y;
            bool Skirted(int side) => !IsLeaf(face, NeighbourX(side), NeighbourY(side), depth);
            // A same-depth leaf that carries no water; used for the walls of raised dry banks.
            bool PlainNeighbour(int side) => IsLeaf(face, NeighbourX(side), NeighbourY(side), depth) &&
                !water!.ContainsKey((face, NeighbourX(side), NeighbourY(side), depth));
            Vector3 OwnCorner(PlanetVector direction, double height)
            {
                var cell = GridPoint(direction, ownOffset);
                return OwnPoint(cell.X, cell.Z, height);
            }
            double OwnHeightAt(PlanetVector direction)
            {
                var cell = GridPoint(direction, ownOffset);
                // Falls back to the sampled surface radius above the body radius where the grid
                // has no height.
                return OwnHeight(cell.X, cell.Z) ?? universe.SurfaceRadius(id, direction) - body.Radius;
            }

            if (ownCell)
            {
                ownHeight = OwnHeightAt(centre);
                a = OwnCorner(da, ownHeight);
                b = OwnCorner(db, ownHeight);
                c = OwnCorner(dc, ownHeight);
                d = OwnCorner(dd, ownHeight);
            }
            // Skirt depth grows with width squared over radius plus a fortieth of the width,
            // clamped to 3..2048.
            double skirt = Math.Max(3.0, Math.Min(2048.0, width * width / body.Radius * 0.8 + width * 0.025));
            if (water != null && water.TryGetValue((face, x, y, depth), out WaterLeaf? leaf))
            {
                // Coarse joins collected per edge; bit i of joinSides or waterJoinSides marks edge
                // i as filled. waterJoins holds four slices of k + 1 points, and 68 covers four
                // slices of the largest 17-point grid.
                Span<(Vector3, Vector3)> joins = stackalloc (Vector3, Vector3)[4];
                int joinSides = 0, stride = WaterCells(width) + 1, waterJoinSides = 0;
                Span<Vector3> waterJoins = stackalloc Vector3[68];
                // Dry coast raising applies only on face 0 with an imported grid.
                Func<PlanetVector, Vector3, Vector3>? coast =
                    face == 0 && universe.ImportedSurfaceGridOffset != null ? DryCoastPoint : null;
                for (int edge = 0; edge < 4; edge++)
                {
                    // Coarse land edge, used by dry skirt strips.
                    if (TryCoarseEdge(face, x, y, depth, edge, leaves, vertex, out var joinFirst, out var joinSecond))
                    {
                        joins[edge] = (joinFirst, joinSecond);
                        joinSides |= 1 << edge;
                    }
                    // Points along a coarser water neighbour's border, so this leaf's skirt meets
                    // that leaf's water surface.
                    if (FillCoarseWaterBorder(universe, id, face, x, y, depth, edge, leaves, water, vertex,
                        waterJoins.Slice(edge * stride, stride), coast))
                        waterJoinSides |= 1 << edge;
                }
                EmitWaterLeaf(mesh, atlas, universe, id, face, x, y, depth, leaf, a, b, c, d, material, light,
                    skirt, Skirted, joins, joinSides, waterJoins, waterJoinSides, ground, coast, PlainNeighbour);
                return;
            }

            // Kept so a flattened water leaf can still drop walls to the terrain corners.
            Vector3 originalA = a, originalB = b, originalC = c, originalD = d;
            bool flatOwnWater = false;
            // A uniform water leaf on the own grid lies flat at its water level.
            if (face == 0 && id == SpaceBody.Earth && universe.ImportedSurfaceGridOffset != null &&
                ground != null && ground.Cells == null && ground.Common == Water &&
                OwnWaterLevel(da) is double level && OwnWaterLevel(db) == level && OwnWaterLevel(dc) == level &&
                OwnWaterLevel(dd) == level && OwnWaterLevel(centre) == level)
            {
                a = SurfaceWaterPoint(universe, id, face, da, level);
                b = SurfaceWaterPoint(universe, id, face, db, level);
                c = SurfaceWaterPoint(universe, id, face, dc, level);
                d = SurfaceWaterPoint(universe, id, face, dd, level);
                flatOwnWater = true;
            }
            // Base quad in the leaf's common ground tile, or the material's top tile without
            // imported ground.
            Surface(a, b, c, d, ground != null ? ground.Common : block.Top, light);
            if (ground?.Cells != null)
                GroundOverlay(mesh, atlas, ground, a, b, c, d, centre.ToVector3(), light, ref groundBudget);
            Tile skirtTile = ground != null ? ground.Common : block.Side;

            Vector3 Below(Vector3 p, PlanetVector direction) => p - direction.ToVector3() * (float)skirt;

            // Closes one side, in order of precedence: a flattened water leaf drops to its
            // original corners beside a same-depth leaf; an own cell draws a step only when that
            // neighbour is lower by more than 0.01, so each step between columns comes from the
            // higher side; otherwise a coarser neighbour gets a quad down to its interpolated
            // edge, and any other case NeedsSkirt accepts hangs by the skirt depth.
            void SkirtSide(int side, Vector3 first, Vector3 second, Vector3 belowFirst, Vector3 belowSecond,
                int nx, int ny)
            {
                if (flatOwnWater && IsLeaf(face, nx, ny, depth))
                {
                    Vector3 lowFirst = side switch { 0 => originalA, 1 => originalB, 2 => originalC, _ => originalD };
                    Vector3 lowSecond = side switch { 0 => originalB, 1 => originalC, 2 => originalD, _ => originalA };
                    Surface(first, lowFirst, lowSecond, second, Water, light * 0.9f);
                    return;
                }
                if (ownCell && IsLeaf(face, nx, ny, depth))
                {
                    PlanetVector neighbour = Direction(face, nx * 2 + 1, ny * 2 + 1, n * 2);
                    double neighbourHeight = OwnHeightAt(neighbour);
                    if (neighbourHeight < ownHeight - 0.01)
                    {
                        // Side endpoints in the same winding as the surface edge: a to b, b to c,
                        // c to d, d to a.
                        PlanetVector from = side switch { 0 => da, 1 => db, 2 => dc, _ => dd };
                        PlanetVector to = side switch { 0 => db, 1 => dc, 2 => dd, _ => da };
                        Surface(first, OwnCorner(from, neighbourHeight), OwnCorner(to, neighbourHeight), second,
                            skirtTile, light * 0.9f);
                    }
                    return;
                }
                if (!NeedsSkirt(face, nx, ny, depth)) return;
                if (TryCoarseEdge(face, x, y, depth, side, leaves, vertex, out var coarseFirst, out var coarseSecond))
                {
                    Surface(first, coarseFirst, coarseSecond, second, skirtTile, light * 0.9f);
                    return;
                }
                Surface(first, belowFirst, belowSecond, second, skirtTile, light * 0.9f);
            }

            Vector3 belowA = Below(a, da), belowB = Below(b, db), belowC = Below(c, dc), belowD = Below(d, dd);
            SkirtSide(0, a, b, belowA, belowB, x - 1, y);
            SkirtSide(1, b, c, belowB, belowC, x, y + 1);
            SkirtSide(2, c, d, belowC, belowD, x + 1, y);
            SkirtSide(3, d, a, belowD, belowA, x, y - 1);
        }

        // Seeds the queue with all 64 depth-3 patches of each of the six faces, 384 in all; no
        // coarser level is ever emitted.
        for (int cubeFace = 0; cubeFace < 6; cubeFace++)
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 8; column++)
                    Consider(cubeFace, column, row, 3);
        // Importance floor as a priority: from beyond 1.5 radii anything over 0.01 is split,
        // closer in only importance over 1.
        double stop = viewerLocal.Length > body.Radius * 1.5 ? -0.01 : -1.0;
        int refined = 0;
        yield return null;

        // Each split removes one patch and adds four, so requiring room for three more keeps the
        // final leaf count at or under maxLeafPatches. A yield follows every eight splits.
        while (queue.Count + 3 <= maxLeafPatches && queue.TryPeek(out var patch, out double priority) &&
            priority < stop)
        {
            queue.Dequeue();
            int cx = patch.X * 2, cy = patch.Y * 2, child = patch.Depth + 1;
            Consider(patch.Face, cx, cy, child);
            Consider(patch.Face, cx, cy + 1, child);
            Consider(patch.Face, cx + 1, cy + 1, child);
            Consider(patch.Face, cx + 1, cy, child);
            if ((++refined & 7) == 0) yield return null;
        }

        leaves = new HashSet<(int Face, int X, int Y, int Depth)>(PatchComparer.Instance);
        // Everything still queued is a leaf; the queue order no longer matters.
        foreach (var (patch, _) in queue.UnorderedItems) leaves.Add(patch);
        // Presizes the mesh lists from the previous build's counts plus 3 percent, or from 12
        // vertices and 18 indices per leaf, which is three quads each.
        int vertices = known.LastVertices > 0 ? (int)(known.LastVertices * 1.03) + 256 : leaves.Count * 12 + 256;
        int indices = known.LastIndices > 0 ? (int)(known.LastIndices * 1.03) + 384 : leaves.Count * 18 + 384;
        mesh.Opaque.Capacity = Math.Max(mesh.Opaque.Capacity, vertices);
        mesh.OpaqueIdx.Capacity = Math.Max(mesh.OpaqueIdx.Capacity, indices);
        yield return null;

        var waterResult = new WaterResult();
        // Coast-first water ranking only in ultra builds with shoreline refinement; otherwise
        // water leaves are kept by distance alone.
        foreach (bool _ in WaterLeavesSteps(universe, id, leaves, viewerLocal,
            shoreline != null && ultra ? view : null, waterResult))
            yield return null;
        water = waterResult.Water;
        yield return null;

        groundBudget = fineness > 1 ? MaximumFineGroundQuads : MaximumGroundQuads;
        // Coarse land edges and water borders read corners through this delegate, so both sides of
        // a seam use the same CornerPoint positions.
        vertex = CornerPoint;
        int emitted = 0;
        foreach (var leaf in leaves)
        {
            Emit(leaf.Face, leaf.X, leaf.Y, leaf.Depth);
            // Yields after every 16 leaves.
            if ((++emitted & 15) == 0) yield return null;
        }
        // Stored for the next build's capacity estimate.
        known.LastVertices = mesh.Opaque.Count;
        known.LastIndices = mesh.OpaqueIdx.Count;
        yield return mesh;
    }

    /// <summary>
    /// Per-body samples reused between builds while the surface revision holds; all access happens
    /// under the lock on this object.
    /// </summary>
    private sealed class SurfaceSamples
    {
        public long Revision = long.MinValue;
        public readonly Dictionary<long, (PlanetVector Direction, double Radius)> Corners = new();
        public readonly Dictionary<(int Face, int X, int Y, int Depth), double> Middles = new(PatchComparer.Instance);
        public readonly Dictionary<(int Face, int X, int Y, int Depth), (double? Detail, double Range)> Details = new(PatchComparer.Instance);
        public readonly Dictionary<(int Face, int X, int Y, int Depth), double?> SupportErrors = new(PatchComparer.Instance);
        public readonly Dictionary<(int X, int Z), double?> OwnGridHeights = new();
        public readonly Dictionary<(int X, int Z), double?> OwnGridWaterLevels = new();
        public readonly Dictionary<(int Face, int X, int Y, int Depth), BlockType> Materials = new(PatchComparer.Instance);
        /// <summary>
        /// Counts from the last finished mesh, 0 until one exists.
        /// </summary>
        public int LastVertices, LastIndices;

        /// <summary>
        /// Keeps everything only when the revision matches and the combined entry count is within
        /// most; otherwise clears every dictionary and adopts the new revision. The last mesh
        /// counts survive either way.
        /// </summary>
        public void Fresh(long revision, int most)
        {
            if (Revision == revision && Corners.Count + Middles.Count + Details.Count + SupportErrors.Count +
                OwnGridHeights.Count + OwnGridWaterLevels.Count + Materials.Count <= most)
                return;
            Revision = revision;
            Corners.Clear();
            Middles.Clear();
            Details.Clear();
            SupportErrors.Clear();
            OwnGridHeights.Clear();
            OwnGridWaterLevels.Clear();
            Materials.Clear();
        }
    }

    /// <summary>
    /// Handle for a stepwise build: call Step until it returns true, then read Mesh; Dispose ends
    /// the enumeration early.
    /// </summary>
    public sealed class FarSurfaceBuild : IDisposable
    {
        private readonly object _known;
        private readonly IEnumerator<MeshData?> _steps;

        internal FarSurfaceBuild(object known, IEnumerator<MeshData?> steps)
        {
            _known = known;
            _steps = steps;
        }

        public MeshData? Mesh { get; private set; }

        /// <summary>
        /// Advances one step under the sample lock and returns true once no steps remain. The mesh
        /// arrives on the last successful move, so Mesh is set one call before Step returns true.
        /// </summary>
        public bool Step()
        {
            bool more;
            lock (_known) more = _steps.MoveNext();
            if (more && _steps.Current != null) Mesh = _steps.Current;
            return !more;
        }

        public void Dispose() => _steps.Dispose();
    }

    private sealed class PatchComparer : IEqualityComparer<(int Face, int X, int Y, int Depth)>
    {
        public static readonly PatchComparer Instance = new();
        public bool Equals((int Face, int X, int Y, int Depth) a, (int Face, int X, int Y, int Depth) b) =>
            a.Face == b.Face && a.X == b.X && a.Y == b.Y && a.Depth == b.Depth;
        /// <summary>
        /// Mixes face and depth, then x, then y with multipliers and xor so neighbouring patches
        /// spread over buckets.
        /// </summary>
        public int GetHashCode((int Face, int X, int Y, int Depth) p) =>
            ((p.Face * 31 + p.Depth) * 92821 ^ p.X) * 68917 ^ p.Y;
    }

    /// <summary>
    /// Ground tiles of one leaf: Common is the most frequent sampled tile, Cells holds one tile per
    /// cell row by row only when the samples differ, and K is the cells per side.
    /// </summary>
    private sealed class GroundLeaf
    {
        public Tile Common;
        public Tile[]? Cells;
        public int K;
    }

    /// <summary>Per-universe ground material of each leaf, cleared when the
    /// material source or its revision changes.</summary>
    private sealed class GroundCache
    {
        public object? Source;
        public long Revision = long.MinValue;
        public readonly Dictionary<(int, int, int, int), GroundLeaf?> Leaves = new();
    }

    /// <summary>
    /// Adds a textured quad as four vertices and the two triangles a-b-c and a-c-d. Every vertex
    /// carries the whole atlas rectangle; a takes (u0, v1) and c takes (u1, v0).
    /// </summary>
    private static void Quad(MeshData mesh, TextureAtlas atlas,
        Vector3 a, Vector3 b, Vector3 c, Vector3 d, Tile tile, float light)
    {
        atlas.GetUV(tile, out float u0, out float v0, out float u1, out float v1);
        var rect = new Vector4(u0, v0, u1, v1);
        uint start = (uint)mesh.Opaque.Count;
        mesh.Opaque.Add(new Vertex(a, new Vector2(u0, v1), light, rect));
        mesh.Opaque.Add(new Vertex(b, new Vector2(u0, v0), light, rect));
        mesh.Opaque.Add(new Vertex(c, new Vector2(u1, v0), light, rect));
        mesh.Opaque.Add(new Vertex(d, new Vector2(u1, v1), light, rect));
        mesh.OpaqueIdx.Add(start); mesh.OpaqueIdx.Add(start + 1); mesh.OpaqueIdx.Add(start + 2);
        mesh.OpaqueIdx.Add(start); mesh.OpaqueIdx.Add(start + 2); mesh.OpaqueIdx.Add(start + 3);
    }

    /// <summary>Packs each quad into fifteen floats: two half edges, the
    /// correction of the third corner, the centre, the atlas cell and the
    /// light and local light of the first corner.</summary>
    public static float[] Pack(MeshData mesh, TextureAtlas atlas)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(atlas);
        // Only meshes made purely of opaque quads in groups of four can be packed; anything else
        // throws ArgumentException.
        if (mesh.Opaque.Count % 4 != 0 || mesh.Blend.Count != 0)
            throw new ArgumentException("De verre planeet gebruikt aaneengesloten quads.", nameof(mesh));
        // Each quad gets ShellQuadStride floats, of which the loop fills the first 15.
        var result = new float[mesh.Opaque.Count / 4 * RealTownPack.ShellQuadStride];
        void Put(int offset, Vector3 p) { result[offset] = p.X; result[offset + 1] = p.Y; result[offset + 2] = p.Z; }
        for (int quad = 0; quad < mesh.Opaque.Count / 4; quad++)
        {
            int v = quad * 4, o = quad * RealTownPack.ShellQuadStride;
            Vertex a = mesh.Opaque[v], bo = mesh.Opaque[v + 1], c = mesh.Opaque[v + 2], d = mesh.Opaque[v + 3];
            Put(o, (d.Pos - a.Pos) * 0.5f);
            Put(o + 3, (bo.Pos - a.Pos) * 0.5f);
            // The correction is zero for a parallelogram, since then c equals b + d - a.
            Put(o + 6, c.Pos - (bo.Pos + d.Pos - a.Pos));
            // Centre is the midpoint of the diagonal b-d.
            Put(o + 9, (bo.Pos + d.Pos) * 0.5f);
            // Atlas cell index from the rectangle's centre: column plus row times columns.
            // Example: with 4 columns, u from 0.25 to 0.5 centres at 0.375 and gives column 1.
            result[o + 12] = (int)((a.AtlasRect.X + a.AtlasRect.Z) * 0.5f * atlas.Cols) +
                (int)((a.AtlasRect.Y + a.AtlasRect.W) * 0.5f * atlas.Rows) * atlas.Cols;
            result[o + 13] = a.Light;
            result[o + 14] = a.LocalLight;
        }
        return result;
    }

    /// <summary>
    /// Maps point (x, y) of an n-by-n face grid to a unit direction, with u and v running from -1
    /// to 1 across the face. Example: face 0 with x = y = n/2 gives (0, 1, 0). Indices may reach n,
    /// so edge points shared by neighbouring patches come out equal.
    /// </summary>
    private static PlanetVector Direction(int face, int x, int y, int n)
    {
        double u = 2.0 * x / n - 1.0, v = 2.0 * y / n - 1.0;
        PlanetVector d = face switch
        {
            0 => new PlanetVector(u, 1, v),
            1 => new PlanetVector(u, -1, -v),
            2 => new PlanetVector(-u, v, 1),
            3 => new PlanetVector(u, v, -1),
            4 => new PlanetVector(1, v, u),
            _ => new PlanetVector(-1, v, -u),
        };
        return d.Normalized;
    }

    /// <summary>
    /// Projects a direction onto the plane y = 1, scales by the body radius, rounds to whole cells
    /// and adds the grid offset. Example: a direction of about (0.01, 1, 0.02) on radius 1000 lands
    /// on cell (10, 20) before the offset.
    /// </summary>
    private static (double X, double Z) OwnSurfaceGridPoint(SpaceBody id, PlanetVector direction, Vector2 offset)
    {
        double radius = PlanetaryUniverse.Body(id).Radius;
        return (Math.Round(direction.X / direction.Y * radius) + offset.X,
            Math.Round(direction.Z / direction.Y * radius) + offset.Y);
    }

    /// <summary>
    /// The own grid exists only on Earth's face 0, for directions whose Y exceeds 0.999, about 2.6
    /// degrees from the face centre, and only when the universe has a grid offset.
    /// </summary>
    private static bool HasOwnSurfaceGrid(PlanetaryUniverse universe, SpaceBody id, int face,
        PlanetVector direction) => id == SpaceBody.Earth && face == 0 && direction.Y > 0.999 &&
        universe.ImportedSurfaceGridOffset != null;

    /// <summary>
    /// On the own grid, samples use the snapped cell placed back on the plane y = 1, so every
    /// direction inside one cell reads the same value; elsewhere the direction passes unchanged.
    /// </summary>
    private static Vector3 SurfaceSampleDirection(PlanetaryUniverse universe, SpaceBody id, int face, PlanetVector direction)
    {
        if (!HasOwnSurfaceGrid(universe, id, face, direction)) return direction.ToVector3();
        var cell = OwnSurfaceGridPoint(id, direction, universe.ImportedSurfaceGridOffset!.Value);
        double radius = PlanetaryUniverse.Body(id).Radius;
        return new Vector3((float)(cell.X / radius), 1f, (float)(cell.Z / radius));
    }

    /// <summary>
    /// Water surface point at a level above the body radius; off the own grid it lies along the
    /// direction.
    /// </summary>
    private static Vector3 SurfaceWaterPoint(PlanetaryUniverse universe, SpaceBody id, int face,
        PlanetVector direction, double level)
    {
        double radius = PlanetaryUniverse.Body(id).Radius;
        if (!HasOwnSurfaceGrid(universe, id, face, direction))
            return (direction * (radius + level)).ToVector3();
        // On the own grid the water sits on the grid cell, lowered by the
        // column's drop.
        var cell = OwnSurfaceGridPoint(id, direction, universe.ImportedSurfaceGridOffset!.Value);
        int drop = PlanetaryLegacyTerrain.ColumnDrop(id, (int)cell.X, (int)cell.Z);
        return new Vector3((float)cell.X, (float)(radius + level - drop), (float)cell.Z);
    }

    /// <summary>
    /// Returns a leaf's ground tiles, sampling them on first request with the same cells per side
    /// as the water grid so both can be indexed alike. A missing sample caches null for the leaf.
    /// The cache lock covers the whole sampling.
    /// </summary>
    private static GroundLeaf? Ground(PlanetaryUniverse universe, SpaceBody id,
        int face, int x, int y, int depth)
    {
        if (universe.ImportedSurfaceTile == null) return null;
        var cache = GroundCaches.GetValue(universe, _ => new GroundCache());
        lock (cache)
        {
            // A dedicated tile revision takes precedence over the general surface revision.
            long revision = universe.ImportedSurfaceTileRevision?.Invoke() ?? universe.SurfaceRevision;
            if (cache.Revision != revision || cache.Source != universe.ImportedSurfaceTile ||
                cache.Leaves.Count > MaximumWaterQuads)
            {
                cache.Leaves.Clear();
                cache.Revision = revision;
                cache.Source = universe.ImportedSurfaceTile;
            }
            if (cache.Leaves.TryGetValue((face, x, y, depth), out var existing)) return existing;

            double width = PatchWidth(id, depth);
            int m = WaterCells(width), n = 1 << depth;
            // Wide leaves sample every second cell and fill each two-by-two
            // block with that sample.
            int ground = width <= GroundFullSampleWidth ? 1 : (m >= 2 ? 2 : 1);
            var cells = new Tile[m * m];
            bool mixed = false, hasSamples = false; Tile first = default;
            var counts = new Dictionary<Tile, int>(4);
            for (int i = 0; i < m; i += ground) for (int j = 0; j < m; j += ground)
            {
                // With a step of 1 this is the cell centre; with a step of 2 it is the shared
                // corner in the middle of the two-by-two block.
                var dir = Direction(face, (x * m + j) * 2 + ground, (y * m + i) * 2 + ground, n * m * 2);
                Tile value;
                // A missing material probe must not relabel the leaf as the
                // empty-tile fallback; the leaf stays without ground until the
                // source revision changes.
                if (universe.ImportedSurfaceTile(id, SurfaceSampleDirection(universe, id, face, dir)) is { } sample) value = sample;
                else { cache.Leaves[(face, x, y, depth)] = null; return null; }
                if (!hasSamples) { first = value; hasSamples = true; }
                else if (value != first) mixed = true;
                counts[value] = counts.GetValueOrDefault(value) + 1;
                for (int a = 0; a < ground && i + a < m; a++)
                    for (int b = 0; b < ground && j + b < m; b++) cells[(i + a) * m + j + b] = value;
            }
            // The most frequent tile wins; on ties the first pair enumerated with that count is
            // kept.
            var common = first; int best = 0;
            foreach (var pair in counts) if (pair.Value > best) { best = pair.Value; common = pair.Key; }
            return cache.Leaves[(face, x, y, depth)] = new GroundLeaf { Common = common, Cells = mixed ? cells : null, K = m };
        }
    }

    /// <summary>
    /// Draws the cells whose tile differs from Common over the base quad, merging equal cells into
    /// rectangles, and stops once the shared budget runs out.
    /// </summary>
    private static void GroundOverlay(MeshData mesh, TextureAtlas atlas,
        GroundLeaf ground, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 up, float light, ref int budget)
    {
        var cells = ground.Cells; if (cells == null) return;
        int k = ground.K;
        // Cell corners follow the leaf's two triangles a-b-c and a-c-d,
        // lifted slightly along up.
        Vector3 Point(int r, int s)
        {
            float u = r / (float)k, v = s / (float)k;
            // u runs along a-d and v along a-b; the branch picks triangle a-b-c when v >= u and
            // a-c-d otherwise, so each point lies on the drawn surface.
            Vector3 p = v >= u ? a*(1-v)+b*(v-u)+c*u : a*(1-u)+c*v+d*(u-v);
            return p + up * GroundOverlayLift;
        }
        bool[] emitted = new bool[k * k];
        for (int i = 0; i < k; i++) for (int j = 0; j < k; j++)
        {
            Tile tile = cells[i * k + j];
            if (emitted[i * k + j] || tile == ground.Common) continue;
            if (budget <= 0) return;
            int w = 1;
            while (j + w < k && !emitted[i * k + j + w] && cells[i * k + j + w] == tile) w++;
            int h = 1;
            while (i + h < k)
            {
                bool same = true;
                for (int t = 0; t < w; t++)
                    same &= !emitted[(i + h) * k + j + t] && cells[(i + h) * k + j + t] == tile;
                if (!same) break;
                h++;
            }
            // Clips the rectangle to one side of the diagonal where the two triangles meet, so it
            // lies flat on one triangle: below the diagonal the width is capped at i - j, above it
            // the height at j - i, and a cell on the diagonal stays single. Example: at row 5,
            // column 2 the width is at most 3.
            if (j < i) w = Math.Min(w, i - j);
            else if (j > i) h = Math.Min(h, j - i);
            else w = h = 1;
            for (int r = 0; r < h; r++)
                for (int s = 0; s < w; s++)
                    emitted[(i + r) * k + j + s] = true;
            Quad(mesh, atlas, Point(j, i), Point(j, i + h), Point(j + w, i + h), Point(j + w, i), tile, light);
            budget--;
        }
    }

    /// <summary>Finds the nearest coarser leaf across a side and interpolates
    /// that leaf's edge over this leaf's span, so a skirt can follow the
    /// coarse neighbour's edge exactly.</summary>
    internal static bool TryCoarseEdge(int face, int x, int y, int depth, int side,
        IReadOnlySet<(int Face, int X, int Y, int Depth)> leaves,
        System.Func<int, int, int, int, Vector3> vertex,
        out Vector3 first, out Vector3 second)
    {
        first = second = default;
        int nx = x + (side == 0 ? -1 : side == 2 ? 1 : 0), ny = y + (side == 3 ? -1 : side == 1 ? 1 : 0);
        int cells = 1 << depth;
        // No join at a face border or beside a same-depth leaf. The loop then looks for the
        // coarser ancestor leaf and returns false when none exists down to depth 3, meaning the
        // neighbour is finer.
        if (nx < 0 || ny < 0 || nx >= cells || ny >= cells ||
            leaves.Contains((face, nx, ny, depth))) return false;
        for (int coarse = depth - 1; coarse >= 3; coarse--)
        {
            nx >>= 1; ny >>= 1;
            if (!leaves.Contains((face, nx, ny, coarse))) continue;
            int ratio = 1 << (depth - coarse);
            Vector3 l0, l1;
            if (side == 0 || side == 2)
            {
                // The shared edge is the coarse leaf's near column: nx + 1 when it lies to the
                // left, nx when it lies to the right.
                int column = nx + (side == 0 ? 1 : 0);
                l0 = vertex(face, column, ny, coarse);
                l1 = vertex(face, column, ny + 1, coarse);
                // Fractions of this leaf's span along the coarse edge; side 2 runs from y + 1 to
                // y, so they swap. Example: depth 5, coarse depth 3, y = 6 gives ratio 4, ny 1 and
                // fractions 0.5 to 0.75.
                float f0 = (y - ny * ratio) / (float)ratio, f1 = (y + 1 - ny * ratio) / (float)ratio;
                if (side == 2) (f0, f1) = (f1, f0);
                first = Vector3.Lerp(l0, l1, f0);
                second = Vector3.Lerp(l0, l1, f1);
            }
            else
            {
                int row = ny + (side == 3 ? 1 : 0);
                l0 = vertex(face, nx, row, coarse);
                l1 = vertex(face, nx + 1, row, coarse);
                float f0 = (x - nx * ratio) / (float)ratio, f1 = (x + 1 - nx * ratio) / (float)ratio;
                if (side == 3) (f0, f1) = (f1, f0);
                first = Vector3.Lerp(l0, l1, f0);
                second = Vector3.Lerp(l0, l1, f1);
            }
            return true;
        }
        return false;
    }

    private sealed class ShorelineSamples
    {
        public object? Source;
        public long Revision = long.MinValue;
        public readonly Dictionary<(int Face, int X, int Y, int Depth), bool> Mixed = new(PatchComparer.Instance);
    }

    /// <summary>
    /// Returns the shoreline cache, cleared when the water revision or source changes or the cache
    /// has reached its cap; null when there is no water level source.
    /// </summary>
    private static ShorelineSamples? Shoreline(PlanetaryUniverse universe)
    {
        if (universe.ImportedSurfaceWaterLevel == null) return null;
        var cache = Shorelines.GetValue(universe, _ => new ShorelineSamples());
        long revision = universe.ImportedSurfaceWaterRevision?.Invoke() ?? universe.SurfaceRevision;
        if (cache.Revision != revision || cache.Source != universe.ImportedSurfaceWaterLevel ||
            cache.Mixed.Count >= MaximumShorelineSamples)
        { cache.Mixed.Clear(); cache.Revision = revision; cache.Source = universe.ImportedSurfaceWaterLevel; }
        return cache;
    }

    /// <summary>
    /// Samples the patch's corners, edge midpoints and centre on a doubled grid and reports whether
    /// wet and dry both occur. Once the cache is full, uncached patches report false without
    /// sampling.
    /// </summary>
    private static bool MixedShoreline(PlanetaryUniverse universe, SpaceBody id,
        int face, int x, int y, int depth, ShorelineSamples cache)
    {
        // Stop at the first sample that differs from the first one.
        var corners = (face, x, y, depth);
        if (cache.Mixed.TryGetValue(corners, out bool mixed)) return mixed;
        if (cache.Mixed.Count >= MaximumShorelineSamples) return false;
        int n = (1 << depth) * 2;
        bool? first = null;
        for (int j = 0; j <= 2 && !mixed; j++)
            for (int i = 0; i <= 2 && !mixed; i++)
            {
                var direction = PlanetarySurfaceLod.Direction(face, x * 2 + i, y * 2 + j, n);
                bool wet = universe.ImportedSurfaceWaterLevel!(id,
                    PlanetarySurfaceLod.SurfaceSampleDirection(universe, id, face, direction)) != null;
                if (first is bool seen) mixed = wet != seen;
                else first = wet;
            }
        cache.Mixed[corners] = mixed;
        return mixed;
    }

    /// <summary>
    /// Water and ground cells per side: half the width, clamped to 1..16. Example: width 8 gives 4,
    /// width 64 gives 16.
    /// </summary>
    private static int WaterCells(double width) => Math.Clamp((int)(width / 2.0), 1, MaximumWaterCells);

    private static double PatchWidth(SpaceBody id, int depth) =>
        PlanetaryUniverse.Body(id).Radius * 2.0 / (1 << depth);

    /// <summary>
    /// One-shot build followed by Pack, with a smaller default leaf budget than Build.
    /// </summary>
    public static float[] BuildPacked(PlanetaryUniverse universe, SpaceBody body, PlanetVector viewerLocal,
        TextureAtlas atlas, int maxLeafPatches = 2048, double fineness = 1.0, PlanetarySurfaceView? view = null)
    {
        MeshData mesh = Build(universe, body, viewerLocal, atlas, maxLeafPatches, fineness, view);
        return Pack(mesh, atlas);
    }

    private sealed class WaterCache
    {
        public object? Source;
        public long Revision = long.MinValue;
        public readonly Dictionary<(int, int, int, int), WaterLeaf> Leaves = new();
    }

    /// <summary>
    /// Water state of one leaf: Probed after any probe, Detected when a sample was wet, Wet for
    /// each of the (k+1)² grid points once the full probe ran, Level the last wet level, and Levels
    /// per point only when levels differ.
    /// </summary>
    private sealed class WaterLeaf
    {
        public bool Probed, Detected;
        public bool[]? Wet;
        public double Level;
        public double[]? Levels;
    }

    /// <summary>
    /// Bundles the water cache, body, level source and universe for the probe helpers.
    /// </summary>
    private struct WaterProbeContext
    {
        public WaterCache cache;
        public SpaceBody id;
        public Func<SpaceBody, Vector3, double?>? level;
        public PlanetaryUniverse universe;
    }

    /// <summary>
    /// Carries the water map out of the iterator; it stays null when no water is probed, so Emit
    /// then takes no water branch.
    /// </summary>
    private sealed class WaterResult
    {
        public Dictionary<(int, int, int, int), WaterLeaf>? Water;
    }

    /// <summary>Probes water on every small enough leaf, spreads to
    /// neighbouring leaves across wet borders, then keeps the leaves in view
    /// on a coast first and the nearest next, within the water quad budget.
    /// Yields between bounded batches of work.</summary>
    private static IEnumerable<bool> WaterLeavesSteps(PlanetaryUniverse universe,
        SpaceBody id, HashSet<(int Face, int X, int Y, int Depth)> leaves,
        PlanetVector viewer, PlanetarySurfaceView? shoreView, WaterResult result)
    {
        // Water needs a level source and Earth; otherwise the iterator ends at once.
        var probe = new WaterProbeContext { id = id, universe = universe, level = universe.ImportedSurfaceWaterLevel };
        if (probe.level == null || probe.id != SpaceBody.Earth) yield break;
        probe.cache = WaterCaches.GetValue(probe.universe, _ => new WaterCache());
        long revision = probe.universe.ImportedSurfaceWaterRevision?.Invoke() ?? probe.universe.SurfaceRevision;
        if (probe.cache.Revision != revision || probe.cache.Source != probe.level ||
            probe.cache.Leaves.Count > MaximumWaterQuads)
        { probe.cache.Leaves.Clear(); probe.cache.Revision = revision; probe.cache.Source = probe.level; }
        var water = new Dictionary<(int, int, int, int), WaterLeaf>();
        // Flood only to boundary neighbours reachable through a wet border
        // point, rather than materializing a global neighbour cache.
        var retry = new Queue<(int Face, int X, int Y, int Depth)>();
        int processed = 0;
        foreach (var key in leaves)
        {
            // Leaves wider than the detail limit are not probed.
            if (PatchWidth(probe.id, key.Depth) > MaximumWaterDetailWidth) continue;
            // add marks a leaf not probed before, so the pass yields after each fresh probe and
            // after every 64 cached ones.
            bool add = !WaterEntry(key, probe).Probed;
            var leaf = WaterProbe(key, probe);
            // Each leaf with water seeds the flood.
            if (leaf.Detected) { water[key] = leaf; retry.Enqueue(key); }
            if (!add && (++processed & 63) != 0) continue;
            yield return true;
        }
        processed = 0;
        // Flood: from each wet border point of a water leaf, neighbouring leaves get a full probe
        // and are queued in turn, so water reaches leaves the first pass skipped. Yields every 16
        // leaves.
        while (retry.Count > 0)
        {
            if ((++processed & 15) == 0) yield return true;
            var key = retry.Dequeue();
            WaterLeaf value = water[key];
            int n = WaterCells(PatchWidth(probe.id, key.Depth)),
                // Border samples on a shared fixed-point grid, so neighbours
                // of any depth can be looked up.
                shift = WaterLookupBits - key.Depth - Log2(n);
            // Only border points, and only wet ones, spread the flood. Example: depth 20 with 16
            // cells gives a shift of 2.
            for (int ry = 0; ry <= n; ry++) for (int rx = 0; rx <= n; rx++)
            {
                if (rx != 0 && rx != n && ry != 0 && ry != n) continue;
                if (!value.Wet![ry * (n + 1) + rx]) continue;
                long qx = ((long)(key.X * n + rx)) << shift;
                long qy = ((long)(key.Y * n + ry)) << shift;
                for (int i = 0; i < 4; i++)
                {
                    // The four finest-grid points diagonally around the sample reach the leaves
                    // across the edge or corner; points inside the same leaf are skipped.
                    long px = qx - 1L + (i & 1), py = qy - 1L + (i >> 1);
                    int finest = WaterLookupBits - key.Depth;
                    if ((px >> finest) == key.X && (py >> finest) == key.Y) continue;
                    if (LeafAt(leaves, key.Face, px, py, key.Depth) is not { } next) continue;
                    // Leaves up to 2048 wide may join here, wider than the first pass allows; each
                    // joins with a full probe and is queued whatever its samples show.
                    if (water.ContainsKey(next) || PatchWidth(probe.id, next.Depth) > 2048) continue;
                    water[next] = WaterProbeActive(next, WaterEntry(next, probe), probe); retry.Enqueue(next);
                }
            }
        }
        // Order coast leaves in view first, then by distance, and drop what no
        // longer fits the quad budget.
        var ordered = new (int Face, int X, int Y, int Depth)[water.Count];
        water.Keys.CopyTo(ordered, 0);
        var rank = new (int Coast, double Distance, int Depth, int X, int Y, int Index)[ordered.Length];
        for (int i = 0; i < ordered.Length; i++)
        {
            var o = ordered[i];
            double width = PatchWidth(probe.id, o.Depth);
            // Leaf centre on a sphere of the body radius, used for the view test and the distance
            // rank.
            var midpoint = Direction(o.Face, o.X * 2 + 1, o.Y * 2 + 1, 2 << o.Depth) *
                PlanetaryUniverse.Body(probe.id).Radius;
            bool coast = shoreView != null && shoreView.Sees(midpoint, width) &&
                HasWetAndDry(water[o].Wet!);
            rank[i] = (coast ? 0 : 1, PlanetVector.Distance(viewer, midpoint), o.Depth, o.X, o.Y, i);
        }
        Array.Sort(rank, (a, b) =>
        {
            int order = a.Coast.CompareTo(b.Coast); if (order != 0) return order;
            order = a.Distance.CompareTo(b.Distance); if (order != 0) return order;
            order = a.Depth.CompareTo(b.Depth); if (order != 0) return order;
            order = a.X.CompareTo(b.X); if (order != 0) return order;
            order = a.Y.CompareTo(b.Y); return order != 0 ? order : a.Index.CompareTo(b.Index);
        });
        // Adds each leaf's quad bound in rank order; once the running total passes the budget,
        // that leaf and every later one are removed, since the total never shrinks.
        int approximate = 0;
        foreach (var r in rank)
        {
            var o = ordered[r.Index];
            approximate += WaterQuadBound(water[o], WaterCells(PatchWidth(probe.id, o.Depth)),
                probe.universe.ImportedSurfaceGridOffset != null);
            if (approximate > MaximumWaterQuads) water.Remove(o);
        }
        result.Water = water;
    }

    /// <summary>
    /// True when the samples are not all equal.
    /// </summary>
    private static bool HasWetAndDry(bool[] wet)
    {
        bool first = wet[0];
        for (int i = 1; i < wet.Length; i++)
            if (wet[i] != first) return true;
        return false;
    }
    private static int Log2(int value) => BitOperations.Log2((uint)value);

    /// <summary>Upper bound on the quads one water leaf emits, surface cells
    /// plus its skirts.</summary>
    private static int WaterQuadBound(WaterLeaf leaf, int k, bool protectDryCoast = false)
    {
        bool[] wet = leaf.Wet!;
        // With raised dry coasts any cell may need its own quad; count the
        // whole leaf.
        if (protectDryCoast && Array.IndexOf(wet, false) >= 0)
            return k * k + 4 * k;
        // Otherwise each cell that is partly wet, or wet with differing levels, counts as one
        // quad; fully dry and uniformly wet cells are left to merging. The tail adds six per side
        // cell and k more when levels vary.
        int quads = 0;
        for (int i = 0; i < k; i++) for (int j = 0; j < k; j++)
        {
            int count = (wet[i * (k + 1) + j] ? 1 : 0) + (wet[(i + 1) * (k + 1) + j] ? 1 : 0) +
                (wet[(i + 1) * (k + 1) + j + 1] ? 1 : 0) + (wet[i * (k + 1) + j + 1] ? 1 : 0);
            if (count == 0 || (count == 4 && LevelOf(leaf, j, i, k) != null)) continue;
            quads++;
        }
        return quads + 2 * k + 4 * k + (leaf.Levels != null ? k : 0);
    }

    /// <summary>
    /// Level of cell (i column, j row): the single leaf level when there is no per-point array,
    /// else the common level of its four points, or null when they differ.
    /// </summary>
    private static double? LevelOf(WaterLeaf leaf, int i, int j, int k)
    {
        var levels = leaf.Levels;
        if (levels == null) return leaf.Level;
        int width = k + 1; var l = levels[j * width + i];
        return levels[(j + 1) * width + i] == l && levels[(j + 1) * width + i + 1] == l &&
            levels[j * width + i + 1] == l ? l : null;
    }

    /// <summary>
    /// Finds the leaf covering a fixed-point face coordinate, trying depth near first, then
    /// alternately one step coarser and one finer further out. Points off the face return null, so
    /// flooding stays on one face. Example: near 7 tries 7, 6, 8, 5, 9 and so on within 3..20.
    /// </summary>
    private static (int Face, int X, int Y, int Depth)? LeafAt(HashSet<(int, int, int, int)> leaves,
        int face, long qx, long qy, int near)
    {
        if (qx < 0 || qy < 0 || qx >= 1 << WaterLookupBits || qy >= 1 << WaterLookupBits) return null;
        for (int offset = 0; offset <= MaximumDepth; offset++)
            for (int sign = -1; sign <= 1; sign += 2)
            {
                int depth = near + sign * offset;
                if (depth < 3 || depth > MaximumDepth || (offset == 0 && sign > 0)) continue;
                var key = (face, (int)(qx >> (WaterLookupBits - depth)), (int)(qy >> (WaterLookupBits - depth)), depth);
                if (leaves.Contains(key)) return key;
            }
        return null;
    }

    /// <summary>
    /// Fills targets with points along this leaf's edge taken from a coarser neighbouring water
    /// leaf, for skirt bottoms. Returns false at a face border, beside a same-depth leaf, or when
    /// the neighbour is not water or not coarser.
    /// </summary>
    private static bool FillCoarseWaterBorder(PlanetaryUniverse universe, SpaceBody id,
        int face, int x, int y, int depth, int edge,
        HashSet<(int, int, int, int)> leaves,
        Dictionary<(int, int, int, int), WaterLeaf> water,
        Func<int, int, int, int, Vector3> vertex,
        Span<Vector3> targets,
        Func<PlanetVector, Vector3, Vector3>? dryCoastPoint = null)
    {
        int nx = x + (edge == 0 ? -1 : edge == 2 ? 1 : 0);
        int ny = y + (edge == 3 ? -1 : edge == 1 ? 1 : 0);
        int cells = 1 << depth;
        if (nx < 0 || ny < 0 || nx >= cells || ny >= cells || leaves.Contains((face, nx, ny, depth))) return false;
        for (int coarse = depth - 1; coarse >= 3; coarse--)
        {
            nx >>= 1; ny >>= 1;
            if (!leaves.Contains((face, nx, ny, coarse))) continue;
            if (!water.TryGetValue((face, nx, ny, coarse), out var other)) return false;
            // n is this leaf's cell count per side; cellsI is the coarse leaf's.
            int ratio = 1 << (depth - coarse), n = targets.Length - 1, cellsI = WaterCells(PatchWidth(id, coarse));
            // The edge follows the coarse leaf's own water grid, so both sides
            // of the border sample the same wet columns.
            var c0 = vertex(face, nx, ny, coarse);
            var c1 = vertex(face, nx, ny + 1, coarse);
            var c2 = vertex(face, nx + 1, ny + 1, coarse);
            var c3 = vertex(face, nx + 1, ny, coarse);
            // Grid point of the coarse leaf: wet points at their water level, dry ones bilinear
            // between its corners and optionally raised as coast.
            Vector3 Point(int i, int j)
            {
                if (other.Wet![j * (cellsI + 1) + i])
                    return SurfaceWaterPoint(universe, id, face, Direction(face,
                        nx * cellsI + i, ny * cellsI + j, (1 << coarse) * cellsI),
                        other.Levels?[j * (cellsI + 1) + i] ?? other.Level);
                double u = i / (double)cellsI, v = j / (double)cellsI;
                double w0 = (1 - u) * (1 - v), w1 = (1 - u) * v, w2 = u * v, w3 = u * (1 - v);
                Vector3 land = new((float)(c0.X*w0 + c1.X*w1 + c2.X*w2 + c3.X*w3),
                                   (float)(c0.Y*w0 + c1.Y*w1 + c2.Y*w2 + c3.Y*w3),
                                   (float)(c0.Z*w0 + c1.Z*w1 + c2.Z*w2 + c3.Z*w3));
                return dryCoastPoint != null
                    ? dryCoastPoint(Direction(face, nx * cellsI + i, ny * cellsI + j, (1 << coarse) * cellsI), land)
                    : land;
            }
            for (int step = 0; step <= n; step++)
            {
                double globalX = x;
                // fx and fy trace the edge in this leaf's winding: side 0 from a to b, 1 from b to
                // c, 2 from c to d, 3 from d to a.
                double fx = edge switch { 2 => 1, 0 => 0, 1 => step / (double)n, _ => 1 - step / (double)n };
                double xDouble = ((globalX + fx) / ratio - nx) * cellsI;
                double globalY = y;
                double fy = edge switch { 2 => 1 - step / (double)n, 0 => step / (double)n, 1 => 1, _ => 0 };
                double yDouble = ((globalY + fy) / ratio - ny) * cellsI;
                // Example: x 6, y 3, depth 5 beside a coarse depth-4 leaf with 8 cells gives
                // xDouble 8, its near column, and yDouble running from 4 to 8. Points between grid
                // points are interpolated along the shared edge.
                int ix = Math.Clamp((int)Math.Floor(xDouble), 0, cellsI), iy = Math.Clamp((int)Math.Floor(yDouble), 0, cellsI);
                int jx = Math.Min(ix + 1, cellsI), jy = Math.Min(iy + 1, cellsI);
                targets[step] = edge is 0 or 2
                    ? Vector3.Lerp(Point(ix, iy), Point(ix, jy), (float)(yDouble - iy))
                    : Vector3.Lerp(Point(ix, iy), Point(jx, iy), (float)(xDouble - ix));
            }
            return true;
        }
        return false;
    }

    /// <summary>Emits one water leaf: wet grid points sit at their water
    /// level, dry ones follow the land corners (optionally raised as coast),
    /// equal cells are merged greedily, and skirts close the open edges,
    /// following a coarse neighbour's edge where one was found.</summary>
    private static void EmitWaterLeaf(MeshData mesh, TextureAtlas atlas,
        PlanetaryUniverse universe, SpaceBody id, int face, int x, int y, int depth,
        WaterLeaf water, Vector3 a, Vector3 b, Vector3 c, Vector3 d, BlockType material, float light,
        double skirt, Func<int, bool> skirted, ReadOnlySpan<(Vector3, Vector3)> joins, int joinSides,
        ReadOnlySpan<Vector3> waterJoins, int waterJoinSides,
        GroundLeaf? ground, Func<PlanetVector, Vector3, Vector3>? dryCoastPoint = null,
        Func<int, bool>? plainNeighbour = null)
    {
        // The water grid and ground grid share k, so ground cells index the same cells.
        int n = 1 << depth, k = WaterCells(PatchWidth(id, depth)), side = k + 1;
        bool[] wet = water.Wet!;
        var points = new Vector3[side * side];
        var ups = new Vector3[side * side];
        float[]? raised = dryCoastPoint != null ? new float[side * side] : null;
        // i is the row along a-b and j the column along a-d; dry points are bilinear in the leaf
        // corners, and raised records how far a coast lift moved each one.
        for (int i = 0; i <= k; i++) for (int j = 0; j <= k; j++)
        {
            var direction = Direction(face, x * k + j, y * k + i, n * k);
            int index = i * side + j;
            ups[index] = direction.ToVector3();
            if (wet[index])
                points[index] = SurfaceWaterPoint(universe, id, face, direction,
                    water.Levels?[index] ?? water.Level);
            else
            {
                double u = j / (double)k, v = i / (double)k;
                double cornerA = (1 - u) * (1 - v), cornerB = (1 - u) * v;
                double cornerC = u * v, cornerD = u * (1 - v);
                points[index] = new((float)(a.X * cornerA + b.X * cornerB + c.X * cornerC + d.X * cornerD),
                                    (float)(a.Y * cornerA + b.Y * cornerB + c.Y * cornerC + d.Y * cornerD),
                                    (float)(a.Z * cornerA + b.Z * cornerB + c.Z * cornerC + d.Z * cornerD));
                if (dryCoastPoint != null)
                {
                    var raisedPoint = dryCoastPoint(direction, points[index]);
                    raised![index] = raisedPoint.Y - points[index].Y;
                    points[index] = raisedPoint;
                }
            }
        }
        // An icy floor under water is drawn as dirt.
        BlockType waterFloor = material == BlockType.Ice ? BlockType.Dirt : material;
        var dryTile = BlockRegistry.Get(waterFloor).Top;
        // Make the one-voxel land shelf uniform, just as its wet neighbour
        // remains uniformly blue.
        var bankTile = BlockRegistry.Get(BlockType.Dirt).Top;
        if (ground != null)
        {
            // With imported ground the shelf gets a fixed colour, and the dry
            // floor keeps the ground colour unless that colour is water.
            bankTile = BrickPalette.TileForColour(5);
            dryTile = ground.Common == Water ? bankTile : ground.Common;
        }
        // Cell kinds: 0 dry, 1 fully wet, 2 partly wet bank, 3 dry with a raised corner.
        var kind = new byte[k * k];
        for (int i = 0; i < k; i++) for (int j = 0; j < k; j++)
        {
            int wetCells = (wet[i * side + j] ? 1 : 0) + (wet[(i + 1) * side + j] ? 1 : 0) +
                (wet[(i + 1) * side + j + 1] ? 1 : 0) + (wet[i * side + j + 1] ? 1 : 0);
            kind[i * k + j] = (byte)(wetCells == 4 ? 1 : wetCells == 0 ? 0 : 2);
            // A fully dry cell with a raised corner is drawn as a dry shelf of
            // its own.
            if (wetCells == 0 && raised != null &&
                (raised[i * side + j] > 0 || raised[(i + 1) * side + j] > 0 ||
                 raised[(i + 1) * side + j + 1] > 0 || raised[i * side + j + 1] > 0))
                kind[i * k + j] = 3;
        }
        var used = new bool[k * k];

        // A partially wet cell is drawn as bank, a raised dry cell as floor.
        byte cell = 0;
        Tile tile = default;
        double? level = null;
        // Ground cells are indexed row j, column i, as ground shares k with this grid.
        Tile Dry(int i, int j) => ground?.Cells != null ? ground.Cells[j * k + i] : dryTile;
        Tile Bank(int i, int j) => ground != null ? (ground.Cells != null ? ground.Cells[j * k + i] : ground.Common) : bankTile;

        // Dry cells merge on an equal tile, wet ones on an equal uniform level.
        bool MatchesLand(int s, int t)
        {
            if (used[t * k + s] || kind[t * k + s] != cell) return false;
            if (cell != 1) return Dry(s, t) == tile;
            return LevelOf(water, s, t, k) == level;
        }

        // Side tiles for dry and bank strips; with imported ground the bank side uses the water
        // tile.
        var drySide = ground != null ? dryTile : BlockRegistry.Get(waterFloor).Side;
        var bankSide = ground != null ? Water : BlockRegistry.Get(BlockType.Dirt).Side;

        // Walks k segments along one edge from (i, j) in steps (di, dj) and drops a wall under
        // each segment with a raised end, down by each end's lift.
        void EmitCoastRise(int i, int j, int di, int dj)
        {
            for (int s = 0; s < k; s++)
            {
                int a0 = (j + dj*s)*side+i+di*s;
                int a1 = (j + dj*(s+1))*side+i+di*(s+1);
                if (raised![a0] <= 0 && raised[a1] <= 0) continue;
                Quad(mesh, atlas, points[a0], points[a0]-new Vector3(0,raised[a0],0),
                    points[a1]-new Vector3(0,raised[a1],0), points[a1], drySide, light * 0.9f);
            }
        }

        void Cell(int i, int j, int w, int h, Tile cellTile)
        {
            Quad(mesh, atlas, points[j * side + i], points[(j + h) * side + i],
                points[(j + h) * side + i + w], points[j * side + i + w], cellTile, light);
        }

        // Merges cells row by row into rectangles. Bank cells, raised cells and wet cells with
        // mixed levels stay single; others grow right, then down while every cell of the next row
        // matches. The shared cell, tile and level fields drive MatchesLand.
        void Greedy()
        {
            for (int i = 0; i < k; i++) for (int j = 0; j < k; j++)
            {
                if (used[i * k + j]) continue;
                cell = kind[i * k + j];
                if (cell == 2) { used[i * k + j] = true; Cell(j, i, 1, 1, Bank(j, i)); continue; }
                if (cell == 3) { used[i * k + j] = true; Cell(j, i, 1, 1, Dry(j, i)); continue; }
                tile = cell == 1 ? Water : Dry(j, i);
                level = cell == 1 ? LevelOf(water, j, i, k) : null;
                if (cell == 1 && level == null) { used[i * k + j] = true; Cell(j, i, 1, 1, tile); continue; }
                int w = 1; while (j + w < k && MatchesLand(j + w, i)) w++;
                int h = 1; while (i + h < k)
                {
                    bool same = true;
                    for (int t = 0; t < w && same; t++) same = MatchesLand(j + t, i + h);
                    if (!same) break;
                    h++;
                }
                for (int t = 0; t < h; t++) for (int s = 0; s < w; s++) used[(i + t) * k + j + s] = true;
                Cell(j, i, w, h, tile);
            }
        }
        Greedy();


        // Hangs strips under one edge from (i, j) stepping (di, dj). Bottoms follow the coarse
        // water border when one was found, else the coarse land edge for dry strips, else drop by
        // the skirt depth. Dry segments merge into one strip unless coasts are raised; segments
        // with a wet end use the bank side tile.
        void Skirt(int i, int j, int di, int dj, int edge, (Vector3 A, Vector3 B) join, ReadOnlySpan<Vector3> actualEdge)
        {
            bool Wet(int s) => wet[(j + dj * s) * side + i + di * s];
            void Strip(int from, int to, Tile stripTile, bool dry, Vector3 actualFirst, Vector3 actualSecond)
            {
                int first = (j + dj * from) * side + i + di * from;
                int second = (j + dj * to) * side + i + di * to;
                bool waterJoined = (waterJoinSides & 1 << edge) != 0;
                bool landJoined = dry && (joinSides & 1 << edge) != 0;
                Vector3 lowFirst = waterJoined ? actualFirst :
                    landJoined ? Vector3.Lerp(join.A, join.B, from / (float)k) : points[first] - ups[first] * (float)skirt;
                Vector3 lowSecond = waterJoined ? actualSecond :
                    landJoined ? Vector3.Lerp(join.A, join.B, to / (float)k) : points[second] - ups[second] * (float)skirt;
                Quad(mesh, atlas, points[first], lowFirst, lowSecond, points[second], stripTile, light * 0.9f);
            }
            int firstDry = -1;
            for (int s = 0; s < k; s++)
            {
                if (!Wet(s) && !Wet(s + 1))
                {
                    if (raised != null) Strip(s, s + 1, drySide, true, actualEdge[s], actualEdge[s + 1]);
                    else if (firstDry < 0) firstDry = s;
                    continue;
                }
                if (firstDry >= 0) { Strip(firstDry, s, drySide, true, actualEdge[firstDry], actualEdge[s]); firstDry = -1; }
                Strip(s, s + 1, bankSide, false, actualEdge[s], actualEdge[s + 1]);
            }
            if (firstDry >= 0) Strip(firstDry, k, drySide, true, actualEdge[firstDry], actualEdge[k]);
        }

        // Start corners and steps reproduce the windings a-b, b-c, c-d and d-a used by the coarse
        // joins.
        if (skirted(0)) Skirt(0, 0, 0, 1, 0, joins[0], waterJoins[..side]);
        if (skirted(1)) Skirt(0, k, 1, 0, 1, joins[1], waterJoins.Slice(side, side));
        if (skirted(2)) Skirt(k, k, 0, -1, 2, joins[2], waterJoins.Slice(2 * side, side));
        if (skirted(3)) Skirt(k, 0, -1, 0, 3, joins[3], waterJoins.Slice(3 * side, side));
        // Beside a neighbour leaf without water, raised dry banks still need
        // their walls.
        if (raised != null && plainNeighbour != null)
        {
            if (plainNeighbour(0)) EmitCoastRise(0, 0, 0, 1);
            if (plainNeighbour(1)) EmitCoastRise(0, k, 1, 0);
            if (plainNeighbour(2)) EmitCoastRise(k, k, 0, -1);
            if (plainNeighbour(3)) EmitCoastRise(k, 0, -1, 0);
        }
    }

    /// <summary>
    /// Cheap probe first: samples a coarser grid at about WaterProbeSpacing and stops at the first
    /// wet point; only then does the full grid run. Example: width 256 gives 8 probe cells, at most
    /// 81 samples, against 289 for the full 16-cell grid. The result is cached wet or not.
    /// </summary>
    private static WaterLeaf WaterProbe((int, int, int, int) key, WaterProbeContext a)
    {
        var entry = WaterEntry(key, a);
        if (entry.Probed) return entry;
        entry.Probed = true;
        // A leaf already fully probed by the flood keeps its grid.
        if (entry.Wet != null) return entry;
        int k = Math.Clamp((int)Math.Ceiling(PatchWidth(a.id, key.Item4) / WaterProbeSpacing), 1, MaximumWaterCells),
            n = 1 << key.Item4;
        for (int j = 0; j <= k && !entry.Detected; j++) for (int i = 0; i <= k && !entry.Detected; i++)
            entry.Detected = a.level!(a.id, SurfaceSampleDirection(a.universe, a.id, key.Item1, Direction(key.Item1, key.Item2 * k + i, key.Item3 * k + j, n * k))) != null;
        return entry.Detected ? WaterProbeActive(key, entry, a) : entry;
    }

    /// <summary>
    /// Samples the full (k+1)² grid once per leaf. A per-point Levels array appears only when a
    /// second distinct level is seen, prefilled with the level seen so far; dry points keep that
    /// fill value.
    /// </summary>
    private static WaterLeaf WaterProbeActive((int, int, int, int) key, WaterLeaf entry, WaterProbeContext a)
    {
        if (entry.Wet != null) return entry;
        int k = WaterCells(PatchWidth(a.id, key.Item4)), n = 1 << key.Item4;
        bool[] wet = new bool[(k + 1) * (k + 1)];
        bool any = false;
        for (int j = 0; j <= k; j++) for (int i = 0; i <= k; i++)
        {
            var sample = a.level!(a.id,
                SurfaceSampleDirection(a.universe, a.id, key.Item1, Direction(key.Item1, key.Item2 * k + i, key.Item3 * k + j, n * k)));
            if (sample is not { } levelValue) continue;
            double value = levelValue;

            if (any && value != entry.Level && entry.Levels == null)
            {
                entry.Levels = new double[(k+1)*(k+1)];
                for (int p = 0; p < entry.Levels.Length; p++) entry.Levels[p] = entry.Level;
            }
            if (entry.Levels != null) entry.Levels[j*(k+1)+i] = value;

            wet[j * (k + 1) + i] = true;
            entry.Level = value; entry.Detected = true;
            any = true;
        }
        entry.Wet = wet;
        entry.Probed = true;
        return entry;
    }

    /// <summary>
    /// Get-or-create in the per-universe water cache.
    /// </summary>
    private static WaterLeaf WaterEntry((int, int, int, int) key, WaterProbeContext a)
    {
        if (!a.cache.Leaves.TryGetValue(key, out var entry)) a.cache.Leaves[key] = entry = new WaterLeaf();
        return entry;
    }
}
