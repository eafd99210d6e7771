using ValteTor.Core;
using ValteTor.Render;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ValteTor.Game;

internal static partial class Program
{
    private static void VehicleLookShots(Simulation sim, Action<string, System.Numerics.Vector3, System.Numerics.Vector3> shot)
    {
        var world = sim.World;
        var plan = BrickRealTownPlan.Buildings;
        var vehicles = ValteTor.Core.World.RealTownModelVehicles;
        if (vehicles is null)
            return;
        if (float.TryParse(Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_TRAFFIC_SECONDS"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var trafficSeconds))
            for (var elapsed = 0f; elapsed < trafficSeconds; elapsed += 0.1f)
            {
                world.UpdateRealTownTraffic(0.1f, ReadOnlySpan<System.Numerics.Vector3>.Empty);
                world.UpdateRealTownRides(0.1f);
            }
        var matchers = Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_VEHICLES");
        if (!string.IsNullOrEmpty(matchers))
        {
            var needles = matchers.Split(',', StringSplitOptions.RemoveEmptyEntries);
            var cars = world.RealTownCars;
            for (var building = 0; building < plan.Length; building++)
            {
                if (!needles.Any(needle => plan[building].Model.StartsWith(needle, StringComparison.Ordinal)))
                    continue;
                if (!vehicles.TryGetValue(plan[building].Model, out var models))
                    continue;
                for (var index = 0; index < models.Length; index++)
                {
                    var car = cars.FirstOrDefault(c => c.Building == building && c.Vehicle == index,
                        new ValteTor.Core.World.RealTownCar(-1, -1, default, 0f, 0f, false, 0f, 0f));
                    Vector3 position;
                    float yaw;
                    if (car.Building == building)
                    {
                        position = car.Position;
                        yaw = car.Yaw;
                    }
                    else
                    {
                        position = BrickPartPlacement.Rotate(models[index].Centre, plan[building].QuarterTurns)
                            + BrickRealTownPlan.WorldPosition(plan[building]);
                        var halt = BrickPartPlacement.Rotate(
                            new Vector3(models[index].Forward.X, 0f, models[index].Forward.Y),
                            plan[building].QuarterTurns);
                        yaw = MathF.Atan2(halt.X, halt.Z);
                    }
                    var forward = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
                    var side = new Vector3(forward.Z, 0f, -forward.X);
                    var length = MathF.Max(4f, models[index].Size.X);
                    shot($"town-veh-{plan[building].Model}-{index}",
                        position + forward * (length * 0.9f + 2f) + side * (length * 0.35f)
                            + new Vector3(0f, models[index].Size.Y * 0.6f + 1.2f, 0f),
                        position + new Vector3(0f, models[index].Size.Y * 0.45f, 0f));
                }
            }
        }
        if (!int.TryParse(Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_HORSE"), out var horseIndex))
            return;
        var manege = Array.FindIndex(plan, b => b.Model == "veh-manege");
        if (manege < 0 || !vehicles.TryGetValue("veh-manege", out var horses) || horseIndex < 0 || horseIndex >= horses.Length)
            return;
        var horse = horses[horseIndex];
        var rideBuilding = plan[manege];
        var center = BrickPartPlacement.Rotate(horse.Centre, rideBuilding.QuarterTurns) + BrickRealTownPlan.WorldPosition(rideBuilding);
        var ride = BrickPartPlacement.Rotate(new Vector3(horse.Forward.X, 0f, horse.Forward.Y), rideBuilding.QuarterTurns);
        var horseSide = new Vector3(ride.Z, 0f, -ride.X);
        // Stand beside the horse and mount it before advancing.
        sim.Player.Spawn(center - horseSide * (horse.Size.Z * 0.5f + 0.9f) + new Vector3(0f, 0.3f, 0f));
        sim.Player.Flying = false;
        // Hand player 1's pose to the planetary runtime before mounting.
        sim.Planetary.AdoptCompatibilityAction(1);
        sim.Planetary.SyncCompatibility(1);
        for (var settle = 0; settle < 6; settle++)
            sim.Update(new FrameInput(), 1f / 30f);
        sim.Update(new FrameInput { MountToggle = true }, 1f / 30f);
        Console.WriteLine($"horse look: {sim.LastCraft}");
        // Ride forwards before the first shot, sprinting after the first frames.
        for (var settle = 0; settle < 50; settle++)
            sim.Update(new FrameInput { MoveF = 1f, Sprint = settle > 20 }, 1f / 30f);
        var driven = Vector3.Zero;
        var drivenYaw = 0f;
        float spare1 = 0f, spare2 = 0f;
        foreach (var steps in new[] { 0, 3 })
        {
            for (var step = 0; step < steps; step++)
                sim.Update(new FrameInput { MoveF = 1f, Sprint = true }, 1f / 30f);
            if (!world.TryGetDrivenRealTownVehicle(1, out driven, out drivenYaw, out spare1, out spare2))
                break;
            var forward = new Vector3(MathF.Sin(drivenYaw), 0f, MathF.Cos(drivenYaw));
            var side = new Vector3(forward.Z, 0f, -forward.X);
            shot($"town-veh-horse-{horseIndex}-{steps}", driven + side * 6.5f + forward * 1.5f + new Vector3(0f, 2.6f, 0f), driven + new Vector3(0f, 1.6f, 0f));
        }
    }

    /// <summary>
    /// Renders the web world map: a terrain image with building footprints, and
    /// an atlas script of areas, walkable ground, water, sand and ice.
    /// </summary>
    private static int RunWebWorldMap(string argument)
    {
        SetConsoleUtf8BestEffort();
        // The atlas is a committed source file. Regenerate it by running the CLI
        // and then this script:
        //   dotnet run --project FunCraft/FunCraft.csproj -c Release -- --web-world-map=WEB/public/kaart
        //   node WEB/tools/Make-WorldMap.mjs
        // Never write it to stdout: PowerShell redirection would convert it to
        // UTF-16LE while keeping the JavaScript header.
        var arguments = argument.Split('=', 2).ElementAtOrDefault(1)?.Split(',') ?? [];
        var outPath = arguments.ElementAtOrDefault(0) is { Length: > 0 } path ? path : ".";
        var scale = arguments.Length > 1 && float.TryParse(arguments[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var given)
            ? given : 1.5f;
        var sim = new Simulation(94071, 256, 4, null, WorldEdition.Parts, 9, CityLandscapeTemplate.Flat)
        {
            WelcomeOpen = false,
            DiscoveryHelperEnabled = false,
            HudControlsHintEnabled = false
        };
        var terrain = sim.World.PartsTerrainSource;
        var ox = BrickRealTownPlan.OriginX;
        var oz = BrickRealTownPlan.OriginZ;
        var width = (int)MathF.Round((WebMapX1 - WebMapX0) / scale);
        var height = (int)MathF.Round((WebMapZ1 - WebMapZ0) / scale);
        var terrainRgba = RenderTerrainRgba(sim, ox + WebMapX0, oz + WebMapZ1, width, height, scale);
        using var image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        BitmapData data = image.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        for (var index = 0; index < terrainRgba.Length; index += 4)
            (terrainRgba[index], terrainRgba[index + 2]) = (terrainRgba[index + 2], terrainRgba[index]);
        Marshal.Copy(terrainRgba, 0, data.Scan0, terrainRgba.Length);
        image.UnlockBits(data);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Building footprints inside the map: low boxes first, then the
            // tall ones darker on top.
            var plan = BrickRealTownPlan.Buildings;
            var landmarks = new List<(Vector3 Low, Vector3 High)>();
            foreach (var building in plan)
            {
                var position = BrickRealTownPlan.WorldPosition(building);
                foreach (var (boxLow, boxHigh) in WebWorldMapPresentation.ModelBoxes(building.Model))
                {
                    var a = BrickPartPlacement.Rotate(boxLow, building.QuarterTurns);
                    var b = BrickPartPlacement.Rotate(boxHigh, building.QuarterTurns);
                    var low = Vector3.Min(a, b) + position;
                    var high = Vector3.Max(a, b) + position;
                    if (high.X <= ox + WebMapX0 || low.X >= ox + WebMapX1
                        || high.Z <= oz + WebMapZ0 || low.Z >= oz + WebMapZ1)
                        continue;
                    landmarks.Add((low, high));
                }
            }
            using var shadow = new SolidBrush(Color.FromArgb(170, 160, 160, 166));
            using var accent = new SolidBrush(Color.FromArgb(215, 70, 66, 78));
            foreach (var high in new[] { false, true })
                foreach (var (low, box) in landmarks)
                    if ((box.Y - low.Y >= 1.2f) == high)
                    {
                        var topLeft = At(low.X, box.Z);
                        var bottomRight = At(box.X, low.Z);
                        graphics.FillRectangle(high ? accent : shadow, topLeft.X, topLeft.Y,
                            MathF.Max(1f, bottomRight.X - topLeft.X), MathF.Max(1f, bottomRight.Y - topLeft.Y));
                    }

        }
        var directory = Path.Combine(outPath, "wereldkaart");
        Directory.CreateDirectory(directory);
        var png = Path.Combine(directory, "wereldkaart.png");
        image.Save(png, System.Drawing.Imaging.ImageFormat.Png);

        // Walkable ground, from the model data: every road model stamps its low
        // boxes onto a 4 m grid of 1113 by 504 cells, coarse enough for a compact
        // file. Streets and paths from the city plans fill in the rest.
        const int cols = 1113, rows = 504;
        var road = new bool[cols * rows];
        if (ValteTor.Core.World.RealTownModelBoxes is not null)
        {
            foreach (var building in BrickRealTownPlan.Buildings)
            {
                if (!IsWebMapRoadModel(building.Model))
                    continue;
                foreach (var (boxLow, boxHigh) in WebWorldMapPresentation.ModelBoxes(building.Model))
                {
                    // Low slabs are ground; a seat or sill stands up off it.
                    if (boxHigh.Y - boxLow.Y >= 1.2f)
                        continue;
                    if (IsLivingDistrictGroundModel(building.Model)
                        && BrickRealTownPlan.WorldPosition(building).Y + boxHigh.Y
                        > (building.Model.StartsWith("living-harry-", StringComparison.Ordinal)
                            ? 45f
                            : 41f) + 0.45f)
                        continue;
                    var low = BrickPartPlacement.Rotate(boxLow, building.QuarterTurns);
                    var high = BrickPartPlacement.Rotate(boxHigh, building.QuarterTurns);
                    var x0 = Vector3.Min(low, high).X;
                    var z0 = Vector3.Min(low, high).Z;
                    var x1 = Vector3.Max(low, high).X;
                    var z1 = Vector3.Max(low, high).Z;
                    // A box that is narrow in both directions, such as a post,
                    // is not walkable ground.
                    if (x1 - x0 < 1.5f && z1 - z0 < 1.5f)
                        continue;
                    MarkBox(building.X + x0, building.Z + z0, building.X + x1, building.Z + z1);
                }
            }
        }
        void MarkBox(float x0, float z0, float x1, float z1)
        {
            var minX = Math.Max(0, (int)MathF.Floor((x0 - WebMapX0) / WebMapCell));
            var maxX = Math.Min(cols - 1, (int)MathF.Floor((x1 - WebMapX0) / WebMapCell));
            var minZ = Math.Max(0, (int)MathF.Floor((z0 - WebMapZ0) / WebMapCell));
            var maxZ = Math.Min(rows - 1, (int)MathF.Floor((z1 - WebMapZ0) / WebMapCell));
            for (var gz = minZ; gz <= maxZ; gz++)
                for (var gx = minX; gx <= maxX; gx++)
                    road[gz * cols + gx] = true;
        }
        var roads = BrickCompactCityPlan.Roads.ToArray();
        const float gridScale = WebMapCell;
        for (var gz = 0; gz < rows; gz++)
            for (var gx = 0; gx < cols; gx++)
            {
                if (road[gz * cols + gx])
                    continue;
                // Sample four points per cell against the city streets and the
                // town's paved, park, foot and scenic paths.
                for (var sample = 0; sample < 4 && !road[gz * cols + gx]; sample++)
                {
                    var sx = ox + (int)(WebMapX0 + gx * gridScale + 1f + (sample & 1) * 2f);
                    var sz = oz + (int)(WebMapZ0 + gz * gridScale + 1f + (sample >> 1) * 2f);
                    var dx = sx - 8192;
                    var dz = sz - 8192;
                    if ((BrickCompactCityPlan.ContainsWorld(sx, sz)
                        && !BrickRealTownPlan.ContainsWorld(sx, sz)
                        && roads.Any(st => st.Contains(dx, dz)))
                            || BrickRealTownPlan.PavedAtWorld(sx, sz)
                            || BrickRealTownPlan.ParkPathAtWorld(sx, sz)
                            || BrickRealTownPlan.FootpathAtWorld(sx, sz) != 0
                            || WebWorldMapPresentation.OnToyStoryScenicPath(sx - ox, sz - oz)
                            || WebWorldMapPresentation.OnJungleScenicPath(sx - ox, sz - oz))
                        road[gz * cols + gx] = true;
                }
            }

        // Merge the grid cells into one rectangle per row, extended down while
        // every cell beneath matches, so a long avenue stays a handful of boxes
        // in the atlas instead of hundreds of cells.
        var roadBoxes = MergeCells(road, cols, rows, WebMapCell);

        // Water, sand and ice come from the parts terrain source, so sampling its
        // surface gives exactly the blocks the world holds. One bit per 8 m cell
        // keeps the atlas file small.
        const int cell = WebMapWaterCell;
        var waterCols = (int)((WebMapX1 - WebMapX0) / cell);
        var waterRows = (int)((WebMapZ1 - WebMapZ0) / cell);
        var wet = new bool[waterCols * waterRows];
        var sand = new bool[waterCols * waterRows];
        var ice = new bool[waterCols * waterRows];
        for (var gz = 0; gz < waterRows; gz++)
            for (var gx = 0; gx < waterCols; gx++)
            {
                var wx = ox + (int)(WebMapX0 + (gx + 0.5f) * cell);
                var wz = oz + (int)(WebMapZ0 + (gz + 0.5f) * cell);
                var cell0 = gz * waterCols + gx;
                wet[cell0] = terrain.HasWater(wx, wz);
                if (wet[cell0])
                    continue;
                var surface = terrain.SurfaceBlock(wx, wz);
                sand[cell0] = surface >= 62;
                ice[cell0] = surface >= 96;
            }
        var waterBoxes = MergeCells(wet, waterCols, waterRows, cell);
        var sandBoxes = MergeCells(sand, waterCols, waterRows, cell);
        var iceBoxes = MergeCells(ice, waterCols, waterRows, cell);

        // The map data is the same areas and layers as the code above, in
        // town-local metres, written as a JavaScript module.
        var atlas = new
        {
            comment = "Gegenereerd door FunCraft.exe --web-world-map (tools/Make-WorldMap.mjs). Niet met de hand bewerken.",
            surface = new
            {
                image = "wereldkaart/wereldkaart.webp",
                x0 = WebMapX0,
                z0 = WebMapZ0,
                x1 = WebMapX1,
                z1 = WebMapZ1,
                width,
                height,
                scale
            },
            street = new { ox, oz, width = 16128, depth = 16128, scale = 128 },
            spawn = new[] { MapRound(sim.SpawnPos.X - ox), MapRound(sim.SpawnPos.Z - oz) },
            regions = BrickRealTownPlan.Regions.Select(r => r.Id).ToArray(),
            areas = BrickWorldAtlas.Areas.Select(a =>
            {
                var shapes = BrickWorldAtlas.Shapes(a).ToArray();
                var boxes = shapes.Where(q => q.R <= 0f).Select(q => new[]
                    { MapRound(q.X0), MapRound(q.Z0), MapRound(q.X1), MapRound(q.Z1) })
                    .ToArray();
                var circles = shapes.Where(q => q.R > 0f)
                    .Select(q => new[] { MapRound(q.X0), MapRound(q.Z0), MapRound(q.R) }).ToArray();
                float[][] route = a.Route is { } routePoints
                    ? routePoints.Select(pt => new[] { MapRound(pt.Item1), MapRound(pt.Item2) })
                        .Where((_, i) => i % 3 == 0
                            || i == a.Route!.Length - 1).ToArray()
                    : [];
                float[] label = a.LabelX is { } fx && a.LabelZ is { } fz
                    ? new[] { fx, fz } : LabelPoint(shapes, route);
                return new
                {
                    id = a.Id,
                    name = a.Name,
                    description = a.Description,
                    icon = a.Icon,
                    landmark = a.Landmark,
                    colour = a.Colour,
                    body = a.Body,
                    regions = a.Regions,
                    boxes,
                    circles,
                    route,
                    label
                };
            }).ToArray(),
            roads = roadBoxes,
            water = waterBoxes,
            sand = sandBoxes,
            ice = iceBoxes
        };
        var json = JsonSerializer.Serialize(atlas, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
        var script = new StringBuilder()
            .Append("// The world map's areas and layers (town-local metres, +z north). Generated by FunCraft.exe --web-world-map from\n")
            .Append("// BrickWorldAtlas and the town plan: run node tools/Make-WorldMap.mjs after changing them; do not edit by hand.\n")
            .Append("export const WORLD_ATLAS=").Append(json).Append(";\n")
            .ToString();
        File.WriteAllText(Path.Combine(outPath, "world-atlas.js"), script, new UTF8Encoding(false));
        Console.WriteLine($"web world map {width}x{height} at {scale} m/px -> {png}; {atlas.areas.Length} areas, {roadBoxes.Length} road boxes, {atlas.water.Length} water boxes");
        return 0;

        PointF At(float fov, float fps) => new((fov - ox - WebMapX0) / scale, (oz + WebMapZ1 - fps) / scale);
    }

    private static float MapRound(float v) => MathF.Round(v);

    /// <summary>Whether a model belongs on the walkable ground.</summary>
    /// <remarks>
    /// The model-name test admits anything road-shaped; road signs and car
    /// washes carry such names too and are left out.
    /// </remarks>
    private static bool IsWebMapRoadModel(string model)
    {
        // The living districts and the two scenic walks are ground as a whole.
        if (IsLivingDistrictGroundModel(model)
            || model is "toystory-disney-walk" or "toystory-hogwarts-walk")
            return true;
        if (model.Contains("wegwijzer", StringComparison.Ordinal)
            || model.Contains("wasstraat", StringComparison.Ordinal))
            return false;
        foreach (var needle in "road path weg pad laan straat straten runway brug".Split(' '))
            if (model.Contains(needle, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>The Disney and Harry districts' authored ground surfaces.</summary>
    private static bool IsLivingDistrictGroundModel(string model)
        => model.StartsWith("living-disney-", StringComparison.Ordinal)
            || model.StartsWith("living-harry-", StringComparison.Ordinal);

    /// <summary>
    /// Where to put an area's label: the centre of its largest shape, otherwise
    /// the middle of its route.
    /// </summary>
    private static float[] LabelPoint(BrickWorldAtlas.Shape[] shapes, float[][] route)
    {
        if (shapes.Length == 0)
            return route.Length > 0 ? route[route.Length / 2] : [0f, 0f];
        var landmark = shapes.OrderByDescending(q => q.R > 0 ? MathF.PI * q.R * q.R : (q.X1 - q.X0) * (q.Z1 - q.Z0)).First();
        return landmark.R > 0f
            ? [MapRound(landmark.X0), MapRound(landmark.Z0)]
            : [MapRound((landmark.X0 + landmark.X1) / 2), MapRound((landmark.Z0 + landmark.Z1) / 2)];
    }

    /// <summary>
    /// Merges a cell-presence grid into rectangles in world metres: each row's runs
    /// are joined with the row below whenever the run below is identical, so long
    /// roads stay a handful of boxes in the atlas. Rows are [x0,z0,x1,z1] with
    /// x0,z0 the low corner.
    /// </summary>
    private static float[][] MergeCells(bool[] cells, int cols, int rows, int cell)
    {
        var boxes = new List<float[]>();
        var open = new Dictionary<(int Start, int End), int>();
        for (var gz = 0; gz <= rows; gz++)
        {
            // Runs of set cells on this row.
            var runs = new HashSet<(int Start, int End)>();
            if (gz < rows)
                for (var gx = 0; gx < cols; gx++)
                {
                    if (!cells[gz * cols + gx])
                        continue;
                    var start = gx;
                    while (gx < cols && cells[gz * cols + gx])
                        gx++;
                    runs.Add((start, gx));
                }
            // A run open since below closes when this row's run there differs.
            foreach (var run in open.Keys.ToArray())
                if (!runs.Contains(run))
                {
                    var rowAt = open[run];
                    open.Remove(run);
                    boxes.Add([WebMapX0 + run.Start * cell, WebMapZ0 + rowAt * cell,
                        WebMapX0 + run.End * cell, WebMapZ0 + gz * cell]);
                }
            // Run starts open at their own row.
            foreach (var run in runs)
                if (!open.ContainsKey(run))
                    open[run] = gz;
        }
        return [.. boxes];
    }
}
