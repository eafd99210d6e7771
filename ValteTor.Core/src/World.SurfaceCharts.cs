/*
 * Maps rectangles of the flat original world onto planet surfaces as charts, and answers collision
 * queries for positions on those planets. One moon-base chart and up to two reserved charts are
 * kept. TryReserveSurfaceChart checks a new chart against the existing ones and the space regions,
 * then IndexSurfaceCharts rebuilds a chunk-to-chart map that the lookup, overlap and ground-height
 * queries read. The sweep and raycast methods turn planetary positions back into original
 * coordinates through PlanetaryLegacyTerrain. They test cake blocks, brick parts and circuit
 * device colliders in turn, and the nearest hit found wins. Reserved charts are saved and read
 * back as seven-field text records.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Sets the moon-base chart only for Parts-edition worlds with layout version 9 or later and a
    /// height of at least 92. It then reindexes so that chart lookups can find it. Other worlds
    /// return early and leave the field unchanged.
    /// </summary>
    private void InitMoonBaseChart()
    {
        if (Edition != WorldEdition.Parts || PartsLayoutVersion < 9 || Height < 92) return;
        _moonBaseChart = BrickRealTownPlan.MoonBaseChart;
        IndexSurfaceCharts();
    }
    /// <summary>
    /// Holds ground at level 59 inside a square around 16128, then blends toward the native height.
    /// Example: a column at distance 110 gives blend (110-96)/28 = 0.5, which smoothsteps to 0.5.
    /// With a native height of 75 the result is 59 + 16·0.5 = 67. From distance 124 outward the
    /// native height is returned.
    /// </summary>
    private static int MoonBaseGround(int x, int z, int native)
    {
        const int Level = 59;
        // Adding .5 measures from column centres, so columns 16127 and 16128 both sit 0.5 from the
        // centre and the square is symmetric.
        float distance = MathF.Max(MathF.Abs(x + .5f - 16128), MathF.Abs(z + .5f - 16128));
        float blend = Math.Clamp((distance - 96) / 28f, 0, 1);
        if (blend <= 0) return Level;
        // Smoothstep (3b² − 2b³) gives the ramp zero slope where it meets the flat level and where
        // it meets native terrain.
        blend = blend * blend * (3 - 2 * blend);
        return (int)MathF.Round(Level + (native - Level) * blend);
    }
    /// <summary>
    /// Scans the moon chart and the reserved charts on the given body. It measures the distance to
    /// each chart's centre at half world height and keeps the closest. Because the comparison is
    /// strict, ties keep the earlier chart. It returns false when the body has no chart.
    /// </summary>
    public bool TryGetNearestSurfaceChart(SpaceBody body, PlanetVector global, out PlanetarySurfaceChart chart)
    {
        chart = default;
        double best = double.MaxValue;
        bool found = false;
        foreach (PlanetarySurfaceChart candidate in _addressCharts)
        {
            if (candidate.Body != body) continue;
            double d = PlanetVector.Distance(global, candidate.ToGlobal(new((float)candidate.CenterX, Height * .5f, (float)candidate.CenterZ)));
            if (d < best) { best = d; chart = candidate; found = true; }
        }
        return found;
    }
    /// <summary>
    /// Looks for feet positions beside a parked aircraft where a body box of half extents `half`
    /// fits without touching scenery, devices or the aircraft itself. It fails when the model has
    /// no part bounds or when the vehicle index is outside the fleet.
    /// </summary>
    private bool TrySourceAircraftExit(TownTraffic car, Vector3 half, out Vector3 feet)
    {
        feet = default;
        string model = BrickRealTownPlan.Buildings[car.Building].Model;
        if (RealTownTrafficVehicles is null || !RealTownTrafficVehicles.TryGetValue(model, out var fleet) ||
            car.Vehicle >= fleet.Length || fleet[car.Vehicle].AircraftPartBounds is not { Length: > 0 } parts) return false;
        // Clearance is the widest sideways reach, in X, of any part box whose top is at or below
        // half the car height. If no such box exists the exit fails.
        float clearance = 0;
        foreach (var (mn, mx) in parts)
            if (mx.Y <= car.Height * .5f)
                clearance = MathF.Max(clearance, MathF.Max(MathF.Abs(mn.X), MathF.Abs(mx.X)));
        if (clearance <= 0) return false;
        // Rotates forward by −90° in the XZ plane, where Forward.Y stands for Z. Forward (0,1)
        // gives right (1,0).
        Vector2 right = new(car.Forward.Y, -car.Forward.X);
        // Applies roll, then pitch, then the yaw taken from Forward. This places the part boxes in
        // the aircraft's world pose around the pivot below.
        Matrix4x4 turn = Matrix4x4.CreateRotationZ(car.Roll) * Matrix4x4.CreateRotationX(-car.Pitch)
            * Matrix4x4.CreateRotationY(MathF.Atan2(car.Forward.X, car.Forward.Y));
        Vector3 pivot = new(car.Centre.X, car.Y, car.Centre.Y);
        // Candidates are tried in order: left side, right side, behind, ahead. The sides sit 0.6
        // past the clearance and the ends sit 0.7 past the half length.
        Vector2[] candidates = [-right * (clearance + .6f), right * (clearance + .6f),
            -car.Forward * (car.HalfLength + 0.7f), car.Forward * (car.HalfLength + 0.7f)];
        foreach (Vector2 offset in candidates)
        {
            Vector2 xz = car.Centre + offset;
            // TrySafeTownExit settles each candidate into the actual feet position `source`.
            // Candidates it rejects are skipped.
            if (!TrySafeTownExit(new(xz.X, car.Y, xz.Y), .65f, 4, half, out Vector3 source, 1.2f)) continue;
            // The box starts 0.03 above the feet, so standing on a floor does not count as an
            // overlap.
            Vector3 mn = source + new Vector3(-half.X, .03f, -half.Z), mx = source + half;
            if (OverlapsPartGeometry(mn, mx) || IntersectsCircuitDevices(mn, mx, long.MinValue)) continue;
            bool hit = false;
            foreach (var (bmn, bmx) in parts)
            {
                var (amn, amx) = TransformAircraftBounds((bmn, bmx), turn);
                Vector3 wmn = amn + pivot, wmx = amx + pivot;
                // Uses a strict separating-axis test, so boxes that only share a face do not block
                // the spot.
                if (wmn.X >= mx.X || wmx.X <= mn.X || wmn.Y >= mx.Y || wmx.Y <= mn.Y || wmn.Z >= mx.Z || wmx.Z <= mn.Z) continue;
                hit = true;
                break;
            }
            if (hit) continue;
            feet = source;
            return true;
        }
        return false;
    }
    public long TotalGeneratedColumns { get; private set; }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, 25,000,000 ticks at a frequency of
    /// 10,000,000 gives 2500 ms.
    /// </summary>
    public double TotalColumnLoadMilliseconds => _totalChunkLoadTicks * 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Maps the feet into original coordinates and probes the block 0.08 above and 0.08 below. A
    /// probe counts only if it is a circuit water pad with water directly on top.
    /// </summary>
    internal bool IsPlanetaryWaterPad(PlanetaryLegacyTerrain legacy, PlanetVector feet)
    {
        if (_circuitWaterPads.Count == 0 || !legacy.TryToOriginal(feet, out Vector3 o, out SpaceBody _)) return false;
        int bx = (int)MathF.Floor(o.X), bz = (int)MathF.Floor(o.Z);
        for (int side = 0; side < 2; side++)
        {
            int by = (int)MathF.Floor(o.Y + (side == 0 ? .08f : -.08f));
            if (IsCircuitWaterPad(bx, by, bz) && Get(bx, by + 1, bz) == BlockType.Water) return true;
        }
        return false;
    }
    /// <summary>
    /// Returns the nearest hit along the segment from start to end as a fraction in [0,1]. Brick
    /// parts and the real town are checked first, then device colliders.
    /// </summary>
    internal PlanetSweepHit SweepPlanetaryDevices(PlanetaryLegacyTerrain legacy, PlanetVector start, PlanetVector end, double radius)
    {
        PlanetSweepHit partHit = PartWorld is null ? default : SweepPlanetaryParts(legacy, start, end, radius);
        if (PartWorld is not null) partHit = SweepRealTown(legacy, start, end, radius, partHit);
        if (_deviceColliders.Count == 0) return partHit;
        // When the start does not map, the end is used instead and the segment is stepped back in
        // the end's local frame to estimate an original start. If neither end maps, the part
        // result is returned.
        if (!legacy.TryToOriginal(start, out Vector3 o, out SpaceBody body))
        {
            PlanetVector ds = start - end;
            if (!legacy.TryToOriginal(end, out Vector3 op, out body)) return partHit;
            o = op + legacy.ToLocalDirection(op, ds).ToVector3();
        }
        // d is the unnormalized segment. Because of that, DeviceRayBox distances are used directly
        // as segment fractions (0 at start, 1 at end).
        Vector3 d = (end - start).ToVector3();
        Vector3 originalEnd = o + legacy.ToLocalDirection(o, end - start).ToVector3();
        // Bins are searched over the segment's XZ box widened by radius + 8. This lets colliders
        // whose pivot bin lies just outside the path still be found.
        float pad = (float)radius + 8;
        int minCell = (int)MathF.Floor((MathF.Min(o.X, originalEnd.X) - pad) / ResidentCell);
        int maxCell = (int)MathF.Floor((MathF.Max(o.X, originalEnd.X) + pad) / ResidentCell);
        int minZ = (int)MathF.Floor((MathF.Min(o.Z, originalEnd.Z) - pad) / ResidentCell);
        int maxZ = (int)MathF.Floor((MathF.Max(o.Z, originalEnd.Z) + pad) / ResidentCell);
        // Starts the best value from the part hit so a device only replaces it if it is as near or
        // nearer. Ties go to the device because of <=.
        double best = partHit.Hit ? partHit.Fraction : 1; PlanetSweepHit result = partHit;
        // A bin key packs the cell X into the high 32 bits and the cell Z, as unsigned, into the
        // low bits.
        for (int cx = minCell; cx <= maxCell; cx++) for (int cz = minZ; cz <= maxZ; cz++)
            if (_deviceColliderBins.TryGetValue(((long)cx << 32) ^ (uint)cz, out List<int> ids))
            foreach (int id in ids)
            {
                var collider = _deviceColliders[id];
                if (SpaceBodyAt(collider.X, collider.Z) != body) continue;
                Vector3 pivot = new((float)collider.X, (float)collider.Y, (float)collider.Z);
                PlanetVector globalPivot = legacy.ToGlobal(body, pivot);
                // Each collider is tested in its own frame. The ray is rotated by the inverse
                // orientation, and the box is grown by the radius on every side to stand in for
                // the sphere.
                Quaternion q = legacy.Orientation(pivot), inverse = Quaternion.Inverse(q);
                Vector3 rayOrigin = Vector3.Transform((start - globalPivot).ToVector3(), inverse);
                Vector3 rayDir = Vector3.Transform(d, inverse);
                Vector3 expand = new((float)radius);
                if (DeviceRayBox(rayOrigin, rayDir, collider.Min - pivot - expand, collider.Max - pivot + expand,
                    out float hitDistance, out Vector3 normal) && hitDistance <= best && hitDistance >= 0)
                {
                    // A near-zero normal falls back to the reverse of the ray direction, or to up
                    // if the direction itself is near zero.
                    if (normal.LengthSquared() < .5f) normal = rayDir.LengthSquared() > 1e-12f ? -Vector3.Normalize(rayDir) : Vector3.UnitY;
                    best = hitDistance;
                    result = new PlanetSweepHit(true, body, start + (end - start) * hitDistance, PlanetVector.From(Vector3.Transform(normal, q)), hitDistance);
                }
            }
        return result;
    }
    /// <summary>
    /// Casts a ray measured in distance units. Device bins are walked cell by cell in original XZ,
    /// for at most 2048 steps, keeping the nearest collider hit.
    /// </summary>
    internal PlanetRayHit RaycastPlanetaryDevices(PlanetaryLegacyTerrain legacy, PlanetVector origin, PlanetVector direction, double maxDistance)
    {
        PlanetRayHit partHit = PartWorld is null ? default : RaycastPlanetaryParts(legacy, origin, direction, maxDistance);
        if (_deviceColliders.Count == 0 || !legacy.TryToOriginal(origin, out Vector3 o, out SpaceBody body)) return partHit;
        PlanetRayHit result = partHit;
        double best = partHit.Hit ? partHit.Distance : maxDistance;
        PlanetVector originalDirection = legacy.ToLocalDirection(o, direction);
        // nextX and nextZ are the ray parameters at the first cell boundary on each axis, and
        // deltaX and deltaZ are the parameter cost of one cell. Example: an origin a quarter into
        // a cell with direction X of 0.5 reaches the next boundary at 1.5 cells.
        int cellX = (int)MathF.Floor(o.X / ResidentCell), cellZ = (int)MathF.Floor(o.Z / ResidentCell);
        int stepX = Math.Sign(originalDirection.X), stepZ = Math.Sign(originalDirection.Z);
        double nextX = stepX == 0 ? double.PositiveInfinity : ((stepX > 0 ? (cellX + 1) * ResidentCell : cellX * ResidentCell) - o.X) / originalDirection.X;
        double nextZ = stepZ == 0 ? double.PositiveInfinity : ((stepZ > 0 ? (cellZ + 1) * ResidentCell : cellZ * ResidentCell) - o.Z) / originalDirection.Z;
        double deltaX = stepX == 0 ? double.PositiveInfinity : ResidentCell / Math.Abs(originalDirection.X);
        double deltaZ = stepZ == 0 ? double.PositiveInfinity : ResidentCell / Math.Abs(originalDirection.Z);
        for (int steps = 0; steps < 2048; steps++)
        {
            // Checks the 3×3 block of bins around the current cell, so colliders from neighbouring
            // bins that reach into it are not missed.
            for (int cx = cellX - 1; cx <= cellX + 1; cx++) for (int cz = cellZ - 1; cz <= cellZ + 1; cz++)
                if (_deviceColliderBins.TryGetValue(((long)cx << 32) ^ (uint)cz, out List<int> ids))
                    foreach (int id in ids)
                    {
                        var collider = _deviceColliders[id];
                        if (SpaceBodyAt(collider.X, collider.Z) != body) continue;
                        Vector3 pivot = new((float)collider.X, (float)collider.Y, (float)collider.Z);
                        PlanetVector globalPivot = legacy.ToGlobal(body, pivot);
                        Quaternion q = legacy.Orientation(pivot), inverse = Quaternion.Inverse(q);
                        if (!DeviceRayBox(Vector3.Transform((origin - globalPivot).ToVector3(), inverse), Vector3.Transform(direction.ToVector3(), inverse),
                            collider.Min - pivot, collider.Max - pivot, out float hitDistance, out Vector3 objectNormal) || hitDistance > best) continue;
                        best = hitDistance;
                        // Reports the block containing the collider's pivot cube centre, taken
                        // relative to the body centre and floored per axis.
                        PlanetVector global = legacy.ToGlobal(body, pivot + new Vector3(.5f)) - PlanetaryUniverse.Body(body).Center;
                        result = new PlanetRayHit(true, new PlanetCell(body, (int)Math.Floor(global.X), (int)Math.Floor(global.Y), (int)Math.Floor(global.Z)), BlockType.CircuitDevice,
                            origin + direction * hitDistance, PlanetVector.From(Vector3.Transform(objectNormal, q)), hitDistance);
                    }
            double threshold = Math.Min(nextX, nextZ);
            // Stops when the next boundary lies beyond the best hit. A ray with no XZ motion has
            // infinite thresholds and only checks the origin's neighbourhood.
            if (double.IsPositiveInfinity(threshold) || threshold > best) break;
            // When both boundaries are crossed within 1e-9, both axes step, so a diagonal corner
            // does not need two iterations.
            if (nextX <= threshold + 1e-9) { cellX += stepX; nextX += deltaX; }
            if (nextZ <= threshold + 1e-9) { cellZ += stepZ; nextZ += deltaZ; }
        }
        return result;
    }
    /// <summary>
    /// Builds the segment's box in original coordinates, padded by radius + 1. It fails when the
    /// start does not map or the box lies wholly outside Y 0 to MaximumPlanetaryPartY.
    /// </summary>
    private static bool PartSegmentBounds(PlanetaryLegacyTerrain legacy, PlanetVector start, PlanetVector end, float radius,
        out Vector3 min, out Vector3 max, out SpaceBody body)
    {
        max = min = default;
        if (!legacy.TryToOriginal(start, out Vector3 o, out body)) return false;
        Vector3 originalEnd = o + legacy.ToLocalDirection(o, end - start).ToVector3();
        min = Vector3.Min(o, originalEnd) - new Vector3(radius + 1);
        max = Vector3.Max(o, originalEnd) + new Vector3(radius + 1);
        return max.Y >= 0 && min.Y <= MaximumPlanetaryPartY;
    }
    /// <summary>
    /// Sweeps a sphere against edible cake blocks inside the start's chart, then against collidable
    /// brick parts on the same body. The smallest fraction wins, and ties go to the later test.
    /// </summary>
    private PlanetSweepHit SweepPlanetaryParts(PlanetaryLegacyTerrain legacy, PlanetVector start, PlanetVector end, double radius)
    {
        if (!PartSegmentBounds(legacy, start, end, (float)radius, out Vector3 min, out Vector3 max, out SpaceBody body))
            return default;
        PlanetSweepHit best = default; float bestFraction = 1;
        // Cakes are tested only when the start lies in a chart. The direction covers the whole
        // segment, so the entry value is a fraction.
        if (legacy.TryChart(start, out PlanetarySurfaceChart chart, out Vector3 startOriginal))
        {
            Vector3 direction = chart.ToLocalDirection(end - start).ToVector3();
            Vector3 pad = new((float)radius);
            for (int x = (int)MathF.Floor(min.X); x <= (int)MathF.Floor(max.X); x++)
                for (int z = (int)MathF.Floor(min.Z); z <= (int)MathF.Floor(max.Z); z++)
                    for (int y = Math.Max(0, (int)MathF.Floor(min.Y) - 1); y <= Math.Min(Height - 1, (int)MathF.Floor(max.Y) + 1); y++)
                    {
                        if (!chart.Contains(x, z)) continue;
                        BlockType block = Get(x, y, z);
                        if (!CakeEating.IsEdible(block) || !CakeEating.TryBounds(block, out Vector3 lower, out Vector3 upper)) continue;
                        // The cake box sits on the base height from CakeCarryBaseHeightAt rather
                        // than on the cell's y.
                        Vector3 cell = new(x, CakeCarryBaseHeightAt(x, y, z), z);
                        if (!DeviceRayBox(startOriginal, direction, cell + lower - pad, cell + upper + pad, out float entry, out Vector3 normal) ||
                            entry < 0 || entry > bestFraction) continue;
                        bestFraction = entry;
                        best = new PlanetSweepHit(true, body, start + (end - start) * entry, chart.ToGlobalDirection(PlanetVector.From(normal)), entry);
                    }
        }
        foreach (var placement in PartWorld.QueryParts(min, max))
        {
            if (!placement.Collidable || SpaceBodyAt(placement.ModelOrigin.X, placement.ModelOrigin.Z) != body) continue;
            PlanetVector partGlobal = legacy.ToGlobal(body, placement.ModelOrigin);
            // Both segment ends are re-expressed in the part's frame around its model origin, so
            // SweepSphere works in that part's local orientation.
            Vector3 localA = placement.ModelOrigin + legacy.ToLocalDirection(placement.ModelOrigin, start - partGlobal).ToVector3();
            Vector3 localB = placement.ModelOrigin + legacy.ToLocalDirection(placement.ModelOrigin, end - partGlobal).ToVector3();
            if (!BrickPartCollision.SweepSphere(placement, localA, localB, (float)radius, out float fraction, out Vector3 normal) || fraction > bestFraction) continue;
            bestFraction = fraction;
            best = new PlanetSweepHit(true, body, start + (end - start) * fraction,
                legacy.ToGlobalDirection(placement.ModelOrigin, PlanetVector.From(normal)), fraction);
        }
        return best;
    }
    /// <summary>
    /// Returns no hit for non-finite inputs or a non-positive maxDistance. Chart food is tested
    /// first, then brick parts are tested along the ray in ResidentCell-long pieces.
    /// </summary>
    private PlanetRayHit RaycastPlanetaryParts(PlanetaryLegacyTerrain legacy, PlanetVector origin, PlanetVector direction, double maxDistance)
    {
        if (!origin.IsFinite || !direction.IsFinite || !double.IsFinite(maxDistance) || maxDistance <= 0) return default;
        PlanetRayHit best = default; double bestDistance = maxDistance;
        // A placement can come back from several piece queries. The set ensures each one is
        // raycast only once.
        var seen = new HashSet<long>();
        if (legacy.TryChart(origin, out PlanetarySurfaceChart chart, out Vector3 chartOrigin))
        {
            Vector3 chartDirection = chart.ToLocalDirection(direction).ToVector3();
            // The food search is capped at 1024 and at the chart edges, so it cannot leave the
            // chart.
            float chartBound = SurfaceChartRayLength(chartOrigin, chartDirection, (float)Math.Min(1024, maxDistance));
            if (TryRaycastPartFood(chartOrigin, chartDirection, chartBound, out RayHit food, out float foodDistance))
            {
                bestDistance = foodDistance;
                // The normal is the offset from the hit cell to the neighbouring cell the ray
                // entered from.
                PlanetVector foodNormal = new(food.NX - food.X, food.NY - food.Y, food.NZ - food.Z);
                best = new PlanetRayHit(true, chart.ToCell(food.X, food.Y, food.Z), food.Block,
                    origin + direction * foodDistance, chart.ToGlobalDirection(foodNormal), foodDistance);
            }
        }
        for (int step = 0; step < 512; step++)
        {
            // Each piece ends at the best distance so far, so a nearer hit shrinks the rest of the
            // search. A piece whose start does not map is skipped.
            double start = step * ResidentCell, end = Math.Min(bestDistance, start + ResidentCell);
            if (start > bestDistance) break;
            if (PartSegmentBounds(legacy, origin + direction * start, origin + direction * end, 0,
                out Vector3 min, out Vector3 max, out SpaceBody body))
            {
                foreach (var placement in PartWorld.QueryParts(min, max))
                {
                    if (!placement.Collidable || !seen.Add(placement.Id) || SpaceBodyAt(placement.ModelOrigin.X, placement.ModelOrigin.Z) != body) continue;
                    PlanetVector partGlobal = legacy.ToGlobal(body, placement.ModelOrigin);
                    Vector3 localOrigin = placement.ModelOrigin + legacy.ToLocalDirection(placement.ModelOrigin, origin - partGlobal).ToVector3();
                    Vector3 localDirection = legacy.ToLocalDirection(placement.ModelOrigin, direction).ToVector3();
                    if (!BrickPartCollision.Raycast(placement, localOrigin, localDirection, (float)bestDistance, out BrickPartRayHit hit)) continue;
                    bestDistance = hit.Distance;
                    // Moves 0.002 past the hit point before flooring, so the reported cell is the
                    // one struck rather than the one in front. Part hits are reported as Stone.
                    Vector3 inside = hit.Point + localDirection * .002f;
                    Vector3 voxel = new(MathF.Floor(inside.X) + .5f, MathF.Floor(inside.Y) + .5f, MathF.Floor(inside.Z) + .5f);
                    PlanetVector global = legacy.ToGlobal(body, voxel) - PlanetaryUniverse.Body(body).Center;
                    best = new PlanetRayHit(true, new PlanetCell(body, (int)Math.Floor(global.X), (int)Math.Floor(global.Y), (int)Math.Floor(global.Z)),
                        BlockType.Stone, origin + direction * bestDistance, legacy.ToGlobalDirection(placement.ModelOrigin, PlanetVector.From(hit.Normal)), bestDistance);
                }
                if (end >= bestDistance) break;
            }
        }
        return best;
    }
    /// <summary>
    /// Tests the chart rectangle against a 2048-wide square centred on the region. Edges that only
    /// touch do not overlap.
    /// </summary>
    private static bool ChartOverlapsRegion(PlanetarySurfaceChart c, SpaceRegion r)
        => c.MinX < r.CenterX + 1024 && c.MaxX > r.CenterX - 1024
        && c.MinZ < r.CenterZ + 1024 && c.MaxZ > r.CenterZ - 1024;
    /// <summary>
    /// Accepts at most two charts. Each must be valid for Height, no two may share a body or
    /// overlap in XZ, and none may touch a region's square. A chart on a region's body must also
    /// keep its bounds out of the box of ±1024 in X and Z and Y from radius − 4096 to radius +
    /// Height.
    /// </summary>
    private bool ValidSurfaceChartLayout(IReadOnlyList<PlanetarySurfaceChart> charts, IReadOnlyList<SpaceRegion> regions)
    {
        if (charts.Count > 2) return false;
        for (int i = 0; i < charts.Count; i++)
        {
            PlanetarySurfaceChart chart = charts[i];
            if (!chart.IsValid(Height)) return false;
            for (int j = 0; j < i; j++)
            {
                PlanetarySurfaceChart other = charts[j];
                if (chart.Body == other.Body || chart.MinX < other.MaxX && chart.MaxX > other.MinX && chart.MinZ < other.MaxZ && chart.MaxZ > other.MinZ) return false;
            }
            foreach (SpaceRegion region in regions)
            {
                if (ChartOverlapsRegion(chart, region)) return false;
                if (chart.Body == region.Body)
                {
                    var bounds = chart.Bounds(Height);
                    double planetRadius = PlanetaryUniverse.Body(chart.Body).Radius;
                    if (bounds.Min.X < 1024 && bounds.Max.X > -1024
                        && bounds.Min.Z < 1024 && bounds.Max.Z > -1024
                        && bounds.Min.Y < planetRadius + Height && bounds.Max.Y > planetRadius - 4096) return false;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// If the body already has a reserved chart, the result only says whether the point lies inside
    /// it. For the moon body, points inside the moon chart return it, and points within 1.5·extent
    /// + 48 + Height of its origin are refused. Otherwise up to 256 grid centres are tried.
    /// </summary>
    public bool TryReserveSurfaceChart(SpaceBody body, PlanetVector physical, out PlanetarySurfaceChart chart)
    {
        if (TryGetSurfaceChart(body, out chart)) return chart.Contains(chart.ToOriginal(physical).X, chart.ToOriginal(physical).Z);
        if (_moonBaseChart is { } moon && moon.Body == body)
        {
            var original = moon.ToOriginal(physical);
            if (moon.Contains(original.X, original.Z)) { chart = moon; return true; }
            if (PlanetVector.Distance(physical, PlanetaryUniverse.Body(body).Center + moon.Origin) < moon.Extent * 1.5 + 48 + Height) { chart = default; return false; }
        }
        for (int dx = 512; dx < 16384; dx += 1024) for (int dz = 512; dz < 16384; dz += 1024)
            {
                // A TryCreate failure ends the whole search with false instead of moving on to the
                // next centre.
                if (!PlanetarySurfaceChart.TryCreate(body, physical, Height, dz, dx, out PlanetarySurfaceChart candidate)) return false;
                var charts = new List<PlanetarySurfaceChart>(_surfaceCharts) { candidate };
                if (!ValidSurfaceChartLayout(charts, _spaceRegions)) continue;
                bool edited = false;
                // Rejects candidates covering any chunk (16 columns) that is loaded, edited or has
                // a generated baseline. Those chunks would already hold unmapped terrain.
                for (int cx = candidate.MinX >> 4; cx < candidate.MaxX >> 4 && !edited; cx++)
                    for (int cz = candidate.MinZ >> 4; cz < candidate.MaxZ >> 4; cz++)
                    {
                        long key = Key(cx, cz);
                        if (_chunks.ContainsKey(key) || _edits.ContainsKey(key) || _generatedBaseline.ContainsKey(key)) { edited = true; break; }
                    }
                if (!edited && PartWorld is not null) foreach ((int ecx, int ecz) in PartWorld.EditedChunks)
                    {
                        // Only the corner column of each part-edited chunk is checked against the
                        // candidate.
                        if (candidate.Contains(ecx * Chunk.SX, ecz * Chunk.SX)) { edited = true; break; }
                    }
                if (edited) continue;
                _surfaceCharts.Add(candidate);
                // Sorting by body fixes the order of saved records and of the per-body scan.
                // Reindexing, the new region profile, the revision bump and the part invalidation
                // then let dependents see the new chart.
                _surfaceCharts.Sort((a, b) => a.Body.CompareTo(b.Body));
                IndexSurfaceCharts();
                _spaceRegionProfile = SerializeSpaceRegions();
                SurfaceChartRevision++;
                PartWorld?.InvalidateGenerated();
                chart = candidate;
                return true;
            }
        chart = default;
        return false;
    }
    public long SurfaceChartRevision { get; private set; }
    /// <summary>
    /// A lazily made read-only wrapper over the live list, so later reservations show through it.
    /// </summary>
    public IReadOnlyList<PlanetarySurfaceChart> SurfaceCharts => _surfaceChartView ??= _surfaceCharts.AsReadOnly();
    public IReadOnlyList<PlanetarySurfaceChart> AddressCharts => _addressChartView ??= _addressCharts.AsReadOnly();
    /// <summary>
    /// The chunk map finds a candidate quickly. Contains then rejects columns of edge chunks that
    /// the chart only partly covers.
    /// </summary>
    public bool TryGetSurfaceChart(int x, int z, out PlanetarySurfaceChart chart)
        => _surfaceChartChunks.TryGetValue(Key(x >> 4, z >> 4), out chart) && chart.Contains(x, z);
    /// <summary>
    /// Only finite coordinates within 0 to 16384 on both axes are looked up.
    /// </summary>
    public bool TryGetSurfaceChart(float x, float z, out PlanetarySurfaceChart chart)
    {
        chart = default;
        return float.IsFinite(x) && float.IsFinite(z) && x >= 0 && z >= 0 && x < 16384 && z < 16384
            && TryGetSurfaceChart((int)MathF.Floor(x), (int)MathF.Floor(z), out chart);
    }
    /// <summary>
    /// Returns the first reserved chart for the body. The moon-base chart is not in this list.
    /// </summary>
    public bool TryGetSurfaceChart(SpaceBody body, out PlanetarySurfaceChart chart)
    {
        foreach (PlanetarySurfaceChart candidate in _surfaceCharts)
            if (candidate.Body == body) { chart = candidate; return true; }
        chart = default;
        return false;
    }
    /// <summary>
    /// Puts the moon chart first, then the reserved charts, and maps every chunk each one covers.
    /// Dictionary.Add throws on a repeated key, so address charts must not share a chunk. Cached
    /// heights are dropped because they depend on the charts.
    /// </summary>
    private void IndexSurfaceCharts()
    {
        _surfaceChartChunks.Clear(); _surfaceChartHeights.Clear(); _addressCharts.Clear();
        if (_moonBaseChart is { } moon) _addressCharts.Add(moon);
        _addressCharts.AddRange(_surfaceCharts);
        foreach (PlanetarySurfaceChart chart in _addressCharts)
            for (int cx = chart.MinX >> 4; cx < chart.MaxX >> 4; cx++) for (int cz = chart.MinZ >> 4; cz < chart.MaxZ >> 4; cz++)
                    _surfaceChartChunks.Add(Key(cx, cz), chart);
    }
    /// <summary>
    /// Empty text means no charts. Each record holds body, centre X, centre Z, origin X, origin Y,
    /// origin Z and side. For example "2,512,1536,10,20,30,1024" becomes body 2 centred at
    /// (512,1536). More than two records, or a bad field, returns false, and charts added before
    /// the failure stay in the list.
    /// </summary>
    private static bool TryParseSurfaceCharts(string text, List<PlanetarySurfaceChart> charts)
    {
        if (text.Length == 0) return true;
        string[] records = text.Split(';');
        if (records.Length > 2) return false;
        Span<int> values = stackalloc int[7];
        foreach (string record in records)
        {
            string[] fields = record.Split(',');
            if (fields.Length != 7) return false;
            for (int i = 0; i < 7; i++) if (!int.TryParse(fields[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out values[i])) return false;
            charts.Add(new PlanetarySurfaceChart((SpaceBody)values[0], values[1], values[2], values[3], values[4], values[5], values[6]));
        }
        return true;
    }
    /// <summary>
    /// Writes nothing when there are no charts. Otherwise it writes '|' and semicolon-separated
    /// records in the field order TryParseSurfaceCharts reads. Invariant culture keeps the digits
    /// and sign in a form the parser accepts.
    /// </summary>
    private void AppendSurfaceCharts(StringBuilder text)
    {
        if (_surfaceCharts.Count == 0) return;
        text.Append('|');
        bool first = true;
        foreach (PlanetarySurfaceChart chart in _surfaceCharts)
        {
            if (!first) text.Append(';');
            first = false;
            text.Append((int)chart.Body).Append(',').Append(chart.CenterX).Append(',').Append(chart.CenterZ).Append(',')
                .Append(chart.OriginX.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(chart.OriginY.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(chart.OriginZ.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(chart.Side);
        }
    }
    public bool SurfaceChartOverlaps(SpaceBody body, int x, int y, int z, int sx, int sy, int sz)
        => TryGetOverlappingSurfaceChart(body, x, y, z, sx, sy, sz, out _);
    /// <summary>
    /// Compares the box against each address chart's bounds on that body. Widening to long keeps x
    /// + sx from overflowing int, and strict comparisons ignore boxes that only touch.
    /// </summary>
    public bool TryGetOverlappingSurfaceChart(SpaceBody body, int x, int y, int z, int sx, int sy, int sz,
                                              out PlanetarySurfaceChart chart)
    {
        foreach (PlanetarySurfaceChart candidate in _addressCharts)
        {
            if (candidate.Body != body) continue;
            (PlanetVector min, PlanetVector max) = candidate.Bounds(Height);
            if (x < max.X && x + (long)sx > min.X && y < max.Y && y + (long)sy > min.Y
                && z < max.Z && z + (long)sz > min.Z)
            { chart = candidate; return true; }
        }
        chart = default;
        return false;
    }
    /// <summary>
    /// Shortens the ray so it stays inside the origin's chart in X and Z and within 0 to Height in
    /// Y. Example: x 10 moving 0.5 per unit toward MaxX 20 gives 20 − 0.0001 = 19.9999. Outside a
    /// chart the maximum is returned unchanged, and the result is never negative.
    /// </summary>
    public float SurfaceChartRayLength(Vector3 origin, Vector3 direction, float maximum)
    {
        if (!TryGetSurfaceChart(origin.X, origin.Z, out PlanetarySurfaceChart chart)) return maximum;
        float bound = maximum;
        void Axis(float p, float d, float min, float max)
        {
            if (d > 0) bound = Math.Min(bound, (max - p) / d - .0001f);
            else if (d < 0) bound = Math.Min(bound, (min - p) / d - .0001f);
        }
        Axis(origin.X, direction.X, chart.MinX, chart.MaxX);
        Axis(origin.Z, direction.Z, chart.MinZ, chart.MaxZ);
        Axis(origin.Y, direction.Y, 0, Height);
        return Math.Max(0, bound);
    }

    /// <summary>
    /// Binary-searches the native generator for the highest solid cell between −1024 and Height +
    /// 1024. This assumes solid cells below and air above. If nothing is solid, the result is
    /// −1024. Charts with Half &gt; 0 are then reshaped by MoonBaseGround.
    /// </summary>
    internal bool TryGetSurfaceChartGround(int x, int z, out int surface)
    {
        surface = 0;
        if (!TryGetSurfaceChart(x, z, out PlanetarySurfaceChart chart)) return false;
        long key = Key(x, z);
        if (_surfaceChartHeights.TryGetValue(key, out surface)) return true;
        // The native generator is created from the seed on first use and reused afterwards.
        _nativeChartTerrain ??= new PlanetaryUniverse(Seed);
        int low = -1024, high = Height + 1024;
        while (low + 1 < high)
        {
            int y = low + (high - low) / 2;
            if (PlanetaryUniverse.Solid(_nativeChartTerrain.NonImportedGeneratedCell(chart.ToCell(x, y, z)))) low = y;
            else high = y;
        }
        surface = low;
        if (chart.Half > 0) surface = MoonBaseGround(x, z, low);
        // The cache is capped by clearing it completely once it holds 8192 columns.
        if (_surfaceChartHeights.Count >= 8192) _surfaceChartHeights.Clear();
        _surfaceChartHeights[key] = surface;
        return true;
    }
}
