using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --kerst-smoke=DIR [--kerst-day=0.54] [--kerst-only=NAME|NAME]: the real town in Christmas
    /// dress (snow, lights) drawn by the production renderer at the given time of day, one PNG per
    /// view. --kerst-only keeps the views whose area or name matches. Every view must show the
    /// Christmas state, and with the lights on the bulbs must be drawn. Writes report.txt; 0 when
    /// every view passed.
    /// </summary>
    private static int RunChristmasSmoke(string outputDirectory, float day, string only)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var report = new StringBuilder();
        int views = 0, failures = 0;
        try
        {
            const int width = 1600, height = 900;
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var surface = new OffscreenSurface(device, width, height);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            WorldRenderer.SetUiViewportContext(width, height, width, height, 96);
            WorldRenderer.UiScale = 1f;
            var sim = NewAccessAuditWorld();
            sim.ChristmasMode = Settings.ChristmasOn;
            sim.ChristmasSnow = 2;
            sim.ChristmasLights = true;
            sim.Weather.Locked = false;
            sim.Weather.ForceState(Weather.Kind.Snow);
            sim.Weather.Locked = true;
            sim.Time.Day = day;
            var shots = new TownAreaCapture { sim = sim, renderer = renderer, surface = surface, width = width, height = height, directory = directory, only = only ?? "" };
            // Area, file name, eye and the point looked at, in town coordinates.
            var cameras = new (string Area, string Name, Vector3 Eye, Vector3 Look)[]
            {
                ("plein", "kerst-plein", TownPoint(0f, 36f) + new Vector3(0f, 6f, 0f), TownPoint(0f, 0f) + new Vector3(0f, 4f, 0f)),
                ("straat", "kerst-straat", TownPoint(-40f, 8f) + new Vector3(0f, 2.2f, 0f), TownPoint(0f, 8f) + new Vector3(0f, 3f, 0f)),
                ("huizen", "kerst-huizen", TownPoint(30f, -30f) + new Vector3(0f, 3f, 0f), TownPoint(0f, -60f) + new Vector3(0f, 5f, 0f)),
                ("overzicht", "kerst-overzicht", TownPoint(-80f, 90f) + new Vector3(0f, 60f, 0f), TownPoint(0f, 0f)),
            };
            foreach (var view in cameras)
            {
                if (!shots.WantsArea(view.Area)) continue;
                ArrangeCamera(sim, view.Eye, view.Look);
                sim.Time.Day = day;
                shots.Capture(view.Name);
                views++;
                bool dressed = renderer.ChristmasActive && (!sim.ChristmasLights || renderer.LastChristmasBulbs > 0);
                if (!dressed) failures++;
                report.AppendLine($"{view.Name}: {(dressed ? "OK" : "FAIL")} christmas={renderer.ChristmasActive} bulbs={renderer.LastChristmasBulbs} day={day:0.00}");
            }
        }
        catch (Exception ex)
        {
            failures++;
            report.AppendLine("error: " + ex.Message);
        }
        if (views == 0)
        {
            failures++;
            report.AppendLine("no view matched --kerst-only");
        }
        report.AppendLine($"kerstSmoke views={views} failures={failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString());
        Console.Write(report);
        return failures == 0 ? 0 : 2;
    }
}
