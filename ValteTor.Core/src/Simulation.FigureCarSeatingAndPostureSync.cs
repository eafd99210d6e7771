/*
 * Keeps seats, figure cars and ride requests in step between a LAN host and its clients. On a
 * client, ApplyNetworkFigureCars and ApplyNetworkSeating check a whole snapshot before changing
 * anything, then act only on replies whose sequence is above the last one stored per local player,
 * and re-pose local players who gained or lost a seat or car. CaptureSeatingInput and
 * CaptureThemeParkRideInput fill the outgoing input, sending a queued action only until a reply
 * with its sequence has arrived. On the host, SyncClientSeating turns those inputs into seat
 * acquisitions and releases and keeps one reply per (peer, local). CaptureSeating and
 * PopulatePlayerPosture then write seats, replies and posture into the outgoing snapshot, adding
 * entries for extra local players.
 */
namespace ValteTor.Core;

using System;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;

public sealed partial class Simulation {
    /// <summary>
    /// Works all or nothing: every check below returns false before the first write, so a rejected
    /// snapshot leaves figure cars and players untouched.
    /// </summary>
    public bool ApplyNetworkFigureCars(NetSnapshot snapshot) {
        if (!LanClientActive || !snapshot.HasFigureCars ||
            snapshot.HasWorldIdentity && !snapshot.MatchesWorld(World))
            return false;
        // Caps bound the work done on one packet: at most 15 figure-car states and 1024 replies.
        if (snapshot.FigureCars.Count > 15 ||
            snapshot.FigureCarReplies.Count > 1024)
            return false;
        // Each figure index may appear once, each owning (peer, local) may hold one car, a
        // transport index must be a city transport here, and the floored X/Z position must lie in
        // the world at height 0.
        HashSet<int> figureIndices = [];
        HashSet<(int Peer, int Local)> occupiedSeats = [];
        foreach (var state in snapshot.FigureCars)
            if (!NetIO.ValidFigureCarState(state) ||
                CityTransportCatalog.IsTransportIndex(state.FigureIndex) &&
                    !IsCityTransport(state.FigureIndex) ||
                !figureIndices.Add(state.FigureIndex) ||
                state.OwnerPeer > 0 &&
                    !occupiedSeats.Add((state.OwnerPeer, state.OwnerLocal)) ||
                !World.InBounds((int)MathF.Floor(state.Pos.X), 0,
                    (int)MathF.Floor(state.Pos.Z)))
                return false;
        // Replies need a peer in 2..256, a local in 1..4, a positive sequence and a finite
        // position, with one reply per (peer, local); the local range keeps the later reply.Local
        // - 1 indexing inside the four-slot arrays.
        HashSet<(int, int)> replies = [];
        foreach (var reply in snapshot.FigureCarReplies)
            if (reply.Peer is < 2 or > 256 ||
                reply.Local is < 1 or > 4 ||
                reply.Sequence <= 0 ||
                !float.IsFinite(reply.Pos.X) ||
                !float.IsFinite(reply.Pos.Y) ||
                !float.IsFinite(reply.Pos.Z) ||
                !replies.Add((reply.Peer, reply.Local)))
                return false;
        // Records each local player's car before the snapshot is applied, so the later loops can
        // tell a lost car from a newly entered one; a negative value means no car.
        var occupied = new int[4];
        for (int i = 1; i <= LocalPlayers; i++)
            occupied[i - 1] = FigureCarForLocal(i);
        // Cleared rather than merged, so cars missing from this snapshot drop out.
        _receivedFigureCars.Clear();
        foreach (var state in snapshot.FigureCars) {
            _receivedFigureCars[state.FigureIndex] = state;
            Entity? figureEntity = FigureEntity(state.FigureIndex);
            // Only owned cars move their entity here; Moving uses a dead band, so a speed of -0.01
            // counts as stopped and 0.05 as moving.
            if (figureEntity != null && state.OwnerPeer > 0) {
                figureEntity.Pos = state.Pos;
                figureEntity.Yaw = state.Yaw;
                figureEntity.Moving = MathF.Abs(state.Speed) > 0.02f;
            }
        }
        var released = new bool[4];
        // A reply acts only once: the stored sequence is raised, so the same reply sent again in a
        // later snapshot is skipped.
        foreach (var reply in snapshot.FigureCarReplies) {
            if (reply.Peer != LanLocalSlot ||
                reply.Sequence <= _figureCarReplySequences[reply.Local - 1])
                continue;
            _figureCarReplySequences[reply.Local - 1] = reply.Sequence;
            Player player = PlayerByIndex(reply.Local);
            // Accepted while no longer in a car means the exit was granted, so the player is
            // placed at the host's position and marked released, keeping the fallback loop below
            // from moving them a second time.
            if (FigureCarForLocal(reply.Local) < 0 && reply.Accepted) {
                player.ClearSeatedPose();
                player.Position = reply.Pos;
                player.Velocity = Vector3.Zero;
                player.Flying = false;
                released[reply.Local - 1] = true;
            }
            // The status text depends on whether the request was accepted and whether the player
            // is in a car after applying it.
            LastCraft = reply.Accepted
                ? FigureCarForLocal(reply.Local) >= 0
                    ? "🚗 Aan boord! Voor/achter gas/rem · links/rechts sturen · C camera · X na stoppen"
                    : "🚗 Veilig uitgestapt!"
                : FigureCarForLocal(reply.Local) >= 0
                    ? "🚗 Stop eerst: laat gas los, druk daarna X."
                    : "Deze auto is bezet of te ver weg. Loop naar een vrije auto.";
        }
        // Fallback for a player who had a car before, has none now, and got no accepted reply: a
        // dismount spot is worked out locally; if none is found the position stays as it was.
        for (int local = 1; local <= LocalPlayers; local++) {
            if (occupied[local - 1] >= 0 && FigureCarForLocal(local) < 0 &&
                !released[local - 1]) {
                Player player = PlayerByIndex(local);
                player.ClearSeatedPose();
                Entity? figureEntity = FigureEntity(occupied[local - 1]);
                if (figureEntity != null &&
                    TryFigureCarDismountSpot(figureEntity, out Vector3 spot))
                    player.Position = spot;
                player.Velocity = Vector3.Zero;
            }
        }
        // The camera is re-aligned only when the car index changed, that is on entering a car;
        // every local player is then synced to its car with zero elapsed time and empty input.
        for (int local = 1; local <= LocalPlayers; local++) {
            int index = FigureCarForLocal(local);
            if (index >= 0 && occupied[local - 1] != index)
                AlignFigureCarCamera(local, FigureEntity(index));
            FollowFigureCar(local, 0f, default(FrameInput));
        }
        return true;
    }

