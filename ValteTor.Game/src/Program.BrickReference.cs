using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using System.Globalization;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using Vortice.Direct3D11;
using SDWinForms = System.Drawing;
using static ValteTor.Core.World;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Renders the brick look reference plates into <paramref name="outputDirectory"/>
    /// and returns the process exit code.
    /// </summary>
    private static int RunBrickReference(
        string outputDirectory,
        int width,
        int height,
        string only,
        float day,
        string weather = "clear",
        int fov = 75)
    {
        // No variable may silently fall back to the town center.
        Vector3 ReadPoint(string key)
        {
            var raw = Environment.GetEnvironmentVariable(key)
                ?? throw new ArgumentException($"Missing {key}");
            // Exactly three comma-separated parts are required. Each part is parsed with the
            // invariant culture, so the decimal separator is always a dot.
            var parts = raw.Split(',');
            if (parts.Length != 3) throw new ArgumentException($"Expected x,y,z in {key}");
            return new(float.Parse(parts[0], CultureInfo.InvariantCulture),
                       float.Parse(parts[1], CultureInfo.InvariantCulture),
                       float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        SetConsoleUtf8BestEffort();
        Settings settings = new()
        {
            ViewDistance = 6,
            AutoViewDistance = false,
            FovDeg = fov
        };
        // Surrounding quotes and whitespace are stripped so that a quoted path passed through an
        // environment variable still resolves.
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        // Numeric, diagnostic captures of EXACT world positions need a level
        // pad: slope-anchoring would move the building off its asserted
        // position and blur what the profile measures. Town art scenes keep
        // the anchored behaviour.
        BrickPartsTerrainSource.ReferenceScenes =
            !only.StartsWith("town", StringComparison.OrdinalIgnoreCase);

        using GraphicsDevice device = new(
            new TextureAtlas(settings.TextureQuality, WorldEdition.Classic));
        // Reference plates render offscreen at the requested resolution.
        using OffscreenSurface surface = new(device, width, height);
        using WorldRenderer renderer = new(device)
        {
            ShowFirstPersonHand = false,
            PlanetarySpatialCulling = Environment.GetEnvironmentVariable(
                "FUNCRAFT_LOOK_PLANET_CULL") != "off"
        };
        Console.WriteLine(
            $"look-device={device.AdapterDescription}; " +
            $"planet-culling={renderer.PlanetarySpatialCulling}; size={width}x{height}");
        renderer.RealTownCulling = Environment.GetEnvironmentVariable(
            "FUNCRAFT_LOOK_TOWN_CULL") != "off";
        // These are static renderer switches, so they hold for every renderer in the process, not
        // only this one.
        WorldRenderer.RealTownDoorSnap = true;
        WorldRenderer.ChurchLightAtOnce = true;
        WorldRenderer.ChurchLightSeconds = 20f;
        if (float.TryParse(
                Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_SHELL_DISTANCE"),
                CultureInfo.InvariantCulture,
                out float look_shell))
            renderer.RealTownDetailDistance = look_shell;

        if (float.TryParse(
                Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_LOD_DISTANCE"),
                CultureInfo.InvariantCulture,
                out float look_lod))
            WorldRenderer.RealTownLodDistance = look_lod;
        if (float.TryParse(
                Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_STUD_DISTANCE"),
                CultureInfo.InvariantCulture,
                out float look_stud))
            renderer.RealTownStudDistance = look_stud;
        // The UI viewport is set to the offscreen size at 96 DPI, together with a UI scale of 1,
        // so UI-dependent drawing matches the plate resolution.
        WorldRenderer.SetUiViewportContext(
            width,
            height,
            width,
            height,
            96);
        WorldRenderer.UiScale = 1f;
        Simulation sim = new(
            94071,
            128,
            6,
            edition: WorldEdition.Classic,
            partsLayoutVersion: 9,
            landscapeTemplate: CityLandscapeTemplate.Starter);
        // Every look plate must mirror the settings the game actually
        // ships, so pin the same persisted values here, or the reference
        // plates disagree with the live game.
        ApplyPersistentSettingsToSim(sim, settings);
        AuditAllesDicht(sim);
        // Pinned at 6, NOT the Settings auto rule.
        sim.SetViewDistance(6);
        sim.Weather.ForceState(weather switch
        {
            "rain" => Weather.Kind.Rain,
            "snow" => Weather.Kind.Snow,
            _ => Weather.Kind.Clear
        });
        // The weather is locked, so the forced state cannot change while the plates are taken.
        sim.Weather.Locked = true;
        sim.Time.Day = day;
        sim.EnablePlanetaryRoundWorld();
        // The FUNCRAFT_LOOK_FAR_WATER=off comparison plate draws the horizon
        // without the imported surface water level.
        if (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FAR_WATER") == "off")
            sim.Planetary.Universe.ImportedSurfaceWaterLevel = null;
        // FUNCRAFT_LOOK_DOORS=open: open every door up front.
        if (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_DOORS") == "open"
            && World.RealTownModelDoors != null)
        {
            for (int building = 0;
                 building < BrickRealTownPlan.Buildings.Length;
                 building++)
            {
                if (!World.RealTownModelDoors.TryGetValue(
                        BrickRealTownPlan.Buildings[building].Model,
                        out RealTownDoor[]? doors))
                    continue;
                // Door ids pack the building index and the hinge into one int as building * 1024 +
                // hinge, so a model is assumed to hold fewer than 1024 hinges.
                for (int hinge = 0; hinge < doors.Length; hinge++)
                    sim.World.ToggleRealTownDoor(building * 1024 + hinge, default, default);
            }
        }
        // The figure clock set here applies to every plate until the figure plates below overwrite
        // it and then clear it.
        if (double.TryParse(
                Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FIGURE_CLOCK"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double clock))
            WorldRenderer.RealTownFigureClock = clock;
        // Ride every install to an arbitrary point of its authored cycle
        // before any plate reads the world, so a plate can be taken MID
        // RIDE. Driven through the live code (UpdateRealTownRides).
        if (float.TryParse(
                Environment.GetEnvironmentVariable(
                    "FUNCRAFT_LOOK_RIDE_SECONDS"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float rideSeconds))
            for (float elapsed = 0f; elapsed < rideSeconds; elapsed += 0.1f)
                sim.World.UpdateRealTownRides(0.1f);
        // Start a fire at the named building. No maintenance tick is run,
        // so the plate preserves the ignition pose.
        string? fireModel = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FIRE");
        if (!string.IsNullOrEmpty(fireModel))
        {
            // A model name that matches no building gives -1, which is passed on to
            // StartRealTownFire unchecked.
            int fireBuilding = Array.FindIndex(
                BrickRealTownPlan.Buildings,
                b => b.Model == fireModel);
            sim.World.StartRealTownFire(fireBuilding, 1f);
        }
        float townOrigin = 8192f;
        float townBase = 40f;
        string? interiorModel = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_MODEL");
        if (!string.IsNullOrWhiteSpace(interiorModel))
        {
            var building = Array.FindIndex(BrickRealTownPlan.Buildings, x => x.Model == interiorModel);
            if (building < 0) throw new ArgumentException($"Unknown look model: {interiorModel}");
            var building_value = BrickRealTownPlan.Buildings[building];
            // The building's quarter turns rotate the eye and target, which are read in
            // building-local space, before they are offset to the building's world position.
            var rotation = Matrix4x4.CreateRotationY(-building_value.QuarterTurns * MathF.PI * .5f);
            var origin = BrickRealTownPlan.WorldPosition(building_value);
            Capture($"town-interior-{interiorModel}",
                Vector3.Transform(ReadPoint("FUNCRAFT_LOOK_EYE"), rotation) + origin,
                Vector3.Transform(ReadPoint("FUNCRAFT_LOOK_TARGET"), rotation) + origin);
            // An interior capture is the only plate of the run, and the fixed reference groups are
            // not rendered.
            return 0;
        }

        const int CloseSquare = 700, CloseForest = 800, CloseBridge = 900, CloseVillage = 1000;

        // ====== GROUP A: stacking, line and integrity ======
        Capture("ref1-stack-square", ReferencePoint(CloseSquare, -3f, 2.8f, 24f), ReferencePoint(CloseSquare, 0f, 9f, 0f));

        // ====== GROUP B: painted look and palette ======
        Capture("ref2-cherry-and-shop", ReferencePoint(CloseSquare, -8f, 2.8f, 13f), ReferencePoint(CloseSquare, -14f, 8f, 6f));
        Capture("ref3-fir-forest", ReferencePoint(CloseForest, 2f, 4.5f, 10f), ReferencePoint(CloseForest, 0f, 8f, -20f));
        Capture("ref4-bridge", ReferencePoint(CloseBridge, -30f, 2.2f, 20f), ReferencePoint(CloseBridge, 10f, 5f, -4f));
        Capture("ref5-village", ReferencePoint(CloseVillage, -6f, 2.8f, 26f), ReferencePoint(CloseVillage, 6f, 6f, -12f));

        // ====== GROUP C: the tree plates ======
        const int CloseTrees = 1450;
        const int TreeRow = 600;
        Capture("trees-g1-town", ReferencePoint(CloseTrees, 0f, 3.4f, TreeRow + 64), ReferencePoint(CloseTrees, 0f, 4.6f, TreeRow + 44));
        Capture("trees-g2-country", ReferencePoint(CloseTrees, 0f, 3.4f, TreeRow + 24), ReferencePoint(CloseTrees, 0f, 4.6f, TreeRow + 4));
        Capture("trees-g3-other", ReferencePoint(CloseTrees, 0f, 3f, TreeRow - 16), ReferencePoint(CloseTrees, 0f, 3.4f, TreeRow - 36));
        Capture("trees-g4-close", ReferencePoint(CloseTrees, -13f, 3.2f, TreeRow + 53), ReferencePoint(CloseTrees, -12f, 5.2f, TreeRow + 44));
        Capture("trees-g5-above", ReferencePoint(CloseTrees, -4f, 15f, TreeRow + 60), ReferencePoint(CloseTrees, -4f, 3f, TreeRow + 44));

        // ====== HERO AREA: the same cameras, with the real model set placed
        // in the town when the hero scenes are selected.
        const int CloseHero = 1100;
        // The reference models are cleared first, so a run without hero scenes places none.
        BrickReferenceModels.Clear();
        if (Wants("hero"))
        {
            (string name, float dx, float dz)[] realSet =
            [
                ("10182.fldmesh", 21.5f, 18.3f),
                ("10036.fldmesh", -34f, 13f)
            ];
            foreach (var (name, dx, dz) in realSet)
            {
                // The models are resolved from a path relative to the working directory, and a
                // missing file is simply left out of the set.
                string path = Path.GetFullPath(
                    Path.Combine("tmp", "look", "models", name));
                if (File.Exists(path))
                {
                    BrickReferenceModels.Add(
                        path,
                        new(townOrigin + CloseHero + dx,
                            townBase + 1.42f,
                            townOrigin + dz),
                        0f);
                    Console.WriteLine("real set: " + path);
                }
            }
        }

        const int CloseNewTown = 470;

        // ====== GROUP D: the hero area ======
        Capture("ref6-hero-pavement",
            ReferencePoint(CloseHero, -9f, 3f, 7.4f), ReferencePoint(CloseHero, 8f, 4.4f, 10.6f));
        Capture("ref7-hero-across",
            ReferencePoint(CloseHero, -9f, 3.1f, -7f), ReferencePoint(CloseHero, 0f, 5.2f, 11f));
        Capture("ref8-hero-street",
            ReferencePoint(CloseHero, -34f, 3.2f, -1f), ReferencePoint(CloseHero, 0f, 4.2f, 4f));
        Capture("ref9-hero-tree",
            ReferencePoint(CloseHero, 2f, 3f, -4f), ReferencePoint(CloseHero, -8f, 6.5f, -14f));
        Capture("ref10-hero-facade",
            ReferencePoint(CloseHero, 3f, 4f, 1f), ReferencePoint(CloseHero, 3f, 5.2f, 11f));
        Capture("ref11-hero-cherry",
            ReferencePoint(CloseHero, 2f, 3f, -5f), ReferencePoint(CloseHero, 14f, 6.2f, -13.5f));

        // ====== GROUP E: the plates of the real model set ======
        Capture("ref12-hero-realset", ReferencePoint(CloseHero, 17f, 3.1f, -8f), ReferencePoint(CloseHero, 21.5f, 8.5f, 16f));
        Capture("ref13-hero-both", ReferencePoint(CloseHero, 1f, 3.4f, -10f), ReferencePoint(CloseHero, 11f, 6.5f, 14f));
        Capture("ref14-hero-realset-pavement", ReferencePoint(CloseHero, 36f, 3f, 7.2f),
            ReferencePoint(CloseHero, 18f, 5.5f, 11f));

        // ====== GROUP F: new-town street views ======
        Capture("town1-high-street",
            ReferencePoint(CloseNewTown, -70f, 3f, -2f), ReferencePoint(CloseNewTown, 40f, 6f, 0f));
        Capture("town2-square",
            ReferencePoint(CloseNewTown, 50f, 3.2f, -12f), ReferencePoint(CloseNewTown, 88f, 10f, 2f));
        Capture("town8-square-back",
            ReferencePoint(CloseNewTown, 76f, 3.2f, 10f), ReferencePoint(CloseNewTown, 30f, 6f, -6f));
        Capture("town3-pavement",
            ReferencePoint(CloseNewTown, -30f, 3f, 6.4f), ReferencePoint(CloseNewTown, 10f, 6f, 12f));
        Capture("town4-aerial",
            ReferencePoint(CloseNewTown, -90f, 40f, 60f), ReferencePoint(CloseNewTown, 20f, 4f, 0f));
        Capture("town5-north-row",
            ReferencePoint(CloseNewTown, 10f, 3.2f, 3f), ReferencePoint(CloseNewTown, -20f, 9f, -14f));
        Capture("town6-houses",
            ReferencePoint(CloseNewTown, -60f, 3.4f, 37f), ReferencePoint(CloseNewTown, -20f, 5f, 52f));
        Capture("town7-houses-aerial",
            ReferencePoint(CloseNewTown, -40f, 22f, 20f), ReferencePoint(CloseNewTown, -10f, 3f, 56f));
        // Extra town scenes from FUNCRAFT_LOOK_EXTRA: "name:eyex,eyey,eyez:tgtx,tgty,tgtz"
        foreach (string spec in (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_EXTRA") ?? "")
                     .Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = spec.Split(':');
            // A malformed extra spec is skipped silently instead of aborting the run. Vectors with
            // fewer than three parts still fail on indexing.
            if (parts.Length != 3) continue;
            static float[] ParseVector(string text) =>
                Array.ConvertAll(text.Split(','), value => float.Parse(
                    value, CultureInfo.InvariantCulture));

            var eye = ParseVector(parts[1]);
            var tgt = ParseVector(parts[2]);
            // Extra scenes are offset by CloseNewTown, so their coordinates are relative to the
            // new town.
            Capture("town-" + parts[0], ReferencePoint(CloseNewTown, eye[0], eye[1], eye[2]), ReferencePoint(CloseNewTown, tgt[0], tgt[1], tgt[2]));
        }

        // ====== GROUP G: the moon port world ======
        Capture("moon1-overview", MoonEye(-62f, 42f, -78f), MoonEye(0f, 2f, 8f));
        Capture("moon2-landing-pad", MoonEye(-6f, 2.4f, -50f), MoonEye(0f, 4f, 10f));
        Capture("moon3-plaza", MoonEye(-30f, 2.2f, -4f), MoonEye(10f, 3.5f, 10f));
        Capture("moon4-rovers", MoonEye(4f, 2.6f, 24f), MoonEye(30f, 1.5f, 42f));
        Capture("moon5-ships", MoonEye(-44f, 3.2f, 22f), MoonEye(-14f, 2f, 42f));

        // ====== STREET LIFE REFERENCES: cross traffic, fire brigade,
        // robbers and vehicles.
        StreetLifeLookShots(sim, Capture);
        FireBrigadeLookShots(sim, Capture);
        RobberLookShots(sim, Capture);
        VehicleLookShots(sim, Capture);
        // Flight, ride and drive sequences of the player's vehicles.
        FlightLookShots(sim, CaptureView);
        RideLookShots(sim, CaptureView);
        DriveLookShots(sim, CaptureView);
        // FUNCRAFT_LOOK_FIGURES=<count>: capture up to that many ride
        // figures, spread evenly over all of them, each at two clock phases.
        if (int.TryParse(
                Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FIGURES"),
                out int figureStride))
        {
            var pack = RealTownPack.Shared;
            if (pack != null)
            {
                // (name, eye, toward): the figure's torso transform is
                // building-local; compose the building's own placement to
                // look straight at it from its own front.
                var spots = new System.Collections.Generic.List<
                    (string name, Vector3 at, Vector3 dir)>();
                // FUNCRAFT_LOOK_FIGURES_ONLY=name-prefix,...: only figures
                // of the matching models.
                var onlyModels = (Environment.GetEnvironmentVariable(
                    "FUNCRAFT_LOOK_FIGURES_ONLY") ?? "").Split(
                    ',', StringSplitOptions.RemoveEmptyEntries);
                foreach (BrickRealTownPlan.Building building in
                         BrickRealTownPlan.Buildings)
                {
                    if (!pack.Models.TryGetValue(building.Model, out var model))
                        continue;
                    if (onlyModels.Length > 0 && !onlyModels.Any(
                            p => building.Model.StartsWith(
                                p, StringComparison.Ordinal)))
                        continue;
                    // The building's rotation is applied before its translation, matching
                    // System.Numerics row-vector order, so torso transforms end in world space.
                    var bm = Matrix4x4.CreateRotationY(
                        -building.QuarterTurns * (MathF.PI * .5f)) *
                        Matrix4x4.CreateTranslation(
                            BrickRealTownPlan.WorldPosition(building));
                    for (int f = 0; f < model.Figures.Length; f++)
                    {
                        Matrix4x4 torso = model.Instances[model.Figures[f].Torso]
                            .Transform * bm;
                        // The torso's local Z row taken flat and negated gives the direction the
                        // figure faces. The camera is set two units out along it, slightly raised,
                        // so each figure is seen from its own front.
                        Vector3 front = -Vector3.Normalize(new Vector3(
                            torso.M31, 0, torso.M33));
                        spots.Add((
                            $"fig-{building.Model}-{f}" +
                                (model.Figures[f].Rides ? "-rider" : ""),
                            torso.Translation,
                            front));
                    }
                }
                // Divide the spot count by the requested count to get a step size, clamping both
                // to at least one so a zero or negative count never divides by zero. Example: 37
                // spots and FUNCRAFT_LOOK_FIGURES=5 give stride 7, visiting spots 0, 7, 14, 21 and
                // 28.
                int stride = Math.Max(1, spots.Count / Math.Max(1, figureStride));
                // The i / stride bound caps the plates at figureStride even when the integer
                // stride leaves a remainder that would otherwise fit an extra spot. A count of
                // zero or less takes no plate.
                for (int i = 0; i < spots.Count && i / stride < figureStride;
                     i += stride)
                {
                    var (name, at, dir) = spots[i];
                    foreach (double phase in (double[])[1.0, 3.7])
                    {
                        WorldRenderer.RealTownFigureClock = phase;
                        Capture(
                            $"{name}-t{phase:0.0}",
                            at + dir * 2f + new Vector3(0, .35f, 0),
                            at + new Vector3(0, .1f, 0));
                    }
                }
                // The figure clock is cleared after the figure plates, so later plates are not
                // held at the last phase.
                WorldRenderer.RealTownFigureClock = null;
            }
        }

        // Door, car and driver looking references.
        {
            // FUNCRAFT_LOOK_DOOR_SHOTS=ModelName,...: every ground-level
            // hinge of each model, closed and then open.
            string[] doorShots = (Environment.GetEnvironmentVariable(
                "FUNCRAFT_LOOK_DOOR_SHOTS") ?? "").Split(
                ',', StringSplitOptions.RemoveEmptyEntries);
            foreach (string doorModel in doorShots)
            {
                int building = Array.FindIndex(
                    BrickRealTownPlan.Buildings,
                    x => x.Model == doorModel);
                if (building < 0 || World.RealTownModelDoors == null ||
                    !World.RealTownModelDoors.TryGetValue(
                        doorModel, out RealTownDoor[]? doors))
                    continue;
                var b = BrickRealTownPlan.Buildings[building];
                var w = BrickRealTownPlan.WorldPosition(b);
                for (int hinge = 0; hinge < doors.Length; hinge++)
                {
                    // Openings above the sill are skipped.
                    if (doors[hinge].Min.Y > 1.5f) continue;
                    // Doors that are already open are skipped.
                    if (sim.World.IsRealTownDoorOpen(building, hinge)) continue;
                    Vector3 world = BrickPartPlacement.Rotate(
                        (doors[hinge].Min + doors[hinge].Max) * .5f,
                        b.QuarterTurns) + w;
                    // The camera stands outward from the building center through the door
                    // midpoint. When the door sits within 0.1 of the center horizontally the
                    // direction is undefined, so it falls back to -Z.
                    Vector3 toward = world - w;
                    toward.Y = 0f;
                    toward = toward.LengthSquared() > .01f
                        ? Vector3.Normalize(toward)
                        : -Vector3.UnitZ;
                    Vector3 eye = world + toward * 3.2f +
                        new Vector3(0f, .4f, 0f);
                    Capture($"door-{doorModel}-{hinge}-closed", eye, world);
                    // Open the hinge and every leaf that swings with it
                    // (RealTownDoorLeaves) before the open comparison plate.
                    foreach (int leaf in World.RealTownDoorLeaves(building * 1024 + hinge))
                        if (!sim.World.IsRealTownDoorOpen(leaf / 1024, leaf % 1024))
                            sim.World.ToggleRealTownDoor(leaf, default, default);
                    Capture($"door-{doorModel}-{hinge}-open", eye, world);
                }
            }
        }
        // FUNCRAFT_LOOK_CARS=<count>: one plate per traffic car.
        if (int.TryParse(
                Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_CARS"),
                out int carShots))
        {
            IReadOnlyList<RealTownCar> cars = sim.World.RealTownCars;
            // The count of car plates is bounded by both the requested number and the number of
            // live cars.
            for (int i = 0; i < cars.Count && i < carShots; i++)
            {
                RealTownCar car = sim.World.RealTownCars[i];
                // Yaw 0 points along +Z. The right vector is the forward vector turned a quarter
                // turn about Y.
                Vector3 fw = new(MathF.Sin(car.Yaw), 0f, MathF.Cos(car.Yaw));
                Vector3 right = new(fw.Z, 0f, -fw.X);
                string model = BrickRealTownPlan.Buildings[car.Building].Model;
                Capture($"car-{i}-{model}",
                    car.Position + fw * 7.5f + right * 1.2f
                        + new Vector3(0f, 2.4f, 0f),
                    car.Position + new Vector3(0f, 1.2f, 0f));
            }
        }

        // Driver plates of the traffic vehicles.
        // FUNCRAFT_LOOK_DRIVERS=ModelName[:vehicleIndex], comma
        // separated.
        foreach (string spec in (Environment.GetEnvironmentVariable(
                     "FUNCRAFT_LOOK_DRIVERS") ?? "").Split(
                     ',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = spec.Split(':');
            string model = parts[0];
            // The optional vehicle index must be an integer, because int.Parse throws on anything
            // else and that ends the run. Minus one means every vehicle of the fleet.
            int onlyVehicle = parts.Length > 1 ? int.Parse(parts[1]) : -1;
            int building = Array.FindIndex(
                BrickRealTownPlan.Buildings, b => b.Model == model);
            if (building < 0 ||
                !sim.World.RealTownTrafficVehicles.TryGetValue(
                    model, out RealTownVehicle[]? fleet))
            {
                Console.WriteLine($"drivers: unknown model {model}");
                continue;
            }
            for (int v = 0; v < fleet.Length; v++)
            {
                if (onlyVehicle >= 0 && v != onlyVehicle) continue;
                // Block entries of the fleet are skipped and get no driver plates.
                if (fleet[v].Kind == VehicleKind.TownLife) continue;
                RealTownCar car = sim.World.RealTownCars.FirstOrDefault(
                    c => c.Building == building && c.Vehicle == v);
                Vector3 cidle;
                float cyaw;
                // A default position means FirstOrDefault found no live car for this vehicle. In
                // that case the pose comes from its home spot, with the ground given as a 2D point
                // whose Y holds world Z.
                if (car.Position != default)
                {
                    cidle = car.Position;
                    cyaw = car.Yaw;
                }
                else
                {
                    var (ground, dir, level) =
                        World.RealTownVehicleHomePose(building, fleet[v]);
                    cidle = new(ground.X, level, ground.Y);
                    // Atan2(x, z) matches the forward vector built below as (sin yaw, 0, cos yaw),
                    // so yaw 0 faces +Z.
                    cyaw = MathF.Atan2(dir.X, dir.Y);
                }
                Vector3 fw = new(MathF.Sin(cyaw), 0f, MathF.Cos(cyaw));
                Vector3 right = new(fw.Z, 0f, -fw.X);
                Vector3 size = fleet[v].Size;
                Vector3 body = cidle + new Vector3(0f, size.Y * .45f, 0f);
                // The camera distance is half the longest horizontal axis plus a 2.2 margin.
                // Example: a size of 2 by 1.5 by 4.4 gives ahead = 2.2 + 2.2 = 4.4.
                float ahead = MathF.Max(size.X, size.Z) * .5f + 2.2f;
                string cam = $"drv-{model}-{v}";
                // FULL-BODY views only: every camera clears half the car's
                // longest axis so nothing clips at the frame edge.
                Capture(cam + "-left",
                    body - right * ahead + new Vector3(0f, .6f, 0f), body);
                Capture(cam + "-right",
                    body + right * ahead + new Vector3(0f, .6f, 0f), body);
                Capture(cam + "-top",
                    body + new Vector3(0f, size.Y + ahead * .9f, 0f)
                        - fw * .3f, body);
                Capture(cam + "-front",
                    body + fw * (ahead + size.X * .25f) + new Vector3(0f, 1f, 0f),
                    body);
            }
        }
        return 0;

        // A plate is taken when no selection is given ("all" or empty) or when a comma-separated
        // selection names it or a group it belongs to.
        bool Wants(string name)
        {
            var selection = only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return selection.Length == 0 || selection.Any(token => token.Equals("all", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(token, StringComparison.OrdinalIgnoreCase)
                || token.Contains(name, StringComparison.OrdinalIgnoreCase));
        }

        // A point of a reference block: close is the block's distance east of the town origin,
        // x and z are offsets from it and y the height above the town base.
        Vector3 ReferencePoint(int close, float x, float y, float z) => new(townOrigin + close + x, townBase + y, townOrigin + z);

        // A point of the moon port, as an offset from the moon base centre.
        Vector3 MoonEye(float x, float y, float z) => BrickRealTownPlan.MoonBaseCentre + new Vector3(x, y, z);

        // One plate from eye towards target: the camera is aimed, the world around the eye is
        // loaded and the frame is rendered without HUD and saved as name.png.
        void Capture(string name, Vector3 eye, Vector3 target)
        {
            if (!Wants(name)) return;
            var camera = sim.Camera;
            PointCameraAt(ref camera, eye, target);
            sim.Camera = camera;
            RenderPlate(name);
        }

        // One plate of the game's own current camera, as a flight, ride or drive leaves it.
        void CaptureView(string name)
        {
            if (!Wants(name)) return;
            RenderPlate(name);
        }

        void RenderPlate(string name)
        {
            renderer.PrewarmActiveWorld(sim);
            // Two passes let streamed geometry arrive before the saved frame.
            for (int pass = 0; pass < 2; pass++)
                renderer.RenderPass(surface, sim, true, 0, 0, width, height, false, false, 1);
            string file = Path.Combine(directory, name + ".png");
            SaveRgbaAsPng(surface.Capture(), width, height, file);
            Console.WriteLine("look-plate=" + file);
        }
    }
}
