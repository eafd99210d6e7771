using System.Reflection;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's --real-town-smoke-joins on the town data the program ships.</summary>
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
}
