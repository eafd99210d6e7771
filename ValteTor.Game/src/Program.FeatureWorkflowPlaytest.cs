/*
 * Plays the game's feature workflows end to end in a real generated world with the hardware
 * renderer, writing an OK or FAIL line per check to a text report and saving screenshots for a
 * Full HD and a 5K profile. The run goes through the figure album and search hints, the updates
 * page, natural discovery with two local players, eating cake, meeting every figure of every
 * series with its bonus, a repeat encounter, save and reload, and timed world backups. All steps
 * share one Simulation, so each stage starts from the progress the earlier ones left behind. The
 * updater statics are swapped out first and restored in the finally block. The return value is 0
 * only when no check failed and no exception escaped.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Numerics;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Screenshots and the report file feature-workflow-playtest.txt go under outputDirectory;
    /// screenshots from the profile loops go into one subfolder per profile name.
    /// </summary>
    private static int RunFeatureWorkflowPlaytest(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        int checks = 0, failures = 0;
        // Spaces are trimmed first and surrounding quotes second, so a pasted value like "
        // \"out\" " still works; a relative path is resolved against the current directory.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var report = new StringBuilder();

        // Every check adds one to checks, and a false condition also adds one to failures; the
        // catch block below adds to failures as well, so a crash makes the exit code 1.
        void Check(bool condition, string label)
        {
            checks++;
            report.AppendLine((condition ? "OK " : "FAIL ") + label);
            if (!condition) failures++;
        }

        // The updater, its cancellation source and the probe snapshot are kept here so the finally
        // block can restore them after the updates page has run a real check.
        FunCraftUpdater? preservedUpdater = _inAppUpdater;
        CancellationTokenSource? preservedUpdateCancellation = _updateCancellation;
        var preservedUpdateProbeSnapshot = _updateUiProbeSnapshot;
        try
        {
            // Cleared so the updater state read later comes only from what this run starts;
            // anything created in their place is disposed in the finally block.
            _inAppUpdater = null;
            _updateCancellation = null;
            _updateUiProbeSnapshot = null;
            using var device = new GraphicsDevice(new TextureAtlas(1, WorldEdition.Classic), false);
            using var renderer = new WorldRenderer(device)
            {
                ShowFirstPersonHand = false,
                FarBoats = false
            };
            // A software WARP device counts as one failure, but the run goes on and still captures
            // screenshots.
            Check(!device.IsWarp, "hardware-d3d11");

            var settings = new Settings();
            // The arguments are the world seed and the world height, as the reload below rebuilds
            // them from WorldSeed and World.Height; the flags turn off the welcome screen, distant
            // terrain and extra HUD hints.
            var sim = new Simulation(20261011, 96, 1)
            {
                WelcomeOpen = false,
                DistantTerrain = false,
                DiscoveryHelperEnabled = false,
                HudControlsHintEnabled = false,
                HudEssentialsMode = true
            };
            // Also called before the later screen sequences and on the reloaded world.
            AuditAllesDicht(sim);
            // Clear weather is forced and locked, and the time of day is fixed at 0.5, so
            // screenshots from different runs are comparable.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            // One 60 Hz frame runs before anything is checked, so the figure checks read a world
            // that has been updated once.
            sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
            // Figures are indexed 0 to 37; the 38-bit masks checked near the end use the same
            // count.
            Check(Enumerable.Range(0, 38).All(index => sim.FigureEntity(index) is not null),
                "generated-world-all-38-figures-exist-through-normal-startup");
            // The argument -1 is the local index passed throughout this run for the main player's
            // personal card.
            Check(sim.FigureFoundMaskForLocal(-1) == 0, "fresh-world-personal-card-starts-unfound");

            // Of figures 0 to 15 without 3, 4 and 5, the one whose yaw is nearest π wins; a
            // missing figure counts as yaw 0, so its distance is π. For yaws 3.0 and 3.3 the
            // distances are 0.14 and 0.16, so the first wins; ties keep the lower index because
            // OrderBy is stable.
            int firstOverallFigure = Enumerable.Range(0, 16)
                .Where(index => index is < 3 or > 5)
                .OrderBy(index => MathF.Abs((sim.FigureEntity(index)?.Yaw ?? 0f) - MathF.PI))
                .First();
            // The null-forgiving operator relies on the all-38-exist check above; if it failed, a
            // later dereference throws and lands in the catch.
            Entity firstOverallEntity = sim.FigureEntity(firstOverallFigure)!;
            // Stored before any respawn; it is reused as the hover point for screenshots and as
            // player 2's spawn.
            Vector3 generatedSpawn = sim.Player.Position;
            // The eye voxel is found by flooring each eye coordinate, so an eye at (10.7, 36.2,
            // -0.3) reads block (10, 36, -1).
            report.AppendLine($"generated-spawn={sim.SpawnPos}; initial-player-feet={generatedSpawn}; sea-top=35; " +
                              $"eye-voxel={sim.World.Get((int)MathF.Floor(sim.Player.Eye.X), (int)MathF.Floor(sim.Player.Eye.Y), (int)MathF.Floor(sim.Player.Eye.Z))}; " +
                              $"submerged={sim.IsSubmerged}; clearing-floor={sim.Gen.ClearY}");

            // Each profile is a folder name, a surface width and height, and the DPI passed as the
            // last argument to SetUiViewportContext.
            var profiles = new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) };

            // The player's camera looks from their eyes at the point.
            void LookAt(Vector3 point)
            {
                var look = point - sim.Player.Eye;
                sim.Camera.Eye = sim.Player.Eye;
                // Yaw is measured from +Z toward +X, so looking along +Z gives yaw 0; a look
                // vector of (0, 1, 1) gives yaw 0 and pitch π/4.
                sim.Camera.Yaw = MathF.Atan2(look.X, look.Z);
                // The horizontal length is kept at 0.001 or more, so a target straight above or
                // below still gives a pitch near ±π/2.
                sim.Camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.001f, new Vector2(look.X, look.Z).Length()));
            }

            // Walks up to the figure the ordinary way: the player is put on one of sixteen spots
            // 2.8 m around it where they can stand, looks at it and plays one frame; true when
            // the figure's own count for this player then equals the expected count.
            bool MeetFigureNaturally(int figure, int expectedCount)
            {
                // Attempt n places the player at angle n·π/8, so attempt 4 puts them at offset (0,
                // 0, 2.8) from the figure.
                for (int attempt = 0; attempt < 16; attempt++)
                {
                    // The figure is read again on every attempt because a simulation frame can
                    // move it.
                    var actor = sim.FigureEntity(figure);
                    if (actor is null) return false;
                    float angle = attempt * MathF.PI / 8f;
                    sim.Player.Spawn(actor.Pos + new Vector3(MathF.Cos(angle) * 2.8f, 0f, MathF.Sin(angle) * 2.8f));
                    sim.Player.Flying = false;
                    LookAt(actor.Pos + Vector3.UnitY);
                    // Spots where the player cannot stand are skipped without running a frame, so
                    // blocked spots never count as a meeting.
                    if (!sim.Player.CanStand(sim.World)) continue;
                    sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
                    // An exact match is required, so a meeting that adds two encounters fails
                    // here.
                    if (sim.FigureEncounterCountForLocal(figure, -1) == expectedCount) return true;
                }
                return false;
            }

            // A photo of where a series' figures live: a camera 14 m back and 9 m up from the
            // middle of the series' figures looks at them; saved as 08-series-figuren.png. The
            // check is that every figure of the series is on this player's card and that the
            // renderer really drew figures there.
            void CaptureBeachRowBoardwalk(Simulation world, FigureSeriesDefinition series, Action<bool, string> check)
            {
                // Indices without an entity are dropped; if none remain, one failure is recorded
                // and no photo is taken.
                var actors = Enumerable.Range(series.Start, series.Count).Select(world.FigureEntity).Where(e => e is not null).ToArray();
                if (actors.Length == 0) { check(false, $"natural-series/{series.Id}/figures-in-the-world"); return; }
                // The average position of the figures is found, so a series of two figures at x 0
                // and x 10 is framed around x 5.
                var middle = actors.Aggregate(Vector3.Zero, (sum, e) => sum + e!.Pos) / actors.Length;
                var view = Camera.Default;
                view.Far = 96f;
                // The camera is placed toward −Z of the centre, so it looks toward +Z at a point 1
                // m above the centre.
                view.Eye = middle + new Vector3(0f, 9f, -14f);
                var look = middle + Vector3.UnitY - view.Eye;
                view.Yaw = MathF.Atan2(look.X, look.Z);
                view.Pitch = MathF.Atan2(look.Y, new Vector2(look.X, look.Z).Length());
                // The world's camera is put back in the finally block, so a render exception
                // leaves the caller's view as it was.
                var saved = world.Camera;
                using var photo = new OffscreenSurface(device, 1920, 1080);
                world.Camera = view;
                try
                {
                    // The photo always uses 1920×1080 at 96 DPI; each profile loop sets its own
                    // viewport context again before drawing.
                    WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
                    renderer.Prewarm(world.World, view.Eye, view.Far);
                    // The saved image comes from the second pass; the cloud time is pinned before
                    // each pass so both passes draw the same sky.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        renderer.SetCloudTimeForHarness(40f);
                        renderer.RenderPass(photo, world, false, 0, 0, 1920, 1080, true, true);
                    }
                }
                finally { world.Camera = saved; }
                // Series photos go into the top-level output folder, not a profile subfolder.
                SaveRgbaAsPng(photo.Capture(), 1920, 1080, Path.Combine(directory, "08-" + series.Id + "-figuren.png"));
                // EntityDrawCandidateCount is read after the last pass, so it counts what that
                // pass drew.
                check(Enumerable.Range(series.Start, series.Count).All(i => world.IsFigureFoundForLocal(i, -1)) && renderer.EntityDrawCandidateCount > 0,
                    $"natural-series/{series.Id}/all-met-and-drawn-where-they-live ({renderer.EntityDrawCandidateCount} drawn)");
            }
            foreach (var profile in profiles)
            {
                string folderProfile = Path.Combine(directory, profile.Item1);
                Directory.CreateDirectory(folderProfile);
                // Not declared with using; the finally block below disposes it after the nested
                // helpers are done with it.
                var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                try
                {
                    // Builds the open screen and every HUD picture the player sees, then draws the
                    // frame into this profile's surface (twice, cloud time pinned).
                    void Render()
                    {
                        // Screen images are built only while a screen is open; otherwise only the
                        // world and HUD pictures are drawn.
                        if (UiRouter.Active(sim) != ScreenId.None)
                        {
                            var screen = BuildActiveScreenImage(sim, settings, out int w, out int h);
                            SetActiveScreenImage(renderer, UiRouter.Active(sim), screen, w, h);
                        }
                        // The compass image is replaced only while a figure target exists, and a
                        // null collection hint leaves the earlier hint image in place.
                        if (sim.HasFigureTarget)
                            renderer.SetCompassStatusImage(BuildFigureNavigationImage(sim, out int nw, out int nh), nw, nh);
                        var hint = BuildCollectionHintImage(sim, out int hw, out int hh);
                        if (hint != null) renderer.SetCollectionHintImage(hint, hw, hh);
                        renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                        for (int pass = 0; pass < 2; pass++)
                        {
                            renderer.SetCloudTimeForHarness(40f);
                            renderer.RenderPass(surface, sim, true, 0, 0, profile.Item2, profile.Item3, true, true);
                        }
                    }

                    // Clicks the open screen's button with this label where the window shows it:
                    // its centre is mapped to window pixels and back through the screen's hit test,
                    // and only a hit on that button is invoked.
                    bool ClickHudLabel(string label)
                    {
                        var active = UiRouter.Active(sim);
                        // Fails when the open screen gives no buttons or a zero-sized image, which
                        // also keeps the divisions below from dividing by zero.
                        if (!PickActiveScreenButtons(sim, out var buttons, out int imageW, out int imageH) || buttons == null || imageW <= 0 || imageH <= 0) return false;
                        var button = buttons.FirstOrDefault(b => b.Label == label && b.OnClick != null);
                        if (button == null) return false;
                        var bounds = MenuScreenBounds(active, imageW, imageH, profile.Item2, profile.Item3);
                        // The button centre is scaled from image pixels to window pixels: a button
                        // from 100 to 300 in a 1000-wide image, inside bounds starting at 460 with
                        // width 2000, lands at 460 + 200·2 = 860.
                        int px = bounds.Left + (int)((button.Rect.Left + button.Rect.Width / 2f) * bounds.Width / imageW);
                        int py = bounds.Top + (int)((button.Rect.Top + button.Rect.Height / 2f) * bounds.Height / imageH);
                        // The window point is mapped back into image space, and the first button
                        // under it must be this same button, so the click fails if the mapping
                        // disagrees or another button covers it.
                        if (!MenuPointToOverlay(sim, px, py, imageW, imageH, profile.Item2, profile.Item3, out int ox, out int oy)) return false;
                        if (!ReferenceEquals(buttons.FirstOrDefault(b => b.Rect.Contains(ox, oy)), button)) return false;
                        UiRouter.InvokeButton(sim, settings, button);
                        return true;
                    }

                    // Draws the current frame and saves it as name.png in the profile's folder.
                    void Capture(string name, (string, int, int, int) shotProfile, OffscreenSurface target)
                    {
                        Render();
                        SaveRgbaAsPng(target.Capture(), shotProfile.Item2, shotProfile.Item3, Path.Combine(directory, shotProfile.Item1, name + ".png"));
                    }

                    // Screen size and DPI come from the profile, and the UI scale is reset to 1 so
                    // both profiles lay out the HUD the same way.
                    WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3,
                        profile.Item4);
                    WorldRenderer.UiScale = 1f;
                    // The player hovers 4 m above the generated spawn while flying, so these
                    // screenshots show the HUD over the world around the spawn.
                    sim.Player.Spawn(generatedSpawn + Vector3.UnitY * 4f);
                    sim.Player.Flying = true;
                    AuditAllesDicht(sim);
                    OpenFigureAlbum(sim);
                    SelectFigureAlbumSeries(sim, FigureSeries.Disney);
                    // The album is drawn once before the click, so the click works on the screen
                    // in its drawn state.
                    Render();
                    Check(ClickHudLabel(Models.WorldFigureNames[firstOverallFigure]),
                        $"{profile.Item1}/select-real-generated-figure-card");
                    Render();
                    Capture("01-onbekende-figuur-en-zoekhint", profile, surface);
                    // Searching from a card must close the album and leave a target that gives
                    // only a region hint, not an exact position.
                    Check(ClickHudLabel("Zoek deze figuur") && sim.HasFigureTarget &&
                          !sim.FigureTargetIsExact && UiRouter.Active(sim) == ScreenId.None,
                        $"{profile.Item1}/normal-card-search-resumes-world-with-region-hint");

                    // The camera faces the waypoint when there is one and the figure otherwise, so
                    // the arrow and distance hints are drawn toward the goal.
                    LookAt(sim.Waypoint ?? firstOverallEntity.Pos);
                    int elapsed = 0;
                    // Each entry gives the second to stop at and whether the arrow and the
                    // distance should then be visible; between stops the world runs in 0.25 s
                    // frames.
                    foreach (var (nextSeconds, expectArrow, expectDistance) in new[]
                             {
                                 (0, true, true), (5, false, true), (15, false, false),
                                 (30, false, true), (35, true, true)
                             })
                    {
                        // Four frames make one second, so the step from 5 s to 15 s runs frames 20
                        // to 39 of 0.25 s each.
                        for (int frame = elapsed * 4; frame < nextSeconds * 4; frame++)
                            sim.Update(new FrameInput { HotbarSet = -1 }, 0.25f);
                        elapsed = nextSeconds;
                        LookAt(sim.Waypoint ?? firstOverallEntity.Pos);
                        Capture($"02-zoektocht-{nextSeconds:00}s", profile, surface);
                        // The > comparison binds tighter than ==, so the text check reads as
                        // (Length > 0) == expectDistance.
                        Check(sim.HasFigureTarget && sim.FigureSearchArrowVisible == expectArrow &&
                                  sim.FigureSearchDistanceVisible == expectDistance &&
                                  sim.FigureTargetDistanceText.Length > 0 == expectDistance,
                            $"{profile.Item1}/normal-world-frames-search-cadence/{nextSeconds}s");
                        // This reads what the renderer drew in the last Capture, not just the
                        // simulation flag, so a hidden arrow that still gets drawn fails.
                        Check(renderer.LastHudCompassArrowCount == (expectArrow ? 1 : 0),
                            $"{profile.Item1}/actual-rendered-search-arrow/{nextSeconds}s");
                        // The hints must stay while the personal mask stays 0, so following a
                        // figure never unlocks it.
                        Check(!string.IsNullOrEmpty(sim.FigureTargetAreaName) &&
                              !string.IsNullOrEmpty(sim.FigureTargetHint) &&
                              sim.FigureFoundMaskForLocal(-1) == 0,
                            $"{profile.Item1}/area-and-recognition-hints-remain-without-unlocking/{nextSeconds}s");
                    }
                    // The hunt is stopped here; the discovery stage below starts a new one with
                    // FollowFigure.
                    sim.StopFigureHunt();
                    // Only the Full HD profile sends the real update request; the 5K profile only
                    // captures the page and leaves it.
                    if (profile.Item1 == "fullhd")
                    {
                        OpenUpdatesPage(sim);
                        var initialUpdatePage = BuildPauseImage(sim, 1100, PauseHeight(sim), out int initialW, out int initialH);
                        renderer.SetPauseImage(initialUpdatePage, initialW, initialH);
                        Capture("03-bijwerken-geen-automatische-download", profile, surface);
                        // The page has just opened, so the phase must still be Idle: opening it
                        // alone must not contact the server.
                        Check(InAppUpdater.Snapshot.Phase == FunCraftUpdatePhase.Idle,
                            "manual-updates-opening-menu-does-not-check-server");
                        Check(ClickHudLabel("Zoek updates"),
                            "manual-updates-actual-button-starts-production-check");
                        var updateWatch = Stopwatch.StartNew();
                        // Polls every 25 ms for up to 45 s; a check still running after that fails
                        // the next check, because Checking is neither Current nor Available.
                        while (InAppUpdater.Snapshot.Phase == FunCraftUpdatePhase.Checking &&
                               updateWatch.Elapsed.TotalSeconds < 45)
                            Thread.Sleep(25);
                        FunCraftUpdateSnapshot updateResult = InAppUpdater.Snapshot;
                        report.AppendLine($"public-update-result={updateResult.Phase}; " +
                                          $"version={updateResult.AvailableVersion}; " +
                                          $"status={updateResult.Status}");
                        // AvailableVersion must parse as a Version even when the result is
                        // Current.
                        Check(updateResult.Phase is FunCraftUpdatePhase.Current or FunCraftUpdatePhase.Available &&
                              Version.TryParse(updateResult.AvailableVersion, out _),
                            "manual-updates-real-public-version-check-completes-without-download");
                        var updatePage = BuildPauseImage(sim, 1100, PauseHeight(sim), out int updateW, out int updateH);
                        renderer.SetPauseImage(updatePage, updateW, updateH);
                        Capture("04-bijwerken-echte-serveruitslag", profile, surface);
                        Check(ClickHudLabel("Verder spelen") && UiRouter.Active(sim) == ScreenId.None,
                            "manual-updates-continue-playing-after-real-request");
                    }
                    else
                    {
                        OpenUpdatesPage(sim);
                        var updatePage = BuildPauseImage(sim, 1100, PauseHeight(sim), out int updateW, out int updateH);
                        renderer.SetPauseImage(updatePage, updateW, updateH);
                        Capture("04-bijwerken-echte-serveruitslag", profile, surface);
                        // The click result is not checked here; this profile only needs the page
                        // closed.
                        ClickHudLabel("Verder spelen");
                    }
                }
                finally
                {
                    surface?.Dispose();
                }
            }

            // With two local players, the check below compares player 2's card with the world's
            // progress after the main player finds a figure.
            sim.LocalPlayers = 2;
            sim.Player2.Spawn(generatedSpawn);
            sim.Player2.Flying = true;
            Check(sim.FollowFigure(firstOverallFigure) && sim.HasFigureTarget,
                "generated-world-real-search-still-active-before-natural-personal-discovery");
            bool actualProximityUnlocked = false;
            // Uses the same sixteen-spot ring as MeetFigureNaturally but stops at the first frame
            // that marks the figure found.
            for (int attempt = 0; attempt < 16 && !actualProximityUnlocked; attempt++)
            {
                firstOverallEntity = sim.FigureEntity(firstOverallFigure)!;
                float angle = attempt * MathF.PI / 8f;
                sim.Player.Spawn(firstOverallEntity.Pos +
                                 new Vector3(MathF.Cos(angle) * 2.8f, 0f,
                                     MathF.Sin(angle) * 2.8f));
                sim.Player.Flying = false;
                LookAt(firstOverallEntity.Pos + Vector3.UnitY);
                if (sim.Player.CanStand(sim.World))
                {
                    sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
                    actualProximityUnlocked = sim.IsFigureFoundForLocal(firstOverallFigure, -1);
                }
            }
            // Exactly one encounter must be counted, so one proximity frame must not count the
            // figure twice.
            Check(actualProximityUnlocked && sim.FigureEncounterCountForLocal(firstOverallFigure, -1) == 1,
                "generated-world-natural-proximity-unlocks-own-card-exactly-once");
            // Index 2 is player 2's card, which must stay unfound while the world-wide found flag
            // is set.
            Check(!sim.IsFigureFoundForLocal(firstOverallFigure, 2) && sim.IsFigureFound(firstOverallFigure),
                "generated-world-second-player-card-stays-unfound-while-world-progress-updates");
            // A find must clear both the target and the waypoint and name the figure in the toast
            // title.
            Check(!sim.HasFigureTarget && !sim.Waypoint.HasValue &&
                  sim.LastFigureFoundTitle.Contains(Models.WorldFigureNames[firstOverallFigure], StringComparison.Ordinal),
                "generated-world-personal-discovery-has-named-toast-and-no-automatic-next-search");

            sim.LocalPlayers = 1;
            foreach (var profile in profiles)
            {
                string folderProfile = Path.Combine(directory, profile.Item1);
                using var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3,
                    profile.Item4);
                AuditAllesDicht(sim);
                OpenFigureAlbum(sim);
                SelectFigureAlbumSeries(sim, FigureSeries.Disney);
                // The album selection is set straight in the panel state instead of clicking, so
                // the card of the figure just found is shown.
                PanelStates.GetOrCreateValue(sim).FigureSelection = firstOverallFigure;
                var collection = BuildCollectionImage(sim, 1010, 760, out int collectionW, out int collectionH);
                renderer.SetCollectionImage(collection, collectionW, collectionH);
                var hint = BuildCollectionHintImage(sim, out int hintW, out int hintH);
                renderer.SetCollectionHintImage(hint, hintW, hintH);
                // A single pass with no Prewarm; the final argument 0 is passed the same way in
                // the later single-pass captures.
                renderer.RenderPass(surface, sim, true, 0, 0, profile.Item2, profile.Item3, true, true, 0);
                SaveRgbaAsPng(surface.Capture(), profile.Item2, profile.Item3,
                    Path.Combine(folderProfile, "05-natuurlijke-vondst-op-eigen-spaarkaart.png"));
                // The card label is compared exactly, with its check mark and encounter count of
                // 1.
                Check(FigureEncounterCardText(sim, firstOverallFigure) == "✓ Gevonden · 1×",
                    $"{profile.Item1}/real-discovery-reaches-personal-album-label");

                UiRouter.ResumeGameplay(sim);
                // An 11×11 patch from 215 to 225 gets grass at y 79 and air from 80 to 84, with a
                // cake at its centre, so the aim is not blocked and each profile starts with a
                // whole cake.
                sim.World.EnsureArea(215, 215, 225, 225);
                for (int x = 215; x <= 225; x++)
                    for (int z = 215; z <= 225; z++)
                        for (int yy = 79; yy <= 84; yy++)
                        {
                            sim.World.Set(x, yy, z, yy == 79 ? BlockType.Grass : BlockType.Air);
                        }
                sim.World.Set(220, 80, 220, BlockType.Cake);
                // Build assist is off and no crafted item is selected, so a right-click has
                // nothing other than the cake to act on.
                sim.BuildAssistEnabled = false;
                sim.SelectedCraftedId = -1;
                // The player stands 3 m from the cake on the −Z side and looks at a point 0.4 m
                // above the cake block's base.
                sim.Player.Spawn(new Vector3(220.5f, 80f, 217.5f));
                sim.Player.Flying = false;
                LookAt(new Vector3(220.5f, 80.4f, 220.5f));
                // The ray is cast before clicking, so a failed bite can be told apart from a
                // camera that misses the cake.
                var castAtCake = VoxelRay.Cast(sim.World, sim.Camera.Eye, sim.Camera.Forward, sim.Reach);
                Check(castAtCake.Hit && castAtCake.Block == BlockType.Cake,
                    $"{profile.Item1}/normal-camera-really-aims-at-cake");
                int eatenPlacesBefore = sim.PlaceCount;
                int eatenCountBefore = sim.CakeBites;
                // The hotbar is set to the cake's placeable slot, so eating must win over placing
                // a cake; after one bite the cake must have 5 portions, one more bite must be
                // counted, the place count must not change and the cell next to the hit face must
                // stay air.
                sim.Update(new FrameInput
                {
                    Place = true,
                    HotbarSet = PlaceableRegistry.IndexOfBlock(BlockType.Cake)
                }, 1f / 60f);
                Check(CakeEating.Portions(sim.World.Get(220, 80, 220)) == 5 &&
                          sim.CakeBites == eatenCountBefore + 1 &&
                          sim.PlaceCount == eatenPlacesBefore &&
                          sim.World.Get(castAtCake.NX, castAtCake.NY, castAtCake.NZ) == BlockType.Air,
                    $"{profile.Item1}/actual-rightclick-eats-six-to-five-without-adjacent-gold-block");
                // A second right-click on the very next frame must change nothing: portions, bites
                // and placements all stay as after the first bite.
                sim.Update(new FrameInput { Place = true, HotbarSet = -1 },
                    1f / 60f);
                Check(CakeEating.Portions(sim.World.Get(220, 80, 220)) == 5 &&
                          sim.CakeBites == eatenCountBefore + 1 &&
                          sim.PlaceCount == eatenPlacesBefore &&
                          sim.World.Get(castAtCake.NX, castAtCake.NY, castAtCake.NZ) == BlockType.Air,
                    $"{profile.Item1}/rapid-second-rightclick-is-cooldown-not-unintended-building");
                string? eatHint = CakeContextHintLabel(sim, 1);
                // The hint must mention the 5 remaining portions and the Rechtsklik control.
                Check(eatHint?.Contains("5", StringComparison.Ordinal) == true &&
                          eatHint.Contains("Rechtsklik", StringComparison.Ordinal),
                    $"{profile.Item1}/remaining-cake-parts-and-eating-button-explained");
                // chipW and chipH are reused as out variables for all three HUD chips, so each Set
                // call gets the size of the image built just before it.
                renderer.SetInteractHintImage(
                    BuildInteractHintImage(sim.InteractHint, 900, 80, out int chipW, out int chipH, false, false,
                        cakeHintLabel: eatHint),
                    chipW, chipH);
                renderer.SetSelectedItemImage(1,
                    BuildSelectedItemHudImage(sim.Selected, sim.HotbarIndex, 1,
                        out chipW, out chipH),
                    chipW, chipH);
                renderer.SetMessageImage(BuildMessageToastImage(sim.LastCraft, out chipW, out chipH), chipW, chipH,
                    fromModal: false);
                renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                renderer.RenderPass(surface, sim, true, 0, 0, profile.Item2, profile.Item3, true, true, 0);
                SaveRgbaAsPng(surface.Capture(), profile.Item2, profile.Item3,
                    Path.Combine(folderProfile, "06-echte-rechtsklik-taart-nog-vijf-stukken.png"));
                // Advances 0.5 s of game time (25 frames of 0.02 s) before the next profile
                // rebuilds the patch and bites again.
                for (int frame = 0; frame < 25; frame++)
                    sim.Update(new FrameInput { HotbarSet = -1 }, 0.02f);
            }

            report.AppendLine("complete-card-fixture=avatar-relocation-only; generated-actors-unchanged; " +
                              "no-found-mask-or-event-injection");

            // Series are played in catalog order; a figure found earlier, such as the first
            // figure, is left out of its series list.
            foreach (var series in FigureCatalog.Series)
            {
                sim.SelectFigureSeries(series.Series);
                int[] seriesFigures = Enumerable.Range(series.Start, series.Count)
                    .Where(index => !sim.IsFigureFoundForLocal(index, -1))
                    .ToArray();
                // Each series must begin with no bonus and at least one figure left to find.
                Check(!sim.FigureSeriesBonusGranted(series.Series) && seriesFigures.Length > 0,
                    $"natural-series/{series.Id}/begins-with-unearned-completion-bonus");

                foreach (int figure in seriesFigures)
                {
                    int starsBefore = sim.Stars;
                    Check(sim.FollowFigure(figure), $"natural-series/{series.Id}/real-search-starts/{figure}");
                    // Each figure must be met exactly once, and the meeting must end the search
                    // started just before it.
                    Check(MeetFigureNaturally(figure, 1) && sim.FigureEncounterCountForLocal(figure, -1) == 1 &&
                          !sim.HasFigureTarget,
                        $"natural-series/{series.Id}/normal-proximity-unlocks-and-stops-search/{figure}");
                    // The last figure in the list completes the series, so the bonus check runs
                    // only after it.
                    if (figure == seriesFigures[^1])
                    {
                        report.AppendLine($"natural-series-bonus/{series.Id}; stars-before-last={starsBefore}; " +
                                          $"stars-after={sim.Stars}; " +
                                          $"granted={sim.FigureSeriesBonusGranted(series.Series)}; " +
                                          $"title={sim.LastFigureFoundTitle}");
                        // The stars must rise by exactly FigureCollectionBonusStars, and the toast
                        // title must contain the series bonus title.
                        Check(sim.FigureSeriesComplete(series.Series) &&
                                  sim.FigureSeriesFoundForLocal(series.Series, -1) == series.Count &&
                                  sim.FigureSeriesBonusGranted(series.Series) &&
                                  sim.Stars == starsBefore + sim.FigureCollectionBonusStars &&
                                  sim.LastFigureFoundTitle.Contains(sim.FigureSeriesBonusTitle(series.Series),
                                      StringComparison.Ordinal),
                            $"natural-series/{series.Id}/last-real-find-grants-exactly-ten-stars-and-named-title");
                    }
                }
                // The photo is taken after the series is complete, so all its figures must be on
                // the card.
                CaptureBeachRowBoardwalk(sim, series, Check);
            }
            // (1UL << 38) - 1 sets bits 0 to 37, one per figure, and both the personal and the
            // world mask must equal it.
            Check(sim.FigureFoundMaskForLocal(-1) == ((1UL << 38) - 1) &&
                      sim.FigureFoundMask == ((1UL << 38) - 1) &&
                      Enumerable.Range(0, 38).All(index =>
                          sim.FigureEncounterCountForLocal(index, -1) == 1),
                "natural-world-all-38-personally-met-once-without-forced-unlocks");

            int starsAfterCompletion = sim.Stars;
            // 60 frames of 0.05 s keep the player for 3 s where the last meeting left them; no
            // star or new count may appear.
            for (int settle = 0; settle < 60; settle++)
                sim.Update(new FrameInput { HotbarSet = -1 }, 0.05f);
            Check(sim.Stars == starsAfterCompletion && sim.FigureEncounterCountForLocal(37, -1) == 1,
                "natural-complete-card-staying-near-last-actor-never-repeats-finds-or-bonus");

            const int repeatedFigure = 37;
            Entity repeatedActor = sim.FigureEntity(repeatedFigure)!;
            // 50 m to the side and 12 m up, flying; 64 frames of 0.05 s then spend the 3.2 s away
            // that the report line records.
            sim.Player.Spawn(repeatedActor.Pos + new Vector3(50f, 12f, 0f));
            sim.Player.Flying = true;
            LookAt(repeatedActor.Pos + Vector3.UnitY);
            report.AppendLine($"repeat-encounter/avatar-fixture-relocation/far={sim.Player.Position}; " +
                              $"actor={repeatedActor.Pos}; active-away-seconds=3.2");
            for (int frame = 0; frame < 64; frame++)
                sim.Update(new FrameInput { HotbarSet = -1 }, 0.05f);
            // The return must count a second encounter, with "2e keer" in the title, and the stars
            // must not change, so no bonus is given a second time.
            Check(MeetFigureNaturally(repeatedFigure, 2) &&
                      sim.FigureEncounterCountForLocal(repeatedFigure, -1) == 2 &&
                      sim.LastFigureFoundTitle.Contains("2e keer", StringComparison.Ordinal) &&
                      sim.Stars == starsAfterCompletion,
                "natural-complete-card-real-return-counts-second-encounter-without-any-second-bonus");

            bool allRewardsRetained = FigureCatalog.Series.All(series =>
                sim.FigureSeriesBonusGranted(series.Series));
            Check(allRewardsRetained,
                "natural-complete-card-all-three-rewards-remain-marked-received-after-return");

            string naturalSave = Path.Combine(directory, "naturally-completed-figures.save");
            // The save message is added to the check label, so a failed save shows its reason in
            // the report.
            bool savedNatural = SaveGame.TrySave(sim, naturalSave, out string saveMessage);
            Check(savedNatural, "natural-complete-card-real-save-preserves-progress/" + saveMessage);
            if (savedNatural)
            {
                // A new world is built from the same seed and height, with the visitor identity
                // copied before loading so the personal cards are read for the same player.
                var reloaded = new Simulation(sim.WorldSeed, sim.World.Height, 1)
                {
                    FigureVisitorIdentity = sim.FigureVisitorIdentity
                };
                bool loadedNatural = SaveGame.TryLoad(reloaded, naturalSave, out string loadMessage);
                Check(loadedNatural &&
                          reloaded.FigureFoundMaskForLocal(-1) == ((1UL << 38) - 1) &&
                          reloaded.FigureEncounterCountForLocal(repeatedFigure, -1) == 2 &&
                          reloaded.Stars == starsAfterCompletion &&
                          FigureCatalog.Series.All(series => reloaded.FigureSeriesBonusGranted(series.Series)),
                    "natural-complete-card-real-reload-keeps-all-cards-repeat-count-and-once-only-rewards/" +
                    loadMessage);
                if (loadedNatural)
                {
                    // One frame after loading must give neither a new find nor a reward.
                    AuditAllesDicht(reloaded);
                    reloaded.WelcomeOpen = false;
                    reloaded.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
                    Check(reloaded.Stars == starsAfterCompletion &&
                              reloaded.FigureEncounterCountForLocal(repeatedFigure, -1) == 2,
                        "natural-complete-card-first-frame-after-load-gives-no-extra-find-or-reward");
                }
            }
            // Backups go to their own folder under the output directory, and the session is
            // registered for this simulation.
            string backupRoot = Path.Combine(directory, "isolated-backups");
            string backupSave = Path.Combine(backupRoot, "world.save");
            Directory.CreateDirectory(Path.GetDirectoryName(backupSave)!);
            var backupSession = new WorldBackupSession(backupSave);
            WorldBackupSessions.Add(sim, backupSession);
            // The third Tick argument is true for active play; this first call must write a file
            // at once.
            Check(backupSession.Tick(sim, 0d, true, true),
                "backup-normal-active-game-start-creates-first-real-file");
            backupSession.Refresh();
            int ordinaryBackupCount = backupSession.Entries.Count;
            // 900 s with that argument false are paused time: no file may be written and the
            // countdown must stay at 900.
            backupSession.Tick(sim, 900d, false, true);
            backupSession.Refresh();
            Check(backupSession.Entries.Count == ordinaryBackupCount &&
                      backupSession.SecondsUntilNextBackup == 900d,
                "backup-paused-time-does-not-count-as-playing");
            // 899 active seconds leave 900 − 899 = 1 s on the countdown with no new file.
            for (int activeSecond = 0; activeSecond < 899; activeSecond++)
                backupSession.Tick(sim, 1d, true, true);
            backupSession.Refresh();
            Check(backupSession.Entries.Count == ordinaryBackupCount && backupSession.SecondsUntilNextBackup == 1d,
                "backup-899-active-seconds-no-premature-quarter-hour-file");
            // The 900th active second must write the file.
            Check(backupSession.Tick(sim, 1d, true, true), "backup-900-active-seconds-triggers-real-compressed-save");
            backupSession.Refresh();
            // Only one entry may be Ordinary, so the file written at the start is of a different
            // reason; the countdown must be back at 900.
            Check(backupSession.Entries.Count == ordinaryBackupCount + 1 &&
                      backupSession.Entries.All(entry => entry.IsValid) &&
                      backupSession.Entries.Count(entry => entry.Reason == WorldBackupReason.Ordinary) == 1 &&
                      backupSession.SecondsUntilNextBackup == 900d,
                "backup-quarter-hour-file-is-usable-and-timer-restarts");

            foreach (var profile in profiles)
            {
                WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3, profile.Item2, profile.Item3, profile.Item4);
                using var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                OpenWorldBackupsPage(sim);
                var backupPage = BuildPauseImage(sim, 1100, PauseHeight(sim), out int backupW, out int backupH);
                renderer.SetPauseImage(backupPage, backupW, backupH);
                // The restore and back-up-now buttons are looked for in _pauseButtons right after
                // the backup page is built.
                Check(_pauseButtons.Any(button => button.Label == "Geselecteerde wereld terugzetten…") &&
                      _pauseButtons.Any(button => button.Label == "Nu een back-up maken"),
                    $"{profile.Item1}/actual-timed-backup-visible-and-restorable-in-game-menu");
                renderer.RenderPass(surface, sim, true, 0, 0, profile.Item2, profile.Item3, true, true, 0);
                SaveRgbaAsPng(surface.Capture(), profile.Item2, profile.Item3,
                    Path.Combine(directory, profile.Item1, "07-echte-kwartierbackup-in-herstelmenu.png"));
                UiRouter.ResumeGameplay(sim);
            }
        }
        catch (Exception ex)
        {
            // An exception counts as one failure; its full text goes to the report and to standard
            // error, and the report is still written after the finally block.
            failures++;
            report.AppendLine("exception=" + ex);
            Console.Error.WriteLine(ex);
        }
        finally
        {
            // Only an updater created during the run is disposed; the saved one is put back as it
            // was.
            if (_inAppUpdater is not null && !ReferenceEquals(_inAppUpdater, preservedUpdater))
                _inAppUpdater.Dispose();
            // The cancellation source still held here is the one set during the run, since the
            // original was cleared at the start, and it is cancelled and disposed before the saved
            // one is restored.
            _updateCancellation?.Cancel();
            _updateCancellation?.Dispose();
            _inAppUpdater = preservedUpdater;
            _updateCancellation = preservedUpdateCancellation;
            _updateUiProbeSnapshot = preservedUpdateProbeSnapshot;
            // The UI viewport context goes back to zero size at 96 DPI, and the UI scale back to
            // 1.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }
        string summary = $"featureWorkflowPlaytest: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}";
        report.AppendLine(summary);
        Console.WriteLine(summary);
        // The report is written as UTF-8 without a byte-order mark, and the exit code is 0 only
        // when failures is 0.
        File.WriteAllText(Path.Combine(directory, "feature-workflow-playtest.txt"), report.ToString(), new UTF8Encoding(false));
        return failures == 0 ? 0 : 1;
    }
}
