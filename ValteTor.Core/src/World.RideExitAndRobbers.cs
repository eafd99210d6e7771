using System.Collections.Concurrent;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Walks <paramref name="rider"/> off the ride they are on, to a safe spot
    /// beside it. Refuses while the ride is still moving, so a player never
    /// steps out under a running train.
    /// </summary>
    public bool LeaveRealTownRide(int rider, out Vector3 feet)
    {
        feet = default;
        if (IsOnPlayRide(rider))
        {
            return LeavePlayRide(rider, out feet);
        }

        if (IsOnTownSeat(rider))
        {
            return StandUpFromTownSeat(rider, out feet);
        }

        if (_busPassengers.Contains(rider))
        {
            if (!BusAtStop(out var bus))
            {
                return false;
            }

            // The bus's forward is a 2D vector (X,Y map to world X,Z); the right-hand side is
            // found by turning it a quarter in the ground plane, so riders step out on the kerb
            // side.
            var forward = new Vector3(bus.Forward.X, 0, bus.Forward.Y);
            var right = new Vector3(forward.Z, 0, -forward.X);
            // The exit sits 1.3 blocks past the bus's flank and is moved along its length by
            // 0.4 of the half length, toward the door side.
            var clear = new Vector3(bus.Centre.X, bus.Y, bus.Centre.Y) + right * (bus.HalfWidth + 1.3f) + forward * (bus.HalfLength * 0.4f);
            if (!TrySafeTownExit(clear, 1.4f, 1.5f, out feet))
            {
                return false;
            }

            // A passenger is only removed once a safe spot is found, so a failed exit leaves them
            // seated and the call can be repeated.
            _busPassengers.Remove(rider);
            return true;
        }

        if (_planePassengers.Contains(rider))
        {
            if (!PlaneAtStand(out var plane))
            {
                return false;
            }

            if (!TryPlaneExit(plane, out feet))
            {
                return false;
            }

            _planePassengers.Remove(rider);
            return true;
        }

        // Every path below removes the rider from ride.Riders only after their feet are placed; a
        // false return never drops them from the ride.
        var on = RiderOf(rider, out var ride);
        if (on is null)
        {
            return false;
        }

        // CanLeave is checked before any exit search, so a rider on a moving train or a running
        // wheel stays put even when a safe spot exists beside it.
        if (!CanLeave(ride, on))
        {
            return false;
        }

        if (ride.Imported is not null)
        {
            if (!TryImportedTrainExit(ride, out feet))
            {
                return false;
            }

            ride.Riders.Remove(on);
            return true;
        }

        if (ride.Mode == RealTownRide.Cable)
        {
            if (!TryCableRideExit(ride, on, out feet))
            {
                return false;
            }

            ride.Riders.Remove(on);
            return true;
        }

        // A ride with a fixed exit, or failing that its entrance, always lets riders off there
        // rather than beside their car. Gondolas were already handled above.
        if ((ride.Exit ?? ride.Entrance) is { } exit && ride.Mode != RealTownRide.Cable)
        {
            if (!TrySafeTownExit(exit, 1.5f, 1.5f, out feet))
            {
                return false;
            }

            ride.Riders.Remove(on);
            return true;
        }

        // Motion rides put the rider behind their seat, 0.9 blocks back along the seat's
        // facing; a seat index out of range falls back to the ride's origin facing +Z.
        if (ride.Motion)
        {
            var seat = ride.Car(on.Train, on.Car).Seats;
            var p = ride.Origin;
            var dir = Vector3.UnitZ;
            if (on.Seat >= 0 && on.Seat < seat.Length)
            {
                SeatPose(ride, on.Train, on.Car, seat[on.Seat], out p, out dir);
            }

            var heading = new Vector3(dir.X, 0, dir.Z);
            // A facing that is nearly vertical has no usable ground heading, so +Z is used instead
            // of normalizing a near-zero vector.
            heading = heading.LengthSquared() > 0.0001f ? Vector3.Normalize(heading) : Vector3.UnitZ;
            var exitPosition = p + heading * 0.9f;
            if (!TrySafeTownExit(exitPosition, 0.5f, 1.5f, out feet))
            {
                return false;
            }

            ride.Riders.Remove(on);
            return true;
        }

        // Last resort for track rides: try the left of the car, then the right, at a fixed
        // clearance; false when neither side is clear.
        TrackCarPose(ride, on.Train, on.Car, out var centre, out var tangent, out _);
        var side = Vector3.Normalize(new Vector3(tangent.Z, 0, -tangent.X));
        var clearance = ride.Mode == RealTownRide.Cable ? 2.1f : 1.9f;
        foreach (var sign in new float[] { 1f, -1f })
        {
            var candidate = centre + side * sign * clearance;
            if (TrySafeTownExit(candidate, 0.3f, 1.5f, out feet))
            {
                ride.Riders.Remove(on);
                return true;
            }
        }

        return false;
    }

    private bool TryCableRideExit(RideState ride, RideRider on, out Vector3 feet)
    {
        feet = default;
        TrackCarPose(ride, on.Train, on.Car, out var centre, out var tangent, out _);
        var side = new Vector3(tangent.Z, 0, -tangent.X);
        // A car whose track tangent is vertical has no sideways direction, so no exit is tried.
        if (side.LengthSquared() < 1e-6f)
        {
            return false;
        }

        side = Vector3.Normalize(side);
        // Spots are tried nearest first, both sides at each distance, so the closest clear landing
        // wins.
        foreach (var distance in new[] { 2.1f, 2.7f, 3.3f })
        {
            foreach (var sign in new[] { 1f, -1f })
            {
                var candidate = centre + side * (sign * distance);
                // Ground is searched within 1.5 blocks above and below the car in a 0.6 by 0.6
                // footprint; no ground there means the spot is skipped.
                var support = PartSupportHeight(new Vector2(candidate.X - 0.3f, candidate.Z - 0.3f), new Vector2(candidate.X + 0.3f, candidate.Z + 0.3f), centre.Y + 1.5f, centre.Y - 1.5f);
                if (support is { } y)
                {
                    // Feet are set 0.02 above the found support so the 1.8 tall body box does not
                    // touch the floor it stands on.
                    var boxMin = new Vector3(candidate.X, y + 0.02f, candidate.Z);
                    var minimum = boxMin + new Vector3(-0.3f, 0, -0.3f);
                    var maximum = boxMin + new Vector3(0.3f, 1.8f, 0.3f);
                    if (!OverlapsPartGeometry(minimum, maximum) && !IntersectsCircuitDevices(minimum, maximum, long.MinValue))
                    {
                        feet = boxMin;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static bool CanLeave(RideState ride, RideRider on)
    {
        // The Ferris wheel only goes round while it is run; it never departs, so
        // there is no wait at its seat, only at the exit once the cycle is done.
        if (ride.Motion)
        {
            return !ride.Running;
        }

        // An imported shuttle that runs back and forth lets riders off only while it stands at a
        // stop.
        if (ride.Imported is { ClosedLoop: false })
        {
            return ImportedShuttleAtStop(ride);
        }

        // An imported folk train holds at each platform for its dwell.
        if (ride.ImportedPlatforms is not null)
        {
            // A negative stop index means the imported loop train is between platforms.
            return ImportedTrainStopIndex(ride) >= 0;
        }

        var train = ride.Trains[on.Train];
        // A positive Wait means the train is held at a stop; zero or less means it is moving.
        if (train.Wait <= 0)
        {
            return false;
        }

        // The cable car waits wherever its passengers asked it to; every other
        // ride stops at named stations, where its rider has to be.
        return ride.Mode != RealTownRide.Cable || AtStop(ride, train.Distance - train.Offsets[on.Car], out _);
    }

    /// <summary>
    /// Whether a player is on a real-town ride's curved track or on its Ferris
    /// wheel, so the view and swing do not also frame the seat itself.
    /// </summary>
    public bool IsRidingRealTownRide(int rider)
    {
        if (_planePassengers.Contains(rider))
        {
            return true;
        }

        if (_busPassengers.Contains(rider))
        {
            return true;
        }

        if (IsOnPlayRide(rider))
        {
            return true;
        }

        if (IsOnTownSeat(rider))
        {
            return true;
        }

        return RiderOf(rider, out _) is not null;
    }

    /// <summary>
    /// The most recent completed ferris wheel cycle that <paramref name="rider"/>
    /// was riding, cleared as it is read so it is applied once.
    /// </summary>
    public bool TakeRealTownRideEnd(int rider)
    {
        // Non-short-circuit | is used so all three sets are cleared in one call, not just the
        // first that held the rider.
        return _motionDone.Remove(rider) | _cableArrivals.Remove(rider) | _planeArrivals.Remove(rider);
    }

    /// <summary>
    /// Whether the ride the player is on is currently running, and for how much
    /// longer, from its own clock.
    /// </summary>
    public bool RealTownRideRunning(int rider, out float seconds)
    {
        seconds = 0;
        var on = RiderOf(rider, out var ride);
        if (on is null)
        {
            return false;
        }

        if (ride.Motion)
        {
            // A wheel with no configured run time is reckoned at 30 seconds.
            var run = ride.Ride.Run > 0 ? ride.Ride.Run : 30f;
            // While running, seconds is what is left of the run; while stopped, it is the wait
            // until the next run.
            seconds = ride.Running ? run - ride.Clock : ride.Wait;
            return ride.Running;
        }

        var train = ride.Trains[on.Train];
        seconds = train.Wait;
        return train.Wait <= 0;
    }

    /// <summary>
    /// When one stands at a boarding point of a ride that is not there to board,
    /// the words it sits against and the seconds until it is; false when a seat
    /// is open, so the normal "press E" prompt is what is seen instead.
    /// </summary>
    public bool TryRealTownRideComingSoon(Vector3 feet, out RealTownRideWords words, out float seconds)
    {
        EnsureRealTownRides();
        words = default;
        seconds = 0;
        // Any open seat within reach wins over a coming-soon notice.
        if (FindRideSeat(feet, out _, out _, out _, out _))
        {
            // One that stands open is the prompt that is wanted, not a notice.
            return false;
        }

        foreach (var ride in _rides)
        {
            if (ride.Imported is { ClosedLoop: false })
            {
                var standingAtStop = false;
                foreach (var point in ride.Stops)
                {
                    if (ImportedShuttlePlatform(ride, point) is { } spot && Vector3.Distance(feet, spot) <= 5)
                    {
                        seconds = ImportedTrainBackIn(ride, point);
                        standingAtStop = true;
                        break;
                    }
                }

                if (!standingAtStop)
                {
                    continue;
                }
            }
            else if (ride.ImportedPlatforms is not null)
            {
                var nearest = Array.FindIndex(ride.ImportedPlatforms, point => Vector3.Distance(feet, point) <= 6);
                if (nearest < 0)
                {
                    continue;
                }

                var train = ride.Trains[0];
                // Distance ahead along a closed loop, wrapped into 0 up to Length; for example
                // stop 10, train at 90, length 100 gives 20.
                var until = (ride.Stops[nearest] - train.Distance + ride.Length) % ride.Length;
                // Every stop between here and the nearest one is dwelt at too.
                seconds = train.Wait + until / 3f;
                foreach (var stop in ride.Stops)
                {
                    var ahead = (stop - train.Distance + ride.Length) % ride.Length;
                    // Stops just passed (ahead near zero) and the stop itself are not counted as
                    // extra dwells.
                    if (ahead > 0.001f && ahead < until)
                    {
                        seconds += ride.Imported!.Dwell;
                    }
                }
            }
            else if (ride.Motion)
            {
                if (ride.Entrance is not { } engine || Vector3.Distance(feet, engine) > 5)
                {
                    continue;
                }

                var run = ride.Ride.Run > 0 ? ride.Ride.Run : 30f;
                seconds = ride.Running ? run - ride.Clock : 0;
            }
            else
            {
                if (ride.Mode == RealTownRide.Cable)
                {
                    var near = false;
                    foreach (var stop in ride.Stops)
                    {
                        // Near is true if any stop is within 7 blocks; the loop does not stop
                        // early.
                        near |= Vector3.Distance(feet, Sample(ride, stop, out _)) <= 7;
                    }

                    if (!near)
                    {
                        continue;
                    }

                    var train = ride.Trains[0];
                    // A gondola with no set speed is reckoned at 4 blocks a second.
                    var speed = ride.Ride.Speed > 0 ? ride.Ride.Speed : 4f;
                    seconds = train.Wait + NextCableStop(ride, train, out _, out _) / speed;
                }
                else
                {
                    var spot = ride.Entrance ?? Sample(ride, ride.Station, out _);
                    if (Vector3.Distance(feet, spot) > (ride.Entrance is not null ? 5f : 6f))
                    {
                        continue;
                    }

                    // Level rides and the monorail run at their own cruise speed;
                    // every other ride is reckoned at a walking pace of six.
                    var leads = ride.Level || ride.Mode == RealTownRide.Monorail;
                    var cruise = leads ? ride.Ride.Speed > 0 ? ride.Ride.Speed : RideCruise(ride.Model) : 6f;
                    seconds = float.MaxValue;
                    foreach (var train in ride.Trains)
                    {
                        // The double modulo keeps the result non-negative when the train is past
                        // the station; the nearest of all trains sets the time.
                        var ahead = ((ride.Station - train.Distance) % ride.Length + ride.Length) % ride.Length;
                        seconds = MathF.Min(seconds, ahead / cruise);
                    }
                }
            }

            words = RealTownRideWordsFor(ride.Model);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The mode, boarding point and stops of the ride with the given model;
    /// false when there is no such ride.
    /// </summary>
    public bool TryGetRealTownRide(string model, out int mode, out Vector3 boarding, out Vector3[] stops)
    {
        EnsureRealTownRides();
        mode = -1;
        boarding = default;
        stops = [];
        foreach (var ride in _rides)
        {
            if (ride.Model != model)
            {
                continue;
            }

            mode = ride.Mode;

            if (ride.Imported is { ClosedLoop: false })
            {
                // A shuttle's stops are its own platforms, or its origin where a
                // stop has none.
                stops = Array.ConvertAll(ride.Stops, point => ImportedShuttlePlatform(ride, point) ?? ride.Origin);
            }
            else if (ride.ImportedPlatforms is not null)
            {
                // Cloned so callers cannot change the ride's own platform array.
                stops = (Vector3[])ride.ImportedPlatforms.Clone();
            }
            else if (!ride.Motion)
            {
                var points = ride.Stops;
                stops = Array.ConvertAll(points, point => Sample(ride, point, out _));
            }

            // Boarding falls back to the first stop, then to the origin for rides with no stops,
            // such as motion rides.
            boarding = ride.Entrance ?? (stops.Length > 0 ? stops[0] : ride.Origin);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether the named ride is running a trip right now, so a second caller
    /// can hold back while a trip is still going round.
    /// </summary>
    public bool RealTownRideIsRunning(string model)
    {
        foreach (var ride in _rides)
        {
            if (ride.Model != model)
            {
                continue;
            }

            // Only the first train is looked at; a ride with no trains reports not running.
            return ride.Motion
                ? ride.Running
                : ride.Trains.Length > 0 && ride.Trains[0].Wait <= 0;
        }

        return false;
    }

    /// <summary>
    /// Whether one of the real town's own rides is what the player is seated on,
    /// so the game can let it go round as soon as they sit.
    /// </summary>
    public bool IsOnMotionRide(int rider)
    {
        return RiderOf(rider, out var ride) is not null && ride.Motion;
    }

    /// <summary>Whether one of the real town's own rides is the gondola.</summary>
    public bool IsOnCableRide(int rider)
    {
        return RiderOf(rider, out var ride) is not null && ride.Mode == RealTownRide.Cable;
    }

    /// <summary>How many robbers the player has caught.</summary>
    public int RealTownRobbersCaught { get; private set; }

    /// <summary>Bumps on any change to robbery state, so saves know when to persist.</summary>
    public int RealTownRobberyRevision { get; private set; }

    private static bool IsRobberActor(LifeActor a)
    {
        return a.Info.Role is TownLifeRole.Robber or TownLifeRole.Officer;
    }

    /// <summary>
    /// Hides every robber and officer, and pairs each robber's runner with
    /// their prisoner by name; a runner without a prisoner is dropped.
    /// </summary>
    private void PlaceRobbersAtStart()
    {
        _robbers.Clear();
        _officers.Clear();
        _robberNews.Clear();
        _robbing = -1;
        _robberTrail.Clear();
        _robberTrailLength.Clear();
        _robberCells = null;
        foreach (var life in _life)
        {
            if (!IsRobberActor(life))
            {
                continue;
            }

            life.Hidden = true;
            life.Out = false;
            if (life.Info.Role == TownLifeRole.Officer)
            {
                _officers.Add(life);
            }
            else if (life.Info.Job == "boef-rennen")
            {
                _robbers.Add(new TownRobber { Runner = life });
            }
        }

        // Each runner named a prisoner the same way, so the two can be found
        // as the walk placed them.
        foreach (var life in _life)
        {
            if (life.Info.Role != TownLifeRole.Robber || life.Info.Job != "boef-cel")
            {
                continue;
            }

            foreach (var robber in _robbers)
            {
                // Each runner takes at most one prisoner and the first unpaired one with the same
                // name; a later duplicate name pairs with the next runner of that name.
                if (robber.Prisoner is null && robber.Runner.Info.Name == life.Info.Name)
                {
                    robber.Prisoner = life;
                    break;
                }
            }
        }

        // A robber without a prisoner could never be locked up, so it is dropped.
        _robbers.RemoveAll(r => r.Prisoner is null);
    }
    /// <summary>
    /// Where a prisoner is locked up: a cell of the prison, set back a little
    /// inside its door. Computed once; the plan does not move.
    /// </summary>
    private List<(Vector3 At, float Facing, int Door)> RobberCells
    {
        get
        {
            if (_robberCells is not null)
            {
                return _robberCells;
            }

            var cells = new List<(Vector3 At, float Facing, int Door)>();
            // Cached before filling, so an empty list is also kept when the prison is not in the
            // plan.
            _robberCells = cells;
            var plan = BrickRealTownPlan.Buildings;
            var index = Array.FindIndex(plan, x => x.Model == TownPrisonModel);
            if (index < 0)
            {
                return cells;
            }

            var origin = BrickRealTownPlan.WorldPosition(plan[index]);
            // The prison's own doors, where they are known: a cell is set inside
            // each one. Without them a prisoner is still put somewhere, in two
            // rows of five.
            if (RealTownModelDoors is null || !RealTownModelDoors.TryGetValue(TownPrisonModel, out var doors))
            {
                // Fallback grid: side -1 and +1 give the two rows 3.55 from the middle; columns -2
                // to 2 at 6-block steps give five cells each, ten in all.
                for (var side = -1; side <= 1; side += 2)
                {
                    for (var column = -2; column <= 2; column++)
                    {
                        // Each cell faces away from the middle line, out toward its own row's
                        // side.
                        var outside = BrickPartPlacement.Rotate(new Vector3(0, 0, -side), plan[index].QuarterTurns);
                        cells.Add((
                            BrickPartPlacement.Rotate(new Vector3(column * 6f + 0.5f, 0.2f, side * 3.55f), plan[index].QuarterTurns) + origin,
                            MathF.Atan2(outside.X, outside.Z),
                            -1));
                    }
                }

                return cells;
            }

            // Every door on the main floor between 1.2 and 4 blocks off the
            // model's middle line, within 15 blocks along it.
            for (var d = 0; d < doors.Length && d < 1024; d++)
            {
                var door = doors[d];
                var centre = (door.Min + door.Max) * 0.5f;
                if (MathF.Abs(centre.Z) < 1.2f || MathF.Abs(centre.Z) > 4f || MathF.Abs(centre.X) > 15f || door.Min.Y > 1f)
                {
                    continue;
                }

                var inward = new Vector3(0, 0, MathF.Sign(centre.Z));
                // The cell is 1.3 blocks on the far side of the door from the middle line, then
                // rotated into the world with the building.
                var at = BrickPartPlacement.Rotate(new Vector3(centre.X, door.Min.Y, centre.Z) + inward * 1.3f, plan[index].QuarterTurns) + origin;
                var turned = BrickPartPlacement.Rotate(-inward, plan[index].QuarterTurns);
                // The floor is snapped to within 0.4 below or 0.6 above; when none is found the
                // door's height is kept.
                if (LifeSupport(at.X, at.Z, at.Y - 0.4f, at.Y + 0.6f) is { } floor)
                {
                    at.Y = floor;
                }
                cells.Add((at, MathF.Atan2(turned.X, turned.Z), index * 1024 + d));
            }

            // Ordered by row, then along it, so the same spot is the same cell.
            cells.Sort((p, q) =>
            {
                // Z is rounded so doors on one wall, with small offsets, sort as one row.
                var level = MathF.Round(p.At.Z).CompareTo(MathF.Round(q.At.Z));
                return level != 0 ? level : p.At.X.CompareTo(q.At.X);
            });
            return cells;
        }
    }

    /// <summary>How many cells the town's prison has, for the heartbeat.</summary>
    public int TownPrisonCells
    {
        get { EnsureRealTownLife(); return RobberCells.Count; }
    }

    /// <summary>
    /// The walk a robbery at a place takes its robber on. The lane that comes
    /// closest to the place's doors is followed, so the robber is seen leaving
    /// from beside the same building the player stands at; the ice cream cart,
    /// which is not in the plan at all, is found from its vendors. False only
    /// when there is no lane.
    /// </summary>
    private bool RobberyStart(int place, out LifeLane? lane, out int run, out float s)
    {
        lane = null;
        run = 0;
        s = 0;
        var targets = new List<Vector2>();
        var where = TownRobberyPlaces[place].Model;
        if (where == "ijs")
        {
            foreach (var person in _lifeFixed)
            {
                if (person.Info.Role == TownLifeRole.IceCream && !person.Hidden)
                {
                    targets.Add(new Vector2(person.At.X, person.At.Z));
                }
            }
        }
        else
        {
            var plan = BrickRealTownPlan.Buildings;
            var building = Array.FindIndex(plan, x => x.Model == where);
            if (building < 0)
            {
                return false;
            }

            // Each way into the building on the ground is a door; the robber
            // leaves from beside one of them.
            if (RealTownModelDoors is not null && RealTownModelDoors.TryGetValue(where, out var doors))
            {
                for (var d = 0; d < doors.Length && d < 1024; d++)
                {
                    if (doors[d].Min.Y > 1.2f)
                    {
                        continue;
                    }

                    var at = BrickPartPlacement.Rotate((doors[d].Min + doors[d].Max) * 0.5f, plan[building].QuarterTurns)
                        + BrickRealTownPlan.WorldPosition(plan[building]);
                    targets.Add(new Vector2(at.X, at.Z));
                }
            }

            if (targets.Count == 0)
            {
                // No door is known for this one, and a robber is still wanted
                // leaving it, so the place is the building's own position.
                var at = BrickRealTownPlan.WorldPosition(plan[building]);
                targets.Add(new Vector2(at.X, at.Z));
            }
        }

        // Only lane points within 14 blocks of a target count; beyond that no lane is chosen and
        // the start fails.
        var best = 14f * 14f;
        foreach (var l in LifeLanes)
        {
            for (var r = 0; r < l.Runs.Length; r++)
            {
                var (from, until) = l.Runs[r];
                // A looping lane is searched to its last point whatever the run's end.
                var lo = l.Loop ? l.Points.Length - 1 : until;
                for (var j = from; j <= lo; j++)
                {
                    foreach (var target in targets)
                    {
                        var d = Vector2.DistanceSquared(l.Points[j], target);
                        if (d < best)
                        {
                            best = d;
                            lane = l;
                            run = r;
                            // Lane points are taken as half a block apart, so point j is at
                            // distance j*0.5.
                            s = j * 0.5f;
                        }
                    }
                }
            }
        }

        return lane is not null;
    }

    /// <summary>
    /// Sends the next free robber off down a town walk at
    /// <paramref name="place"/> (an index into the known places, -1 to let it
    /// choose one that is not the place just used, near <paramref name="near"/>
    /// when given). False when a robbery is already on, no robber is free, or no
    /// place has a walk.
    /// </summary>
    public bool StartTownRobbery(int place = -1, Vector3? near = null)
    {
        EnsureRealTownLife();
        if (_robbing >= 0 || _robbers.Count == 0)
        {
            return false;
        }

        var who = -1;
        for (var i = 0; i < _robbers.Count; i++)
        {
            // Search starts after the last robber used, so robbers take turns.
            var candidate = (_robberNext + i) % _robbers.Count;
            if (_robbers[candidate].Stage == 0)
            {
                who = candidate;
                break;
            }
        }

        if (who < 0)
        {
            return false;
        }

        if (place < 0)
        {
            place = PickRobberyPlace(near);
        }

        if (place < 0 || place >= TownRobberyPlaces.Length || !RobberyStart(place, out var lane, out var run, out var s))
        {
            return false;
        }

        var r = _robbers[who];
        var young = r.Runner;
        young.Lane = lane;
        young.Run = run;
        young.S = s;
        young.Side = 0;
        // Somewhat faster than the usual stroll: on their toes on the way to
        // somewhere, without running.
        young.Speed = 1.8f;
        young.Pause = 0;
        young.Stroll = 6;
        young.Walked = 0;
        young.Talk = young.Dance = young.Wave = 0;
        // The walking direction is a stable pseudo-random from the robbery count and seed, so a
        // given world repeats it.
        young.Dir = LifeHash(_robberyCount * 31 + Seed) < 0.5f ? 1 : -1;
        young.Hidden = false;
        young.Out = true;
        PlaceWalker(young, 0, false);

        r.Stage = 1;
        _robbing = who;
        _robberNext = who + 1;
        _robberyPlace = place;
        _robberyLast = place;
        _robberyCount++;
        _robberySeconds = 0;
        _robberStage = 0;
        _robberByPlayer = false;
        _robberAway = 0;
        _robberTrail.Clear();
        _robberTrailLength.Clear();
        // The trail starts at the robber's start spot; officers are later placed from its first
        // point.
        _robberTrail.Add(young.At);
        _robberTrailLength.Add(0);
        foreach (var officer in _officers)
        {
            officer.Hidden = true;
            officer.T = 0;
            officer.Flags = 0;
        }

        _robberNews.Add((TownRobberNews.Started, who));
        RealTownRobberyRevision++;
        return true;
    }
    /// <summary>
    /// Which place is going next: a choice among the places that are not the
    /// one just used and that have a walk to take the robber along, and, when a
    /// spot to be near is given, whose walk starts within 120 blocks of it;
    /// otherwise -1.
    /// </summary>
    private int PickRobberyPlace(Vector3? near)
    {
        var choices = new List<int>();
        for (var p = 0; p < TownRobberyPlaces.Length; p++)
        {
            // The place just used is never picked twice in a row while another qualifies.
            if (p == _robberyLast || !RobberyStart(p, out var lane, out _, out var s))
            {
                continue;
            }

            if (near is { } spot)
            {
                var at = LanePoint(lane!, s, out _, out _);
                if (Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(spot.X, spot.Z)) > 120f)
                {
                    continue;
                }
            }

            choices.Add(p);
        }

        if (choices.Count == 0)
        {
            return -1;
        }

        // The trailing modulo guards against Hash01 returning exactly 1.
        return choices[(int)(Hash01(_robberyCount * 7919 + Seed * 17) * choices.Count) % choices.Count];
    }

    /// <summary>The robbery on the go, for a sign of the robber and the chase.</summary>
    public TownRobbery? CurrentTownRobbery
    {
        get
        {
            if (_robbing < 0)
            {
                return null;
            }

            var r = _robbers[_robbing];
            return new TownRobbery(_robbing, r.Runner.Info.Name, TownRobberyPlaces[_robberyPlace].Exit, TownRobberyPlaces[_robberyPlace].Into, r.Stage == 2, _robberByPlayer, r.Runner.At, _robberySeconds);
        }
    }

    /// <summary>The name of a robber, with nothing nameless said.</summary>
    public string TownRobberName(int robber)
        => robber >= 0 && robber < _robbers.Count ? _robbers[robber].Runner.Info.Name : "de boef";

    /// <summary>Where a robber is locked up, for a sign and the player being near.</summary>
    public bool TownRobberInCell(int robber, out Vector3 at, out float left)
    {
        EnsureRealTownLife();
        at = default;
        left = 0;
        if (robber < 0 || robber >= _robbers.Count || _robbers[robber].Stage != 3)
        {
            return false;
        }

        at = _robbers[robber].Prisoner!.At;
        left = _robbers[robber].Jail;
        return true;
    }

    /// <summary>How many robbers are locked up now.</summary>
    public int TownPrisoners
    {
        get
        {
            var n = 0;
            foreach (var r in _robbers)
            {
                if (r.Stage == 3)
                {
                    n++;
                }
            }

            return n;
        }
    }

    /// <summary>The next point the robber has reached, for the heartbeat to sign.</summary>
    public bool TakeTownRobberNews(out TownRobberNews news, out int robber)
    {
        news = TownRobberNews.Started;
        robber = -1;
        if (_robberNews.Count == 0)
        {
            return false;
        }

        (news, robber) = _robberNews[0];
        _robberNews.RemoveAt(0);
        return true;
    }

    /// <summary>The name the heartbeat makes an officer's line on.</summary>
    public string TownOfficerName => _officers.Count > 0 ? _officers[0].Info.Name : "de politie";
    /// <summary>Whether a robber is out on the streets before the police, and their name.</summary>
    public bool TownRobberNear(Vector3 feet, float reach, out string? name)
    {
        name = null;
        if (_robbing < 0)
        {
            return false;
        }

        var r = _robbers[_robbing];
        if (r.Stage != 1 || r.Runner.Hidden)
        {
            return false;
        }

        var at = r.Runner.At;
        // Reach is measured on the ground only; more than 2.5 blocks of height apart never counts
        // as near.
        if (Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(feet.X, feet.Z)) > reach || MathF.Abs(at.Y - feet.Y) > 2.5f)
        {
            return false;
        }

        name = r.Runner.Info.Name;
        return true;
    }
    /// <summary>
    /// The player catching the robber nearby and arresting them, when one is
    /// running away and within reach.
    /// </summary>
    public bool CatchTownRobber(Vector3 feet, float reach, out TownRobbery robbery)
    {
        robbery = default;
        if (!TownRobberNear(feet, reach, out _))
        {
            return false;
        }

        Caught(byPlayer: true, catcher: feet);
        // Caught keeps _robbing set, so the current robbery is still there to report.
        robbery = CurrentTownRobbery!.Value;
        return true;
    }
    /// <summary>
    /// Caught, by the police or by the player: the robber stops, the police show
    /// up from where the search was, and the robbery moves on to the prison.
    /// </summary>
    private void Caught(bool byPlayer, Vector3 catcher)
    {
        var r = _robbers[_robbing];
        r.Stage = 2;
        _robberStage = 0;
        _robberByPlayer = byPlayer;
        _robberCatcher = catcher;
        // The robber is turned to face whoever caught them; stage 2 turns them further toward this
        // point.
        r.Runner.LookAt = catcher;
        if (byPlayer)
        {
            RealTownRobbersCaught++;
        }
        else
        {
            _robberNews.Add((TownRobberNews.PoliceCaught, _robbing));
        }

        foreach (var officer in _officers)
        {
            // Only hidden officers are placed, so officers already on the street are not moved
            // back.
            if (officer.Hidden)
            {
                ShowOfficer(officer);
            }
        }

        RealTownRobberyRevision++;
    }

    /// <summary>Puts an officer on the spot in the trail the robber has taken.</summary>
    private void ShowOfficer(LifeActor o)
    {
        var index = _officers.IndexOf(o);
        o.Hidden = false;
        o.Out = true;
        o.T = 0;
        // Officers are spread 0.6 apart diagonally by list position so they do not stand on one
        // spot.
        o.At = _robberTrail[0] + new Vector3(0.6f * index, 0, 0.6f * index);
        o.Facing = 0;
    }

    /// <summary>
    /// The robbery, through its stages: now and then during the day, while
    /// someone is in the town, a robber sets off; they flee until the police or
    /// the player catch them, and are then taken to the prison to serve time.
    /// </summary>
    private void UpdateTownRobbers(float dt, ReadOnlySpan<TownLifePerson> people, float day)
    {
        if (_robbers.Count == 0)
        {
            return;
        }

        // Someone locked up serves the time of being caught; when it is up they
        // are free again.
        for (var i = 0; i < _robbers.Count; i++)
        {
            var r = _robbers[i];
            if (r.Stage != 3)
            {
                continue;
            }

            r.Jail -= dt;
            UpdatePrisoner(r.Prisoner!, dt);
            // On release the cell is freed and the prisoner hidden; the runner stays usable for a
            // later robbery.
            if (r.Jail <= 0)
            {
                r.Stage = 0;
                r.Prisoner!.Hidden = true;
                r.Cell = -1;
                _robberNews.Add((TownRobberNews.Released, i));
                RealTownRobberyRevision++;
            }
        }

        if (_robbing < 0)
        {
            // They are out a part of the day, back indoors for the rest of it.
            var diurnal = day - MathF.Floor(day);
            // Robberies start only between about 0.27 and 0.78 of the day.
            if (diurnal < 0.27f || diurnal > 0.78f)
            {
                return;
            }

            // A robbery starts only while someone is in the real town, and the
            // place is picked near them.
            Vector3? scene = null;
            foreach (var person in people)
            {
                if (BrickRealTownPlan.ContainsWorld((int)MathF.Floor(person.Feet.X), (int)MathF.Floor(person.Feet.Z)))
                {
                    scene = person.Feet;
                    break;
                }
            }

            if (scene is null)
            {
                return;
            }

            // The clock runs down only while someone is in town and it is day.
            _robberyClock -= dt;
            if (_robberyClock > 0)
            {
                return;
            }

            // The next try is 160 to 300 seconds away, chosen from the robbery count and seed; a
            // failed start still waits the full span.
            _robberyClock = 160f + 140f * Hash01(_robberyCount * 977 + Seed * 3);
            StartTownRobbery(near: scene);
            return;
        }

        var robber = _robbers[_robbing];
        var young = robber.Runner;
        _robberySeconds += dt;
        _robberStage += dt;
        // The police do not show up the moment of the theft, only when they
        // have come to hear of it.
        if (robber.Stage == 1)
        {
            Flee(young, dt, people);
            // Officers appear once, 4 seconds in; the Hidden check on the first keeps this from
            // repeating.
            if (_robberySeconds >= 4 && _officers.Count > 0 && _officers[0].Hidden)
            {
                foreach (var officer in _officers)
                {
                    ShowOfficer(officer);
                }

                _robberNews.Add((TownRobberNews.PoliceArrive, _robbing));
            }

            // The robber counts as away only while nobody is within 150 blocks.
            var alone = false;
            foreach (var person in people)
            {
                if (Vector3.DistanceSquared(person.Feet, young.At) < 150f * 150f)
                {
                    // Despite the name, alone is true when someone is near; _robberAway grows only
                    // while nobody is within 150 blocks.
                    alone = true;
                    break;
                }
            }

            _robberAway = alone ? 0 : _robberAway + dt;
            // After TownRobberyEscape seconds, or 30 seconds with nobody near, the police catch
            // the robber.
            if (_robberySeconds > TownRobberyEscape || _robberAway > 30f)
            {
                // The officers are the ones who get there, and are who says so.
                Caught(byPlayer: false, _officers.Count > 0 && !_officers[0].Hidden ? _officers[0].At : young.At);
            }
        }
        else if (robber.Stage == 2)
        {
            // Flag 4 is held for the first 2.5 seconds after the catch.
            young.Flags = _robberStage < 2.5f ? 4 : 0;
            TurnToward(young, _robberCatcher, dt, 6f);
            // Seven seconds after the catch the robber is taken to a cell.
            if (_robberStage >= 7f)
            {
                Jail(_robbing);
            }
        }

        UpdateOfficers(dt, robber.Stage == 2);
    }
}
