/*
 * Two offscreen render harnesses drive the production Simulation and WorldRenderer with scripted
 * FrameInput, save PNG captures and write a plain-text report into the given folder. The arcade
 * run takes two game-catalog fixtures from the rendered games page to a physical venue, starts the
 * round by mounting there, renders it and stops it through the page's stop button. Any failed
 * expectation in that run throws, and the catch writes the partial report plus the exception and
 * returns 1. The boat run floods a block area at several water levels and puts each boat kind
 * through viewing, boarding, sailing, camera modes, pause, exit, swimming and diving, recording
 * each expectation through Check instead of throwing. Its shared state lives in two mutable
 * structs passed by ref to Check, StepBoatScene and CaptureBoatShot, and the static UI viewport it
 * sets is reset in finally.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Running tally for the boat run; it is a struct, so helpers take it by ref, otherwise the
    /// incremented checks and failures would land on a copy and be lost.
    /// </summary>
    private struct BoatSmokeCounters
    {
        public int width;
        public int height;
        public int failures;
        public int checks;
        /// <summary>
        /// Collects one "ok" or "FAIL" line per check plus header and summary lines, and becomes
        /// report.txt.
        /// </summary>
        public StringBuilder report;
    }

    /// <summary>
    /// Bundles the output folder, simulation, renderer and capture surface so each helper gets the
    /// whole scene in one ref argument.
    /// </summary>
    private struct BoatSmokeScene
    {
        public string directory;
        public Simulation sim;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
    }

    private static int RunArcadeRenderSmoke(string destination)
    {
        // The folder is created before the try so the catch can always write native-smoke.txt into
        // it.
        string outDir = Path.GetFullPath(destination);
        Directory.CreateDirectory(outDir);
        var report = new System.Text.StringBuilder();
        try
        {
            // Real LEGO ride/pad bodies must exist before the arcade speaks of a
            // real venue. No synthetic square markers or fixed scene recordings.
            if (!ValteTor.Render.RealTownPack.InstallColliders()) throw new InvalidOperationException("Real LEGO town metadata unavailable.");
            var sim = new Simulation(94071, 128, 2, null, WorldEdition.Parts, 9, CityLandscapeTemplate.ParkPlaza)
            {
                WelcomeOpen = false
            };
            // Run on the fresh simulation before planetary mode, time and weather are set.
            AuditAllesDicht(sim);
            sim.EnablePlanetaryRoundWorld();
            // Midday, clear weather and a locked weather state keep every capture lit the same
            // way.
            sim.Time.Day = 0.5f;
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Parts), false);
            using var renderer = new WorldRenderer(device) { FarBoats = false };
            using var output = new OffscreenSurface(device, 1280, 720);
            // Exactly two fixtures run: 17 uses the Friends figure and stands still, 18 uses the
            // Minifigure and walks forward during the round.
            for (int fixture = 17; fixture < 19; fixture++)
            {
                sim.SetLocalPlayers(1);
                sim.SetPlayerFigureStyle(1, fixture == 18 ? PlayerFigureStyle.Minifigure : PlayerFigureStyle.Friends);
                sim.EndActiveMiniGames();
                sim.GamesOpen = true;
                sim.GamesTab = 1;
                // Six entries per page, so fixture 17 opens page 2 and fixture 18 page 3.
                sim.GamesPage = fixture / 6;
                GameCatalogStates.GetOrCreateValue(sim).Selected = fixture;
                // The F1 page is rendered first, and the start button is then looked up by its
                // label in _infoButtons.
                SaveRgbaAsPng(BuildGamesImage(sim, 1000, GamesHeight(),
                    out _, out _), 1000, GamesHeight(),
                    Path.Combine(outDir, GameCatalogIds[fixture] + "-F1.png"));

                // Real callback from the rendered page: it selects a venue;
                // no start, no teleport.
                var start = _infoButtons.Find(b => b.Label == "Loop naar speelplek →");
                if (start == null) throw new InvalidOperationException("F1 start button missing.");
                var spawnBefore = sim.Player.Position;
                start.OnClick(sim, new Settings());
                // All three conditions must hold after the click: no arcade round, the same player
                // position and a waypoint set.
                if (sim.ArcadeActive || sim.Player.Position != spawnBefore || sim.Waypoint == null)
                    throw new InvalidOperationException("The F1 action must select a real venue without teleporting or starting a round.");
                // Execute the same click on the physical venue, with no scripted
                // solution: the countdown and every binding/horizontal move go
                // through the production simulation update.
                var station = sim.Waypoint.Value;
                // Probes part support in a 0.6 by 0.6 square around the station, searching from
                // one unit above to one unit below its Y; no support aborts the fixture.
                float supportY = sim.World.PartSupportHeight(
                    new Vector2(station.X - 0.3f, station.Z - 0.3f), new Vector2(station.X + 0.3f, station.Z + 0.3f),
                    station.Y + 1f, station.Y - 1f)
                    ?? throw new InvalidOperationException("No physical station support.");
                // Standing 0.02 above the support puts the player on the part rather than inside
                // it.
                station.Y = supportY + 0.02f;
                sim.Player.Spawn(station);
                sim.Player.Flying = false;
                sim.Camera.Eye = sim.Player.Eye;
                sim.Planetary.AdoptCompatibilityAction(1);
                // One 1/60 s frame with MountToggle must start the round; otherwise the
                // simulation's LastCraft text becomes the exception message.
                sim.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1f / 60f);
                if (!sim.ArcadeActive) throw new InvalidOperationException(sim.LastCraft);
                // 300 frames at 1/60 s is five simulated seconds of countdown and play.
                for (int i = 0; i < 300; i++)
                    sim.Update(new FrameInput { HotbarSet = -1, MoveF = fixture == 18 ? 1 : 0 }, 1f / 60f);
                renderer.SetActivityHudImage(1, BuildActivityHudImage(sim, 1,
                    out int hudWidth, out int hudHeight), hudWidth, hudHeight);
                renderer.PrepareWorldEdition(sim);
                renderer.PrewarmPlanetary(sim, null, includeDistant: false);
                // Three full passes run before capture, and LastHandDrawn is read only afterwards
                // because it reflects the most recent pass.
                for (int i = 0; i < 3; i++)
                    renderer.RenderPass(output, sim, true, 0, 0, 1280, 720, true, true, 1);
                SaveRgbaAsPng(output.Capture(), 1280, 720,
                    Path.Combine(outDir, GameCatalogIds[fixture] + "-3D.png"));
                if (renderer.LastHandDrawn)
                    throw new InvalidOperationException("A construction hand leaked into the arcade view.");
                report.AppendLine(GameCatalogIds[fixture] + ": LEGO Parts/layout9 + Planetary, F1 route, station X, countdown, normal input, " +
                    sim.FigureStyleFor(1) + " own figure, seated=" + sim.Player.Sitting +
                    "; source models=" + ValteTor.Render.RealTownPack.Shared.Models.Count +
                    "; production 3D scene OK · " + sim.ArcadeProgress);
                // Opening the games page again and rebuilding it comes before looking up the stop
                // button in _infoButtons.
                sim.Update(new FrameInput { ToggleGames = true, HotbarSet = -1 }, 1f / 60f);
                BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
                var main = _infoButtons.Find(b => b.Label == "Stop lopend spel");
                if (main == null) throw new InvalidOperationException("F1 stop button missing.");
                main.OnClick(sim, new Settings());
                if (sim.ArcadeActive) throw new InvalidOperationException("F1 Stop did not stop arcade.");
            }
            // Reached only when both fixtures passed; the line reports true unless the device fell
            // back to WARP.
            report.AppendLine("Hardware D3D11: " + (!device.IsWarp));
            File.WriteAllText(Path.Combine(outDir, "native-smoke.txt"), report.ToString());
            return 0;
        }
        catch (Exception ex)
        {
            // The exception text is appended to whatever fixture lines were already collected.
            File.WriteAllText(Path.Combine(outDir, "native-smoke.txt"), report + ex.ToString());
            return 1;
        }
    }

    private static int RunBoatRenderSmoke(string outputDirectory, bool largeDisplay = false, bool fullHd = false)
    {
        var scene = new BoatSmokeScene();
        SetConsoleUtf8BestEffort();
        // Presets: largeDisplay gives 5120x2880 at 192 dpi, fullHd gives 1920x1080, otherwise
        // 1280x720; both at 96 dpi.
        var counters = new BoatSmokeCounters
        {
            width = largeDisplay ? 5120 : fullHd ? 1920 : 1280,
            height = largeDisplay ? 2880 : fullHd ? 1080 : 720,
            failures = 0,
            checks = 0,
            report = new StringBuilder()
        };
        int dpi = largeDisplay ? 192 : 96;
        try
        {
            // Outer whitespace and double quotes are trimmed from the argument before it is made
            // absolute.
            scene.directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
            Directory.CreateDirectory(scene.directory);
            scene.sim = new Simulation(20261007, 96, 3, null, WorldEdition.Classic, 9, CityLandscapeTemplate.ParkPlaza)
            {
                WelcomeOpen = false,
                DistantTerrain = false
            };
            scene.sim.SetViewDistance(3);
            // Docked boats, entities and the other vehicles are removed so only the test boat can
            // change pixels in the with/without comparison.
            scene.sim.DockedBoats.Clear();
            scene.sim.Entities.Clear();
            scene.sim.AirplaneAlive = scene.sim.HelicopterAlive = scene.sim.RocketAlive = scene.sim.BalloonAlive = scene.sim.TrainCartAlive = false;
            scene.sim.Weather.ForceState(Weather.Kind.Clear);
            scene.sim.Weather.Locked = true;
            scene.sim.Time.Day = 0.5f;
            using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic), false);
            using (scene.renderer = new WorldRenderer(device))
            using (scene.surface = new OffscreenSurface(device, counters.width, counters.height))
            {
                scene.renderer.FarBoats = false;
                // Pinning cloud time here and in every capture keeps two frames rendered back to
                // back comparable pixel for pixel.
                scene.renderer.SetCloudTimeForHarness(40f);
                WorldRenderer.SetUiViewportContext(counters.width, counters.height, counters.width, counters.height, dpi);
                WorldRenderer.UiScale = 1f;
                counters.report.AppendLine("device=" + (device.IsWarp ? "WARP" : "Hardware"));
                counters.report.AppendLine($"viewport={counters.width}x{counters.height}; dpi={dpi}");
                var idle = new FrameInput { HotbarSet = -1 };
                // The large presets run one water level with boat kinds 1 and 4, which is 2
                // scenarios; otherwise 3 levels times 5 kinds make 15. A completed scenario
                // records 21 checks.
                int[] waterLevels = largeDisplay | fullHd ? new[] { 40 } : new[] { 12, 40, 70 };
                foreach (int water in waterLevels)
                {
                    // The same 65 by 65 column area from 168 to 232 inclusive is refilled for each
                    // level. With water 40, blocks 0..32 become stone, 33..40 water and everything
                    // above air.
                    scene.sim.World.EnsureArea(168, 168, 232, 232);
                    for (int z = 168; z <= 232; z++)
                    {
                        for (int x = 168; x <= 232; x++)
                        {
                            for (int y = 0; y < scene.sim.World.Height; y++)
                                scene.sim.World.Set(x, y, z, y <= water - 8 ? BlockType.Stone : y <= water ? BlockType.Water : BlockType.Air);
                        }
                    }
                    foreach (int kind in largeDisplay | fullHd ? new[] { 1, 4 } : new[] { 0, 1, 2, 3, 4 })
                    {
                        string tag = $"water{water}-boat{kind}";
                        AuditAllesDicht(scene.sim);
                        scene.sim.InBoat = false;
                        scene.sim.BoatSplitDriver = 0;
                        scene.sim.BoatKind = kind;
                        scene.sim.BoatAlive = true;
                        // The boat sits at the centre of the flooded area, half a block above the
                        // water level, for example Y 40.5 when water is 40.
                        scene.sim.BoatPos = new Vector3(200.5f, water + 0.5f, 200.5f);
                        scene.sim.BoatVelocity = Vector3.Zero;
                        // Each kind gets its own heading, from 0 up to 1.4 radians for kind 4.
                        scene.sim.BoatYaw = kind * 0.35f;
                        scene.sim.Player.Flying = true;
                        scene.sim.Player.Position = scene.sim.BoatPos + new Vector3(9f, 3f, -6f);
                        scene.sim.Player.Velocity = Vector3.Zero;
                        // Three frames let the camera follow the repositioned player before it is
                        // aimed.
                        StepBoatScene(idle, 3, ref scene);
                        Vector3 look = scene.sim.BoatPos + Vector3.UnitY - scene.sim.Camera.Eye;
                        // The camera is aimed at a point one unit above the boat; a look vector of
                        // (3, 0, 4) gives yaw atan2(3, 4), about 0.64, and pitch 0.
                        scene.sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
                        scene.sim.Camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
                        byte[] withBoat = CaptureBoatShot(tag + "-outside", false, ref counters, ref scene);
                        Check(scene.renderer.LastRideableBoatGeometryVertices > 0 && !scene.renderer.LastRideableBoatHidden, tag + "/outside-mesh", ref counters);
                        scene.sim.BoatAlive = false;
                        byte[] withoutBoat = CaptureBoatShot(tag + "-without-boat", false, ref counters, ref scene);
                        scene.sim.BoatAlive = true;
                        int changed = 0;
                        // RGBA frames are compared four bytes at a time and alpha is ignored. A
                        // pixel counts as changed when its red, green and blue differences add up
                        // to more than 30, for example 20+10+5 = 35.
                        for (int px = 0; px < withBoat.Length; px += 4)
                        {
                            if (Math.Abs(withBoat[px] - withoutBoat[px]) + Math.Abs(withBoat[px + 1] - withoutBoat[px + 1]) + Math.Abs(withBoat[px + 2] - withoutBoat[px + 2]) > 30)
                                changed++;
                        }
                        Check(changed > 120, tag + "/visible-boat-pixels=" + changed, ref counters);

                        scene.sim.Player.Flying = false;
                        // Puts the player beside the hull, with the x offset growing with the boat
                        // kind's scale.
                        scene.sim.Player.Position = scene.sim.BoatPos + new Vector3(0.61f * Simulation.BoatKindScale(kind) + 0.8f, 0f, 0f);
                        scene.sim.Player.Velocity = Vector3.Zero;
                        scene.sim.PointerMode = true;
                        // PointerMode is on for 30 frames so the boarding hint is produced as a
                        // clickable prompt.
                        StepBoatScene(idle, 30, ref scene);
                        bool canBoard = scene.sim.CanBoardBoatNow;
                        Check(canBoard && !string.IsNullOrWhiteSpace(scene.sim.InteractHint), tag + "/actual-boarding-hint", ref counters);
                        byte[] hint = BuildInteractHintImage(scene.sim.InteractHint, 900, 80, out int hintWidth, out int hintHeight, canBoard, false, null, null, null, null, null, default(SpaceBody?));
                        scene.renderer.SetInteractHintImage(hint, hintWidth, hintHeight);
                        CaptureBoatShot(tag + "-boarding-hud", true, ref counters, ref scene);
                        // The hint rectangle is read only after the HUD capture, because the
                        // render pass that drew the hint sets it.
                        var hintRect = scene.renderer.LastInteractHintRectNdc;
                        // Converts a point in the hint rectangle from NDC to pixels. For left -0.5
                        // and right 0.5 at 1280 wide: -0.5 + 0.8622222 = 0.3622, then (1.3622) *
                        // 640 gives pixel 871.
                        int clickX = (int)((1f + hintRect.Item1 + 0.8622222f * (hintRect.Item3 - hintRect.Item1)) * counters.width / 2f);
                        // Vertical centre of the rectangle, flipped because NDC Y points up. For
                        // Item2 -0.9 and Item4 -0.7 at 720 high: 1 - (-0.8) = 1.8, times 360 gives
                        // 648.
                        int clickY = (int)((1f - hintRect.Item4 + 0.5f * (hintRect.Item4 - hintRect.Item2)) * counters.height / 2f);
                        bool clicked = canBoard && HitBoatBoardPrompt(clickX, clickY, counters.width, counters.height, counters.width, counters.height, hintRect);
                        Check(clicked, tag + "/rendered-button-hit", ref counters);
                        scene.sim.PointerMode = false;
                        // The hit result is passed on as MountToggle, so a missed click also makes
                        // the boarding check fail.
                        StepBoatScene(new FrameInput { HotbarSet = -1, MountToggle = clicked }, 1, ref scene);
                        Check(scene.sim.InBoat && !scene.sim.CockpitView, tag + "/boarded-chase-view", ref counters);

                        Vector3 sailStart = scene.sim.BoatPos;
                        float maxBob = 0f;
                        // 150 frames at full throttle, adding some backward input after frame 90.
                        // maxBob is the largest distance of the boat from water + 0.5 over those
                        // frames.
                        for (int frame = 0; frame < 150; frame++)
                        {
                            scene.sim.Update(new FrameInput { HotbarSet = -1, Throttle = 1f, MoveS = frame > 90 ? 0.35f : 0f }, 1f / 60f);
                            maxBob = MathF.Max(maxBob, MathF.Abs(scene.sim.BoatPos.Y - (water + 0.5f)));
                        }
                        Check(Vector3.Distance(sailStart, scene.sim.BoatPos) > 3f && maxBob < 0.01f, tag + "/sailed-on-local-water", ref counters);
                        // The sailing hint must contain both words, compared case-insensitively.
                        Check(scene.sim.InteractHint.Contains("varen", StringComparison.OrdinalIgnoreCase) && scene.sim.InteractHint.Contains("uitstappen", StringComparison.OrdinalIgnoreCase), tag + "/visible-sailing-instructions", ref counters);
                        scene.renderer.SetInteractHintImage(BuildInteractHintImage(scene.sim.InteractHint, 900, 80, out hintWidth, out hintHeight, false, false, null, null, null, null, null, default(SpaceBody?)), hintWidth, hintHeight);
                        CaptureBoatShot(tag + "-sailing", true, ref counters, ref scene);
                        Check(scene.renderer.LastRideableBoatGeometryVertices > 0 && !scene.renderer.LastRideableBoatHidden, tag + "/chase-hull-visible", ref counters);
                        Check(scene.renderer.LastBoatPilotGeometryVertices > 0, tag + "/chase-seated-pilot-visible", ref counters);
                        Check(scene.sim.Camera.Eye.Y > water + 1.2f, tag + "/chase-eye-above-water", ref counters);

                        float chaseEyeY = scene.sim.Camera.Eye.Y;
                        // A negative LookPitch must raise the chase eye by more than half a unit,
                        // and the opposite step must bring it back within 0.01.
                        StepBoatScene(new FrameInput { HotbarSet = -1, LookPitch = -0.4f }, 1, ref scene);
                        CaptureBoatShot(tag + "-chase-high", true, ref counters, ref scene);
                        Check(scene.sim.Camera.Eye.Y > chaseEyeY + 0.5f, tag + "/chase-mouse-raises-camera", ref counters);
                        StepBoatScene(new FrameInput { HotbarSet = -1, LookPitch = 0.4f }, 1, ref scene);
                        Check(MathF.Abs(scene.sim.Camera.Eye.Y - chaseEyeY) < 0.01f, tag + "/chase-mouse-lowers-camera", ref counters);

                        // Switching to the seat view must keep the eye above water, draw the hull
                        // and skip the pilot model.
                        StepBoatScene(new FrameInput { HotbarSet = -1, CycleCameraView = true }, 1, ref scene);
                        CaptureBoatShot(tag + "-seat", true, ref counters, ref scene);
                        Check(scene.sim.CockpitView && scene.sim.Camera.Eye.Y > water + 1.2f, tag + "/seat-eye-above-water", ref counters);
                        Check(scene.renderer.LastBoatPilotGeometryVertices == 0, tag + "/seat-does-not-render-own-head", ref counters);
                        Check(scene.renderer.LastRideableBoatGeometryVertices > 0, tag + "/deck-renders-real-hull", ref counters);
                        Vector3 seatOffset = scene.sim.Camera.Eye - scene.sim.BoatPos;
                        StepBoatScene(new FrameInput { HotbarSet = -1, LookYaw = 0.65f, LookPitch = -0.3f }, 1, ref scene);
                        CaptureBoatShot(tag + "-deck-look", true, ref counters, ref scene);
                        // Mouse look in the seat view may turn the camera, but the eye's offset
                        // from the boat must not change.
                        Check(Vector3.Distance(seatOffset, scene.sim.Camera.Eye - scene.sim.BoatPos) < 0.0001f, tag + "/deck-mouse-look-keeps-seat-fixed", ref counters);
                        // The view is cycled once more before the pause test.
                        StepBoatScene(new FrameInput { HotbarSet = -1, CycleCameraView = true }, 1, ref scene);

                        scene.sim.PauseOpen = true;
                        scene.sim.PausePage = 0;
                        Vector3 pausedAt = scene.sim.BoatPos;
                        for (int frame = 0; frame < 60; frame++)
                        {
                            // The input asks to throttle, reverse and dismount every frame. It
                            // goes through the same suppression and paused delta as the game loop,
                            // so the boat must stay where it was and stay occupied.
                            var leaked = new FrameInput { HotbarSet = -1, Throttle = 1f, MountToggle = true, MoveS = 1f };
                            UiRouter.SuppressGameplayKeys(ref leaked);
                            scene.sim.Update(leaked, GameFramePolicy.SimulationDelta(1f / 60f, true, false));
                        }
                        scene.renderer.SetPauseImage(BuildPauseImage(scene.sim, 1100, PauseHeight(scene.sim), out int pauseWidth, out int pauseHeight), pauseWidth, pauseHeight);
                        CaptureBoatShot(tag + "-pause", true, ref counters, ref scene);
                        Check(scene.sim.BoatPos == pausedAt && scene.sim.InBoat, tag + "/pause-without-input-leak", ref counters);
                        UiRouter.ResumeGameplay(scene.sim);

                        // MountToggle leaves the boat, and 180 idle frames (three seconds) let the
                        // player settle.
                        StepBoatScene(new FrameInput { HotbarSet = -1, MountToggle = true }, 1, ref scene);
                        StepBoatScene(idle, 180, ref scene);
                        CaptureBoatShot(tag + "-swimming", true, ref counters, ref scene);
                        // The floating body is expected at water - 0.2 within 0.15, not on ground,
                        // with the eye between 1 and 1.6 above the water line.
                        Check(!scene.sim.InBoat && scene.sim.Player.Swimming && MathF.Abs(scene.sim.Player.Position.Y - (water - 0.2f)) < 0.15f, tag + "/exit-and-float", ref counters);
                        Check(!scene.sim.Player.OnGround && scene.sim.Player.Eye.Y > water + 1f && scene.sim.Player.Eye.Y < water + 1.6f, tag + "/swimmer-body-in-water-head-above", ref counters);
                        // Holding jump for 180 frames must keep the player swimming below water +
                        // 0.3 instead of flying or standing.
                        StepBoatScene(new FrameInput { HotbarSet = -1, Jump = true }, 180, ref scene);
                        CaptureBoatShot(tag + "-space-surface", true, ref counters, ref scene);
                        Check(scene.sim.Player.Swimming && !scene.sim.Player.Flying && !scene.sim.Player.OnGround && scene.sim.Player.Position.Y < water + 0.3f, tag + "/space-does-not-walk-on-water", ref counters);
                        // One second of crouch must pull the eye below water + 1.
                        StepBoatScene(new FrameInput { HotbarSet = -1, Crouch = true }, 60, ref scene);
                        CaptureBoatShot(tag + "-diving", true, ref counters, ref scene);
                        Check(scene.sim.Player.Swimming && scene.sim.Player.Eye.Y < water + 1f, tag + "/ctrl-really-dives-underwater", ref counters);
                    }
                }
                counters.report.AppendLine($"checks={counters.checks}; failures={counters.failures}");
                File.WriteAllText(Path.Combine(scene.directory, "report.txt"), counters.report.ToString(), new UTF8Encoding(false));
                Console.WriteLine(counters.report.ToString());
                // Any failed check makes the exit code 1, even though every scenario ran.
                return counters.failures != 0 ? 1 : 0;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("boatRenderSmoke=FAIL " + ex);
            return 1;
        }
        finally
        {
            // Runs on success, failure and exception alike, so later code does not inherit the
            // harness's static viewport and scale.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }
    }

    /// <summary>
    /// Counts every call, adds one labelled line to the report and counts the failures.
    /// </summary>
    private static void Check(bool condition, string label, ref BoatSmokeCounters harness)
    {
        harness.checks++;
        if (!condition)
        {
            harness.failures++;
            harness.report.AppendLine("FAIL " + label);
        }
        else
        {
            harness.report.AppendLine("ok " + label);
        }
    }

    /// <summary>
    /// Runs frames fixed 1/60 s steps with the same input each time; the second SimulationDelta
    /// flag is false here, while the pause loop passes true.
    /// </summary>
    private static void StepBoatScene(FrameInput input, int frames, ref BoatSmokeScene harness)
    {
        // The welcome screen is closed on every call, not only on the first.
        harness.sim.WelcomeOpen = false;
        // A server status is set only when none exists, so repeated calls leave the first status
        // in place.
        if (harness.sim.ServerStatus == null)
            harness.sim.UpdateServerStatus("lokaal · schip vaart · SmokeAccount · 8 blokjes reikwijdte",
                200L, "harness", 0.58f, 96, true, true);
        for (int frame = 0; frame < frames; frame++)
            harness.sim.Update(input, GameFramePolicy.SimulationDelta(1f / 60f, false, false));
    }

    /// <summary>
    /// Renders the boat scene as the simulation's camera sees it, with or without the HUD (twice,
    /// cloud time pinned), saves it as name.png in the scene's folder and returns the RGBA frame.
    /// </summary>
    private static byte[] CaptureBoatShot(string name, bool hud, ref BoatSmokeCounters counters, ref BoatSmokeScene scene)
    {
        // Prewarming from the current camera eye up to its far distance comes before either pass.
        scene.renderer.Prewarm(scene.sim.World, scene.sim.Camera.Eye, scene.sim.Camera.Far);
        for (int pass = 0; pass < 2; pass++)
        {
            scene.renderer.SetCloudTimeForHarness(40f);
            scene.renderer.RenderPass(scene.surface, scene.sim, hud, 0, 0, counters.width, counters.height, true, true);
        }
        // The returned buffer is the surface's RGBA capture; the visible-pixel check compares two
        // of these.
        var pixels = scene.surface.Capture();
        SaveRgbaAsPng(pixels, counters.width, counters.height, Path.Combine(scene.directory, name + ".png"));
        return pixels;
    }
}
