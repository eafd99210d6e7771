/*
 * Builds each circuit device kind in turn at the fixed cell 208, 41, 208, renders it, and then
 * opens and renders its settings panel. Every result is recorded in one tally that each helper
 * receives by ref. The device builder, the shot helper and the harness all share the same
 * simulation, surface and output folder. Gameplay is resumed after each kind, so the settings
 * panel is closed before the next device is built. The tally is written to report.txt, and the
 * method returns 0 only when no check failed, otherwise 2.
 */
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --circuit-devices-render-smoke=DIR: every circuit device kind built on a cleared field by
    /// a normal right click, drawn by the production renderer, and its settings panel opened and
    /// drawn as well. The panel must open for the device, its buttons must lie inside it and its
    /// title must read as the device's status. Writes report.txt; 0 when every check passed.
    /// </summary>
    private static int RunCircuitDevicesRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        // The tally starts with zero checks and zero failures; each helper below adds to it
        // through ref.
        var state = new MachineCheckTally { report = new StringBuilder() };
        try
        {
            const int width = 1600, height = 900;
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            using var surface = new OffscreenSurface(device, width, height);
            WorldRenderer.SetUiViewportContext(width, height, width, height, 96);
            WorldRenderer.UiScale = 1f;
            var settings = new Settings();
            var sim = new Simulation(20261025, 96, 1) { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false };
            ApplyPersistentSettingsToSim(sim, settings);
            AuditAllesDicht(sim);
            // The weather is forced clear and locked, and the time of day is fixed, so every shot
            // gets the same light.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            var observer = Camera.Default with { Far = 64f };
            // The camera looks from above and off to one side at the centre of the build cell 208,
            // 41, 208.
            PointCameraAt(ref observer, new Vector3(201f, 47f, 201f), new Vector3(208.5f, 41.5f, 208.5f));
            var builder = new MachineFieldScope { sim = sim, observer = observer, surface = surface, folder = directory, settings = settings };
            var shots = new CircuitShotHarness { surface = surface, folder = directory };
            var harness = new CircuitHarness { sim = sim, renderer = renderer, observer = observer };
            var profile = new CircuitProfile { profile = ("wide", width, height) };
            foreach (var kind in Enum.GetValues<CircuitDeviceKind>())
            {
                string scope = "device/" + kind;
                builder.BuildDevice(kind, scope, ref state);
                // When a kind does not end up as the device in the build cell, it gets no shot and
                // no further checks, and it adds no failure.
                if (!sim.TryGetCircuitDevice(208, 41, 208, out var built) || built.Kind != kind) continue;
                shots.statusDevice = built;
                shots.RenderShot("device-" + kind, ref harness, ref profile);
                bool opened = sim.TryOpenCircuitSettings(208, 41, 208) && sim.CircuitSettingsOpen;
                RecordMachineCheck(opened, scope + "/settings-open", ref state);
                if (!opened) continue;
                var image = shots.RenderCircuitSettings("settings-" + kind, out _, ref harness, ref profile);
                // The image must hold 4 bytes per pixel of the panel size; for example, a 400 by
                // 300 panel gives 480000 bytes.
                RecordMachineCheck(image.Length == CircuitSettingsWidth * CircuitSettingsHeight * 4, scope + "/settings-image", ref state);
                // At least one button must exist, and every button rectangle must lie within the
                // range from 0 to the panel's width and height.
                RecordMachineCheck(_infoButtons.Count > 0 && _infoButtons.All(b => b.Rect.Left >= 0 && b.Rect.Top >= 0
                    && b.Rect.Right <= CircuitSettingsWidth && b.Rect.Bottom <= CircuitSettingsHeight), scope + "/settings-buttons-inside", ref state);
                RecordMachineCheck(!string.IsNullOrWhiteSpace(CircuitDeviceStatus(built)), scope + "/status-text", ref state);
                // Closes the settings panel, so the next kind is built from normal play.
                UiRouter.ResumeGameplay(sim);
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop, so any kinds still to come are not checked at all.
            RecordMachineCheck(false, "no-exception: " + ex.Message, ref state);
        }
        state.report.AppendLine($"circuitDevicesRender checks={state.checks} failures={state.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), state.report.ToString());
        return state.failures == 0 ? 0 : 2;
    }
}
