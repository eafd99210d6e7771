using System.Numerics;
using System.Reflection;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --vehicle-ui-render-smoke=DIR: the vehicle finder (V) drawn by the real renderer at full HD
    /// for one, two and four local players, with every vehicle in a fixed line and the plane right
    /// beside the player. Checks that the finder stays clear of the interaction hint, that its
    /// text is large enough and really shows on screen, and that the nearest vehicle comes first;
    /// then the plane is boarded and its landing hint is checked. Writes report.txt; 0 when every
    /// check passed.
    /// </summary>
    private static int RunVehicleFinderRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var results = new CheckResults { report = new StringBuilder() };
        try
        {
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            using var surface = new OffscreenSurface(device, 1920, 1080);
            WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
            WorldRenderer.UiScale = 1f;
            var sim = new Simulation(20240519, 256, 6) { WelcomeOpen = false };
            ApplyPersistentSettingsToSim(sim, new Settings());
            // A few frames let the player settle before the vehicles are lined up beside him.
            for (int i = 0; i < 4; i++) sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
            var scene = new VehicleFinderScene { renderer = renderer };
            var screen = new VehicleFinderScreen { profile = ("fullhd", 1920, 1080) };
            var probe = new VehicleFinderProbe
            {
                updateHint = typeof(Simulation).GetMethod("UpdateInteractHint", BindingFlags.Instance | BindingFlags.NonPublic)!,
                sim = sim,
                origin = sim.Player.Position + new Vector3(0f, 0f, 40f),
                surface = surface,
                folder = directory,
            };
            foreach (int players in new[] { 1, 2, 4 })
            {
                sim.SetLocalPlayers(players);
                probe.LineUpVehicles(5);
                sim.VehicleFinderOpen = true;
                byte[] pixels = probe.CaptureFrame($"p{players}-finder", true, ref scene, ref screen);
                probe.CheckFinder(pixels, $"p{players}-finder", ref results, ref scene, ref screen);
            }

            // Into the plane beside the player; standing on the ground it may be left at once.
            sim.SetLocalPlayers(1);
            sim.VehicleFinderOpen = false;
            probe.LineUpVehicles(5);
            sim.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1f / 60f);
            RecordCheck(sim.InAirplane, "plane/boarded-with-X", ref results);
            if (sim.InAirplane)
            {
                var setup = new VehicleFinderSetup { players = 1 };
                var flight = new VehicleFinderFlight { flyingVehicle = 5 };
                var labels = new VehicleFinderLabels { flightPrefix = "plane", vehicleName = "vliegtuig" };
                probe.CheckLandingHint("landed", ref results, ref scene, ref screen, ref setup, ref flight, ref labels);
            }
        }
        catch (Exception ex)
        {
            RecordCheck(false, "no-exception: " + ex.Message, ref results);
        }
        results.report.AppendLine($"vehicleFinderUi checks={results.checks} failures={results.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), results.report.ToString());
        Console.WriteLine($"vehicleFinderUi checks={results.checks} failures={results.failures} -> {directory}");
        return results.failures == 0 ? 0 : 2;
    }
}
