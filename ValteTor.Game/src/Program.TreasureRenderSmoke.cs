/*
 * Draws a treasure hunt with the real renderer at two screen profiles and checks the HUD. Each
 * profile gets a fresh simulation at noon in locked clear weather. A treasure is placed at an
 * offset of (8, 0, 6) from the player, and a status shot is taken while the player follows it.
 * Then the player is spawned onto the treasure, and the run ticks until the pickup count rises
 * before a second status shot is taken. Check and Status add their results to one HudReport, which
 * becomes report.txt, and the exit code is 0 when no check failed and 2 otherwise.
 */
using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --treasure-render-smoke=DIR: following an album treasure and finding it, drawn by the real
    /// renderer at full HD and at HD. The treasure status, the movement hint and the toast must be
    /// drawn on screen, visibly, without covering one another. Writes report.txt; 0 when every
    /// check passed.
    /// </summary>
    private static int RunTreasureRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Trims spaces and surrounding quotes, so a quoted command-line argument resolves to an
        // absolute folder.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var results = new HudReport { report = new StringBuilder() };
        try
        {
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            // Each tuple holds name, width, height and dpi; the name also names the subfolder for
            // that profile's shots.
            foreach (var profile in new[] { ("fullhd", 1920, 1080, 96), ("hd", 1280, 720, 96) })
            {
                var (name, width, height, dpi) = profile;
                using var surface = new OffscreenSurface(device, width, height);
                // Fits the UI layout to this profile's surface, so HUD positions are computed for
                // 1920x1080 or 1280x720.
                WorldRenderer.SetUiViewportContext(width, height, width, height, dpi);
                WorldRenderer.UiScale = 1f;
                string folder = Path.Combine(directory, name);
                Directory.CreateDirectory(folder);
                // A new simulation for each profile with the same seed, so the HD pass starts with
                // its pickup count unchanged by the full HD pass.
                var sim = new Simulation(20261013, 96, 1) { WelcomeOpen = false, DistantTerrain = false };
                AuditAllesDicht(sim);
                sim.Weather.ForceState(Weather.Kind.Clear);
                sim.Weather.Locked = true;
                sim.Time.Day = 0.5f;
                var scene = new HudScene { sim = sim, renderer = renderer };
                var capture = new HudCapture { surface = surface, width = width, height = height, profileDirectory = folder };
                var hud = new HudProfile { profile = profile };
                // Ten ticks of 1/30 s run before the player's position is read as the start point.
                for (int i = 0; i < 10; i++) Tick(1f / 30f, ref scene);
                var start = sim.Player.Position;
                var treasure = start + new Vector3(8f, 0f, 6f);
                PlaceTreasure(3, treasure, ref scene);
                for (int i = 0; i < 4; i++) Tick(1f / 30f, ref scene);
                LookAt(treasure, ref scene);
                Status("following", false, false, ref results, ref scene, ref hud, ref capture);

                // Standing on the treasure finds it.
                int before = sim.TreasurePickups;
                // Putting the player straight on the treasure stands in for walking there.
                sim.Player.Spawn(treasure);
                // At most 30 ticks, one simulated second, stopping as soon as the pickup count
                // rises; if it never rises, the next check fails.
                for (int i = 0; i < 30 && sim.TreasurePickups == before; i++) Tick(1f / 30f, ref scene);
                Check(sim.TreasurePickups > before, name + "/treasure-found-by-walking-onto-it", ref results);
                // Turns back toward the start point, so the found status is drawn while facing
                // away from the treasure spot.
                LookAt(start, ref scene);
                Status("found", true, sim.LastCraftVisible, ref results, ref scene, ref hud, ref capture);
            }
        }
        catch (Exception ex)
        {
            // An exception becomes one failed check, so report.txt is still written below.
            Check(false, "no-exception: " + ex.Message, ref results);
        }
        results.report.AppendLine($"treasureRender checks={results.checks} failures={results.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), results.report.ToString());
        Console.WriteLine($"treasureRender checks={results.checks} failures={results.failures} -> {directory}");
        // Any failed check makes the exit code 2.
        return results.failures == 0 ? 0 : 2;
    }
}
