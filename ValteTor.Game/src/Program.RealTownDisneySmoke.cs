/*
 * Smoke-tests the park part of the real town through the `check` callback, which gets a pass flag
 * and a message for each result. It first checks that the park models and the park region are
 * present. It then walks each path in `DisneyWalks` by feeding `FrameInput` frames to the
 * simulation, steering waypoint by waypoint and side-stepping when stuck. Last, for each listed
 * ride it checks installation, track movement, boarding, being carried and getting off, reusing
 * the shared `sim.World`.
 */
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Walks each park path and boards each park ride.</summary>
    /// <param name="place">puts the player at a world position with this yaw</param>
    private static void RealTownDisneySmoke(Simulation sim, Action<System.Numerics.Vector3, float> place,
        Action<bool, string> check)
    {
        // The park: every disney- model is in the model store and collides.
        var park = BrickRealTownPlan.Buildings;
        // May be null; in that case no park model counts as present and the first check fails.
        var towns = World.RealTownModelBoxes;
        // Counts buildings, so a model placed twice counts twice here but once in the distinct
        // counts below.
        int parkPlaces = BrickRealTownPlan.Buildings.Count(b => b.Model.StartsWith("disney-", StringComparison.Ordinal));
        int parkModels = BrickRealTownPlan.Buildings.Where(b => b.Model.StartsWith("disney-", StringComparison.Ordinal))
            .Select(b => b.Model).Distinct().Count(id => towns is not null && towns.ContainsKey(id));
        int parkModelsWanted = BrickRealTownPlan.Buildings.Where(b => b.Model.StartsWith("disney-", StringComparison.Ordinal))
            .Select(b => b.Model).Distinct().Count();
        // Passes only if at least 40 distinct park models are wanted and every one of them is a
        // key in the model boxes.
        check(parkModelsWanted >= 40 && parkModels == parkModelsWanted,
            $"disney/{parkModels} of {parkModelsWanted} park models stand and collide ({parkPlaces} places)");
        check(BrickRealTownPlan.Regions.Any(r => r.Id == "disneyland"), "disney/the park is a region");
        // Sign that maps a requested `LookYaw` onto the camera's yaw change; 0 means it has not
        // been measured yet, so the first walk measures it.
        float turn = 0;

        // Each path is a list of (x, z) points relative to the town origin, and `y0` is the
        // starting height; the code reads `path[1]`, so a path needs at least two points.
        foreach (var (name, y0, path) in DisneyWalks)
        {
            float ySea = System.Linq.Enumerable.Min(path, p => p.Item1);
            float yLand = System.Linq.Enumerable.Max(path, p => p.Item1);
            float zSea = System.Linq.Enumerable.Min(path, p => p.Item2);
            float zLand = System.Linq.Enumerable.Max(path, p => p.Item2);
            // Loads the path's bounding box with a 24-unit margin on every side before the player
            // is placed in it.
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)ySea - 24, BrickRealTownPlan.OriginZ + (int)zSea - 24,
                BrickRealTownPlan.OriginX + (int)yLand + 24, BrickRealTownPlan.OriginZ + (int)zLand + 24);
            // Starts half a unit above `y0`, facing the second point, then runs 20 idle frames so
            // the player can settle.
            System.Numerics.Vector3 at0 = TownPathPoint(path[0], y0 + 0.5f);
            place(at0, HeadingTowards(at0, TownPathPoint(path[1], y0)));
            for (int frames = 0; frames < 20; frames++)
                sim.Update(default, 1f / 30f);
            // A single frame asking for +0.2 yaw shows which way the camera turns; a change under
            // 0.05 falls back to sign 1.
            if (turn == 0)
            {
                var before = sim.Camera.Yaw;
                sim.Update(new FrameInput { LookYaw = .2f }, 1f / 30f);
                var turned1 = Wrap(sim.Camera.Yaw - before);
                turn = MathF.Abs(turned1) > .05f ? MathF.Sign(turned1) : 1;
            }
            // Sums the horizontal segment lengths, ignoring height.
            float length = 0;
            for (int i = 1; i < path.Length; i++)
                length += System.Numerics.Vector2.Distance(new(path[i - 1].Item1, path[i - 1].Item2), new(path[i].Item1, path[i].Item2));
            // Frame budget: for a 45 m path, 45 / 4.5 = 10 s, × 30 fps = 300, × 1.8 = 540, + 90 =
            // 630 frames.
            int steps = (int)(length / 4.5f * 30 * 1.8f) + 90;
            // `aimed` is the waypoint being steered to, `unmoved` counts side-steps used, and
            // `stepsHere` counts stalled checks after those run out.
            int aimed = 1, stepsHere = 0, unmoved = 0;
            bool reached = false;
            var last = sim.Player.Position;
            System.Numerics.Vector3 destination = TownPathPoint(path[^1], 0);
            float highest = sim.Player.Position.Y;
            for (int step = 0; step < steps && !reached; step++)
            {
                // Skips every waypoint already within 1.2 m horizontally, but never moves past the
                // last one.
                var d = sim.Player.Position;
                while (aimed < path.Length - 1 && FlatDistance(d, TownPathPoint(path[aimed], 0)) < 1.2f) aimed++;
                // Arrival is judged on horizontal distance only, so the 0 height of `destination`
                // does not matter.
                if (FlatDistance(d, destination) < 1.2f)
                {
                    reached = true;
                    break;
                }
                // Signed yaw error wrapped into [-π, π]; for a heading of 3.0 and a yaw of -3.0,
                // 6.0 wraps to about -0.28. Walking needs an error under 0.7, turning is clamped
                // to ±0.6, and jump is held while swimming.
                var diff = Wrap(HeadingTowards(d, TownPathPoint(path[aimed], 0)) - sim.Camera.Yaw);
                // Forward is smoothest; the turn happens in place, never while walking.
                sim.Update(new FrameInput { MoveF = MathF.Abs(diff) < .7f ? 1 : 0, LookYaw = System.Math.Clamp(diff, -.6f, .6f) * turn,
                    Jump = sim.Player.Swimming }, 1f / 30f);
                highest = MathF.Max(highest, sim.Player.Position.Y);
                // Once per 30 frames, one simulated second, progress is measured against the last
                // check.
                if (step % 30 == 29)
                {
                    var now = sim.Player.Position;
                    // Less than 0.15 m in that second counts as stalled.
                    if (System.Numerics.Vector3.Distance(now, last) < .15f)
                    {
                        // The first four stalls each add 30 frames to the budget and side-step for
                        // 15 frames, alternating the side.
                        if (unmoved < 4)
                        {
                            unmoved++;
                            steps += 30;
                            float drift = unmoved % 2 == 1 ? 1 : -1; // sideways until a different way opens
                            for (int toer = 0; toer < 15; toer++)
                                sim.Update(new FrameInput { MoveS = drift, MoveF = .3f }, 1f / 30f);
                        }
                        else if (++stepsHere >= 2) break;
                    }
                    else { stepsHere = 0; }
                    // Any movement clears `stepsHere` but not `unmoved`, so after four side-steps
                    // two stalls in a row end the walk.
                    last = now;
                }
            }
            // On failure the stopping point is reported relative to the town origin.
            var ended = sim.Player.Position;
            check(reached, $"disney/walk {name} ({length:0} m) " + (reached
                ? $"arrives, highest point {highest - y0:0.0} m up"
                : $"stops at {ended.X - BrickRealTownPlan.OriginX:0.0},{ended.Z - BrickRealTownPlan.OriginZ:0.0} y {ended.Y:0.0}"));
        }
        float Wrap(float to)
        {
            // Maps any angle into [-π, π], so steering takes the shorter way round.
            return MathF.IEEERemainder(to, 2 * MathF.PI);
        }
        float FlatDistance(System.Numerics.Vector3 vh, System.Numerics.Vector3 vk)
        {
            // Distance in the X–Z plane; height is ignored.
            return MathF.Sqrt((vh.X - vk.X) * (vh.X - vk.X) + (vh.Z - vk.Z) * (vh.Z - vk.Z));
        }
        // A path point, relative to the town origin, at height y.
        static System.Numerics.Vector3 TownPathPoint((float, float) point, float y) =>
            new(BrickRealTownPlan.OriginX + point.Item1, y, BrickRealTownPlan.OriginZ + point.Item2);
        // The yaw that faces from a towards b, measured from +Z towards +X.
        static float HeadingTowards(System.Numerics.Vector3 a, System.Numerics.Vector3 b) => LaneHeading(a, b);
        // Each ride: installed, running round its track, boardable, and carrying the rider.
        var world = sim.World;
        // Fourteen rides, each checked in turn.
        foreach (string model in new[] {
            "disney-tram", "disney-draaimolen", "disney-theekopjes", "disney-olifanten", "disney-orbiter",
            "disney-piratenschip", "disney-jungle", "disney-stoomboot", "disney-monorail",
            "disney-mijntrein", "disney-ruimteberg", "disney-sprookjesreis", "disney-spoorlijn",
            "disney-kasteelboot"
        })
        {
            // -1 if no building uses the model.
            int index = System.Array.FindIndex(park, b => b.Model == model);
            // Both the building and an entry in the ride table are required; the ride table may be
            // null.
            bool installed = index >= 0 && World.RealTownModelRides is not null &&
                World.RealTownModelRides.ContainsKey(model);
            check(installed, $"disney ride/{model} installed");
            int cell, gate; System.Numerics.Vector3 mount; System.Numerics.Vector3[] pathOfRide;
            if (installed)
            {
                // Loads 60 units around the ride's building before its cars are updated.
                sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)park[index].X - 60,
                    BrickRealTownPlan.OriginZ + (int)park[index].Z - 60,
                    BrickRealTownPlan.OriginX + (int)park[index].X + 60,
                    BrickRealTownPlan.OriginZ + (int)park[index].Z + 60);
                // The first car of the first train is the one followed for travel; its summed
                // movement over 90 s of ride time must exceed 40 m, a test skipped for gliding boats.
                System.Numerics.Vector3 FirstCar() => world.RealTownRideCars.Where(pose => pose.Building == index && pose.Train == 0 && pose.Car == 0)
                    .Select(pose => pose.Position).DefaultIfEmpty().First();
                // If no car pose ever matches, `FirstCar` stays at the zero vector, `travel` stays
                // 0 and the check fails.
                var before = FirstCar();
                float travel = 0;
                for (int frames = 0; frames < 900; frames++)
                {
                    // 900 world ticks of 0.1 s: 90 seconds of the park's clock.
                    world.UpdateRealTownRides(.1f);
                    var now = FirstCar();
                    // Summing per-tick steps counts the whole distance along the track, not net
                    // displacement, so a car that ends where it began still scores.
                    travel += System.Numerics.Vector3.Distance(before, now);
                    before = now;
                }
                // Rides in `Cruise` mode skip the travel check here and the carry check below.
                bool boat = World.RealTownModelRides[model].Mode == World.RealTownRide.Cruise;
                if (!boat) check(travel > 40, $"disney ride/{model} runs round its track ({travel:0} m in 90 s)");
                // Only `mount`, the entrance position, is used afterwards; the return value is
                // ignored.
                world.TryGetRealTownRide(model, out cell, out mount, out pathOfRide);
                bool boardable = false;
                // Advances the park clock for up to 600 s until a ride can be boarded at the
                // entrance.
                for (int frames = 0; frames < 6000 && !boardable; frames++)
                {
                    world.UpdateRealTownRides(.1f);
                    boardable = world.TryFindBoardableRealTownRide(mount, out cell, out gate);
                }
                check(boardable, $"disney ride/{model} can be boarded at its entrance");
                if (boardable)
                {
                    // Stand at the entrance and take a seat.
                    place(mount + new System.Numerics.Vector3(0, .05f, 0), 0);
                    // Three frames at the entrance let the interaction hint appear, which is
                    // recorded before pressing the mount key.
                    for (int frames = 0; frames < 3; frames++)
                        sim.Update(default, 1f / 30f);
                    var t010 = sim.InteractHint;
                    sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
                    check(sim.OnTownRide, $"disney ride/{model} X gets in ({sim.LastCraft}) hint '{t010}'");
                    // Carried along: the seat stays with the player while the tick moves it.
                    float carried = 0;
                    // Null at first, so the first seat sample only sets the starting point.
                    System.Numerics.Vector3? last = null;
                    // At most 2700 frames, 90 s at 30 fps; the loop ends early if the player
                    // leaves the ride or no seat 1 is found.
                    for (int frames = 0; frames < 2700 && sim.OnTownRide; frames++)
                    {
                        sim.Update(default, 1f / 30f);
                        if (!world.TryGetRealTownRideSeat(1, out var at, out _, out bool sits))
                            break;
                        if (last is not null) carried += System.Numerics.Vector3.Distance(last.GetValueOrDefault(), at);
                        last = at;
                        // Step off at a clean stop in the back half.
                        if (frames > 750 && sits) { sim.Update(new FrameInput { MountToggle = true }, 1f / 30f); break; }
                    }
                    // The non-short-circuit `|` lets boats pass whatever distance was carried.
                    check(carried > 2 | boat, $"disney ride/{model} carries the rider ({carried:0} m)");
                    // Ride on until the seat is upright, then get off.
                    for (int frames = 0; frames < 9000 && sim.OnTownRide; frames++)
                    {
                        // Presses the mount key only on frames where seat 1 is found and reports
                        // upright, for up to 9000 frames.
                        sim.Update(new FrameInput { MountToggle = world.TryGetRealTownRideSeat(1, out _, out _,
                            out bool upright) & upright }, 1f / 30f);
                    }
                    // Ten idle frames after getting off, before the next ride is tested.
                    for (int frames = 0; frames < 10; frames++)
                        sim.Update(default(FrameInput), 1f / 30f);
                }
            }
        }
    }
}
