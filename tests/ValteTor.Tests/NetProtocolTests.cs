/*
 * Drives a real NetServer and NetClient against each other over loopback, so the results of a send
 * show up only later; WaitUntil polls for them instead of sleeping a fixed time. Connect starts a
 * server on a port the OS picks, joins one client and waits until the host has counted it, and
 * each test disposes both ends. The first test checks that inputs and snapshots keep their values,
 * apart from the clamps the host applies, and that block edits are neither lost nor doubled. The
 * second checks that malformed or outdated traffic ends the connection on either side.
 */
using System.Net.Sockets;
using System.Numerics;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>The LAN protocol over a real loopback connection: NetClient to NetServer and back, as the game joins them.</summary>
public class NetProtocolTests
{
    /// <summary>
    /// Polls the condition every 10 ms and throws a TimeoutException naming what was awaited once
    /// 10 seconds have passed, so a message that never comes fails the test instead of hanging it.
    /// </summary>
    internal static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("waited in vain for " + what);
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port, which BoundPort reads back. The client counts as
    /// connected as soon as Connect returns, but the host's ConnectedCount rises later, hence the
    /// wait.
    /// </summary>
    private static (NetServer Server, NetClient Client) Connect(string name)
    {
        var server = new NetServer(0);
        server.Start();
        Assert.StartsWith("listening", server.Status);
        var client = new NetClient();
        client.Connect("127.0.0.1", server.BoundPort, name);
        Assert.True(client.Connected, client.Status);
        WaitUntil(() => server.ConnectedCount == 1, "the handshake");
        return (server, client);
    }

    // A client's input arrives with its values, the host's clamps applied, and its block edits
    // handed out exactly once even when a newer input overtakes them; a host snapshot arrives
    // with its players and identity, and edits of a snapshot not yet consumed are kept.
    [Fact]
    public void InputAndSnapshot_CrossTheWireIntact()
    {
        // The padding and the control character are there to be stripped: the assertion after the
        // first Await expects the host to report the name as plain "Anna".
        var (server, client) = Connect("  Anna\u0001 ");
        using var _ = server;
        using var __ = client;
        // Guests get slots from 2 upward; the snapshot below gives the host's own player slot 1.
        Assert.True(client.MySlot >= 2);

        // Two inputs in a row: the newer movement wins, the older one's edits are not lost.
        var edits = new List<NetBlockDelta> { new(8200, 44, 8190, BlockType.Stone), new(8201, 44, 8190, BlockType.Air) };
        Assert.True(client.SendInput(new NetInput { MoveS = -0.5f, Pos = new Vector3(8192f, 43f, 8191f), BlockDeltas = edits }));
        Assert.True(client.SendInput(new NetInput { MoveS = 0.25f, Pos = new Vector3(8193f, 43f, 8191f) }));
        var received = new List<NetBlockDelta>();
        string? name = null;
        // Each poll drains every queued input and keeps the edits of all of them, so the first
        // input's edits are collected even though only the second input's movement is kept as the
        // last. Since last starts as default, the loop ends only once an input with the wanted
        // MoveS has arrived.
        NetInput Await(float moveS)
        {
            NetInput last = default;
            WaitUntil(() =>
            {
                foreach (var (slot, who, input) in server.ReadAllInputs())
                {
                    Assert.Equal(client.MySlot, slot);
                    name = who;
                    last = input;
                    if (input.BlockDeltas != null) received.AddRange(input.BlockDeltas);
                }
                return last.MoveS == moveS;
            }, "the input with MoveS " + moveS);
            return last;
        }
        Await(0.25f);
        Assert.Equal("Anna", name);
        // Compared in order, so an edit that was dropped, handed out twice or reordered fails
        // here.
        Assert.Equal(edits.Select(d => (d.X, d.Y, d.Z, d.Block)), received.Select(d => (d.X, d.Y, d.Z, d.Block)));

        Assert.True(client.SendInput(new NetInput
        {
            MoveF = 2f, MoveS = 0.75f, Jump = true, Place = true, HotbarSet = 5,
            Pos = new Vector3(8192.5f, 43f, 8191.25f), CamYaw = 7f, CamPitch = 3f, EmoteId = 200,
            HasWorldIdentity = true, WorldSeed = 20240519, WorldBaselineFingerprint = 0x0123456789ABCDEFUL,
        }));
        // The third input carries no edits, so the count stays at 2. Worked clamps: MoveF 2
        // arrives as 1, CamYaw 7 is wrapped to 7 − 2π ≈ 0.717, CamPitch 3 is cut to 1.55 and
        // EmoteId 200 becomes 0. ProtocolVersion arrives as 45 although the sender never set it.
        var a = Await(0.75f);
        Assert.Equal(2, received.Count);
        Assert.Equal((1f, true, false, true, 5), (a.MoveF, a.Jump, a.Crouch, a.Place, a.HotbarSet));
        Assert.Equal(new Vector3(8192.5f, 43f, 8191.25f), a.Pos);
        Assert.Equal(7f - 2f * MathF.PI, a.CamYaw, 4);
        Assert.Equal(1.55f, a.CamPitch);
        Assert.Equal(0, a.EmoteId);
        Assert.Equal((true, 20240519, 0x0123456789ABCDEFUL, 45), (a.HasWorldIdentity, a.WorldSeed, a.WorldBaselineFingerprint, a.ProtocolVersion));

        var host = new NetRemotePlayer { Slot = 1, Name = "Host", Pos = new Vector3(8190f, 50f, 8180f), Yaw = 7f, Pitch = -3f, ColorTile = 26, EmoteId = 3 };
        var snapshot = new NetSnapshot
        {
            TimeDay = 0.25f, DayNumber = 3, WeatherState = 2, WeatherStrength = 0.5f, SeasonClock = 12f,
            HasWorldIdentity = true, WorldSeed = 20240519, WorldHeight = 256, WorldBaselineFingerprint = 42UL,
        };
        snapshot.Players.Add(host);
        snapshot.BlockDeltas.Add(new NetBlockDelta(1, 2, 3, BlockType.Glass));
        server.Broadcast(snapshot);
        var second = new NetSnapshot { TimeDay = 0.3f, DayNumber = 3 };
        second.BlockDeltas.Add(new NetBlockDelta(4, 5, 6, BlockType.Bricks));
        server.Broadcast(second);
        // Both snapshots are sent before any is consumed: ConsumeLatest returns the newer one's
        // values (TimeDay 0.3) but the edits of both in sending order, and a second call finds
        // nothing new.
        WaitUntil(() => client.SnapshotsReceived >= 2, "two snapshots");
        var got = client.ConsumeLatest();
        Assert.NotNull(got);
        Assert.Equal(0.3f, got.TimeDay);
        Assert.Equal([(1, 2, 3, BlockType.Glass), (4, 5, 6, BlockType.Bricks)], got.BlockDeltas.Select(d => (d.X, d.Y, d.Z, d.Block)));
        Assert.Null(client.ConsumeLatest());

        // The first snapshot is sent again to check its player and world identity on their own;
        // Pitch −3 arrives cut to −1.55 and Yaw is wrapped as on the input side.
        server.Broadcast(snapshot);
        WaitUntil(() => client.SnapshotsReceived >= 3, "the third snapshot");
        got = client.ConsumeLatest();
        var player = Assert.Single(got.Players);
        Assert.Equal((1, "Host", new Vector3(8190f, 50f, 8180f), (byte)26, (byte)3), (player.Slot, player.Name, player.Pos, player.ColorTile, player.EmoteId));
        Assert.Equal(7f - 2f * MathF.PI, player.Yaw, 4);
        Assert.Equal(-1.55f, player.Pitch);
        Assert.Equal((0.25f, 3, (byte)2, 0.5f, 12f), (got.TimeDay, got.DayNumber, got.WeatherState, got.WeatherStrength, got.SeasonClock));
        Assert.Equal((true, 20240519, 256, 42UL, 45), (got.HasWorldIdentity, got.WorldSeed, got.WorldHeight, got.WorldBaselineFingerprint, got.ProtocolVersion));
    }

