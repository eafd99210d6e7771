/*
 * Keeps the part-horizon cache that backs distant skyline rendering within its byte and entry
 * limits, and supplies two step-by-step mesh builders. SkylineView decides which authored
 * buildings are in view and whether a horizon cell is already fully served by exact chunks. It
 * also queues cells for compaction, evicts cache entries and records freshly built regions. Built
 * regions share part bodies through reference counts, so each body's bytes are counted once
 * however many entries use it. The two step enumerators yield values from an inner builder while a
 * mesh is assembled, then write the finished mesh and anchor into the RegionBuild they were given.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using ValteTor.Core;
using ValteTor.Render;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace ValteTor.Common.Browser;
public sealed partial class PlanetaryVisualCapture
{
    private sealed partial class SkylineView
    {
        /// <summary>
        /// A building is rejected when even its closest box point is beyond
        /// AuthoredSkylineDistance; squared distances avoid a square root. Otherwise it passes if
        /// its center is within 192 units, or if the box, treated as a sphere of half its diagonal,
        /// reaches the cone. For example, with the center 300 away, a radius of 50 and a cone of
        /// 0.5, the dot product with forward must be at least 100.
        /// </summary>
        internal bool IsInView(BrickAuthoredSkylineBuilding b)
        { var near = Vector3.Clamp(original, b.Min, b.Max); if (Vector3.DistanceSquared(original, near) > AuthoredSkylineDistance * AuthoredSkylineDistance) return false; var toward = (b.Min + b.Max) * .5f - original; float radius = (b.Max - b.Min).Length() * .5f; return toward.LengthSquared() < 192f * 192f || Vector3.Dot(toward, forward) + radius >= toward.Length() * cone; }
        internal bool IsNotExactlyCovered((int Prototype,int Gal) c) => !IsExactlyCovered(c);
        /// <summary>
        /// True when the cell is not mandatory, is already exactly covered, has no cache entry, or
        /// has only an authored result. QueueCompaction applies the opposite test and also requires
        /// the entry to have a mesh.
        /// </summary>
        internal bool CannotCompact((int Prototype,int Gal) c) => !mandatory.Contains(c) || IsExactlyCovered(c) || !capture._partHorizon.TryGetValue(c, out var stale) || stale.AuthoredOnly;
        /// <summary>
        /// Adds each mandatory cell that exact chunks do not yet cover and whose cached
        /// non-authored entry has a mesh.
        /// </summary>
        internal void QueueCompaction()
        { foreach (var candidate in mandatory) if (!IsExactlyCovered(candidate) && capture._partHorizon.TryGetValue(candidate, out var existing) && existing.Mesh != null && !existing.AuthoredOnly) compact.Add(candidate); }
        /// <summary>
        /// Frees cache entries until the current bytes plus extra fit workingBudget and no more
        /// than 512 entries remain. Entries are protected if they are active in any viewer, if they
        /// are mandatory and not exactly covered, or if they match keep.
        /// </summary>
        internal void EvictToBudget(long extra, (int Prototype, int Gal)? keep = null)
        {
            // Both limits must hold to skip the work. For example, 95 MB cached plus 10 MB extra
            // against a 100 MB budget still evicts, even with few entries.
            if (capture._partHorizonBytes + extra <= workingBudget && capture._partHorizon.Count <= 512) return;
            var held = new HashSet<(int Prototype, int Gal)>(CellComparer.Instance);
            foreach (var view in capture._partHorizonViews.Values) foreach (var c in view.Active) held.Add(c);
            var evictable = new List<(int Prototype, int Gal)>();
            foreach (var pair in capture._partHorizon)
                if (!held.Contains(pair.Key) && (!mandatory.Contains(pair.Key) || IsExactlyCovered(pair.Key)) && !(keep.HasValue && pair.Key.Item1 == keep.Value.Prototype && pair.Key.Item2 == keep.Value.Gal)) evictable.Add(pair.Key);
            // Evict authored-only results first, then by last use.
            var evictableAuthored = evictable.Select(c => capture._partHorizon[c].AuthoredOnly).ToArray();
            // The sort keys are copied into arrays first, so the comparison does no dictionary
            // lookups.
            var evictableUsed = evictable.Select(c => capture._partHorizon[c].Used).ToArray();
            // The limits are checked again before each removal, so only as many entries go as are
            // needed. If every evictable entry is removed and the cache is still over budget, the
            // loop just ends.
            foreach (var index in PlanetaryVisualCapture.StableOrder(evictable.Count, (x, y) => { int a = evictableAuthored[x].CompareTo(evictableAuthored[y]); return a == 0 ? evictableUsed[x].CompareTo(evictableUsed[y]) : a; })) { var c = evictable[index]; if (capture._partHorizonBytes + extra <= workingBudget && capture._partHorizon.Count <= 512) break; capture._partHorizonBytes -= capture._partHorizon[c].Bytes; capture.ReleaseBodyReferences(capture._partHorizon[c]); capture._partHorizon.Remove(c); }
        }
        /// <summary>
        /// For each other viewer that has c active, this adds the bytes of c, the cached bytes of
        /// that viewer's other active cells, and the body bytes of every distinct prototype from
        /// used and from those cells. It returns false as soon as any one viewer's total exceeds
        /// workingBudget. Active cells with no cache entry add nothing.
        /// </summary>
        internal bool FitsOtherViewers((int Prototype,int Gal) c, long bytes, (int Prototype,int Gal)[] used)
        { foreach (var pair in capture._partHorizonViews.Where(p => p.Key != local && p.Value.Active.Contains(c))) { long required = bytes; var networkIdentity = new HashSet<(int, int)>(used, CellComparer.Instance); foreach (var other in pair.Value.Active) { if (other == c || !capture._partHorizon.TryGetValue(other, out var record)) continue; required += record.Bytes; networkIdentity.UnionWith(record.Prototypes); } foreach (var identity in networkIdentity) required += PartBodyBytes(identity); if (required > workingBudget) return false; } return true; }
        /// <summary>
        /// A horizon cell spans a 2x2 block of chunk addresses: cell (3,5) checks X 6..7 and Z
        /// 10..11. Every chunk in the block must be an active candidate, have a positive Version,
        /// and need no Opaque or Blend send.
        /// </summary>
        internal bool IsExactlyCovered((int Prototype,int Gal) c)
        { for (int gx = 0; gx < 2; ++gx) for (int gz = 0; gz < 2; ++gz) { var group = new ChunkAddress(body, c.Prototype * 2 + gx, int.MinValue, c.Gal * 2 + gz); if (!viewer.ActiveCandidates.Contains(group) || !capture._chunks.TryGetValue(group, out var exact) || exact.Version <= 0 || NeedsSend(exact.Opaque, viewer) || NeedsSend(exact.Blend, viewer)) return false; } return true; }
        /// <summary>
        /// Returns the stored stamp while neither the part revision nor the world edit revision has
        /// changed. Otherwise it XORs each chunk revision and mesh version (-1 when there is no
        /// chunk) into the hash and multiplies by the 64-bit FNV prime. It covers a 4x4 chunk area,
        /// the cell plus a one-chunk margin, so cell (3,5) reads X 5..8 and Z 9..12. It writes the
        /// revisions and the new stamp back to the entry.
        /// </summary>
        internal long RegionStamp((int Prototype, int Gal) c, PartHorizonEntry e)
        { if (e.CheckedPartRevision == parts.Revision && e.CheckedWorldRevision == sim.World.EditRevision) return e.ObservedStamp; long stamp = 17; for(int x=-1;x<=2;++x) for(int z=-1;z<=2;++z) { stamp = (stamp ^ parts.ChunkRevision(c.Prototype*2+x,c.Gal*2+z)) * 1099511628211L; stamp = (stamp ^ (sim.World.ChunkAt(c.Prototype*2+x,c.Gal*2+z)?.MeshVersion ?? -1)) * 1099511628211L; } e.CheckedPartRevision = parts.Revision; e.CheckedWorldRevision = sim.World.EditRevision; return e.ObservedStamp = stamp; }
        /// <summary>
        /// Builds the part mesh once per key and caches its size at 44 bytes per Opaque entry plus
        /// 4 per index. For example, 100 entries and 300 indices give 5600 bytes.
        /// </summary>
        internal long PartBodyBytes((int Prototype,int Gal) p)
        { if (!capture._partBodyBytes.TryGetValue(p, out var bytes)) { var built = BrickPartMeshBuilder.Build(capture._atlas, BrickPartCatalog.Parts[p.Prototype].PartId, p.Gal, true, true); capture._partBodyBytes[p] = bytes = built.Opaque.Count * 44L + built.OpaqueIdx.Count * 4L; } return bytes; }
        /// <summary>
        /// The old body references are released before the new mesh is retained. BrickObjects is
        /// passed as null when it is empty.
        /// </summary>
        internal void StoreBuiltRegion((int Prototype, int Gal) c, PartHorizonEntry e, (MeshData Mesh, PlanetVector Anchor) built, long stamp, bool authored)
        { long old = e.Bytes; capture.ReleaseBodyReferences(e); e.Mesh=capture.RetainMesh(e.Mesh,$"planet:parts:horizon:{c.Prototype}:{c.Gal}",built.Anchor,built.Mesh.Opaque,built.Mesh.OpaqueIdx,false,true,true,built.Mesh.BrickObjects.Count==0?null:built.Mesh.BrickObjects.ToArray());
            // BrickObjects holds 8 floats per object, and the first two are the prototype and gal.
            // So 16 floats give two keys, and duplicates collapse to one.
            e.Prototypes=Enumerable.Range(0,built.Mesh.BrickObjects.Count/8).Select(i=>((int)built.Mesh.BrickObjects[i*8],(int)built.Mesh.BrickObjects[i*8+1])).Distinct().ToArray();
            // A body's bytes are added only when its user count goes from 0 to 1, so a body shared
            // by many entries is charged once.
            foreach(var p in e.Prototypes){long b=PartBodyBytes(p);int n=capture._partBodyUsers.GetValueOrDefault(p);if(n==0)capture._partHorizonBytes+=b;capture._partBodyUsers[p]=n+1;}
            // Adds the change in this entry's Bytes from before the rebuild to now, rather than
            // its full size.
            capture._partHorizonBytes+=e.Bytes-old;e.Stamp=stamp;e.AuthoredOnly=authored;capture.LastBuiltPartHorizonRegions++; }
    }
    /// <summary>
    /// Compares candidate indices. Ids starting with "authored:" sort after the others in ascending
    /// order, then lower nearness comes first, and ties fall back to ordinal id order.
    /// </summary>
    private sealed class SkylineCandidateOrder
    {
        public List<BrickAuthoredSkylineBuilding> candidates;
        public List<float> nearness;
        internal int Compare(int x,int y)
        { int a=candidates[x].Id.StartsWith("authored:",StringComparison.Ordinal).CompareTo(candidates[y].Id.StartsWith("authored:",StringComparison.Ordinal)); return a==0?nearness[x].CompareTo(nearness[y])==0?StringComparer.Ordinal.Compare(candidates[x].Id,candidates[y].Id):nearness[x].CompareTo(nearness[y]):a; }
    }
    /// <summary>
    /// Orders indices by detailNearness alone.
    /// </summary>
    private sealed class DetailNearnessOrder { public List<float> detailNearness; public Func<int,int,int> comparison; internal int Compare(int x,int y)=>detailNearness[x].CompareTo(detailNearness[y]);}
    private sealed class NeededBodyKeys
    {
        public (MeshData Mesh, PlanetVector Anchor) built;
        /// <summary>
        /// Returns the prototype and gal from object record i; value has no effect on the key.
        /// </summary>
        internal (int Prototype, int Gal) BodyKey(float value,int i)=>((int)built.Mesh.BrickObjects[i*8],(int)built.Mesh.BrickObjects[i*8+1]);
    }
    /// <summary>
    /// A list-based form of the eviction ordering: the authored flag first, then Used.
    /// </summary>
    private sealed class EvictionOrder
    {
        public List<int> evictableAuthored; public List<long> evictableUsed; public Func<int,int,int> comparison;
        internal int Compare(int x,int y){int a=evictableAuthored[x].CompareTo(evictableAuthored[y]);return a==0?evictableUsed[x].CompareTo(evictableUsed[y]):a;}
    }
    private sealed class EntryPrototypeKeys
    {
        public (MeshData Mesh, PlanetVector Anchor) built;
        /// <summary>
        /// Reads the same two leading fields of record i that StoreBuiltRegion uses for entry
        /// prototypes.
        /// </summary>
        internal (int Prototype,int Gal) PrototypeKey(int i)=>((int)built.Mesh.BrickObjects[i*8],(int)built.Mesh.BrickObjects[i*8+1]);
    }
    /// <summary>
    /// Nothing runs until the result is enumerated. The arguments are held in the *Argument fields
    /// and copied into each enumerator.
    /// </summary>
    private IEnumerable<int> LegacyColumnSteps(RegionBuild build, Simulation sim, PlanetaryRuntime runtime, ChunkAddress address, bool lighting)
        => new LegacyColumnStepsIterator(-2) { capture = this, buildArgument = build, simArgument = sim, runtimeArgument = runtime, addressArgument = address, lightingArgument = lighting };
    /// <summary>
    /// x and z are region indices, and each region covers 32 world units along each axis.
    /// </summary>
    private IEnumerable<int> PartHorizonRegionSteps(RegionBuild build, World world, PlanetaryRuntime runtime, SpaceBody body, int x, int z,
        bool lighting, bool authoredOnly, bool indexed, bool sliced)
        => new PartHorizonRegionStepsIterator(-2) { capture = this, buildArgument = build, worldArgument = world, runtimeArgument = runtime, bodyArgument = body, xArgument = x, zArgument = z, lightingArgument = lighting, authoredOnlyArgument = authoredOnly, indexedArgument = indexed, slicedArgument = sliced };
    /// <summary>
    /// States: -2 means created but not enumerated, 0 means ready, -1 means running or finished, 1
    /// means paused after yielding an inner step, and -3 means inside the inner steps. The yielded
    /// ints come from the inner builder; the real output is build.Mesh and build.Anchor.
    /// </summary>
    private sealed class LegacyColumnStepsIterator : System.Collections.Generic.IEnumerable<int>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<int>, System.Collections.IEnumerator, System.IDisposable
    {
        private int state;
        private int current;
        private int initialThreadId;
        private ChunkAddress address;
        public ChunkAddress addressArgument;
        private Simulation sim;
        public Simulation simArgument;
        public PlanetaryVisualCapture capture;
        private bool lighting;
        public bool lightingArgument;
        private RegionBuild build;
        public RegionBuild buildArgument;
        private PlanetaryRuntime runtime;
        public PlanetaryRuntime runtimeArgument;
        private LegacyColumnState column;
        private PlanetBody planet;
        private MeshData mesh;
        private IEnumerator<int> steps;
        /// <summary>
        /// The thread is recorded so GetEnumerator reuses this instance only on the thread that
        /// created it.
        /// </summary>
        [DebuggerHidden]
        public LegacyColumnStepsIterator(int initialState)
        {
            state = initialState;
            initialThreadId = Environment.CurrentManagedThreadId;
        }
        /// <summary>
        /// If disposed while inner steps are open (state -3 or 1), the inner enumerator is disposed
        /// first. References are then cleared.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            if (state == -3 || state == 1)
            {
                FinishSteps();
            }
            column = null;
            mesh = null;
            steps = null;
            state = -2;
        }
        /// <summary>
        /// Any exception disposes the inner steps before it is rethrown.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        return BeginColumn();
                    case 1:
                        state = -3;
                        return AdvanceColumn();
                    default:
                        return false;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }
        /// <summary>
        /// There are three paths: a charted surface mesh, a sloped prism, or a chunk mesh. The
        /// first two, and a flat column without PartWorld, finish within this first call and yield
        /// nothing.
        /// </summary>
        private bool BeginColumn()
        {
            column = new LegacyColumnState();
            column.address = address;
            column.wx = column.address.X * 16;
            column.wz = column.address.Z * 16;
            if (sim.World.TryGetSurfaceChart(column.wx, column.wz, out column.chart))
            {
                sim.World.EnsureArea(column.wx, column.wz, column.wx, column.wz);
                MeshData surface = ChunkMesher.BuildForDisplay(sim.World, sim.World.ChunkAt(column.address.X, column.address.Z), capture._atlas, lighting, 0, false);
                PlanetVector anchor = column.chart.ToGlobal(new Vector3(column.wx, 0f, column.wz));
                column.MoveToColumnOrigin(surface.Opaque);
                column.MoveToColumnOrigin(surface.Blend);
                build.Mesh = surface;
                build.Anchor = anchor;
                return false;
            }
            // The column is placed relative to the body center through the legacy mapping, and
            // this gives the bx and bz offsets.
            PlanetVector vector = runtime.Legacy.ToGlobal(column.address.Body, new Vector3(column.wx, 0f, column.wz));
            planet = PlanetaryUniverse.Body(column.address.Body);
            column.bx = (int)(vector.X - planet.Center.X);
            column.bz = (int)(vector.Z - planet.Center.Z);
            // The span bx-1..bx+16 sets the near and far corners. Near is 0 if the span straddles
            // 0, else the endpoint with the smaller absolute value, and far is the larger one.
            // With bx=10, near is 9 and far is 26. With bx=-20, near is -4 and far is -21.
            int minX = column.bx - 1;
            int maxX = column.bx + 16;
            int minZ = column.bz - 1;
            int maxZ = column.bz + 16;
            int nearX = ((minX > 0 || maxX < 0) ? ((Math.Abs(minX) >= Math.Abs(maxX)) ? maxX : minX) : 0);
            int nearZ = ((minZ > 0 || maxZ < 0) ? ((Math.Abs(minZ) >= Math.Abs(maxZ)) ? maxZ : minZ) : 0);
            int farX = ((Math.Abs(minX) > Math.Abs(maxX)) ? minX : maxX);
            int farZ = ((Math.Abs(minZ) > Math.Abs(maxZ)) ? minZ : maxZ);
            // The drops at the nearest and farthest corners bound the drop across the column; when
            // they differ, the column is sloped.
            column.minDrop = PlanetaryLegacyTerrain.ColumnDrop(column.address.Body, nearX, nearZ);
            int maxDrop = PlanetaryLegacyTerrain.ColumnDrop(column.address.Body, farX, farZ);
            // A sloped column without PartWorld becomes a prism whose top sits at Radius minus
            // maxDrop. Its height is World.Height plus the difference between the two drops.
            if (column.minDrop != maxDrop && sim.World.PartWorld == null)
            {
                int top = (int)planet.Radius - maxDrop;
                build.Mesh = PlanetaryMeshBuilder.BuildPrism(runtime.Universe, column.address.Body, column.bx, top, column.bz, sim.World.Height + maxDrop - column.minDrop, capture._atlas, capture._compactBrickStuds);
                build.Anchor = planet.Center + new PlanetVector(column.bx, top, column.bz);
                return false;
            }
            if (sim.World.PartWorld == null)
            {
                mesh = ChunkMesher.BuildForDisplay(sim.World, sim.World.ChunkAt(column.address.X, column.address.Z), capture._atlas, lighting, 0, capture._compactBrickStuds);
                return FinishColumn();
            }
            // With PartWorld the mesh is rented and filled step by step. A sloped column also
            // passes the lazily cached plate offset and a per-column offset function; a flat
            // column passes null for both.
            mesh = capture.RentMesh();
            mesh.CompactBrickStuds = capture._compactBrickStuds;
            bool sloped = column.minDrop != maxDrop;
            steps = BrickPartTerrainMeshBuilder.ColumnSteps(mesh, sim.World, sim.World.ChunkAt(column.address.X, column.address.Z), capture._atlas, capture._compactBrickStuds, sloped ? (column.plateOffset ?? (column.plateOffset = column.PlateOffset)) : null, sloped ? new Func<int, int, int>(column.ColumnPlateOffset) : null, lighting).GetEnumerator();
            // State -3 is set before the first advance, so a throw inside the inner builder still
            // disposes steps.
            state = -3;
            return AdvanceColumn();
        }
        /// <summary>
        /// Forwards each inner step as Current. Once the inner steps are exhausted, it disposes
        /// them and finishes the column, so the MoveNext that returns false is the one that fills
        /// build.
        /// </summary>
        private bool AdvanceColumn()
        {
            if (steps.MoveNext())
            {
                current = steps.Current;
                state = 1;
                return true;
            }
            FinishSteps();
            steps = null;
            return FinishColumn();
        }
        /// <summary>
        /// The mesh is shifted to the column origin and anchored at the body center plus (bx,
        /// Radius minus minDrop, bz).
        /// </summary>
        private bool FinishColumn()
        {
            PlanetaryVisualCapture.ToColumnOrigin(mesh, column.wx, column.wz);
            build.Mesh = mesh;
            build.Anchor = planet.Center + new PlanetVector(column.bx, planet.Radius - column.minDrop, column.bz);
            return false;
        }
        /// <summary>
        /// The state is set to -1 before disposal, so a later Dispose does not dispose the inner
        /// steps again.
        /// </summary>
        private void FinishSteps()
        {
            state = -1;
            steps?.Dispose();
        }
        int IEnumerator<int>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
        /// <summary>
        /// Only the first call on the creating thread reuses this instance; any other call gets a
        /// fresh one, so enumerations are independent.
        /// </summary>
        [DebuggerHidden]
        IEnumerator<int> IEnumerable<int>.GetEnumerator()
        {
            LegacyColumnStepsIterator obj;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                obj = this;
            }
            else
            {
                obj = new LegacyColumnStepsIterator(0)
                {
                    capture = capture
                };
            }
            obj.build = buildArgument;
            obj.sim = simArgument;
            obj.runtime = runtimeArgument;
            obj.address = addressArgument;
            obj.lighting = lightingArgument;
            return obj;
        }
        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<int>)this).GetEnumerator();
        }
    }
    /// <summary>
    /// Has the same state layout as the column iterator, plus state 2. After the inner steps it
    /// yields one extra 0, and the following MoveNext completes the mesh.
    /// </summary>
    private sealed class PartHorizonRegionStepsIterator : System.Collections.Generic.IEnumerable<int>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<int>, System.Collections.IEnumerator, System.IDisposable
    {
        private int state;
        private int current;
        private int initialThreadId;
        private SpaceBody body;
        public SpaceBody bodyArgument;
        private int x;
        public int xArgument;
        private int z;
        public int zArgument;
        private PlanetaryRuntime runtime;
        public PlanetaryRuntime runtimeArgument;
        public PlanetaryVisualCapture capture;
        private bool authoredOnly;
        public bool authoredOnlyArgument;
        private World world;
        public World worldArgument;
        private bool lighting;
        public bool lightingArgument;
        private bool sliced;
        public bool slicedArgument;
        private PartHorizonRegionState region;
        private bool indexed;
        public bool indexedArgument;
        private RegionBuild build;
        public RegionBuild buildArgument;
        private PlanetVector origin;
        private MeshData mesh;
        private IEnumerator<int> steps;
        [DebuggerHidden]
        public PartHorizonRegionStepsIterator(int initialState)
        {
            state = initialState;
            initialThreadId = Environment.CurrentManagedThreadId;
        }
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            if (state == -3 || state == 1)
            {
                FinishSteps();
            }
            region = null;
            mesh = null;
            steps = null;
            state = -2;
        }
        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        return BeginRegion();
                    case 1:
                        state = -3;
                        return AdvanceRegion();
                    // The mesh can be indexed first, and is then copied before ReturnMesh, so
                    // build keeps its own copy rather than the rented one handed back.
                    case 2:
                        state = -1;
                        if (indexed)
                        {
                            PlanetaryVisualCapture.IndexExactHorizonVertices(mesh);
                        }
                        build.Mesh = mesh.ExactCopy();
                        build.Anchor = origin;
                        capture.ReturnMesh(mesh);
                        return false;
                    default:
                        return false;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }
        /// <summary>
        /// The region corner goes through the legacy mapping to get both the anchor origin and the
        /// body-relative bx and bz. authoredOnly selects authored skyline steps instead of distant
        /// region steps.
        /// </summary>
        private bool BeginRegion()
        {
            region = new PartHorizonRegionState();
            region.body = body;
            region.wx = x * 32;
            region.wz = z * 32;
            origin = runtime.Legacy.ToGlobal(region.body, new Vector3(region.wx, 0f, region.wz));
            PlanetVector planetVector = origin - PlanetaryUniverse.Body(region.body).Center;
            region.bx = (int)planetVector.X;
            region.bz = (int)planetVector.Z;
            region.baseDrop = PlanetaryLegacyTerrain.ColumnDrop(region.body, region.bx, region.bz);
            region.drops = new Dictionary<long, int>();
            mesh = capture.RentMesh();
            steps = (authoredOnly ? BrickPartTerrainMeshBuilder.AuthoredSkylineRegionSteps(mesh, world, region.wx, region.wz, capture._atlas, region.PlateOffset, lighting, sliced) : BrickPartTerrainMeshBuilder.DistantRegionSteps(mesh, world, region.wx, region.wz, capture._atlas, region.PlateOffset, lighting, sliced)).GetEnumerator();
            state = -3;
            return AdvanceRegion();
        }
        /// <summary>
        /// When the inner steps end, the mesh is shifted to the region origin and state 2 is set.
        /// Returning true here delays the copy and the mesh return to the next MoveNext.
        /// </summary>
        private bool AdvanceRegion()
        {
            if (steps.MoveNext())
            {
                current = steps.Current;
                state = 1;
                return true;
            }
            FinishSteps();
            steps = null;
            PlanetaryVisualCapture.ToRegionOrigin(mesh, region.wx, region.wz);
            current = 0;
            state = 2;
            return true;
        }
        /// <summary>
        /// The state is set to -1 before disposal, so Dispose does not dispose the inner steps a
        /// second time.
        /// </summary>
        private void FinishSteps()
        {
            state = -1;
            steps?.Dispose();
        }
        int IEnumerator<int>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }
        /// <summary>
        /// Reuses this instance only for the first enumeration on the creating thread; otherwise it
        /// builds a new one and copies every argument.
        /// </summary>
        [DebuggerHidden]
        IEnumerator<int> IEnumerable<int>.GetEnumerator()
        {
            PartHorizonRegionStepsIterator obj;
            if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                obj = this;
            }
            else
            {
                obj = new PartHorizonRegionStepsIterator(0)
                {
                    capture = capture
                };
            }
            obj.build = buildArgument;
            obj.world = worldArgument;
            obj.runtime = runtimeArgument;
            obj.body = bodyArgument;
            obj.x = xArgument;
            obj.z = zArgument;
            obj.lighting = lightingArgument;
            obj.authoredOnly = authoredOnlyArgument;
            obj.indexed = indexedArgument;
            obj.sliced = slicedArgument;
            return obj;
        }
        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<int>)this).GetEnumerator();
        }
    }
    /// <summary>
    /// Single-field auto-layout holders for a story figure pose and, below, a prop pose, their
    /// positions, and float result lists.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct StoryFigureScope
    {
        public TownStoryFigurePose story;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct StoryFigurePlaceScope
    {
        public Vector3 at;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct StoryPropScope
    {
        public TownStoryPropPose prop;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct StoryPropPlaceScope
    {
        public Vector3 at;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct RotatedBoxScope
    {
        public List<float> result;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct QuadScope
    {
        public List<float> result;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct RotatedArrayBoxScope
    {
        public List<float> result;
    }
}
