/*
 * Renders the in-game update page offscreen and checks it without any network or install step. It
 * renders the HUD and pause menu at two resolutions and with 1, 2 and 4 local players. For each of
 * six update-phase snapshots it checks button layout, the required action labels, and that
 * on-screen pixels match the pause bitmap. It writes PNG captures and a report, and returns 0 only
 * if every check passed. The static probe snapshot and the UI viewport context are overridden
 * during the run and restored in the finally block.
 */
using System.Drawing;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private static int RunUpdatesRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Trims whitespace and then surrounding double quotes, so a quoted path argument resolves;
        // CreateDirectory does nothing if the folder already exists.
        var directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var report = new System.Text.StringBuilder();
        int checks = 0, failures = 0;
        // Records each result instead of throwing, so one failed check does not stop the later
        // ones; every call adds one line to the report.
        void Check(bool ok, string name)
        {
            checks++;
            if (!ok)
                failures++;
            report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
        }
        // Saved because the snapshot loop overwrites this static and the finally block must put it
        // back.
        var previousProbe = _updateUiProbeSnapshot;
        try
        {
            var sim = new Simulation(20261007, 96, 1)
            {
                WelcomeOpen = false,
                DistantTerrain = false
            };
            var settings = new Settings();
            AuditAllesDicht(sim);
            OpenUpdatesPage(sim);
            // Also requires _inAppUpdater to still be null, i.e. opening the page alone created no
            // updater.
            Check(_inAppUpdater == null && sim.PausePage == PausePageIds.Updates && sim.PauseOpen, "open-update-page-is-local-only");
            var current = System.Version.Parse(FunCraftVersion);
            string newer = new Version(current.Major, current.Minor, current.Build, current.Revision + 1).ToString();
            // One snapshot per phase; only Downloading (47) and Ready (100) carry non-zero
            // progress.
            var snapshots = new[]
            {
                new FunCraftUpdateSnapshot(FunCraftUpdatePhase.Idle, FunCraftVersion, "",
                    "Klik op Zoek updates om te controleren of er een nieuwe versie is.", 0, true),
                new FunCraftUpdateSnapshot(FunCraftUpdatePhase.Current, FunCraftVersion, FunCraftVersion,
                    "Je speelt al de nieuwste versie.", 0, true),
                new FunCraftUpdateSnapshot(FunCraftUpdatePhase.Available, FunCraftVersion, newer,
                    "Een nieuwe versie is beschikbaar. Downloaden begint pas als jij kiest.", 0, true),
                new FunCraftUpdateSnapshot(FunCraftUpdatePhase.Downloading, FunCraftVersion, newer,
                    "De nieuwe versie wordt gedownload. Je kunt ondertussen verder spelen.", 47, true),
                new FunCraftUpdateSnapshot(FunCraftUpdatePhase.Ready, FunCraftVersion, newer,
                    "Download gecontroleerd. Je kunt nu opslaan, installeren en herstarten.", 100, true),
                new FunCraftUpdateSnapshot(FunCraftUpdatePhase.Error, FunCraftVersion, newer,
                    "De download kon niet worden gecontroleerd. Je huidige spel blijft bruikbaar.", 0, true)
            };
            using var device = new GraphicsDevice(new TextureAtlas(1));
            using var renderer = new WorldRenderer(device);
            // WARP is Direct3D's software rasterizer, so this check fails when no hardware device
            // was obtained.
            Check(!device.IsWarp, "hardware-d3d");
            renderer.SetMenuButtonImage(BuildHudMenuUpdateImage(true, out int menuW, out int menuH), menuW, menuH);
            renderer.SetResumeButtonImage(BuildHudButtonImage("▶ Doorgaan", null, true, 200, 52, out int resumeW, out int resumeH), resumeW, resumeH);
            // Each tuple is (file-name prefix, width, height, dpi).
            var profiles = new[] { ("fullhd", 1920, 1080, 96), ("5k", 5120, 2880, 192) };
            foreach (var profile in profiles)
            {
                WorldRenderer.SetUiViewportContext(profile.Item2, profile.Item3,
                    profile.Item2, profile.Item3, profile.Item4);
                WorldRenderer.UiScale = 1f;
                using var surface = new OffscreenSurface(device, profile.Item2, profile.Item3);
                void Render()
                {
                    if (sim.LocalPlayers == 1)
                    {
                        renderer.RenderPass(surface, sim, true, 0, 0,
                            profile.Item2, profile.Item3, true, true, 0);
                        return;
                    }
                    // Four players use a 2x2 grid and two players stack full-width halves; e.g.
                    // 1920x1080 with four players puts player 3 at (960, 540) with size 960x540.
                    // The modal overlay is drawn once, after all viewports.
                    int columns = sim.LocalPlayers == 4 ? 2 : 1;
                    for (int player = 0; player < sim.LocalPlayers; player++)
                    {
                        renderer.RenderPass(surface, sim, true,
                            player % columns * (profile.Item2 / columns),
                            player / columns * (profile.Item3 / 2),
                            profile.Item2 / columns, profile.Item3 / 2,
                            player == 0, player == 0, player + 1);
                    }
                    renderer.RenderModalOverlay(surface, sim);
                }
                foreach (int players in new[] { 1, 2, 4 })
                {
                    string view = profile.Item1 + "-p" + players;
                    sim.LocalPlayers = players;
                    AuditAllesDicht(sim);
                    sim.PointerMode = true; Render();
                    (float L, float T, float R, float B) badgeStatic = sim.HudMenuRectNdc;
                    // Probes 90% of the way across the menu rect at its vertical centre; the 25%
                    // probe must miss, so the badge hitbox is confined to the right part, e.g.
                    // L=-1, R=-0.6 hits at -0.64 and misses at -0.9.
                    float badgeX = badgeStatic.L + (badgeStatic.R - badgeStatic.L) * 0.9f;
                    float badgeY = (badgeStatic.T + badgeStatic.B) * 0.5f;
                    Check(badgeStatic.R > badgeStatic.L && HitUpdatesBadge(badgeX, badgeY, badgeStatic) &&
                        !HitUpdatesBadge(badgeStatic.L + (badgeStatic.R - badgeStatic.L) * 0.25f, badgeY, badgeStatic),
                        view + "/static-badge-hitbox");
                    SaveRgbaAsPng(surface.Capture(), profile.Item2, profile.Item3,
                        Path.Combine(directory, view + "-hud-badge.png"));
                    // Clicking the badge must open the Updates pause page and still leave
                    // _inAppUpdater null.
                    Check(TryOpenUpdatesFromHud(sim, badgeX, badgeY) &&
                        sim.PausePage == PausePageIds.Updates &&
                        UiRouter.Active(sim) == ScreenId.Pause && _inAppUpdater == null,
                        view + "/badge-opens-page-without-network");
                    foreach (var snapshot in snapshots)
                    {
                        // BuildPauseImage draws the phase from this probe snapshot, which is how
                        // each phase is shown without a real updater.
                        _updateUiProbeSnapshot = snapshot;
                        byte[] bitmap = BuildPauseImage(sim, 1100, PauseHeight(sim), out int width, out int height);
                        renderer.SetPauseImage(bitmap, width, height);
                        // _pauseButtons is filled by the BuildPauseImage call above, so it must
                        // follow that call; it is copied for the layout checks.
                        var buttons = _pauseButtons!.ToArray();

                        using var probe = new Bitmap(1, 1);
                        using var measure = Graphics.FromImage(probe);
                        // Each label, in its own point size and bold, must fit with 10 px to spare
                        // inside its button rectangle.
                        bool labelsFit = buttons.All(button =>
                        {
                            using var font = new Font(EmojiFontFamily, button.LabelFontPt, FontStyle.Bold);
                            var measured = measure.MeasureString(button.Label, font);
                            return measured.Width <= button.Rect.Width - 10;
                        });
                        // Tests every unordered pair of buttons once; any intersection fails the
                        // layout check.
                        bool overlap = buttons.SelectMany((b, i) => buttons.Skip(i + 1)
                            .Select(other => b.Rect.IntersectsWith(other.Rect))).Any(v => v);
                        Check(labelsFit && !overlap, view + "/" + snapshot.Phase + "/button-layout");
                        // Picks the primary action each phase must expose; an unlisted phase
                        // counts as missing.
                        bool expectedAction = snapshot.Phase switch
                        {
                            FunCraftUpdatePhase.Idle or FunCraftUpdatePhase.Current or FunCraftUpdatePhase.Error =>
                                buttons.Any(b => b.Label == "Zoek updates"),
                            FunCraftUpdatePhase.Available => buttons.Any(b => b.Label == "Download nieuwe versie"),
                            FunCraftUpdatePhase.Downloading => buttons.Any(b => b.Label == "Download annuleren"),
                            FunCraftUpdatePhase.Ready =>
                                buttons.Any(b => b.Label == "Opslaan, installeren en herstarten"),
                            _ => false
                        };
                        Check(expectedAction && buttons.Any(b => b.Label == "← Terug") &&
                            buttons.Any(b => b.Label == "Sluiten"),
                            view + "/" + snapshot.Phase + "/explicit-actions");

                        Render();
                        var pixels = surface.Capture();
                        SaveRgbaAsPng(pixels, profile.Item2, profile.Item3,
                            Path.Combine(directory, view + "-" + snapshot.Phase + ".png"));

                        // NDC -> viewport -> device row, at the frame's edge midpoints.
                        var panel = CenterRect(width, height, profile.Item2, profile.Item3);
                        // Four sample points sit 18 px inside the image's edge midpoints. Each is
                        // scaled from bitmap pixels into the panel's NDC span and then into device
                        // pixels. For example, with Left=-0.5, Width=1, a 1920-wide surface and a
                        // 1100-wide image, x=18 maps to 480+15.7, giving column 495. Rows are
                        // counted from the top via 1 - panel.Bottom, and both coordinates are
                        // clamped to the surface.
                        int matched = 0;
                        foreach ((int imageX, int imageY) in new[] {
                            (18, height / 2), (width - 18, height / 2), (width / 2, 18), (width / 2, height - 18) })
                        {
                            int px = Math.Clamp((int)((panel.Left + 1f) * profile.Item2 / 2f +
                                imageX * panel.Width * profile.Item2 / (2 * width)), 0, profile.Item2 - 1);
                            int py = Math.Clamp((int)((1f - panel.Bottom) * profile.Item3 / 2f +
                                imageY * panel.Height * profile.Item3 / (2 * height)), 0, profile.Item3 - 1);
                            int actual = (py * profile.Item2 + px) * 4;
                            int expected = (imageY * width + imageX) * 4;
                            // Compares only the RGB channels (alpha is ignored), allowing up to 38
                            // difference per channel; all four points must match.
                            if (Enumerable.Range(0, 3).Max(c =>
                                Math.Abs(pixels[actual + c] - bitmap[expected + c])) <= 38)
                                matched++;
                        }
                        Check(matched == 4, view + "/" + snapshot.Phase + "/actual-modal-pixels");
                    }
                    // First throws if the label is absent; the catch below then counts it as a
                    // failure and stops the run.
                    _pauseButtons!.First(b => b.Label == "← Terug").OnClick(sim, settings);
                    Check(sim.PauseOpen && sim.PausePage == PausePageIds.Main,
                        view + "/back-keeps-menu");
                    // Rebuilds _pauseButtons for the Main page so its entry button can be found;
                    // the same rebuild before Sluiten picks up the Updates page buttons.
                    BuildPauseImage(sim, 1100, PauseHeight(sim), out _, out _);
                    _pauseButtons!.First(b => b.Label == "Spel bijwerken").OnClick(sim, settings);
                    Check(sim.PausePage == PausePageIds.Updates && _inAppUpdater == null,
                        view + "/pause-entry-is-local-only");
                    BuildPauseImage(sim, 1100, PauseHeight(sim), out _, out _);
                    _pauseButtons!.First(b => b.Label == "Sluiten").OnClick(sim, settings);
                    Check(UiRouter.Active(sim) == ScreenId.None, view + "/close-resumes-play");
                }
            }
        }
        catch (Exception ex)
        {
            // An exception adds one failure and skips every remaining profile and check.
            failures++;
            report.AppendLine("updatesRenderSmoke=FAIL " + ex);
        }
        finally
        {
            _updateUiProbeSnapshot = previousProbe;
            // Resets the viewport context to zero size at 96 dpi and the scale to 1, so later code
            // does not inherit the last profile.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }
        report.AppendLine($"checks={checks}; failures={failures}; networking=none; installation=none");
        report.AppendLine($"updatesRenderSmoke: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}");
        // Writes UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString(), new System.Text.UTF8Encoding(false));
        Console.WriteLine(report.ToString());
        // Exit code 0 when nothing failed, otherwise 1.
        return failures == 0 ? 0 : 1;
    }
}
