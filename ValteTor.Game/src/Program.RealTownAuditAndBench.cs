/*
 * Audits and benchmarks the brick town from the console: RunRealTownAudit walks a figure through
 * every door and up every instance of one stair part of each town building, and returns 0 only
 * when all succeed. RunTownBench times browser-session ticks after a warm-up. RealTownFlightChecks
 * and RealTownLiftChecks drive a Simulation frame by frame and report each expectation through the
 * caller's check delegate, moving the figure through its place delegate. The helpers below them
 * run frames, find traffic vehicles and lifts, read player 1's driven vehicle, and walk the figure
 * along a straight line while measuring how far and how high it got.
 */
using System;
using System.Linq;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Common.Browser;
using Punt = ValteTor.Core.BrickRealTownPlan;


namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Builds its own Simulation and reports each failing door or stair on its own console line,
    /// then a summary. Its exit code is 1 when the town pack or the door table is missing or when
    /// any walk fails.
    /// </summary>
    private static int RunRealTownAudit()
    {
        SetConsoleUtf8BestEffort();
        // The Simulation takes fixed constructor arguments, and welcome, distant terrain,
        // discovery helper and HUD hint are all switched off before any walking starts.
        var sim = new Simulation(94071, 128, 4)
        { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
        sim.Weather.ForceState(Weather.Kind.Clear);
        sim.Weather.Locked = true;
        sim.EnablePlanetaryRoundWorld();
        var pack = Render.RealTownPack.Shared;
        // Either table missing is reported as an audit failure with exit code 1, not as a pass.
        if (pack == null || World.RealTownModelDoors == null)
        {
            Console.WriteLine("REAL TOWN AUDIT: town pack or doors missing");
            return 1;
        }
        var plan = BrickRealTownPlan.Buildings;
        int doorsWalked = 0, doorsWalkable = 0, stairsClimbed = 0, stairsClimbable = 0;
        int doorRef = -1;
        // There is no break, so when several parts share this file name the last index wins. Stays
        // -1 when none matches, and the stair walks below are then skipped for every building.
        for (int r = 0; r < pack.Parts.Count; r++)
            if (pack.Parts[r].Name == "30134.dat") doorRef = r;
        for (int i = 0; i < plan.Length; i++)
        {
            var b = plan[i];
            var origin = BrickRealTownPlan.WorldPosition(b);
            // Turns a model-local point into world space: rotate by the building's quarter turns,
            // then add the building's world origin.
            Vector3 ToWorld(Vector3 local) => origin + BrickPartPlacement.Rotate(local, b.QuarterTurns);
            // every door this building's model has: two points 1.3 m either side of the opening, and whether the figure walks from one side to the other
            if (World.RealTownModelDoors.TryGetValue(b.Model, out var doors))
                for (int j = 0; j < doors.Length; j++)
                {
                    var d = doors[j];
                    var mid = (d.Min + d.Max) * .5f;
                    var size = d.Max - d.Min;
                    // The opening is crossed along its thinner horizontal axis. For example, a box
                    // 0.2 m in X and 1.6 m in Z gives UnitX.
                    var across = size.X < size.Z ? Vector3.UnitX : Vector3.UnitZ;
                    // Walks start half a metre above the door's bottom so the spawn point is not
                    // inside the floor.
                    var centre = new Vector3(mid.X, d.Min.Y + .5f, mid.Z);
                    // The two ends lie 1.3 m either side of the centre, so a full crossing is 2.6
                    // m, the figure the failure message quotes.
                    var outside = ToWorld(centre + across * 1.3f);
                    var inside = ToWorld(centre - across * 1.3f);
                    // open the door for the walk
                    sim.World.ToggleRealTownDoor(i * 1024 + j, default, default);
                    var walked = WalkedThroughDoor(outside, inside, 45, ref sim);
                    // The reverse walk runs only when the forward one stopped short of 1.8 m.
                    // Otherwise the forward result stands for both.
                    var back = walked.Furthest < 1.8f ? WalkedThroughDoor(inside, outside, 45, ref sim) : walked;
                    // The toggle is only repeated when the door is still open, so every door is
                    // left closed and a closed one is not reopened.
                    if (sim.World.IsRealTownDoorOpen(i, j)) sim.World.ToggleRealTownDoor(i * 1024 + j, default, default);
                    doorsWalked++;
                    // A door counts as walkable when either direction gets 1.8 of the 2.6 m. For
                    // example, 1.2 m out and 2.0 m back passes.
                    if (walked.Furthest >= 1.8f || back.Furthest >= 1.8f) { doorsWalkable++; continue; }
                    var best = walked.Furthest >= back.Furthest ? walked : back;
                    Console.WriteLine($"door  {b.Model,-8} #{j,-2} height {size.Y:0.0} m at local {mid.X:0.0},{d.Min.Y:0.0},{mid.Z:0.0}: walked {best.Furthest:0.0} of 2.6 m; blocked by {HitName(best, ref sim)}");
                }
            // Stairs are instances of the part found above inside the building's model. Models
            // missing from the pack are skipped.
            if (doorRef < 0 || !pack.Models.TryGetValue(b.Model, out var model)) continue;
            var part = pack.Parts[doorRef];
            for (int ii = 0; ii < model.Instances.Length; ii++)
            {
                if (model.Instances[ii].Part != doorRef) continue;
                // The instance's box in model space is the min and max of the part's eight box
                // corners after the instance transform. Bit 0 of k picks max X, bit 1 max Y and
                // bit 2 max Z, so k = 5 is (max X, min Y, max Z).
                var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
                for (int k = 0; k < 8; k++)
                {
                    var p = Vector3.Transform(new Vector3(((k & 1) != 0 ? part.Max.X : part.Min.X), ((k & 2) != 0 ? part.Max.Y : part.Min.Y), ((k & 4) != 0 ? part.Max.Z : part.Min.Z)), model.Instances[ii].Transform);
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
                var size = max - min;
                // The run of the stair is taken along its longer horizontal side.
                var alongX = size.X > size.Z;
                var mid = (min + max) * .5f;
                // End(-1) and End(1) lie 0.6 m beyond each end of the run, 5 cm above its bottom,
                // centred across it.
                Vector3 End(float side) => alongX ? new Vector3(side < 0 ? min.X - .6f : max.X + .6f, min.Y + .05f, mid.Z) : new Vector3(mid.X, min.Y + .05f, side < 0 ? min.Z - .6f : max.Z + .6f);
                // Stairs get 110 frames (about 3.7 s) per direction, against 45 for doors.
                var up = WalkedThroughDoor(ToWorld(End(-1f)), ToWorld(End(1f)), 110, ref sim);
                var down = WalkedThroughDoor(ToWorld(End(1f)), ToWorld(End(-1f)), 110, ref sim);   // walking it the other way is another track
                // The rise is the higher of the two walks' peak foot heights, measured from the
                // stair's world bottom.
                var risen = MathF.Max(up.Highest, down.Highest) - (origin.Y + min.Y);
                stairsClimbed++;
                // The stair passes when the figure rose to within 1 m of the stair's height. For
                // example, a 4.0 m stair needs at least 3.0 m.
                if (risen >= size.Y - 1) { stairsClimbable++; continue; }
                Console.WriteLine($"stair {b.Model,-8} #{ii,-5} at local {mid.X:0.0},{min.Y:0.0},{mid.Z:0.0}: climbed {risen:0.0} of {size.Y:0.0} m");
            }
        }
        Console.WriteLine($"REAL TOWN AUDIT: doors {doorsWalkable}/{doorsWalked} walkable, stairs {stairsClimbable}/{stairsClimbed} climbable");
        // With no doors and no stairs found, 0/0 equals 0/0 and the audit still returns 0.
        return doorsWalkable == doorsWalked && stairsClimbable == stairsClimbed ? 0 : 1;
    }

    // A town bench: how long each tick takes after a warm-up, split in advance and capture.
    private static int RunTownBench(int seconds)
    {
        SetConsoleUtf8BestEffort();
        var session = new BrowserGameSession();
        session.InitializeRound(94071, 256, 3, WorldEdition.Classic, 9);
        var input = new BrowserInput { DeltaSeconds = 1f / 60f };
        // Warm-up is 900 ticks of 1/60 s, which is 15 s of game time, and it is not timed.
        for (int i = 0; i < 15 * 60; i++) session.Tick(input);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int ticks = 0; double advance = 0, capture = 0;
        // The loop runs on wall-clock time, so the tick count depends on the machine. The
        // stopwatch also covers the diagnostics call, so the "each" figure can exceed advance plus
        // capture.
        while (stopwatch.Elapsed.TotalSeconds < seconds)
        {
            session.Tick(input);
            var d = session.CapturePerformanceDiagnostics(1);
            advance += d.AdvanceMilliseconds; capture += d.CaptureMilliseconds; ticks++;
        }
        // With seconds of zero or less no tick runs, and the averages divide doubles by a zero
        // int, which prints NaN or infinity rather than throwing.
        Console.WriteLine($"town bench: {ticks} ticks, {stopwatch.Elapsed.TotalMilliseconds / ticks:0.000} ms each (advance {advance / ticks:0.000}, capture {capture / ticks:0.000})");
        return 0;
    }

    /// <summary>
    /// First the helicopter: stand beside it in the air, board, fly forward, climb, hover, land
    /// with Sprint, get out, and watch it resume its round. Then the passenger plane: wait for it
    /// at the stand, board as pilot, spool up, rotate, bank, close power, land, brake and get out.
    /// A failed precondition reports through check and returns early, so later checks in that
    /// section do not run.
    /// </summary>
    private static void RealTownFlightChecks(Simulation sim, Action<bool, string> check, Action<Vector3, float> place)
    {
        var world = sim.World;
        var models = World.RealTownModelVehicles;
        if (models == null) { check(false, "fly/the town's vehicles are installed"); return; }
        // The default car with Building -1 marks that no helicopter was found.
        var heli = world.RealTownCars.FirstOrDefault(c => c.Building >= 0 && world.IsRealTownHelicopter(c.Building), new World.RealTownCar(-1, -1, default, 0, 0, false, 0, 0));
        check(heli.Building >= 0, "fly/a helicopter flies its round over the town");
        if (heli.Building >= 0)
        {
            // stand beside it in the air, wait, then see that it holds still and offers its controls
            var heliModel = RealTownVehicleOf(heli);
            // Forward comes from yaw as (sin, cos) and right is that rotated a quarter turn. For
            // example, yaw 0 gives forward (0,0,1) and right (1,0,0).
            var fwd = new Vector3(MathF.Sin(heli.Yaw), 0, MathF.Cos(heli.Yaw));
            var right = new Vector3(fwd.Z, 0, -fwd.X);
            // The stand point is 8 m ahead, half the model's Z size plus 2.2 m to the side, and
            // 30% of its height up, so the figure is clear of the body.
            var standAt = heli.Position + fwd * 8f + right * (heliModel.Size.Z * .5f + 2.2f) + new Vector3(0, heliModel.Size.Y * .30f, 0);
            // The figure faces minus right, back towards the helicopter. For right (1,0,0) the yaw
            // is atan2(-1, -0) = -π/2.
            place(standAt, MathF.Atan2(-right.X, -right.Z));
            sim.Player.Flying = true; sim.Planetary?.AdoptCompatibilityAction(1);
            // After 90 frames (3 s) of settling, the helicopter's position is sampled, and 30
            // frames (1 s) later it must have drifted less than 0.3 m.
            RunFrames(sim, 90, default);
            var onItsPad = RealTownCarOf(sim, heli.Building, heli.Vehicle).Position;
            RunFrames(sim, 30, default);
            var beside = RealTownCarOf(sim, heli.Building, heli.Vehicle);
            var beforeTakeOff = Vector3.Distance(onItsPad, beside.Position);
            var before = sim.InteractHint;
            check(beforeTakeOff < .3f && before.Contains("[X] Instappen en zelf vliegen"), $"fly/up in the air the helicopter waits beside you (drift {beforeTakeOff:0.00} m in 1 s, hint '{before}')");
            RunFrames(sim, 1, new FrameInput { MountToggle = true });
            check(sim.InTownVehicle && world.IsRealTownHelicopter(1) && OnRealTownFlight(sim) && !sim.Player.Flying, $"fly/X takes its controls up in the air ('{sim.LastCraft}')");
            if (sim.InTownVehicle)
            {
                RealTownFlight(sim, "helicopter");
                var start = RealTownFlightPosition(sim, out _);
                RunFrames(sim, 90, new FrameInput { MoveF = 1f });
                var forward = RealTownFlightPosition(sim, out var forwardSpeed);
                // Only horizontal distance counts for the forward leg, since climb is tested
                // separately.
                var flown = Vector2.Distance(new Vector2(forward.X, forward.Z), new Vector2(start.X, start.Z));
                // Holding Jump for one frame reads the speed at the start of the climb. The next
                // 59 frames complete 2 s of climbing.
                RunFrames(sim, 1, new FrameInput { Jump = true });
                RealTownFlightPosition(sim, out var climbStartSpeed);
                RunFrames(sim, 59, new FrameInput { Jump = true });
                var climbed = RealTownFlightPosition(sim, out _);
                RunFrames(sim, 30, default);
                var letGo = RealTownFlightPosition(sim, out _);
                RunFrames(sim, 90, default);
                var hovering = RealTownFlightPosition(sim, out var hoverSpeed);
                // Passing needs all of the following: more than 12 m forward in 3 s, a climb-start
                // speed at least 80% of the forward speed, more than 3 m of climb, under 0.1 m of
                // height change over 3 s hands-off, and under 0.3 m/s while hovering.
                check(flown > 12f && climbStartSpeed > forwardSpeed * .8f && climbed.Y > forward.Y + 3f && MathF.Abs(hovering.Y - letGo.Y) < .1f && hoverSpeed < .3f, $"fly/W flies it forward ({flown:0} m, {forwardSpeed:0.0} m/s), Space up ({climbed.Y - forward.Y:0.0} m), let go it hovers ({hovering.Y - letGo.Y:0.00} m, {hoverSpeed:0.0} m/s)");
                // Sprint is held for at most 1200 frames (40 s), ending as soon as the aircraft is
                // no longer airborne.
                for (int i = 0; i < 1200 && OnRealTownFlight(sim); i++) sim.Update(new FrameInput { Sprint = true }, 1 / 30f);
                var landed = RealTownFlightPosition(sim, out _);
                // 41 m is the town ground height this file subtracts in every report.
                check(!OnRealTownFlight(sim), $"fly/Shift brings it down to land ({landed.Y - 41:0.0} m above the town's ground at {landed.X - BrickRealTownPlan.OriginX:0},{landed.Z - BrickRealTownPlan.OriginZ:0})");
                RunFrames(sim, 15, default);
                RunFrames(sim, 1, new FrameInput { MountToggle = true });
                var outAt = sim.Player.Position;
                // Getting out must leave the figure within the model's X size plus 2 m of the
                // landing point, measured horizontally.
                check(!sim.InTownVehicle && Vector2.Distance(new Vector2(outAt.X, outAt.Z), new Vector2(landed.X, landed.Z)) < heliModel.Size.X + 2f, $"fly/landed, X gets out beside it ('{sim.LastCraft}')");
                // walk away from it, and left alone it takes up its round again
                var away = landed + new Vector3(0, 0, 60);
                // Only traffic is stepped here, 230 × 0.1 s = 23 s, with one position 60 m along Z
                // from the landing point passed in. The figure itself is not moved.
                for (int i = 0; i < 230; i++) world.UpdateRealTownTraffic(.1f, new[] { away });
                var back = RealTownCarOf(sim, heli.Building, heli.Vehicle);
                // A Y above 56 is more than 15 m over the 41 m ground, and RiderAway must be
                // cleared.
                check(back.Position.Y > 56f && !back.RiderAway, $"fly/left alone it flies back to its round ({back.Position.Y - 41:0} m up)");
            }
        }

        var jet = world.RealTownCars.FirstOrDefault(c => IsRealTownPassengerPlane(c), new World.RealTownCar(-1, -1, default, 0, 0, false, 0, 0));
        check(jet.Building >= 0, "fly/the airport has its passenger plane");
        if (jet.Building < 0) return;
        // The stand point is fixed relative to the town origin: 40 m towards minus X and 172 m
        // towards minus Z.
        var stand = new Vector2(BrickRealTownPlan.OriginX - 40f, BrickRealTownPlan.OriginZ - 172f);
        // Traffic alone is stepped, up to 6000 × 0.1 s = 600 s, with no positions, until the plane
        // is parked at the stand.
        for (int i = 0; i < 6000 && !RealTownJetAtStand(sim, jet, stand); i++) world.UpdateRealTownTraffic(.1f, ReadOnlySpan<Vector3>.Empty);
        check(RealTownJetAtStand(sim, jet, stand), "fly/the passenger plane waits at its stand");
        var parked = RealTownCarOf(sim, jet.Building, jet.Vehicle);
        var planeModel = RealTownVehicleOf(parked);
        var planeFwd = new Vector3(MathF.Sin(parked.Yaw), 0, MathF.Cos(parked.Yaw));
        var planeRight = new Vector3(planeFwd.Z, 0, -planeFwd.X);
        // The figure is placed half the model's Z size plus 1.2 m to the plane's right, 0.1 m up,
        // facing the plane.
        place(parked.Position + planeRight * (planeModel.Size.Z * .5f + 1.2f) + new Vector3(0, .1f, 0), MathF.Atan2(-planeRight.X, -planeRight.Z));
        RunFrames(sim, 6, default);
        var hint = sim.InteractHint;
        RunFrames(sim, 1, new FrameInput { MountToggle = true });
        // The hint is read before X is pressed. Not being on a town ride and not flying a
        // helicopter separates piloting the plane from riding as a passenger.
        check(hint.Contains("[X] Instappen en zelf vliegen") && sim.InTownVehicle && !sim.OnTownRide && !world.IsRealTownHelicopter(1), $"fly/beside the plane at its stand X makes you its pilot (hint '{hint}', '{sim.LastCraft}')");
        if (!sim.InTownVehicle) return;

        Vector3 runwayStart = default;
        float heading = 0, ignoredA = 0, ignoredB = 0;
        world.TryGetDrivenRealTownVehicle(1, out runwayStart, out heading, out ignoredA, out ignoredB);
        // IEEERemainder folds the difference from π into [-π, π]. For example, heading -3.13 gives
        // -3.13 - π ≈ -6.27, which folds to about 0.01 and passes.
        check(MathF.Abs(MathF.IEEERemainder(heading - MathF.PI, MathF.Tau)) < .05f, $"fly/the ground crew turns it to the runway (heading {heading:0.00})");
        int spool = 0;
        while (RealTownAirspeed(sim) < 13f && spool++ < 450) sim.Update(new FrameInput { Throttle = 1f }, 1 / 30f);
        check(RealTownAirspeed(sim) >= 13f, $"fly/R spools up and builds rotation airspeed ({RealTownAirspeed(sim):0.0} m/s in {spool / 30f:0.0} s)");
        float liftOffAfter = -1f, roll = 0f;
        // Pull back for up to 150 frames (5 s). The first frame airborne and more than 1 m above
        // the runway start fixes the lift-off time and the ground roll, and the loop ends once the
        // plane is 12 m up.
        for (int i = 0; i < 150; i++)
        {
            sim.Update(new FrameInput { MoveF = -1f }, 1 / 30f);
            var at = RealTownFlightPosition(sim, out _);
            if (liftOffAfter < 0f && OnRealTownFlight(sim) && at.Y > runwayStart.Y + 1f)
            {
                liftOffAfter = i / 30f;
                roll = Vector2.Distance(new Vector2(at.X, at.Z), new Vector2(runwayStart.X, runwayStart.Z));
            }
            if (at.Y > runwayStart.Y + 12f) break;
        }
        var climbing = RealTownFlightPosition(sim, out var climbSpeed);
        check(liftOffAfter >= 0f && roll > 25f && climbing.Y > runwayStart.Y + 8f && climbSpeed > 10f, $"fly/S rotates and clears the runway (after {liftOffAfter:0.0} s, roll {roll:0} m, {climbing.Y - runwayStart.Y:0} m up, {climbSpeed:0} m/s)");
        float pitchBefore = 0, pitchAfter = 0, bank = 0;
        // Pitch is read before and after 1 s of neutral stick. It must drop but stay positive
        // while speed stays at least 8 m/s. ignoredA and ignoredB only take outputs that this
        // check does not use.
        world.TryGetDrivenRealTownAircraftAttitude(1, out pitchBefore, out ignoredB);
        RunFrames(sim, 30, default);
        RealTownFlightPosition(sim, out var cruiseSpeed);
        world.TryGetDrivenRealTownAircraftAttitude(1, out pitchAfter, out ignoredB);
        check(OnRealTownFlight(sim) && cruiseSpeed >= 8f && pitchAfter < pitchBefore && pitchAfter > 0f, $"fly/neutral stick keeps momentum and eases pitch gradually ({pitchBefore:0.00} to {pitchAfter:0.00}, {cruiseSpeed:0} m/s)");
        RealTownFlight(sim, "plane");
        Vector3 centre = default;
        float headingBefore = 0, headingAfter = 0;
        world.TryGetDrivenRealTownVehicle(1, out centre, out headingBefore, out ignoredB, out ignoredA);
        // Five seconds of full A. Afterwards the heading change, folded into [-π, π], must exceed
        // 0.3 rad, and the bank read on the next line must exceed 0.1.
        RunFrames(sim, 150, new FrameInput { MoveS = -1f });
        world.TryGetDrivenRealTownVehicle(1, out centre, out headingAfter, out ignoredA, out ignoredB);
        world.TryGetDrivenRealTownAircraftAttitude(1, out ignoredB, out bank);
        check(MathF.Abs(MathF.IEEERemainder(headingAfter - headingBefore, MathF.Tau)) > .3f && bank > .1f && OnRealTownFlight(sim), $"fly/A banks and turns the plane in the air ({headingBefore:0.00} to {headingAfter:0.00}, bank {bank:0.00})");
        RealTownFlightPosition(sim, out cruiseSpeed);
        // One frame of closed power must keep more than 85% of cruise speed. For example, from 20
        // m/s the speed must stay above 17.
        RunFrames(sim, 1, new FrameInput { Throttle = -1f });
        RealTownFlightPosition(sim, out var idleSpeed);
        check(idleSpeed > cruiseSpeed * .85f, $"fly/F closes power while the aircraft keeps its momentum ({cruiseSpeed:0} to {idleSpeed:0.0} m/s)");
        // The descent holds closed power with light forward and side stick, for at most 2700
        // frames (90 s) or until the plane is no longer airborne.
        for (int i = 0; i < 2700 && OnRealTownFlight(sim); i++) sim.Update(new FrameInput { Throttle = -1f, MoveF = .35f, MoveS = -.5f }, 1 / 30f);
        var touchdown = RealTownFlightPosition(sim, out _);
        check(!OnRealTownFlight(sim), $"fly/W brings it down and it lands ({touchdown.Y - 41:0.0} m above the town's ground)");
        // Braking with throttle back for at most 450 frames (15 s), stopping once airspeed falls
        // to 0.5 m/s or less.
        for (int i = 0; i < 450 && RealTownAirspeed(sim) > .5f; i++) sim.Update(new FrameInput { Throttle = -1f }, 1 / 30f);
        RunFrames(sim, 1, new FrameInput { MountToggle = true });
        check(!sim.InTownVehicle, $"fly/F brakes it and X gets out ('{sim.LastCraft}')");
    }

    // Every tower has a lift; four of them are ridden up, walked out of, called and sent back down
    private static void RealTownLiftChecks(Simulation sim, Action<bool, string> check, Action<Vector3, float> place, Func<Vector3> feet)
    {
        var world = sim.World;
        // Lists every listed tower model that has no lift, so the check's message names each one
        // that lacks it.
        var skipped = new[] { "zakenwijk-steentjestoren", "zakenwijk-bank", "zakenwijk-donkere-toren", "zakenwijk-hotel", "zakenwijk-kantoor", "zakenwijk-gouden-toren", "zakenwijk-rivier-west", "zakenwijk-rivier-oost", "wijk-draaitoren", "wijk-tweelingtorens", "wijk-trappentoren", "wijk-rondetoren", "wijk-groenetoren", "wijk-kroontoren", "wijk-zilverennaald", "wijk-hoofdkantoor", "wijk-sterrentoren", "wijk-hotelhoogh", "wijk-mediatoren", "wijk-kubus", "wijk-kantoorrood", "wijk-kantoorgroen", "wijk-piramide" }.Where(m => !RealTownHasLift(sim, m)).ToArray();
        check(skipped.Length == 0, $"lifts/every tower has one ({world.RealTownLiftCount} lifts{(skipped.Length != 0 ? "; none in " + string.Join(", ", skipped) : "")})");
        int round = RealTownByModel(sim, "zakenwijk-steentjestoren");
        // This check only runs when that model has a lift. It expects 24 stops with the last,
        // index 23, carrying that exact name.
        if (round >= 0) check(world.RealTownLiftStops(round) == 24 && world.RealTownLiftStopName(round, 23) == "het dak", $"lifts/the Steentjestoren's stops: {world.RealTownLiftStops(round)}, the top {world.RealTownLiftStopName(round, world.RealTownLiftStops(round) - 1)}");

        foreach (var model in new[] { "zakenwijk-kantoor", "zakenwijk-hotel", "wijk-kubus", "wijk-mediatoren" })
        {
            var i = RealTownByModel(sim, model);
            if (i < 0) continue;
            // The deconstruction takes the lift's position, its inward direction and its stop
            // heights. The top stop is the last index.
            var (_, at, inward, stops) = world.RealTownLiftAt(i);
            int top = stops.Count - 1;
            var yaw = MathF.Atan2(inward.X, inward.Z);   // facing back at the building
            place(at + new Vector3(0, .05f, 0), yaw);
            // Twenty frames without pressing X, with feet within 0.1 m of the lift position's
            // height, before a single-frame press of X.
            Step(sim, 20, false);
            bool onFloorWhileWaiting = MathF.Abs(feet().Y - at.Y) < .1f;
            Step(sim, 1, true);
            float minimum = float.MaxValue, maximum = float.MinValue;
            int ticks = 0;
            // At most 1800 frames (60 s) waiting for the top. While At is below 0 the cab is
            // between stops, and the figure's height over the lift position's current Y is tracked
            // as a minimum and a maximum.
            while (ticks < 1800 && world.RealTownLiftState(i).At != top)
            {
                Step(sim, 1);
                float shaftFloor = world.RealTownLiftAt(i).Item2.Y, figureFloor = feet().Y;
                if (world.RealTownLiftState(i).At < 0) { minimum = MathF.Min(minimum, figureFloor - shaftFloor); maximum = MathF.Max(maximum, figureFloor - shaftFloor); }
                ticks++;
            }
            Step(sim, 10);   // the doors finish opening
            var above = feet();
            // Riding counts as standing on the cab when that height stays between -0.1 and 0.4 m,
            // and the figure must end within 0.1 m of the top stop.
            check(onFloorWhileWaiting && world.RealTownLiftState(i).At == top && MathF.Abs(above.Y - stops[top]) < .1f && minimum > -.1f && maximum < .4f, $"lifts/{model}: up to {world.RealTownLiftStopName(i, top)} ({stops[top] - stops[0]:0.0} m in {ticks / 30f:0.0} s), standing on the cab's floor ({minimum:0.00}..{maximum:0.00} m), out at {above.Y - stops[top]:0.00} m");
            for (int t = 0; t < 90 && world.RealTownLiftState(i).Door < 1; t++) Step(sim, 1);   // until the doors are fully open
            // Forty-five frames (1.5 s) of walking forward along inward, the direction the figure
            // was set to face.
            Step(sim, 45, false, 1);
            var outside = feet();
            // Progress is measured along inward from the lift's horizontal position. More than 2 m
            // means the figure has left the shaft.
            float before = Vector3.Dot(outside - new Vector3(at.X, 0, at.Z), inward);
            check(before > 2 && MathF.Abs(outside.Y - stops[top]) < .15f, $"lifts/{model}: walked out onto the top {before:0.0} m before the shaft at {outside.Y - stops[top]:0.00} m");
            // Call it: at the middle stop, in front of the doors, press X and wait
            int far = stops.Count / 2;
            // The figure stands 2.6 m along inward at the middle stop, facing back towards the
            // shaft. stops.Count / 2 rounds down, so 24 stops give stop 12.
            place(new Vector3(at.X, stops[far] + .05f, at.Z) + inward * 2.6f, yaw + MathF.PI);
            Step(sim, 10);
            var call = sim.InteractHint; Step(sim, 1, true);
            int arrived = 0;
            // Arrival means the lift is at that stop with its doors fully open (Door at least 1),
            // within 1800 frames.
            while (arrived < 1800 && (world.RealTownLiftState(i).At != far || !(world.RealTownLiftState(i).Door >= 1))) { Step(sim, 1); arrived++; }
            // The hint must match that exact text, and the figure must still be within 0.1 m of
            // the stop.
            check(call == "🛗 Lift  ·  [X] roepen" && arrived < 1800 && MathF.Abs(feet().Y - stops[far]) < .1f, $"lifts/{model}: called at {world.RealTownLiftStopName(i, far)} (hint '{call}'), there and open after {arrived / 30f:0.0} s");
            // and sent back down to the ground stop
            world.CallRealTownLift(i, 0);
            // Only the lift system is stepped, with no positions, for at most 1800 steps of 1/30
            // s, until this lift is at stop 0 with no target left.
            for (int t = 0; t < 1800 && (world.RealTownLiftState(i).At != 0 || world.RealTownLiftState(i).Target >= 0); t++) world.UpdateRealTownLifts(1 / 30f, Array.Empty<Vector3>());
        }

        // The office's fire stair: walk up its first flight from just inside the wall.
        {
            // Punt.Buildings is searched for the first building with that model, and the check is
            // skipped when there is none.
            int i = Array.FindIndex(Punt.Buildings, x => x.Model == "zakenwijk-kantoor");
            if (i >= 0)
            {
                var office = Punt.WorldPosition(Punt.Buildings[i]);
                var bottom = office + new Vector3(-6.5f, .3f, 10.5f);   // just inside the wall under its run at the back
                // The figure faces yaw π/2 from the bottom point, then settles for 10 frames
                // before its start height is read.
                place(bottom, MathF.PI / 2);
                Step(sim, 10);
                float startY = feet().Y;
                // Sixty frames (2 s) of walking forward must raise the feet by more than 1.6 m.
                Step(sim, 60, false, 1); var climbed = feet();
                check(climbed.Y - startY > 1.6f, $"stairs/kantoor: up the fire stair's first flight {climbed.Y - startY:0.00} m (at {climbed.X - office.X:0.0}, {climbed.Z - office.Z:0.0})");
            }
        }
    }

    // ---- Helpers of the real-town audits ----

    /// <summary>Runs frames of 1/30 s with this input for player 1; the audit never picks a hotbar slot.</summary>
    private static void RunFrames(Simulation sim, int frames, FrameInput input)
    {
        input.HotbarSet = -1;
        for (int frame = 0; frame < frames; frame++) sim.Update(input, 1f / 30f);
    }

    /// <summary>Frames of 1/30 s for player 1: X pressed on the first one when asked, walking forward at the given strength.</summary>
    private static void Step(Simulation sim, int frames, bool pressX = false, float forward = 0f)
    {
        for (int frame = 0; frame < frames; frame++)
            sim.Update(new FrameInput { HotbarSet = -1, MountToggle = pressX && frame == 0, MoveF = forward }, 1f / 30f);
    }

    /// <summary>The town's car, bus, boat or aircraft with this building and vehicle number, as traffic has it now (Building -1 when none).</summary>
    private static World.RealTownCar RealTownCarOf(Simulation sim, int building, int vehicle) =>
        sim.World.RealTownCars.FirstOrDefault(car => car.Building == building && car.Vehicle == vehicle,
            new World.RealTownCar(-1, -1, default, 0f));

    /// <summary>The installed model vehicle behind a traffic car.</summary>
    private static World.RealTownVehicle RealTownVehicleOf(World.RealTownCar car) =>
        World.RealTownModelVehicles![BrickRealTownPlan.Buildings[car.Building].Model][car.Vehicle];

    /// <summary>A flying model that is not a helicopter: the airport's passenger plane.</summary>
    private static bool IsRealTownPassengerPlane(World.RealTownCar car)
    {
        // A missing building, an unknown model or a vehicle index past the fleet all count as not
        // the plane.
        if (car.Building < 0 || World.RealTownModelVehicles == null) return false;
        if (!World.RealTownModelVehicles.TryGetValue(BrickRealTownPlan.Buildings[car.Building].Model, out var fleet) || car.Vehicle >= fleet.Length) return false;
        var vehicle = fleet[car.Vehicle];
        return vehicle.Flies && vehicle.Kind == World.RealTownVehicle.Plane;
    }

    /// <summary>The plane stands still on the ground at its stand: within its own half length (plus 4 m) of the stand point and less than 2 m above the town's ground.</summary>
    private static bool RealTownJetAtStand(Simulation sim, World.RealTownCar jet, Vector2 stand)
    {
        var now = RealTownCarOf(sim, jet.Building, jet.Vehicle);
        if (now.Building < 0) return false;
        var size = RealTownVehicleOf(now).Size;
        // Reach is half the longer horizontal side plus 4 m. For example, a 30 by 8 m plane gives
        // 19 m.
        float reach = MathF.Max(size.X, size.Z) * 0.5f + 4f;
        // 41 + 2 means less than 2 m above the town's ground height used throughout this file.
        return Vector2.Distance(new Vector2(now.Position.X, now.Position.Z), stand) < reach && now.Position.Y < 41f + 2f;
    }

    /// <summary>Player 1 pilots a town aircraft that is off the ground.</summary>
    private static bool OnRealTownFlight(Simulation sim) =>
        sim.InTownVehicle && sim.World.IsFlyingRealTownVehicle(1, out bool airborne) && airborne;

    /// <summary>Where player 1's town vehicle is and how fast it goes; the player's own feet and 0 when not driving one.</summary>
    private static Vector3 RealTownFlightPosition(Simulation sim, out float speed)
    {
        // Speed is the absolute value of the signed speed, so moving backwards still counts as a
        // positive speed.
        if (sim.World.TryGetDrivenRealTownVehicle(1, out var position, out _, out _, out float signed))
        {
            speed = MathF.Abs(signed);
            return position;
        }
        // Not driving gives speed 0 and the figure's own position, so callers comparing positions
        // keep getting a defined value.
        speed = 0f;
        return sim.Player.Position;
    }

    /// <summary>The speed of player 1's town vehicle through the air (0 when not driving one).</summary>
    private static float RealTownAirspeed(Simulation sim)
    {
        // The position is discarded and only the speed is kept.
        RealTownFlightPosition(sim, out float speed);
        return speed;
    }

    /// <summary>Writes the flight state of player 1's aircraft to the console under its label.</summary>
    private static void RealTownFlight(Simulation sim, string label)
    {
        var at = RealTownFlightPosition(sim, out float speed);
        sim.World.TryGetDrivenRealTownVehicle(1, out _, out float heading, out _, out _);
        sim.World.TryGetDrivenRealTownAircraftAttitude(1, out float pitch, out float roll);
        // Positions are printed relative to the town origin horizontally and to the 41 m ground
        // height vertically.
        Console.WriteLine($"fly/{label}: at {at.X - BrickRealTownPlan.OriginX:0.0},{at.Y - 41f:0.0},{at.Z - BrickRealTownPlan.OriginZ:0.0}, heading {heading:0.00}, {speed:0.0} m/s, pitch {pitch:0.00}, roll {roll:0.00}, airborne {OnRealTownFlight(sim)}");
    }

    /// <summary>The first lift standing in the building with this model, or -1.</summary>
    private static int RealTownByModel(Simulation sim, string model)
    {
        // This is a linear scan over every lift. A building index outside the plan's range is
        // skipped rather than indexed.
        for (int lift = 0; lift < sim.World.RealTownLiftCount; lift++)
        {
            int building = sim.World.RealTownLiftAt(lift).Building;
            if (building >= 0 && building < BrickRealTownPlan.Buildings.Length && BrickRealTownPlan.Buildings[building].Model == model) return lift;
        }
        return -1;
    }

    /// <summary>
    /// True when RealTownByModel finds any lift in a building with this model.
    /// </summary>
    private static bool RealTownHasLift(Simulation sim, string model) => RealTownByModel(sim, model) >= 0;

    /// <summary>
    /// Puts the figure at from, facing to, and walks it forward for the given frames of 1/30 s.
    /// Furthest is how far it got towards to along the ground, Highest the highest its feet
    /// came; the walk stops once it is past to.
    /// </summary>
    private static (float Furthest, float Highest, Vector3 From, Vector3 Direction, Vector3 Reached) WalkedThroughDoor(Vector3 from, Vector3 to, int frames, ref Simulation sim)
    {
        // Direction and length are horizontal only, so differences in height between from and to
        // do not count.
        var flat = new Vector3(to.X - from.X, 0f, to.Z - from.Z);
        float length = flat.Length();
        // When from and to coincide, the walk falls back to +Z rather than dividing by zero.
        var direction = length > 0.0001f ? flat / length : Vector3.UnitZ;
        sim.Player.Spawn(from);
        sim.Player.Flying = false;
        // The camera is turned to the walking direction so that MoveF = 1 walks straight at the
        // target. For example, direction (1,0,0) gives yaw π/2.
        sim.Camera.Yaw = MathF.Atan2(direction.X, direction.Z);
        sim.Camera.Pitch = 0f;
        sim.Planetary?.AdoptCompatibilityAction(1);
        float furthest = 0f, highest = sim.Player.Position.Y;
        for (int frame = 0; frame < frames; frame++)
        {
            sim.Update(new FrameInput { HotbarSet = -1, MoveF = 1f }, 1f / 30f);
            var feet = sim.Player.Position;
            // Progress is the furthest projection of the feet onto the walking direction, so
            // sideways sliding does not count and stepping back never lowers it.
            furthest = MathF.Max(furthest, Vector3.Dot(new Vector3(feet.X - from.X, 0f, feet.Z - from.Z), direction));
            highest = MathF.Max(highest, feet.Y);
            // The walk ends early once the whole horizontal length has been covered. For a door
            // that length is 2.6 m.
            if (furthest >= length) break;
        }
        // From, Direction and Reached are returned so that HitName can cast from where the figure
        // ended up.
        return (furthest, highest, from, direction, sim.Player.Position);
    }

    /// <summary>
    /// What stopped a walk: the town part right in front of where the figure stood, looked for at
    /// knee and chest height along the walking direction, named by its building model and part
    /// file; otherwise the ground itself.
    /// </summary>
    private static string HitName((float Furthest, float Highest, Vector3 From, Vector3 Direction, Vector3 Reached) walk, ref Simulation sim)
    {
        var pack = Render.RealTownPack.Shared;
        // Casts run at knee height first, then chest height, each 1.5 m along the walk direction.
        // The first hit on a valid building wins.
        foreach (float height in new[] { 0.4f, 1.2f })
        {
            var hit = sim.World.RaycastRealTown(walk.Reached + Vector3.UnitY * height, walk.Direction, 1.5f);
            if (!hit.Hit || hit.Building < 0 || hit.Building >= BrickRealTownPlan.Buildings.Length) continue;
            string model = BrickRealTownPlan.Buildings[hit.Building].Model;
            // The part is named by its file only when the pack and the instance index are both
            // valid. Otherwise it is reported as "part" with the bare instance number.
            string part = pack != null && pack.Models.TryGetValue(model, out var townModel) && hit.Instance >= 0 && hit.Instance < townModel.Instances.Length
                ? pack.Parts[townModel.Instances[hit.Instance].Part].Name
                : "part " + hit.Instance;
            return $"{model} {part} at {hit.Distance:0.00} m, {height:0.0} m up";
        }
        return "no town part in front (the ground or a step)";
    }
}
