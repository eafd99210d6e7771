/*
 * Two smoke tests drive a live Simulation through the Toverwereld and the winter village, and
 * report every finding through the `check` callback as a pass flag and a message. Each test first
 * checks static data: the distinct model ids against World.RealTownModelBoxes, the region, and
 * terrain heights. It then walks each scripted route with per-frame steering input, tries one
 * interaction by pressing X, and runs each ride, boards it and rides it. Everything happens on the
 * one shared simulation, so each step starts from where `place` and the previous step left the
 * player.
 */
using System;
using System.Linq;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Runs the Toverwereld checks in a fixed order; `place` moves the player to a position and
    /// heading, and `check` records one pass or fail with its message.
    /// </summary>
    private static void RealTownToverSmoke(Simulation sim,
        Action<System.Numerics.Vector3, float> place, Action<bool, string> check)
    {
        var (ox, oz) = (BrickRealTownPlan.OriginX, BrickRealTownPlan.OriginZ);
        // The Toverwereld region of `BrickRealTownPlan.cs`: every model stands and collides, the lake
        // holds water and the castle stands on its hill, each route in ToverWalks is walked, the
        // Sorting Hat gives a house, the cast is out on its timetable, and the rides run and carry a rider.
        BrickRealTownPlan.Building[] buildings = BrickRealTownPlan.Buildings;
        // Several buildings can share one model, so Distinct counts each id once; the Ordinal
        // comparison keeps the prefix match independent of culture.
        string[] modelIds = buildings.Where(b => b.Model.StartsWith("tover-", StringComparison.Ordinal))
            .Select(b => b.Model).Distinct().ToArray();
        // A model counts as standing only when it has an entry in the collision-box table; a null
        // table makes the count zero.
        int stands = modelIds.Count(id => World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
        // This passes only with at least 25 distinct ids and every one of them standing, so 30 ids
        // with 29 boxes fails.
        check(modelIds.Length >= 25 && stands == modelIds.Length,
            $"tover/{stands} of {modelIds.Length} Toverwereld models stand and collide");
        check(BrickRealTownPlan.ToverwereldRegion >= 0, "tover/the Toverwereld is a region");
        // The lake bed height only appears in the message; the lake part of the check rests on
        // HasWater alone.
        int lakeBed = sim.World.PartsTerrainSource.SurfaceBlock(ox + 1160, oz + 405);
        int hill = sim.World.PartsTerrainSource.SurfaceBlock(ox + 1166, oz + 540);
        // The castle hill must be exactly block 56, so any change to the terrain there fails this
        // check.
        check(sim.World.PartsTerrainSource.HasWater(ox + 1160, oz + 405) && hill == 56,
            $"tover/the lake holds water (bed {lakeBed}) and the castle stands on its hill ({hill})");
        // Zero means the sign of the look input has not been measured yet; it is measured once and
        // then used for every walk.
        float turnSign = 0f;
        foreach (var (to, toY, path) in ToverWalks)
        {
            float minX = path.Min(p => p.X), maxX = path.Max(p => p.X);
            float minZ = path.Min(p => p.Z), maxZ = path.Max(p => p.Z);
            // Loads the route's bounding box with a 24-block margin on each side, so there is
            // ground and collision along the whole walk before the player is placed.
            sim.World.EnsureArea(ox + (int)minX - 24, oz + (int)minZ - 24, ox + (int)maxX + 24, oz + (int)maxZ + 24);
            // The start is half a block above the route height so the player settles onto the
            // ground, facing path[1]; every route needs at least two points.
            var p = TownPoint(path[0], toY + 0.5f, ox, oz);
            place(p, LaneHeading(p, TownPoint(path[1], toY, ox, oz)));
            // Twenty frames of 1/30 s, about two thirds of a second, with no input let the player
            // land before steering starts.
            for (int i = 0; i < 20; i++) sim.Update(default, 1f / 30f);
            // A single LookYaw of 0.2 shows which way the camera turns; if yaw falls by 0.1, sgn
            // is -0.1 and turnSign becomes -1, so later look input is flipped to cut the heading
            // error. A change under 0.05 keeps the default of +1.
            if (turnSign == 0f)
            {
                float y0 = sim.Camera.Yaw;
                sim.Update(new FrameInput { LookYaw = 0.2f }, 1f / 30f);
                // IEEERemainder brings the difference into [-π, π], so a turn across the 0/2π seam
                // reads as a small angle and not as almost a full circle.
                float sgn = Wrap(sim.Camera.Yaw - y0);
                turnSign = Math.Abs(sgn) > 0.05f ? Math.Sign(sgn) : 1f;
            }
            // Route length is measured on the ground plane only and is used just to size the frame
            // budget.
            float length = 0f;
            for (int i = 1; i < path.Length; i++)
                length += System.Numerics.Vector2.Distance(
                    new(path[i - 1].X, path[i - 1].Z), new(path[i].X, path[i].Z));
            // The budget assumes 4.5 m/s at 30 frames a second, adds 80% slack and 90 extra
            // frames; a 45 m route gets roughly 540 + 90 = 630 frames, about 21 s.
            int maxFrames = (int)(length / 4.5f * 30f * 1.8f) + 90;
            // `leg` is the index of the point being steered toward and starts at 1 because path[0]
            // is the start.
            int leg = 1, switchbacks = 0, stuckFrames = 0;
            bool arrived = false;
            System.Numerics.Vector3 last = sim.Player.Position;
            var goal = TownPoint(path[^1], 0f, ox, oz);
            float highest = sim.Player.Position.Y;
            for (int frame = 0; frame < maxFrames && !arrived; frame++)
            {
                var here = sim.Player.Position;
                while (leg < path.Length - 1 && FlatDistance(here, TownPoint(path[leg], 0f, ox, oz)) < 1.2f) leg++;
                // Arrival ignores height, so a player standing 1 m from the goal on a ledge above
                // it still counts.
                if (FlatDistance(here, goal) < 1.2f) { arrived = true; break; }
                float turn = Wrap(LaneHeading(here, TownPoint(path[leg], 0f, ox, oz)) - sim.Camera.Yaw);
                // The player moves forward only while the heading error is under 0.7 rad and
                // otherwise turns on the spot; look input is capped at 0.6 per frame, and Jump is
                // held only while swimming.
                sim.Update(new()
                {
                    MoveF = MathF.Abs(turn) < 0.7f ? 1f : 0f,
                    LookYaw = Math.Clamp(turn, -0.6f, 0.6f) * turnSign,
                    Jump = sim.Player.Swimming
                }, 1f / 30f);
                highest = MathF.Max(highest, sim.Player.Position.Y);
                // Once a second, on every 30th frame, the position is compared with the one from a
                // second earlier; less than 0.15 m of movement counts as stuck.
                if (frame % 30 == 29)
                {
                    var now = sim.Player.Position;
                    if (System.Numerics.Vector3.Distance(now, last) < 0.15f)
                    {
                        // The first four stalls each strafe for 15 frames, to one side on odd
                        // tries and the other on even tries, with a little forward input, and add
                        // 30 frames to the budget. After that, two stalled seconds in a row end
                        // the walk; the switchback count is never reset.
                        if (switchbacks < 4)
                        {
                            switchbacks++; maxFrames += 30;
                            float dir = switchbacks % 2 == 1 ? 1 : -1;
                            for (int k = 0; k < 15; k++)
                                sim.Update(new() { MoveS = dir, MoveF = 0.3f }, 1f / 30f);
                        }
                        else if (++stuckFrames >= 2) break;
                    }
                    else stuckFrames = 0;
                    // `last` is refreshed at every one-second sample, whether or not the player
                    // moved.
                    last = now;
                }
            }
            var final = sim.Player.Position;
            // On success the message gives the highest point above the route's start height; on
            // failure it gives the stop point relative to the region origin.
            check(arrived, $"tover/walk {to} ({length:0} m) {(arrived ? $"arrives, highest point {highest - toY:0.0} m up" : $"stops at {final.X - ox:0.0},{final.Z - oz:0.0} y {final.Y:0.0}")}");
        }
        static float Wrap(float a) => MathF.IEEERemainder(a, 2 * MathF.PI);
        // Distance on the ground plane only; the Y difference is ignored.
        static float FlatDistance(System.Numerics.Vector3 a, System.Numerics.Vector3 b) =>
            MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        // A route point of the region at height y; routes are written relative to the region origin.
        static System.Numerics.Vector3 TownPoint((float X, float Z) at, float y, int ox, int oz) => new(ox + at.X, y, oz + at.Z);
        // The Sorting Hat: X at the hat chooses a house.
        place(new System.Numerics.Vector3(ox + 1185f, 57.6f, oz + 518), MathF.PI / 2);
        for (int i = 0; i < 20; i++) sim.Update(default, 1f / 30f);
        // The hint is read before X is pressed, so it shows what was offered rather than the state
        // afterward.
        string hatHint = sim.TownInteractionHint(1);
        // MountToggle is the X press; the result of the interaction is read from LastCraft.
        sim.Update(new() { MountToggle = true }, 1f / 30f);
        // Both the hint and the result must name the Sorteerhoed; a null hint fails here before
        // Contains is called.
        check(hatHint != null && hatHint.Contains("Sorteerhoed") && sim.LastCraft.Contains("Sorteerhoed"),
            $"tover/the Sorting Hat chooses a house ({sim.LastCraft}) hint '{hatHint}'");
        // The cast lives its timetable: at least half the students, professors and Hagrid are out.
        var lifeWorld = sim.World;
        // Only life actors whose Job has the "tover-" prefix are counted, and the third element of
        // each actor's state is its inside flag.
        int actorCount = lifeWorld.TownLifeActorCount, outs = 0, toverStudents = 0;
        for (int i = 0; i < actorCount; i++)
        {
            var (actor, _, inside, _) = lifeWorld.TownLifeActorState(i);
            if (actor.Job.StartsWith("tover-", StringComparison.Ordinal))
            {
                toverStudents++;
                if (!inside) outs++;
            }
        }
        // The count must match ToverLife exactly, and "half" uses integer division, so 9 actors
        // need at least 4 outside.
        check(toverStudents == BrickRealTownPlan.ToverLife.Length && outs >= toverStudents / 2,
            $"tover/{outs} of {toverStudents} students, professors and Hagrid are out");
        // The train, the boats and the broomstick flight.
        foreach (string modelId in new[] { "tover-trein", "tover-bootjes", "tover-bezemvlucht" })
        {
            // The first building using the model is used; FindIndex gives -1 when none does.
            int b = Array.FindIndex(buildings, x => x.Model == modelId);
            bool found = b >= 0 && World.RealTownModelRides != null && World.RealTownModelRides.ContainsKey(modelId);
            check(found, $"tover ride/{modelId} installed");
            if (!found) continue;
            // Loads an area of ±90 blocks in X and ±170 in Z around the ride's building before the
            // ride is advanced.
            lifeWorld.EnsureArea(ox + (int)buildings[b].X - 90, oz + (int)buildings[b].Z - 170,
                ox + (int)buildings[b].X + 90, oz + (int)buildings[b].Z + 170);
            // The ride is followed by the first car of its first train.
            System.Numerics.Vector3 RidePos() => lifeWorld.RealTownRideCars.Where(pose => pose.Building == b && pose.Train == 0 && pose.Car == 0)
                .Select(pose => pose.Position).DefaultIfEmpty().First();
            // When no car matches, RidePos gives the zero vector through DefaultIfEmpty.
            var lastPos = RidePos();
            float travelled = 0f;
            // 900 steps of 0.1 s advance the rides directly by 90 s without stepping the
            // simulation, adding up the straight-line movement of the lead car between samples.
            for (int i = 0; i < 900; i++)
            {
                lifeWorld.UpdateRealTownRides(0.1f);
                var now = RidePos(); travelled += System.Numerics.Vector3.Distance(lastPos, now); lastPos = now;
            }
            check(travelled > 40f, $"tover ride/{modelId} runs round its track ({travelled:0} m in 90 s)");
            // The return value is not checked; only the entrance position is used.
            lifeWorld.TryGetRealTownRide(modelId, out _, out var entrance, out _);
            bool boardable = false;
            // The rides are advanced for up to 6000 steps, 600 s of ride time, until a car can be
            // boarded at the entrance.
            for (int i = 0; i < 6000 && !boardable; i++)
            {
                lifeWorld.UpdateRealTownRides(0.1f);
                boardable = lifeWorld.TryFindBoardableRealTownRide(entrance, out _, out _);
            }
            check(boardable, $"tover ride/{modelId} can be boarded at its entrance");
            if (!boardable) continue;
            // The player is put 0.05 above the entrance with heading 0 and given three frames to
            // settle before X.
            place(entrance + new System.Numerics.Vector3(0, 0.05f, 0), 0);
            for (int i = 0; i < 3; i++) sim.Update(default, 1f / 30f);
            string rideHint = sim.InteractHint;
            sim.Update(new() { MountToggle = true }, 1f / 30f);
            check(sim.OnTownRide, $"tover ride/{modelId} X gets in ({sim.LastCraft}) hint '{rideHint}'");
            float moved = 0f; System.Numerics.Vector3? prevSeat = null;
            // Rides for at most 2700 frames, 90 s, adding up how far seat 1 moves; the loop ends
            // if the seat can no longer be found or the player is off the ride.
            for (int i = 0; i < 2700 && sim.OnTownRide; i++)
            {
                sim.Update(default, 1f / 30f);
                if (!lifeWorld.TryGetRealTownRideSeat(1, out var seatNow, out _, out var despawned)) break;
                if (prevSeat.HasValue) moved += System.Numerics.Vector3.Distance(prevSeat.Value, seatNow);
                prevSeat = seatNow;
                // Before frame 750 a despawned seat is ignored, so short rides still get to carry
                // the rider some distance.
                if (i > 750 && despawned)
                {
                    // Past 25 s a ride whose seat is gone is left with X.
                    sim.Update(new() { MountToggle = true }, 1f / 30f);
                    break;
                }
            }
            check(moved > 2f, $"tover ride/{modelId} carries the rider ({moved:0} m)");
            // Up to 9000 frames, 300 s, press X only on frames when the seat has despawned, so the
            // next ride in the list starts with the player on foot.
            for (int i = 0; i < 9000 && sim.OnTownRide; i++)
                sim.Update(new() { MountToggle = lifeWorld.TryGetRealTownRideSeat(1, out _, out _, out var despawned) && despawned }, 1f / 30f);
            for (int i = 0; i < 10; i++) sim.Update(default, 1f / 30f);
        }
    }

    // Winter village: every model stands and collides, the village is flat at 60 and the slope
    // climbs, each route in WinterWalks is walked, Santa's sign gives a present and a star, and
    // the rides run and carry a rider.
    private static void RealTownWinterSmoke(Simulation sim,
        Action<System.Numerics.Vector3, float> place, Action<bool, string> check)
    {
        BrickRealTownPlan.Building[] buildings = BrickRealTownPlan.Buildings;
        string[] modelIds = buildings.Where(b => b.Model.StartsWith("winter-", StringComparison.Ordinal))
            .Select(b => b.Model).Distinct().ToArray();
        int stands = modelIds.Count(id => World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
        check(modelIds.Length >= 25 && stands == modelIds.Length,
            $"winter/{stands} of {modelIds.Length} winter village models stand and collide");
        // The winter village is found by its region Id "winterdorp", not by a stored index.
        check(BrickRealTownPlan.Regions.Any(r => r.Id == "winterdorp"), "winter/the winter village is a region");
        var terrain = sim.World.PartsTerrainSource;
        // The village floor must be exactly block 60 and the slope sample at least 95; both points
        // lie at negative Z offsets from the town origin.
        int flat = terrain.SurfaceBlock(BrickRealTownPlan.OriginX + 560, BrickRealTownPlan.OriginZ - 578);
        int steep = terrain.SurfaceBlock(BrickRealTownPlan.OriginX + 620, BrickRealTownPlan.OriginZ - 838);
        check(flat == 60 && steep >= 95, $"winter/the village is flat at 60 and the slope climbs to {steep}");
        // This test measures its own look sign, separately from the Toverwereld test, on its first
        // walk.
        float turnSign = 0f;
        foreach (var (to, toY, path) in WinterWalks)
        {
            float minX = path.Min(p => p.X), maxX = path.Max(p => p.X);
            float minZ = path.Min(p => p.Z), maxZ = path.Max(p => p.Z);
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)minX - 24, BrickRealTownPlan.OriginZ + (int)minZ - 24,
                BrickRealTownPlan.OriginX + (int)maxX + 24, BrickRealTownPlan.OriginZ + (int)maxZ + 24);
            var p = Pt(path[0], toY + 0.5f);
            place(p, LaneHeading(p, Pt(path[1], toY)));
            for (int i = 0; i < 20; i++) sim.Update(default, 1f / 30f);
            if (turnSign == 0f)
            {
                float y0 = sim.Camera.Yaw;
                sim.Update(new FrameInput { LookYaw = 0.2f }, 1f / 30f);
                float sgn = Wrap(sim.Camera.Yaw - y0);
                turnSign = Math.Abs(sgn) > 0.05f ? Math.Sign(sgn) : 1f;
            }
            float length = 0f;
            for (int i = 1; i < path.Length; i++)
                length += System.Numerics.Vector2.Distance(
                    new(path[i - 1].X, path[i - 1].Z), new(path[i].X, path[i].Z));
            // The same frame budget as the Toverwereld walks; this walk tracks no peak height.
            int maxFrames = (int)(length / 4.5f * 30f * 1.8f) + 90;
            int leg = 1, switchbacks = 0, stuckFrames = 0;
            bool arrived = false;
            System.Numerics.Vector3 last = sim.Player.Position;
            var goal = Pt(path[^1], 0f);
            for (int frame = 0; frame < maxFrames && !arrived; frame++)
            {
                var here = sim.Player.Position;
                while (leg < path.Length - 1 && FlatDistance(here, Pt(path[leg], 0f)) < 1.2f) leg++;
                if (FlatDistance(here, goal) < 1.2f) { arrived = true; break; }
                float turn = Wrap(LaneHeading(here, Pt(path[leg], 0f)) - sim.Camera.Yaw);
                sim.Update(new()
                {
                    MoveF = MathF.Abs(turn) < 0.7f ? 1f : 0f,
                    LookYaw = Math.Clamp(turn, -0.6f, 0.6f) * turnSign,
                    Jump = sim.Player.Swimming
                }, 1f / 30f);
                if (frame % 30 == 29)
                {
                    var now = sim.Player.Position;
                    if (System.Numerics.Vector3.Distance(now, last) < 0.15f)
                    {
                        if (switchbacks < 4)
                        {
                            switchbacks++; maxFrames += 30;
                            float dir = switchbacks % 2 == 1 ? 1 : -1;
                            for (int k = 0; k < 15; k++)
                                sim.Update(new() { MoveS = dir, MoveF = 0.3f }, 1f / 30f);
                        }
                        else if (++stuckFrames >= 2) break;
                    }
                    else stuckFrames = 0;
                    last = now;
                }
            }
            var final = sim.Player.Position;
            check(arrived, $"winter/walk {to} ({length:0} m) {(arrived ? "arrives" : $"stops at {final.X - BrickRealTownPlan.OriginX:0.0},{final.Z - BrickRealTownPlan.OriginZ:0.0} y {final.Y:0.0}")}");
        }
        static float Wrap(float a) => MathF.IEEERemainder(a, 2 * MathF.PI);
        static float FlatDistance(System.Numerics.Vector3 a, System.Numerics.Vector3 b) =>
            MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        // A route point at height y; routes are written relative to the town origin.
        static System.Numerics.Vector3 Pt((float X, float Z) at, float y) => new(BrickRealTownPlan.OriginX + at.X, y, BrickRealTownPlan.OriginZ + at.Z);

        // The KERSTMAN sign: X at Santa's gives a present and a star.
        var workshopWorld = sim.World;
        // The first spot of kind "sign" whose text is KERSTMAN is used; -1 means none was found.
        int sign = -1;
        var spots = workshopWorld.RealTownSpots;
        for (int i = 0; i < spots.Count; i++)
            if (spots[i].Kind == "sign" && spots[i].Text == "KERSTMAN") { sign = i; break; }
        check(sign >= 0, "winter/Santa's workshop has its KERSTMAN sign");
        if (sign >= 0)
        {
            var s = spots[sign];
            var at = World.TownSpotStand(ref s);
            // The stand point's X and Z are kept, but the height is fixed at 61.05 instead of the
            // stand point's own Y.
            place(new System.Numerics.Vector3(at.X, 61.05f, at.Z), 0);
            for (int i = 0; i < 10; i++) sim.Update(default, 1f / 30f);
            // A null hint becomes an empty string so it can go into the message.
            string hint = sim.TownInteractionHint(0) ?? "";
            // The star count is read just before X so the check can require exactly one new star.
            int beforeStars = sim.Stars;
            sim.Update(new() { MountToggle = true }, 1f / 30f);
            check(sim.LastCraft != null && sim.LastCraft.Contains("Kerstman") && sim.Stars == beforeStars + 1,
                $"winter/X at Santa's gives a present and a star ({hint} -> {sim.LastCraft})");
        }
        // The routes with models on them: the platform line, the chair lift, the toboggan run and
        // the skiers on the snow. Each one is judged on its own, so a lost model id names the run
        // rather than dragging the village page down.
        foreach (string modelId in new[] { "winter-trein", "winter-stoeltjeslift", "winter-rodelbaan", "winter-skiers" })
        {
            int b = Array.FindIndex(buildings, x => x.Model == modelId);
            bool found = b >= 0 && World.RealTownModelRides != null && World.RealTownModelRides.ContainsKey(modelId);
            check(found, $"winter ride/{modelId} installed");
            if (!found) continue;
            // The area loaded around each ride is a square of ±100 blocks, unlike the
            // Toverwereld's taller rectangle.
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)buildings[b].X - 100, BrickRealTownPlan.OriginZ + (int)buildings[b].Z - 100,
                BrickRealTownPlan.OriginX + (int)buildings[b].X + 100, BrickRealTownPlan.OriginZ + (int)buildings[b].Z + 100);
            System.Numerics.Vector3 RidePos() => workshopWorld.RealTownRideCars.Where(pose => pose.Building == b && pose.Train == 0 && pose.Car == 0)
                .Select(pose => pose.Position).DefaultIfEmpty().First();
            var lastPos = RidePos();
            float travelled = 0f;
            for (int i = 0; i < 900; i++)
            {
                workshopWorld.UpdateRealTownRides(0.1f);
                var now = RidePos(); travelled += System.Numerics.Vector3.Distance(lastPos, now); lastPos = now;
            }
            check(travelled > 40f, $"winter ride/{modelId} runs round its track ({travelled:0} m in 90 s)");
            if (modelId == "winter-skiers") continue; //the skiers wander the slopes: they have no entrance to board
            workshopWorld.TryGetRealTownRide(modelId, out _, out var entrance, out _);
            bool boardable = false;
            for (int i = 0; i < 6000 && !boardable; i++)
            {
                workshopWorld.UpdateRealTownRides(0.1f);
                boardable = workshopWorld.TryFindBoardableRealTownRide(entrance, out _, out _);
            }
            check(boardable, $"winter ride/{modelId} can be boarded at its entrance");
            if (!boardable) continue;
            place(entrance + new System.Numerics.Vector3(0, 0.05f, 0), 0);
            for (int i = 0; i < 3; i++) sim.Update(default, 1f / 30f);
            sim.Update(new() { MountToggle = true }, 1f / 30f);
            check(sim.OnTownRide, $"winter ride/{modelId} X gets in ({sim.LastCraft})");
            // The seat's highest and lowest Y are tracked only to report the ride's rise in the
            // message.
            float moved = 0f, top = float.MinValue, bottom = float.MaxValue;
            System.Numerics.Vector3? prevSeat = null;
            // The winter rides get up to 3600 frames, 120 s, and the rider may only press X to
            // leave after frame 1200, 40 s.
            for (int i = 0; i < 3600 && sim.OnTownRide; i++)
            {
                sim.Update(default, 1f / 30f);
                if (!workshopWorld.TryGetRealTownRideSeat(1, out var seatNow, out _, out var despawned)) break;
                if (prevSeat.HasValue) moved += System.Numerics.Vector3.Distance(prevSeat.Value, seatNow);
                prevSeat = seatNow;
                top = MathF.Max(top, seatNow.Y); bottom = MathF.Min(bottom, seatNow.Y);
                if (i > 1200 && despawned)
                {
                    // Past 40 s a ride whose seat is gone is left with X.
                    sim.Update(new() { MountToggle = true }, 1f / 30f);
                    break;
                }
            }
            // The winter rides must carry the rider more than 20 m, against 2 m for the
            // Toverwereld rides.
            check(moved > 20f, $"winter ride/{modelId} carries the rider ({moved:0} m, {top - bottom:0} m up and down)");
            // As in the Toverwereld test, this drains the ride by pressing X only when the seat
            // has despawned, for up to 300 s.
            for (int i = 0; i < 9000 && sim.OnTownRide; i++)
                sim.Update(new() { MountToggle = workshopWorld.TryGetRealTownRideSeat(1, out _, out _, out var despawned) && despawned }, 1f / 30f);
            for (int i = 0; i < 10; i++) sim.Update(default, 1f / 30f);
        }
    }
}
