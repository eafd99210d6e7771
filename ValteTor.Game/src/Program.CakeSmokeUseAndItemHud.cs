/*
 * Runs an end-to-end check of edible cakes in the real simulation and renderer, and builds the
 * cake text and HUD images that check reads back. RunCakeRenderSmoke walks through baking, eating,
 * cupcake, selected-item and split-screen scenarios at two surface sizes. It writes PNG frames and
 * a report with one line per check, and returns 1 when anything failed. Its local helpers share
 * one simulation, renderer, offscreen surface and observer camera per profile.
 * TryHandleCakeUseClick decides what a use click does with cake, CakeContextHintLabel gives the
 * two-line context text, and the HUD builders draw the selected-item panel as RGBA bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Returns 0 only when every check passed and 1 otherwise. The report and summary are still
    /// written when an exception ends the run early, because the catch only counts it as one more
    /// failure.
    /// </summary>
    private static int RunCakeRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding spaces and double quotes are stripped, so a quoted command-line argument
        // still resolves to a folder, which is created if missing.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var report = new StringBuilder();
        int checks = 0;
        int failures = 0;

        // Every check is one line of the report; a failed one is counted.
        void Check(bool ok, string label)
        {
            checks++;
            if (!ok) failures++;
            report.AppendLine(label + ": " + (ok ? "OK" : "FAIL"));
        }

        try
        {
            var sim = new Simulation(20261021, 96, 1);
            AuditAllesDicht(sim);
            // The menus and the welcome screen are closed before any frame is drawn.
            sim.CircuitSettingsOpen = false;
            sim.WelcomeOpen = false;
            sim.DistantTerrain = false;
            sim.DiscoveryHelperEnabled = false;
            // Everything that moves or changes by itself is removed: entities, particles, rings,
            // boats, remote players and every vehicle. This way pixel differences between
            // snapshots come from the cake alone.
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.SkyRings.Clear();
            sim.ChallengeRings.Clear();
            sim.DockedBoats.Clear();
            sim.RemotePlayers.Clear();
            sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = false;
            sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            // Clear locked weather and a fixed day fraction of 0.77 keep the lighting the same
            // between the snapshots that are compared.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.77f;
            const int DeskX = 208;
            const int DeskZ = 208;
            // The 25 by 25 square of columns within 12 blocks of the desk is loaded first and then
            // rebuilt from y 0 up to the world height.
            sim.World.EnsureArea(DeskX - 12, DeskZ - 12, DeskX + 12, DeskZ + 12);
            for (int x = DeskX - 12; x <= DeskX + 12; x++)
            for (int z = DeskZ - 12; z <= DeskZ + 12; z++)
            for (int y = 0; y < sim.World.Height; y++)
            {
                // A flat, solid ground: no tree, vegetation, window or other plot prop interferes.
                sim.World.Set(x, y, z, y < 39 ? BlockType.Stone : y == 39 ? BlockType.Grass : BlockType.Air);
            }

            // The desk stands on the grass at y 40. Every cake in the test sits on top of it at y
            // 41, which is the cell all later Get and Set calls inspect.
            sim.World.Set(DeskX, 40, DeskZ, BlockType.Tafel);

            // Disposal runs in reverse order of creation, the renderer first and then the graphics
            // device, each in its own finally.
            var graphics = new GraphicsDevice(new TextureAtlas(), software: false);
            try
            {
                var renderer = new WorldRenderer(graphics) { ShowFirstPersonHand = false, FarBoats = false };
                try
                {
                    // Fails when the device runs on its software path (IsWarp). The run continues
                    // either way.
                    Check(!graphics.IsWarp, "hardware-d3d11");

                    // Each profile holds a folder name, a surface width and height, and a fourth
                    // value that is passed last to SetUiViewportContext. All scenarios below
                    // repeat per profile into their own folder.
                    var profiles = new[]
                    {
                        ("fullhd", 1920, 1080, 96),
                        ("5k", 5120, 2880, 192),
                    };
                    foreach (var profile in profiles)
                    {
                        string folder = Path.Combine(directory, profile.Item1);
                        Directory.CreateDirectory(folder);
                        WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                        WorldRenderer.UiScale = 1f;
                        // The surface is disposed at the end of each profile iteration, so the
                        // local functions that draw into it are only valid inside this loop body.
                        using var surface = new OffscreenSurface(graphics, profile.Item2, profile.Item3);
                        sim.LocalPlayers = 1;
                        // Player 1 stands 2.5 blocks in front of the desk on the -Z side. Their
                        // aim is set later, per step, by StepHeldGameplayInputPhase or by the bite
                        // code.
                        sim.Player.Spawn(new Vector3(DeskX + 0.5f, 40f, DeskZ - 2.5f));
                        sim.Player.Flying = false;
                        var observer = Camera.Default;
                        observer.Eye = new Vector3(DeskX - 3.2f, 43.6f, DeskZ - 4.3f);
                        observer.Far = 30f;
                        // The observer sits above and beside the desk and looks at a point one
                        // block above the desk centre. The direction here is (3.7, -2.1, 4.8), so
                        // yaw is atan2(3.7, 4.8) ≈ 0.66 rad and pitch is atan2(-2.1, 6.06) ≈ -0.33
                        // rad.
                        Vector3 toward = new Vector3(DeskX + 0.5f, 41.5f, DeskZ + 0.5f) - observer.Eye;
                        observer.Yaw = MathF.Atan2(toward.X, toward.Z);
                        observer.Pitch = MathF.Atan2(toward.Y, new Vector2(toward.X, toward.Z).Length());
                        foreach (var cake in new[] { BlockType.Cake, BlockType.FruitCake })
                        {
                            string name = cake == BlockType.FruitCake ? "fruittaart" : "taart";
                            if (cake == BlockType.FruitCake)
                            {
                                // The bakery is placed one block in front of the desk, between the
                                // player and the cake cell. It exists only for the bake and is set
                                // back to air afterwards.
                                sim.World.Set(DeskX, 40, DeskZ - 1, BlockType.FruitBakkerij);
                                // Slot 0x14 gets three units before the bakery is opened. The
                                // later check expects the Item.Appel count to be zero once the
                                // bake is done.
                                sim.Inventory[0x14] = 3;
                                Check(sim.TryOpenFruitBakery(DeskX, 40, DeskZ - 1), $"{profile.Item1}/bakery-opens-with-real-action");
                                sim.ChestDepositAll();
                                Check(sim.TryStartFruitBake(DeskX, 40, DeskZ - 1), $"{profile.Item1}/three-real-fruits-start-baking");
                                // The container view is closed after the bake starts, so the
                                // frames that follow run without it open.
                                sim.ChestOpen = false;
                                // 28 frames of 1/3 s each move the world forward by about 9.3 s.
                                for (int frame = 0; frame < 28; frame++)
                                {
                                    RenderFrame();
                                }
                                // The baked product must appear in the cake cell on the desk, with
                                // the apple count in the inventory used up to zero.
                                Check(sim.World.Get(DeskX, 41, DeskZ) == BlockType.FruitCake &&
                                    sim.Inventory.GetValueOrDefault((int)Item.Appel) == 0,
                                    $"{profile.Item1}/bakery-produces-unique-six-piece-fruit-cake");
                                // No entry of the placeable registry may be a fruit-cake block, so
                                // the baked cake can only come from the bakery.
                                Check(!PlaceableRegistry.All.Any(item =>
                                        item.IsBlock && CakeEating.IsFruitCake(item.Block)),
                                    $"{profile.Item1}/baked-cake-is-not-a-free-build-item");
                                sim.World.Set(DeskX, 40, DeskZ - 1, BlockType.Air);
                            }
                            else
                            {
                                sim.World.Set(DeskX, 41, DeskZ, cake);
                            }
                            // One coarse frame with the fresh cake in place runs before the first
                            // count and snapshot.
                            RenderFrame();
                            // This is the baseline for the bite counter. After eating at remaining
                            // r the counter must equal start + (7 - r), so r = 6 gives +1 and r =
                            // 1 gives +6.
                            int startBites = sim.CakeBites;
                            byte[]? previousSnapshot = null;
                            // Counts down from 6 to 0. Each pass checks the cell's portions and
                            // the hints, and checks that more than 50 pixels changed since the
                            // previous pass. At 0 nothing is eaten and the loop ends.
                            for (int remaining = 6; remaining >= 0; remaining--)
                            {
                                var block = sim.World.Get(DeskX, 41, DeskZ);
                                string step = $"{profile.Item1}/{name}-{remaining}";
                                Check(CakeEating.Portions(block) == remaining, $"{step}/real-world-remaining-portions");
                                // The hint is only requested while portions remain. Otherwise an
                                // empty string is kept.
                                string actionHint = remaining > 0 ? sim.InteractBlockHint(DeskX, 41, DeskZ) : "";
                                if (remaining > 0)
                                {
                                    Check(actionHint.Contains("Rechtsklik", StringComparison.Ordinal) &&
                                        actionHint.Contains(remaining.ToString(), StringComparison.Ordinal),
                                        $"{step}/real-eating-action-and-count-hint: {actionHint}");
                                    // One idle frame, with player 1 aimed at the cake, refreshes
                                    // the simulation's Target, which CakeContextHintLabel reads.
                                    StepHeldGameplayInputPhase(1);
                                    var persistentContext = CakeContextHintLabel(sim);
                                    Check(persistentContext is not null &&
                                        persistentContext.Contains(remaining + " ", StringComparison.Ordinal) &&
                                        persistentContext.Contains("Rechtsklik: hapje eten", StringComparison.Ordinal),
                                        $"{step}/persistent-context-updates-remaining-count");
                                }
                                // Snapshots come from the observer, not from player 1, so
                                // consecutive passes compare the same view.
                                byte[] snapshot = CaptureSnapshot($"{name}-{remaining}-stukjes", 1);
                                if (previousSnapshot is not null)
                                {
                                    int changed = CountChangedPixels(previousSnapshot, snapshot);
                                    Check(changed > 50, $"{step}/actual-cake-pixels-change: {changed}");
                                }

                                previousSnapshot = snapshot;
                                if (remaining == 0)
                                {
                                    break;
                                }

                                // Player 1's own camera is aimed from their eye at the next bite
                                // point, which is the block corner plus the BiteTarget offset. Yaw
                                // and pitch use the same atan2 form as the observer.
                                Vector3 bitePoint = new(DeskX, 41, DeskZ);
                                Vector3 toNextBite = bitePoint + CakeEating.BiteTarget(block) - sim.Player.Eye;
                                sim.Camera.Eye = sim.Player.Eye;
                                sim.Camera.Yaw = MathF.Atan2(toNextBite.X, toNextBite.Z);
                                sim.Camera.Pitch = MathF.Atan2(toNextBite.Y, new Vector2(toNextBite.X, toNextBite.Z).Length());
                                // A single 1/60 s frame with Place held is the ordinary use input,
                                // and it must remove exactly one portion.
                                sim.Update(new FrameInput { HotbarSet = -1, Place = true }, 1f / 60f);
                                Check(sim.World.Get(DeskX, 41, DeskZ) == CakeEating.NextBite(block),
                                    $"{step}/ordinary-input-eats-one-portion");
                                Check(sim.CakeBites == startBites + (7 - remaining),
                                    $"{step}/bite-count-increases-once");
                                // Straight after a bite a direct TryEatCake is refused, so a held
                                // key cannot eat two portions in a row. The 1/3 s RenderFrame that
                                // follows lets that pause pass before the next iteration.
                                Check(!sim.TryEatCake(DeskX, 41, DeskZ),
                                    $"{step}/held-key-cannot-consume-next-bite-immediately");
                                RenderFrame();
                            }

                            // After the sixth bite the cell must be air, and a further eat attempt
                            // must fail.
                            Check(sim.World.Get(DeskX, 41, DeskZ) == BlockType.Air &&
                                !sim.TryEatCake(DeskX, 41, DeskZ),
                                $"{profile.Item1}/last-slice-disappears-and-cannot-be-eaten-again");
                        }

                        // Cupcake case: a single bite empties the cell. This is checked both in
                        // the world and as more than 50 changed pixels between the saved before
                        // and after shots.
                        sim.World.Set(DeskX, 41, DeskZ, BlockType.Cupcake);
                        RenderFrame();
                        string? cupcakeHint = sim.InteractBlockHint(DeskX, 41, DeskZ);
                        Check(cupcakeHint.Contains("Rechtsklik", StringComparison.Ordinal),
                            $"{profile.Item1}/cupcake-has-real-eating-hint: {cupcakeHint}");
                        byte[] cupcakeBeforeEating = CaptureSnapshot("cupcake-eetbaar", 1);
                        Check(sim.TryEatCake(DeskX, 41, DeskZ) && sim.World.Get(DeskX, 41, DeskZ) == BlockType.Air,
                            $"{profile.Item1}/cupcake-eaten-in-one-real-bite");
                        RenderFrame();
                        byte[] cupcakeAfterEating = CaptureSnapshot("cupcake-opgegeten", 1);
                        Check(CountChangedPixels(cupcakeBeforeEating, cupcakeAfterEating) > 50,
                            $"{profile.Item1}/cupcake-really-disappears-on-screen");

                        // For each carryable type, the selected-item HUD and the four-player split
                        // hints are checked while that block stands on the desk.
                        foreach (var carryBlock in new[] { BlockType.Cake, BlockType.Cupcake, BlockType.FruitCake })
                        {
                            sim.World.Set(DeskX, 41, DeskZ, carryBlock);
                            StepHeldGameplayInputPhase(1);
                            string name = carryBlock == BlockType.FruitCake ? "fruittaart" :
                                carryBlock == BlockType.Cake ? "taart" : "cupcake";
                            // FindIndex returns -1 when no registry block matches. The next check
                            // demands -1 for the fruit cake only and a real index for the other
                            // two.
                            sim.HotbarIndex = PlaceableRegistry.All.FindIndex(item =>
                                item.IsBlock && item.Block == carryBlock);
                            Check((sim.HotbarIndex >= 0) == !CakeEating.IsFruitCake(carryBlock),
                                $"{profile.Item1}/{name}/only-decorative-cake-is-freely-buildable");
                            if (sim.HotbarIndex < 0)
                            {
                                // The bakery product has no normal hotbar item.
                                sim.HotbarIndex = 0;
                            }

                            if (!CakeEating.IsFruitCake(carryBlock))
                            {
                                // Both HUD layouts are built from the selected placeable, uploaded
                                // to the renderer as player 1's image, and looked for in a fresh
                                // capture.
                                foreach (bool compact in new[] { false, true })
                                {
                                    string? split = CircuitSelectedDeviceBuildHint(sim.Selected, compact);
                                    Check(split?.Contains("Rechtsklik", StringComparison.Ordinal) == true &&
                                        split.Contains(compact ? "eten" : "hapje eten", StringComparison.Ordinal),
                                        $"{profile.Item1}/{name}/selected-hint-explains-building-and-eating-{compact}");
                                    byte[] help = BuildSelectedItemHudImage(
                                        sim.Selected, sim.HotbarIndex, 1, out int hw, out int hh, compact);
                                    renderer.SetSelectedItemImage(1, help, hw, hh);
                                    string label = name + "-bouwhulp-" + (compact ? "compact" : "volledig");
                                    byte[] snapshot = CaptureSnapshot(label, 1);
                                    var rect = WorldRenderer.SelectedItemHudRect(hw, hh, profile.Item2, profile.Item3);
                                    // The rectangle is in image pixels and marks the part of the
                                    // HUD image whose glyphs must be found on screen. The compact
                                    // and full layouts place their text differently.
                                    var textRect = compact ? new Rectangle(9, 2, 390, 18) : new Rectangle(14, 64, 672, 20);
                                    Check(SnapshotMatches(snapshot, help, hw, hh, rect, textRect, label),
                                        $"{profile.Item1}/{label}/selected-build-and-eat-help-really-visible");
                                }
                            }

                            // With four local players, the controls hint on and essentials mode
                            // off, each split panel shows its own keys.
                            sim.LocalPlayers = 4;
                            sim.HudEssentialsMode = false;
                            sim.HudControlsHintEnabled = true;
                            foreach (int player in new[] { 2, 3, 4 })
                            {
                                Player extra = player switch { 2 => sim.Player2, 3 => sim.Player3, _ => sim.Player4 };
                                // Players 2 to 4 stand in a row in front of the desk, 0.12 blocks
                                // apart, at x offsets 0.44, 0.56 and 0.68.
                                extra.Spawn(new Vector3(DeskX + 0.2f + player * 0.12f, 40f, DeskZ - 2.5f));
                                extra.Flying = false;
                                StepHeldGameplayInputPhase(player);
                                // This is the eat key of each extra player. CakePickupKeyFor
                                // supplies the matching pickup key.
                                string key = player == 2 ? "Num ." : player == 3 ? "P" : "B";
                                var hints = SplitControlLines(player, sim);
                                // The first hint line must name the food and carry its portion
                                // count followed by a space. The second line must show the
                                // player's eat key, and also the pickup key with ': meenemen', but
                                // only for blocks that CakeEating.IsCake accepts.
                                Check(hints.Item1.Contains(name == "fruittaart" ? "Gebakken fruittaart" :
                                            name == "taart" ? "Taart" : "Cupcake", StringComparison.Ordinal) &&
                                    hints.Item1.Contains((CakeEating.Portions(carryBlock) + " "), StringComparison.Ordinal) &&
                                    hints.Item2.Contains(key + ": hapje eten", StringComparison.Ordinal) &&
                                    (!CakeEating.IsCake(carryBlock) || hints.Item2.Contains(CakePickupKeyFor(player) + ": meenemen", StringComparison.Ordinal)),
                                    $"{profile.Item1}/{name}/p{player}/own-real-target-key-and-count: {hints.Item2}");

                                byte[] panel = BuildSplitLabelImage(player, out int iw, out int ih, sim);
                                using (var panelBitmap = new Bitmap(iw, ih))
                                using (var panelGraphics = Graphics.FromImage(panelBitmap))
                                using (var title = new Font("Segoe UI", 15, FontStyle.Bold))
                                using (var body = new Font("Segoe UI", 14))
                                {
                                    // The title and body lines are measured with 15-point bold and
                                    // 14-point fonts, and each must fit within the panel width
                                    // minus 32 pixels.
                                    Check(panelGraphics.MeasureString(hints.Item1, title).Width <= iw - 32 &&
                                        panelGraphics.MeasureString(hints.Item2, body).Width <= iw - 32,
                                        $"{profile.Item1}/{name}/p{player}/food-instructions-fit-without-ellipsis");
                                }
                                renderer.SetSplitLabelImage(player, panel, iw, ih);
                                string label = name + "-p" + player + "-eigen-eettoets";
                                byte[] shot = CaptureSnapshot(label, player);
                                // CornerNdc gives the panel's size in NDC. The panel is then
                                // searched for at the top-left corner, from x -0.98 and from y
                                // 0.98 downwards.
                                var (xAspect, yAspect) = WorldRenderer.CornerNdc(iw, ih, profile.Item2, profile.Item3, 0.95f, 0.18f);
                                Check(SnapshotMatches(shot, panel, iw, ih, (-0.98f, 0.98f - yAspect, -0.98f + xAspect, 0.98f),
                                        new Rectangle(16, 34, iw - 32, 26), label),
                                    $"{profile.Item1}/{label}/own-eating-key-really-readable-on-screen");
                            }
                            // Returns to one local player before the next block type and before
                            // ReviewCakeCarry.
                            sim.LocalPlayers = 1;
                        }

                        // ReviewCakeCarry receives this profile's surface and size and reports
                        // through the same Check, so its results land in the same totals and
                        // report.
                        ReviewCakeCarry(graphics, renderer, surface, profile.Item2, profile.Item3, folder, profile.Item1, Check);

                        // One coarse step of the world (a third of a second, so the 8 s bake is
                        // done within 28 of them and an eating pause has passed), then a frame
                        // drawn from the observer.
                        void RenderFrame()
                        {
                            sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 3f);
                            Draw(observer, 1);
                        }

                        // Draws the given camera's view with the HUD of that local player over
                        // the whole surface (twice, cloud time pinned).
                        void Draw(Camera view, int player)
                        {
                            var saved = sim.Camera;
                            var savedTarget = sim.Target;
                            sim.Camera = view;
                            // Player 1 keeps the current Target. For another player, that player's
                            // target is swapped into Target for the render, and the finally
                            // restores it together with the camera.
                            if (player != 1) sim.Target = player switch { 2 => sim.Target2, 3 => sim.Target3, _ => sim.Target4 };
                            try
                            {
                                renderer.Prewarm(sim.World, view.Eye, view.Far);
                                // Each draw renders two passes, and the cloud time is set to 40
                                // before each one so clouds cannot differ between captures.
                                for (int pass = 0; pass < 2; pass++)
                                {
                                    renderer.SetCloudTimeForHarness(40f);
                                    // Player 1 is passed to RenderPass as 0, while players 2 to 4
                                    // keep their own number.
                                    renderer.RenderPass(surface, sim, true, 0, 0, profile.Item2, profile.Item3, true, true, player == 1 ? 0 : player);
                                }
                            }
                            finally
                            {
                                sim.Camera = saved;
                                sim.Target = savedTarget;
                            }
                        }

                        // The local player looks from their eyes at what is left of the cake on
                        // the desk (or at the desk top) and one idle frame of theirs runs, so
                        // their target and context hint follow the current cake.
                        void StepHeldGameplayInputPhase(int player)
                        {
                            var body = player switch { 2 => sim.Player2, 3 => sim.Player3, 4 => sim.Player4, _ => sim.Player };
                            var block = sim.World.Get(DeskX, 41, DeskZ);
                            // When the cell holds nothing edible, the aim falls back to the middle
                            // of the desk top, 0.05 above the floor of the cake cell.
                            var aim = new Vector3(DeskX, 41, DeskZ) + (CakeEating.IsEdible(block) ? CakeEating.BiteTarget(block) : new Vector3(0.5f, 0.05f, 0.5f));
                            var look = aim - body.Eye;
                            var camera = player switch { 2 => sim.Camera2, 3 => sim.Camera3, 4 => sim.Camera4, _ => sim.Camera };
                            camera.Eye = body.Eye;
                            camera.Yaw = MathF.Atan2(look.X, look.Z);
                            camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
                            // The aimed camera is stored back into the player's own slot before
                            // that player's 1/60 s idle update runs.
                            var idle = new FrameInput { HotbarSet = -1 };
                            switch (player)
                            {
                                case 2: sim.Camera2 = camera; sim.UpdatePlayer2(in idle, 1f / 60f); break;
                                case 3: sim.Camera3 = camera; sim.UpdatePlayer3(in idle, 1f / 60f); break;
                                case 4: sim.Camera4 = camera; sim.UpdatePlayer4(in idle, 1f / 60f); break;
                                default: sim.Camera = camera; sim.Update(idle, 1f / 60f); break;
                            }
                        }

                        // Player 1's shots are taken from the observer, another player's from
                        // their own eyes; saved as label.png in the profile folder.
                        byte[] CaptureSnapshot(string label, int player)
                        {
                            // Uses the observer for player 1 and the player's own camera for
                            // players 2 to 4.
                            var view = player switch { 2 => sim.Camera2, 3 => sim.Camera3, 4 => sim.Camera4, _ => observer };
                            Draw(view, player);
                            var pixels = surface.Capture();
                            SaveRgbaAsPng(pixels, profile.Item2, profile.Item3, Path.Combine(folder, label + ".png"));
                            return pixels;
                        }

                        // Pixels of the whole frame whose summed RGB difference exceeds 40.
                        int CountChangedPixels(byte[] first, byte[] second)
                        {
                            int changed = 0;
                            // Pixels are 4 bytes each, the fourth byte is ignored, and the loop
                            // stops at the shorter array. For example, (10,20,30) against
                            // (40,20,45) differs by 30 + 0 + 15 = 45, so that pixel counts.
                            for (int p = 0; p + 2 < first.Length && p + 2 < second.Length; p += 4)
                                if (Math.Abs(first[p] - second[p]) + Math.Abs(first[p + 1] - second[p + 1]) + Math.Abs(first[p + 2] - second[p + 2]) > 40)
                                    changed++;
                            return changed;
                        }

                        // The light glyph pixels of the text area (nearly opaque, every channel 125
                        // or more and one 165 or more), sampled every second pixel and projected
                        // through the NDC rectangle the picture was drawn at, are found in the
                        // frame: more than 15 of them, 75% within 55 per channel (5x5 neighbourhood).
                        bool SnapshotMatches(byte[] frame, byte[] image, int imageW, int imageH, (float X0, float Y0, float X1, float Y1) rect, Rectangle text, string label)
                        {
                            // The outcome is also written to the report as its own line, separate
                            // from the OK or FAIL line of the caller's Check.
                            bool shown = ShowsImageRegion(frame, image, imageW, imageH, rect, text, profile.Item2, profile.Item3);
                            report.AppendLine($"{profile.Item1}/{label}: glyphs {(shown ? "readable" : "not readable")}");
                            return shown;
                        }
                    }
                }
                finally
                {
                    renderer.Dispose();
                }
            }
            finally
            {
                graphics.Dispose();
            }
        }
        catch (Exception ex)
        {
            // An exception counts as a failure, so the run cannot pass. Its text goes both to the
            // report and to standard error.
            failures++;
            report.AppendLine("exception=" + ex);
            Console.Error.WriteLine(ex);
        }

        string summary = $"cakeRenderSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}";
        report.AppendLine(summary);
        Console.WriteLine(summary);
        // The report is written as UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(directory, "cake-render-smoke.txt"), report.ToString(), new UTF8Encoding(false));
        return failures != 0 ? 1 : 0;
    }

    /// <summary>
    /// Gives the pickup key text per local player. Player 1, and any number other than 2 to 4, gets
    /// the mouse combination.
    /// </summary>
    private static string CakePickupKeyFor(int player) => player switch
    {
        2 => "R-Ctrl+Num .",
        3 => "O+P",
        4 => "Y+B",
        _ => "Shift+rechtsklik",
    };

    /// <summary>
    /// Every block that is not a fruit cake gets the plain cake's name.
    /// </summary>
    private static string CarriedCakeName(BlockType cake) =>
        CakeEating.IsFruitCake(cake) ? "Gebakken fruittaart" : "Taart";

    /// <summary>
    /// Chooses the action chip from the start of the label. The waiting and carrying texts of
    /// CakeContextHintLabel begin with the two tested prefixes, and a null label or any other text
    /// gives the eating chip.
    /// </summary>
    private static string CakeContextActionChip(string? label) => label?.StartsWith("Wacht op", StringComparison.Ordinal) == true
        ? "EVEN WACHTEN"
        : label?.StartsWith("Je draagt:", StringComparison.Ordinal) == true
            ? "NEERZETTEN"
            : "HAPJE ETEN";

    /// <summary>
    /// Returns true when the click went to a cake action, even if that action did nothing. It
    /// returns false only when there is no target or the target is not edible, which leaves the
    /// click to other handling. The checks run in priority order.
    /// </summary>
    private static bool TryHandleCakeUseClick(Simulation sim, bool cakePickupModifier = false, int player = 1)
    {
        // While a carry action waits for the host, every click is swallowed and only a waiting
        // message is set.
        if (sim.CakeCarryAwaitingHost(player))
        {
            sim.LastCraft = "De host bevestigt je taartactie… even wachten.";
            return true;
        }

        var hit = player switch
        {
            2 => sim.Target2,
            3 => sim.Target3,
            4 => sim.Target4,
            _ => sim.Target,
        };
        // Without a hit the block counts as air, so neither the pickup branch nor the eating
        // branch can match.
        var block = hit.Hit ? sim.World.Get(hit.X, hit.Y, hit.Z) : BlockType.Air;
        // The pickup modifier only applies to blocks that IsCake accepts. Other edible blocks fall
        // through to eating.
        if (cakePickupModifier && CakeEating.IsCake(block))
        {
            sim.TryPickUpCake(hit.X, hit.Y, hit.Z, player);
            return true;
        }
        // A carried cake takes every further click. With a target it is placed at the hit's N
        // coordinates; without one a message explains where to aim, and the cake stays carried.
        if (sim.HasCarriedCake(player))
        {
            if (hit.Hit)
            {
                sim.TryPlaceCarriedCake(hit.NX, hit.NY, hit.NZ, player);
            }
            else
            {
                sim.LastCraft = "Richt op een vrije ondergrond dichtbij. Je houdt de taart vast.";
            }
            return true;
        }
        if (!hit.Hit || !CakeEating.IsEdible(block))
        {
            return false;
        }
        // Eating is only reached when nothing is carried and the target is edible.
        sim.TryEatCake(hit.X, hit.Y, hit.Z, player);
        return true;
    }

    /// <summary>
    /// Returns null when there is nothing to show, and otherwise two lines joined by a newline. The
    /// order follows TryHandleCakeUseClick: waiting first, then carrying, then targeted food.
    /// </summary>
    private static string? CakeContextHintLabel(Simulation sim, int player = 1)
    {
        // Only player 1's vehicle state hides the hint, while an active minigame hides it for
        // every player.
        if (sim.AnyMiniGameActive || (player == 1 && sim.InAnyVehicle))
        {
            return null;
        }
        if (sim.CakeCarryAwaitingHost(player))
        {
            return "Wacht op de host · taartactie\nJe taartactie is verstuurd. Je hoeft niet opnieuw te klikken.";
        }

        var carried = sim.CakeCarryBlockForLocal(player);
        if (carried != BlockType.Air)
        {
            // The carried text uses 'punt' or 'punten' and the player's place key. For example, a
            // carried cake with 4 portions reads 'Je draagt: taart · 4 punten'.
            int portions = CakeEating.Portions(carried);
            return $"Je draagt: {(CakeEating.IsFruitCake(carried) ? "fruittaart" : "taart")} · {portions} {(portions == 1 ? "punt" : "punten")}\n{SplitControls.PlaceKeyFor(player)}: neerzetten op een vrij vlak";
        }

        var hit = player switch
        {
            2 => sim.Target2,
            3 => sim.Target3,
            4 => sim.Target4,
            _ => sim.Target,
        };
        if (!hit.Hit)
        {
            return null;
        }
        var block = sim.World.Get(hit.X, hit.Y, hit.Z);
        if (!CakeEating.IsEdible(block))
        {
            return null;
        }
        int portion = CakeEating.Portions(block);
        // Cupcake is tested first, then fruit cake, and anything else is the plain cake. The
        // pickup part is appended only when IsCake accepts the block. For example, a plain cake
        // with 1 portion starts 'Taart · 1 stuk over'.
        return $"{(block == BlockType.Cupcake ? "Cupcake" : CakeEating.IsFruitCake(block) ? "Gebakken fruittaart" : "Taart")} · {portion} {(portion == 1 ? "stuk" : "stukken")} over\n{SplitControls.PlaceKeyFor(player)}: hapje eten{(CakeEating.IsCake(block) ? " · " + CakePickupKeyFor(player) + ": meenemen" : "")}";
    }

    /// <summary>
    /// Brick-part worlds and players without a carried cake use the normal or crafted panels; only a
    /// carried cake gets the cake panel built here.
    /// </summary>
    private static byte[] BuildPlayerSelectedItemHudImage(Simulation sim, Placeable selected, int selectedIndex,
        int player, out int outW, out int outH, bool compact = false)
    {
        // The cake this local player carries decides the panel, and Air means nothing is carried.
        var carried = sim.CakeCarryBlockForLocal(player);
        if (WorldEditions.UsesBrickParts(sim.Edition) && carried == BlockType.Air)
        {
            return BuildPartSelectedHud(sim, player, compact, out outW, out outH);
        }
        if (carried == BlockType.Air)
        {
            // The crafted panel is used only for player 1, and only with an id of 0 or more and a
            // positive count. Every other case uses the normal builder, which also receives the
            // edition.
            if (player != 1 || sim.SelectedCraftedId < 0 || sim.SelectedCraftedCount <= 0)
            {
                return BuildSelectedItemHudImage(selected, selectedIndex, player, out outW, out outH, compact, sim.Edition);
            }

            return BuildCraftedSelectedItemHudImage(sim, selected, out outW, out outH, compact);
        }
        // The compact panel is 560x80 and the full one is 700x126, the same sizes as the crafted
        // panel below.
        int w = compact ? 560 : 700;
        int h = compact ? 80 : 126;
        outW = w; outH = h;
        using var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        // The panel covers the whole bitmap in a warm fill with alpha 0xF0. The last argument is
        // 13 for compact and 18 for full.
        HudPanel(graphics, 0, 0, w, h, Color.FromArgb(0xF0, 255, 204, 116), compact ? 13 : 18);
        int portions = CakeEating.Portions(carried);
        string name = CarriedCakeName(carried);
        string line2 = name + $" · {portions} {(portions == 1 ? "punt" : "punten")}";
        using var caption = new Font("Segoe UI", compact ? 9 : 10, FontStyle.Bold);
        using var emoji = new Font(EmojiFontFamily, compact ? 14 : 17, FontStyle.Bold);
        using var body = new Font("Segoe UI", compact ? 10 : 12);
        using var text = new SolidBrush(HudText);
        using var muted = new SolidBrush(HudMuted);
        using var flag = new SolidBrush(Color.FromArgb(0xFF, 255, 220, 150));
        // Text rows are drawn 14 pixels from the left, at y 2, 20 and 50 when compact or 6, 30 and
        // 65 when full. The full layout adds a fourth row at y 94.
        graphics.DrawString($"P{player} · IN JE HAND · één taart", caption, muted, 14f, compact ? 2f : 6f);
        graphics.DrawString(Kort(graphics, line2, emoji, w - 28), emoji, flag, 14f, compact ? 20f : 30f);
        // The action line follows the host wait state in the same way as the context hint does.
        string actionHint = sim.CakeCarryAwaitingHost(player)
            ? "Wacht op de host · taartactie verstuurd"
            : SplitControls.PlaceKeyFor(player) + ": neerzetten op een vrij vlak";
        graphics.DrawString(actionHint, body,
            text, 14f, compact ? 50f : 65f);
        // Only the full layout has a row for the build choice that applies after the cake is set
        // down.
        if (!compact)
        {
            graphics.DrawString(Kort(graphics, "Bouwkeuze na neerzetten: " + BuildBookDisplayName(selected), body, w - 28), body, muted, 14f, 94f);
        }
        // The using declarations dispose the bitmap and its graphics after BitmapToRgba has
        // produced the returned bytes.
        return BitmapToRgba(bitmap, w, h);
    }

    /// <summary>
    /// Uses the same layout and sizes as the carried-cake panel, but with the accent colour and the
    /// crafted item's name and count. For example, a count of 5 shows '×5' after the name.
    /// </summary>
    private static byte[] BuildCraftedSelectedItemHudImage(Simulation sim, Placeable selected, out int outW, out int outH, bool compact)
    {
        int w = compact ? 560 : 700;
        int h = compact ? 80 : 126;
        outW = w;
        outH = h;
        using var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);
        HudPanel(graphics, 0, 0, w, h, HudAccent, compact ? 13 : 18);
        using var caption = new Font("Segoe UI", compact ? 9 : 10, FontStyle.Bold);
        using var emoji = new Font(EmojiFontFamily, compact ? 14 : 17, FontStyle.Bold);
        using var body = new Font("Segoe UI", compact ? 10 : 12);
        using var text = new SolidBrush(HudText);
        using var muted = new SolidBrush(HudMuted);
        graphics.DrawString($"P1 · IN JE HAND · gemaakt voorwerp", caption, muted, 14f, compact ? 2f : 6f);
        string line2 = sim.SelectedCraftedName + $" ×{sim.SelectedCraftedCount}";
        graphics.DrawString(Kort(graphics, line2, emoji, w - 28), emoji, text, 14f, compact ? 20f : 30f);
        // The action line here is fixed text rather than a SplitControls key, because only player
        // 1 ever reaches this panel.
        graphics.DrawString("Rechtsklik: plaatsen · uit je tas", body, text, 14f, compact ? 50f : 65f);
        if (!compact)
        {
            graphics.DrawString(Kort(graphics, "Bouwkeuze: " + BuildBookDisplayName(selected), body, w - 28), body, muted, 14f, 94f);
        }
        return BitmapToRgba(bitmap, w, h);
    }
}
