using System.Text;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --factory-render-smoke=DIR: the fruit factory hall reviewed by the production renderer at
    /// full HD and at HD: built from the build book, walked into, the oven used through its own
    /// panel until a cake is baked, and the factory help page. Each profile gets its own folder of
    /// PNGs; report.txt lists every check. 0 when all passed.
    /// </summary>
    private static int RunFactoryRenderSmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var results = new CheckReport { report = new StringBuilder() };
        try
        {
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            foreach (var (profile, width, height) in new[] { ("fullhd", 1920, 1080), ("hd", 1280, 720) })
            {
                using var surface = new OffscreenSurface(device, width, height);
                WorldRenderer.SetUiViewportContext(width, height, width, height, 96);
                WorldRenderer.UiScale = 1f;
                string folder = Path.Combine(directory, profile);
                Directory.CreateDirectory(folder);
                ReviewFruitFactoryHall(device, renderer, surface, width, height, folder, profile, (ok, label) => results.Check(ok, profile + "/" + label));
            }
        }
        catch (Exception ex)
        {
            results.Check(false, "no-exception: " + ex.Message);
        }
        results.report.AppendLine($"factoryRender checks={results.checks} failures={results.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), results.report.ToString());
        return results.failures == 0 ? 0 : 2;
    }
}
