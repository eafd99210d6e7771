using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private static void Check(bool ok, string name, ref LayoutRun run)
    {
        run.checks++;
        if (!ok) run.failures++;
        string line = name + ": " + (ok ? "OK" : "FAIL");
        run.report.AppendLine(line);
        Console.WriteLine(line);
    }

    /// <summary>Input that does nothing (and keeps the chosen hotbar slot).</summary>
    private static FrameInput IdleInput() => new() { HotbarSet = -1 };

    /// <summary>
    /// A harness shot shows the game HUD only: no welcome tour, no discovery arrows, no pointer
    /// and no keyboard focus frame left from a menu.
    /// </summary>
    private static void PrepareHarnessHud(Simulation sim)
    {
        sim.WelcomeOpen = false;
        sim.DiscoveryHelperEnabled = false;
        sim.PointerVisible = false;
        sim.HoveredButtonRectNdc = default;
    }

    /// <summary>
    /// --coop-switch-playtest=DIR: the co-op switches game played the normal way: chosen from the
    /// games catalog, first by two players on one keyboard (split screen), then by a host and a
    /// guest over a real loopback TCP connection. The game must start for everyone, its HUD must
    /// belong to the right player and stay clear of messages, at full HD and 5K. Writes report.txt;
    /// 0 when every check passed.
    /// </summary>
    private static int RunCoopSwitchPlaytest(string outputDirectory)
    {
        SetConsoleUtf8BestEffort();
        string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
        Directory.CreateDirectory(directory);
        var run = new LayoutRun { directory = directory, report = new StringBuilder() };
        try
        {
            using var device = new GraphicsDevice(new TextureAtlas(), false);
            using var renderer = new WorldRenderer(device) { ShowFirstPersonHand = false };
            using var fullhd = new OffscreenSurface(device, 1920, 1080);
            using var fivek = new OffscreenSurface(device, 5120, 2880);
            var settings = new Settings();
            Simulation NewWorld()
            {
                var world = new Simulation(20261013, 96, 1, null, default, 9, default) { WelcomeOpen = false, DistantTerrain = false };
                ApplyPersistentSettingsToSim(world, settings);
                world.Weather.ForceState(Weather.Kind.Clear);
                world.Weather.Locked = true;
                world.Time.Day = 0.5f;
                return world;
            }
            var layout = new LayoutHarness { renderer = renderer, fullhd = fullhd, fivek = fivek, settings = settings };

            // Two players on one keyboard.
            layout.localGame = NewWorld();
            layout.localGame.SetLocalPlayers(2);
            layout.OpenGameFromCatalog(layout.localGame, "local-switches-catalog", ref run);
            layout.Wait(1f);
            Check(layout.localGame.ActiveMiniGameId == "switches", "local/switches-started-from-catalog", ref run);
            layout.StepPlayerOneA(new FrameInput { HotbarSet = -1, MoveF = 1f });
            layout.StepPlayerTwoA(new FrameInput { HotbarSet = -1, MoveF = 1f });
            layout.Wait(0.5f);
            layout.Shoot(layout.localGame, "local-switches-split", true, false, ref run);

            // A host and a guest over loopback TCP.
            layout.host = NewWorld();
            layout.guest = NewWorld();
            layout.host.PlayerName = "Kiki";
            layout.guest.PlayerName = "Joep";
            using var server = new NetServer(0);
            server.Start();
            layout.server = server;
            layout.ConnectGuest(layout.guest.PlayerName, ref run);
            using var client = layout.client;
            layout.host.SetLanRaceRole(true, false, 1);
            layout.OpenGameFromCatalog(layout.host, "host-switches-catalog", ref run);
            int sequence = 1;
            for (int frame = 0; frame < 40; frame++)
            {
                client.SendInput(BuildLanInput(layout.guest, null, sequence++));
                Thread.Sleep(15);
                var peers = HostApplyPeerInputs(layout.host, server.ReadAllInputs());
                layout.host.RemotePlayers.Clear();
                layout.host.RemotePlayers.AddRange(peers);
                layout.host.Update(IdleInput(), 1f / 30f);
                server.BroadcastWithWorldSync(BuildLanSnapshot(layout.host, null), layout.host.World);
                Thread.Sleep(15);
                if (client.ConsumeLatest() is { } snapshot)
                {
                    ClientApplySnapshot(layout.guest, snapshot, client.MySlot);
                    layout.guest.RemotePlayers.Clear();
                    layout.guest.RemotePlayers.AddRange(snapshot.PlayersExceptSlot(client.MySlot));
                }
                layout.guest.Update(IdleInput(), 1f / 30f);
            }
            Check(layout.host.ActiveMiniGameId == "switches", "lan/host-runs-switches", ref run);
            Check(layout.guest.ActiveMiniGameId == "switches", "lan/guest-shares-switches", ref run);
            Check(layout.host.RemotePlayers.Count > 0, "lan/host-sees-guest", ref run);
            layout.Shoot(layout.guest, "lan-guest-switches", false, false, ref run);
            layout.Shoot(layout.host, "lan-host-switches", false, false, ref run);
        }
        catch (Exception ex)
        {
            Check(false, "no-exception: " + ex.Message, ref run);
        }
        run.report.AppendLine($"coopSwitch checks={run.checks} failures={run.failures}");
        File.WriteAllText(Path.Combine(directory, "report.txt"), run.report.ToString());
        return run.failures == 0 ? 0 : 2;
    }
}
