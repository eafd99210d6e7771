/*
 * Runs timed actions on world figures and lets local players drive figure cars. Each figure index
 * has one slot in three parallel arrays: the active action, a cooldown, and the sequence of the
 * last finished action. AdvanceFigureActions counts these down each tick.
 * ApplyNetworkFigureActions checks a full snapshot and then adopts it, and
 * BeginFigureActionNetworkSession clears all three arrays. For cars, HandleFigureCarFrame turns
 * the frame input into board and exit steps, which a LAN client sends as requests and a host
 * applies directly. MoveFigureCar then moves the car in substeps, each checked with
 * oriented-rectangle overlap tests and ground checks, and FollowFigureCar keeps the driver and
 * camera on the car.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Returns false for a figure with no model. Otherwise it checks every block cell that the
        /// flight bounds overlap, and a cell outside the world counts as blocked. Example: X bounds
        /// 3.0 to 4.0 become floor(3.002)=3 to floor(3.998)=3, so only cell 3 is tested.
        /// </summary>
        private bool FigureFlightSpaceIsClear(Entity figure)
        {
            if (figure?.Model == null) return false;
            var bounds = FigureActionPose.FlightBounds(figure);
            var minimum = bounds.Min;
            var maximum = bounds.Max;
            // The horizontal span of the bounds is loaded before any IsSolid query reads it.
            World.EnsureArea((int)MathF.Floor(minimum.X), (int)MathF.Floor(minimum.Z), (int)MathF.Floor(maximum.X), (int)MathF.Floor(maximum.Z));
            // A small inset keeps a pose that only touches a block border from counting that block.
            for (int x = (int)MathF.Floor(minimum.X + 0.002f); x <= (int)MathF.Floor(maximum.X - 0.002f); x++)
                for (int y = (int)MathF.Floor(minimum.Y + 0.002f); y <= (int)MathF.Floor(maximum.Y - 0.002f); y++)
                    for (int z = (int)MathF.Floor(minimum.Z + 0.002f); z <= (int)MathF.Floor(maximum.Z - 0.002f); z++)
                        if (!World.InBounds(x, y, z) || World.IsSolid(x, y, z)) return false;
            return true;
        }

        public bool TryGetFigureAction(Entity figure, out FigureActionState state)
        {
            // The slot index is the position of the model's name in WorldFigureNames, or -1 when
            // there is no figure, no model or no match.
            int index = figure?.Model == null ? -1 : Array.IndexOf(Models.WorldFigureNames, figure.Model.Name);
            // A slot only counts as acting while Remaining is above zero.
            if (index >= 0 && _figureActions[index] is { Remaining: > 0f } value) { state = value; return true; }
            state = default;
            return false;
        }

        public bool IsFigurePerformingAction(Entity figure) => TryGetFigureAction(figure, out _);

        /// <summary>
        /// Pending requests are captured on every call, even when dt is invalid and nothing else
        /// runs. A single call advances at most one second, however long the stall was.
        /// </summary>
        private void AdvanceFigureActions(float dt)
        {
            CaptureFigureActionRequest();
            if (!float.IsFinite(dt) || dt <= 0f) return;
            dt = Math.Min(dt, 1f);
            for (int i = 0; i < _figureActions.Length; i++)
            {
                float cooldown = _figureActionCooldowns[i];
                _figureActionCooldowns[i] = Math.Max(0f, cooldown - dt);
                // Dirty flags are raised only when the cooldown reaches zero during this call, not
                // on every tick it stays at zero.
                if (cooldown > 0f && _figureActionCooldowns[i] == 0f) CollectionDirty = FigureCollectionDirty = true;
                if (_figureActions[i] is not { } state) continue;
                // Example: Remaining 0.3 and dt 0.5 clamp to 0. The action then finishes, its
                // sequence is kept in the finished array, and the slot is cleared.
                float remaining = Math.Max(0f, state.Remaining - dt);
                if (remaining > 0f) _figureActions[i] = state with { Remaining = remaining };
                else { _finishedFigureActionSequences[i] = state.Sequence; _figureActions[i] = default; CollectionDirty = FigureCollectionDirty = true; }
            }
        }

        /// <summary>
        /// Returns copies of the active states in figure-index order. Empty slots are skipped.
        /// </summary>
        public List<FigureActionState> CaptureFigureActionStates()
        {
            var states = new List<FigureActionState>();
            foreach (var state in _figureActions) if (state.HasValue) states.Add(state.Value);
            return states;
        }

        /// <summary>
        /// A lower sequence is refused only after a first snapshot has been accepted. An equal
        /// sequence is allowed, so a resent snapshot can still refine Remaining. Any invalid entry
        /// rejects the whole snapshot, and the return value tells whether it was adopted.
        /// </summary>
        public bool ApplyNetworkFigureActions(int sequence, IReadOnlyList<FigureActionState> states)
        {
            if (sequence < 0 || states == null || states.Count > MaxFigureActionSlots
                || (_receivedFigureActionState && sequence < _figureActionSequence))
                return false;
            // Validate the complete snapshot before mutating anything.
            ulong incomingSlots = 0;
            foreach (var state in states)
            {
                var definitions = Models.GetWorldFigureActions(state.FigureIndex);
                // Each entry must have an index in range that appears once, a found figure, a
                // valid action, a sequence from 1 up to the snapshot sequence, an invoker slot
                // from 1 to 256, finite times, a duration within 0.001 of its definition, and 0 <
                // Remaining ≤ Duration. It must also not reuse the current action's sequence for a
                // different action.
                if (state.FigureIndex < 0 || state.FigureIndex >= FiguresTotal || (incomingSlots & (1UL << state.FigureIndex)) != 0
                    || !IsFigureFound(state.FigureIndex) || state.ActionIndex < 0 || state.ActionIndex >= definitions.Count
                    || state.Sequence <= 0 || state.Sequence > sequence || state.InvokerSlot < 1
                    || state.InvokerSlot > 256 || !float.IsFinite(state.Duration) || !float.IsFinite(state.Remaining)
                    || MathF.Abs(state.Duration - definitions[state.ActionIndex].Duration) > 0.001f
                    || state.Remaining <= 0f || state.Remaining > state.Duration
                    || (_figureActions[state.FigureIndex] is { } current && current.Sequence == state.Sequence
                        && current.ActionIndex != state.ActionIndex))
                    return false;
                // Setting the figure's bit makes a second entry for the same figure fail the
                // duplicate test above.
                incomingSlots |= 1UL << state.FigureIndex;
            }

            // This bitmask of the slots active before the update is compared at the end to decide
            // whether the dirty flags are raised.
            ulong oldSlots = 0;
            for (int i = 0; i < _figureActions.Length; i++) if (_figureActions[i].HasValue) oldSlots |= 1UL << i;
            int oldSequence = _figureActionSequence;
            // A slot missing from the snapshot counts as finished. Its sequence is recorded so
            // that a later delayed snapshot still carrying it is skipped below.
            for (int i = 0; i < _figureActions.Length; i++) if ((incomingSlots & (1UL << i)) == 0 && _figureActions[i] is { } removed)
            {
                _finishedFigureActionSequences[i] = removed.Sequence;
                _figureActions[i] = default;
            }
            foreach (var state in states)
            {
                // A state whose sequence is not above the figure's last finished one is ignored.
                // Example: finished 7 and incoming 7 is skipped, while incoming 8 starts a new
                // action.
                if (state.Sequence <= _finishedFigureActionSequences[state.FigureIndex]) continue;
                var value = state;
                // A change means the slot was empty or held a different sequence, so this is an
                // action not seen before.
                bool changed = !_figureActions[state.FigureIndex].HasValue || _figureActions[state.FigureIndex].Value.Sequence != state.Sequence;
                // A resent snapshot of the same action keeps the further-progressed time: a delayed packet must not rewind it.
                if (_figureActions[state.FigureIndex] is { Sequence: var activeSequence } previous && activeSequence == state.Sequence)
                    value = state with { Remaining = Math.Min(previous.Remaining, state.Remaining) };
                _figureActions[state.FigureIndex] = value;
                // Only a newly seen action that is still near its start plays its horn.
                if (changed && value.Progress < 0.12f) PlayFigureCarHorn(state.FigureIndex, Models.GetWorldFigureActions(state.FigureIndex)[state.ActionIndex]);
                // The cooldown runs 0.6 s past the action's remaining time. Example: Remaining 1.5
                // gives a cooldown of 2.1.
                _figureActionCooldowns[state.FigureIndex] = value.Remaining + 0.6f;
            }
            _figureActionSequence = sequence;
            _receivedFigureActionState = true;
            ulong incoming = 0;
            for (int i = 0; i < _figureActions.Length; i++) if (_figureActions[i].HasValue) incoming |= 1UL << i;
            // A resend with the same slots and the same sequence leaves the flags alone, even if
            // Remaining changed.
            if (oldSlots != incoming || oldSequence != sequence)
                FigureCollectionDirty = CollectionDirty = true;
            return true;
        }

        /// <summary>
        /// After this reset the next snapshot is accepted at any sequence, because no state has
        /// been received yet.
        /// </summary>
        private void BeginFigureActionNetworkSession()
        {
            Array.Clear(_figureActions);
            Array.Clear(_figureActionCooldowns);
            Array.Clear(_finishedFigureActionSequences);
            _receivedFigureActionState = false;
            _figureActionSequence = 0;
            ResetFigureActionRequestSession();
        }

        /// <summary>
        /// Builds a car's footprint on the XZ plane as an oriented rectangle. The model envelope is
        /// built once per model, scaled, and its centre offset is turned by yaw. Forward is (sin
        /// yaw, cos yaw), the same heading MoveFigureCar drives along. At yaw 0, right is (1,0),
        /// forward is (0,1), and the centre is the position plus (cx, cz).
        /// </summary>
        private static FigureCarHull FigureCarBounds(Entity entity, Vector3 position, float yaw)
        {
            var local = FigureCarModelEnvelopes.GetValue(entity.Model, model => new FigureCarModelBounds(model));
            var centre = local.Middle * entity.Scale;
            var half = local.Half * entity.Scale;
            var right = new Vector2(MathF.Cos(yaw), -MathF.Sin(yaw));
            var forward = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
            return new FigureCarHull(new Vector2(position.X, position.Z) + right * centre.X + forward * centre.Z,
                new Vector2(half.X, half.Z), right, forward);
        }

        /// <summary>
        /// This is a separating-axis test on one unit axis. A result of zero or more means the
        /// hulls are apart on that axis. A negative result is the overlap depth, including a 0.08 m
        /// margin. Example: two axis-aligned hulls with half X of 1 each and centres 2.5 apart
        /// along X give a reach of 2.08 and a gap of 0.42.
        /// </summary>
        private static float FigureCarGapOn(in FigureCarHull body, in FigureCarHull obstacle, Vector2 axis)
        {
            float bodyReach = MathF.Abs(Vector2.Dot(body.Right, axis)) * body.Half.X
                + MathF.Abs(Vector2.Dot(body.Forward, axis)) * body.Half.Y
                + MathF.Abs(Vector2.Dot(obstacle.Right, axis)) * obstacle.Half.X
                + MathF.Abs(Vector2.Dot(obstacle.Forward, axis)) * obstacle.Half.Y + 0.08f;
            return MathF.Abs(Vector2.Dot(obstacle.Centre - body.Centre, axis)) - bodyReach;
        }

        /// <summary>
        /// Returns the first non-negative axis gap, which means the hulls are separated. Otherwise
        /// it returns the largest negative gap across all four axes, which is the shallowest
        /// penetration.
        /// </summary>
        private static float FigureCarGap(in FigureCarHull body, in FigureCarHull obstacle)
        {
            // The transverse axes come first: in a queue they are the minimal separating axes, while every
            // forward-vs-forward projection stacks both roofs and turns legitimate touching into a false clash.
            var side = FigureCarGapOn(in body, in obstacle, body.Right);
            if (side >= 0f) return side;
            var end = FigureCarGapOn(in body, in obstacle, body.Forward);
            if (end >= 0f) return end;
            // The largest negative gap so far is kept so that the final result is the smallest
            // overlap.
            float gap = MathF.Max(side, end);
            side = FigureCarGapOn(in body, in obstacle, obstacle.Right);
            if (side >= 0f) return side;
            gap = MathF.Max(gap, side);
            return MathF.Max(gap, FigureCarGapOn(in body, in obstacle, obstacle.Forward));
        }

        /// <summary>
        /// WedgeAnchor and WedgeSeconds track how long the car has stayed near one point while the
        /// driver presses throttle. Moving more than 1.5 m (2.25 squared) from the anchor restarts
        /// the count.
        /// </summary>
        private void FreeWedgedFigureCar(FigureCarPilot pilot, Entity car, float forward, float dt)
        {
            // Bumper cars are meant to push each other; they are never moved out of a jam.
            if (World.PartWorld == null || IsBrickBumperCar(pilot.Index)) return;
            if (Vector3.DistanceSquared(car.Pos, pilot.WedgeAnchor) > 2.25f)
            {
                pilot.WedgeAnchor = car.Pos;
                pilot.WedgeSeconds = 0f;
                return;
            }
            // Time with no throttle input does not count towards being stuck.
            if (forward == 0f) return;
            pilot.WedgeSeconds += dt;
            if (pilot.WedgeSeconds < 5f) return;
            // Backoff sampling is a deterministic, coordinate-ordered search 2..24 m away, so every peer converges.
            pilot.WedgeSeconds = 0f;
            // The timer is zeroed before these checks. So if the car can still drive 3 m, or no
            // spot is found, the next attempt comes only after another five seconds of throttle.
            if (FigureCarCanDriveAway(car, car.Pos, 3f) || !TryFigureCarFreeSpot(car, out var spot)) return;
            car.Pos = pilot.WedgeAnchor = spot;
            // The vehicle AABB must occupy the same new spot.  Otherwise the first collision correction back
            // into that slot uses the old bounds.
            car.MarkPartGrounded(World);
            // Speed is zeroed so the car does not keep its old speed into the new spot.
            pilot.Speed = 0f;
            // Only a pilot on peer 1 gets the status message.
            if (pilot.Peer == 1) LastCraft = "🚗 Je zat klem, dus je rijdt verder vanaf een vrij plekje vlakbij.";
        }

        /// <summary>
        /// Walks in 0.18 m steps. Each step needs a ground pose and a body that clears other figure
        /// bodies, and the car moves on only while both hold. Example: 3 m needs 17 clear steps in
        /// a row (16 give only 2.88 m). Forward is tried first; backward restarts from the original
        /// point.
        /// </summary>
        private bool FigureCarCanDriveAway(Entity car, Vector3 from, float metres)
        {
            // Probe forward and backward along the heading for a contiguous run of clear ground.
            var step = new Vector3(MathF.Sin(car.Yaw), 0f, MathF.Cos(car.Yaw)) * 0.18f;
            foreach (float direction in new[] { 1f, -1f })
            {
                var position = from;
                float contiguous = 0f;
                while (contiguous < metres
                    && car.TryPartGroundPose(World, position + step * direction, position.Y, 1.05f, 1.05f, out var next)
                    && FigureCarSpaceClear(car, next, car.Yaw))
                {
                    position = next;
                    contiguous += 0.18f;
                }
                if (contiguous >= metres) return true;
            }
            return false;
        }

        /// <summary>
        /// Candidate spots are checked in a fixed order, by reach from 2 m to
        /// FigureCarFreeSpotReach, then by bearing from +Z. The count of bearings is max(8,
        /// reach×3): reach 2 gives 8 and reach 10 gives 30. The first spot passing every check
        /// wins. The ground search here allows a 3 m drop, and the spot must also leave room to
        /// drive 6 m away.
        /// </summary>
        private bool TryFigureCarFreeSpot(Entity car, out Vector3 spot)
        {
            spot = default;
            // Rings of growing radius; a spot counts only if the body fits there and can drive away from it.
            for (int reach = 2; reach <= FigureCarFreeSpotReach; reach++)
            {
                int steps = Math.Max(8, reach * 3);
                for (int step = 0; step < steps; step++)
                {
                    float bearing = MathF.PI * 2f * step / steps;
                    var position = car.Pos + new Vector3(MathF.Sin(bearing), 0f, MathF.Cos(bearing)) * reach;
                    if (car.TryPartGroundPose(World, position, car.Pos.Y, 1.05f, 3f, out var next)
                        && FigureCarSpaceClear(car, next, car.Yaw)
                        && car.PlayerSpaceIsClear(next, car.Yaw, next, car.Yaw, false)
                        && FigureCarCanDriveAway(car, next, 6f))
                    { spot = next; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Only world figures and transports within 3 m of height and 12 m of distance are
        /// compared. The car's current-pose hull is built lazily, once, and only when some overlap
        /// appears.
        /// </summary>
        private bool FigureCarSpaceClear(Entity car, Vector3 position, float yaw)
        {
            var body = FigureCarBounds(car, position, yaw);
            FigureCarHull comparison = default;
            bool comparisonReady = false;
            foreach (var other in Entities)
            {
                if (car == other || (!Models.IsWorldFigure(other.Model) && !CityTransportCatalog.IsTransport(other.Model))
                    || MathF.Abs(other.Pos.Y - position.Y) > 3f || Vector3.DistanceSquared(other.Pos, position) > 12f * 12f)
                    continue;
                var obstacle = FigureCarBounds(other, other.Pos, other.Yaw);
                float gap = FigureCarGap(in body, in obstacle);
                if (gap >= 0f) continue;
                if (!comparisonReady) { comparison = FigureCarBounds(car, car.Pos, car.Yaw); comparisonReady = true; }
                float currentGap = FigureCarGap(in comparison, in obstacle);
                // Two bodies already interpenetrating must be able to drive themselves apart; otherwise they can
                // arrive overlapping and freeze each other forever.  Any new contact, or any movement into deeper
                // penetration, is rejected.
                if (currentGap >= 0f || gap <= currentGap + 0.000005f) return false;
            }
            return true;
        }

        /// <summary>Whether a local player's figure car uses the cockpit view.  A per-screen UI choice only; it is
        /// not networked.</summary>
        public bool FigureCarCockpitForLocal(int local) =>
            local == 1 ? CockpitView : local >= 2 && local <= 4 && _figureCarLocalCockpit[local - 1];

        /// <summary>
        /// Returns the figure index of the car driven by local seat 1–4, or -1. A LAN client reads
        /// the server's car states. While an exit-home request (action 3) newer than the last reply
        /// is pending, the client already reports no car. A host searches its own pilots for peer
        /// 1.
        /// </summary>
        public int FigureCarForLocal(int local)
        {
            if (local < 1 || local > 4) return -1;
            if (LanClientActive)
            {
                var pending = _figureCarInputs[local - 1];
                if (pending.Action == 3 && pending.ActionSequence > _figureCarReplySequences[local - 1])
                    return -1;
                foreach (var state in _receivedFigureCars.Values)
                    if (state.OwnerPeer == LanLocalSlot && state.OwnerLocal == local) return state.FigureIndex;
                return -1;
            }
            foreach (var pilot in _figureCarPilots.Values) if (pilot.Peer == 1 && pilot.Local == local) return pilot.Index;
            return -1;
        }

        public bool InFigureCar => FigureCarForLocal(1) >= 0;

        // Save beside the car when a dismount spot is free; otherwise the player's own position.
        public System.Numerics.Vector3 FigureCarSavePosition =>
            InFigureCar && FigureEntity(FigureCarForLocal(1)) is { } car && TryFigureCarDismountSpot(car, out var spot) ? spot : Player.Position;

        /// <summary>
        /// A car is occupied when this simulation has a pilot for it, or when on a LAN client the
        /// server reports an owner peer above zero.
        /// </summary>
        public bool IsFigureCarOccupied(int index) => _figureCarPilots.ContainsKey(index)
            || (LanClientActive && _receivedFigureCars.TryGetValue(index, out var received) && received.OwnerPeer > 0);

        public float FigureCarSpeed(int local = 1)
        {
            int index = FigureCarForLocal(local);
            // An index of -1 simply misses both lookups, so the speed is 0.
            return _figureCarPilots.TryGetValue(index, out var pilot) ? pilot.Speed
                : _receivedFigureCars.TryGetValue(index, out var received) ? received.Speed : 0f;
        }

        public int NearbyBoardableFigureCar(int local = 1) => NearestFigureCar(PlayerByIndex(local).Position);

        /// <summary>
        /// A car must be within 4.5 m (20.25 squared) and within 2 m of height. City buses use
        /// their own boarding distance. A later car replaces the best only if strictly closer, so
        /// on a tie the lower index stays.
        /// </summary>
        private int NearestFigureCar(Vector3 from)
        {
            if (RaceCountdownBlocksMovement) return -1;
            int result = -1;
            float nearest = 20.25f;
            // Pick the nearest found, activity or town-transport car within reach and in sight.
            for (int i = FigureCatalog.CarsStart; i < DriveableCarLimit; i++)
            {
                if (!IsFigureFound(i) && !IsBrickActivityCar(i) && !IsCityTransport(i)) continue;
                if (IsFigureCarOccupied(i)) continue; // One driver per car.
                var car = FigureEntity(i); if (car == null || MathF.Abs(car.Pos.Y - from.Y) > 2f) continue;
                float score = IsCityBus(i) ? CityBusBoardingDistanceSquared(from, car) : Vector3.DistanceSquared(car.Pos, from);
                // The sight ray is cast only for cars that beat the current best, which keeps the
                // number of ray casts down.
                if (score >= nearest || !FigureSightLineClear(from, car)) continue;
                nearest = score; result = i;
            }
            // A closer boardable vehicle takes priority over a figure car.
            if (result >= 0 && NearestBoardableVehicle(from, out float vehicleNearest) >= 0 && vehicleNearest < nearest) return -1;
            return result;
        }

        /// <summary>Boarding needs a clear line from the player's eye to the car.  The ray stops just short of the
        /// car so that the car's own solids do not block it.</summary>
        private bool FigureSightLineClear(Vector3 from, Entity entity)
        {
            var eye = from + new Vector3(0f, 1.5f, 0f);
            var target = entity.Pos + new Vector3(0f, 0.65f * entity.Scale, 0f) - eye;
            float distance = target.Length();
            if (distance < 0.05f) return true;
            // Example: at a distance of 3 m the ray covers 2.6 m. Very short rays are floored at
            // 0.05 m.
            return !VoxelRay.Cast(World, eye, target / distance, MathF.Max(0.05f, distance - 0.4f)).Hit;
        }

        /// <summary>
        /// Returns true while this seat drives a car or toggled this frame. Seats 2–4 keep their
        /// own cockpit flag; seat 1 uses CockpitView.
        /// </summary>
        private bool HandleFigureCarFrame(int local, in FrameInput frame, float dt)
        {
            int carIndex = FigureCarForLocal(local);
            if (carIndex >= 0 && local > 1 && frame.CycleCameraView) _figureCarLocalCockpit[local - 1] = !_figureCarLocalCockpit[local - 1];
            // While driving, the toggle always means exit; on foot the cheap checks run before the car search.
            bool enterable = carIndex >= 0 || (!IsThemeParkRider(local) && !ThemeParkRideRequestPending(local)
                && LocalVehicleIndex(local) < 0
                && (local != 1 || MountedIndex < 0) && NearbyBoardableFigureCar(local) >= 0);
            bool toggled = frame.MountToggle && enterable;
            if (LanClientActive)
            {
                var input = _figureCarInputs[local - 1];
                input.LocalSlot = local; input.Pos = PlayerByIndex(local).Position;
                input.MoveF = frame.MoveF; input.MoveS = frame.MoveS;
                if (toggled || (frame.WarpHome && carIndex >= 0))
                {
                    // Each request gets a new ActionSequence, which FigureCarForLocal compares
                    // with the server's reply sequence. The action codes are 1 to board, 2 to exit
                    // and 3 to exit home.
                    input.ActionSequence++;
                    input.Action = frame.WarpHome ? 3 : carIndex >= 0 ? 2 : 1;
                    input.FigureIndex = carIndex >= 0 ? carIndex : NearbyBoardableFigureCar(local);
                    LastCraft = carIndex >= 0 ? "Uitstappen aangevraagd…" : "Instappen aangevraagd…";
                }
                _figureCarInputs[local - 1] = input;
                // The client moves nothing itself; it only keeps the player and camera on the car
                // the server reports.
                if (carIndex >= 0) FollowFigureCar(local, dt, in frame);
                return carIndex >= 0 || toggled;
            }
            // Going home forces the release, so it works at any speed and without a dismount spot.
            if (frame.WarpHome && carIndex >= 0) ReleaseFigureCar(carIndex, true);
            else if (toggled)
            {
                if (carIndex >= 0) ReleaseFigureCar(carIndex);
                else
                {
                    int figure = NearbyBoardableFigureCar(local);
                    // A car whose figure is in the middle of an action cannot be boarded.
                    if (figure >= 0 && !IsFigurePerformingAction(FigureEntity(figure)))
                    {
                        // NearbyBoardableFigureCar skips occupied cars, so this index is never
                        // already a key when Add runs.
                        _figureCarPilots.Add(figure, new FigureCarPilot { Index = figure, Peer = 1, Local = local, Actor = PlayerByIndex(local) });
                        AlignFigureCarCamera(local, FigureEntity(figure));
                        // Player 1 leaves any mount and starts in the chase view with a fresh
                        // camera blend.
                        if (local == 1) { MountedIndex = -1; CockpitView = false; _camBlendT = 0f; }
                        LastCraft = "🚗 In " + FigureCarDisplayName(figure) + "! Voor/achter = gas/rem · links/rechts = sturen · C camera · X na stoppen";
                    }
                    else LastCraft = "Wacht even tot de actie klaar is, en druk X om te rijden.";
                }
            }
            // The car is looked up again after boarding or exiting, so a new car drives in the
            // same frame and a released one does not.
            carIndex = FigureCarForLocal(local);
            if (carIndex >= 0 && _figureCarPilots.TryGetValue(carIndex, out var pilot))
            {
                PlayerByIndex(local).ClearSeatedPose();
                MoveFigureCar(pilot, frame.MoveF, frame.MoveS, dt);
                FollowFigureCar(local, dt, in frame);
            }
            return carIndex >= 0 || toggled;
        }

        /// <summary>
        /// Inputs are clamped first. Full throttle aims for 12 m/s forward or 4 m/s in reverse, and
        /// bumper cars are held to -3…6. Speed eases toward the target at 11 m/s² when coasting and
        /// at 7 m/s² when pressing, but a bumper car in a bounce ignores input. The turn rate
        /// scales with speed up to 1.4 rad/s at 5 m/s, and the turn reverses when the car reverses.
        /// Example: at 2.5 m/s, full steer and dt 0.1, the car turns 0.07 rad.
        /// </summary>
        private void MoveFigureCar(FigureCarPilot pilot, float forward, float steering, float dt)
        {
            var entity = FigureEntity(pilot.Index); if (entity == null) { _figureCarPilots.Remove(pilot.Index); return; }
            var previousPosition = entity.Pos;
            // Clients send raw float bits.  Never let NaN/Infinity, >1 magnitudes or a giant dt move a figure body.
            dt = float.IsFinite(dt) ? Math.Clamp(dt, 0f, 0.1f) : 0f;
            forward = float.IsFinite(forward) ? Math.Clamp(forward, -1f, 1f) : 0f; steering = float.IsFinite(steering) ? Math.Clamp(steering, -1f, 1f) : 0f;
            // During a race countdown no figure car moves.
            if (RaceCountdownBlocksMovement) { pilot.Speed = 0f; forward = steering = 0f; }
            float target = forward > 0f ? 12f * forward : 4f * forward;
            bool bumperCar = IsBrickBumperCar(pilot.Index);
            if (bumperCar) target = Math.Clamp(target, -3f, 6f);
            if (!bumperCar || !_brickBumperBounceUntil.TryGetValue(pilot.Index, out float brickBounce) || brickBounce <= _brickActivityClock)
                pilot.Speed = MoveTowards(pilot.Speed, target, (forward == 0f ? 11f : 7f) * dt);
            float collisionSpeed = pilot.Speed;
            bool cliffRules = World.CustomLandscape;
            float chassis = cliffRules ? 1.05f : 1.05f;
            // A custom landscape allows the drop OwnCityCarDrop; any other world allows 1.05.
            float cliffDrop = cliffRules ? OwnCityCarDrop : 1.05f;
            if (cliffRules) entity.TerrainClearance = chassis;
            float oldYaw = entity.Yaw, targetYaw = oldYaw + steering * Math.Clamp(pilot.Speed / 5f, -1f, 1f) * 1.4f * dt;
            // Load the area around the car before movement and collision decisions query it.
            World.EnsureArea((int)entity.Pos.X - 10, (int)entity.Pos.Z - 10,
                (int)entity.Pos.X + 10, (int)entity.Pos.Z + 10);
            // Other players' avatars, other drivers and validated remote seekers block the car.
            var avatars = new List<Vector3>();
            // The blocking positions are the other local seats, remote pilots' actors and
            // validated seekers other than this pilot's own.
            for (int p = 1; p <= LocalPlayers; p++) if (pilot.Peer != 1 || pilot.Local != p) avatars.Add(PlayerByIndex(p).Position);
            foreach (var other in _figureCarPilots.Values) if (other.Peer != 1 && other != pilot) avatars.Add(other.Actor.Position);
            foreach (var remote in _validatedFigureSeekers)
                if (remote.Peer != pilot.Peer || remote.LocalSlot != pilot.Local) avatars.Add(remote.Pos);
            entity.SetPlayerObstacles(avatars.ToArray(), avatars.Count, false);
            // A turn is kept only if ground, other bodies and players are all clear at the new
            // yaw; otherwise the old heading stays.
            if (entity.IsGroundPoseSafe(World, entity.Pos, targetYaw, cliffDrop)
                && FigureCarSpaceClear(entity, entity.Pos, targetYaw)
                && entity.PlayerSpaceIsClear(entity.Pos, targetYaw, entity.Pos, oldYaw, true)) entity.Yaw = targetYaw;
            float yaw = entity.Yaw;
            if (MathF.Abs(pilot.Speed) > 0.02f)
            {
                var before = entity.Pos;
                var move = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw)) * pilot.Speed * dt;
                // Move in short substeps so that no single step skips past an obstacle.
                int substeps = Math.Max(1, (int)MathF.Ceiling(move.Length() / 0.18f));
                // Moving is true only if at least one substep actually moved the car.
                entity.Moving = false;
                // Example: 12 m/s over 0.1 s is 1.2 m, which gives ceil(1.2/0.18) = 7 substeps.
                // The loop stops at the first blocked substep.
                for (int i = 0; i < substeps; i++)
                {
                    if (!FigureCarSpaceClear(entity, entity.Pos + move / substeps, yaw)
                        || !entity.TryMoveOnDryGround(World, move / substeps, chassis, cliffDrop, true, true)) break;
                    entity.Moving = true;
                }
                entity.Yaw = yaw;
                float distance = Vector3.Distance(before, entity.Pos);
                // A car that covered less than its full distance was blocked, so its speed drops
                // to zero. The 0.002 m margin absorbs rounding.
                if (distance + 0.002f < MathF.Abs(pilot.Speed) * dt) pilot.Speed = 0f;
                // Phase advances 4 per metre, with a sign that follows the direction of travel.
                if (distance > 0.00001f) entity.Phase += distance * 4f * MathF.Sign(pilot.Speed);
            }
            else entity.Moving = false;
            FreeWedgedFigureCar(pilot, entity, forward, dt);
            // The bumper check gets the speed from before the move, because the block check above
            // may have zeroed it.
            ResolveBrickBumperCollision(pilot, entity, previousPosition, collisionSpeed);
            pilot.Actor.Position = FigureCarDriverPosition(pilot.Index, entity);
            if (IsCityTransport(pilot.Index)) pilot.Actor.SetSeatedPose(pilot.Actor.Position, entity.Yaw);
            pilot.Actor.Velocity = Vector3.Zero; pilot.Actor.Flying = pilot.Actor.Swimming = false;
        }

        /// <summary>
        /// Steps toward the target without passing it. Example: 10 toward 12 with a delta of 0.7
        /// gives 10.7; with a delta of 3 it gives 12.
        /// </summary>
        private static float MoveTowards(float value, float target, float delta)
        {
            return value < target ? MathF.Min(value + delta, target) : MathF.Max(value - delta, target);
        }

        /// <summary>
        /// Model-space envelopes of the figure-car models, built once per model.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Model, FigureCarModelBounds> FigureCarModelEnvelopes = new();

        /// <summary>
        /// On boarding, the view turns to the car's heading and looks slightly down.
        /// </summary>
        private void AlignFigureCarCamera(int local, Entity? car)
        {
            if (car == null) return;
            // The camera is taken by reference, so the settings write straight into the stored
            // drive camera. The pitch of -0.2 is in radians.
            ref Camera camera = ref TownDriveCamera(local);
            camera.Yaw = car.Yaw;
            camera.Pitch = -0.2f;
            camera.Roll = 0f;
        }

        /// <summary>
        /// Puts the view at the driver's eyes in the cockpit view, or behind and above the car,
        /// along the current view direction, in the chase view.
        /// </summary>
        private void SetFigureCarCamera(int local, Entity car)
        {
            ref Camera camera = ref TownDriveCamera(local);
            camera.Roll = 0f;
            if (FigureCarCockpitForLocal(local))
            {
                camera.Eye = PlayerByIndex(local).Eye;
                return;
            }
            Vector3 target = car.Pos + Vector3.UnitY * 1.2f;
            // The chase eye sits 6 m back along the current view direction and 0.8 m above a point
            // 1.2 m over the car, so it follows where the player looks rather than the car's
            // heading.
            camera.Eye = target - camera.Forward * 6f + Vector3.UnitY * 0.8f;
        }

        /// <summary>
        /// Pins the player to the driver seat with no velocity, flying or swimming, and sets the
        /// seated pose on transports. Returns early when no car entity exists for this seat.
        /// </summary>
        private void FollowFigureCar(int local, float dt, in FrameInput frame)
        {
            int index = FigureCarForLocal(local);
            var entity = FigureEntity(index);
            if (entity == null) return;
            var player = PlayerByIndex(local);
            player.Position = FigureCarDriverPosition(index, entity);
            if (IsCityTransport(index))
                player.SetSeatedPose(player.Position, entity.Yaw);
            player.Velocity = Vector3.Zero;
            player.Flying = player.Swimming = false;
            // Split-screen player 2 keeps free look; players 3 and 4 follow the car's heading.
            if (local > 1)
            {
                if (local == 2) Camera2.AddLook(frame.LookYaw, frame.LookPitch);
                else if (local == 3) Camera3.Yaw = entity.Yaw;
                else Camera4.Yaw = entity.Yaw;
            }
            SetFigureCarCamera(local, entity);
        }

        /// <summary>
        /// Returns where the driver ends up. With no pilot it returns player 1's position, and a
        /// refused exit returns the actor's current position. The pilot is removed only when the
        /// exit succeeds.
        /// </summary>
        private Vector3 ReleaseFigureCar(int index, bool force = false)
        {
            if (!_figureCarPilots.TryGetValue(index, out var pilot)) return Player.Position;
            // A moving car must stop before a normal exit; a forced release exits at any speed.
            if (!force && MathF.Abs(pilot.Speed) > 0.5f)
            {
                LastCraft = "🚗 Laat gas los om te stoppen; druk daarna X om veilig uit te stappen.";
                return pilot.Actor.Position;
            }
            var entity = FigureEntity(index);
            Vector3 spot = pilot.Actor.Position;
            // When the car entity is gone, the driver stays at the actor's current position.
            if (entity != null && !TryFigureCarDismountSpot(entity, out spot))
            {
                if (!force)
                {
                    LastCraft = "🚗 Geen vrije plek om uit te stappen. Rij iets naar open, droge grond.";
                    return pilot.Actor.Position;
                }
                // A forced exit with no free spot beside the car falls back to the world's spawn
                // point.
                spot = Gen.Spawn();
            }
            if (entity != null) entity.Moving = false;
            pilot.Actor.Position = spot; pilot.Actor.Velocity = Vector3.Zero; pilot.Actor.Flying = false;
            pilot.Actor.ClearSeatedPose();
            _figureCarPilots.Remove(index);
            LastCraft = "🚗 Uit " + FigureCarDisplayName(index) + " gestapt!";
            return spot;
        }
    }
}
