/*
 * Three routines, each switched on by an environment variable, run the town simulation forward and
 * capture pictures of town vehicles through the callbacks they are given. The fire-brigade routine
 * steps only the town's traffic, life, fire and brigade updates until the brigade sprays, then
 * aims one shot from the truck toward the fire. The flight and drive routines read "Set:Index"
 * requests, find the building in BrickRealTownPlan.Buildings and the vehicle in
 * World.RealTownModelVehicles, and put the player beside or above that vehicle. They take it as
 * driver 1, step the whole simulation at 1/30 s, shoot, and then leave it. Static eye settings in
 * World are overwritten for the shots and put back afterwards. A request that leaves the player
 * still aboard ends the whole routine.
 */
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    // $FUNCRAFT_LOOK_FIRE_BRIGADE=model lights a fire in that building, has the fire brigade come,
    // and frames its spray and the townsfolk watching it.
    private static void FireBrigadeLookShots(Simulation sim, Action<string, System.Numerics.Vector3,
        System.Numerics.Vector3> shot)
    {
        // The variable holds a building model name; when it is unset or empty, nothing is shot.
        var model = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FIRE_BRIGADE");
        if (string.IsNullOrEmpty(model))
        {
            return;
        }

        var world = sim.World;
        // A fire that is already burning is used as it is, and the model is not checked against
        // it. A new one is started only when there is none. FindIndex gives -1 when no building
        // carries the model, and a false from StartRealTownFire ends the routine with a message.
        if (world.RealTownFires.Count == 0)
        {
            var building = Array.FindIndex(BrickRealTownPlan.Buildings, x => x.Model == model);
            if (!world.StartRealTownFire(building, 1f))
            {
                Console.WriteLine($"no fire at {model}");
                return;
            }
        }

        float elapsed = 0f;
        // Traffic, life, fires and brigade are stepped together in 0.1 s ticks until the brigade
        // reports spraying or about 90 s (some 900 ticks) have passed. Empty spans are passed for
        // the position arguments.
        while (elapsed < 90f && !world.TryRealTownBrigadeSpray(out _, out _))
        {
            world.UpdateRealTownTraffic(0.1f, ReadOnlySpan<System.Numerics.Vector3>.Empty);
            world.UpdateRealTownLife(0.1f, ReadOnlySpan<World.TownLifePerson>.Empty, sim.Time.Day);
            world.UpdateRealTownFires(0.1f, ReadOnlySpan<System.Numerics.Vector3>.Empty);
            world.UpdateRealTownFireBrigade(0.1f, ReadOnlySpan<System.Numerics.Vector3>.Empty,
                out _);
            elapsed += 0.1f;
        }
        // The routine gives up if the fire went out while it waited or no brigade truck can be
        // found. Only the truck's position is used after this point.
        if (world.RealTownFires.Count == 0 ||
            !world.TryGetRealTownBrigade(out _, out _, out var truckAt, out var yaw, out _))
        {
            Console.WriteLine("the fire brigade did not come");
            return;
        }
        Console.WriteLine($"fire brigade sprays after {elapsed:0.0} s; " +
            $"{world.TownFireWatcherCount} townsfolk watch");

        // Beyond the truck, looking up the road past it at the fire.
        var fire = world.RealTownFires[0].Position;
        // road is the flat unit vector from the fire to the truck, and across is that vector
        // turned a quarter turn in XZ. The eye sits 15 beyond the truck, 5 to the side and 7 up,
        // and it aims 60% of the way from truck to fire. Example: truck (0,0,0) and fire (0,0,-20)
        // give road (0,0,1), across (1,0,0), eye (5,7,15) and target (0,0,-12).
        var road = System.Numerics.Vector3.Normalize(
            new System.Numerics.Vector3(truckAt.X - fire.X, 0f, truckAt.Z - fire.Z));
        var across = new System.Numerics.Vector3(road.Z, 0f, -road.X);
        var eye = truckAt + road * 15f + across * 5f + new System.Numerics.Vector3(0f, 7f, 0f);
        shot("town-fire-brigade", eye, System.Numerics.Vector3.Lerp(truckAt, fire, 0.6f));

        // Only particles whose tile is water are counted. The count is printed with the current
        // spray state and the heat of the first fire, or 0 when none is left.
        int drops = 0;
        foreach (var p in sim.Particles)
        {
            if (p.Tile == Tile.Water)
            {
                drops++;
            }
        }
        Console.WriteLine($"fire brigade shot: spraying " +
            $"{world.TryRealTownBrigadeSpray(out _, out _)}, {drops} drops of water in the air, " +
            $"heat {(world.RealTownFires.Count > 0 ? world.RealTownFires[0].Heat : 0f):0.00}");
    }

    // $FUNCRAFT_LOOK_FLY=Set:Index[,Set:Index...]  or  all  flies the aircraft of those sets in the
    // real town: walks up to it and boards it, climbs above the rooftops, shoots it from behind and
    // from the cockpit, then brings it down again.
    private static void FlightLookShots(Simulation sim, Action<string> gameShot)
    {
        // The routine does nothing if the variable is unset or the model vehicle table is null.
        var models = World.RealTownModelVehicles;
        var requested = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FLY");
        if (string.IsNullOrEmpty(requested) || models == null)
        {
            return;
        }
        // $FUNCRAFT_LOOK_FLY_EYES=x,y,z;x,y,z shoots the flight once from each of those cockpit eyes.
        var eyes = (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FLY_EYES") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split(','))
            .Where(e => e.Length == 3)
            .Select(e => new System.Numerics.Vector3(
                float.Parse(e[0], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(e[1], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(e[2], System.Globalization.CultureInfo.InvariantCulture)))
            .ToArray();
        var world = sim.World;
        var plan = BrickRealTownPlan.Buildings;

        // Frames advances the whole simulation count times by 1/30 s, with the same input on every
        // step.
        void Frames(int count, FrameInput input)
        {
            for (int f = 0; f < count; f++)
            {
                sim.Update(input, 1f / 30f);
            }
        }

        // Aloft is true only when driver 1 is in a flying town vehicle that reports itself
        // airborne.
        bool Aloft() => world.IsFlyingRealTownVehicle(1, out bool airborne) && airborne;

        // Shot switches to the cockpit view and runs one frame so the view is applied before the
        // picture is taken.
        void Shot(string shotName)
        {
            sim.CockpitView = true;
            Frames(1, new FrameInput());
            gameShot(shotName);
        }

        // Setting Flying lets the player hang beside an aircraft that is already high up instead
        // of dropping.
        void StandBeside(System.Numerics.Vector3 at, bool high)
        {
            sim.Player.Spawn(at);
            sim.Player.Flying = high;
        }

        // "all" yields Model:index for each flying vehicle of each model placed in the plan.
        // GroupBy lists a model used by several buildings only once. Example: model A in two
        // buildings with pieces [car, plane] gives just "A:1". Any other value is taken as the
        // comma list itself.
        var targets = requested == "all"
            ? plan.Select((building, b) => (building.Model, b))
                .Where(x => models.ContainsKey(x.Model))
                .GroupBy(x => x.Model)
                .SelectMany(group => models[group.Key]
                    .Select((vehicle, v) => (vehicle, v))
                    .Where(x => x.vehicle.Flies)
                    .Select(x => $"{group.Key}:{x.v}"))
                .ToArray()
            : requested.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var request in targets)
        {
            // b is the first building with that model. A missing index picks the model's first
            // flying piece, and a non-numeric index makes int.Parse throw.
            var spec = request.Split(':');
            var model = spec[0];
            int b = Array.FindIndex(plan, x => x.Model == model);
            if (b < 0 || !models.TryGetValue(model, out var pieces))
            {
                Console.WriteLine($"fly look: no set {model}");
                continue;
            }
            int v = spec.Length > 1
                ? int.Parse(spec[1], System.Globalization.CultureInfo.InvariantCulture)
                : Array.FindIndex(pieces, x => x.Flies);
            // An index out of range, or one that names a vehicle that does not fly, is reported
            // and skipped.
            if (v < 0 || v >= pieces.Length || !pieces[v].Flies)
            {
                Console.WriteLine($"fly look: {request} is no aircraft");
                continue;
            }
            var vehicle = pieces[v];

            // Car re-reads the live traffic entry for this building and vehicle. First expects
            // that entry to exist.
            World.RealTownCar Car() => world.RealTownCars.First(c => c.Building == b && c.Vehicle == v);

            bool CanBoard() => world.TryFindDrivableRealTownVehicle(sim.Player.Position, out var nearBuilding,
                out var nearVehicle, out _) && nearBuilding == b && nearVehicle == v;

            // The sentinel with Building -1 stands for "not in traffic", which the checks on
            // placed.Building rely on.
            var placed = world.RealTownCars.FirstOrDefault(c => c.Building == b && c.Vehicle == v,
                new World.RealTownCar(-1, -1, default, 0f, 0f, false, 0f, 0f));
            // The town flies one aircraft on its own; if that is this one, it is waited for until it
            // is back on the road at the plot's edge.
            var townFlight = world.RealTownCars.FirstOrDefault(
                c => models.TryGetValue(plan[c.Building].Model, out var kinds) && kinds[c.Vehicle].Flies,
                new World.RealTownCar(-1, -1, default, 0f, 0f, false, 0f, 0f));
            // Only traffic is stepped here, in 0.1 s ticks for at most 6000 ticks (600 s). It
            // stops once the aircraft is within 3 horizontally of offRoad and PlaneBackInSeconds
            // reads 0, and then the pose is read again.
            if (placed.Building == b && townFlight.Building == b && townFlight.Vehicle == v)
            {
                var offRoad = new System.Numerics.Vector2(BrickRealTownPlan.OriginX + -40f,
                    BrickRealTownPlan.OriginZ + -172f);
                for (int f = 0; f < 6000; f++)
                {
                    var at = Car();
                    if (System.Numerics.Vector2.Distance(new System.Numerics.Vector2(at.Position.X,
                            at.Position.Z), offRoad) < 3f && world.PlaneBackInSeconds() == 0f)
                    {
                        break;
                    }
                    world.UpdateRealTownTraffic(0.1f, ReadOnlySpan<System.Numerics.Vector3>.Empty);
                }
                placed = Car();
            }

            System.Numerics.Vector3 here;
            float face;
            // An aircraft in traffic uses its live pose. Otherwise the parked spot is the vehicle
            // centre turned by the building's quarter turns plus the building position. Forward.Y
            // is used as the Z axis, and Atan2(x, z) makes yaw 0 face +Z: forward (0,1) with no
            // turns gives face 0.
            if (placed.Building == b)
            {
                here = placed.Position;
                face = placed.Yaw;
            }
            else
            {
                here = BrickPartPlacement.Rotate(vehicle.Centre, plan[b].QuarterTurns) +
                    BrickRealTownPlan.WorldPosition(plan[b]);
                var ahead = BrickPartPlacement.Rotate(
                    new System.Numerics.Vector3(vehicle.Forward.X, 0f, vehicle.Forward.Y),
                    plan[b].QuarterTurns);
                face = MathF.Atan2(ahead.X, ahead.Z);
            }
            // Anything more than 10 above the ground level counts as high and is handled as
            // already flying.
            bool high = here.Y > BrickRealTownPlan.GroundY + 10f;
            if (high && placed.Building == b)
            {
                // High up it is already under way: its turn is followed on by a plane's or a
                // car's length so it is met where it is going.
                Frames(1, new FrameInput());
                var moving = world.RealTownCars.First(c => c.Building == b && c.Vehicle == v);
                float steps = System.Numerics.Vector2.Distance(
                    new System.Numerics.Vector2(moving.Position.X, moving.Position.Z),
                    new System.Numerics.Vector2(here.X, here.Z));
                // bend is the change of yaw per unit of distance covered in the one frame, with
                // the difference wrapped by IEEERemainder into [-π, π]. Example: a yaw change of
                // 0.01 over 2 gives 0.005, and over a 30 length the heading turns 0.15.
                float bend = steps > 1e-3f
                    ? MathF.IEEERemainder(moving.Yaw - face, MathF.PI * 2f) / steps
                    : 0f;
                // The vehicle is met 8 ahead for a propeller aircraft and 30 ahead otherwise.
                float length = vehicle.Kind == VehicleKind.PropellerAircraft ? 8f : 30f;
                here = moving.Position;
                face = moving.Yaw;
                if (MathF.Abs(bend) < 1e-5f)
                {
                    here += new System.Numerics.Vector3(MathF.Sin(face), 0f, MathF.Cos(face)) * length;
                }
                else
                {
                    // This is the integral of the heading (sin, cos) along an arc of constant
                    // bend, which follows the turn instead of the straight line used when bend is
                    // near zero.
                    here += new System.Numerics.Vector3(MathF.Cos(face) - MathF.Cos(face + bend * length),
                        0f, MathF.Sin(face + bend * length) - MathF.Sin(face)) / bend;
                    face += bend * length;
                }
            }
            // rightOfNose is the heading turned a quarter turn, so face 0 gives ahead (0,0,1) and
            // right (1,0,0). The player stands half of Size.Z plus 2.2 aside when high, or 0.6
            // when not. The player is also lifted by 30% of Size.Y when high, or 0.1 when not.
            var ahead2 = new System.Numerics.Vector3(MathF.Sin(face), 0f, MathF.Cos(face));
            var rightOfNose = new System.Numerics.Vector3(ahead2.Z, 0f, -ahead2.X);
            StandBeside(here + rightOfNose * (vehicle.Size.Z * .5f + (high ? 2.2f : .6f)) +
                new System.Numerics.Vector3(0f, high ? vehicle.Size.Y * .3f : .1f, 0f), high);
            // At least 6 frames always run. When high, waiting goes on for up to 450 frames (15 s)
            // until the player is close enough to board.
            for (int f = 0; f < (high ? 450 : 6) && (f < 6 || !CanBoard()); f++)
            {
                Frames(1, new FrameInput());
            }
            // Boarding by MountToggle counts as walking in. If that fails, TakeRealTownVehicle
            // puts player 1 in directly, and the camera is turned to the vehicle's yaw, pitched
            // slightly down.
            if (CanBoard())
            {
                Frames(1, new FrameInput { MountToggle = true });
            }
            bool walkedIn = sim.InTownVehicle;
            if (!sim.InTownVehicle && world.TakeRealTownVehicle(b, v, 1, out _))
            {
                sim.Player.Flying = false;
                sim.CockpitView = true;
                if (world.TryGetDrivenRealTownVehicle(1, out _, out var yaw0, out _, out _))
                {
                    sim.Camera.Yaw = yaw0;
                    sim.Camera.Pitch = -0.12f;
                }
                Frames(1, new FrameInput());
            }
            Console.WriteLine($"fly look {request}: '{sim.LastCraft}' " +
                $"(size {vehicle.Size.X:0.0} x {vehicle.Size.Y:0.0} x {vehicle.Size.Z:0.0}, " +
                $"aboard {sim.InTownVehicle}, {(walkedIn ? "with X" : "controls taken")})");
            if (!sim.InTownVehicle)
            {
                continue;
            }
            bool heli = world.IsRealTownHelicopter(1);
            var name = $"fly-{model}-{v}";
            // The position at take-off is kept so the climb can be measured against it.
            world.TryGetDrivenRealTownVehicle(1, out var onTheGround, out _, out _, out _);
            // A helicopter climbs with Jump (straight up); a plane pulls its nose up and climbs on
            // its run. Both held until they are above the rooftops.
            for (int i = 0; i < (heli ? 90 : 360); i++)
            {
                // A helicopter holds Jump for 90 frames (3 s). A plane holds MoveF -1 for up to
                // 360 frames, but from frame 90 on it stops as soon as it is 15 above where it was
                // taken.
                sim.Update(heli ? new FrameInput { Jump = true } : new FrameInput { MoveF = -1f }, 1f / 30f);
                if (!heli && i >= 90 &&
                    world.TryGetDrivenRealTownVehicle(1, out var aloft, out _, out _, out _) &&
                    aloft.Y > onTheGround.Y + 15f)
                {
                    break;
                }
            }
            // Shed the climb before looking at it, so the picture is level flight and not the
            // middle of a climb.
            Frames(60, heli ? new FrameInput { MoveF = 1f } : new FrameInput());
            world.TryGetDrivenRealTownVehicle(1, out var gone, out _, out _, out var speed);
            Console.WriteLine($"fly look {request}: {gone.Y - onTheGround.Y:0.0} m over where " +
                $"it was taken, {gone.Y - BrickRealTownPlan.GroundY:0.0} m up, {speed:0.0} m/s");
            // The chase picture is taken in third-person view, one frame after switching.
            sim.CockpitView = false;
            Frames(1, new FrameInput());
            gameShot(name + "-chase");
            // Eyes come from FLY_EYES; entries without exactly three parts were dropped, and a bad
            // number makes float.Parse throw. The cockpit entry for "model:v" is replaced once per
            // eye, then restored or removed so the static table ends as it was. Eye (0.5,1.25,-2)
            // is named "-eye-0.50_1.25_-2.00".
            if (eyes.Length > 0)
            {
                var cockpitKey = $"{model}:{v}";
                bool was = World.RealTownCockpits.TryGetValue(cockpitKey, out var saved);
                foreach (var eye in eyes)
                {
                    World.RealTownCockpits[cockpitKey] = eye;
                    Shot(name + "-eye-" + string.Join("_", new[] { eye.X, eye.Y, eye.Z }
                        .Select(x => x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))));
                }
                if (was)
                {
                    World.RealTownCockpits[cockpitKey] = saved;
                }
                else
                {
                    World.RealTownCockpits.Remove(cockpitKey);
                }
            }
            else
            {
                Shot(name);
            }
            // Brought down again: flown down until it is on the ground, braked, and left; a try that
            // leaves it aboard climbs away and comes round again.
            sim.CockpitView = false;
            // Up to four tries are made. From the second try on, the aircraft climbs for 60 frames
            // and flies on for 180 before descending again. Descent lasts up to 1800 frames (60 s)
            // while aloft. Braking then runs up to 450 frames while grounded and the reported
            // speed is above 0.5, and MountToggle then tries to leave.
            for (int step = 0; step < 4 && sim.InTownVehicle; step++)
            {
                if (step > 0)
                {
                    Frames(60, heli
                        ? new FrameInput { MoveF = 1f, Jump = true }
                        : new FrameInput { MoveF = -1f });
                    Frames(180, heli ? new FrameInput { MoveF = 1f } : new FrameInput());
                }
                for (int i = 0; i < 1800 && Aloft(); i++)
                {
                    sim.Update(heli ? new FrameInput { Sprint = true } : new FrameInput { MoveF = 1f, MoveS = 0.6f },
                        1f / 30f);
                }
                for (int i = 0; i < 450 && !Aloft() &&
                    world.TryGetDrivenRealTownVehicle(1, out _, out _, out _, out var sink) && sink > .5f; i++)
                {
                    sim.Update(new FrameInput { Throttle = -1f }, 1f / 30f);
                }
                Frames(1, new FrameInput { MountToggle = true });
            }
            // Being still aboard after all the tries stops the routine, so any later requests are
            // not shot.
            if (sim.InTownVehicle)
            {
                world.TryGetDrivenRealTownVehicle(1, out var stuck, out _, out _, out var stuckSpeed);
                Console.WriteLine($"fly look {request}: still aboard ('{sim.LastCraft}', " +
                    $"{stuck.Y - BrickRealTownPlan.GroundY:0.0} m up, {stuckSpeed:0.0} m/s, aloft " +
                    $"{Aloft()}), stopping");
                return;
            }
        }
    }

    // $FUNCRAFT_LOOK_DRIVE=Set:Index[,Set:Index...] takes the road vehicles of those sets, drives
    // each a little way, and shoots it from the driver's seat and from behind;
    // $FUNCRAFT_LOOK_DRIVE_EYE=h[,h...] shoots the seat once from each of those eye heights.
    private static void DriveLookShots(Simulation sim, Action<string> gameShot)
    {
        // The routine is skipped if the variable is unset or the vehicle table is null.
        var requested = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_DRIVE");
        var models = World.RealTownModelVehicles;
        if (string.IsNullOrEmpty(requested) || models == null)
        {
            return;
        }
        // Eye heights are a comma list, and a non-numeric entry makes float.Parse throw.
        var eyeHeights = (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_DRIVE_EYE") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(h => float.Parse(h, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();

        void Frames(int count, FrameInput input)
        {
            for (int f = 0; f < count; f++)
            {
                sim.Update(input, 1f / 30f);
            }
        }

        var world = sim.World;
        var plan = BrickRealTownPlan.Buildings;
        foreach (var request in requested.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var spec = request.Split(':');
            var model = spec[0];
            int b = Array.FindIndex(plan, x => x.Model == model);
            if (b < 0 || !models.TryGetValue(model, out var pieces))
            {
                Console.WriteLine($"drive look: no set {model}");
                continue;
            }
            // The default is the first piece that neither flies nor is a boat. An explicit index
            // is rejected only when its vehicle flies.
            int v = spec.Length > 1
                ? int.Parse(spec[1], System.Globalization.CultureInfo.InvariantCulture)
                : Array.FindIndex(pieces, x => !x.Flies && x.Kind != VehicleKind.Boat);
            if (v < 0 || v >= pieces.Length || pieces[v].Flies)
            {
                Console.WriteLine($"drive look: {request} is no road vehicle");
                continue;
            }
            var vehicle = pieces[v];
            var placed = world.RealTownCars.FirstOrDefault(c => c.Building == b && c.Vehicle == v,
                new World.RealTownCar(-1, -1, default, 0f, 0f, false, 0f, 0f));
            // A vehicle in traffic is found where it is; otherwise its parked spot comes from the
            // building's turns and position.
            var here = placed.Building == b ? placed.Position
                : BrickPartPlacement.Rotate(vehicle.Centre, plan[b].QuarterTurns) +
                    BrickRealTownPlan.WorldPosition(plan[b]);
            // The player appears Size.Y + 0.5 above the vehicle's position and is not flying.
            sim.Player.Spawn(here + new System.Numerics.Vector3(0f, vehicle.Size.Y + 0.5f, 0f));
            sim.Player.Flying = false;
            sim.Planetary?.AdoptCompatibilityAction(1);
            sim.Planetary?.SyncCompatibility(1);
            // The square reaching 64 on each side of the vehicle, truncated to whole units, is
            // passed to EnsureArea before the vehicle is taken.
            world.EnsureArea((int)here.X - 64, (int)here.Z - 64, (int)here.X + 64, (int)here.Z + 64);
            // A refusal prints the reason TakeRealTownVehicle gives and goes on to the next
            // request.
            if (!world.TakeRealTownVehicle(b, v, 1, out var why))
            {
                Console.WriteLine($"drive look {request}: not taken ('{why}')");
                continue;
            }
            sim.Player.Flying = false;
            sim.CockpitView = true;
            if (world.TryGetDrivenRealTownVehicle(1, out _, out var yaw, out _, out _))
            {
                sim.Camera.Yaw = yaw;
                sim.Camera.Pitch = -0.12f;
            }
            // The vehicle drives forward for 20 frames and then rolls with no input for 20 more,
            // each stretch about 0.67 s.
            Frames(20, new FrameInput { MoveF = 1f });
            Frames(20, new FrameInput());
            Console.WriteLine($"drive look {request}: in '{world.DrivenRealTownVehicleName(1)}' " +
                $"(size {vehicle.Size.X:0.0} x {vehicle.Size.Y:0.0} x {vehicle.Size.Z:0.0})");
            var name = $"drive-{model}-{v}";
            // Yaw is read again after the drive so the seat shots face the new heading.
            world.TryGetDrivenRealTownVehicle(1, out _, out yaw, out _, out _);
            float seatEyeUp = World.RealTownSeatEyeUp;
            float eyeOverHips = World.RealTownDriverEyeOverHips;
            var seat = vehicle.DriverSeat;
            // A seat with Style 255 counts as no driver seat. With a driver seat, the eye heights
            // override RealTownDriverEyeOverHips; without one, they override RealTownSeatEyeUp.
            // With no heights given, one pass keeps the current value and adds no suffix.
            bool driverSeat = seat != null && seat.Style != 255;
            foreach (var eye in eyeHeights.Length != 0 ? eyeHeights : new[] { driverSeat ? eyeOverHips : seatEyeUp })
            {
                if (driverSeat)
                {
                    World.RealTownDriverEyeOverHips = eye;
                }
                else
                {
                    World.RealTownSeatEyeUp = eye;
                }
                var suffix = eyeHeights.Length != 0
                    ? "-" + eye.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    : "";
                // The camera is set after a first frame in cockpit view, so the next frame and
                // shot use that heading and pitch. Pitch -0.6 then gives the downward shot.
                sim.CockpitView = true;
                Frames(1, new FrameInput());
                sim.Camera.Yaw = yaw;
                sim.Camera.Pitch = -0.12f;
                Frames(1, new FrameInput());
                gameShot(name + "-seat" + suffix);
                sim.Camera.Pitch = -0.6f;
                Frames(1, new FrameInput());
                gameShot(name + "-seat-down" + suffix);
            }
            // The two static eye settings are put back once all the eye heights have been shot.
            World.RealTownSeatEyeUp = seatEyeUp;
            World.RealTownDriverEyeOverHips = eyeOverHips;
            // The behind shot is taken in third person before MountToggle leaves the vehicle.
            // Staying inside stops every later request.
            sim.CockpitView = false;
            Frames(1, new FrameInput());
            gameShot(name + "-behind");
            Frames(1, new FrameInput { MountToggle = true });
            if (sim.InTownVehicle)
            {
                Console.WriteLine($"drive look {request}: still in ('{sim.LastCraft}'), stopping");
                return;
            }
        }
    }
}
