/*
 * Runs a scripted visual acceptance pass over the generated brick city. It builds a simulation
 * from constant arguments, renders a series of 1920x1080 screenshots from chosen camera positions
 * into a fresh output folder, and records pass/fail checks on layout, lighting, vehicles, the
 * coaster and ambient figures. Every check goes through the local Check helper, which counts it
 * and appends a PASS or FAIL line to the report, and every CaptureShot record is collected for
 * result.json. The shot list depends on the layout version. Players 2 to 4 are moved for the
 * aircraft, coaster and multiplayer scenes and then restored, and the closing checks compare the
 * world against snapshots taken before the first shot. The exit code is 2 for a rejected
 * directory, 1 if any check failed or an exception escaped, and 0 otherwise.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private static int RunBrickCitySmoke(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        // Surrounding whitespace is trimmed first and then quotes, so an argument such as `
        // "C:\proof\run1" ` becomes C:\proof\run1 before it is made absolute.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        // Each allowed root gets a trailing separator so that StartsWith only accepts paths
        // beneath a root: a sibling such as iconic-city2 does not match iconic-city, and a bare
        // root given without a separator is refused.
        string[] allowed = new[]
        {
            @"E:\FunCraft-proof-2026-10-18\spectacle-city", @"E:\FunCraft-proof-2026-10-18\iconic-city", @"E:\FunCraft-proof-2026-10-18\graphics-quality", @"E:\FunCraft-proof-2026-10-18\recent-sets", @"E:\FunCraft-proof-2026-10-18\quality-city-fix", @"E:\FunCraft-proof-2026-10-18\connected-city", @"E:\FunCraft-proof-2026-10-18\ldraw-import"
        }.Select(path => Path.GetFullPath(path) + Path.DirectorySeparatorChar).ToArray();
        // The target must not exist yet, either as a directory or as a file, so each run writes
        // its images and report into an empty folder of its own.
        if (!allowed.Any(directory.StartsWith) || Directory.Exists(directory) || File.Exists(directory))
        {
            Console.Error.WriteLine("City smoke needs a fresh child directory under an allowed E-only city proof root.");
            // Exit code 2 is reserved for a refused directory, which keeps it apart from 1, the
            // code for failed checks.
            return 2;
        }

        // The folder is created before the try block, so report.txt and result.json can still be
        // written at the end when an exception aborts the run.
        Directory.CreateDirectory(directory);
        // These counters, the report and the shot list are shared by Check, the capture helpers,
        // the catch block and the final JSON output.
        int checks = 0;
        int failures = 0;
        StringBuilder report = new();
        var shots = new List<object>();

        // A failed check never stops the run; it only raises the failure count. The result is
        // returned so that callers such as PlaceShot can skip steps that depend on it.
        bool Check(bool condition, string name)
        {
            checks++;
            if (!condition) failures++;
            report.AppendLine((condition ? "PASS  " : "FAIL  ") + name);
            return condition;
        }

        try
        {
            // At least 54 embedded resources of the render assembly must end in ".fldmesh",
            // matched by ordinal comparison, so the case must match exactly.
            Check(typeof(BrickPartMeshBuilder).Assembly.GetManifestResourceNames().Count(name => name.EndsWith(".fldmesh", StringComparison.Ordinal)) >= 54, "models/real-imported-LDraw-component-and-minifigure-resources-present");
            // Backslashes are turned into slashes before the ordinal comparison, so the credits
            // page is found however the separator was stored in the resource name.
            Check(typeof(Program).Assembly.GetManifestResourceNames().Any(name => name.Replace('\\', '/').Equals("FunCraft.LDrawCredits/index.html", StringComparison.Ordinal)), "models/offline-author-and-license-credits-embedded-in-this-exe");
            // Automatic view distance is turned off so that each run loads and renders the same
            // range of world.
            var settings = new Settings { ViewDistance = 6, AutoViewDistance = false };
            using var device = new GraphicsDevice(new TextureAtlas(settings.TextureQuality, WorldEdition.Parts), false);
            // This single offscreen surface is reused by every capture, and CaptureShot reads its
            // pixels with the width and height that callers pass, which here are always 1920x1080.
            using var surface = new OffscreenSurface(device, 1920, 1080);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            // The report records whether the software WARP device or a hardware adapter drew the
            // images, so the screenshots can be judged with that in mind.
            report.AppendLine("D3D11=" + (device.IsWarp ? "WARP" : "hardware") + "; complete-city visual acceptance, not an FPS benchmark.");
            report.AppendLine("Actual DXGI adapter=" + device.AdapterDescription + "; vendor=" + device.AdapterVendorId + "; device=" + device.AdapterDeviceId + ".");
            // The UI viewport gets the capture size at 96 DPI and scale 1, so screen-space layout
            // matches the offscreen images.
            WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
            WorldRenderer.UiScale = 1f;
            // The constructor arguments are constants, so every run starts from the same world;
            // the check further down confirms edition, layout version 9 and the part world.
            var sim = new Simulation(94071, 128, 6, null, WorldEdition.Parts, 9);
            ApplyPersistentSettingsToSim(sim, settings);
            AuditAllesDicht(sim);
            sim.SetViewDistance(6);
            // Clear weather is forced and locked and the day is set to 0.5. Later shots change Day
            // for dusk and night and always set it back to 0.5 afterwards.
            sim.Weather.ForceState(Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            // With the planetary world enabled, CaptureShot takes the PrewarmPlanetary branch
            // rather than prewarming the flat world.
            sim.EnablePlanetaryRoundWorld();
            Check(sim.Edition == WorldEdition.Parts && sim.PartsLayoutVersion == 9 && sim.World.PartWorld != null, "world/fresh-real-component-city");
            Check(sim.WorldAttractions.Count == 30, "world/all-thirty-activities-remain-in-the-same-world");
            // Each lot of this layout must exist as an attraction with the same Id, placed at its
            // offset from 8192,8192 with the same quarter turns; for example, lot X = -40 must
            // give site X = 8152. Single throws on a missing or duplicate Id, and the catch block
            // counts that as a failure.
            foreach (var lot in BrickCityPlan.LotsForLayout(sim.PartsLayoutVersion))
            {
                var site = sim.WorldAttractions.Single(s => s.Id == lot.Id);
                Check(site.X == 8192 + lot.X && site.Z == 8192 + lot.Z && site.QuarterTurns == lot.QuarterTurns, "world/actual-city-lot-" + lot.Id);
            }
            // The part world reference, the site string and the part statistics are captured
            // before any shot; the closing checks compare against them to show the captures
            // changed nothing.
            var partWorld = sim.World.PartWorld!;
            string siteHash = string.Join(";", sim.WorldAttractions.Select(s => $"{s.Id}:{s.X}:{s.BaseY}:{s.Z}:{s.QuarterTurns}"));
            var partStats = partWorld.Stats;

            // The city centre uses the same 8192 origin as the lot check above, and all
            // hand-placed cameras are offsets from it.
            float fcx = 8192f, fcz = 8192f;
            // Renders the city from eye towards target at the given size (three passes, cloud time
            // pinned) and saves name.png; with ground the eye height is taken above the terrain
            // under it. With a pilot anchor a 512 px close-up around the projected seat is saved
            // as name-pilot.png too. Returns the shot's record for result.json.
            object CaptureShot(WorldRenderer view, Simulation world, string name, Vector3 eye, Vector3 target, int width, int height,
                bool ground, AircraftPilotAnchor? crop = null)
            {
                // With ground set, the eye height is read as metres above the terrain: 2.75 over
                // ground at 64 becomes 66.75. Flooring picks the cell that contains the eye, for
                // negative coordinates too.
                if (ground) eye.Y += world.World.GroundHeight((int)MathF.Floor(eye.X), (int)MathF.Floor(eye.Z));
                var look = target - eye;
                // The player camera is saved here and restored in the finally block, so a shot
                // leaves the simulation camera unchanged even when rendering throws.
                var saved = world.Camera;
                var camera = Camera.Default;
                camera.Eye = eye;
                camera.Far = 480f;
                // Yaw uses atan2(x, z), so yaw 0 looks along +Z. Pitch is rise over horizontal
                // distance, and the 0.001 floor keeps a target straight above or below at about
                // ±90 degrees.
                camera.Yaw = MathF.Atan2(look.X, look.Z);
                camera.Pitch = MathF.Atan2(look.Y, MathF.Max(0.001f, new Vector2(look.X, look.Z).Length()));
                world.Camera = camera;
                byte[] pixels;
                try
                {
                    // Prewarming before drawing builds the world around the eye, up to the 480 far
                    // plane, so the captured frame is not missing geometry.
                    if (world.Planetary != null) view.PrewarmPlanetary(world);
                    else view.Prewarm(world.World, eye, camera.Far);
                    // The cloud time is pinned to 40 before every pass so that clouds look the
                    // same in all shots; only the surface contents after the third pass are
                    // captured.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        view.SetCloudTimeForHarness(40f);
                        view.RenderPass(surface, world, false, 0, 0, width, height, true, true);
                    }
                    pixels = surface.Capture();
                }
                finally { world.Camera = saved; }
                string file = Path.Combine(directory, name + ".png");
                SaveRgbaAsPng(pixels, width, height, file);
                string? pilotFile = null;
                // The pilot anchor is projected with the same view and projection, with aspect
                // width/height, as the frame just rendered.
                if (crop is AircraftPilotAnchor anchor)
                {
                    var clip = Vector4.Transform(new Vector4(anchor.Origin, 1f), camera.View * camera.Proj((float)width / height));
                    // A non-positive W means the anchor lies behind the camera; then no close-up
                    // is written and pilotCloseUp stays null.
                    if (clip.W > 0f)
                    {
                        // Clip space is mapped to pixels with Y flipped: x/w = 0 and y/w = 0 give
                        // the centre pixel 960,540 on a 1920x1080 frame.
                        int cx = (int)((1f + clip.X / clip.W) * width * 0.5f), cy = (int)((1f - clip.Y / clip.W) * height * 0.5f);
                        // The 512 px window is centred on that pixel and clamped inside the image:
                        // centre 960,540 gives left 704 and top 284, while cx = 1900 clamps left
                        // to 1408.
                        int left = Math.Clamp(cx - 256, 0, Math.Max(0, width - 512)), top = Math.Clamp(cy - 256, 0, Math.Max(0, height - 512));
                        var close = new byte[512 * 512 * 4];
                        // Rows are copied one by one and the loop stops at the bottom of the
                        // image. Rows it does not reach stay zero, which is transparent black.
                        for (int y = 0; y < 512 && top + y < height; y++)
                            Array.Copy(pixels, ((top + y) * width + left) * 4, close, y * 512 * 4, Math.Min(512, width - left) * 4);
                        pilotFile = Path.Combine(directory, name + "-pilot.png");
                        SaveRgbaAsPng(close, 512, 512, pilotFile);
                    }
                }
                // Only file names are stored, relative to the proof directory; this anonymous
                // record is serialized into the shots array of result.json.
                return new { name, file = Path.GetFileName(file), eye = new[] { eye.X, eye.Y, eye.Z }, target = new[] { target.X, target.Y, target.Z },
                    pilotCloseUp = pilotFile == null ? null : Path.GetFileName(pilotFile) };
            }

            // Player 2 takes the town aircraft with this place in the traffic list as its pilot, is
            // photographed beside it with a close-up of the seat, and gets out again; each step is
            // a check.
            void PlaceShot(int index, string name)
            {
                var cars = sim.World.RealTownCars;
                // The index must fall inside the traffic list and name an aircraft; otherwise the
                // failure is recorded and the rest of this scene is skipped.
                bool exists = index >= 0 && index < cars.Count && sim.World.IsRealTownAircraft(cars[index].Building, cars[index].Vehicle);
                Check(exists, name + "/aircraft-in-traffic");
                if (!exists) return;
                var car = cars[index];
                // Player 2 is placed half a metre above the vehicle before taking it.
                sim.Player2.Spawn(car.Position + new Vector3(0f, 0.5f, 0f));
                sim.Planetary?.AdoptCompatibilityAction(2);
                bool taken = sim.World.TakeRealTownVehicle(car.Building, car.Vehicle, 2, out string message);
                Check(taken, name + "/player-2-takes-the-controls (" + message + ")");
                if (!taken) return;
                // The anchor is only passed to the capture when the seat is known, so an unknown
                // seat produces a shot without a close-up.
                bool seated = sim.World.TryGetDrivenRealTownAircraftPilot(2, out var anchor);
                Check(seated, name + "/pilot-seat-known");
                // Forward follows the vehicle's yaw as (sin, cos) and side is perpendicular to it.
                // The camera sits 9 m to the side, 4 m up and 3 m behind, aimed 1 m above the
                // vehicle.
                var forward = new Vector3(MathF.Sin(car.Yaw), 0f, MathF.Cos(car.Yaw));
                var side = new Vector3(forward.Z, 0f, -forward.X);
                shots.Add(CaptureShot(renderer, sim, name, car.Position + side * 9f + Vector3.UnitY * 4f - forward * 3f, car.Position + Vector3.UnitY,
                    1920, 1080, false, seated ? anchor : null));
                // Getting out is itself a check, and its message is written into the check name.
                Check(sim.World.LeaveRealTownVehicle(2, new Vector3(0.3f, 1.8f, 0.3f), out _, out string leaveMessage), name + "/player-2-gets-out (" + leaveMessage + ")");
            }

            // The local player presses X where they stand: at the coaster station it boards the
            // coaster, seated on it it gets them out.
            void PickOutCoasterMonorailExit(int local)
            {
                // The press carries MountToggle; HotbarSet -1 is also used for the neutral input
                // below.
                var press = new FrameInput { HotbarSet = -1, MountToggle = true };
                switch (local)
                {
                    // For players 2 to 4 the main update runs with neutral input and only that
                    // player's update receives the press, so player 1 does not toggle too. Each
                    // step advances 1/60 s.
                    case 2: sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f); sim.UpdatePlayer2(in press, 1f / 60f); break;
                    case 3: sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f); sim.UpdatePlayer3(in press, 1f / 60f); break;
                    case 4: sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f); sim.UpdatePlayer4(in press, 1f / 60f); break;
                    default: sim.Update(press, 1f / 60f); break;
                }
            }
            void FigureShot(string name, Vector3 eye, Vector3 target, bool ground, AircraftPilotAnchor? crop = null)
            {
                shots.Add(CaptureShot(renderer, sim, name, eye, target, 1920, 1080, ground, crop));
            }
            Vector3 Site(WorldAttractionSite site, float x, float y, float z)
            {
                // A site-local offset is turned by the site's quarter turns and added to its
                // origin at BaseY; with zero turns, Site(brickski, -32, 21, 38) is simply the site
                // position plus (-32, 21, 38).
                return new Vector3(site.X, site.BaseY, site.Z) + BrickPartPlacement.Rotate(new Vector3(x, y, z), site.QuarterTurns);
            }

            // Layouts 8 and newer use the connected-city shot list; older layouts use the longer
            // list in the else branch.
            if (sim.PartsLayoutVersion >= 8)
            {
                FigureShot("01-connected-starter-square", new Vector3(fcx + 0.5f, 2.82f, fcz - 0.5f), new Vector3(fcx, 5f, fcz - 39f), false);
                FigureShot("02-connected-streets-and-towers", new Vector3(fcx, 32f, fcz + 115f), new Vector3(fcx, 8f, fcz - 30f), false);
                FigureShot("03-connected-aerial", new Vector3(fcx - 205f, 100f, fcz + 200f), new Vector3(fcx + 5f, 7f, fcz - 15f), false);
                // Every place the guide lists is a real destination of this world: a point of interest with its name.
                Check(BrickWorldSets.ForGuide(sim.Edition, sim.PartsLayoutVersion).All(place => sim.GetPointsOfInterest().Any(poi => poi.Name == place.Name)), "world/thirty-activities-fortynine-walkin-locations");

                // Single requires exactly one plan entry with this set number; none or several
                // throw and end the shot sequence through the catch block.
                var restaurant = BrickQualityCityPlan.ForLayout(sim.PartsLayoutVersion).Single(p => p.SetNumber == 10243);
                FigureShot("04-real-restaurant-glass", restaurant.ToWorld(-4, 2.82f, restaurant.Depth * 0.5f + 3), restaurant.ToWorld(-4, 2.3f, restaurant.Depth * 0.5f - 4), false);

                var brickski = sim.WorldAttractions.Single(s => s.Id == "brickski");
                var brickpark = sim.WorldAttractions.Single(s => s.Id == "brickpark");
                // SeasonClock is 12 for the ski-village shot and 38 for the following ones, and it
                // is not reset afterwards.
                sim.Time.SeasonClock = 12f;
                FigureShot("05-ski-village-people-and-lift", Site(brickski, -32, 21, 38), Site(brickski, 0, 9, -4), false);
                sim.Time.SeasonClock = 38f;
                FigureShot("06-skiers-use-the-slope", Site(brickski, -10, 3, 29), Site(brickski, 1, 11, -13), false);
                FigureShot("07-park-people-and-actual-ride", Site(brickpark, 36, 7, 16), Site(brickpark, 0, 7, -4), false);

                FigureShot("08-canyon-overlook-and-city", new Vector3(fcx - 385, 33, fcz + 180), new Vector3(fcx - 300, 4, fcz + 170), false);
                FigureShot("09-canyon-entry-and-bridge", new Vector3(fcx - 265, 4, fcz + 99), new Vector3(fcx - 325, 4, fcz + 163), false);

                var tower = BrickCompactCityPlan.Towers[0];
                FigureShot("10-real-tower-entrance", tower.ToWorld(15, 2.82f, 29), tower.ToWorld(0, 10, 0), false);
                var airport = sim.WorldAttractions.Single(s => s.Id == "brickairport");
                FigureShot("11-airport-and-city-air-traffic", Site(airport, 12, 6, 42), Site(airport, 0, 40, -15), false);
                var figures = new List<AmbientLifePose>();
                // Ambient figures are collected within 450 around the spawn point, and the budget
                // check allows at most 64 poses.
                sim.CollectAmbientLife(sim.SpawnPos, 450, figures);
                Check(figures.Count <= 64, "ambient/strict-pose-budget");
                Check(figures.Any(p => p.Kind == AmbientLifeKind.Aircraft) && figures.Any(p => p.Kind == AmbientLifeKind.VirtualAircraftPilot), "ambient/actual-aircraft-routes-in-the-shared-town");

                Check(!sim.EditionRules.ShowThoughtBubbles && !sim.EditionRules.AllowFantasySkyEffects, "world/no-legacy-thought-or-falling-star-effects");

                sim.Time.Day = 0.9f; // well past dusk
                FigureShot("12-dynamic-lanterns-night-on", new Vector3(fcx - 7, 2.82f, fcz - 4), new Vector3(fcx - 17, 1, fcz - 14), false);
                // At night between 1 and 8 dynamic city lights must be active in the last rendered
                // frame.
                Check(renderer.LastDynamicCityLights > 0 && renderer.LastDynamicCityLights <= 8, "lighting/real-bounded-lamp-list-active-at-night");
                // This is a static switch; it is turned back on straight after the shot so later
                // shots render with light effects.
                ChunkMesher.LightEffectsEnabled = false;
                FigureShot("13-dynamic-lanterns-night-off", new Vector3(fcx - 7, 2.82f, fcz - 4), new Vector3(fcx - 17, 1, fcz - 14), false);
                Check(renderer.LastDynamicCityLights == 0, "lighting/settings-disable-the-local-light-list");
                ChunkMesher.LightEffectsEnabled = true;

                sim.Time.Day = 0.69f;
                FigureShot("14-connected-boulevard-dusk", new Vector3(fcx - 115, 2.82f, fcz - 44), new Vector3(fcx + 70, 4, fcz - 45), false);
                sim.Time.Day = 0.5f;
            }
            else
            {
                FigureShot("01-city-aerial-40m", new Vector3(fcx + 130, 41, fcz - 90), new Vector3(fcx + 45, 6, fcz - 72), true);
                FigureShot("02-shopping-street", new Vector3(fcx + 85, 2.75f, fcz - 73), new Vector3(fcx + 65, 8, fcz - 42), true);
                FigureShot("03-neighbourhood-street", new Vector3(fcx - 23, 2.75f, fcz + 67), new Vector3(fcx - 82, 7, fcz + 39), true);
                FigureShot("04-city-square", new Vector3(fcx - 55, 15.0f, fcz + 70), new Vector3(fcx - 22, 4, fcz + 29), true);
                FigureShot("05-working-station", new Vector3(fcx + 100, 10, fcz + 75), new Vector3(fcx + 123, 4, fcz + 103), true);
                FigureShot("06-western-street", new Vector3(fcx - 270, 12, fcz - 73), new Vector3(fcx - 323, 5, fcz - 73), false);
                FigureShot("07-knights-castle", new Vector3(fcx + 250, 21, fcz + 124), new Vector3(fcx + 310, 7, fcz + 164), false);
                FigureShot("08-pirate-harbour", new Vector3(fcx - 345, 20, fcz + 260), new Vector3(fcx - 300, 5, fcz + 310), false);
                FigureShot("12-rich-theme-park", new Vector3(fcx + 158, 24, fcz - 75), new Vector3(fcx + 202, 5, fcz - 104), false);
                FigureShot("13-rich-ski-resort", new Vector3(fcx - 82, 25, fcz - 166), new Vector3(fcx - 113, 8, fcz - 202), false);
                FigureShot("14-rich-airport", new Vector3(fcx - 28, 18, fcz - 165), new Vector3(fcx + 2, 7, fcz - 204), false);
                FigureShot("15-rich-fire-station", new Vector3(fcx - 85, 10, fcz - 73), new Vector3(fcx - 112, 6, fcz - 40), true);
                FigureShot("16-rich-bus-stop", new Vector3(fcx - 79, 4, fcz + 174), new Vector3(fcx - 56, 3, fcz + 171), false);
                FigureShot("11-distant-city-skyline", new Vector3(fcx - 180, 90, fcz + 200), new Vector3(fcx + 30, 12, fcz), false);
                // Every walk-in set destination of the plan is listed in the guide.
                Check(BrickSetDestinationPlan.All.Where(set => set.WalkIn).All(set => BrickWorldSets.ForGuide(sim.Edition, sim.PartsLayoutVersion).Any(place => place.Id == set.Id)), "world/thirty-activities-fortyfive-walkin-set-locations-in-guide");

                Check(sim.World.PartsTerrainSource.CityLightCount > 30, "world/actual-bounded-component-lanterns");
                Check(sim.SpawnPos == BrickCityPlan.SpawnForLayout(sim.PartsLayoutVersion), "world/starts-at-minifigure-scale-boulevard");

                FigureShot("17-modular-city-boulevard", new Vector3(fcx - 15, 12, fcz - 421), new Vector3(fcx, 4, fcz - 456), false);

                var spectacle = BrickSpectacleBuildingPlan.Buildings.Single(b => b.SetNumber == 10243);
                FigureShot("18-restaurant-real-interior", spectacle.ToWorld(3, 2.85f, 4.8f), spectacle.ToWorld(2, 2.1f, -4), false);
                FigureShot("19-restaurant-upper-stairs", spectacle.ToWorld(-3.2f, 6.1f, 5.5f), spectacle.ToWorld(-6, 3.0f, 2), false);
                FigureShot("20-space-base-and-real-rocket", new Vector3(fcx + 139, 14, fcz - 430), new Vector3(fcx + 169, 4, fcz - 457), false);
                FigureShot("21-balloon-open-basket", new Vector3(fcx + 120, 3.0f, fcz - 388), new Vector3(fcx + 124.5f, 3.0f, fcz - 399.5f), false);
                sim.Time.Day = 0.0f;
                FigureShot("22-lanterns-at-night", new Vector3(fcx - 20, 2.82f, fcz - 428), new Vector3(fcx - 40, 2.4f, fcz - 450), false);
                sim.Time.Day = 0.5f;
                // Iconic shots are numbered from 23. The eye distance grows with the set's half
                // width: a half width of 20 gives 56, so the eye sits at offset (25.2, 24, 56)
                // from the set.
                int figureIndex = 23;
                foreach (var set in BrickIconicSetPlan.All)
                {
                    float distance = set.HalfWidth * 1.3f + 30;
                    FigureShot($"{figureIndex++:00}-iconic-{set.SetNumber}", new Vector3(fcx + set.X + distance * 0.45f, 24, fcz + set.Z + distance), new Vector3(fcx + set.X, 9, fcz + set.Z - 2), false);
                }
                // Recent-set shots are numbered from 41 onward, each taken from the same
                // set-relative offset.
                int recentIndex = 41;
                foreach (var set in BrickRecentSetPlan.All)
                    FigureShot($"{recentIndex++:00}-recent-{set.SetNumber}", set.ToWorld(27, 19, 52), set.ToWorld(0, 6, -1), false);
                var recentStreet = BrickRecentSetPlan.All[0];
                var clubStreet = BrickRecentSetPlan.All[1];
                FigureShot("51-recent-liann-street", recentStreet.ToWorld(10, 2.82f, 26), recentStreet.ToWorld(0, 4, 0), false);
                FigureShot("52-recent-clubhouse-street", clubStreet.ToWorld(-12, 2.82f, 27), clubStreet.ToWorld(0, 5, 0), false);
                FigureShot("33-eye-boulevard-north", new Vector3(fcx - 48, 2.82f, fcz - 439), new Vector3(fcx + 35, 3.8f, fcz - 450), false);
                FigureShot("34-eye-boulevard-south", new Vector3(fcx + 48, 2.82f, fcz - 421), new Vector3(fcx - 35, 3.8f, fcz - 407), false);
                FigureShot("35-eye-restaurant-front", new Vector3(fcx - 27, 2.82f, fcz - 438), spectacle.ToWorld(0, 3.3f, 8), false);
                FigureShot("36-eye-interior-and-stairs", spectacle.ToWorld(3, 2.82f, 5.1f), spectacle.ToWorld(-4, 3.2f, -1), false);
                sim.Time.Day = 0.72f;
                FigureShot("37-eye-evening-boulevard", new Vector3(fcx - 48, 2.82f, fcz - 439), new Vector3(fcx + 35, 3.8f, fcz - 450), false);
                sim.Time.Day = 0.5f;
                FigureShot("56-quality-starter-square", new Vector3(fcx + 0.5f, 2.82f, fcz - 920.5f), new Vector3(fcx, 5, fcz - 952), false);
                var qualityRestaurant = BrickQualityCityPlan.All.Single(p => p.SetNumber == 10243);
                FigureShot("57-quality-transparent-restaurant-window", qualityRestaurant.ToWorld(-4, 2.82f, qualityRestaurant.Depth * 0.5f + 3), qualityRestaurant.ToWorld(-4, 2.3f, qualityRestaurant.Depth * 0.5f - 4), false);

                var resort = BrickSetDestinationPlan.All.Single(p => p.SetNumber == 10325);
                FigureShot("58-ski-village-with-lodge", resort.Entrance + new Vector3(7, 3, 7), resort.Entrance + new Vector3(0, 2, -4), false);

                FigureShot("59-park-promenade-and-attractions", new Vector3(fcx + 167, 3, fcz - 73), new Vector3(fcx + 202, 6, fcz - 103), false);
                FigureShot("38-flight-city-composition", new Vector3(fcx - 105, 52, fcz - 490), new Vector3(fcx + 5, 6, fcz - 430), false);
            }

            // Player 2's position and flying state and the local player count are saved here and
            // restored after the coaster scene.
            var second = sim.Player2.Position;
            bool secondFlying = sim.Player2.Flying;
            int priorLocals = sim.LocalPlayers;
            // Two local players make player 2 active for the aircraft scenes.
            sim.SetLocalPlayers(2);
            PlaceShot(5, "39-real-airplane-with-seated-pilot");
            PlaceShot(0, "40-real-helicopter-with-seated-pilot");
            var extraPlayer3 = sim.Player3.Position;
            var extraPlayer4 = sim.Player4.Position;
            sim.SetLocalPlayers(4);
            Vector3 boardingCenter = sim.ThemeParkRideBoardingPosition;
            // The area within 32 of the boarding point is loaded before the riders are spawned
            // there.
            sim.World.EnsureArea((int)boardingCenter.X - 32, (int)boardingCenter.Z - 32, (int)boardingCenter.X + 32, (int)boardingCenter.Z + 32);
            for (int local = 2; local <= 4; local++)
            {
                var rider = sim.LocalPlayer(local);
                rider.Spawn(boardingCenter);
                rider.Flying = false;
                sim.Planetary.AdoptCompatibilityAction(local);
                PickOutCoasterMonorailExit(local);
                int seat = sim.ThemeParkRideSeatForLocal(local);
                // Boarding requires the rider flag, seat local-2 (local 2 takes seat 0), no static
                // chair, a matching seat owner, and a position within 0.01 of the seat (0.0001
                // squared).
                bool boarded = sim.IsThemeParkRider(local) && seat == local - 2 && !rider.Sitting
                    && sim.ThemeParkRideSeatOwner(seat).Local == local
                    && Vector3.DistanceSquared(rider.Position, sim.GetThemeParkRideSeatPosition(seat)) < 0.0001f;
                report.AppendLine($"55-coaster/local-{local}: seat={seat}; staticChair={rider.Sitting}; atStation={sim.ThemeParkRideAtStation}; position={rider.Position}");
                Check(boarded, "55-coaster/local-" + local + "-ordinary-X-seated");
                // A boarding failure throws rather than continuing, because the station shot and
                // the exit checks assume all three riders are seated; the catch block records the
                // failure.
                if (!boarded) throw new InvalidOperationException("Coaster X boarding failed for local " + local);
            }
            Check(sim.ThemeParkRideCarCount == 2, "55-coaster/two-actual-articulated-cars");
            var firstCar = sim.GetThemeParkRideCarPose(0);
            Vector3 rideRight = sim.ThemeParkRideRight;
            // The camera stands 9 m to the ride's right and 6 m up, aimed 1.3 m above the first
            // car's position.
            FigureShot("55-coaster-station-multi-car", boardingCenter + rideRight * 9 + Vector3.UnitY * 6, firstCar.Item1 + Vector3.UnitY * 1.3f, false);
            // A second press at the same place must take each rider off again and leave them not
            // sitting.
            for (int local = 2; local <= 4; local++)
            {
                PickOutCoasterMonorailExit(local);
                Check(!sim.IsThemeParkRider(local) && !sim.LocalPlayer(local).Sitting, "55-coaster/local-" + local + "-ordinary-X-exits");
            }
            // Players 3 and 4 return to their earlier positions, and player 2 also gets back its
            // flying state and compatibility action.
            sim.Player3.Spawn(extraPlayer3);
            sim.Player4.Spawn(extraPlayer4);
            sim.Player2.Spawn(second);
            sim.Player2.Flying = secondFlying;
            sim.Planetary.AdoptCompatibilityAction(2);
            sim.SetLocalPlayers(priorLocals);

            // Multiplayer and finish.
            var search = sim.Entities.First(e => ValteTor.Core.Models.IsWorldFigure(e.Model) && Array.IndexOf(ValteTor.Core.Models.WorldFigureNames, e.Model.Name) < 26);
            Vector3 searchStart = search.Pos;
            sim.SetLocalPlayers(3);
            // Players 2 and 3 stand 1.2 m on either side of the figure, in different colours, so
            // both appear in the shot.
            sim.Player2.Spawn(search.Pos + new Vector3(-1.2f, 0, 0));
            sim.Player3.Spawn(search.Pos + new Vector3(1.2f, 0, 0));
            sim.Player2Color = Tile.GrassTop;
            sim.Player3Color = Tile.Sand;
            sim.Planetary.AdoptCompatibilityAction(2);
            sim.Planetary.AdoptCompatibilityAction(3);
            // The figure's height is the top of its highest box times its scale. The aim point is
            // at 48% of that, but at least 1 m: a height of 1.8 gives 0.864, which becomes 1.0.
            float personHeight = search.Model.Boxes.Max(box => box.Max.Y) * search.Scale;
            Vector3 personCenter = search.Pos + new Vector3(0, MathF.Max(1.0f, personHeight * 0.48f), 0);
            FigureShot("09-players-and-actual-search-figure", personCenter + new Vector3(3.3f, 1.0f, 5.2f), personCenter, false);
            // Entities 26 to 29 are treated as the racecars, and their positions are copied first
            // so the check below can show the shot did not move them.
            var racecars = Enumerable.Range(26, 4).Select(i => sim.Entities[i]).ToArray();
            var parkedRacecarPositions = racecars.Select(car => car.Pos).ToArray();
            // The camera aims 0.7 m above the average position of the four cars and stands 13 m
            // along the first car's heading, 4 m to its right and 4.3 m up.
            Vector3 raceCenter = racecars.Aggregate(Vector3.Zero, (sum, car) => sum + car.Pos) / racecars.Length + Vector3.UnitY * 0.7f;
            Vector3 aisleForward = new Vector3(MathF.Sin(racecars[0].Yaw), 0, MathF.Cos(racecars[0].Yaw));
            Vector3 aisleRight = new Vector3(aisleForward.Z, 0, -aisleForward.X);
            FigureShot("10-real-LEGO-racecars", raceCenter + aisleForward * 13 + aisleRight * 4 + Vector3.UnitY * 4.3f, raceCenter, false);
            // SequenceEqual compares each Vector3 exactly, so any movement of a car fails this
            // check.
            Check(racecars.Select(c => c.Pos).SequenceEqual(parkedRacecarPositions), "racecars/photographed-in-their-real-parking-places");
            Check(search.Pos == searchStart, "actors/search-figure-photographed-at-its-real-world-position");
            Check(ReferenceEquals(partWorld, sim.World.PartWorld), "world/same-real-component-source-for-every-shot");
            // The site string is rebuilt in the same format as the snapshot, so any moved, turned
            // or removed site changes it.
            Check(siteHash == string.Join(";", sim.WorldAttractions.Select(s => $"{s.Id}:{s.X}:{s.BaseY}:{s.Z}:{s.QuarterTurns}")), "world/no-sites-moved-or-isolated-for-pictures");
            Check(partWorld.Stats.PlacedParts == partStats.PlacedParts && partWorld.Stats.RemovedGeneratedParts == partStats.RemovedGeneratedParts, "world/captures-do-not-edit-the-city");
        }
        catch (Exception ex)
        {
            // An escaped exception counts as one failure and its full text goes into both the
            // report and stderr, and the output files are still written.
            failures++;
            report.AppendLine(ex.ToString());
            Console.Error.WriteLine(ex);
        }

        File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString());
        // result.json holds the totals and every shot record gathered before any exception.
        File.WriteAllText(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { checks, failures, shots }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"City smoke: {checks} checks, {failures} failures. Proof: {directory}");
        // Any failure, from a check or an exception, gives exit code 1.
        return failures == 0 ? 0 : 1;
    }
}
