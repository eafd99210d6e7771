/*
 * Builds and caches meshes for distant regions, keyed by cell coordinates, authored flag, lighting
 * flag and stamp. Both build paths first drop the whole cache if the world instance or its surface
 * chart revision has changed. Kept meshes count against a 48 MiB store, and the entry with the
 * oldest clock stamp is evicted first. When SkylineFrameBudgetMilliseconds is positive, a region
 * is built as a resumable job under a time budget instead of all at once. ResetAuthoredSkyline
 * clears the cache, the job and the skyline bookkeeping.
 */
using System.Collections.Generic;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    const int CityRailBuildingBase = 2004096;

    int _cityWorksCaptured, _cityStreetsWait;
    const int CityStreetsSettle = 30;

    public const int NewChunksPerCapture = 2;
    internal const int NearBacklogForFullQuota = 24;
    const int NearBacklogSliceFactor = 3;
    public const int MaxCachedChunks = 16384;
    public const long NearCacheByteBudget = 64L * 1024 * 1024;
    internal const int MoonBaseNearTerrainRadius = 3;
    public const int FarPatchBudget = 2048;
    public const int TotalFarPatchBudget = FarPatchBudget * 3;
    public const int OwnCityFarPatchBudget = FarPatchBudget * 6;
    public const int UltraOwnCityFarPatchBudget = FarPatchBudget * 12;
    const double OwnCityFarDetail = 2.0;
    readonly TextureAtlas _atlas;
    readonly bool _compactBrickStuds;
    readonly SceneSkyGeometry _sky;
    readonly SceneGeometryWriter _writer;
    readonly long _nearCacheByteBudget;
    long _cachedNearBytes;
    long _cachedNearRawBytes;
    long _activeNearBytes;
    int _activeChunkCount;
    World.EditedTopsSnapshot _proxyTops;
    PlanetaryRuntime _runtime;
    static long _nextVersion;
    BrowserRealTown _realTown;
    World _realTownWorld;
    PlanetVector _realTownAnchor;
    bool _realTownMoon;
    bool _nearWorkThisCapture;
    const long SpareMeshBytes = 8L * 1024 * 1024;
    bool _cloudsShown;
    PlanetVector _cloudsOrigin;
    System.Numerics.Vector3 _cloudsEye;
    float[] _cloudsArray;
    PlanetaryRuntime _originalFramesRuntime;
    internal const long PartHorizonByteBudget = 32L * 1024 * 1024;
    /// <summary>
    /// Layouts below 5 get the 32 MiB part-horizon budget, and layout 5 and above get the 40 MiB
    /// authored skyline working set.
    /// </summary>
    public static long DistantComponentBudgetForLayout(int layout)
        => layout < 5
            ? PartHorizonByteBudget
            : AuthoredSkylineWorkingSetBudget;
    internal const int PartHorizonRegionsPerCapture = 2;
    readonly long _partHorizonByteBudget;
    long _partHorizonBytes;
    public long LastActivePartHorizonBytes { get; private set; }
    public int LastVisibleAuthoredBuildings { get; private set; }
    public int LastCompleteAuthoredBuildings { get; private set; }
    public int LastPartHorizonOverflowRegions { get; private set; }
    // High-return measurement controls: disabled by default so scheduling alone cannot break regional streaming.
    public static double SkylineFrameBudgetMilliseconds { get; set; }
    public int LastPartHorizonDetailDeferrals { get; private set; }
    public int LastPartHorizonBackgroundDeferrals { get; private set; }
    internal int AuthoredSkylineSelectionBuilds { get; private set; }
    internal const long AuthoredSkylineExtraByteBudget = 8L * 1024 * 1024;
    internal const long AuthoredSkylineWorkingSetBudget = 40L * 1024 * 1024;
    internal const int AuthoredSkylineDistance = 1152;
    IReadOnlyList<BrickAuthoredSkylineBuilding> _skylineBuildings;
    (int, int, int, int, int, int) _skylineSizes;
    internal const long BuiltRegionStoreBytes = 48L * 1024 * 1024;
    long _builtRegionBytes;
    internal int BuiltRegionReuses { get; private set; }
    long _builtRegionClock;
    World _builtRegionWorld;
    (MeshData Mesh, PlanetVector Anchor) BuildOrReuseRegion(Simulation sim, PlanetaryRuntime runtime, SpaceBody body,
        (int X, int Z) c, bool lighting, bool authored, long stamp)
    {
        // Stale entries are dropped before the lookup so that a mesh built for an earlier world or
        // chart revision is never returned.
        DropStaleBuiltRegions(sim);
        var key = new BuiltRegionKey(c.X, c.Z, authored, lighting, stamp);
        if (TryKeptRegion(key, out var built)) return built;
        return KeepRegion(key, BuildPartHorizonRegion(sim.World, runtime, body, c.X, c.Z, lighting, authored, true));
    }
    void DropStaleBuiltRegions(Simulation sim)
    {
        // Setting _builtRegionWorld to null in ResetAuthoredSkyline makes this check fail, so the
        // next call clears again.
        if (ReferenceEquals(_builtRegionWorld, sim.World)
            && _builtRegionCharts == sim.World.SurfaceChartRevision) return;
        _builtRegions.Clear();
        _builtRegionBytes = 0;
        _builtRegionWorld = sim.World;
        _builtRegionCharts = sim.World.SurfaceChartRevision;
        // Any job in progress was started against the old world, so it is dropped with the cache.
        AbandonRegionJob();
    }
    bool TryKeptRegion(BuiltRegionKey key, out (MeshData, PlanetVector) built)
    {
        built = default;
        if (!_builtRegions.TryGetValue(key, out var kept)) return false;
        // A hit gets a fresh clock stamp, so the regions used most recently survive eviction the
        // longest.
        _builtRegions[key] = kept with { Stamp = ++_builtRegionClock };
        BuiltRegionReuses++;
        built = (kept.Mesh, kept.Anchor);
        return true;
    }
    (MeshData, PlanetVector) KeepRegion(BuiltRegionKey key, (MeshData Mesh, PlanetVector Anchor) built)
    {
        // Trimming frees spare list capacity, so the memory held by a kept mesh is close to the
        // estimate computed from the counts.
        built.Mesh.Opaque.TrimExcess();
        built.Mesh.OpaqueIdx.TrimExcess();
        built.Mesh.BrickObjects.TrimExcess();
        // The estimate is 44 bytes per opaque vertex plus 4 bytes per index and per brick object.
        // For example, 10,000 vertices and 30,000 indices give 440,000 + 120,000 = 560,000 bytes.
        long bytes = built.Mesh.Opaque.Count * 44L + built.Mesh.OpaqueIdx.Count * 4L
            + built.Mesh.BrickObjects.Count * 4L;
        // A mesh over 6 MiB is returned to the caller but not cached, so one large region cannot
        // flush the store.
        if (bytes <= 6L * 1024 * 1024)
        {
            // Each pass scans every entry for the smallest stamp, which is the least recently used
            // one. This repeats until the new mesh fits or the store is empty.
            while (_builtRegionBytes + bytes > BuiltRegionStoreBytes && _builtRegions.Count > 0)
            {
                BuiltRegionKey victim = default;
                long victimStamp = long.MaxValue;
                foreach (var pair in _builtRegions)
                    if (pair.Value.Stamp < victimStamp) { victimStamp = pair.Value.Stamp; victim = pair.Key; }
                _builtRegionBytes -= _builtRegions[victim].Bytes;
                _builtRegions.Remove(victim);
            }
            _builtRegions[key] = (built.Mesh, built.Anchor, bytes, ++_builtRegionClock);
            _builtRegionBytes += bytes;
        }
        return built;
    }
    /// <summary>
    /// Holds one resumable region build. Each MoveNext on Steps advances the work, and Build
    /// collects the finished mesh and anchor.
    /// </summary>
    private sealed class RegionJob
    {
        public BuiltRegionKey Key;
        public RegionBuild Build;
        public IEnumerator<int> Steps;
    }
    RegionJob _regionJob;
    bool _regionJobStepped;
    /// <summary>
    /// The enumerator is disposed before the job is discarded, so a build abandoned midway is
    /// closed properly.
    /// </summary>
    void AbandonRegionJob() { _regionJob?.Steps.Dispose(); _regionJob = null; }
    bool TryBuildOrReuseRegion(Simulation sim, PlanetaryRuntime runtime, SpaceBody body,
        (int X, int Z) c, bool lighting, bool authored, long stamp,
        out (MeshData Mesh, PlanetVector Anchor) built)
    {
        double skylineFrameBudget = SkylineFrameBudgetMilliseconds;
        // A zero or negative budget, which is the default, falls back to the synchronous build and
        // always reports success.
        if (skylineFrameBudget <= 0) { built = BuildOrReuseRegion(sim, runtime, body, c, lighting, authored, stamp); return true; }
        DropStaleBuiltRegions(sim);
        var key = new BuiltRegionKey(c.X, c.Z, authored, lighting, stamp);
        if (TryKeptRegion(key, out built)) return true;
        // Once a job has been stepped and _regionJobStepped is set, further calls return false
        // without doing work until the flag is cleared.
        if (_regionJobStepped) return false;
        _regionJobStepped = true;
        // An existing job is resumed even if it is for a different region, so only one region
        // build is in progress at a time.
        if (_regionJob == null)
        {
            var current = new RegionBuild();
            _regionJob = new RegionJob { Key = key, Build = current,
                Steps = PartHorizonRegionSteps(current, sim.World, runtime, body, c.X, c.Z, lighting, authored, true, true).GetEnumerator() };
        }
        var job = _regionJob;
        // When near work ran in this capture, the slice is cut to a third. For example, a 6 ms
        // budget becomes 2 ms.
        if (_nearWorkThisCapture) skylineFrameBudget /= 3.0;
        // The millisecond budget is converted to Stopwatch ticks using Stopwatch.Frequency.
        long deadline = System.Diagnostics.Stopwatch.GetTimestamp()
            + (long)(skylineFrameBudget * System.Diagnostics.Stopwatch.Frequency / 1000.0);
        try
        {
            // The deadline is checked after each step, so every call advances the job by at least
            // one step before it can time out.
            while (job.Steps.MoveNext())
                if (System.Diagnostics.Stopwatch.GetTimestamp() >= deadline) return false;
        }
        catch
        {
            // On an exception the job is dropped before the exception is rethrown, so the next
            // call starts a new build instead of resuming a broken enumerator.
            AbandonRegionJob();
            throw;
        }
        AbandonRegionJob();
        // The finished mesh is cached under the job's own key, which may belong to a different
        // region than the one requested now.
        var published = KeepRegion(job.Key, (job.Build.Mesh, job.Build.Anchor));
        // When the finished job was for another region, this call reports false, and a later
        // request for that region hits the cache.
        if (job.Key != key) return false;
        built = published;
        return true;
    }
    void ResetAuthoredSkyline()
    {
        AbandonRegionJob();
        _builtRegions.Clear();
        _builtRegionBytes = 0;
        _builtRegionWorld = null;
        _skylineSelections.Clear();
        AuthoredSkylineSelectionBuilds = 0;
        _skylineCompactions.Clear();
        _skylineDetailDeferred.Clear();
        _skylineBackgroundDeferred.Clear();
        _skylineViewStamps.Clear();
        _skylineViewRegions.Clear();
        _skylineBuildings = null;
        LastActivePartHorizonBytes = 0;
        LastPartHorizonBackgroundDeferrals = 0;
        LastPartHorizonOverflowRegions = 0;
        LastCompleteAuthoredBuildings = 0;
        LastVisibleAuthoredBuildings = 0;
    }
}
