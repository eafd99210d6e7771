/*
 * Moves scripted town actors onto and off ride seats, sends them on short strolls, and replicates
 * their state over the network. A rider joins the ride's queue and walks to its queue spot. It
 * then reserves a free seat while the ride is stopped, walks into that seat and commits. From then
 * on it follows the seat frame every update until the ride allows it to leave, and it walks to the
 * exit. Reservations live in `_miniNpcSeats`, keyed by actor key, and queue order lives in
 * `_miniQueues`; `ReleaseMiniSeat` clears both. Capture packs poses, props, doors, seats and the
 * clocks of occupied rides into one frame, and Apply checks the whole frame before it overwrites
 * local state.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace ValteTor.Core;

public sealed partial class World
{
    /// <summary>
    /// Succeeds only for the actor at the head of its ride's queue, and only while fewer than 256
    /// seats are reserved across all rides. It takes the first free seat whose foot position lies
    /// within 8 units of the actor and has a clear path to it. A repeat call for an actor that
    /// already holds a seat returns true without changing anything.
    /// </summary>
    private bool TryReserveMiniSeat(MiniStoryState state)
    {
        if (_miniNpcSeats.ContainsKey(state.Id.Key)) return true;
        if (_miniNpcSeats.Count >= 256) return false;
        // A missing or empty queue fails here, as does any actor that is not first in line.
        if (!_miniQueues.TryGetValue(state.RideBuilding, out var ride) || ride.Count == 0 || ride[0] != state.Id.Key) return false;
        // `&&` binds tighter than `||`, so only a motion ride that is currently running is
        // rejected; a stopped motion ride may be boarded.
        var home = _rides.Find(r => r.Building == state.RideBuilding); if (home is null || home.Motion && home.Running) return false;
        if (home.Imported is { ClosedLoop: false } && !ImportedShuttleAtHome(home)) return false;
        if (home.ImportedPlatforms is not null && ImportedTrainStopIndex(home) != 0) return false;
        // On motion rides every train is searched. On other rides only trains with a positive
        // `Wait` are searched, and a train index past the end of `home.Trains` is skipped.
        for (int train = 0; train < home.Ride.Trains.Length; train++)
            if (home.Motion || train < home.Trains.Length && !(home.Trains[train].Wait <= 0f))
                for (int car = 0; car < home.Ride.Trains[train].Length; car++)
                {
                    // Cable cars are offered only while they sit at a stop.
                    if (!home.Motion && home.Mode == RealTownRide.Cable &&
                        !AtStop(home, home.Trains[train].Distance - home.Trains[train].Offsets[car], out _)) continue;
                    var item = home.Car(train, car);
                    for (int seat = 0; seat < item.Seats.Length; seat++)
                    {
                        // A seat is skipped if it is marked taken, already reserved by another
                        // actor, or absent from the imported train.
                        if (item.Seats[seat].Taken || SeatTaken(home, train, car, seat) || !ImportedTrainSeatExists(home, car, seat)) continue;
                        SeatFrame(home, train, car, item.Seats[seat], out var f, out _, out var up);
                        // Seat frames give the hip, while `At` is the foot, so the seat point is
                        // lowered by the hip height along the seat's up vector.
                        f -= up * state.RideHipHeight;
                        // 64 is a squared distance, so the seat must lie within 8 units of the
                        // actor.
                        if (Vector3.DistanceSquared(f, state.At) > 64 || !MiniClear(state.At, f, home.Building, null, true)) continue;
                        // `From` stores the train distance at reservation; `UpdateMiniRideRiders`
                        // and `MiniRideComplete` compare against it. Motion rides store 0.
                        _miniNpcSeats.Add(state.Id.Key, new() { Actor = state.Id.Key, Ride = home, Train = train,
                            Car = car, Seat = seat, From = home.Motion ? 0 : home.Trains[train].Distance, ReservedAt = _miniSeconds });
                        // Holds the ride for at least 12 seconds while the actor walks over; `Max`
                        // never shortens a longer wait that is already set. The per-train wait is
                        // used only when `HoldImportedTrain` declines.
                        if (home.Motion) home.Wait = MathF.Max(home.Wait, 12f);
                        else if (!HoldImportedTrain(home, 12f, true)) home.Trains[train].Wait = MathF.Max(home.Trains[train].Wait, 12f);
                        return true;
                    }
                }
        return false;
    }

    /// <summary>
    /// Returns true once the actor is committed to a seat. With no seat yet, the actor walks to its
    /// queue spot and tries to reserve when within 0.1 units. With a seat, it walks to the seat and
    /// commits.
    /// </summary>
    private bool AdvanceMiniBoard(MiniStoryState state, float dt, bool nearby)
    {
        JoinMiniQueue(state);
        if (!_miniNpcSeats.TryGetValue(state.Id.Key, out var seat))
        {
            var spot = MiniQueueSpot(state);
            if (Vector3.Distance(state.At, spot) <= 0.1f)
            {
                if (!TryReserveMiniSeat(state)) { state.Action = TownStoryAction.Wait; return false; }
                seat = _miniNpcSeats[state.Id.Key];
            }
            else
            {
                // The actor waits in place if the path to the spot is blocked or the spot has no
                // ground under it.
                if (!MiniClear(state.At, spot, -1, null, false) || !MiniGround(spot)) { state.Action = TownStoryAction.Wait; return false; }
                var move = spot - state.At;
                var distance = move.Length();
                // Distance exceeds 0.1 in this branch, so the division below never divides by
                // zero. A nearby actor moves at most `MiniStrollSpeed * dt` per call, while a
                // distant one covers the whole gap at once.
                var travel = nearby ? MathF.Min(distance, MiniStrollSpeed * dt) : distance;
                state.At += move / distance * travel;
                MiniWalkingFacing(state, move / distance);
                state.Action = TownStoryAction.Walk;
                PutMiniCell(state);
                return false;
            }
        }
        if (seat.Committed) return true;
        // The reservation is dropped if it is more than 15 seconds old, for example one reserved
        // at 100 and checked at 115.5. It is also dropped if the ride left without the actor: a
        // motion ride started running, or a train's wait ran out.
        if (_miniSeconds - seat.ReservedAt > 15 || (seat.Ride.Motion ?
            seat.Ride.Running : seat.Ride.Trains[seat.Train].Wait <= 0)) { ReleaseMiniSeat(state.Id.Key); return false; }
        SeatFrame(seat.Ride, seat.Train, seat.Car, seat.Ride.Car(seat.Train, seat.Car).Seats[seat.Seat], out var at, out var forward, out var up);
        at -= up * state.RideHipHeight;
        var step = at - state.At; var distance2 = step.Length();
        state.Action = TownStoryAction.Board; state.Stage = TownStoryStage.Boarding;
        // Actors that are not nearby, or that are within 0.025 units of the seat, snap straight
        // into it.
        if (distance2 > 0.025f && nearby)
        {
            state.At += step / distance2 * MathF.Min(distance2, MiniStrollSpeed * dt);
            MiniWalkingFacing(state, step / distance2); PutMiniCell(state); return false;
        }
        state.At = at; state.Forward = forward; state.Up = up; state.Visible = true;
        seat.Committed = true;
        // Leaving the queue here makes the next actor its head, so that actor can reserve on its
        // next call.
        _miniQueues[state.RideBuilding].Remove(state.Id.Key);
        // Once seated, the hold is cut to at most 2.5 seconds so the ride can depart soon.
        if (seat.Ride.Motion) seat.Ride.Wait = MathF.Min(seat.Ride.Wait, 2.5f);
        else if (!HoldImportedTrain(seat.Ride, 2.5f, false)) seat.Ride.Trains[seat.Train].Wait = MathF.Min(seat.Ride.Trains[seat.Train].Wait, 2.5f);
        return true;
    }

    /// <summary>
    /// Pins every committed rider that is not exiting to its seat frame. It sets `Moved` when a
    /// motion ride is running, or when the train has travelled more than 0.5 from `From`. `Moved`
    /// is never cleared here.
    /// </summary>
    private void UpdateMiniRideRiders()
    {
        foreach (var seat in _miniNpcSeats.Values)
        {
            if (!seat.Committed || seat.Exiting || !_miniByKey.TryGetValue(seat.Actor, out var state)) continue;
            SeatFrame(seat.Ride, seat.Train, seat.Car, seat.Ride.Car(seat.Train, seat.Car).Seats[seat.Seat], out state.At, out state.Forward, out state.Up);
            state.At -= state.Up * state.RideHipHeight;
            if (seat.Ride.Motion ? seat.Ride.Running : MathF.Abs(seat.Ride.Trains[seat.Train].Distance - seat.From) > 0.5f) seat.Moved = true;
            state.Visible = true; PutMiniCell(state);
        }
    }

    /// <summary>
    /// A ride counts as complete when an imported shuttle is back home, cable or platform trains
    /// are within 0.6 of the boarding distance, the seat has `Moved`, and `CanLeave` agrees.
    /// </summary>
    private bool MiniRideComplete(MiniStoryState state)
    {
        if (!_miniNpcSeats.TryGetValue(state.Id.Key, out var seat) || !seat.Committed) return false;
        if (seat.Ride.Imported is { ClosedLoop: false } && !ImportedShuttleAtHome(seat.Ride)) return false;
        if ((seat.Ride.Mode == RealTownRide.Cable || seat.Ride.ImportedPlatforms is not null) &&
            MathF.Abs(LoopDelta(seat.Ride, seat.From, seat.Ride.Trains[seat.Train].Distance)) >= 0.6f) return false;
        // `CanLeave` receives a temporary seat record built from this reservation.
        return seat.Moved && CanLeave(seat.Ride, new() { Train = seat.Train, Car = seat.Car, Seat = seat.Seat, From = seat.From, Moved = seat.Moved });
    }

    /// <summary>
    /// Returns true once the actor holds no seat. The first call requires a completed ride, a clear
    /// path and ground at the exit; the exit falls back to the entrance. After `Exiting` is set,
    /// later calls check only the ground, and each call holds the ride for at least 2 seconds.
    /// </summary>
    private bool LeaveMiniRide(MiniStoryState state, bool nearby)
    {
        if (!_miniNpcSeats.TryGetValue(state.Id.Key, out var seat)) return true;
        if (!seat.Exiting && !MiniRideComplete(state)) return false;
        if ((seat.Ride.Exit ?? seat.Ride.Entrance) is not { } exit) return false;
        if (!MiniGround(exit) || (!seat.Exiting && !MiniClear(state.At, exit, seat.Ride.Building, null, true))) return false;
        seat.Exiting = true;
        if (seat.Ride.Motion) seat.Ride.Wait = MathF.Max(seat.Ride.Wait, 2);
        else if (!HoldImportedTrain(seat.Ride, 2, true)) seat.Ride.Trains[seat.Train].Wait = MathF.Max(seat.Ride.Trains[seat.Train].Wait, 2);
        var step = exit - state.At; var distance = step.Length();
        if (distance > 0.05f && nearby)
        {
            // Each call advances by `MiniStrollSpeed` times a fixed 0.1, independent of any frame
            // delta.
            state.At += step / distance * MathF.Min(distance, MiniStrollSpeed * 0.1f); state.Up = Vector3.UnitY;
            MiniWalkingFacing(state, step / distance); state.Visible = true; PutMiniCell(state); return false;
        }
        // Actors that are not nearby jump straight to the exit.
        if (distance > 0.05f) { state.At = exit; state.Up = Vector3.UnitY; state.Visible = true; PutMiniCell(state); }
        ReleaseMiniSeat(state.Id.Key);
        // After release the route position `S` is projected again from the actor's new location,
        // so the route resumes from where the actor stands.
        state.Up = Vector3.UnitY; state.S = ProjectMiniRoute(state, state.At); return true;
    }

    /// <summary>
    /// The key is removed from every queue, not only the queue of the ride it held.
    /// </summary>
    private void ReleaseMiniSeat(long key)
    {
        _miniNpcSeats.Remove(key);
        foreach (var queue in _miniQueues.Values) queue.Remove(key);
    }

    /// <summary>
    /// Only fallback-story actors with no life entry and a route of fewer than two points stroll.
    /// </summary>
    private bool MiniStrolls(MiniStoryState state) => state.Story == MiniFallbackIndex && state.Life is null && state.Route.Length < 2;
    /// <summary>
    /// Step 1 walks out to a found goal and step 5 walks back home; every other step does nothing.
    /// </summary>
    private void AdvanceMiniStroll(MiniStoryState state, ReadOnlySpan<TownLifePerson> people, float dt, in TownMiniStoryStep step)
    {
        bool out_ = state.Step == 1, back = state.Step == 5;
        if (!out_ && !back) return;
        if (out_ && !state.StrollFound) FindMiniStroll(state);
        if (out_ && !state.StrollFound) return;
        var goal = out_ ? state.StrollGoal : state.Home;
        // Horizontal distance drives the walk; height is blended in below in proportion, so
        // slopes do not slow the actor.
        var delta = goal - state.At; delta.Y = 0; var distance = delta.Length();
        // Within 0.02 of the goal the actor takes the step's own action.
        if (distance < 0.02f) { state.Action = step.Action; return; }
        delta /= distance;
        var travel = MathF.Min(distance, MiniStrollSpeed * dt);
        var next = state.At + delta * travel;
        // Height follows the horizontal fraction travelled. For example, with a goal 2 units
        // higher, 4 units away horizontally and a travel of 1, Y rises by 0.5.
        next.Y += (goal.Y - state.At.Y) * travel / distance;
        foreach (var person in people)
            if (MiniPersonBlocks(state.At, next, person.Feet)) { state.Action = TownStoryAction.Wait; return; }
        // Any person whose feet block the segment makes the actor wait instead of moving.
        state.Action = TownStoryAction.Walk; state.Distance += Vector3.Distance(state.At, next); state.At = next;
        MiniWalkingFacing(state, delta); PutMiniCell(state);
    }

    /// <summary>
    /// Each attempt costs one unit of the shared activation budget, even when it fails, and
    /// attempts stop at `MiniStrollTries`. The angle starts from a seeded hash in degrees and turns
    /// by the golden angle on each try, so successive tries spread around the home.
    /// </summary>
    private void FindMiniStroll(MiniStoryState state)
    {
        if (state.StrollTries >= MiniStrollTries || _miniActivationBudget <= 0) return;
        _miniActivationBudget--;
        float angle = MiniHash(state.Id.Key, Seed, 29) % 360 * MathF.PI / 180 + state.StrollTries * 2.39996323f;
        // The radius cycles by try: 4.5, 3.375, 2.25, then back to 4.5.
        float radius = 4.5f * (1 - state.StrollTries % 3 * 0.25f);
        state.StrollTries++;
        Vector3 direction = new(MathF.Sin(angle), 0, MathF.Cos(angle));
        var middle = state.Home + direction * (radius * 0.5f);
        var goal = state.Home + direction * radius;
        // The midpoint and the goal must both stay off streets. The goal is snapped to floor
        // height, and the line from home to the goal must be clear.
        if (MiniOnTownStreet(middle) || MiniOnTownStreet(goal) || !MiniFloorNear(ref goal) ||
            !MiniClear(state.Home, goal, -1, null, false)) return;
        state.StrollGoal = goal; state.StrollFound = true;
    }
    /// <summary>
    /// Samples a 0.32 by 0.32 square within ±0.45 of the point and takes the higher support of the
    /// two sources. It fails if neither source finds support or the result lies more than 0.45
    /// away; otherwise it writes the found height into `at`.
    /// </summary>
    private bool MiniFloorNear(ref Vector3 at)
    {
        var a = new Vector2(at.X - 0.16f, at.Z - 0.16f);
        var b = new Vector2(at.X + 0.16f, at.Z + 0.16f);
        float ground = Math.Max(RealTownSupportHeight(a, b, at.Y + 0.45f, at.Y - 0.45f) ?? float.NegativeInfinity,
            PartWorld?.SupportHeight(a, b, at.Y + 0.45f, at.Y - 0.45f) ?? float.NegativeInfinity);
        if (!float.IsFinite(ground) || MathF.Abs(ground - at.Y) > 0.45f) return false;
        at.Y = ground; return true;
    }
    private static bool MiniOnTownStreet(Vector3 at)
    {
        // Coordinates are shifted into the plan's own frame before being compared with street
        // extents.
        var x = at.X - BrickRealTownPlan.OriginX;
        var z = at.Z - BrickRealTownPlan.OriginZ;
        for (int i = 0; i < TownStreets.Length; i++)
        {
            // The river street and the river-east and strand streets never block a stroll.
            if (i == RiverStreet || i == RiverEastStreet || i == StrandStreet) continue;
            var (min, max, middle, driveLane, walkLane) = TownStreets[i];
            bool axisZ = StreetAlongZ(i);
            float along = axisZ ? z : x;
            float across = axisZ ? x : z;
            // Streets are widened by their farther lane plus 3 units on every side.
            float margin = MathF.Max(driveLane, walkLane) + 3f;
            // For example, with a drive lane of 2 and a walk lane of 1, the margin is 5. A point
            // then counts as on the street if it lies within 5 of the centre line and within 5
            // beyond either end.
            if (along >= min - margin && along <= max + margin && MathF.Abs(across - middle) < margin)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Poses and props are capped by the limits passed to the capture calls. Doors are sorted so
    /// the order is stable. Ride clocks are sent only for rides that have seat entries, each ride
    /// once.
    /// </summary>
    public TownStoryNetworkState CaptureTownStoryNetworkState(ReadOnlySpan<Vector3> viewers)
    {
        List<TownStoryFigurePose> figures = [];
        CaptureTownStoryPoses(viewers, figures, MaximumTownStoryPosesPerView);
        List<TownStoryPropPose> props = [];
        CaptureTownStoryProps(viewers, props, 16);
        return new(_miniRevision, _miniSeconds, [.. figures], [.. OpenRealTownDoors.OrderBy(x => x)],
            [.. _miniNpcSeats.Values.Select(s => new TownStorySeatState(s.Actor, s.Ride.Building, s.Train, s.Car, s.Seat,
                s.Committed, s.Moved, s.Exiting, s.ReservedAt, s.From))])
        {
            Rides = [.. _miniNpcSeats.Values.Select(s => s.Ride).Distinct().Select(r => new TownStoryRideState(r.Building, r.Running, r.Clock, r.Wait,
                [.. r.Trains.Select(t => new TownStoryTrainState(t.Distance, t.Speed, t.Wait, t.Moved))]))],
            Music = [.. _miniConcerts], Props = [.. props]
        };
    }
    /// <summary>
    /// An identity exists if its building index is in range and its torso is below 0x1000000. A
    /// figure identity must also match the torso of that resident model's figure. A vehicle
    /// identity must name a life vehicle whose instances include the torso.
    /// </summary>
    private bool MiniIdentityExists(TownStoryIdentity id) => id.Building >= 0 && id.Building < BrickRealTownPlan.Buildings.Length && id.Torso is >= 0 and < 0x1000000 &&
        (id.Figure >= 0 ? _residentModels is not null && _residentModels.TryGetValue(BrickRealTownPlan.Buildings[id.Building].Model, out var r) && id.Figure < r.Length && r[id.Figure].Torso == id.Torso :
        id.Vehicle >= 0 && RealTownTrafficVehicles is not null && RealTownTrafficVehicles.TryGetValue(BrickRealTownPlan.Buildings[id.Building].Model, out var v) &&
        id.Vehicle < v.Length && v[id.Vehicle].Kind == RealTownVehicle.Life && Array.IndexOf(v[id.Vehicle].Instances, id.Torso) >= 0);
    /// <summary>
    /// Rejects frames older than the last applied revision; an equal revision is accepted. Every
    /// seat, ride, prop and door is checked before anything is overwritten, so a rejected frame
    /// leaves the story state unchanged.
    /// </summary>
    public bool ApplyTownStoryNetworkState(TownStoryNetworkState frame)
    {
        EnsureTownMiniStories();
        if (frame is null || frame.Revision < _miniReplicaRevision || !TownStoryWire.Valid(frame)
            || Array.Exists(frame.Poses, p => !MiniIdentityExists(p.Identity))) return false;
        var restoredSeats = new List<MiniNpcSeat>();
        EnsureRealTownRides();
        foreach (var saved in frame.Seats)
        {
            var ride = _rides.Find(r => r.Building == saved.Building);
            // A seat is rejected if its actor is unknown or unassigned, its indices fall outside
            // the ride's layout, its seat is marked taken, or the frame carries no clock for its
            // ride.
            if (!_miniByKey.TryGetValue(saved.Actor, out var actor) || !actor.Assigned || ride is null ||
                saved.Train < 0 || saved.Train >= ride.Ride.Trains.Length || saved.Car < 0 || saved.Car >= ride.Ride.Trains[saved.Train].Length ||
                saved.Seat < 0 || saved.Seat >= ride.Car(saved.Train, saved.Car).Seats.Length || ride.Car(saved.Train, saved.Car).Seats[saved.Seat].Taken ||
                !Array.Exists(frame.Rides, r => r.Building == saved.Building)) return false;
            restoredSeats.Add(new() { Actor = saved.Actor, Ride = ride, Train = saved.Train, Car = saved.Car, Seat = saved.Seat,
                Committed = saved.Committed, Moved = saved.Moved, Exiting = saved.Exiting, ReservedAt = saved.ReservedAt, From = saved.From });
        }
        foreach (var clock in frame.Rides)
        {
            var ride = _rides.Find(r => r.Building == clock.Building);
            if (ride is null || ride.Trains.Length != clock.Trains.Length) return false;
        }
        foreach (var p in frame.Props)
            if (!_miniProps.TryGetValue(p.OwnerKey, out var set) || p.PropIndex >= set.Length) return false;
        foreach (var b in frame.OpenDoors)
            if (!TryRealTownDoorCentre(b, out _)) return false;
        // From here on, local state is replaced by the frame's contents.
        TownStoriesAuthoritative = false;
        _miniReplicaRevision = frame.Revision;
        _miniSeconds = frame.Seconds;
        _miniReplica.Clear(); _miniReplica.AddRange(frame.Poses);
        _miniNpcSeats.Clear();
        foreach (var seat in restoredSeats) _miniNpcSeats.Add(seat.Actor, seat);
        foreach (var clock in frame.Rides)
        {
            var ride = _rides.Find(r => r.Building == clock.Building);
            ride.Running = clock.Running; ride.Clock = clock.Clock; ride.Wait = clock.Wait;
            for (int t = 0; t < clock.Trains.Length; t++)
            {
                var savedTrain = clock.Trains[t]; var train = ride.Trains[t];
                train.Distance = savedTrain.Distance; train.Speed = savedTrain.Speed; train.Wait = savedTrain.Wait; train.Moved = savedTrain.Moved;
            }
            // Motion rides are posed at the fraction `Clock / Run`, using 30 when `Run` is not
            // positive. For example, a clock of 15 with `Run` 0 gives 0.5.
            if (ride.Motion) PoseMovers(ride, ride.Running ? ride.Clock / (ride.Ride.Run > 0f ? ride.Ride.Run : 30f) : 0f);
        }
        _miniConcerts.Clear(); _miniConcerts.AddRange(frame.Music);
        if (frame.Rides.Length != 0) PublishRideCars();
        _miniReplicaProps.Clear(); _miniReplicaProps.AddRange(frame.Props);
        // The open-door set is copied first because toggling a door changes it. The two loops
        // together make the open doors match the frame exactly.
        foreach (var b in _openTownDoors.ToArray())
            if (Array.IndexOf(frame.OpenDoors, b) < 0) ToggleRealTownDoor(b, default, default);
        foreach (var b in frame.OpenDoors)
            if (!_openTownDoors.Contains(b)) ToggleRealTownDoor(b, default, default);
        foreach (var p in frame.Poses)
            if (_miniByKey.TryGetValue(p.Identity.Key, out var s))
            {
                s.At = p.WorldFoot; s.Forward = p.Forward; s.Up = p.Up; s.Visible = p.Visible; s.Action = p.Action;
                // `Started` is rebuilt from the frame clock; for example, frame seconds of 120 and
                // action seconds of 3 give 117.
                s.Stage = p.Stage; s.Story = p.StoryId; s.Started = frame.Seconds - p.ActionSeconds; s.Distance = p.WalkingDistance;
                if (s.Life is { } l) { MiniLifeAnchor(l, p, out s.At, out s.Forward); l.At = s.At;
                    l.Facing = MathF.Atan2(s.Forward.X, s.Forward.Z); l.Hidden = !p.Visible; }
            }
            else if (p.Identity.Figure < 0 && _miniSourceLife.TryGetValue((p.Identity.Building, p.Identity.Vehicle), out var l))
            {
                MiniLifeAnchor(l, p, out l.At, out var f); l.Facing = MathF.Atan2(f.X, f.Z); l.Hidden = !p.Visible;
            }
        return true;
    }
    /// <summary>
    /// Hashes, with SHA-256, a binary record of the first `count` roster entries: seed, layout
    /// version, identity, placement and source data. The helicopter flag substitutes that pad's
    /// placement before its move.
    /// </summary>
    private byte[] MiniSourceRosterHash(int count, bool helicopterPadBeforeItsMove = false)
    {
        using MemoryStream stream = new();
        using (var w = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            w.Write("FunCraft immutable town story roster2"); w.Write(Seed); w.Write(PartsLayoutVersion); w.Write(count);
            for (int i = 0; i < count; i++)
            {
                var s = _miniHumans[i]; var id = s.Id; var r = s.Source;
                var p = BrickRealTownPlan.StoryRosterPlacement(id.Building);
                w.Write(id.Building); w.Write(id.Figure); w.Write(id.Torso); w.Write(id.Vehicle); w.Write(p.Model);
                var beforeMove = helicopterPadBeforeItsMove && p.Model == MiniHelicopterPadBeforeItsMove.Model;
                w.Write(beforeMove ? MiniHelicopterPadBeforeItsMove.X : p.X);
                w.Write(beforeMove ? MiniHelicopterPadBeforeItsMove.Z : p.Z);
                w.Write(p.QuarterTurns); w.Write(beforeMove ? MiniHelicopterPadBeforeItsMove.Level : p.Level);
                TownStoryWire.Vector(w, r.Home); TownStoryWire.Vector(w, r.Hip); w.Write(r.Sweeps); w.Write(r.Doll); w.Write(r.Rides); w.Write(r.HasStoryRig); w.Write(r.CanSit);
                w.Write(r.Instances.Length); foreach (var instance in r.Instances) w.Write(instance);
                w.Write(r.Corners?.Length ?? 0);
                if (r.Corners is not null) foreach (var corner in r.Corners) { w.Write(corner.X); w.Write(corner.Y); }
            }
        }
        // The writer is closed with `leaveOpen` set, which flushes it while keeping the stream
        // readable. Only the written length of the buffer is hashed.
        return SHA256.HashData(stream.GetBuffer().AsSpan(0, (int)stream.Length));
    }
    private Dictionary<long, MiniStoryState> MiniPreviousRoster(int count)
    {
        // Rebuilds the older, half-sized roster: actors with a mini story come first, then order by
        // seeded hash, and key breaks ties so the pick is deterministic.
        var old = _miniHumans.Take(count).OrderBy(s => !MiniStory(s) ? 1 : 0).ThenBy(s => MiniHash(s.Id.Key, Seed, 0)).ThenBy(s => s.Id.Key).Take(count / 2).ToDictionary(s => s.Id.Key, s => new MiniStoryState { Id = s.Id, Source = s.Source, Life = s.Life, Dog = s.Dog, Props = s.Props, Home = s.Home, At = s.Home, Capabilities = s.Capabilities, Job = s.Job, District = s.District, Route = s.Route, Along = s.Along, RideHipHeight = s.RideHipHeight, Door = s.Door, Companion = s.Companion });
        // Restored actors get their ride binding. Sitters gain the seat capability when a seat or
        // bench spot lies within 1.4 vertically and 1.5 horizontally.
        foreach (var s in old.Values)
        {
            BindMiniRide(s);
            if (s.Life?.Info.Role == TownLifeRole.Sitter)
            {
                EnsureRealTownSpots();
                foreach (var f in _townSpots)
                    if (f.Kind is "seat" or "bench" && MathF.Abs(f.At.Y - s.At.Y) <= 1.4f && Vector2.DistanceSquared(new(f.At.X, f.At.Z), new(s.At.X, s.At.Z)) < 2.25f) { s.Capabilities |= TownMiniStoryCapability.Seat; break; }
            }
        }
        return old;
    }
    // A restored state is accepted only when its residents, seated riders, rides
    // and placed props belong to the same pre-story population.
    private bool MiniMigrationFrameValid(TownStoryNetworkState frame, Dictionary<long, MiniStoryState> old)
    {
        if (frame.Revision < _miniReplicaRevision || !TownStoryWire.Valid(frame)) return false;
        // `&&` binds tighter than `||`. A pose is therefore rejected if its identity does not
        // exist, or if it is neither in the old roster with the same identity nor the companion of
        // an old actor that has a dog.
        foreach (var p in frame.Poses)
            if (!MiniIdentityExists(p.Identity) || (!old.TryGetValue(p.Identity.Key, out var s) || s.Id != p.Identity) &&
                !old.Values.Any(s => s.Dog is not null && s.Companion == p.Identity.Key)) return false;
        foreach (var saved in frame.Seats)
        {
            var ride = _rides.Find(r => r.Building == saved.Building);
            if (!old.ContainsKey(saved.Actor) || ride is null ||
                saved.Train < 0 || saved.Train >= ride.Ride.Trains.Length || saved.Car < 0 || saved.Car >= ride.Ride.Trains[saved.Train].Length ||
                saved.Seat < 0 || saved.Seat >= ride.Car(saved.Train, saved.Car).Seats.Length || ride.Car(saved.Train, saved.Car).Seats[saved.Seat].Taken ||
                !Array.Exists(frame.Rides, r => r.Building == saved.Building)) return false;
        }
        foreach (var clock in frame.Rides)
        {
            var ride = _rides.Find(r => r.Building == clock.Building);
            if (ride is null || ride.Trains.Length != clock.Trains.Length) return false;
        }
        // Each prop must belong to an old-roster actor and index inside that actor's props. Unlike
        // Apply, this check changes no state.
        foreach (var p in frame.Props) if (!old.TryGetValue(p.OwnerKey, out var s) || p.PropIndex >= s.Props.Length) return false;
        foreach (var b in frame.OpenDoors) if (!TryRealTownDoorCentre(b, out _)) return false;
        return true;
    }
}
