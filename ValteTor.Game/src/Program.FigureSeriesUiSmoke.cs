/*
 * Runs a self-test of the figure album, number-key figure actions and drivable figure cars against
 * the Direct3D 11 renderer and an offscreen surface. It writes PNG frames and a text report to the
 * output folder and returns 0 when every check passed, 2 otherwise. A seeded world is flattened to
 * a grass plain and every world figure is placed on a grid. For three screen profiles the album is
 * then rendered as an image and as a window frame, and it is clicked through the window's own hit
 * tests. The simulation, renderer, surface and static UI viewport context are shared, so each
 * phase restores what it changed.
 */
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
    /// Each check adds one OK or FAIL line to the report. An exception ends the run, counts as one
    /// extra failure and is written out in full, and the static UI viewport context is still reset.
    /// The report is saved as figure-series-ui-smoke.txt and printed.
    /// </summary>
    private static int RunFigureSeriesUiSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace and quote characters are trimmed, so a path given in quotes still
        // resolves. A relative path resolves against the current directory.
        string outputPath = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(outputPath);
        StringBuilder report = new StringBuilder();
        int checks = 0;
        int failures = 0;

        // Local recorder: it counts every call and every failure and writes the result under the
        // check's name. A failed check does not stop later ones.
        void Check(bool ok, string name)
        {
            checks++;
            if (!ok)
                failures++;
            report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
        }

        try
        {
            FigureActionState figureAction = default;
            FigureActionState splitAction = default;
            using GraphicsDevice device = new GraphicsDevice(new TextureAtlas(1, default), false);
            using WorldRenderer renderer = new WorldRenderer(device) { FarBoats = false, ShowFirstPersonHand = false };

            // A WARP device counts as one failure, but the remaining checks still run on it.
            Check(!device.IsWarp, "hardware-d3d11");
            Settings settings = new Settings();
            // A fixed seed keeps the world repeatable between runs. The initializer turns off the
            // welcome screen, distant terrain, the controls hint and the discovery helper, and it
            // keeps the HUD in essentials mode.
            Simulation sim = new Simulation(20261011, 96, 1, null, default, 9, default)
            {
                WelcomeOpen = false,
                DistantTerrain = false,
                HudControlsHintEnabled = false,
                HudEssentialsMode = true,
                DiscoveryHelperEnabled = false
            };
            AuditAllesDicht(sim);
            // All entities, docked boats and live vehicles are removed, so the figures added below
            // are the only entities in the world.
            sim.Entities.Clear();
            sim.DockedBoats.Clear();
            sim.AirplaneAlive = sim.HelicopterAlive = sim.RocketAlive = sim.BalloonAlive = sim.TrainCartAlive = sim.BoatAlive = false;
            // Clear weather is forced and locked and the time of day is fixed at 0.5. Lighting and
            // sky then stay the same between captures, so pixel differences come from what a check
            // changes.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            // The area with x and z from 160 to 250 is loaded and each of its columns is rebuilt:
            // dirt below y 39, grass at y 39, air above. The result is a flat plain whose standing
            // height is y 40, the height used by every spawn and by the exit check.
            sim.World.EnsureArea(160, 160, 250, 250);
            for (int z = 160; z <= 250; z++)
            {
                for (int x = 160; x <= 250; x++)
                {
                    for (int y = 0; y < sim.World.Height; y++)
                        sim.World.Set(x, y, z, y < 39 ? BlockType.Dirt : y == 39 ? BlockType.Grass : BlockType.Air);
                }
            }

            // Figure i goes on a 6-wide grid with 10-block spacing. For example, figure 0 stands
            // at (176.5, 40, 176.5), figure 7 at (186.5, 40, 186.5) and figure 37 at (186.5, 40,
            // 236.5), all inside the flattened area. Each figure gets its own seed and network id
            // 100 + i.
            Entity[] figures = Models.WorldFigures
                .Select((model, i) => new Entity(new Vector3(176.5f + i % 6 * 10, 40f, 176.5f + i / 6 * 10), model, 20261011 + i * 997, false) { NetworkId = 100 + i })
                .ToArray();
            sim.Entities.AddRange(figures);
            // Player 1 stands at (240.5, 40, 240.5), away from the grid. The other local players
            // stand two blocks around player 1.
            sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
            sim.Player2.Spawn(sim.Player.Position + Vector3.UnitX * 2f);
            sim.Player3.Spawn(sim.Player.Position - Vector3.UnitX * 2f);
            sim.Player4.Spawn(sim.Player.Position + Vector3.UnitZ * 2f);
            // Private members are reached by reflection. The figure presence timer is set to 3600
            // before any frame runs, and the action-advancing method is kept for
            // FinishFigureActions.
            typeof(Simulation).GetField("_figurePresenceTimer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sim, 3600f);
            MethodInfo advanceActions = typeof(Simulation).GetMethod("AdvanceFigureActions", BindingFlags.Instance | BindingFlags.NonPublic);
            // Names are compared, not model objects, so two figures that share a name fail this
            // check.
            Check(figures.Length == 38 && figures.Select(e => e.Model.Name).Distinct().Count() == 38, "38-unique-real-figure-models");
            // Player 1 looks from its eye toward (196, 41, 196), inside the figure grid. Cameras 2
            // to 4 are copied from it, and this start view is set again after each phase that
            // moves the cameras.
            AimLocalCamera(sim, sim.Player.Eye, new Vector3(196f, 41f, 196f), 1);
            sim.Camera2 = sim.Camera3 = sim.Camera4 = sim.Camera;

            (string Name, int Width, int Height, int Dpi)[] profiles =
            {
                ("fullhd", 1920, 1080, 96),
                ("5k", 5120, 2880, 192),
                ("window", 960, 540, 96)
            };

            // Each profile gets its own folder and offscreen surface, and the UI viewport context
            // is set to the profile's size and DPI. The 5k profile also doubles the DPI to 192.
            foreach (var profile in profiles)
            {
                string folder = Path.Combine(outputPath, profile.Name);
                Directory.CreateDirectory(folder);
                // This is static renderer state. The outer finally sets it back to zero size at 96
                // DPI.
                WorldRenderer.SetUiViewportContext(profile.Width, profile.Height, profile.Width, profile.Height, profile.Dpi);
                WorldRenderer.UiScale = 1f;
                using OffscreenSurface surface = new OffscreenSurface(device, profile.Width, profile.Height);

                // Every series is tested with one local player and with the four-player split
                // layout.
                foreach (int players in new[] { 1, 4 })
                {
                    foreach (FigureSeriesDefinition series in FigureCatalog.Series)
                    {
                        // Prefix of every check name in this iteration, for example fullhd/p4/
                        // followed by the series id.
                        string prefix = profile.Name + "/p" + players + "/" + series.Id;
                        sim.LocalPlayers = players;
                        // The "0" save is the state the grey-pixel counts below are taken from.
                        // Restoring series.Mask further down then marks only this series found,
                        // which the discovery check verifies.
                        sim.RestoreFigureCollectionSave("0");
                        AuditAllesDicht(sim);
                        OpenFigureAlbum(sim);
                        SelectFigureAlbumSeries(sim, series.Series);
                        // Building the album image at 1010 wide also refreshes _infoButtons. The
                        // buttons are copied right away, so later clicks cannot change the array
                        // under test.
                        byte[] unfoundAlbum = RenderFigureAlbumPixels(sim, settings);
                        UiButton[] buttons = _infoButtons.ToArray();
                        // This passes when each card of the series has exactly one button and no
                        // card of another series has any. Every button must also lie inside the
                        // 1010x760 album, and no two buttons may intersect. FigureCardOverlaps
                        // yields one flag per later button, so each pair is tested once.
                        Check(Enumerable.Range(series.Start, series.Count).All(i => HasFigureCardButton(buttons, i))
                            && FigureCatalog.Series.Where(other => other.Series != series.Series).All(other => HasNoFigureCardButtons(buttons, other))
                            && buttons.All(b => b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= 1010 && b.Rect.Bottom <= 760)
                            && !buttons.SelectMany((b, i) => FigureCardOverlaps(buttons, b, i)).Any(v => v),
                            prefix + "/only-selected-series-cards-fit-without-overlap");
                        // HUD frame of the album as the window shows it, saved as
                        // p<players>-<series id>-unfound.png. The portrait checks below compare
                        // its pixels with the album image.
                        byte[] unfoundFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "p" + players + "-" + series.Id + "-unfound", true);
                        // Cards are clicked in order and each click selects its figure, so the
                        // last card stays selected. That is why the hunt check below expects the
                        // series' last figure, Start + Count − 1, as its target.
                        Check(Enumerable.Range(0, series.Count).All(card => CardHasWindowHitbox(sim, profile.Width, profile.Height, series, card)), prefix + "/every-card-has-physical-window-hitbox");
                        // Clicking the hunt button must close every screen, leave pointer mode and
                        // set a figure target.
                        Check(ClickAlbumButton(sim, profile.Width, profile.Height, "Zoek deze figuur")
                            && UiRouter.Active(sim) == default
                            && sim.HasFigureTarget
                            && sim.FigureTargetName == Models.WorldFigureNames[series.Start + series.Count - 1]
                            && !sim.PointerMode,
                            prefix + "/selected-series-hunt-resumes-world");
                        // The hunt is stopped and the album reopened. The save is then replaced
                        // with this series' mask, so the found pass shows only this series
                        // coloured.
                        sim.StopFigureHunt();
                        AuditAllesDicht(sim);
                        OpenFigureAlbum(sim);
                        sim.RestoreFigureCollectionSave(series.Mask.ToString(CultureInfo.InvariantCulture));
                        byte[] foundAlbum = RenderFigureAlbumPixels(sim, settings);
                        byte[] foundFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "p" + players + "-" + series.Id + "-found", true);
                        // For each card, colouredCards counts portraits that are grey before
                        // discovery and change after it. greyMatches and colourMatches count
                        // portraits whose album pixels reached the window frame in each state.
                        int colouredCards = 0;
                        int greyMatches = 0;
                        int colourMatches = 0;
                        // Rectangle of the 1010x760 album within this profile's frame.
                        // PortraitMatchesFrame uses it to map album pixels into frame pixels.
                        RectangleF modalRect = CenterRect(1010, 760, profile.Width, profile.Height);
                        // Cards sit on a 4-column grid, 239 pixels apart horizontally and 80 apart
                        // vertically, starting at (41, 223) inside the album. Card 5, for example,
                        // is at (280, 303).
                        for (int card = 0; card < series.Count; card++)
                        {
                            int cardX = 41 + card % 4 * 239;
                            int cardY = 223 + card / 4 * 80;
                            int changed = 0;
                            int opaque = 0;
                            int grey = 0;
                            // The portrait is redrawn off-screen at the card's 43x58 size only to
                            // learn which pixels it covers. Pixels with alpha below 250, and the
                            // 1-pixel border, are ignored.
                            using (Bitmap portrait = new Bitmap(43, 58))
                            {
                                using (Graphics graphics = Graphics.FromImage(portrait))
                                    DrawFigurePortrait(graphics, figures[series.Start + card].Model, new Rectangle(0, 0, 43, 58), false);
                                for (int py = 1; py < 57; py++)
                                {
                                    for (int px = 1; px < 42; px++)
                                    {
                                        if (portrait.GetPixel(px, py).A < 250)
                                            continue;
                                        // Index into the unfound and found album RGBA buffers,
                                        // whose rows are 1010 pixels wide.
                                        int index = ((cardY + py) * 1010 + cardX + px) * 4;
                                        // Saturation is the spread between the largest and
                                        // smallest channel, and a pixel below 3 counts as grey.
                                        // For example, (120, 121, 122) gives 2 and is grey, while
                                        // (120, 90, 60) gives 60 and is not.
                                        int saturation = Math.Max(unfoundAlbum[index], Math.Max(unfoundAlbum[index + 1], unfoundAlbum[index + 2]))
                                            - Math.Min(unfoundAlbum[index], Math.Min(unfoundAlbum[index + 1], unfoundAlbum[index + 2]));
                                        opaque++;
                                        if (saturation < 3)
                                            grey++;
                                        // A pixel has changed when its three channel differences
                                        // between the unfound and found albums sum to more than
                                        // 40.
                                        if (Math.Abs(unfoundAlbum[index] - foundAlbum[index]) + Math.Abs(unfoundAlbum[index + 1] - foundAlbum[index + 1]) + Math.Abs(unfoundAlbum[index + 2] - foundAlbum[index + 2]) > 40)
                                            changed++;
                                    }
                                }
                                // A card counts as coloured by discovery when more than 15 pixels
                                // changed, more than 150 were opaque, and over 85% of the opaque
                                // pixels were grey before. For example, 200 opaque pixels need at
                                // least 171 grey ones.
                                if (changed > 15 && opaque > 150 && grey > opaque * 0.85f)
                                    colouredCards++;
                                if (PortraitMatchesFrame(unfoundFrame, unfoundAlbum, portrait, cardX, cardY, modalRect, profile.Width))
                                    greyMatches++;
                                if (PortraitMatchesFrame(foundFrame, foundAlbum, portrait, cardX, cardY, modalRect, profile.Width))
                                    colourMatches++;
                            }
                        }
                        // The discovery must colour every card of the series and change the window
                        // frame. The save must also report Count found for this series and zero
                        // for each other series.
                        Check(colouredCards == series.Count
                            && !unfoundFrame.SequenceEqual(foundFrame)
                            && sim.FigureSeriesFound(series.Series) == series.Count
                            && FigureCatalog.Series.Where(other => other.Series != series.Series).All(other => sim.FigureSeriesFound(other.Series) == 0),
                            prefix + "/discovery-colours-only-this-series-and-reaches-native-frame");
                        // Both counts are put into the check name, so a failing line shows how
                        // many portraits matched.
                        Check(greyMatches == series.Count && colourMatches == series.Count,
                            prefix + "/every-grey-and-coloured-portrait-has-real-native-model-pixels=" + greyMatches + "/" + colourMatches + "/" + series.Count);
                        // Selection before the return-visit click; the check requires the click to
                        // leave it unchanged.
                        int selection = PanelStates.GetOrCreateValue(sim).FigureSelection;
                        // With the series complete, this button must close the album and leave
                        // pointer mode. It must also set a hunt target that IsFigureFoundForLocal
                        // reports as already found.
                        Check(ClickAlbumButton(sim, profile.Width, profile.Height, "Bezoek iedereen opnieuw")
                            && UiRouter.Active(sim) == default
                            && !sim.PointerMode
                            && sim.HasFigureTarget
                            && sim.IsFigureFoundForLocal(Array.IndexOf(Models.WorldFigureNames, sim.FigureTargetName), -1)
                            && PanelStates.GetOrCreateValue(sim).FigureSelection == selection,
                            prefix + "/completed-series-starts-one-explicit-return-visit-and-preserves-selection");
                        // The hunt is stopped so the next series starts without a target.
                        sim.StopFigureHunt();
                    }
                }

                // Series tabs are tested once per profile, with one player, an empty collection
                // and no series selected. Each tab label therefore ends in 0/Count.
                sim.LocalPlayers = 1;
                sim.RestoreFigureCollectionSave("0");
                AuditAllesDicht(sim);
                OpenFigureAlbum(sim);
                SelectFigureAlbumSeries(sim, default);
                foreach (FigureSeriesDefinition series in FigureCatalog.Series)
                {
                    // The album is rebuilt each round because the previous tab click changed the
                    // selected series, and with it the buttons.
                    RenderFigureAlbumPixels(sim, settings);
                    // The tab label uses the literal "Nijntje" for that series and series.Name for
                    // the others. The click looks for that name, a middle dot and 0/Count, so a
                    // series of 6 gives "Name · 0/6".
                    string tabName = series.Series == FigureSeries.Nijntje ? "Nijntje" : series.Name;
                    Check(ClickAlbumButton(sim, profile.Width, profile.Height, tabName + " · 0/" + series.Count)
                        && sim.SelectedFigureSeries == series.Series
                        && FigureCatalog.GetSeries(series.Series).Contains(PanelStates.GetOrCreateValue(sim).FigureSelection),
                        profile.Name + "/series-tab-" + series.Id + "-physical-hitbox");
                }

                // Driving is tested at the two largest profiles: figure 37 with player 1, and
                // figure 26 with each of the four local players.
                if (profile.Name == "fullhd" || profile.Name == "5k")
                {
                    foreach (var (figureIndex, localPlayer) in new[] { (26, 1), (37, 1), (26, 2), (26, 3), (26, 4) })
                    {
                        // The car's position, yaw and wheel phase are saved so the finally block
                        // can return the figure to the grid for later phases.
                        Entity car = figures[figureIndex];
                        Vector3 originalPos = car.Pos;
                        float originalYaw = car.Yaw;
                        float originalPhase = car.Phase;
                        string prefix = profile.Name + "/drive-p" + localPlayer + "/" + car.Model.Name;
                        try
                        {
                            // Running actions are finished and any hunt is stopped first. Players
                            // 2 to 4 drive in the four-player layout, since LocalPlayers becomes 4
                            // for them.
                            FinishFigureActions(sim, advanceActions);
                            AuditAllesDicht(sim);
                            sim.StopFigureHunt();
                            sim.LocalPlayers = localPlayer == 1 ? 1 : 4;
                            // 274877906943 is 2^38 − 1, a value with its low 38 bits set, in the
                            // same decimal form as series.Mask above.
                            sim.RestoreFigureCollectionSave(274877906943UL.ToString(CultureInfo.InvariantCulture));
                            // Only the car remains in the world. It stands parked on open grass at
                            // (204.5, 40, 204.5), facing yaw 0.
                            sim.Entities.Clear();
                            sim.Entities.Add(car);
                            car.Pos = new Vector3(204.5f, 40f, 204.5f);
                            car.Yaw = 0f;
                            car.Moving = false;
                            // Every local player is parked at x 240.5, with z 237.5, 235.5, 233.5
                            // and 231.5 for players 1 to 4. The tested player is then moved 2.8
                            // blocks behind the car on −Z, looking at it.
                            for (int player = 1; player <= 4; player++)
                                LocalPlayerEntity(sim, player).Spawn(new Vector3(240.5f, 40f, 239.5f - player * 2));
                            LocalPlayerEntity(sim, localPlayer).Spawn(car.Pos - Vector3.UnitZ * 2.8f);
                            AimLocalCamera(sim, LocalPlayerEntity(sim, localPlayer).Eye, car.Pos + Vector3.UnitY, localPlayer);
                            // The lookup must return the car's figure index (26 or 37), not a
                            // position in the entity list, which now holds only the car.
                            Check(sim.NearbyBoardableFigureCar(localPlayer) == figureIndex, prefix + "/real-nearby-X-target");
                            // MountToggle boards the car. InFigureCar must be true when player 1
                            // drives and false when another local player drives.
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MountToggle = true });
                            Check(sim.FigureCarForLocal(localPlayer) == figureIndex
                                && WorldRenderer.LocalPlayerInVehicle(sim, localPlayer)
                                && (localPlayer == 1 ? sim.InFigureCar : !sim.InFigureCar),
                                prefix + "/X-boards-correct-local-driver");

                            // Start pose and wheel phase for the drive test. The camera and the
                            // ground under the car are checked on every one of the 45 frames, not
                            // only at the end.
                            Vector3 startPos = car.Pos;
                            float startPhase = car.Phase;
                            bool cameraSafe = LocalCameraIsSafe(sim, localPlayer);
                            bool groundSafe = true;
                            for (int frame = 0; frame < 45; frame++)
                            {
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MoveF = 1f });
                                cameraSafe &= LocalCameraIsSafe(sim, localPlayer);
                                groundSafe &= car.IsGroundPoseSafe(sim.World, car.Pos, car.Yaw, 0.9f);
                            }
                            // Driving requires more than 2 blocks of travel, the Moving flag, an
                            // advanced wheel phase, at least one wheel-spin box on the model, and
                            // a speed above 5.
                            bool drove = Vector3.Distance(startPos, car.Pos) > 2f
                                && car.Moving
                                && car.Phase > startPhase
                                && car.Model.Boxes.Any(box => box.Motion == ModelMotion.WheelSpin)
                                && sim.FigureCarSpeed(localPlayer) > 5f;
                            // The non-short-circuit & evaluates all three flags, with the same
                            // result as &&.
                            Check(drove & groundSafe & cameraSafe, prefix + "/W-drives-grounded-car-with-real-wheel-phase-and-safe-camera");

                            // Twenty frames of forward plus sideways input must turn the car by
                            // more than 0.15 radians.
                            float yawBefore = car.Yaw;
                            for (int frame = 0; frame < 20; frame++)
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MoveF = 1f, MoveS = 0.6f });
                            Check(MathF.Abs(car.Yaw - yawBefore) > 0.15f && LocalCameraIsSafe(sim, localPlayer), prefix + "/D-steers-moving-car");

                            renderer.SetInteractHintImage(BuildInteractHintImage(sim.InteractHint, 900, 80, out int hintWidth, out int hintHeight, false, false, null, null, null, null, null, default(SpaceBody?)), hintWidth, hintHeight);
                            Camera driverCamera = LocalCamera(sim, localPlayer);
                            renderer.Prewarm(sim.World, driverCamera.Eye, driverCamera.Far);
                            renderer.ShowFirstPersonHand = true;
                            // The same driver view is captured with and without the first-person
                            // hand. While driving, the two must not differ inside the projected
                            // hand box; the counts and a probe image are kept for inspection.
                            byte[] withHand = CaptureSmokeFrame(renderer, sim, surface, folder, "drive-p" + localPlayer + "-" + figureIndex + "-chase", true);
                            renderer.ShowFirstPersonHand = false;
                            byte[] withoutHand = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            Rectangle handBounds = FirstPersonHandBounds(sim, profile.Width, profile.Height, localPlayer);
                            int handChanges = CountChangedPixels(withHand, withoutHand, sim, profile.Width, profile.Height, localPlayer, handBounds);
                            int viewportChanges = CountChangedPixels(withHand, withoutHand, sim, profile.Width, profile.Height, localPlayer, null);
                            report.AppendLine(prefix + "/hand-pixel-probe: bounds=" + handBounds + ", hand changes=" + handChanges + ", whole viewport changes=" + viewportChanges);
                            SaveHandProbe(withHand, withoutHand, sim, profile.Width, profile.Height, localPlayer, handBounds, "drive-p" + localPlayer + "-" + figureIndex, folder);
                            // Empty hand bounds also fail, so the check cannot pass because the
                            // hand box fell outside the view.
                            Check(handBounds.Width > 0 && handBounds.Height > 0 && handChanges == 0, prefix + "/native-driver-viewport-hides-hand");

                            // The orbit camera is turned 0.35 rad from the car's yaw and pitched
                            // down 0.15. Its eye sits 6 blocks back along its own forward and 2.3
                            // above the car position. The driver camera is restored afterwards.
                            Camera orbitCamera = driverCamera;
                            orbitCamera.Yaw = car.Yaw + 0.35f;
                            orbitCamera.Pitch = -0.15f;
                            orbitCamera.Eye = car.Pos + Vector3.UnitY * 1.3f - orbitCamera.Forward * 6f + Vector3.UnitY;
                            SetLocalCamera(sim, localPlayer, orbitCamera);
                            renderer.Prewarm(sim.World, orbitCamera.Eye, orbitCamera.Far);
                            byte[] wheelsBefore = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            float phase = car.Phase;
                            // Turning the wheels by π/3 (1.0471976) between two captures must
                            // change more than 10 pixels. The phase is then put back, so the drive
                            // state is unchanged.
                            car.Phase += 1.0471976f;
                            byte[] wheelsAfter = CaptureSmokeFrame(renderer, sim, surface, folder, null, true);
                            car.Phase = phase;
                            SetLocalCamera(sim, localPlayer, driverCamera);
                            Check(CountChangedPixels(wheelsBefore, wheelsAfter, sim, profile.Width, profile.Height, localPlayer, null) > 10, prefix + "/real-native-wheel-animation-pixels");

                            // Pressing MountToggle while the car still has speed must keep the
                            // player as driver.
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MountToggle = true });
                            Check(sim.FigureCarForLocal(localPlayer) == figureIndex, prefix + "/X-at-speed-retains-driver-until-stopped");
                            if (localPlayer == 1)
                            {
                                // CycleCameraView switches player 1 to the seat view, and the eye
                                // must sit 0.3 above the roof. The roof is the top of the model's
                                // highest box times its scale. For example, a top of 1.5 at scale
                                // 1 on a car at y 40 puts the eye at y 41.8.
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, CycleCameraView = true });
                                float roof = car.Model.Boxes.Max(box => box.Max.Y) * car.Scale;
                                byte[] seatFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "drive-p1-" + figureIndex + "-seat", true);
                                Check(sim.CockpitView
                                    && LocalCameraIsSafe(sim, 1)
                                    && MathF.Abs(sim.Camera.Eye.Y - car.Pos.Y - roof - 0.3f) < 0.001f
                                    && !seatFrame.SequenceEqual(withoutHand),
                                    prefix + "/C-selects-safe-seat-camera-above-car-roof");
                                // A second cycle returns to the chase view, which is then pitched
                                // up and down, with the camera checked after each.
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, CycleCameraView = true });
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, LookPitch = 0.8f });
                                Check(!sim.CockpitView && LocalCameraIsSafe(sim, 1), prefix + "/looking-up-keeps-chase-camera-out-of-ground");
                                StepLocalPlayer(sim, settings, 1, new FrameInput { HotbarSet = -1, LookPitch = -0.8f });
                                Check(LocalCameraIsSafe(sim, 1), prefix + "/looking-down-keeps-chase-camera-safe");
                            }

                            // Fifty frames without input must bring the speed to exactly 0 and
                            // clear Moving before an exit is tried.
                            for (int frame = 0; frame < 50; frame++)
                                StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1 });
                            Check(sim.FigureCarSpeed(localPlayer) == 0f && !car.Moving, prefix + "/letting-go-stops-car");
                            // After the toggle frame and one empty frame, the player must be out
                            // of the car. The player must also stand at the grass height y 40 and
                            // more than 1.2 blocks from the car.
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1, MountToggle = true });
                            StepLocalPlayer(sim, settings, localPlayer, new FrameInput { HotbarSet = -1 });
                            Check(sim.FigureCarForLocal(localPlayer) < 0
                                && !WorldRenderer.LocalPlayerInVehicle(sim, localPlayer)
                                && MathF.Abs(LocalPlayerEntity(sim, localPlayer).Position.Y - 40f) < 0.01f
                                && Vector3.Distance(LocalPlayerEntity(sim, localPlayer).Position, car.Pos) > 1.2f,
                                prefix + "/stopped-X-exits-onto-dry-ground");

                            // The exit view is captured from the player's own camera, once with
                            // the hand on and once with it off.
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
                            // 20 pixels inside its area.
                            Check(exitBounds.Width > 0 && exitBounds.Height > 0 && exitChanges > 20, prefix + "/native-hand-returns-after-exiting");
                        }
                        finally
                        {
                            // A failed check or an exception may leave the player in the car, so a
                            // WarpHome frame is stepped in that case. Then the car's pose and
                            // phase and the full figure list are restored, whatever happened
                            // above.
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
                    // Player 1 and all four cameras return to the start view.
                    sim.LocalPlayers = 1;
                    sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
                    AimLocalCamera(sim, sim.Player.Eye, new Vector3(196f, 41f, 196f), 1);
                    sim.Camera2 = sim.Camera3 = sim.Camera4 = sim.Camera;
                }

                // The per-model renders, hint-pixel checks, contact sheets and split-screen checks
                // run only at the fullhd profile.
                if (profile.Name != "fullhd")
                    continue;

                AuditAllesDicht(sim);
                sim.RestoreFigureCollectionSave(274877906943UL.ToString(CultureInfo.InvariantCulture));
                for (int index = 0; index < figures.Length; index++)
                {
                    Entity figure = figures[index];
                    // Height is the top of the model's highest box times its scale, and the camera
                    // aims at half of that height.
                    float height = figure.Model.Boxes.Max(b => b.Max.Y) * figure.Scale;
                    Vector3 centre = figure.Pos + Vector3.UnitY * height * 0.5f;
                    sim.Entities.Clear();
                    sim.Entities.Add(figure);
                    // Facing is the figure's forward from its yaw, so yaw 0 faces +Z and side is
                    // then +X. The camera sits 5.5 in front, 2.2 to the side, and as high as three
                    // quarters of the figure's height, but at least 1.5.
                    Vector3 facing = new Vector3(MathF.Sin(figure.Yaw), 0f, MathF.Cos(figure.Yaw));
                    Vector3 side = new Vector3(facing.Z, 0f, -facing.X);
                    AimLocalCamera(sim, figure.Pos + facing * 5.5f + side * 2.2f + Vector3.UnitY * Math.Max(1.5f, height * 0.75f), centre, 1);
                    // These frames are rendered without HUD, so only the 3D scene is compared.
                    byte[] withFigure = CaptureSmokeFrame(renderer, sim, surface, folder, "figure-" + index + "-" + figure.Model.Name.Replace(' ', '-'), false);
                    // Exactly one entity must be drawn, with at least 36 vertices per box, which
                    // is 12 triangles for each of its boxes.
                    Check(renderer.EntityDrawCandidateCount == 1 && renderer.EntityBoxVertexCount >= figure.Model.Boxes.Length * 36, "model-" + index + "/real-mesh-vertices");
                    sim.Entities.Clear();
                    byte[] withoutFigure = CaptureSmokeFrame(renderer, sim, surface, folder, null, false);
                    int visiblePixels = 0;
                    // Only the middle half of the frame is compared; at 1920x1080 that is x 480 to
                    // 1439 and y 270 to 809. More than 100 pixels there must differ by a summed
                    // RGB distance above 40.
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
                    // The player stands 2.7 blocks along +X from the figure and looks at its
                    // centre for the number-key tests.
                    sim.Player.Spawn(figure.Pos + Vector3.UnitX * 2.7f);
                    AimLocalCamera(sim, sim.Player.Eye, centre, 1);
                    Placeable selectedBefore = sim.Selected;
                    // Keys 1 to 3 must start actions 0 to 2 without changing the selected item,
                    // opening a screen or entering pointer mode. Pressing the same key again while
                    // its action runs must still be taken by the figure.
                    for (int key = 1; key <= 3; key++)
                    {
                        FinishFigureActions(sim, advanceActions);
                        Check(TryHandleNearbyFigureActionKey(sim, key, 1)
                            && sim.TryGetFigureAction(figure, out figureAction)
                            && figureAction.ActionIndex == key - 1
                            && sim.Selected.Equals(selectedBefore)
                            && UiRouter.Active(sim) == default
                            && !sim.PointerMode,
                            "model-" + index + "/number-key-" + key + "-starts-action-without-mouse-or-hotbar-change");
                        Check(TryHandleNearbyFigureActionKey(sim, key, 1) && sim.Selected.Equals(selectedBefore),
                            "model-" + index + "/busy-key-" + key + "-stays-in-figure-context");
                    }
                    // All actions are finished before the label is read. The label must mention
                    // each number key and the figure's name.
                    FinishFigureActions(sim, advanceActions);
                    string actionLabel = NearbyFigureActionLabel(sim, 1);
                    Check(actionLabel != null && actionLabel.Contains("1 ") && actionLabel.Contains("2 ") && actionLabel.Contains("3 ") && actionLabel.Contains(figure.Model.Name),
                        "model-" + index + "/all-three-number-key-hints");

                    // Hint images are checked for three figures. For a drivable figure, the board
                    // label shares the image with the action label.
                    if (index == 0 || index == 16 || index == 26)
                    {
                        string boardLabel = FigureCatalog.IsDriveable(index) ? BoardableVehicleLabel(sim) : null;
                        byte[] hintImage = BuildInteractHintImage("", 900, 80, out int hintWidth, out int hintHeight, false, false, boardLabel, actionLabel, null, null, null, default(SpaceBody?));
                        renderer.SetInteractHintImage(hintImage, hintWidth, hintHeight);
                        // UpdateInteractHint is private, so it is invoked by reflection before the
                        // frame is captured.
                        typeof(Simulation).GetMethod("UpdateInteractHint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sim, null);
                        byte[] hintFrame = CaptureSmokeFrame(renderer, sim, surface, folder, "keys-" + FigureCatalog.GetSeriesForFigure(index).Id, true);
                        // NDC rectangle in which Item1 and Item3 are left and right and Item2 and
                        // Item4 are bottom and top, as the mapping below uses them.
                        var hintRect = renderer.LastInteractHintRectNdc;
                        Check(hintRect.Item3 > hintRect.Item1 && hintRect.Item4 > hintRect.Item2, "native-hint-" + index + "/real-HUD-rectangle-visible");
                        // The key slot stride is (655 − 44) / 3 = 203 with a board label and (900
                        // − 44) / 3 = 285 without. Slot k covers hint columns 22 + k·stride to 42
                        // + k·stride.
                        int keyStride = ((boardLabel != null ? 655 : 900) - 44) / 3;
                        for (int key = 0; key < 3; key++)
                        {
                            int glyphPixels = 0;
                            int matchedPixels = 0;
                            // Bright pixels in hint rows 45..69 of each 21-pixel-wide key slot
                            // count as glyph pixels.
                            for (int hy = 45; hy < 70; hy++)
                            {
                                for (int hx = 22 + key * keyStride; hx < 43 + key * keyStride; hx++)
                                {
                                    int p = (hy * hintWidth + hx) * 4;
                                    // A pixel is skipped when any channel is below 130 or all
                                    // channels are below 165. For example, (200, 200, 200) is a
                                    // glyph pixel, while (200, 120, 200) is not.
                                    if (Math.Min(hintImage[p], Math.Min(hintImage[p + 1], hintImage[p + 2])) < 130
                                        || Math.Max(hintImage[p], Math.Max(hintImage[p + 1], hintImage[p + 2])) < 165)
                                        continue;
                                    glyphPixels++;
                                    // The centre of the hint pixel is scaled from the hint image
                                    // into the NDC rectangle and then into screen pixels, with y
                                    // flipped because Item4 is the top. For example, with left
                                    // −0.5, right 0.5, width 1920 and hintWidth 900, hx 22 maps to
                                    // 480 + 22.5·960/900 = 504.
                                    int screenX = (int)((hintRect.Item1 + 1f) * profile.Width / 2f + (hx + 0.5f) * (hintRect.Item3 - hintRect.Item1) * profile.Width / (2 * hintWidth));
                                    int screenY = (int)((1f - hintRect.Item4) * profile.Height / 2f + (hy + 0.5f) * (hintRect.Item4 - hintRect.Item2) * profile.Height / (2 * hintHeight));
                                    bool found = false;
                                    // Each glyph pixel is searched for in a 5x5 window. The break
                                    // leaves the dx loop, and the !found condition then stops the
                                    // dy loop.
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
                            // A key passes with more than 10 glyph pixels, at least 75% of which
                            // are found on screen.
                            Check(glyphPixels > 10 && matchedPixels >= glyphPixels * 0.75f,
                                "native-hint-" + index + "/key-" + (key + 1) + "-actual-glyph-pixels=" + matchedPixels + "/" + glyphPixels);
                        }
                        // For a drivable figure, the board label must start with the 🚗 character.
                        if (FigureCatalog.IsDriveable(index))
                            Check(boardLabel?.StartsWith("🚗", StringComparison.Ordinal) ?? false, "Cars-native-hint-shows-X-boarding-and-three-number-actions-together");
                    }

                    // Turning the camera by π must drop the figure context, so number keys go back
                    // to the hotbar. With the album then open, number keys must not reach the
                    // figure either.
                    sim.Camera.Yaw += 3.1415927f;
                    Check(NearbyFigureActionLabel(sim, 1) == null && !TryHandleNearbyFigureActionKey(sim, 1, 1), "model-" + index + "/turning-away-restores-number-hotbar-context");
                    AimLocalCamera(sim, sim.Player.Eye, centre, 1);
                    OpenFigureAlbum(sim);
                    Check(!TryHandleNearbyFigureActionKey(sim, 1, 1), "model-" + index + "/modal-menu-keeps-number-key");
                    AuditAllesDicht(sim);
                    sim.Entities.Clear();
                    sim.Entities.AddRange(figures);
                }

                // One contact sheet per series is built from the saved figure PNGs: 4 columns of
                // 320x300 cells under a 54-pixel title band. The centred square crop is 80% of the
                // frame height; at 1920x1080 that is an 864x864 source from (528, 108), drawn into
                // 292x252.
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
                        int crop = (int)(profile.Height * 0.8f);
                        int left = card % 4 * 320;
                        int top = card / 4 * 300 + 54;
                        graphics.DrawString(figures[index].Model.Name, nameFont, brush, left + 14, top + 2);
                        graphics.DrawImage(shot, new Rectangle(left + 14, top + 34, 292, 252), new Rectangle((profile.Width - crop) / 2, (profile.Height - crop) / 2, crop, crop), GraphicsUnit.Pixel);
                    }
                    sheet.Save(Path.Combine(outputPath, series.Id + "-real-3d-figures.png"), ImageFormat.Png);
                }

                // Split screen: player 1 stays at the start spot while player 2 stands next to
                // figure 16. Key 1 for player 1 must therefore do nothing, and key 2 for player 2
                // must start action index 1.
                sim.LocalPlayers = 4;
                Entity splitFigure = figures[16];
                sim.Player.Spawn(new Vector3(240.5f, 40f, 240.5f));
                sim.Player2.Spawn(splitFigure.Pos + Vector3.UnitX * 2.7f);
                AimLocalCamera(sim, sim.Player2.Eye, splitFigure.Pos + Vector3.UnitY, 2);
                Check(!TryHandleNearbyFigureActionKey(sim, 1, 1)
                    && TryHandleNearbyFigureActionKey(sim, 2, 2)
                    && sim.TryGetFigureAction(splitFigure, out splitAction)
                    && splitAction.ActionIndex == 1,
                    "split-p2-number-key-uses-own-facing-position");
                FinishFigureActions(sim, advanceActions);
                // After that action finishes, player 4 uses key 3 on the same figure from the same
                // spot, and action index 2 is expected.
                sim.Player4.Spawn(splitFigure.Pos + Vector3.UnitX * 2.7f);
                AimLocalCamera(sim, sim.Player4.Eye, splitFigure.Pos + Vector3.UnitY, 4);
                Check(TryHandleNearbyFigureActionKey(sim, 3, 4)
                    && sim.TryGetFigureAction(splitFigure, out splitAction)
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
            // Runs after success and after an exception alike, so the static context never keeps a
            // profile's size.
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

    /// <summary>
    /// Ends every running figure action and its cooldown: the simulation's own action clock is
    /// advanced one second at a time for longer than the longest action plus its 0.6 s cooldown.
    /// </summary>
    private static void FinishFigureActions(Simulation sim, MethodInfo advanceActions)
    {
        // For example, a longest action duration of 4.2 s gives 5 + 1 = 6 one-second advances.
        int seconds = (int)MathF.Ceiling(Models.MaximumFigureActionDuration) + 1;
        for (int second = 0; second < seconds; second++)
            advanceActions.Invoke(sim, new object[] { 1f });
    }

    // ---- Helpers of the figure-series UI self-test ----

    /// <summary>
    /// The pixel rectangle of a local player's view in a frame of width by height: one player gets
    /// the whole frame, four players a 2x2 grid, two players half-height rows, and three players
    /// as in the game window: player 1 across the top half, players 2 and 3 side by side below.
    /// </summary>
    private static Rectangle LocalViewport(Simulation sim, int width, int height, int localPlayer)
    {
        // At 1920x1080 with three players, player 1 gets (0, 0, 1920, 540), player 2 gets (0, 540,
        // 960, 540) and player 3 gets (960, 540, 960, 540). With four players, player 4 gets (960,
        // 540, 960, 540). Lower three-player views keep their number as the slot; the others use
        // number − 1.
        bool lower = sim.LocalPlayers == 3 && localPlayer > 1;
        int columns = sim.LocalPlayers == 4 || lower ? 2 : 1;
        int viewH = sim.LocalPlayers >= 2 ? height / 2 : height;
        int slot = Math.Clamp(localPlayer, 1, 4) - (lower ? 0 : 1);
        return new Rectangle(slot % columns * width / columns, slot / columns * viewH, width / columns, viewH);
    }

    private static Player LocalPlayerEntity(Simulation sim, int localPlayer) => sim.LocalPlayer(localPlayer);

    /// <summary>
    /// Any number other than 2, 3 or 4 maps to player 1's camera, as in SetLocalCamera.
    /// </summary>
    private static Camera LocalCamera(Simulation sim, int localPlayer) => localPlayer switch
    {
        2 => sim.Camera2,
        3 => sim.Camera3,
        4 => sim.Camera4,
        _ => sim.Camera,
    };

    private static void SetLocalCamera(Simulation sim, int localPlayer, Camera camera)
    {
        if (localPlayer == 2) sim.Camera2 = camera;
        else if (localPlayer == 3) sim.Camera3 = camera;
        else if (localPlayer == 4) sim.Camera4 = camera;
        else sim.Camera = camera;
    }

    /// <summary>Puts a local player's camera at eye, looking straight at target.</summary>
    private static void AimLocalCamera(Simulation sim, Vector3 eye, Vector3 target, int localPlayer)
    {
        var camera = LocalCamera(sim, localPlayer);
        var look = target - eye;
        camera.Eye = eye;
        // Yaw is measured from +Z toward +X and pitch upward from the horizontal. For example, a
        // target 3 along +X and 3 up gives yaw π/2 and pitch π/4. The changed camera is written
        // back through SetLocalCamera.
        camera.Yaw = MathF.Atan2(look.X, look.Z);
        camera.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
        SetLocalCamera(sim, localPlayer, camera);
    }

    /// <summary>
    /// A camera is safe when its eye is a finite point and neither the eye nor any point one near
    /// plane away from it along the axes lies inside a solid block, so no terrain is clipped into
    /// the view.
    /// </summary>
    private static bool LocalCameraIsSafe(Simulation sim, int localPlayer)
    {
        var camera = LocalCamera(sim, localPlayer);
        var eye = camera.Eye;
        // Summing the coordinates catches NaN or infinity in any one of them.
        if (!float.IsFinite(eye.X + eye.Y + eye.Z)) return false;
        // Near is at least 0.05, so the six probe points stay off the eye even when Near is zero.
        float near = MathF.Max(0.05f, camera.Near);
        foreach (var offset in new[] { Vector3.Zero, Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ })
        {
            var point = eye + offset * near;
            // Floor maps a point to its block, so a coordinate of −0.2 lies in block −1.
            if (sim.World.IsSolid((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y), (int)MathF.Floor(point.Z))) return false;
        }
        return true;
    }

    /// <summary>
    /// One game frame of 1/60 s in which only the given local player acts: player 1 gets the input
    /// through the main update, any other player through its own update while player 1 idles. As
    /// in the game, gameplay keys are masked while a screen is open and the current settings stay
    /// the ones the menus read.
    /// </summary>
    private static void StepLocalPlayer(Simulation sim, Settings settings, int localPlayer, FrameInput input)
    {
        // KitSettings is static state that the UI reads; it is set before each frame.
        KitSettings = settings;
        // While any screen is active, gameplay keys are removed from the input first.
        if (UiRouter.Active(sim) != ScreenId.None) UiRouter.SuppressGameplayKeys(ref input);
        // The frame delta goes through GameFramePolicy with the LAN state, rather than being used
        // as a raw 1/60.
        float dt = GameFramePolicy.SimulationDelta(1f / 60f, false, sim.LanHostActive || sim.LanClientActive);
        if (localPlayer <= 1)
        {
            sim.Update(input, dt);
            return;
        }
        // The main update still runs, with empty input, and then only the chosen player's update
        // receives the input.
        sim.Update(new FrameInput { HotbarSet = -1 }, dt);
        if (localPlayer == 2) sim.UpdatePlayer2(in input, dt);
        else if (localPlayer == 3) sim.UpdatePlayer3(in input, dt);
        else sim.UpdatePlayer4(in input, dt);
    }

    /// <summary>
    /// Renders the current state in every local view (twice, with the cloud time pinned) and
    /// returns the frame as RGBA; an open collection book is rebuilt first so the frame shows its
    /// current state. With a name the frame is saved as name.png in folder.
    /// </summary>
    private static byte[] CaptureSmokeFrame(WorldRenderer renderer, Simulation sim, OffscreenSurface surface, string folder, string? name, bool hud)
    {
        int width = surface.Width, height = surface.Height;
        // The collection image is rebuilt only for HUD frames in which the collection screen is
        // active.
        if (hud && UiRouter.Active(sim) == ScreenId.Collection)
        {
            var book = BuildCollectionImage(sim, 1010, CollectionHeight(1010), out int bookW, out int bookH);
            renderer.SetCollectionImage(book, bookW, bookH);
        }
        for (int pass = 0; pass < 2; pass++)
        {
            // Cloud time is pinned at 40 on each pass, so the clouds match in frames that are
            // compared.
            renderer.SetCloudTimeForHarness(40f);
            if (sim.LocalPlayers <= 1)
            {
                renderer.RenderPass(surface, sim, hud, 0, 0, width, height, true, true);
                continue;
            }
            // RenderPass reads sim.Camera and sim.Target, so each viewport swaps in its player's
            // camera and target. The finally block restores player 1's camera and target even if
            // rendering throws.
            var camera = sim.Camera;
            var target = sim.Target;
            try
            {
                for (int player = 1; player <= Math.Min(4, sim.LocalPlayers); player++)
                {
                    var view = LocalViewport(sim, width, height, player);
                    sim.Camera = player == 1 ? camera : LocalCamera(sim, player);
                    sim.Target = player switch { 2 => sim.Target2, 3 => sim.Target3, 4 => sim.Target4, _ => target };
                    renderer.RenderPass(surface, sim, hud, view.X, view.Y, view.Width, view.Height, player == 1, player == 1, player);
                }
            }
            finally
            {
                sim.Camera = camera;
                sim.Target = target;
            }
            // The modal overlay is drawn once, over all viewports, after they are rendered.
            if (hud) renderer.RenderModalOverlay(surface, sim);
        }
        // The captured pixels are RGBA with rows of width·4 bytes, so pixel (x, y) starts at
        // (y·width + x)·4, as all indexing here assumes.
        var pixels = surface.Capture();
        if (name != null) SaveRgbaAsPng(pixels, width, height, Path.Combine(folder, name + ".png"));
        return pixels;
    }

    /// <summary>
    /// Where the first-person hand of a local player is drawn: the renderer's hand box (0.15 wide,
    /// 0.68 ahead, 0.4 right and 0.34 below the eye, tilted by the current swing) projected into
    /// that player's view, with a 3 px margin and clipped to the view.
    /// </summary>
    private static Rectangle FirstPersonHandBounds(Simulation sim, int width, int height, int localPlayer)
    {
        var view = LocalViewport(sim, width, height, localPlayer);
        var camera = LocalCamera(sim, localPlayer);
        Vector3 forward = camera.Forward, right = camera.Right;
        // Up is the normalised cross product of forward and right.
        Vector3 up = Vector3.Normalize(Vector3.Cross(forward, right));
        Vector3 centre = camera.Eye + forward * 0.68f + right * 0.4f - up * 0.34f;
        float swing = localPlayer switch { 2 => sim.HandSwing2, 3 => sim.HandSwing3, 4 => sim.HandSwing4, _ => sim.HandSwing };
        // The tilt follows the swing: a swing of 0 or at least 1 gives no tilt, and a swing of 0.5
        // gives the largest tilt, 0.7 rad.
        float tiltAngle = MathF.Sin(MathF.Min(swing, 1f) * MathF.PI) * 0.7f;
        Vector3 tilt = forward * MathF.Cos(tiltAngle) + up * MathF.Sin(tiltAngle);
        Vector3 side = -forward * MathF.Sin(tiltAngle) + up * MathF.Cos(tiltAngle);
        var viewProjection = camera.View * camera.Proj((float)view.Width / Math.Max(1, view.Height));
        float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bit 4 of the corner number picks the right offset, bit 2 the side offset and bit 1
            // the tilt offset, each ±0.075. The eight corners thus span a cube with 0.15 edges.
            var offset = right * ((corner & 4) == 0 ? -0.075f : 0.075f) + side * ((corner & 2) == 0 ? -0.075f : 0.075f) + tilt * ((corner & 1) == 0 ? -0.075f : 0.075f);
            var clip = Vector4.Transform(new Vector4(centre + offset, 1f), viewProjection);
            // Corners behind the camera are skipped. If all of them are, the extents stay infinite
            // and Empty is returned.
            if (clip.W <= 0f) continue;
            // NDC is converted to pixels within the view, with y flipped; NDC x 0 lands on the
            // view's centre column.
            float x = view.Left + (1f + clip.X / clip.W) * view.Width * 0.5f;
            float y = view.Top + (1f - clip.Y / clip.W) * view.Height * 0.5f;
            minX = MathF.Min(minX, x); maxX = MathF.Max(maxX, x);
            minY = MathF.Min(minY, y); maxY = MathF.Max(maxY, y);
        }
        if (!float.IsFinite(minX + maxX + minY + maxY)) return Rectangle.Empty;
        return Rectangle.Intersect(view, Rectangle.FromLTRB((int)MathF.Floor(minX) - 3, (int)MathF.Floor(minY) - 3,
            (int)MathF.Ceiling(maxX) + 3, (int)MathF.Ceiling(maxY) + 3));
    }

    /// <summary>
    /// Pixels whose summed RGB difference exceeds 40, inside the region (clipped to the local
    /// player's view) or, without a region, in that whole view.
    /// </summary>
    private static int CountChangedPixels(byte[] first, byte[] second, Simulation sim, int width, int height, int localPlayer, Rectangle? region)
    {
        var view = LocalViewport(sim, width, height, localPlayer);
        // A region that lies wholly outside the view intersects to nothing and counts 0.
        var bounds = region.HasValue ? Rectangle.Intersect(view, region.Value) : view;
        int changed = 0;
        for (int y = bounds.Top; y < bounds.Bottom; y++)
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                int p = (y * width + x) * 4;
                if (Math.Abs(first[p] - second[p]) + Math.Abs(first[p + 1] - second[p + 1]) + Math.Abs(first[p + 2] - second[p + 2]) > 40)
                    changed++;
            }
        return changed;
    }

    /// <summary>
    /// Saves name-hand-probe.png: the frame with every pixel that the hand changed painted red and
    /// the expected hand rectangle outlined in cyan, within the local player's view.
    /// </summary>
    private static void SaveHandProbe(byte[] withHand, byte[] withoutHand, Simulation sim, int width, int height, int localPlayer, Rectangle hand, string name, string folder)
    {
        var view = LocalViewport(sim, width, height, localPlayer);
        // The marks go on a clone of the array, so withHand itself stays unchanged for the
        // callers' later comparisons.
        var marked = (byte[])withHand.Clone();
        for (int y = view.Top; y < view.Bottom; y++)
            for (int x = view.Left; x < view.Right; x++)
            {
                int p = (y * width + x) * 4;
                if (Math.Abs(withHand[p] - withoutHand[p]) + Math.Abs(withHand[p + 1] - withoutHand[p + 1]) + Math.Abs(withHand[p + 2] - withoutHand[p + 2]) > 40)
                { marked[p] = 255; marked[p + 1] = 0; marked[p + 2] = 0; }
                // The outline is painted after the red mark, so cyan wins where both apply.
                if (hand.Contains(x, y) && (x == hand.Left || x == hand.Right - 1 || y == hand.Top || y == hand.Bottom - 1))
                { marked[p] = 0; marked[p + 1] = 255; marked[p + 2] = 255; }
            }
        SaveRgbaAsPng(marked, width, height, Path.Combine(folder, name + "-hand-probe.png"));
    }

    /// <summary>Builds the open figure album at 1010x760 (which also lists its buttons) and returns its RGBA pixels.</summary>
    private static byte[] RenderFigureAlbumPixels(Simulation sim, Settings settings)
    {
        KitSettings = settings;
        // Building the image also updates the album's button list, which the layout and click
        // checks read.
        return BuildCollectionImage(sim, 1010, CollectionHeight(1010), out _, out _);
    }

    /// <summary>
    /// Clicks an album button where the window shows it: the button's centre is mapped to window
    /// pixels, back through the screen's own hit test, and only a hit on that very button is
    /// invoked. The album is rebuilt afterwards, as the game does on its next frame.
    /// </summary>
    private static bool ClickAlbumButton(Simulation sim, int width, int height, string label)
    {
        if (UiRouter.Active(sim) != ScreenId.Collection) return false;
        var buttons = _infoButtons;
        int imageW = _infoImgW, imageH = _infoImgH;
        var target = buttons.FirstOrDefault(b => b.Label == label);
        // A label with no button, or an album image that has not been built, counts as a failed
        // click.
        if (target == null || imageW <= 0 || imageH <= 0) return false;
        var bounds = MenuScreenBounds(ScreenId.Collection, imageW, imageH, width, height);
        // The button's centre in album pixels is scaled into window pixels within the screen
        // bounds. For example, bounds 1010 wide for a 1010-wide album map 1:1.
        int px = bounds.Left + (int)((target.Rect.Left + target.Rect.Width / 2f) * bounds.Width / imageW);
        int py = bounds.Top + (int)((target.Rect.Top + target.Rect.Height / 2f) * bounds.Height / imageH);
        if (!MenuPointToOverlay(sim, px, py, imageW, imageH, width, height, out int ox, out int oy)) return false;
        var hit = buttons.FirstOrDefault(b => b.Rect.Contains(ox, oy));
        // Only a hit on the same button object counts, so an overlapping button found first in the
        // list makes the click fail.
        if (!ReferenceEquals(hit, target)) return false;
        UiRouter.InvokeButton(sim, KitSettings, target);
        // When the album stays open it is rebuilt, so _infoButtons matches the new selection.
        if (UiRouter.Active(sim) == ScreenId.Collection) BuildCollectionImage(sim, 1010, CollectionHeight(1010), out _, out _);
        return true;
    }

    /// <summary>A card of the series is clickable through the window and selects exactly its figure.</summary>
    private static bool CardHasWindowHitbox(Simulation sim, int width, int height, FigureSeriesDefinition series, int card)
    {
        int figure = series.Start + card;
        return ClickAlbumButton(sim, width, height, Models.WorldFigureNames[figure])
            && PanelStates.GetOrCreateValue(sim).FigureSelection == figure;
    }

    private static bool HasFigureCardButton(UiButton[] buttons, int figure) =>
        buttons.Count(b => b.Label == Models.WorldFigureNames[figure]) == 1;

    /// <summary>
    /// A series with Count 0 passes, because All over no figures is true.
    /// </summary>
    private static bool HasNoFigureCardButtons(UiButton[] buttons, FigureSeriesDefinition series) =>
        Enumerable.Range(series.Start, series.Count).All(figure => buttons.All(b => b.Label != Models.WorldFigureNames[figure]));

    /// <summary>For button index i: whether it overlaps each later button (every pair is tested once).</summary>
    private static IEnumerable<bool> FigureCardOverlaps(UiButton[] buttons, UiButton button, int index) =>
        buttons.Skip(index + 1).Select(other => button.Rect.IntersectsWith(other.Rect));

    /// <summary>
    /// A card portrait reached the window: the album pixels under the portrait's opaque pixels
    /// (1 px border left out) are projected through the modal's NDC rectangle into the frame, and
    /// at least 75% of at least 150 of them must be found there (each channel within 55, in a 5x5
    /// neighbourhood).
    /// </summary>
    private static bool PortraitMatchesFrame(byte[] frame, byte[] album, Bitmap portrait, int cardX, int cardY, RectangleF modalRect, int width)
    {
        // The frame height is derived from the buffer length; for example, 1920·1080·4 bytes at
        // width 1920 gives 1080.
        int height = frame.Length / 4 / Math.Max(1, width);
        int expected = 0, matched = 0;
        for (int py = 1; py < portrait.Height - 1; py++)
            for (int px = 1; px < portrait.Width - 1; px++)
            {
                if (portrait.GetPixel(px, py).A < 250) continue;
                int x = cardX + px, y = cardY + py;
                int source = (y * 1010 + x) * 4;
                expected++;
                // Album pixels are mapped through the modal's NDC rectangle. 2020 and 1520 are
                // twice the 1010x760 album size, because NDC spans 2 units.
                int screenX = (int)((modalRect.Left + 1f) * width / 2f + (x + 0.5f) * modalRect.Width * width / 2020f);
                int screenY = (int)((1f - modalRect.Bottom) * height / 2f + (y + 0.5f) * modalRect.Height * height / 1520f);
                bool found = false;
                for (int dy = -2; dy <= 2 && !found; dy++)
                    for (int dx = -2; dx <= 2 && !found; dx++)
                    {
                        int sx = screenX + dx, sy = screenY + dy;
                        if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
                        int q = (sy * width + sx) * 4;
                        found = Math.Abs(frame[q] - album[source]) <= 55 && Math.Abs(frame[q + 1] - album[source + 1]) <= 55 && Math.Abs(frame[q + 2] - album[source + 2]) <= 55;
                    }
                if (found) matched++;
            }
        // At least 150 opaque pixels are required, so a nearly empty portrait cannot pass.
        return expected >= 150 && matched >= expected * 0.75f;
    }
}
