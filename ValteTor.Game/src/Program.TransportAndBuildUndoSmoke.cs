/*
 * Two offscreen smoke tests render a hand-built world at a 1920×1080 and a 5120×2880 profile. Each
 * test writes an OK/FAIL line per check into a report file and returns exit code 0 only when no
 * check failed. The transport test places a six-piece rail route with a train, loads apples,
 * drives the train to the open end, then adds a loader and a bakery, runs the simulation and
 * checks that one cake is baked. The undo test builds a house twice, once by quick build and once
 * by an ordinary placement, and undoes each through a button on the block book or the help card.
 * The shared helpers take the caller's report and counters by ref, so their own checks add to the
 * same totals. RenderPair sets KitSettings, which ClickChestButton reads, so a chest click needs
 * an earlier RenderPair call.
 */
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Dsp;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Drawing = System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    static int RunBuildableTransportSmoke(string outputDirectory)
    {
        // Set before the test writes anything to the console.
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace is trimmed before the quotes, so an argument such as ` "out" `
        // becomes `out`. GetFullPath then resolves it against the current directory.
        string outputPath = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(outputPath);
        var report = new StringBuilder();
        int checks = 0, failures = 0;
        // Every check goes through this counter. The failure count alone decides the exit code,
        // and a failed check does not stop the test.
        void Check(bool condition, string name)
        {
            checks++;
            if (condition)
            {
                report.AppendLine("OK " + name);
                return;
            }

            failures++;
            report.AppendLine("FAIL " + name);
        }

        // Called on both the normal and the exception path, so the report file is written either
        // way. It is UTF-8 without a byte-order mark. The code is passed through unchanged so that
        // callers can return it directly.
        int FinishTransport(int code)
        {
            string line = $"buildableTransportSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}";
            report.AppendLine(line);
            Console.WriteLine(line);
            File.WriteAllText(
                Path.Combine(outputPath, "buildable-transport-smoke.txt"),
                report.ToString(),
                new UTF8Encoding(false));
            return code;
        }

        try
        {
            // One device and renderer serve both profiles. A software WARP device only fails this
            // check and does not stop the run.
            using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic));
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false, FarBoats = false };
            Check(!device.IsWarp, "hardware-d3d11");
            // Each tuple holds a folder name, the surface width and height, and a fourth value
            // that is passed as the last argument of SetUiViewportContext.
            var profiles = new[]
            {
                ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192)
            };

            foreach (var profile in profiles)
            {
                string folder = Path.Combine(outputPath, profile.Item1);
                Directory.CreateDirectory(folder);
                // A new simulation with the same constructor arguments is made for each profile,
                // so the 5k run repeats the full-HD run from the same start.
                var sim = new Simulation(20261026, 96, 1);
                // Assists, open screens, entities, vehicles and other players are switched off or
                // cleared. The frames and pixel comparisons below then show only what the test
                // builds.
                sim.BuildAssistEnabled = false;
                sim.SelectedCraftedId = -1;
                AuditAllesDicht(sim);
                sim.CircuitSettingsOpen = false;
                sim.WelcomeOpen = false;
                sim.DistantTerrain = false;
                sim.DiscoveryHelperEnabled = false;
                sim.Entities.Clear();
                sim.Particles.Clear();
                sim.DockedBoats.Clear();
                sim.RemotePlayers.Clear();
                sim.SkyRings.Clear();
                sim.ChallengeRings.Clear();
                sim.AirplaneAlive = false;
                sim.AirplaneTier2Alive = false;
                sim.HelicopterAlive = false;
                sim.RocketAlive = false;
                sim.BalloonAlive = false;
                sim.BoatAlive = false;
                // Locked clear weather and a fixed time of day keep the two profiles' renders
                // comparable.
                sim.Weather.ForceState(Weather.Kind.Clear);
                sim.Weather.Locked = true;
                sim.Time.Day = 0.77f;
                sim.ResetFruitLogisticsForLoad();
                // The inventory is emptied here, so the three apples set later are the only ones
                // the chest can store.
                sim.Inventory.Clear();
                // The loops fill exactly this area. Sand lies at level 40 with air above it, so
                // every piece is placed on the sand top at y 41.
                sim.World.EnsureArea(194, 196, 230, 233);
                for (int z = 196; z <= 233; z++)
                {
                    for (int x = 194; x <= 230; x++)
                    {
                        for (int level = 40; level < sim.World.Height; level++)
                        {
                            sim.World.Set(x, level, z, level == 40 ? BlockType.Sand : BlockType.Air);
                        }
                    }
                }
                sim.Player.Spawn(new Vector3(198, 41, 201));
                sim.Player.Flying = true;

                // The UI viewport is set before the surface is created and before any HUD or menu
                // image is built for this profile.
                WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                WorldRenderer.UiScale = 1f;
                using var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);

                // The observer is aimed at (212, 42, 217) from (225, 53, 233). The offset (-13,
                // -11, -16) gives yaw atan2(-13, -16) ≈ -2.46 rad and pitch atan2(-11, 20.6) ≈
                // -0.49 rad, which looks about 28° down.
                var observer = Camera.Default;
                observer.Far = 64f;
                observer.Eye = new Vector3(225, 53, 233);
                Vector3 toTransport = new Vector3(212, 42, 217) - observer.Eye;
                observer.Yaw = MathF.Atan2(toTransport.X, toTransport.Z);
                observer.Pitch = MathF.Atan2(toTransport.Y, new Vector2(toTransport.X, toTransport.Z).Length());
                var settings = new Settings();

                // Each piece kind is selected only when it changes, because PlaceTransportPiece
                // places whatever is held. The route runs along +Z from z 208 to the corner at
                // (208, 220) with rotation 0. It then runs along +X at z 220 with rotation 1.
                // Pieces are 4 cells apart.
                SelectTransportPiece(CircuitDeviceKind.FreightTrain, renderer, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(208, 208, 0, sim, profile.Item1, ref report, ref checks, ref failures);
                SelectTransportPiece(CircuitDeviceKind.RailStraight, renderer, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(208, 212, 0, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(208, 216, 0, sim, profile.Item1, ref report, ref checks, ref failures);
                SelectTransportPiece(CircuitDeviceKind.RailCorner, renderer, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(208, 220, 0, sim, profile.Item1, ref report, ref checks, ref failures);
                SelectTransportPiece(CircuitDeviceKind.RailStraight, renderer, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(212, 220, 1, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(216, 220, 1, sim, profile.Item1, ref report, ref checks, ref failures);
                // The player is moved off the route and onto its feet before the check and the
                // render.
                sim.Player.Spawn(new Vector3(200, 41, 208));
                sim.Player.Flying = false;
                // The route has six devices, counting the train piece, and does not form a closed
                // loop.
                Check(sim.HasBuildableTrain && !sim.TrainTrackClosed && sim.BuildableTrainRailCount == 6,
                    $"{profile.Item1}/actual-player-built-six-piece-open-route");
                // This observer frame is kept as the "before" image for the pixel comparison after
                // driving.
                byte[] parked = RenderPair("02-eigen-spoor-en-trein", renderer, sim, observer, surface, settings, profile.Item1, folder);
                Check(renderer.LastTransportDeviceCount == 6 && renderer.LastTransportDecorationVertexCount > 100,
                    $"{profile.Item1}/actual-3d-track-parts-rendered");
                // The cart must sit at y 41.31 within 0.001. This is the same height the end-stop
                // check expects later.
                Check(MathF.Abs(sim.TrainCartPos.Y - 41.31f) < 0.001f, $"{profile.Item1}/train-wheels-rest-on-railheads");

                // The player stands 1.7 units toward -X of the cart before the chest is opened.
                sim.Player.Spawn(sim.TrainCartPos + new Vector3(-1.7f, 0, 0));
                sim.Player.Flying = false;
                sim.Inventory[(int)Item.Appel] = 3;
                Check(sim.TryOpenTrainFruitChest(1), $"{profile.Item1}/own-train-load-chest-opens");
                // The chest menu image is handed to the renderer so the next RenderPair shows the
                // open storage menu.
                var chestImage = BuildFruitStorageImage(sim, 1100, 800, out int chestWidth, out int chestHeight);
                renderer.SetChestImage(chestImage, chestWidth, chestHeight);
                RenderPair("03-eigen-treinkist", renderer, sim, observer, surface, settings, profile.Item1, folder);
                // ClickChestButton uses KitSettings, which RenderPair set just above. Exactly 3
                // apples must arrive in the cargo, matching the 3 put into the emptied inventory.
                Check(ClickChestButton("Fruit uit mijn tas opslaan", sim, profile.Item1, ref report, ref checks, ref failures) &&
                        sim.TrainFruitCargo.GetValueOrDefault((int)Item.Appel) == 3,
                    $"{profile.Item1}/real-three-apples-loaded-into-own-train");
                UiRouter.ResumeGameplay(sim);

                // One 1/60 s frame with MountToggle boards the train. HotbarSet -1 appears in
                // every frame that is not meant to pick a hotbar slot.
                sim.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1 / 60f);
                Check(sim.InTrain, $"{profile.Item1}/X-boards-player-built-train");
                Vector3 start = sim.TrainCartPos;
                bool passedCorner = false;
                // Forward throttle runs for 700 steps of 0.05 s, which is 35 simulated seconds.
                // The corner flag is set once the cart is past z 218 while x is between 208.7 and
                // 211, near the corner piece at (208, 220).
                for (int step = 0; step < 700; step++)
                {
                    sim.Update(new FrameInput { HotbarSet = -1, MoveF = 1f }, 0.05f);
                    if (sim.TrainCartPos.Z > 218f && sim.TrainCartPos.X > 208.7f && sim.TrainCartPos.X < 211f)
                        passedCorner = true;
                }
                // The driven frame uses the same observer camera, so any difference from the
                // parked frame comes from the world.
                byte[] driven = RenderPair("04-rijden-en-stoppen-bij-eigen-spooreinde", renderer, sim, observer, surface, settings, profile.Item1, folder);
                Check(passedCorner && Vector3.Distance(start, sim.TrainCartPos) > 12f,
                    $"{profile.Item1}/own-train-drives-real-connected-corner");
                // The cart must rest within 0.03 of (218.5, 41.31, 220.5), just past the last
                // straight at (216, 220), with almost no speed left.
                Check(Vector3.Distance(sim.TrainCartPos, new Vector3(218.5f, 41.31f, 220.5f)) < 0.03f && MathF.Abs(sim.TrainCartSpeed) < 0.001f,
                    $"{profile.Item1}/open-end-stops-without-fake-return-edge-or-teleport");
                // Both frames come from the same surface, so their lengths match. Pixels are RGBA
                // with a stride of 4. Alpha is ignored, and a pixel counts when its summed RGB
                // difference exceeds 70. For example, (100,100,100) against (130,130,120) sums to
                // 80 and counts.
                int changedPixels = 0;
                for (int pixel = 0; pixel < parked.Length; pixel += 4)
                {
                    if (Math.Abs(parked[pixel] - driven[pixel]) + Math.Abs(parked[pixel + 1] - driven[pixel + 1]) +
                        Math.Abs(parked[pixel + 2] - driven[pixel + 2]) > 70)
                        changedPixels++;
                }
                // The count is part of the check name, so the report shows the actual number.
                Check(changedPixels > 100, $"{profile.Item1}/real-moving-train-changes-world-pixels/{changedPixels}");
                // A second MountToggle frame leaves the train again.
                sim.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1 / 60f);
                Check(!sim.InTrain, $"{profile.Item1}/X-exits-player-built-train-safely");

                sim.Player.Spawn(new Vector3(198, 41, 201));
                sim.Player.Flying = true;
                // The loader goes at (216, 223), just beside the straight at (216, 220) where the
                // train stopped.
                SelectTransportPiece(CircuitDeviceKind.TrainLoader, renderer, sim, profile.Item1, ref report, ref checks, ref failures);
                PlaceTransportPiece(216, 223, 0, sim, profile.Item1, ref report, ref checks, ref failures);
                // A bakery block is set and registered at (216, 41, 225). Walls at z 228 span
                // levels 41 to 44 with glass at level 43, and a stone roof at level 45 covers x
                // 214–218, z 224–228.
                sim.World.Set(216, 41, 225, BlockType.FruitBakkerij); sim.RegisterFruitSite(216, 41, 225);
                for (int level = 41; level < 45; level++)
                {
                    for (int x = 214; x <= 218; x++)
                    {
                        sim.World.Set(x, level, 228, level == 43 ? BlockType.Glass : BlockType.Bricks);
                    }
                }
                for (int x = 214; x <= 218; x++)
                {
                    for (int z = 224; z <= 228; z++)
                    {
                        sim.World.Set(x, 45, z, BlockType.Stone);
                    }
                }
                // A switch at (212, 41, 224) gets range 12 and is powered on.
                sim.World.Set(212, 41, 224, BlockType.Schakelaar); sim.TrySetCircuitRange(212, 41, 224, 12);
                sim.TrySetSwitchPower(212, 41, 224, true);
                sim.Player.Spawn(new Vector3(198, 41, 201));
                sim.Player.Flying = false;
                // 300 frames of 0.05 s give 15 simulated seconds for unloading and baking.
                for (int i = 0; i < 300; i++)
                {
                    sim.Update(new FrameInput { HotbarSet = -1 }, 0.05f);
                }
                RenderPair("05-eigen-fabriek-trein-lost-en-taart-gebakken", renderer, sim, observer, surface, settings, profile.Item1, folder);
                // All three apples must be gone from the cargo, exactly one cake must be counted,
                // and a cake block must stand at (216, 42, 226).
                Check(sim.TrainFruitCargo.GetValueOrDefault((int)Item.Appel) == 0 && sim.FruitCakesBaked == 1 && sim.World.Get(216, 42, 226) == BlockType.FruitCake,
                    $"{profile.Item1}/self-built-transport-unloads-three-real-apples-and-bakes-exactly-one-cake");
                // (208, 41, 208) is the freight-train piece, the first one placed.
                Check(sim.TryOpenCircuitSettings(208, 41, 208), $"{profile.Item1}/own-track-settings-open");
                var settingsImage = BuildCircuitSettingsImage(sim, 1000, 760,
                    out int settingsWidth, out int settingsHeight);
                renderer.SetCircuitSettingsImage(settingsImage, settingsWidth, settingsHeight);
                RenderPair("06-eigen-spoor-aansluitvakken-en-richting", renderer, sim, observer, surface, settings, profile.Item1, folder);
                // No button labelled "4 meter" may appear in _infoButtons.
                Check(!_infoButtons.Any(b => b.Label == "4 meter"), $"{profile.Item1}/fixed-rail-parts-have-no-ineffective-length-controls");
                // The player stands over the first piece with the camera pointing straight down
                // (pitch -π/2). The ray cast from there sets the target that the hint label is
                // computed for.
                sim.Player.Spawn(new Vector3(208.5f, 42, 208.5f));
                sim.Camera.Eye = sim.Player.Eye;
                sim.Camera.Pitch = -MathF.PI / 2;
                sim.Camera.Yaw = 0;
                sim.Target = VoxelRay.Cast(sim.World, sim.Camera.Eye, sim.Camera.Forward, sim.Reach);
                string? hint = CircuitSettingsHintLabel(sim);
                // The hint must name "Eigen spoor" and must not contain "geen bron".
                Check(hint != null && hint.Contains("Eigen spoor", StringComparison.Ordinal) && !hint.Contains("geen bron", StringComparison.Ordinal),
                    $"{profile.Item1}/rail-has-no-missing-switch-warning");
            }

            return FinishTransport(failures == 0 ? 0 : 1);
        }
        catch (Exception exception)
        {
            failures++;
            report.AppendLine("exception=" + exception);
            Console.Error.WriteLine(exception);
            return FinishTransport(1);
        }
    }

    /// <summary>Offscreen proof that a complete house is undone as one build
    /// action, both from the block book and from the help card.</summary>
    static int RunBuildUndoRenderSmoke(string outputDirectory)
    {
        // Set before the test writes anything to the console.
        SetConsoleUtf8BestEffort();

        // Surrounding whitespace is trimmed before the quotes, so ` "out" ` becomes `out` before
        // GetFullPath resolves it.
        string outputPath = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(outputPath);
        var report = new StringBuilder();
        int checks = 0, failures = 0;
        // Every check is counted, and only the failure count decides the exit code.
        void Check(bool condition, string name)
        {
            checks++;
            if (condition) { report.AppendLine("OK " + name); return; }
            failures++;
            report.AppendLine("FAIL " + name);
        }
        // Called on both return paths, so build-undo-render-smoke.txt is written whether the run
        // ends normally or by an exception.
        int FinishRender(int code)
        {
            string line = $"buildUndoRenderSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}";
            report.AppendLine(line);
            Console.WriteLine(line);
            File.WriteAllText(
                Path.Combine(outputPath, "build-undo-render-smoke.txt"),
                report.ToString(),
                new UTF8Encoding(false));
            return code;
        }

        try
        {
            // Unlike the transport test, this one simulation serves both profiles. The 5k run
            // therefore starts from the state the full-HD run leaves, which each undo is checked
            // to restore.
            var sim = new Simulation(20261015, 96, 1);
            var settings = new Settings();
            AuditAllesDicht(sim);
            sim.WelcomeOpen = false;
            sim.DistantTerrain = false;
            sim.DiscoveryHelperEnabled = false;
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.SkyRings.Clear();
            sim.ChallengeRings.Clear();
            sim.DockedBoats.Clear();
            sim.RemotePlayers.Clear();
            // The chained assignments switch every vehicle off, including the train cart.
            sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = false;
            sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            // Build assist is switched off here, and the first check requires it still to be off
            // after the quick build.
            sim.BuildAssistEnabled = false;
            // This area is the same one ObservableBuildCellMap reads. Dirt lies below y 39, grass
            // at y 39 and air above.
            sim.World.EnsureArea(182, 182, 218, 226);
            for (int z = 182; z <= 226; z++)
                for (int x = 182; x <= 218; x++)
                    for (int y = 0; y < sim.World.Height; y++)
                        sim.World.Set(x, y, z, y < 39 ? BlockType.Dirt : y == 39 ? BlockType.Grass : BlockType.Air);

            // The observer is aimed at (200.5, 42, 203) from (215, 53, 220), an offset of (-14.5,
            // -11, -17). Yaw is atan2 of X over Z, and pitch is atan2 of Y over the horizontal
            // length.
            var observer = Camera.Default;
            observer.Eye = new Vector3(215, 53, 220);
            Vector3 look = new Vector3(200.5f, 42, 203f) - observer.Eye;
            observer.Yaw = MathF.Atan2(look.X, look.Z);
            observer.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
            observer.Far = 54f;
            using var graphics = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic));
            using var renderer = new WorldRenderer(graphics) { ShowFirstPersonHand = false, FarBoats = false };
            Check(!graphics.IsWarp, "hardware-d3d11");
            var profiles = new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) };
            foreach (var profile in profiles)
            {
                string folder = Path.Combine(outputPath, profile.Item1);
                Directory.CreateDirectory(folder);
                WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                WorldRenderer.UiScale = 1f;
                using var surface = new OffscreenSurface(graphics, profile.Item2, profile.Item3);
                // The renderer is prewarmed per profile before the first frame on the new surface.
                renderer.Prewarm(sim.World, observer.Eye, observer.Far);
                CloseBuildPanels(sim);

                // The snapshot is taken with all panels closed, so only the house changes the
                // yard.
                var before = ObservableBuildCellMap();
                sim.Update(new FrameInput { HotbarSet = -1, QuickBuildHouse = true }, 1 / 60f);
                // One quick-build frame must leave exactly one undo entry and change more than 70
                // observed cells.
                Check(!sim.BuildAssistEnabled && sim.BuildUndoAvailable == 1 && ObservableCellDifferences(before) > 70,
                    $"{profile.Item1}/insert-complete-house-is-one-undo-with-assist-off");
                // The label is kept so the later undo message can be checked for it.
                string lastBuilding = sim.BuildUndoLastLabel;
                Check(!string.IsNullOrWhiteSpace(lastBuilding) && sim.LastCraft.Contains("Ctrl+Z", StringComparison.Ordinal),
                    $"{profile.Item1}/house-offers-keyboard-undo-immediately");

                sim.BlockBookOpen = true;
                // Rebuilding the book image after BlockBookOpen is set gives the renderer the
                // current book for the next frame.
                var bookImage = BuildBlockBookImage(sim, 1100, BlockBookHeight(), out int bookW, out int bookH);
                renderer.SetBlockBookImage(bookImage, bookW, bookH);
                byte[] reference = RenderPair("bouwboek-met-laatste-huis", renderer, sim, observer, surface, settings,
                    profile.Item1, folder);
                Check(_infoButtons.All(PanelContains), $"{profile.Item1}/buildbook-buttons-all-inside-panel");
                // Single throws if no button or more than one has this label. The catch then
                // counts that as a failure.
                var undo = _infoButtons.Single(button => button.Label == "Ongedaan maken");
                // The texts are measured with GDI+ in the same font family. The label must fit
                // within the button width minus 18, and the status line within the book width
                // minus 320.
                using (var bookDrawing = new Drawing.Bitmap(bookW, bookH))
                using (var bookGraphics = Drawing.Graphics.FromImage(bookDrawing))
                {
                    using var label = new Drawing.Font(EmojiFontFamily, undo.LabelFontPt);
                    using var status = new Drawing.Font(EmojiFontFamily, 16);
                    Drawing.SizeF labelSize = bookGraphics.MeasureString(undo.Label, label);
                    Drawing.SizeF statusSize = bookGraphics.MeasureString(
                        $"Ctrl+Z · {sim.BuildUndoAvailable} van 12 bouwacties · een bouwwerk telt als één actie", status);
                    Check(labelSize.Width <= undo.Rect.Width - 18 && statusSize.Width <= bookW - 320,
                        $"{profile.Item1}/undo-button-and-history-instructions-fit-without-truncation");
                }
                // Each glyph call records its own check, and Check records another, so each call
                // adds two report lines.
                Check(AssetPackGlyphVisible(reference, bookImage, bookW, bookH, undo.Rect,
                        ref report, ref checks, ref failures),
                    $"{profile.Item1}/undo-button-glyphs-visible");
                // This rectangle, starting at (288, 708), is the last-building and history area;
                // the same one is checked again after the undo.
                Check(AssetPackGlyphVisible(reference, bookImage, bookW, bookH,
                        new Drawing.Rectangle(288, 708, bookW - 320, 68),
                        ref report, ref checks, ref failures),
                    $"{profile.Item1}/last-building-and-history-glyphs-visible");
                // The click goes through the block book's button list, which the screen switch
                // reaches through its default arm.
                Check(ActivateInfoButtonByLabel("Ongedaan maken", ScreenId.BlockBook, ref report, ref checks, ref failures),
                    $"{profile.Item1}/book-click-invokes-undo");
                // After the undo the book must stay open and marked dirty, and every observed cell
                // must equal the snapshot again.
                Check(sim.BlockBookOpen && sim.BlockBookDirty && sim.BuildUndoAvailable == 0 &&
                        ObservableCellDifferences(before) == 0,
                    $"{profile.Item1}/one-click-restores-all-house-cells-and-original-ground");
                Check(sim.LastCraft.Contains(lastBuilding, StringComparison.Ordinal),
                    $"{profile.Item1}/undo-feedback-names-building");
                // Refresh the still-open book to its empty history state.
                bookImage = BuildBlockBookImage(sim, 1100, BlockBookHeight(), out bookW, out bookH);
                renderer.SetBlockBookImage(bookImage, bookW, bookH);
                byte[] empty = RenderPair("bouwboek-huis-ongedaan", renderer, sim, observer, surface, settings,
                    profile.Item1, folder);
                Check(AssetPackGlyphVisible(empty, bookImage, bookW, bookH,
                        new Drawing.Rectangle(288, 708, bookW - 320, 68),
                        ref report, ref checks, ref failures),
                    $"{profile.Item1}/empty-history-feedback-visible");
                // Panels are closed before the second building so the placement frame acts in the
                // game.
                CloseBuildPanels(sim);

                sim.World.Set(200, 41, 204, BlockType.Sand);
                var beforePlaceable = ObservableBuildCellMap();
                // If IndexOf returns a negative index, the hotbar index is still set, but the
                // check fails on huisIndex >= 0.
                int huisIndex = StructureRegistry.IndexOf("Huisje");
                sim.HotbarIndex = PlaceableRegistry.StructureStartIndex + huisIndex;
                // An ordinary place frame builds the whole structure, which must again count as
                // exactly one undo entry with more than 100 changed cells.
                sim.Update(new FrameInput { HotbarSet = -1, Place = true }, 1 / 60f);
                Check(huisIndex >= 0 && sim.BuildUndoAvailable == 1 && ObservableCellDifferences(beforePlaceable) > 100,
                    $"{profile.Item1}/ordinary-right-click-whole-house-is-one-undo");
                Check(sim.BuildUndoLastLabel == "Huisje", $"{profile.Item1}/history-names-normal-building");
                sim.HelpOpen = true;
                SetHelpSection(sim, 0, 1);
                // The help image is built for section 0 after SetHelpSection, so the card list
                // matches the section shown.
                var helpImage = BuildHelpImage(0, 1000, HelpHeight(0), out int helpW, out int helpH, sim);
                renderer.SetHelpImage(helpImage, helpW, helpH);
                byte[] helpReference = RenderPair("hulp-bouwen-ongedaan", renderer, sim, observer, surface, settings,
                    profile.Item1, folder);
                // Single throws unless exactly one card has this label; the catch counts that as a
                // failure.
                var helpUndo = _helpButtons.Single(button => button.Label == "Bouw ongedaan");
                using (var helpDrawing = new Drawing.Bitmap(helpW, helpH))
                using (var helpGraphics = Drawing.Graphics.FromImage(helpDrawing))
                using (var helpInstruction = new Drawing.Font(EmojiFontFamily, 15))
                {
                    // The instruction is measured wrapped to the card width minus 28, and its
                    // height must fit within the card height minus 46.
                    Drawing.SizeF instruction = helpGraphics.MeasureString(
                        "Een heel bouwwerk in één keer terug. Ook via Ongedaan maken in het bouwboek.",
                        helpInstruction, helpUndo.Rect.Width - 28);
                    Check(instruction.Height <= helpUndo.Rect.Height - 46,
                        $"{profile.Item1}/help-instruction-fits-in-actual-card");
                }
                Check(AssetPackGlyphVisible(helpReference, helpImage, helpW, helpH, helpUndo.Rect,
                        ref report, ref checks, ref failures),
                    $"{profile.Item1}/help-undo-card-glyphs-visible");
                Check(ActivateInfoButtonByLabel("Bouw ongedaan", ScreenId.Help, ref report, ref checks, ref failures),
                    $"{profile.Item1}/help-card-invokes-undo");
                // The help card action must close every screen, leave pointer mode and restore
                // every observed cell.
                Check(UiRouter.Active(sim) == ScreenId.None && !sim.PointerMode && sim.BuildUndoAvailable == 0 &&
                        ObservableCellDifferences(beforePlaceable) == 0,
                    $"{profile.Item1}/help-action-returns-to-game-and-restores-entire-building");
                // The sand is removed only after the restore check, because it was part of that
                // check's baseline.
                sim.World.Set(200, 41, 204, BlockType.Air);
                RenderPair("huisje-helemaal-teruggedraaid", renderer, sim, observer, surface, settings,
                    profile.Item1, folder);

                // Invokes the button with this label on the given screen's current button list,
                // as a click on it does; recorded as a check of its own.
                bool ActivateInfoButtonByLabel(string label, ScreenId screen, ref StringBuilder report, ref int checks, ref int failures)
                {
                    // Screens without an arm of their own, BlockBook among them, use _infoButtons.
                    var buttons = screen switch
                    {
                        ScreenId.Help => _helpButtons,
                        ScreenId.Settings => _settingsButtons,
                        ScreenId.Pause => _pauseButtons,
                        ScreenId.Chest => _chestButtons,
                        _ => _infoButtons,
                    };
                    // A missing button or one without OnClick fails without any invoke. The ref
                    // counters are the enclosing method's, so this check adds to the same totals.
                    var button = buttons.FirstOrDefault(b => b.Label == label);
                    bool clicked = button?.OnClick != null;
                    if (clicked) UiRouter.InvokeButton(sim, settings, button!);
                    checks++;
                    if (!clicked) failures++;
                    report.AppendLine((clicked ? "OK " : "FAIL ") + $"{profile.Item1}/{screen}/button '{label}'");
                    return clicked;
                }

                // Every block of the build yard from the ground layer up to 24 above it, as the
                // observer could see it.
                BlockType[] ObservableBuildCellMap()
                {
                    // The fixed z, x, y order keeps the indices of two snapshots aligned. With
                    // heights above 63 that gives 45 × 37 × 26 = 43,290 cells.
                    var cells = new List<BlockType>();
                    for (int z = 182; z <= 226; z++)
                        for (int x = 182; x <= 218; x++)
                            for (int y = 38; y <= 63 && y < sim.World.Height; y++)
                                cells.Add(sim.World.Get(x, y, z));
                    return cells.ToArray();
                }

                // How many yard cells differ from the snapshot.
                int ObservableCellDifferences(BlockType[] snapshot)
                {
                    // Cells are compared index by index, and any length difference is added as
                    // extra differences.
                    var now = ObservableBuildCellMap();
                    int differences = 0;
                    for (int i = 0; i < now.Length && i < snapshot.Length; i++)
                        if (now[i] != snapshot[i]) differences++;
                    return differences + Math.Abs(now.Length - snapshot.Length);
                }

                // A book button lies inside the book picture and, where the book is drawn, inside
                // the window.
                bool PanelContains(UiButton button)
                {
                    // The first test puts the button inside the book image. The second test puts
                    // the book's screen bounds at this profile's size inside the window; it does
                    // not depend on the button.
                    if (button.Rect.Left < 0 || button.Rect.Top < 0 || button.Rect.Right > bookW || button.Rect.Bottom > bookH) return false;
                    var bounds = MenuScreenBounds(ScreenId.BlockBook, bookW, bookH, profile.Item2, profile.Item3);
                    return bounds.Left >= 0 && bounds.Top >= 0 && bounds.Right <= profile.Item2 && bounds.Bottom <= profile.Item3;
                }

                // The light glyph pixels of a region of a centred screen picture (nearly opaque,
                // every channel 125 or more and one 165 or more), sampled every second pixel, are
                // found in the frame: more than 15, 75% within 55 per channel. The counts go into
                // the report as a check of their own.
                bool AssetPackGlyphVisible(byte[] frame, byte[] image, int imageW, int imageH, Drawing.Rectangle region,
                    ref StringBuilder report, ref int checks, ref int failures)
                {
                    // Each sampled image pixel is mapped linearly into the frame. The left edge of
                    // the centred rectangle, plus one, is scaled by half the frame width, and the
                    // image offset is scaled by the rectangle width over twice the image width.
                    // The same is done vertically from the rectangle's bottom value.
                    var centred = CenterRect(imageW, imageH, profile.Item2, profile.Item3);
                    int width = profile.Item2, height = profile.Item3, expected = 0, matched = 0;
                    for (int y = region.Top + 1; y < region.Bottom && y < imageH; y += 2)
                        for (int x = region.Left + 1; x < region.Right && x < imageW; x += 2)
                        {
                            // The image is read as RGBA with a row stride of imageW. The frame
                            // uses the frame width as its stride, and the two are compared channel
                            // by channel.
                            int p = (y * imageW + x) * 4;
                            int low = Math.Min(image[p], Math.Min(image[p + 1], image[p + 2])), high = Math.Max(image[p], Math.Max(image[p + 1], image[p + 2]));
                            if (image[p + 3] < 240 || low < 125 || high < 165) continue;
                            expected++;
                            int sx = (int)((centred.Left + 1f) * width / 2f + (x + 0.5f) * centred.Width * width / (2f * imageW));
                            int sy = (int)((1f - centred.Bottom) * height / 2f + (y + 0.5f) * centred.Height * height / (2f * imageH));
                            bool found = false;
                            // A 5×5 neighbourhood around the mapped point is searched, so small
                            // rounding shifts still match. Points outside the frame are skipped.
                            for (int dy = -2; dy <= 2 && !found; dy++)
                                for (int dx = -2; dx <= 2 && !found; dx++)
                                {
                                    int fx = sx + dx, fy = sy + dy;
                                    if (fx < 0 || fy < 0 || fx >= width || fy >= height) continue;
                                    int q = (fy * width + fx) * 4;
                                    found = Math.Abs(frame[q] - image[p]) <= 55 && Math.Abs(frame[q + 1] - image[p + 1]) <= 55 && Math.Abs(frame[q + 2] - image[p + 2]) <= 55;
                                }
                            if (found) matched++;
                        }
                    // For example, 40 expected pixels need at least 30 matches. Fifteen or fewer
                    // expected pixels always fail.
                    bool visible = expected > 15 && matched >= expected * 0.75f;
                    checks++;
                    if (!visible) failures++;
                    report.AppendLine((visible ? "OK " : "FAIL ") + $"{profile.Item1}/glyphs {region.X},{region.Y} {region.Width}x{region.Height}: {matched}/{expected}");
                    return visible;
                }
            }

            return FinishRender(failures == 0 ? 0 : 1);
        }
        catch (Exception exception)
        {
            failures++;
            report.AppendLine("exception=" + exception);
            Console.Error.WriteLine(exception);
            return FinishRender(1);
        }
    }


    // ---- Helpers of the transport and undo self-tests ----

    /// <summary>
    /// Picks the circuit device of this kind in the hotbar through an ordinary hotbar frame and
    /// shows it in the selected-item HUD; recorded as a check.
    /// </summary>
    static void SelectTransportPiece(CircuitDeviceKind kind, WorldRenderer renderer, Simulation sim, string profile,
        ref StringBuilder report, ref int checks, ref int failures)
    {
        // The first placeable that is a device of this kind gives the hotbar index. If none
        // exists, no frame runs and the check fails.
        int index = PlaceableRegistry.All.FindIndex(p => p.IsDevice && p.DeviceKind == kind);
        if (index >= 0) sim.Update(new FrameInput { HotbarSet = index }, 1 / 60f);
        // Selection counts only when the simulation has actually moved its hotbar to that index
        // after the frame.
        bool selected = index >= 0 && sim.HotbarIndex == index;
        if (selected)
        {
            // The HUD image goes into slot 1 only when one is built, so renders show the held
            // piece.
            var hud = BuildSelectedItemHudImage(sim.Selected, sim.HotbarIndex, 1, out int w, out int h);
            if (hud != null) renderer.SetSelectedItemImage(1, hud, w, h);
        }
        checks++;
        if (!selected) failures++;
        report.AppendLine((selected ? "OK " : "FAIL ") + $"{profile}/select-{kind}");
    }

    /// <summary>
    /// The player hovers just behind the spot, looks at the top of the ground block there and
    /// presses the ordinary place button with the build rotation set; recorded as a check that the
    /// held device now stands at (x, 41, z).
    /// </summary>
    static void PlaceTransportPiece(int x, int z, int rotation, Simulation sim, string profile,
        ref StringBuilder report, ref int checks, ref int failures)
    {
        // The kind is read before the placement frame, so the check compares against what was held
        // when the button was pressed.
        var kind = sim.Selected.DeviceKind;
        sim.BuildRotation = rotation;
        // The player flies 4 cells toward -Z of the target column, whatever the rotation. For
        // (208, 212) that is (208.5, 42.5, 208.5).
        sim.Player.Spawn(new Vector3(x + 0.5f, 42.5f, z - 3.5f));
        sim.Player.Flying = true;
        // y 41 is the top face of the sand at level 40, and the target is at the centre of that
        // face.
        var target = new Vector3(x + 0.5f, 41f, z + 0.5f);
        var look = target - sim.Player.Eye;
        sim.Camera.Eye = sim.Player.Eye;
        sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
        sim.Camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
        // The ray length is at least the distance to the target plus one, so it reaches the face
        // even beyond the normal reach.
        sim.Target = VoxelRay.Cast(sim.World, sim.Camera.Eye, sim.Camera.Forward, MathF.Max(sim.Reach, look.Length() + 1f));
        sim.Update(new FrameInput { HotbarSet = -1, Place = true }, 1 / 60f);
        // The device must stand at height 41 in the same cell with the kind captured above. The
        // report line carries LastCraft as the game's own feedback.
        bool placed = sim.Selected.IsDevice && sim.TryGetCircuitDevice(x, 41, z, out var device) && device.Kind == kind;
        checks++;
        if (!placed) failures++;
        report.AppendLine((placed ? "OK " : "FAIL ") + $"{profile}/player-places-{kind}-at-{x},{z}-turn-{rotation} ({sim.LastCraft})");
    }

    /// <summary>
    /// Renders the scene twice, once from the observer and once through the player's own eyes
    /// (each twice with the cloud time pinned, HUD and any open screen included), saved as
    /// name.png and name-speler.png; returns the observer frame.
    /// </summary>
    static byte[] RenderPair(string name, WorldRenderer renderer, Simulation sim, Camera observer, OffscreenSurface surface,
        Settings settings, string profile, string folder)
    {
        // KitSettings stays set after this call, and ClickChestButton depends on it.
        KitSettings = settings;
        byte[] Render(Camera view)
        {
            // The simulation camera is swapped for the view and restored in finally, even if a
            // pass throws. When the view is sim.Camera itself the swap changes nothing.
            var saved = sim.Camera;
            sim.Camera = view;
            try
            {
                renderer.Prewarm(sim.World, view.Eye, view.Far);
                // Two passes are drawn with the cloud time reset to 40 before each, and only the
                // second result is captured.
                for (int pass = 0; pass < 2; pass++)
                {
                    renderer.SetCloudTimeForHarness(40f);
                    renderer.RenderPass(surface, sim, true, 0, 0, surface.Width, surface.Height, true, true);
                }
            }
            finally { sim.Camera = saved; }
            return surface.Capture();
        }
        // The observer frame is rendered first and is the one returned; callers use it for pixel
        // and glyph comparisons.
        var seen = Render(observer);
        SaveRgbaAsPng(seen, surface.Width, surface.Height, Path.Combine(folder, name + ".png"));
        var own = Render(sim.Camera);
        SaveRgbaAsPng(own, surface.Width, surface.Height, Path.Combine(folder, name + "-speler.png"));
        return seen;
    }

    /// <summary>Invokes the storage-menu button with this label, as a click on it does; recorded as a check.</summary>
    static bool ClickChestButton(string label, Simulation sim, string profile, ref StringBuilder report, ref int checks, ref int failures)
    {
        // KitSettings must already be set by an earlier RenderPair call. A missing button or one
        // without OnClick fails without an invoke.
        var button = _chestButtons.FirstOrDefault(b => b.Label == label);
        bool clicked = button?.OnClick != null;
        if (clicked) UiRouter.InvokeButton(sim, KitSettings, button!);
        checks++;
        if (!clicked) failures++;
        report.AppendLine((clicked ? "OK " : "FAIL ") + $"{profile}/storage-button '{label}'");
        return clicked;
    }

    /// <summary>Closes the block book, the help and every other screen so the game is played again.</summary>
    static void CloseBuildPanels(Simulation sim) => AuditAllesDicht(sim);
}
