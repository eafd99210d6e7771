/*
 * Headless survey and look-shot helpers plus the rocket destination buttons. RunRealTownSurvey
 * warms up a simulation, prints where vehicles and selected entities stand, samples day and night
 * light, and times simulation ticks. RideLookShots and RobberLookShots only run when their
 * environment variables are set; they steer the simulation into a scene and pass shot names or
 * camera poses to a caller-supplied callback. RocketDestinationButtonRect is the single layout
 * used both to draw the ten destination buttons and to hit-test clicks, so a change there moves
 * drawing and clicking together.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    // Real-town wide footprint survey: no window, no GL. Runs the game warmed up
    // on the new content and lists the actual world positions of every special
    // entity so building footprints can be measured exactly.
    static int RunRealTownSurvey()
    {
        SetConsoleUtf8BestEffort();
        var sim = new Simulation(94071, 128, 4, null, WorldEdition.Parts, 9)
        {   // no title screen, plain (tutorial off) world
            WelcomeOpen = false, DiscoveryHelperEnabled = false, HudControlsHintEnabled = false };
        sim.EnablePlanetaryRoundWorld();
        var origin = new Vector3(BrickRealTownPlan.OriginX, 41f, BrickRealTownPlan.OriginZ);
        // Formats with the invariant culture, so the decimal separator is always a dot whatever
        // the machine locale; 12.34 prints as "12.3".
        static string V(Vector3 p) => FormattableString.Invariant($"({p.X:0.0}, {p.Y:0.0}, {p.Z:0.0})");
        // Sets the time of day, lets the world run a second in it and prints the light it gives.
        void Shot(string name, float day)
        {
            sim.Time.Day = day;
            // An empty FrameInput means no player input, so only time and world state advance
            // before the light is sampled.
            for (int i = 0; i < 60; i++) sim.Update(new(), 1f / 60f);
            var sky = sim.Time.SkyColor();
            Console.WriteLine(FormattableString.Invariant($"{name}: day {sim.Time.Day:0.00} sky ({sky.X:0.00}, {sky.Y:0.00}, {sky.Z:0.00}) sun {V(sim.Time.SunDir())} daylight {sim.Time.DayLight():0.00}"));
        }
        Console.WriteLine("spawn " + V(sim.SpawnPos));
        Console.WriteLine($"airplane alive={sim.AirplaneAlive} at {V(sim.AirplanePos)}");
        Console.WriteLine($"airplane2 alive={sim.AirplaneTier2Alive} at {V(sim.AirplaneTier2Pos)}");
        // Block lookups use floor, so an X of -0.5 maps to cell -1; the surface lookup uses a
        // plain int cast, which maps -0.5 to 0.
        Console.WriteLine($"boat alive={sim.BoatAlive} at {V(sim.BoatPos)} block {sim.World.Get((int)MathF.Floor(sim.BoatPos.X), (int)MathF.Floor(sim.BoatPos.Y), (int)MathF.Floor(sim.BoatPos.Z))} below {sim.World.Get((int)MathF.Floor(sim.BoatPos.X), (int)MathF.Floor(sim.BoatPos.Y) - 1, (int)MathF.Floor(sim.BoatPos.Z))} surface {sim.World.PartsTerrainSource?.SurfaceBlock((int)sim.BoatPos.X, (int)sim.BoatPos.Z)}");
        Console.WriteLine($"train alive={sim.TrainCartAlive} at {V(sim.TrainCartPos)}");
        Console.WriteLine($"helicopter alive={sim.HelicopterAlive} at {V(sim.HelicopterPos)}");
        Console.WriteLine("balloon at " + V(sim.BalloonPos));
        // The rocket line is printed only when its shared position converts back to the original
        // coordinates; the body result is not used here.
        if (sim.Planetary.Legacy.TryToOriginal(sim.Planetary.SharedRocket.Position, out var rocketSurvey, out var rocketSurveyBody))
            Console.WriteLine("rocket at " + V(rocketSurvey));
        // The name filter is a case-sensitive substring match; matches are grouped per model name,
        // sorted by name, and at most four positions are printed per group.
        foreach (var g in sim.Entities.Where(e => e.Model.Name.Contains("erie") || e.Model.Name.Contains("ram") || e.Model.Name.Contains("Fiets") || e.Model.Name.Contains("Lowrider") || e.Model.Name.Contains("Schaak") || e.Model.Name.Contains("Kerstboom") || e.Model.Name.Contains("Gemaal") || e.Model.Name.Contains("achine")).GroupBy(e => e.Model.Name).OrderBy(g => g.Key))
            Console.WriteLine($"entity {g.Key} x{g.Count()}: " + string.Join("; ", g.Take(4).Select(e => V(e.Pos))));
        Console.WriteLine("quests: " + string.Join(" | ", sim.Quests.Select(q => q.Title)));
        // Simulation timing: how long does one 60 Hz tick cost while standing,
        // walking and strafing?
        Shot("day", day: 0.42f); Shot("night", day: 0.9f);
        // The day is reset after the night shot, so all timing runs in daylight from a fresh
        // spawn.
        sim.Time.Day = 0.42f; sim.Player.Spawn(sim.SpawnPos);
        for (int i = 0; i < 60; i++) sim.Update(new(), 1f / 60f);  // warm caches + chunks
        var sw = Stopwatch.StartNew();
        // The average is taken over 300 ticks; for example, 1500 ms in total gives 5.00 ms per
        // tick.
        for (int i = 0; i < 300; i++) sim.Update(new(), 1f / 60f);
        double standMs = sw.Elapsed.TotalMilliseconds / 300;
        sw.Restart();
        for (int i = 0; i < 300; i++) sim.Update(new() { MoveF = 1 }, 1f / 60f);
        double walkMs = sw.Elapsed.TotalMilliseconds / 300;
        // The GC count is captured just before the strafing loop, so the printed gen0 count covers
        // strafing only.
        long startG0 = GC.CollectionCount(0);
        sw.Restart();
        for (int i = 0; i < 300; i++) sim.Update(new() { MoveS = 1 }, 1f / 60f);
        double strafeMs = sw.Elapsed.TotalMilliseconds / 300;
        Console.WriteLine($"simulation ms/frame: standing {standMs:0.00}, walking {walkMs:0.00}, strafing {strafeMs:0.00} (gen0 GCs {GC.CollectionCount(0) - startG0})");
        return 0;
    }

    /// <summary>
    /// Does nothing unless FUNCRAFT_LOOK_RIDES is set and the ride catalog exists. For each chosen
    /// model it spawns at the ride, boards it, waits for motion, takes shots, then waits for the
    /// ride to end.
    /// </summary>
    private static void RideLookShots(Simulation sim, Action<string> gameShot)
    {
        string rides = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_RIDES");
        // The catalog (not the Entities list) is the model source.
        var rideModels = ValteTor.Core.World.RealTownModelRides;
        if (string.IsNullOrEmpty(rides) || rideModels == null) return;
        var world = sim.World;
        var plan = BrickRealTownPlan.Buildings;
        // With "all", the catalog is filtered by the listed prefixes, suffix and substring,
        // ignoring case, and sorted ordinally for a stable order; otherwise the variable is read
        // as a comma list of model names.
        string[] models = rides == "all" ? rideModels.Keys
            .Where(m => m.StartsWith("rits_", StringComparison.OrdinalIgnoreCase) ||
                        m.StartsWith("trein_", StringComparison.OrdinalIgnoreCase) ||
                        m.StartsWith("vliegt", StringComparison.OrdinalIgnoreCase) ||
                        m.EndsWith("_vliegt", StringComparison.OrdinalIgnoreCase) ||
                        m.Contains("kapitalische", StringComparison.OrdinalIgnoreCase))
            .OrderBy(m => m, StringComparer.Ordinal).ToArray() : rides.Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Review floats: FUNCRAFT_LOOK_RIDE_EYE=2.2,3.5 adds cab-POV look shots at those
        // eye heights.
        float[] eyeHeights = (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_RIDE_EYE") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Saved so that the eye height is restored after the per-height shots; a malformed
        // FUNCRAFT_LOOK_RIDE_EYE entry makes float.Parse throw above.
        float eyeUp0 = ValteTor.Core.World.RideEyeUp;
        // Uses the same 1/30 s tick as the loops below.
        void Step(int frames, FrameInput input) { for (int f = 0; f < frames; f++) sim.Update(input, 1f / 30f); }
        foreach (var model in models)
        {
            // Models without a ride are reported and skipped, not treated as errors.
            if (!world.TryGetRealTownRide(model, out int slots, out Vector3 at, out _)) { Console.WriteLine($"ride look: {model} has no ride"); continue; }

            // Spawn at the ride and wait until its enter hint is visible.
            sim.Player.Spawn(at + new Vector3(0, 0.4f, 0));
            sim.Player.Flying = false;
            sim.Planetary?.AdoptCompatibilityAction(1);
            sim.Planetary?.SyncCompatibility(1);
            // Requests 64 blocks on each side of the ride, so the ground and ride area are
            // prepared before waiting for the hint.
            world.EnsureArea((int)at.X - 64, (int)at.Z - 64, (int)at.X + 64, (int)at.Z + 64);
            bool aboard = false;
            string hint = "";
            // Runs at most 4500 ticks (150 s at 1/30 s) and polls the hint every tenth tick; when
            // the enter prompt appears, one tick is sent with MountToggle and OnTownRide decides
            // whether the loop ends.
            for (int f = 0; f < 4500 && !aboard; f++)
            {
                sim.Update(default, 1f / 30f);
                if (f % 10 == 0)
                {
                    hint = sim.InteractHint;
                    if (hint.Contains("[X] Instappen")) { sim.Update(new() { MountToggle = true }, 1f / 30f); aboard = sim.OnTownRide; }
                }
            }
            Console.WriteLine($"ride look {model}: {(aboard ? "aboard" : "not aboard")} '{sim.LastCraft}' (hint '{hint}')");
            if (!aboard) continue;

            // Wait (bounded) until the pilot seat has moved a little before taking shots.
            world.TryGetRealTownRideSeat(1, out var seat0, out _, out _);
            // Waits at most 600 ticks (20 s), leaving early once seat 1 has moved more than 3
            // units from its first position or the ride has ended.
            for (int f = 0; f < 600 && sim.OnTownRide; f++)
            {
                sim.Update(default, 1f / 30f);
                if (world.TryGetRealTownRideSeat(1, out var seat, out _, out _) && Vector3.Distance(seat, seat0) > 3f) break;
            }
            if (sim.OnTownRide)
            {
                // Without eye heights one POV shot is taken; otherwise each height gets one tick
                // to apply before its shot.
                if (eyeHeights.Length == 0) gameShot($"ride-{model}-pov");
                else foreach (var eh in eyeHeights)
                {
                    ValteTor.Core.World.RideEyeUp = eh;
                    Step(1, default);
                    gameShot($"ride-{model}-pov-{eh.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
                }
                ValteTor.Core.World.RideEyeUp = eyeUp0;
                // The camera view is cycled once for the outside shot and once more before the
                // later pov2 shot.
                Step(1, new() { CycleCameraView = true });
                gameShot($"ride-{model}-outside");
                Step(1, new() { CycleCameraView = true });
                // Waits 120 ticks (4 s) before the second POV shot.
                Step(120, default);
                if (sim.OnTownRide) gameShot($"ride-{model}-pov2");
                // Waits up to 7200 ticks (240 s) for the ride to end; if it has not ended, the
                // whole model loop stops, so the remaining models are skipped.
                for (int f = 0; f < 7200 && sim.OnTownRide; f++) sim.Update(default, 1f / 30f);
                if (sim.OnTownRide) { Console.WriteLine($"ride look {model}: still aboard, stopping"); break; }
            }
        }
    }

    /// <summary>
    /// Runs only when FUNCRAFT_LOOK_ROBBERS is exactly "1" and a robbery can be started.
    /// </summary>
    private static void RobberLookShots(Simulation sim, Action<string, Vector3, Vector3> shot)
    {
        if (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_ROBBERS") != "1") return;
        var world = sim.World;
        if (!world.StartTownRobbery()) { Console.WriteLine("no robbery"); return; }

        Vector3 site = world.CurrentTownRobbery!.Value.At, walker = site + new Vector3(10, 0, 0);
        for (float t = 0; t < 6f; t += 0.1f)
        {
            var r = world.CurrentTownRobbery!.Value;
            var toRobber = r.At - walker; toRobber.Y = 0;
            // The walker closes in horizontally until 9 units from the robber, at most 0.45 units
            // per step; at 12 units away it moves min(3, 0.45) = 0.45.
            if (toRobber.Length() > 9f) walker += Vector3.Normalize(toRobber) * MathF.Min(toRobber.Length() - 9f, 1.5f * 0.3f);
            world.UpdateRealTownLife(0.1f, new[] { new ValteTor.Core.World.TownLifePerson(walker, Vector3.Zero) }, sim.Time.Day);
        }
        {
            // Reads the robbery position again after about six simulated seconds of fleeing, so
            // the shots frame where the robber is now.
            var r = world.CurrentTownRobbery!.Value;
            site = r.At;
        }
        // Takes the first actor with the robber role whose third flag is false; if none is found,
        // id stays -1 and the facing falls back to 0.
        int id = -1;
        for (int i = 0; i < world.TownLifeActorCount; i++)
        {
            var (a, _, kn, _) = world.TownLifeActorState(i);
            if (!kn && a.Role == TownLifeRole.Robber) { id = i; break; }
        }
        float fYaw = id >= 0 ? world.TownLifeActorFacing(id) : 0f;
        // A yaw of 0 gives forward (0,0,1), and sideR is then (1,0,0).
        var fwd = new Vector3(MathF.Sin(fYaw), 0, MathF.Cos(fYaw));
        var sideR = new Vector3(fwd.Z, 0, -fwd.X);
        shot("town-robber-running", site + sideR * 4.5f - fwd * 3.5f + new Vector3(0, 2.4f, 0), site + fwd * 1.5f + new Vector3(0, 1f, 0));

        Vector3 mark = site + fwd * 1.6f;
        // The catch is attempted 1.6 units ahead of the site within radius 3; its result is
        // ignored, and about one second of town life then runs with a person at that mark.
        world.CatchTownRobber(mark, 3f, out _);
        for (float t = 0; t < 1.0f; t += 0.1f)
            world.UpdateRealTownLife(0.1f, new[] { new ValteTor.Core.World.TownLifePerson(mark, Vector3.Zero) }, sim.Time.Day);
        shot("town-robber-caught", mark + fwd * 2.2f + sideR * 1.4f + new Vector3(0, 2f, 0), site + new Vector3(0, 1.1f, 0));

        // Runs about 7.5 s of town life with no people passed in.
        for (float t = 0; t < 7.5f; t += 0.1f) world.UpdateRealTownLife(0.1f, default, sim.Time.Day);
        // Only the first of the three robber slots found in a cell is photographed, because of the
        // return below.
        for (int i = 0; i < 3; i++)
            if (world.TownRobberInCell(i, out var cell, out _))
            {
                int cellId = -1;
                for (int k = 0; k < world.TownLifeActorCount; k++)
                {
                    var (a, p, kn, _) = world.TownLifeActorState(k);
                    // Finds the cell actor by the job name and a position within 0.5 units of the
                    // cell.
                    if (!kn && a.Job == "boef-cel" && Vector3.Distance(p, cell) < 0.5f) { cellId = k; break; }
                }
                float yaw = cellId >= 0 ? world.TownLifeActorFacing(cellId) : 0f;
                var cellFwd = new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw));
                // Prints the cell relative to the town origin in X and Z; Y stays absolute.
                Console.WriteLine($"cell of {world.TownRobberName(i)}: {cell - new Vector3(BrickRealTownPlan.OriginX, 0, BrickRealTownPlan.OriginZ)} facing {yaw:0.00}");
                var side = new Vector3(cellFwd.Z, 0, -cellFwd.X);
                shot("town-robber-cell", cell + cellFwd * 3.6f + side * 0.7f + new Vector3(0, 1.9f, 0), cell + new Vector3(0, 1f, 0));
                shot("town-robber-prison", cell + cellFwd * 3.1f + new Vector3(-30, 14, -30), cell + new Vector3(0, 2f, 0));
                return;
            }
    }

    /// <summary>The destination selected by local player 1 while piloting its mounted rocket, otherwise null.</summary>
    private static SpaceBody? PrimaryRocketDestination(Simulation sim)
    {
        var planetary = sim.Planetary;
        if (planetary == null) return null;
        var fleet = planetary.Actor(1);
        if (!fleet.Mounted) return null;
        var lan = planetary.NativeLan;
        // On a native LAN, the pilot must be this peer's actor 1; without a LAN, the plain pilot
        // id must be 1.
        bool operatingPrimary = lan != null ? lan.GetPilot(fleet.RocketIndex) == new PlanetaryPeerActor(lan.OwnPeer, (byte)1)
            : planetary.GetPilot(fleet.RocketIndex) == 1;
        return operatingPrimary ? fleet.SelectedDestination : null;
    }
    /// <summary>
    /// Five buttons per row, two rows. With width 900, buttonW is 168; destination 7 has index 6,
    /// so column 1 and row 1, giving x = 18 + 174 = 192 and y = height - 56. The last column ends
    /// at 882, leaving an 18-pixel margin.
    /// </summary>
    private static RectangleF RocketDestinationButtonRect(int destination, int width, int height)
    {
        int index = destination - 1;
        float gap = 6, buttonW = (width - 60f) / 5;
        return new RectangleF(18 + (index % 5) * (buttonW + gap), height - 104 + (index / 5) * 48, buttonW, 44);
    }
    /// <summary>
    /// Destinations 1 to 10 map to SpaceBody values 0 to 9 through the cast; the tenth button is
    /// labelled "0", like the number-row key. Fonts and brushes are created and disposed on every
    /// call.
    /// </summary>
    private static void DrawRocketDestinationButtons(Graphics graphics, int width, int height, SpaceBody selected)
    {
        using var font = new Font("Segoe UI", 14f, FontStyle.Bold);
        using var textBrush = new SolidBrush(HudText);
        using var normal = new SolidBrush(Color.FromArgb(210, 32, 56, 54));
        using var active = new SolidBrush(Color.FromArgb(230, 76, 96, 54));
        using var border = new Pen(Color.FromArgb(180, 158, 227, 190), 1);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        for (int destination = 1; destination <= 10; destination++)
        {
            var body = (SpaceBody)(destination - 1);
            var rect = RocketDestinationButtonRect(destination, width, height);
            graphics.FillRectangle(body == selected ? active : normal, rect);
            graphics.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
            string key = destination == 10 ? "0" : destination.ToString();
            graphics.DrawString(key + " " + SpaceWorlds.Name(body), font, textBrush, rect, format);
        }
    }
    private static bool TryHitRocketDestination(int mouseX, int mouseY, int viewportWidth, int viewportHeight,
        (float X0, float Y0, float X1, float Y1) rect, string hint, out int destination)
    {
        destination = 0;
        // Rebuilds the overlay height: the hint line count, at least 3, times 32 plus 16, at least
        // 80, plus 104 for the button strip. A two-line hint gives 16 + 3*32 = 112, and 112 + 104
        // = 216.
        int height = Math.Max(80, 16 + Math.Max(3, hint.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length) * 32) + 104;
        // An empty or inverted rectangle, or a point outside the overlay, gives false with
        // destination 0; otherwise the point is mapped into the 900-wide overlay space that the
        // buttons are laid out in.
        if (rect.X1 <= rect.X0 || !WorldRenderer.ScreenToCornerOverlay(mouseX, mouseY, rect.X0, rect.Y0,
            rect.X1 - rect.X0, rect.Y1 - rect.Y0, 900, height, viewportWidth, viewportHeight, out int localX, out int localY)) return false;
        for (int candidate = 1; candidate <= 10; candidate++)
            if (RocketDestinationButtonRect(candidate, 900, height).Contains(localX, localY)) { destination = candidate; return true; }
        return false;
    }
}
