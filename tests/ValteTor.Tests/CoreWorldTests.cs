using System.Numerics;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

public class CoreWorldTests
{
    // What Program.Main's --loadtest builds, then a few frames of play.
    [Fact]
    public void LoadTestWorld_PlayerStandsInAirAboveSolidGround()
    {
        var sim = new Simulation(20240519, 256, 6);
        for (int i = 0; i < 10; i++) sim.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);

        Vector3 p = sim.Player.Position;
        Assert.True(float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z));
        int x = (int)MathF.Floor(p.X), z = (int)MathF.Floor(p.Z), feet = (int)MathF.Floor(p.Y + 0.01f);
        Assert.False(BlockRegistry.IsSolid(sim.World.Get(x, feet, z)), "the player's feet are inside a solid block");
        Assert.False(BlockRegistry.IsSolid(sim.World.Get(x, feet + 1, z)), "the player's head is inside a solid block");
        int ground = feet - 1;
        while (ground > 0 && !BlockRegistry.IsSolid(sim.World.Get(x, ground, z))) ground--;
        Assert.True(ground > 0, "no solid ground under the player");
    }

    // A player put back at the spawn from a Moon surface chart (as a teleport or a menu does) is
    // adopted into the round world at the spawn's own Earth spot, not through the chart left.
    [Fact]
    public void PoseAdoptedAfterLeavingAChart_LandsAtTheFlatPositionsEarthSpot()
    {
        var sim = new Simulation(20240519, 256, 6);
        sim.EnablePlanetaryRoundWorld();
        var planetary = sim.Planetary!;
        var moon = PlanetaryUniverse.Body(SpaceBody.Moon);
        Assert.True(sim.World.TryReserveSurfaceChart(SpaceBody.Moon, moon.Center + new PlanetVector(0, moon.Radius, 0), out var chart));
        var home = sim.Player.Position;
        sim.Player.Position = new Vector3(chart.CenterX + .5f, 100, chart.CenterZ + .5f);
        planetary.AdoptCompatibilityPose(1);
        Assert.True(sim.World.TryGetSurfaceChart(planetary.Actor(1).CompatibilityPosition.X, planetary.Actor(1).CompatibilityPosition.Z, out _));

        sim.Player.Position = home;
        planetary.AdoptCompatibilityPose(1);
        Assert.True(PlanetVector.Distance(planetary.Legacy.ToGlobal(home), planetary.Actor(1).Position) < .01);
    }
}
