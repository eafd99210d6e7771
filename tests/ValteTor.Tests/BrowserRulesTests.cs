using ValteTor.Common.Browser;
using ValteTor.Core;
using ValteTor.Game;
using ValteTor.Render;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Rules of 004: the browser session's save text, the frame policy and the chunk mesher.</summary>
public class BrowserRulesTests
{
    private const int Seed = 20240519;

    private static BrowserGameSession BuiltWorld(out (int X, int Y, int Z) placed)
    {
        var session = new BrowserGameSession();
        session.Initialize(Seed, 256, 3, WorldEdition.Classic);
        var sim = session.EngineForTests;
        placed = (8196, sim.World.GroundHeight(8196, 8196) + 3, 8196);
        sim.World.Set(placed.X, placed.Y, placed.Z, BlockType.Bricks);
        sim.Stars = 21;
        return session;
    }

    // Save() gives the world as text; LoadSave builds a fresh world of that save's seed and puts
    // the player's builds and progress back, in a new session as in a running one.
    [Fact]
    public void SaveText_LoadsIntoANewSession()
    {
        var saved = BuiltWorld(out var placed);
        string text = saved.Save();

        var fresh = new BrowserGameSession();
        Assert.NotEmpty(fresh.LoadSave(text).ToList());
        Assert.True(fresh.LastLoadSucceeded, fresh.LastLoadMessage);
        var sim = fresh.EngineForTests;
        Assert.Equal((Seed, 21), (sim.World.Seed, sim.Stars));
        Assert.Equal(BlockType.Bricks, sim.World.Get(placed.X, placed.Y, placed.Z));
        var frame = fresh.Tick(new BrowserInput { DeltaSeconds = 1f / 60f });
        Assert.True(frame.Position.All(float.IsFinite));
    }

    // A save text that no longer verifies is refused: before any world exists the load throws,
    // in a running session the world stays as it was and the player is told why.
    [Fact]
    public void DamagedSaveText_IsRefusedAndTheRunningWorldKept()
    {
        var saved = BuiltWorld(out var placed);
        string damaged = saved.Save().Replace("stars=21", "stars=99");

        var empty = new BrowserGameSession();
        Assert.Contains("beschadigd", Assert.Throws<InvalidOperationException>(() => empty.LoadSave(damaged).ToList()).Message);
        Assert.False(empty.Initialized);

        var running = saved.EngineForTests;
        saved.LoadSave(damaged).ToList();
        Assert.False(saved.LastLoadSucceeded);
        Assert.Same(running, saved.EngineForTests);
        Assert.Equal((21, BlockType.Bricks), (running.Stars, running.World.Get(placed.X, placed.Y, placed.Z)));
        Assert.Contains("beschadigd", saved.LastLoadMessage);

        saved.LoadSave("   ").ToList();
        Assert.False(saved.LastLoadSucceeded);
        Assert.Same(running, saved.EngineForTests);
    }

    // The frame policy's branches as the game loop uses them.
    [Fact]
    public void GameFramePolicy_Branches()
    {
        // A hidden window keeps running only for LAN.
        Assert.Equal((true, false, true), (GameFramePolicy.ShouldRun(false, false), GameFramePolicy.ShouldRun(true, false), GameFramePolicy.ShouldRun(true, true)));
        // Shortcuts need a key press in a focused, visible window.
        Assert.True(GameFramePolicy.AcceptLocalShortcut(true, true, false));
        Assert.False(GameFramePolicy.AcceptLocalShortcut(true, false, false));
        Assert.False(GameFramePolicy.AcceptLocalShortcut(true, true, true));
        // Tab flips pointer mode only on an edge with no screen open.
        Assert.Equal((true, false, false), (GameFramePolicy.PointerModeAfterTab(false, true, false), GameFramePolicy.PointerModeAfterTab(false, true, true), GameFramePolicy.PointerModeAfterTab(false, false, false)));
        // A local pause freezes the world unless a LAN session runs; steps are bounded to 0.1 ms .. 50 ms.
        Assert.Equal(0f, GameFramePolicy.SimulationDelta(0.02f, true, false));
        Assert.Equal(0.02f, GameFramePolicy.SimulationDelta(0.02f, true, true));
        Assert.Equal(0.05f, GameFramePolicy.SimulationDelta(3f, false, false));
        Assert.Equal(0.0001f, GameFramePolicy.SimulationDelta(0f, false, false));
        // The bakery menu runs only focused, unpaused, with fruit storage open, alone and with a real time step.
        Assert.Equal(0.05f, GameFramePolicy.BakeryMenuDelta(1f, true, false, true, false));
        Assert.Equal(0f, GameFramePolicy.BakeryMenuDelta(0.01f, true, false, true, true));
        Assert.Equal(0f, GameFramePolicy.BakeryMenuDelta(0.01f, true, true, true, false));
        Assert.Equal(0f, GameFramePolicy.BakeryMenuDelta(float.NaN, true, false, true, false));
    }

