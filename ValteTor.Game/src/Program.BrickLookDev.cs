/*
 * Renders a fixed list of stills of the city, countryside, park and named sets with no window, and
 * writes each to a raw pixel file in the output directory. One offscreen device, surface and
 * renderer are shared by every shot, as is one simulation that is seeded, set to clear locked
 * weather and switched to the round world before the first capture. The local Shot function takes
 * a name, a camera position, a look-at point, a time of day and an animation frame. It points the
 * shared camera, pre-warms the scene, renders and saves. Shots run in the order written, and each
 * one overwrites the previous shot's camera and time.
 */
using System.IO;
using System.Linq;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    // Offline stage-set audit: render the city sets with the production
    // atlas/shaders, no window needed.
    private static int RunBrickLookDev(string outputDirectory, int width, int height, string only)
    {
        SetConsoleUtf8BestEffort();
        // Trims whitespace and then surrounding quotes, so a quoted path argument still works;
        // relative paths resolve against the current directory.
        var directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var settings = new Settings { ViewDistance = 6, AutoViewDistance = false };
        using var device = new GraphicsDevice(new TextureAtlas(settings.TextureQuality, WorldEdition.Parts), false);
        using var surface = new OffscreenSurface(device, width, height);
        using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
        Console.WriteLine($"D3D11={(device.IsWarp ? "WARP" : "hardware")}; adapter=" +
            device.AdapterDescription);
        WorldRenderer.SetUiViewportContext(width, height, width, height, 96);
        // Capture 1:1 (no virtual upscale).
        WorldRenderer.UiScale = 1f;

        var sim = new Simulation(94071,
            128, 6, null, WorldEdition.Parts, 9);
        Program.ApplyPersistentSettingsToSim(sim, settings);
        // Runs after the persistent settings are applied and before the view distance, weather and
        // time below are forced.
        AuditAllesDicht(sim);
        sim.SetViewDistance(6);
        sim.Weather.ForceState(Weather.Kind.Clear);
        sim.Weather.Locked = true;
        sim.Time.Day = 0.5f;

        void Shot(string name, Vector3 at, Vector3 look, float day, int frame)
        {
            sim.Time.Day = day;
            // Day is set before each draw because every shot overrides the time of day. The
            // camera stands at `at` with a 50 degree field of view; the animation clock is set to
            // the frame (60 per second), so later frames show later animation.
            var direction = look - at;
            var camera = Camera.Default;
            camera.Eye = at;
            camera.FovY = 50f * MathF.PI / 180f;
            camera.Far = 480f;
            // Yaw and pitch are derived from the look direction. For shot 01 the direction is
            // (-0.5, 2.18, -38.5), giving a yaw of atan2(-0.5, -38.5) ≈ -3.13 rad and a pitch of
            // atan2(2.18, 38.5) ≈ 0.057 rad, about 3°.
            camera.Yaw = MathF.Atan2(direction.X, direction.Z);
            // The horizontal length is floored at 0.001, so a straight-up or straight-down look
            // still yields a finite pitch.
            camera.Pitch = MathF.Atan2(direction.Y, MathF.Max(0.001f, new Vector2(direction.X, direction.Z).Length()));
            sim.Camera = camera;
            // Pre-warming happens before drawing, and the world path loads around the camera
            // position out to the far plane.
            if (sim.Planetary != null) renderer.PrewarmPlanetary(sim);
            else renderer.Prewarm(sim.World, at, camera.Far);
            // Both passes use the same cloud time, and only the surface contents after the second
            // pass are captured.
            for (int pass = 0; pass < 2; pass++)
            {
                // For example, frame 240 gives 4 seconds, and frame 4 gives about 0.067 seconds.
                renderer.SetCloudTimeForHarness(frame / 60f);
                renderer.RenderPass(surface, sim, false, 0, 0, width, height, true, true);
            }
            var pixels = surface.Capture();
            // Swaps the first and third byte of every four-byte pixel, exchanging the red and blue
            // channels; any trailing partial pixel is left untouched.
            for (int p = 0; p + 3 < pixels.Length; p += 4) (pixels[p], pixels[p + 2]) = (pixels[p + 2], pixels[p]);
            // Writes the raw bytes with no header, so the width and height are not stored; an
            // existing file with the same name is overwritten.
            File.WriteAllBytes(Path.Combine(directory, name + ".bgra"), pixels);
        }

        // Called before any shot, so every Shot's planetary check sees the switched world.
        sim.EnablePlanetaryRoundWorld();
        // City vantages are offsets from the city centre at (R, R): across, height, along; the
        // starter square at offset (0.5, 2.82, -0.5) is (8192.5, 2.82, 8191.5), the same view the
        // city smoke takes.
        float R = 8192f;
        Vector3 CityPoint(float across, float up, float along) => new(R + across, up, R + along);
        Shot("01-starter-square", CityPoint(0.5f, 2.82f, -0.5f), CityPoint(0f, 5f, -39f), 0.5f, 4);
        Shot("02-boulevard-noon", CityPoint(-115f, 2.82f, -44f), CityPoint(70f, 4f, -45f), 0.5f, 4);
        Shot("03-aerial", CityPoint(-205f, 100f, 200f), CityPoint(5f, 7f, -15f), 0.5f, 4);
        Shot("04-street-low", CityPoint(-7f, 2.82f, -4f), CityPoint(-17f, 2.2f, -14f), 0.5f, 4);
        Shot("05-canyon", CityPoint(-385f, 33f, 180f), CityPoint(-300f, 4f, 170f), 0.5f, 4);
        // Mountain ranges at each compass edge.
        Shot("15-mountains-east", CityPoint(300f, 7f, 0f), CityPoint(520f, 40f, 0f), 0.5f, 4);
        Shot("15-mountains-west", CityPoint(-370f, 7f, -100f), CityPoint(-560f, 40f, -100f), 0.5f, 4);
        Shot("15-mountains-north", CityPoint(0f, 7f, -250f), CityPoint(0f, 40f, -460f), 0.5f, 4);
        Shot("15-mountains-south", CityPoint(0f, 7f, 250f), CityPoint(0f, 40f, 460f), 0.5f, 4);
        Shot("17-country-high", CityPoint(-250f, 45f, 260f), CityPoint(-420f, 25f, 380f), 0.5f, 4);
        Shot("17-country-low", CityPoint(260f, 16f, -180f), CityPoint(400f, 20f, -300f), 0.5f, 4);
        // Repeats the 02 vantage at day 0.76; 08 repeats 01 and 09 repeats 04 at later frames.
        Shot("06-dusk-boulevard", CityPoint(-115f, 2.82f, -44f), CityPoint(70f, 4f, -45f), 0.76f, 4);
        Shot("07-night-lanterns", CityPoint(-7f, 2.82f, -4f), CityPoint(-17f, 1f, -14f), 0.9f, 4);
        Shot("08-golden-square", CityPoint(0.5f, 2.82f, -0.5f), CityPoint(0f, 5f, -39f), 0.73f, 4);
        Shot("09-night-glints", CityPoint(-7f, 2.82f, -4f), CityPoint(-17f, 2.2f, -14f), 0.9f, 180);
        Shot("16-townhall-roof", CityPoint(0.5f, 14f, -4f), CityPoint(0f, 10f, -44f), 0.5f, 4);
        Shot("16-townhall-side", CityPoint(34f, 8f, -30f), CityPoint(0f, 8f, -44f), 0.5f, 4);
        // Facade close-ups.
        Shot("12-facade-left", CityPoint(-92f, 3.2f, -36f), CityPoint(-96f, 6f, -66f), 0.5f, 4);
        Shot("13-facade-right", CityPoint(-20f, 3.2f, -36f), CityPoint(-26f, 6f, -66f), 0.5f, 4);
        Shot("14-facade-high", CityPoint(-70f, 14f, -20f), CityPoint(-100f, 8f, -75f), 0.5f, 4);
        // Single throws unless exactly one attraction has this id.
        var park = sim.WorldAttractions.Single(s => s.Id == "brickpark");
        // Site-local vantages through the production integer placement.
        Vector3 Site(WorldAttractionSite site, float x, float y, float z) =>
            new Vector3(site.X, site.BaseY, site.Z) +
            BrickPartPlacement.Rotate(new Vector3(x, y, z), site.QuarterTurns);
        // Frame 240 sets the animation clock to 4 seconds at day 0.78.
        Shot("10-park-fireworks", Site(park, 36f, 7f, 16f), Site(park, 0f, 30f, -4f),
            0.78f, 240);
        Shot("11-park-day", Site(park, 36f, 7f, 16f), Site(park, 0f, 10f, -4f),
            0.5f, 120);
        // One view per named set.
        string[] sites = ["brickski", "brickairport", "friendsmarina", "brickspace",
            "brickrace", "friendspool", "friendsbeach", "friendscamp",
            "bricktrain", "brickfire", "friendsvet", "friendscinema",
            "brickshops", "friendscafe"];
        foreach (var id in sites)
        {
            var site = sim.WorldAttractions.FirstOrDefault(x => x.Id == id);
            // Sets with no entry fall back to 19, placing the camera at local (-10, 7, 43).
            int front = BrickWorldSets.Find(id)?.Front ?? 19;
            Shot("20-site-" + id, Site(site, -10f, 7f, front + 24),
                Site(site, 0f, 8f, -4f), 0.5f, 4);
        }
        // No other return path exists, so a failure anywhere above surfaces as an exception.
        return 0;
    }
}
