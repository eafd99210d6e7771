/*
 * Works out where ride cars, seats and riders' eyes sit in the world, and which ride, vehicle or
 * seat a figure standing at given feet may board. Mover rides read a per-car matrix from
 * ride.Movers after EnsurePosed, turn it by ride.Quarter and add ride.Origin; track rides sample
 * the path at the train's distance minus each car's offset. PublishRideCars rebuilds _rideCars
 * from these poses and bumps _rideRevision. TryFindBoardableRealTownRide picks a target,
 * BoardRealTownRide records the rider, and TryGetRealTownRideSeat and TryGetRealTownRideEyes read
 * the seat and camera frames back.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Builds one mover's local transform from progress u (the sine envelopes treat it as 0..1) and
    /// the eased value ease; unknown kinds give identity.
    /// </summary>
    private static Matrix4x4 MoverLocal(RealTownRideMotion m, float u, float ease, Matrix4x4 parent)
    {
        // System.Numerics applies the leftmost matrix first to a row vector, so a point is moved
        // so the pivot is at the origin, rotated about s, then moved back.
        Matrix4x4 About(Vector3 pivot, Vector3 s, float angle)
            => Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateFromAxisAngle(s, angle) * Matrix4x4.CreateTranslation(pivot);
        // A near-zero axis falls back to vertical so Normalize never divides by zero.
        Vector3 a = m.Axis.LengthSquared() > 1e-6f ? Vector3.Normalize(m.Axis) : Vector3.UnitY;
        Vector3 p = m.Params;
        switch (m.Kind)
        {
            // Turns p.X whole revolutions over ease; p.X = 3 and ease = 0.5 give 1.5 turns, 3π
            // radians.
            case 1: return About(m.Pivot, a, MathF.PI * 2f * p.X * ease);
            case 2:
            {
                // p.X is the swing amplitude, p.Y the number of swings over u, and sin(πu) fades
                // it to zero at u = 0 and u = 1, so the arm rests at -p.Z at both ends.
                float angle = p.X * MathF.Sin(2f * MathF.PI * p.Y * u) * MathF.Sin(MathF.PI * u);
                return About(m.Pivot, a, angle - p.Z);
            }
            case 3:
            {
                // Offset along the axis is p.X·(sin²(π(p.Y·u + p.Z)) − sin²(πp.Z)); at u = 0 the
                // two squares cancel. With p.Z = 0, p.Y = 1, u = 0.5 it is p.X.
                float phase = MathF.Sin(MathF.PI * (p.Y * u + p.Z));
                float settle = MathF.Sin(MathF.PI * p.Z);
                return Matrix4x4.CreateTranslation(a * (p.X * (phase * phase - settle * settle)));
            }
            case 5:
            {
                float lowered = p.X, loaded = p.Y;
                float s;
                // s is smoothstep from 0 to 1 over the first half, holds 1 to 0.62, falls as 1 −
                // k² to 0 by 0.7, makes a 0.12 bump up to 0.78, then stays 0; s = 1 is the lowered
                // height, s = 0 the loaded one. At u = 0.25, k = 0.5 and s = 0.5, halfway.
                if (u < 0.5f) { float k = u / 0.5f; s = k * k * (3f - 2f * k); }
                else if (u < 0.62f) s = 1f;
                else if (u < 0.7f) { float k = (u - 0.62f) / 0.08f; s = 1f - k * k; }
                else if (u < 0.78f) { float k = (u - 0.7f) / 0.08f; s = 0.12f * MathF.Sin(MathF.PI * k); }
                else s = 0f;
                return Matrix4x4.CreateTranslation(Vector3.UnitY * (loaded + (lowered - loaded) * s));
            }
            case 4:
            {
                // If this result is followed by parent, the product collapses to a pure
                // translation that carries the pivot to where parent puts it, so the mover follows
                // without taking the parent's rotation; a singular parent uses identity instead of
                // the inverse.
                Vector3 moved = Vector3.Transform(m.Pivot, parent);
                return Matrix4x4.CreateTranslation(moved - m.Pivot)
                    * (Matrix4x4.Invert(parent, out Matrix4x4 inverse) ? inverse : Matrix4x4.Identity);
            }
            case 6:
            {
                // side is horizontal and perpendicular to the axis; a vertical axis makes the
                // cross product zero, so UnitX is used. The sign of p.Z picks both the side the
                // centre is shifted to (by p.X) and the spin direction of p.Y turns over ease.
                Vector3 side = Vector3.Cross(Vector3.UnitY, a);
                side.Y = 0f;
                side = side.LengthSquared() > 1e-6f ? Vector3.Normalize(side) : Vector3.UnitX;
                float direction = p.Z < 0f ? -1f : 1f;
                return About(m.Pivot + side * p.X * direction, Vector3.UnitY,
                             direction * MathF.PI * 2f * p.Y * ease);
            }
            default: return Matrix4x4.Identity;
        }
    }

    /// <summary>
    /// k is the car's index counted across all trains; the car centre goes through the mover
    /// matrix, and local Z and Y give forward and up before the quarter turn is applied.
    /// </summary>
    private void MoverPose(RideState ride, int k, RealTownRideCar car, out Vector3 position, out Vector3 forward, out Vector3 up)
    {
        EnsurePosed(ride);
        Matrix4x4 local = ride.Movers[k];
        Vector3 station = car.Centre;
        position = BrickPartPlacement.Rotate(Vector3.Transform(station, local), ride.Quarter) + ride.Origin;
        forward = BrickPartPlacement.Rotate(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, local)), ride.Quarter);
        up = BrickPartPlacement.Rotate(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, local)), ride.Quarter);
    }

    private void PublishRideCars()
    {
        // The stale flag is cleared first, so the list built below counts as current.
        _rideCarsStale = false;
        SynchronizeImportedTrainFollowers();
        _rideCars.Clear();
        foreach (var ride in _rides)
        {
            if (ride.Motion)
            {
                // car counts on across trains to index ride.Movers; trains of 3 and 2 cars give
                // indices 0..4, with train 1 car 0 at index 3.
                int car = 0;
                for (int t = 0; t < ride.Ride.Trains.Length; t++)
                    for (int c = 0; c < ride.Ride.Trains[t].Length; c++, car++)
                    {
                        MoverPose(ride, car, ride.Ride.Trains[t][c], out Vector3 at, out Vector3 forward, out Vector3 up);
                        _rideCars.Add(new RealTownRideCarPose(ride.Building, t, c, at, forward) { Up = up });
                    }
                continue;
            }
            // Track rides yield one pose per car offset of each train.
            for (int t = 0; t < ride.Trains.Length; t++)
            {
                var train = ride.Trains[t];
                for (int c = 0; c < train.Offsets.Length; c++)
                {
                    TrackCarPose(ride, t, c, out Vector3 at, out Vector3 forward, out Vector3 up);
                    _rideCars.Add(new RealTownRideCarPose(ride.Building, t, c, at, forward) { Up = up });
                }
            }
        }
        PublishLiftCars();
        // Readers can compare the revision to notice that the list was rebuilt.
        _rideRevision++;
    }

    private void TrackCarPose(RideState ride, int t, int c, out Vector3 at, out Vector3 forward, out Vector3 up)
    {
        // An imported pose takes priority over sampling the path.
        if (TryImportedCarPose(ride, t, c, out at, out forward, out up)) return;
        var train = ride.Trains[t];
        // Each car trails the train's lead distance by its own offset.
        at = Sample(ride, train.Distance - train.Offsets[c], out forward);
        if (ride.Ride.Hang)
        {
            // Hanging cars keep a level heading; a vertical tangent falls back to UnitZ.
            forward.Y = 0;
            forward = forward.LengthSquared() > 1e-6f ? Vector3.Normalize(forward) : Vector3.UnitZ;
        }
        // Removes forward's vertical part from UnitY, so for a unit forward the result is
        // perpendicular to it.
        up = Vector3.Normalize(Vector3.UnitY - forward * forward.Y);
        // The per-car height is added along world Y after up is computed, so it does not tilt with
        // the car.
        at += Vector3.UnitY * train.Heights[c];
    }

    private void SeatPose(RideState ride, int t, int c, in RealTownRideSeat seat, out Vector3 at, out Vector3 facing)
        => SeatFrame(ride, t, c, seat, out at, out facing, out _);

    // One seat's full frame, as composed for sitters, mini figures and the eye they look out of.
    private void SeatFrame(RideState ride, int t, int c, in RealTownRideSeat seat, out Vector3 at, out Vector3 facing, out Vector3 up)
    {
        // Both branches return a world-space point and direction; only the mover branch normalises
        // up.
        RealTownRideCar car = ride.Car(t, c);
        if (ride.Motion)
        {
            // a mover seat turns with the arm, its rider included
            EnsurePosed(ride);
            // The mover index counts cars continuously across trains, the same way MoverPose
            // does.
            int index = c;
            for (int i = 0; i < t; i++) index += ride.Ride.Trains[i].Length;
            Matrix4x4 pose = ride.Movers[index];
            at = BrickPartPlacement.Rotate(Vector3.Transform(seat.At, pose), ride.Quarter) + ride.Origin;
            facing = BrickPartPlacement.Rotate(Vector3.TransformNormal(seat.Facing, pose), ride.Quarter);
            up = BrickPartPlacement.Rotate(Vector3.TransformNormal(Vector3.UnitY, pose), ride.Quarter);
            up = up.LengthSquared() > 1e-6f ? Vector3.Normalize(up) : Vector3.UnitY;
            return;
        }
        // Track branch: the car's design frame (its forward turned by the quarter, an up built as
        // in TrackCarPose, and right) is mapped onto the sampled car frame.
        TrackCarPose(ride, t, c, out Vector3 center, out Vector3 carForward, out Vector3 carUp);
        Vector3 localForward = BrickPartPlacement.Rotate(Vector3.Normalize(car.Forward), ride.Quarter);
        Vector3 localUp = Vector3.Normalize(Vector3.UnitY - localForward * localForward.Y);
        Vector3 localRight = Vector3.Cross(localUp, localForward);
        Vector3 carRight = Vector3.Cross(carUp, carForward);
        // Preserve banking/roll: local side/up/forward factors are read and
        // recomposed in the curved car frame.
        Vector3 framed(Vector3 v) => carRight * Vector3.Dot(v, localRight)
                                   + carUp * Vector3.Dot(v, localUp)
                                   + carForward * Vector3.Dot(v, localForward);
        // Seat offsets are taken from the car centre; a level car heading along its design forward
        // gives framed as identity, so the seat only moves with the centre.
        at = center + framed(BrickPartPlacement.Rotate(seat.At - car.Centre, ride.Quarter));
        facing = framed(BrickPartPlacement.Rotate(seat.Facing, ride.Quarter));
        up = carUp;
    }

    /// <summary>
    /// Per-model eye height overrides keyed by car and sometimes seat; any other combination
    /// returns fallback unchanged.
    /// </summary>
    private static float RideSeatEyeUp(string model, int car, int seat, float fallback) => (model, car) switch
    {
        ("veh-trein", 2) => 0.2f,
        ("tover-trein", >= 2 and <= 4) => 1.2f,
        ("winter-trein", >= 2 and <= 3) when seat == 8 => 1.6f,
        _ => fallback
    };

    /// <summary>
    /// Same keys as the seat override above, but for how far the eye moves along forward; the
    /// default is RideEyeAhead.
    /// </summary>
    private static float RideSeatEyeAhead(string model, int car, int seat)
        => model == "winter-trein" && (car == 2 || car == 3) && seat == 8 ? -0.05f : RideEyeAhead;

    public bool TryGetRealTownRideCarSeat(int rider, out int key, out Vector3 seat)
    {
        key = -1;
        seat = Vector3.Zero;
        RideRider? ride = RiderOf(rider, out RideState state);
        if (ride is null) return false;
        RealTownRideSeat[] seats = state.Car(ride.Train, ride.Car).Seats;
        if (ride.Seat < 0 || ride.Seat >= seats.Length) return false;
        SeatFrame(state, ride.Train, ride.Car, seats[ride.Seat], out seat, out _, out _);
        // e.g. building 2, train 1, car 3 gives 128 + 32 + 8 + 3 = 171; the key stays unique
        // within a building only while train < 4 and car < 8.
        key = state.Building * 64 + 32 + ride.Train * 8 + ride.Car;
        return true;
    }

    public bool TryGetRealTownRideEyes(int rider, out Vector3 eye, out Vector3 forward, out Vector3 up)
    {
        eye = forward = default; up = Vector3.UnitY;
        RideRider? ride = RiderOf(rider, out RideState state);
        if (ride is not null)
        {
            RealTownRideSeat[] seats = state.Car(ride.Train, ride.Car).Seats;
            if (ride.Seat >= 0 && ride.Seat < seats.Length)
            {
                SeatFrame(state, ride.Train, ride.Car, seats[ride.Seat], out Vector3 at, out forward, out up);
                forward = forward.LengthSquared() > 1e-6f ? Vector3.Normalize(forward) : Vector3.UnitZ;
                // Eye height resolves in layers: the model's RideEyeHeights entry or RideEyeUp,
                // then the per-seat override, then the imported override, each given the last as
                // fallback.
                float fallback = RideEyeHeights.TryGetValue(state.Model, out float eyes) ? eyes : RideEyeUp;
                fallback = RideSeatEyeUp(state.Model, ride.Car, ride.Seat, fallback);
                fallback = ImportedSeatEyeUp(state, ride.Train, ride.Car, ride.Seat, fallback);
                eye = at + up * fallback
                         + forward * RideSeatEyeAhead(state.Model, ride.Car, ride.Seat);
                return true;
            }
            // A car without a usable seat index puts the eye 1.5 above the car centre.
            TrackCarPose(state, ride.Train, ride.Car, out Vector3 center, out forward, out up);
            eye = center + up * 1.5f;
            return true;
        }
        // Riders not on a ride state (play rides, town seats, bus, plane) reach this point through
        // TryGetRealTownRideSeat.
        if (!TryGetRealTownRideSeat(rider, out Vector3 planeEye, out forward, out _)) return false;
        forward.Y = 0;
        forward = forward.LengthSquared() > 1e-6f ? Vector3.Normalize(forward) : Vector3.UnitZ;
        // The 0.55 here restores the drop TryGetRealTownRideSeat applies to seats; plane
        // passengers then sit 1.05 higher, everyone else RideEyeUp.
        eye = planeEye + Vector3.UnitY * (0.55f + (IsPlanePassenger(rider) ? 1.05f : RideEyeUp)) + forward * RideEyeAhead;
        int plane = _planePassengers.IndexOf(rider);
        if (plane >= 0)
        {
            // The gaze turns 0.45 rad (about 26°) toward the window on the side given by
            // PlaneWindowSide, the same sign that places the seat.
            Vector3 aside = new Vector3(-forward.Z, 0, forward.X) * PlaneWindowSide(plane);
            forward = Vector3.Normalize(forward * MathF.Cos(0.45f) + aside * MathF.Sin(0.45f));
        }
        int bus = _busPassengers.IndexOf(rider);
        if (bus >= 0)
        {
            // The bus side vector matches the seat's right vector in TryGetRealTownRideSeat, so
            // each passenger looks out on their own side.
            Vector3 aside = new Vector3(forward.Z, 0, -forward.X) * ((bus & 1) == 0 ? 1f : -1f);
            forward = Vector3.Normalize(forward * MathF.Cos(BusWindowTurn) + aside * MathF.Sin(BusWindowTurn));
        }
        return true;
    }

    public bool IsBusPassenger(int rider) => _busPassengers.Contains(rider);

    private bool BusAtStop(out TownTraffic bus)
    {
        EnsureRealTownTraffic();
        // Only the first bus on street 1 is checked; it is boardable when present, not taken and
        // still holding.
        bus = _traffic.Find(t => t.Bus && t.Street == 1)!;
        return bus is not null && !bus.Taken && bus.Hold > 0f;
    }

    public bool TryFindBoardableRealTownRide(Vector3 feet, out int ride, out int train)
    {
        EnsureRealTownRides();
        ride = train = -1;
        // Targets are tried in fixed order: ride seat, bus, plane, play ride, town seat; the first
        // that matches wins.
        if (FindRideSeat(feet, out int best, out int car, out _, out _)) { ride = best; train = car; }
        // Bus: within HalfLength + 2.5 across, 2 vertically, at most 6 passengers.
        if (ride < 0 && BusAtStop(out TownTraffic bus)
            && Vector2.Distance(bus.Centre, new Vector2(feet.X, feet.Z)) < bus.HalfLength + 2.5f
            && MathF.Abs(bus.Y - feet.Y) < 2.0f && _busPassengers.Count < 6)
        { ride = BusRide; train = 0; }
        // Plane: within 6 of the gate exit point, 2.5 vertically, at most 4 passengers.
        if (ride < 0 && PlaneAtStand(out TownTraffic plane)
            && Vector2.Distance(new Vector2(BrickRealTownPlan.OriginX + GateExitX, BrickRealTownPlan.OriginZ + GateExitZ),
                                new Vector2(feet.X, feet.Z)) < 6f
            && MathF.Abs(plane.Y - feet.Y) < 2.5f && _planePassengers.Count < 4)
        { ride = PlaneRide; train = 0; }
        if (ride == -1)
        {
            EnsureRealTownLife();
            if (TryFindPlayRide(feet, out int play)) { ride = play; train = 0; }
        }
        // For town seats the seat index travels in train.
        if (ride == -1 && TryFindTownSeat(feet, out int seat)) { ride = SeatRide; train = seat; }
        return ride != -1;
    }

    private bool FindRideSeat(Vector3 feet, out int ride, out int train, out int car, out int seat)
    {
        ride = train = car = seat = -1;
        float best = float.MaxValue;
        for (int r = 0; r < _rides.Count; r++)
        {
            var state = _rides[r];
            // Open-loop imported rides count only at a stop, and platform rides only when a stop
            // index is found.
            if (state.Imported is { ClosedLoop: false } && !ImportedShuttleAtStop(state)) continue;
            if (state.ImportedPlatforms is not null && ImportedTrainStopIndex(state) < 0) continue;
            Vector3? stop = state.Imported is { ClosedLoop: false }
                ? ImportedShuttlePlatform(state, state.Trains[0].Distance)
                : state.ImportedPlatforms is not null ? ImportedTrainPlatform(state) : state.Entrance;
            float range = -1f;
            // With a stop point the feet must be within 5 across and 3 vertically, and range then
            // drives the score instead of per-car distance limits.
            if (stop is Vector3 platform)
            {
                range = Vector2.Distance(new Vector2(platform.X, platform.Z), new Vector2(feet.X, feet.Z));
                if (range > 5f || MathF.Abs(platform.Y - feet.Y) > 3f) continue;
            }
            if (state.Motion)
            {
                // Motion rides board only while stopped; without a stop point PickSeat itself
                // limits seats to ones beside the feet.
                if (!state.Running && PickSeat(state, feet, range < 0f, out int mt, out int mc, out int ms, out float mdist))
                {
                    float score = range >= 0f ? range : mdist;
                    if (score < best) { best = score; ride = r; train = mt; car = mc; seat = ms; }
                }
                continue;
            }
            for (int t = 0; t < state.Trains.Length; t++)
            {
                var current = state.Trains[t];
                // Only waiting trains are offered; mode 2 also needs the car itself at a stop.
                if (current.Wait <= 0f) continue;
                for (int c = 0; c < current.Offsets.Length; c++)
                {
                    float rel = current.Distance - current.Offsets[c];
                    if (state.Mode == 2 && !AtStop(state, rel, out _)) continue;
                    TrackCarPose(state, t, c, out Vector3 center, out _, out _);
                    float distance = Vector2.Distance(new Vector2(center.X, center.Z), new Vector2(feet.X, feet.Z));
                    float limit = state.Mode == 2 ? 5f : 4.5f;
                    if (range < 0f)
                    {
                        if (distance > limit || MathF.Abs(center.Y - feet.Y) > (state.Mode == 2 ? 3f : 2.5f)) continue;
                    }
                    if (!FreeSeat(state, t, c, feet, out int free, out bool spare)) continue;
                    // e.g. range 3 and car distance 2 give 3.02; a seat on a vacant figure adds
                    // 50, so it ranks behind free frames unless those are 50 farther.
                    float score = (range >= 0f ? range + distance * 0.01f : distance) + (spare ? 50 : 0);
                    if (score < best) { best = score; ride = r; train = t; car = c; seat = free; }
                }
            }
        }
        return ride >= 0;
    }

    /// <summary>
    /// A seat counts as occupied by a rider or by a mini figure.
    /// </summary>
    private bool SeatTaken(RideState ride, int t, int c, int s)
        => ride.Riders.Exists(x => x.Train == t && x.Car == c && x.Seat == s) || MiniSeatOccupied(ride, t, c, s);

    private bool FreeSeat(RideState ride, int t, int c, Vector3 feet, out int seat, out bool figure)
    {
        RealTownRideSeat[] seats = ride.Car(t, c).Seats;
        seat = -1; figure = false;
        // A seatless car boards one rider with seat -1, and never on imported rides.
        if (seats.Length == 0)
            return ride.Imported is null && !ride.Riders.Exists(x => x.Train == t && x.Car == c);
        // claim the closest free frame, and only when every frame of the train is taken
        // seat a figure on a vacant body.
        float best = float.MaxValue;
        for (int phase = 0; phase < 2 && seat < 0; phase++)
            for (int s = 0; s < seats.Length; s++)
            {
                if (SeatTaken(ride, t, c, s)) continue;
                if (!ImportedTrainSeatExists(ride, c, s)) continue;
                // Pass 0 skips seats flagged Taken; pass 1 allows them as figure seats, but not on
                // imported rides. Pass 1 runs only if pass 0 found nothing.
                if (seats[s].Taken && (phase == 0 || ride.Imported is not null)) continue;
                SeatPose(ride, t, c, seats[s], out Vector3 at, out _);
                float score = Vector3.DistanceSquared(at, feet);
                if (score < best) { best = score; seat = s; figure = phase == 1; }
            }
        return seat >= 0;
    }

    private bool PickSeat(RideState ride, Vector3 feet, bool beside, out int train, out int car, out int seat, out float distance)
    {
        train = car = seat = -1; distance = float.MaxValue;
        float best = float.MaxValue;
        for (int phase = 0; phase < 2 && seat < 0; phase++)
            for (int t = 0; t < ride.Ride.Trains.Length; t++)
                for (int c = 0; c < ride.Ride.Trains[t].Length; c++)
                {
                    RealTownRideSeat[] seats = ride.Ride.Trains[t][c].Seats;
                    for (int s = 0; s < seats.Length; s++)
                    {
                        if (SeatTaken(ride, t, c, s)) continue;
                        if (phase == 0 && seats[s].Taken) continue;
                        SeatPose(ride, t, c, seats[s], out Vector3 at, out _);
                        float here = Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(feet.X, feet.Z));
                        if (beside && (here > 2.5f || MathF.Abs(at.Y - feet.Y) > 2.5f)) continue;
                        // Height above the feet costs four times horizontal distance, and lower
                        // seats cost nothing for height; a seat 1 up and 0.5 across scores 4.5.
                        float score = MathF.Max(0f, at.Y - feet.Y) * 4f + here;
                        if (score < best) { best = score; distance = here; train = t; car = c; seat = s; }
                    }
                }
        return seat >= 0;
    }

    public bool IsPlanePassenger(int rider) => _planePassengers.Contains(rider);

    public bool BoardRealTownRide(int ride, int train, int rider) => BoardRealTownRide(ride, train, rider, null);

    public bool BoardRealTownRide(int ride, int train, int rider, Vector3? feet)
    {
        if (IsRidingRealTownRide(rider)) return false;
        // Play rides, town seats, plane and bus use reserved ride ids and are handled before the
        // ride list is indexed.
        if (ride is >= PlaySlide and <= PlayRoundabout) return BoardPlayRide(ride, rider);
        if (ride == SeatRide) return SitOnTownSeat(train, rider);
        if (ride == PlaneRide)
        {
            if (!PlaneAtStand(out TownTraffic plane) || _planePassengers.Count >= 4) return false;
            _planePassengers.Add(rider);
            // Boarding sets the plane's hold to 5, while the bus below only extends its hold to at
            // least 2.5.
            plane.Hold = 5f;
            return true;
        }
        if (ride == BusRide)
        {
            if (!BusAtStop(out TownTraffic bus) || _busPassengers.Count >= 6) return false;
            _busPassengers.Add(rider);
            bus.Hold = MathF.Max(bus.Hold, 2.5f);
            return true;
        }
        if (ride < 0 || ride >= _rides.Count) return false;
        var r = _rides[ride];
        int car, seat;
        if (feet is Vector3 reach)
        {
            // With feet given the search is repeated and must land on the same ride; it also
            // replaces the train passed in.
            if (!FindRideSeat(reach, out int best, out train, out car, out seat) || best != ride) return false;
        }
        else if (r.Motion)
        {
            if (r.Running || !PickSeat(r, r.Entrance ?? r.Origin, false, out train, out car, out seat, out _)) return false;
        }
        else
        {
            car = 0; seat = -1;
            if (train < 0 || train >= r.Trains.Length || r.Trains[train].Wait <= 0f
                || (r.Imported is { ClosedLoop: false } && !ImportedShuttleAtStop(r))) return false;
            if (r.Imported is not null)
            {
                // Imported rides take the first car of the train with a free seat; others only
                // look at car 0.
                for (; car < r.Ride.Trains[train].Length; car++)
                    if (FreeSeat(r, train, car, r.Origin, out seat, out _)) break;
                if (car == r.Ride.Trains[train].Length) return false;
            }
            else if (!FreeSeat(r, train, 0, r.Origin, out seat, out _)) return false;
        }
        // from records the car's path distance at boarding; mover rides use 0.
        float from = r.Motion ? 0f : r.Trains[train].Distance - r.Trains[train].Offsets[car];
        r.Riders.Add(new RideRider { Rider = rider, Train = train, Car = car, Seat = seat, From = from });
        // Boarding holds a mover ride for at least 3; shuttles and modes other than 2 cap the wait
        // at 2.5, and mode 2 raises it to at least 3.
        if (r.Motion) r.Wait = MathF.Max(r.Wait, 3.0f);
        else if (r.Imported is { ClosedLoop: false })
        {
            // Shuttle waits are set on the leader's first train and then copied to followers.
            RideState leader = r.ImportedLeader ?? r;
            leader.Trains[0].Wait = MathF.Min(leader.Trains[0].Wait, 2.5f);
            SynchronizeImportedTrainFollowers();
        }
        else if (r.Mode != 2) r.Trains[train].Wait = MathF.Min(r.Trains[train].Wait, 2.5f);
        else r.Trains[train].Wait = MathF.Max(r.Trains[train].Wait, 3.0f);
        return true;
    }

    public bool TryGetRealTownRideSeat(int rider, out Vector3 seat, out Vector3 forward, out bool atStation)
    {
        seat = forward = default;
        // Lookup order is play ride, town seat, bus, plane, then ride riders.
        if (TryGetPlayRideSeat(rider, out seat, out forward, out atStation)) return true;
        if (TryGetTownSeat(rider, out seat, out forward)) { atStation = true; return true; }
        int bus = _busPassengers.IndexOf(rider);
        if (bus >= 0)
        {
            TownTraffic? vehicle = _traffic.Find(t => t.Bus && t.Street == 1);
            if (vehicle is null) return false;
            forward = new Vector3(vehicle.Forward.X, 0, vehicle.Forward.Y);
            Vector3 right = new Vector3(forward.Z, 0, -forward.X);
            // Bus passengers sit in rows of two, 1.3 apart, ±0.6 sideways, 1.05 up; passenger 3 is
            // in row 1 (integer division) on the -0.6 side.
            seat = new Vector3(vehicle.Centre.X, vehicle.Y, vehicle.Centre.Y) + forward * (-vehicle.HalfLength * 0.05f - bus / 2 * 1.3f)
                 + right * ((bus & 1) == 0 ? 0.6f : -0.6f) + Vector3.UnitY * 1.05f;
            atStation = vehicle.Hold > 0f;
            return true;
        }
        int plane = _planePassengers.IndexOf(rider);
        if (plane >= 0)
        {
            TownTraffic? vehicle = _traffic.Find(t => t.Air == 2);
            if (vehicle is null) return false;
            forward = new Vector3(vehicle.Forward.X, 0, vehicle.Forward.Y);
            Vector3 right = new Vector3(-forward.Z, 0, forward.X);
            // Plane rows are 2 apart behind PlaneSeatForward, PlaneWindowSeat to either side and
            // 1.60 up.
            seat = new Vector3(vehicle.Centre.X, vehicle.Y, vehicle.Centre.Y) + forward * (PlaneSeatForward - plane / 2 * 2f)
                 + right * (PlaneWindowSeat * PlaneWindowSide(plane)) + Vector3.UnitY * 1.60f;
            atStation = PlaneAtStand(out _);
            return true;
        }
        RideRider? ride = RiderOf(rider, out RideState state);
        if (ride is null) return false;
        atStation = CanLeave(state, ride);
        RealTownRideSeat[] seats = state.Car(ride.Train, ride.Car).Seats;
        if (ride.Seat >= 0 && ride.Seat < seats.Length)
        {
            RealTownRideSeat s = seats[ride.Seat];
            SeatPose(state, ride.Train, ride.Car, s, out seat, out forward);
            // The reported seat is lowered by 0.55, the same amount
            // TryGetRealTownRideEyes adds back on the way to the eye.
            seat -= Vector3.UnitY * 0.55f;
            if (forward.LengthSquared() < 1e-6f) forward = Vector3.UnitZ;
            return true;
        }
        TrackCarPose(state, ride.Train, ride.Car, out Vector3 center, out forward, out _);
        // A seatless car reports a point 0.35 above its centre.
        seat = center + Vector3.UnitY * 0.35f;
        return true;
    }

    /// <summary>
    /// Even indices get +1 and odd −1, so each row's pair sits on opposite sides.
    /// </summary>
    private static float PlaneWindowSide(int passenger) => (passenger & 1) == 0 ? 1f : -1f;
}
