/*
 * Three console diagnostics, each returning a process exit code. SelfTest opens a real window,
 * graphics device, swap chain and renderer. It first runs a scripted input phase for the requested
 * number of frames, then a timed phase of 120 frames, and prints the measured wall-clock FPS.
 * RunDoorAudit turns command-line options into a TownAccessAudit over the fixed world from
 * NewAccessAuditWorld, prints a table and summary, and can write a Markdown report. RunDriveAudit
 * builds a similar world, takes each eligible parked town vehicle into slot 1, drives it ahead and
 * back, and leaves it before taking the next one.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Self-test path: drive the real <see cref="GameForm"/> + <see cref="WorldRenderer"/> and
    /// the sim for N frames with no user interaction and log the result to the console.
    /// Used to capture end-to-end FPS without requiring the human to run anything.
    /// </summary>
    /// <param name="view">Render distance.</param>
    /// <param name="hgt">World height in cells (vertical bound).</param>
    /// <param name="seed">World seed.</param>
    /// <param name="frames">Number of sim+render iterations to run.</param>
    /// <param name="splitPlayers">If &gt;=2, enable split-screen with that many players for the timed pass.</param>
    static int SelfTest(int view, int hgt, int seed, int frames, int splitPlayers = 0) {
        // Any exception from the window, device, simulation or renderer is caught below, printed,
        // and turned into exit code 1; the using declarations dispose their objects in reverse
        // order when the try block is left.
        try {
            // Standalone self-test run: opt into per-monitor v2 here, since
            // we don't go through the user-facing RunGame flow that decides
            // the mode from the user's config.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            // The form is shown and its messages are pumped before the surface is created, which
            // reads form.Handle and the client size of 960x600.
            using var form = new GameForm(960, 600);
            form.Show();
            Application.DoEvents();

            using var device = new GraphicsDevice(new TextureAtlas(), false);
            Console.WriteLine("SelfTest device: " + (device.IsWarp ? "WARP" : "Hardware"));
            using var surf = new SwapChainSurface(device, form.Handle, form.ClientSize.Width, form.ClientSize.Height);
            using var rend = new WorldRenderer(device);

            var sim = new Simulation(seed, hgt, view);
            sim.SetViewDistance(view);
            // Only values of 2 or more reach the clamp, so the effective range is 2..4; for
            // example, 7 becomes 4, while 0 or 1 leave LocalPlayers at the simulation's own value.
            if (splitPlayers >= 2) sim.LocalPlayers = Math.Clamp(splitPlayers, 1, 4);

            // Every iteration advances the simulation by a fixed 1/60 s, whatever the real time
            // taken.
            const float dt = 1f / 60f;
            for (int i = 0; i < frames; i++) {
                // Pumping messages each frame keeps the window responsive and lets resize events
                // reach PollResize.
                Application.DoEvents();
                FrameInput input = new() { HotbarSet = -1 };
                // First 40 frames: yaw to the right at 0.03 rad/frame.
                // Next 70 frames: move forward.
                // Rest: a hotbar scroll, a block place and a jump at fixed frames.
                if (i < 40) input.LookYaw = 0.03f;
                else if (i < 110) input.MoveF = 1f;
                else if (i == 120) input.HotbarScroll = 5;
                else if (i == 130) input.Place = true;
                else if (i == 150) input.Jump = true;

                // Only the scripted loop polls for resizes; the timed loop below keeps the surface
                // size it already has.
                if (form.PollResize(out int resW, out int resH)) surf.Resize(resW, resH);

                sim.Update(input, dt);
                // Extra players get small constant inputs so their cameras also change: player 2
                // strafes at +0.3, player 3 moves forward at 0.3, and player 4 strafes at -0.3.
                if (sim.LocalPlayers >= 2) { FrameInput i2 = new() { HotbarSet = -1, MoveS = 0.3f }; sim.UpdatePlayer2(ref i2, dt); }
                if (sim.LocalPlayers >= 3) { FrameInput i3 = new() { HotbarSet = -1, MoveF = 0.3f }; sim.UpdatePlayer3(ref i3, dt); }
                if (sim.LocalPlayers >= 4) { FrameInput i4 = new() { HotbarSet = -1, MoveS = -0.3f }; sim.UpdatePlayer4(ref i4, dt); }
                if (sim.LocalPlayers >= 2) {
                    // Layout: with 2 players, two full-width halves; with 3, player 1 on top and
                    // players 2 and 3 sharing the bottom; with 4, quadrants. The second part gets
                    // the remainder, so a height of 601 splits into 300 and 301 and covers every
                    // row.
                    int sw = surf.Width, sh = surf.Height; int halfX = sw / 2, halfY = sh / 2;
                    // RenderPass reads sim.Camera and sim.Target, so RenderAs swaps in another
                    // player's pair, renders, then restores player 1's pair so the next sim.Update
                    // sees it unchanged.
                    var savedC = sim.Camera; var savedT = sim.Target;
                    void RenderAs(Camera cam, RayHit target, int vx, int vy, int vw, int vh, bool first, int playerIdx) { sim.Camera = cam; sim.Target = target; rend.RenderPass(surf, sim, true, vx, vy, vw, vh, first, false, playerIdx); sim.Camera = savedC; sim.Target = savedT; }
                    if (sim.LocalPlayers == 2) {
                        // Player 1's pass clears the target and is marked primary; the later
                        // passes get first = false and draw over the same surface without clearing
                        // it.
                        rend.RenderPass(surf, sim, true, 0, 0, sw, halfY, clearTarget: true, isPrimaryViewport: true, splitPlayerIndex: 1);
                        RenderAs(sim.Camera2, sim.Target2, 0, halfY, sw, sh - halfY, false, 2);
                    } else if (sim.LocalPlayers == 3) {
                        rend.RenderPass(surf, sim, true, 0, 0, sw, halfY, clearTarget: true, isPrimaryViewport: true, splitPlayerIndex: 1);
                        RenderAs(sim.Camera2, sim.Target2, 0, halfY, halfX, sh - halfY, false, 2);
                        RenderAs(sim.Camera3, sim.Target3, halfX, halfY, sw - halfX, sh - halfY, false, 3);
                    } else {
                        rend.RenderPass(surf, sim, true, 0, 0, halfX, halfY, clearTarget: true, isPrimaryViewport: true, splitPlayerIndex: 1);
                        RenderAs(sim.Camera2, sim.Target2, halfX, 0, sw - halfX, halfY, false, 2);
                        RenderAs(sim.Camera3, sim.Target3, 0, halfY, halfX, sh - halfY, false, 3);
                        RenderAs(sim.Camera4, sim.Target4, halfX, halfY, sw - halfX, sh - halfY, false, 4);
                    }
                    // Present runs once after all viewports are drawn; the single-player branch
                    // calls rend.Render with no Present here.
                    surf.Present();
                } else rend.Render(surf, sim, true);
            }

            // ---- Timed measurement window ----------------------------------------
            // Drive the full frame pipeline (sim + render + Present()) for 120
            // frames and measure WALL-CLOCK time directly with a Stopwatch around
            // the whole loop.
            Stopwatch swTimed = Stopwatch.StartNew();
            int timedFrames = 0;
            // The timed loop uses empty input for every player, and the Stopwatch covers message
            // pumping, simulation, rendering and presenting; for example, 120 frames in 2.00 s
            // prints 60.0 fps.
            for (int i = 0; i < 120; i++) {
                Application.DoEvents();
                FrameInput input = new() { HotbarSet = -1 };
                sim.Update(input, dt);
                if (sim.LocalPlayers >= 2) { FrameInput i2 = new() { HotbarSet = -1 }; sim.UpdatePlayer2(ref i2, dt); }
                if (sim.LocalPlayers >= 3) { FrameInput i3 = new() { HotbarSet = -1 }; sim.UpdatePlayer3(ref i3, dt); }
                if (sim.LocalPlayers >= 4) { FrameInput i4 = new() { HotbarSet = -1 }; sim.UpdatePlayer4(ref i4, dt); }
                if (sim.LocalPlayers >= 2) {
                    int sw = surf.Width, sh = surf.Height; int halfX = sw / 2, halfY = sh / 2;
                    var savedC = sim.Camera; var savedT = sim.Target;
                    void RenderAs(Camera cam, RayHit target, int vx, int vy, int vw, int vh, bool first, int playerIdx) { sim.Camera = cam; sim.Target = target; rend.RenderPass(surf, sim, true, vx, vy, vw, vh, first, false, playerIdx); sim.Camera = savedC; sim.Target = savedT; }
                    if (sim.LocalPlayers == 2) {
                        rend.RenderPass(surf, sim, true, 0, 0, sw, halfY, clearTarget: true, isPrimaryViewport: true, splitPlayerIndex: 1);
                        RenderAs(sim.Camera2, sim.Target2, 0, halfY, sw, sh - halfY, false, 2);
                    } else if (sim.LocalPlayers == 3) {
                        rend.RenderPass(surf, sim, true, 0, 0, sw, halfY, clearTarget: true, isPrimaryViewport: true, splitPlayerIndex: 1);
                        RenderAs(sim.Camera2, sim.Target2, 0, halfY, halfX, sh - halfY, false, 2);
                        RenderAs(sim.Camera3, sim.Target3, halfX, halfY, sw - halfX, sh - halfY, false, 3);
                    } else {
                        rend.RenderPass(surf, sim, true, 0, 0, halfX, halfY, clearTarget: true, isPrimaryViewport: true, splitPlayerIndex: 1);
                        RenderAs(sim.Camera2, sim.Target2, halfX, 0, sw - halfX, halfY, false, 2);
                        RenderAs(sim.Camera3, sim.Target3, 0, halfY, halfX, sh - halfY, false, 3);
                        RenderAs(sim.Camera4, sim.Target4, halfX, halfY, sw - halfX, sh - halfY, false, 4);
                    }
                    surf.Present();
                } else rend.Render(surf, sim, true);
                timedFrames++;
            }
            swTimed.Stop();
            var tTimed = swTimed.Elapsed.TotalSeconds;
            double wallFps = timedFrames / tTimed;
            Console.WriteLine(
                $"SELFTEST OK  frames={frames}  players={sim.LocalPlayers}  " +
                $"perf=[{timedFrames} frames in {tTimed:0.00}s = {wallFps:0.0} fps]");
            return 0;
        } catch (Exception ex) {
            Console.WriteLine("SELFTEST FAILED: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Door audit: checks that the town's buildings can be entered, prints a table and a
    /// summary, and optionally writes a Markdown report. Returns 1 if any building failed
    /// or the colliders exceed the browser's bound.
    /// </summary>
    static int RunDoorAudit(string argument, string[] args) {
        SetConsoleUtf8BestEffort();
        // Returns the text after the first argument that starts with the prefix, ignoring case, or
        // null if none does; "--door-audit-report=out.md" yields "out.md".
        string? ArgValue(string prefix) => args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..];

        // The model list is everything after the first '=' in the argument; with no '=' it is
        // empty, and the filter below then accepts every building.
        string models = argument.Contains('=') ? argument[(argument.IndexOf('=') + 1)..] : "";
        bool quick = args.Any(a => a.Equals("--door-audit-quick", StringComparison.OrdinalIgnoreCase));
        string? report = ArgValue("--door-audit-report=");
        // Entries are trimmed and empty ones dropped, so "a, ,b" becomes ["a","b"].
        string[] wanted = models.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var plan = BrickRealTownPlan.Buildings;
        var sim = NewAccessAuditWorld();
        var clock = Stopwatch.StartNew();
        // The quick flag turns walking off, and Log sends the audit's messages to the console.
        var audit = new TownAccessAudit(sim) {
            Walk = !quick,
            Log = Console.WriteLine,
            MapDirectory = ArgValue("--door-audit-map="),
            Trace = args.Any(a => a.Equals("--door-audit-trace", StringComparison.OrdinalIgnoreCase)),
        };
        string? probe = ArgValue("--door-audit-probe=");
        // Probe points are written "x,z;x,z" and parsed with the invariant culture, so "1.5,2;3,4"
        // gives two points regardless of the machine's decimal separator.
        if (probe != null)
            audit.Probe = probe.Split(';')
                .Select(t => t.Split(','))
                .Select(t => new Vector2(float.Parse(t[0], CultureInfo.InvariantCulture), float.Parse(t[1], CultureInfo.InvariantCulture)))
                .ToList();
        string? walk = ArgValue("--door-audit-walk=");
        // Each walk entry is "x,z,a[,b]"; when the fourth number is absent it defaults to 6, so
        // "1,2,3" becomes ((1,2), 3, 6).
        if (walk != null)
            audit.Walks = walk.Split(';')
                .Select(t => t.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(v => (new Vector2(v[0], v[1]), v[2], v.Length > 3 ? v[3] : 6f))
                .ToList();

        // A building is audited when no names were given, when an entry "#n" equals its index, or
        // when an entry equals its model name ignoring case; "#3,Hut" selects index 3 plus every
        // Hut, and "#x" matches nothing because the parse fails.
        var rows = audit.Run(b => wanted.Length == 0 || wanted.Any(w =>
            w.StartsWith('#')
                ? int.TryParse(w[1..], out int index) && index == b
                : w.Equals(plan[b].Model, StringComparison.OrdinalIgnoreCase)));
        Console.WriteLine(TownAccessAudit.Table(rows));
        Console.WriteLine(TownAccessAudit.Summary(rows) + $" ({clock.Elapsed.TotalSeconds:0} s)");
        string? browser = TownAccessAudit.BrowserColliderProblem();
        Console.WriteLine(browser != null
            ? "BROWSER: " + browser
            : $"browser: the colliders ({World.RealTownColliderBytes / 1048576.0:0.0} MB) are within the browser's bound");
        // The report is written only when --door-audit-report= was given.
        if (report != null) File.WriteAllText(report, TownAccessAudit.Markdown(rows), Encoding.UTF8);
        // Exit code 1 if any audited row failed or the collider size check returned a problem;
        // otherwise 0.
        return rows.Any(r => r.Failed) || browser != null ? 1 : 0;
    }

    /// <summary>A fixed, clear-weather town world for the access audit.</summary>
    static Simulation NewAccessAuditWorld() {
        // Fixed seed, height 256 and view distance 4, with the welcome screen, distant terrain and
        // helper overlays off, so repeated runs see the same world.
        var sim = new Simulation(94071, 256, 4, null, WorldEdition.Parts) {
            WelcomeOpen = false,
            DistantTerrain = false,
            DiscoveryHelperEnabled = false,
            HudControlsHintEnabled = false,
        };
        // Clear weather is forced and then locked so it stays fixed for the whole audit.
        sim.Weather.ForceState(Weather.Kind.Clear);
        sim.Weather.Locked = true;
        sim.EnablePlanetaryRoundWorld();
        sim.Time.Day = 0.42f;
        return sim;
    }

    /// <summary>
    /// Drive audit: takes every parked town vehicle, drives it ahead and back, and reports
    /// the ones that cannot move either way.
    /// </summary>
    static int RunDriveAudit(string argument) {
        SetConsoleUtf8BestEffort();
        // The filter is the text after the first '=' and is matched as a case-sensitive substring
        // of the model name; empty means every building.
        string filter = argument.Contains('=') ? argument[(argument.IndexOf('=') + 1)..] : "";
        // Same seed, height, view and edition as NewAccessAuditWorld, but without the weather,
        // round-world and time-of-day setup.
        var sim = new Simulation(94071, 256, 4, null, WorldEdition.Parts) {
            WelcomeOpen = false,
            DistantTerrain = false,
            DiscoveryHelperEnabled = false,
        };
        World world = sim.World;

        // Reads the slot-1 vehicle's position, drives 90 steps of 1/30 s (3 s) at the given
        // throttle, then 30 steps (1 s) at zero throttle, and returns the horizontal XZ distance;
        // height change is ignored and the other out values are discarded.
        float Drive(float throttle) {
            Vector3 start = default, end = default;
            float a = 0f, b = 0f, c = 0f;
            world.TryGetDrivenRealTownVehicle(1, out start, out a, out b, out c);
            for (int step = 0; step < 90; step++) world.DriveRealTownVehicle(1, throttle, 0f, 1f / 30f, 0f);
            for (int step = 0; step < 30; step++) world.DriveRealTownVehicle(1, 0f, 0f, 1f / 30f, 0f);
            world.TryGetDrivenRealTownVehicle(1, out end, out c, out b, out a);
            return Vector2.Distance(new Vector2(start.X, start.Z), new Vector2(end.X, end.Z));
        }

        var vehicles = World.RealTownModelVehicles;
        var plan = BrickRealTownPlan.Buildings;
        // Without a vehicle table there is nothing to audit, so this is the only path that returns
        // 1.
        if (vehicles == null) {
            Console.WriteLine("no town vehicles");
            return 1;
        }

        int taken = 0, stuck = 0, walledIn = 0;
        Vector3 exitPos = default;
        string? leaveNote = null;
        for (int b = 0; b < plan.Length; b++) {
            if (!vehicles.TryGetValue(plan[b].Model, out var list)) continue;
            if (filter.Length > 0 && !plan[b].Model.Contains(filter, StringComparison.Ordinal)) continue;
            for (int n = 0; n < list.Length; n++) {
                var vehicle = list[n];
                // Only parked vehicles whose Kind is 0, 1, 4 or 7 are driven; all others are
                // skipped without being counted.
                if (!vehicle.Parked || !(vehicle.Kind is 0 or 1 or 4 or 7)) continue;

                // The vehicle's local centre is rotated by the building's quarter turns, then
                // offset by the building's world position.
                Vector3 centre = BrickPartPlacement.Rotate(vehicle.Centre, plan[b].QuarterTurns) + BrickRealTownPlan.WorldPosition(plan[b]);
                // An area of ±48 cells around the vehicle is ensured before the take, so its
                // surroundings exist when it is placed and driven.
                world.EnsureArea((int)centre.X - 48, (int)centre.Z - 48, (int)centre.X + 48, (int)centre.Z + 48);
                // A vehicle that cannot be taken is reported with its reason and is not counted as
                // taken.
                if (!world.TakeRealTownVehicle(b, n, 1, out string why)) {
                    Console.WriteLine($"{plan[b].Model}#{n}: NOT TAKEN {why}");
                    continue;
                }
                taken++;
                Vector3 startPos = default;
                float s1 = 0f, s2 = 0f, s3 = 0f;
                world.TryGetDrivenRealTownVehicle(1, out startPos, out s1, out s2, out s3);
                // A take that moved the vehicle counts as walled in, and the output line shows how
                // far its start position lies from the planned centre.
                bool moved = world.LastTakenVehicleMoved;
                if (moved) walledIn++;
                string diagnosis = "";
                float ahead = Drive(1f);
                if (ahead < 0.5f) diagnosis = world.RealTownDriveDiagnosis(1, 1f);
                // The backward drive starts wherever the forward drive ended, because nothing
                // resets the position in between.
                float back = Drive(-1f);
                // Stuck means under 0.5 m in both directions; ahead 0.3 m and back 2.1 m is not
                // stuck.
                bool isStuck = ahead < 0.5f && back < 0.5f;
                if (isStuck) stuck++;
                // Extra diagnosis at four probe distances is printed only when a filter narrows
                // the run.
                if (isStuck && filter.Length > 0)
                    foreach (float probe in new[] { 0.25f, 0.5f, 1f, 2f })
                        Console.WriteLine($"  probe {probe} m: {world.RealTownDriveDiagnosis(1, probe)}");
                Console.WriteLine(
                    $"{plan[b].Model}#{n} kind {vehicle.Kind} size {vehicle.Size.X:0.0}x{vehicle.Size.Y:0.0}x{vehicle.Size.Z:0.0} " +
                    $"at ({centre.X - BrickRealTownPlan.OriginX:0.0},{centre.Z - BrickRealTownPlan.OriginZ:0.0}): " +
                    $"ahead {ahead:0.0} m, back {back:0.0} m" +
                    (moved ? $" walled in: starts {Vector2.Distance(new Vector2(startPos.X, startPos.Z), new Vector2(centre.X, centre.Z)):0.0} m away" : "") +
                    (isStuck ? " STUCK" : "") +
                    (diagnosis.Length > 0 ? " (" + diagnosis + ")" : ""));
                // The vehicle is left before the next one is taken into slot 1; the exit position
                // and note are not used.
                world.LeaveRealTownVehicle(1, new Vector3(0.3f, 1.8f, 0.3f), out exitPos, out leaveNote);
            }
        }
        Console.WriteLine($"DRIVE AUDIT: {taken} parked vehicles, {stuck} stuck both ways, {walledIn} walled in and started from a free spot");
        // The result is 0 even when vehicles are stuck or walled in; these show only in the
        // printed counts.
        return 0;
    }
}
