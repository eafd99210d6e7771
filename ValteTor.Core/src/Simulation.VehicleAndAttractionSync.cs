/*
 * Keeps vehicle and world-attraction state in step over LAN, and writes and resets per-city save
 * state. The authoritative side fills a NetSnapshot with the six vehicle slots, docked boats,
 * claimed ambient boat keys, the train track, replies and space state. A client applies that
 * snapshot by reassigning ownership, then blending each vehicle from its old pose to the received
 * one. ApplyNetworkVehicles sets _clientVehicleBlendFrom, _clientVehicleBlendTo and resets
 * _clientVehicleBlendTime, and UpdateClientVehiclePoses advances that blend every frame.
 * Attraction sites pass one shared validation before they are either prepared (stale overrides
 * removed once per session flag) or applied.
 */
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        public bool TryGetNetworkVehiclePlayerPosition(int peer, int local, out Vector3 position)
        {
            // Remote pilots are matched on both peer and local slot, because one peer can host
            // several split-screen players; the figure-car lookup is only the fallback.
            foreach (var pilot in _remoteVehiclePilots)
                if (pilot != null && pilot.Peer == peer && pilot.Local == local)
                {
                    position = pilot.Player.Position;
                    return true;
                }
            return TryGetNetworkFigureCarPlayerPosition(peer, local, out position);
        }

        /// <summary>
        /// Pins a mounted local player to its vehicle with zero velocity each apply. For the plane
        /// and helicopter it also tilts that player's camera by 30% of the vehicle roll, so a roll
        /// of 0.5 gives a camera roll of 0.15.
        /// </summary>
        private void FollowNetworkVehiclePilot(int local)
        {
            int index = LocalVehicleIndex(local);
            if (index < 0 || !_receivedVehicles) return;
            var pilot = VehiclePilot(local);
            // A null vehicle position leaves the pilot where it was instead of moving it to the
            // origin.
            pilot.Position = VehiclePosByIndex(index) ?? pilot.Position;
            pilot.Velocity = Vector3.Zero;
            pilot.Flying = pilot.Swimming = false;
            // NaN marks every other vehicle kind, and the early return leaves those players'
            // camera roll untouched.
            float roll = index == (int)NetVehicleKind.Plane ? AirplaneRoll * 0.3f
                       : index == (int)NetVehicleKind.Helicopter ? HelicopterRoll * 0.3f
                       : float.NaN;
            if (float.IsNaN(roll)) return;
            // Local slots 1 to 4 map to the four cameras; any other value changes no camera.
            switch (local)
            {
                case 1: Camera.Roll = roll; break;
                case 2: Camera2.Roll = roll; break;
                case 3: Camera3.Roll = roll; break;
                case 4: Camera4.Roll = roll; break;
            }
        }

        /// <summary>
        /// Indexes outside the six vehicle kinds fall through the switch and change nothing.
        /// </summary>
        private void SetVehiclePosition(int index, Vector3 position)
        {
            switch (index)
            {
                case (int)NetVehicleKind.Helicopter: HelicopterPos = position; break;
                case (int)NetVehicleKind.Rocket: RocketPos = position; break;
                case (int)NetVehicleKind.Balloon: BalloonPos = position; break;
                case (int)NetVehicleKind.Boat: BoatPos = position; break;
                case (int)NetVehicleKind.RailDrive: TrainCartPos = position; break;
                case (int)NetVehicleKind.Plane: AirplanePos = position; break;
            }
        }

        /// <summary>
        /// Runs on LAN clients only after a vehicle snapshot has arrived, easing every vehicle from
        /// its blend-from pose to the received pose.
        /// </summary>
        private void UpdateClientVehiclePoses(float dt)
        {
            if (!LanClientActive || !_receivedVehicles) return;
            // The boat position is read before the blend so the deck passengers can be moved by
            // exactly this frame's boat displacement.
            var previousBoatPosition = BoatPos;
            // Each frame adds at most 0.1 s, so a long stall cannot jump the blend, and the timer
            // stops at 1.
            _clientVehicleBlendTime = Math.Clamp(_clientVehicleBlendTime + Math.Clamp(dt, 0f, 0.1f), 0f, 1f);
            // The blend completes in 0.08 s. After 0.04 s it is 0.5, halfway between old and new
            // pose, and from 0.08 s on it stays at the target.
            float blend = Math.Clamp(_clientVehicleBlendTime / 0.08f, 0f, 1f);
            for (int i = 0; i < 6; i++)
                SetVehiclePosition(i, Vector3.Lerp(_clientVehicleBlendFrom[i], _clientVehicleBlendTo[i], blend));
            if (BoatAlive)
                CarryClientBoatDeckPassengers(previousBoatPosition, BoatPos, BoatYaw, BoatYaw, BoatKind);
        }


        private void CarryClientBoatDeckPassengers(Vector3 before, Vector3 after, float beforeYaw, float afterYaw, int kind)
        {
            // 576 is 24 squared. A boat jump of more than 24 units is treated as a relocation and
            // passengers are not carried along.
            if (Vector3.DistanceSquared(before, after) > 576f) return;
            int local = VehicleLocalOwner(3);
            // The local owner of vehicle index 3 is handed over as the pilot; with no local owner
            // null is passed.
            CarryBoatDeckPassengers(before, after, beforeYaw, afterYaw, kind, local > 0 ? VehiclePilot(local) : null);
        }

        /// <summary>
        /// Returns the smallest horizontal (X and Z only) squared distance from a point to any
        /// local player, remote vehicle actor, remote pilot or remote player. It is float.MaxValue
        /// when none exist, and it ranks items when the snapshot lists must be trimmed.
        /// </summary>
        private float VehicleSnapshotDistanceSquared(Vector3 point)
        {
            float best = float.MaxValue;
            void Include(Vector3 from)
            {
                float dx = point.X - from.X, dz = point.Z - from.Z;
                best = MathF.Min(best, dx * dx + dz * dz);
            }
            for (int local = 1; local <= LocalPlayers; local++) Include(PlayerByIndex(local).Position);
            foreach (var actor in _remoteVehicleActorPositions) Include(actor);
            foreach (var pilot in _remoteVehiclePilots)
                if (pilot != null) Include(pilot.Player.Position);
            if (RemotePlayers != null) foreach (var remote in RemotePlayers) Include(remote.Pos);
            return best;
        }

        /// <summary>Legt de autoritatieve voertuigwereld voor volledige LAN-statuspakketten vast.</summary>
        public void CaptureVehicles(NetSnapshot snapshot)
        {
            // Clearing first keeps repeated captures into one snapshot from piling up vehicle
            // entries.
            if (snapshot == null) return;
            snapshot.Vehicles.Clear();
            for (int i = 0; i < 6; i++)
            {
                var pilot = _remoteVehiclePilots[i];
                int localOwner = VehicleLocalOwner(i);
                // Every index not named in the switch, index 5 included, reads AirplanePos.
                var pos = i switch
                {
                    (int)NetVehicleKind.Helicopter => HelicopterPos,
                    (int)NetVehicleKind.Rocket => RocketPos,
                    (int)NetVehicleKind.Balloon => BalloonPos,
                    (int)NetVehicleKind.Boat => BoatPos,
                    (int)NetVehicleKind.RailDrive => TrainCartPos,
                    _ => AirplanePos,
                };
                // A vehicle counts as alive when VehiclePosByIndex returns a position. OwnerSlot
                // is the remote pilot's peer, or this machine's LAN slot raised to at least 1 when
                // a local player drives, or 0 when unowned. For example, LanLocalSlot 0 with local
                // owner 2 gives OwnerSlot 1 and OwnerLocalSlot 2.
                var state = new NetVehicleState
                {
                    Index = i,
                    Alive = VehiclePosByIndex(i) != null,
                    Pos = pos,
                    Yaw = VehicleYaw(i),
                    OwnerSlot = pilot != null ? pilot.Peer : (localOwner > 0 ? Math.Max(1, LanLocalSlot) : 0),
                    OwnerLocalSlot = pilot != null ? pilot.Local : localOwner,
                };
                // Only the fields each kind uses are filled; the rest keep their NetVehicleState
                // defaults.
                switch (i)
                {
                    case (int)NetVehicleKind.Helicopter:
                        state.Velocity = HelicopterVelocity;
                        state.Pitch = HelicopterPitch;
                        state.Roll = HelicopterRoll;
                        break;
                    case (int)NetVehicleKind.Rocket:
                        state.Velocity = RocketVelocity;
                        state.Pitch = RocketPitch;
                        state.Firing = RocketFiring;
                        break;
                    case (int)NetVehicleKind.Balloon:
                        state.Velocity = BalloonVelocity;
                        break;
                    case (int)NetVehicleKind.Boat:
                        state.Velocity = BoatVelocity;
                        state.Variant = BoatKind;
                        break;
                    case (int)NetVehicleKind.RailDrive:
                        state.Progress = TrainCartProgress;
                        state.Speed = TrainCartSpeed;
                        break;
                    case (int)NetVehicleKind.Plane:
                        state.Velocity = AirplaneVelocity;
                        state.Pitch = AirplanePitch;
                        state.Roll = AirplaneRoll;
                        state.Variant = AirplaneTier;
                        break;
                }
                snapshot.Vehicles.Add(state);
            }
            // With at most 4096 docked boats every valid one is sent. Beyond that, the 4096 valid
            // boats nearest to any player are kept.
            var syncableBoats = DockedBoats.Where(NetIO.ValidDockedVehicle);
            snapshot.DockedVehicles = DockedBoats.Count <= 4096 ? syncableBoats.ToList() :
                syncableBoats.OrderBy(boat => VehicleSnapshotDistanceSquared(boat.Pos)).Take(4096).ToList();
            // Each key packs a 96-unit grid cell, with X in the high 32 bits and Z in the low 32,
            // and ranking uses the cell centre. High 2 and low -1 gives the point (240, 0, -48).
            // At most 32768 of the nearest keys are sent.
            snapshot.ClaimedBoatKeys = BoardedAmbientBoatKeys.Count <= 32768 ? BoardedAmbientBoatKeys.ToList() :
                BoardedAmbientBoatKeys.OrderBy(key => VehicleSnapshotDistanceSquared(new Vector3(
                    (int)(key >> 32) * 96f + 48f, 0, (int)key * 96f + 48f))).Take(32768).ToList();
            // Longer tracks are thinned to 2048 evenly spaced points. The long cast keeps i times
            // Count from overflowing, and a 4096-point track keeps every second point.
            snapshot.VehicleTrainTrack = TrainTrack.Count <= 2048 ? TrainTrack.ToList() :
                Enumerable.Range(0, 2048)
                    .Select(i => TrainTrack[(int)((long)i * TrainTrack.Count / 2048)]).ToList();
            snapshot.VehicleTrainTrackClosed = TrainTrackClosed;
            snapshot.VehicleHasBuildableTrain = HasBuildableTrain;
            // At most 1024 pending replies go into one snapshot.
            snapshot.VehicleReplies = _vehicleReplies.Values.Take(1024).ToList();
            snapshot.VehiclePlane2Alive = AirplaneTier2Alive;
            snapshot.VehiclePlane2Found = AirplaneTier2Found;
            snapshot.VehiclePlane2Pos = AirplaneTier2Pos;
            snapshot.VehiclePlane2Yaw = AirplaneTier2Yaw;
            snapshot.SpaceRegions = World.ExportSpaceRegions();
            snapshot.RocketSpaceFlight = ExportRocketSpaceFlight();
            // ApplyNetworkVehicles rejects any snapshot without this flag.
            snapshot.HasVehicleState = true;
        }

        /// <summary>
        /// Returns false and applies nothing when the snapshot is missing, unflagged or fails
        /// validation. Otherwise it replaces all vehicle state, ownership, docked boats, track and
        /// replies, and restarts the client blend.
        /// </summary>
        public bool ApplyNetworkVehicles(NetSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasVehicleState || !NetIO.ValidVehicleSnapshot(snapshot)) return false;
            if (snapshot.SpaceRegions != null || snapshot.RocketSpaceFlight != null)
            {
                // The current rocket flight is saved first, so a failed space-region restore can
                // put the flight back before returning false.
                string previousFlight = ExportRocketSpaceFlight();
                if (snapshot.RocketSpaceFlight != null && !TryApplyRocketSpaceFlight(snapshot.RocketSpaceFlight)) return false;
                if (snapshot.SpaceRegions != null && !World.TryRestoreSpaceRegions(snapshot.SpaceRegions))
                {
                    TryApplyRocketSpaceFlight(previousFlight);
                    return false;
                }
            }
            // Mounts of local players 1 to 4 are stored at index local minus 1, and a negative
            // value means not mounted. They are captured before ownership is reset so boarding and
            // leaving can be detected afterwards.
            int[] previousMounts = Enumerable.Range(1, 4).Select(LocalVehicleIndex).ToArray();
            // Vehicles without a position are recorded as the origin.
            var previousPositions = Enumerable.Range(0, 6).Select(i => VehiclePosByIndex(i) ?? Vector3.Zero).ToArray();
            bool previousBoatAlive = BoatAlive;
            var previousBoat = new DockedBoat { Pos = BoatPos, Yaw = BoatYaw, Kind = BoatKind };
            // When the boat was alive and a docked boat of the same kind now lies within 0.25
            // units (0.0625 is 0.25 squared) of the last received boat target, the boat has
            // docked. Its passengers are then moved to that docked pose.
            DockedBoat? deckBoat = null;
            if (_receivedVehicles && previousBoatAlive)
                foreach (var docked in snapshot.DockedVehicles)
                    if (docked.Kind == previousBoat.Kind &&
                        Vector3.DistanceSquared(docked.Pos, _clientVehicleBlendTo[(int)NetVehicleKind.Boat]) < 0.0625f)
                    { deckBoat = docked; break; }
            bool boatPreviouslyInterpolated = false;
            // Every slot loses its local owner first, so a vehicle missing from the snapshot ends
            // up unowned.
            for (int i = 0; i < 6; i++) SetLocalVehicleOwner(i, 0);
            foreach (var state in snapshot.Vehicles)
            {
                int i = state.Index;
                // A vehicle is local only when its owner slot is this machine's LAN slot and the
                // local slot is within LocalPlayers. Otherwise a nonzero owner is stored as a
                // remote owner together with its local slot.
                int localOwner = state.OwnerSlot == LanLocalSlot && state.OwnerLocalSlot <= LocalPlayers
                    ? state.OwnerLocalSlot : 0;
                _receivedVehicleOwners[i] = state.OwnerSlot != 0 && localOwner == 0 ? state.OwnerSlot : 0;
                _receivedVehicleOwnerLocals[i] = _receivedVehicleOwners[i] != 0 ? state.OwnerLocalSlot : 0;
                SetLocalVehicleOwner(i, localOwner);
                switch (i)
                {
                    case (int)NetVehicleKind.Helicopter:
                        HelicopterAlive = state.Alive;
                        HelicopterPos = state.Pos;
                        HelicopterYaw = state.Yaw;
                        HelicopterVelocity = state.Velocity;
                        HelicopterPitch = state.Pitch; HelicopterRoll = state.Roll;
                        break;
                    case (int)NetVehicleKind.Rocket:
                        RocketAlive = state.Alive;
                        RocketPos = state.Pos;
                        RocketYaw = state.Yaw;
                        RocketVelocity = state.Velocity;
                        RocketPitch = state.Pitch; RocketFiring = state.Firing;
                        break;
                    case (int)NetVehicleKind.Balloon:
                        BalloonAlive = state.Alive;
                        BalloonPos = state.Pos;
                        BalloonYaw = state.Yaw;
                        BalloonVelocity = state.Velocity;
                        break;
                    case (int)NetVehicleKind.Boat:
                        BoatAlive = state.Alive;
                        BoatPos = state.Pos;
                        BoatYaw = state.Yaw;
                        BoatVelocity = state.Velocity;
                        BoatKind = state.Variant;
                        break;
                    case (int)NetVehicleKind.RailDrive:
                        TrainCartAlive = state.Alive;
                        TrainCartPos = state.Pos;
                        TrainCartYaw = state.Yaw;
                        TrainCartSpeed = state.Speed;
                        TrainCartProgress = state.Progress;
                        break;
                    case (int)NetVehicleKind.Plane:
                        AirplaneAlive = state.Alive;
                        AirplanePos = state.Pos;
                        AirplaneYaw = state.Yaw;
                        AirplaneVelocity = state.Velocity;
                        AirplanePitch = state.Pitch; AirplaneRoll = state.Roll;
                        // The tier variant forces the flight count into its band: variant 1 gives
                        // 5 to 14, variant 2 at least 15, and any other at most 4. Three flights
                        // with variant 2 become 15.
                        AirplaneFlights = state.Variant switch { 1 => Math.Clamp(AirplaneFlights, 5, 14), 2 => Math.Max(15, AirplaneFlights), _ => Math.Min(4, AirplaneFlights) };
                        break;
                }
                // True when a local player has just taken this vehicle; that vehicle snaps to the
                // received pose instead of blending.
                bool usesOwnerState = localOwner > 0 && previousMounts[localOwner - 1] != i;
                // The boat blends only when it stayed alive with the same kind, did not dock, and
                // moved at most 24 units.
                if (i == (int)NetVehicleKind.Boat)
                    boatPreviouslyInterpolated = _receivedVehicles && previousBoatAlive && state.Alive &&
                        previousBoat.Kind == state.Variant && !deckBoat.HasValue &&
                        Vector3.DistanceSquared(previousBoat.Pos, state.Pos) <= 576f;
                _clientVehicleBlendTo[i] = state.Pos;
                // Blending starts from the old position only after an earlier snapshot, for a
                // vehicle not newly taken, within 12 units (144 is 12 squared). A 5-unit move
                // blends; a 20-unit move snaps.
                _clientVehicleBlendFrom[i] = _receivedVehicles && !usesOwnerState &&
                    (i != (int)NetVehicleKind.Boat || boatPreviouslyInterpolated) &&
                    Vector3.DistanceSquared(previousPositions[i], state.Pos) < 144f
                    ? previousPositions[i]
                    : state.Pos;
                // The vehicle starts at the blend origin, and UpdateClientVehiclePoses carries it
                // to _clientVehicleBlendTo.
                SetVehiclePosition(i, _clientVehicleBlendFrom[i]);
                // Only player 1 gets the boarding camera. Every vehicle but the boat uses cockpit
                // view, and the boat gets a downward pitch of -0.18.
                if (localOwner == 1 && previousMounts[0] != i)
                {
                    // Player 1 boarded a vehicle on a client: use the vehicle-specific chase camera.
                    MountedIndex = -1;
                    CockpitView = i != (int)NetVehicleKind.Boat;
                    Camera.Yaw = state.Yaw;
                    Camera.Pitch = i == (int)NetVehicleKind.Boat ? -0.18f : 0f;
                    LastCraft = "Aan boord! X = uitstappen · C = camera";
                }
            }
            if (deckBoat.HasValue)
            {
                var blended = deckBoat.Value;
                CarryClientBoatDeckPassengers(previousBoat.Pos, blended.Pos, previousBoat.Yaw, blended.Yaw, previousBoat.Kind);
            }
            else if (boatPreviouslyInterpolated)
                CarryClientBoatDeckPassengers(previousBoat.Pos, BoatPos, previousBoat.Yaw, BoatYaw, BoatKind);
            // Docked boats, claimed keys and the track are replaced wholesale, not merged.
            DockedBoats.Clear();
            DockedBoats.AddRange(snapshot.DockedVehicles);
            BoardedAmbientBoatKeys.Clear();
            foreach (long key in snapshot.ClaimedBoatKeys) BoardedAmbientBoatKeys.Add(key);
            // Runs while TrainTrack still holds the previous track, before the received one
            // replaces it.
            RememberStarterTrainTrack();
            TrainTrack.Clear();
            TrainTrack.AddRange(snapshot.VehicleTrainTrack);
            TrainTrackClosed = snapshot.VehicleTrainTrackClosed;
            HasBuildableTrain = snapshot.VehicleHasBuildableTrain;
            // Each buildable rail counts as 12 track points, so 240 points give 20 rails.
            BuildableTrainRailCount = HasBuildableTrain ? TrainTrack.Count / 12 : 0;
            AirplaneTier2Alive = snapshot.VehiclePlane2Alive;
            AirplaneTier2Found = snapshot.VehiclePlane2Found;
            AirplaneTier2Pos = snapshot.VehiclePlane2Pos; AirplaneTier2Yaw = snapshot.VehiclePlane2Yaw;
            // From now on later snapshots may blend, and the zero timer restarts the 0.08 s
            // interpolation.
            _receivedVehicles = true;
            _clientVehicleBlendTime = 0f;
            foreach (var reply in snapshot.VehicleReplies)
            {
                // Only replies for this machine's slot and an existing local player are handled.
                if (reply.Slot != LanLocalSlot || reply.LocalSlot > LocalPlayers) continue;
                int local = reply.LocalSlot, slot = local - 1;
                bool leftVehicle = previousMounts[slot] >= 0 && LocalVehicleIndex(local) < 0;
                // Replies at or below the last seen sequence are skipped, unless the player has
                // just left a vehicle.
                if (!leftVehicle && reply.ActionSequence <= _receivedVehicleReplySequences[slot]) continue;
                _receivedVehicleReplySequences[slot] = reply.ActionSequence;
                // A negative vehicle index means the player is on no vehicle. A player who was
                // mounted or sent action 2 is placed at the reply position; otherwise the refusal
                // text is shown.
                if (reply.VehicleIndex < 0)
                {
                    if (previousMounts[slot] >= 0 || _localVehicleInputs[slot].Action == 2)
                    {
                        var pilot = VehiclePilot(local);
                        pilot.Position = reply.Pos;
                        pilot.Velocity = Vector3.Zero;
                        pilot.Flying = false;
                        LastCraft = "Uitgestapt!";
                    }
                    else
                        LastCraft = "Dit voertuig is bezet of buiten bereik. Loop naar een vrij voertuig en druk X.";
                }
                else if (_localVehicleInputs[slot].Action == 2)
                    LastCraft = VehicleExitInstruction(reply.VehicleIndex);
            }
            // Runs after all state is applied so every mounted player follows the new vehicle
            // poses.
            for (int local = 1; local <= LocalPlayers; local++) FollowNetworkVehiclePilot(local);
            UpdateInteractHint();
            return true;
        }

        /// <summary>
        /// Drops all per-session vehicle networking state. A blend time of 1 means nothing is left
        /// to interpolate, and a joining client also loses its mount and all local ownership.
        /// </summary>
        private void ResetNetworkVehicleSession(bool joiningClient)
        {
            Array.Clear(_remoteVehiclePilots);
            _vehicleReplies.Clear();
            _vehicleInputSequences.Clear();
            _remoteVehicleActorPositions.Clear();
            Array.Clear(_receivedVehicleOwners);
            Array.Clear(_receivedVehicleOwnerLocals);
            Array.Clear(_localVehicleInputs);
            Array.Clear(_receivedVehicleReplySequences);
            _vehicleInputSequence = 0;
            _receivedVehicles = false;
            _clientVehicleBlendTime = 1f;
            if (!joiningClient) return;
            MountedIndex = -1;
            for (int i = 0; i < 6; i++) SetLocalVehicleOwner(i, 0);
        }

        /// <summary>
        /// Clearing the flag makes the next PrepareNetworkWorldAttractions remove matching
        /// overrides again.
        /// </summary>
        public void ResetNetworkWorldAttractions() => _networkWorldAttractionsPrepared = false;

        /// <summary>
        /// Sends every current attraction as its id, position and quarter turns.
        /// </summary>
        public void CaptureWorldAttractions(NetSnapshot snapshot)
        {
            if (snapshot == null) return;
            snapshot.WorldAttractionSites.Clear();
            foreach (var site in WorldAttractions)
                snapshot.WorldAttractionSites.Add(new NetWorldAttractionSite(site.Id, site.X, site.BaseY, site.Z, site.QuarterTurns));
            snapshot.HasWorldAttractionState = true;
        }

        /// <summary>
        /// Any bad site rejects the whole list. Sites fail for a wrong edition, a base at or above
        /// world height, a duplicate id, or a rotated shape whose minimum or maximum corner leaves
        /// the world. A list longer than the definition table is also rejected.
        /// </summary>
        private bool TryNetworkWorldAttractionSites(NetSnapshot snapshot, out List<WorldAttractionSite> sites)
        {
            sites = null;
            if (!LanClientActive || snapshot?.HasWorldAttractionState != true ||
                !snapshot.MatchesWorld(World) || snapshot.WorldAttractionSites.Count > AttractionDefinitions.Length) return false;
            var result = new List<WorldAttractionSite>(snapshot.WorldAttractionSites.Count);
            var unique = new HashSet<string>();
            foreach (var site in snapshot.WorldAttractionSites)
            {
                if (!NetIO.ValidWorldAttractionSite(site) || !AttractionBelongsToEdition(site.Id) ||
                    site.BaseY >= World.Height || !unique.Add(site.Id)) return false;
                var shape = GetAttractionShape(site.Id, site.QuarterTurns);
                if (!World.InBounds(site.X + shape.MinX, site.BaseY + shape.MinY, site.Z + shape.MinZ) ||
                    !World.InBounds(site.X + shape.MaxX, site.BaseY + shape.MaxY, site.Z + shape.MaxZ))
                    return false;
                result.Add(MakeWorldAttractionSite(site.Id, site.X, site.BaseY, site.Z, site.QuarterTurns));
            }
            sites = result;
            return true;
        }

        /// <summary>
        /// Runs the shared validation each time, but removes overrides matching the expected
        /// constructor cells only once until ResetNetworkWorldAttractions clears the flag.
        /// </summary>
        public bool PrepareNetworkWorldAttractions(NetSnapshot snapshot)
        {
            if (!TryNetworkWorldAttractionSites(snapshot, out _)) return false;
            if (_networkWorldAttractionsPrepared) return true;

            World.RemoveMatchingWorldAttractionOverrides(ExpectedConstructorAttractionCells());
            _networkWorldAttractionsPrepared = true;
            return true;
        }

        /// <summary>
        /// Lazily yields every block a site's constructor is expected to place. This is stone fill
        /// under covered foundation columns, leaving out cells the shape defines itself, followed
        /// by every shape cell.
        /// </summary>
        private IEnumerable<(int X, int Y, int Z, BlockType Block)> ExpectedConstructorAttractionCells()
        {
            foreach (var site in WorldAttractions)
            {
                var shape = GetAttractionShape(site.Id, site.QuarterTurns);
                // The station foundation starts one block below its base.
                int foundationFloor = site.BaseY + (site.Id == "station" ? -1 : 0);
                for (int x = site.X + shape.MinX; x <= site.X + shape.MaxX; x++)
                for (int z = site.Z + shape.MinZ; z <= site.Z + shape.MaxZ; z++)
                {
                    if (!AttractionFoundationCoversColumn(site.Id, shape, x - site.X, z - site.Z)) continue;
                    // Fill reaches at least 6 blocks below the floor, or deeper to one below the
                    // ground, and never below y 1. With floor 40 and ground 30 the bottom is 29;
                    // with ground 45 it is 34.
                    int bottom = Math.Max(1, Math.Min(foundationFloor - 6, Gen.GroundAt(x, z) - 1));
                    for (int y = foundationFloor - 1; y >= bottom; y--)
                        if (!shape.Cells.ContainsKey((x - site.X, y - site.BaseY, z - site.Z)))
                            yield return (x, y, z, BlockType.Stone);
                }
                foreach (var cell in shape.Cells)
                    yield return (site.X + cell.Key.x, site.BaseY + cell.Key.y, site.Z + cell.Key.z, cell.Value);
            }
        }

        public bool ApplyNetworkWorldAttractions(NetSnapshot snapshot)
        {
            if (!TryNetworkWorldAttractionSites(snapshot, out var sites)) return false;
            // Sites are replaced, and the terrain source refreshed, only when the received list
            // differs from the current one element by element.
            if (!_worldAttractions.SequenceEqual(sites))
            {
                ReplaceWorldAttractions(sites);
                RefreshPartTerrainSource();
            }
            return true;
        }

        /// <summary>
        /// A null message is stored as an empty string.
        /// </summary>
        public void RecordAmbientMessage(string message) => LastAmbientMessage = message ?? "";

        /// <summary>
        /// On a custom landscape it sets the LAN status to the refusal text, marks the lobby for
        /// redraw and returns true so the caller stops.
        /// </summary>
        private bool RefusedOwnCityLan(string refusal)
        {
            if (!World.CustomLandscape) return false;
            LanStatus = refusal; LanLobbyDirty = true; return true;
        }
        /// <summary>
        /// Only these exact quest titles are allowed.
        /// </summary>
        private static bool OwnCityQuestAllowed(string title) =>
            title is "Plaats 10 blokken" or "Loop 50 meter" or "Maak 1 foto" or
                "Bouw een toren tot de wolken";

        /// <summary>
        /// Places one rover on a custom landscape, only outside client mode and when none exists,
        /// at a standing spot near spawn offset by (+5, -9).
        /// </summary>
        private void EnsureOwnCityRover()
        {
            if (!World.CustomLandscape || LanClientActive || CityTransport(CityTransportCatalog.RoverIndex) != null) return;
            var spawn = Gen.Spawn();
            if (!World.CityStandingSpot(spawn.X + 5f, spawn.Z - 9f, out var site)) return;
            // Loads an 11 by 11 area around the site before the rover is created there.
            World.EnsureArea((int)site.X - 5, (int)site.Z - 5, (int)site.X + 5, (int)site.Z + 5);
            // The seed mixes the world seed with the rover index, so the same city gets the
            // same rover.
            var rover = new Entity(site, CityTransportCatalog.RoverModel,
                World.Seed ^ 0x425553 ^ CityTransportCatalog.RoverIndex, true) { Yaw = MathF.PI / 2f, TerrainClearance = 1.05f };
            SeatOwnCityCar(rover);
            Entities.Add(rover);
        }

        /// <summary>
        /// Clears every pending city field, so a new load never mixes data from the previous city.
        /// </summary>
        private void BeginCityLoad()
        {
            World.PlacedSetRideSlots = null; World.AreaFramesText = null; World.LaunchPlaceText = null;
            _pendingBuildRadius = 0;
            _pendingCityLand = null; _pendingTerrainFeatures = null; _pendingTerrainReader = null;
            _duplicateTerrainFeatures = _duplicateTerrainReader = false;
            _pendingCityRegions.Clear(); _pendingCityBare.Clear(); _pendingCityProps.Clear();
            _pendingCityRoads.Clear(); _pendingCityPlazas.Clear();
            _cityLandLoaded = false;
            _pendingCityBridges.Clear();
            _pendingCityRails.Clear();
            _cityGoalReached = _cityGoalPrefabs = _cityBaseProps = _cityBaseLand = 0; _cityStarterSlots.Clear();
        }

        /// <summary>
        /// Writes the city as key=value lines in invariant culture. The radius is written only when
        /// it is above 1024, regions and props are pipe-separated, and props are sorted by id so
        /// the output order is stable.
        /// </summary>
        private void WriteCityLines(List<string> lines)
        {
            WriteCityWorksLines(lines);
            WriteCityGoalLine(lines);
            if (World.PlacedSetRideSlots is { } slots) lines.Add("cityRides=" + slots);
            if (World.AreaFramesText is { } frames) lines.Add("cityFrames=" + frames);
            if (World.LaunchPlaceText is { } launches) lines.Add("cityLaunch=" + launches);
            if (World.Landscape is { BuildRadius: > 1024 } radiusLand)
                lines.Add("cityRadius=" + radiusLand.BuildRadius.ToString(CultureInfo.InvariantCulture));
            if (World.Landscape is { } land)
            {
                lines.Add("cityLand=" + CityLandscape.TemplateName(land.Template));
                if (land.SaveTerrainFeatures() is { } terrainFeatures)
                {
                    lines.Add("cityTerrainFeaturesReader=funcraft-native-terrain-features-v1");
                    lines.Add("cityTerrainFeatures=" + terrainFeatures);
                }
                foreach (var (regionX, regionZ, cells) in land.Regions())
                    lines.Add(FormattableString.Invariant($"cityRegion={regionX}|{regionZ}|{CityLandscape.EncodeRegion(cells)}"));
                foreach (var (regionX, regionZ) in land.ClearedForest())
                    lines.Add(FormattableString.Invariant($"cityBare={regionX}|{regionZ}"));
            }
            if (World.Roads is { IsEmpty: false } roads) lines.AddRange(roads.SaveLines());
            if (World.Scenery is { Count: > 0 } scenery)
                foreach (var prop in scenery.All.OrderBy(p => p.Id))
                    lines.Add(FormattableString.Invariant($"cityProp={prop.Id}|{CityProps.Name(prop.Kind)}|{prop.Variant}|{prop.StudX}|{prop.PlateY}|{prop.StudZ}|{prop.Turn}"));
        }
    }
}