    /// <summary>
    /// Raising ActionSequence marks a new request; CaptureSeatingInput keeps sending this action
    /// until a reply with a sequence at least this high comes back. local is 1-based.
    /// </summary>
    private void QueueSeatAction(int local, int action, int x, int y, int z) {
        NetSeatInput input = _localSeatInputs[local - 1];
        input.LocalSlot = local;
        input.ActionSequence++;
        input.Action = action;
        input.X = x;
        input.Y = y;
        input.Z = z;
        _localSeatInputs[local - 1] = input;
    }

    /// <summary>
    /// Runs only as a client. The sample sequence goes up on every call, so the host can skip
    /// samples that arrive out of order.
    /// </summary>
    public void CaptureSeatingInput(ref NetInput input) {
        if (!LanClientActive) return;
        input.Crouching = Player.Crouching;
        input.Sitting = Player.Sitting;
        input.SeatingInputSequence = ++_seatInputSequence;
        input.SeatingInputs = new(LocalPlayers);
        for (int local = 1; local <= LocalPlayers; local++) {
            Player player = PlayerByIndex(local);
            Camera camera = SeatCamera(local);
            NetSeatInput command = _localSeatInputs[local - 1];
            command.LocalSlot = local;
            command.Pos = player.Position;
            command.Yaw = camera.Yaw;
            command.Pitch = camera.Pitch;
            command.Crouching = player.Crouching;
            // Once the host has answered this ActionSequence, the action is sent as 0 but the
            // sequence still goes out, so the host never applies the same request twice.
            if (command.ActionSequence <= _seatReceivedReplies[local - 1])
                command.Action = 0;
            input.SeatingInputs.Add(command);
        }
    }

