using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The world and the player's shared state: block edits and where the player stands.
/// </summary>
public sealed partial class World : IBlockSink
{
    /// <summary>
    /// Also records which vehicle table and town install it was built for, so a change in either
    /// can be spotted and the list rebuilt.
    /// </summary>
    private ParkedHome[] BuildParkedVehicleHomes(IReadOnlyDictionary<string, RealTownVehicle[]> vehicles)
    {
        var homes = new List<ParkedHome>();
        var buildings = BrickRealTownPlan.Buildings;
        for (var building = 0; building < buildings.Length; building++)
        {
            if (!vehicles.TryGetValue(buildings[building].Model, out var set)) continue;
            for (var vehicle = 0; vehicle < set.Length; vehicle++)
            {
                if (!set[vehicle].Parked) continue;
                var (centre, forward, floor) = RealTownVehicleHome(building, set[vehicle]);
                homes.Add(new ParkedHome(
                    building, vehicle, centre, forward, floor,
                    set[vehicle].Size.X * 0.5f, set[vehicle].Size.Z * 0.5f,
                    ImportedCraneOf(buildings[building].Model, vehicle),
                    ImportedBoardingStep(buildings[building].Model, set[vehicle])));
            }
        }
        _parkedHomesFor = vehicles;
        _parkedHomesInstall = _townInstall;
        return _parkedHomes = homes.ToArray();
    }

    /// <summary>
    /// What to call a vehicle in speech: a name the plan or the import gives it, else one by its
    /// model and kind.
    /// </summary>
    public static string RealTownVehicleName(int building, RealTownVehicle vehicle)
    {
        var model = BrickRealTownPlan.Buildings[building].Model;
        var named = BrickRealTownPlan.VehicleName(model, vehicle.Kind);
        if (named != null) return named;
        var importedName = ImportedVehicleName(model, vehicle);
        if (importedName != null) return importedName;
        // Fixed model numbers pick the service vehicles; the plan's and the import's names are
        // tried first and win over these.
        if (model is "10197" or "60216" or "3682" or "6389")
            return vehicle.Kind switch { 1 => "de brandweermotor", 3 => "de brandweerhelikopter", _ => "de brandweerauto" };
        if (model is "6384" or "10278" or "6398")
            return vehicle.Kind switch { 1 => "de politiemotor", 3 => "de politiehelikopter", _ => "de politieauto" };
        if (model == "7637" && vehicle.Kind == 0) return "de trekker";
        if (model == "6380" && vehicle.Kind == 0) return "de ambulance";
        if (model == "6381" && vehicle.Kind == 0) return "de raceauto";
        if (model == "6479")
            return vehicle.Kind switch { 5 => "de reddingsboot", 3 => "de reddingshelikopter", 1 => "de crossmotor", _ => "de reddingstruck" };
        if (model == "4555" && vehicle.Size.X > 4) return "de vrachtauto";
        if (model == "3063" && vehicle.Kind == 2) return "het watervliegtuigje";
        if (model == "3935") return "de quad";
        if (model is "ww-6765-coach" or "ww-365-stagecoach" or "ww-365-coach") return "de postkoets";
        if (model is "ww-365-wagon" or "ww-6716") return "de huifkar";
        if (model == "ww-6799") return "de koets";
        if (vehicle.Kind == 4) return "de bus";
        if (vehicle.Kind == 2) return "het vliegtuig";
        if (vehicle.Kind == 3) return "de helikopter";
        if (vehicle.Kind == 5)
            return model switch { "4025" => "de brandweerboot", "4005" => "de sleepboot", "311" => "de veerboot", _ => "de boot" };
        // For kind 1 the longer body is named a scooter and the shorter a bicycle; the 2.4 m cut
        // is on length.
        if (vehicle.Kind == 1) return vehicle.Size.X > 2.4f ? "de scooter" : "de fiets";
        return vehicle.Size.X > 7f ? "de vrachtwagen" : "de auto";
    }

    /// <summary>Where a vehicle leaves the car park, in the world, with the way it points.</summary>
    public static (Vector2 Centre, Vector2 Forward, float Floor) RealTownVehicleHomePose(int building, RealTownVehicle vehicle)
        => RealTownVehicleHome(building, vehicle);

