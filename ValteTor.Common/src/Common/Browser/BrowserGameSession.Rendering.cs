using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Record equality compares every field, so any change in a count, fingerprint, profile or
    /// center makes two otherwise matching states unequal.
    /// </summary>
    private sealed record DistantTerrainState(
        World World,
        TextureAtlas Atlas,
        Vector2 Center,
        float Far,
        int Edits,
        int Places,
        int Breaks,
        ulong TopsFingerprint,
        SpaceBody Body,
        string SpaceProfile,
        BrowserChunkMesh Mesh);

    /// <summary>
    /// Forgets everything that was sent to or derived for the renderers of the current world:
    /// sent chunk versions, entity ids, the distant terrain, map targets and the cached board,
    /// set and visual captures. The next frames then send the new world from scratch.
    /// </summary>
    private void ResetRenderState()
    {
        _sentChunks.Clear();
        _localSentChunks.Clear();
        _entityIds.Clear();
        _captureAliveEntities.Clear();
        _captureRemovedEntities.Clear();
        _nextEntityId = 0;
        ResetDistantTerrainState();
        // A null map world makes EnsureBrowserMapWorld start a new epoch, so map keys handed out
        // for the old world never match again.
        _mapTargetWorld = null;
        Array.Clear(_presentedMapTargets);
        Array.Clear(_physicalMapGoals);
        _mapTerrainCache.Clear();
        _gardenSpots.Clear();
        _boardState = null;
        _boardStateWorld = null;
        _brickSets = [];
        _brickSetsSimulation = null;
        _brickSetsAt = float.NegativeInfinity;
        // The visual capture keeps per-world instance state; item previews depend only on the
        // atlas and are kept.
        foreach (var display in _displayStates.Values) display.VisualCapture = null;
        InvalidateBrowserUi();
    }

    /// <summary>
    /// Drops every cache that still points into the world being replaced, before the next world
    /// is built, so the two worlds are never held in memory together. The running engine itself
    /// stays in place until the new one is swapped in.
    /// </summary>
    private void ReleaseReplacedWorldCaches()
    {
        ResetRenderState();
        _planetaryCaptures.Clear();
        _viewWaterWorld = null;
        _viewWaterSource = null;
        _viewFineWater = null;
        _viewCoarseWater = null;
        _cityWaterFor = null;
        _firstFrame = null;
    }

    /// <summary>Milliseconds since a Stopwatch.GetTimestamp() value.</summary>
    private static double ElapsedMilliseconds(long startTimestamp)
        => Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;

    /// <summary>
    /// Flattens vertices into the browser layout of BrowserChunkMesh.VertexComponents floats per
    /// vertex.
    /// </summary>
    private static float[] Flatten(List<Vertex> vertices) => BrowserVisualAssets.Flatten(vertices);

    /// <summary>
    /// Chunk keys in the "X:Z" form of BrowserChunkMesh.Key. The strings are cached per chunk; the
    /// cache is dropped when the current culture or its negative sign changes, because Key formats
    /// with the current culture.
    /// </summary>
    private string[] FormatChunkKeys(List<Chunk> chunks)
    {
        var culture = CultureInfo.CurrentCulture;
        var negativeSign = culture.NumberFormat.NegativeSign;
        if (!ReferenceEquals(culture, _chunkNameCulture) || negativeSign != _chunkNameNegativeSign)
        {
            _chunkNames.Clear();
            _chunkNameCulture = culture;
            _chunkNameNegativeSign = negativeSign;
        }
        var keys = new string[chunks.Count];
        for (int i = 0; i < chunks.Count; i++)
            keys[i] = _chunkNames.GetValue(chunks[i], static chunk => chunk.CX.ToString() + ":" + chunk.CZ.ToString());
        return keys;
    }

    /// <summary>Chunk meshes for the owner's own renderer (local slot 1).</summary>
    private List<BrowserChunkMesh> DrainChunks(int maxCount) => DrainChunksWithCache(maxCount, _sentChunks);

    /// <summary>
    /// Builds at most maxCount chunk meshes that the renderer behind cache has not yet received in
    /// their current state, nearest chunk first. A chunk is sent again when its mesh version
    /// changes or when one of its four neighbours is loaded or unloaded, since border faces depend
    /// on them. Chunks that leave the interest area are forgotten, so they are sent again when they
    /// come back into view. A round world sends no chunks; its geometry comes from the planetary
    /// capture.
    /// </summary>
    private List<BrowserChunkMesh> DrainChunksWithCache(int maxCount, Dictionary<long, long> cache)
    {
        var result = new List<BrowserChunkMesh>();
        if (_engine!.Planetary is not null) return result;
        var world = _engine.World;
        var interest = Interest();
        var wanted = new HashSet<long>();
        foreach (var chunk in interest)
        {
            long key = ((long)chunk.CX << 32) | (uint)chunk.CZ;
            wanted.Add(key);
            // The stamp is the mesh version with the loaded state of the four neighbours in its
            // low four bits.
            long stamp = ((long)chunk.MeshVersion << 4)
                | (world.ChunkAt(chunk.CX - 1, chunk.CZ) is null ? 0 : 1)
                | (world.ChunkAt(chunk.CX + 1, chunk.CZ) is null ? 0 : 2)
                | (world.ChunkAt(chunk.CX, chunk.CZ - 1) is null ? 0 : 4)
                | (world.ChunkAt(chunk.CX, chunk.CZ + 1) is null ? 0 : 8);
            if (result.Count >= maxCount || cache.TryGetValue(key, out var sent) && sent == stamp) continue;
            var mesh = BuildBrowserChunkMesh(chunk);
            result.Add(new BrowserChunkMesh(chunk.CX, chunk.CZ, chunk.MeshVersion, mesh.MaxY,
                Flatten(mesh.Opaque), mesh.OpaqueIdx.ToArray(), Flatten(mesh.Blend), mesh.BlendIdx.ToArray()));
            cache[key] = stamp;
        }
        if (cache.Count > wanted.Count)
        {
            foreach (var key in cache.Keys.Where(key => !wanted.Contains(key)).ToArray())
                cache.Remove(key);
        }
        return result;
    }
}
