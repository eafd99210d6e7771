/*
 * Decides, on the host, what a client's requested block edit becomes, and applies it only when the
 * host's world and rules allow it. A conditional request whose expected block, circuit setting or
 * undo check no longer matches is answered with the host's current block instead of being applied.
 * ApplyClientBlockDeltas runs each request through TryApplyClientBlockDelta. It collects every
 * answered delta and counts only those that changed a tile. Successful edits record a cake undo
 * proof and a build-contest placement, and restore a requested circuit setting. Record structs
 * carry cake-carry and circuit-setting requests and carry replies.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct NetBrickActivityReply(int Peer, byte Local, int Sequence, byte Station, bool Accepted);

/// Host-owned edit authority; a client is never allowed to be the source of truth.
public static class LanWorldAuthority
{
    /// <summary>
    /// Returns true whenever authoritative holds a reply: either a correction with applied false,
    /// or the applied edit. Returns false with no reply for invalid or out-of-bounds input, for
    /// refused cake edits, and when the simulation rejects the apply.
    /// </summary>
    public static bool TryApplyClientBlockDelta(Simulation simulation, NetBlockDelta requested, out NetBlockDelta authoritative, out bool applied,
        Vector3? actor = null, int peerSlot = 0, IReadOnlyList<NetFigureFinder>? localActors = null)
    {
        authoritative = default;
        applied = false;
        if (simulation == null || !NetIO.ValidInputBlockDelta(requested)
            || !simulation.World.InBounds(requested.X, requested.Y, requested.Z))
            return false;
        var world = simulation.World;
        // While PartWorld is set, the only edits accepted are conditional cake bites from a
        // nonzero local slot.
        if (world.PartWorld != null && (!requested.IsConditional
            || requested.CakeLocalSlot == 0 || !NetIO.ValidCakeBite(requested)))
            return false;
        if (requested.IsConditional)
        {
            if (!world.TryGetKnownBlock(requested.X, requested.Y, requested.Z, out var existingConditional))
            {
                // The chunk is loaded by shifting the coordinates right by four, so X=37 loads
                // chunk column 2 and X=-1 loads column -1.
                world.Load(requested.X >> 4, requested.Z >> 4);
                existingConditional = world.Get(requested.X, requested.Y, requested.Z);
            }

            // If GetDeviceSetting is null, the lifted comparison against a set
            // ExpectedCircuitSetting is false, so the request counts as stale and falls to the
            // correction branch.
            if (existingConditional == requested.ExpectedBlock
                && (!requested.ExpectedCircuitSetting.HasValue
                    || world.GetDeviceSetting?.Invoke(requested.X, requested.Y, requested.Z)
                        == requested.ExpectedCircuitSetting)
                && (!requested.RestoreCircuitSetting.HasValue
                    || (world.RestoreDeviceSetting != null
                        && world.CanRestoreDeviceSetting?.Invoke(requested.X, requested.Y, requested.Z,
                            requested.RestoreCircuitSetting.Value) == true))
                && simulation.CanRestoreBuildUndoBlock(requested.Block, requested.ExpectedBlock,
                    requested.X, requested.Y, requested.Z))
            {
                // A matching request with no cake slot continues to the ordinary apply path. A
                // matching cake bite must still pass the actor and bite checks, or it is answered
                // with the existing block.
                if (requested.CakeLocalSlot != 0 && !(NetIO.ValidCakeBite(requested)
                    && TryCakeActor(actor ?? simulation.Player.Position, requested.CakeLocalSlot, localActors, out var feet)
                    && simulation.ValidateNetworkCakeBite(requested, feet, peerSlot)))
                {
                    authoritative = new NetBlockDelta(requested.X, requested.Y, requested.Z, existingConditional);
                    return true;
                }
            }
            else
            {
                authoritative = new NetBlockDelta(requested.X, requested.Y, requested.Z, existingConditional);
                return true;
            }
        }
        // Partial and fruit cakes may only be set through a conditional request, and without a
        // cake slot they also need an undo proof for this peer.
        if ((CakeEating.IsPartialCake(requested.Block) || CakeEating.IsFruitCake(requested.Block)) && !requested.IsConditional)
            return false;
        if ((CakeEating.IsPartialCake(requested.Block) || CakeEating.IsFruitCake(requested.Block))
            && requested.CakeLocalSlot == 0 && !simulation.HasNetworkCakeUndoProof(peerSlot, requested))
            return false;
        // The prior block is read before applying, so the circuit check, the undo proof and contest
        // records see the state that was replaced.
        if (!world.TryGetKnownBlock(requested.X, requested.Y, requested.Z, out var existing))
        {
            world.Load(requested.X >> 4, requested.Z >> 4);
            existing = world.Get(requested.X, requested.Y, requested.Z);
        }
        // Replacing a circuit device that cannot be removed is refused by answering with the
        // circuit device itself instead of the requested block.
        if (requested.Block != BlockType.CircuitDevice
            && existing == BlockType.CircuitDevice
            && !simulation.CanRemoveBuildableTransport(Simulation.PackPos(requested.X, requested.Y, requested.Z), out _))
        {
            authoritative = new NetBlockDelta(requested.X, requested.Y,
                requested.Z, BlockType.CircuitDevice);
            return true;
        }
        authoritative = new NetBlockDelta(requested.X, requested.Y, requested.Z, requested.Block);
        // When the simulation rejects the delta, authoritative is left set but the method returns
        // false, so callers drop it.
        applied = simulation.ApplyNetworkBlockDelta(authoritative);
        if (applied)
        {
            simulation.RecordNetworkCakeUndoProof(peerSlot, requested, existing);
            simulation.RecordAcceptedNetworkBuildContestPlacement(
                requested, existing, actor ?? simulation.Player.Position, peerSlot, localActors);
        }
        // The setting is restored only after the block is in place, so it lands on the new device.
        if (applied && requested.RestoreCircuitSetting.HasValue)
            world.RestoreDeviceSetting!(requested.X, requested.Y, requested.Z,
                requested.RestoreCircuitSetting.Value);
        return applied;
    }

    /// <summary>
    /// Slot 1 uses the primary position. Slots 2 to 4 must be found exactly once in a list of at
    /// most three distinct local actors. For example, requesting slot 3 with actors in slots 2 and
    /// 3 sets mask bits 4 and 8 and returns slot 3's position. A repeated slot, or one outside 2 to
    /// 4, fails the whole lookup.
    /// </summary>
    private static bool TryCakeActor(Vector3 primary, byte localSlot,
        IReadOnlyList<NetFigureFinder>? localActors, out Vector3 feet)
    {
        feet = primary;
        if (localSlot == 1)
            return true;
        if (localActors == null || localActors.Count > 3)
            return false;
        int matches = 0;
        int seen = 0;
        foreach (var actor in localActors)
        {
            if (actor.LocalSlot < 2 || actor.LocalSlot > 4
                || (seen & (1 << actor.LocalSlot)) != 0)
                return false;
            seen |= 1 << actor.LocalSlot;
            if (actor.LocalSlot != localSlot)
                continue;
            feet = actor.Pos;
            matches++;
        }
        return matches == 1;
    }

    /// <summary>
    /// Corrections are added to accepted too, but the returned count covers only tiles that
    /// actually changed.
    /// </summary>
    public static int ApplyClientBlockDeltas(Simulation simulation,
        IEnumerable<NetBlockDelta> requested, ICollection<NetBlockDelta>? accepted, Vector3? actor = null,
        int peerSlot = 0, IReadOnlyList<NetFigureFinder>? localActors = null)
    {
        if (simulation == null || requested == null)
            return 0;
        int applied = 0;
        foreach (var delta in requested)
        {
            if (TryApplyClientBlockDelta(simulation, delta, out var final,
                out var changedTile, actor, peerSlot, localActors))
            {
                accepted?.Add(final);
                if (changedTile)
                    applied++;
            }
        }
        return applied;
    }
}

/// One complete single-element cake-carry correction.
public readonly record struct NetCakeCarryRequest(int Sequence, byte LocalSlot, CakeCarryAction Action,
    int X, int Y, int Z, BlockType ExpectedBlock)
{
    public const int MaxPerMessage = 32;
    public const int MaxPending = 256;
}

/// Host-computed carry for one actor, with requester echo for reliable retirement.
public readonly record struct NetCakeCarryState(string Identity, int Peer, int Sequence,
    BlockType Cake1, BlockType Cake2, BlockType Cake3, BlockType Cake4, string Message)
{
    /// <summary>
    /// Local slots 1 to 4 map to their cake fields, and any other number yields Air.
    /// </summary>
    public BlockType ForLocal(int local) => local switch
    {
        1 => Cake1, 2 => Cake2, 3 => Cake3, 4 => Cake4, _ => BlockType.Air
    };
}

/// One complete circuit-setting click.  The setting value is processed as an
/// explicit control regardless of the block's otherwise generic placement path.
public readonly record struct NetCircuitSettingRequest(int Sequence, int X, int Y, int Z,
    BlockType Block, int Setting)
{
    public const int MaxRequestsPerMessage = 64;
    public const int MaxPendingRequests = 1024;
}
