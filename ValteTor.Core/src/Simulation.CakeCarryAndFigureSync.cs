/*
 * On the LAN host, this code tracks which connected peer speaks for which visitor identity, checks
 * each peer's cake pick-up and place requests, figure-action requests and figure-car driving
 * commands, and writes the results into snapshots. On a client, it builds the matching requests
 * and adopts the host's replies. Peer bindings from SyncNetworkCakeCarryPeers gate
 * ApplyNetworkCakeCarryActions, and they also decide which cake undo proofs survive. Figure-car
 * state is spread over three maps: pilots keyed by figure index, replies keyed by (peer, local
 * slot), and the last input sample per peer. SyncClientFigureCars keeps these in step and releases
 * any pilot whose peer stops sending.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // Carried cakes are host-owned compound actor state.
    public void SyncNetworkCakeCarryPeers(IReadOnlyList<(int Peer, string Identity, NetInput Input)>? peers)
    {
        // Only the host owns carry state, so clients leave their bindings untouched.
        if (!LanHostActive)
            return;
        // Rebuilt from scratch each call; the identity set is seeded with the host's own identity
        // so no peer can claim it.
        var active = new Dictionary<int, string>();
        var identities = new HashSet<string>(StringComparer.Ordinal) { FigureVisitorIdentity };
        var present = peers == null ? [] : peers.Select(p => p.Peer).ToHashSet();
        // Existing bindings survive first, as long as the peer is still present, so a newcomer
        // reporting the same identity cannot take it over.
        foreach (var peer in _cakeCarryPeerIdentities)
            if (present.Contains(peer.Key) && identities.Add(peer.Value))
                active.Add(peer.Key, peer.Value);
        // Unbound peers in slots 2..256 are bound to their reported identity only if the input is
        // for this world, the identity parses and no other active peer holds it.
        if (peers != null)
            foreach (var (peer, reportedIdentity, input) in peers)
                if (peer is >= 2 and <= 256 && !active.ContainsKey(peer) &&
                    input.MatchesWorld(World) &&
                    TryFigureVisitorIdentity(input.FigureVisitorIdentity, out var identity) && identities.Add(identity))
                {
                    // A returning identity reuses its stored visitor and keeps the cakes it
                    // carries; a new identity gets a fresh visitor.
                    if (!_cakeCarryVisitors.ContainsKey(identity))
                    {
                        // At 128 visitors a new identity is skipped and its peer stays unbound, so
                        // its carry requests are rejected.
                        if (_cakeCarryVisitors.Count >= 128) continue;
                        _cakeCarryVisitors.Add(identity, new CakeCarryVisitor());
                    }
                    active.Add(peer, identity);
                }
        // Replaced in place rather than reassigned, so the dictionary instance is kept.
        _cakeCarryPeerIdentities.Clear();
        foreach (var peer in active)
            _cakeCarryPeerIdentities.Add(peer.Key, peer.Value);
        // Undo proofs belong to peers, so any proof of a peer that lost its binding is dropped
        // here.
        ForgetInactiveNetworkCakeUndoPeers(active.Keys);
    }

    /// <summary>
    /// Resolves where a remote local player stands: slot 1 uses the input's main position, and
    /// slots 2..4 use the matching entry in LocalFigureFinders. For example, with local 3 and
    /// finders for slots 2 and 3, the mask becomes 4|8=12, feet takes slot 3's position and matches
    /// is 1.
    /// </summary>
    private bool TryCakeCarryNetworkActor(NetInput input, byte local, out Vector3 feet)
    {
        feet = input.Pos;
        // Slot 1 must itself be a valid seeker position; slots outside 1..4 are refused.
        if (local is < 1 or > 4 || local == 1 && !ValidFigureSeeker(input.Pos)) return false;
        var active = 0;
        var matches = local == 1 ? 1 : 0;
        if (input.LocalFigureFinders != null)
        {
            // At most three finders fit, one for each of slots 2..4.
            if (input.LocalFigureFinders.Count > 3) return false;
            foreach (var finder in input.LocalFigureFinders)
            {
                // The bit mask rejects a repeated slot, and any invalid finder fails the whole
                // input, not only that slot.
                if (finder.LocalSlot is < 2 or > 4 || (active & (1 << finder.LocalSlot)) != 0 ||
                    !ValidFigureSeeker(finder.Pos)) return false;
                active |= 1 << finder.LocalSlot;
                if (finder.LocalSlot == local) { feet = finder.Pos; matches++; }
            }
        }
        // Exactly one match is required, so a slot 2..4 with no finder entry fails.
        return matches == 1;
    }

    /// <summary>
    /// Host side: runs a peer's queued carry requests and returns how many succeeded.
    /// </summary>
    public int ApplyNetworkCakeCarryActions(NetInput input, int peerSlot)
    {
        // The peer must be bound, and the identity in this input must equal the bound one, so a
        // peer cannot act on another visitor's carried cakes.
        if (!LanHostActive || !input.MatchesWorld(World) || input.CakeCarryRequests == null ||
            input.CakeCarryRequests.Count > 256 ||
            !_cakeCarryPeerIdentities.TryGetValue(peerSlot, out var identity) ||
            !TryFigureVisitorIdentity(input.FigureVisitorIdentity, out var reported) ||
            reported != identity || !_cakeCarryVisitors.TryGetValue(identity, out var visitor)) return 0;
        var applied = 0;
        foreach (var request in input.CakeCarryRequests)
        {
            // Sequences must rise strictly; the visitor's sequence advances even when the action
            // then fails, so resending the same request does nothing.
            if (!NetIO.ValidCakeCarryRequest(request) || request.Sequence <= visitor.Sequence) continue;
            visitor.Sequence = request.Sequence;
            // Kept as the reply when the actor, bounds or overlap checks fail before any carry
            // helper writes its own message.
            var message = "Taartactie niet uitgevoerd. Kom dichterbij en zorg voor vrij zicht.";
            var success = false;
            if (TryCakeCarryNetworkActor(input, request.LocalSlot, out var feet) &&
                World.InBounds(request.X, request.Y, request.Z))
            {
                // The chunk holding the cell is loaded first, using 16-wide chunk columns (x >> 4,
                // z >> 4).
                if (!World.TryGetKnownBlock(request.X, request.Y, request.Z, out _))
                    World.Load(request.X >> 4, request.Z >> 4);
                // Eye height above the resolved feet, passed to the carry helpers.
                var eye = feet + new Vector3(0, 1.74f, 0);
                // Pick-up only goes ahead if the cell still holds the block the client saw, which
                // guards against races with other edits.
                if (request.Action == CakeCarryAction.PickUp)
                    success = World.Get(request.X, request.Y, request.Z) == request.ExpectedBlock &&
                              TryPickUpCakeForCarry(request.X, request.Y, request.Z, eye,
                                                    ref visitor.Cakes[request.LocalSlot], out message);
                else if (request.Action == CakeCarryAction.Place &&
                         !CakeCarryOverlapsNetworkActor(request.X, request.Y, request.Z, visitor.Cakes[request.LocalSlot]))
                    success = TryPlaceCakeForCarry(request.X, request.Y, request.Z, eye,
                                                   ref visitor.Cakes[request.LocalSlot], out message);
            }
            // The last request's outcome is the message the visitor sees in the next snapshot.
            visitor.Message = success
                ? request.Action == CakeCarryAction.PickUp
                    ? $"Taart meegenomen · {CakeEating.Portions(visitor.Cakes[request.LocalSlot])} stukjes. Rechtsklik op vrije ondergrond: neerzetten."
                    : "Taart neergezet. Rechtsklik: één stukje eten."
                : message;
            if (success) applied++;
        }
        return applied;
    }

    /// <summary>
    /// The box around each validated seeker is widened sideways by Player.HalfW and is 1.8
    /// tall, so a cake cannot be placed inside a standing figure.
    /// </summary>
    private bool CakeCarryOverlapsNetworkActor(int x, int y, int z, BlockType cake)
    {
        // Only cakes are tested; any other carried block never counts as overlapping.
        if (!CakeEating.IsCake(cake)) return false;
        foreach (var seeker in _validatedFigureSeekers)
        {
            // The box spans from the feet upward, HalfW to each side in X and Z.
            var origin = seeker.Pos - new Vector3(Player.HalfW, 0, Player.HalfW);
            var max = seeker.Pos + new Vector3(Player.HalfW, Player.Height, Player.HalfW);
            if (CakeEating.Overlaps(cake, x, y, z, origin, max)) return true;
        }
        return false;
    }

    /// <summary>
    /// Host side. The host's own entry goes first as peer 1, with sequence 0 and an empty message.
    /// Then every stored visitor follows, at most 128, which matches the client's limit of 129
    /// entries.
    /// </summary>
    public void PopulateCakeCarrySnapshot(NetSnapshot? snapshot)
    {
        if (snapshot == null || !LanHostActive) return;
        snapshot.HasCakeCarryState = true;
        // The revision rises on every call so clients can drop older or repeated snapshots.
        snapshot.CakeCarryRevision = ++_cakeCarrySnapshotRevision;
        snapshot.CakeCarryStates.Clear();
        snapshot.CakeCarryStates.Add(new NetCakeCarryState(FigureVisitorIdentity, 1, 0,
            CakeCarryBlockForLocal(1), CakeCarryBlockForLocal(2),
            CakeCarryBlockForLocal(3), CakeCarryBlockForLocal(4), ""));
        foreach (var visitor in _cakeCarryVisitors)
        {
            // The host's identity is already written as the first entry.
            if (visitor.Key == FigureVisitorIdentity) continue;
            // Visitors without a current connection are still sent, with peer 0.
            var peer = 0;
            foreach (var connection in _cakeCarryPeerIdentities)
                if (connection.Value == visitor.Key) { peer = connection.Key; break; }
            var carry = visitor.Value;
            snapshot.CakeCarryStates.Add(new NetCakeCarryState(visitor.Key, peer, carry.Sequence,
                carry.Cakes[1], carry.Cakes[2], carry.Cakes[3], carry.Cakes[4], carry.Message));
        }
    }

    /// <summary>
    /// Client side: adopts the host's carry state for this client only. Every entry is checked
    /// before anything changes, so a bad snapshot leaves all local state as it was.
    /// </summary>
    public bool ApplyNetworkCakeCarrySnapshot(NetSnapshot? snapshot)
    {
        if (!LanClientActive || snapshot == null || !snapshot.HasCakeCarryState ||
            !snapshot.MatchesWorld(World) || snapshot.CakeCarryRevision <= _receivedCakeCarryRevision ||
            snapshot.CakeCarryRevision <= 0 || snapshot.CakeCarryStates.Count > 129)
            return false;
        // Identities must be unique across the snapshot, and nonzero peers must be unique too.
        var identities = new HashSet<string>();
        var peers = new HashSet<int>();
        NetCakeCarryState? found = null;
        foreach (var state in snapshot.CakeCarryStates)
        {
            if (!NetIO.ValidCakeCarryState(state) || !identities.Add(state.Identity) ||
                state.Peer != 0 && !peers.Add(state.Peer)) return false;
            // The personal entry must match both this client's identity and its LAN slot.
            if (state.Identity == FigureVisitorIdentity && state.Peer == LanLocalSlot) found = state;
        }
        if (found is not { } personal) return false;
        // After the first accepted state, a reply older than the last one seen is refused, even
        // with a newer revision.
        if (_receivedCakeCarryState && personal.Sequence < _lastCakeCarryReply) return false;
        _receivedCakeCarryPeers.Clear();
        foreach (var state in snapshot.CakeCarryStates)
            if (state.Peer != 0) _receivedCakeCarryPeers.Add(state.Peer, state);
        // Confirmed sequences clear each slot's wait once the host has processed up to them.
        for (var local = 1; local <= 4; local++)
        {
            SetCakeCarryBlockForLocal(local, personal.ForLocal(local));
            if (_awaitingCakeCarrySequences[local] <= personal.Sequence)
                _awaitingCakeCarrySequences[local] = 0;
        }
        _pendingCakeCarryRequests.RemoveAll(q => q.Sequence <= personal.Sequence);
        // Future requests are numbered above whatever the host has already seen, because the host
        // drops any sequence that is not higher.
        _nextCakeCarrySequence = Math.Max(_nextCakeCarrySequence, personal.Sequence);
        // A message is shown only for a newly advanced sequence, so repeated snapshots do not show
        // it again.
        if (personal.Sequence > _lastCakeCarryReply && personal.Message.Length > 0)
            LastCraft = personal.Message;
        _lastCakeCarryReply = personal.Sequence;
        _receivedCakeCarryRevision = snapshot.CakeCarryRevision;
        _receivedCakeCarryState = true;
        return true;
    }

    /// <summary>
    /// Sorted by ordinal key so that saved output comes out in the same order each time. The format
    /// is identity|sequence|cake1..cake4, with cakes written as byte values.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> SaveNetworkCakeCarryLines()
    {
        foreach (var visitor in _cakeCarryVisitors.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var carry = visitor.Value;
            yield return new("cakeCarryVisitor", FormattableString.Invariant(
                $"{visitor.Key}|{carry.Sequence}|{(byte)carry.Cakes[1]}|{(byte)carry.Cakes[2]}|{(byte)carry.Cakes[3]}|{(byte)carry.Cakes[4]}"));
        }
    }

    /// <summary>
    /// Reads one line written by SaveNetworkCakeCarryLines; any bad field rejects the line and adds
    /// nothing.
    /// </summary>
    public bool ReadNetworkCakeCarryLine(string key, string value)
    {
        if (!string.Equals(key, "cakeCarryVisitor", StringComparison.OrdinalIgnoreCase) ||
            value == null || value.Length > 150) return false;
        var p = value.Split('|');
        // A duplicate identity, or a full set of 128 visitors, also rejects the line.
        if (p.Length != 6 || !TryFigureVisitorIdentity(p[0], out var identity) ||
            _cakeCarryVisitors.ContainsKey(identity) || _cakeCarryVisitors.Count >= 128 ||
            !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) || sequence < 0) return false;
        var visitor = new CakeCarryVisitor { Sequence = sequence };
        for (var local = 1; local <= 4; local++)
        {
            // Fields 2..5 map to local slots 1..4; values must be 0..250 and a carried-cake block.
            if (!int.TryParse(p[local + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var raw) ||
                raw is < 0 or >= 251 || !NetIO.ValidCarriedCake((BlockType)raw)) return false;
            visitor.Cakes[local] = (BlockType)raw;
        }
        _cakeCarryVisitors.Add(identity, visitor);
        return true;
    }

    /// <summary>
    /// A conditional delta may restore a cake only if this peer has a proof for that cell, the
    /// delta puts back the recorded cake, and it expects exactly the block that replaced it.
    /// </summary>
    internal bool HasNetworkCakeUndoProof(int peer, NetBlockDelta delta)
        => delta.IsConditional &&
           _networkCakeUndoProofs.TryGetValue((peer, PackPos(delta.X, delta.Y, delta.Z)), out var proof) &&
           proof.Cake == delta.Block && proof.Replacement == delta.ExpectedBlock;

    /// <summary>
    /// Records that a peer changed a cell away from a cake, so that peer can later undo the change.
    /// </summary>
    internal void RecordNetworkCakeUndoProof(int peer, NetBlockDelta delta, BlockType previous)
    {
        // A write that leaves the block unchanged keeps any existing proof.
        if (previous == delta.Block) return;
        // Any change to the cell drops its old proof from whichever peer held it; this also keeps
        // one proof per cell, so the Adds below cannot hit duplicate keys.
        ForgetNetworkCakeUndoCell(delta.X, delta.Y, delta.Z);
        // Only remote peers 2..256 that removed a cake through a delta with CakeLocalSlot 0 get a
        // proof.
        if (peer is < 2 or > 256 || (!CakeEating.IsCake(previous) ||
            delta.CakeLocalSlot != 0))
            return;
        // Capped at 4096 proofs; the linked list keeps insertion order, so the oldest proof is
        // evicted first.
        while (_networkCakeUndoProofs.Count >= 4096)
        {
            var oldest = _networkCakeUndoOrder.First!;
            RemoveNetworkCakeUndoProof(oldest.Value);
        }
        var key = (peer, PackPos(delta.X, delta.Y, delta.Z));
        var node = _networkCakeUndoOrder.AddLast(key);
        _networkCakeUndoProofs.Add(key, new CakeUndoProof(previous, delta.Block, node));
        _networkCakeUndoCellPeers.Add(key.Item2, peer);
    }

    internal void ForgetNetworkCakeUndoCell(int x, int y, int z)
    {
        var cell = PackPos(x, y, z);
        if (_networkCakeUndoCellPeers.TryGetValue(cell, out var peer))
            RemoveNetworkCakeUndoProof((peer, cell));
    }

    /// <summary>
    /// The proof map, order list and cell map are kept in step; all three change together here.
    /// </summary>
    private void RemoveNetworkCakeUndoProof((int Peer, long Cell) key)
    {
        if (!_networkCakeUndoProofs.Remove(key, out var proof)) return;
        _networkCakeUndoOrder.Remove(proof.Node);
        _networkCakeUndoCellPeers.Remove(key.Cell);
    }

    private void ForgetInactiveNetworkCakeUndoPeers(IEnumerable<int> active)
    {
        var peers = active.ToHashSet();
        // The keys are copied to an array before removal so the dictionary is not changed while it
        // is being enumerated.
        foreach (var key in _networkCakeUndoProofs.Keys.Where(k => !peers.Contains(k.Peer)).ToArray())
            RemoveNetworkCakeUndoProof(key);
    }

    private void ClearNetworkCakeUndoProofs()
    {
        _networkCakeUndoProofs.Clear();
        _networkCakeUndoCellPeers.Clear();
        _networkCakeUndoOrder.Clear();
    }

    /// <summary>
    /// Checks at most once every 0.4 seconds, not every frame.
    /// </summary>
    private void UpdateNetworkAnimalEncounters(float dt)
    {
        _networkEncounterClock -= dt;
        if (_networkEncounterClock > 0) return;
        _networkEncounterClock = 0.4f;
        foreach (var entity in Entities)
        {
            // Null, stationary and world-figure entities are skipped, as are species already
            // encountered.
            if (entity?.Model == null || entity.Stationary || Models.IsWorldFigure(entity.Model) || Encountered.Contains(entity.Model.Name)) continue;
            var seen = false;
            for (var local = 1; local <= LocalPlayers && !seen; local++)
            {
                var player = PlayerByIndex(local);
                // 324 is 18 squared, so a species counts as seen within 18 units of any local
                // player, and only with line of sight.
                if (Vector3.DistanceSquared(player.Position, entity.Pos) < 324 &&
                    HasAnimalLineOfSight(player.Position, entity.Pos, entity.Model)) seen = true;
            }
            // The first sighting marks the bestiary for refresh and shows a first-time card for 4
            // seconds.
            if (seen && Encountered.Add(entity.Model.Name))
            {
                BestiaryDirty = true;
                FirstTimeCardSpecies = entity.Model.Name;
                FirstTimeCardTimer = 4f;
                FirstTimeCards++;
            }
        }
    }


    // Reply freshness is tracked per peer, not queued. The host
    // also sends a full figure-state snapshot, so a lost reply is corrected by
    // current figure actions.
    public void ResetNetworkFigureActionBridge()
    {
        // Dropping the stored results makes the next request from each peer count as fresh.
        _networkFigureActionResults.Clear();
        ResetFigureActionRequestSession();
    }

    public void CaptureFigureActionInput(ref NetInput input)
    {
        input.FigureActionRequest = CaptureFigureActionRequest();
        if (input.FigureActionRequest is not { } request) return;
        // Slot 1 and any other value fall back to the main player.
        var actor = request.LocalSlot switch { 2 => Player2, 3 => Player3, 4 => Player4, _ => Player };
        // The request is dropped if its slot has no local player or the actor is outside the
        // world; otherwise it is stamped with the actor's position for the host to check.
        input.FigureActionRequest = request.LocalSlot > LocalPlayers || !FigureActionActorInWorld(actor.Position)
            ? null : request with { ActorPosition = actor.Position };
    }

    public void SyncClientFigureActions(IReadOnlyList<(int Peer, string Identity, NetInput Input)>? inputs)
    {
        // Runs on a pure host only, not on a host that is also a client.
        if (!LanHostActive || LanClientActive) return;
        var seenPeers = new HashSet<int>();
        if (inputs != null)
            foreach (var input in inputs)
            {
                // Only the first input from each peer in slots 2..256 is used in a call.
                if (input.Peer is < 2 or > 256 || !seenPeers.Add(input.Peer)) continue;
                if (!input.Input.MatchesWorld(World) || input.Input.FigureActionRequest is not { } request ||
                    request.Sequence <= 0) continue;
                // Only newer sequences are processed, except that 1 after int.MaxValue is accepted
                // as a wrap, so a counter that rolls over keeps working.
                if (_networkFigureActionResults.TryGetValue(input.Peer, out var current) &&
                    request.Sequence <= current.Sequence &&
                    !(current.Sequence == int.MaxValue && request.Sequence == 1))
                    continue;
                // Indices are range-checked before TryStartNetworkFigureAction sees them, and the
                // claimed actor position must sit close to where that slot's input reports it.
                var valid = request.FigureIndex is >= 0 and < FigureCatalog.TotalCount &&
                            request.ActionIndex is >= 0 and < 3 &&
                            request.LocalSlot is >= 1 and <= 4 &&
                            FigureActionActorInWorld(request.ActorPosition) &&
                            FigureActionActorMatchesInput(request, input.Input);
                var message = "Loop dichtbij de figuur met de speler die de actie kiest en probeer opnieuw.";
                // When validation fails, the start call is skipped and the default message is
                // kept; a failure is still recorded so the client gets a reply.
                var ok = valid && TryStartNetworkFigureAction(request, input.Peer, out message);
                // Messages are cut to 160 characters before they go into snapshots.
                if (message.Length > 160) message = message[..160];
                _networkFigureActionResults[input.Peer] = new NetFigureActionResult(input.Peer, request.Sequence, ok, message);
            }

        // Results for peers that sent nothing this call are dropped.
        var remove = new List<int>();
        foreach (var peer in _networkFigureActionResults.Keys)
            if (!seenPeers.Contains(peer)) remove.Add(peer);
        foreach (var peer in remove) _networkFigureActionResults.Remove(peer);
    }

    /// <summary>
    /// The 1e7 bounds are checked before the floored X and Z are cast to int, so the cast is always
    /// in range; Y may range from -32 to 256 above the world height.
    /// </summary>
    private bool FigureActionActorInWorld(Vector3 position)
        => World != null && float.IsFinite(position.X) && float.IsFinite(position.Y) &&
           float.IsFinite(position.Z) && MathF.Abs(position.X) <= 1e7f &&
           MathF.Abs(position.Z) <= 1e7f &&
           World.InBounds((int)MathF.Floor(position.X), 0, (int)MathF.Floor(position.Z)) &&
           position.Y >= -32 && position.Y <= World.Height + 256;

    private bool FigureActionActorMatchesInput(FigureActionRequest request, NetInput input)
    {
        // Slot 1 is checked against the input's main position; 9 is 3 squared, so the actor must
        // be within 3 units.
        if (request.LocalSlot == 1)
            return FigureActionActorInWorld(input.Pos) &&
                   Vector3.DistanceSquared(request.ActorPosition, input.Pos) <= 9;
        // Slots 2..4 need a valid finder list; the same rules as in TryCakeCarryNetworkActor
        // apply, and one bad finder fails the request.
        if (input.LocalFigureFinders == null || input.LocalFigureFinders.Count > 3)
            return false;
        var active = 0;
        var matched = false;
        foreach (var finder in input.LocalFigureFinders)
        {
            if (finder.LocalSlot is < 2 or > 4 || (active & (1 << finder.LocalSlot)) != 0 ||
                !FigureActionActorInWorld(finder.Pos)) return false;
            active |= 1 << finder.LocalSlot;
            if (finder.LocalSlot == request.LocalSlot &&
                Vector3.DistanceSquared(request.ActorPosition, finder.Pos) <= 9) matched = true;
        }
        return matched;
    }

    /// <summary>
    /// Copies the current action sequence, the figure states and all stored per-peer results into
    /// the snapshot, replacing its earlier contents.
    /// </summary>
    public void CaptureFigureActions(NetSnapshot? snapshot)
    {
        if (snapshot == null) return;
        snapshot.HasFigureActionState = true;
        snapshot.FigureActionSequence = FigureActionSequence;
        snapshot.FigureActions.Clear();
        snapshot.FigureActions.AddRange(CaptureFigureActionStates());
        snapshot.FigureActionResults.Clear();
        foreach (var result in _networkFigureActionResults.Values) snapshot.FigureActionResults.Add(result);
    }

    /// <summary>
    /// Client side: the sample sequence rises once per captured input, so the host can tell fresh
    /// samples from old ones.
    /// </summary>
    public void CaptureFigureCarInput(ref NetInput input)
    {
        if (!LanClientActive) return;
        input.FigureCarInputSequence = ++_figureCarInputSequence;
        input.FigureCarInputs = new List<NetFigureCarInput>();
        for (var local = 1; local <= LocalPlayers; local++)
        {
            // Each local player's pending command is sent with its slot and current position
            // filled in.
            var command = _figureCarInputs[local - 1];
            command.LocalSlot = local;
            command.Pos = PlayerByIndex(local).Position;
            input.FigureCarInputs.Add(command);
        }
    }

    /// <summary>
    /// Figure-car actors reuse the remote vehicle actor check, with vehicle index -1.
    /// </summary>
    private bool ValidFigureCarActor(NetInput input, NetFigureCarInput command) =>
        NetIO.ValidFigureCarInput(command) &&
        ValidRemoteVehicleActor(input, new NetVehicleInput { LocalSlot = (byte)command.LocalSlot,
            VehicleIndex = -1, Pos = command.Pos });

    /// <summary>
    /// Host side: updates remote pilots' driving input, runs enter, eject and abandon actions at
    /// most once per action sequence, and releases pilots whose peers stop sending.
    /// </summary>
    public void SyncClientFigureCars(IReadOnlyList<(int Peer, string Identity, NetInput Input)>? inputs)
    {
        if (!LanHostActive || LanClientActive) return;
        var seenActors = new HashSet<(int Peer, int Local)>();
        var seenPeers = new HashSet<int>();
        // Peers outside 2..256 and repeated peers are skipped, as are inputs with no sample, a
        // null command list or more than four commands.
        foreach (var peer in inputs ?? Array.Empty<(int, string, NetInput)>())
        {
            if (peer.Peer is < 2 or > 256 || !seenPeers.Add(peer.Peer)) continue;
            if (peer.Input.FigureCarInputSequence <= 0 ||
                peer.Input.FigureCarInputs == null || peer.Input.FigureCarInputs.Count > 4)
                continue;
            _figureCarPeerSamples.TryGetValue(peer.Peer, out var currentSample);
            // A sample older than the last one is ignored, but the peer's pilots and replies stay
            // seen so the release sweep below keeps them. An equal sample may still carry
            // actions, but it does not refresh the pilot's movement input.
            if (peer.Input.FigureCarInputSequence < currentSample)
            {
                foreach (var remotePilot in _figureCarPilots.Values)
                    if (remotePilot.Peer == peer.Peer) seenActors.Add((remotePilot.Peer, remotePilot.Local));
                foreach (var replyKey in _figureCarReplies.Keys)
                    if (replyKey.Peer == peer.Peer) seenActors.Add(replyKey);
                continue;
            }
            // An equal sample does not refresh input, so InputAge keeps growing and the pilot is
            // eventually released by UpdateRemoteFigureCars.
            var sampleFresh = peer.Input.FigureCarInputSequence > currentSample;
            _figureCarPeerSamples[peer.Peer] = peer.Input.FigureCarInputSequence;
            var localSeen = new HashSet<int>();
            foreach (var command in peer.Input.FigureCarInputs)
            {
                // Invalid commands and a second command for the same local slot are ignored, and
                // they do not mark the actor as seen.
                if (!ValidFigureCarActor(peer.Input, command) || !localSeen.Add(command.LocalSlot)) continue;
                var actor = (peer.Peer, command.LocalSlot);
                seenActors.Add(actor);
                var pilot = _figureCarPilots.Values.FirstOrDefault(p => p.Peer == peer.Peer && p.Local == command.LocalSlot);
                if (pilot != null && sampleFresh)
                {
                    pilot.Input = command;
                    pilot.InputAge = 0;
                }
                // The last replied action sequence for this actor stops a repeated command from
                // running twice.
                var last = _figureCarReplies.TryGetValue(actor, out var reply) ? reply.Sequence : 0;
                if (command.Action == NetFigureCarAction.None || command.ActionSequence <= last) continue;
                var ok = false;
                var position = command.Pos;
                // Eject or abandon works only on the car this actor is actually driving.
                if ((command.Action == NetFigureCarAction.Eject ||
                     command.Action == NetFigureCarAction.Abandon) && pilot != null &&
                    command.FigureIndex == pilot.Index)
                {
                    var figureIndex = pilot.Index;
                    position = ReleaseFigureCar(figureIndex, command.Action == NetFigureCarAction.Abandon);
                    // Abandoning sends the player back to the world spawn rather than leaving them
                    // beside the car.
                    if (command.Action == NetFigureCarAction.Abandon) position = Gen.Spawn();
                    // Success means the release really removed the pilot entry.
                    ok = !_figureCarPilots.ContainsKey(figureIndex);
                }
                else if (command.Action == NetFigureCarAction.Enter && pilot == null &&
                         ThemeParkRideSeatForOwner(new ThemeParkRideOwner(peer.Peer, command.LocalSlot)) < 0 &&
                         !TryGetNetworkSeatedPlayerPosition(peer.Peer, command.LocalSlot, out _) &&
                         !TryGetNetworkVehiclePlayerPosition(peer.Peer, command.LocalSlot, out _) &&
                         NearestFigureCar(command.Pos) == command.FigureIndex)
                {
                    var figure = FigureEntity(command.FigureIndex);
                    if (figure != null && !IsFigurePerformingAction(figure))
                    {
                        pilot = new FigureCarPilot { Peer = peer.Peer, Local = command.LocalSlot,
                                                     Index = command.FigureIndex, Input = command,
                                                     Actor = new Player { Position = FigureCarDriverPosition(command.FigureIndex, figure) } };
                        // Pilots are keyed by figure index, so each car holds one pilot at a time.
                        _figureCarPilots.Add(pilot.Index, pilot);
                        ok = true;
                        position = pilot.Actor.Position;
                    }
                }
                // A reply is stored for every attempted action, failed ones too, so the client can
                // stop retrying.
                _figureCarReplies[actor] = new NetFigureCarReply(peer.Peer, command.LocalSlot,
                                                                 command.ActionSequence, position, ok);
            }
        }
        // Copied to an array because ReleaseFigureCar changes the pilot map; peer 1 is skipped
        // here because it is the host's own driver.
        foreach (var pilot in _figureCarPilots.Values.ToArray())
            if (pilot.Peer > 1 && !seenActors.Contains((pilot.Peer, pilot.Local)))
                ReleaseFigureCar(pilot.Index, true);
        foreach (var key in _figureCarReplies.Keys.ToArray())
            if (!seenActors.Contains(key)) _figureCarReplies.Remove(key);
        foreach (var peer in _figureCarPeerSamples.Keys.ToArray())
            if (!seenPeers.Contains(peer)) _figureCarPeerSamples.Remove(peer);
    }

    /// <summary>
    /// Host side: moves each remote pilot with its latest input and releases it after more than one
    /// second without a fresh sample.
    /// </summary>
    private void UpdateRemoteFigureCars(float dt)
    {
        if (!LanHostActive || LanClientActive) return;
        foreach (var pilot in _figureCarPilots.Values.ToArray())
        {
            if (pilot.Peer == 1) continue;
            // The age grows by at most 0.1 per tick and ignores a non-finite dt, so one long frame
            // cannot expire a pilot; movement still receives the raw dt.
            pilot.InputAge += float.IsFinite(dt) ? Math.Clamp(dt, 0, 0.1f) : 0;
            if (pilot.InputAge > 1f) { ReleaseFigureCar(pilot.Index, true); continue; }
            MoveFigureCar(pilot, pilot.Input.MoveF, pilot.Input.MoveS, dt);
        }
    }

    /// <summary>
    /// Linear scan over all pilots; returns the pilot actor's position when (peer, local) is
    /// driving.
    /// </summary>
    public bool TryGetNetworkFigureCarPlayerPosition(int peer, int local, out Vector3 position)
    {
        foreach (var pilot in _figureCarPilots.Values)
            if (pilot.Peer == peer && pilot.Local == local)
            {
                position = pilot.Actor.Position;
                return true;
            }
        position = default;
        return false;
    }

    /// <summary>
    /// The snapshot must not be null; unlike the other capture methods, this one has no null check.
    /// </summary>
    public void CaptureFigureCars(NetSnapshot? snapshot)
    {
        snapshot!.HasFigureCars = true;
        snapshot.FigureCars.Clear();
        snapshot.FigureCarReplies.Clear();
        // The range runs from CarsStart up to, but not including, DriveableCarLimit.
        for (var i = FigureCatalog.CarsStart; i < DriveableCarLimit; i++)
        {
            // The figure slot is retained across car/walk modes and after a
            // remote pilot ejects or abandons the car. Replicate every live slot,
            // whether the figure is currently driving or walking.
            if (FigureEntity(i) is not { } entity) continue;
            // An undriven car is sent with peer 0, local 0 and speed 0.
            var pilot = _figureCarPilots.GetValueOrDefault(i);
            snapshot.FigureCars.Add(new NetFigureCarState(i, pilot?.Peer ?? 0, pilot?.Local ?? 0,
                entity.Pos, entity.Yaw, pilot?.Speed ?? 0));
        }
        // All stored replies are sent each time; clients match them against their own action
        // sequences.
        foreach (var reply in _figureCarReplies.Values)
            snapshot.FigureCarReplies.Add(reply);
    }

}
