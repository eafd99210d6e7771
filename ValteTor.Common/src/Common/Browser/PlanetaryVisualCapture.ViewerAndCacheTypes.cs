/*
 * Holds the per-viewer state and caches that PlanetaryVisualCapture keeps between captures:
 * near-region jobs, proxy and far-body meshes, story pose buffers, part-horizon cells, and a cache
 * of transformed legacy mesh poses. StableLegacyMeshes must be driven in order each frame: Begin
 * with the current origin and chart revision, Get once per source pose, then End with the list of
 * poses Get returned. That cycle lets unchanged legacy meshes keep both their transformed pose
 * objects and the published array reference across frames.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    /// <summary>
    /// Groups the mutable capture state for one viewer; Radius and LoadedLegacyCount start at -1 so
    /// they differ from any count or radius that can be read later.
    /// </summary>
    private sealed class Viewer
    {
        public NearJob Near;
        public ChunkAddress Center;
        public PlanetVector Origin;
        public ProxyEntry Proxies;
        public int PendingNear = int.MaxValue;
        public readonly Dictionary<string, long> Sent = [];
        public readonly Dictionary<SpaceBody, FarEntry> Far = [];
        public readonly List<ChunkAddress> Candidates = [];
        public HashSet<ChunkAddress> ActiveCandidates = [];
        public int Radius = -1;
        public int LoadedLegacyCount = -1;
        public readonly List<TownStoryFigurePose> Stories = new(64);
        public readonly float[] StoryScratch = new float[1536];
        public float[] StoryValues = [];
        public readonly List<TownStoryPropPose> StoryProps = new(16);
        public readonly float[] StoryPropScratch = new float[256];
        public float[] StoryPropValues = [];
        public readonly List<TownStoryMusicEvent> StoryMusic = new(4);
        public readonly float[] StoryMusicScratch = new float[16];
        public float[] StoryMusicValues = [];
        public readonly StableLegacyMeshes StableMeshes = new();
    }
    private sealed class ProxyEntry
    {
        public Vector2 Center;
        public SpaceBody Body;
        public BrowserPlanetaryMesh Mesh;
        public long Revision = -1;
        public int Radius = -1;
    }
    private sealed class NearJob
    {
        public ChunkAddress Address;
        public long Stamp;
        public bool Lighting;
        public RegionBuild Build;
        public IEnumerator<int> Steps;
    }
    /// <summary>
    /// Equality uses raw float bits, so 0.0 and -0.0 count as different positions, while a NaN
    /// equals another NaN with identical bits. The hash multiplies each bit pattern by its own
    /// constant and XORs the results; overflow wraps in the default unchecked context.
    /// </summary>
    private sealed class ExactPositionComparer : IEqualityComparer<Vector3>
    {
        public static readonly ExactPositionComparer Instance = new();
        public bool Equals(Vector3 a, Vector3 b) =>
            BitConverter.SingleToInt32Bits(a.X) == BitConverter.SingleToInt32Bits(b.X)
            && BitConverter.SingleToInt32Bits(a.Y) == BitConverter.SingleToInt32Bits(b.Y)
            && BitConverter.SingleToInt32Bits(a.Z) == BitConverter.SingleToInt32Bits(b.Z);
        public int GetHashCode(Vector3 p) =>
            BitConverter.SingleToInt32Bits(p.X) * 73856093
            ^ BitConverter.SingleToInt32Bits(p.Y) * 19349663
            ^ BitConverter.SingleToInt32Bits(p.Z) * 83492791;
    }
    private sealed class PartHorizonEntry
    {
        public long Stamp, Used, ObservedStamp;
        /// <summary>
        /// Approximates memory as 4 bytes per vertex and index element plus 76 bytes per 8 brick
        /// entries, using integer division. For example, 100 vertices, 60 indices and 16 brick
        /// entries give 400 + 240 + 152 = 792, while 7 brick entries add nothing.
        /// </summary>
        public long Bytes => Mesh == null ? 0
            : Mesh.Vertices.Length * 4L + Mesh.Indices.Length * 4L
              + (Mesh.BrickObjects?.Length ?? 0) / 8L * 76;
        public BrowserPlanetaryMesh Mesh;
        public bool AuthoredOnly;
        public long CheckedPartRevision = -1, CheckedWorldRevision = -1;
        public (int, int)[] Prototypes = [];
    }
    private sealed class PartHorizonView
    {
        public (int X, int Z) Center;
        public readonly HashSet<(int X, int Z)> Active = new(CellComparer.Instance);
        public int Radius = -1;
        public int Heading = int.MinValue;
        public int Focus = -1;
        public long Revision = -1;
        public bool HasOverflow;
        public (int X, int Z) Overflow;
        public long OverflowWorldRevision = -1;
        public int OverflowNearRadius = -2;
        public ChunkAddress OverflowNearCenter;
        public (int X, int Z)[] Candidates = [];
    }

    internal sealed class RegionBuild
    {
        public MeshData Mesh;
        public PlanetVector Anchor;
    }

    private sealed class StableLegacyMeshes
    {
        /// <summary>
        /// Once this cap is reached, keys not already cached are transformed on every call and
        /// never stored.
        /// </summary>
        private const int MaximumEntries = 4096;
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private readonly List<string> _retired = [];
        private PlanetVector _origin;
        private long _chartRevision = -1, _epoch;
        private BrowserVisualMeshPose[] _published = [];
        private sealed class Entry
        {
            public string MeshKey;
            public readonly float[] Source = new float[12];
            public BrowserVisualMeshPose Pose;
            public long Used;
        }
        public void Begin(PlanetVector origin, long chartRevision)
        {
            // Cached poses were produced for one origin and chart revision, so a change in either
            // discards all of them.
            if (_origin != origin || _chartRevision != chartRevision)
            {
                _entries.Clear();
                _published = [];
                _origin = origin;
                _chartRevision = chartRevision;
            }
            // Advancing the epoch lets End tell entries touched this frame from stale ones.
            _epoch++;
        }
        public BrowserVisualMeshPose Get(
            BrowserVisualMeshPose source,
            PlanetaryVisualCapture owner,
            Simulation sim,
            PlanetaryRuntime runtime,
            PlanetVector origin)
        {
            // Poses without a 12-float transform or a key bypass the cache entirely.
            if (source.Transform == null || source.Transform.Length != 12 || string.IsNullOrEmpty(source.Key))
                return owner.TransformLegacyMesh(source, sim, runtime, origin);
            // A hit requires the same mesh key and byte-identical transform floats, so any bit
            // change, including 0 versus -0, forces a recompute.
            if (_entries.TryGetValue(source.Key, out var old)
                && old.MeshKey == source.MeshKey
                && MemoryMarshal.AsBytes(source.Transform.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(old.Source.AsSpan())))
            {
                old.Used = _epoch;
                return old.Pose;
            }
            var pose = owner.TransformLegacyMesh(source, sim, runtime, origin);
            // A stale entry under the same key is reused and overwritten rather than replaced.
            if (old == null && _entries.Count < MaximumEntries)
            {
                old = new Entry();
                _entries.Add(source.Key, old);
            }
            if (old != null)
            {
                source.Transform.CopyTo(old.Source, 0);
                old.MeshKey = source.MeshKey;
                old.Pose = pose;
                old.Used = _epoch;
            }
            return pose;
        }
        public BrowserVisualMeshPose[] End(List<BrowserVisualMeshPose> poses)
        {
            // Entries not hit by Get since the last Begin are removed, keeping the cache to the
            // keys seen this frame.
            _retired.Clear();
            foreach (var pair in _entries)
                if (pair.Value.Used != _epoch)
                    _retired.Add(pair.Key);
            foreach (var key in _retired) _entries.Remove(key);
            _retired.Clear();
            // If every pose is the same object at the same index as last time, the previous array
            // is returned unchanged. For example, three fully cached poses yield the identical
            // array reference, so callers can detect "no change" by reference.
            if (_published.Length == poses.Count)
            {
                int i = 0;
                while (i < poses.Count && ReferenceEquals(_published[i], poses[i])) i++;
                if (i == poses.Count) return _published;
            }
            return _published = poses.ToArray();
        }
    }
}
