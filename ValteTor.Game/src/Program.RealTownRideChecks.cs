/*
 * Scripted checks that drive the simulation like a player, for the city district's spots, park
 * rides, cable car and airport. Each check moves the player with `place`, steps `sim.Update` in
 * 1/30 s frames, reads `InteractHint` and `LastCraft`, presses X (`MountToggle`) and reports
 * through `check`. The checks share one `sim` and `world` and run in order: each leaves the
 * player, rides and vehicles as it found them or as the next step expects. The local helpers
 * `TryBoard`, `RideAndMeasure` and `WalkToward` hold the shared boarding, riding and walking
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Runs every district check in order and reports each through `check` (pass flag, label).
    /// `place` receives a position and a float (0 or π here), and `feet` returns the player's
    /// current foot position. The method returns nothing; its results exist only as `check` calls
    /// and console lines.
    /// </summary>
    private static void RealTownRideChecks(Simulation sim, Action<bool, string> check,
        Action<Vector3, float> place, Func<Vector3> feet)
    {
        var world = sim.World;
        // The plane is the one ride that flies, and a pilot sits in its cockpit.
        var realPlane = World.RealTownModelVehicles != null && World.RealTownModelVehicles.TryGetValue("3181", out var vs)
            ? vs.FirstOrDefault(v => v.Kind == VehicleKind.Airplane) : null;
        // Fails if the model table is absent, has no entry under "3181", has no airplane among
        // that entry's vehicles, or the plane's `Rider` is false.
        check(realPlane != null && realPlane.Rider, "pilot/the passenger plane carries its pilot in the cockpit");

        // Every spot in the city, by kind, and that the district's furniture is placed.
        var spots = world.RealTownSpots;
        // Diagnostic listing by kind. Seats and benches print only a count; other kinds also list
        // each spot as text@model plus its local position.
        foreach (var group in spots.GroupBy(s => s.Kind).OrderBy(g => g.Key))
            Console.WriteLine($"  (spots {group.Key}: {group.Count()}{(group.Key == "seat" || group.Key == "bench" ? "" : " " + string.Join(" ", group.Select(s => (s.Text.Length > 0 ? s.Text + "@" : "") + BrickRealTownPlan.Buildings[s.Building].Model + LocalText(s.At))))})");
        // Seats and benches are counted together, so 40 benches and no seats would still pass.
        check(spots.Count(s => s.Kind is "seat" or "bench") >= 40, $"spots/chairs and benches to sit on ({spots.Count(s => s.Kind is "seat" or "bench")})");
        // Needs at least 40 signs in total, plus the three named stall texts.
        check(spots.Count(s => s.Kind == "sign") >= 40 && spots.Any(s => s.Text == "IJS") && spots.Any(s => s.Text == "HOTDOG") && spots.Any(s => s.Text == "SUIKERSPIN"), "spots/lettered stalls (ice cream, hot dog, candy floss...)");
        // Lift stops and lifts share the count of 12; there must also be one fountain and two
        // balloon spots.
        check(spots.Count(s => s.Kind is "liftstop" or "lift") >= 12 && spots.Any(s => s.Kind == "fountain") && spots.Count(s => s.Kind == "balloon") >= 2, "spots/lifts, a fountain and balloon sellers");

        // Walking to a spot and pressing X buys there - the ice-cream stall sells a treat.
        var stall = spots.FirstOrDefault(s => s.Text == "IJS" && BrickRealTownPlan.Buildings[s.Building].Model == "town-park-icecream");
        // A spot is a value type here: when nothing matches, `FirstOrDefault` gives the default
        // value, and its null `Kind` marks "not found".
        if (stall.Kind != null)
        {
            var at = World.TownSpotStand(stall);
            // The height is fixed at 41.6 rather than taken from the spot, unlike the sign checks
            // below.
            place(new Vector3(at.X, 41.6f, at.Z), 0);
            // Six idle frames let the interaction hint update before it is read.
            for (int i = 0; i < 6; i++) sim.Update(new FrameInput(), 1f / 30);
            var buyHint = sim.InteractHint;
            int treats = sim.TownTreats;
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            // Passes only when the hint names the stall and exactly one treat was added by the
            // single press.
            check(buyHint.Contains("IJskraam") && sim.TownTreats == treats + 1, $"spots/X at the ice-cream stall buys an ice cream ('{buyHint}', '{sim.LastCraft}')");
        }

        // Every lettered place in the city answers X: each is verified by standing at it and pressing X.
        var letterPlaces = new[] { "KLUIS", "GEHEIME", "REX", "THEATER", "BIBLIOTHEEK", "TV", "TOERNOOI", "KASTEEL", "POPPENKAST", "OEFENVELD", "BROOD", "KERKER", "CRUISESCHIP", "VEERPONT", "KABOUTERS", "STATION", "SKYWALK", "KRATER", "LAVA", "AQUARIUM", "WATERPARK", "LANCEERPLATFORM", "STERRENWACHT", "PLANETARIUM", "GLAS", "EENHOORN", "DIERENKLINIEK", "WASSTRAAT", "HULPDIENSTEN", "MIDGETGOLF", "BERGDORP" };
        // Words that gave no sign of a response; any entry here fails the check below.
        var quiet = new List<string>();
        // Words whose X put the player on a vehicle or ride. These count as answering, and they
        // are listed only for the report.
        var stepIn = new List<string>();
        foreach (var word in letterPlaces)
        {
            var spot = spots.FirstOrDefault(s => s.Kind == "sign" && s.Text == word);
            // A word with no sign spot at all is reported as not baked and counts as quiet.
            if (spot.Kind == null) { quiet.Add($"{word} (not baked)"); continue; }
            var front = World.TownSpotStand(spot);
            // The player is placed 0.3 above the sign's own height, so signs on raised floors are
            // reached.
            place(new Vector3(front.X, spot.At.Y + 0.3f, front.Z), 0);
            // 45 frames is 1.5 s of settling before the prompt is judged.
            for (int i = 0; i < 45; i++) sim.Update(new FrameInput(), 1f / 30);
            // Without a prompt at the front, try the opposite side of the spot, then the spot itself.
            if (!sim.InteractHint.Contains("[X]"))
            {
                // Mirrors the front stand through the spot centre. For example, At (10,_,5) and
                // front (12,_,5) give (8,_,5). Y is replaced just below.
                var backStand = 2 * spot.At - front;
                place(new Vector3(backStand.X, spot.At.Y + 0.3f, backStand.Z), 0);
                for (int i = 0; i < 45; i++) sim.Update(new FrameInput(), 1f / 30);
            }
            if (!sim.InteractHint.Contains("[X]"))
            {
                place(new Vector3(spot.At.X, spot.At.Y + 0.3f, spot.At.Z), 0);
                for (int i = 0; i < 45; i++) sim.Update(new FrameInput(), 1f / 30);
            }
            // Hint and `LastCraft` are captured before the press, so a changed `LastCraft`
            // afterwards shows that the press did something.
            var hint = sim.InteractHint;
            var craft = sim.LastCraft;
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            // A vehicle or ride boarding counts as an answer even without a `LastCraft` change.
            if (sim.InTownVehicle || sim.OnTownRide)
            {
                // A lettered place that puts you on a vehicle or ride answers too.
                stepIn.Add(word);
                // Leaves the vehicle or ride straight away, so the next word starts on foot and is
                // not carried off.
                if (sim.InTownVehicle) world.LeaveRealTownVehicle(1, new Vector3(0.3f, 1.8f, 0.3f), out _, out _);
                if (sim.OnTownRide) world.LeaveRealTownRide(1, out _);
            }
            else if (hint.Contains("[X]") && sim.LastCraft != craft && sim.LastCraft.Length > 0) { /* entered */ }
            else quiet.Add($"{word} ('{hint}' at {LocalText(feet())})");
        }
        // Passes only when every word either boarded something or showed an [X] prompt and changed
        // `LastCraft`.
        check(quiet.Count == 0, $"spots/every district's lettered places answer X ({letterPlaces.Length} words{(stepIn.Count > 0 ? $"; by a vehicle or ride: {string.Join(", ", stepIn)}" : "")}{(quiet.Count > 0 ? $"; quiet: {string.Join(", ", quiet)}" : "")})");

        // A bench: X sits down, X stands up.
        var bench = spots.FirstOrDefault(s => s.Kind == "bench");
        if (bench.Kind != null)
        {
            var at = World.TownSpotStand(bench);
            // Placed 0.2 below the bench spot's height, unlike the +0.3 used for signs.
            place(new Vector3(at.X, bench.At.Y - 0.2f, at.Z), 0);
            for (int i = 0; i < 10; i++) sim.Update(new FrameInput(), 1f / 30);
            var benchHint = sim.InteractHint;
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            // Sitting registers as a town ride, so both `OnTownRide` and the seat query must hold.
            bool sat = sim.OnTownRide && world.IsOnTownSeat(1);
            for (int i = 0; i < 10; i++) sim.Update(new FrameInput(), 1f / 30);
            // The second X must end the ride state; the check needs both the sit and the stand.
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            check(sat && !sim.OnTownRide, $"spots/X sits down on a bench and stands up again ('{benchHint}')");
        }

        // Lifts: the lowest lift spot goes up.
        var farLift = spots.Where(s => s.Kind is "lift").OrderBy(s => s.At.Y).FirstOrDefault();
        // `OrderBy` on Y picks the lowest lift spot; no lift spot leaves this test unrun.
        if (farLift.Kind != null)
        {
            place(farLift.At + new Vector3(0, 0.1f, 0), 0);
            for (int i = 0; i < 6; i++) sim.Update(new FrameInput(), 1f / 30);
            var liftHint = sim.InteractHint;
            var startY = feet().Y;
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            for (int i = 0; i < 6; i++) sim.Update(new FrameInput(), 1f / 30);
            // The feet must rise more than 20 m within the press frame and six frames after it
            // (about 0.23 s).
            check(feet().Y > startY + 20, $"spots/the lift goes up to the roof ({feet().Y - startY:0} m, '{liftHint}', '{sim.LastCraft}')");
        }

        // Every park ride runs: near its entrance, X boards, the ride carries its rider and lets them off
        // afterwards where they got on.
        foreach (var (id, minSpan) in new[] { ("town-park-wheel", 8f), ("town-park-carousel", 3f), ("town-park-zweefmolen", 3f), ("town-park-theekopjes", 1.5f), ("town-park-valtoren", 15f), ("town-park-schommelschip", 2f), ("town-park-vliegtuigjes", 3f), ("town-park-botsautos", 1.5f), ("40335", 1f), ("31084", 10f) })
        {
            // A missing ride fails its check and skips the rest of that ride's checks.
            if (!world.TryGetRealTownRide(id, out int bld, out Vector3 at, out _)) { check(false, $"ride/{id} is a ride"); continue; }
            place(at + new Vector3(0, 0.4f, 0), 0);
            string hint = "";
            // `hint` is filled before the press, so it shows what the player saw at the entrance.
            bool boarded = TryBoard(out hint);
            check(boarded, $"ride/{id}: X at its entrance boards ({sim.LastCraft}) hint '{hint}'");
            if (!boarded) continue;
            {
                // C: the camera is the rider's eyes on their seat, and C cycles out to watch the rider and back.
                if (world.TryGetRealTownRideSeat(1, out _, out var seatForward, out _))
                {
                    // Three frames let the camera settle onto the seat before it is measured.
                    for (int i = 0; i < 3; i++) sim.Update(new FrameInput(), 1f / 30);
                    world.TryGetRealTownRideEyes(1, out var head, out var look, out _);
                    var headOff = Vector3.Distance(sim.Camera.Eye, head);
                    // Compares horizontal directions only. A dot product above 0.95 allows about
                    // 18° between the look direction and the camera.
                    var facing = Vector3.Dot(Vector3.Normalize(new Vector3(look.X, 0, look.Z)), Vector3.Normalize(new Vector3(sim.Camera.Forward.X, 0, sim.Camera.Forward.Z)));
                    check(sim.CockpitView && headOff < 0.05f && facing > 0.95f && !sim.WatchedOnTownRide(1), $"ride/{id}: the camera is the rider's eyes on the seat ({headOff:0.00} m, looking along it: {facing:0.00})");
                    // Second press: out to watch the rider from where they are, looking at them; third: back on the seat.
                    sim.Update(new FrameInput { CycleCameraView = true }, 1f / 30);
                    // After the view switch, the seat position is the point the outside camera
                    // should aim at.
                    world.TryGetRealTownRideSeat(1, out var watchFrom, out _, out _);
                    // Aims 0.8 above the seat, roughly at the rider's body. The camera must be
                    // over 3 m away and look there within a dot of 0.9.
                    var towardRider = Vector3.Normalize(watchFrom + Vector3.UnitY * 0.8f - sim.Camera.Eye);
                    var stepped = Vector3.Distance(sim.Camera.Eye, watchFrom);
                    check(stepped > 3 && Vector3.Dot(towardRider, sim.Camera.Forward) > 0.9f && sim.WatchedOnTownRide(1), $"ride/{id}: C watches the rider from outside ({stepped:0.0} m away, looking at them, '{sim.LastCraft}')");
                    sim.Update(new FrameInput { CycleCameraView = true }, 1f / 30);
                    world.TryGetRealTownRideEyes(1, out head, out _, out _);
                    check(Vector3.Distance(sim.Camera.Eye, head) < 0.05f && !sim.WatchedOnTownRide(1), $"ride/{id}: C again: back on the seat ('{sim.LastCraft}')");
                }
                // The cap is 150 frames (5 s). A ride still running then leaves `OnTownRide` true,
                // and the end check fails.
                var (span, maxUp, elapsed) = RideAndMeasure(150);
                check(span > minSpan, $"ride/{id}: it carries its rider ({span:0.0} m from the seat's start, {maxUp:0.0} m up)");
                var end = feet();
                // Horizontal distance only: the rider must end within 6 m of the entrance and
                // within 1.5 m of its height.
                var offward = Vector2.Distance(new Vector2(end.X, end.Z), new Vector2(at.X, at.Z));
                check(!sim.OnTownRide && offward < 6 && MathF.Abs(end.Y - at.Y) < 1.5f, $"ride/{id}: at the end the rider is off at its way out after {elapsed:0} s ({offward:0.0} m from the entrance, '{sim.LastCraft}')");
                // After the Ferris wheel: the mouse turns the view and W walks where you look.
                if (id == "town-park-wheel" && !sim.OnTownRide)
                {
                    for (int i = 0; i < 5; i++) sim.Update(new FrameInput(), 1f / 30);
                    var before = sim.Camera.Yaw;
                    // Five frames of LookYaw 0.1 are expected to turn the view by 0.5 rad in
                    // total, within ±0.1.
                    for (int i = 0; i < 5; i++) sim.Update(new FrameInput { LookYaw = 0.1f }, 1f / 30);
                    // `IEEERemainder` by τ wraps the difference into [-π, π], so crossing the 0/2π
                    // seam does not show as a near-full turn.
                    var turnedBy = MathF.IEEERemainder(sim.Camera.Yaw - before, MathF.Tau);
                    var downhill = feet();
                    // Twenty frames of walking forward.
                    for (int i = 0; i < 20; i++) sim.Update(new FrameInput { MoveF = 1 }, 1f / 30);
                    var walked = feet() - downhill;
                    // `Atan2(X, Z)` is the heading actually walked; it must lie within 0.6 rad of
                    // the camera yaw, after wrapping.
                    var walkedBy = MathF.Abs(MathF.IEEERemainder(MathF.Atan2(walked.X, walked.Z) - sim.Camera.Yaw, MathF.Tau));
                    check(MathF.Abs(MathF.Abs(turnedBy) - 0.5f) < 0.1f && new Vector2(walked.X, walked.Z).Length() > 1 && walkedBy < 0.6f, $"ride/after the Ferris wheel the mouse turns the view ({turnedBy:0.00} rad) and W walks where you look ({new Vector2(walked.X, walked.Z).Length():0.0} m, {walkedBy:0.00} rad off the view)");
                }
            }
        }
        // ride/the playground's swing - ordinary props in the model, made to swing: X beside it sits on it.
        {
            // A fixed point beside the swing, given relative to the district origin at ground
            // height 41.6.
            Vector3 at = new Vector3(BrickRealTownPlan.OriginX + 85, 41.6f, BrickRealTownPlan.OriginZ - 84.6f);
            place(at, MathF.PI);
            bool boarded = TryBoard(out string hint);
            check(boarded && hint.Contains("Schommel"), $"ride/the playground's swing: X beside it sits on it ({sim.LastCraft}) hint '{hint}'");
            if (boarded)
            {
                // The cap is 60 frames (2 s). The swing must move the feet over 0.5 m horizontally
                // and end with the player off and within 1 m of y 41.
                var (swing, _, after) = RideAndMeasure(60);
                var endAndComebacks = feet();
                check(swing > 0.5f && !sim.OnTownRide && MathF.Abs(endAndComebacks.Y - 41f) < 1, $"ride/the swing swings ({swing:0.0} m) and you are off after {after:0} s (y {endAndComebacks.Y - 41f:0.0})");
            }
            // The Ferris wheel turns right round while its gondolas hang level.
            {
                // If the wheel model is missing, `FindIndex` gives -1, no cars match, `maxLean`
                // stays 0 and the check fails.
                var wheel = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "town-park-wheel");
                float worstCar = 0, maxLean = 0;
                // Advances only the rides, 900 × 0.1 s = 90 s, without `sim.Update`, so the player
                // is not involved.
                for (int t = 0; t < 900; t++)
                {
                    world.UpdateRealTownRides(0.1f);
                    foreach (var pose in world.RealTownRideCars.Where(c => c.Building == wheel))
                    {
                        // Train 0, car 0 is tracked as the turning part and all other cars as
                        // gondolas. `Acos` of `Up.Y` is the tilt from vertical, clamped so
                        // rounding past ±1 cannot give NaN.
                        if (pose.Train == 0 && pose.Car == 0) maxLean = MathF.Max(maxLean, MathF.Acos(Math.Clamp(pose.Up.Y, -1, 1)));
                        else worstCar = MathF.Max(worstCar, MathF.Acos(Math.Clamp(pose.Up.Y, -1, 1)));
                    }
                }
                // A lean over 2.5 rad (about 143°) means the tracked part came nearly upside down.
                // Gondolas must stay within 0.01 rad of upright the whole time.
                check(maxLean > 2.5f && worstCar < 0.01f, $"ride/the Ferris wheel turns right round ({maxLean:0.0} rad) with its gondolas level ({worstCar:0.000} rad)");
            }
            // The cable car: two stations at different heights - ride up from the lower one and back down.
            if (world.TryGetRealTownRide("area-cablecar", out int cableBuilding, out _, out Vector3[] stops) && stops.Length >= 2)
            {
                // Only the building index 2 passes.
                check(cableBuilding == 2, "cable car/runs on its cable");
                // The lowest stop is the park end and the highest is the peak; with more than two
                // stops, the middle ones are ignored.
                var parkEnd = stops.OrderBy(s => s.Y).First();
                var peak = stops.OrderBy(s => s.Y).Last();
                // Converts to district-local coordinates, the form that `TownPoint` and
                // `WalkToward` take.
                var parkX = parkEnd.X - BrickRealTownPlan.OriginX;
                var parkZ = parkEnd.Z - BrickRealTownPlan.OriginZ;
                // From the foot of the steps up onto the bottom platform.
                place(TownPoint(parkX + 2, parkZ + 27), MathF.PI);
                // Ten idle frames let the player settle at the foot of the steps.
                for (int i = 0; i < 10; i++) sim.Update(new FrameInput(), 1f / 30);
                // Each WalkToward call places the player at the point and then walks forward, so
                // each step starts from a fixed position and not from where the last walk ended.
                var lower = WalkToward(parkX + 2, parkZ + 8, 12);
                WalkToward(parkX + 2, parkZ + 5.2f, 4);
                WalkToward(parkX + 3.2f, parkZ + 5.2f, 4);
                WalkToward(parkX + 3.2f, parkZ + 2.6f, 4);
                var up = WalkToward(parkX + 1.6f, parkZ + 1.4f, 4);
                // The walk counts as reaching the platform when the feet are within 1 m below the
                // lowest stop.
                check(up.Y > parkEnd.Y - 1, $"cable car/up the steps onto the bottom platform (at {LocalText(up + new Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ))}, walkway {lower.Y:0.0})");
                bool gotOn = TryBoard(out string atFoot);
                check(gotOn, $"cable car/X on the bottom platform boards a gondola ({sim.LastCraft}) hint '{atFoot}'");
                if (!gotOn)
                {
                    var cable = Array.FindIndex(BrickRealTownPlan.Buildings, b => b.Model == "area-cablecar");
                    // Diagnostics printed only when boarding fails: the stops, the feet and every
                    // gondola of the cable-car building.
                    Console.WriteLine($"  (cable car: stops {string.Join(" ", stops.Select(LocalText))}, feet {LocalText(feet())}, gondolas {string.Join(" ", world.RealTownRideCars.Where(c => c.Building == cable).Select(c => LocalText(c.Position)))})");
                }
                if (gotOn)
                {
                    // The cap is 240 frames (8 s). The rider must climb over 40 m and step off
                    // within 1.5 m below the peak stop.
                    var (_, maxUp, secondsUp) = RideAndMeasure(240);
                    var there = feet();
                    check(!sim.OnTownRide && there.Y > peak.Y - 1.5f && maxUp > 40, $"cable car/up to Het Bergdorp in {secondsUp:0} s, out on the top platform (y {there.Y:0.0}, {sim.LastCraft})");
                    // Boards again from wherever the ride up ended, which is expected to be the
                    // top platform.
                    gotOn = TryBoard(out atFoot);
                    check(gotOn, $"cable car/X on the top platform boards a gondola down ({sim.LastCraft}) hint '{atFoot}'");
                    if (gotOn)
                    {
                        (_, _, secondsUp) = RideAndMeasure(240);
                        there = feet();
                        // The ride down must end within 1.5 m of the park-end stop's height.
                        check(!sim.OnTownRide && MathF.Abs(there.Y - parkEnd.Y) < 1.5f, $"cable car/down to the theme park in {secondsUp:0} s (y {there.Y:0.0}, {sim.LastCraft})");
                    }
                }
            }
            else check(false, "cable car/is a ride with two stations");
            // The airport: through the terminal's front door, across the hall and out through Gate A, where
            // the plane boards a passenger and lands them back at the gate after its round.
            place(TownPoint(-32, -121), MathF.PI);
            // Ten frames let the player settle outside the terminal before walking.
            for (int i = 0; i < 10; i++) sim.Update(new FrameInput(), 1f / 30);
            {
                // Coordinates are district-local. Eight frames of walking must carry the feet past
                // z -127, inside the hall.
                var inDoor = WalkToward(-32, -130, 8);
                check(inDoor.Z < -127, $"airport/through the terminal's front door into the hall (z {inDoor.Z:0.0})");
                WalkToward(-32, -143, 10);
                WalkToward(-44, -145, 8);
                var acrossHall = WalkToward(-44, -151.5f, 10);
                check(acrossHall.Z < -149.5f, $"airport/across the hall and out through Gate A onto the apron (at {acrossHall.X:0.0}, {acrossHall.Z:0.0})");
                string flying = "";
                bool aboard = false;
                // Waits up to 7200 frames (240 s) for the plane, reading the hint every 15 frames
                // (0.5 s).
                for (int i = 0; i < 7200 && !aboard; i++)
                {
                    sim.Update(new FrameInput(), 1f / 30);
                    if (i % 15 == 0)
                    {
                        var h = sim.InteractHint;
                        // Remembers the latest "flight under way" hint that had no [X] prompt; it
                        // appears only in the report.
                        if (h.Contains("rondvlucht") && !h.Contains("[X]")) flying = h;
                        // Presses X as soon as the boarding prompt shows. Boarding counts only if
                        // the player is riding as the plane's passenger.
                        if (h.Contains("[X] Instappen als passagier")) { sim.Update(new FrameInput { MountToggle = true }, 1f / 30); aboard = sim.OnTownRide && world.IsPlanePassenger(1); }
                    }
                }
                check(aboard, $"airport/at Gate A X boards the plane ({sim.LastCraft}){(flying != "" ? $" after '{flying}'" : "")}");
                if (aboard)
                {
                    // The cap is 420 frames (14 s). The flight must rise over 30 m and end within
                    // 3 m of the gate horizontally.
                    var (_, maxUp, elapsed) = RideAndMeasure(420);
                    var landed = feet();
                    var gate = TownPoint(-44, -151.5f);
                    check(!sim.OnTownRide && maxUp > 30 && Vector2.Distance(new Vector2(landed.X, landed.Z), new Vector2(gate.X, gate.Z)) < 3, $"airport/the plane flies its round ({maxUp:0} m up, {elapsed:0} s) and lands its passenger at Gate A ({sim.LastCraft})");
                }
            }
        }
        // Returns before the local functions, which are reached only through calls.
        return;

        // Walk to a point in the district and report where the feet end up, relative to the district's origin.
        Vector3 WalkToward(float x, float z, float frames)
        {
            // Each walk starts from the given point at angle π rather than from where the previous
            // walk ended. The `frames` count is compared with an int counter.
            place(TownPoint(x, z), MathF.PI);
            for (int i = 0; i < frames; i++) sim.Update(new FrameInput { MoveF = 1 }, 1f / 30);
            // X and Z are made relative to the district origin, but Y stays absolute.
            return feet() - new Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ);
        }
        // Ride until the rider is off or a cap is reached: how far they got from the start, how high, and how long it took.
        (float span, float maxUp, float elapsed) RideAndMeasure(int limit)
        {
            // Returns all zeros when the player is not on a seat, which fails every span or height
            // check that follows.
            if (!world.TryGetRealTownRideSeat(1, out _, out _, out _)) return (0, 0, 0);
            var start = feet();
            float span = 0, maxUp = 0, t = 0;
            // Stops at the cap or as soon as the seat query fails, that is, once the rider is off.
            for (int i = 0; i < limit && world.TryGetRealTownRideSeat(1, out _, out _, out _); i++)
            {
                sim.Update(new FrameInput(), 1f / 30);
                var now = feet();
                // Span is the largest horizontal distance from the starting feet. maxUp never
                // drops below 0, since it starts there.
                span = MathF.Max(span, Vector2.Distance(new Vector2(now.X, now.Z), new Vector2(start.X, start.Z)));
                maxUp = MathF.Max(maxUp, now.Y - start.Y);
                // Elapsed is the index of the last frame over 30. For example, leaving during the
                // 90th update gives 89/30 ≈ 2.97 s.
                t = i / 30f;
            }
            return (span, maxUp, t);
        }
        bool TryBoard(out string hint)
        {
            // Six idle frames let the hint refresh at the new position. The hint is read before
            // the single X press, and the result is whether a ride started.
            for (int i = 0; i < 6; i++) sim.Update(new FrameInput(), 1f / 30);
            hint = sim.InteractHint;
            sim.Update(new FrameInput { MountToggle = true }, 1f / 30);
            return sim.OnTownRide;
        }
    }
}
