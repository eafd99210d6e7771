using System.Numerics;
using System.Reflection;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>The LAN host's own steps: a guest's edits through the host's peer step, and the headless host on a save.</summary>
[Collection(ProcessStateCollection.Name)]
public class LanHostPeerEditTests
{
    static object? Call(string method, params object?[] args) =>
        typeof(ValteTor.Game.Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    // The host's peer step checks a guest's edits: a plain one is applied, a conditional one whose
    // expected block is not there is answered with the host's block. Both ride in the next
    // snapshot, so the other guests get the edit and the sender its correction.
    [Fact]
    public void HostPeerStep_ChecksAGuestsEditsAndQueuesThemForTheOthers()
    {
        var sim = new Simulation(20240519, 96, 1);
        sim.SetLanRaceRole(true, false, 1);
        var edits = new PendingBlockDeltaQueue();
        sim.World.OnBlockChanged = (x, y, z, block) => edits.TryEnqueue(new NetBlockDelta(x, y, z, block));
        var feet = sim.Player.Position;
        int bx = (int)MathF.Floor(feet.X) + 3, by = (int)MathF.Floor(feet.Y) + 3, bz = (int)MathF.Floor(feet.Z);
        Assert.Equal((BlockType.Air, BlockType.Air), (sim.World.Get(bx, by, bz), sim.World.Get(bx + 1, by, bz)));
        var input = new NetInput
        {
            HotbarSet = -1, Pos = feet, HasWorldIdentity = true, ProtocolVersion = NetProtocol.CurrentVersion,
            WorldSeed = sim.World.Seed, WorldBaselineFingerprint = sim.World.GeneratedBaselineFingerprint,
            Edition = sim.World.Edition, HasWorldEdition = true,
            BlockDeltas = [new(bx, by, bz, BlockType.Diamond), new(bx + 1, by, bz, BlockType.Gold, BlockType.Stone)],
        };

        Call("HostApplyPeerInputs", sim, new List<(int, string, NetInput)> { (2, "Anna", input) }, null);

        Assert.Equal((BlockType.Diamond, BlockType.Air), (sim.World.Get(bx, by, bz), sim.World.Get(bx + 1, by, bz)));
        var snapshot = (NetSnapshot)Call("BuildLanSnapshot", sim, edits, null)!;
        Assert.Equal([(bx, by, bz, BlockType.Diamond), (bx + 1, by, bz, BlockType.Air)],
            snapshot.BlockDeltas.Select(d => (d.X, d.Y, d.Z, d.Block)));
    }

    // A guest with two players joins the window's host over loopback: the host's step lists the
    // guest's second player beside it and carries the race, then the co-op round, that the host
    // started to the guest, which takes each from the snapshot.
    [Fact]
    public void HostStep_CarriesAGuestsSecondPlayerTheRaceAndTheCoopRound()
    {
        var host = new Simulation(20240519, 96, 1) { PlayerName = "Host" };
        using var server = new NetServer(0);
        server.Start();
        var loopType = typeof(ValteTor.Game.Program).GetNestedType("GameLoop", BindingFlags.NonPublic)!;
        object loop = Activator.CreateInstance(loopType, true)!;
        foreach (var (field, value) in new (string, object)[] { ("sim", host), ("netServer", server),
            ("remotePlayerSmoother", new RemotePlayerSmoother()), ("appliedEntityActionSequences", new Dictionary<int, int>()) })
            loopType.GetField(field)!.SetValue(loop, value);
        using var client = new NetClient();
        client.Connect("127.0.0.1", server.BoundPort, "Anna");
        var guest = new Simulation(20240519, 96, 1);
        guest.SetLocalPlayers(2);
        guest.SetLanRaceRole(false, true, client.MySlot);
        guest.Player2.Position = guest.Player.Position + Vector3.UnitX;
        Assert.True(client.SendInput((NetInput)Call("BuildLanInput", guest, null, 1)!));
        NetProtocolTests.WaitUntil(() => server.ReadAllInputs().Count == 1, "the guest's input");
        NetSnapshot Step()
        {
            loopType.GetMethod("HostNetwork", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(loop, [1f]);
            NetSnapshot? snapshot = null;
            NetProtocolTests.WaitUntil(() => (snapshot = client.ConsumeLatest()) != null, "the host's snapshot");
            Call("ClientApplySnapshot", guest, snapshot, client.MySlot);
            return snapshot!;
        }

        Assert.Equal(["Host", "Anna", "Anna · P2"], Step().Players.Select(p => p.Name));
        host.StartRace();
        Step();
        Assert.Equal((true, host.RaceRoundId), (guest.RaceActive, guest.RaceRoundId));
        host.StartCoopCollect();
        Step();
        Assert.Equal((true, host.CoopGoal), (guest.CoopChallengeActive, guest.CoopGoal));
        Assert.NotEmpty(guest.CoopGems);
        Assert.Equal(host.CoopGems, guest.CoopGems);
    }

    // A guest whose player stands while the host's player sits on a stool keeps its place from
    // snapshot to snapshot: the host's seat, with the same local index, is not the guest's own.
    [Fact]
    public void GuestStanding_StaysPutWhileTheHostSits()
    {
        var guest = new Simulation(20240519, 96, 1);
        guest.SetLanRaceRole(false, true, 2);
        var feet = guest.Player.Position;
        int x = (int)MathF.Floor(feet.X) + 6, y = (int)MathF.Floor(feet.Y), z = (int)MathF.Floor(feet.Z);
        Assert.True(Simulation.TryGetSeatPose(x, y, z, BlockType.Kruk, 0, out var pose, out float yaw));
        for (int sequence = 1; sequence <= 2; sequence++)
        {
            var snapshot = new NetSnapshot { HasSeating = true, SeatingSequence = sequence };
            snapshot.Seats.Add(new NetSeatState(1, 1, x, y, z, BlockType.Kruk, 0, pose, yaw));
            Assert.True(guest.ApplyNetworkSeating(snapshot));
            Assert.Equal(feet, guest.Player.Position);
        }
    }

    // A guest that joins a restarted host, which has run no race yet, takes the host's round-0
    // reset and ends the race that its former host left running.
    [Fact]
    public void Guest_TakesTheResetOfAHostWithoutARace()
    {
        var guest = new Simulation(20240519, 96, 1);
        guest.SetLanRaceRole(false, true, 2);
        var start = guest.Player.Position;
        Assert.True(guest.ApplyNetworkRaceState(3, true, start, start + new Vector3(0f, 0f, 45f), 0f, 5f, 0, "", 2));
        Assert.True(guest.RaceActive);
        Assert.True(guest.ApplyNetworkRaceState(0, false, Vector3.Zero, Vector3.Zero, 0f, 0f, 0, "", 2));
        Assert.Equal((false, false, 0), (guest.RaceActive, guest.RaceNetworkControlled, guest.RaceRoundId));
    }

    // --lan-server-headless on a save of another seed builds that save's world, lets in a guest
    // with two players on that world and lists both, and writes the world back under its own
    // seed; a file that is no save is neither loaded nor written over.
    [Fact]
    public void HeadlessHost_KeepsTheSeedOfItsSave()
    {
        string save = Path.Combine(Path.GetTempPath(), $"lan-host-{Guid.NewGuid():N}.txt");
        try
        {
            Assert.True(SaveGame.TrySave(new Simulation(12345, 96, 1), save, out _));
            var written = File.GetLastWriteTimeUtc(save);
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var hosting = Task.Run(() => Call("LanServerHeadless", port, 2, 20240519, null, save, 0));
            var guest = new Simulation(12345, 96, 1);
            guest.SetLocalPlayers(2);
            using var client = new NetClient();
            var names = new HashSet<string>();
            while (!hosting.IsCompleted)
            {
                if (!client.Connected) client.Connect("127.0.0.1", port, "Anna");
                else
                {
                    if (!guest.LanClientActive) guest.SetLanRaceRole(false, true, client.MySlot);
                    client.SendInput((NetInput)Call("BuildLanInput", guest, null, 1)!);
                }
                names.UnionWith(client.ConsumeLatest()?.Players.Select(p => p.Name) ?? []);
                Thread.Sleep(20);
            }
            hosting.Wait();
            Assert.Contains("Anna · P2", names);
            Assert.NotEqual(written, File.GetLastWriteTimeUtc(save));
            Assert.Equal(12345, SaveGame.PeekSeed(save));

            // (A new name: beside the save, its backup would be loaded in its place.)
            File.WriteAllText(save + ".other", "no save here\n");
            Call("LanServerHeadless", 0, 1, 20240519, null, save + ".other", 0);
            Assert.Equal("no save here\n", File.ReadAllText(save + ".other"));
        }
        finally { foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(save) + "*")) File.Delete(file); }
    }
}
