/*
 * Builds and streams distant brick-part meshes for 32-unit regions around an Earth viewer. The
 * meshes sit in a cache shared by all viewers, and each viewer walks them in an order that favors
 * its facing direction. CapturePartHorizon rebuilds a region index when the part world revision
 * changes and re-sorts a viewer's candidates when its center, radius, heading, focus or revision
 * change. It then rebuilds stale regions up to a per-capture limit and sends regions until a byte
 * budget is reached. Prototype body sizes are shared through use counts kept by CapturePartHorizon
 * and ReleaseBodyReferences, and least recently used inactive regions are evicted when totals grow
 * too large.
 */
using ValteTor.Core;
using ValteTor.Render;
using System.Collections.Concurrent;
using System.Numerics;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    public static bool PageFarMesh { get; set; } = true;

    internal long CachedPartHorizonBytes => _partHorizonBytes;
    internal int LastBuiltPartHorizonRegions { get; private set; }
    public int LastPendingPartHorizonRegions { get; private set; }

    /// <summary>
    /// Empties every shared cache and view; the index revision of -1 forces the region index to be
    /// rebuilt on the next capture, and the byte total restarts at 0 since nothing stays counted.
    /// </summary>
    private void ResetPartHorizon()
    {
        _partHorizon.Clear(); _partHorizonViews.Clear(); _partHorizonRegions.Clear();
        _partBodyBytes.Clear(); _partBodyUsers.Clear();
        _partHorizonIndexRevision = -1; _partHorizonBytes = 0;
        ResetAuthoredSkyline();
    }

    /// <summary>
    /// Only clears the viewer's active set; its regions stay cached but are no longer protected
    /// from eviction.
    /// </summary>
    private void ReleasePartHorizon(int local)
    {
        if (_partHorizonViews.TryGetValue(local, out var view)) view.Active.Clear();
    }

    private void CapturePartHorizon(Simulation sim, PlanetaryRuntime runtime, Viewer viewer, PlanetVector eye,
        int radius, BrowserDisplayPreferences display, List<BrowserPlanetaryMesh> updates, List<string> keys)
    {
        // With layout version 4 or above and the budget at its default constant, the authored
        // skyline path replaces this one entirely.
        if (sim.PartsLayoutVersion >= 4 && _partHorizonByteBudget == PartHorizonByteBudget)
        { CaptureAuthoredSkyline(sim, runtime, viewer, eye, radius, display, updates, keys); return; }
        LastBuiltPartHorizonRegions = 0; LastPendingPartHorizonRegions = 0;
        // Views of inactive local players lose their active sets so their regions become
        // evictable.
        foreach (var key in _partHorizonViews.Where(p => !sim.IsLocalPlayerActive(p.Key)).ToArray()) key.Value.Active.Clear();
        // First throws if the viewer is not registered in _viewers.
        var local = _viewers.First(p => p.Value == viewer).Key;
        if (!_partHorizonViews.TryGetValue(local, out var store)) _partHorizonViews[local] = store = new();
        store.Active.Clear();
        Vector3 observerOriginal = default; SpaceBody observerBody = default;
        // Any failed check returns after store.Active was cleared, so this viewer then protects no
        // regions.
        if (!display.DistantTerrain || sim.World.PartWorld == null || sim.World.PartsTerrainSource == null
            || !runtime.Legacy.TryToOriginal(eye, out observerOriginal, out observerBody) || observerBody != SpaceBody.Earth) return;
        double observerAltitude = runtime.Universe.Altitude(eye); if (observerAltitude > 2048) return;
        var partsWorld = sim.World.PartWorld;
        // Each chunk (x, z) maps to region (floor(x/2), floor(z/2)), so chunk -1 goes to region -1
        // and chunks 4 and 5 share region 2.
        if (_partHorizonIndexRevision != partsWorld.Revision)
        {
            _partHorizonRegions.Clear();
            foreach (var chunk in sim.World.PartsTerrainSource.AuthoredChunks.Concat(partsWorld.EditedChunks))
                _partHorizonRegions.Add(((int)Math.Floor(chunk.Item1 / 2.0), (int)Math.Floor(chunk.Item2 / 2.0)));
            if (sim.PartsLayoutVersion >= 2)
            {
                const int seamCell = 256;
                // Adds the 16 by 16 block of regions 248 to 263 on each axis even when no chunk
                // there is authored or edited.
                foreach (var c in from x in Enumerable.Range(seamCell - 8, 16) from z in Enumerable.Range(seamCell - 8, 16) select (x, z)) _partHorizonRegions.Add(c);
            }
            _partHorizonIndexRevision = partsWorld.Revision;
        }
        // Regions are 32 units wide, so X = -1 gives region -1 and X = 70 gives region 2.
        var center = ((int)Math.Floor(observerOriginal.X / 32f), (int)Math.Floor(observerOriginal.Z / 32f));
        // Radius 4 gives 288, clamped up to 320; radius 10 gives 432; radius 30 gives 912, clamped
        // down to 768.
        int distance = Math.Clamp(radius * 24 + 192, 320, 768);
        var viewPose = sim.CityViewPose(runtime, local); PlanetVector facing = viewPose?.Item2 ?? runtime.Actor(local).ViewForward;
        // Splits the horizontal facing into 128 sectors, with -1 when looking almost straight up
        // or down; the modulo folds an angle of exactly 2π back to sector 0.
        int heading = facing.X * facing.X + facing.Z * facing.Z < 0.0001 ? -1 : (int)Math.Floor((Math.Atan2(facing.X, facing.Z) + Math.PI) / (Math.PI * 2) * 128) % 128;
        // At altitude 200 looking straight down, 200/1/32 rounds to 6, times 32 = 192; looking
        // level, -Y is floored to 0.15, so 200/0.15 gives 1333, clamped to distance.
        int focus = Math.Clamp((int)Math.Round(Math.Max(0, observerAltitude) / Math.Max(0.15, -facing.Y) / 32.0) * 32, 96, distance);
        // Candidate order is recomputed only when one of these inputs changes; otherwise the
        // previous array is reused.
        if (store.Center != center || store.Radius != distance || store.Heading != heading || store.Focus != focus || store.Revision != partsWorld.Revision)
        {
            store.Center = center;
            store.Radius = distance; store.Heading = heading; store.Focus = focus; store.Revision = partsWorld.Revision;
            store.HasOverflow = false;
            double facingAngle = (heading + 0.5) * Math.PI * 2 / 128 - Math.PI;
            double fx = Math.Sin(facingAngle), fz = Math.Cos(facingAngle);
            int ex = center.Item1 * 32 + 16;
            int ez = center.Item2 * 32 + 16;
            // Keeps regions whose centers lie within a square of half-width distance, then sorts
            // by angle off the facing (atan of the absolute wrapped difference keeps that order),
            // then by squared distance from the focus point ahead, then by x and z.
            store.Candidates = _partHorizonRegions.Where(c => { long dx = c.Item1 * 32L + 16 - ex, dz = c.Item2 * 32L + 16 - ez; return Math.Max(Math.Abs(dx), Math.Abs(dz)) <= distance; })
                .OrderBy(c => Math.Atan2(Math.Abs(Math.IEEERemainder(Math.Atan2((c.Item1 * 32 + 16) - ex, (c.Item2 * 32 + 16) - ez) - Math.Atan2(fx, fz), Math.PI * 2)), 1))
                .ThenBy(c => { double dx = c.Item1 * 32 + 16 - ex - fx * focus, dz = c.Item2 * 32 + 16 - ez - fz * focus; return dx * dx + dz * dz; })
                .ThenBy(c => c.Item1).ThenBy(c => c.Item2).ToArray();
        }
        long bodyCost = 0; var bodies = new HashSet<(int, int)>(CellComparer.Instance);
        // A saved overflow point stays valid only while world edits and the near viewer's center
        // and radius are unchanged.
        if (store.OverflowWorldRevision != sim.World.EditRevision || store.OverflowNearCenter != viewer.Center || store.OverflowNearRadius != viewer.Radius) store.HasOverflow = false;
        // New region meshes are built only while both near-chunk counters are zero.
        var nearCurrent = LastBuiltChunks == 0 && LastSentNearChunks == 0;
        foreach (var cell in store.Candidates)
        {
            // Regions with x from -2 to 1 and z from -1 to 1 are never drawn here.
            if (cell is (> -3 and < 2, > -2 and < 2)) continue;
            // Candidates keep a fixed order, so reaching last capture's overflow cell stops the
            // walk without re-costing the rest.
            if (store.HasOverflow && store.Overflow == cell) break;
            if (!_partHorizon.TryGetValue(cell, out var entry))
            {
                // Unbuilt regions beyond the build limit are counted as pending and retried on a
                // later capture.
                if (!nearCurrent || LastBuiltPartHorizonRegions >= PartHorizonRegionsPerCapture) { LastPendingPartHorizonRegions++; continue; }
                // Stamp long.MinValue marks a new entry as unbuilt, so the comparison below treats
                // it as stale.
                _partHorizon[cell] = entry = new() { Stamp = long.MinValue };
            }
            long stamp = entry.ObservedStamp;
            if (entry.CheckedPartRevision != partsWorld.Revision || entry.CheckedWorldRevision != sim.World.EditRevision)
            {
                // Hashes a 4 by 4 chunk window (the region's 2 by 2 chunks plus a one-chunk
                // border) with an FNV-style multiplier, mixing each chunk's part revision and mesh
                // version, or -1 where no world chunk exists.
                stamp = 17;
                for (int dx = -1; dx <= 2; dx++) for (int dz = -1; dz <= 2; dz++)
                    { stamp = (stamp ^ partsWorld.ChunkRevision(cell.Item1 * 2 + dx, cell.Item2 * 2 + dz)) * 1099511628211L; stamp = (stamp ^ (sim.World.ChunkAt(cell.Item1 * 2 + dx, cell.Item2 * 2 + dz)?.MeshVersion ?? -1)) * 1099511628211L; }
                entry.ObservedStamp = stamp; entry.CheckedPartRevision = partsWorld.Revision; entry.CheckedWorldRevision = sim.World.EditRevision;
            }
            if (entry.Stamp != stamp && nearCurrent && LastBuiltPartHorizonRegions < PartHorizonRegionsPerCapture)
            {
                var (regionMesh, anchor) = BuildPartHorizonRegion(sim.World, runtime, observerBody, cell.Item1, cell.Item2, display.LightEffectsEnabled);
                // Old body references are dropped before Prototypes is replaced, so the use counts
                // match the new mesh.
                long oldBytes = entry.Bytes; ReleaseBodyReferences(entry);
                entry.Mesh = RetainMesh(entry.Mesh, $"planet:parts:horizon:{cell.Item1}:{cell.Item2}", anchor, regionMesh.Opaque, regionMesh.OpaqueIdx,
                    false, true, true,
                    regionMesh.BrickObjects.Count == 0 ? null : regionMesh.BrickObjects.ToArray());
                // BrickObjects holds 8-float records whose first two fields form the prototype
                // key; Distinct gives each region one reference per prototype.
                entry.Prototypes = Enumerable.Range(0, regionMesh.BrickObjects.Count / 8)
                    .Select(i => ((int)regionMesh.BrickObjects[i * 8], (int)regionMesh.BrickObjects[i * 8 + 1])).Distinct().ToArray();
                foreach (var key in entry.Prototypes)
                {
                    if (!_partBodyBytes.ContainsKey(key))
                    {
                        var body = BrickPartMeshBuilder.Build(_atlas, BrickPartCatalog.Parts[key.Item1].PartId, key.Item2, true, true);
                        // A prototype body is built once only to size it: 44 bytes per vertex plus
                        // 4 per index.
                        _partBodyBytes[key] = body.Opaque.Count * 44L + body.OpaqueIdx.Count * 4L;
                    }
                    int users = _partBodyUsers.GetValueOrDefault(key);
                    // Only the first user adds the body's bytes to the total; the count update
                    // after the semicolon runs every time.
                    if (users == 0) _partHorizonBytes += _partBodyBytes[key]; _partBodyUsers[key] = users + 1;
                }
                entry.Stamp = stamp; entry.CheckedPartRevision = partsWorld.Revision; entry.CheckedWorldRevision = sim.World.EditRevision;
                _partHorizonBytes += entry.Bytes - oldBytes; LastBuiltPartHorizonRegions++;
            }
            // Still stale here means the build was skipped, so the region stays pending.
            if (entry.Stamp != stamp) LastPendingPartHorizonRegions++;
            if (entry.Mesh == null) continue;
            // Bodies already charged in this capture are not charged again, so a shared prototype
            // costs once per viewer.
            long newBodies = entry.Bytes + entry.Prototypes.Where(p => !bodies.Contains(p)).Sum(p => _partBodyBytes[p]);
            // The first region that would exceed the budget ends the walk and is saved as the
            // overflow point.
            if (bodyCost + newBodies > _partHorizonByteBudget)
            {
                store.HasOverflow = true; store.Overflow = cell; store.OverflowWorldRevision = sim.World.EditRevision;
                store.OverflowNearCenter = viewer.Center; store.OverflowNearRadius = viewer.Radius;
                break;
            }
            bodyCost += newBodies; bodies.UnionWith(entry.Prototypes);
            entry.Used = Environment.TickCount64; store.Active.Add(cell); keys.Add(entry.Mesh.Key); Send(entry.Mesh, viewer, updates);
        }
        // Evicts regions not active in any view, least recently used first, until both the byte
        // total and the count of 512 are within limits; active regions are never evicted, so the
        // limits can remain exceeded.
        if (_partHorizonBytes > _partHorizonByteBudget || _partHorizon.Count > 512)
        {
            var active = new HashSet<(int, int)>(_partHorizonViews.Values.SelectMany(v => v.Active), CellComparer.Instance);
            foreach (var stale in _partHorizon.Where(p => !active.Contains(p.Key)).OrderBy(p => p.Value.Used).Select(p => p.Key).ToArray())
            {
                _partHorizonBytes -= _partHorizon[stale].Bytes; ReleaseBodyReferences(_partHorizon[stale]); _partHorizon.Remove(stale);
                if (_partHorizonBytes <= _partHorizonByteBudget && _partHorizon.Count <= 512) break;
            }
        }
    }

    /// <summary>
    /// Each prototype's count drops by one, and its bytes leave the total when the count reaches
    /// zero; the indexer throws for a key that was never counted.
    /// </summary>
    private void ReleaseBodyReferences(PartHorizonEntry entry)
    {
        foreach (var key in entry.Prototypes)
        {
            int users = _partBodyUsers[key] - 1;
            if (users == 0) { _partBodyUsers.Remove(key); _partHorizonBytes -= _partBodyBytes[key]; }
            else _partBodyUsers[key] = users;
        }
    }

    internal (MeshData Mesh, PlanetVector Anchor) BuildPartHorizonRegion(World world, PlanetaryRuntime runtime, SpaceBody body, int x, int z,
        bool lighting = true, bool authoredOnly = false, bool indexed = false)
    {
        var build = new RegionBuild();
        // Draining the iterator runs every step of PartHorizonRegionSteps at once, which fills
        // build.
        foreach (int _ in PartHorizonRegionSteps(build, world, runtime, body, x, z, lighting, authoredOnly, indexed, false)) { }
        return (build.Mesh, build.Anchor);
    }

    /// <summary>
    /// Shifts vertex positions and fields 2 and 4 of each 8-float brick record by -wx and -wz,
    /// leaving Y and field 3 unchanged.
    /// </summary>
    private static void ToRegionOrigin(MeshData mesh, int wx, int wz)
    {
        for (int i = 0; i < mesh.Opaque.Count; i++) { var v = mesh.Opaque[i]; v.Pos -= new Vector3(wx, 0, wz); mesh.Opaque[i] = v; }
        for (int i = 0; i < mesh.BrickObjects.Count; i += 8) { mesh.BrickObjects[i + 2] -= wx; mesh.BrickObjects[i + 4] -= wz; }
    }
    private BrowserVisualMeshPose TransformLegacyMesh(
        BrowserVisualMeshPose pose, Simulation sim, PlanetaryRuntime runtime, PlanetVector origin)
    {
        var source = pose.Transform;
        // The position at offset 9 picks the rotation and the original position.
        var ground = From(source, 9);
        var (rotation, original) = OriginalFrame(sim, runtime, ground);
        var output = new float[source.Length];
        // Floats after the first 12 are copied unchanged; the axes at 0, 3 and 6 are rotated, and
        // offset 9 becomes the original position relative to origin.
        if (source.Length > 12) Array.Copy(source, 12, output, 12, source.Length - 12);
        Put(output, 0, Vector3.Transform(From(source, 0), rotation));
        Put(output, 3, Vector3.Transform(From(source, 3), rotation));
        Put(output, 6, Vector3.Transform(From(source, 6), rotation));
        Put(output, 9, original.RelativeTo(origin));
        // A new array is built, so the input pose's transform is left as it was.
        return pose with { Transform = output };
    }
    private sealed partial record SkylineSelection(IReadOnlyList<BrickAuthoredSkylineBuilding> Source, Vector3 Eye, Vector3 Forward,
        int Fov, int Radius, long Parts, long World, BrickAuthoredSkylineBuilding[] Visible,
        HashSet<(int, int)> Required, HashSet<(int, int)> Mandatory);
    /// <summary>
    /// Appends 15 floats: three rotated axes, position p, then source floats 12 to 14 unchanged.
    /// </summary>
    private static void AddRotatedBox(List<float> result, IReadOnlyList<float> source, int offset, Quaternion q, Vector3 p)
    {
        static void Add(Vector3 v, List<float> r) { r.Add(v.X); r.Add(v.Y); r.Add(v.Z); }
        Add(Vector3.Transform(From(source, offset), q), result); Add(Vector3.Transform(From(source, offset + 3), q), result);
        Add(Vector3.Transform(From(source, offset + 6), q), result); Add(p, result);
        result.Add(source[offset + 12]); result.Add(source[offset + 13]); result.Add(source[offset + 14]);
    }
    /// <summary>
    /// Appends an 11-float vertex: position p, then source floats 3 to 10.
    /// </summary>
    private static void AddVertex(List<float> result, Vector3 p, IReadOnlyList<float> source, int offset)
    {
        result.Add(p.X); result.Add(p.Y); result.Add(p.Z);
        for (int i = 3; i < 11; i++) result.Add(source[offset + i]);
    }
    /// <summary>
    /// Uses the AddRotatedBox layout, with right and up as axes, a zero third axis, then tile,
    /// light and emission.
    /// </summary>
    private static void AddQuad(List<float> result, Vector3 center, Vector3 right, Vector3 up, Tile tile, float light, float emission)
    {
        static void Add(Vector3 p, List<float> r) { r.Add(p.X); r.Add(p.Y); r.Add(p.Z); }
        Add(right, result); Add(up, result); Add(Vector3.Zero, result); Add(center, result);
        result.Add((float)tile); result.Add(light); result.Add(emission);
    }
    /// <summary>
    /// Reads three consecutive floats from o; Put writes them back in the same order.
    /// </summary>
    private static Vector3 From(IReadOnlyList<float> a, int o) => new(a[o], a[o + 1], a[o + 2]);
    private static void Put(IList<float> a, int o, Vector3 p)
    { a[o] = p.X; a[o + 1] = p.Y; a[o + 2] = p.Z; }
    /// <summary>
    /// Same as the IReadOnlyList overload, for plain float arrays.
    /// </summary>
    private static void AddRotatedBox(List<float> result, float[] source, int offset, Quaternion q, Vector3 p)
    {
        static void Add(Vector3 v, List<float> r) { r.Add(v.X); r.Add(v.Y); r.Add(v.Z); }
        Add(Vector3.Transform(From(source, offset), q), result); Add(Vector3.Transform(From(source, offset + 3), q), result);
        Add(Vector3.Transform(From(source, offset + 6), q), result); Add(p, result);
        result.Add(source[offset + 12]); result.Add(source[offset + 13]); result.Add(source[offset + 14]);
    }
    private static void AddVertex(List<float> result, Vector3 p, float[] source, int offset)
    {
        result.Add(p.X); result.Add(p.Y); result.Add(p.Z);
        for (int i = 3; i < 11; i++) result.Add(source[offset + i]);
    }
    private static Vector3 From(float[] a, int o) => new(a[o], a[o + 1], a[o + 2]);
    private static void Put(float[] a, int o, Vector3 p)
    { a[o] = p.X; a[o + 1] = p.Y; a[o + 2] = p.Z; }
    private static double[] Point(PlanetVector p) => [p.X, p.Y, p.Z];
    /// <summary>
    /// Gives a planet position as a float triple relative to origin.
    /// </summary>
    private static float[] Relative(PlanetVector p, PlanetVector origin) => Vector(p.RelativeTo(origin));
    private static float[] Vector(PlanetVector p) => Vector(p.ToVector3());
    private static float[] Vector(Vector3 p) => [p.X, p.Y, p.Z];
}
