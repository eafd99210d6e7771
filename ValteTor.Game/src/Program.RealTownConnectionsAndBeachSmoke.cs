using ValteTor.Core;
using ValteTor.Render;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>The connecting pieces between the districts stand on the map and collide, and you walk over each of them.</summary>
    static void RealTownConnectionsSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
    {
        var plan = BrickRealTownPlan.Buildings;
        string[] ids = ["verbind-speelweide", "verbind-zakenpark", "verbind-rivierkade", "verbind-ridderpoort",
            "verbind-ridderpad-oost", "verbind-ridderpad-west", "verbind-havenpad", "verbind-6397"];
        // A piece counts only if it is both in the plan and has a collision box. A missing box
        // dictionary counts every piece as absent.
        int standing = ids.Count(id => Array.FindIndex(plan, b => b.Model == id) >= 0 && World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
        check(standing == ids.Length, $"connections/{standing} of {ids.Length} connection pieces stand and collide");
        // The petrol station on the harbour road keeps its two cars parked.
        var cars = World.RealTownModelVehicles != null && World.RealTownModelVehicles.TryGetValue("verbind-6397", out var carList) ? carList.Count(c => c.Parked) : 0;
        check(cars == 2, $"connections/the petrol station by the harbour road has its {cars} cars parked");
        float spin = 0f;
        foreach (var (id, height, path) in ConnectionWalks)
        {
            float minX = path.Min(p => p.X), maxX = path.Max(p => p.X), minZ = path.Min(p => p.Z), maxZ = path.Max(p => p.Z);
            // The terrain is loaded 24 blocks past the path's bounding box on every side, so the
            // walk never reaches unloaded ground.
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)minX - 24, BrickRealTownPlan.OriginZ + (int)minZ - 24,
                BrickRealTownPlan.OriginX + (int)maxX + 24, BrickRealTownPlan.OriginZ + (int)maxZ + 24);
            // The start is raised half a block above the path's height so the player drops onto
            // the surface instead of spawning inside it. The 20 idle frames that follow let the
            // player settle.
            var start = LocalSpawn(path[0], height + 0.5f);
            place(start, LaneHeading(start, LocalSpawn(path[1], height)));
            for (int i = 0; i < 20; i++)
                sim.Update(new FrameInput(), 1.0f / 30.0f);
            // The camera's spin sign against the wanted turn is measured once, on the first walk,
            // and reused for every later walk. A change under 0.05 rad is treated as no signal and
            // falls back to +1.
            if (spin == 0f)
            {
                float yawBefore = sim.Camera.Yaw;
                sim.Update(new FrameInput { LookYaw = 0.2f }, 1.0f / 30.0f);
                float turned = Wrap(sim.Camera.Yaw - yawBefore);
                spin = MathF.Abs(turned) > 0.05f ? MathF.Sign(turned) : 1f;
            }
            float length = 0f;
            for (int i = 1; i < path.Length; i++)
                length += Vector2.Distance(new Vector2(path[i - 1].X, path[i - 1].Z), new Vector2(path[i].X, path[i].Z));
            // Step budget: frames at an assumed 4.5 m/s and 30 frames a second, times 1.8 for
            // turning and detours, plus 90 frames of slack. A 90 m path gets 90 / 4.5 * 30 * 1.8 +
            // 90 = 1170 frames.
            int steps = (int)(length / 4.5f * 30f * 1.8f) + 90;
            int leg = 1, alerts = 0, stuckSpells = 0;
            bool arrived = false;
            var last = sim.Player.Position;
            var goal = LocalSpawn(path[^1], 0);
            for (int i = 0; i < steps && !arrived; i++)
            {
                var feet = sim.Player.Position;
                while (leg < path.Length - 1 && FlatDistance(feet, LocalSpawn(path[leg], 0)) < 1.2f) leg++;
                // Arrival compares only X and Z, so the goal's height of 0 plays no part.
                if (FlatDistance(feet, goal) < 1.2f) { arrived = true; break; }
                // Wrap keeps the turn within -π..π, so the player turns the short way round.
                float yaw = Wrap(LaneHeading(feet, LocalSpawn(path[leg], 0)) - sim.Camera.Yaw);
                sim.Update(new FrameInput
                {
                    MoveF = MathF.Abs(yaw) < 0.7f ? 1f : 0f,
                    LookYaw = Math.Clamp(yaw, -0.6f, 0.6f) * spin,
                    Jump = sim.Player.Swimming
                }, 1.0f / 30.0f);
                // Once a second of frames, movement is checked. Under 0.15 m since the last check
                // counts as stuck. The first four stuck spells each strafe alternately right and
                // left for 15 frames and extend the budget by 30 frames. After that, two stuck
                // checks in a row end the walk.
                if (i % 30 == 29)
                {
                    var now = sim.Player.Position;
                    if (Vector3.Distance(now, last) < 0.15f)
                    {
                        if (stuckSpells < 4) { stuckSpells++; steps += 30; float strafe = stuckSpells % 2 == 1 ? 1f : -1f; for (int k = 0; k < 15; k++) sim.Update(new FrameInput { MoveS = strafe, MoveF = 0.3f }, 1.0f / 30.0f); }
                        else if (++alerts >= 2) break;
                    }
                    else alerts = 0;
                    last = now;
                }
            }
            var at = sim.Player.Position;
            string gotten = $"({at.X - BrickRealTownPlan.OriginX:0.0},{at.Y:0.0},{at.Z - BrickRealTownPlan.OriginZ:0.0})";
            check(arrived, $"connections/walk {id} " + (arrived ? $"end to end" : $"stopped at {gotten}, {MathF.Sqrt((at.X - goal.X) * (at.X - goal.X) + (at.Z - goal.Z) * (at.Z - goal.Z)):0} m short"));
        }

        float Wrap(float angle) => MathF.IEEERemainder(angle, 2f * MathF.PI);
        float FlatDistance(Vector3 a, Vector3 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        // A walk point, relative to the town origin, at height y.
        static Vector3 LocalSpawn((float X, float Z) at, float y) => new(BrickRealTownPlan.OriginX + at.X, y, BrickRealTownPlan.OriginZ + at.Z);
    }

    /// <summary>The beach town: the resort's models stand and collide, the resort is a region, the bay, the pools and the
    /// lazy river hold water while the beach stays dry, the road down slopes, the boulevards can be walked, you swim in the
    /// bay, the rides run and can be ridden, and the sandcastle sign builds a castle.</summary>
    static void RealTownBeachSmoke(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
    {
        // The resort's models stand and collide, one box a piece.
        var beach = BrickRealTownPlan.Buildings;
        string[] standIds = [.. beach.Where(b => b.Model.StartsWith("strand-", StringComparison.Ordinal)).Select(b => b.Model).Distinct()];
        int standing = standIds.Count(id => World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id));
        // One resort model may lack a box, but the plan must hold at least 25 distinct strand-
        // models.
        check(standIds.Length >= 25 && standing >= standIds.Length - 1, $"strand/{standing} of {standIds.Length} resort models stand and collide");
        check(BrickRealTownPlan.Regions.Any(r => r.Id == "strandresort"), "strand/the resort is a region");

        var terrain = sim.World.PartsTerrainSource;
        check(WaterDepthAt(700f, 190f, terrain) && WaterDepthAt(700f, 150f, terrain) && WaterDepthAt(620f, 180f, terrain),
            "strand/the bay holds water down to the river");
        check(WaterDepthAt(738f, 300f, terrain) && WaterDepthAt(788f, 290f, terrain) && WaterDepthAt(725f, 335f, terrain) && WaterDepthAt(715f, 390f, terrain) && WaterDepthAt(657f, 311f, terrain),
            "strand/the pools and the lazy river hold water");
        check(!WaterDepthAt(700f, 225f, terrain) && !WaterDepthAt(700f, 240f, terrain) && !WaterDepthAt(760f, 370f, terrain) && !WaterDepthAt(600f, 277f, terrain),
            "strand/the beach, the promenade, the island and the hotels stay dry");
        // Plan-local coordinates are offset by the town origin before querying the terrain. The
        // expected ground height of 36 to 39 lies between the road's ends.
        int slopeGround = terrain.SurfaceBlock(BrickRealTownPlan.OriginX + 556, BrickRealTownPlan.OriginZ + 245);
        check(slopeGround is >= 36 and <= 39, $"strand/the road down from the business district slopes (ground {slopeGround} halfway)");

        // You walk the boulevards, the sand and across the bay without the terrain stopping you: head for each waypoint,
        // swimming where there is water. For each walk, where it stopped gets logged, so a run that falls short also shows
        // where it got to.
        float spin = 0f;
        foreach (var (id, height, path) in BeachWalks)
        {
            float minX = path.Min(p => p.X), maxX = path.Max(p => p.X), minZ = path.Min(p => p.Z), maxZ = path.Max(p => p.Z);
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)minX - 24, BrickRealTownPlan.OriginZ + (int)minZ - 24,
                BrickRealTownPlan.OriginX + (int)maxX + 24, BrickRealTownPlan.OriginZ + (int)maxZ + 24);
            var start = LocalSpawn(path[0], height + 0.5f);
            place(start, LaneHeading(start, LocalSpawn(path[1], height)));
            for (int i = 0; i < 20; i++)
                sim.Update(new FrameInput(), 1.0f / 30.0f);
            // The camera's spin sign, against world -X, is the rig's own; find it once.
            if (spin == 0f)
            {
                float yawBefore = sim.Camera.Yaw;
                sim.Update(new FrameInput { LookYaw = 0.2f }, 1.0f / 30.0f);
                float turned = Wrap(sim.Camera.Yaw - yawBefore);
                spin = MathF.Abs(turned) > 0.05f ? MathF.Sign(turned) : 1f;
            }
            float length = 0f;
            for (int i = 1; i < path.Length; i++)
                length += Vector2.Distance(new Vector2(path[i - 1].X, path[i - 1].Z), new Vector2(path[i].X, path[i].Z));
            // This uses the same budget as the connection walks but with 120 frames of slack,
            // because swimming stretches are slower.
            int steps = (int)(length / 4.5f * 30f * 1.8f) + 120;
            int leg = 1, alerts = 0, stuckSpells = 0;
            bool arrived = false;
            var last = sim.Player.Position;
            var goal = LocalSpawn(path[^1], 0);
            for (int i = 0; i < steps && !arrived; i++)
            {
                var feet = sim.Player.Position;
                // The bend points advance as each one is reached.
                while (leg < path.Length - 1 && FlatDistance(feet, LocalSpawn(path[leg], 0)) < 1.2f) leg++;
                if (FlatDistance(feet, goal) < 1.2f) { arrived = true; break; }
                float yaw = Wrap(LaneHeading(feet, LocalSpawn(path[leg], 0)) - sim.Camera.Yaw);
                sim.Update(new FrameInput
                {
                    MoveF = MathF.Abs(yaw) < 0.7f ? 1f : 0f,
                    LookYaw = Math.Clamp(yaw, -0.6f, 0.6f) * spin,
                    Jump = sim.Player.Swimming
                }, 1.0f / 30.0f);
                if (i % 30 == 29)
                {
                    var now = sim.Player.Position;
                    // Caught on a rim or pier end: go back and forth while heading on; if that won't free it, stop with the position logged.
                    if (Vector3.Distance(now, last) < 0.15f)
                    {
                        if (stuckSpells < 4) { stuckSpells++; steps += 30; float strafe = stuckSpells % 2 == 1 ? 1f : -1f; for (int k = 0; k < 15; k++) sim.Update(new FrameInput { MoveS = strafe, MoveF = 0.3f }, 1.0f / 30.0f); }
                        else if (++alerts >= 2) break;
                    }
                    else alerts = 0;
                    last = now;
                }
            }
            var at = sim.Player.Position;
            check(arrived, $"strand/walk {id} ({length:0} m) " + (arrived
                ? $"arrives"
                : $"stops at {at.X - BrickRealTownPlan.OriginX:0.0},{at.Z - BrickRealTownPlan.OriginZ:0.0} y {at.Y:0.0}"));
        }

        float Wrap(float angle) => MathF.IEEERemainder(angle, 2f * MathF.PI);
        float FlatDistance(Vector3 a, Vector3 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
        // A walk point, relative to the town origin, at height y.
        static Vector3 LocalSpawn((float X, float Z) at, float y) => new(BrickRealTownPlan.OriginX + at.X, y, BrickRealTownPlan.OriginZ + at.Z);
        // Whether the terrain holds water at this point, relative to the town origin.
        static bool WaterDepthAt(float x, float z, BrickPartsTerrainSource terrain) =>
            terrain.HasWater(BrickRealTownPlan.OriginX + (int)MathF.Floor(x), BrickRealTownPlan.OriginZ + (int)MathF.Floor(z));

        // You swim in the bay.
        sim.World.EnsureArea(BrickRealTownPlan.OriginX + 660, BrickRealTownPlan.OriginZ + 170, BrickRealTownPlan.OriginX + 740, BrickRealTownPlan.OriginZ + 240);
        place(new Vector3(BrickRealTownPlan.OriginX + 700, 35.4f, BrickRealTownPlan.OriginZ + 195), 0f);
        bool swam = false;
        // The comma expression updates swam only after each frame, so the loop stops on the first
        // frame the player is swimming, or after 60 frames (two seconds).
        for (int i = 0; i < 60 && !swam; i++, swam = sim.Player.Swimming)
            sim.Update(new FrameInput(), 1.0f / 30.0f);
        check(swam, "strand/a player in the bay swims");

        // The rides of the waterpark: the slides and the lazy river run round their loops, and you ride the first slide.
        // Then the sandcastle sign builds a castle in front of whoever uses it.
        var plan = BrickRealTownPlan.Buildings;
        foreach (string model in new[] { "strand-glijbaan-geel", "strand-glijbaan-blauw", "strand-luie-rivier" })
        {
            int index = Array.FindIndex(plan, b => b.Model == model);
            bool installed = index >= 0 && World.RealTownModelRides != null && World.RealTownModelRides.ContainsKey(model);
            check(installed, $"strand ride/{model} installed");
            if (!installed) continue;
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)plan[index].X - 60, BrickRealTownPlan.OriginZ + (int)plan[index].Z - 60,
                BrickRealTownPlan.OriginX + (int)plan[index].X + 60, BrickRealTownPlan.OriginZ + (int)plan[index].Z + 60);
            // Ninety seconds of the loop: how far its first car travels, and how low and high it goes.
            Vector3 FirstCar() => sim.World.RealTownRideCars.Where(pose => pose.Building == index && pose.Train == 0 && pose.Car == 0)
                .Select(pose => pose.Position).DefaultIfEmpty().First();
            var before = FirstCar();
            float travelled = 0f, lowest = float.MaxValue, highest = float.MinValue;
            for (int i = 0; i < 900; i++)
            {
                sim.World.UpdateRealTownRides(0.1f);
                var now = FirstCar();
                travelled += Vector3.Distance(before, now);
                before = now;
                lowest = MathF.Min(lowest, now.Y);
                highest = MathF.Max(highest, now.Y);
            }
            check(travelled > 40f, $"strand ride/{model} runs round its loop ({travelled:0} m in 90 s, from {lowest:0.0} up to {highest:0.0})");

            // Boarding, and riding the first of the loops: you get in at the entrance, ride up and land with the splash,
            // step off, and the ride goes on without you.
            if (model != "strand-glijbaan-geel") continue;
            // The ride is stepped for up to 600 s of simulated time, until a car stands boardable
            // at the entrance.
            sim.World.TryGetRealTownRide(model, out _, out var entrance, out _);
            bool aboard = false;
            for (int i = 0; i < 6000 && !aboard; i++)
            {
                sim.World.UpdateRealTownRides(0.1f);
                aboard = sim.World.TryFindBoardableRealTownRide(entrance, out _, out _);
            }
            check(aboard, $"strand ride/{model} can be boarded at its entrance");
            if (!aboard) continue;
            // The player is placed 0.05 above the entrance so it does not start inside the floor.
            place(entrance + new Vector3(0f, 0.05f, 0f), 0f);
            for (int i = 0; i < 3; i++)
                sim.Update(new FrameInput(), 1.0f / 30.0f);
            int slidesBefore = sim.TownSlides;
            sim.Update(new FrameInput { MountToggle = true }, 1.0f / 30.0f);
            check(sim.OnTownRide, $"strand ride/{model} X gets in ({sim.LastCraft})");
            float topmost = 0f;
            // Riding ends as soon as the slide counter rises, the player leaves the ride, or 4500
            // frames (150 s) pass. Seat 1's peak height is logged to show the climb.
            for (int i = 0; i < 4500 && sim.OnTownRide && sim.TownSlides == slidesBefore; i++)
            {
                sim.Update(new FrameInput(), 1.0f / 30.0f);
                if (sim.World.TryGetRealTownRideSeat(1, out var seat, out _, out _))
                    topmost = MathF.Max(topmost, seat.Y);
            }
            check(sim.TownSlides > slidesBefore, $"strand ride/{model} goes up to {topmost:0.0} and lands with a splash ({sim.LastCraft})");
            for (int i = 0; i < 3600 && sim.OnTownRide; i++)
                sim.Update(new FrameInput { MountToggle = sim.World.TryGetRealTownRideSeat(1, out _, out _, out bool ready) && ready }, 1.0f / 30.0f);
            for (int i = 0; i < 10; i++)
                sim.Update(new FrameInput(), 1.0f / 30.0f);
        }

        // The sandcastle sign: standing at it and pressing X three times over builds and counts one castle.
        var landmarks = sim.World.RealTownSpots;
        int sandcastleSign = -1;
        for (int i = 0; i < landmarks.Count; i++)
            if (landmarks[i].Kind == "sign" && landmarks[i].Text == "ZANDKASTEEL") { sandcastleSign = i; break; }
        check(sandcastleSign >= 0, "strand/a sandcastle sign");
        if (sandcastleSign >= 0)
        {
            var stand = World.TownSpotStand(landmarks[sandcastleSign]);
            sim.World.EnsureArea((int)stand.X - 20, (int)stand.Z - 20, (int)stand.X + 20, (int)stand.Z + 20);
            // The facing is the yaw from the stand point towards the sign, so the sign's
            // interaction hint applies.
            place(new Vector3(stand.X, 35.3f, stand.Z), MathF.Atan2(landmarks[sandcastleSign].At.X - stand.X, landmarks[sandcastleSign].At.Z - stand.Z));
            for (int i = 0; i < 20; i++)
                sim.Update(new FrameInput(), 1.0f / 30.0f);
            var onSandcastle = sim.InteractHint;
            int castles = sim.TownSandcastles;
            // Three presses with five idle frames between them must add exactly one castle to the
            // count.
            for (int i = 0; i < 3; i++)
            {
                sim.Update(new FrameInput { MountToggle = true }, 1.0f / 30.0f);
                for (int k = 0; k < 5; k++) sim.Update(new FrameInput(), 1.0f / 30.0f);
            }
            check(sim.TownSandcastles == castles + 1, $"strand/three times X builds a sandcastle ({sim.LastCraft}) hint '{onSandcastle}'");
        }
    }
}