    // ChunkMesher: every index points at a vertex of its own list and triangles are whole; faces
    // between opaque cubes are culled, so a block changed inside solid ground adds nothing and
    // a hollow dug inside it adds exactly the six faces that look into it.
    [Fact]
    public void ChunkMesher_CullsHiddenFacesAndIndexesItsOwnVertices()
    {
        var sim = new Simulation(Seed, 256, 3);
        var world = sim.World;
        var chunk = world.ChunkAt(8192 >> 4, 8192 >> 4);
        var atlas = new TextureAtlas(1, WorldEdition.Classic);
        var before = ChunkMesher.Build(world, chunk, atlas);
        Assert.False(before.Empty);
        foreach (var (vertices, indices) in new[] { (before.Opaque, before.OpaqueIdx), (before.Blend, before.BlendIdx) })
        {
            Assert.Equal(0, indices.Count % 3);
            Assert.All(indices, i => Assert.True(i < vertices.Count));
        }
        Assert.All(before.Opaque, v => Assert.True(v.Pos.X >= chunk.OriginX - 1 && v.Pos.X <= chunk.OriginX + 17 && v.Pos.Z >= chunk.OriginZ - 1 && v.Pos.Z <= chunk.OriginZ + 17,
            $"vertex {v.Pos} lies outside chunk {chunk.OriginX},{chunk.OriginZ}"));

        // A cell deep in the ground whose own block and six neighbours are all opaque cubes.
        (int X, int Y, int Z)? buried = null;
        for (int y = 4; y < 30 && buried == null; y++)
            for (int lx = 2; lx < 14 && buried == null; lx++)
                for (int lz = 2; lz < 14 && buried == null; lz++)
                {
                    int x = chunk.OriginX + lx, z = chunk.OriginZ + lz;
                    if (new[] { (0, 0, 0), (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) }
                        .All(d => BlockRegistry.IsOpaqueCube(world.Get(x + d.Item1, y + d.Item2, z + d.Item3))))
                        buried = (x, y, z);
                }
        Assert.NotNull(buried);
        var (bx, by, bz) = buried.Value;
        BlockType original = world.Get(bx, by, bz);

        world.Set(bx, by, bz, original == BlockType.Bricks ? BlockType.Stone : BlockType.Bricks);
        var swapped = ChunkMesher.Build(world, chunk, atlas);
        Assert.Equal((before.Opaque.Count, before.OpaqueIdx.Count), (swapped.Opaque.Count, swapped.OpaqueIdx.Count));

        world.Set(bx, by, bz, BlockType.Air);
        var hollow = ChunkMesher.Build(world, chunk, atlas);
        Assert.Equal((before.Opaque.Count + 6 * 4, before.OpaqueIdx.Count + 6 * 6), (hollow.Opaque.Count, hollow.OpaqueIdx.Count));
        bool AtHollow(Vertex v) => v.Pos.X >= bx && v.Pos.X <= bx + 1 && v.Pos.Y >= by && v.Pos.Y <= by + 1 && v.Pos.Z >= bz && v.Pos.Z <= bz + 1;
        Assert.Equal(24, hollow.Opaque.Count(AtHollow) - before.Opaque.Count(AtHollow));
    }
}
