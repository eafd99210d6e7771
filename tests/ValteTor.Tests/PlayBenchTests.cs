using System.Reflection;
using Xunit;

namespace ValteTor.Tests;

/// <summary>--play-bench=N: Main's play bench without -check.</summary>
[Collection(ProcessStateCollection.Name)]
public class PlayBenchTests
{
    // Without -check each phase runs through the timed runner and prints its milliseconds per
    // tick; the hashes belong to check mode.
    [Fact]
    public void PlayBench_TimesEveryPhase()
    {
        var run = typeof(ValteTor.Game.Program).GetMethod("RunPlayBench", BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { Assert.Equal(0, run.Invoke(null, [1, false])); }
        finally { Console.SetOut(before); }
        var lines = text.ToString().Split('\n');
        foreach (string phase in new[] { "stand", "walk", "look", "stand after" })
            Assert.Contains(lines, line => line.TrimStart().StartsWith(phase + " ") && line.Contains(" ms/tick (advance "));
        Assert.DoesNotContain("sha256", text.ToString());
    }
}
