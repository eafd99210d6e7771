using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --machine-workflow-playtest=DIR: builds a small machine the way a player does, through the
    /// build book and right clicks on a cleared field: a switch and a lamp, the switch's range set
    /// in its own settings panel, the lamp following the switch; then devices that follow a
    /// switch within one normal scan. Every step is captured at full HD; report.txt lists each
    /// check. 0 when all passed.
    /// </summary>
    private static int RunMachineWorkflowPlaytest(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var state = new MachineCheckTally { report = new StringBuilder() };
        try
        {
            const int width = 1920, height = 1080;
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            using var surface = new OffscreenSurface(device, width, height);
            WorldRenderer.SetUiViewportContext(width, height, width, height, 96);
            WorldRenderer.UiScale = 1f;
            var settings = new Settings();
            var sim = new Simulation(20261025, 96, 1) { WelcomeOpen = false, DistantTerrain = false, DiscoveryHelperEnabled = false };
            ApplyPersistentSettingsToSim(sim, settings);
            AuditAllesDicht(sim);
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            var observer = Camera.Default with { Far = 64f };
            PointCameraAt(ref observer, new Vector3(200f, 50f, 196f), new Vector3(208f, 41f, 208f));
            var machine = new MachineFieldScope { sim = sim, observer = observer, surface = surface, folder = directory, settings = settings };
            var view = new MachineView { renderer = renderer };
            var capture = new MachineCaptureProfile { profile = ("fullhd", width, height) };
            machine.ClearField();

            // A switch and a lamp three blocks apart, both built from the book.
            machine.BuildOnGround(BlockType.Schakelaar, 208, 208, "machine/switch", ref state, ref view, ref capture);
            machine.BuildOnGround(BlockType.Lamp, 211, 208, "machine/lamp", ref state, ref view, ref capture);
            machine.CheckFourMeterRange(208, 208, "machine-switch-settings", "machine/switch", ref state, ref view, ref capture);
            var step = new MachineStep { scope = "machine" };
            machine.ClickSwitch(true, ref state, ref step);
            machine.RunSeconds(0.3f);
            RecordMachineCheck(machine.IsLit(211, 208), "machine/lamp-follows-switch-on", ref state);
            machine.CaptureShot("machine-lamp-on", "De schakelaar zet de lamp aan", ref view, ref capture);
            machine.ClickSwitch(false, ref state, ref step);
            machine.RunSeconds(0.3f);
            RecordMachineCheck(!machine.IsLit(211, 208), "machine/lamp-follows-switch-off", ref state);
            machine.CaptureShot("machine-lamp-off", null, ref view, ref capture);

            // Devices built on the cleared field answer a switch in range.
            foreach (var kind in new[] { CircuitDeviceKind.Door, CircuitDeviceKind.Beacon, CircuitDeviceKind.Fan })
            {
                string scope = "device/" + kind;
                machine.BuildDevice(kind, scope, ref state);
                machine.SetSwitch(true, scope, ref state);
                machine.CaptureShot("device-" + kind + "-on", null, ref view, ref capture);
                machine.SetSwitch(false, scope, ref state);
            }
        }
        catch (Exception ex)
        {
            RecordMachineCheck(false, "no-exception: " + ex.Message, ref state);
        }
        state.report.AppendLine($"machineWorkflow checks={state.checks} failures={state.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), state.report.ToString());
        return state.failures == 0 ? 0 : 2;
    }
}
