using System.Reflection;
using Xunit;

namespace ValteTor.Tests;

public class ProgramToolTests
{
    // Program.Main dispatches --world-census=FILE;x0,z0,x1,z1 to RunWorldCensus, which builds the parts world
    // and writes one line per 2 m sample of the rectangle: x z surface colour water region ride.
    [Fact]
    public void WorldCensus_WritesOneSamplePerTwoMetresOfTheRectangle()
    {
        string file = Path.Combine(Path.GetTempPath(), $"census-{Guid.NewGuid():N}.txt");
        try
        {
            var run = typeof(ValteTor.Game.Program).GetMethod("RunWorldCensus", BindingFlags.NonPublic | BindingFlags.Static)!;
            Assert.Equal(0, run.Invoke(null, [$"--world-census={file};-20,-10,20,10"]));

            var rows = File.ReadAllLines(file).Select(line => line.Split(' ')).ToList();
            Assert.Equal(20 * 10, rows.Count);
            Assert.All(rows, row => Assert.Equal(7, row.Length));
            Assert.Equal(["-20", "-10"], rows[0][..2]);
            Assert.Equal(["18", "8"], rows[^1][..2]);
            Assert.Contains(rows, row => int.Parse(row[2]) > 0);
        }
        finally { File.Delete(file); }
    }
}
