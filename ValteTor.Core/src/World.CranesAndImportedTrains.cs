/*
 * Handles a saved launch position, getting out of driven cranes and boats, and the motion of
 * imported trains, plus a recovery search for a player loaded inside rearranged town buildings.
 * ConfigureImportedTrains matches each ride against the imported definitions, then sets up either
 * a back-and-forth shuttle or a closed-loop train with precomputed bogie references. Shuttles form
 * groups: one leader ride owns the moving train state, and SynchronizeImportedTrainFollowers
 * copies it onto the others. The per-frame advance methods change Distance, Speed and Wait, and
 * the pose, stop and platform helpers read those same values. Crane overlap tests map a query box
 * back into the crane's home frame so it can be checked against the crane's own static parts.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    public (float X, float Z)? LaunchPlace => _launchPlace;
    /// <summary>
    /// Text form of the launch place, written as "X|Z" with at most three decimals in the invariant
    /// culture; null when no place is set.
    /// </summary>
    public string LaunchPlaceText
    {
        get => _launchPlace is { } place
            ? place.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|" +
              place.Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : null;
        set
        {
            // The place is cleared first, so text that is rejected for any reason leaves no launch
            // place rather than keeping the old one.
            _launchPlace = null;
            if (string.IsNullOrEmpty(value) || value.Length > MaximumLaunchPlaceText) return;
            var fields = value.Split('|');
            // Only a sign and a decimal point are allowed, so exponents or thousands separators
            // fail to parse. Each coordinate must also lie within 6400 of 8192; for example
            // "100|200" is rejected because |100 - 8192| is greater than 6400.
            if (fields.Length != 2 ||
                !float.TryParse(fields[0], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var x) ||
                !float.TryParse(fields[1], System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var z) ||
                !float.IsFinite(x) || !float.IsFinite(z) || MathF.Abs(x - 8192f) > 6400f || MathF.Abs(z - 8192f) > 6400f) return;
            _launchPlace = (x, z);
        }
    }
    /// <summary>
    /// Fails when the part world, terrain or landscape is missing, or the coordinates are not
    /// finite. It checks two opposite corners of a 5.4-wide square centred on x,z against the build
    /// area, then asks for a ship-sized standing spot on Earth.
    /// </summary>
    internal bool TryShipSpot(float x, float z, out System.Numerics.Vector3 feet)
    {
        feet = default;
        if (PartWorld is null || PartsTerrainSource is null || Landscape is not { } landscape ||
            !float.IsFinite(x) || !float.IsFinite(z)) return false;

        const float half = 2.7f;
        if (!landscape.InBuildArea(x - half, z - half) ||
            !landscape.InBuildArea(x + half, z + half))
            return false;

        return TryStandingSpotOnFloor(x, z, SpaceBody.Earth, ShipHalfWidth, ShipHeight, null,
            out feet);
    }

    public PlanetarySurfaceChart? MoonBaseChart => _moonBaseChart;

    /// <summary>
    /// Returns true when the box overlaps any part of a crane that is currently taken. The town
    /// boxes still sit where each crane stood at home, so the box is moved into that home frame
    /// instead of moving the parts. A slewing crane is undone by rotating around its centre; any
    /// other crane is undone by reversing its shift from home.
    /// </summary>
    private bool OverlapsMovedCrane(Vector3 min, Vector3 max)
    {
        foreach (var car in _takenCranes)
        {
            Vector3 low, high;
            if (car.Crane.Slews)
            {
                // The angle is the home heading minus the current heading, so rotating by it
                // reverses the crane's turn. For example, home forward (0,1) gives 0 and current
                // forward (1,0) gives π/2, so the angle is -π/2.
                float angle = MathF.Atan2(car.CraneHomeForward.X, car.CraneHomeForward.Y) - MathF.Atan2(car.Forward.X, car.Forward.Y);
                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);
                var spanX = new Vector2(min.X - car.Centre.X, max.X - car.Centre.X);
                // car.Centre is a Vector2 whose Y component holds the world Z coordinate.
                var spanZ = new Vector2(min.Z - car.Centre.Y, max.Z - car.Centre.Y);
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                // All four corners are rotated and their axis-aligned bounds are kept, so the
                // rotated box can only be as large as the original or larger. Height is left
                // unchanged.
                foreach (float dx in new[] { spanX.X, spanX.Y })
                {
                    foreach (float dz in new[] { spanZ.X, spanZ.Y })
                    {
                        float rx = dx * cos + dz * sin;
                        float rz = -dx * sin + dz * cos;
                        minX = MathF.Min(minX, rx);
                        maxX = MathF.Max(maxX, rx);
                        minZ = MathF.Min(minZ, rz);
                        maxZ = MathF.Max(maxZ, rz);
                    }
                }
                low = new Vector3(car.Centre.X + minX, min.Y, car.Centre.Y + minZ);
                high = new Vector3(car.Centre.X + maxX, max.Y, car.Centre.Y + maxZ);
            }
            else
            {
                var shift = new Vector3(car.Centre.X - car.CraneHome.X, 0f, car.Centre.Y - car.CraneHome.Y);
                low = min - shift;
                high = max - shift;
            }
            // Cheap rejection before scanning candidate boxes; the overlap test below is strict,
            // so boxes that only touch do not count.
            if (!NearRealTown(low, high)) continue;
            foreach (int index in TownCandidates(low, high))
            {
                var box = _townBoxes[index];
                if (box.Building == car.Building && car.CraneParts.Contains(box.Instance) &&
                    low.X < box.Max.X && high.X > box.Min.X &&
                    low.Y < box.Max.Y && high.Y > box.Min.Y &&
                    low.Z < box.Max.Z && high.Z > box.Min.Z)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries each crane foot, given in the home frame (X along forward, Y to the side), nudged 1.6
    /// forward, back, left and right. The spot sits at the crane floor height. The first spot that
    /// TrySafeTownExit accepts wins, so the order of Feet decides which exit is preferred.
    /// </summary>
    private bool TryCraneExit(TownTraffic car, ImportedCrane crane, Vector3 half, out Vector3 feet)
    {
        feet = default;
        Vector2 forward = car.CraneHomeForward;
        var side = new Vector2(-forward.Y, forward.X);
        foreach (Vector2 foot in crane.Feet)
        {
            foreach (Vector2 step in new[] { new Vector2(0f, -1.6f), new Vector2(0f, 1.6f), new Vector2(-1.6f, 0f), new Vector2(1.6f, 0f) })
            {
                Vector2 spot = car.Centre + forward * (foot.X + step.X) + side * (foot.Y + step.Y);
                if (TrySafeTownExit(new Vector3(spot.X, car.Y + crane.FloorOffset, spot.Y), 1.2f, 1.2f, half, out feet, 1.2f))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// On success the pilot is removed and all motion is zeroed. The cars are then published and
    /// the revision is bumped so observers pick up the change. On failure feet stays default and
    /// the message asks the player to drive the crane a little further.
    /// </summary>
    private bool LeaveCrane(TownTraffic car, ImportedCrane crane, Vector3 half, out Vector3 feet, out string message)
    {
        message = "";
        if (TryCraneExit(car, crane, half, out feet))
        {
            car.Pilot = 0;
            car.Speed = 0f;
            car.YawRate = 0f;
            car.Idle = 0f;
            PublishCars();
            RealTownTrafficRevision++;
            return true;
        }
        message = "Hier is geen plek om uit te stappen. Rij de kraan een stukje verder.";
        return false;
    }

    /// <summary>
    /// Only looks for a save position and changes no state. Cranes use the crane exit search; boats
    /// are supported only for the one listed building model; any other vehicle fails.
    /// </summary>
    public bool TryGetImportedVehicleSaveFeet(int pilot, Vector3 half, out Vector3 feet)
    {
        feet = default;
        var car = pilot > 0 && _traffic.Count > 0 ? PilotCar(pilot) : null;
        if (car == null) return false;
        if (car.Crane is { } crane) return TryCraneExit(car, crane, half, out feet);
        return car.Boat && BrickRealTownPlan.Buildings[car.Building].Model == "library-6542-1" && TryBoatExit(car, half, out feet);
    }

    /// <summary>
    /// A definition matches only if all of these hold: the model is the same, the ride has exactly
    /// one train with the same number of cars, the track has at least two points, and each car has
    /// the same instance sequence and seat count. Shuttles also need a travel span of at least 0.5,
    /// which keeps the later cycle arithmetic away from a zero modulus. The first match is
    /// returned, or null if none matches.
    /// </summary>
    private static BrickRealTownPlan.ImportedTrainDefinition ImportedDefinition(string model, RealTownRide ride)
    {
        foreach (var definition in BrickRealTownPlan.ImportedTrains)
        {
            if (definition.Model != model || ride.Trains.Length != 1 ||
                definition.Cars.Length != ride.Trains[0].Length || definition.Track.Length < 2) continue;
            if (!definition.ClosedLoop && definition.MaxTravel - definition.MinTravel < 0.5f) continue;
            bool matches = true;
            for (int car = 0; car < definition.Cars.Length; car++)
            {
                matches &= ride.Trains[0][car].Instances.AsSpan().SequenceEqual(definition.Cars[car].Instances) &&
                           ride.Trains[0][car].Seats.Length == definition.Cars[car].Seats.Length;
            }
            if (matches) return definition;
        }
        return null;
    }

    /// <summary>
    /// Runs in order. The first pass attaches definitions and sets up shuttles or bogie references.
    /// The second pass picks leaders, and the third collects each leader's members. Members can
    /// only be gathered once every leader is known.
    /// </summary>
    private void ConfigureImportedTrains()
    {
        foreach (var ride in _rides)
        {
            var definition = ImportedDefinition(ride.Model, ride.Ride);
            if (definition is null) continue;
            ride.Imported = definition;
            ride.Trains[0].Wait = definition.Dwell;
            // For a shuttle, the Stops written here are replaced just below.
            ConfigureImportedTrainStops(ride);
            if (!definition.ClosedLoop)
            {
                // The shuttle cycle covers the span out and back. For example, MinTravel 0 and
                // MaxTravel 10 give Length 20 and stops 0, 10 and 20.
                ride.Length = 2f * (definition.MaxTravel - definition.MinTravel);
                ride.Station = 0f;
                ride.Stops = new[] { 0f, definition.MaxTravel, 2f * definition.MaxTravel - definition.MinTravel };
                ride.Trains[0].Distance = 0f;
                ride.Trains[0].Speed = 0f;
                continue;
            }
            // Bogie arrays are indexed by car; cars without bogies keep zero entries, and
            // TryImportedCarPose refuses them.
            ride.ImportedBogieFront = new float[definition.Cars.Length];
            ride.ImportedBogieRear = new float[definition.Cars.Length];
            ride.ImportedBogieReferenceRear = new Vector3[definition.Cars.Length];
            ride.ImportedBogieReferenceAxis = new Vector3[definition.Cars.Length];
            for (int index = 0; index < definition.Cars.Length; index++)
            {
                var car = definition.Cars[index];
                if (!car.HasBogies) continue;
                // Each bogie's rest world position is projected onto the loop to get its
                // along-track distance. The loop is then sampled there with the definition's bogie
                // height, giving the reference rear point and front-minus-rear axis.
                ride.ImportedBogieFront[index] = ProjectImportedBogie(ride, BrickPartPlacement.Rotate(car.FrontBogie, ride.Quarter) + ride.Origin);
                ride.ImportedBogieRear[index] = ProjectImportedBogie(ride, BrickPartPlacement.Rotate(car.RearBogie, ride.Quarter) + ride.Origin);
                Vector3 front = SampleRideLoop(ride.Points, ride.Along, ride.ImportedBogieFront[index], out _);
                Vector3 rear = SampleRideLoop(ride.Points, ride.Along, ride.ImportedBogieRear[index], out _);
                front.Y = car.FrontBogie.Y + ride.Origin.Y;
                rear.Y = car.RearBogie.Y + ride.Origin.Y;
                ride.ImportedBogieReferenceRear[index] = rear;
                ride.ImportedBogieReferenceAxis[index] = front - rear;
            }
        }
        foreach (var ride in _rides)
        {
            var spec = ride.Imported;
            if (spec is not null && !spec.ClosedLoop)
                ride.ImportedLeader = _rides.Find(r => r.Imported?.Model == spec.Leader) ?? ride;
        }
        foreach (var leader in _rides)
        {
            var definition = leader.Imported;
            // Only shuttle leaders get a member list. Each list holds the leader itself and every
            // ride that points to it.
            if (definition is null || definition.ClosedLoop || leader.ImportedLeader != leader) continue;
            var members = new List<RideState>();
            foreach (var other in _rides)
            {
                if (other == leader || other.ImportedLeader == leader)
                    members.Add(other);
            }
            leader.ImportedMembers = members.ToArray();
        }
        SynchronizeImportedTrainFollowers();
    }

    /// <summary>
    /// True when the shuttle is parked at distance 0 and still dwelling.
    /// </summary>
    private static bool ImportedShuttleAtHome(RideState ride)
    {
        var definition = ride.Imported;
        return definition is not null && !definition.ClosedLoop &&
               MathF.Abs(ride.Trains[0].Distance) < 0.001f && ride.Trains[0].Wait > 0f;
    }

    /// <summary>
    /// True when the shuttle is waiting within 0.02 of any stop, with the gap measured by
    /// LoopDelta.
    /// </summary>
    private static bool ImportedShuttleAtStop(RideState ride)
    {
        var definition = ride.Imported;
        if (definition is null || definition.ClosedLoop || ride.Trains[0].Wait <= 0f) return false;
        foreach (float stop in ride.Stops)
        {
            if (MathF.Abs(LoopDelta(ride, stop, ride.Trains[0].Distance)) < 0.02f)
                return true;
        }
        return false;
    }

    private static Vector3? ImportedShuttlePlatform(RideState ride, float phase)
    {
        if (ride.Entrance is not { } entrance) return null;
        return entrance + ImportedDirection(ride) * ImportedTravel(ride, phase);
    }

    /// <summary>
    /// Turns a phase into a back-and-forth position along the track. For example, Min 2, Max 10
    /// (span 8) and phase 14 give a cycle of 12; that is past the span, so 16 - 12 = 4, and the
    /// result is 6. A negative remainder is shifted into range first.
    /// </summary>
    private static float ImportedTravel(RideState ride, float phase)
    {
        var definition = ride.Imported;
        float span = definition.MaxTravel - definition.MinTravel;
        float cycle = (phase - definition.MinTravel) % (2f * span);
        if (cycle < 0f) cycle += 2f * span;
        return definition.MinTravel + (cycle <= span ? cycle : 2f * span - cycle);
    }

    /// <summary>
    /// Horizontal unit direction from the first to the last track point.
    /// </summary>
    private static Vector3 ImportedDirection(RideState ride)
    {
        Vector3[] track = ride.Imported.Track;
        Vector3 direction = track[track.Length - 1] - track[0];
        direction.Y = 0f;
        return Vector3.Normalize(direction);
    }

    /// <summary>
    /// The car's rest centre moved along the track direction by the travel for the given phase.
    /// </summary>
    private static Vector3 ImportedShuttleCentre(RideState ride, int car, float phase) =>
        BrickPartPlacement.Rotate(ride.Car(0, car).Centre, ride.Quarter) + ride.Origin +
        ImportedDirection(ride) * ImportedTravel(ride, phase);

    /// <summary>
    /// Closed-loop cars take their yaw from where both bogies sit on the loop; shuttle cars only
    /// slide along a straight line. In both cases up is always UnitY.
    /// </summary>
    private static bool TryImportedCarPose(RideState ride, int train, int car, out Vector3 at, out Vector3 forward, out Vector3 up)
    {
        at = default;
        forward = default;
        up = Vector3.UnitY;
        var definition = ride.Imported;
        if (definition is null) return false;
        if (definition.ClosedLoop)
        {
            var spec = definition.Cars[car];
            if (!spec.HasBogies || ride.ImportedBogieFront == null) return false;
            Vector3 rest = BrickPartPlacement.Rotate(spec.Centre, ride.Quarter) + ride.Origin;
            forward = Vector3.Normalize(BrickPartPlacement.Rotate(spec.Forward, ride.Quarter));
            float shift = ride.Trains[train].Distance - ride.Station;
            // At the station the rest pose is returned directly, which avoids any sampling error.
            if (MathF.Abs(shift) < 0.0001f)
            {
                at = rest;
                return true;
            }
            Vector3 frontRest = BrickPartPlacement.Rotate(spec.FrontBogie, ride.Quarter) + ride.Origin;
            Vector3 rearRest = BrickPartPlacement.Rotate(spec.RearBogie, ride.Quarter) + ride.Origin;
            Vector3 front = SampleRideLoop(ride.Points, ride.Along, ride.ImportedBogieFront[car] + shift, out _);
            front.Y = frontRest.Y;
            Vector3 rear = SampleRideLoop(ride.Points, ride.Along, ride.ImportedBogieRear[car] + shift, out _);
            rear.Y = rearRest.Y;
            Vector3 referenceAxis = ride.ImportedBogieReferenceAxis[car];
            Vector3 axis = front - rear;
            // The yaw is the change between the current and reference bogie axes, wrapped into
            // -π..π. Rotating the car's rest offset from its rear bogie by this yaw and adding it
            // to the current rear bogie keeps the car seated on both bogies.
            var turn = Matrix4x4.CreateRotationY(MathF.IEEERemainder(
                MathF.Atan2(axis.X, axis.Z) - MathF.Atan2(referenceAxis.X, referenceAxis.Z), MathF.Tau));
            at = rear + Vector3.TransformNormal(rest - ride.ImportedBogieReferenceRear[car], turn);
            forward = Vector3.TransformNormal(forward, turn);
            return true;
        }
        // Followers use their leader's distance, so every car in a group moves in step.
        var leader = ride.ImportedLeader ?? ride;
        at = ImportedShuttleCentre(ride, car, leader.Trains[0].Distance);
        forward = Vector3.Normalize(BrickPartPlacement.Rotate(ride.Car(train, car).Forward, ride.Quarter));
        return true;
    }

    /// <summary>
    /// Finds the closest point to the given point on the closed polyline, using only X and Z, and
    /// returns its along-track distance. The last segment wraps back to the first point. Segments
    /// with almost no horizontal length are skipped. The distance adds the 3D segment length times
    /// t, to match ride.Along. If every segment is skipped the result is 0.
    /// </summary>
    private static float ProjectImportedBogie(RideState ride, Vector3 point)
    {
        float best = float.MaxValue;
        float along = 0f;
        for (int index = 0; index < ride.Points.Length; index++)
        {
            Vector3 start = ride.Points[index];
            Vector3 segment = ride.Points[(index + 1) % ride.Points.Length] - start;
            var flat = new Vector2(segment.X, segment.Z);
            float lengthSquared = flat.LengthSquared();
            if (lengthSquared < 1e-08f) continue;
            float t = Math.Clamp(Vector2.Dot(new Vector2(point.X - start.X, point.Z - start.Z), flat) / lengthSquared, 0f, 1f);
            Vector3 closest = start + segment * t;
            float distance = Vector2.DistanceSquared(new Vector2(closest.X, closest.Z), new Vector2(point.X, point.Z));
            if (distance < best)
            {
                best = distance;
                along = ride.Along[index] + segment.Length() * t;
            }
        }
        return along;
    }

    /// <summary>
    /// Only a leader or an unlinked ride moves; followers return at once and copy the state later.
    /// The remaining wait is counted down first, and motion starts only in the frame where it
    /// reaches zero.
    /// </summary>
    private void AdvanceImportedTrain(RideState ride, float dt)
    {
        if (ride.ImportedLeader != null && ride.ImportedLeader != ride) return;
        var definition = ride.Imported;
        var train = ride.Trains[0];
        if (train.Wait > 0f)
        {
            train.Wait = MathF.Max(0f, train.Wait - dt);
            train.Speed = 0f;
            if (train.Wait > 0f) return;
        }
        float span = definition.MaxTravel - definition.MinTravel;
        float cycle = 2f * span;
        float target = cycle;
        // The target is the nearest of MaxTravel and MaxTravel + span that lies ahead, or the end
        // of the cycle.
        for (int turn = 0; turn < 2; turn++)
        {
            float stop = definition.MaxTravel + turn * span;
            if (stop > train.Distance && stop < target) target = stop;
        }
        float remaining = MathF.Max(0f, target - train.Distance);
        float topSpeed = MathF.Max(0.5f, definition.Speed);
        float brake = 0.9f * dt;
        // The cap is the highest speed that can still stop within the remaining distance at a
        // deceleration of 0.9, taking this frame's step into account. For example, with 10 left
        // and a tiny dt the cap is about √18 ≈ 4.24, limited further by the top speed.
        // Acceleration is 0.9 per second.
        float allowed = MathF.Min(topSpeed, MathF.Sqrt(1.8f * remaining + brake * brake) - brake);
        train.Speed = MathF.Min(allowed, train.Speed + 0.9f * dt);
        // A minimum step of 0.05 per second lets the train creep up to a stop even when the
        // allowed speed drops to zero.
        float step = MathF.Max(0.05f, train.Speed) * dt;
        foreach (var member in ride.ImportedMembers)
        {
            foreach (var rider in member.Riders)
                rider.Moved = true;
        }
        // On arrival the train snaps to the target. Reaching the cycle end wraps it to 0 with the
        // full dwell; any other stop waits at most 3 seconds.
        if (step + 1e-05f >= remaining)
        {
            train.Distance = target >= cycle - 0.0001f ? 0f : target;
            train.Speed = 0f;
            train.Wait = train.Distance == 0f ? definition.Dwell : MathF.Min(3f, definition.Dwell);
            // Back at home, every rider flagged as moved has From reset and is queued in
            // _motionDone.
            if (train.Distance == 0f)
            {
                foreach (var member in ride.ImportedMembers)
                {
                    foreach (var rider in member.Riders)
                    {
                        if (!rider.Moved) continue;
                        rider.From = 0f;
                        _motionDone.Add(rider.Rider);
                    }
                }
            }
            return;
        }
        train.Distance += step;
    }

    /// <summary>
    /// Copies Distance, Speed, Wait and Moved from each shuttle's leader. It must run after the
    /// leader changes so that followers agree with it.
    /// </summary>
    private void SynchronizeImportedTrainFollowers()
    {
        foreach (var ride in _rides)
        {
            var definition = ride.Imported;
            if (definition is null || definition.ClosedLoop) continue;
            var leader = ride.ImportedLeader;
            if (leader == null || leader == ride) continue;
            var source = leader.Trains[0];
            var train = ride.Trains[0];
            train.Distance = source.Distance;
            train.Speed = source.Speed;
            train.Wait = source.Wait;
            train.Moved = source.Moved;
        }
    }

    /// <summary>
    /// With extend the wait is raised to at least the given seconds, otherwise lowered to at most
    /// that. A moving train given a wait stops where it is on the next advance. Returns false for
    /// closed-loop or non-imported rides.
    /// </summary>
    private bool HoldImportedTrain(RideState ride, float seconds, bool extend)
    {
        var definition = ride.Imported;
        if (definition is null || definition.ClosedLoop) return false;
        var train = (ride.ImportedLeader ?? ride).Trains[0];
        train.Wait = extend ? MathF.Max(train.Wait, seconds) : MathF.Min(train.Wait, seconds);
        SynchronizeImportedTrainFollowers();
        return true;
    }

    /// <summary>
    /// Falls back for non-imported rides, trains other than 0, or seat indices out of range. A
    /// positive roof clearance caps the eye height at clearance minus 0.08, but never below 0.25.
    /// For example, EyeUp 1.0 with clearance 0.9 gives 0.82. Writing the test as !(&gt; 0) also
    /// treats NaN as having no roof.
    /// </summary>
    private static float ImportedSeatEyeUp(RideState ride, int train, int car, int seat, float fallback)
    {
        var definition = ride.Imported;
        if (definition is null || train != 0 || car >= definition.Cars.Length || seat < 0 || seat >= definition.Cars[car].Seats.Length)
            return fallback;
        var spec = definition.Cars[car].Seats[seat];
        if (!(spec.RoofClearance > 0f)) return spec.EyeUp;
        return MathF.Min(spec.EyeUp, MathF.Max(0.25f, spec.RoofClearance - 0.08f));
    }

    /// <summary>
    /// Estimates the seconds until the leader reaches the destination. It adds the current wait,
    /// the distance ahead around the cycle at top speed, and a dwell for each stop strictly in
    /// between. Acceleration and braking are not counted. For example, cycle 20, distance 15 and
    /// destination 0 give 5 ahead.
    /// </summary>
    private static float ImportedTrainBackIn(RideState ride, float destination = 0f)
    {
        var leader = ride.ImportedLeader ?? ride;
        var train = leader.Trains[0];
        var definition = leader.Imported;
        float cycle = 2f * (definition.MaxTravel - definition.MinTravel);
        float ahead = (destination - train.Distance + cycle) % cycle;
        float seconds = train.Wait + ahead / MathF.Max(0.5f, definition.Speed);
        foreach (float stop in leader.Stops)
        {
            float toStop = (stop - train.Distance + cycle) % cycle;
            if (toStop > 0.001f && toStop < ahead)
                seconds += stop == 0f ? definition.Dwell : MathF.Min(3f, definition.Dwell);
        }
        return seconds;
    }

    /// <summary>
    /// A closed-loop train uses the platform of its current stop when platforms are configured,
    /// otherwise the exit or entrance. A shuttle uses the platform at its current travel. No
    /// platform means no exit.
    /// </summary>
    private bool TryImportedTrainExit(RideState ride, out Vector3 feet)
    {
        feet = default;
        var definition = ride.Imported;
        Vector3? platform;
        if (definition is null || definition.ClosedLoop)
            platform = ride.ImportedPlatforms == null ? ride.Exit ?? ride.Entrance : ImportedTrainPlatform(ride);
        else
            platform = ImportedShuttlePlatform(ride, ride.Trains[0].Distance);
        if (platform is not { } spot) return false;
        return TrySafeTownExit(spot, 1.4f, 1.5f, out feet);
    }

    public bool IsOnImportedTrain(int local) =>
        RiderOf(local, out var ride) != null && ride.Imported is not null;

    /// <summary>
    /// Seats of non-imported rides always exist. An imported seat is gone once its source part has
    /// been removed from the building.
    /// </summary>
    private bool ImportedTrainSeatExists(RideState ride, int car, int seat) =>
        ride.Imported is null || !IsRealTownPartRemoved(ride.Building, ride.Imported.Cars[car].Seats[seat].SourcePart);

    /// <summary>
    /// Grows the fallback to the radius of the matching car in the first definition with that model
    /// whose car count covers the index; it never shrinks below the fallback.
    /// </summary>
    public static float ImportedTrainCarReach(string model, int train, int car, float fallback)
    {
        if (train != 0 || car < 0) return fallback;
        foreach (var definition in BrickRealTownPlan.ImportedTrains)
        {
            if (definition.Model == model && car < definition.Cars.Length)
                return MathF.Max(fallback, definition.Cars[car].Radius);
        }
        return fallback;
    }

    private static RealTownRideWords? ImportedTrainWords(string model)
    {
        foreach (var definition in BrickRealTownPlan.ImportedTrains)
        {
            if (definition.Model == model)
                return new RealTownRideWords("🚆", definition.Name, "Ingestapt! De trein vertrekt zo", "trein");
        }
        return null;
    }

    /// <summary>
    /// Applies only to the one listed model, and only when it has an entrance and a single train
    /// with at least three offsets. The two platforms, the entrance and a fixed local point, match
    /// Stops by index. The second stop is the projected point plus the third car offset, wrapped by
    /// Length.
    /// </summary>
    private static void ConfigureImportedTrainStops(RideState ride)
    {
        Vector3 WorldPoint(Vector3 local) => BrickPartPlacement.Rotate(local, ride.Quarter) + ride.Origin;

        if (ride.Imported?.Model != "library-6399-1" || ride.Entrance is not { } entrance ||
            ride.Trains.Length != 1 || ride.Trains[0].Offsets.Length < 3) return;
        ride.ImportedPlatforms = new[] { entrance, WorldPoint(new Vector3(-12f, 1.792f, -13f)) };
        float airport = Project(ride, WorldPoint(new Vector3(-10.5f, 0.871f, -11.206238f)));
        ride.Stops = new[] { ride.Station, (airport + ride.Trains[0].Offsets[2]) % ride.Length };
    }

    /// <summary>
    /// Returns the index of the stop the waiting train sits at within 0.02, or -1 when it is moving
    /// or has no platforms. The index is shared by Stops and ImportedPlatforms.
    /// </summary>
    private static int ImportedTrainStopIndex(RideState ride)
    {
        if (ride.ImportedPlatforms == null || ride.Trains[0].Wait <= 0f) return -1;
        for (int index = 0; index < ride.Stops.Length; index++)
        {
            if (MathF.Abs(LoopDelta(ride, ride.Trains[0].Distance, ride.Stops[index])) < 0.02f)
                return index;
        }
        return -1;
    }

    private static Vector3? ImportedTrainPlatform(RideState ride)
    {
        int stop = ImportedTrainStopIndex(ride);
        if (stop < 0) return null;
        return ride.ImportedPlatforms[stop];
    }

    /// <summary>
    /// Loop version of the advance. The next stop is the nearest one ahead; a stop at the current
    /// distance counts as a full lap away, so the train leaves after its dwell. Top speed is 3,
    /// every stop waits the full dwell, and distance wraps by Length.
    /// </summary>
    private static void AdvanceImportedTrainStops(RideState ride, float dt)
    {
        var train = ride.Trains[0];
        if (train.Wait > 0f)
        {
            train.Wait = MathF.Max(0f, train.Wait - dt);
            train.Speed = 0f;
            if (train.Wait > 0f) return;
        }
        float remaining = ride.Length;
        float target = ride.Station;
        foreach (float stop in ride.Stops)
        {
            float toStop = stop - train.Distance;
            if (toStop <= 0f) toStop += ride.Length;
            if (toStop < remaining)
            {
                remaining = toStop;
                target = stop;
            }
        }
        float brake = 0.9f * dt;
        float allowed = MathF.Min(3f, MathF.Sqrt(1.8f * remaining + brake * brake) - brake);
        train.Speed = MathF.Min(allowed, train.Speed + 0.9f * dt);
        float step = MathF.Max(0.05f, train.Speed) * dt;
        foreach (var rider in ride.Riders)
            rider.Moved = true;
        if (step + 1e-05f >= remaining)
        {
            train.Distance = target;
            train.Speed = 0f;
            train.Wait = ride.Imported.Dwell;
            return;
        }
        train.Distance = (train.Distance + step) % ride.Length;
    }

    /// <summary>
    /// Returns a station name only while the rider's train is waiting at stop 0 or 1.
    /// </summary>
    public string ImportedTrainStationOf(int rider)
    {
        if (RiderOf(rider, out var ride) == null || ride.ImportedPlatforms == null) return null;
        return ImportedTrainStopIndex(ride) switch
        {
            0 => "Station Zuidring",
            1 => "Station Luchthaven",
            _ => null,
        };
    }

    /// <summary>
    /// Builds every half-unit offset within radius 32, since 64 grid steps times 0.5 is 32. They
    /// are sorted nearest first, with ties broken by X and then Z, so the search order is fixed
    /// from run to run.
    /// </summary>
    private static Vector2[] BuildLivingLoadOffsets()
    {
        var offsets = new List<Vector2>();
        for (int x = -64; x <= 64; x++)
        {
            for (int z = -64; z <= 64; z++)
            {
                if (x * x + z * z <= 4096)
                    offsets.Add(new Vector2(x * 0.5f, z * 0.5f));
            }
        }
        offsets.Sort((a, b) =>
        {
            int byDistance = a.LengthSquared().CompareTo(b.LengthSquared());
            if (byDistance != 0) return byDistance;
            return a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
        });
        return offsets.ToArray();
    }

    /// <summary>
    /// Works only in the Parts edition from layout version 9 on Earth, and only inside the three
    /// listed atlas areas. A thin 0.6-wide body column counts as stuck only when it overlaps a
    /// solid box from a moved or living-district building that is not a placed set building. On any
    /// failure feet stays at the original position.
    /// </summary>
    internal bool TryFindLivingDistrictLoadRecovery(Vector3 original, float bodyHeight, out Vector3 feet)
    {
        feet = original;
        if (Edition != WorldEdition.Parts || PartsLayoutVersion < 9 || PartWorld == null || PartsTerrainSource == null ||
            RealTownModelBoxes == null || !float.IsFinite(bodyHeight) || bodyHeight <= 0f ||
            !float.IsFinite(original.X) || !float.IsFinite(original.Y) || !float.IsFinite(original.Z) ||
            SpaceBodyAt(original.X, original.Z) != SpaceBody.Earth)
            return false;

        string area = BrickWorldAtlas.AreaAtLocal(original.X - BrickRealTownPlan.OriginX, original.Z - BrickRealTownPlan.OriginZ)?.Id;
        if (area is not ("disneysets" or "disney-history-trial" or "harrypotter-expansion")) return false;

        Vector3 min = original - new Vector3(0.3f, 0f, 0.3f);
        Vector3 max = original + new Vector3(0.3f, bodyHeight - 0.001f, 0.3f);
        if (!NearRealTown(min, max)) return false;

        bool stuck = false;
        foreach (int index in TownCandidates(min, max))
        {
            var box = _townBoxes[index];
            if (Passable(in box)) continue;
            int building = box.Building;
            if (IsPlacedTownSetBuilding(building)) continue;
            // A building counts as moved when it is not a retired placement and its published
            // layout differs from the plan entry.
            bool moved = !BrickRealTownPlan.IsRetiredLayoutPlacement(building) &&
                         BrickRealTownPlan.PublishedBuildingAt(building) != BrickRealTownPlan.Buildings[building];
            if (!moved && !BrickRealTownPlan.IsLivingDistrictPlacement(building)) continue;
            if (min.X < box.Max.X && max.X > box.Min.X && min.Y < box.Max.Y && max.Y > box.Min.Y &&
                min.Z < box.Max.Z && max.Z > box.Min.Z)
            {
                stuck = true;
                break;
            }
        }
        if (!stuck) return false;

        // Tries offsets nearest first and stays within the same atlas area. A spot needs a clear
        // 1.1-wide, 1.8-tall body with no circuit devices, and no town or part geometry within 128
        // above the head, so the player is not placed under a roof.
        foreach (Vector2 offset in LivingLoadOffsets)
        {
            float x = original.X + offset.X;
            float z = original.Z + offset.Y;
            if (BrickWorldAtlas.AreaAtLocal(x - BrickRealTownPlan.OriginX, z - BrickRealTownPlan.OriginZ)?.Id != area) continue;
            if (!TryWorldMapStandingSpot(x, z, SpaceBody.Earth, 0.55f, 1.8f, out var spot)) continue;
            Vector3 low = spot - new Vector3(0.55f, 0f, 0.55f);
            Vector3 high = spot + new Vector3(0.55f, 1.8f - 0.001f, 0.55f);
            if (IntersectsCircuitDevices(low, high, long.MinValue)) continue;
            Vector3 head = spot + Vector3.UnitY * 1.8f;
            if (RaycastRealTown(head, Vector3.UnitY, 128f).Hit) continue;
            if (PartWorld.Raycast(head, Vector3.UnitY, 128f).Hit) continue;
            feet = spot;
            return true;
        }
        return false;
    }
}
