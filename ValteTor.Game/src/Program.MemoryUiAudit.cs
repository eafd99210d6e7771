using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --memory-ui-audit=DIR: the screens that keep the player's memories (the photo book with the
    /// photos in the data folder, the diary, the adventure book) and the menu that leads to them,
    /// drawn over the game at full HD and HD, alone and in four-player split screen. Each panel
    /// must fit on screen with its edges where it drew them and show the keyboard focus; building
    /// the panels again and again must not make the process grow. Writes report.txt; 0 when every
    /// check passed.
    /// </summary>
    private static int RunMemoryUiAudit(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var audit = new UiAuditRun { report = new StringBuilder(), settings = new Settings() };
        try
        {
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            var sim = new Simulation(20261013, 96, 1) { WelcomeOpen = false, DistantTerrain = false };
            ApplyPersistentSettingsToSim(sim, audit.settings);
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            for (int i = 0; i < 4; i++) sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 30f);
            audit.sim = sim;
            audit.renderer = renderer;
            string[] photos = PhotoFiles(null);
            audit.report.AppendLine($"photos={photos.Length} from {PhotoDirectory}");
            foreach (var size in new[] { ("fullhd", 96, 1920, 1080), ("hd", 96, 1280, 720) })
            {
                using var surface = new OffscreenSurface(device, size.Item3, size.Item4);
                WorldRenderer.SetUiViewportContext(size.Item3, size.Item4, size.Item3, size.Item4, size.Item2);
                WorldRenderer.UiScale = 1f;
                string profileDirectory = Path.Combine(directory, size.Item1);
                Directory.CreateDirectory(profileDirectory);
                var panels = new UiAuditProfile { surface = surface, profileDirectory = profileDirectory, photos = photos, audit = audit };
                var view = new UiAuditView { size = size };
                foreach (bool split in new[] { false, true })
                {
                    long before = GC.GetTotalMemory(true);
                    for (int round = 0; round < 3; round++)
                    {
                        panels.AuditPanel("menu-memories", () => { sim.PauseOpen = true; sim.PausePage = 2; }, panels.PausePanel, PauseWidth, PauseHeight(sim), renderer.SetPauseImage, split, false, ref view);
                        panels.AuditPanel("photo-book", panels.SelectFirstPhoto, panels.PhotosPanel, 1000, PhotoGalleryHeight(), renderer.SetPhotoGalleryImage, split, false, ref view);
                        panels.AuditPanel("diary", () => sim.DiaryOpen = true, panels.DiaryPanel, 1000, DiaryHeight(sim), renderer.SetDiaryImage, split, false, ref view);
                        panels.AuditPanel("adventure-book", () => sim.AdventureBookOpen = true, panels.AdventurePanel, AdventureBookWidth, AdventureBookHeight(), renderer.SetAdventureBookImage, split, false, ref view);
                    }
                    AuditAllesDicht(sim);
                    long growth = GC.GetTotalMemory(true) - before;
                    // Three rounds of every panel may cache their pictures, but not keep piling up.
                    bool flat = growth < 64L * 1024 * 1024;
                    if (!flat) audit.failures++;
                    audit.report.AppendLine($"{size.Item1}{(split ? "-split4" : "")} managed-growth={growth / (1024 * 1024)} MB: {(flat ? "OK" : "FAIL")}");
                }
            }
        }
        catch (Exception ex)
        {
            audit.failures++;
            audit.report.AppendLine("error: " + ex.Message);
        }
        audit.report.AppendLine($"memoryUiAudit failures={audit.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), audit.report.ToString());
        Console.WriteLine($"memoryUiAudit failures={audit.failures} -> {directory}");
        return audit.failures == 0 ? 0 : 2;
    }
}
