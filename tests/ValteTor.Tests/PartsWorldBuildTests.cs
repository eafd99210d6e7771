using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Parts worlds that Main's tools build: the own city, the salto-look world and the town's vehicles.</summary>
public class PartsWorldBuildTests
{
    // --own-city-render-smoke builds this own city: its side walls are 3001 bricks, which the part
    // catalogue holds only in the layout's colours, so the world fails to build with a raw colour.
    [Fact]
    public void OwnCityPartsWorld_Builds()
    {
        Assert.Null(Record.Exception(() => new Simulation(94071, 128, 3, null, WorldEdition.Parts, 0, CityLandscapeTemplate.Hills)));
    }

    // The Grand Canyon's head, a 56-block cliff at the same place in every parts world: its
    // hidden quarters must be left out for this chunk to stay within the bound.
    [Fact]
    public void GrandCanyonHeadChunk_BuildsWithinTheChunkBound()
    {
        var sim = new Simulation(94071, 256, 1, edition: WorldEdition.Parts);
        Assert.InRange(sim.World.PartWorld!.GeneratedChunk(410, 516).Count, 1, BrickPartWorld.MaximumPartsPerChunk);
    }

    // --real-town-survey's world: the helicopter is set one block above World.GroundHeight, which
    // in a parts world is the parts ground, not the empty voxel column.
    [Fact]
    public void PartsWorldHelicopter_StandsOnThePartsGround()
    {
        var sim = new Simulation(94071, 128, 4, null, WorldEdition.Parts, 9);
        var at = sim.HelicopterPos;
        int surface = sim.World.PartsTerrainSource!.SurfaceBlock((int)at.X, (int)at.Z);
        Assert.Equal(surface + 1, sim.World.GroundHeight((int)at.X, (int)at.Z));
        Assert.Equal(surface + 2f, at.Y);
    }
}
