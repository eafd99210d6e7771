using ValteTor.Common.Browser;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

public class BrowserSessionTests
{
    // As Program's town bench drives it: a classic round, stepped with input, its chunk meshes drained.
    [Fact]
    public void ClassicRound_WalksAndMeshesTheChunksAroundThePlayer()
    {
        var session = new BrowserGameSession();
        var first = session.InitializeRound(94071, 256, 3, WorldEdition.Classic, 9);
        BrowserFrame frame = first;
        for (int i = 0; i < 90; i++) frame = session.Tick(new BrowserInput { DeltaSeconds = 1f / 60f, MoveF = 1f });

        float dx = frame.Position[0] - first.Position[0], dz = frame.Position[2] - first.Position[2];
        Assert.True(dx * dx + dz * dz > 1f, "walking forward for 1.5 s did not move the player");

        var meshes = session.DrainChunksForLocal(1, 4);
        Assert.NotEmpty(meshes);
        var mesh = meshes[0];
        Assert.True(mesh.OpaqueVertices.Length > 0, "a generated chunk has no vertices");
        Assert.Equal(0, mesh.OpaqueVertices.Length % BrowserChunkMesh.VertexComponents);
        int vertexCount = mesh.OpaqueVertices.Length / BrowserChunkMesh.VertexComponents;
        Assert.All(mesh.OpaqueIndices, index => Assert.True(index < vertexCount));
    }
}
