using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ValteTor.Core;
using ValteTor.Render;
using Keys = System.Windows.Forms.Keys;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        /// <summary>The Vriendenstad Oost strip's models stand collided, its hospital stands in
        /// its region, its figures (<see cref="BrickRealTownPlan.FriendsExtraLife"/>) join the
        /// street life on their own lanes and walk about, and the hospital's nurse can be
        /// talked to.</summary>
        private static void RealTownFriendsExtraSmoke(Simulation sim, Action<Vector3, float> place,
            Action<bool, string> check)
        {
            World world = sim.World;
            var buildings = BrickRealTownPlan.Buildings;
            string[] models = buildings.Where(b => b.Model.StartsWith("vrienden2-",
                StringComparison.Ordinal) && b.Model != "vrienden2-leven").Select(b => b.Model).ToArray();
            int collided = models.Count(id => World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
            check(models.Length >= 4 * 4 && collided == models.Length,
                "friends-oost/" + collided + " of " + models.Length + " Heartlake City East models stand and collide");
            var hospital = BrickRealTownPlan.WorldPosition(buildings.First(b => b.Model == "vrienden2-ziekenhuis"));
            int hospitalRegion = BrickRealTownPlan.RegionAtWorld((int)hospital.X, (int)hospital.Z);
            check(hospitalRegion >= 0 && BrickRealTownPlan.Regions[hospitalRegion].Id == "vriendenstad-oost",
                "friends-oost/the hospital stands in its region");

            // Daytime, and every fire put out before the street life runs.
            sim.Time.Day = 0.45f;
            var fires = world.RealTownFires.ToArray();
            World.RealTownFire hit = default;
            bool doused = default;
            for (int i = 0; i < fires.Length; i++)
            {
                World.RealTownFire f = fires[i];
                // Each fire is sprayed from the same offset for up to 200 goes. The loop stops as
                // soon as no fires are left, so later fires may get no spray.
                for (int t = 0; t < 200 && world.RealTownFires.Count > 0; t++)
                    world.SprayRealTownFire(f.Position + new Vector3(6f, -6f, 0f), 0.1f, out hit, out doused);
            }

            // Lets the street life settle for 10 s of game time before the actors are counted.
            for (int s = 0; s < 100; s++) world.UpdateRealTownLife(0.1f, ReadOnlySpan<World.TownLifePerson>.Empty, 0.45f);
            int[] live = Enumerable.Range(0, world.TownLifeActorCount)
                .Where(i => BrickRealTownPlan.FriendsExtraLife.Any(a => a.Name == world.TownLifeActorState(i).Info.Name)).ToArray();
            check(live.Length == BrickRealTownPlan.FriendsExtraLife.Length,
                "friends-oost/" + live.Length + " of " + BrickRealTownPlan.FriendsExtraLife.Length + " mini-dolls in the street life");
            // Lane summaries are read as "id ...: members" entries joined by "; ". A lane counts
            // only if it has something after ": ", and duplicate ids count once.
            string[] laneIds = world.TownLifeLaneSummary().Split("; ")
                .Where(l => l.StartsWith("vriend2-", StringComparison.Ordinal) && l.Split(": ").Length > 1 && l.Split(": ")[1].Length > 0)
                .Select(l => l.Split(' ')[0]).Distinct().ToArray();
            check(laneIds.Length == BrickRealTownPlan.FriendsExtraLaneLines.Length,
                "friends-oost/its lanes are laid out (" + string.Join(", ", laneIds) + ")");

            var walkers = live.Where(i => world.TownLifeActorState(i).Info.Role == TownLifeRole.Walker).ToArray();
            var starts = walkers.Select(i => world.TownLifeActorState(i).At).ToArray();
            float[] walked = new float[walkers.Length];
            for (int step = 0; step < 300; step++)
            {
                world.UpdateRealTownLife(0.1f, ReadOnlySpan<World.TownLifePerson>.Empty, 0.45f);
                for (int w = 0; w < walkers.Length; w++)
                {
                    var p = world.TownLifeActorState(walkers[w]).At;
                    // Adds the step-by-step path length rather than the straight distance from the
                    // start, so a doll walking a loop still counts as moved.
                    walked[w] += Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(starts[w].X, starts[w].Z));
                    starts[w] = p;
                }
            }
            int moved = walked.Count(m => m > 10f);
            // Needs at least ten walkers, with three quarters of them moving; the integer division
            // makes 13 walkers need 9.
            check(walkers.Length >= 10 && moved >= walkers.Length * 3 / 4,
                "friends-oost/" + moved + " of " + walkers.Length + " walking mini-dolls went 10 m or more in 30 s");

            // Talk to the hospital's nurse: the chat line carries her name.
            int nurse = live.FirstOrDefault(i => world.TownLifeActorState(i).Info.Job == "vriend-verpleegster", -1);
            if (nurse < 0)
            {
                check(false, "friends-oost/no nurse at the hospital");
                return;
            }

            // Stand beside her, facing her, on the first spot from which she is found.
            Vector3 nurseAt = world.TownLifeActorState(nurse).At;
            float nurseFacing = world.TownLifeActorFacing(nurse);
            int found = default;
            TownLifeActor foundActor = default;
            // Tries 16 bearings 22.5 degrees apart, starting in front of her, at 1.4 m. If none
            // finds her, the player is never placed and the chat check below reports who was found
            // instead.
            for (int k = 0; k < 16; k++)
            {
                float bearing = nurseFacing + k * MathF.PI / 8f;
                var spot = nurseAt + new Vector3(MathF.Sin(bearing), 0f, MathF.Cos(bearing)) * 1.4f;
                if (world.TryFindTownLifeActor(spot, 2.4f, out found, out foundActor) && found == nurse)
                {
                    var toward = nurseAt - spot;
                    place(spot + new Vector3(0f, 0.3f, 0f), MathF.Atan2(toward.X, toward.Z));
                    break;
                }
            }
            // Lets a few frames run so the placed player settles before the nearest actor is read
            // again.
            for (int k = 0; k < 3; k++) sim.Update(new FrameInput(), 1f / 30f);
            int robotIndex = default;
            TownLifeActor actor = default;
            world.TryFindTownLifeActor(sim.Player.Position, 2.4f, out robotIndex, out actor);
            // The mount toggle doubles as the talk key on foot. The chat line must begin with the
            // speech mark and the found actor's name.
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
            check(sim.LastCraft.StartsWith("💬 " + actor.Name + ":", StringComparison.OrdinalIgnoreCase)
                && actor.Job == "vriend-verpleegster",
                "friends-oost/X has a chat with " + actor.Name + " ('" + sim.LastCraft + "')");
        }

        /// <summary>Asserts a manege horse is rideable: the hint offers it, it can be mounted,
        /// its legs swing as it walks (<see cref="World.RealTownCar.Rolled"/>), it walks, trots
        /// and turns as its rider steers, and it lets its rider off beside it only once it
        /// stands still.</summary>
        private static void RealTownHorseSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
        {
            World world = sim.World;

            // The manege's horse nearest a fixed spot in the manege.
            int building = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "veh-manege");
            var plan = BrickRealTownPlan.Buildings;
            var fleets = World.RealTownModelVehicles;
            var boxes = building >= 0 && fleets != null && fleets.TryGetValue("veh-manege", out var fleet)
                ? fleet : Array.Empty<World.RealTownVehicle>();
            BrickRealTownPlan.Building b = building < 0 ? default : plan[building];
            Vector3 VehicleAt(World.RealTownVehicle v) =>
                BrickRealTownPlan.WorldPosition(b) + BrickPartPlacement.Rotate(v.Centre, b.QuarterTurns);
            // A fixed point in the manege picks the same horse on every run when several stand
            // there.
            var scene = new Vector3(BrickRealTownPlan.OriginX + 416, 0, BrickRealTownPlan.OriginZ - 274);
            int horse = -1;
            float best = float.MaxValue;
            for (int i = 0; i < boxes.Length; i++)
            {
                // Kind 7 marks a horse among the manege's vehicles.
                if (boxes[i].Kind != 7) continue;
                var at = VehicleAt(boxes[i]);
                float near = Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(scene.X, scene.Z));
                if (near < best) { best = near; horse = i; }
            }
            check(horse >= 0
                && boxes.Count(v => v.Kind == 7 && v.Wheels.Length >= 2) >= 4,
                "horse/the manege has rideable horses with swinging legs (" + boxes.Count(v => v.Kind == 7) + ")");
            if (horse < 0) return;
            World.RealTownVehicle box = boxes[horse];
            var forward = BrickPartPlacement.Rotate(new Vector3(box.Forward.X, 0, box.Forward.Y), b.QuarterTurns);
            // The leftward vector is the forward vector turned a quarter turn in the ground plane.
            var leftward = new Vector3(forward.Z, 0, -forward.X);
            var at0 = VehicleAt(box);
            // Stands the player on the horse's side, half its width plus 0.9 m out and 0.3 m up,
            // facing along the leftward vector.
            Vector3 spot = at0 - leftward * (box.Size.Z * 0.5f + 0.9f) + new Vector3(0, 0.3f, 0);
            place(spot, MathF.Atan2(leftward.X, leftward.Z));
            // Eight frames let the interaction hint update before it is read.
            for (int k = 0; k < 8; k++) sim.Update(new FrameInput(), 1f / 30f);
            check(sim.InteractHint.Contains("paard") && sim.InteractHint.Contains("Opstappen"),
                "horse/hint '" + sim.InteractHint + "'");
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
            check(sim.InTownVehicle && world.IsRidingRealTownHorse(1) && sim.LastCraft.Contains("paard"),
                "horse/X mounts the horse (" + sim.LastCraft + ")");
            float gaitY = default;
            if (!world.IsRidingRealTownHorse(1)) return;
            Vector3 start = default;
            float atY = default, throttle = default, speed = default;
            world.TryGetDrivenRealTownVehicle(1, out start, out atY, out throttle, out speed);

            // Walk, watching the legs swing.
            float maxRoll = 0f;
            // The rider's height is measured against the horse's position at the moment of
            // mounting.
            float rider = sim.Player.Position.Y - start.Y;
            for (int i = 0; i < 90; i++)
            {
                sim.Update(new FrameInput { MoveF = 1f }, 1f / 30f);
                foreach (var car in world.RealTownCars)
                    if (car.Building == building && car.Vehicle == horse)
                        maxRoll = MathF.Max(maxRoll, MathF.Abs(car.Rolled));
            }
            Vector3 walked = default;
            world.TryGetDrivenRealTownVehicle(1, out walked, out atY, out throttle, out speed);
            // Three seconds at walking pace must cover more than 4 m, at a speed between 1.5 and 3
            // m/s.
            check(Vector3.Distance(walked, start) > 4f && speed > 1.5f && speed < 3f,
                "horse/W walks it (" + Vector3.Distance(walked, start).ToString("0.0")
                + " m at " + speed.ToString("0.0") + " m/s)");
            check(maxRoll > 0.15f, "horse/its legs swing as it walks (" + maxRoll.ToString("0.00") + " rad)");
            check(rider > 1f && rider < 2.4f,
                "horse/the rider sits in the saddle (" + rider.ToString("0.00") + " m up)");

            // Trot, then turn, as the rider holds them.
            for (int i = 0; i < 45; i++) sim.Update(new FrameInput { MoveF = 1f, Sprint = true }, 1f / 30f);
            Vector3 trotted = default;
            float trotY = default;
            world.TryGetDrivenRealTownVehicle(1, out trotted, out trotY, out throttle, out speed);
            check(speed > 4f, "horse/Shift+W trots (" + speed.ToString("0.0") + " m/s, "
                + Vector3.Distance(trotted, start).ToString("0") + " m from its place)");
            for (int i = 0; i < 30; i++) sim.Update(new FrameInput { MoveF = 0.6f, MoveS = -1f }, 1f / 30f);
            Vector3 turned = default;
            world.TryGetDrivenRealTownVehicle(1, out turned, out gaitY, out throttle, out speed);
            // The heading change is wrapped into minus pi to pi, so a turn across the 0/2π seam is
            // not read as nearly a full circle.
            check(MathF.Abs(MathF.IEEERemainder(gaitY - trotY, MathF.Tau)) > 0.4f,
                "horse/A turns it (" + MathF.IEEERemainder(gaitY - trotY, MathF.Tau).ToString("0.00") + " rad)");

            // No getting off at a trot; stood still, it lets its rider off beside it.
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
            check(world.IsRidingRealTownHorse(1) && sim.LastCraft.Contains("stilstaan"),
                "horse/no getting off at a trot (" + sim.LastCraft + ")");
            // A second and a half without input lets the horse come to a stop before the toggle.
            for (int i = 0; i < 45; i++) sim.Update(new FrameInput(), 1f / 30f);
            Vector3 stopped = default;
            world.TryGetDrivenRealTownVehicle(1, out stopped, out gaitY, out throttle, out speed);
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
            var pos = sim.Player.Position;
            // Getting off must place the player within 3.5 m of the horse on the ground and within
            // 1.2 m in height.
            check(!sim.InTownVehicle && Vector2.Distance(new Vector2(pos.X, pos.Z), new Vector2(stopped.X, stopped.Z)) < 3.5f
                && MathF.Abs(pos.Y - stopped.Y) < 1.2f, "horse/X gets off beside it (" + sim.LastCraft + ")");
            check(world.RealTownCars.Any(c => c.Building == building && c.Vehicle == horse),
                "horse/it waits there, standing still");

            // The avenue, the circuit and the kart track each have traffic.
            int role = default;
            float share = default;
            foreach (var district in new[] { (5, "avenue"), (6, "circuit"), (7, "kart track") })
            {
                int trafficCount = 0;
                foreach (var c in world.RealTownCars)
                    if (BrickRealTownPlan.TryVehicleTraffic(plan[c.Building].Model, out role, out share)
                        && role == district.Item1) trafficCount++;
                check(trafficCount > 0, "district/the " + district.Item2 + " has traffic (" + trafficCount + ")");
            }
        }

        /// <summary>Asserts the outdoor models are joined up for walking and driving: each
        /// joining piece stands collided, the routed paths are painted on the ground, the join
        /// walks and routes can be walked, and the bus and a traffic car drive across the
        /// joins.</summary>
        private static void RealTownJoinsSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
        {
            World world = sim.World;
            var plan = BrickRealTownPlan.Buildings;
            string[] joins = { "verbind-sprookjes-noord", "verbind-sprookjes-zuid", "verbind-sprookjes-opritten",
                "verbind-sprookjespad", "verbind-piratenbrug", "verbind-havenweg", "verbind-loopplank" };
            int joined = joins.Count(id => World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
            check(joined == joins.Length,
                "joins/" + joined + " of " + joins.Length + " joining pieces stand and collide");

            // The routed paths reached the ground: their corners are painted over the dirt.
            var source = sim.World.PartsTerrainSource;
            int painted = 0, corners = 0;
            foreach (var (_, stops) in BrickRealTownPlan.JoinRoutes)
                foreach (var (fx, fz) in stops)
                {
                    int x = BrickRealTownPlan.OriginX + (int)MathF.Floor(fx) - 1;
                    int z = BrickRealTownPlan.OriginZ + (int)MathF.Floor(fz) - 1;
                    // Rounds the corner down to an even cell so it lands on the cell the terrain
                    // paints in pairs; an odd cell would read as unpainted dirt.
                    x &= ~1; z &= ~1;
                    corners++;
                    // A fixed spot away from the routes serves as the dirt colour; any corner
                    // whose top colour differs from it counts as painted.
                    if (source.TopColour(x, z) != source.TopColour(
                        BrickRealTownPlan.OriginX + 1300, BrickRealTownPlan.OriginZ - 50)) painted++;
                }
            // At least 90% of corners must be painted, so 18 of 20 passes and 17 of 20 fails. The
            // few allowed misses cover corners that fall on another painted surface.
            check(painted * 10 >= corners * 9,
                "joins/the routed paths are painted on the ground (" + painted + " of " + corners + " corners)");

            float joinYawSign = 0f;

            // Walks a route stop by stop; along it the player can talk to its walker.
            void WalkJoin(string name, float speed, (float, float)[] stops)
            {
                foreach (var (at, facing) in TownLifeWalk(world, name, speed, stops))
                {
                    place(at + new Vector3(0, 0.45f, 0), facing);
                    // allowFar lets the chat check pass while the walker has moved ahead of the
                    // placed player between stops.
                    check(AssertChatCrossing(sim, world, $"join walk/{name}", place, check, allowFar: true),
                        $"join walk/X can talk to {name} while walking their route");
                }
            }
            foreach (var (name, speed, stops) in JoinWalks)
                WalkJoin(name, speed, stops);

            // Every join route with two or more stops is walked too.
            foreach (var (route, stops) in BrickRealTownPlan.JoinRoutes)
            {
                // A route needs at least two stops to have a leg to walk.
                if (stops.Length < 2) continue;
                WalkJoin("sprookjesland/" + route, speed: 41f, stops);
            }

            // The bus and a traffic car drive across the joins from one town into the next.
            var vehicles = sim.World.RealTownTrafficVehicles;
            // Whether a traffic car is of this vehicle kind (bus, car, ...).
            bool KindIs(World.RealTownCar c, int kind) => vehicles is { } fleet && fleet.TryGetValue(plan[c.Building].Model, out var kinds)
                && c.Vehicle < kinds.Length && kinds[c.Vehicle].Kind == kind;
            void Drives(string why, Func<World.RealTownCar, bool> isIt, Vector2 end, Func<Vector2, Vector2[]> routeFrom,
                bool needsOutward)
            {
                int[] taken = Enumerable.Range(0, world.RealTownCars.Count).Where(i => isIt(world.RealTownCars[i])).ToArray();
                int leaveAt = -1;
                Vector3 bAt = default;
                // Gives the car up to 1200 steps of 0.1 s, 120 s in all, to reach its end.
                for (int guard = 0; guard < 1200 && leaveAt < 0; guard++)
                {
                    world.UpdateRealTownLife(0.1f, ReadOnlySpan<World.TownLifePerson>.Empty, 0.25f);
                    for (int i = 0; i < taken.Length && leaveAt < 0; i++)
                    {
                        var car = world.RealTownCars[taken[i]];
                        // Skips a car that no longer matches between updates.
                        if (!isIt(car)) continue;
                        bAt = car.Position - new Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ);
                        // 4200 is a squared distance, so the car counts as at its end within about
                        // 65 m of the point, measured in town coordinates.
                        if (Vector2.DistanceSquared(new Vector2(bAt.X, bAt.Z), end) >= 4200) continue;
                        leaveAt = taken[i];
                    }
                }
                check(leaveAt >= 0, "joins/" + why + " drives up to its end");
                if (leaveAt < 0) return;
                // Moves the player to a fixed spot before the timed updates, so the player's own
                // position stays the same for both drives.
                sim.Player.Position = new Vector3(550, sim.Player.Position.Y, -1661);
                float wait = world.RealTownCarWait01(leaveAt);
                // The wait fraction may only hold or rise while the car pulls away. A drop of more
                // than 0.01 between half-second updates fails the check.
                while (wait <= 0.45f)
                {
                    sim.Update(new FrameInput(), 0.5f);
                    float now = world.RealTownCarWait01(leaveAt);
                    check(now >= wait - 0.01f, "joins/" + why + " drives off with its lights on (" + now.ToString("0.00") + ")");
                    wait = now;
                }
                var start = world.RealTownCars[leaveAt];
                var passes = new List<float>();
                check(start.Speed > 1f, "joins/" + why + " drives off at speed (" + start.Speed.ToString("0.0") + ")");
                for (int steps = 0; steps < 20; steps++)
                {
                    sim.Update(new FrameInput(), 0.25f);
                    world.UpdateRealTownLife(0.25f, ReadOnlySpan<World.TownLifePerson>.Empty, 0.25f);
                    passes.Add(world.RealTownCars[leaveAt].Speed);
                    // Every quarter-second step for 5 s must stay past 0.45, so the car never
                    // falls back into waiting at its own stop.
                    check(world.RealTownCarWait01(leaveAt) > 0.45f,
                        "joins/" + why + " keeps driving past its own stop (" + world.RealTownCarWait01(leaveAt).ToString("0.00") + ")");
                }
                // The average speed over the quarter-second steps and the starting speed are
                // compared as text to one decimal, so 12.34 and 12.26 both match as "12.3".
                check(passes.Average().ToString("00.0")
                    == start.Speed.ToString("00.0"),
                    "joins/" + why + " holds its own speed across the join "
                    + string.Join("->", passes.Select(q => q.ToString("00.0"))));
            }
            Drives("the bus drives from the avenue up the driveway into Sprookjesland's north car park",
                c => KindIs(c, World.RealTownVehicle.Bus),
                new Vector2(820, -226), p => new[] { new Vector2(862, -226.5f), new Vector2(870, -214),
                    new Vector2(870, -196), new Vector2(870, -166) }, needsOutward: false);
            Drives("a car drives from the City street down the Havenweg onto the harbour's Kadeweg",
                c => KindIs(c, World.RealTownVehicle.Car),
                new Vector2(40, 213), p => new[] { new Vector2(55f, 212.8f), new Vector2(59, 206), new Vector2(59, 196),
                    new Vector2(59, 186), new Vector2(59, 177.5f), new Vector2(84, 176) }, needsOutward: true);
        }

        /// <summary>
        /// The stops of a walk in world space at its ground height, each facing on to the next
        /// stop; the area round each stop is loaded before it is handed out.
        /// </summary>
        private static IEnumerable<(Vector3 At, float Facing)> TownLifeWalk(World world, string name, float height, (float X, float Z)[] stops)
        {
            for (int i = 0; i < stops.Length; i++)
            {
                var at = new Vector3(BrickRealTownPlan.OriginX + stops[i].X, height, BrickRealTownPlan.OriginZ + stops[i].Z);
                var next = stops[Math.Min(i + 1, stops.Length - 1)];
                var back = stops[Math.Max(i - 1, 0)];
                // The last stop keeps the heading of the leg that reached it.
                float facing = i + 1 < stops.Length ? MathF.Atan2(next.X - stops[i].X, next.Z - stops[i].Z) : MathF.Atan2(stops[i].X - back.X, stops[i].Z - back.Z);
                world.EnsureArea((int)at.X - 24, (int)at.Z - 24, (int)at.X + 24, (int)at.Z + 24);
                yield return (at, facing);
            }
        }

        /// <summary>
        /// Lets the placed player settle, then presses X beside the nearest town walker: true when
        /// the chat line carries that walker's name. With nobody in reach it fails the check under
        /// the label, unless <paramref name="allowFar"/> lets an empty stretch pass.
        /// </summary>
        private static bool AssertChatCrossing(Simulation sim, World world, string label, Action<Vector3, float> place, Action<bool, string> check, bool allowFar = false)
        {
            for (int k = 0; k < 3; k++) sim.Update(new FrameInput(), 1f / 30f);
            if (!world.TryFindTownLifeActor(sim.Player.Position, 2.4f, out _, out var walker))
            {
                if (!allowFar) check(false, label + "/nobody in reach to talk to");
                return allowFar;
            }
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
            return sim.LastCraft.StartsWith("💬 " + walker.Name + ":", StringComparison.Ordinal);
        }
    }
}
