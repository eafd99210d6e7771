/*
 * Keeps per-chunk GPU vertex and index buffers in step with the world's chunks, then draws and
 * presents frames. Sync frees buffers for chunks the world no longer holds at their coordinates
 * and drops buffers beyond an eviction radius. It chooses a level of detail and queues dirty
 * chunks inside the build radius by priority. It then remeshes at most a budget of them per call,
 * recording each slot's center, horizontal half extents and top height. ChunkWithinViewDistance
 * offers a horizontal range test over such extents, and Render draws the primary viewport before
 * presenting.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ValteTor.Core;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Uses 8 units either side of the center on both axes.
    /// </summary>
    public static bool ChunkWithinViewDistance(Vector3 center, Vector3 eye, float far) =>
        ChunkWithinViewDistance(center, eye, far, 8f, 8f);

    public static bool ChunkWithinViewDistance(Vector3 center, Vector3 eye, float far,
        float halfX, float halfZ)
    {
        // Distance from the eye to the footprint's nearest edge, zero on an axis where the eye is
        // inside it; e.g. center X 100, eye X 80, halfX 8 gives 12.
        float horizontalX = MathF.Max(0f, MathF.Abs(center.X - eye.X) - halfX);
        float horizontalZ = MathF.Max(0f, MathF.Abs(center.Z - eye.Z) - halfZ);
        return horizontalX * horizontalX + horizontalZ * horizontalZ <= far * far;
    }

    private static float ChunkBuildMargin(World world)
    {
        // With a part world present, the margin grows by the diagonal of the largest part span.
        float vehicleReach = world.PartWorld == null ? 0f : MathF.Sqrt(2f) * MaximumPartSpan;
        return 12f + vehicleReach;
    }

    public static Vector2 ChunkHorizontalHalfExtents(MeshData mesh, Vector3 center)
    {
        // Starts at 12, so the result is never smaller than the fixed extents used when there is
        // no part world.
        var half = new Vector2(12f, 12f);
        void Include(Vertex vertex)
        {
            half.X = MathF.Max(half.X, MathF.Abs(vertex.Pos.X - center.X));
            half.Y = MathF.Max(half.Y, MathF.Abs(vertex.Pos.Z - center.Z));
        }
        foreach (Vertex vertex in mesh.Opaque) Include(vertex);
        foreach (Vertex vertex in mesh.Blend) Include(vertex);
        return half;
    }

    /// <summary>
    /// Budget caps how many chunks are remeshed per call; a zero lookFwd turns off the
    /// behind-the-view penalty.
    /// </summary>
    private void Sync(World w, Vector3 eye, float far, int budget = 40, Vector3 lookFwd = default)
    {
        PrepareWorldEdition(w.Edition);
        int originalBudget = budget;
        float buildDistance = far + ChunkBuildMargin(w);
        // Chunks past this radius lose their buffers; those outside the build radius but inside it
        // keep whatever is uploaded and are not queued.
        float evictDistance = far * 1.25f + 96f;
        float distanceSquared = buildDistance * buildDistance;
        float evictDistanceSquared = evictDistance * evictDistance;
        _dead.Clear();
        foreach (var (chunk, slot) in _mesh)
        {
            // A slot whose chunk was replaced or unloaded is freed; removal waits until after the
            // loop because the dictionary cannot change during enumeration.
            if (w.ChunkAt(chunk.CX, chunk.CZ) != chunk) { slot.Free(); _dead.Add(chunk); }
        }
        foreach (var c in _dead) _mesh.Remove(c);
        _build.Clear();
        foreach (var c in w.Chunks)
        {
            if (!_mesh.TryGetValue(c, out var s)) { s = new Gpu(); _mesh[c] = s; }
            float cx = c.OriginX + 8f;
            float cz = c.OriginZ + 8f;
            float dx = cx - eye.X, dz = cz - eye.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 > evictDistanceSquared)
            {
                // Marking it dirty makes it rebuild once it comes back into range.
                if (s.VbO != null || s.VbB != null) { s.Free(); s.CountO = 0; s.CountB = 0; c.Dirty = true; }
                continue;
            }
            // LOD switch: far chunks build as imposters (s.PendingLod=1) instead of full
            // geometry. s.Lod (what's on the GPU) only changes at build time, and the gap
            // between the near and far thresholds keeps the switch hysteretic.
            int want = s.Lod;
            if (!FarMeshLod) want = 0;
            else if (d2 > LodFarD2) want = 1;
            else if (d2 < LodNearD2) want = 0;
            // A wanted LOD change inside the build radius forces a remesh, counted in LodRemeshes.
            if (want != s.Lod && !c.Dirty && d2 <= distanceSquared) { c.Dirty = true; LodRemeshes++; }
            s.PendingLod = want;
            if (c.Dirty && d2 <= distanceSquared)
            {
                float priority = d2;
                if (lookFwd != default)
                {
                    float d = MathF.Sqrt(d2);
                    // Beyond 24 units, chunks behind or beside the view get priority times 8: one
                    // behind at distance 40 scores 12800, sorting after one ahead at 100 (10000).
                    if (d > 24f)
                    {
                        float fl = MathF.Sqrt(lookFwd.X * lookFwd.X + lookFwd.Z * lookFwd.Z);
                        // cos(angle between look dir and chunk dir) < 0.3 → behind or beside
                        if (fl > 0.01f && (dx * lookFwd.X + dz * lookFwd.Z) / (d * fl) < 0.3f)
                            priority = d2 * 8f;
                    }
                }
                _build.Add((priority, c, s));
            }
        }
        // Ascending priority, so the budget is spent on near, in-view chunks first.
        _build.Sort((a, b) => a.D2.CompareTo(b.D2));
        _syncFrame++;
        foreach (var (_, c, s) in _build)
        {
            // Post-decrement: a budget of 40 builds at most 40 entries.
            if (budget-- <= 0) break;
            int oldOpaqueCount = s.CountO;
            int oldBlendCount = s.CountB;
            var mesh = ChunkMesher.Build(w, c, _gd.Atlas, s.PendingLod);
            if (DebugLogRemeshes && RemeshLog.Count < 4000)
                RemeshLog.Add($"f{_syncFrame} ({c.CX},{c.CZ}) O:{oldOpaqueCount}->{mesh.OpaqueIdx.Count} B:{oldBlendCount}->{mesh.BlendIdx.Count} lod{s.PendingLod}");
            // Old buffers go before new ones are made; a mesh part with no indices leaves its
            // count at zero and its buffers unset.
            s.Free(); s.CountO = 0; s.CountB = 0;
            if (mesh.OpaqueIdx.Count > 0)
            {
                var vts = mesh.Opaque.ToArray(); s.VbO = Vb(vts, vts.Length * Vertex.Stride); s.IbO = Ib(mesh.OpaqueIdx.ToArray()); s.CountO = mesh.OpaqueIdx.Count;
            }
            if (mesh.BlendIdx.Count > 0)
            {
                var vts = mesh.Blend.ToArray(); s.VbB = Vb(vts, vts.Length * Vertex.Stride); s.IbB = Ib(mesh.BlendIdx.ToArray()); s.CountB = mesh.BlendIdx.Count;
            }
            // With vehicles present, derive the conservative footprint from meshed geometry,
            // not fixed dimensions, so a vessel cannot pop while the chunk around it remains visible.
            s.Center = new Vector3(c.OriginX + 8, c.Height * 0.4f, c.OriginZ + 8);
            // Without a part world, the fixed 12-unit extents are kept.
            s.HalfXZ = w.PartWorld == null ? new Vector2(12f, 12f) : ChunkHorizontalHalfExtents(mesh, s.Center);
            s.TopY = mesh.MaxY;
            s.Lod = s.PendingLod;
            c.Dirty = false;
        }
        // The pending lighting refresh clears only when the whole queue fit in the budget, meaning
        // every queued chunk was rebuilt this call.
        if (_lightingRefreshPending && _build.Count <= originalBudget) _lightingRefreshPending = false;
    }

    internal static float SpaceFactor(float eyeY) => SceneAtmosphere.SpaceFactor(eyeY);
    public static float FogDensityFor(float far) => SceneAtmosphere.FogDensityFor(far);

    public void Render(IRenderSurface s, Simulation sim, bool hud)
    {
        // The primary pass covers the whole surface and clears the target.
        RenderPass(s, sim, hud, 0, 0, s.Width, s.Height, clearTarget: true, isPrimaryViewport: true);
        // The modal overlay is drawn only with the HUD on and two or more local players.
        if (hud && sim.LocalPlayers >= 2) RenderModalOverlay(s, sim);
        s.Present();
    }
}
