/*
 * Runs a scripted end-to-end check of the brick town inside a live simulation. It drives the
 * player through fixed-step frames with synthetic input, steps the world's traffic, ride, fire and
 * street-life updaters directly, and tallies each expectation through one local Fail helper that
 * prints ok or FAIL. Teleport, Here, Walk, StandAtShopFront, StandBy and FindActor all capture the
 * same sim variable, so pointing sim at a fresh simulation (for the pilot and flight checks)
 * redirects them until it is restored. Sections run in order and share world state, so doors,
 * removed parts, fires and moved vehicles carry over from one section to the next. The method
 * returns 0 when no check failed and 1 otherwise.
 */
using System.Linq;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Runs the Real Town drill: the town's colliders, walks, doors, edits, vehicles, rides,
    /// fires, street life and playground, then the door audit; or, with <paramref name="joinsOnly"/>, only the joins pass.</summary>
    private static int RunRealTownSmoke(bool joinsOnly = false)
    {
        // One simulated frame is 1/30 s, so frame counts below convert to seconds by dividing by
        // 30: 120 frames is 4 s and 1800 frames is one minute.
        const float FixedStep = 1f / 30f;
        // Player id passed to every per-player query (aim, part target, driven vehicle, ride seat,
        // balloon, passenger state).
        const int LocalPlayer = 1;
        SetConsoleUtf8BestEffort();
        var failures = 0;
        // Records one check: a false result raises the failure tally that decides the exit code,
        // and every check prints its line either way, so a run lists all results rather than
        // stopping at the first failure.
        void Fail(bool ok, string what) { if (!ok) failures++; Console.WriteLine((ok ? "  ok  " : "  FAIL ") + what); }

        // The installed town collider table must exist and cover at least 31 models. The count is
        // printed even when the table is null, as 0.
        Fail(World.RealTownModelBoxes != null && World.RealTownModelBoxes.Count >= 31,
            $"colliders/installed ({World.RealTownModelBoxes?.Count ?? 0} models)");
        // Every section works on this simulation unless sim is briefly swapped for a fresh one
        // further down.
        var sim = NewSimulation();
        // The world has to report parts layout 9 or later, matching the layout NewSimulation asks
        // for.
        Fail(sim.World.PartsLayoutVersion >= 9, $"world/layout {sim.World.PartsLayoutVersion}");
        var spawn = sim.SpawnPos;
        // The spawn has to lie within 1 cm of the plan's spawn point.
        Fail(Vector3.Distance(spawn, BrickRealTownPlan.Spawn) < 0.01f, $"spawn/on-market-square {spawn}");
        // In joins-only mode only the spawn and collider checks above and the joins pass run;
        // every later section is skipped, and the result line carries its own label.
        if (joinsOnly)
        {
            RealTownJoinsSmoke(sim, Teleport, Fail);
            Console.WriteLine(failures == 0 ? "REAL TOWN JOINS SMOKE: PASS" : $"REAL TOWN JOINS SMOKE: {failures} FAILED");
            // Exit code: 0 on a clean run, 1 if any check failed.
            return failures != 0 ? 1 : 0;
        }

        // Sweeps in both directions: from the pavement the shop front is hit, and a dropped player
        // lands on the square.
        var beside = new Vector3(BrickRealTownPlan.OriginX - 24 + 0.5f, 42.2f, BrickRealTownPlan.OriginZ + 6.5f);
        // Both sweep ends are local town positions converted to the planetary universe frame on
        // Earth. The sphere has a 0.3 m radius and travels 20 m in +z from the pavement beside the
        // shop.
        var toShop = sim.Planetary.Universe.SweepSphere(sim.Planetary.Legacy.ToGlobal(SpaceBody.Earth, beside),
            sim.Planetary.Legacy.ToGlobal(SpaceBody.Earth, beside + new Vector3(0f, 0f, 20f)), 0.3);
        // Fraction is the share of the 20 m path covered before contact, so Fraction * 20 is
        // metres: a fraction of 0.15 means a hit after 3 m, which passes the under-4 m bound.
        Fail(toShop.Hit && toShop.Fraction * 20 < 4, $"sweep/pavement-to-shop-front hits after {toShop.Fraction * 20:0.0} m");
        // A 6 m vertical drop from 3 m above spawn to 3 m below it.
        var toGround = sim.Planetary.Universe.SweepSphere(sim.Planetary.Legacy.ToGlobal(SpaceBody.Earth, spawn + new Vector3(0f, 3f, 0f)),
            sim.Planetary.Legacy.ToGlobal(SpaceBody.Earth, spawn - new Vector3(0f, 3f, 0f)), 0.3);
        // The sphere centre at contact is spawn.Y + 3 - 6 * Fraction, and subtracting the 0.3 m
        // radius gives the surface height, which must be within 0.2 m of the 41.4 paving. For
        // example, with spawn.Y at 41.7 and a fraction of 0.5, the centre is at 41.7 and the
        // surface at 41.4.
        Fail(toGround.Hit && Math.Abs(spawn.Y + 3f - 6f * (float)toGround.Fraction - 0.3f - 41.4f) < 0.2f, "sweep/drop-on-square");

        void Teleport(Vector3 p, float yaw)
        {
            // Velocity is zeroed along with the position, so motion from a previous scene never
            // carries over into the next check.
            sim.Player.Position = p;
            sim.Camera.Yaw = yaw;
            sim.Player.Velocity = Vector3.Zero;
        }
        Vector3 Here() => sim.Player.Position;
        // Standing still at spawn for 120 frames (4 s) lets the player settle under gravity before
        // the standing check.
        Teleport(BrickRealTownPlan.Spawn, MathF.PI * 3 / 2);
        for (var i = 0; i < 120; i++) sim.Update(new FrameInput(), FixedStep);
        var stood = sim.Player.Position;
        // The player must end within 0.35 m of the 41.4 paving height, within 2 m of spawn
        // horizontally, and grounded.
        Fail(Math.Abs(stood.Y - 41.4f) < 0.35f && Vector2.Distance(new Vector2(stood.X, stood.Z), new Vector2(spawn.X, spawn.Z)) < 2f
            && sim.Player.OnGround, $"spawn/stands-on-square-paving {stood}");
        // South row: its pavement strip is z in [5.5,9.5].
        var south = Walk(-23.5f, 1.5f, 0f);
        // The player must stop deeper than 6.5 in z, short of 9.5, and within 0.25 m of the 41.3
        // pavement height.
        Fail(south.Z > 6.5f && south.Z < 9.5f && Math.Abs(south.Y - 41.3f) < 0.25f,
            $"walk/south-row-pet-shop stops on its pavement at z={south.Z:0.0} y={south.Y:0.00}");
        // North row: seen from the square the row is flipped, so its pavement strip is z in [-9.5,-5.5].
        var north = Walk(10.5f, -1.5f, MathF.PI);
        Fail(north.Z < -5.5f && north.Z > -9.5f,
            $"walk/north-row-turned-pet-shop stops on its pavement at z={north.Z:0.0}");
        // The Pet Shop model's door leaves, or null when the town has no door table or no entry
        // for that model.
        var doors = World.RealTownModelDoors != null && World.RealTownModelDoors.TryGetValue("10218", out var petDoors)
            ? petDoors : null;
        // The message counts door leaves across every model in the town, not just the Pet Shop.
        Fail(doors != null && doors.Length > 0,
            $"doors/installed ({World.RealTownModelDoors?.Sum(p => p.Value.Length) ?? 0} in the town)");
        // One shop is enough to prove the hinge works: stand its doorway on the pavement and let the
        // player do it all, with X at the door because that is what the hint offers.
        if (doors != null && doors.Length > 0)
        {
            // Index of the Pet Shop in the building plan; its world position below anchors the
            // door's model-space box.
            var shop = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "10218");
            var at = BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[shop]);
            // The leaf whose centre has the smallest |x| + |z| (halving both does not change the
            // order) is the one closest to the model origin, the front door, and it is the leaf the
            // rest of this block works on.
            var leaf = Enumerable.Range(0, doors.Length).OrderBy(i =>
            {
                var g = (doors[i].Min + doors[i].Max) * 0.5f;
                return MathF.Abs(0.5f * g.X) + MathF.Abs(0.5f * g.Z);
            }).First();
            // Door boxes are in model space, so the leaf's Min/Max are added to the building's
            // world position wherever the player is placed.
            var door = doors[leaf];
            var mid = (door.Min + door.Max) * 0.5f;
            // Centred on the doorway in x and 1 m before the door's near face (Min.Z), facing +z
            // into the shop.
            Teleport(new Vector3(at.X + mid.X, 41.5f, at.Z + door.Min.Z - 1f), 0f);
            // Eight idle frames let the interact hint refresh for the new position.
            for (var i = 0; i < 8; i++) sim.Update(new FrameInput(), FixedStep);
            // Both the hint text and the door lookup the X key uses must agree that a door is in
            // reach.
            Fail(sim.InteractHint.Contains("[X] Openen") && sim.TryRealTownDoorForInteract(out _),
                $"doors/hint '{sim.InteractHint}'");
            // MountToggle is the X key, which here has to operate the door in front of the player.
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            // The door's open state is keyed by building index and leaf index, and the last action
            // message is printed for context.
            Fail(sim.World.IsRealTownDoorOpen(shop, leaf), $"doors/X opens the door ({sim.LastCraft})");
            // Two seconds of full forward walking, which should carry the player through the open
            // doorway.
            for (var i = 0; i < 60; i++) sim.Update(new FrameInput { MoveF = 1f }, FixedStep);
            // Measured from the building origin so it compares directly with the door box in model
            // space.
            var insideZ = Here().Z - at.Z;
            // Passing means the player is at least 0.2 m past the far face of the door.
            Fail(insideZ > door.Max.Z + 0.2f, $"doors/walked in through the doorway to z={insideZ:0.0} (door plane {door.Max.Z:0.0})");
            // Backs out for 22 frames, then idles for 10, before F is pressed.
            for (var i = 0; i < 22; i++) sim.Update(new FrameInput { MoveF = -1f }, FixedStep);
            for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
            sim.Update(new FrameInput { ToggleFly = true }, FixedStep);
            // F must close the door and not switch on flying, so the press has to be taken by the
            // door.
            Fail(!sim.World.IsRealTownDoorOpen(shop, leaf) && !sim.Player.Flying,
                $"doors/F closes it again from outside at z={Here().Z - at.Z:0.0} ({sim.LastCraft})");
            // And the shop itself: walking into a closed door opens it from the inside too.
            for (var i = 0; i < 30 && !sim.World.IsRealTownDoorOpen(shop, leaf); i++) sim.Update(new FrameInput { MoveF = 1f }, FixedStep);
            Fail(sim.World.IsRealTownDoorOpen(shop, leaf), $"doors/walking into the closed door opens it ({sim.LastCraft})");
        }

        // Edit mode in the town: aim at the shop front, break a part and Ctrl+Z it back, and a save
        // keeps a removed part out.
        StandAtShopFront(0f, 0f);
        // The town ray hit under the crosshair: which building and part instance, the distance,
        // the point and the normal.
        var window = sim.TownAim(LocalPlayer);
        Fail(window.Hit, $"edit/aims at the shop front ({window.Distance:0.0} m)");
        if (window.Hit)
        {
            // Break removes the aimed part; removal is tracked per building and instance.
            sim.Update(new FrameInput { Break = true }, FixedStep);
            Fail(sim.World.IsRealTownPartRemoved(window.Building, window.Instance), $"edit/Break takes the part out ({sim.LastCraft})");
            // An 8 m ray from the same eye along the same direction must now miss or hit a
            // different part, so removal also takes the part out of ray tests.
            var past = sim.World.RaycastRealTown(sim.Camera.Eye, sim.Camera.Forward, 8f);
            Fail(!past.Hit || past.Building != window.Building || past.Instance != window.Instance, "edit/the next ray passes where it was");
            for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
            // BuildUndo is Ctrl+Z and must restore the part it just broke.
            sim.Update(new FrameInput { BuildUndo = true }, FixedStep);
            Fail(!sim.World.IsRealTownPartRemoved(window.Building, window.Instance), $"edit/Ctrl+Z puts it back ({sim.LastCraft})");
            for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
            // Breaks the same part again, so the save written next holds exactly one removed part.
            sim.Update(new FrameInput { Break = true }, FixedStep);
            // The save goes to the system temp folder and is deleted right after loading, so the
            // run leaves no file behind.
            var path = Path.Combine(Path.GetTempPath(), "funcraft-town-edit-smoke.sav");
            SaveGame.Save(sim, path);
            // The removed-parts set is reset before loading, so the check below depends on what
            // the save file restored.
            sim.World.LoadRemovedRealTownParts(null);
            SaveGame.Load(sim, path);
            File.Delete(path);
            // After the load the part has to be removed again, with exactly one entry in the
            // removed set.
            Fail(sim.World.IsRealTownPartRemoved(window.Building, window.Instance)
                && sim.World.RemovedRealTownParts.Count == 1, "edit/a save keeps it out");
        }
        var pet = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "10218");
        // Reads the model's per-box owner indices. The test passes if any distinct owner is a
        // valid building index whose role is Ground; negative or out-of-range owners are skipped.
        var floorLayered = World.RealTownModelBoxOwners != null
            && World.RealTownModelBoxOwners.TryGetValue("10218", out var owners)
            && Enumerable.Distinct(owners).Any(o => o >= 0 && o < BrickRealTownPlan.Buildings.Length && BrickRealTownPlan.Buildings[o].Role == BrickRealTownPlan.Role.Ground);
        Fail(floorLayered, "edit/the Pet Shop's baseplate is a ground plate that stays");
        // Slightly further back (0.3 m), still facing the front. The wall aim and part target are
        // only printed, not checked.
        StandAtShopFront(-0.3f, 0f);
        var wall = sim.TownAim(LocalPlayer);
        var toWall = sim.GetPartTarget(LocalPlayer);
        Console.WriteLine($"  (wall: hit={wall.Hit} normal={wall.Normal} at={wall.Point} target={toWall.Position} '{toWall.Reason}')");
        // 0.8 m further back and turned away (yaw π), so the aim falls on the pavement 1.5 m
        // ahead.
        StandAtShopFront(-0.8f, MathF.PI);
        var floor = sim.TownAim(LocalPlayer);
        var onRoof = sim.GetPartTarget(LocalPlayer);
        // Placed-part count taken before the Place press; exactly one more part must follow.
        var count = sim.PlaceCount;
        Console.WriteLine($"  (floor: hit={floor.Hit} normal={floor.Normal} at={floor.Point} target={onRoof.Position})");
        // The part target must be valid; its Reason text is printed when it is not.
        Fail(onRoof.Valid, $"edit/aims at the pavement (town hit {floor.Hit}): '{onRoof.Reason}'");
        sim.Update(new FrameInput { Place = true }, FixedStep);
        Fail(sim.PlaceCount == count + 1, $"edit/a brick stands on the shop's pavement ({sim.LastCraft})");

        // The fire engine parked at the fire station can be driven.
        var station = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Role == BrickRealTownPlan.Role.FireStation);
        var engines = World.RealTownModelVehicles != null && World.RealTownModelVehicles.TryGetValue("10197", out var engineKinds)
            ? engineKinds : null;
        // The index of the station's vehicle whose name is the fire-engine label, or -1 when the
        // model has no vehicles or no station exists.
        var engine = engines == null || station < 0 ? -1 : Array.FindIndex(engines, v => World.RealTownVehicleName(station, v) == "de brandweerauto");
        Fail(engine >= 0, $"drive/the fire station has a parked fire engine");
        if (engine >= 0)
        {
            var building = BrickRealTownPlan.Buildings[station];
            var ev = engines![engine];
            // The vehicle's centre and forward are stored in model space, so both are turned by
            // the building's quarter turns and the centre is moved by the building's world
            // position.
            var centre = BrickPartPlacement.Rotate(ev.Centre, building.QuarterTurns) + BrickRealTownPlan.WorldPosition(building);
            var turned = BrickPartPlacement.Rotate(new Vector3(ev.Forward.X, 0f, ev.Forward.Y), building.QuarterTurns);
            // (x, z) to (z, -x) turns the heading a quarter turn in the ground plane, giving a
            // direction straight out of the vehicle's side.
            var alongside = new Vector3(turned.Z, 0f, -turned.X);
            // Half the vehicle's width (Size.Z) plus 0.7 m out to the side and 5 cm up, facing
            // back at it. For example, heading +z gives alongside (1, 0, 0); with a width of 2.4 m
            // the player stands 1.9 m out in +x at yaw atan2(-1, -0) = -π/2, which faces -x.
            Teleport(centre + alongside * (ev.Size.Z * 0.5f + 0.7f) + new Vector3(0f, 0.05f, 0f), MathF.Atan2(-alongside.X, -alongside.Z));
            for (var i = 0; i < 6; i++) sim.Update(new FrameInput(), FixedStep);
            Fail(sim.InteractHint.Contains("brandweerauto"), $"drive/hint '{sim.InteractHint}'");
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            Fail(sim.InTownVehicle, $"drive/X gets into the fire engine ({sim.LastCraft})");
            // In the fire engine the cannon lookup must succeed, and the action message must
            // mention the Space-to-spray text.
            Fail(sim.World.TryRealTownFireCannon(LocalPlayer, out _, out _)
                && sim.LastCraft.Contains("Spatie water spuiten"), "drive/the fire engine has a water cannon");
            // Pose before driving; it is also the target the reverse loop below returns to.
            sim.World.TryGetDrivenRealTownVehicle(LocalPlayer, out var ahead, out _, out _, out _);
            // Drive diagnosis is printed for context only.
            Console.WriteLine($"  ({sim.World.RealTownDriveDiagnosis(LocalPlayer, 1f)})");
            // Three seconds forward on W, then three seconds back on S.
            for (var i = 0; i < 90; i++) sim.Update(new FrameInput { MoveF = 1 }, FixedStep);
            sim.World.TryGetDrivenRealTownVehicle(LocalPlayer, out var forwards, out _, out _, out _);
            for (var i = 0; i < 90; i++) sim.Update(new FrameInput { MoveF = -1f }, FixedStep);
            sim.World.TryGetDrivenRealTownVehicle(LocalPlayer, out var back, out _, out _, out _);
            // The larger of the two legs counts, so a vehicle that moves on only one key still
            // passes as long as that leg exceeds 1 m.
            var drove = MathF.Max(Vector3.Distance(ahead, forwards), Vector3.Distance(forwards, back));
            Fail(drove > 1f, $"drive/W and S drive the fire engine ({drove:0.0} m)");
            // The driven vehicle must still appear in the renderers' car list under the station's
            // building index and the engine's vehicle index.
            Fail(Enumerable.Any(sim.World.RealTownCars, c => c.Building == station && c.Vehicle == engine),
                "drive/the renderers see the fire engine move");
            // Back to where it was parked, and the next key takes the player out of it.
            for (var i = 0; i < 300; i++)
            {
                sim.World.TryGetDrivenRealTownVehicle(LocalPlayer, out var pose, out _, out _, out _);
                if (Vector2.Distance(new Vector2(pose.X, pose.Z), new Vector2(ahead.X, ahead.Z)) < 1.5f) break;
                sim.Update(new FrameInput { MoveF = -1f }, FixedStep);
            }
            // Then 1.5 s of idle frames before X is pressed to get out.
            for (var i = 0; i < 45; i++) sim.Update(new FrameInput(), FixedStep);
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            Fail(!sim.InTownVehicle, $"drive/X gets out of it again ({sim.LastCraft})");
        }

        // One of the street's own cars for a ride: its driver waits on the pavement, and once the
        // car is left alone the driver takes it back to the street.
        {
            var world = sim.World;
            // The first moving car (Speed > 0) whose vehicle kind resolves. When none exists,
            // FirstOrDefault gives a default tuple with a null Kind, which the check below
            // catches.
            var traffic = world.RealTownCars.Where(car => car.Speed > 0f)
                .Select(car => (Car: car, Kind: World.RealTownVehicleOf(car)))
                .FirstOrDefault(o => o.Kind != null);
            Fail(traffic.Kind != null, "drive/a car in the traffic");
            if (traffic.Kind != null)
            {
                var car = traffic.Car;
                // Forward follows the same sin/cos yaw convention as the camera, and across is
                // that heading turned a quarter in the ground plane.
                var forward = new Vector3(MathF.Sin(car.Yaw), 0f, MathF.Cos(car.Yaw));
                var across = new Vector3(forward.Z, 0f, -forward.X);
                // Beside the car, half its width plus 0.6 m out and 5 cm up, facing the same way
                // the car faces.
                Teleport(car.Position + across * (traffic.Kind.Size.Z * 0.5f + 0.6f) + new Vector3(0f, 0.05f, 0f), car.Yaw);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                Fail(sim.InTownVehicle, $"drive/X takes a traffic car ({sim.LastCraft})");
                // Walkers are keyed like cars (building index and vehicle index), so the car's
                // displaced driver is found by the same pair.
                Fail(world.RealTownWalkers.Any(w => w.Building == car.Building && w.Vehicle == car.Vehicle),
                    "drive/its driver waits on the pavement");
                // A second at 0.6 forward, 1.5 s idle, then X to leave the car.
                for (var i = 0; i < 30; i++) sim.Update(new FrameInput { MoveF = 0.6f }, FixedStep);
                for (var i = 0; i < 45; i++) sim.Update(new FrameInput(), FixedStep);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                Fail(!sim.InTownVehicle, $"drive/X gets out of the car ({sim.LastCraft})");
                // 26 s of traffic stepped directly on the world in 0.1 s steps with an empty
                // person list, without frames for the player.
                for (var i = 0; i < 260; i++) world.UpdateRealTownTraffic(0.1f, []);
                // The driver must be gone from the walkers and the car back in the car list under
                // the same key.
                Fail(!world.RealTownWalkers.Any(w => w.Building == car.Building && w.Vehicle == car.Vehicle)
                    && world.RealTownCars.Any(c => c.Building == car.Building && c.Vehicle == car.Vehicle),
                    "drive/left alone, its driver takes it back to the street");
            }
        }

        // An alias for the current world, which every ride and park-ride check below reads.
        var coaster = sim.World;
        Fail(World.RealTownModelRides != null && World.RealTownModelRides.ContainsKey("10261"),
            "coaster/ride installed");
        // Snapshot of every ride car's pose before the rides are stepped.
        var aboard = coaster.RealTownRideCars.ToArray();
        Fail(aboard.Length >= 6, $"coaster/two trains of cars ({aboard.Length})");
        // 300 steps of 0.1 s is 30 s of ride time.
        for (var i = 0; i < 300; i++) coaster.UpdateRealTownRides(0.1f);
        var after = coaster.RealTownRideCars.ToArray();
        // Zip pairs the snapshots by index, so each pair is the same car as long as the listing
        // order stays stable, and the largest move of any car counts.
        var advanced = aboard.Zip(after).Max(c => Vector3.Distance(c.First.Position, c.Second.Position));
        Fail(advanced > 3, $"coaster/the trains run ({advanced:0.0} m)");
        var stop = Vector3.Zero;
        var seen = false;
        // Up to 300 s of ride time looking for the lead car (Car 0) of a coaster train at a
        // boardable spot.
        for (var i = 0; i < 3000 && !seen; i++)
        {
            coaster.UpdateRealTownRides(0.1f);
            foreach (var pose in coaster.RealTownRideCars)
                if (pose.Car == 0 && BrickRealTownPlan.Buildings[pose.Building].Model == "10261"
                    && coaster.TryFindBoardableRealTownRide(pose.Position, out _, out _))
                { stop = pose.Position; seen = true; break; }
        }
        Fail(seen, "coaster/a train waits at the station");
        if (seen)
        {
            // The out train index is matched against Car below to pick the pose whose forward
            // decides which side to stand on.
            coaster.TryFindBoardableRealTownRide(stop, out _, out var train);
            var car = coaster.RealTownRideCars.First(pose => pose.Car == train);
            var across = Vector3.Normalize(new Vector3(car.Forward.Z, 0f, -car.Forward.X));
            // 1.8 m to the side of the stop and 0.3 m up.
            Teleport(stop + across * 1.8f + new Vector3(0f, 0.3f, 0f), 0f);
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            Fail(sim.OnTownRide, $"coaster/X gets in ({sim.LastCraft}) hint '{sim.InteractHint}'");
            var highest = float.MinValue;
            var returned = false;
            // At most 120 s of frames while the player is on the ride.
            for (var i = 0; i < 3600 && sim.OnTownRide; i++)
            {
                sim.Update(new FrameInput(), FixedStep);
                // Losing the seat counts as a return only after 6 s (180 frames), so a seat lost
                // right after boarding fails the check.
                if (!coaster.TryGetRealTownRideSeat(LocalPlayer, out var seat, out _, out var backwards))
                { returned = i > 180; break; }
                highest = MathF.Max(highest, seat.Y);
                // After 6 s, the seat's backwards flag triggers X; the return counts only if that
                // X actually ends the ride.
                if (i > 180 && backwards) { sim.Update(new FrameInput { MountToggle = true }, FixedStep); returned = !sim.OnTownRide; break; }
            }
            // The highest seat must reach more than 15 m above the boarding point.
            Fail(highest > stop.Y + 15, $"coaster/the ride goes up the lift ({highest - stop.Y:0} m up)");
            Fail(returned, $"coaster/back at the station the rider gets out ({sim.LastCraft})");
        }
        // The small park rides run round their own little tracks and stop at their stations.
        {
            // Each park ride is looked up by its model key. A ride missing from the plan is
            // skipped without a failure; one in the plan but without installed ride data fails.
            foreach (var n in new[] { "town-park-treintje", "town-park-ponyrit", "town-park-bootjes", "town-park-skelters" })
            {
                var b = Array.FindIndex(BrickRealTownPlan.Buildings, x => x.Model == n);
                if (b < 0) continue;
                var ok = World.RealTownModelRides != null && World.RealTownModelRides.ContainsKey(n);
                Fail(ok, $"park ride/{n} installed");
                if (!ok) continue;
                // Where this ride's first car is now (the origin while the ride shows no car).
                Vector3 WorldPosition() => coaster.RealTownRideCars.Where(pose => pose.Building == b && pose.Car == 0)
                    .Select(pose => pose.Position).DefaultIfEmpty(Vector3.Zero).First();
                var travelled = 0f;
                var minY = float.MaxValue;
                var maxY = float.MinValue;
                var prev = WorldPosition();
                var moved = false;
                // 900 steps of 0.1 s is 90 s of ride time, per ride.
                for (var i = 0; i < 900; i++)
                {
                    coaster.UpdateRealTownRides(0.1f);
                    var at = WorldPosition();
                    var step = Vector3.Distance(prev, at);
                    travelled += step;
                    prev = at;
                    minY = MathF.Min(minY, at.Y);
                    maxY = MathF.Max(maxY, at.Y);
                    // Set once a step after the ninth moves the first car less than 0.1 mm, which
                    // marks a halt at the station.
                    if (i > 8 && step < 1e-4f) moved = true;
                }
                // The car must cover more than 60 m, keep its height within a 1.5 m band, and
                // stand still at some point.
                Fail(travelled > 60 && maxY - minY < 1.5f && moved,
                    $"park ride/{n} cruises round ({travelled:0} m in 90 s, stops at its station: {moved})");
            }
        }
        // The planes at the aerodrome: one flies its round from the runway and takes a passenger
        // from its stand, and the airport's own plane is flown by the player.
        {
            // The first listed town vehicle whose kind flies.
            var plane = Enumerable.Select(sim.World.RealTownCars, car => (Car: car, Kind: World.RealTownVehicleOf(car)))
                .FirstOrDefault(o => o.Kind != null && o.Kind.Flies);
            Fail(plane.Kind != null, "airport/a plane waits on the runway");
            if (plane.Kind != null)
            {
                var climbed = 0f;
                var landed = false;
                // Up to 300 s of traffic time in 0.1 s steps, tracking the plane's highest point
                // above the runway height.
                for (var i = 0; i < 3000 && !landed; i++)
                {
                    sim.World.UpdateRealTownTraffic(0.1f, []);
                    var now = sim.World.RealTownCars.First(c => c.Vehicle == plane.Car.Vehicle);
                    climbed = MathF.Max(climbed, now.Position.Y - World.RunwayY);
                    // A landing counts only once the plane has first climbed more than 30 m and is
                    // then back within 0.1 m of the runway height.
                    if (climbed > 30f && now.Position.Y - World.RunwayY < 0.1f) landed = true;
                }
                Fail(climbed > 30, $"airport/the plane takes off and climbs ({climbed:0} m)");
                Fail(landed, "airport/the plane lands on the runway again");
                // Fixed boarding point by the stand; its y is swapped for the plane's current
                // height at each probe.
                var runway = new Vector3(BrickRealTownPlan.OriginX - 44, World.RunwayY, BrickRealTownPlan.OriginZ - 151.5f);
                Vector3 parked = default;
                var found = false;
                for (var i = 0; i < 4000 && !found; i++)
                {
                    sim.World.UpdateRealTownTraffic(0.1f, []);
                    var pose = sim.World.RealTownCars.First(c => c.Vehicle == plane.Car.Vehicle);
                    // The boardable lookup's out value -2 is the one this check accepts as the
                    // plane stand; the bus check below accepts -3 as a bus stop.
                    if (sim.World.TryFindBoardableRealTownRide(new Vector3(runway.X, pose.Position.Y, runway.Z),
                        out var park, out _) && park == -2)
                    { parked = pose.Position; found = true; }
                }
                Fail(found, "airport/the passenger plane waits at its stand by Gate A");
                if (found)
                {
                    // On the stand 5 cm above the plane's parked height. The three idle frames
                    // update the hint, which is captured before X is pressed.
                    Teleport(new Vector3(runway.X, parked.Y + 0.05f, runway.Z), 0f);
                    for (var i = 0; i < 3; i++) sim.Update(new FrameInput(), FixedStep);
                    var takeOff = sim.InteractHint;
                    sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                    Fail(sim.OnTownRide && sim.World.IsPlanePassenger(LocalPlayer),
                        $"airport/X boards as a passenger ({sim.LastCraft}) hint '{takeOff}'");
                    // The flight over the town and back, until the seat reports it is back.
                    var top = 0f;
                    var reported = false;
                    var alighted = false;
                    // At most 12600 frames, which is seven minutes of flight.
                    for (var i = 0; i < 12600 && sim.OnTownRide; i++)
                    {
                        sim.Update(new FrameInput(), FixedStep);
                        if (!sim.World.TryGetRealTownRideSeat(LocalPlayer, out var seat, out _, out var back))
                        { reported = alighted = top > 30f; break; }
                        top = MathF.Max(top, seat.Y - parked.Y);
                        // After the climb, the seat's back flag triggers X, and alighting is
                        // judged by whether that X ended the ride.
                        if (top > 30f && back)
                        { reported = true; sim.Update(new FrameInput { MountToggle = true }, FixedStep); alighted = !sim.OnTownRide; break; }
                    }
                    Fail(top > 30, $"airport/the passenger flies over the town ({top:0} m up)");
                    Fail(reported && alighted, $"airport/back at the gate the passenger gets out ({sim.LastCraft})");
                    // The player must end within 1.5 m of the plane's parked height, on the apron.
                    Fail(alighted && MathF.Abs(sim.Player.Position.Y - parked.Y) < 1.5f,
                        $"airport/standing on the apron (y {sim.Player.Position.Y - parked.Y:0.0})");
                }
            }

            // And as a pilot: a fresh world with the airport's own plane, walked up to and into.
            var allSim = sim;
            sim = NewSimulation();
            var fullWorld = sim.World;
            var aerodrome = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Role == BrickRealTownPlan.Role.Airport);
            // The airport's vehicle list; null when no Airport-role building is in the plan.
            var fleet = aerodrome < 0 ? null : World.RealTownModelVehicles["10159"];
            // The first flying vehicle of that list, or -1.
            var mine = fleet == null ? -1 : Array.FindIndex(fleet, v => v.Flies);
            Fail(mine >= 0, "airport/the City Airport has its plane");
            if (mine >= 0)
            {
                var building = BrickRealTownPlan.Buildings[aerodrome];
                var kind = fleet![mine];
                // Same side-of-vehicle placement as the fire engine, 0.6 m clear of the plane's
                // side.
                var centre = BrickPartPlacement.Rotate(kind.Centre, building.QuarterTurns) + BrickRealTownPlan.WorldPosition(building);
                var turned = BrickPartPlacement.Rotate(new Vector3(kind.Forward.X, 0f, kind.Forward.Y), building.QuarterTurns);
                var alongside = new Vector3(turned.Z, 0f, -turned.X);
                Teleport(centre + alongside * (kind.Size.Z * 0.5f + 0.6f) + new Vector3(0f, 0.05f, 0f), MathF.Atan2(-alongside.X, -alongside.Z));
                for (var i = 0; i < 6; i++) sim.Update(new FrameInput(), FixedStep);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                // After X, the player must be in a town vehicle and the world must treat it as a
                // flying vehicle.
                Fail(sim.InTownVehicle && fullWorld.IsFlyingRealTownVehicle(LocalPlayer, out _),
                    $"airport/X gets into the plane ({sim.LastCraft})");
                // Ground position at the start of the run-up; the heights below are measured from
                // it.
                fullWorld.TryGetDrivenRealTownVehicle(LocalPlayer, out var begin, out _, out _, out _);
                Console.WriteLine($"  ({fullWorld.RealTownDriveDiagnosis(LocalPlayer, 1f)})");
                // Full throttle with the elevator pulled until 8 m up; once airborne, X must not let the pilot out.
                var triedAloft = false;
                var stayed = false;
                var refusal = "";
                // At most 6 s at full throttle. Pitch input is held at -1 until 8 m up, then
                // released.
                for (var i = 0; i < 180; i++)
                {
                    fullWorld.TryGetDrivenRealTownVehicle(LocalPlayer, out var before, out _, out _, out _);
                    sim.Update(new FrameInput { Throttle = 1f, MoveF = before.Y < begin.Y + 8f ? -1f : 0f }, FixedStep);
                    fullWorld.TryGetDrivenRealTownVehicle(LocalPlayer, out var now, out _, out _, out _);
                    // Tried only once: when first more than 3 m up and airborne, X is pressed, and
                    // the player must still be in the plane afterwards.
                    if (!triedAloft && now.Y > begin.Y + 3f && fullWorld.IsFlyingRealTownVehicle(LocalPlayer, out var airborne) && airborne)
                    {
                        triedAloft = true;
                        sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                        stayed = sim.InTownVehicle;
                        refusal = sim.LastCraft;
                    }
                    // Leaves the run-up as soon as the plane is more than 8 m above its start.
                    if (now.Y > begin.Y + 8f) break;
                }
                Fail(triedAloft && stayed, $"airport/no getting out in the air ({refusal})");
                fullWorld.TryGetDrivenRealTownVehicle(LocalPlayer, out var flying, out _, out _, out var high);
                // More than 5 m above the start and a speed above 8 at the end of the run-up.
                Fail(flying.Y > begin.Y + 5 && high > 8,
                    $"airport/R run-up and S rotation fly it ({flying.Y - begin.Y:0.0} m up, {Vector3.Distance(flying, begin):0} m, {high:0} m/s)");
                // Up to 60 s of reverse throttle with light pitch and a side input. Each frame, X
                // is tried once the plane is below 0.5 speed and on the ground, and the loop ends
                // as soon as that X gets the pilot out.
                for (var i = 0; i < 30 * 60 && sim.InTownVehicle; i++)
                {
                    fullWorld.TryGetDrivenRealTownVehicle(LocalPlayer, out _, out _, out _, out var speed);
                    if (speed < 0.5f && fullWorld.IsFlyingRealTownVehicle(LocalPlayer, out var up) && !up)
                    { sim.Update(new FrameInput { MountToggle = true }, FixedStep); if (!sim.InTownVehicle) break; }
                    sim.Update(new FrameInput { Throttle = -1f, MoveF = 0.35f, MoveS = 0.5f }, FixedStep);
                }
                Fail(!sim.InTownVehicle, $"airport/landed, X gets out ({sim.LastCraft})");
            }
            // Restores the town simulation; the fresh one served only the pilot check.
            sim = allSim;
        }

        // The bus on the residential street: it waits at a stop, takes the player on board and
        // puts them off at the next one.
        {
            var world = sim.World;
            // The first vehicle that belongs to the building with the residential street's model.
            var bus = Enumerable.Select(world.RealTownCars, car => (Car: car, Kind: World.RealTownVehicleOf(car)))
                .FirstOrDefault(o => o.Kind != null && BrickRealTownPlan.Buildings[o.Car.Building].Model == "10188");
            Fail(bus.Kind != null, "bus/a bus drives the residential street");
            if (bus.Kind != null)
            {
                var busStop = default(Vector3);
                var reached = false;
                // Up to 600 s of traffic time for the bus to reach a spot the boardable lookup
                // reports as -3.
                for (var i = 0; i < 6000 && !reached; i++)
                {
                    world.UpdateRealTownTraffic(0.1f, []);
                    var pose = world.RealTownCars.First(c => c.Vehicle == bus.Car.Vehicle);
                    if (world.TryFindBoardableRealTownRide(pose.Position, out var b, out _) && b == -3)
                    { busStop = pose.Position; reached = true; }
                }
                Fail(reached, "bus/it waits at a stop");
                if (reached)
                {
                    var pose = world.RealTownCars.First(c => c.Vehicle == bus.Car.Vehicle);
                    var forward = new Vector3(MathF.Sin(pose.Yaw), 0f, MathF.Cos(pose.Yaw));
                    var across = new Vector3(forward.Z, 0f, -forward.X);
                    // Beside the bus, half its width plus 1.2 m out and 25 cm up, facing back at
                    // it.
                    Teleport(busStop + across * (bus.Kind.Size.Z * 0.5f + 1.2f) + new Vector3(0f, 0.25f, 0f), MathF.Atan2(-across.X, -across.Z));
                    for (var i = 0; i < 3; i++) sim.Update(new FrameInput(), FixedStep);
                    var hint = sim.InteractHint;
                    sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                    // Getting on must leave the player on a town ride and registered as a bus
                    // passenger.
                    Fail(sim.OnTownRide && world.IsBusPassenger(LocalPlayer), $"bus/X gets on ({sim.LastCraft}) hint '{hint}'");
                    // Ride it to its next stop and get off there.
                    var travelled = 0f;
                    var returned = false;
                    var stepped = false;
                    // At most 240 s of frames on the bus.
                    for (var i = 0; i < 7200 && sim.OnTownRide; i++)
                    {
                        sim.Update(new FrameInput(), FixedStep);
                        world.TryGetRealTownRideSeat(LocalPlayer, out var seat, out _, out var back);
                        // The largest horizontal distance from the boarding stop so far.
                        travelled = MathF.Max(travelled, Vector2.Distance(new Vector2(seat.X, seat.Z), new Vector2(busStop.X, busStop.Z)));
                        // A back flag counts only once the bus has been more than 20 m from the
                        // first stop, so a flag raised at the boarding stop is ignored.
                        if (travelled > 20 && back)
                        { returned = true; sim.Update(new FrameInput { MountToggle = true }, FixedStep); stepped = !sim.OnTownRide; break; }
                    }
                    Fail(returned, $"bus/it rides on to the next stop ({travelled:0} m)");
                    Fail(stepped, $"bus/X gets off there ({sim.LastCraft})");
                    // After stepping off, the player must be within 1 m of the 41.2 street height.
                    Fail(stepped && MathF.Abs(sim.Player.Position.Y - 41.2f) < 1,
                        $"bus/standing on the street side (y {sim.Player.Position.Y - 41.2f:0.00})");
                }
            }
        }

        // The river boat: step in from the bank, sail it, no getting out mid-river, and at the far
        // bank X puts you ashore. Then a dive from the bridge into the water.
        {
            var world = sim.World;
            var boat = Enumerable.Select(world.RealTownCars, car => (Car: car, Kind: World.RealTownVehicleOf(car)))
                .FirstOrDefault(o => o.Kind != null && BrickRealTownPlan.Buildings[o.Car.Building].Model == World.RealTownBoatModel);
            Fail(boat.Kind != null, $"river/a boat sails the river");
            if (boat.Kind != null)
            {
                var pose = boat.Car;
                // Afloat means the boat sits between 33.5 and 35 in height.
                Fail(pose.Position.Y < 35f && pose.Position.Y > 33.5f, $"river/it floats at the water (y {pose.Position.Y:0.00})");
                var forward = new Vector3(MathF.Sin(pose.Yaw), 0f, MathF.Cos(pose.Yaw));
                var across = new Vector3(forward.Z, 0f, -forward.X);
                var stepped = pose.Position + across * (boat.Kind.Size.Z * 0.5f + 0.6f);
                // The height is forced to 35.05, just above the water band, before the player is
                // placed beside the boat.
                stepped.Y = 35.05f;
                Teleport(stepped, pose.Yaw);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                Fail(sim.InTownVehicle, $"river/X gets into {BrickRealTownPlan.Buildings[pose.Building].Model} ({sim.LastCraft})");
                // Only the boat of model "4025" is also expected to have a water cannon.
                if (BrickRealTownPlan.Buildings[pose.Building].Model == "4025")
                    Fail(world.TryRealTownFireCannon(LocalPlayer, out _, out _), "river/the fire boat has a water cannon");
                world.TryGetDrivenRealTownVehicle(LocalPlayer, out var start, out _, out _, out _);
                // Four seconds of full forward.
                for (var i = 0; i < 120; i++) sim.Update(new FrameInput { MoveF = 1f }, FixedStep);
                world.TryGetDrivenRealTownVehicle(LocalPlayer, out var moved, out _, out _, out _);
                Fail(Vector3.Distance(moved, start) > 5, $"river/W sails it ({Vector3.Distance(moved, start):0.0} m)");
                // X mid-river must be refused, leaving the player in the boat.
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                Fail(sim.InTownVehicle, $"river/no getting out mid-river ({sim.LastCraft})");
                // Steer for the far bank until the boat lies still against it.
                for (var i = 0; i < 1200; i++)
                {
                    world.TryGetDrivenRealTownVehicle(LocalPlayer, out _, out var yaw, out _, out var speed);
                    // The heading error to yaw π (travel toward -z) wrapped into [-π, π]. For yaw
                    // 2.0 the error is about 1.14, so the steer input is clamp(2.28) = 1 and the
                    // throttle is 0.35, because the error exceeds 0.6 rad.
                    var aimed = MathF.IEEERemainder(MathF.PI - yaw, MathF.Tau);
                    // The stop test only applies after 3 s, so the standing start does not end the
                    // loop.
                    if (i > 90 && MathF.Abs(speed) < 0.05f) break;
                    sim.Update(new FrameInput { MoveF = MathF.Abs(aimed) < 0.6f ? 0.7f : 0.35f, MoveS = Math.Clamp(aimed * 2f, -1f, 1f) }, FixedStep);
                }
                // Half a second of idle frames, then X to go ashore.
                for (var i = 0; i < 15; i++) sim.Update(new FrameInput(), FixedStep);
                world.TryGetDrivenRealTownVehicle(LocalPlayer, out var bank, out _, out _, out _);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                var ashore = Here();
                // Dry means the terrain source reports no water at the floored column under the
                // player; with no terrain source, dry stays false.
                var dry = world.PartsTerrainSource is { } river && !river.HasWater((int)MathF.Floor(ashore.X), (int)MathF.Floor(ashore.Z));
                Fail(!sim.InTownVehicle && dry, $"river/at the bank X puts you ashore (boat at z {bank.Z - BrickRealTownPlan.OriginZ:0.0}, you at z {ashore.Z - BrickRealTownPlan.OriginZ:0.0}, {sim.LastCraft})");
            }
            // A fixed point above the river at height 45, from which the player falls in.
            Teleport(new Vector3(BrickRealTownPlan.OriginX + 128.5f, 45f, BrickRealTownPlan.OriginZ + 124.5f), 0f);
            var swimming = false;
            // Waits at most 4 s for the player to start swimming.
            for (var i = 0; i < 120 && !swimming; i++)
            {
                sim.Update(new FrameInput(), FixedStep);
                swimming = sim.Player.Swimming;
            }
            // The splash must also show in the action message.
            Fail(swimming && sim.LastCraft.Contains("PLONS"), $"river/a dive from 10 m: swimming {swimming} ({sim.LastCraft})");
        }

        // A fire breaks out on a roof, grows to full flames, and the water cannon puts it out;
        // then the restaurant burns and the fire engine at the station sprays it out.
        {
            var world = sim.World;
            // Distance to spawn is passed as the only watcher position to the fire updater.
            Vector3[] watchers = [BrickRealTownPlan.Spawn];
            // Steps fires in 0.25 s increments for at most 100 s until the first fire appears.
            for (var i = 0; i < 400 && world.RealTownFires.Count == 0; i++) world.UpdateRealTownFires(0.25f, watchers);
            Fail(world.RealTownFires.Count == 1, $"fire/a fire breaks out in town ({world.RealTownFires.Count})");
            if (world.RealTownFires.Count == 1)
            {
                var fire = world.RealTownFires[0];
                var house = BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[fire.Building]);
                // On the roof means more than 2 m above the building's base and within 20 m of it
                // horizontally.
                Fail(fire.Position.Y > house.Y + 2f
                    && Vector2.Distance(new Vector2(fire.Position.X, fire.Position.Z), new Vector2(house.X, house.Z)) < 20f,
                    $"fire/on the roof of {fire.Name} ({fire.Position.Y - house.Y:0.0} m up)");
                // Another 20 s must leave a single fire with its heat above 0.95.
                for (var i = 0; i < 80; i++) world.UpdateRealTownFires(0.25f, watchers);
                Fail(world.RealTownFires.Count == 1 && world.RealTownFires[0].Heat > 0.95f, "fire/it grows to full flames and burns on");
                // Spraying from 40 m to the side must not reach the fire.
                Fail(!world.SprayRealTownFire(fire.Position + new Vector3(40f, -8f, 0f), 0.25f, out _, out _), "fire/from 40 m the water misses");
                var sprays = 0;
                var putOut = false;
                // Sprays in 0.1 s bursts from 8 m out and 6 m below, at most 200 times; the count
                // converts to seconds in the message.
                for (; !putOut && sprays < 200; sprays++)
                    world.SprayRealTownFire(fire.Position + new Vector3(8f, -6f, 0f), 0.1f, out _, out putOut);
                // The fire list must be empty and the put-out counter must be at least one.
                Fail(putOut && world.RealTownFires.Count == 0 && world.RealTownFiresPutOut >= 1,
                    $"fire/the water cannon puts it out in {sprays * 0.1f:0.0} s");
                // A further 60 s of fire updates must start nothing new.
                for (var i = 0; i < 240; i++) world.UpdateRealTownFires(0.25f, watchers);
                Fail(world.RealTownFires.Count == 0, "fire/no new fire for the next minute");
            }
            var restaurant = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Role == BrickRealTownPlan.Role.Restaurant);
            var brigadeStation = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Role == BrickRealTownPlan.Role.FireStation);
            // The first car listed under the fire station; when none is found the default struct's
            // Building is checked against the station index below.
            var engineCar = world.RealTownCars.FirstOrDefault(c => c.Building == brigadeStation);
            // StartRealTownFire reports whether it lit the restaurant at full strength (1f).
            Fail(world.StartRealTownFire(restaurant, 1f) && engineCar.Building == brigadeStation,
                "fire/the restaurant burns, the fire engine stands by");
            if (world.RealTownFires.Count == 1 && engineCar.Building == brigadeStation)
            {
                var forward = new Vector3(MathF.Sin(engineCar.Yaw), 0f, MathF.Cos(engineCar.Yaw));
                var across = new Vector3(forward.Z, 0f, -forward.X);
                // The vehicle kind comes from the fire station's vehicle list by the parked car's
                // vehicle index.
                var kind = World.RealTownModelVehicles["10197"][engineCar.Vehicle];
                // Beside the engine, half its width plus 0.7 m out, facing it.
                Teleport(engineCar.Position + across * (kind.Size.Z * 0.5f + 0.7f) + new Vector3(0f, 0.05f, 0f), MathF.Atan2(-across.X, -across.Z));
                for (var i = 0; i < 6; i++) sim.Update(new FrameInput(), FixedStep);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                // Getting in must name the restaurant fire in the action message.
                Fail(sim.InTownVehicle && sim.LastCraft.Contains("Brand in het restaurant"),
                    $"fire/X in the fire engine names the fire ({sim.LastCraft})");
                var frames = 0;
                // Holds Jump (Space) for at most 15 s while any fire still burns.
                for (; frames < 450 && world.RealTownFires.Count > 0; frames++)
                    sim.Update(new FrameInput { Jump = true }, FixedStep);
                Fail(world.RealTownFires.Count == 0 && sim.LastCraft.Contains("geblust"),
                    $"fire/Space sprays it out in {frames / 30f:0.0} s ({sim.LastCraft})");
                for (var i = 0; i < 15; i++) sim.Update(new FrameInput(), FixedStep);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            }
            // Each of these building models must have a vehicle named like the station's fire
            // engine; a model missing from the plan or the vehicle table fails.
            foreach (var model in new[] { "3682", "6389" })
            {
                var index = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == model);
                var kinds = index < 0 || World.RealTownModelVehicles == null || !World.RealTownModelVehicles.TryGetValue(model, out var listed)
                    ? null : listed;
                var engineIndex = kinds == null ? -1 : Array.FindIndex(kinds, v => World.RealTownVehicleName(index, v) == "de brandweerauto");
                Fail(engineIndex >= 0 && World.RealTownVehicleName(index, kinds![engineIndex]) == "de brandweerauto",
                    $"fire/{model} has a parked fire engine");
            }
        }

        // Visits: a rider leaves their vehicle, walks to a shop whose door opens and shuts, and
        // comes back before the vehicle drives on.
        {
            var world = sim.World;
            var sawWalker = -1;
            var doorChanges = 0;
            var back = false;
            // First drains any walkers already out, for at most 600 s of traffic, so the visit
            // watched below starts fresh.
            for (var i = 0; i < 6000 && world.RealTownWalkers.Count > 0; i++) world.UpdateRealTownTraffic(0.1f, []);
            // The door revision changes whenever town doors change, so counting its changes counts
            // door movements without knowing which door moved.
            var revision = world.RealTownDoorRevision;
            for (var i = 0; i < 6000 && !back; i++)
            {
                world.UpdateRealTownTraffic(0.1f, []);
                if (world.RealTownDoorRevision != revision)
                {
                    revision = world.RealTownDoorRevision;
                    doorChanges++;
                }
                var walkers = world.RealTownWalkers;
                if (sawWalker < 0 && walkers.Count > 0)
                {
                    // One integer key per vehicle, Building * 64 + Vehicle; for example building
                    // 3, vehicle 2 gives 194. The key stays unique only while vehicle indices are
                    // below 64.
                    sawWalker = walkers[0].Building * 64 + walkers[0].Vehicle;
                    Console.WriteLine($"  (visitor of {BrickRealTownPlan.Buildings[walkers[0].Building].Model} at {walkers[0].Position} moving {walkers[0].Moving}, door revision {world.RealTownDoorRevision})");
                }
                // Back means the walker with that key is gone and no stopped car (Speed 0) under
                // that key remains.
                if (sawWalker >= 0
                    && walkers.All(w => w.Building * 64 + w.Vehicle != sawWalker)
                    && !world.RealTownCars.Any(c => c.Building * 64 + c.Vehicle == sawWalker && c.Speed == 0f))
                    back = true;
            }
            Fail(sawWalker >= 0, "visits/a rider walks to a shop");
            Fail(doorChanges >= 2, $"visits/the shop door opens and shuts ({doorChanges} door changes)");
            Fail(back, "visits/the rider is back and the vehicle drives on");
        }

        // Street life by day: townsfolk walk without entering the sets, chat and wave, the musician
        // plays, the ice-cream man and the balloon seller serve, dogs, pigeons, ducks and the postman,
        // quiet at night, and the playground.
        {
            var world = sim.World;
            // Day 0.45 is the daytime value used throughout this section and passed to the life
            // updates.
            sim.Time.Day = 0.45f;
            var actors = world.TownLifeActorCount;
            Fail(actors >= 70, $"life/{actors} street-life actors");
            Console.WriteLine($"  (lanes: {world.TownLifeLaneSummary()})");
            // Indices of every Walker-role actor. Item1 of the actor state is its info (with role
            // and name), Item2 its position, Item3 whether it is hidden, and Item4 its flags.
            var townsfolk = Enumerable.Range(0, actors).Where(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Walker).ToArray();
            var positions = townsfolk.Select(i => world.TownLifeActorState(i).Item2).ToArray();
            var travelled = new float[townsfolk.Length];
            var inSets = 0;
            var steps = 0;
            // 300 steps of 0.1 s is 30 s of street life.
            for (var t = 0; t < 300; t++)
            {
                world.UpdateRealTownLife(0.1f, [], 0.45f);
                for (var k = 0; k < townsfolk.Length; k++)
                {
                    var p = world.TownLifeActorState(townsfolk[k]).Item2;
                    // Horizontal distance is summed step by step, so walking back and forth still
                    // counts toward the 12 m.
                    travelled[k] += Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(positions[k].X, positions[k].Z));
                    positions[k] = p;
                }
                // Every tenth step, each visible walker is tested against the sets at its position
                // and 5 cm lower. Only the first four intrusions are printed, but all of them are
                // counted.
                if (t % 10 == 0)
                {
                    foreach (var index in townsfolk)
                    {
                        var (actor, place, hidden, _) = world.TownLifeActorState(index);
                        if (hidden) continue;
                        steps++;
                        // A position counts as inside a set only when both heights fail the
                        // clear-of-sets test.
                        if (!world.TownLifeClearOfSets(place) && !world.TownLifeClearOfSets(place - new Vector3(0f, 0.05f, 0f)) && ++inSets <= 4)
                            Console.WriteLine($"  (in a set: {actor.Name} at {place - new Vector3(BrickRealTownPlan.OriginX, 0f, BrickRealTownPlan.OriginZ)}: {world.TownLifeBoxesAt(place)})");
                    }
                }
            }
            var walked = travelled.Count(d => d >= 12f);
            // Integer division: with 20 walkers, at least 15 must pass.
            Fail(walked >= townsfolk.Length * 3 / 4, $"life/{walked} of {townsfolk.Length} townsfolk walked 12 m or more in 30 s");
            Fail(inSets == 0, $"life/nobody walks into a set ({inSets} of {steps} steps)");
            // The pose list must match the actor count, and at least one pose must be away from
            // the origin.
            Fail(world.RealTownLife.Count == actors && world.RealTownLife.Any(pose => pose.Position != Vector3.Zero),
                "life/every actor has a pose for the renderers");

            // The first walker that is not hidden, or -1.
            var chatter = Enumerable.Range(0, actors).FirstOrDefault(i =>
                world.TownLifeActorState(i).Item1.Role == TownLifeRole.Walker && !world.TownLifeActorState(i).Item3, -1);
            if (chatter >= 0)
            {
                // 1.5 m straight ahead of the chatter, along its facing.
                StandBy(chatter, 1.5f, 0f);
                var hint = sim.InteractHint;
                // The nearest actor within 2.4 m replaces the chosen index, so the checks below
                // follow whoever the X press actually talks to.
                if (world.TryFindTownLifeActor(sim.Player.Position, 2.4f, out var nearest, out _)) chatter = nearest;
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                for (var i = 0; i < 30; i++) sim.Update(new FrameInput(), FixedStep);
                var (_, place, _, flags) = world.TownLifeActorState(chatter);
                var toPlayer = sim.Player.Position - place;
                // The wrapped angle between where the actor faces and the direction to the player.
                // Under 0.5 rad counts as turned toward the player.
                var off = MathF.Abs(MathF.IEEERemainder(world.TownLifeActorFacing(chatter) - MathF.Atan2(toPlayer.X, toPlayer.Z), MathF.Tau));
                Fail(hint.Contains("Praten") && sim.LastCraft.StartsWith("💬"), $"life/X has a chat (hint '{hint}', '{sim.LastCraft}')");
                // The checks read flag bit 2 as waving; bit 4 below is read as dancing.
                Fail((flags & 2) != 0 && off < 0.5f, $"life/they turn to you and wave (looking {off:0.00} rad off)");
            }

            var musician = FindActor("muzikant Jan");
            if (musician >= 0)
            {
                StandBy(musician, 1.6f, 0f);
                // Note-hit count before the music starts; the music must add hits.
                var notes = sim.NoteHits;
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                // For at most 64 s, the player is placed beside the musician again every frame
                // until the music plays.
                for (var i = 0; i < 1920 && !world.TownMusicPlaying; i++)
                {
                    StandBy(musician, 1.6f, 0f);
                    sim.Update(new FrameInput(), FixedStep);
                }
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                for (var i = 0; i < 8; i++) sim.Update(new FrameInput(), FixedStep);
                // Dancers are actors with flag bit 4 set, and at least two are required.
                var dancers = Enumerable.Range(0, actors).Count(i => (world.TownLifeActorState(i).Item4 & 4) != 0);
                Fail(world.TownMusicPlaying && dancers >= 2 && sim.NoteHits > notes,
                    $"life/the musician plays and {dancers} dance ({sim.LastCraft})");
            }

            var iceCream = FindActor("ijsjesman Mario");
            var balloons = FindActor("ballonnenvrouw Fien");
            if (iceCream >= 0)
            {
                // A fixed spot 1.8 m short of the ice-cream stand's z, facing +z.
                Teleport(new Vector3(BrickRealTownPlan.OriginX + 60.5f, 41.7f, BrickRealTownPlan.OriginZ + 13f - 1.8f), 0f);
                for (var i = 0; i < 3; i++) sim.Update(new FrameInput(), FixedStep);
                var hint = sim.InteractHint;
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                // Exactly one ice cream served, and the action message must mention it.
                Fail(sim.TownIceCreams == 1 && sim.LastCraft.Contains("ijsje"),
                    $"life/the ice-cream man serves an ice cream (hint '{hint}', '{sim.LastCraft}')");
            }
            if (balloons >= 0)
            {
                StandBy(balloons, 1.4f, 0f);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
                // The first Balloon-role actor; it is the one held by the player.
                var balloon = Enumerable.Range(0, actors).First(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Balloon);
                var held = world.TownLifeActorState(balloon).Item2;
                // The held balloon must sit within 1 m of the point 1.35 m above the player's
                // feet.
                Fail(world.HasTownBalloon(LocalPlayer) && Vector3.Distance(held, sim.Player.Position + new Vector3(0f, 1.35f, 0f)) < 1f,
                    $"life/a balloon floats above your hand ({sim.LastCraft})");
                // Moves away from the balloon seller, so the next X press lets the balloon go.
                Teleport(new Vector3(BrickRealTownPlan.OriginX + 5, 41.3f, BrickRealTownPlan.OriginZ + 40), MathF.PI / 2);
                for (var i = 0; i < 3; i++) sim.Update(new FrameInput(), FixedStep);
                var hint = sim.InteractHint;
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                for (var i = 0; i < 180; i++) sim.Update(new FrameInput(), FixedStep);
                var loose = world.TownLifeActorState(balloon).Item2;
                // After 6 s the balloon must be gone from the player and more than 6 m above the
                // player.
                Fail(!world.HasTownBalloon(LocalPlayer) && loose.Y > sim.Player.Position.Y + 6f,
                    $"life/X lets it go and it floats up (hint '{hint}', {loose.Y - sim.Player.Position.Y:0} m)");
            }

            // The first Dog-role actor, or -1; the player is placed a quarter turn round from its
            // facing, at its side.
            var dog = Enumerable.Range(0, actors).FirstOrDefault(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Dog, -1);
            if (dog >= 0)
            {
                StandBy(dog, 1.3f, MathF.PI / 2);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                Fail(sim.LastCraft.StartsWith("🐶"), $"life/patting a dog ({sim.LastCraft})");
            }

            var pigeon = Enumerable.Range(0, actors).First(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Pigeon);
            // Waits up to 20 s for every pigeon to settle.
            for (var i = 0; i < 200 && world.TownPigeonsFlying > 0; i++) world.UpdateRealTownLife(0.1f, [], 0.45f);
            var perch = world.TownLifeActorState(pigeon).Item2;
            // One life update with a person 3 m in +x from the perch and the vector (-6, 0, 0),
            // pointing back toward the perch, must set pigeons flying.
            world.UpdateRealTownLife(0.1f, [new World.TownLifePerson(perch + new Vector3(3f, 0f, 0f), new Vector3(-6f, 0f, 0f))], 0.45f);
            Fail(world.TownPigeonsFlying > 0, $"life/pigeons flutter up from a runner ({world.TownPigeonsFlying})");
            var bench = new Vector3(BrickRealTownPlan.OriginX + 72, 41.5f, BrickRealTownPlan.OriginZ + 10.5f);
            // Lets the flock settle again before the bench test.
            for (var i = 0; i < 200 && world.TownPigeonsFlying > 0; i++) world.UpdateRealTownLife(0.1f, [], 0.45f);
            Teleport(bench, MathF.PI);
            for (var i = 0; i < 3; i++) sim.Update(new FrameInput(), FixedStep);
            var crumbsHint = sim.InteractHint;
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            // Ten seconds after scattering crumbs; then at least three pigeons must be within 3 m.
            for (var i = 0; i < 300; i++) sim.Update(new FrameInput(), FixedStep);
            var flock = Enumerable.Range(0, actors).Count(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Pigeon
                && Vector3.Distance(world.TownLifeActorState(i).Item2, sim.Player.Position) < 3f);
            Fail(flock >= 3, $"life/breadcrumbs bring {flock} pigeons round you (hint '{crumbsHint}')");

            // Call the ducks from a spot on the shore with nobody else close by.
            var duck = world.TownDuckPosition;
            var shore = default(Vector3);
            var clearest = -1f;
            // Tries candidates 6, 4, then 8 m to either side of the ducks, in the listed order,
            // each 2.5 m in z off the shore line and 1.1 m above the ground there.
            foreach (var dx in new[] { 6f, -6f, 4f, -4f, 8f, -8f })
            {
                var x = duck.X - BrickRealTownPlan.OriginX + dx;
                var spot = new Vector3(BrickRealTownPlan.OriginX + x,
                    BrickRealTownPlan.GroundAt(x, BrickRealTownPlan.Shore(x) - 2.5f) + 1.1f,
                    BrickRealTownPlan.OriginZ + BrickRealTownPlan.Shore(x) - 2.5f);
                var nearest = Enumerable.Range(0, actors)
                    .Where(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Walker)
                    .Select(i => Vector3.Distance(world.TownLifeActorState(i).Item2, spot))
                    .DefaultIfEmpty(99f).Min();
                if (nearest > clearest)
                {
                    clearest = nearest;
                    shore = spot;
                }
                // A spot more than 7 m from every walker is accepted at once; otherwise the spot
                // with the largest clearance is kept.
                if (nearest > 7f) break;
            }
            Teleport(shore, 0f);
            for (var i = 0; i < 8; i++) sim.Update(new FrameInput(), FixedStep);
            var duckHint = sim.InteractHint;
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            // Fourteen seconds after calling; the ducks must then be within 7 m horizontally.
            for (var i = 0; i < 420; i++) sim.Update(new FrameInput(), FixedStep);
            var distance = Vector2.Distance(new Vector2(world.TownDuckPosition.X, world.TownDuckPosition.Z),
                new Vector2(sim.Player.Position.X, sim.Player.Position.Z));
            Fail(duckHint.Contains("Eendjes") && distance < 7f,
                $"life/the ducks come when called ({distance:0.0} m, hint '{duckHint}', '{sim.LastCraft}')");

            var postman = FindActor("postbode Kees");
            if (postman >= 0)
            {
                StandBy(postman, 1.5f, 0f);
                sim.Update(new FrameInput { MountToggle = true }, FixedStep);
                var errand = sim.TownErrand;
                Fail(errand.HasValue && sim.LastCraft.StartsWith("📦"), $"life/the postman asks for a hand ({sim.LastCraft})");
                // Door positions for the errand; the first one is where the parcel is delivered.
                var errandDoors = sim.TownErrandDoors(0);
                var stars = sim.Stars;
                if (errand.HasValue && errandDoors.Length != 0)
                {
                    var door = errandDoors[0];
                    var hall = BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[
                        Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Role == BrickRealTownPlan.Role.TownHall)]);
                    // Points from the town hall's position toward the door, so the player stands
                    // 1.8 m outside it.
                    var outward = Vector3.Normalize(new Vector3(door.X - hall.X, 0f, door.Z - hall.Z));
                    Teleport(new Vector3(door.X, 41.6f, door.Z) + outward * 1.8f, 0f);
                    for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
                    // Arriving must clear the errand, count one errand done, and add exactly one
                    // star.
                    Fail(!sim.TownErrand.HasValue && sim.TownErrandsDone == 1 && sim.Stars == stars + 1,
                        $"life/delivered at the town hall: +1 star ({sim.LastCraft})");
                }
            }

            // One second of life at day 0.02 is the night case, then one second at 0.45 is the day
            // case.
            for (var i = 0; i < 10; i++) world.UpdateRealTownLife(0.1f, [], 0.02f);
            var indoors = townsfolk.Count(i => world.TownLifeActorState(i).Item3);
            for (var i = 0; i < 10; i++) world.UpdateRealTownLife(0.1f, [], 0.45f);
            var outdoors = townsfolk.Count(i => !world.TownLifeActorState(i).Item3);
            // At night at least half the townsfolk, but not all, must be hidden; by day every one
            // must be out.
            Fail(indoors >= townsfolk.Length / 2 && indoors < townsfolk.Length && outdoors == townsfolk.Length,
                $"life/quiet at night ({indoors} of {townsfolk.Length} indoors), busy by day");

            // The playground: the roundabout turns and takes a rider round, the slide is climbed and slid.
            var turned = world.TownRoundabout.Item1;
            for (var i = 0; i < 8; i++) world.UpdateRealTownLife(0.1f, [], 0.45f);
            // The angle change over 0.8 s, wrapped, must exceed 0.5 rad.
            Fail(MathF.Abs(MathF.IEEERemainder(world.TownRoundabout.Item1 - turned, MathF.Tau)) > 0.5f, "play/the roundabout turns");
            Teleport(TownPoint(-6.2f, 24.599998f) + new Vector3(0f, 0.3f, 0f), 0f);
            for (var i = 0; i < 6; i++) sim.Update(new FrameInput(), FixedStep);
            var rideHint = sim.InteractHint;
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            var riding = sim.OnTownRide && world.IsOnPlayRide(LocalPlayer);
            var start = sim.Player.Position;
            for (var i = 0; i < 90; i++) sim.Update(new FrameInput(), FixedStep);
            // The roundabout's hub; the boarding point lies about 2.2 m from it in -z.
            var hub = new Vector2(BrickRealTownPlan.OriginX - 6.2f, BrickRealTownPlan.OriginZ + 26.8f);
            // The wrapped angle swept round the hub between boarding and three seconds later.
            var swept = MathF.Abs(MathF.IEEERemainder(
                MathF.Atan2(sim.Player.Position.X - hub.X, sim.Player.Position.Z - hub.Y) - MathF.Atan2(start.X - hub.X, start.Z - hub.Y), MathF.Tau));
            Fail(riding && rideHint.Contains("Draaimolen") && swept > 0.5f && world.TownRoundabout.Item2 > 1.4f,
                $"play/X rides the roundabout round ({swept:0.0} rad, hint '{rideHint}', '{sim.LastCraft}')");
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
            // After getting off, the player must stand within 0.5 m of the 41.2 ground height.
            Fail(!sim.OnTownRide && MathF.Abs(sim.Player.Position.Y - 41.2f) < 0.5f, $"play/X gets off beside it ({sim.LastCraft})");
            Teleport(TownPoint(-15.3f, 24.4f) + new Vector3(0f, 0.3f, 0f), 0f);
            for (var i = 0; i < 6; i++) sim.Update(new FrameInput(), FixedStep);
            rideHint = sim.InteractHint;
            sim.Update(new FrameInput { MountToggle = true }, FixedStep);
            var sliding = sim.OnTownRide && world.IsOnPlaySlide(LocalPlayer);
            var top = 0f;
            var frames = 0;
            // At most 8 s of slide ride, tracking the highest point reached.
            for (; frames < 240 && sim.OnTownRide; frames++)
            {
                sim.Update(new FrameInput(), FixedStep);
                top = MathF.Max(top, sim.Player.Position.Y);
            }
            // The top must clear 42.8, which is 1.6 m above the 41.2 ground.
            Fail(sliding && rideHint.Contains("Glijbaan") && top > 42.8f,
                $"play/X climbs the slide ({top - 41.2f:0.0} m up, hint '{rideHint}')");
            // The ride must end with the player at the slide's foot, with x more than -9.56 off
            // the origin, back at ground height.
            Fail(!sim.OnTownRide && sim.Player.Position.X - BrickRealTownPlan.OriginX > -9.56f && MathF.Abs(sim.Player.Position.Y - 41.2f) < 0.5f,
                $"play/and slides down to its foot in {frames / 30f:0.0} s ({sim.LastCraft})");
            var children = Enumerable.Range(0, actors).Where(i => world.TownLifeActorState(i).Item1.Role == TownLifeRole.Child).ToArray();
            var childSteps = 0;
            var highest = 0f;
            var lowest = 99f;
            // 30 s of life; the height range of visible children must exceed 1.8 m.
            for (var t = 0; t < 300; t++)
            {
                world.UpdateRealTownLife(0.1f, [], 0.45f);
                foreach (var child in children)
                {
                    var (_, p, hidden, _) = world.TownLifeActorState(child);
                    if (hidden) continue;
                    childSteps++;
                    highest = MathF.Max(highest, p.Y);
                    lowest = MathF.Min(lowest, p.Y);
                }
            }
            Fail(children.Length >= 2 && childSteps > 0 && highest - lowest > 1.8f,
                $"play/the children slide down ({highest - lowest:0.0} m)");
        }

        // Further check groups share sim, Teleport and Fail, so their failures add to the same
        // tally and their world changes carry over into later sections.
        RealTownGoalChecks(sim, Fail, Teleport);
        RealTownHorseSmoke(sim, Teleport, Fail);
        RealTownFriendsSmoke(sim, Teleport, Fail);
        RealTownNinjagoSmoke(sim, Teleport, Fail);
        RealTownConnectionsSmoke(sim, Teleport, Fail);
        RealTownDisneySmoke(sim, Teleport, Fail);
        RealTownToverSmoke(sim, Teleport, Fail);
        RealTownWinterSmoke(sim, Teleport, Fail);
        RealTownJoinsSmoke(sim, Teleport, Fail);
        RealTownBeachSmoke(sim, Teleport, Fail);
        RealTownRideChecks(sim, Fail, Teleport, Here);
        RealTownLiftChecks(sim, Fail, Teleport, Here);
        // The flight checks run on a fresh simulation, and the town one is restored right after.
        var townSim = sim;
        sim = NewSimulation();
        RealTownFlightChecks(sim, Fail, Teleport);
        sim = townSim;

        // A shop door walked open swings shut again once the player has walked on.
        if (World.RealTownModelDoors != null && World.RealTownModelDoors.TryGetValue("10218", out var shopDoors) && shopDoors.Length != 0)
        {
            var shop = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "10218");
            var shopAt = BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[shop]);
            var leaf = Enumerable.Range(0, shopDoors.Length).OrderBy(i =>
            {
                var g = (shopDoors[i].Min + shopDoors[i].Max) * 0.5f;
                return MathF.Abs(0.5f * g.X) + MathF.Abs(0.5f * g.Z);
            }).First();
            var door = shopDoors[leaf];
            // Closes every open door first, so the walk below has to open the Pet Shop door
            // itself.
            foreach (var open in sim.World.OpenRealTownDoors.ToArray())
                sim.World.ToggleRealTownDoor(open, default, default);
            // Centred on the door leaf, 1 m before its near face, facing +z.
            Teleport(new Vector3(shopAt.X + (door.Min.X + door.Max.X) * 0.5f, 41.5f, shopAt.Z + door.Min.Z - 1f), 0f);
            // Walks forward for at most 1.5 s, stopping once the door opens.
            for (var i = 0; i < 45 && !sim.World.IsRealTownDoorOpen(shop, leaf); i++) sim.Update(new FrameInput { MoveF = 1f }, FixedStep);
            var opened = sim.World.IsRealTownDoorOpen(shop, leaf);
            // Backs away for 25 frames, then idles for 4 s before checking the door has shut.
            for (var i = 0; i < 25; i++) sim.Update(new FrameInput { MoveF = -1f }, FixedStep);
            for (var i = 0; i < 120; i++) sim.Update(new FrameInput(), FixedStep);
            Fail(opened && !sim.World.IsRealTownDoorOpen(shop, leaf),
                $"doors/walked open, it swings shut once the player walked on (out to z={Here().Z - shopAt.Z:0.0}, door {door.Min.Z:0.0})");
        }
        RealTownFriendsExtraSmoke(sim, Teleport, Fail);

        // The restaurant burns: the brigade rides out, puts it out and is home again, with the
        // townsfolk walking past and watching.
        {
            var world = sim.World;
            var restaurant = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Role == BrickRealTownPlan.Role.Restaurant);
            // A fire left burning would seed the brigade's own queue, so every house is out first.
            foreach (var fire in world.RealTownFires.ToArray())
            {
                for (var i = 0; i < 200 && world.RealTownFires.Count > 0; i++)
                    world.SprayRealTownFire(fire.Position + new Vector3(6f, -6f, 0f), 0.1f, out _, out _);
            }
            // Steps traffic and the brigade for at most 240 s until the brigade is back at stage
            // 0.
            for (var i = 0; i < 40 * 60 && world.RealTownBrigadeStage != 0; i++)
            {
                world.UpdateRealTownTraffic(0.1f, []);
                world.UpdateRealTownFireBrigade(0.1f, [], out _);
            }
            if (world.RealTownFires.Count == 0 && world.StartRealTownFire(restaurant, 1f))
            {
                var clock = 0f;
                var rodeOut = -1f;
                var putOut = -1f;
                var watchers = 0;
                // Runs traffic, life, fires and the brigade together in 0.1 s steps for at most
                // 240 s, until the fire is out and the brigade is back at stage 0.
                for (; clock < 240f && (putOut < 0f || world.RealTownBrigadeStage != 0); clock += 0.1f)
                {
                    world.UpdateRealTownTraffic(0.1f, []);
                    world.UpdateRealTownLife(0.1f, [], 0.45f);
                    world.UpdateRealTownFires(0.1f, []);
                    var stage = world.UpdateRealTownFireBrigade(0.1f, [], out _);
                    watchers = Math.Max(watchers, world.TownFireWatcherCount);
                    // Stage 1 marks riding out and stage 2 marks putting the fire out; each
                    // records the latest clock time it was seen.
                    if (stage == 1) rodeOut = clock;
                    else if (stage == 2) putOut = clock;
                }
                // The ride-out must come between 7.8 and 19 s, the fire must go out after that,
                // and the brigade must be home with no fire left.
                Fail(rodeOut >= 7.8f && rodeOut <= 19f && putOut > rodeOut && world.RealTownFires.Count == 0 && world.RealTownBrigadeStage == 0,
                    $"fire/the brigade rides out at {rodeOut:0.0} s, puts it out at {putOut:0.0} s and is home by {clock:0.0} s ({watchers} townsfolk watched)");
            }
            else
            {
                Fail(false, "fire/the restaurant burns for the brigade");
            }
        }
        RealTownRobberSmoke(sim, Teleport, Fail);
        RealTownOvergangenSmoke(sim, Teleport, Fail);
        RealTownResidentsSmoke(sim, Fail);
        // The --skip-door-audit flag, matched case-insensitively, skips the access audit and the
        // browser collider check below.
        var skipAudit = Environment.GetCommandLineArgs().Contains("--skip-door-audit", StringComparer.OrdinalIgnoreCase);
        if (!skipAudit)
        {
            // Audits every building except Ground-role plates, on a world built for the audit.
            var accessRows = new TownAccessAudit(NewAccessAuditWorld()).Run(index => BrickRealTownPlan.Buildings[index].Role != BrickRealTownPlan.Role.Ground);
            // A row counts as a failure when the audit failed it, or when it has no doors, is
            // judged blocked, and its main room was not reached; those rows are printed.
            foreach (var row in accessRows.Where(row => row.Failed || row.Doors == 0 && row.Verdict == "blocked!" && !row.MainReached))
                Console.WriteLine($"  ({row.Model} {row.Verdict}: {row.Note})");
            Fail(!accessRows.Any(row => row.Failed || row.Doors == 0 && row.Verdict == "blocked!" && !row.MainReached),
                "access/" + TownAccessAudit.Summary(accessRows));
            // The McQueen display is the one deliberate closed hollow: doorless, with a sizeable open
            // floor raised well above its wall bottoms, rather than a player room.
            var mcqueenDisplay = accessRows.SingleOrDefault(row => row.Model == "10221");
            // The display must be audited without failure, have no doors, not be reached, be
            // judged closed, have a main floor of at least 4 in area, and sit more than 1.5 above
            // the wall bottoms.
            Fail(mcqueenDisplay is not null && !mcqueenDisplay.Failed && mcqueenDisplay.Doors == 0
                && mcqueenDisplay.MainReached is false && mcqueenDisplay.Verdict == "closed"
                && mcqueenDisplay.MainArea >= 4f && mcqueenDisplay.MainFloor > 1.5f,
                "access/McQueen display: doorless raised cab hollow is closed by design, not a player room");
            // Both houses must be audited without failure, with at least one door and their main
            // room reached.
            foreach (var house in new[] { "disneyset-43217", "disneyset-43268" })
                Fail(accessRows.Any(row => row.Model == house && !row.Failed && row.Doors > 0 && row.MainReached),
                    $"access/Disney house remains enterable and walked: {house}");
            var browser = TownAccessAudit.BrowserColliderProblem();
            // A null result means the colliders fit. The size is printed in megabytes (bytes /
            // 1048576).
            Fail(browser is null, $"access/browser colliders: {browser ?? $"{World.RealTownColliderBytes / 1048576.0:0.0} MB, within the browser's bound"}");
        }
        Console.WriteLine(failures == 0 ? $"REAL TOWN SMOKE: PASS{(skipAudit ? " (without the door audit)" : "")}" : $"REAL TOWN SMOKE: {failures} FAILED");
        return failures != 0 ? 1 : 0;

        // A fresh real town on the round world: parts edition, layout 9, clear locked weather at
        // a bright hour, no welcome screen, distant terrain or helpers.
        static Simulation NewSimulation()
        {
            // The world is built with parts edition and layout 9, which the layout check at the
            // top expects.
            var fresh = new Simulation(94071, 128, 2, null, WorldEdition.Parts, 9, default)
            { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
            fresh.Weather.ForceState(Weather.Kind.Clear);
            fresh.Weather.Locked = true;
            fresh.Time.Day = 0.45f;
            // The planetary round world is switched on after the weather and time settings.
            fresh.EnablePlanetaryRoundWorld();
            return fresh;
        }

        // Walks from (x, z) off the town origin, facing yaw, until the player stops (at most 10 s)
        // and returns where: x and z off the origin, y as it is.
        Vector3 Walk(float x, float z, float yaw)
        {
            // Starts 0.3 m above spawn height, so the player drops onto whatever surface is below.
            Teleport(new Vector3(BrickRealTownPlan.OriginX + x, BrickRealTownPlan.Spawn.Y + 0.3f, BrickRealTownPlan.OriginZ + z), yaw);
            for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
            var last = Here();
            // Walks forward for at most 300 frames (10 s).
            for (var i = 0; i < 300; i++)
            {
                sim.Update(new FrameInput { MoveF = 1f }, FixedStep);
                // Half a second without a centimetre of progress means the walk has stopped.
                if (i % 15 == 14)
                {
                    if (Vector2.Distance(new Vector2(Here().X, Here().Z), new Vector2(last.X, last.Z)) < 0.01f) break;
                    last = Here();
                }
            }
            // Ten idle frames after stopping let the player settle before the position is read.
            for (var i = 0; i < 10; i++) sim.Update(new FrameInput(), FixedStep);
            var at = Here();
            return new Vector3(at.X - BrickRealTownPlan.OriginX, at.Y, at.Z - BrickRealTownPlan.OriginZ);
        }

        // On the pet shop's pavement in front of its front door, offset metres nearer to (or, when
        // negative, further from) the front and turned by yaw. Facing the front the player looks
        // at the front 1.2 m up; turned away, at the pavement 1.5 m ahead.
        void StandAtShopFront(float offset, float yaw)
        {
            var shop = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "10218");
            var at = BrickRealTownPlan.WorldPosition(BrickRealTownPlan.Buildings[shop]);
            float frontZ = at.Z, doorX = at.X;
            // Without a door table, the building's own origin stands in for both the front and the
            // door.
            if (World.RealTownModelDoors != null && World.RealTownModelDoors.TryGetValue("10218", out var shopDoors) && shopDoors.Length > 0)
            {
                // The leaf whose centre lies nearest the model origin, the same choice the door
                // checks make.
                var nearest = shopDoors.OrderBy(d => MathF.Abs(0.5f * (d.Min.X + d.Max.X)) + MathF.Abs(0.5f * (d.Min.Z + d.Max.Z))).First();
                frontZ = at.Z + nearest.Min.Z;
                // Beside the doorway, so the aim falls on the front itself.
                doorX = at.X + nearest.Max.X + 0.8f;
            }
            Teleport(new Vector3(doorX, 41.5f, frontZ - 1.2f + offset), yaw);
            for (var i = 0; i < 6; i++) sim.Update(new FrameInput(), FixedStep);
            var eye = sim.Player.Eye;
            // Any yaw other than exactly 0 takes the pavement branch, whose target is 1.5 m ahead
            // along yaw and down to the player's feet height.
            var target = yaw == 0f
                ? new Vector3(eye.X, sim.Player.Position.Y + 1.2f, frontZ)
                : eye + new Vector3(MathF.Sin(yaw) * 1.5f, -(eye.Y - sim.Player.Position.Y), MathF.Cos(yaw) * 1.5f);
            var look = target - eye;
            sim.Camera.Eye = eye;
            sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
            // The pitch comes from rise over horizontal length, with the length kept at 0.001 or
            // more so a straight-down look still gives a finite angle. For example, an eye 0.4 m
            // above the target, 1.2 m away, gives atan2(-0.4, 1.2), about -0.32 rad.
            sim.Camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.001f, new Vector2(look.X, look.Z).Length()));
            // Only runs when a planetary world exists, since Planetary may be null.
            sim.Planetary?.AdoptCompatibilityAction(LocalPlayer);
        }

        // The street-life actor with this name, or -1.
        int FindActor(string name) =>
            Enumerable.Range(0, sim.World.TownLifeActorCount).FirstOrDefault(i => sim.World.TownLifeActorState(i).Info.Name == name, -1);

        // Puts the player the given distance from the actor, round from its facing by the angle,
        // facing the actor, and lets three frames pass so the hint is current.
        void StandBy(int actor, float distance, float angle)
        {
            // Angle 0 puts the player straight ahead of the actor along its facing, and π would
            // put the player behind it.
            var at = sim.World.TownLifeActorState(actor).At;
            float around = sim.World.TownLifeActorFacing(actor) + angle;
            var spot = at + new Vector3(MathF.Sin(around), 0f, MathF.Cos(around)) * distance;
            var look = at - spot;
            // Placed 0.3 m up and turned to face the actor.
            Teleport(spot + new Vector3(0f, 0.3f, 0f), MathF.Atan2(look.X, look.Z));
            for (var i = 0; i < 3; i++) sim.Update(new FrameInput(), FixedStep);
        }
    }
}
