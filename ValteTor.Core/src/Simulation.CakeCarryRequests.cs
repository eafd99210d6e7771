/*
 * Handles cake carrying in LAN play. A client queues pick-up and put-down requests with rising
 * sequence numbers, allowing one outstanding request per local slot (1–4). The requests ride along
 * on each outgoing input until the input that carried them is acknowledged. Lookups return the
 * cake a peer's local player holds: from received peer states on a client, and through peer
 * identity and visitor records on the host. Entering client mode backs up the offline carry blocks
 * once, and leaving client mode restores them.
 */
using System;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public int PendingCakeCarryRequestCount => _pendingCakeCarryRequests.Count;

    /// <summary>
    /// A nonzero entry is the sequence of a request the host has not answered yet; zero means
    /// nothing is pending for that slot.
    /// </summary>
    public bool CakeCarryAwaitingHost(int localSlot = 1) => LanClientActive
        && localSlot is >= 1 and <= 4 && _awaitingCakeCarrySequences[localSlot] != 0;

    internal BlockType CakeCarryBlockForLocalSave(int localSlot)
    {
        // While a client, saves use the offline backup, so cakes carried during a host's session
        // do not replace what the local save holds.
        if (!LanClientActive) return CakeCarryBlockForLocal(localSlot);
        if (_offlineCakeCarryBackup is null || localSlot is < 1 or > 4) return BlockType.Air;
        return _offlineCakeCarryBackup[localSlot];
    }

    public BlockType CakeCarryBlockForPeer(int peer, int localSlot = 1)
    {
        if (localSlot is < 1 or > 4) return BlockType.Air;
        // Outside client mode the local player is treated as peer 1.
        int localPeer = LanClientActive ? LanLocalSlot : 1;
        if (peer == localPeer) return CakeCarryBlockForLocal(localSlot);
        if (LanClientActive)
            return _receivedCakeCarryPeers.TryGetValue(peer, out var received)
                ? received.ForLocal(localSlot) : BlockType.Air;
        if (!_cakeCarryPeerIdentities.TryGetValue(peer, out var identity)
            || !_cakeCarryVisitors.TryGetValue(identity, out var visitor))
            return BlockType.Air;
        return visitor.Cakes[localSlot];
    }

    internal bool QueueCakeCarryRequest(CakeCarryAction action, int x, int y, int z, int localSlot)
    {
        // The slot must lie within the local player count, which is clamped to 1–4.
        if (!LanClientActive || localSlot < 1 || localSlot > Math.Clamp(LocalPlayers, 1, 4)) return false;
        if (!_receivedCakeCarryState)
        {
            LastCraft = "Even wachten: de host bevestigt jouw taart.";
            return false;
        }
        // The request is refused when the slot is already waiting, when 256 requests are pending,
        // or when the sequence counter would overflow.
        if (_awaitingCakeCarrySequences[localSlot] != 0 || _pendingCakeCarryRequests.Count >= 256
            || _nextCakeCarrySequence == int.MaxValue) return false;
        // For a pick-up, the block currently at the target is sent as the expected block.
        // Put-downs and out-of-bounds targets send Air.
        var expected = action == CakeCarryAction.PickUp && World.InBounds(x, y, z)
            ? World.Get(x, y, z) : BlockType.Air;
        var request = new NetCakeCarryRequest(_nextCakeCarrySequence + 1, (byte)localSlot,
            action, x, y, z, expected);
        if (!NetIO.ValidCakeCarryRequest(request)) return false;
        // The counter and the awaiting slot are updated only after validation passes, so a
        // rejected request uses up no sequence number.
        _nextCakeCarrySequence = request.Sequence;
        _awaitingCakeCarrySequences[localSlot] = request.Sequence;
        _pendingCakeCarryRequests.Add(request);
        LastCraft = action == CakeCarryAction.PickUp
            ? "Taart meenemen: wacht op de host…" : "Taart neerzetten: wacht op de host…";
        return true;
    }

    /// <summary>
    /// At most the 32 oldest pending requests are copied into each input. They stay queued until
    /// that input is acknowledged.
    /// </summary>
    public void PopulateCakeCarryInput(ref NetInput input)
        => input.CakeCarryRequests = _pendingCakeCarryRequests.Count == 0
            ? null : _pendingCakeCarryRequests.GetRange(0, Math.Min(
                32, _pendingCakeCarryRequests.Count));

    public void AcknowledgeCakeCarryInput(NetInput input)
    {
        if (input.CakeCarryRequests is null) return;
        foreach (var request in input.CakeCarryRequests)
            _pendingCakeCarryRequests.RemoveAll(q => q.Sequence == request.Sequence);
    }

    public void ResetNetworkCakeCarrySession(bool enteringClient)
    {
        if (enteringClient)
        {
            // The backup is taken only when coming from offline play and none exists yet, so
            // entering client mode again keeps the first backup.
            if (!LanClientActive && _offlineCakeCarryBackup is null)
                _offlineCakeCarryBackup = (BlockType[])_cakeCarryBlocks.Clone();
            ResetCakeCarry();
        }
        else if (LanClientActive && _offlineCakeCarryBackup is not null)
        {
            // On leaving client mode, local slots 1 to 4 get their offline cakes back before the
            // backup is dropped.
            for (int local = 1; local <= 4; ++local)
                SetCakeCarryBlockForLocal(local, _offlineCakeCarryBackup[local]);
            _offlineCakeCarryBackup = null;
        }
        _pendingCakeCarryRequests.Clear();
        Array.Clear(_awaitingCakeCarrySequences);
        _cakeCarryPeerIdentities.Clear();
        _receivedCakeCarryPeers.Clear();
        _nextCakeCarrySequence = _lastCakeCarryReply = 0;
        _receivedCakeCarryRevision = -1;
        _receivedCakeCarryState = false;
        ClearNetworkCakeUndoProofs();
    }

    public void ResetNetworkCakeCarryStorage()
    {
        // Unlike the session reset, this also forgets host-side visitors and discards the offline
        // backup without restoring it.
        _cakeCarryVisitors.Clear();
        _cakeCarryPeerIdentities.Clear();
        _receivedCakeCarryPeers.Clear();
        _pendingCakeCarryRequests.Clear();
        Array.Clear(_awaitingCakeCarrySequences);
        _offlineCakeCarryBackup = null;
        _nextCakeCarrySequence = _lastCakeCarryReply = 0;
        _cakeCarrySnapshotRevision = 0;
        _receivedCakeCarryRevision = -1;
        _receivedCakeCarryState = false;
        ClearNetworkCakeUndoProofs();
    }
}
