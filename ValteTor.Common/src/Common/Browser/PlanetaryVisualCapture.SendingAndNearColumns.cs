/*
 * Decides, per viewer, which planetary meshes go into an update list by comparing each mesh's
 * version with the version recorded in that viewer's Sent map. It also computes change stamps for
 * chunks by folding neighbouring chunk versions into one number, and runs near-column builds in
 * time-limited steps. An unfinished build is kept on the viewer and resumed on a later call. Small
 * helpers pool spare mesh buffers, move column meshes to a local origin, order bodies by distance
 * to their surface and cache frame conversions per runtime and chart revision.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class PlanetaryVisualCapture
{
    private static void Send(BrowserPlanetaryMesh mesh, Viewer viewer, List<BrowserPlanetaryMesh> updates)
    {
        // A mesh is queued when its key is unseen or its version differs: Sent holding 3 and
        // Version 4 queues it and records 4.
        if (!viewer.Sent.TryGetValue(mesh.Key, out long version) || version != mesh.Version)
        {
            updates.Add(mesh);
            viewer.Sent[mesh.Key] = mesh.Version;
        }
    }

    /// <summary>
    /// Same check as Send, with no side effects; a null mesh never needs sending.
    /// </summary>
    private static bool NeedsSend(CachedPlanetaryMesh? mesh, Viewer viewer) =>
        mesh is not null && (!viewer.Sent.TryGetValue(mesh.Key, out long version) || version != mesh.Version);

    /// <summary>
    /// Only key presence is checked, not version, and an absent opaque or blend layer counts as
    /// received.
    /// </summary>
    private static bool Received(ChunkEntry entry, Viewer viewer) =>
        (entry.Opaque is null || viewer.Sent.ContainsKey(entry.Opaque.Key))
        && (entry.Blend is null || viewer.Sent.ContainsKey(entry.Blend.Key));

    /// <summary>
    /// A caller that already holds the decoded mesh passes it as firstSend, which avoids calling
    /// Decode and is counted as fresh instead of decoded.
    /// </summary>
    private void Send(CachedPlanetaryMesh mesh, Viewer viewer, List<BrowserPlanetaryMesh> updates, BrowserPlanetaryMesh? firstSend = null)
    {
        if (viewer.Sent.TryGetValue(mesh.Key, out long version) && version == mesh.Version)
        {
            return;
        }

        updates.Add(firstSend ?? mesh.Decode());
        if (firstSend is null) LastDecodedNearMeshes++;
        else LastFreshNearMeshes++;
        viewer.Sent[mesh.Key] = mesh.Version;
    }

    private static long ChunkStamp(ChunkAddress address, PlanetaryRuntime runtime)
    {
        // A Y of int.MinValue marks a whole-column address, whose stamp folds the 3x3 neighbouring
        // columns of the original world.
        if (address.Y == int.MinValue)
        {
            long columnStamp = 0;
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    // Each value is xored in and then multiplied, so the result depends on every
                    // neighbour and on their order; a missing chunk contributes -1, so its later
                    // arrival changes the stamp.
                    columnStamp = (columnStamp ^ (runtime.Legacy.OriginalWorld.ChunkAt(address.X + x, address.Z + z)?.MeshVersion ?? -1)) * 1099511628211L;
                    var original = runtime.Legacy.OriginalWorld.PartWorld;
                    if (original is not null)
                        columnStamp = (columnStamp ^ original.ChunkRevision(address.X + x, address.Z + z)) * 1099511628211L;
                }
            return columnStamp;
        }
        // Chunk addresses start from the universe revision and then fold in legacy chunks that map
        // onto them.
        long stamp = runtime.Universe.ChunkRevision(address.Body, address.X, address.Y, address.Z);
        PlanetCell positiveCorner = new(address.Body, address.X * 16, address.Y * 16, address.Z * 16);
        // The shift by 4 floors to a chunk index, so negative coordinates land correctly: -1 >> 4
        // is -1.
        if (runtime.Legacy.TryToOriginal(positiveCorner, out int originalX, out _, out int originalZ))
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    stamp = (stamp ^ (runtime.Legacy.OriginalWorld.ChunkAt((originalX >> 4) + x, (originalZ >> 4) + z)?.MeshVersion ?? -1)) * 1099511628211L;
        World world = runtime.Legacy.OriginalWorld;
        PlanetarySurfaceChart chart = default;
        // The query box starts one cell before the chunk and spans 18 cells, so it also catches
        // charts touching only the chunk's border.
        if (world.TryGetOverlappingSurfaceChart(address.Body, address.X * 16 - 1, address.Y * 16 - 1, address.Z * 16 - 1, 18, 18, 18, out chart))
        {
            // Adding 8 to each coordinate gives the chunk centre relative to the body centre,
            // which the chart maps into original-world coordinates.
            var center = PlanetaryUniverse.Body(address.Body).Center + new PlanetVector(address.X * 16 + 8, address.Y * 16 + 8, address.Z * 16 + 8);
            Vector3 original = chart.ToOriginal(center);
            int centreX = FloorChunk(original.X), centreZ = FloorChunk(original.Z);
            for (int cx = -1; cx <= 1; cx++)
                for (int cz = -1; cz <= 1; cz++)
                    stamp = (stamp ^ (world.ChunkAt(centreX + cx, centreZ + cz)?.MeshVersion ?? -1)) * 1099511628211L;
        }
        return stamp;
    }

    private static void AbandonNearJob(Viewer viewer)
    {
        viewer.Near?.Steps.Dispose();
        viewer.Near = null;
    }

    /// <summary>
    /// Reports true when any chunk of the 3x3 neighbourhood is not loaded yet.
    /// </summary>
    private static bool NeighbourOnItsWay(World world, ChunkAddress address)
    {
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
                if (world.ChunkAt(address.X + x, address.Z + z) is null)
                    return true;
        return false;
    }

    /// <summary>
    /// Returns false when the deadline passes and keeps the job for the next call. It returns true
    /// once the steps run out; builtStamp is then the stamp the job started with, so the caller can
    /// compare it with the current stamp.
    /// </summary>
    private bool StepNearColumn(Viewer viewer, Simulation sim, PlanetaryRuntime runtime, ChunkAddress address, bool lighting,
        long stamp, long until, out MeshData mesh, out PlanetVector anchor, out long builtStamp)
    {
        mesh = null!;
        anchor = default;
        builtStamp = stamp;
        // A change of address or lighting discards the partial build, but a changed stamp alone
        // does not.
        if (viewer.Near is not null && (viewer.Near.Address != address || viewer.Near.Lighting != lighting)) AbandonNearJob(viewer);
        if (viewer.Near is null)
        {
            RegionBuild build = new();
            viewer.Near = new NearJob
            {
                Address = address, Stamp = stamp, Lighting = lighting,
                Build = build, Steps = LegacyColumnSteps(build, sim, runtime, address, lighting).GetEnumerator()
            };
        }
        var job = viewer.Near;
        try
        {
            // The deadline is checked only after a step, so each call advances at least one step
            // while steps remain.
            while (job.Steps.MoveNext())
                if (Stopwatch.GetTimestamp() >= until) return false;
        }
        catch
        {
            // A failing step drops the job so the next call starts again.
            AbandonNearJob(viewer);
            throw;
        }
        // Clearing the finished job makes the next call for the same address build anew.
        AbandonNearJob(viewer);
        mesh = job.Build.Mesh;
        anchor = job.Build.Anchor;
        builtStamp = job.Stamp;
        return true;
    }

    private MeshData RentMesh() =>
        _spareMeshes.Count > 0 ? _spareMeshes.Pop() : new MeshData();

    private void ReturnMesh(MeshData mesh)
    {
        // Keeps at most two spare meshes and drops any whose reserved size exceeds SpareMeshBytes.
        if (_spareMeshes.Count >= 2 || mesh.ReservedBytes > SpareMeshBytes) return;
        mesh.Reset();
        _spareMeshes.Push(mesh);
    }

    private (MeshData Mesh, PlanetVector Anchor) BuildLegacyColumn(Simulation sim, PlanetaryRuntime runtime, ChunkAddress address, bool lighting)
    {
        RegionBuild build = new();
        // Runs every step at once, without a deadline.
        foreach (int _ in LegacyColumnSteps(build, sim, runtime, address, lighting)) { }
        return (build.Mesh, build.Anchor);
    }

    /// <summary>
    /// Subtracts the column's world X and Z. The brick lists are flat records of 8 values, with X
    /// and Z at offsets 0 and 2 for studs and 2 and 4 for objects. With wx 32, an X of 35 becomes
    /// 3.
    /// </summary>
    private static void ToColumnOrigin(MeshData mesh, int wx, int wz)
    {
        static void Rebase(List<Vertex> vertices, int wx, int wz)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                Vertex vertex = vertices[i];
                vertex.Pos -= new Vector3(wx, 0, wz);
                vertices[i] = vertex;
            }
        }
        Rebase(mesh.Opaque, wx, wz);
        Rebase(mesh.Blend, wx, wz);
        for (int i = 0; i < mesh.BrickStuds.Count; i += 8) { mesh.BrickStuds[i] -= wx; mesh.BrickStuds[i + 2] -= wz; }
        for (int i = 0; i < mesh.BrickObjects.Count; i += 8) { mesh.BrickObjects[i + 2] -= wx; mesh.BrickObjects[i + 4] -= wz; }
    }

    private static PlanetBody[] BodiesByDistance(ReadOnlySpan<PlanetBody> bodies, PlanetVector eye)
    {
        PlanetBody[] result = bodies.ToArray();
        double[] distances = new double[result.Length];
        // Distance to the surface: an eye 100 from a centre of a radius-60 body gives 40, and a
        // negative value means the eye is inside.
        for (int i = 0; i < result.Length; i++) distances[i] = PlanetVector.Distance(eye, result[i].Center) - result[i].Radius;
        for (int i = 1; i < result.Length; i++)
        {
            var body = result[i]; double distance = distances[i]; int j = i;
            // This is an insertion sort, and the strict comparison keeps equal distances in their
            // input order.
            while (j > 0 && distances[j - 1].CompareTo(distance) > 0) { result[j] = result[j - 1]; distances[j] = distances[j - 1]; j--; }
            result[j] = body; distances[j] = distance;
        }
        return result;
    }

    private (Quaternion Rotation, PlanetVector Position) OriginalFrame(Simulation sim, PlanetaryRuntime runtime, Vector3 position)
    {
        // Positions with a zero or non-finite component are converted directly and are never
        // cached.
        if (position.X == 0 || position.Y == 0 || position.Z == 0 ||
            !float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
            return (runtime.OriginalOrientation(position), runtime.OriginalToGlobal(position));
        // The cache is cleared when the runtime or chart revision changes, or once it holds 8192
        // entries.
        if (_originalFramesRuntime != runtime || _originalFramesRevision != sim.World.SurfaceChartRevision || _originalFrames.Count >= 8192)
        {
            _originalFrames.Clear();
            _originalFramesRuntime = runtime;
            _originalFramesRevision = sim.World.SurfaceChartRevision;
        }
        if (!_originalFrames.TryGetValue(position, out var frame))
            _originalFrames[position] = frame = (runtime.OriginalOrientation(position), runtime.OriginalToGlobal(position));
        return frame;
    }
}
