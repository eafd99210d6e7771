/*
 * Turns the replicated Simulation into browser-facing city data: a debounced street map, rail
 * pieces grouped into placed sets of up to eight, and per-frame train car poses, all made relative
 * to _realTownAnchor and stored in the immutable _realTown record through `with` copies. Each
 * capture method compares a stored revision or flag against the simulation and rebuilds only when
 * it changed, so the -1 fields below act as "nothing captured yet" markers. The partial also
 * declares the shared caches, scratch lists and counters used by the rest of the class, the
 * constructors that check the byte budgets, and the per-viewer release and reset entry points.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser
{
    public sealed partial class PlanetaryVisualCapture
    {
        /// <summary>
        /// Returns a permutation of 0..count-1 sorted by compare, which receives original indices.
        /// It does this with a bottom-up merge sort whose widths double from 1, giving O(n log n).
        /// On equal items the left run wins, because the right item is taken only when compare is
        /// strictly negative, so ties keep their input order. For count 0 or 1 the identity array
        /// comes back unchanged.
        /// </summary>
        static int[] StableOrder(int count, Func<int, int, int> compare)
        {
            var indices = new int[count];
            for (int i = 0; i < count; i++)
                indices[i] = i;
            // Insertion ordering is exact on the small replicated snapshots yet
            // ruinously quadratic on a signed capture with hundreds of props.
            var scratch = new int[count];
            // For count 5, the width-1 pass merges runs 0-1, 2-3 and 4 alone. Width 2 merges 0-3
            // with 4 left over, and width 4 merges 0-3 with 4.
            for (int width = 1; width < count; width *= 2)
            {
                for (int left = 0; left < count; left += width * 2)
                {
                    // Both bounds are clamped to count, so a trailing run with no partner is still
                    // copied through whole.
                    int middle = Math.Min(left + width, count);
                    int end = Math.Min(left + width * 2, count);
                    int a = left, b = middle, target = left;
                    while (a < middle && b < end)
                        scratch[target++] = compare(indices[b], indices[a]) < 0 ? indices[b++] : indices[a++];
                    while (a < middle) scratch[target++] = indices[a++];
                    while (b < end) scratch[target++] = indices[b++];
                }
                (indices, scratch) = (scratch, indices);
            }
            return indices;
        }
        /// <summary>
        /// Deduplicates mesh.Opaque in place by HorizonVertexKey and rewrites OpaqueIdx to the
        /// surviving slots. For opaque vertices A, B, A the list becomes [A, B] and the remap is
        /// [0, 1, 0].
        /// </summary>
        internal static void IndexExactHorizonVertices(MeshData mesh)
        {
            // Maps a key hash code to the newest unique slot with that hash. next[slot] links to
            // the previous slot with the same hash, or holds -1, so hash collisions are settled by
            // comparing full keys along the chain.
            var heads = new Dictionary<int, int>();
            var next = new List<int>();
            var remap = new uint[mesh.Opaque.Count];
            int unique = 0;
            for (int i = 0; i < mesh.Opaque.Count; i++)
            {
                var vertex = mesh.Opaque[i];
                var key = HorizonVertexKey.Of(vertex);
                int hash = key.GetHashCode();
                int head = heads.TryGetValue(hash, out var found) ? found : -1;
                int match = head;
                while (match >= 0 && HorizonVertexKey.Of(mesh.Opaque[match]) != key)
                    match = next[match];
                if (match < 0)
                {
                    // The new slot is never greater than i, so writing the vertex there only
                    // overwrites entries already read. The chain walk above reads these compacted
                    // slots, not the original ones.
                    match = unique++;
                    mesh.Opaque[match] = vertex;
                    // next is appended once per new unique vertex, so its index always equals the
                    // slot number match.
                    next.Add(head);
                    heads[hash] = match;
                }
                remap[i] = (uint)match;
            }
            for (int i = 0; i < mesh.OpaqueIdx.Count; i++)
                mesh.OpaqueIdx[i] = remap[(int)mesh.OpaqueIdx[i]];
            // Drops the tail left over after compaction, so Opaque ends with exactly unique
            // vertices.
            mesh.Opaque.RemoveRange(unique, mesh.Opaque.Count - unique);
        }
        /// <summary>
        /// A revision of 0, which also covers the moon case, clears any street map and resets both
        /// markers.
        /// </summary>
        void CaptureCityStreets(Simulation sim, PlanetaryRuntime runtime)
        {
            long revision = _realTownMoon ? 0 : sim.CityStreetRevision;
            if (revision == 0)
            {
                if (_realTown.StreetMap != null)
                    _realTown = _realTown with { StreetMap = null };
                _cityStreetsCaptured = _cityStreetsWanted = -1;
                return;
            }
            // Nothing to do when this revision is already captured and its map still exists.
            if (revision == _cityStreetsCaptured && _realTown.StreetMap != null) return;
            if (revision != _cityStreetsWanted)
            {
                _cityStreetsWanted = revision;
                // The first map is built at once (wait 0). A change to an existing map waits
                // CityStreetsSettle calls, and each further revision change restarts the
                // countdown, so rapid edits cause a single rebuild.
                _cityStreetsWait = _realTown.StreetMap == null ? 0 : CityStreetsSettle;
            }
            // The post-decrement lets a wait of 0 fall through at once. A wait of 2 returns on two
            // calls and then builds on the third.
            if (_cityStreetsWait-- > 0) return;
            _cityStreetsCaptured = revision;
            // The lambda captures this local, so converted street points use the anchor read here.
            var anchor = _realTownAnchor;
            _realTown = _realTown with
            {
                StreetMap = sim.CityStreetMap(at =>
                {
                    var local = runtime.Legacy.ToGlobal(SpaceBody.Earth, at).RelativeTo(anchor);
                    // Doubles are narrowed to float only after subtracting the anchor, which keeps
                    // the small offsets precise.
                    return new Vector3((float)local.X, (float)local.Y, (float)local.Z);
                })
            };
        }
        /// <summary>
        /// Lazy iterator: the simulation and _realTownAnchor are read only when the caller
        /// enumerates. It yields nothing on the moon or when there are no rail lines.
        /// </summary>
        IEnumerable<BrowserRealTownPlacedSet> CityRailSets(Simulation sim, PlanetaryRuntime runtime)
        {
            if (_realTownMoon) yield break;
            var works = sim.World.Works;
            if (works is null || works.Lines is null || works.Lines.Count <= 0) yield break;
            // Building ids rise by one for each chunk across all lines, so an id depends on
            // enumeration order and not on the line alone.
            int building = CityRailBuildingBase;
            foreach (var line in works.Lines)
            {
                // Lines are cut into chunks of at most eight pieces. A 19-piece line gives chunks
                // starting at 0, 8 and 16, with counts 8, 8 and 3.
                for (int start = 0; start < line.Count; start += 8)
                {
                    int count = Math.Min(8, line.Count - start);
                    var rail = new float[count * 6];
                    var min = new Vector3(float.MaxValue);
                    var max = new Vector3(float.MinValue);
                    double originX = 0, originY = 0, originZ = 0;
                    int hash = 17;
                    for (int i = 0; i < count; i++)
                    {
                        var piece = line.Pieces[start + i];
                        var (height, tilt) = line.PieceHeight(start + i);
                        var at = runtime.Legacy.ToGlobal(SpaceBody.Earth,
                            new Vector3(piece.Origin.X, height + CityRailLine.OriginUp, piece.Origin.Y)).RelativeTo(_realTownAnchor);
                        if (i == 0)
                        {
                            originX = at.X;
                            originY = at.Y;
                            originZ = at.Z;
                        }
                        int o = i * 6;
                        // Six floats per piece: kind flag, offset from the chunk's first piece,
                        // yaw, tilt. The flag is 1 for any non-default kind.
                        rail[o] = piece.Kind != default ? 1 : 0;
                        rail[o + 1] = (float)(at.X - originX);
                        rail[o + 2] = (float)(at.Y - originY);
                        rail[o + 3] = (float)(at.Z - originZ);
                        rail[o + 4] = piece.Yaw;
                        rail[o + 5] = tilt;
                        // The hash folds in the offsets, yaw and tilt, so the set key changes
                        // whenever this chunk's geometry moves.
                        hash = HashCode.Combine(hash, rail[o + 1], rail[o + 2], rail[o + 3], rail[o + 4], rail[o + 5]);
                        // Bounds are anchor-relative, not origin-relative, and padded by 5
                        // horizontally and 1.5 vertically around each piece.
                        min = Vector3.Min(min, new Vector3((float)at.X - 5f, (float)at.Y - 1.5f, (float)at.Z - 5f));
                        max = Vector3.Max(max, new Vector3((float)at.X + 5f, (float)at.Y + 1.5f, (float)at.Z + 5f));
                    }
                    var bounds = new[] { min.X, min.Y, min.Z, max.X, max.Y, max.Z };
                    yield return new BrowserRealTownPlacedSet(building, $"rail:{line.Id}:{start}:{count}:{hash}",
                        new[] { (float)originX, (float)originY, (float)originZ }, 0, bounds) { Rail = rail };
                    building++;
                }
            }
        }
        void CaptureCityTrains(Simulation sim, PlanetaryRuntime runtime)
        {
            var works = sim.World.Works;
            // With no works, no trains, or on the moon, both train fields are cleared once. The
            // captured revision is reset so trains reappearing later force a rebuild.
            if (works is null || works.Trains.Count == 0 || _realTownMoon)
            {
                if (_realTown.CityTrains != null || _realTown.CityTrainCars != null)
                {
                    _realTown = _realTown with { CityTrains = null, CityTrainCars = null };
                    _cityTrainsCaptured = -1;
                }
                return;
            }
            // The train list is rebuilt only when works.Revision changes or the list is missing.
            // Car poses below are recomputed on every call.
            if (_cityTrainsCaptured != works.Revision || _realTown.CityTrains == null)
            {
                _cityTrainsCaptured = works.Revision;
                var trains = new List<BrowserCityTrain>();
                foreach (var (line, train) in works.Trains)
                    trains.Add(new BrowserCityTrain(line, train.Model));
                _realTown = _realTown with { CityTrains = trains.ToArray() };
            }
            var captured = _realTown.CityTrains;
            var cars = works.TrainCars();
            // Eleven floats per car: train index, car number, position xyz, forward xyz, up xyz.
            var poses = new float[cars.Count * 11];
            for (int i = 0; i < cars.Count; i++)
            {
                var car = cars[i];
                // Picks the first captured train on the car's line. It gives -1 when none matches.
                int train = Array.FindIndex(captured, t => t.Line == car.Line);
                var position = runtime.Legacy.ToGlobal(car.Position).RelativeTo(_realTownAnchor);
                var ahead = runtime.Legacy.ToGlobal(car.Position + car.Forward).RelativeTo(_realTownAnchor);
                var above = runtime.Legacy.ToGlobal(car.Position + car.Up).RelativeTo(_realTownAnchor);
                // Direction vectors are found by converting two points and subtracting them.
                // Forward and up therefore pick up whatever rotation ToGlobal applies, and they
                // stay in the same anchor-relative frame as the position.
                var forward = Vector3.Normalize(new Vector3((float)(ahead.X - position.X), (float)(ahead.Y - position.Y), (float)(ahead.Z - position.Z)));
                var up = Vector3.Normalize(new Vector3((float)(above.X - position.X), (float)(above.Y - position.Y), (float)(above.Z - position.Z)));
                int o = i * 11;
                poses[o] = train;
                poses[o + 1] = car.Car;
                poses[o + 2] = (float)position.X;
                poses[o + 3] = (float)position.Y;
                poses[o + 4] = (float)position.Z;
                poses[o + 5] = forward.X;
                poses[o + 6] = forward.Y;
                poses[o + 7] = forward.Z;
                poses[o + 8] = up.X;
                poses[o + 9] = up.Y;
                poses[o + 10] = up.Z;
            }
            _realTown = _realTown with { CityTrainCars = poses };
        }
        readonly Dictionary<int, HashSet<(int X, int Z)>> _skylineCompactions = new();
        readonly Dictionary<int, HashSet<(int X, int Z)>> _skylineDetailDeferred = new();
        readonly Dictionary<int, HashSet<(int X, int Z)>> _skylineBackgroundDeferred = new();
        readonly Dictionary<int, (int Grid, int LodX, int LodZ, long Show, long Radius, long BackgroundRadius)> _skylineViewStamps = new();
        readonly Dictionary<int, (object World, (int X, int Z)[] Regions, int Frames, int Streamed, long Eye)> _skylineSettled = new();
        readonly Dictionary<int, (HashSet<(int X, int Z)> Near, HashSet<(int X, int Z)> All)> _skylineViewRegions = new();
        readonly Dictionary<int, SkylineSelection> _skylineSelections = new();
        /// <summary>
        /// Keys are compared with BuiltRegionKeyComparer instead of the key type's own equality.
        /// </summary>
        readonly Dictionary<BuiltRegionKey, (MeshData Mesh, PlanetVector Anchor, long Bytes, long Stamp)> _builtRegions
            = new(BuiltRegionKeyComparer.Instance);
        /// <summary>
        /// These -1 values mark "nothing captured", which makes the next capture rebuild.
        /// </summary>
        long _builtRegionCharts = -1;
        int _cityTrainsCaptured = -1;
        long _cityStreetsCaptured = -1, _cityStreetsWanted = -1;
        readonly List<float> _newBoxes = new();
        readonly List<Vertex> _newTriangles = new();
        readonly List<(string Key, Matrix4x4 Pose)> _newMinifigures = new();
        readonly Dictionary<int, RestingRocket> _restingRockets = new();
        readonly Dictionary<int, (PlanetVector Position, Quaternion Rotation)> _rocketLastPose = new();
        readonly HashSet<int> _restingRocketsNow = new();

        readonly List<float> _boxes = new(), _triangles = new(), _quads = new(), _skyQuads = new(), _cloudQuads = new();
        readonly List<BrowserVisualMeshPose> _meshes = new();
        readonly List<BrowserVisualGroup> _groups = new();
        bool[] _skipBox = Array.Empty<bool>(), _skipTriangle = Array.Empty<bool>();
        int[] _boxMap = Array.Empty<int>(), _triangleMap = Array.Empty<int>();
        readonly List<RigidFrame> _groupFrames = new();
        int[] _boxGroupIndices = Array.Empty<int>(), _triangleGroupIndices = Array.Empty<int>();
        readonly Dictionary<ChunkAddress, ChunkEntry> _chunks = new();
        readonly Dictionary<ChunkAddress, int> _activeChunks = new();
        readonly LinkedList<ChunkAddress> _inactiveChunks = new();
        readonly Dictionary<int, Viewer> _viewers = new();
        long _proxyTopsRevision = -1;
        // One replicated Simulation feeds every viewpoint. Cache its expensive
        // decorative/story boards globally: changing the HUD radar or another
        // viewer key must not rebuild the same signs and arrow strips.
        int _realTownKey = int.MinValue, _realTownDoors = -1, _realTownTraffic = -1;
        int _realTownParts = -1, _realTownRides = -1, _realTownFires = -1;
        int _realTownLife = -1, _realTownPlaced = -1;
        long _realTownStorySources = -1;
        readonly Stack<MeshData> _spareMeshes = new();
        float _cloudsTime = float.NaN;
        /// <summary>
        /// Vector3 keys are matched with ExactPositionComparer.
        /// </summary>
        readonly Dictionary<Vector3, (Quaternion Rotation, PlanetVector Origin)> _originalFrames
            = new(ExactPositionComparer.Instance);
        readonly List<ChunkAddress> _coverageBuilt = new();
        readonly HashSet<string> _keptKeys = new(StringComparer.Ordinal);
        readonly List<string> _retiredKeys = new();
        long _originalFramesRevision = -1;
        /// <summary>
        /// Cell keys here use CellComparer.
        /// </summary>
        readonly Dictionary<(int X, int Y), PartHorizonEntry> _partHorizon = new(CellComparer.Instance);
        readonly Dictionary<int, PartHorizonView> _partHorizonViews = new();
        readonly HashSet<(int X, int Y)> _partHorizonRegions = new(CellComparer.Instance);
        readonly Dictionary<(int X, int Y), long> _partBodyBytes = new(CellComparer.Instance);
        readonly Dictionary<(int X, int Y), int> _partBodyUsers = new(CellComparer.Instance);
        long _partHorizonIndexRevision = -1;
        /// <summary>
        /// Both byte budgets must be at least 1. The part-horizon default of 32L &lt;&lt; 20 is
        /// 33,554,432 bytes.
        /// </summary>
        internal PlanetaryVisualCapture(TextureAtlas atlas, bool compactBrickStuds,
            long nearCacheByteBudget, long partHorizonByteBudget = 32L << 20)
        {
            _atlas = atlas ?? throw new ArgumentNullException(nameof(atlas));
            if (nearCacheByteBudget < 1) throw new ArgumentOutOfRangeException(nameof(nearCacheByteBudget));
            if (partHorizonByteBudget < 1) throw new ArgumentOutOfRangeException(nameof(partHorizonByteBudget));
            _nearCacheByteBudget = nearCacheByteBudget;
            _partHorizonByteBudget = partHorizonByteBudget;
            _compactBrickStuds = compactBrickStuds;
            // The remote client's Earth is already rendered by the client; ship
            // multi-MB destination disks every frame is unnecessary.
            _sky = new SceneSkyGeometry(atlas) { ShowPlanarDestinations = false };
            // The writer fills _newBoxes and _newTriangles. Minifigure instances go to
            // _newMinifigures as key-and-pose pairs and are not written as triangles.
            _writer = new SceneGeometryWriter(atlas, null, _newBoxes, _newTriangles)
            {
                MinifigureInstance = (key, pose) => { _newMinifigures.Add((key, pose)); }
            };
        }
        public PlanetaryVisualCapture(TextureAtlas atlas, bool compactBrickStuds = false)
            : this(atlas, compactBrickStuds, NearCacheByteBudget, PartHorizonByteBudget) { }
        public bool ProtectGroundOverestimates { get; set; }
        /// <summary>
        /// Interlocked on a static counter, so versions stay unique across all instances and
        /// threads.
        /// </summary>
        static long NextVersion() => Interlocked.Increment(ref _nextVersion);
        public int CachedChunkCount => _chunks.Count;
        public long CachedNearBytes => _cachedNearBytes;
        public long CachedNearRawBytes => _cachedNearRawBytes;
        public long CachedActiveNearBytes => _activeNearBytes;
        /// <summary>
        /// Inactive bytes are not stored; they are the total minus the active share.
        /// </summary>
        public long CachedInactiveNearBytes => _cachedNearBytes - _activeNearBytes;
        internal int CachedActiveChunkCount => _activeChunkCount;
        public int LastBuiltChunks { get; private set; }
        public double LastNearMeshMilliseconds { get; private set; }
        public double LastFarMeshMilliseconds { get; private set; }
        public int LastPendingNearChunks { get; private set; }
        public int LastSentNearChunks { get; private set; }
        public int LastFarPatches { get; private set; }
        internal int LastFreshNearMeshes { get; private set; }
        internal int LastDecodedNearMeshes { get; private set; }
        /// <summary>
        /// True only for a known viewer that still has at least one active candidate.
        /// </summary>
        internal bool HasActiveViewer(int local) => _viewers.TryGetValue(local, out var viewer) && viewer.ActiveCandidates.Count > 0;
        internal void ReleaseViewerInterest(int local)
        {
            // The part horizon is released even for unknown or idle viewers. Chunk candidates are
            // cleared, and inactive chunks trimmed, only when some were active.
            ReleasePartHorizon(local);
            if (!_viewers.TryGetValue(local, out var viewer) || viewer.ActiveCandidates.Count == 0) return;
            ClearActiveCandidates(viewer, local);
            TrimInactiveChunks();
        }
        public void ResetViewer(int local)
        {
            // Only viewer numbers 1 to 4 are accepted. A valid but unknown viewer is a no-op, and
            // a known one just has its Sent collection emptied.
            if (local is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(local));
            if (_viewers.TryGetValue(local, out var viewer)) viewer.Sent.Clear();
        }
    }
}
