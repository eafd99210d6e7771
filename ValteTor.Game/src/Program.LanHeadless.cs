using System.Diagnostics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Frames per second of the headless LAN sides.</summary>
    private const int LanHeadlessHz = 20;

    /// <summary>
    /// --lan-server-headless: hosts the world on the port for the given seconds without a window,
    /// plays the host's player (one jump, one placed block) and records what the peers send.
    /// With --lan-save-file (or, for --lan-autosave-seconds alone, the LAN host snapshot bundle in
    /// the data folder) the world is loaded from and saved to that file, every
    /// --lan-autosave-seconds and at the end. Exit code 0 when a peer was seen jumping and the
    /// memory stayed flat.
    /// </summary>
    private static int LanServerHeadless(int port, int seconds, int seed, string evidenceDir, string saveFile, int autosaveSeconds)
    {
        SetConsoleUtf8BestEffort();
        var probe = new HeadlessMemoryProbe();
        // Autosaving without a save file of its own keeps the world as the data folder's LAN host
        // snapshot bundle.
        if (saveFile == null && autosaveSeconds > 0) saveFile = SaveGame.LanHostSnapshotBundlePath;
        // A save brings its own world, as at the window's start: seed, height and edition come
        // from the file. A file without a seed is no save.
        int? savedSeed = saveFile != null ? SaveGame.PeekSeed(saveFile) : null;
        var edition = savedSeed.HasValue ? SaveGame.PeekWorldEdition(saveFile) ?? WorldEdition.Classic : WorldEdition.Classic;
        var sim = new Simulation(savedSeed ?? seed, savedSeed.HasValue ? SaveGame.PeekWorldHeight(saveFile) ?? 256 : 96, 1, null, edition,
            edition == WorldEdition.Parts ? SaveGame.PeekLanHostPartsLayoutVersion(saveFile) ?? 9 : 9) { PlayerName = "Host" };
        if (saveFile != null && (savedSeed.HasValue || File.Exists(saveFile)))
        {
            string loadError = "no seed, not a save";
            if (savedSeed.HasValue && SaveGame.TryLoad(sim, saveFile, out loadError))
                Console.WriteLine("[lan-server] save loaded: " + saveFile);
            else
            {
                // A file that did not load is left as it is: no autosave writes this world over it.
                Console.WriteLine($"[lan-server] save not loaded, left unwritten: {loadError}");
                saveFile = null;
            }
        }
        var edits = new PendingBlockDeltaQueue();
        sim.World.OnBlockChanged = (x, y, z, block) => edits.TryEnqueue(new NetBlockDelta(x, y, z, block));
        sim.SetLanRaceRole(true, false, 1);
        using var server = new NetServer(port);
        server.Start();
        Console.WriteLine($"[lan-server] {server.Status} port={server.BoundPort} seed={sim.World.Seed} duration={seconds}s");

        var run = new LanHeadlessRun("server", sim);
        var clock = Stopwatch.StartNew();
        double nextAutosave = autosaveSeconds > 0 ? autosaveSeconds : double.MaxValue;
        int saves = 0;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            double t = clock.Elapsed.TotalSeconds;
            var inputs = server.ReadAllInputs();
            var players = HostApplyPeerInputs(sim, inputs);
            sim.RemotePlayers.Clear();
            sim.RemotePlayers.AddRange(players);
            run.PeersSeen = Math.Max(run.PeersSeen, inputs.Count);
            sim.Update(run.Step(t, sim), 1f / LanHeadlessHz);
            var snapshot = BuildLanSnapshot(sim, edits, inputs);
            run.BlockDeltas += snapshot.BlockDeltas.Count;
            server.BroadcastWithWorldSync(snapshot, sim.World);
            run.Snapshots++;
            run.Observe(t, players.Count > 0 ? players[0] : null);
            // Only a peer on this same world is let in, so a seen peer confirms the identity.
            if (players.Count > 0) { run.RemoteSlot = players[0].Slot; run.WorldIdentitySynced = true; }
            if (saveFile != null && t >= nextAutosave)
            {
                nextAutosave += autosaveSeconds;
                if (SaveGame.TrySave(sim, saveFile, out _)) saves++;
            }
            probe.Sample(t);
            Thread.Sleep(Math.Max(0, (int)((run.Snapshots * 1000L / LanHeadlessHz) - clock.ElapsedMilliseconds)));
        }
        if (saveFile != null)
        {
            if (SaveGame.TrySave(sim, saveFile, out string saveError)) saves++;
            else Console.WriteLine("[lan-server] save failed: " + saveError);
            Console.WriteLine($"[lan-server] saves={saves} file={saveFile}");
        }
        // The host is the source of the clock and weather that every snapshot carries.
        run.EnvironmentSynced = run.Snapshots > 0;
        bool memoryOk = probe.Report("server", clock.Elapsed.TotalSeconds);
        bool evidenceOk = run.WriteEvidence(evidenceDir, port, seconds, 1);
        bool ok = run.RemoteSeen && memoryOk && evidenceOk;
        Console.WriteLine($"[lan-server] peers={run.PeersSeen} snapshots={run.Snapshots} block-deltas={run.BlockDeltas} remote-jump-seen={run.RemoteSeen} result={(ok ? "OK" : "FAIL")}");
        return ok ? 0 : 2;
    }

    /// <summary>
    /// --lan-client-headless: joins the host for the given seconds without a window, plays one
    /// jump and checks that the host's world, clock and player arrive. With
    /// --lan-expected-reconnects the connection must also have come back that often.
    /// </summary>
    private static int LanClientHeadless(string host, int port, int seconds, int seed, string evidenceDir, string name, int expectedReconnects)
    {
        SetConsoleUtf8BestEffort();
        var probe = new HeadlessMemoryProbe();
        var sim = new Simulation(seed, 96, 1) { PlayerName = NetworkPlayerName.Normalize(name, "Tester") };
        var edits = new PendingBlockDeltaQueue();
        sim.World.OnBlockChanged = (x, y, z, block) => edits.TryEnqueue(sim.CreateLocalBlockDelta(x, y, z, block));
        using var client = new NetClient();
        client.ConnectWithReconnect(host, port, sim.PlayerName);
        Console.WriteLine($"[lan-client] connecting to {host}:{port} as {sim.PlayerName}");

        var run = new LanHeadlessRun("client", sim);
        var clock = Stopwatch.StartNew();
        int frames = 0, sequence = 1;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            double t = clock.Elapsed.TotalSeconds;
            if (client.Connected && client.MySlot >= 1)
            {
                if (!sim.LanClientActive) sim.SetLanRaceRole(false, true, client.MySlot, client.ConnectionGeneration);
                client.SendInput(BuildLanInput(sim, edits, sequence++));
            }
            sim.Update(run.Step(t, sim), 1f / LanHeadlessHz);
            NetRemotePlayer? remote = null;
            if (client.ConsumeLatest() is { } snapshot)
            {
                run.Snapshots++;
                run.BlockDeltas += snapshot.BlockDeltas.Count;
                if (snapshot.MatchesWorld(sim.World))
                {
                    run.WorldIdentitySynced = true;
                    run.EnvironmentSynced |= snapshot.ApplyEnvironment(sim);
                    ClientApplySnapshot(sim, snapshot, client.MySlot);
                }
                var others = snapshot.PlayersExceptSlot(client.MySlot);
                sim.RemotePlayers.Clear();
                sim.RemotePlayers.AddRange(others);
                run.PeersSeen = Math.Max(run.PeersSeen, others.Count);
                if (others.Count > 0) { remote = others[0]; run.RemoteSlot = others[0].Slot; }
            }
            run.Observe(t, remote);
            probe.Sample(t);
            frames++;
            Thread.Sleep(Math.Max(0, (int)((frames * 1000L / LanHeadlessHz) - clock.ElapsedMilliseconds)));
        }
        bool memoryOk = probe.Report("client", clock.Elapsed.TotalSeconds);
        bool evidenceOk = run.WriteEvidence(evidenceDir, port, seconds, Math.Max(1, client.MySlot));
        bool reconnectsOk = client.Reconnects >= expectedReconnects;
        bool ok = run.RemoteSeen && run.WorldIdentitySynced && run.EnvironmentSynced && memoryOk && evidenceOk && reconnectsOk;
        Console.WriteLine($"[lan-client] slot={client.MySlot} snapshots={run.Snapshots} block-deltas={run.BlockDeltas} world-identity={run.WorldIdentitySynced} environment={run.EnvironmentSynced} reconnects={client.Reconnects}/{expectedReconnects} remote-jump-seen={run.RemoteSeen} result={(ok ? "OK" : "FAIL")}");
        return ok ? 0 : 2;
    }
}