    /// <summary>
    /// Reuses the vehicle actor check, passing VehicleIndex -1 together with the seat command's
    /// slot and position.
    /// </summary>
    private bool ValidRemoteSeatActor(NetInput input, NetSeatInput command) =>
        NetIO.ValidSeatInput(command) &&
        ValidRemoteVehicleActor(input, new NetVehicleInput {
            LocalSlot = (byte)command.LocalSlot, VehicleIndex = -1, Pos = command.Pos });

    /// <summary>
    /// Host only. A null input list counts as empty. For each peer only the first entry is used,
    /// and it needs a peer in 2..256, a positive sample sequence and at most four seat commands.
    /// </summary>
    public void SyncClientSeating(
        IReadOnlyList<(int Peer, string Name, NetInput Input)> inputs) {
        if (!LanHostActive || LanClientActive) return;
        HashSet<(int, int)> activeCommands = [];
        HashSet<int> processed = [];
        foreach (var (peer, _, input) in inputs ?? Array.Empty<(int, string, NetInput)>()) {
            if (peer is < 2 or > 256 ||
                !processed.Add(peer) ||
                input.SeatingInputSequence <= 0 ||
                input.SeatingInputs == null ||
                input.SeatingInputs.Count > 4)
                continue;
            // A sample older than the last one keeps that peer's current seats alive, so the
            // release sweep below does not drop them, and changes nothing else. Example: last 10,
            // incoming 9, seats kept; incoming 10, commands marked active but no action run;
            // incoming 11, actions handled.
            _seatPeerSamples.TryGetValue(peer, out int lastSample);
            if (input.SeatingInputSequence < lastSample) {
                foreach (var key in _seatOccupants.Keys)
                    if (key.Peer == peer)
                        activeCommands.Add(key);
                continue;
            }
            bool newerClientSample = input.SeatingInputSequence > lastSample;
            _seatPeerSamples[peer] = input.SeatingInputSequence;
            HashSet<int> locals = [];
            foreach (var remote in input.SeatingInputs) {
                // A second command for the same local slot in one input is ignored.
                if (!ValidRemoteSeatActor(input, remote) || !locals.Add(remote.LocalSlot)) continue;
                var key = (peer, remote.LocalSlot);
                activeCommands.Add(key);
                _seatOccupants.TryGetValue(key, out SeatOccupant? activeOccupant);
                if (newerClientSample && activeOccupant != null)
                    activeOccupant.InputAge = 0;
                // An action runs only if its sequence is above the one in the stored reply for
                // this key, so an action sent again is not applied twice.
                int last = _seatReplies.TryGetValue(key, out var old)
                    ? old.Sequence : 0;
                if (!newerClientSample || remote.Action == 0 ||
                    remote.ActionSequence <= last)
                    continue;
                bool accepted = false;
                Vector3 pos = activeOccupant?.State.Pos ?? remote.Pos;
                // Actions 2 and 3 release a held seat, with action 3 passed as the flag. Action 1
                // claims a seat only when the player holds none and is not in a network vehicle or
                // figure car. The last AcquireSeat argument is 0.8 when crouching and 1.74
                // otherwise.
                if (remote.Action is 2 or 3 &&
                    activeOccupant != null) {
                    accepted = ReleaseSeat(
                        peer, remote.LocalSlot,
                        remote.Action == 3,
                        out pos);
                } else if (remote.Action == 1 &&
                           activeOccupant == null &&
                           !TryGetNetworkVehiclePlayerPosition(peer, remote.LocalSlot, out _) &&
                           !TryGetNetworkFigureCarPlayerPosition(peer, remote.LocalSlot, out _)) {
                    accepted = AcquireSeat(peer, remote.LocalSlot, remote.Pos,
                        remote.X, remote.Y, remote.Z, out NetSeatState state,
                        remote.Crouching
                            ? 0.8f
                            : 1.74f);
                    if (accepted) pos = state.Pos;
                }
                // The reply position is the seat held after a refusal, otherwise the release or
                // seat position, or else the client's reported position.
                if (!accepted && activeOccupant != null) pos = activeOccupant.State.Pos;
                _seatReplies[key] = new NetSeatReply(
                    peer, remote.LocalSlot, remote.ActionSequence, pos, accepted);
            }
        }
        // Remote seats (peer above 1) whose key was not active this round are released with the
        // flag set; the loop runs over a copy of the values, so releasing during it does not break
        // the enumeration.
        foreach (var occupant in _seatOccupants.Values.ToArray()) {
            if (occupant.State.Peer <= 1) continue;
            if (!activeCommands.Contains((occupant.State.Peer, occupant.State.Local)))
                ReleaseSeat(occupant.State.Peer, occupant.State.Local, true, out _);
        }
        // Replies and sample counters for keys and peers not seen this round are dropped, so a
        // returning peer starts again from sequence 0.
        foreach (var key in _seatReplies.Keys.ToArray())
            if (!activeCommands.Contains(key)) _seatReplies.Remove(key);
        foreach (int peer in _seatPeerSamples.Keys.ToArray())
            if (!processed.Contains(peer)) _seatPeerSamples.Remove(peer);
    }

