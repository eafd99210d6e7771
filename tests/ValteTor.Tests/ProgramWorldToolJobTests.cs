using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's headless world tools, each through the method Main dispatches to.</summary>
[Collection(ProcessStateCollection.Name)]
public class ProgramWorldToolJobTests
{
    static MethodInfo Method(string name) => typeof(ValteTor.Game.Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>Calls one of Program's tools and reads the lines it prints.</summary>
    internal static (int Code, List<string> Lines) Run(string method, params object[] args)
    {
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { return ((int)Method(method).Invoke(null, args)!, text.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToList()); }
        finally { Console.SetOut(before); }
    }

    static float Number(string line, string after) =>
        float.Parse(line[(line.IndexOf(after, StringComparison.Ordinal) + after.Length)..].Split(' ')[0], CultureInfo.InvariantCulture);

    // --real-town-survey lists the spawn and every vehicle of the town world, the light by day
    // and by night, and what one tick costs.
    [Fact]
    public void RealTownSurvey_ListsSpawnVehiclesLightAndTickCost()
    {
        var (code, lines) = Run("RunRealTownSurvey");
        Assert.Equal(0, code);
        Assert.StartsWith("spawn (", lines[0]);
        foreach (var vehicle in new[] { "airplane", "airplane2", "boat", "train", "helicopter" })
            Assert.Contains(lines, line => line.StartsWith(vehicle + " alive=True at (", StringComparison.Ordinal));
        float day = Number(lines.Single(line => line.StartsWith("day:")), "daylight ");
        float night = Number(lines.Single(line => line.StartsWith("night:")), "daylight ");
        Assert.True(day > night, $"daylight {day} by day, {night} at night");
        Assert.StartsWith("simulation ms/frame: standing ", lines[^1]);
    }

    // --memory-bench=N reports what each loading phase and the N ticks hold, then what the
    // session's fields hold in all.
    [Fact]
    public void MemoryBench_ReportsEveryPhaseThenTheFields()
    {
        var (code, lines) = Run("RunMemoryBench", 2);
        Assert.Equal(0, code);
        var phases = lines.Where(line => line.Contains(" held ")).Select(line => line[..22].Trim()).ToList();
        Assert.Equal(["session", "parts world", "first frame", "assets", "2 ticks"], phases);
        Assert.Contains(lines, line => line.StartsWith("    chunks ") && !line.StartsWith("    chunks 0 "));
        Assert.Matches(@"^held by field \(at the page's sizes\), [0-9.]+ MB in all:$", lines.Single(line => line.StartsWith("held by field")));
    }

    // --play-bench-check=N hashes every tick of its scripted play; two runs of the same play give
    // the same checksum of the game state ("rest"). The first checksum also hashes the drawn
    // scene, whose animations follow the wall clock (BrowserVisualCapture), so it is left out.
    [Fact]
    public void PlayBenchCheck_TwoRunsGiveTheSameStateChecksum()
    {
        string Checksum()
        {
            var (code, lines) = Run("RunPlayBench", 2, true);
            Assert.Equal(0, code);
            Assert.Equal(4, lines.Count(line => line.StartsWith("play bench phase ")));
            Assert.Matches("^play bench checksum [0-9A-F]{16} rest [0-9A-F]{16}$", lines[^1]);
            return lines[^1][^16..];
        }
        Assert.Equal(Checksum(), Checksum());
    }

    // --town-life-places=FILE writes every set of the town plan with its place, and its regions.
    // With the colliders that Main installs before its tools (here from the program's resources,
    // where RealTownPack.InstallColliders reads them), a set whose model has boxes gets the box
    // of its turned model, a quarter turn swapping width and depth, the model's height, and the
    // model's ground-level doors (bottom at most 1.2 above the base), each within that box.
    [Fact]
    public void TownLifePlaces_WritesEverySetAndRegionOfThePlan()
    {
        using (var colliders = typeof(ValteTor.Game.Program).Assembly.GetManifestResourceStream("FunCraft.RealTownColliders.bin")!)
            World.InstallRealTownColliders(colliders);
        string file = Path.Combine(Path.GetTempPath(), $"places-{Guid.NewGuid():N}.json");
        try
        {
            Assert.Equal(0, Run("RunTownLifeTool", $"--town-life-places={file}").Code);
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            var sets = json.RootElement.GetProperty("buildings").EnumerateArray().ToList();
            Assert.Equal(BrickRealTownPlan.Buildings.Length, sets.Count);
            Assert.All(sets.Zip(BrickRealTownPlan.Buildings), pair =>
            {
                var (set, plan) = pair;
                Assert.Equal(plan.Model, set.GetProperty("model").GetString());
                Assert.Equal(plan.X, set.GetProperty("x").GetDouble(), 0.001);
                Assert.Equal(plan.Z, set.GetProperty("z").GetDouble(), 0.001);
                bool boxed = World.RealTownModelBoxes!.TryGetValue(plan.Model, out var boxes) && boxes.Length > 0;
                Assert.Equal(boxed, set.TryGetProperty("box", out var written));
                if (!boxed) return;
                var box = written.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                float width = boxes.Max(b => b.Max.X) - boxes.Min(b => b.Min.X), depth = boxes.Max(b => b.Max.Z) - boxes.Min(b => b.Min.Z);
                if ((plan.QuarterTurns & 1) == 1) (width, depth) = (depth, width);
                Assert.True(Math.Abs(box[2] - box[0] - width) < 0.01f && Math.Abs(box[3] - box[1] - depth) < 0.01f,
                    $"{plan.Model} box [{string.Join(",", box)}] is not {width} by {depth}");
                Assert.Equal(boxes.Max(b => b.Max.Y), set.GetProperty("h").GetSingle(), 0.001);
                float y = set.GetProperty("y").GetSingle();
                var doors = set.GetProperty("doors").EnumerateArray().Select(d => d.EnumerateArray().Select(v => v.GetSingle()).ToArray()).ToList();
                Assert.Equal(World.RealTownModelDoors!.TryGetValue(plan.Model, out var modelDoors) ? modelDoors.Count(d => d.Min.Y <= 1.2f) : 0, doors.Count);
                Assert.All(doors, door => Assert.True(door[0] >= box[0] && door[0] <= box[2] && door[1] >= box[1] && door[1] <= box[3] && door[2] >= y && door[2] <= y + 1.2f,
                    $"{plan.Model} door at [{string.Join(",", door)}] outside its box [{string.Join(",", box)}] or off the ground {y}"));
            });
            Assert.Equal(BrickRealTownPlan.Regions.Select(r => r.Id), json.RootElement.GetProperty("regions").EnumerateArray().Select(r => r.GetProperty("id").GetString()));
        }
        finally { File.Delete(file); }
    }

    // --town-life-routes=WAYS,OUT grounds each actor's ways: a "line" route gets a point every
    // 1.5 m on the ground, a loop one leg per way back to its start; no leg is without a way.
    [Fact]
    public void TownLifeRoutes_GroundsTheWaysOfEachActor()
    {
        string ways = Path.Combine(Path.GetTempPath(), $"ways-{Guid.NewGuid():N}.json");
        string routes = ways.Replace("ways-", "routes-");
        File.WriteAllText(ways, """
            {"actors":[{"key":"loop","name":"Rondje","ways":[[60,0],[80,10],[60,20]],"loop":true},
                       {"key":"line","name":"Lijn","ways":[[60,0],[64.5,0]],"raw":"line"}]}
            """);
        try
        {
            var (code, lines) = Run("RunTownLifeTool", $"--town-life-routes={ways},{routes}");
            Assert.Equal(0, code);
            Assert.EndsWith("(0 legs without a way)", lines[^1]);
            using var json = JsonDocument.Parse(File.ReadAllText(routes));
            var line = json.RootElement.GetProperty("routes").GetProperty("line");
            var points = line.GetProperty("points").EnumerateArray().Select(p => p.EnumerateArray().Select(v => v.GetSingle()).ToArray()).ToList();
            Assert.Equal([60f, 61.5f, 63f, 64.5f], points.Select(p => p[0]));
            Assert.All(points, p => Assert.True(p[1] > 30 && p[2] == 0, $"point {string.Join(",", p)} is not on the ground along the line"));
            Assert.Equal([0, 3], line.GetProperty("ways").EnumerateArray().Select(w => w.GetInt32()));
            Assert.Equal(3, json.RootElement.GetProperty("routes").GetProperty("loop").GetProperty("ways").GetArrayLength());
        }
        finally { File.Delete(ways); File.Delete(routes); }
    }

    // --vftest=out.png stages one of each vehicle around the player and draws the vehicle finder
    // (GDI+, Windows only); the list it draws holds each staged vehicle, nearest first.
    [Fact]
    public void VehicleFinder_ListsTheStagedVehiclesNearestFirst()
    {
        var sim = new Simulation(20240519, 256, 6);
        for (int i = 0; i < 4; i++) sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
        var origin = sim.Player.Position;
        sim.BoatAlive = true; sim.BoatPos = origin + new Vector3(40, 0, 12);
        sim.TrainCartAlive = true; sim.TrainCartPos = origin + new Vector3(-25, 0, 33);
        sim.HelicopterAlive = true; sim.HelicopterPos = origin + new Vector3(5, 0, -60);
        sim.RocketAlive = true; sim.RocketPos = origin + new Vector3(-70, 0, -10);
        sim.AirplaneAlive = true; sim.AirplanePos = origin + new Vector3(0.4f, 120, 0.4f);
        sim.BalloonAlive = true; sim.BalloonPos = origin + new Vector3(0.5f, -40, 0.5f);

        var rows = ((System.Collections.IEnumerable)Method("VehicleFinderRows").Invoke(null, [sim])!).Cast<object>()
            .Select(row => (Name: (string)row.GetType().GetProperty("Name")!.GetValue(row)!, Position: (Vector3)row.GetType().GetProperty("Position")!.GetValue(row)!))
            .ToList();
        var staged = new[] { sim.BalloonPos, sim.BoatPos, sim.TrainCartPos, sim.HelicopterPos, sim.RocketPos, sim.AirplanePos };
        Assert.Equal(staged, rows.Select(row => row.Position).Where(staged.Contains));
        Assert.StartsWith("🎈", rows.Single(row => row.Position == sim.BalloonPos).Name);
    }
}
