using System.Numerics;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// --ui-camera-look=DIR: the camera behind the player (C) as the settings offer it: every
    /// distance and every shoulder choice, drawn with the HUD at full HD. The camera must move
    /// back as the distance grows and to the chosen side of the head. Writes report.txt; 0 when
    /// every check passed.
    /// </summary>
    private static int RunUiCameraLook(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var results = new CheckResults { report = new StringBuilder() };
        try
        {
            const int width = 1920, height = 1080;
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            using var surface = new OffscreenSurface(device, width, height);
            WorldRenderer.SetUiViewportContext(width, height, width, height, 96);
            WorldRenderer.UiScale = 1f;
            var settings = new Settings();
            var sim = new Simulation(20261013, 96, 1) { WelcomeOpen = false, DistantTerrain = false };
            ApplyPersistentSettingsToSim(sim, settings);
            AuditAllesDicht(sim);
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            void Settle() { for (int i = 0; i < 20; i++) sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 30f); }
            byte[] Shot(string name)
            {
                renderer.SetCloudTimeForHarness(40f);
                for (int pass = 0; pass < 2; pass++) renderer.RenderPass(surface, sim, true, 0, 0, width, height, true, true, 0);
                var pixels = surface.Capture();
                SaveRgbaAsPng(pixels, width, height, Path.Combine(directory, name + ".png"));
                return pixels;
            }
            Settle();
            FootCameraPreference.SetThirdPerson(settings, sim, true);
            Settle();
            RecordCheck(sim.FootThirdPersonFor(1), "camera/third-person-on", ref results);

            float previous = -1f;
            foreach (var (tenths, label) in FootCameraPreference.DistanceChoices)
            {
                FootCameraPreference.SetShoulder(settings, sim, 0);
                FootCameraPreference.SetDistance(settings, sim, tenths);
                Settle();
                float back = Vector3.Distance(sim.Camera.Eye, sim.Player.Eye);
                Shot($"distance-{tenths}");
                // Further choices stand further back (walls may shorten the camera, never lengthen it).
                RecordCheck(back >= previous - 0.05f && back <= tenths / 10f + 0.6f, $"camera/distance-{tenths}/{label}/eye-{back:0.00}m", ref results);
                previous = back;
            }
            FootCameraPreference.SetDistance(settings, sim, 46);
            foreach (var (tenths, label) in FootCameraPreference.ShoulderChoices)
            {
                FootCameraPreference.SetShoulder(settings, sim, tenths);
                Settle();
                // The side of the head the camera is on, seen from the camera's own right.
                var right = new Vector3(MathF.Cos(sim.Camera.Yaw), 0f, -MathF.Sin(sim.Camera.Yaw));
                float side = Vector3.Dot(sim.Camera.Eye - sim.Player.Eye, right);
                Shot($"shoulder-{tenths}");
                bool ok = tenths == 0 ? MathF.Abs(side) < 0.25f : MathF.Sign(side) == MathF.Sign(tenths);
                RecordCheck(ok, $"camera/shoulder-{tenths}/{label}/side-{side:0.00}m", ref results);
            }

            // The camera choices in the settings screen, drawn over the game.
            sim.SettingsOpen = true;
            var panel = BuildSettingsImage(sim, sim.WorldSeed, settings, SettingsWidth, SettingsHeight(sim), out int pw, out int ph);
            renderer.SetSettingsImage(panel, pw, ph);
            Shot("settings-camera");
            RecordCheck(_settingsButtons.All(b => b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= pw && b.Rect.Bottom <= ph),
                "settings/buttons-inside-panel", ref results);
            UiRouter.ResumeGameplay(sim);
        }
        catch (Exception ex)
        {
            RecordCheck(false, "no-exception: " + ex.Message, ref results);
        }
        results.report.AppendLine($"uiCameraLook checks={results.checks} failures={results.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), results.report.ToString());
        Console.Write(results.report);
        return results.failures == 0 ? 0 : 2;
    }
}
