using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;
using Vortice.Direct3D11;
using SpaceBody = ValteTor.Core.SpaceBody;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Runs the figure-series UI self-test and writes its report into outputDirectory. The result
    /// is 0 when every check passed and 2 when any check failed or an exception stopped the run.
    /// </summary>
    private static int RunFigureSeriesUiSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace and quotes are stripped because the folder may arrive as a quoted
        // command-line argument.
        string outputPath = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(outputPath);
        StringBuilder report = new StringBuilder();
        int checks = 0;
        int failures = 0;

        // Every check adds one line to the report. A failed check is counted and the run carries
        // on, so a single report lists every failing check.
        void Check(bool ok, string name)
        {
            checks++;
            if (!ok)
                failures++;
            report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
        }

        try
        {
            // These stay at their defaults and are filled by reference through TryGetFigureAction
            // in the action-key checks further down.
            FigureActionState figureAction = default;
            FigureActionState splitAction = default;
            using GraphicsDevice device = new GraphicsDevice(new TextureAtlas(1, default), false);
            using WorldRenderer renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };

            // A WARP software device fails this check, but the run still continues so the pixel
            // checks also get reported.
            Check(!device.IsWarp, "hardware-d3d11");
            Settings settings = new Settings();
            // The fixed seed keeps figure placement and variation the same from run to run, so
            // screenshots can be compared.
            Simulation sim = new Simulation(20261011, 96, 1, null, default, 9, default)
            {
                WelcomeOpen = false,
                DistantTerrain = false,
                HudControlsHintEnabled = false,
                HudEssentialsMode = true,
                DiscoveryHelperEnabled = false
            };
            AuditAllesDicht(sim);
            // Entities, docked boats and every vehicle are cleared so that only the figures added
            // below are drawn and hit-tested.
            sim.Entities.Clear();
            sim.DockedBoats.Clear();
            sim.AirplaneAlive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            // Clear, locked weather at midday keeps lighting stable between the paired captures
            // that are compared pixel by pixel.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            sim.World.EnsureArea(160, 160, 250, 250);
            // Builds a flat plateau over x and z 160..250: dirt below y 39, grass at y 39 and air
            // above. Everything stands at y 40 on top of it.
            for (int z = 160; z <= 250; z++)
            {
                for (int x = 160; x <= 250; x++)
                {
                    for (int y = 0; y < sim.World.Height; y++)
                        sim.World.Set(x, y, z, y < 39 ? BlockType.Dirt : y == 39 ? BlockType.Grass : BlockType.Air);
                }
            }

            // Lays the figures out in rows of six, 10 blocks apart. For example, figure 7 lands at
            // (186.5, 40, 186.5). Network ids start at 100 and seeds step by 997.
            Entity[] figures = Models.WorldFigures
                .Select((model, i) => new Entity(new Vector3(176.5f + i % 6 * 10, 40f, 176.5f + i / 6 * 10), model, 20261011 + i * 997, false) { NetworkId = 100 + i })
                .ToArray();
            sim.Entities.AddRange(figures);
            sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
            sim.Player2.Spawn(sim.Player.Position + Vector3.UnitX * 2f);
            sim.Player3.Spawn(sim.Player.Position - Vector3.UnitX * 2f);
            sim.Player4.Spawn(sim.Player.Position + Vector3.UnitZ * 2f);
            // Sets a private timer to 3600 so the presence logic counts as long settled. The field
            // name must match Simulation exactly, otherwise SetValue is called on null and the run
            // aborts into the catch block.
            typeof(Simulation).GetField("_figurePresenceTimer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sim, 3600f);
            // The private AdvanceFigureActions method is fetched once here and reused to finish
            // running figure actions between key checks.
            MethodInfo advanceActions = typeof(Simulation).GetMethod("AdvanceFigureActions", BindingFlags.Instance | BindingFlags.NonPublic);
            // The later checks assume exactly 38 figures with distinct names, including the index
            // bit-mask and the hard-coded figure indices.
            Check(figures.Length == 38 && figures.Select(e => e.Model.Name).Distinct().Count() == 38, "38-unique-real-figure-models");
            AimLocalCamera(sim, sim.Player.Eye, new Vector3(196f, 41f, 196f), 1);
            // The split-screen cameras copy player 1's camera, so 4-player renders start from the
            // same view.
            sim.Camera2 = sim.Camera3 = sim.Camera4 = sim.Camera;

            (string Name, int Width, int Height, int Dpi)[] profiles =
            {
                ("fullhd", 1920, 1080, 96),
                ("5k", 5120, 2880, 192),
                ("window", 960, 540, 96)
            };

            // Each profile renders into its own offscreen surface of that size. The UI viewport
            // context is set before the surface is created so layout uses the profile's size and
            // DPI.
            foreach (var profile in profiles)
            {
                string folder = Path.Combine(outputPath, profile.Name);
                Directory.CreateDirectory(folder);
                WorldRenderer.SetUiViewportContext(profile.Width, profile.Height, profile.Width, profile.Height, profile.Dpi);
                WorldRenderer.UiScale = 1f;
                using OffscreenSurface surface = new OffscreenSurface(device, profile.Width, profile.Height);

                // Every series is checked with 1 and with 4 local players, because the album
                // layout and hitboxes depend on the player count.
                foreach (int players in new[] { 1, 4 })
                {
                    foreach (FigureSeriesDefinition series in FigureCatalog.Series)
                    {
                        string prefix = profile.Name + "/p" + players + "/" + series.Id;
                        sim.LocalPlayers = players;
                        // Restoring save "0" clears the collection so the album starts with every
                        // card unfound and grey.
                        sim.RestoreFigureCollectionSave("0");
                        AuditAllesDicht(sim);
                        OpenFigureAlbum(sim);
                        SelectFigureAlbumSeries(sim, series.Series);
                        byte[] unfoundAlbum = RenderFigureAlbumPixels(sim, settings);
                        UiButton[] buttons = _infoButtons.ToArray();
                        // The album is a fixed 1010x760 modal. Only the selected series may show
                        // cards, all inside that area and with no two overlapping.
                        Check(Enumerable.Range(series.Start, series.Count).All(i => HasFigureCardButton(buttons, i))
                            && FigureCatalog.Series.Where(other => other.Series != series.Series).All(other => HasNoFigureCardButtons(buttons, other))
                            && buttons.All(b => b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= 1010 && b.Rect.Bottom <= 760)
                            && !buttons.SelectMany((b, i) => FigureCardOverlaps(buttons, b, i)).Any(v => v),
                            prefix + "/only-selected-series-cards-fit-without-overlap");
                        byte[] unfoundFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "p" + players + "-" + series.Id + "-unfound", true);
                        Check(Enumerable.Range(0, series.Count).All(card => CardHasWindowHitbox(sim, profile.Width, profile.Height, series, card)), prefix + "/every-card-has-physical-window-hitbox");
                        // With nothing found, the hunt button should target the series' last
                        // figure (Start + Count - 1), close the modal and leave pointer mode.
                        Check(ClickAlbumButton(sim, profile.Width, profile.Height, "Zoek deze figuur")
                            && UiRouter.Active(sim) == default
                            && sim.HasFigureTarget
                            && sim.FigureTargetName == Models.WorldFigureNames[series.Start + series.Count - 1]
                            && !sim.PointerMode,
                            prefix + "/selected-series-hunt-resumes-world");
                        sim.StopFigureHunt();
                        AuditAllesDicht(sim);
                        OpenFigureAlbum(sim);
                        // The series mask marks exactly this series as found, so only its cards
                        // should turn coloured.
                        sim.RestoreFigureCollectionSave(series.Mask.ToString(CultureInfo.InvariantCulture));
                        byte[] foundAlbum = RenderFigureAlbumPixels(sim, settings);
                        byte[] foundFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "p" + players + "-" + series.Id + "-found", true);
                        int colouredCards = 0;
                        int greyMatches = 0;
                        int colourMatches = 0;
                        Rectangle modalRect = CenterRect(1010, 760, profile.Width, profile.Height);
                        // Cards sit on a 4-column grid, 239 pixels apart horizontally and P apart
                        // vertically, starting at (41, 223) inside the album. Card 5, for example,
                        // is at (280, 223 + P).
                        for (int card = 0; card < series.Count; card++)
                        {
                            int cardX = 41 + card % 4 * 239;
                            int cardY = 223 + card / 4 * P;
                            int changed = 0;
                            int opaque = 0;
                            int grey = 0;
                            using (Bitmap portrait = new Bitmap(43, 58))
                            {
                                using (Graphics graphics = Graphics.FromImage(portrait))
                                    DrawFigurePortrait(graphics, figures[series.Start + card].Model, new Rectangle(0, 0, 43, 58), false);
                                // The outermost 1-pixel border of the 43x58 portrait is skipped.
                                // Only nearly opaque portrait pixels (alpha 250 or more) are
                                // tested, so silhouette edges are left out.
                                for (int py = 1; py < 57; py++)
                                {
                                    for (int px = 1; px < 42; px++)
                                    {
                                        if (portrait.GetPixel(px, py).A < 250)
                                            continue;
                                        // Album buffers are 4 bytes per pixel with a row width of
                                        // 1010.
                                        int index = ((cardY + py) * 1010 + cardX + px) * 4;
                                        int saturation = Math.Max(unfoundAlbum[index], Math.Max(unfoundAlbum[index + 1], unfoundAlbum[index + 2]))
                                            - Math.Min(unfoundAlbum[index], Math.Min(unfoundAlbum[index + 1], unfoundAlbum[index + 2]));
                                        opaque++;
                                        // A saturation spread below 3 counts as grey in the
                                        // unfound album.
                                        if (saturation < 3)
                                            grey++;
                                        // The summed RGB difference must exceed 40 to count as a
                                        // change between the unfound and found album.
                                        if (Math.Abs(unfoundAlbum[index] - foundAlbum[index]) + Math.Abs(unfoundAlbum[index + 1] - foundAlbum[index + 1]) + Math.Abs(unfoundAlbum[index + 2] - foundAlbum[index + 2]) > 40)
                                            changed++;
                                    }
                                }
                                // A card only counts as coloured when the unfound portrait was
                                // mostly grey (over 85%), opaque enough (over 150 pixels) and more
                                // than 15 pixels changed.
                                if (changed > 15 && opaque > 150 && grey > opaque * 0.85f)
                                    colouredCards++;
                                if (PortraitMatchesFrame(unfoundFrame, unfoundAlbum, portrait, cardX, cardY, modalRect, profile.Width))
                                    greyMatches++;
                                if (PortraitMatchesFrame(foundFrame, foundAlbum, portrait, cardX, cardY, modalRect, profile.Width))
                                    colourMatches++;
                            }
                        }
                        Check(colouredCards == series.Count
                            && !unfoundFrame.SequenceEqual(foundFrame)
                            && sim.FigureSeriesFound(series.Series) == series.Count
                            && FigureCatalog.Series.Where(other => other.Series != series.Series).All(other => sim.FigureSeriesFound(other.Series) == 0),
                            prefix + "/discovery-colours-only-this-series-and-reaches-native-frame");
                        Check(greyMatches == series.Count && colourMatches == series.Count,
                            prefix + "/every-grey-and-coloured-portrait-has-real-native-model-pixels=" + greyMatches + "/" + colourMatches + "/" + series.Count);
                        // The selection is saved first so the check can confirm the return visit
                        // does not move it.
                        int selection = PanelStates.GetOrCreateValue(sim).FigureSelection;
                        Check(ClickAlbumButton(sim, profile.Width, profile.Height, "Bezoek iedereen opnieuw")
                            && UiRouter.Active(sim) == default
                            && !sim.PointerMode
                            && sim.HasFigureTarget
                            && sim.IsFigureFoundForLocal(Array.IndexOf(Models.WorldFigureNames, sim.FigureTargetName), -1)
                            && PanelStates.GetOrCreateValue(sim).FigureSelection == selection,
                            prefix + "/completed-series-starts-one-explicit-return-visit-and-preserves-selection");
                        sim.StopFigureHunt();
                    }
                }

                sim.LocalPlayers = 1;
                sim.RestoreFigureCollectionSave("0");
                AuditAllesDicht(sim);
                OpenFigureAlbum(sim);
                // Passing default clears the series selection. Each tab is then found by its label
                // text "Name · 0/Count", which needs the empty save restored just above.
                SelectFigureAlbumSeries(sim, default);
                foreach (FigureSeriesDefinition series in FigureCatalog.Series)
                {
                    RenderFigureAlbumPixels(sim, settings);
                    // The Nijntje tab label is spelled out literally instead of coming from
                    // series.Name.
                    string tabName = series.Series == FigureSeries.Nijntje ? "Nijntje" : series.Name;
                    Check(ClickAlbumButton(sim, profile.Width, profile.Height, tabName + " · 0/" + series.Count)
                        && sim.SelectedFigureSeries == series.Series
                        && FigureCatalog.GetSeries(series.Series).Contains(PanelStates.GetOrCreateValue(sim).FigureSelection),
                        profile.Name + "/series-tab-" + series.Id + "-physical-hitbox");
                }

                if (profile.Name == "fullhd" || profile.Name == "5k")
                {
                    // These are pairs of figure index and local player. Figures 26 and 37 are
                    // driven by player 1, and figure 26 is also driven by players 2 to 4 in split
                    // screen.
                    foreach (var (figureIndex, localPlayer) in new[] { (26, 1), (37, 1), (26, 2), (26, 3), (26, 4) })
                    {
                        Entity car = figures[figureIndex];
                        // The car's pose is saved here and put back in the finally block, because
                        // later profiles and the model checks expect the original layout.
                        Vector3 originalPos = car.Pos;
                        float originalYaw = car.Yaw;
                        float originalPhase = car.Phase;
                        string prefix = profile.Name + "/drive-p" + localPlayer + "/" + car.Model.Name;
                        try
                        {
                            FinishFigureActions(sim, advanceActions);
                            AuditAllesDicht(sim);
                            sim.StopFigureHunt();
                            sim.LocalPlayers = localPlayer == 1 ? 1 : 4;
                            // This value sets all 38 low bits (2^38 - 1), so every figure counts
                            // as found.
                            sim.RestoreFigureCollectionSave(274877906943UL.ToString(CultureInfo.InvariantCulture));
                            sim.Entities.Clear();
                            sim.Entities.Add(car);
                            car.Pos = new Vector3(204.5f, 40f, 204.5f);
                            car.Yaw = 0f;
                            car.Moving = false;
                            for (int player = 1; player <= 4; player++)
                                LocalPlayerEntity(sim, player).Spawn(new Vector3(240.5f, 40f, 239.5f - player * 2));
                            // The driver stands 2.8 blocks behind the car and faces it, so it is
                            // the nearest boardable target.
                            LocalPlayerEntity(sim, localPlayer).Spawn(car.Pos - Vector3.UnitZ * 2.8f);
                            AimLocalCamera(sim, LocalPlayerEntity(sim, localPlayer).Eye, car.Pos + Vector3.UnitY, localPlayer);
                            Check(sim.NearbyBoardableFigureCar(localPlayer) == figureIndex, prefix + "/real-nearby-X-target");
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MountToggle = true });
                            Check(sim.FigureCarForLocal(localPlayer) == figureIndex
                                && WorldRenderer.LocalPlayerInVehicle(sim, localPlayer)
                                && (localPlayer == 1 ? sim.InFigureCar : !sim.InFigureCar),
                                prefix + "/X-boards-correct-local-driver");

                            Vector3 startPos = car.Pos;
                            float startPhase = car.Phase;
                            bool cameraSafe = LocalCameraIsSafe(sim, localPlayer);
                            bool groundSafe = true;
                            // 45 frames of forward input must move the car more than 2 blocks,
                            // keep it grounded and keep the camera out of the terrain.
                            for (int frame = 0; frame < 45; frame++)
                            {
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MoveF = 1f });
                                cameraSafe &= LocalCameraIsSafe(sim, localPlayer);
                                groundSafe &= car.IsGroundPoseSafe(sim.World, car.Pos, car.Yaw, 0.9f);
                            }
                            bool drove = Vector3.Distance(startPos, car.Pos) > 2f
                                && car.Moving
                                && car.Phase > startPhase
                                && car.Model.Boxes.Any(box => box.Motion == ModelMotion.Wheel)
                                && sim.FigureCarSpeed(localPlayer) > 5f;
                            Check(drove & groundSafe & cameraSafe, prefix + "/W-drives-grounded-car-with-real-wheel-phase-and-safe-camera");

                            float yawBefore = car.Yaw;
                            // Adding sideways input while moving should turn the car by more than
                            // 0.15 radians of yaw.
                            for (int frame = 0; frame < BuildBookMaterialsPerPage; frame++)
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MoveF = 1f, MoveS = 0.6f });
                            Check(MathF.Abs(car.Yaw - yawBefore) > 0.15f && LocalCameraIsSafe(sim, localPlayer), prefix + "/D-steers-moving-car");

                            renderer.SetInteractHintImage(BuildInteractHintImage(sim.InteractHint, 900, P, out int hintWidth, out int hintHeight, false, false, null, null, null, null, null, default(SpaceBody?)), hintWidth, hintHeight);
                            Camera driverCamera = LocalCamera(sim, localPlayer);
                            renderer.Prewarm(sim.World, driverCamera.Eye, driverCamera.Far);
                            renderer.ShowFirstPersonHand = true;
                            byte[] withHand = CaptureSmokeFrame(renderer, sim, surface, folder, "drive-p" + localPlayer + "-" + figureIndex + "-chase", true);
                            renderer.ShowFirstPersonHand = false;
                            // A null name means this frame is captured for comparison only and is
                            // not saved as a screenshot.
                            byte[] withoutHand = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            Rectangle handBounds = FirstPersonHandBounds(sim, profile.Width, profile.Height, localPlayer);
                            int handChanges = CountChangedPixels(withHand, withoutHand, sim, profile.Width, profile.Height, localPlayer, handBounds);
                            int viewportChanges = CountChangedPixels(withHand, withoutHand, sim, profile.Width, profile.Height, localPlayer, null);
                            report.AppendLine(prefix + "/hand-pixel-probe: bounds=" + handBounds + ", hand changes=" + handChanges + ", whole viewport changes=" + viewportChanges);
                            SaveHandProbe(withHand, withoutHand, sim, profile.Width, profile.Height, localPlayer, handBounds, "drive-p" + localPlayer + "-" + figureIndex, folder);
                            // While driving, switching the hand flag must not change any pixel
                            // inside the hand area.
                            Check(handBounds.Width > 0 && handBounds.Height > 0 && handChanges == 0, prefix + "/native-driver-viewport-hides-hand");

                            Camera orbitCamera = driverCamera;
                            orbitCamera.Yaw = car.Yaw + 0.35f;
                            orbitCamera.Pitch = -0.15f;
                            // The orbit camera is placed behind and above the car so the wheels
                            // are visible for the phase comparison.
                            orbitCamera.Eye = car.Pos + Vector3.UnitY * 1.3f - orbitCamera.Forward * 6f + Vector3.UnitY;
                            SetLocalCamera(sim, localPlayer, orbitCamera);
                            renderer.Prewarm(sim.World, orbitCamera.Eye, orbitCamera.Far);
                            byte[] wheelsBefore = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            float phase = car.Phase;
                            // Advancing the wheel phase by π/3 should visibly change more than 10
                            // pixels. The phase is restored right after.
                            car.Phase += 1.0471976f;
                            byte[] wheelsAfter = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            car.Phase = phase;
                            SetLocalCamera(sim, localPlayer, driverCamera);
                            Check(CountChangedPixels(wheelsBefore, wheelsAfter, sim, profile.Width, profile.Height, localPlayer, null) > 10, prefix + "/real-native-wheel-animation-pixels");

                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MountToggle = true });
                            // Pressing the mount key at speed must not drop the driver. Exiting
                            // only happens once the car has stopped.
                            Check(sim.FigureCarForLocal(localPlayer) == figureIndex, prefix + "/X-at-speed-retains-driver-until-stopped");
                            if (localPlayer == 1)
                            {
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, CycleCameraView = true });
                                float roof = car.Model.Boxes.Max(box => box.Max.Y) * car.Scale;
                                byte[] seatFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "drive-p1-" + figureIndex + "-seat", true);
                                Check(sim.CockpitView
                                    && LocalCameraIsSafe(sim, 1)
                                    && MathF.Abs(sim.Camera.Eye.Y - car.Pos.Y - roof - 0.3f) < 0.001f
                                    && !seatFrame.SequenceEqual(withoutHand),
                                    prefix + "/C-selects-safe-seat-camera-above-car-roof");
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, CycleCameraView = true });
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, LookPitch = 0.8f });
                                Check(!sim.CockpitView && LocalCameraIsSafe(sim, 1), prefix + "/looking-up-keeps-chase-camera-out-of-ground");
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, LookPitch = -0.8f });
                                Check(LocalCameraIsSafe(sim, 1), prefix + "/looking-down-keeps-chase-camera-safe");
                            }

                            // 50 frames with no input must bring the car to a full stop before the
                            // exit test.
                            for (int frame = 0; frame < 50; frame++)
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1 });
                            Check(sim.FigureCarSpeed(localPlayer) == 0f && !car.Moving, prefix + "/letting-go-stops-car");
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MountToggle = true });
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1 });
                            Check(sim.FigureCarForLocal(localPlayer) < 0
                                && !WorldRenderer.LocalPlayerInVehicle(sim, localPlayer)
                                && MathF.Abs(LocalPlayerEntity(sim, localPlayer).Position.Y - 40f) < 0.01f
                                && Vector3.Distance(LocalPlayerEntity(sim, localPlayer).Position, car.Pos) > 1.2f,
                                prefix + "/stopped-X-exits-onto-dry-ground");

                            Camera exitCamera = LocalCamera(sim, localPlayer);
                            renderer.Prewarm(sim.World, exitCamera.Eye, exitCamera.Far);
                            renderer.ShowFirstPersonHand = true;
                            byte[] exitWithHand = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            renderer.ShowFirstPersonHand = false;
                            byte[] exitWithoutHand = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            Rectangle exitBounds = FirstPersonHandBounds(sim, profile.Width, profile.Height, localPlayer);
                            int exitChanges = CountChangedPixels(exitWithHand, exitWithoutHand, sim, profile.Width, profile.Height, localPlayer, exitBounds);
                            report.AppendLine(prefix + "/exited-hand-pixel-probe: bounds=" + exitBounds + ", hand changes=" + exitChanges);
                            // After exiting, the hand must show again, changing more than
                            // BuildBookMaterialsPerPage pixels inside its area.
                            Check(exitBounds.Width > 0 && exitBounds.Height > 0 && exitChanges > BuildBookMaterialsPerPage, prefix + "/native-hand-returns-after-exiting");
                        }
                        finally
                        {
                            // If a check threw while the player was still mounted, warping home
                            // frees them from the car before the car's pose is restored.
                            if (sim.FigureCarForLocal(localPlayer) >= 0)
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, WarpHome = true });
                            car.Pos = originalPos;
                            car.Yaw = originalYaw;
                            car.Phase = originalPhase;
                            car.Moving = false;
                            sim.Entities.Clear();
                            sim.Entities.AddRange(figures);
                            renderer.ShowFirstPersonHand = false;
                        }
                    }
                    sim.LocalPlayers = 1;
                    sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
                    AimLocalCamera(sim, sim.Player.Eye, new Vector3(196f, 41f, 196f), 1);
                    sim.Camera2 = sim.Camera3 = sim.Camera4 = sim.Camera;
                }

                // The per-model checks, the hint pixel checks and the overview sheets run only at
                // full HD.
                if (profile.Name != "fullhd")
                    continue;

                AuditAllesDicht(sim);
                sim.RestoreFigureCollectionSave(274877906943UL.ToString(CultureInfo.InvariantCulture));
                for (int index = 0; index < figures.Length; index++)
                {
                    Entity figure = figures[index];
                    float height = figure.Model.Boxes.Max(b => b.Max.Y) * figure.Scale;
                    Vector3 centre = figure.Pos + Vector3.UnitY * height * 0.5f;
                    sim.Entities.Clear();
                    sim.Entities.Add(figure);
                    Vector3 facing = new Vector3(MathF.Sin(figure.Yaw), 0f, MathF.Cos(figure.Yaw));
                    Vector3 side = new Vector3(facing.Z, 0f, -facing.X);
                    // The camera is 5.5 in front of the figure and 2.2 to the side, at least 1.5
                    // high, and looks at the figure's centre.
                    AimLocalCamera(sim, figure.Pos + facing * 5.5f + side * 2.2f + Vector3.UnitY * Math.Max(1.5f, height * 0.75f), centre, 1);
                    byte[] withFigure = CaptureSmokeFrame(renderer, sim, surface, folder, "figure-" + index + "-" + figure.Model.Name.Replace(' ', '-'), false);
                    // Each box should contribute at least 36 vertices, which is 12 triangles per
                    // cube.
                    Check(renderer.EntityDrawCandidateCount == 1 && renderer.EntityBoxVertexCount >= figure.Model.Boxes.Length * 36, "model-" + index + "/real-mesh-vertices");
                    sim.Entities.Clear();
                    byte[] withoutFigure = CaptureSmokeFrame(renderer, sim, surface, folder, null, false);
                    int visiblePixels = 0;
                    // Only the middle half of the frame is compared, where the aimed-at figure
                    // appears.
                    for (int y = profile.Height / 4; y < profile.Height * 3 / 4; y++)
                    {
                        for (int x = profile.Width / 4; x < profile.Width * 3 / 4; x++)
                        {
                            int p = (y * profile.Width + x) * 4;
                            if (Math.Abs(withFigure[p] - withoutFigure[p]) + Math.Abs(withFigure[p + 1] - withoutFigure[p + 1]) + Math.Abs(withFigure[p + 2] - withoutFigure[p + 2]) > 40)
                                visiblePixels++;
                        }
                    }
                    Check(visiblePixels > 100, "model-" + index + "/visible-3d-pixels=" + visiblePixels);

                    sim.Entities.Add(figure);
                    sim.Player.Spawn(figure.Pos + Vector3.UnitX * 2.7f);
                    AimLocalCamera(sim, sim.Player.Eye, centre, 1);
                    Placeable selectedBefore = sim.Selected;
                    for (int key = 1; key <= 3; key++)
                    {
                        // Any running action is finished first so each key starts a fresh action
                        // instead of hitting the busy state.
                        FinishFigureActions(sim, advanceActions);
                        Check(TryHandleNearbyFigureActionKey(sim, key, 1)
                            && sim.TryGetFigureAction(figure, ref figureAction)
                            && figureAction.ActionIndex == key - 1
                            && sim.Selected.Equals(selectedBefore)
                            && UiRouter.Active(sim) == default
                            && !sim.PointerMode,
                            "model-" + index + "/number-key-" + key + "-starts-action-without-mouse-or-hotbar-change");
                        // Pressing the same key while the action runs must still be taken by the
                        // figure and not fall through to the hotbar.
                        Check(TryHandleNearbyFigureActionKey(sim, key, 1) && sim.Selected.Equals(selectedBefore),
                            "model-" + index + "/busy-key-" + key + "-stays-in-figure-context");
                    }
                    FinishFigureActions(sim, advanceActions);
                    string actionLabel = NearbyFigureActionLabel(sim, 1);
                    Check(actionLabel != null && actionLabel.Contains("1 ") && actionLabel.Contains("2 ") && actionLabel.Contains("3 ") && actionLabel.Contains(figure.Model.Name),
                        "model-" + index + "/all-three-number-key-hints");

                    // These three indices give one sample hint image per tested series.
                    if (index == 0 || index == 16 || index == 26)
                    {
                        string boardLabel = FigureCatalog.IsDriveable(index) ? BoardableVehicleLabel(sim) : null;
                        byte[] hintImage = BuildInteractHintImage("", 900, P, out int hintWidth, out int hintHeight, false, false, boardLabel, actionLabel, null, null, null, default(SpaceBody?));
                        renderer.SetInteractHintImage(hintImage, hintWidth, hintHeight);
                        typeof(Simulation).GetMethod("UpdateInteractHint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sim, null);
                        byte[] hintFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "keys-" + FigureCatalog.GetSeriesForFigure(index).Id, true);
                        var hintRect = renderer.LastInteractHintRectNdc;
                        Check(hintRect.Item3 > hintRect.Item1 && hintRect.Item4 > hintRect.Item2, "native-hint-" + index + "/real-HUD-rectangle-visible");
                        // Three key slots share the hint width minus 44. The width shrinks to 655
                        // when a boarding label takes up room.
                        int keyStride = ((boardLabel != null ? 655 : 900) - 44) / 3;
                        for (int key = 0; key < 3; key++)
                        {
                            int glyphPixels = 0;
                            int matchedPixels = 0;
                            // Bright pixels in hint rows 45..F of each 21-pixel-wide key slot
                            // count as glyph pixels.
                            for (int hy = 45; hy < F; hy++)
                            {
                                for (int hx = 22 + key * keyStride; hx < 43 + key * keyStride; hx++)
                                {
                                    int p = (hy * hintWidth + hx) * 4;
                                    if (Math.Min(hintImage[p], Math.Min(hintImage[p + 1], hintImage[p + 2])) < 130
                                        || Math.Max(hintImage[p], Math.Max(hintImage[p + 1], hintImage[p + 2])) < 165)
                                        continue;
                                    glyphPixels++;
                                    // Maps a hint-image pixel to screen space through the hint's
                                    // NDC rectangle, with Y flipped. A match within ±2 pixels and
                                    // a per-channel difference of 55 or less absorbs scaling
                                    // error.
                                    int screenX = (int)((hintRect.Item1 + 1f) * profile.Width / 2f + (hx + 0.5f) * (hintRect.Item3 - hintRect.Item1) * profile.Width / (2 * hintWidth));
                                    int screenY = (int)((1f - hintRect.Item4) * profile.Height / 2f + (hy + 0.5f) * (hintRect.Item4 - hintRect.Item2) * profile.Height / (2 * hintHeight));
                                    bool found = false;
                                    for (int dy = -2; dy <= 2 && !found; dy++)
                                    {
                                        for (int dx = -2; dx <= 2; dx++)
                                        {
                                            if (screenX + dx < 0 || screenX + dx >= profile.Width || screenY + dy < 0 || screenY + dy >= profile.Height)
                                                continue;
                                            int q = ((screenY + dy) * profile.Width + screenX + dx) * 4;
                                            if (Enumerable.Range(0, 3).Max(c => Math.Abs(hintFrame[q + c] - hintImage[p + c])) <= 55)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (found)
                                        matchedPixels++;
                                }
                            }
                            Check(glyphPixels > 10 && matchedPixels >= glyphPixels * 0.75f,
                                "native-hint-" + index + "/key-" + (key + 1) + "-actual-glyph-pixels=" + matchedPixels + "/" + glyphPixels);
                        }
                        if (FigureCatalog.IsDriveable(index))
                            Check(boardLabel?.StartsWith("🚗", StringComparison.Ordinal) ?? false, "Cars-native-hint-shows-X-boarding-and-three-number-actions-together");
                    }

                    // Turning half a circle away from the figure must give number keys back to the
                    // hotbar.
                    sim.Camera.Yaw += 3.1415927f;
                    Check(NearbyFigureActionLabel(sim, 1) == null && !TryHandleNearbyFigureActionKey(sim, 1, 1), "model-" + index + "/turning-away-restores-number-hotbar-context");
                    AimLocalCamera(sim, sim.Player.Eye, centre, 1);
                    OpenFigureAlbum(sim);
                    // While a modal menu is open, number keys must not trigger figure actions.
                    Check(!TryHandleNearbyFigureActionKey(sim, 1, 1), "model-" + index + "/modal-menu-keeps-number-key");
                    AuditAllesDicht(sim);
                    sim.Entities.Clear();
                    sim.Entities.AddRange(figures);
                }

                foreach (FigureSeriesDefinition series in FigureCatalog.Series)
                {
                    using Bitmap sheet = new Bitmap(1280, (int)Math.Ceiling(series.Count / 4f) * 300 + 54);
                    using Graphics graphics = Graphics.FromImage(sheet);
                    using SolidBrush brush = new SolidBrush(Color.White);
                    using Font titleFont = new Font("Segoe UI", 24f, FontStyle.Bold);
                    using Font nameFont = new Font("Segoe UI", 16f, FontStyle.Bold);
                    graphics.Clear(Color.FromArgb(22, 28, 44));
                    graphics.DrawString(series.Name, titleFont, brush, 18f, 8f);
                    for (int card = 0; card < series.Count; card++)
                    {
                        int index = series.Start + card;
                        using Image shot = Image.FromFile(Path.Combine(folder, "figure-" + index + "-" + figures[index].Model.Name.Replace(' ', '-') + ".png"));
                        // Each screenshot is cropped to a centred square 80% of the frame height,
                        // then scaled into its 292x252 cell.
                        int crop = (int)(profile.Height * 0.8f);
                        int left = card % 4 * 320;
                        int top = card / 4 * 300 + 54;
                        graphics.DrawString(figures[index].Model.Name, nameFont, brush, left + 14, top + 2);
                        graphics.DrawImage(shot, new Rectangle(left + 14, top + 34, 292, 252), new Rectangle((profile.Width - crop) / 2, (profile.Height - crop) / 2, crop, crop), GraphicsUnit.Pixel);
                    }
                    sheet.Save(Path.Combine(outputPath, series.Id + "-real-3d-figures.png"), ImageFormat.Png);
                }

                // In 4-player mode, player 1 is away from the figure, so key 1 from player 1 must
                // fail while player 2's own facing selects action index 1.
                sim.LocalPlayers = 4;
                Entity splitFigure = figures[16];
                sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
                sim.Player2.Spawn(splitFigure.Pos + Vector3.UnitX * 2.7f);
                AimLocalCamera(sim, sim.Player2.Eye, splitFigure.Pos + Vector3.UnitY, 2);
                Check(!TryHandleNearbyFigureActionKey(sim, 1, 1)
                    && TryHandleNearbyFigureActionKey(sim, 2, 2)
                    && sim.TryGetFigureAction(splitFigure, ref splitAction)
                    && splitAction.ActionIndex == 1,
                    "split-p2-number-key-uses-own-facing-position");
                FinishFigureActions(sim, advanceActions);
                sim.Player4.Spawn(splitFigure.Pos + Vector3.UnitX * 2.7f);
                AimLocalCamera(sim, sim.Player4.Eye, splitFigure.Pos + Vector3.UnitY, 4);
                Check(TryHandleNearbyFigureActionKey(sim, 3, 4)
                    && sim.TryGetFigureAction(splitFigure, ref splitAction)
                    && splitAction.ActionIndex == 2,
                    "split-p4-number-key-uses-own-facing-position");
                FinishFigureActions(sim, advanceActions);
                sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
                AimLocalCamera(sim, sim.Player.Eye, new Vector3(196f, 41f, 196f), 1);
                sim.Camera2 = sim.Camera3 = sim.Camera4 = sim.Camera;
            }
        }
        catch (Exception ex)
        {
            failures++;
            report.AppendLine("figureSeriesUiSmoke=FAIL " + ex);
        }
        finally
        {
            // The UI viewport and scale are static state, so they are reset even after a failure
            // to keep later runs unaffected.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }

        report.AppendLine($"figureSeriesUiSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}");
        File.WriteAllText(Path.Combine(outputPath, "figure-series-ui-smoke.txt"), report.ToString());
        Console.WriteLine(report.ToString());
        if (failures != 0)
            return 2;
        return 0;
    }
}
