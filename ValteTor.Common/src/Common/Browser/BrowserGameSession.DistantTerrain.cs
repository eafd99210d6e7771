/*
 * Builds and caches a low-detail terrain mesh for the area around the camera, one per local slot.
 * GetDistantTerrainForLocal returns an empty mesh for planetary worlds, when distant terrain is
 * off, or when there is no generator. Otherwise it takes a snapshot of edited column tops, reused
 * while the world's edit revision is unchanged. It then compares the slot's cached mesh key by key
 * and rebuilds only when something differs or the camera has moved more than 90 units.
 * ResetDistantTerrainState drops all of this cached state.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    private void ResetDistantTerrainState()
    {
        _distantTerrain.Clear();
        _distantEditedTops = null;
        _distantTerrainWorld = null;
    }

    public BrowserChunkMesh GetDistantTerrainForLocal(int localSlot = 1) => ForLocalUi(localSlot, () =>
    {
        var sim = _engine;
        if (sim.Planetary is not null) return EmptyDistantTerrain;
        // A different World instance invalidates every slot's mesh and the edited-tops snapshot,
        // because both were built from the old world.
        if (!ReferenceEquals(_distantTerrainWorld, sim.World))
        {
            _distantTerrainWorld = sim.World;
            _distantTerrain.Clear();
            _distantEditedTops = null;
        }
        if (!sim.DistantTerrain || sim.Gen is null) return EmptyDistantTerrain;
        var center = new Vector2(sim.Camera.Eye.X, sim.Camera.Eye.Z);
        // The radius is the interest radius times 16 plus 28; for example, an interest radius of 6
        // gives 124.
        float far = BrowserInterestRadius() * 16f + 28f;
        var str = sim.World.SpaceBodyAt(center.X, center.Y);
        string space = sim.World.ExportSpaceRegions();
        // De browser-bouwmodus levert doorlopend nieuwe plaats-/breekrevisies. Gebruik de exacte wereldrevisie en
        // tel het bedoelde aantal per bewerking, zodat dit overzichtsrooster alleen nieuwe levels opnieuw opzet.
        var bakedTops = _distantEditedTops;
        // The snapshot is retaken only when the world instance or its EditRevision changes.
        // EditCount is read just before the snapshot so that both come from the same moment.
        if (bakedTops is null || !ReferenceEquals(bakedTops.World, sim.World) ||
            bakedTops.Revision != sim.World.EditRevision)
        {
            int count = sim.World.EditCount;
            var snapshot = sim.World.SnapshotEditedTops();
            _distantEditedTops = bakedTops = new DistantEditedTops(
                sim.World,
                sim.World.EditRevision,
                count,
                snapshot,
                EditedTopsFingerprint(snapshot));
        }
        int edits = bakedTops.Edits;
        var tops = bakedTops.Tops;
        ulong fingerprint = bakedTops.Fingerprint;
        // A cached mesh is reused only when every key matches and the camera is within 90 units of
        // the stored centre. Squared distances are compared, which avoids a square root.
        if (_distantTerrain.TryGetValue(localSlot, out var cached) &&
            ReferenceEquals(cached.Atlas, _atlas) && cached.Far == far && cached.Edits == edits &&
            cached.Places == sim.PlaceCount && cached.Breaks == sim.BreakCount &&
            cached.TopsFingerprint == fingerprint && cached.Body == str && cached.SpaceProfile == space &&
            Vector2.DistanceSquared(cached.Center, center) <= 90f * 90f) return cached.Mesh;
        var proxy = new DistantTerrainMesh(_atlas).BuildMesh(sim.Gen, tops, center.X, center.Y, far, true);
        // Each rebuild takes a new version from the shared counter. The cache stores MeshCenter of
        // the camera position, not the raw position, as the reference for the 90-unit check.
        var mesh = new BrowserChunkMesh(0, 0, ++_distantTerrainVersion, proxy.MaxY, Flatten(proxy.Opaque),
            proxy.OpaqueIdx.ToArray(), [], []);
        _distantTerrain[localSlot] = new DistantTerrainState(sim.World, _atlas,
            DistantTerrainMesh.MeshCenter(center.X, center.Y), far, edits,
            sim.PlaceCount, sim.BreakCount, fingerprint, str, space, mesh);
        return mesh;
    });

    /// <summary>
    /// Each entry is mixed on its own and folded in with XOR, starting from the entry count. The
    /// same set of tops therefore hashes to the same value whatever the enumeration order, and two
    /// identical entries cancel out.
    /// </summary>
    private static ulong EditedTopsFingerprint(World.EditedTopsSnapshot tops)
    {
        ulong hash = (ulong)tops.Count;
        foreach (var (x, y, z, block) in tops.Entries())
        {
            ulong value = ((uint)x * 0x9E3779B185EBCA87UL) ^
                          ((uint)y * 0xC2B2AE3D27D4EB4FUL) ^
                          ((uint)z * 0x165667B19E3779F9UL) ^
                          ((byte)block * 0x85EBCA77C2B2AE63UL);
            // The shift, multiply and shift spread high bits into the low bits before the entry is
            // combined.
            value ^= value >> 32;
            value *= 0xD6E8FEB86659FD93UL;
            value ^= value >> 32;
            hash ^= value;
        }
        return hash;
    }
}
