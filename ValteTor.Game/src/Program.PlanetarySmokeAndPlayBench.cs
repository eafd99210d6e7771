/*
 * Adapts per-peer network inputs and snapshots between a planetary round-world session and the
 * legacy flat-world format, and provides two command-line diagnostics: a render smoke test and a
 * play benchmark. PlanetaryLegacyInputs maps each peer's remote actors back to flat-world
 * positions and drops input parts for slots that have no mapped actor. It parks a peer without
 * slot 1 at a far sentinel position, and CleanPlanetaryLegacySnapshot later removes players found
 * at that sentinel. RunPlanetaryRenderSmoke renders six body and height cases offscreen, saves
 * PNGs and writes a text report of pass or fail checks. RunPlayBench lets a browser session
 * settle, then runs four input phases that are either timed or hashed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using ValteTor.Common.Browser;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Returns the input list unchanged when it is null or the simulation has no NativeLan session;
    /// otherwise builds a new list with one translated entry per input that survives filtering.
    /// </summary>
    internal static List<(int Peer, string Name, NetInput Input)> PlanetaryLegacyInputs(
        Simulation sim,
        List<(int Peer, string Name, NetInput Input)> inputs)
    {
        if (inputs is null || sim.Planetary?.NativeLan is not { } session) return inputs!;
        var translated = new List<(int Peer, string Name, NetInput Input)>(inputs.Count);
        foreach (var (peer, name, input) in inputs)
        {
            // Inputs for a different world are dropped rather than passed on untranslated.
            if (!input.MatchesWorld(sim.World)) continue;
            // Maps local slot to the peer's actor position converted back to flat-world
            // coordinates; actors whose position cannot be converted are left out.
            var positions = new Dictionary<int, Vector3>(4);
            foreach (var actor in session.RemoteActors)
            {
                if (actor.Id.Peer != peer) continue;
                if (sim.Planetary.Legacy.TryToOriginal(actor.Position, out Vector3 original, out SpaceBody _))
                    positions[actor.Id.Local] = original;
            }
            // A peer with no convertible actor contributes nothing this tick.
            if (positions.Count == 0) continue;
            var data = input;
            bool hasPosition = positions.TryGetValue(1, out Vector3 position);
            // Slot 1 drives the main position; without it the player is parked at the sentinel
            // that CleanPlanetaryLegacySnapshot filters out again.
            data.Pos = hasPosition ? position : new Vector3(-10000f, 30000f, -10000f);
            var finders = new List<NetFigureFinder>(3);
            foreach (var actor in positions)
            {
                // Slot 1 is already carried by Pos, so only the other slots become figure finders.
                if (actor.Key == 1) continue;
                // When an earlier finder exists for the same slot, its yaw and pitch carry over;
                // otherwise the finder is built with the position alone.
                var old = data.LocalFigureFinders?.FirstOrDefault(p => p.LocalSlot == actor.Key) ?? default;
                finders.Add(old.HasFacing ? new NetFigureFinder((byte)actor.Key, actor.Value, old.Yaw, old.Pitch) : new NetFigureFinder((byte)actor.Key, actor.Value));
            }
            data.LocalFigureFinders = finders;
            // Each per-slot list keeps only entries whose slot has a mapped actor; a null list
            // stays null.
            data.VehicleInputs = data.VehicleInputs?.Where(c => positions.ContainsKey(c.LocalSlot)).ToList();
            data.SeatingInputs = data.SeatingInputs?.Where(c => positions.ContainsKey(c.LocalSlot)).ToList();
            data.FigureCarInputs = data.FigureCarInputs?.Where(c => positions.ContainsKey(c.LocalSlot)).ToList();
            data.BrickActivityInputs = data.BrickActivityInputs?.Where(c => positions.ContainsKey(c.Local)).ToList();
            data.PartEditorInputs = data.PartEditorInputs?.Where(c => positions.ContainsKey(c.Local)).ToList();
            data.FruitRequests = data.FruitRequests?.Where(c => positions.ContainsKey(c.LocalSlot)).ToList();
            data.CakeCarryRequests = data.CakeCarryRequests?.Where(c => positions.ContainsKey(c.LocalSlot)).ToList();
            // A slot of 0 is not checked against the map, so a delta passes when each of its
            // nonzero slots is mapped.
            data.BlockDeltas = data.BlockDeltas?.Where(c => (c.BuildLocalSlot == 0 || positions.ContainsKey(c.BuildLocalSlot)) && (c.CakeLocalSlot == 0 || positions.ContainsKey(c.CakeLocalSlot))).ToList();
            if (data.FigureActionRequest is { } action && !positions.ContainsKey(action.LocalSlot)) data.FigureActionRequest = null;
            // With no main figure, movement and action flags are cleared so the parked sentinel
            // player does not act.
            if (!hasPosition)
            {
                data.EntityActionKind = 0;
                data.MoveF = data.MoveS = 0f; data.Jump = data.Crouch = data.Sprint = data.ToggleFly = data.Break = data.Place = data.Pick = false;
            }
            translated.Add((peer, name, data));
        }
        return translated;
    }

    /// <summary>
    /// Does nothing outside planetary mode; otherwise edits the snapshot in place.
    /// </summary>
    private static void CleanPlanetaryLegacySnapshot(Simulation sim, NetSnapshot snapshot)
    {
        PlanetaryRuntime? runtime = sim.Planetary;
        if (runtime is null) return;
        // Matches the parking sentinel from PlanetaryLegacyInputs, with a little slack on Y.
        snapshot.Players.RemoveAll(p => p.Pos.X <= -10000f && p.Pos.Y >= 29999f);

        for (int i = 0; i < snapshot.Vehicles.Count; i++)
        {
            // Only the vehicle with index 1 is rewritten, using the simulation's rocket position
            // and the shared rocket's velocity.
            if (snapshot.Vehicles[i].Index != 1) continue;
            NetVehicleState state = snapshot.Vehicles[i];
            state.Pos = sim.RocketPos;
            state.Velocity = runtime.SharedRocket.Velocity.ToVector3();
            // The changed state is written back so the list holds the update.
            snapshot.Vehicles[i] = state;
        }
    }

    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise; an exception counts as one failure, and
    /// the report file is still written.
    /// </summary>
    internal static int RunPlanetaryRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string full = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(full);
        int checks = 0, failures = 0;
        var report = new System.Text.StringBuilder();
        // Counts each check, records it in the report and echoes it to the console.
        void Check(bool passed, string label)
        {
            checks++; if (!passed) failures++;
            string line = label + ": " + (passed ? "OK" : "FAIL");
            report.AppendLine(line); Console.WriteLine(line);
        }
        try
        {
            using var graphics = new ValteTor.Render.GraphicsDevice(new TextureAtlas(), false);
            using var surface = new ValteTor.Render.OffscreenSurface(graphics, 1280, 720);
            report.AppendLine("device=" + (graphics.IsWarp ? "WARP" : "hardware"));
            ValteTor.Render.WorldRenderer.SetUiViewportContext(1280, 720, 1280, 720, 96);
            ValteTor.Render.WorldRenderer.UiScale = 1f;

            (string Name, SpaceBody Body, float Height)[] cases = {
                ("earth-ground", SpaceBody.Earth, 0f), ("earth-orbit", SpaceBody.Earth, 2_000_000f),
                ("moon-ground", SpaceBody.Moon, 0f), ("moon-orbit", SpaceBody.Moon, 400_000f),
                ("mars-ground", SpaceBody.Mars, 0f), ("mars-orbit", SpaceBody.Mars, 800_000f) };
            foreach (var item in cases)
            {
                // Each case starts from a fresh simulation with the same seed, so the cases do not
                // share world or player state.
                var sim = new Simulation(0x4562_5130, 128, 3) { WelcomeOpen = false, DistantTerrain = true };
                AuditAllesDicht(sim); sim.SetViewDistance(3); sim.MiniGamesEnabled = true;
                Vector3 spawn = sim.SpawnPos;
                // Bodies other than Earth need a reserved space region; the spawn is set one block
                // above the ground at its centre, after generating a 17-by-17 block area around
                // it.
                if (item.Body != SpaceBody.Earth)
                {
                    if (!sim.World.TryReserveSpaceRegion(item.Body, out Vector3 region))
                        throw new InvalidOperationException("Geen oude planeetregio beschikbaar.");
                    sim.World.EnsureArea((int)region.X - 8, (int)region.Z - 8, (int)region.X + 8, (int)region.Z + 8);
                    spawn = new Vector3(region.X, sim.World.GroundHeight((int)region.X, (int)region.Z) + 1f, region.Z);
                }
                sim.LocalPlayer().Position = spawn + new Vector3(0, item.Height, 0);
                sim.LocalPlayer().Flying = item.Height > 0f;
                sim.RocketPos = spawn + new Vector3(4, 1, 0);
                sim.RocketVelocity = Vector3.Zero;
                sim.Weather.ForceState(ValteTor.Core.Weather.Kind.Clear); sim.Weather.Locked = true;
                sim.Time.Day = 0.35f;
                var camera = ValteTor.Core.Camera.Default;
                camera.Eye = sim.Player.Eye; camera.Yaw = .35f;
                // Elevated cases look almost straight down (about -88 degrees), and ground cases
                // look slightly below the horizon.
                camera.Pitch = item.Height > 0f ? -(float)Math.PI * .49f : -.12f;
                sim.Camera = camera;
                // The legacy flat renderer draws a reference image before
                // EnablePlanetaryRoundWorld switches the simulation to the round world.
                if (item.Name == "earth-ground")
                {
                    using var legacy = new ValteTor.Render.WorldRenderer(graphics) { ShowFirstPersonHand = false };
                    legacy.Prewarm(sim.World, sim.Player.Eye, sim.Camera.Far);
                    legacy.RenderPass(surface, sim, false, 0, 0, 1280, 720, true, true, 0);
                    SaveRgbaAsPng(surface.Capture(), 1280, 720, Path.Combine(full, "earth-legacy-reference.png"));
                }
                sim.EnablePlanetaryRoundWorld();
                using var renderer = new ValteTor.Render.WorldRenderer(graphics) { ShowFirstPersonHand = false };
                renderer.PrewarmPlanetary(sim);
                // Records actor 1's position so check 141 can confirm that rendering does not move
                // it.
                PlanetVector before = sim.Planetary!.Actor(1).Position;
                // Five passes run before capture, and check 142 expects no pending chunks after
                // them.
                for (int i = 0; i < 5; i++) renderer.RenderPass(surface, sim, false, 0, 0, 1280, 720, true, true, 0);
                byte[] pixels = surface.Capture();
                string outputPath = Path.Combine(full, item.Name + ".png");
                SaveRgbaAsPng(pixels, 1280, 720, outputPath);
                Check(renderer.LastPlanetaryGpuMeshes >= 3, item.Name + "/three-physical-body-meshes");
                Check(renderer.LastPlanetaryTriangles > 1_000L, item.Name + "/non-empty-physical-terrain");
                Check(before == sim.Planetary!.Actor(1).Position, item.Name + "/render-does-not-change-physical-position");
                Check(renderer.LastPlanetaryPendingChunks == 0, item.Name + "/near-coverage-fully-warm");
                var colours = new HashSet<uint>();
                // Each step of 16 bytes skips to every fourth RGBA pixel and packs its RGB into
                // one key; at 1280 by 720 that gives 3,686,400 bytes and 230,400 samples.
                for (int i = 0; i < pixels.Length; i += 16) colours.Add((uint)pixels[i] | ((uint)pixels[i+1] << 8) | ((uint)pixels[i+2] << 16));
                // More than 32 distinct sampled colours is taken as evidence that the frame is
                // textured rather than flat.
                Check(colours.Count > 32, item.Name + "/textured-pixels");
                report.AppendLine($"{item.Name}: meshes={renderer.LastPlanetaryGpuMeshes}; triangles={renderer.LastPlanetaryTriangles}; draws={renderer.LastDrawCalls}; pixelColours={colours.Count}; physicalPosition={before}");
                if (item.Name == "earth-ground")
                {
                    report.AppendLine($"earth sample eye={sim.Planetary.Universe.Sample(sim.Planetary.Actor(1).ViewEye)}; above={sim.Planetary.Universe.Sample(before + PlanetVector.UnitY * 10)}; ground={sim.Gen.GroundAt((int)spawn.X, (int)spawn.Z)}; sea={World.SeaLevel}");
                    foreach (string part in new[] { "far", "blend", "clouds" })
                    {
                        renderer.PlanetaryDrawFar = part != "far";
                        renderer.PlanetaryDrawNearBlend = part != "blend";
                        renderer.PlanetaryDrawClouds = part != "clouds";
                        renderer.RenderPass(surface, sim, false, 0, 0, 1280, 720, true, true, 0);
                        SaveRgbaAsPng(surface.Capture(), 1280, 720, Path.Combine(full, "earth-without-" + part + ".png"));
                    }
                    renderer.PlanetaryDrawFar = renderer.PlanetaryDrawNearBlend = renderer.PlanetaryDrawClouds = true;
                }
            }
        }
        catch (Exception ex) { failures++; report.AppendLine(ex.ToString()); Console.WriteLine(ex); }
        report.AppendLine($"checks={checks}; failures={failures}");
        File.WriteAllText(Path.Combine(full, "planetary-native-render-smoke.txt"), report.ToString(), new System.Text.UTF8Encoding(false));
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// The ticks argument sets the tick count of each phase; the method always returns 0.
    /// </summary>
    private static int RunPlayBench(int ticks, bool check)
    {
        SetConsoleUtf8BestEffort();
        // Check mode uses a skyline frame budget of 0 and timed runs use 6 ms, with the aim of
        // keeping hashed frames repeatable.
        PlanetaryVisualCapture.SkylineFrameBudgetMilliseconds = check ? 0 : 6;
        var session = new BrowserGameSession();
        session.InitializeRound(94_071, 256, 3, WorldEdition.Parts, 9);
        // FUNCRAFT_PLAY_AT takes three comma-separated coordinates parsed with the invariant
        // culture, and malformed numbers throw; any other number of parts is ignored.
        string[]? parts = Environment.GetEnvironmentVariable("FUNCRAFT_PLAY_AT")?.Split(',');
        if (parts is not null && parts.Length == 3)
        {
            var at = new Vector3(
                float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
            Console.WriteLine($"play bench: at {at} {(session.DebugTeleport(at, true) ? "" : "(teleport refused)")}");
        }
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        using var restHash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        int traced = 0;
        using StreamWriter? trace = check
            && Environment.GetEnvironmentVariable("FUNCRAFT_PLAY_HASHES") is { Length: > 0 } path
                ? new StreamWriter(path)
                : null;
        var json = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        var still = new BrowserInput { DeltaSeconds = 1f / 60f };
        var bench = new PlayBench { session = session, check = check, json = json, hash = hash, restHash = restHash, trace = trace, traced = traced, ticks = ticks, still = still };
        int rest = 0, count = 0;
        // Steps still input until 30 ticks in a row report zero pending distant regions, capped at
        // 6,000 ticks; a frame without planetary data resets the streak.
        while (count < 6_000 && rest < 30)
        {
            rest = Step(still).Planetary?.PendingDistantRegions == 0 ? rest + 1 : 0;
            count++;
        }
        Console.WriteLine($"play bench: settled after {count} ticks{(rest < 30 ? " (not settled)" : "")}");
        string[]? only = Environment.GetEnvironmentVariable("FUNCRAFT_PLAY_ONLY")?.Split(',');
        bench.only = only;
        Phase("stand", i => still);
        // The direction flips every 0x48 ticks, so ticks 0 to 71 move forward and ticks 72 to 143
        // move back.
        Phase("walk", i => new BrowserInput { DeltaSeconds = 1f / 60f, MoveF = i / 0x48 % 2 == 0 ? 1f : -1f });
        // Yaw turns by pi/120 per tick, and the direction flips every 0x64 ticks.
        Phase("look", i => new BrowserInput { DeltaSeconds = 1f / 60f, LookYaw = (i / 0x64 % 2 == 0 ? 1f : -1f) * MathF.PI / 120f });
        Phase("stand after", i => still);
        // Prints the first 16 hex digits of both running digests.
        if (check) Console.WriteLine("play bench checksum " + Convert.ToHexString(hash.GetCurrentHash())[..16] + " rest " + Convert.ToHexString(restHash.GetCurrentHash())[..16]);
        return 0;

        BrowserFrame Step(BrowserInput input) => bench.Step(input);

        void Phase(string name, Func<int, BrowserInput> input)
        {
            // Without -check the timed runner measures each phase; only check mode hashes frames.
            if (!check) { bench.TimePhase(name, input); return; }
            // FUNCRAFT_PLAY_ONLY filters phases here only after the timed branch has returned, so
            // this filter applies in check mode.
            if (only is not null && !only.Contains(name)) return;
            // Feeding the phase name into the hash makes the digest depend on phase order and
            // names as well as on frames.
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(name));
            for (int i = 0; i < ticks; i++)
            {
                Step(input(i));
            }
            // Prints the running digest so far, which includes all earlier phases.
            Console.WriteLine($"play bench phase {name}: sha256 {Convert.ToHexString(hash.GetCurrentHash()).Substring(0, 16)}");
        }
    }
}
