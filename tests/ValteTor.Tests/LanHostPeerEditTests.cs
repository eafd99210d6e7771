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

    // A guest with two players: its input carries its second player, whom the host's snapshot
    // lists beside the guest, with the race that the host started for all of them; the guest
    // takes the race from that snapshot.
    [Fact]
    public void HostSnapshot_CarriesAGuestsSecondPlayerAndTheRace()
    {
        var host = new Simulation(20240519, 96, 1) { PlayerName = "Host" };
        host.SetLanRaceRole(true, false, 1);
        var guest = new Simulation(20240519, 96, 1);
        guest.SetLocalPlayers(2);
        guest.SetLanRaceRole(false, true, 2);
        guest.Player2.Position = guest.Player.Position + Vector3.UnitX;
        var inputs = new List<(int, string, NetInput)> { (2, "Anna", (NetInput)Call("BuildLanInput", guest, null, 1)!) };
        host.RemotePlayers.AddRange((List<NetRemotePlayer>)Call("HostApplyPeerInputs", host, inputs, null)!);
        host.StartRace();

        var snapshot = (NetSnapshot)Call("BuildLanSnapshot", host, null, inputs)!;
        Assert.Equal(["Host", "Anna", "Anna · P2"], snapshot.Players.Select(p => p.Name));
        Assert.Equal((true, host.RaceRoundId), (snapshot.RaceActive, snapshot.RaceRoundId));
        Call("ClientApplySnapshot", guest, snapshot, 2);
        Assert.True(guest.RaceActive);
    }

    // --lan-server-headless on a save of another seed builds that save's world and writes it back
    // under its own seed; a file that is no save is neither loaded nor written over.
    [Fact]
    public void HeadlessHost_KeepsTheSeedOfItsSave()
    {
        string save = Path.Combine(Path.GetTempPath(), $"lan-host-{Guid.NewGuid():N}.txt");
        try
        {
            Assert.True(SaveGame.TrySave(new Simulation(12345, 96, 1), save, out _));
            var written = File.GetLastWriteTimeUtc(save);
            Call("LanServerHeadless", 0, 1, 20240519, null, save, 0);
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
