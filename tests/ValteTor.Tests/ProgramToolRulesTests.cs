using System.Reflection;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's headless world tools: --world-heights and the error path of --world-census.</summary>
[Collection(ProcessStateCollection.Name)]
public class ProgramToolRulesTests
{
    static MethodInfo Tool(string name) => typeof(ValteTor.Game.Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    // --world-heights=x0,z0,x1,z1,step prints one line per step along the line, ends included,
    // with the parts world's ground there.
    [Fact]
    public void WorldHeights_OneLinePerStepAlongTheLine()
    {
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        int code;
        try { code = (int)Tool("RunWorldHeights").Invoke(null, ["--world-heights=0,0,8,0,2"])!; }
        finally { Console.SetOut(before); }
        Assert.Equal(0, code);
        var rows = text.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        Assert.Equal(5, rows.Count);
        Assert.Equal(["0.0", "2.0", "4.0", "6.0", "8.0"], rows.Select(row => row[0]));
        Assert.All(rows, row => Assert.True(row[1] == "0.0" && row[2] == "ground" && int.Parse(row[3]) > 0, string.Join(" ", row)));
    }

    // --world-census without "=FILE" throws before building any world, as its comment says; a
    // rectangle that is not four whole numbers throws too.
    [Fact]
    public void WorldCensus_MalformedArgumentThrows()
    {
        var run = Tool("RunWorldCensus");
        var noFile = Assert.Throws<TargetInvocationException>(() => run.Invoke(null, ["--world-census"]));
        Assert.IsType<IndexOutOfRangeException>(noFile.InnerException);

        string file = Path.Combine(Path.GetTempPath(), $"census-{Guid.NewGuid():N}.txt");
        try
        {
            var badBox = Assert.Throws<TargetInvocationException>(() => run.Invoke(null, [$"--world-census={file};0,0,ten,2"]));
            Assert.IsType<FormatException>(badBox.InnerException);
        }
        finally { File.Delete(file); }
    }
}