    /// <summary>
    /// Reports only seats held on the host; no seat gives false and a default position.
    /// </summary>
    public bool TryGetNetworkSeatedPlayerPosition(int peer, int local, out Vector3 position) {
        if (_seatOccupants.TryGetValue((peer, local), out SeatOccupant? occupant)) {
            position = occupant.State.Pos;
            return true;
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Lists are rebuilt from host state on every call, so each snapshot carries the full seat set
    /// and every current reply.
    /// </summary>
    public void CaptureSeating(NetSnapshot snapshot) {
        snapshot.HasSeating = true;
        snapshot.SeatingSequence = _seatStateSequence;
        snapshot.Seats.Clear();
        snapshot.SeatReplies.Clear();
        foreach (SeatOccupant occupant in _seatOccupants.Values)
            snapshot.Seats.Add(occupant.State);
        // Dit is replikatie: nieuwe clients moeten het laatste oordeel ook
        // krijgen als seatingSequence niet is gestegen. Een verloren snapshot
        // wordt zo vanzelf opnieuw verstuurd.
        foreach (NetSeatReply reply in _seatReplies.Values)
            snapshot.SeatReplies.Add(reply);
    }

    /// <summary>
    /// Runs only as a client. A snapshot with a seating sequence below the last one received is
    /// rejected, and all checks run before any state changes.
    /// </summary>
    public bool ApplyNetworkSeating(NetSnapshot snapshot) {
        if (!LanClientActive || snapshot == null ||
            !snapshot.HasSeating ||
            snapshot.HasWorldIdentity && !snapshot.MatchesWorld(World) ||
            snapshot.SeatingSequence < 0 ||
            snapshot.Seats.Count > 1024 ||
            snapshot.SeatReplies.Count > 1024 ||
            _receivedSeating && snapshot.SeatingSequence < _seatReceivedSequence)
            return false;
        // A seat owner may appear once, and one (x, y, z, place) may hold only one occupant; the
        // same set is then cleared and reused to keep replies unique per owner.
        HashSet<(int, int)> ownerSeats = [];
        HashSet<(int, int, int, int)> places = [];
        foreach (var state in snapshot.Seats)
            if (!NetIO.ValidSeatState(state) || !World.InBounds(state.X, state.Y, state.Z) ||
                !ownerSeats.Add((state.Peer, state.Local)) ||
                !places.Add((state.X, state.Y, state.Z, state.Place)))
                return false;
        ownerSeats.Clear();
        foreach (var reply in snapshot.SeatReplies)
            if (!NetIO.ValidSeatReply(reply) || !ownerSeats.Add((reply.Peer, reply.Local)))
                return false;
        // Each player's posture must agree with the seat list, and each slot may appear once.
        HashSet<int> postureSlots = [];
        foreach (var remote in snapshot.Players)
            if (!NetIO.ValidSeatPosture(remote, snapshot.Seats) ||
                !postureSlots.Add(remote.Slot))
                return false;
        // A snapshot that repeats the last sequence must carry the same seat set, same count and
        // every seat matching an old one; otherwise it is rejected.
        if (_receivedSeating && snapshot.SeatingSequence == _seatReceivedSequence) {
            if (snapshot.Seats.Count != _receivedSeats.Count ||
                snapshot.Seats.Any(seat => !_receivedSeats.Any(old => SameSeatState(old, seat))))
                return false;
        }
        // Keeps the previous seats to tell newly assigned seats from seats that were lost.
        NetSeatState[] previous = _receivedSeats.ToArray();
        _receivedSeats.Clear();
        _receivedSeats.AddRange(snapshot.Seats);
        _seatReceivedSequence = snapshot.SeatingSequence;
        _receivedSeating = true;
        HashSet<int> accepted = [];
        // Only replies for this client, for a local player that exists and with a new sequence are
        // used; storing the sequence stops CaptureSeatingInput from sending that action again.
        foreach (NetSeatReply reply in snapshot.SeatReplies) {
            if (reply.Peer != LanLocalSlot || reply.Local > LocalPlayers ||
                reply.Sequence <= _seatReceivedReplies[reply.Local - 1]) continue;
            _seatReceivedReplies[reply.Local - 1] = reply.Sequence;
            // Accepted while not seated means standing up was granted. The player goes to the
            // reply position unless the pending request is action 3 with this same sequence, in
            // which case the local position is kept; the accepted set also stops the exit
            // placement below.
            if (reply.Accepted && !TryLocalSeat(reply.Local, out _)) {
                Player player = PlayerByIndex(reply.Local);
                player.ClearSeatedPose();
                NetSeatInput pending = _localSeatInputs[reply.Local - 1];
                if (pending.Action != 3 ||
                    pending.ActionSequence != reply.Sequence)
                    player.Position = reply.Pos;
                player.Velocity = Vector3.Zero;
                player.Flying = false;
                accepted.Add(reply.Local);
            }
            LastCraft = reply.Accepted
                ? IsLocalPlayerSeated(reply.Local)
                    ? "🪑 Je zit. " + SplitControls.InteractKeyFor(reply.Local) + " om op te staan."
                    : "🪑 Je staat weer op."
                : IsLocalPlayerSeated(reply.Local)
                    ? "🪑 Maak naast de stoel ruimte om veilig op te staan."
                    : "🪑 Deze zitplek is bezet of er is te weinig ruimte.";
        }
        // A seat already in the previous set only refreshes the seated pose; a new seat runs the
        // full ApplyLocalSeatPose.
        for (int local = 1; local <= LocalPlayers; local++)
            if (TryLocalSeat(local, out NetSeatState seat)) {
                bool ownHostState = previous.Any(old => SameSeatState(old, seat));
                if (!ownHostState) ApplyLocalSeatPose(local, seat);
                else PlayerByIndex(local).SetSeatedPose(seat.Pos, seat.Yaw);
            } else {
                NetSeatState former = previous.FirstOrDefault(
                    old => old.Peer == LanLocalSlot && old.Local == local);
                // A Peer above 0 means a match was found, since the default value returned on no
                // match has Peer 0. Such a player lost a seat: unless a reply already placed them
                // or an action 3 release is still unanswered, they move to the seat exit, or to
                // the spawn point when there is none.
                if (former.Peer > 0) {
                    Player player = PlayerByIndex(local);
                    player.ClearSeatedPose();
                    player.Velocity = Vector3.Zero;
                    bool localReleasePending =
                        _localSeatInputs[local - 1].Action == 3 &&
                        _localSeatInputs[local - 1].ActionSequence >
                            _seatReceivedReplies[local - 1];
                    if (!accepted.Contains(local) && !localReleasePending)
                        player.Position =
                            TrySeatExit(former, out Vector3 exit) ? exit : Gen.Spawn();
                }
            }
        return true;
    }

    /// <summary>
    /// Gives a distinct slot for locals 1..4; for example peer 3, local 2 gives 1024 + 12 + 2 =
    /// 1038.
    /// </summary>
    public static int SecondaryPlayerNetworkSlot(int peer, int local) =>
        1024 + peer * 4 + local;

    /// <summary>
    /// Fills posture on host snapshots. A missing PeerSlot falls back to Slot and a missing
    /// LocalSlot to 1. Host players copy their local player's state. For remote players, crouching
    /// comes from their last valid seat command and sitting only from a seat held on the host.
    /// </summary>
    public void PopulatePlayerPosture(
        NetSnapshot snapshot,
        IReadOnlyList<(int Peer, string Name, NetInput Input)>? inputs = null) {
        if (snapshot == null) return;
        for (int i = 0; i < snapshot.Players.Count; i++) {
            NetRemotePlayer player = snapshot.Players[i];
            if (player.PeerSlot <= 0) player.PeerSlot = player.Slot;
            if (player.LocalSlot <= 0) player.LocalSlot = 1;
            if (player.PeerSlot == 1) {
                Player local = PlayerByIndex(player.LocalSlot);
                player.Crouching = local.Crouching;
                player.Sitting = local.Sitting;
                player.Pos = local.Position;
                if (local.Sitting) player.Yaw = local.SeatedYaw;
            } else {
                player.Crouching = false;
                player.Sitting = false;
                foreach (var (peer, _, input) in inputs ?? Array.Empty<(int, string, NetInput)>())
                    if (peer == player.PeerSlot && input.SeatingInputs != null)
                        foreach (var remote in input.SeatingInputs)
                            if (remote.LocalSlot == player.LocalSlot &&
                                ValidRemoteSeatActor(input, remote))
                                player.Crouching = remote.Crouching;
                if (_seatOccupants.TryGetValue(
                        (player.PeerSlot, player.LocalSlot), out SeatOccupant? occupant)) {
                    player.Pos = occupant.State.Pos;
                    player.Yaw = occupant.State.Yaw;
                    player.Sitting = true;
                    player.Crouching = false;
                } else {
                    // Without a seat, a vehicle release position wins. Otherwise an accepted reply
                    // moves the player to its position only while the current input still carries
                    // the release action (2 or 3) with that reply's sequence.
                    bool acceptedRelease =
                        TryGetNetworkVehiclePlayerPosition(
                            player.PeerSlot, player.LocalSlot, out Vector3 vehicleReleasePos);
                    if (acceptedRelease) {
                        player.Pos = vehicleReleasePos;
                        player.Crouching = false;
                    } else if (_seatReplies.TryGetValue(
                            (player.PeerSlot, player.LocalSlot), out var reply) &&
                        reply.Accepted) {
                        foreach (var (peer, _, input) in
                                 inputs ?? Array.Empty<(int, string, NetInput)>())
                            if (peer == player.PeerSlot && input.SeatingInputs != null &&
                                input.SeatingInputs.Any(seat =>
                                    seat.LocalSlot == player.LocalSlot &&
                                    seat.Action is 2 or 3 &&
                                    seat.ActionSequence == reply.Sequence))
                                player.Pos = reply.Pos;
                    }
                }
            }
            // The entry is edited as a local value and stored back here so the changes reach the
            // list.
            snapshot.Players[i] = player;
        }
        // Local players 2 and up on the host get entries built from the host's first entry when
        // not already listed, with the list capped at 256.
        NetRemotePlayer hostBase = snapshot.Players.FirstOrDefault(
            p => p.PeerSlot == 1 && p.LocalSlot == 1);
        for (int local = 2; local <= LocalPlayers && snapshot.Players.Count < 256; local++) {
            if (snapshot.Players.Any(p => p.PeerSlot == 1 && p.LocalSlot == local)) continue;
            Player secondary = PlayerByIndex(local);
            Camera secondaryCamera = SeatCamera(local);
            NetRemotePlayer extra = hostBase;
            extra.Slot = SecondaryPlayerNetworkSlot(1, local);
            extra.PeerSlot = 1;
            extra.LocalSlot = local;
            extra.Name = $"{hostBase.Name} · P{local}";
            extra.Pos = secondary.Position;
            extra.Yaw = secondary.Sitting ? secondary.SeatedYaw : secondaryCamera.Yaw;
            extra.Pitch = secondaryCamera.Pitch;
            extra.Crouching = secondary.Crouching; extra.Sitting = secondary.Sitting;
            // Appearance comes from the per-player settings for that local; a missing hat, hair,
            // accessory or cape is sent as 255.
            extra.ColorTile = (byte)(local == 2 ? Player2Color : local == 3 ? Player3Color : Player4Color);
            extra.HatTile = (byte?)(local == 2 ? Player2Hat : local == 3 ? Player3Hat : Player4Hat) ?? 255;
            extra.SkinTile = (byte)(local == 2 ? Player2Skin : local == 3 ? Player3Skin : Player4Skin);
            extra.HairTile = (byte?)(local == 2 ? Player2Hair : local == 3 ? Player3Hair : Player4Hair) ?? 255;
            extra.EyeTile = (byte)(local == 2 ? Player2Eyes : local == 3 ? Player3Eyes : Player4Eyes);
            extra.AccessoryTile = (byte?)(local == 2 ? Player2Accessory : local == 3 ? Player3Accessory : Player4Accessory) ?? 255;
            extra.CapeTile = (byte?)(local == 2 ? Player2Cape : local == 3 ? Player3Cape : Player4Cape) ?? 255;
            extra.EmoteId = (byte)(local == 2 ? Player2ActiveEmote : local == 3 ? Player3ActiveEmote : Player4ActiveEmote);
            extra.ExtraKind = 0;
            snapshot.Players.Add(extra);
        }
        // Secondary players of remote peers are added from their seat commands. The peer's local 1
        // entry must exist (a Slot above 0, since the default found on no match has Slot 0), local
        // 1 itself is skipped, and existing entries and the 256 cap are respected.
        foreach (var (peer, name, input) in inputs ?? Array.Empty<(int, string, NetInput)>()) {
            if (peer is < 2 or > 256 || input.SeatingInputs == null) continue;
            NetRemotePlayer basis = snapshot.Players.FirstOrDefault(p => p.PeerSlot == peer && p.LocalSlot == 1);
            if (basis.Slot <= 0) continue;
            foreach (var remoteSecondary in input.SeatingInputs) {
                int secondaryLocal = remoteSecondary.LocalSlot;
                if (secondaryLocal == 1 || !ValidRemoteSeatActor(input, remoteSecondary) ||
                    snapshot.Players.Count >= 256 ||
                    snapshot.Players.Any(p => p.PeerSlot == peer && p.LocalSlot == secondaryLocal))
                    continue;
                NetRemotePlayer es = basis; es.PeerSlot = peer; es.LocalSlot = secondaryLocal;
                es.Slot = SecondaryPlayerNetworkSlot(peer, secondaryLocal);
                es.Name = $"{basis.Name} · P{secondaryLocal}";
                es.Pos = remoteSecondary.Pos; es.Yaw = remoteSecondary.Yaw; es.Pitch = remoteSecondary.Pitch;
                es.Crouching = remoteSecondary.Crouching; es.Sitting = false;
                // Placement uses the same order as for listed players: held seat first, then
                // vehicle release, then an accepted reply whose sequence matches the release
                // action still being sent.
                if (_seatOccupants.TryGetValue(
                        (peer, secondaryLocal), out SeatOccupant? secondarySeat)) {
                    es.Pos = secondarySeat.State.Pos;
                    es.Yaw = secondarySeat.State.Yaw;
                    es.Crouching = false;
                    es.Sitting = true;
                } else {
                    if (TryGetNetworkVehiclePlayerPosition(peer, secondaryLocal,
                            out Vector3 secondaryVehicleReleasePos)) {
                        es.Pos = secondaryVehicleReleasePos;
                        es.Crouching = false;
                    } else {
                        bool roundReleased = _seatReplies.TryGetValue(
                                (peer, secondaryLocal), out NetSeatReply stand) &&
                            stand.Accepted &&
                            remoteSecondary.Action is 2 or 3 &&
                            remoteSecondary.ActionSequence == stand.Sequence;
                        if (roundReleased) es.Pos = stand.Pos;
                    }
                }
                snapshot.Players.Add(es);
            }
        }
    }

    /// <summary>
    /// A ride request counts as pending while it has a nonzero action and a sequence above the last
    /// reply received for that local player.
    /// </summary>
    private bool ThemeParkRideRequestPending(int local) =>
        local is >= 1 and <= 4 &&
        _themeParkRideInputs[local - 1].Action != 0 &&
        _themeParkRideInputs[local - 1].Sequence >
            _themeParkRideReceivedReplies[local - 1];

    /// <summary>
    /// Client only, for local players 1 to 4 who exist. A sequence already at int.MaxValue is
    /// refused rather than overflowing. The same action 1 is queued for getting in and getting out.
    /// </summary>
    public bool QueueThemeParkRideMountRequest(int local) {
        if (!LanClientActive || local < 1 || local > LocalPlayers ||
            local > 4)
            return false;
        LocalThemeParkRidePeer = LanLocalSlot;
        NetThemeParkRideInput old = _themeParkRideInputs[local - 1];
        if (old.Sequence == int.MaxValue) return false;
        _themeParkRideInputs[local - 1] = new NetThemeParkRideInput(
            local, old.Sequence + 1, 1,
            PlayerByIndex(local).Position);
        LastCraft = "Achtbaan: in- of uitstappen aangevraagd…";
        return true;
    }

    /// <summary>
    /// The sample sequence goes up on every call. Each local player's latest request is sent with
    /// its current position, and the action is set to 0 once a reply for that sequence has arrived.
    /// </summary>
    public void CaptureThemeParkRideInput(ref NetInput input) {
        if (!LanClientActive) return;
        LocalThemeParkRidePeer = LanLocalSlot;
        input.ThemeParkRideInputSequence = ++_themeParkRideInputSample;
        input.ThemeParkRideInputs =
            new List<NetThemeParkRideInput>(LocalPlayers);
        for (int local = 1; local <= LocalPlayers && local <= 4; local++) {
            NetThemeParkRideInput request = _themeParkRideInputs[local - 1];
            input.ThemeParkRideInputs.Add(new NetThemeParkRideInput(
                local, request.Sequence,
                request.Sequence > _themeParkRideReceivedReplies[local - 1]
                    ? request.Action : 0,
                PlayerByIndex(local).Position));
        }
    }
}
