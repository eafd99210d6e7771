/*
 * Copies persisted Settings onto a live Simulation and copies the simulation-only rows back into
 * Settings so they are saved. It also provides small helpers: ASCII-only title text, a lowercase
 * name for the open UI screen, and checks for whether the mouse should be free and whether a
 * shortcut key applies. MouseTest runs three GameForm mouse self-tests in a console, prints their
 * logs and returns a process exit code.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Apply every persisted <see cref="Settings"/> value onto a live
    /// <see cref="Simulation"/>.
    /// </summary>
    static void ApplyPersistentSettingsToSim(Simulation sim, Settings settings)
    {
        sim.FigureVisitorIdentity = settings.FigureVisitorIdentity;
        sim.SyncSettingsSelectors(settings);
        // Degrees to radians, e.g. 90° gives 90 × π/180 ≈ 1.571.
        sim.BaseFovRad = settings.FovDeg * (MathF.PI / 180f);
        sim.MusicEnabled = settings.MusicEnabled;
        sim.SoundEnabled = settings.SoundEnabled;
        sim.DiscoveryHelperEnabled = settings.DiscoveryHelperEnabled;
        sim.CompassEnabled = settings.CompassEnabled;
        sim.HudEssentialsMode = settings.HudEssentialsMode;
        sim.HudInventoryEnabled = settings.HudInventoryEnabled;
        sim.HudQuestTrackerEnabled = settings.HudQuestTrackerEnabled;
        sim.HudMinimapEnabled = settings.HudMinimapEnabled;
        // Meshes are invalidated only when the static flag actually changes, so reapplying
        // identical settings does not force every chunk mesh to rebuild. If sim.World is null, the
        // flag is still updated but nothing is invalidated.
        if (ChunkMesher.LightEffectsEnabled != settings.LightEffectsEnabled)
        {
            ChunkMesher.LightEffectsEnabled = settings.LightEffectsEnabled;
            sim.World?.InvalidateAllMeshes();
        }
        sim.HudScoreBadgeEnabled = settings.HudScoreBadgeEnabled;
        sim.HudControlsHintEnabled = settings.HudControlsHintEnabled;
        sim.DistantTerrain = settings.DistantTerrain;
        sim.RdpMouseMode = settings.RdpMouseMode;
        sim.ReducedMotion = settings.ReducedMotion;
        sim.HeadBobEnabled = settings.HeadBob;
        sim.HighContrastUi = settings.HighContrastUi;
        // The high-contrast value is also kept in program-level state alongside the simulation's
        // copy.
        _uiHighContrast = settings.HighContrastUi;

        FootCameraPreference.Apply(settings, sim);
        // Stored as KitSettings after the foot camera preference has been applied from it.
        KitSettings = settings;

        sim.ChristmasMode = Settings.NormaliseChristmasMode(settings.ChristmasMode);
        // Snow is held to 0..3, so 5 becomes 3 and -1 becomes 0.
        sim.ChristmasSnow = Math.Clamp(settings.ChristmasSnow, 0, 3);
        sim.ChristmasLights = settings.ChristmasLights;
    }

    /// <summary>
    /// The settings page's rows that it sets on the simulation only (sound, music, the discovery
    /// helper, the compass and the HUD rows), carried into the settings that are saved, as
    /// ApplyPersistentSettingsToSim reads them back at the next start.
    /// </summary>
    static void KeepSettingsRows(Simulation sim, Settings settings)
    {
        (settings.SoundEnabled, settings.MusicEnabled, settings.DiscoveryHelperEnabled, settings.CompassEnabled, settings.HudEssentialsMode) =
            (sim.SoundEnabled, sim.MusicEnabled, sim.DiscoveryHelperEnabled, sim.CompassEnabled, sim.HudEssentialsMode);
        (settings.HudInventoryEnabled, settings.HudQuestTrackerEnabled, settings.HudMinimapEnabled, settings.HudScoreBadgeEnabled, settings.HudControlsHintEnabled) =
            (sim.HudInventoryEnabled, sim.HudQuestTrackerEnabled, sim.HudMinimapEnabled, sim.HudScoreBadgeEnabled, sim.HudControlsHintEnabled);
    }

    /// <summary>Keeps only printable ASCII; other whitespace becomes a space.</summary>
    static string TitleAscii(string text)
    {
        // Null and empty input both yield an empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            // 32..126 is space through tilde. A tab becomes a space, while a character such as 'é'
            // or a NUL is dropped because it is neither printable ASCII nor whitespace.
            if (c >= 32 && c <= 126) sb.Append(c);
            else if (char.IsWhiteSpace(c)) sb.Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// None maps to "none" and CharacterEditor to "charedit". Any other screen yields its enum name
    /// in lowercase.
    /// </summary>
    static string OpenOverlay(Simulation s) =>
        UiRouter.Active(s) switch
        {
            ScreenId.None => "none",
            ScreenId.CharacterEditor => "charedit",
            _ => UiRouter.Active(s).ToString().ToLowerInvariant(),
        };

    /// <summary>
    /// The mouse is freed when pointer mode is on or any UI screen is open.
    /// </summary>
    static bool RequiresFreeMouse(Simulation s)
        => s.PointerMode || UiRouter.Active(s) != ScreenId.None;

    /// <summary>
    /// While a screen is open, split-screen key reservations are ignored. Otherwise a key reserved
    /// for another local player does not count, even if Key reports it.
    /// </summary>
    static bool PrimaryShortcutKey(Simulation sim, int virtualKey) =>
        Key(virtualKey) && (UiRouter.Active(sim) != ScreenId.None ||
            !SplitControls.IsKeyReservedForOtherPlayer(virtualKey, sim.LocalPlayers));

    static int MouseTest()
    {
        try
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            using var form = new GameForm(1024, 640);
            form.Show();
            form.Activate();
            // Run the message pump briefly so pending window messages
            // actually get dispatched before capturing the mouse.
            for (int i = 0; i < 10; i++) Application.DoEvents();
            // Capture happens only after the pump loop, so the form is shown and active first.
            form.CaptureMouse();
            Application.DoEvents();
            // Each test returns a text log and reports success through its out flag.
            var log = form.DebugMouseSelfTest(out bool passed);
            Console.WriteLine("Real-cursor mouse-look test:");
            Console.Write(log);

            var simLog = form.DebugRdpSimTest(out bool simPassed);
            Console.WriteLine("\nSimulated worst-case RDP (warp ignored) test:");
            Console.Write(simLog);

            var suppressLog = form.DebugCaptureSuppressionTest(out bool suppressPassed);
            Console.WriteLine("\nMenu capture suppression test:");
            Console.WriteLine(suppressLog);

            bool allPassed = passed && simPassed && suppressPassed;
            Console.WriteLine(allPassed ? "\nMOUSE TEST PASSED" : "\nMOUSE TEST FAILED");
            // The exit code is 0 only when all three tests passed and 1 otherwise.
            return allPassed ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception from setup or the tests is printed and also yields exit code 1.
            Console.WriteLine("MOUSE TEST ERROR: " + ex);
            return 1;
        }
    }
}