    /// <summary>Where a vehicle leaves its car park, in the world, with the way it points.</summary>
    private static (Vector2 Centre, Vector2 Forward, float Floor) RealTownVehicleHome(int building, RealTownVehicle vehicle)
    {
        var placed = BrickRealTownPlan.Buildings[building];
        var world = BrickPartPlacement.Rotate(vehicle.Centre, placed.QuarterTurns)
                    + BrickRealTownPlan.WorldPosition(placed);
        var forward = BrickPartPlacement.Rotate(
            new Vector3(vehicle.Forward.X, 0f, vehicle.Forward.Y), placed.QuarterTurns);
        return (new Vector2(world.X, world.Z),
                Vector2.Normalize(new Vector2(forward.X, forward.Z)),
                world.Y);
    }

    /// <summary>
    /// Distance from a point to the nearest edge of a turned rectangle: zero anywhere inside, and a
    /// point 1 m beyond a corner on both axes gives about 1.41.
    /// </summary>
    private static float RectDistance(Vector2 point, Vector2 centre, Vector2 forward, float halfLength, float halfWidth)
    {
        var relative = point - centre;
        // The right-hand side of the forward direction; forward must be unit length for the two
        // dot products to be true distances.
        var side = new Vector2(forward.Y, -forward.X);
        var dx = MathF.Max(0f, MathF.Abs(Vector2.Dot(relative, forward)) - halfLength);
        var dz = MathF.Max(0f, MathF.Abs(Vector2.Dot(relative, side)) - halfWidth);
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The car or boat a player is at the wheel of, if any.</summary>
    private TownTraffic PilotCar(int pilot)
    {
        foreach (var car in _traffic)
            if (car.Pilot == pilot) return car;
        return null;
    }

    /// <summary>Where the car a player is in sits and which way it faces, so the camera can follow.</summary>
    public bool TryGetDrivenRealTownVehicle(int pilot, out Vector3 position, out float yaw, out float height, out float speed)
    {
        position = default;
        yaw = height = speed = 0f;
        var car = PilotCar(pilot);
        if (car == null) return false;
        position = new Vector3(car.Centre.X, car.Y, car.Centre.Y);
        yaw = MathF.Atan2(car.Forward.X, car.Forward.Y);
        height = car.Crane?.Height ?? car.Height;
        speed = car.Speed;
        return true;
    }

    public bool IsDrivingRealTownVehicle(int pilot)
        => pilot > 0 && _traffic.Count > 0 && PilotCar(pilot) != null;

    /// <summary>The closed cab of one model collides by its own box; other vehicles have none here.</summary>
    public bool TryGetClosedRealTownVehicleBounds(int pilot, out BrickAircraftBounds bounds)
    {
        bounds = default;
        var car = PilotCar(pilot);
        if (car == null || car.Vehicle != 0 ||
            BrickRealTownPlan.Buildings[car.Building].Model != "veh-8182")
            return false;
        bounds = new BrickAircraftBounds(new Vector3(-car.HalfWidth, 0f, -car.HalfLength),
                                         new Vector3(car.HalfWidth, car.Height, car.HalfLength));
        return true;
    }

    public bool IsSailingRealTownVehicle(int pilot)
        => pilot > 0 && _traffic.Count > 0 && PilotCar(pilot)?.Boat == true;

    /// <summary>Whether the player at the wheel here is in an aircraft, and whether it is off the
    /// ground and clear of anything around it.</summary>
    public bool IsFlyingRealTownVehicle(int pilot, out bool airborne)
    {
        airborne = false;
        var car = PilotCar(pilot);
        if (car == null || !car.Flies) return false;
        var halfFuselageHeight = TownAircraftBounds(car).Item1.Y;
        var belly = car.Y + halfFuselageHeight;
        // Airborne when no floor lies within 2 m under the belly, or the belly is more than 0.25 m
        // above it, and the body is not touching anything 0.1 m lower.
        airborne = (!AircraftFloor(car.Centre, belly, out var floor, out _, 2f) || belly > floor + 0.25f)
            && !TownVehicleBlocked(car, car.Centre, car.Forward, car.Y - 0.1f);
        return true;
    }

    public bool IsRealTownHelicopter(int pilot)
        => pilot > 0 && _traffic.Count > 0 && PilotCar(pilot)?.Heli == true;

    public bool TryGetDrivenRealTownAircraftAttitude(int pilot, out float pitch, out float roll)
    {
        var car = PilotCar(pilot);
        pitch = car?.Pitch ?? 0f;
        roll = car?.Roll ?? 0f;
        return car != null && car.Flies;
    }

    /// <summary>A flown vehicle collides by its full tilted body, not by its wheelbase.</summary>
    public bool TryGetDrivenRealTownAircraftBounds(int pilot, out BrickAircraftBounds bounds)
    {
        bounds = default;
        var car = PilotCar(pilot);
        var model = car == null ? "" : BrickRealTownPlan.Buildings[car.Building].Model;
        // Balloons return false here and have no tilted body to collide by.
        if (car == null || !car.Flies || model.StartsWith("veh-ballon", StringComparison.Ordinal))
            return false;
        var (centre, size) = TownAircraftBounds(car);
        bounds = new BrickAircraftBounds(centre, size);
        return true;
    }

    /// <summary>The driven aircraft's collision/eye frame, for the shared airframe-collision pass.</summary>
    public bool TryGetDrivenRealTownAircraftPilot(int pilot, out AircraftPilotAnchor anchor)
    {
        anchor = default;
        var car = PilotCar(pilot);
        var model = car == null ? "" : BrickRealTownPlan.Buildings[car.Building].Model;
        if (car == null || !car.Flies || model.StartsWith("veh-ballon", StringComparison.Ordinal))
            return false;
        var eye = CockpitEye(car);
        // The eye is kept as going/side/up; this turns it into the anchor's x/y/z, with side
        // negated onto x and going onto z.
        var offset = new Vector3(-eye.Y, eye.Z, eye.X);
        anchor = new AircraftPilotAnchor(
            car.Heli ? 0 : 5, new Vector3(car.Centre.X, car.Y, car.Centre.Y),
            MathF.Atan2(car.Forward.X, car.Forward.Y), car.Pitch, car.Roll)
        {
            PilotOffsetOverride = offset - new Vector3(0f, 1.05f, 0.3f),
            EyeOffsetOverride = offset,
        };
        return true;
    }

    /// <summary>What the player at the wheel is in, in speech: noun and article together, so the
    /// line reads "Je rijdt in de scooter". Null outside town traffic.</summary>
    public string DrivenRealTownVehicleName(int pilot)
    {
        // Only the roster table tells the name; a car whose slot is past its model's list gets no
        // name.
        var car = pilot > 0 && _traffic.Count > 0 ? PilotCar(pilot) : null;
        var sets = RealTownTrafficVehicles;
        if (car != null && sets != null
            && sets.TryGetValue(BrickRealTownPlan.Buildings[car.Building].Model, out var own)
            && car.Vehicle < own.Length)
            return RealTownVehicleName(car.Building, own[car.Vehicle]);
        return null;
    }

    /// <summary>Whether a roster slot is an aeroplane or a helicopter.</summary>
    public bool IsRealTownAircraft(int building, int vehicle)
    {
        var sets = RealTownTrafficVehicles;
        var buildings = BrickRealTownPlan.Buildings;
        return sets != null && building >= 0 && building < buildings.Length
            && sets.TryGetValue(buildings[building].Model, out var own)
            && vehicle >= 0 && vehicle < own.Length && own[vehicle].Flies;
    }

    /// <summary>Where the pilot's eye sits in a roster vehicle's own frame (flat deck beneath it),
    /// with no need to take it first, the same as for the live car.</summary>
    public static Vector3 RealTownCockpitEye(string model, int vehicle, RealTownVehicle set)
        => CockpitEye(model, vehicle, set.Kind == 3, set.Size.X * 0.5f, set.Size.Y);

    /// <summary>Where the eye sits in a driven car, in the car's going/side/up coordinates.</summary>
    private static Vector3 CockpitEye(TownTraffic car)
        => CockpitEye(BrickRealTownPlan.Buildings[car.Building].Model, car.Vehicle,
                      car.Heli, car.HalfLength, car.Height);

    /// <summary>Where the pilot's eye sits, in a vehicle's own going/side/up frame: a cockpit set
    /// for the model and vehicle, or for the model, overrides the share of its length and height
    /// used otherwise.</summary>
    private static Vector3 CockpitEye(string model, int vehicle, bool heli, float halfLength, float height)
    {
        if (RealTownCockpits.TryGetValue(model + ":" + vehicle, out var eye)
            || RealTownCockpits.TryGetValue(model, out eye))
            return eye;
        var fraction = heli ? RealTownHelicopterEye : RealTownPlaneEye;
        return new Vector3(fraction.X * halfLength * 2f, 0f, fraction.Y * height);
    }

    /// <summary>Where a player at the wheel of a town vehicle sits, where the eye is and which way
    /// it looks: a driver's seat a model positions puts the body where that seat is — on a saddle
    /// or behind a steering column — and looks ahead of that.</summary>
    public bool TryGetRealTownVehicleSeat(int pilot, out Vector3 seat, out Vector3 eye, out Vector3 forward)
    {
        seat = eye = forward = default;
        var car = PilotCar(pilot);
        if (car == null) return false;
        forward = new Vector3(car.Forward.X, 0f, car.Forward.Y);
        var side = new Vector3(-forward.Z, 0f, forward.X);
        var ground = new Vector3(car.Centre.X, car.Y, car.Centre.Y);
        Vector3? hips = null;
        var placedSeat = IsHorse(car) || car.Flies ? null
            : RealTownTrafficVehicles?[BrickRealTownPlan.Buildings[car.Building].Model][car.Vehicle].DriverSeat;
        // A seat style of 255 counts as no placed seat.
        if (placedSeat?.Style == 255) placedSeat = null;
        if (IsHorse(car))
            seat = ground + Vector3.UnitY * RealTownHorseSaddle(pilot) - forward * 0.2f;
        else if (placedSeat != null && !BrickRealTownPlan.Buildings[car.Building].Model.StartsWith("veh-ballon", StringComparison.Ordinal))
        {
            hips = ground + forward * placedSeat.Hips.X + side * placedSeat.Hips.Y
                 + Vector3.UnitY * placedSeat.Hips.Z;
            // The seat is set below the hips by one of two drops: 0.9 for the posture 1
            // pose, 0.55 otherwise.
            seat = hips.Value - Vector3.UnitY * (placedSeat.Posture == 1 ? 0.9f : 0.55f);
        }
        else if (car.Boat)
            seat = ground + Vector3.UnitY * MathF.Min(0.35f, car.Height * 0.2f) - forward * 0.2f;
        else if (BrickRealTownPlan.Buildings[car.Building].Model.StartsWith("veh-ballon", StringComparison.Ordinal))
            seat = ground + Vector3.UnitY * 0.3f;
        else if (car.Flies)
        {
            var cockpitEye = CockpitEye(car);
            // Roll, then pitch, then heading: the order matters, as turning first would tilt the
            // aircraft about the world's axes instead of its own.
            var rotation = Matrix4x4.CreateRotationZ(car.Roll) * Matrix4x4.CreateRotationX(-car.Pitch)
                         * Matrix4x4.CreateRotationY(MathF.Atan2(car.Forward.X, car.Forward.Y));
            forward = Vector3.TransformNormal(Vector3.UnitZ, rotation);
            var up = Vector3.TransformNormal(Vector3.UnitY, rotation);
            eye = ground + Vector3.TransformNormal(new Vector3(-cockpitEye.Y, cockpitEye.Z, cockpitEye.X), rotation);
            seat = eye - up * 1.05f - forward * 0.3f;
            // Aircraft return here, so none of the eye adjustments below touch them.
            return true;
        }
        else
        {
            var bus = RealTownTrafficVehicles?[BrickRealTownPlan.Buildings[car.Building].Model][car.Vehicle];
            // A vehicle counts as two-wheeled by kind, or by a body under 2.2 m wide.
            var twoWheeled = bus != null && (bus.Kind == 1 || bus.Size.Z < 2.2f);
            var spot = bus?.Kind == 4 ? Simulation.RealTownBusSeat
                     : twoWheeled ? Simulation.RealTownScooterSeat : Simulation.RealTownCarSeat;
            seat = ground + forward * (spot.X * car.HalfLength * 2f) + side * (spot.Y * car.HalfWidth * 2f)
                 + Vector3.UnitY * (spot.Z * car.Height);
        }
        // The eye is 0.3 m ahead of the head position, whether measured from placed hips or from
        // the seat.
        eye = (hips.HasValue ? hips.Value + Vector3.UnitY * RealTownDriverEyeOverHips
                             : seat + Vector3.UnitY * RealTownSeatEyeUp) + forward * 0.3f;
        // A boat's eye is never lower than its 0.4 share of the hull height, so a low
        // seat still sees over the side.
        if (car.Boat) eye.Y = MathF.Max(eye.Y, ground.Y + car.Height * 0.4f);
        var model = BrickRealTownPlan.Buildings[car.Building].Model;
        eye.Y += model switch
        {
            "6541" when car.Vehicle == 0 => -0.4f,
            "vulkaan-basis" when car.Vehicle is 0 or 1 => -0.5f,
            "indy-kamp" when car.Vehicle == 0 => -0.6f,
            _ => 0f,
        };
        if (car.Vehicle == 0 && (model is "311" or "meer-311"))
            eye -= forward * 0.2f + side * 0.2f + Vector3.UnitY * 0.2f;
        if (car.Vehicle == 0 && model == "veh-8642")
            eye += side * 0.2f + Vector3.UnitY * 0.1f;
        if (car.Boat)
        {
            // A boat that pitches, rolls or heaves carries the seat and the eye with its deck.
            if (car.Pitch != 0f || car.Roll != 0f || car.Heave != 0f)
            {
                var tilt = BoatLean(car);
                seat = OnBoatDeck(car, ground, seat, tilt);
                eye = OnBoatDeck(car, ground, eye, tilt);
            }
        }
        return true;
    }

    /// <summary>Climb into a town vehicle: boats, planes and helicopters included. One someone else
    /// is already in is not taken, and the message says why.</summary>
    public bool TakeRealTownVehicle(int building, int vehicle, int pilot, out string message)
    {
        message = "";
        EnsureRealTownTraffic();
        LastTakenVehicleMoved = false;
        // Only pilots one to four take a vehicle, and one already at a wheel is turned away with
        // the same words.
        if (pilot < 1 || pilot > 4 || PilotCar(pilot) != null) { message = "Je rijdt al."; return false; }
        var sets = RealTownTrafficVehicles;
        var buildings = BrickRealTownPlan.Buildings;
        if (sets == null || building < 0 || building >= buildings.Length
            || !sets.TryGetValue(buildings[building].Model, out var own)
            || vehicle < 0 || vehicle >= own.Length) return false;
        var roster = own[vehicle];
        var car = _traffic.Find(t => t.Building == building && t.Vehicle == vehicle);
        // A brigade vehicle nobody is driving leaves its duty and becomes a parked, taken one
        // before the rest of the checks see it.
        if (car != null && car.Brigade && car.Pilot == 0)
        {
            car.Brigade = false;
            car.Parked = true;
            car.Taken = true;
            car.Street = -1;
            car.Speed = 0f;
        }
        if (car == null)
        {
            // A parked vehicle not yet in the traffic joins it from its bay.
            if (!roster.Parked) return false;
            var (home, homeForward, homeFloor) = RealTownVehicleHome(building, roster);
            car = new TownTraffic
            {
                Building = building, Vehicle = vehicle, Street = -1, Parked = true, Taken = true,
                Centre = home, Forward = homeForward, Y = homeFloor,
                HalfLength = roster.Size.X * 0.5f, HalfWidth = roster.Size.Z * 0.5f,
                Height = roster.Size.Y, Flies = roster.Flies,
                Heli = roster.Kind == 3, Boat = roster.Sails,
            };
            _traffic.Add(car);
            // The vehicle now drives as the player rides it: its own parts come out of the bricks.
            foreach (var part in roster.Instances) _drivenTownParts.Add(TownPartKey(building, part));
            if (ImportedCraneOf(buildings[building].Model, vehicle) is { } craneRig)
                TakeCrane(car, craneRig, roster, home, homeForward);
            RealTownPartRevision++;
            // A parked car that cannot drive 2 m either way out of its bay is moved to a free
            // spot, and the caller learns so from LastTakenVehicleMoved.
            if (!car.Flies && !car.Boat && !IsHorse(car) && car.Crane == null && !CanDriveAway(car, 2f) && TryFreeSpot(car, out var spot, out var spotForward, out var spotFloor))
            {
                car.Centre = spot;
                car.Forward = spotForward;
                car.Y = spotFloor;
                LastTakenVehicleMoved = true;
            }
        }
        else if (car.Pilot > 0) { message = "Daar rijdt al iemand in."; return false; }
        else if (car.Air >= 0 && !car.Taken)
        {
            // A plane on a sightseeing flight with passengers aboard is not handed over.
            if (car.Air == 2 && _planePassengers.Count > 0)
            {
                message = "Er zitten passagiers in het vliegtuig. Wacht tot de rondvlucht voorbij is.";
                return false;
            }
            // A plane still at its stand is turned to face along its runway.
            if (car.Air == 2 && Vector2.Distance(car.Centre, new Vector2(
                BrickRealTownPlan.OriginX + StandX, BrickRealTownPlan.OriginZ + StandZ)) < 3f)
                car.Forward = new Vector2(0f, -1f);
            car.Taken = true;
            car.Hold = 0f;
            // A flying craft is taken with its lever and engine matched to its speed, full at 26
            // m/s, so it keeps flying instead of dropping.
            car.Lever = car.Engine = Math.Clamp(car.Speed / 26f, 0f, 1f);
            car.Climb = 0f;
            car.AirVelocity = new Vector3(car.Forward.X * car.Speed, 0f, car.Forward.Y * car.Speed);
            car.Pilot = pilot;
            car.Idle = 0f;
            _visits.Remove(car);
            PublishCars();
            RealTownTrafficRevision++;
            // This branch returns early so the reset below, which would zero the speed and
            // velocity, never reaches an aircraft taken in flight.
            return true;
        }
        else if (RiderAway(car) && !car.Taken)
        {
            // A driver who is off in a shop is waited for.
            message = "De bestuurder is even een winkel in. Wacht tot hij terug is.";
            return false;
        }
        else if (!car.Taken && !car.Parked && car.Boat)
        {
            // A boat under way has no driver to turn away; it is simply taken.
            car.Taken = true;
        }
        else if (!car.Taken && !car.Parked)
        {
            // A car taken in the street gets a waiting spot beside it, away from the street's middle.
            var kerb = TownStreets[car.Street];
            var alongZ = StreetAlongZ(car.Street);
            // The side is which side of the street's middle line the car is on; a car dead on the
            // line is sent to the positive side.
            var side = alongZ
                ? MathF.Sign(car.Centre.X - (BrickRealTownPlan.OriginX + kerb.Item3))
                : MathF.Sign(car.Centre.Y - (BrickRealTownPlan.OriginZ + kerb.Item3));
            if (side == 0f) side = 1;
            // The waiting spot lies half a car's width plus 1.1 out to that side, 0.2 m
            // above the car.
            var ease = car.Centre + (alongZ
                ? new Vector2(side * (car.HalfWidth + 1.1f), 0f)
                : new Vector2(0f, side * (car.HalfWidth + 1.1f)));
            car.Waiting = new Vector3(ease.X, car.Y + 0.2f, ease.Y);
            car.HasWaiting = true;
            car.Taken = true;
        }
        car.Pilot = pilot;
        car.Speed = car.Slip = 0f;
        car.Idle = 0f;
        // Nothing of whoever drove or flew it before carries over.
        car.Lever = car.Engine = car.Climb = car.PitchRate = car.RollRate = car.YawRate = 0f;
        car.AirVelocity = Vector3.Zero;
        _visits.Remove(car);
        PublishCars();
        RealTownTrafficRevision++;
        return true;
    }

    public bool LastTakenVehicleMoved { get; private set; }

    /// <summary>
    /// Probes in quarter-metre steps straight ahead and then straight back, following the ground as
    /// it goes; true when either way reaches the full distance.
    /// </summary>
    private bool CanDriveAway(TownTraffic car, float metres)
    {
        // The probe moves the car itself for the checks it calls, so the finally puts its centre
        // and height back whatever happens.
        var origin = (car.Centre, car.Y);
        try
        {
            foreach (var direction in new[] { 1f, -1f })
            {
                car.Centre = origin.Item1;
                car.Y = origin.Item2;
                var distance = 0f;
                // A step that leaves the ground search or runs into something without easing out
                // ends that direction, and distance stays below the target.
                for (; distance < metres; distance += 0.25f)
                {
                    var next = car.Centre + car.Forward * (direction * 0.25f);
                    if (!TryTownGround(next, car.Y, out var floor, 2f) ||
                        TownVehicleBlocked(car, next, car.Forward, floor) &&
                        !EasesOutOfTown(car, next, car.Forward, floor)) break;
                    car.Centre = next;
                    car.Y = floor;
                }
                if (distance >= metres) return true;
            }
            return false;
        }
        finally { car.Centre = origin.Item1; car.Y = origin.Item2; }
    }

    /// <summary>
    /// Searches rings from 2 m to 40 m out, denser as they widen: eight points up to a radius of
    /// 2.67 m, then three per metre of radius, so 120 at 40 m.
    /// </summary>
    private bool TryFreeSpot(TownTraffic car, out Vector2 spot, out Vector2 heading, out float floor)
    {
        var origin = (car.Centre, car.Forward, car.Y);
        spot = origin.Centre;
        heading = origin.Forward;
        floor = origin.Y;
        var side = new Vector2(origin.Forward.Y, -origin.Forward.X);
        var headings = new[] { origin.Forward, -origin.Forward, side, -side };
        try
        {
            for (var radius = 2f; radius <= 40f; radius += 1f)
            {
                var steps = Math.Max(8, (int)(radius * 3f));
                for (var step = 0; step < steps; step++)
                {
                    var angle = MathF.PI * 2f * step / steps;
                    var candidate = origin.Centre + new Vector2(MathF.Sin(angle), MathF.Cos(angle)) * radius;
                    // A spot is kept only if ground lies within 4 m below a point 1.5 m up, and
                    // its floor is within 2.5 m of the car's height or within 0.5 m of road level.
                    if (!TryTownGround(candidate, origin.Y + 1.5f, out var candidateFloor, 4f) ||
                        MathF.Abs(candidateFloor - origin.Y) > 2.5f &&
                        MathF.Abs(candidateFloor - RealTownRoadY) > 0.5f) continue;
                    // Each spot tries the car's own heading first, then reverse and the two sides,
                    // and keeps the first one that is clear and can drive 6 m away.
                    foreach (var start in headings)
                    {
                        car.Centre = candidate;
                        car.Forward = start;
                        car.Y = candidateFloor;
                        if (TownVehicleBlocked(car, candidate, start, candidateFloor) ||
                            !CanDriveAway(car, 6f)) continue;
                        spot = candidate;
                        heading = start;
                        floor = candidateFloor;
                        return true;
                    }
                }
            }
            return false;
        }
        finally
        {
            car.Centre = origin.Centre;
            car.Forward = origin.Forward;
            car.Y = origin.Y;
        }
    }

    public bool LastDrivenVehicleFreed { get; private set; }

    private void FreeWedgedVehicle(TownTraffic car, float throttle, float dt)
    {
        // The anchor is where the car last counted from; a car that drifted more than 1.5 m is
        // taken as moving, not wedged.
        if (Vector2.DistanceSquared(car.Centre, car.WedgeAnchor) > 1.5f * 1.5f)
        {
            // Moving more than a metre and a half from where it last stood restarts the count.
            car.WedgeAnchor = car.Centre;
            car.WedgeSeconds = 0f;
            return;
        }
        // With the throttle released the count holds still rather than restarting, so stopping and
        // trying again keeps the time already spent.
        if (throttle == 0f) return;
        car.WedgeSeconds += dt;
        if (car.WedgeSeconds < 5f) return;
        // The count restarts even when no better spot exists, so the search runs at most once
        // every five seconds.
        car.WedgeSeconds = 0f;
        // A car that can still drive 3 m either way is left where it is; it is only moved when a
        // spot it can leave by 6 m is found.
        if (CanDriveAway(car, 3f) || !TryFreeSpot(car, out var spot, out var forward, out var floor)) return;
        // The anchor goes with the car so the jump itself does not read as movement and zero the
        // count on the next frame.
        car.Centre = car.WedgeAnchor = spot;
        car.Forward = forward;
        car.Y = floor;
        car.Speed = 0f;
        LastDrivenVehicleFreed = true;
    }

    /// <summary>Drive a town vehicle by the same keys a solo player would use on it, and put wherever
    /// it gets to — there is nobody left there to turn it at a kerb or a junction.</summary>
    public void DriveRealTownVehicle(int pilot, float throttle, float steering, float dt, float climb = 0f)
    {
        LastDrivenVehicleFreed = false;
        var car = PilotCar(pilot);
        if (car == null || !float.IsFinite(dt) || dt <= 0f) return;
        // The cap holds whatever the frame took: a 0.25 s frame is stepped as 0.1 s, so the car
        // then covers less ground than the time that passed.
        dt = MathF.Min(dt, 0.1f);                      // a frame that hitched is not one to pitch the car through a wall
        throttle = float.IsFinite(throttle) ? Math.Clamp(throttle, -1f, 1f) : 0f;
        steering = float.IsFinite(steering) ? Math.Clamp(steering, -1f, 1f) : 0f;
        if (car.Flies) { FlyAircraft(car, throttle, climb, steering, dt); return; }
        if (car.Boat) { SailRealTownVehicle(car, throttle, steering, dt); return; }
        if (IsHorse(car)) { RideHorse(car, throttle, steering, false, false, dt); return; }
        if (car.Crane != null) { RunCrane(car, steering, dt); return; }
        // Only wheeled, ground-bound cars reach the wedge check; aircraft, boats, horses and
        // cranes return before it.
        FreeWedgedVehicle(car, throttle, dt);
        var model = BrickRealTownPlan.Buildings[car.Building].Model;
        // Forward speed is the throttle share of nine metres a second, scaled by the plan's and
        // the import's pace for the model; reverse tops out at three, so full reverse gives -3.
        var target = throttle > 0f ? 9f * BrickRealTownPlan.VehicleDrivePace(model) * ImportedVehiclePace(model) * throttle
                   : throttle < 0f ? 3f * throttle : 0f;
        // Coasting slows the car at 6 m/s²; pushing against its motion above 0.2 m/s brakes at 9;
        // every other change runs at 3.5.
        var rate = throttle == 0f ? 6f
                 : MathF.Sign(target) != MathF.Sign(car.Speed) && MathF.Abs(car.Speed) > 0.2f ? 9f
                 : 3.5f;
        // Speed moves toward the target by at most rate*dt and stops at it, so it never
        // overshoots: at 3.5 and dt 0.1, from 0 it reaches 0.35 in one frame.
        car.Speed = car.Speed < target ? MathF.Min(target, car.Speed + rate * dt)
                                       : MathF.Max(target, car.Speed - rate * dt);
        // Steering turns the car only as it rolls, fully from four metres a second, and never at a
        // standstill.
        const float turnForceScale = 1.1f;
        // Turning scales with speed over four metres a second, so the same steering turns a car at
        // 2 m/s half as fast as one at 4; reversing flips the sign, so the wheel turns the other
        // way backwards.
        var heading = MathF.Atan2(car.Forward.X, car.Forward.Y)
                      + steering * Math.Clamp(car.Speed / 4f, -1f, 1f) * turnForceScale * dt;
        var turned = new Vector2(MathF.Sin(heading), MathF.Cos(heading));
        // A turn that would put the body into something is not made, unless it eases it out.
        if (!TownVehicleBlocked(car, car.Centre, turned, car.Y) || EasesOutOfTown(car, car.Centre, turned, car.Y))
            car.Forward = turned;
        var distance = car.Speed * dt;
        // A car that barely moves still publishes and bumps the revision, so a turn made in place
        // still shows.
        if (MathF.Abs(distance) < 1e-5f) { PublishCars(); RealTownTrafficRevision++; return; }
        // The move is cut into steps of at most a quarter metre, so a thin wall is never stepped
        // over in one frame: 0.6 m of travel makes three steps of 0.2 m.
        var steps = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(distance) / 0.25f));
        for (var i = 0; i < steps; i++)
        {
            var position = car.Centre + car.Forward * (distance / steps);
            // Ground is sought within 2 m of the current height, so a drop or rise beyond that
            // stops the car as a wall would; the first failing step keeps all earlier ones and
            // zeroes the speed.
            if (!TryTownGround(position, car.Y, out var floor, 2f) || TownVehicleBlocked(car, position, car.Forward, floor) && !EasesOutOfTown(car, position, car.Forward, floor))
            {
                car.Speed = 0f;
                break;
            }
            car.Centre = position;
            car.Y = floor;
            car.Distance += distance / steps;
        }
        PublishCars();
        RealTownTrafficRevision++;
    }

    /// <summary>Why a taken town vehicle may or may not drive, in words for the developer probe:
    /// the ground a short way ahead and behind, whether the body is blocked there, whether it would
    /// ease out, and by what.</summary>
    public string RealTownDriveDiagnosis(int pilot, float metres = 1f)
    {
        var car = PilotCar(pilot);
        if (car == null) return "no car";
        var text = "";
        foreach (var direction in new[] { 1f, -1f })
        {
            var ahead = car.Centre + car.Forward * (direction * metres);
            var ground = TryTownGround(ahead, car.Y, out var floor, 2f);
            text += $"{(direction > 0 ? "ahead" : "behind")}: ground={ground} y={floor:0.00} (car y {car.Y:0.00}) " +
                    $"blocked={TownVehicleBlocked(car, ahead, car.Forward, floor)} eases={EasesOutOfTown(car, ahead, car.Forward, floor)} by {BlockerAt(car, ahead, car.Forward, floor)}; ";
        }
        return text;
    }

}
