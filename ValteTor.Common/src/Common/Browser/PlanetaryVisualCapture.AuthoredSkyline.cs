/*
 * Picks which distant city buildings to draw for one viewer on Earth, builds or reuses their
 * region meshes within a byte budget, and sends the active ones to the viewer.
 * CaptureAuthoredSkyline rebuilds its building index when the part world's revision changes. It
 * caches a view selection per local player and reuses a settled result when the quantised view
 * snapshot still matches. In-view buildings are admitted whole, only once every region has a mesh.
 * When the skyline is complete, nearby detail regions are upgraded nearest first. Per-player
 * dictionaries keep compaction, deferral and settled state between captures, and _skylineSizes
 * carries set sizes forward as capacity hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    private void CaptureAuthoredSkyline(Simulation sim, PlanetaryRuntime runtime, Viewer viewer, PlanetVector eye, int radius, BrowserDisplayPreferences display, List<BrowserPlanetaryMesh> updates, List<string> keys)
    {
        // Status counters describe only this capture, so they start at zero;
        // LastBuiltPartHorizonRegions is also the build count that changedLimit caps further down.
        LastPartHorizonOverflowRegions = 0; LastPendingPartHorizonRegions = 0; LastBuiltPartHorizonRegions = 0;
        LastPartHorizonDetailDeferrals = LastPartHorizonBackgroundDeferrals = 0;
        LastCompleteAuthoredBuildings = 0; LastVisibleAuthoredBuildings = 0; LastActivePartHorizonBytes = 0;
        _regionJobStepped = false;
        // Players who are no longer active keep their state object, but nothing stays active for
        // them.
        foreach (var (id, otherState) in _partHorizonViews) if (!sim.IsLocalPlayerActive(id)) otherState.Active.Clear();
        // First throws if the viewer is not in _viewers, so the viewer must be registered before a
        // capture.
        var local = _viewers.First(pair => pair.Value == viewer).Key;
        if (!_partHorizonViews.TryGetValue(local, out var state)) _partHorizonViews[local] = state = new(); state.Active.Clear();
        Vector3 original = default; SpaceBody body = default;
        // Distant terrain off, no parts source or part world, an eye that cannot be mapped back, a
        // body other than Earth, or an altitude above 2048 all end the capture with nothing active
        // for this player.
        if (!display.DistantTerrain || sim.World.PartsTerrainSource is not { } source || sim.World.PartWorld is not { } parts
            || !runtime.Legacy.TryToOriginal(eye, out original, out body) || body != SpaceBody.Earth || runtime.Universe.Altitude(eye) > 2048.0)
        { AbandonRegionJob(); return; }
        long workingBudget = DistantComponentBudgetForLayout(sim.PartsLayoutVersion);
        // The building index depends only on the part world, so it is rebuilt when parts.Revision
        // moves or on the first call.
        if (_partHorizonIndexRevision != parts.Revision || _skylineBuildings is null)
        {
            var buildings = source.AuthoredSkylineBuildings.ToList();
            foreach ((int cx, int cz) in parts.EditedChunks.Select(address => (address.ChunkX, address.ChunkZ)).Distinct())
            {
                // Chunks are 32 units wide and the query box is 608 high; chunk (2, -1) gives the
                // box (64, 0, -32) to (96, 608, 0).
                int baseX = cx * 32, baseZ = cz * 32;
                BrickPartPlacement[] edited = [.. parts.QueryParts(new(baseX, 0, baseZ), new(baseX + 32, 608, baseZ + 32)).Where(placement => placement.Collidable)];
                // An edited chunk with no collidable part adds no building.
                if (edited.Length == 0) continue;
                Vector3 min = edited[0].Bounds.Min, max = edited[0].Bounds.Max;
                foreach (var edit in edited) { min = Vector3.Min(min, edit.Bounds.Min); max = Vector3.Max(max, edit.Bounds.Max); }
                var region = new BrickAuthoredSkylineRegion(cx, cz, min, max);
                // The "edited:" prefix is what IsSettledSkylineTexture and the background deferral
                // rules below test for.
                buildings.Add(new($"edited:{cx}:{cz}", "Eigen bouwwerk", min, max, [region]));
            }
            _skylineBuildings = buildings; _partHorizonIndexRevision = parts.Revision; _partHorizonRegions.Clear();
            // A region covers two by two chunks; Math.Floor keeps negatives right, so chunk -1
            // maps to region -1 and chunk 3 to region 1.
            foreach (var chunk in source.AuthoredChunks.Concat(parts.EditedChunks)) _partHorizonRegions.Add(((int)Math.Floor(chunk.Item1 / 2.0), (int)Math.Floor(chunk.Item2 / 2.0)));
            // Also adds the sixteen by sixteen block of regions 248 to 263 on both axes.
            const int centre = 256; for (int x = centre - 8; x < centre + 8; x++) for (int z = centre - 8; z < centre + 8; z++) _partHorizonRegions.Add((x, z));
        }
        var poseForward = sim.CityViewPose(runtime, local)?.Item2 ?? runtime.Actor(local).ViewForward;
        var forward = Vector3.Normalize(poseForward.ToVector3());
        // The eye is quantised to 32 unit cells: X = -5 gives floor(-0.16) = -1.
        var viewStamp = ((int)Math.Floor(original.X / 32f), (int)Math.Floor(original.Z / 32f), radius, parts.Revision, sim.World.EditRevision, _partHorizonBytes);
        // Heading is rounded to steps of pi/16 and pitch to sixths. Facing (1, 0, 0) gives atan2 =
        // pi/2, so viewClass is 8.
        int viewClass = (int)MathF.Round(MathF.Atan2(forward.X, forward.Z) * 16 / MathF.PI), viewPitch = (int)MathF.Round(forward.Y * 6);
        object viewSnapshot = (viewStamp, viewClass, viewPitch, viewer.ActiveCandidates.Count, display.FovDeg, workingBudget);
        // The fast path needs an equal snapshot and a live mesh for every region stored when the
        // view last settled. Tuples compare by value, so a fresh tuple equals the stored one.
        if (_skylineSettled.TryGetValue(local, out var settled) && settled.Item1.Equals(viewSnapshot) && settled.Item2.All(address => _partHorizon.TryGetValue(address, out var ready) && ready.Mesh is not null))
        {
            AbandonRegionJob();
            long touchedSnapshot = Environment.TickCount64;
            // Settled regions are re-marked active and re-sent, and Used is stamped with the
            // current tick count.
            foreach (var address in settled.Item2) { state.Active.Add(address); var ready = _partHorizon[address]; ready.Used = touchedSnapshot; keys.Add(ready.Mesh!.Key); Send(ready.Mesh!, viewer, updates); }
            LastVisibleAuthoredBuildings = settled.Item3; LastCompleteAuthoredBuildings = settled.Item4; LastActivePartHorizonBytes = settled.Item5; return;
        }
        // FovDeg is clamped to 45 to 110 and halved into radians. At 90 degrees, tan = 1, atan(4)
        // = 1.326, plus 0.1 gives 1.426 rad, so cone = cos(1.426), about 0.145.
        double tan = Math.Tan(Math.Clamp(display.FovDeg, 45, 110) * Math.PI / 360.0), angularRadius = Math.Atan(tan * 4.0) + 0.1;
        float cone = (float)Math.Cos(Math.Min(Math.PI / 2, angularRadius));
        var skyline = new SkylineView { capture = this, original = original, forward = forward, cone = cone, workingBudget = workingBudget, local = local, viewer = viewer, body = body, sim = sim, parts = parts };
        // Source is compared by reference, so replacing _skylineBuildings above forces a new
        // selection, as does any exact change of eye, forward, FOV, radius or revision.
        if (!_skylineSelections.TryGetValue(local, out var selection) || selection.Source != _skylineBuildings || selection.Eye != original || selection.Forward != forward || selection.Fov != display.FovDeg || selection.Radius != radius || selection.Parts != parts.Revision || selection.World != sim.World.EditRevision)
        {
            var candidates = new List<BrickAuthoredSkylineBuilding>(_skylineBuildings.Count); var nearness = new List<float>(_skylineBuildings.Count);
            // Nearness is the squared distance from the eye to the closest point of the building's
            // box, so it is 0 when the eye is inside.
            foreach (var building in _skylineBuildings) if (skyline.IsInView(building)) { candidates.Add(building); nearness.Add(Vector3.DistanceSquared(original, Vector3.Clamp(original, building.Min, building.Max))); }
            // When two centres sit equally far along forward, the lower SkylineScore goes first
            // and then the smaller nearness.
            int[] order = StableOrder(candidates.Count, (a, b) => { float d = MathF.Abs(Vector3.Dot(SkylineCentre(candidates[b]) - SkylineCentre(candidates[a]), forward)); if (d != 0) return d.CompareTo(0f); int score = SkylineScore(candidates[a]).CompareTo(SkylineScore(candidates[b])); return score != 0 ? score : nearness[a].CompareTo(nearness[b]); });
            var sorted = new BrickAuthoredSkylineBuilding[order.Length]; for (int i = 0; i < order.Length; i++) sorted[i] = candidates[order[i]];
            // The counts from the previous capture, saved at the end of this method, serve only as
            // initial capacities.
            var requiredRegions = new HashSet<(int, int)>(_skylineSizes.Item1, CellComparer.Instance);
            var mandatoryRegions = new HashSet<(int, int)>(_skylineSizes.Item2, CellComparer.Instance);
            foreach (var building in sorted)
            {
                bool settledTexture = IsSettledSkylineTexture(building);
                foreach (var slice in building.Regions)
                {
                    // Required collects every region of every in-view building. Mandatory keeps
                    // only the authored ones, which are never deferred.
                    requiredRegions.Add((slice.X, slice.Z));
                    if (settledTexture) mandatoryRegions.Add((slice.X, slice.Z));
                }
            }
            selection = new(_skylineBuildings, original, forward, display.FovDeg, radius, parts.Revision, sim.World.EditRevision, sorted, requiredRegions, mandatoryRegions);
            _skylineSelections[local] = selection; AuthoredSkylineSelectionBuilds++;
        }
        var visibleCandidates = selection.Visible; var required = selection.Required;
        var mandatory = selection.Mandatory;
        // Active candidates with Y equal to int.MinValue on this body are mapped to regions with
        // the same two-chunk floor.
        var detailMatchesSnapshot = new HashSet<(int, int)>(_skylineSizes.Item3, CellComparer.Instance);
        foreach (var address in viewer.ActiveCandidates)
            if (address.Body == body && address.Y == int.MinValue)
                detailMatchesSnapshot.Add(((int)Math.Floor(address.X / 2.0), (int)Math.Floor(address.Z / 2.0)));
        // Regions that only edited buildings need are dropped, so their churn does not count as a
        // view change.
        detailMatchesSnapshot.RemoveWhere(region => required.Contains(region) && !mandatory.Contains(region));
        // Any change in the stamp or in either region set means the view moved.
        bool viewChanged = !_skylineViewStamps.TryGetValue(local, out var lastViewStamp) || lastViewStamp != viewStamp
            || !_skylineViewRegions.TryGetValue(local, out var lastView) || !lastView.Item1.SetEquals(required) || !lastView.Item2.SetEquals(detailMatchesSnapshot);
        _skylineViewRegions[local] = (required, detailMatchesSnapshot);
        if (!_skylineCompactions.TryGetValue(local, out var compact)) _skylineCompactions[local] = compact = new(CellComparer.Instance);
        if (!_skylineDetailDeferred.TryGetValue(local, out var deferredDetails)) _skylineDetailDeferred[local] = deferredDetails = new(CellComparer.Instance);
        if (!_skylineBackgroundDeferred.TryGetValue(local, out var deferred)) _skylineBackgroundDeferred[local] = deferred = new(CellComparer.Instance);
        skyline.mandatory = mandatory; skyline.compact = compact;
        // After a view change, earlier compaction and deferral decisions no longer apply, so they
        // are cleared.
        if (viewChanged) { compact.Clear(); deferredDetails.Clear(); deferred.Clear(); }
        // Compaction is kept only for regions the current view still needs.
        compact.RemoveWhere(region => !required.Contains(region));
        LastVisibleAuthoredBuildings = 0;
        foreach (var building in visibleCandidates) if (IsSettledSkylineTexture(building)) LastVisibleAuthoredBuildings++;
        var pending = new HashSet<(int, int)>(_skylineSizes.Item4, CellComparer.Instance);
        var overflow = new HashSet<(int, int)>(CellComparer.Instance);
        // Only one region is built per capture while near chunks are busy or a frame budget is
        // set.
        int changedLimit = LastBuiltChunks > 0 || LastSentNearChunks > 0 ? 1 : PartHorizonRegionsPerCapture;
        if (SkylineFrameBudgetMilliseconds > 0) changedLimit = 1;
        var touched = new HashSet<(int, int)>(_skylineSizes.Item5, CellComparer.Instance);
        foreach (var building in visibleCandidates) foreach (var slice in building.Regions)
        {
            var region = (slice.X, slice.Z);
            // Touched stops a region shared by several buildings from being processed twice.
            // Exactly covered regions need no mesh.
            if (!touched.Add(region) || skyline.IsExactlyCovered(region)) continue;
            if (!mandatory.Contains(region) && deferred.Contains(region)) continue;
            // A new entry gets Stamp long.MinValue, so it never matches the computed stamp and is
            // built on first use.
            if (!_partHorizon.TryGetValue(region, out var entry)) _partHorizon[region] = entry = new() { Stamp = long.MinValue, AuthoredOnly = true };
            long stamp = skyline.RegionStamp(region, entry);
            // Regions queued for compaction are rebuilt authored-only.
            bool authoredOnly = compact.Contains(region) || entry.AuthoredOnly;
            if ((entry.Stamp != stamp || compact.Contains(region)) && LastBuiltPartHorizonRegions < changedLimit
                && TryBuildOrReuseRegion(sim, runtime, body, region, display.LightEffectsEnabled, authoredOnly, stamp, out var built))
            {
                skyline.StoreBuiltRegion(region, entry, built, stamp, authoredOnly);
                // When the last compacting region is built, every player's deferrals are cleared
                // so those regions are retried.
                if (compact.Remove(region) && compact.Count == 0)
                {
                    foreach (var details in _skylineDetailDeferred.Values) details.Clear();
                    foreach (var background in _skylineBackgroundDeferred.Values) background.Clear();
                }
            }
            // A region counts as pending until it has a mesh with the current stamp and is out of
            // compaction.
            if (entry.Mesh is null || entry.Stamp != stamp || compact.Contains(region)) pending.Add(region);
        }
        long activeImpostorBytes = 0;
        var installed = new HashSet<(int, int)>(_skylineSizes.Item6, CellComparer.Instance);
        var active = new List<(int, int)>();
        var seenBodies = new HashSet<(int, int)>(CellComparer.Instance);
        // Each building is admitted whole or not at all, so the skyline never shows half a
        // building.
        foreach (var building in visibleCandidates)
        {
            active.Clear();
            foreach (var slice in building.Regions)
            {
                var address = (slice.X, slice.Z);
                if (!active.Contains(address) && !skyline.IsExactlyCovered(address)) active.Add(address);
            }
            bool waiting = false;
            // An edited building also waits while any of its non-mandatory regions is
            // background-deferred.
            if (!IsSettledSkylineTexture(building)) foreach (var address in active) if (!mandatory.Contains(address) && deferred.Contains(address)) { waiting = true; break; }
            if (!waiting) foreach (var address in active) if (!_partHorizon.TryGetValue(address, out var ready) || ready.Mesh is null) { waiting = true; break; }
            if (!waiting)
            {
                // Cost counts region bytes for regions not yet active plus each prototype body
                // once. Two 1000 byte regions sharing a 500 byte body cost 2500.
                long cost = 0; seenBodies.Clear();
                foreach (var address in active)
                    if (!state.Active.Contains(address))
                    {
                        var entry = _partHorizon[address]; cost += entry.Bytes;
                        foreach (var proto in entry.Prototypes) if (!installed.Contains(proto) && seenBodies.Add(proto)) cost += _partBodyBytes[proto];
                    }
                // Over budget, authored buildings go to overflow. Edited ones have their optional
                // regions deferred and taken out of pending so they stop blocking.
                if (activeImpostorBytes + cost > workingBudget)
                {
                    if (IsSettledSkylineTexture(building)) foreach (var address in active) overflow.Add(address);
                    else foreach (var address in active) if (!mandatory.Contains(address) && !state.Active.Contains(address)) { deferred.Add(address); pending.Remove(address); }
                }
                else
                {
                    activeImpostorBytes += cost; installed.UnionWith(seenBodies);
                    foreach (var address in active) state.Active.Add(address);
                    if (IsSettledSkylineTexture(building)) LastCompleteAuthoredBuildings++;
                }
            }
        }
        // A compaction is queued only when none is already running.
        if (overflow.Count > 0 && compact.Count == 0) skyline.QueueCompaction();
        pending.UnionWith(compact);
        // The detail pass runs only once the skyline needs nothing more.
        if (pending.Count == 0 && overflow.Count == 0)
        {
            // detailClear is radius * 24 + 192 clamped to 320 to 768: radius 4 gives 320, radius
            // 10 gives 432.
            var ordered = new List<(int,int)>(_partHorizonRegions.Count); var detailNearness = new List<float>(_partHorizonRegions.Count); int detailClear = Math.Clamp(radius * 24 + 192, 320, 768);
            foreach (var address in _partHorizonRegions) { float distance = Vector2.DistanceSquared(new((address.Item1 * 32) + 16, (address.Item2 * 32) + 16), new(original.X, original.Z)); if (distance <= (float)detailClear * detailClear) { ordered.Add(address); detailNearness.Add(distance); } }
            int[] detailOrder = StableOrder(ordered.Count, (a, b) => detailNearness[a].CompareTo(detailNearness[b]));
            foreach (int detailIndex in detailOrder) { var address = ordered[detailIndex];
                if (skyline.IsExactlyCovered(address)) continue;
                // Once a detail step adds a pending region, the rest wait for a later capture.
                if (pending.Count > 0 || overflow.Count > 0) break;
                if (deferredDetails.Contains(address) || deferred.Contains(address)) { LastPartHorizonDetailDeferrals++; continue; }
                if (!_partHorizon.TryGetValue(address, out var entry)) _partHorizon[address] = entry = new() { Stamp = long.MinValue };
                long stamp = skyline.RegionStamp(address, entry);
                // A region still authored-only or stale is upgraded to a full build, within the
                // same per-capture limit.
                if ((entry.AuthoredOnly || entry.Stamp != stamp) && LastBuiltPartHorizonRegions < changedLimit)
                {
                    if (!TryBuildOrReuseRegion(sim, runtime, body, address, display.LightEffectsEnabled, false, stamp, out var built)) { pending.Add(address); continue; }
                    // Bytes are estimated as 44 per Opaque entry, 4 per index and 76 per eight
                    // float BrickObjects record. 1000, 3000 and 80 floats give 44000 + 12000 + 760
                    // = 56760.
                    long builtBytes = built.Mesh.Opaque.Count * 44L + built.Mesh.OpaqueIdx.Count * 4L + (built.Mesh.BrickObjects.Count / 8) * 76L;
                    long estimatedTransition = builtBytes;
                    // The first two floats of each eight float record, rounded, form the prototype
                    // key.
                    var neededBodies = built.Mesh.BrickObjects.Where((_, i) => i % 8 == 0).Select((f, i) => ((int)Math.Round(f), (int)Math.Round(built.Mesh.BrickObjects[i * 8 + 1]))).Distinct().ToArray();
                    foreach (var proto in neededBodies) if (!installed.Contains(proto)) estimatedTransition += skyline.PartBodyBytes(proto);
                    // Bytes already counted for an active region are not charged twice.
                    long reusable = state.Active.Contains(address) ? entry.Bytes : 0;
                    long transitionDelta = estimatedTransition - (entry.Mesh is null ? 0 : entry.Bytes);
                    bool affordable = activeImpostorBytes + estimatedTransition - reusable <= workingBudget && skyline.FitsOtherViewers(address, builtBytes, neededBodies);
                    if (affordable) skyline.EvictToBudget(transitionDelta, address);
                    // The new mesh is stored only if it fits both this viewer's active total and
                    // the shared cache total after eviction. Otherwise it is deferred, and that
                    // still uses up a build slot.
                    if (affordable && _partHorizonBytes + transitionDelta <= workingBudget)
                    { skyline.StoreBuiltRegion(address, entry, built, stamp, false); activeImpostorBytes += estimatedTransition - reusable; installed.UnionWith(neededBodies); state.Active.Add(address); }
                    else { deferredDetails.Add(address); LastBuiltPartHorizonRegions++; LastPartHorizonDetailDeferrals++; }
                }
                else if (entry.Mesh is null || entry.Stamp != stamp) pending.Add(address);
                // Detail regions already built are admitted when their bytes and any new prototype
                // bodies fit.
                if (entry.Mesh is not null && !entry.AuthoredOnly && !state.Active.Contains(address))
                {
                    long d = entry.Bytes; foreach (var proto in entry.Prototypes) if (!installed.Contains(proto)) d += _partBodyBytes[proto];
                    if (activeImpostorBytes + d > workingBudget) { LastPartHorizonDetailDeferrals++; continue; }
                    activeImpostorBytes += d; installed.UnionWith(entry.Prototypes); state.Active.Add(address);
                }
            }
        }
        // Every active region is stamped with the current tick and its mesh is sent, whichever
        // path admitted it.
        foreach (var address in state.Active) { var entry = _partHorizon[address]; entry.Used = Environment.TickCount64; keys.Add(entry.Mesh!.Key); Send(entry.Mesh!, viewer, updates); }
        LastActivePartHorizonBytes = activeImpostorBytes;
        LastPartHorizonOverflowRegions = overflow.Count;
        LastPartHorizonBackgroundDeferrals = 0;
        // Counts background deferrals that still matter to this view.
        foreach (var address in deferred)
            if (required.Contains(address) && !mandatory.Contains(address) && !skyline.IsExactlyCovered(address)) LastPartHorizonBackgroundDeferrals++;
        // Overflowed regions count as pending, so an over-budget skyline never settles.
        pending.UnionWith(overflow);
        LastPendingPartHorizonRegions = pending.Count;
        // A zero delta with no region only trims the cache back within budget.
        skyline.EvictToBudget(0, null);
        // The view settles only with nothing pending, no compaction and no build this capture.
        // Otherwise the fast path is disabled until it does.
        if (pending.Count == 0 && compact.Count == 0 && LastBuiltPartHorizonRegions == 0)
            _skylineSettled[local] = (viewSnapshot, state.Active.ToArray(), LastVisibleAuthoredBuildings, LastCompleteAuthoredBuildings, LastActivePartHorizonBytes);
        else
            _skylineSettled.Remove(local);
        // The stamp stores the byte total at the end of this capture, so bytes changed by building
        // or eviction show as a view change next time.
        _skylineViewStamps[local] = (viewStamp.Item1, viewStamp.Item2, radius, parts.Revision, sim.World.EditRevision, _partHorizonBytes);
        _skylineSizes = (required.Count, mandatory.Count, detailMatchesSnapshot.Count, pending.Count, touched.Count, installed.Count);
    }

    /// <summary>
    /// Buildings from the authored city keep their look; a building made from edited chunks may
    /// still change, so only authored ones are mandatory and count as authored buildings.
    /// </summary>
    private static bool IsSettledSkylineTexture(BrickAuthoredSkylineBuilding building) =>
        !building.Id.StartsWith("edited:", StringComparison.Ordinal);

    /// <summary>
    /// Centre of the bounding box, used to rank buildings along the view direction.
    /// </summary>
    private static Vector3 SkylineCentre(BrickAuthoredSkylineBuilding building) => (building.Min + building.Max) * .5f;

    /// <summary>
    /// Named buildings score 0 and the anonymous leftovers ("authored:X:Z") 1, so a lower score
    /// sorts first and named buildings win ties, as in the candidate order of the region steps.
    /// </summary>
    private static int SkylineScore(BrickAuthoredSkylineBuilding building) =>
        building.Id.StartsWith("authored:", StringComparison.Ordinal) ? 1 : 0;
}