    // Malformed traffic ends the connection: the host drops a client whose input has a
    // non-finite position or an unknown block type, refuses another protocol version at the
    // handshake, and a client gives up for good on a host snapshot with an invalid player.
    [Fact]
    public void MalformedMessages_AreRefusedOnBothSides()
    {
        // Each bad input gets a fresh server and client; the host must count exactly one
        // violation, drop the client and queue none of its inputs.
        void HostRefuses(NetInput bad)
        {
            var (server, client) = Connect("Bo");
            using var _ = server;
            using var __ = client;
            Assert.True(client.SendInput(bad));
            WaitUntil(() => server.ProtocolViolations == 1 && server.ConnectedCount == 0, "the host to drop the client");
            Assert.Empty(server.ReadAllInputs());
        }
        HostRefuses(new NetInput { Pos = new Vector3(float.NaN, 43f, 8192f) });
        HostRefuses(new NetInput { Pos = new Vector3(8192f, 43f, 8192f), BlockDeltas = [new NetBlockDelta(8192, 44, 8192, (BlockType)253)] });
        HostRefuses(new NetInput { Pos = new Vector3(8192f, 43f, 8192f), MoveF = float.PositiveInfinity });

        // Speaks the framing by hand: every message is a 32-bit length, then a type byte and its
        // body. The host speaks first with Welcome, whose remaining length − 1 bytes are skipped.
        using (var server = new NetServer(0))
        {
            server.Start();
            using var tcp = new TcpClient();
            tcp.Connect("127.0.0.1", server.BoundPort);
            var stream = tcp.GetStream();
            var reader = new BinaryReader(stream);
            int length = reader.ReadInt32();
            Assert.Equal((byte)NetMsg.Welcome, reader.ReadByte());
            reader.ReadBytes(length - 1);
            using var body = new MemoryStream();
            // Hello with version 44, one below the 45 seen above. leaveOpen keeps body usable
            // after the writer is disposed, which also flushes it.
            using (var w = new BinaryWriter(body, System.Text.Encoding.UTF8, true)) { w.Write((byte)NetMsg.Hello); w.Write("Oud"); w.Write(44); }
            var writer = new BinaryWriter(stream);
            // The length prefix counts the type byte and the body, matching the length − 1 read
            // after Welcome's type byte.
            writer.Write((int)body.Length);
            writer.Write(body.ToArray());
            writer.Flush();
            WaitUntil(() => server.RejectedConnections == 1, "the old client to be refused");
            Assert.Equal(0, server.ConnectedCount);
        }

        var (host, joined) = Connect("Cas");
        using (host)
        using (joined)
        {
            // A player in slot 0 makes the snapshot invalid; the client drops the connection, sets
            // a status starting "niet compatibel" and queues nothing for ConsumeLatest.
            var bad = new NetSnapshot { TimeDay = 0.5f };
            bad.Players.Add(new NetRemotePlayer { Slot = 0, Pos = new Vector3(1f, 2f, 3f) });
            host.Broadcast(bad);
            WaitUntil(() => !joined.Connected, "the client to give up");
            Assert.StartsWith("niet compatibel", joined.Status);
            Assert.Null(joined.ConsumeLatest());
        }
    }
}
