/*
 * Networks two kinds of shared ride: the theme-park ride seats and six drivable vehicles, indexed
 * 0 helicopter, 1 rocket, 2 balloon, 3 boat, 4 train cart, 5 airplane. On the host,
 * SyncClientThemeParkRide and SyncClientVehicles read each peer's latest input and check it
 * against the sender's reported position. Mount and exit requests are granted or refused, and each
 * outcome is recorded as a reply keyed by (peer, local slot). The host ships ride replies in
 * snapshots through CaptureThemeParkRide, and UpdateRemoteVehicles steps remotely piloted vehicles
 * every frame. On a client, CaptureLocalVehicleFrame and CaptureVehicleInput build the outgoing
 * requests, and ApplyNetworkThemeParkRide applies the host's ride state. Any owner, reply or
 * sequence that is missing from one sync batch is released or dropped, so every call must pass the
 * complete current batch.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Host-side pass over all peers' ride inputs. Each command whose sequence is newer than the
    /// last reply for that owner is turned into a mount or exit attempt, and the result is stored
    /// in _themeParkRideReplies. Afterwards, owners, replies and peer samples not confirmed by this
    /// batch are discarded.
    /// </summary>
    public void SyncClientThemeParkRide(
        IReadOnlyList<(int Peer, string Name, NetInput Input)> inputs)
    {
        // Only a pure host runs this. The host's own riders are peer 1, so remote peers are
        // accepted only in the range 2 to 256.
        if (!LanHostActive || LanClientActive) return;
        LocalThemeParkRidePeer = 1;
        // seenPeers makes only the first entry per peer count in one batch. receivedOwners
        // collects every (peer, local) that stays alive after this call.
        var seenPeers = new HashSet<int>();
        var receivedOwners = new HashSet<ThemeParkRideOwner>();
        foreach (var received in inputs ?? Array.Empty<(int, string, NetInput)>())
        {
            var input = received.Input;
            if (received.Peer is < 2 or > 256) continue;
            if (!seenPeers.Add(received.Peer)) continue;
            // The sequence must be positive, and at most four local players per peer are accepted.
            // Input that breaks these rules is ignored, and that peer's owners are then released
            // below.
            if (input.ThemeParkRideInputSequence <= 0
                || input.ThemeParkRideInputs == null
                || input.ThemeParkRideInputs.Count > 4) continue;
            _themeParkRidePeerSamples.TryGetValue(received.Peer, out int previousSample);
            // An out-of-order, older packet keeps the peer's current seated owners alive but is
            // otherwise ignored. For example, with a stored sample of 7, an incoming 6 lands here,
            // 7 only refreshes owners, and 8 may trigger actions.
            if (input.ThemeParkRideInputSequence < previousSample)
            {
                foreach (ThemeParkRideOwner owner in _themeParkRideRemoteOwners)
                    if (owner.Peer == received.Peer) receivedOwners.Add(owner);
                continue;
            }
            // Actions are taken only when the stream advanced. A repeated sequence still confirms
            // owners but cannot mount or exit anyone twice.
            bool fresherStream = input.ThemeParkRideInputSequence > previousSample;
            _themeParkRidePeerSamples[received.Peer] =
                input.ThemeParkRideInputSequence;
            // Guards against two commands for the same local slot in one packet. Only the first
            // one is used.
            var receivedLocals = new HashSet<int>();
            foreach (NetThemeParkRideInput command in input.ThemeParkRideInputs)
            {
                if (!NetIO.ValidThemeParkRideInput(command)
                    || !receivedLocals.Add(command.Local)) continue;
                // Reuses the vehicle actor check with a dummy command so that the claimed ride
                // position must lie within 3 units of the sender's player or matching figure
                // finder.
                if (ValidRemoteVehicleActor(input, new NetVehicleInput
                    {
                        LocalSlot = (byte)command.Local,
                        VehicleIndex = -1,
                        Pos = command.Position
                    }))
                {
                    var owner = new ThemeParkRideOwner(received.Peer, command.Local);
                    receivedOwners.Add(owner);
                    var key = (received.Peer, command.Local);
                    int replySequence = _themeParkRideReplies.TryGetValue(key, out var previousReply)
                        ? previousReply.Sequence : 0;
                    // The per-owner command sequence must exceed the last one answered, so a
                    // resent request is not applied again.
                    if (fresherStream && command.Action != 0
                        && command.Sequence > replySequence)
                    {
                        // An owner already in a seat is asking to exit, while an owner without a
                        // seat is asking to board.
                        int seatIndex = ThemeParkRideSeatForOwner(owner);
                        Vector3 exitPosition = seatIndex >= 0
                            ? GetThemeParkRideSeatPosition(seatIndex)
                            : command.Position;
                        bool accepted;
                        if (seatIndex >= 0)
                        {
                            accepted = TryExitThemeParkRideOwner(owner, out exitPosition);
                        }
                        else
                        {
                            // Boarding is refused while the owner already holds a networked
                            // vehicle, figure car or seat.
                            bool occupied = TryGetNetworkVehiclePlayerPosition(
                                    received.Peer, command.Local, out _)
                                || TryGetNetworkFigureCarPlayerPosition(
                                    received.Peer, command.Local, out _)
                                || TryGetNetworkSeatedPlayerPosition(
                                    received.Peer, command.Local, out _);
                            accepted = !occupied
                                && TryMountThemeParkRideOwner(owner, command.Position);
                            if (accepted)
                                exitPosition = GetThemeParkRideSeatPosition(
                                    ThemeParkRideSeatForOwner(owner));
                        }
                        // On a refused exit, the reply position is the seat the owner keeps, so
                        // the client stays snapped to it.
                        if (!accepted && seatIndex >= 0)
                            exitPosition = GetThemeParkRideSeatPosition(seatIndex);
                        // After an accepted action, the owner is tracked as remote only while it
                        // still holds a seat, so a successful exit removes it.
                        if (accepted && ThemeParkRideSeatForOwner(owner) >= 0)
                            _themeParkRideRemoteOwners.Add(owner);
                        else if (accepted) _themeParkRideRemoteOwners.Remove(owner);
                        _themeParkRideReplies[key] =
                            new NetThemeParkRideReply(
                                received.Peer, command.Local, command.Sequence, accepted,
                                exitPosition);
                    }
                }
            }
        }

        // Remote owners that no current, valid input confirmed, such as a disconnected peer or a
        // dropped command, are forced out of their seats.
        foreach (ThemeParkRideOwner owner in _themeParkRideRemoteOwners.ToArray())
        {
            if (!receivedOwners.Contains(owner))
            {
                ForceReleaseThemeParkRideOwner(owner);
                _themeParkRideRemoteOwners.Remove(owner);
            }
        }
        // Replies are kept only for owners confirmed this call, so snapshots never carry answers
        // for absent players.
        foreach (var key in _themeParkRideReplies.Keys.ToArray())
            if (!receivedOwners.Contains(new ThemeParkRideOwner(key.Item1, key.Item2)))
                _themeParkRideReplies.Remove(key);
        foreach (int peer in _themeParkRidePeerSamples.Keys.ToArray())
            if (!seenPeers.Contains(peer))
                _themeParkRidePeerSamples.Remove(peer);
    }

    /// <summary>
    /// Host-side write of the ride into an outgoing snapshot. Each call bumps the ride sequence, so
    /// clients can reject older or repeated snapshots.
    /// </summary>
    public void CaptureThemeParkRide(NetSnapshot snapshot)
    {
        if (snapshot == null) return;
        snapshot.HasThemeParkRideState = true;
        snapshot.ThemeParkRideSequence = ++_themeParkRideSnapshotSequence;
        snapshot.ThemeParkRideAvailable = ThemeParkRideAvailable;
        snapshot.ThemeParkRidePosition = ThemeParkRideCartPosition;
        snapshot.ThemeParkRideYaw = ThemeParkRideYaw;
        snapshot.ThemeParkRidePitch = ThemeParkRidePitch;
        snapshot.ThemeParkRide = CaptureThemeParkRideState();
        // The snapshot's reply list is cleared first, so it mirrors exactly the current reply
        // dictionary and keeps no entries from earlier captures.
        snapshot.ThemeParkRideReplies.Clear();
        snapshot.ThemeParkRideReplies.AddRange(_themeParkRideReplies.Values);
    }

    /// <summary>
    /// Client-side application of the host's ride state. It returns false and changes nothing when
    /// the snapshot is invalid, stale or for another world; otherwise it applies seats, then
    /// replies, then local player positions.
    /// </summary>
    public bool ApplyNetworkThemeParkRide(NetSnapshot snapshot)
    {
        // The ride sequence must strictly increase, the availability flag must match the local
        // one, and position, yaw and pitch must be finite.
        if (!LanClientActive || snapshot?.HasThemeParkRideState != true
            || !snapshot.MatchesWorld(World)
            || snapshot.ThemeParkRideSequence <= _themeParkRideReceivedSequence
            || !NetIO.ValidThemeParkRideState(snapshot.ThemeParkRide)
            || snapshot.ThemeParkRideReplies.Count > 1024
            || snapshot.ThemeParkRideAvailable != ThemeParkRideAvailable
            || !float.IsFinite(snapshot.ThemeParkRidePosition.X)
            || !float.IsFinite(snapshot.ThemeParkRidePosition.Y)
            || !float.IsFinite(snapshot.ThemeParkRidePosition.Z)
            || !float.IsFinite(snapshot.ThemeParkRideYaw)
            || !float.IsFinite(snapshot.ThemeParkRidePitch)) return false;
        // A duplicate (peer, local) reply rejects the whole snapshot, not just the repeated entry.
        var replies = new HashSet<(int Peer, int Local)>();
        foreach (NetThemeParkRideReply reply in snapshot.ThemeParkRideReplies)
            if (!NetIO.ValidThemeParkRideReply(reply)
                || !replies.Add((reply.Peer, reply.Local))) return false;
        // Records which seat each of up to four local players held before the new state is
        // applied. These are compared afterwards to detect players removed from the ride without
        // an exit reply.
        int[] localIntents = new int[4];
        for (int local = 1; local <= LocalPlayers
             && local <= 4; local++)
            localIntents[local - 1] = ThemeParkRideSeatForOwner(
                new ThemeParkRideOwner(LanLocalSlot, local));
        // Seat ownership in the snapshot is interpreted with this client's LAN slot as the local
        // peer. The previous value is restored if applying fails, so a rejected snapshot leaves it
        // unchanged.
        int previousPeer = LocalThemeParkRidePeer;
        LocalThemeParkRidePeer = LanLocalSlot;
        if (!TryApplyThemeParkRideState(snapshot.ThemeParkRide))
        { LocalThemeParkRidePeer = previousPeer; return false; }
        // The sequence is stored only after a successful apply, so a failed snapshot with the same
        // sequence could still be accepted later.
        _themeParkRideReceivedSequence = snapshot.ThemeParkRideSequence;
        var exitedLocals = new HashSet<int>();
        foreach (NetThemeParkRideReply reply in snapshot.ThemeParkRideReplies)
        {
            // Only replies for this client's slot and existing local players are used. Each local
            // tracks the last answered sequence, so a reply repeated in later snapshots is acted
            // on once.
            if (reply.Peer != LanLocalSlot
                || reply.Local > LocalPlayers
                || reply.Sequence <= _themeParkRideReceivedReplies[reply.Local - 1])
                continue;
            _themeParkRideReceivedReplies[reply.Local - 1] = reply.Sequence;
            // seatIndex reflects the state just applied, so an accepted reply with no seat means
            // the exit was granted.
            int seatIndex = ThemeParkRideSeatForOwner(
                new ThemeParkRideOwner(LanLocalSlot, reply.Local));
            if (reply.Accepted && seatIndex < 0)
            {
                RestoreThemeParkRideExit(reply.Local, reply.Position);
                Planetary?.AdoptCompatibilityAction(reply.Local);
                exitedLocals.Add(reply.Local);
            }
            // Picks one of four status texts from two facts: whether the request was accepted and
            // whether the player now sits in the ride.
            LastCraft = reply.Accepted
                ? seatIndex >= 0
                    ? "Je zit in de achtbaan. Bij het station stap je met X uit."
                    : "Je bent veilig uit de achtbaan gestapt."
                : seatIndex >= 0
                    ? "Blijf zitten; uitstappen kan bij het station."
                    : "De achtbaan is vol of nog niet bij het station. Wacht bij het perron.";
        }
        // Seated local players are pinned to their seat with no velocity and no flight. A player
        // who lost a seat without an exit reply is moved to a safe resume point near the old seat,
        // or to the world spawn when the ride is unavailable.
        for (int local = 1; local <= LocalPlayers && local <= 4; local++)
        {
            int seatIndex = ThemeParkRideSeatForOwner(new ThemeParkRideOwner(LanLocalSlot, local));
            Player player = PlayerByIndex(local);
            if (seatIndex >= 0)
            {
                player.Position = GetThemeParkRideSeatPosition(seatIndex);
                player.Velocity = Vector3.Zero;
                player.Flying = false;
                continue;
            }
            if (localIntents[local - 1] < 0 || exitedLocals.Contains(local)) continue;
            RestoreThemeParkRideExit(local, ThemeParkRideAvailable
                ? ThemeParkRideSafeResumePosition(localIntents[local - 1])
                : Gen.Spawn());
            Planetary?.AdoptCompatibilityAction(local);
        }
        return true;
    }

    /// <summary>
    /// Tears down all ride networking state, for example when a LAN session ends. Remote owners are
    /// released, and if a snapshot was ever applied, the locally seated players are also put back
    /// on the ground.
    /// </summary>
    public void ResetNetworkThemeParkRide()
    {
        foreach (ThemeParkRideOwner owner in _themeParkRideRemoteOwners)
            ForceReleaseThemeParkRideOwner(owner);
        _themeParkRideRemoteOwners.Clear();
        _themeParkRidePeerSamples.Clear();
        _themeParkRideReplies.Clear();
        // _themeParkRideReceivedSequence is -1 until a snapshot has been applied, so only a client
        // that received ride state walks the seats here.
        if (_themeParkRideReceivedSequence >= 0)
        {
            foreach (ThemeParkRideOwner owner in CaptureThemeParkRideState().Seats)
            {
                // Empty seats hold the default owner and are skipped.
                if (owner == default) continue;
                if (owner.Peer == LocalThemeParkRidePeer && owner.Local <= LocalPlayers)
                {
                    RestoreThemeParkRideExit(
                        owner.Local, ThemeParkRideSafeResumePosition(
                            ThemeParkRideSeatForOwner(owner)));
                    Planetary?.AdoptCompatibilityAction(owner.Local);
                }
                ForceReleaseThemeParkRideOwner(owner);
            }
        }
        // Counters and per-local reply sequences are cleared, so the next session starts again at
        // sequence 0 and accepts the first snapshot. The local peer becomes the LAN slot on a
        // client and 1 otherwise.
        Array.Clear(_themeParkRideInputs);
        Array.Clear(_themeParkRideReceivedReplies);
        _themeParkRideInputSample = 0;
        _themeParkRideReceivedSequence = -1;
        LocalThemeParkRidePeer = LanClientActive ? LanLocalSlot : 1;
    }
    /// <summary>
    /// True only when the player is in no vehicle, no race countdown is freezing movement, and some
    /// boardable vehicle is within reach.
    /// </summary>
    public bool CanBoardVehicleNow => !InAnyVehicle && !RaceCountdownBlocksMovement
        && NearestBoardableVehicle(out _) >= 0;

    /// <summary>
    /// Index 6 is treated as vehicle 5. Out-of-range indexes return false. A vehicle counts as
    /// taken by another player when a remote peer holds it or a split-screen player other than
    /// local 1 drives it.
    /// </summary>
    public bool IsVehicleOccupiedByOtherPlayer(int index)
    {
        if (index == 6) index = 5;
        return index is >= 0 and < 6
               && (VehicleIsRemotelyOccupied(index) || VehicleLocalOwner(index) > 1);
    }

    /// <summary>
    /// On the host a remote pilot in the slot counts. On a client, the owner number received from
    /// the host counts when it is nonzero.
    /// </summary>
    private bool VehicleIsRemotelyOccupied(int index)
        => _remoteVehiclePilots[index] != null || LanClientActive && _receivedVehicleOwners[index] != 0;

    /// <summary>
    /// While UpdateRemoteVehicles steps a remote pilot, every vehicle update sees that pilot's
    /// player. Otherwise the local player number selects the player, and anything other than 2 to 4
    /// means Player.
    /// </summary>
    private Player VehiclePilot(int local) =>
        _updatingNetworkPilot?.Player
        ?? local switch { 2 => Player2, 3 => Player3, 4 => Player4, _ => Player };

    /// <summary>
    /// Local 1 is tracked by the In* flags and other locals by the *SplitDriver fields. The checks
    /// run in vehicle order, and the first match wins; -1 means not mounted.
    /// </summary>
    private int LocalVehicleIndex(int local) => local switch
    {
        1 => InHelicopter ? 0 : InRocket ? 1
            : InBalloon ? 2 : InBoat ? 3
            : InTrain ? 4 : InAirplane ? 5 : -1,
        _ => HeliSplitDriver == local ? 0
            : RocketSplitDriver == local ? 1 : BalloonSplitDriver == local ? 2
            : BoatSplitDriver == local ? 3 : TrainSplitDriver == local ? 4
            : PlaneSplitDriver == local ? 5 : -1,
    };

    /// <summary>
    /// Inverse of LocalVehicleIndex: 1 when player one drives, otherwise the split driver number.
    /// Any index of 5 or above falls through to the airplane.
    /// </summary>
    private int VehicleLocalOwner(int index) => index switch
    {
        0 => InHelicopter ? 1 : HeliSplitDriver,
        1 => InRocket ? 1 : RocketSplitDriver,
        2 => InBalloon ? 1 : BalloonSplitDriver,
        3 => InBoat ? 1 : BoatSplitDriver,
        4 => InTrain ? 1 : TrainSplitDriver,
        _ => InAirplane ? 1 : PlaneSplitDriver,
    };

    /// <summary>
    /// Local 1 sets the vehicle's In* flag. Any higher local is stored as the split driver. Local 0
    /// clears both, which frees the vehicle. Indexes outside 0 to 5 change nothing.
    /// </summary>
    private void SetLocalVehicleOwner(int index, int local)
    {
        switch (index)
        {
            case 0:
                InHelicopter = local == 1;
                HeliSplitDriver = local > 1 ? local : 0;
                break;
            case 1:
                InRocket = local == 1;
                RocketSplitDriver = local > 1 ? local : 0;
                break;
            case 2:
                InBalloon = local == 1;
                BalloonSplitDriver = local > 1 ? local : 0;
                break;
            case 3:
                InBoat = local == 1;
                BoatSplitDriver = local > 1 ? local : 0;
                break;
            case 4:
                InTrain = local == 1;
                TrainSplitDriver = local > 1 ? local : 0;
                break;
            case 5:
                InAirplane = local == 1;
                PlaneSplitDriver = local > 1 ? local : 0;
                break;
        }
    }

    /// <summary>
    /// Indexes outside 0 to 4 return the airplane yaw.
    /// </summary>
    private float VehicleYaw(int index) => index switch
    {
        0 => HelicopterYaw,
        1 => RocketYaw,
        2 => BalloonYaw,
        3 => BoatYaw,
        4 => TrainCartYaw,
        _ => AirplaneYaw,
    };

    /// <summary>
    /// Aircraft controls are reset first, then each vehicle's own motion state is zeroed. The train
    /// cart moves along a track by speed, so only its speed is zeroed.
    /// </summary>
    private void StopVehicleMotion(int index)
    {
        ResetAircraftControls(index);
        switch (index)
        {
            case 0: HelicopterVelocity = Vector3.Zero; break;
            case 1:
                RocketVelocity = Vector3.Zero;
                RocketFiring = false;
                RocketPitch = 0;
                break;
            case 2: BalloonVelocity = Vector3.Zero; break;
            case 3: BoatVelocity = Vector3.Zero; break;
            case 4: TrainCartSpeed = 0; break;
            case 5:
                AirplaneVelocity = Vector3.Zero;
                AirplanePitch = AirplaneRoll = 0;
                break;
        }
    }

    /// <summary>
    /// Lets a boarding request near the second airplane use it as vehicle 5 by swapping the primary
    /// and second airplane's position, yaw and alive state.
    /// </summary>
    private void SwitchToNearestAirplane(Vector3 from)
    {
        // Swapping is skipped while the airplane slot is driven by anyone, because it would move
        // an occupied plane.
        if (!AirplaneTier2Alive || VehicleIsRemotelyOccupied(5)
            || VehicleLocalOwner(5) != 0) return;
        float distSq = Vector3.DistanceSquared(from, AirplaneTier2Pos);
        // The second plane must be within 12 units vertically and closer than 9 units overall, and
        // closer than the primary plane when that plane is alive. For example, distances of 5 to
        // the second plane and 7 to the primary give 25 < 81 and 25 < 49, so the planes swap.
        if (MathF.Abs(from.Y - AirplaneTier2Pos.Y) > 12f || distSq >= 9f * 9f
            || AirplaneAlive && distSq >=
            Vector3.DistanceSquared(from, AirplanePos)) return;

        (AirplanePos, AirplaneTier2Pos) = (AirplaneTier2Pos, AirplanePos);
        (AirplaneYaw, AirplaneTier2Yaw) = (AirplaneTier2Yaw, AirplaneYaw);
        (AirplaneAlive, AirplaneTier2Alive) = (AirplaneTier2Alive, AirplaneAlive);
        // The previous position is synced to the new spot, and motion is stopped, so the swapped
        // plane does not inherit the old plane's movement.
        AirplaneTier2Found = true;
        AirplaneFlights = Math.Max(AirplaneFlights, 5);
        _airplanePrevPos = AirplanePos;
        StopVehicleMotion(5);
    }

    /// <summary>
    /// Client-side per-frame request builder for one local player. It keeps the last action and
    /// sequence so an unanswered request keeps being sent, and it starts a new numbered request
    /// when the player toggles mount or warps home while mounted.
    /// </summary>
    private void CaptureLocalVehicleFrame(int local, in FrameInput frame)
    {
        if (!LanClientActive) return;
        Player pilot = VehiclePilot(local);
        Camera camera = local switch
        {
            2 => Camera2, 3 => Camera3, 4 => Camera4, _ => Camera,
        };
        // Action, sequence and vehicle index come from the previous command, so the host keeps
        // seeing the same request until a new one replaces it.
        NetVehicleInput previous = _localVehicleInputs[local - 1];
        var input = new NetVehicleInput
        {
            LocalSlot = (byte)local,
            ActionSequence = previous.ActionSequence,
            Action = previous.Action,
            VehicleIndex = previous.VehicleIndex,
            Pos = pilot.Position,
            Yaw = camera.Yaw,
            Pitch = camera.Pitch,
            MoveF = frame.MoveF,
            MoveS = frame.MoveS,
            Throttle = frame.Throttle,
            Jump = frame.Jump,
            Crouch = frame.Crouch,
            Sprint = frame.Sprint,
            RocketDestinationSelect = frame.RocketDestinationSelect,
            RocketTravelConfirm = frame.RocketTravelConfirm
        };
        if (IsThemeParkRider(local) || ThemeParkRideRequestPending(local))
        {
            // A ride seat is the only mount valid right now. A queued request
            // cannot be cancelled by stale fragments and authoritative replay.
            input.Action = 0;
            _localVehicleInputs[local - 1] = input;
            return;
        }
        // WarpHome only counts while mounted. It then requests an exit without the safe-exit check
        // that applies to MountToggle.
        if (frame.MountToggle
            || frame.WarpHome && LocalVehicleIndex(local) >= 0)
        {
            int mountedIndex = LocalVehicleIndex(local);
            int targetIndex = mountedIndex >= 0
                ? mountedIndex : NearestBoardableVehicle(pilot.Position, out _);
            // An exit the vehicle reports as unsafe is not sent; the player only sees the
            // vehicle's exit instruction.
            if (mountedIndex >= 0 && frame.MountToggle
                && !VehicleCanExitSafely(mountedIndex))
            {
                LastCraft = VehicleExitInstruction(mountedIndex);
            }
            else if (!RaceCountdownBlocksMovement && targetIndex >= 0)
            {
                // A new action sequence marks a fresh request. Action 2 means exit from the
                // current vehicle and 1 means board the nearest one.
                ++input.ActionSequence;
                input.Action = mountedIndex >= 0 ? (byte)2 : (byte)1;
                input.VehicleIndex = targetIndex;
                LastCraft = mountedIndex >= 0
                    ? "Uitstappen aangevraagd…" : "Instappen aangevraagd…";
            }
            else if (targetIndex < 0 && frame.MountToggle)
            {
                LastCraft = NearestInteractTarget?.Tamed == true
                    ? "Huisdieren berijden kan bij de host. Jij kunt met X een vrij voertuig gebruiken."
                    : "Loop naar een vrij voertuig en druk X om in te stappen.";
            }
        }
        _localVehicleInputs[local - 1] = input;
    }

    /// <summary>
    /// Packs all local players' vehicle commands into the outgoing input with a new packet
    /// sequence. Position, yaw and pitch are refreshed at send time.
    /// </summary>
    public void CaptureVehicleInput(ref NetInput input)
    {
        if (!LanClientActive) return;
        input.VehicleInputSequence = ++_vehicleInputSequence;
        input.VehicleInputs = new List<NetVehicleInput>(LocalPlayers);
        for (int local = 1; local <= LocalPlayers; local++)
        {
            NetVehicleInput command = _localVehicleInputs[local - 1];
            command.LocalSlot = (byte)local;
            command.Pos = VehiclePilot(local).Position;
            Camera camera = local switch
            {
                2 => Camera2, 3 => Camera3, 4 => Camera4, _ => Camera,
            };
            command.Yaw = camera.Yaw;
            command.Pitch = camera.Pitch;
            // Ride riders and players with a pending ride request send no vehicle action, matching
            // CaptureLocalVehicleFrame.
            if (IsThemeParkRider(local) || ThemeParkRideRequestPending(local))
                command.Action = 0;
            // A command that fails validation is replaced by a neutral one with no vehicle. The
            // slot and position are still sent, so the host keeps the actor's position.
            if (!NetIO.ValidVehicleInput(command))
                command = new NetVehicleInput
                {
                    LocalSlot = (byte)local,
                    VehicleIndex = -1,
                    Pos = VehiclePilot(local).Position
                };
            input.VehicleInputs.Add(command);
        }
    }
    /// <summary>
    /// Accepts a remote command only for this world and for an in-bounds column with height between
    /// -4 and 1000. Local 1 must be within 3 units of the packet's player position; other locals
    /// must be within 3 units of a figure finder with the same local slot.
    /// </summary>
    private bool ValidRemoteVehicleActor(NetInput input, NetVehicleInput command)
    {
        if (!NetIO.ValidVehicleInput(command) || !input.MatchesWorld(World)
            || !World.InBounds((int)MathF.Floor(command.Pos.X), 0, (int)MathF.Floor(command.Pos.Z))
            || command.Pos.Y < -4f || command.Pos.Y > 1000f) return false;
        if (command.LocalSlot == 1)
            return Vector3.DistanceSquared(command.Pos, input.Pos) <= 3f * 3f;
        if (input.LocalFigureFinders == null) return false;
        foreach (NetFigureFinder finder in input.LocalFigureFinders)
            if (finder.LocalSlot == command.LocalSlot
                && Vector3.DistanceSquared(finder.Pos, command.Pos) <= 3f * 3f)
                return true;
        return false;
    }

    /// <summary>
    /// Host-side pass over all peers' vehicle inputs. It refreshes the controls of remote pilots,
    /// answers mount and exit requests into _vehicleReplies, and releases vehicles whose pilots no
    /// longer appear.
    /// </summary>
    public void SyncClientVehicles(
        IReadOnlyList<(int Peer, string Name, NetInput Input)> inputs)
    {
        if (!LanHostActive || LanClientActive) return;
        // Rebuilt each call from valid commands, so it lists only actors from this batch.
        _remoteVehicleActorPositions.Clear();
        var seen = new HashSet<(int, int)>();
        var seenPeers = new HashSet<int>();
        foreach (var received in inputs ?? Array.Empty<(int, string, NetInput)>())
        {
            if (received.Peer < 2 || received.Peer > 256
                || received.Input.VehicleInputs == null
                || received.Input.VehicleInputs.Count > 4
                || received.Input.VehicleInputSequence <= 0
                || !seenPeers.Add(received.Peer)) continue;
            int peerSequence = received.Input.VehicleInputSequence;
            // A peer with no stored sequence counts as fresher. Unlike the ride sync, an equal
            // sequence still processes actions, but it does not overwrite the pilot's controls.
            bool fresher = !_vehicleInputSequences.TryGetValue(received.Peer, out int previousSequence)
                           || peerSequence > previousSequence;
            // An older packet keeps this peer's pilots and replies alive but is otherwise ignored.
            if (peerSequence < previousSequence)
            {
                foreach (NetworkPilot remotePilot in _remoteVehiclePilots)
                    if (remotePilot != null && remotePilot.Peer == received.Peer)
                        seen.Add((remotePilot.Peer, remotePilot.Local));
                foreach (var replyKey in _vehicleReplies.Keys)
                    if (replyKey.Item1 == received.Peer) seen.Add(replyKey);
                continue;
            }
            _vehicleInputSequences[received.Peer] = peerSequence;
            // A bit per local slot drops a second command for the same slot in one packet.
            int actorMask = 0;
            foreach (NetVehicleInput command in received.Input.VehicleInputs)
            {
                if (!ValidRemoteVehicleActor(received.Input, command)
                    || (actorMask & (1 << command.LocalSlot)) != 0) continue;
                actorMask |= 1 << command.LocalSlot;
                _remoteVehicleActorPositions.Add(command.Pos);
                var key = (received.Peer, (int)command.LocalSlot);
                seen.Add(key);
                var logicalPilot = _remoteVehiclePilots.FirstOrDefault(p =>
                    p != null && p.Peer == key.Item1 && p.Local == key.Item2);
                // InputAge resets only on fresher input. Repeated or absent packets let it grow
                // until UpdateRemoteVehicles releases the vehicle.
                if (logicalPilot != null && fresher)
                {
                    logicalPilot.Input = BoundedVehicleInput(command);
                    logicalPilot.InputAge = 0;
                }

                int replySequence = _vehicleReplies.TryGetValue(key, out var reply)
                    ? reply.ActionSequence : 0;
                // Each action sequence is answered once, and a zero action is only control input.
                if (command.Action == 0 || command.ActionSequence <= replySequence) continue;
                int index = -1;
                Vector3 exitPosition = command.Pos;
                // When the exit is unsafe, the reply keeps the vehicle index and the pilot's
                // position, which amounts to a refusal. When the exit is safe, the vehicle is
                // released and the reply carries the dismount spot with index -1.
                if (command.Action == 2 && logicalPilot != null)
                {
                    index = Array.IndexOf(_remoteVehiclePilots, logicalPilot);
                    if (!VehicleCanExitSafely(index))
                        exitPosition = logicalPilot.Player.Position;
                    else
                    {
                        exitPosition = ReleaseRemoteVehicle(index);
                        index = -1;
                    }
                }
                else if (command.Action == 1 && logicalPilot == null
                    && !RaceCountdownBlocksMovement
                    && ThemeParkRideSeatForOwner(new ThemeParkRideOwner(received.Peer, command.LocalSlot)) < 0
                    && !TryGetNetworkSeatedPlayerPosition(received.Peer, command.LocalSlot, out _)
                    && !TryGetNetworkFigureCarPlayerPosition(received.Peer, command.LocalSlot, out _))
                {
                    int nearestIndex = NearestBoardableVehicle(command.Pos, out _);
                    // The host's own nearest-vehicle choice must equal the index the client asked
                    // for. Otherwise the reply has index -1 and the command position, which is a
                    // refusal.
                    if (nearestIndex == command.VehicleIndex)
                    {
                        index = nearestIndex;
                        // The boat and the airplane may first swap to a nearer second copy, so the
                        // remote pilot gets the closest one.
                        if (index == 3)
                            SwitchToNearestBoat(command.Pos);
                        if (index == 5)
                        {
                            SwitchToNearestAirplane(command.Pos);
                            _planeFlewHigh = false;
                        }
                        logicalPilot = new NetworkPilot
                        {
                            Peer = key.Item1,
                            Local = key.Item2,
                            LastAction = command.ActionSequence,
                            Input = BoundedVehicleInput(command)
                        };
                        // The pilot's player is placed at the vehicle, and the vehicle's aircraft
                        // controls are handed to this pilot.
                        logicalPilot.Player.Position = VehiclePosByIndex(index)!.Value;
                        _remoteVehiclePilots[index] = logicalPilot;
                        AdoptAircraftControls(index);
                        exitPosition = logicalPilot.Player.Position;
                    }
                }
                else if (logicalPilot != null)
                    index = Array.IndexOf(_remoteVehiclePilots, logicalPilot);
                _vehicleReplies[key] = new NetVehicleReply
                {
                    Slot = key.Item1,
                    LocalSlot = key.Item2,
                    ActionSequence = command.ActionSequence,
                    VehicleIndex = index,
                    Pos = exitPosition
                };
            }
        }

        // Pilots whose (peer, local) did not appear in this batch lose their vehicle.
        for (int index = 0; index < 6; index++)
        {
            NetworkPilot pilot = _remoteVehiclePilots[index];
            if (pilot != null && !seen.Contains((pilot.Peer, pilot.Local)))
                ReleaseRemoteVehicle(index);
        }
        foreach (var key in _vehicleReplies.Keys.ToArray())
            if (!seen.Contains(key)) _vehicleReplies.Remove(key);
        foreach (int peer in _vehicleInputSequences.Keys.ToArray())
            if (!seenPeers.Contains(peer)) _vehicleInputSequences.Remove(peer);
    }
    /// <summary>
    /// Clamps movement and throttle to -1..1 and pitch to ±1.55 radians, and wraps yaw into -π..π.
    /// For example, a yaw of 4 becomes 4 - 2π ≈ -2.28.
    /// </summary>
    private static NetVehicleInput BoundedVehicleInput(NetVehicleInput input)
    {
        input.MoveF = Math.Clamp(input.MoveF, -1f, 1f);
        input.MoveS = Math.Clamp(input.MoveS, -1f, 1f);
        input.Throttle = Math.Clamp(input.Throttle, -1f, 1f);
        input.Pitch = Math.Clamp(input.Pitch, -1.55f, 1.55f);
        input.Yaw = MathF.IEEERemainder(input.Yaw, MathF.PI * 2f);
        return input;
    }

    /// <summary>
    /// Frees remote vehicle slot index and returns where its pilot should stand. The pilot's reply
    /// is rewritten with index -1 and that spot, so the client learns of the exit even without
    /// asking.
    /// </summary>
    private Vector3 ReleaseRemoteVehicle(int index)
    {
        // Falls back to the host player's position when the vehicle has no position. The 17 by 17
        // column area around the point is loaded before searching for a dismount spot.
        Vector3 dismount = VehiclePosByIndex(index) ?? Player.Position;
        World.EnsureArea((int)dismount.X - 8,
            (int)dismount.Z - 8,
            (int)dismount.X + 8,
            (int)dismount.Z + 8);
        // Indexes 0 to 2 use the flying-vehicle search, 5 the airplane search, 3 the boat search,
        // and the train cart the generic search with radius 1.
        Vector3 safe = index is >= 0 and <= 2
            ? SafeFlyingVehicleDismountSpot(index)
            : index == 5 ? SafeAirplaneDismountSpot()
            : index == 3 ? SafeBoatDismountSpot()
            : SafeDismountSpot(dismount, 1);
        StopVehicleMotion(index);
        var pilot = _remoteVehiclePilots[index];
        if (pilot != null && _vehicleReplies.TryGetValue((pilot.Peer, pilot.Local), out var reply))
        {
            reply.VehicleIndex = -1;
            reply.Pos = safe;
            _vehicleReplies[(pilot.Peer, pilot.Local)] = reply;
        }
        _remoteVehiclePilots[index] = null;
        return safe;
    }

    /// <summary>
    /// Releases every remote pilot. With reposition set, each reply position is overridden to the
    /// peer's race start, offset 2 units along X per extra local. For example, local 3 is placed at
    /// start + 4 X.
    /// </summary>
    private void ReleaseRemoteRaceRiders(bool reposition = true)
    {
        for (int index = 0; index < 6; index++)
        {
            var pilot = _remoteVehiclePilots[index];
            if (pilot == null) continue;
            ReleaseRemoteVehicle(index);
            var key = (pilot.Peer, pilot.Local);
            if (reposition && _vehicleReplies.TryGetValue(key, out var reply))
            {
                reply.Pos = RaceStartForSlot(pilot.Peer) + Vector3.UnitX * ((pilot.Local - 1) * 2);
                _vehicleReplies[key] = reply;
            }
        }
    }

    /// <summary>
    /// Host-side per-frame step of every remotely piloted vehicle through the normal vehicle
    /// updates, using the pilot's last input.
    /// </summary>
    private void UpdateRemoteVehicles(float dt)
    {
        if (!LanHostActive || LanClientActive) return;
        // A non-finite dt becomes 0, and dt is capped at 0.1 seconds, so one long frame cannot
        // move a remote vehicle far.
        dt = float.IsFinite(dt) ? Math.Clamp(dt, 0, 0.1f) : 0;
        for (int index = 0; index < 6; index++)
        {
            var pilot = _remoteVehiclePilots[index];
            if (pilot == null) continue;
            pilot.InputAge += dt;
            // A lost MountToggle or generic WarpHome datagram cannot strand a
            // remote owner forever: absent refreshes leave the vehicle safely.
            if (pilot.InputAge > 1f
                || VehiclePosByIndex(index) is not Vector3 vehiclePosition)
            {
                ReleaseRemoteVehicle(index);
                continue;
            }
            // Loads a 25 by 25 column area around the vehicle so its update has terrain to work
            // against.
            World.EnsureArea((int)vehiclePosition.X - 12, (int)vehiclePosition.Z - 12,
                (int)vehiclePosition.X + 12, (int)vehiclePosition.Z + 12);
            NetVehicleInput input = pilot.Input;
            var frame = new FrameInput
            {
                MoveF = input.MoveF,
                MoveS = input.MoveS,
                Throttle = input.Throttle,
                Jump = input.Jump,
                Crouch = input.Crouch,
                Sprint = input.Sprint,
                RocketDestinationSelect = input.RocketDestinationSelect,
                RocketTravelConfirm = input.RocketTravelConfirm
            };
            // Keep hover/pitch/throttle while consuming the one-shot route
            // intent exactly once for the remote Rocket.
            pilot.Input.RocketDestinationSelect = 0;
            // Both one-shot rocket fields are cleared after being copied into the frame, so a
            // repeated input cannot trigger them again until a new packet sets them.
            pilot.Input.RocketTravelConfirm = false;
            // Makes VehiclePilot return this pilot's player for the duration of the update. The
            // camera shake is saved, so the remote vehicle's update cannot shake the host's view.
            _updatingNetworkPilot = pilot;
            float oldShake = CamShake;
            try
            {
                switch (index)
                {
                    case 0: UpdateHelicopter(frame, dt, 0); break;
                    case 1: UpdateRocket(frame, dt, 0); break;
                    case 2: UpdateBalloon(frame, dt, 0); break;
                    case 3: UpdateBoat(frame, dt, 0); break;
                    case 4: UpdateTrainCart(frame, dt, 0); break;
                    case 5: UpdateAirplane(frame, dt, 0); break;
                }
            }
            finally
            {
                // Runs even if an update throws, so later local updates never see a stale remote
                // pilot.
                _updatingNetworkPilot = null;
                CamShake = oldShake;
            }
            // The reply position follows the pilot every frame, so snapshots carry the remote
            // player's current spot in the vehicle.
            var replyKey = (pilot.Peer, pilot.Local);
            if (_vehicleReplies.TryGetValue(replyKey, out var reply))
            {
                reply.Pos = pilot.Player.Position;
                _vehicleReplies[replyKey] = reply;
            }
        }
    }
}
