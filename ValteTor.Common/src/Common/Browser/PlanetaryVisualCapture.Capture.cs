/*
 * Builds one player's planetary scene on each call. It produces far horizon meshes for every body,
 * ordered by distance from the eye. When the eye is low enough it adds near chunk meshes around
 * the nearest body, then horizon objects and resting rockets. Per-player state lives in a Viewer
 * keyed by the local index, while the chunk cache, byte totals and runtime reference are shared by
 * all players and wiped when a different runtime instance arrives. Far meshes are built inline or
 * stepped as time-sliced jobs, and near chunks are rebuilt under per-capture build and send
 * quotas. Keys not listed this time are retired from the viewer before the result is packed with
 * the transformed game visuals.
 */
using ValteTor.Core;
using ValteTor.Render;
using System.Diagnostics;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
namespace ValteTor.Common.Browser;
public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// Only local indices 1 to 4 are accepted. legacy may be null and is replaced with an empty
    /// BrowserGameVisuals at the end. timeSeconds and reuseStableVisuals are used only by
    /// TransformVisuals.
    /// </summary>
    public PlanetaryCapture Capture(Simulation sim, PlanetaryRuntime runtime, int local,
        BrowserDisplayPreferences display, BrowserGameVisuals legacy,
        float timeSeconds = float.NaN, bool reuseStableVisuals = false)
    {
        ArgumentNullException.ThrowIfNull(sim);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(display);
        if (local is not (1 or 2 or 3 or 4))
            throw new ArgumentOutOfRangeException(nameof(local));
        // The runtime is compared by reference, so even an equivalent but distinct runtime
        // triggers the reset. Every viewer's near job is abandoned before the viewers themselves
        // are cleared.
        if (!ReferenceEquals(_runtime, runtime))
        {
            // A logical world restart replaces every body and coordinate chart. Drop the old world's
            // cached geometry so the renderer receives authoritative replacements for any shared key.
            foreach (var oldViewer in _viewers.Values) AbandonNearJob(oldViewer);
            _runtime = runtime;
            _chunks.Clear();
            _activeChunks.Clear(); _inactiveChunks.Clear(); _viewers.Clear();
            // The byte totals are sums over the chunk cache, so they must return to zero together
            // with it.
            _cachedNearBytes = _cachedNearRawBytes = _activeNearBytes = 0;
            _activeChunkCount = 0;
            _proxyTops = null;
            _proxyTopsRevision = -1;        // a new chart revision may be numerically equal to the old one
            ResetPartHorizon();
        }
        // A viewer is created lazily on the first capture for that local index, and it keeps its
        // far records, candidates and sent keys between calls.
        if (!_viewers.TryGetValue(local, out var viewer)) _viewers.Add(local, viewer = new Viewer());
        // Only genuinely absent editions lose their cache. A player on a parked planet or in orbit
        // is still in play for the embedding host, so their hierarchy must not be rebuilt per capture.
        foreach (var entry in _viewers) if (entry.Key != local && !sim.IsLocalPlayerActive(entry.Key)) ClearActiveCandidates(entry.Value, entry.Key);
        var actor = runtime.Actor(local);
        // The active city is anchored to its camera. Near meshes remain body-space so live street
        // terrain edits can rebuild exactly their chunks without duplicating the whole world.
        var eye = sim.CityStreamEye(runtime, local) ?? actor.ViewEye;
        var viewPose = sim.CityViewPose(runtime, local);
        // The origin snaps down to a multiple of 32 on each axis, for example X 70 becomes 64 and
        // X -5 becomes -32, so small camera moves keep the same origin.
        viewer.Origin = new PlanetVector(Math.Floor(eye.X / 32.0) * 32.0, Math.Floor(eye.Y / 32.0) * 32.0,
            Math.Floor(eye.Z / 32.0) * 32.0);
        // These diagnostics describe only the latest call, so they are zeroed before any work is
        // counted.
        LastBuiltChunks = 0; LastSentNearChunks = 0; LastFarPatches = 0; LastFreshNearMeshes = 0;
        LastDecodedNearMeshes = 0; LastNearMeshMilliseconds = LastFarMeshMilliseconds = 0;
        LastPendingNearChunks = 0;
        _nearWorkThisCapture = false;
        BrowserPlanetaryCoverage? coverage = null;
        int pending = 0;
        var visible = new List<BrowserPlanetaryMesh>();
        var keys = new List<string>();
        var universe = runtime.Universe;
        var native = universe.NearestBody(eye);
        // Bodies are ranked by distance, so index 0 is always the body nearest the eye and gets
        // the first budget slot.
        var ordered = BodiesByDistance(universe.Bodies, eye);
        var budgets = AllocateFarPatchBudgets(ordered.Length);
        for (int index = 0; index < ordered.Length; index++)
        {
            var body = ordered[index];
            int budget = budgets[index];
            {
                double resolution = 1.0;
                // The per-rank budget is adjusted by FarPatchBudgetFor, which receives whether
                // this body is the nearest one.
                budget = FarPatchBudgetFor(budget, index == 0, body.Id, sim.World.CustomLandscape, sim.CityOpen,
                    runtime.GroundPresentation.Enabled, display.GraphicsPreset);
                // Higher far detail applies only when the adjusted budget reaches the own-city
                // budget.
                if (budget >= OwnCityFarPatchBudget)
                    resolution = OwnCityFarDetail;
                // Time slicing of far meshes needs both a positive skyline frame budget and
                // PageFarMesh.
                bool timedFar = SkylineFrameBudgetMilliseconds > 0 && PageFarMesh;
                if (timedFar && budget >= OwnCityFarPatchBudget)
                    budget = FarMeshEconomy.Budget(budget, display.GraphicsPreset);
                var relative = eye - body.Center;
                PlanetarySurfaceView? ground = null;
                // A ground view is only built for the nearest body, when it is Earth, the
                // landscape is custom and ground presentation is enabled.
                if (index == 0 && body.Id == SpaceBody.Earth && sim.World.CustomLandscape
                    && runtime.GroundPresentation.Enabled)
                {
                    // A city view pose takes precedence, and otherwise the actor's eye, forward
                    // and up vectors form the pose.
                    var pose = viewPose
                        ?? (actor.ViewEye, actor.ViewForward, actor.ViewUp);
                    ground = new PlanetarySurfaceView(
                        runtime.GroundPresentation, pose.Item1 - body.Center, pose.Item2, pose.Item3,
                        sim.World.Height, ProtectGroundOverestimates, display.GraphicsPreset >= 2);
                }
                // Without a ground view the revision is 0, so records built without ground still
                // compare equal.
                long groundRevision = ground is null ? 0L : runtime.GroundPresentationRevision;
                var groundView = ground?.Key ?? default;
                // Distance above the nominal surface, clamped so an eye below the radius counts as
                // zero.
                var distance = Math.Max(0, relative.Length - body.Radius);
                // A retained far mesh is valid only for its quantized vertex origin. Sliding the eye across
                // that whole cell shares one cache entry, which is what makes quick camera sweeps usable.
                double scale = timedFar ? FarMeshEconomy.CellScale(display.GraphicsPreset) : 1.0;
                // The cell grows with distance: at 1280 or less it is 32, at 10000 it is 250, and
                // both are then multiplied by the economy scale.
                double cellSize = Math.Max(32.0, distance * 0.025) * scale;
                var view = new PlanetVector(Math.Floor(relative.X / cellSize) * cellSize,
                    Math.Floor(relative.Y / cellSize) * cellSize, Math.Floor(relative.Z / cellSize) * cellSize);
                if (!viewer.Far.TryGetValue(body.Id, out var record))
                    viewer.Far.Add(body.Id, record = new FarEntry());
                long now = Environment.TickCount64;
                // The ground counts as changed when the surface revision moved, the eye's cell
                // drifted more than half a cell from the stored one, or the ground revision or
                // ground view key differs.
                bool groundChanged = !(record.Revision == universe.SurfaceRevision
                    && PlanetVector.Distance(view, record.ViewCell) <= cellSize * 0.5
                    && record.GroundPresentationRevision == groundRevision
                    && record.GroundView == groundView);
                // A missing mesh or a budget change forces a rebuild. Other changes wait out a
                // minimum interval, 250 ms when not timed, so a change at 1100 ms after a build at
                // 1000 ms waits until 1250 ms.
                bool rebuild = record.Mesh is null || record.Budget != budget ||
                    (groundChanged
                        && now - record.BuiltMillis >= (timedFar ? FarMeshEconomy.MinRebuildMilliseconds(display.GraphicsPreset) : 250));
                long farStart = Stopwatch.GetTimestamp();
                // A running job survives only while its universe, surface revision, ground inputs
                // and budget still match. Its cell is not compared, so eye movement alone does not
                // restart it.
                if (record.Job is { } job)
                {
                    // Abandon superseded work before spending any of this frame's remaining slice.
                    if (ReferenceEquals(record.JobUniverse, universe)
                        && record.JobRevision == universe.SurfaceRevision
                        && record.JobGroundRevision == groundRevision
                        && record.JobGroundView == groundView
                        && record.JobBudget == budget)
                    {
                        // The running job still matches; keep advancing it.
                    }
                    else
                    {
                        job.Dispose();
                        record.Job = null;
                    }
                }
                // The synchronous path covers untimed mode and also timed mode when no mesh exists
                // or the budget changed, so a first or re-budgeted horizon is never deferred to a
                // job.
                if (!timedFar || (rebuild && record.Job is null && (record.Mesh is null || record.Budget != budget)))
                {
                    // In untimed mode a job left over from timed mode is discarded before the
                    // inline build.
                    if (record.Job is not null)
                    {
                        record.Job.Dispose();
                        record.Job = null;
                    }
                    if (rebuild)
                    {
                        var packed = PlanetarySurfaceLod.BuildPacked(
                            universe, body.Id, relative, _atlas, budget, resolution, ground);
                        FinishFarMesh(record, body, local, packed, universe, budget,
                            view, groundView, groundRevision, now);
                    }
                }
                else
                {
                    // A live cached horizon remains attached while a requested replacement is
                    // extracted off-frame, so a pan cannot expose a missing-surface frame.
                    if (rebuild && record.Job is null)
                    {
                        // The job's inputs are stored so later captures can test whether it is
                        // superseded, and so completion records what the mesh was really built
                        // for.
                        record.Job = PlanetarySurfaceLod.BeginBuild(
                            universe, body.Id, relative, _atlas, budget, resolution, ground);
                        record.JobUniverse = universe;
                        record.JobRevision = universe.SurfaceRevision;
                        record.JobGroundRevision = groundRevision;
                        record.JobGroundView = groundView;
                        record.JobBudget = budget;
                        record.JobCell = view;
                    }
                    if (record.Job is not null)
                    {
                        // The slice deadline is the far start plus budget milliseconds times the
                        // slice fraction, in stopwatch ticks. For example, an 8 ms budget with a
                        // fraction of 0.5 allows 4 ms.
                        long slice = farStart + (long)(SkylineFrameBudgetMilliseconds
                            * FarMeshEconomy.SliceFraction(display.GraphicsPreset) * Stopwatch.Frequency / 1000);
                        bool done;
                        // The do-while always runs at least one step, even when the slice has
                        // already elapsed. On an exception the job is disposed and cleared before
                        // rethrowing, so the next capture starts a fresh one.
                        try { do done = record.Job.Step(); while (!done && Stopwatch.GetTimestamp() < slice); }
                        catch { record.Job.Dispose(); record.Job = null; throw; }
                        if (done)
                        {
                            var packed = PlanetarySurfaceLod.Pack(record.Job.Mesh, _atlas);
                            // The stored job inputs are recorded rather than the current ones. Any
                            // drift since the job began then shows up as a ground change on the
                            // next capture.
                            FinishFarMesh(record, body, local, packed, universe, record.JobBudget,
                                record.JobCell, record.JobGroundView, record.JobGroundRevision, now);
                            record.Job.Dispose();
                            record.Job = null;
                        }
                    }
                }
                LastFarMeshMilliseconds += (Stopwatch.GetTimestamp() - farStart) * 1000.0 / Stopwatch.Frequency;
                // The far key is listed on every capture so the horizon is kept live even when
                // nothing is resent.
                keys.Add(record.Mesh!.Key);
                Send(record.Mesh, viewer, visible);
            }
        }
        // View distance is clamped to 3 through 28 chunks.
        int radius = Math.Clamp(display.ViewDistance, 3, 28);
        int verticalRadius = radius;
        // Near terrain is gathered only close to the surface, for example within 320 of altitude
        // when the radius is 8.
        if (universe.Altitude(eye) <= verticalRadius * 16 + 192)
        {
            {
                var p = eye - native.Center;
                PlanetarySurfaceChart chart = default;
                Vector3 originalEye = default;
                // A chart is used only when one exists for the nearest body and its mid-height
                // centre lies within the vertical reach plus world height, plus the chart extent
                // when Half is positive.
                bool liftedChart = sim.World.TryGetNearestSurfaceChart(native.Id, eye, out chart)
                    && PlanetVector.Distance(eye, chart.ToGlobal(new Vector3(
                        chart.CenterX, sim.World.Height * 0.5f, chart.CenterZ)))
                    < verticalRadius * 16 + sim.World.Height + 64 + (chart.Half > 0 ? chart.Extent : 0);
                // On the moon base chart the vertical radius is capped further.
                if (liftedChart && sim.World.MoonBaseChart is { } moonBaseChart && chart == moonBaseChart)
                    verticalRadius = Math.Min(verticalRadius, MoonBaseNearTerrainRadius);
                // Legacy city mode needs a legacy-compatible actor that maps back to original
                // coordinates on the same body at Y of at least 2.12. A lifted chart overrides it.
                bool legacyCity = actor.IsLegacyCompatible
                    && runtime.Legacy.TryToOriginal(eye, out originalEye, out var originalBody)
                    && originalBody == native.Id && originalEye.Y >= 2.12;
                if (liftedChart) legacyCity = false;
                // A Y of int.MinValue marks a whole column rather than a cubic chunk, and the rest
                // of this method branches on that marker.
                var center = legacyCity
                    ? new ChunkAddress(native.Id, FloorChunk(originalEye.X), int.MinValue, FloorChunk(originalEye.Z))
                    : new ChunkAddress(native.Id, FloorChunk(p.X), FloorChunk(p.Y), FloorChunk(p.Z));
                // The loaded count ties the candidate list to the loaded chunk count in legacy
                // mode or to the chart revision in chart mode. checked makes an oversized revision
                // throw instead of wrapping.
                int loadedCount = legacyCity
                    ? sim.World.Chunks.Count() : liftedChart ? checked((int)sim.World.SurfaceChartRevision) : -1;
                // Candidates are recomputed only when centre, radius or loaded count changes.
                // Otherwise the ranked list from an earlier capture is reused as is.
                if (center != viewer.Center || verticalRadius != viewer.Radius || loadedCount != viewer.LoadedLegacyCount)
                {
                    viewer.Center = center; viewer.Radius = verticalRadius; viewer.LoadedLegacyCount = loadedCount; viewer.Candidates.Clear();
                    if (legacyCity)
                    {
                        for (int dx = -verticalRadius; dx <= verticalRadius; dx++)
                            for (int dz = -verticalRadius; dz <= verticalRadius; dz++)
                            {
                                int cz = center.X + dz, cx = center.Z + dx;
                                // Both grid coordinates must lie in 0 to 1023, the chunk must
                                // exist, and the block at its centre must belong to the nearest
                                // body.
                                if (cz < 0 || cx < 0 || cz >= 1024 || cx >= 1024 || sim.World.ChunkAt(cz, cx) is null) continue;
                                if (sim.World.SpaceBodyAt(cz * 16 + 8, cx * 16 + 8) != native.Id) continue;
                                viewer.Candidates.Add(new ChunkAddress(native.Id, cz, int.MinValue, cx));
                            }
                        // Columns are ordered by squared horizontal chunk distance from the
                        // centre, nearest first.
                        viewer.Candidates.Sort((a, b) => ((a.X - center.X) * (a.X - center.X) + (a.Z - center.Z) * (a.Z - center.Z))
                            .CompareTo((b.X - center.X) * (b.X - center.X) + (b.Z - center.Z) * (b.Z - center.Z)));
                    }
                    else
                    {
                        // The dominant axis of the eye offset is the surface normal, and ties
                        // favour Y, then X. For example (100, 100, 50) picks Y.
                        int normal = Math.Abs(p.Y) >= Math.Abs(p.X) && Math.Abs(p.Y) >= Math.Abs(p.Z) ? 1
                            : Math.Abs(p.X) >= Math.Abs(p.Z) ? 0 : 2;
                        double relativeNormal = normal == 0 ? p.X : normal == 1 ? p.Y : p.Z;
                        int horizonSign = relativeNormal >= 0 ? 1 : -1;
                        // The surface shell is added only when the eye is no deeper than the
                        // vertical reach plus 192 below the nominal radius.
                        if (p.Length >= native.Radius - verticalRadius * 16.0 - 192)
                            for (int ua = -verticalRadius; ua <= verticalRadius; ua++)
                                for (int ub = -verticalRadius; ub <= verticalRadius; ub++)
                                {
                                    // u and v are the two tangent-axis chunk coordinates, so the
                                    // shell spans a (2r+1) by (2r+1) grid on the face.
                                    int u = normal == 0 ? center.Y + ub : center.X + ub;
                                    int v = normal == 2 ? center.Y + ua : center.Z + ua;
                                    double base0 = u * 16 + 8, base1 = v * 16 + 8;
                                    // side is the squared height left along the normal. Cells
                                    // whose centre lies outside the sphere's silhouette are
                                    // skipped.
                                    double side = native.Radius * native.Radius - base0 * base0 - base1 * base1;
                                    if (side <= 0) continue;
                                    double radial = horizonSign * Math.Sqrt(side);
                                    var rel = normal == 0 ? new PlanetVector(radial, base0, base1)
                                        : normal == 1 ? new PlanetVector(base0, radial, base1)
                                        : new PlanetVector(base0, base1, radial);
                                    double surface = universe.SurfaceRadius(native.Id, rel);
                                    // The height is recomputed with the actual surface radius in
                                    // that direction, clamped at zero for points past the
                                    // silhouette.
                                    radial = horizonSign * Math.Sqrt(Math.Max(0, surface * surface - base0 * base0 - base1 * base1));
                                    int bias = FloorChunk(radial);
                                    // Seven chunks along the normal, centred on the surface chunk,
                                    // are queued for each tangent cell.
                                    for (int k = -3; k <= 3; k++)
                                        viewer.Candidates.Add(normal == 0 ? new ChunkAddress(native.Id, bias + k, u, v)
                                            : normal == 1 ? new ChunkAddress(native.Id, u, bias + k, v)
                                            : new ChunkAddress(native.Id, u, v, bias + k));
                                }
                        // A 5 by 5 by 5 block around the centre is always added, which covers
                        // nearby chunks off the shell such as those under the eye.
                        for (int vv = -2; vv <= 2; vv++)
                            for (int n = -2; n <= 2; n++)
                                for (int u = -2; u <= 2; u++)
                                    viewer.Candidates.Add(new ChunkAddress(native.Id,
                                        center.X + u, center.Y + n, center.Z + vv));
                        if (liftedChart)
                        {
                            // Native chunks covered by the chart are replaced by chart columns
                            // near the camera in original coordinates. The span is unbounded when
                            // Half is not positive.
                            viewer.Candidates.RemoveAll(c => chart.ContainsNativeChunk(
                                c.X, c.Y, c.Z, sim.World.Height));
                            var cameraOriginal = chart.ToOriginal(eye);
                            int spanRadius = chart.Half > 0 ? verticalRadius * 16 + 16 : int.MaxValue;
                            // Shifting by 4 converts block bounds to chunk indices, and the maxima
                            // are exclusive.
                            for (int wx = chart.MinX >> 4; wx < chart.MaxX >> 4; wx++)
                                for (int wz = chart.MinZ >> 4; wz < chart.MaxZ >> 4; wz++)
                                    if (Math.Abs(wx * 16 + 8 - cameraOriginal.X) <= spanRadius
                                        && Math.Abs(wz * 16 + 8 - cameraOriginal.Z) <= spanRadius)
                                        viewer.Candidates.Add(new ChunkAddress(native.Id, wx, int.MinValue, wz));
                        }
                        // Distinct drops duplicates from overlapping shells. Columns rank by
                        // distance from the eye to their chart position at originalEye.Y, other
                        // chunks by Priority, and OrderBy keeps equal ranks in insertion order.
                        var ranked = viewer.Candidates.Distinct().Select(c => (c,
                            c.Y == int.MinValue ? PlanetVector.Distance(chart.ToGlobal(new Vector3(
                                    c.X * 16 + 8, originalEye.Y, c.Z * 16 + 8)), eye) : Priority(c, p))).OrderBy(c => c.Item2).ToArray();
                        viewer.Candidates.Clear(); viewer.Candidates.AddRange(ranked.Select(c => c.c));
                    }
                    SetActiveCandidates(viewer, local);
                }
                // An untimed capture builds the full quota only while the previous backlog exceeds
                // the threshold, otherwise just one chunk.
                int desired = viewer.PendingNear > NearBacklogForFullQuota ? NewChunksPerCapture : 1;
                bool graphicsTimed = SkylineFrameBudgetMilliseconds > 0;
                bool spendTimeSlice = false;
                long nearSliceStarted = 0;
                if (graphicsTimed)
                {
                    desired = NewChunksPerCapture;
                    // Despite its name this holds the deadline tick, and a large backlog stretches
                    // the slice by NearBacklogSliceFactor.
                    nearSliceStarted = Stopwatch.GetTimestamp()
                        + (long)(SkylineFrameBudgetMilliseconds * (viewer.PendingNear > NearBacklogForFullQuota ? NearBacklogSliceFactor : 1)
                            * NearMeshEconomy.SliceFraction(display.GraphicsPreset) * Stopwatch.Frequency / 1000);
                }
                // Candidates are visited in ranked order, so the nearest chunks use the build and
                // send quotas first.
                foreach (var c in viewer.Candidates)
                {
                    if (!_chunks.TryGetValue(c, out var entry))
                    {
                        // Once the quota or time slice is spent, unseen chunks get no cache entry
                        // and are counted as pending.
                        if (LastBuiltChunks >= desired || (graphicsTimed && spendTimeSlice)) { pending++; continue; }
                        // A minimum stamp marks the entry as never built. The entry joins the
                        // inactive list unless the chunk is active, in which case the active count
                        // grows.
                        _chunks.Add(c, entry = new ChunkEntry { Stamp = long.MinValue });
                        if (_activeChunks.ContainsKey(c)) _activeChunkCount++;
                        else entry.InactiveNode = _inactiveChunks.AddLast(c);
                    }
                    long stamp = ChunkStamp(c, runtime);
                    // Toggling light effects makes every cached chunk stale as well.
                    bool stale = entry.Stamp != stamp || entry.Lighting != display.LightEffectsEnabled;
                    BrowserPlanetaryMesh? rewrittenOpaque = null, rewrittenBlend = null;
                    if (stale && sim.World.StreamColumnsWaiting && c.Y == int.MinValue && NeighbourOnItsWay(sim.World, c))
                    { pending++; continue; }             // do not bake a neighbourhood snapshot as terrain
                    // Building stops once the quota is reached or a timed column step has used up
                    // the slice.
                    if (stale && LastBuiltChunks < desired && !(graphicsTimed && spendTimeSlice))
                    {
                        long buildStart = Stopwatch.GetTimestamp();
                        // Columns may still be part of the discovery freeze. Do not advance the column
                        // revision marker until this specific job completes and its patch is installed.
                        long columnStamp = stamp;
                        bool nearBuilt = true;
                        _nearWorkThisCapture = true;
                        MeshData sliced;
                        PlanetVector slicedCenter;
                        if (graphicsTimed && c.Y == int.MinValue)
                        {
                            // Timed columns advance incrementally, and any unfinished step or
                            // passed deadline stops further builds in this capture.
                            nearBuilt = StepNearColumn(viewer, sim, runtime, c, display.LightEffectsEnabled,
                                stamp, nearSliceStarted, out sliced, out slicedCenter, out columnStamp);
                            spendTimeSlice = !nearBuilt || Stopwatch.GetTimestamp() >= nearSliceStarted;
                        }
                        else if (c.Y == int.MinValue)
                        {
                            var next = BuildLegacyColumn(sim, runtime, c, display.LightEffectsEnabled);
                            sliced = next.Item1; slicedCenter = next.Item2;
                        }
                        else
                        {
                            // Native chunks build in one call, centred at the body centre plus
                            // chunk coordinates times 16.
                            sliced = PlanetaryMeshBuilder.BuildChunk(universe, c.Body, c.X, c.Y, c.Z, _atlas, _compactBrickStuds);
                            var body = PlanetaryUniverse.Body(c.Body);
                            slicedCenter = body.Center + new PlanetVector(c.X * 16.0, c.Y * 16.0, c.Z * 16.0);
                        }
                        if (nearBuilt)
                        {
                            // Keys encode body, coordinates and layer, so a rebuilt chunk reuses
                            // its keys and replaces the earlier meshes.
                            var opaqueKey = $"planet:{(int)c.Body}:{c.X}:{c.Y}:{c.Z}:o";
                            var blendKey = $"planet:{(int)c.Body}:{c.X}:{c.Y}:{c.Z}:b";
                            long beforeBytes = entry.RetainedBytes, beforeRaw = entry.RawBytes;
                            // The ground stud range is passed only when start is non-negative and
                            // end exceeds it, for example start 10 and end 25 give offset 10 and
                            // count 15. Otherwise 0 and 0 are passed.
                            entry.Opaque = RetainNearMesh(entry.Opaque, opaqueKey, slicedCenter, sliced.Opaque,
                                sliced.OpaqueIdx, out rewrittenOpaque, false, sliced.BrickStuds.Count == 0 ? null
                                    : sliced.BrickStuds.ToArray(), sliced.BrickObjects.Count == 0 ? null
                                        : sliced.BrickObjects.ToArray(),
                                sliced.GroundStudStart >= 0 && sliced.GroundStudEnd > sliced.GroundStudStart ? sliced.GroundStudStart : 0,
                                sliced.GroundStudStart >= 0 && sliced.GroundStudEnd > sliced.GroundStudStart ? sliced.GroundStudEnd - sliced.GroundStudStart : 0);
                            entry.Blend = RetainNearMesh(entry.Blend, blendKey, slicedCenter, sliced.Blend,
                                sliced.BlendIdx, out rewrittenBlend, true, null, null,
                                0, 0);
                            // For part-world columns the built mesh is handed back through
                            // ReturnMesh once both layers have been retained.
                            if (sim.World.PartWorld is not null && c.Y == int.MinValue)
                                ReturnMesh(sliced);
                            // Byte changes flow into the cache totals, and into the active total
                            // only when the chunk is active.
                            long delta = entry.RetainedBytes - beforeBytes;
                            _cachedNearBytes += delta;
                            _cachedNearRawBytes += entry.RawBytes - beforeRaw;
                            if (_activeChunks.ContainsKey(c)) _activeNearBytes += delta;
                            // Timed columns record the stamp their step reported, per the note
                            // above, while other builds take a fresh stamp.
                            entry.Stamp = graphicsTimed && c.Y == int.MinValue ? columnStamp : ChunkStamp(c, runtime);
                            entry.Version = NextVersion(); entry.Lighting = display.LightEffectsEnabled; LastBuiltChunks++;
                            stale = false;
                        }
                        LastNearMeshMilliseconds += (Stopwatch.GetTimestamp() - buildStart) * 1000.0 / Stopwatch.Frequency;
                    }
                    // At most two chunks are transported per capture. Others needing a send are
                    // deferred and counted as pending.
                    bool needsSend = NeedsSend(entry.Opaque, viewer) || NeedsSend(entry.Blend, viewer);
                    bool deferTransport = needsSend && LastSentNearChunks >= 2;
                    if (stale || deferTransport) pending++;
                    if (needsSend && !deferTransport)
                    {
                        if (entry.Opaque is not null) Send(entry.Opaque, viewer, visible, rewrittenOpaque);
                        if (entry.Blend is not null) Send(entry.Blend, viewer, visible, rewrittenBlend);
                        LastSentNearChunks++;
                    }
                    // Only meshes the viewer has actually received keep their keys live, so an
                    // unsent mesh does not stay listed.
                    if (entry.Opaque is not null && viewer.Sent.ContainsKey(entry.Opaque.Key)) keys.Add(entry.Opaque.Key);
                    if (entry.Blend is not null && viewer.Sent.ContainsKey(entry.Blend.Key)) keys.Add(entry.Blend.Key);
                }
                // Coverage is computed in legacy mode with 128 added to the world height,
                // otherwise from the eye offset.
                coverage = legacyCity
                    ? LegacyCoverage(viewer, runtime, sim.World.Height + 128)
                    : NativeCoverage(viewer, runtime, p);
            }
        }
        else { AbandonNearJob(viewer); ClearActiveCandidates(viewer, local); }
        // The backlog stored on the viewer decides the next capture's build quota and slice
        // length.
        LastPendingNearChunks = pending; viewer.PendingNear = pending;
        long authoredFiniteGroundStarted = Stopwatch.GetTimestamp();
        // Time spent on horizon objects and resting rockets is counted under far-mesh
        // milliseconds.
        CaptureHorizonObjects(sim, runtime, viewer, local, eye, radius, display, visible, keys);
        CaptureRestingRockets(runtime, actor, local, display, viewer, visible, keys);
        LastFarMeshMilliseconds += (Stopwatch.GetTimestamp() - authoredFiniteGroundStarted)
            * 1000.0 / Stopwatch.Frequency;
        // Both sets are shared buffers cleared on each use. Every sent key not listed in this
        // capture is dropped from the viewer's sent map.
        var live = _keptKeys; live.Clear();
        foreach (var key in keys) live.Add(key);
        var retired = _retiredKeys; retired.Clear();
        foreach (string key in viewer.Sent.Keys) if (!live.Contains(key)) retired.Add(key);
        foreach (string key in retired) viewer.Sent.Remove(key);
        retired.Clear();
        // Inactive chunks are trimmed only after this capture's keys have been retired.
        TrimInactiveChunks();
        var updated = TransformVisuals(sim, runtime, local, display, legacy ?? new BrowserGameVisuals(),
            viewer, timeSeconds, reuseStableVisuals);
        var value = new BrowserPlanetaryVisuals { Origin = Point(viewer.Origin) };
        // The eye is expressed relative to the snapped origin and prefers the city view pose.
        value.Eye = Relative(viewPose?.Item1 ?? sim.PlanetaryViewEye(actor, local), viewer.Origin);
        value.Forward = Vector(viewPose?.Item2 ?? actor.ViewForward); value.Up = Vector(viewPose?.Item3 ?? actor.ViewUp);
        // Surface up comes from the body nearest the actor, which can differ from the body nearest
        // the eye.
        var actorBody = runtime.Universe.NearestBody(actor.Position); value.SurfaceUp = Vector(actorBody.Up(actor.Position));
        // Distant component status is reported only for the Parts edition and is null otherwise.
        value.DistantComponents = sim.Edition != WorldEdition.Parts ? null
            : new BrowserDistantComponentStatus(DistantComponentBudgetForLayout(sim.PartsLayoutVersion),
                LastActivePartHorizonBytes, LastVisibleAuthoredBuildings,
                LastCompleteAuthoredBuildings, LastPartHorizonOverflowRegions,
                LastPartHorizonDetailDeferrals) { BackgroundDeferrals = LastPartHorizonBackgroundDeferrals };
        // Camera mode is 1 in a cockpit, 2 when mounted without one, and 0 otherwise.
        value.Far = 25000000; value.CameraMode = actor.Mounted ? actor.Cockpit ? 1 : 2 : 0;
        value.Coverage = coverage; value.PendingChunks = pending;
        value.PendingDistantRegions = sim.Edition == WorldEdition.Parts ? LastPendingPartHorizonRegions : 0;
        value.Meshes = visible.ToArray(); value.Keys = keys.ToArray();
        value.RealTown = RealTownVisual(sim, runtime, native.Id, local);
        return new PlanetaryCapture(value, updated);
    }
}
