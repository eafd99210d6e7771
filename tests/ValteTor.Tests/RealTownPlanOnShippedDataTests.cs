using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Jobs of a layout-9 parts world on the town plan and the town data the program ships.</summary>
[Collection(ProcessStateCollection.Name)]
public class RealTownPlanOnShippedDataTests
{
    // The shipped colliders, vehicles and residents, installed from the program's own resources
    // as Main does at start.
    internal static void InstallShippedTown()
    {
        var game = typeof(ValteTor.Game.Program).Assembly;
        using (var colliders = game.GetManifestResourceStream("FunCraft.RealTownColliders.bin")!) World.InstallRealTownColliders(colliders);
        using (var vehicles = game.GetManifestResourceStream("FunCraft.RealTownVehicles.bin")!) World.InstallRealTownVehicles(vehicles);
        using (var figures = game.GetManifestResourceStream("FunCraft.RealTownFigures.bin")!) World.InstallRealTownResidents(figures);
    }

    // Loading a parts save of layout 9 looks up the world atlas's areas, the Toy Story world's
    // among them, whose regions the town plan must hold.
    [Fact]
    public void PartsSaveOfLayout9_SavesAndLoadsAgain()
    {
        InstallShippedTown();
        var sim = new Simulation(94071, 128, 1, null, WorldEdition.Parts, 9);
        string path = Path.Combine(Path.GetTempPath(), $"valtetor-layout9-{Guid.NewGuid():N}.txt");
        try
        {
            Assert.True(SaveGame.TrySave(sim, path, out string? error), error);
            var loaded = new Simulation(SaveGame.PeekSeed(path)!.Value, SaveGame.PeekWorldHeight(path)!.Value, 1, null,
                WorldEdition.Parts, SaveGame.PeekLanHostPartsLayoutVersion(path)!.Value);
            Assert.True(SaveGame.TryLoad(loaded, path, out error), error);
            Assert.Equal(sim.Player.Position.X, loaded.Player.Position.X, 2);
        }
        finally { File.Delete(path); }
    }

    // Each of the ten story missions, chosen as the missions menu does (replacing the focused
    // quest), finds its venue in the plan with its collider boxes and free floor in front of it.
    [Fact]
    public void EveryStoryMission_StartsAtItsVenue()
    {
        InstallShippedTown();
        var sim = new Simulation(94071, 128, 2, edition: WorldEdition.Parts) { WelcomeOpen = false };
        foreach (var story in Simulation.StoryMissionCatalogue)
            Assert.True(sim.ReplaceFocusedQuest(story.Title), story.Title + ": " + sim.LastCraft);
    }
}
