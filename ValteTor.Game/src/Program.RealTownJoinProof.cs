/*
 * Tests that a player can walk end to end along fixed waypoint routes through the real town, and
 * that a car taken from the town's traffic can be driven along a street loop and left again. Each
 * walk case places the player, steers the camera toward the next waypoint frame by frame and
 * nudges sideways when stuck. Each drive case waits for a matching car, takes it, steers it along
 * a sampled route, brakes and gets out. Every outcome goes to the check callback, with a message
 * saying where a failure stopped. The walk cases share one measured turn sign.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private static void RealTownJoinProof(Simulation sim, Action<Vector3, float> place, Action<bool, string> check)
    {
        var plan = BrickRealTownPlan.Buildings;
        var vehicles = World.RealTownModelVehicles!;
        // Zero means not measured yet; the first walk case sets it to +1 or -1 and later cases
        // reuse it.
        var yawSign = 0f;
        bool Planned(string id) => Array.FindIndex(plan, b => b.Model == id) >= 0 && World.RealTownModelBoxes != null && World.RealTownModelBoxes.ContainsKey(id);

        // Waypoints are offsets from the plan origin; the last point repeats the first, closing
        // the loop.
        var ring = new (float x, float z)[] { (10f, -220f), (90f, -220f), (140f, -200f), (160f, -160f), (140f, -120f), (90f, -100f), (10f, -100f), (-40f, -120f), (-80f, -160f), (-40f, -200f), (10f, -220f) };
        void JoinCase(string name, float startY, (float x, float z)[] points)
        {
            var minX = points.Min(p => p.x); var maxX = points.Max(p => p.x); var minZ = points.Min(p => p.z); var maxZ = points.Max(p => p.z);
            // Loads the route's bounding box plus a 24-unit margin, turning town offsets into
            // world coordinates by adding the plan origin.
            sim.World.EnsureArea(BrickRealTownPlan.OriginX + (int)minX - 24, BrickRealTownPlan.OriginZ + (int)minZ - 24, BrickRealTownPlan.OriginX + (int)maxX + 24, BrickRealTownPlan.OriginZ + (int)maxZ + 24);
            var start = RoutePoint(points[0], startY + 0.5f);
            // The player starts half a unit above startY, facing the second waypoint.
            place(start, RouteHeading(start, RoutePoint(points[1], startY)));
            for (var i = 0; i < 20; i++) sim.Update(new(), 1f / 30f);
            // Each case reads the camera's own response to a turn instead of assuming one.
            if (yawSign == 0)
            {
                var before = sim.Camera.Yaw;
                sim.Update(new() { LookYaw = .2f }, 1f / 30f);
                var response = RouteWrap(sim.Camera.Yaw - before);
                // A change under 0.05 rad counts as no measurable response and defaults to +1.
                yawSign = MathF.Abs(response) > .05f ? MathF.Sign(response) : 1f;
            }
            var length = 0f;
            for (var i = 1; i < points.Length; i++) length += Vector2.Distance(new(points[i - 1].x, points[i - 1].z), new(points[i].x, points[i].z));
            // The budget is the route length walked at 4.5 m/s, at 30 fps, with 80% slack, plus 75
            // frames. For ring[..7] the legs sum to about 357 m: 357.14 / 4.5 * 30 * 1.8 = 4285.7,
            // so (int)4285 + 75 = 4360 frames.
            var frames = (int)(length / 4.5f * 30f * 1.8f) + 75;
            var target = 1;
            var parted = 0;
            var strafes = 0;
            var arrived = false;
            var swam = false;
            var stalled = sim.Player.Position;
            var finish = RoutePoint(points[^1], 0f);
            for (var i = 0; i < frames && !arrived; i++)
            {
                var at = sim.Player.Position;
                // Advance to the next waypoint as it passes rather than chasing one that keeps receding around the bend.
                while (target < points.Length - 1 && RouteDistance(at, RoutePoint(points[target], 0f)) < 1.2f) target++;
                // Arrival counts only once the final waypoint is the target, so a route that
                // starts where it ends is not finished on its first frame.
                if (target == points.Length - 1 && RouteDistance(at, finish) < 1.2f) { arrived = true; break; }
                var turn = RouteWrap(RouteHeading(at, RoutePoint(points[target], 0f)) - sim.Camera.Yaw);
                // The player moves forward only when within 0.7 rad of the target's heading, turns
                // at most 0.6 per frame scaled by the measured sign, and jumps while swimming.
                sim.Update(new()
                {
                    MoveF = MathF.Abs(turn) < .7f ? 1 : 0,
                    LookYaw = Math.Clamp(turn, -.6f, .6f) * yawSign,
                    Jump = sim.Player.Swimming
                }, 1f / 30f);
                // Latches: one frame in water fails the case even if the player later arrives.
                swam |= sim.Player.Swimming;
                if (i % 30 == 29)
                {
                    var after = sim.Player.Position;
                    // Under 0.15 m of movement in the last 30 frames counts as a stall. The first
                    // four stalls each get a 15-frame strafe, alternating +1 and -1. After that,
                    // two stalled checks in a row end the walk, and any check with movement resets
                    // that count.
                    if (Vector3.Distance(after, stalled) < .15f)
                    {
                        if (parted < 4)
                        {
                            parted++;
                            // Extends the budget by 30 frames to cover the 15 frames the nudge
                            // spends.
                            frames += 30;
                            var nudge = parted % 2 == 1 ? 1f : -1;
                            for (var s = 0; s < 15; s++) sim.Update(new() { MoveS = nudge, MoveF = .3f }, 1f / 30f);
                        }
                        else if (++strafes >= 2) break;
                    }
                    else strafes = 0;
                    stalled = after;
                }
            }
            var end = sim.Player.Position;
            var spot = $"({end.X - BrickRealTownPlan.OriginX:0.0},{end.Y:0.0},{end.Z - BrickRealTownPlan.OriginZ:0.0})";
            // Passes only if the player arrived and never swam; otherwise the message names the
            // water or the stop point, with the horizontal gap to the last waypoint in metres.
            check(arrived && !swam, $"joins/walk {name}" + (arrived && !swam ? " end to end" : swam ? " fell into the water near " + spot : " stopped at " + spot + ", " + MathF.Sqrt((end.X - finish.X) * (end.X - finish.X) + (end.Z - finish.Z) * (end.Z - finish.Z)).ToString("0") + " m short"));
        }
        JoinCase("Vergezicht", 3.7f, ring[..7]);
        // ring[6..] starts at (10,-100), where the first case ended, and runs back to (10,-220).
        JoinCase("the reverse loop Havenrand", 5.7f, ring[6..]);
        // Starts and ends at (-160,-142) and revisits points, which the final-target rule allows.
        JoinCase("the serpent the sides curve the other way on", -106f, [(-160f, -142f), (-160f, -120f), (-190f, -120f), (-260f, -120f), (-190f, -120f), (-80f, -120f), (-50f, -120f), (-20f, -120f), (50f, -120f), (90f, -120f), (125f, -150f), (125f, -190f), (160f, -200f), (200f, -190f), (200f, -150f), (165f, -120f), (125f, -120f), (90f, -120f), (0f, -120f), (-120f, -120f), (-160f, -142f)]);

        // Matches veh-bus-geel cars with x in 790 to 850, z in -230 to -224 and yaw sine above
        // 0.9, picks the one nearest (850,-227), and routes along street loop 1.
        DriveJoinCase("a bus from the east", c => plan[c.Building].Model == "veh-bus-geel" && c.Position.X is > 790 and < 850 && c.Position.Z is < -224 and > -230 && MathF.Sin(c.Yaw) > .9f, new(850, -227), p => StreetRoute(1, p));
        DriveJoinCase("the Havenrand shuttle from the east", c => c.Position.X is > 25 and < 48 && c.Position.Z is > 211 and < 214.5f && MathF.Sin(c.Yaw) > .9f && vehicles[plan[c.Building].Model][c.Vehicle].Kind == 0 && vehicles[plan[c.Building].Model][c.Vehicle].Size.Z <= 2.5f && vehicles[plan[c.Building].Model][c.Vehicle].Size.X <= 7f, new(48, 213), p => StreetRoute(1, p));

        static Vector2 Flat(Vector3 v) => new(v.X, v.Z);
        // The road ahead along a street's traffic loop, in town coordinates: the lane and the
        // distance along the loop whose pose lies nearest the start are searched for, then the
        // loop is sampled every 4 m for the next 240 m.
        static Vector2[] StreetRoute(int street, Vector2 from)
        {
            float bestLane = 4f, bestDistance = 0f, best = float.MaxValue;
            // Brute force over 45 lanes, 1 to 12 in quarter steps, with up to 4000 one-metre steps
            // on each lane.
            for (var lane = 1f; lane <= 12f; lane += .25f)
                for (var d = 0f; d < 4000f; d += 1f)
                {
                    var pose = World.RealTownLoopPose(street, lane, d).Item1;
                    var gap = Vector2.DistanceSquared(pose, from);
                    if (gap < best) { best = gap; bestLane = lane; bestDistance = d; }
                    // Once the lap has come round to its start again, the rest repeats it.
                    if (d > 8f && Vector2.DistanceSquared(pose, World.RealTownLoopPose(street, lane, 0f).Item1) < .25f) break;
                }
            // Samples at 4, 8, ... 240 m past the nearest pose, so the start pose itself is never
            // in the route.
            return Enumerable.Range(1, 60).Select(i => World.RealTownLoopPose(street, bestLane, bestDistance + i * 4f).Item1).ToArray();
        }
        // With freshTraffic the case runs in a newly built simulation's world instead of the
        // shared one.
        void DriveJoinCase(string what, Func<World.RealTownCar, bool> candidate, Vector2 near, Func<Vector2, Vector2[]> route, bool freshTraffic = false)
        {
            var traffic = sim.World;
            if (freshTraffic)
            {
                var fresh = new Simulation(94071, 128, 2) { WelcomeOpen = false };
                fresh.EnablePlanetaryRoundWorld();
                traffic = fresh.World;
            }
            // Advances traffic in 0.1 s steps, at most 12000 steps (1200 simulated seconds), until
            // some car matches.
            for (var wait = 0; wait < 12000 && !traffic.RealTownCars.Any(candidate); wait++) traffic.UpdateRealTownTraffic(.1f, ReadOnlySpan<Vector3>.Empty);
            var taken = traffic.RealTownCars.Where(candidate).OrderBy(c => Vector2.Distance(Flat(c.Position), near)).ToArray();
            check(taken.Length > 0, "joins/drive: " + what + ": a vehicle is out");
            if (taken.Length == 0) return;
            // The argument 1 is passed to every later drive, query and leave call for this
            // vehicle.
            var took = traffic.TakeRealTownVehicle(taken[0].Building, taken[0].Vehicle, 1, out var why);
            check(took, "joins/drive: " + what + ": it is taken" + (took ? "" : " (" + why + ")"));
            if (!took) return;
            traffic.TryGetDrivenRealTownVehicle(1, out var start, out _, out _, out _);
            var path = route(Flat(start));
            // Route points are Vector2 of town x and z, so their Y holds the z coordinate.
            var minX = MathF.Min(path.Min(p => p.X), start.X); var maxX = MathF.Max(path.Max(p => p.X), start.X);
            var minZ = MathF.Min(path.Min(p => p.Y), start.Z); var maxZ = MathF.Max(path.Max(p => p.Y), start.Z);
            traffic.EnsureArea(BrickRealTownPlan.OriginX + (int)minX - 24, BrickRealTownPlan.OriginZ + (int)minZ - 24, BrickRealTownPlan.OriginX + (int)maxX + 24, BrickRealTownPlan.OriginZ + (int)maxZ + 24);
            // Steering sign for the vehicle. Zero means it is not yet measured, and a
            // fresh-traffic run starts at +1 without a probe.
            var target = freshTraffic ? 1 : 0;
            var index = 0;
            var turn = 0f;
            var reached = false;
            for (var i = 0; i < 4000 && !reached; i++)
            {
                traffic.TryGetDrivenRealTownVehicle(1, out var at, out var facing, out turn, out _);
                var a = Flat(at);
                while (index < path.Length - 1 && Vector2.Distance(a, path[index]) < 3f) index++;
                // Done within 3 m of the last route point; the index has already skipped route
                // points closer than 3 m.
                if (Vector2.Distance(a, path[^1]) < 3f) { reached = true; break; }
                var bearing = path[index] - a;
                // Heading error to the current route point, from Atan2(x, z), wrapped into [-π, π]
                // by IEEERemainder.
                var remaining = MathF.IEEERemainder(MathF.Atan2(bearing.X, bearing.Y) - facing, MathF.Tau);
                if (target == 0)
                {
                    // One probe step at throttle 0.4 and full steer; the change in facing tells
                    // which way positive steer turns. Traffic is not advanced on this step.
                    traffic.DriveRealTownVehicle(1, .4f, 1, .1f, 0);
                    traffic.TryGetDrivenRealTownVehicle(1, out _, out var gathered, out _, out _);
                    var response = MathF.IEEERemainder(gathered - facing, MathF.Tau);
                    target = MathF.Abs(response) > 1e-4f ? MathF.Sign(response) : 1;
                }
                else
                {
                    // Throttle drops to 0.35 when the error exceeds 0.6 rad, else 0.7. Steer is
                    // twice the error, clamped to ±1 and scaled by the measured sign.
                    traffic.DriveRealTownVehicle(1, MathF.Abs(remaining) > .6f ? .35f : .7f, Math.Clamp(remaining * 2, -1, 1) * target, .1f, 0);
                    traffic.UpdateRealTownTraffic(.1f, ReadOnlySpan<Vector3>.Empty);
                }
            }
            traffic.TryGetDrivenRealTownVehicle(1, out var end, out turn, out _, out _);
            // A failure message adds the stop point in town x,z, its height and the drive
            // diagnosis.
            check(reached, "joins/drive: " + what + (reached ? "" : " (stopped at " + Flat(end).X.ToString("0.0") + "," + Flat(end).Y.ToString("0.0") + " y " + end.Y.ToString("0.0") + ": " + traffic.RealTownDriveDiagnosis(1, 1) + ")"));
            // Coasts with zero input for up to 60 steps until speed falls under 0.05, so the
            // driver leaves a nearly stopped vehicle.
            for (var i = 0; i < 60; i++)
            {
                traffic.DriveRealTownVehicle(1, 0, 0, .1f, 0);
                traffic.TryGetDrivenRealTownVehicle(1, out _, out _, out _, out var speed);
                if (MathF.Abs(speed) < .05f) break;
            }
            var alighted = traffic.LeaveRealTownVehicle(1, new(.3f, .9f, .3f), out _, out var howTheyAlighted);
            check(alighted, "joins/drive: " + what + ": the driver gets out" + (alighted ? "" : " (" + howTheyAlighted + ")"));
        }
    }
}
