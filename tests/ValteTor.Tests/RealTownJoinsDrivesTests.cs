using System.Numerics;
using System.Reflection;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's --real-town-smoke-joins on the town data the program ships, and checks of --real-town-smoke.</summary>
[Collection(ProcessStateCollection.Name)]
public class RealTownJoinsDrivesTests
{
    // The shipped colliders and vehicles, installed as Main does at start: the joins' bus reaches
    // the Sprookjesland driveways and their car the Havenweg, and both drive on at their own speed.
    [Fact]
    public void JoinsSmokeDrivesTheBusAndTheCarAcrossTheJoins()
    {
        RealTownPlanOnShippedDataTests.InstallShippedTown();

        var run = typeof(ValteTor.Game.Program).GetMethod("RunRealTownSmoke", BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { Assert.Equal(0, (int)run.Invoke(null, [true])!); }
        finally { Console.SetOut(before); }
        Assert.Contains("ok  joins/the bus drives from the avenue up the driveway into Sprookjesland's north car park drives up to its end", text.ToString());
        Assert.Contains("ok  joins/a car drives from the City street down the Havenweg onto the harbour's Kadeweg holds its own speed", text.ToString());
        Assert.Contains("REAL TOWN JOINS SMOKE: PASS", text.ToString());
    }

    // A winter train on a level 40 m loop at 2 m/s: the winter smoke follows its car, which runs
    // well over 40 m in the 90 s measured.
    [Fact]
    public void WinterSmokeMeasuresTheRideByItsCar()
    {
        RealTownPlanOnShippedDataTests.InstallShippedTown();
        var installed = World.RealTownModelRides;
        Vector3[] loop = [new(0, 0, 0), new(5, 0, 0), new(10, 0, 0), new(10, 0, 5), new(10, 0, 10), new(5, 0, 10), new(0, 0, 10), new(0, 0, 5)];
        World.InstallRealTownRides(new Dictionary<string, World.RealTownRide>
            { ["winter-trein"] = new(loop, [[new World.RealTownRideCar(loop[0], Vector3.UnitX, [])]]) { Speed = 2f } });
        var sim = new Simulation(94071, 128, 2, null, WorldEdition.Parts, 9) { WelcomeOpen = false };
        sim.EnablePlanetaryRoundWorld();
        var lines = new List<string>();
        Action<Vector3, float> place = (at, yaw) => { sim.Player.Position = at; sim.Camera.Yaw = yaw; sim.Player.Velocity = Vector3.Zero; };
        Action<bool, string> check = (ok, what) => lines.Add((ok ? "ok " : "FAIL ") + what);
        try { typeof(ValteTor.Game.Program).GetMethod("RealTownWinterSmoke", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [sim, place, check]); }
        finally { World.InstallRealTownRides(installed!); }
        Assert.Contains(lines, line => line.StartsWith("ok winter ride/winter-trein runs round its track", StringComparison.Ordinal));
    }

    // The serpent walk of the join proof ends where it starts: it passes only once walked round,
    // not in the second after the player is set down on its start.
    [Fact]
    public void JoinProofSerpentPassesOnlyWalkedRound()
    {
        RealTownPlanOnShippedDataTests.InstallShippedTown();
        var sim = new Simulation(94071, 128, 2, null, WorldEdition.Parts, 9) { WelcomeOpen = false };
        sim.EnablePlanetaryRoundWorld();
        float placedAt = 0f, walked = -1f;
        bool passed = false;
        Action<Vector3, float> place = (at, yaw) => { sim.Player.Position = at; sim.Camera.Yaw = yaw; sim.Player.Velocity = Vector3.Zero; placedAt = sim.Time.SeasonClock; };
        Action<bool, string> check = (ok, what) =>
        {
            if (!what.StartsWith("joins/walk the serpent", StringComparison.Ordinal)) return;
            (passed, walked) = (ok, sim.Time.SeasonClock - placedAt);
            throw new OperationCanceledException();
        };
        var proof = typeof(ValteTor.Game.Program).GetMethod("RealTownJoinProof", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.IsType<OperationCanceledException>(Assert.Throws<TargetInvocationException>(() => proof.Invoke(null, [sim, place, check])).InnerException);
        Assert.True(!passed || walked > 60f, $"passed after {walked:0.0} s");
    }
}
