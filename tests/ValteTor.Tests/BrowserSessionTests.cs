/*
 * Starts a classic round session, feeds it 90 frames of forward input, and checks that the player
 * moved and that the planetary meshes gathered from every frame form whole triangle lists.
 */
using ValteTor.Common.Browser;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

public class BrowserSessionTests
{
    // As Program's town bench drives it: a classic round world, stepped with input; its frames carry the planet's meshes.
    [Fact]
    public void ClassicRound_WalksAndSendsPlanetMeshes()
    {
        var session = new BrowserGameSession();
        var first = session.InitializeRound(94071, 256, 3, WorldEdition.Classic, 9);
        BrowserFrame frame = first;
        // Meshes from the opening frame count too; frames without planetary data add nothing.
        var meshes = new List<BrowserPlanetaryMesh>(first.Planetary?.Meshes ?? []);
        for (int i = 0; i < 90; i++)
        {
            frame = session.Tick(new BrowserInput { DeltaSeconds = 1f / 60f, MoveF = 1f });
            meshes.AddRange(frame.Planetary?.Meshes ?? []);
        }

        float dx = frame.Position[0] - first.Position[0], dy = frame.Position[1] - first.Position[1], dz = frame.Position[2] - first.Position[2];
        // 90 steps of 1/60 s make 1.5 s; a squared distance above 1 means more than one unit
        // walked.
        Assert.True(dx * dx + dy * dy + dz * dz > 1f, "walking forward for 1.5 s did not move the player");
        Assert.NotEmpty(meshes);
        var mesh = meshes.First(m => m.Vertices.Length > 0);
        Assert.All(meshes, m => Assert.True(m.Indices.Length % 3 == 0, $"{m.Key} has a broken triangle list"));
        Assert.True(mesh.Indices.Length > 0, "a planet mesh with vertices has no triangles");
    }
}
