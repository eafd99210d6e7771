/*
 * Runs both sides of the LAN game. Each frame the host reads every peer's input, applies it
 * through HostApplyPeerInputs, smooths the remote players, and on an interval broadcasts
 * BuildLanSnapshot. A peer queues world actions only the host can carry out, sends BuildLanInput
 * while connected, and applies the newest snapshot with ClientApplySnapshot once the world
 * identity matches. Local block edits reach the host or client queue through World.OnBlockChanged,
 * which StartLanHost and JoinLan set and StopLan removes. HandleLanRequests turns the lobby's
 * request counters into these starts, joins and stops.
 */
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// The host's picture of its world for the peers: identity, clock and weather, every player,
    /// the block edits since the last picture and each shared activity.
    /// </summary>
    private static NetSnapshot BuildLanSnapshot(Simulation sim, PendingBlockDeltaQueue edits,
        IReadOnlyList<(int, string, NetInput)> inputs = null)
    {
        // Each Has… flag marks a section as present, so the receiver knows which parts of the
        // snapshot to read.
        var snapshot = new NetSnapshot
        {
            HasWorldIdentity = true,
            ProtocolVersion = NetProtocol.CurrentVersion,
            WorldSeed = sim.World.Seed,
            WorldHeight = sim.World.Height,
            WorldBaselineFingerprint = sim.World.GeneratedBaselineFingerprint,
            PartsLayoutVersion = sim.World.PartsLayoutVersion,
            Edition = sim.World.Edition,
            HasWorldEdition = true,
            TimeDay = sim.Time.Day,
            DayNumber = sim.DayNumber,
            WeatherState = (byte)sim.Weather.State,
            WeatherStrength = sim.Weather.Strength,
            SeasonClock = sim.Time.SeasonClock,
            WeatherRainbowFade = sim.Weather.RainbowFade,
            HasEnvironmentState = true,
            HasEntityState = true,
            EntityStates = sim.CaptureEntityStates(),
            HasCompetitionState = true,
            RaceRoundId = sim.RaceRoundId,
            RaceActive = sim.RaceActive,
            RaceStart = sim.RaceStart,
            RaceFinish = sim.RaceFinish,
            RaceCountdown = sim.RaceCountdown,
            RaceElapsed = sim.RaceElapsed,
            RaceWinner = sim.RaceWinner,
            HasCoopState = true,
            CoopActive = sim.CoopChallengeActive,
            CoopGoal = sim.CoopGoal,
            CoopCollected = sim.CoopCollected,
            CoopTimer = sim.CoopTimer,
            CoopWon = sim.CoopWon,
        };
        snapshot.CoopGems.AddRange(sim.CoopGems);
        // The host always goes first, in slot 1, ahead of the peers.
        snapshot.Players.Add(new NetRemotePlayer
        {
            Slot = 1, PeerSlot = 1, LocalSlot = 1, Name = sim.PlayerName,
            Pos = sim.Player.Position, Yaw = sim.Camera.Yaw, Pitch = sim.Camera.Pitch,
            Crouching = sim.Player.Crouching, Sitting = sim.Player.Sitting,
        });
        // RemotePlayers holds the smoothed peer positions that HostNetwork put there, not the raw
        // inputs.
        snapshot.Players.AddRange(sim.RemotePlayers);
        // Without a queue no block deltas are sent. Otherwise at most MaxBlockDeltasPerMessage
        // edits go out, and the rest wait for later snapshots.
        edits?.AppendNextBatch(snapshot.BlockDeltas, NetInput.MaxBlockDeltasPerMessage);
        sim.CaptureMultiplayerMiniGame(snapshot);
        sim.CaptureCoopSwitches(snapshot);
        sim.CaptureSharedActivity(snapshot);
        sim.CaptureChess(snapshot);
        sim.PopulateCircuitSnapshot(snapshot);
        sim.PopulateFruitSnapshot(snapshot);
        sim.PopulateCakeCarrySnapshot(snapshot);
        sim.CaptureThemeParkRide(snapshot);
        sim.CaptureVehicles(snapshot);
        sim.CaptureWorldAttractions(snapshot);
        sim.CaptureSeating(snapshot);
        // The peers' latest inputs are passed along so their posture can be included; the inputs
        // parameter is optional and defaults to null.
        sim.PopulatePlayerPosture(snapshot, inputs);
        sim.CaptureFigureActions(snapshot);
        sim.CaptureFigureCars(snapshot);
        sim.CaptureFigureEncounters(snapshot);
        sim.CaptureFigureCollection(snapshot);
        sim.CaptureFigureHunt(snapshot);
        sim.CaptureTownStories(snapshot);
        sim.CaptureBrickActivities(snapshot);
        sim.CaptureNetworkAnimalBuildResults(snapshot);
        sim.CapturePartWorld(snapshot);
        sim.CaptureWorldEdition(snapshot);
        return snapshot;
    }

    /// <summary>What a peer tells the host each frame: where it is, who it is, and its requests.</summary>
    private static NetInput BuildLanInput(Simulation sim, PendingBlockDeltaQueue edits, int sequence)
    {
        // The world identity fields let the host check with MatchesWorld that this peer plays the
        // same world.
        var input = new NetInput
        {
            HotbarSet = -1,
            Pos = sim.Player.Position,
            CamYaw = sim.Camera.Yaw,
            CamPitch = sim.Camera.Pitch,
            Crouching = sim.Player.Crouching,
            Sitting = sim.Player.Sitting,
            EmoteId = (byte)sim.ActiveEmote,
            HasWorldIdentity = true,
            ProtocolVersion = NetProtocol.CurrentVersion,
            WorldSeed = sim.World.Seed,
            WorldBaselineFingerprint = sim.World.GeneratedBaselineFingerprint,
            PartsLayoutVersion = sim.World.PartsLayoutVersion,
            Edition = sim.World.Edition,
            HasWorldEdition = true,
            EntityActionSequence = sequence,
            FigureVisitorIdentity = sim.FigureVisitorIdentity,
            LocalFigureFinders = sim.CaptureLocalFigureFinders(),
            MiniGameRequest = sim.CaptureNetworkMiniGameRequest(),
            ChessInput = sim.CaptureNetworkChessInput(),
        };
        // The delta list is created only when edits are waiting, and each input carries at most
        // one message-sized batch.
        if (edits != null && edits.Count > 0)
        {
            input.BlockDeltas = new List<NetBlockDelta>();
            edits.AppendNextBatch(input.BlockDeltas, NetInput.MaxBlockDeltasPerMessage);
        }
        // Passing the input by ref lets each capture step fill its fields in the same input value.
        sim.PopulateCircuitInput(ref input);
        sim.PopulateFruitInput(ref input);
        sim.PopulateCakeCarryInput(ref input);
        sim.CaptureVehicleInput(ref input);
        sim.CaptureSeatingInput(ref input);
        sim.CaptureThemeParkRideInput(ref input);
        sim.CaptureFigureActionInput(ref input);
        sim.CaptureFigureCarInput(ref input);
        sim.CaptureBrickActivityInput(ref input);
        sim.CapturePartEditorInput(ref input);
        sim.CaptureWorldEditionInput(ref input);
        return input;
    }

    /// <summary>
    /// Host side of one frame: takes every peer's input into the world, then sends the world back
    /// fifteen times a second.
    /// </summary>
    private static List<NetRemotePlayer> HostApplyPeerInputs(Simulation sim, List<(int slot, string name, NetInput input)> inputs,
        Dictionary<int, int> appliedEntityActions = null)
    {
        // These sync steps receive the whole input list, before the per-peer loop below.
        sim.SyncClientFigureFinders(inputs);
        sim.SyncClientFigureActions(inputs);
        sim.SyncClientFigureCars(inputs);
        sim.SyncClientAnimalBuildRequests(inputs);
        sim.SyncClientBrickActivities(inputs);
        sim.SyncNetworkCakeCarryPeers(inputs);
        sim.SyncClientVehicles(inputs);
        sim.SyncClientSeating(inputs);
        sim.SyncClientThemeParkRide(inputs);
        sim.SyncClientPartEditor(inputs);
        sim.ForgetInactiveCircuitPeers(inputs);
        var players = new List<NetRemotePlayer>();
        foreach (var (slot, name, peer) in inputs)
        {
            // A peer on another world (or another version) is not let into this one.
            if (!peer.MatchesWorld(sim.World)) continue;
            // Each peer appears here with LocalSlot 1 and its connection slot as both Slot and
            // PeerSlot.
            players.Add(new NetRemotePlayer
            {
                Slot = slot, PeerSlot = slot, LocalSlot = 1, Name = name,
                Pos = peer.Pos, Yaw = peer.CamYaw, Pitch = peer.CamPitch,
                ColorTile = peer.ColorTile, HatTile = peer.HatTile, SkinTile = peer.SkinTile, HairTile = peer.HairTile,
                EyeTile = peer.EyeTile, AccessoryTile = peer.AccessoryTile, CapeTile = peer.CapeTile,
                EmoteId = peer.EmoteId, ExtraKind = peer.ExtraKind, ExtraTile = peer.ExtraTile,
                Crouching = peer.Crouching, Sitting = peer.Sitting,
            });
            // The host checks a peer's edits; what it accepts, and its corrections, go through the
            // world's change hook into the queue that the next snapshots carry to every player.
            var accepted = new List<NetBlockDelta>();
            // The authority fills the accepted list; the host's change hook (QueueHostBlock) then
            // queues each accepted edit for the snapshots. With no hook set, nothing is queued.
            LanWorldAuthority.ApplyClientBlockDeltas(sim, peer.BlockDeltas, accepted, peer.Pos, slot, peer.LocalFigureFinders);
            foreach (var delta in accepted) sim.World.OnBlockChanged?.Invoke(delta.X, delta.Y, delta.Z, delta.Block);
            sim.ApplyNetworkCircuitSettings(peer, peer.Pos, slot);
            sim.ApplyNetworkFruitActions(peer, slot);
            sim.ApplyNetworkCakeCarryActions(peer, slot);
            if (peer.MiniGameRequest.HasValue) sim.HandleNetworkMiniGameRequest(slot, peer.MiniGameRequest.Value);
            if (peer.ChessInput is { } chess) sim.HandleNetworkChessInput(slot, chess);
            // A peer's world action (tame, pet party, shoo, bed, co-op start) is carried out here;
            // the latest input repeats it, so each sequence counts once per slot.
            if (peer.EntityActionKind != 0 && (appliedEntityActions == null
                || !appliedEntityActions.TryGetValue(slot, out int seen) || seen != peer.EntityActionSequence))
            {
                if (appliedEntityActions != null) appliedEntityActions[slot] = peer.EntityActionSequence;
                sim.ApplyNetworkEntityAction(peer.EntityActionId, peer.EntityActionKind, peer.Pos, peer.EntityActionValue, slot);
            }
        }
        return players;
    }

    /// <summary>Peer side: lays the host's picture over the local world.</summary>
    private static void ClientApplySnapshot(Simulation sim, NetSnapshot snapshot, int mySlot)
    {
        // Only the peer's own slot is passed on, for the mini-games and the animal build results.
        snapshot.ApplyBlockDeltas(sim);
        snapshot.ApplyEnvironment(sim);
        snapshot.ApplyEntities(sim);
        snapshot.ApplyWorldEffects(sim);
        snapshot.ApplySharedMiniGames(sim, mySlot);
        snapshot.ApplyBrickActivities(sim);
        snapshot.ApplyPartWorld(sim);
        snapshot.ApplyFigureActions(sim);
        snapshot.ApplyFigureCars(sim);
        snapshot.ApplyFigures(sim);
        snapshot.ApplySeating(sim);
        snapshot.ApplyThemeParkRide(sim);
        snapshot.ApplyVehicles(sim);
        snapshot.ApplyWorldAttractions(sim);
        sim.ApplyNetworkCircuitSnapshot(snapshot);
        sim.ApplyNetworkFruitSnapshot(snapshot);
        sim.ApplyNetworkCakeCarrySnapshot(snapshot);
        sim.ApplyNetworkAnimalBuildResults(snapshot, mySlot);
    }

    private sealed partial class GameLoop
    {
        /// <summary>Seconds the pending world action still rides along with this peer's inputs.</summary>
        private double entityActionHold;

        private void HostNetwork(float dt)
        {
            // The host takes race role slot 1 whenever it is not yet marked as the active host.
            if (!sim.LanHostActive) sim.SetLanRaceRole(true, false, 1, netServer.ConnectionGeneration);
            if (!firewallAutoEnsured)
            {
                // Once a session the host asks for its firewall rule, when that is missing.
                firewallAutoEnsured = true;
                // The firewall request is made only when the rule is missing, and its result is
                // shown in the lobby status.
                if (!FirewallLanRuleExists(sim.LanPort))
                {
                    sim.LanStatus = RequestFirewallAllowFromGame(sim.LanPort);
                    sim.LanLobbyDirty = true;
                }
            }
            var inputs = netServer.ReadAllInputs();
            var players = HostApplyPeerInputs(sim, inputs, appliedEntityActionSequences);
            remotePlayerSmoother.SetTargets(players);
            sim.RemotePlayers.Clear();
            // The smoothed positions replace the remote player list every frame, between snapshots
            // too.
            sim.RemotePlayers.AddRange(remotePlayerSmoother.Update(dt));
            // The overflow flag is raised when the host's edit queue lost edits; a full world sync
            // replaces the lost deltas.
            if (hostBlockChangesOverflowed)
            {
                // Edits were lost; every peer fetches the whole edited world again.
                netServer.ResetWorldSyncForAll();
                hostBlockChangesOverflowed = false;
            }
            snapshotClock += dt;
            if (snapshotClock >= LanSnapshotIntervalSeconds)
            {
                // The clock is set to 0 rather than reduced by the interval, so leftover time is
                // dropped and the actual rate is slightly below one snapshot per interval.
                snapshotClock = 0;
                netServer.BroadcastWithWorldSync(BuildLanSnapshot(sim, blockChanges, inputs), sim.World);
            }
            lanStatusClock += dt;
            int connected = netServer.ConnectedCount;
            // The status is refreshed every 0.75 s or at once when the connection count changes;
            // only a count change repaints the lobby.
            if (lanStatusClock >= 0.75 || connected != lastNetClientCount)
            {
                lanStatusClock = 0;
                if (connected != lastNetClientCount) sim.LanLobbyDirty = true;
                lastNetClientCount = connected;
                sim.LanStatus = Simulation.LanHostStatus(connected);
            }
        }

        /// <summary>
        /// The world actions of this frame that only the host can carry out, because it runs the
        /// animals and the shared night: taming the nearest free animal, a party that sets the pets
        /// dancing, shooing animals away, going to bed. The newest one rides along with the inputs
        /// under one sequence for half a second, since the host reads only each peer's latest input.
        /// </summary>
        private void QueueEntityAction(in FrameInput input)
        {
            // kind is a bit set: 1 tame, 2 party, 4 shoo, 8 sleep, and one action may hold
            // several. target is the NetworkId of the animal to tame, and value holds the encoded
            // shoo radius.
            byte kind = 0, value = 0;
            int target = 0;
            // Animals are the host's once it steers them; until then the local world handles them.
            bool hostAnimals = sim.NetworkEntitiesControlled;
            if (input.Tame && hostAnimals)
            {
                float best = float.MaxValue;
                foreach (var e in sim.Entities)
                {
                    // An animal can be tamed only if it has a model, a network id, is not already
                    // tamed, moves, is animated, and is not a worker, a world figure or the model
                    // named "Kind".
                    if (e?.Model == null || e.NetworkId <= 0 || e.Tamed || e.Stationary || !e.Model.Animated
                        || e.Model.Worker || e.Model.Name == "Kind" || Models.IsWorldFigure(e.Model)) continue;
                    // The squared distance is enough to find the nearest animal and avoids a
                    // square root.
                    float d = Vector3.DistanceSquared(e.Pos, sim.Player.Position);
                    if (d < best) { best = d; target = e.NetworkId; }
                }
                // With no candidate found, the tame bit stays off, and a lone tame press sends
                // nothing.
                if (target > 0) kind |= 1;
            }
            if (input.Party && hostAnimals) kind |= 2;
            if (input.ShooAnimals && hostAnimals)
            {
                kind |= 4;
                // The shoo radius comes from the input when positive, otherwise from the player's
                // selected radius.
                value = Simulation.EncodeAnimalShooRadius(input.ShooAnimalsRadius > 0f ? input.ShooAnimalsRadius : sim.SelectedAnimalShooRadius);
            }
            // Going to bed does not depend on the host controlling the animals.
            if (input.Sleep) kind |= 8;
            if (kind == 0) return;
            // The sequence cycles from 1 to 0x3FFFFFFF and never becomes 0: at 0x3FFFFFFF, the
            // modulo gives 0, plus 1 makes 1.
            pendingEntityActionSequence = pendingEntityActionSequence % 0x3FFFFFFF + 1;
            pendingEntityActionId = target;
            pendingEntityActionKind = kind;
            pendingEntityActionValue = value;
            entityActionHold = 0.5;
        }

        private void ClientNetwork(float dt, in FrameInput input)
        {
            // Queued first, so an action from this frame's input goes out in this frame's LAN
            // input.
            QueueEntityAction(input);
            if (netClient.ConnectionGeneration != lastNetConnectionGeneration)
            {
                // A (re)connection starts with a fresh world sync and no stale peers.
                lastNetConnectionGeneration = netClient.ConnectionGeneration;
                // A remaining count of -1 means no sync progress is known yet. The mismatch
                // message below relies on this value.
                lanWorldIdentityConfirmed = false;
                lanWorldSyncRemaining = -1;
                lanRemotePlayersStale = true;
            }
            if (netClient.ConnectionGeneration != lastAttractionConnectionGeneration)
            {
                // Attractions and ride seats belong to one connection: a new one takes the host's again.
                lastAttractionConnectionGeneration = netClient.ConnectionGeneration;
                sim.ResetNetworkWorldAttractions();
                sim.ResetNetworkThemeParkRide();
            }
            // A new slot means the stored remote players may include this peer itself, so they are
            // marked stale.
            if (netClient.MySlot != lastLanClientSlot) { lastLanClientSlot = netClient.MySlot; lanRemotePlayersStale = true; }
            if (!sim.LanClientActive || lanRemotePlayersStale)
                sim.SetLanRaceRole(false, true, Math.Max(1, netClient.MySlot), netClient.ConnectionGeneration);
            if (clientBlockChangesOverflowed)
            {
                Log("LAN: te veel eigen bouwwerk in één keer; de oudste wijzigingen zijn niet verstuurd");
                clientBlockChangesOverflowed = false;
            }
            if (netClient.Connected)
            {
                // Once the hold is over, every input gets a fresh sequence and no action.
                if ((entityActionHold -= dt) < 0)
                {
                    pendingEntityActionSequence = pendingEntityActionSequence % 0x3FFFFFFF + 1;
                    pendingEntityActionId = pendingEntityActionKind = pendingEntityActionValue = 0;
                }
                var lanInput = BuildLanInput(sim, clientBlockChanges, pendingEntityActionSequence);
                lanInput.EntityActionId = pendingEntityActionId;
                lanInput.EntityActionKind = pendingEntityActionKind;
                lanInput.EntityActionValue = pendingEntityActionValue;
                netClient.SendInput(lanInput);
            }
            // Only the newest snapshot is taken; older ones waiting in between are not applied.
            var snapshot = netClient.ConsumeLatest();
            if (snapshot != null)
            {
                if (!snapshot.MatchesWorld(sim.World))
                {
                    // The mismatch message is shown when the identity had been confirmed or no
                    // sync has started yet (remaining -1).
                    if (lanWorldIdentityConfirmed || lanWorldSyncRemaining < 0)
                        sim.LanStatus = "Deze host speelt een andere wereld. Start dezelfde wereld om samen te spelen.";
                    lanWorldIdentityConfirmed = false;
                }
                else
                {
                    lanWorldIdentityConfirmed = true;
                    lanWorldSyncTotal = snapshot.WorldEditSyncTotal;
                    lanWorldSyncRemaining = snapshot.WorldEditSyncRemaining;
                    ClientApplySnapshot(sim, snapshot, netClient.MySlot);
                    // The peer's own slot is left out, so it does not draw a copy of itself.
                    remotePlayerSmoother.SetTargets(snapshot.PlayersExceptSlot(netClient.MySlot), netClient.MySlot);
                    lanRemotePlayersStale = false;
                }
            }
            // With stale players the smoother is emptied, so no players from an old connection or
            // slot are drawn.
            if (lanRemotePlayersStale) remotePlayerSmoother.Clear();
            sim.RemotePlayers.Clear();
            sim.RemotePlayers.AddRange(remotePlayerSmoother.Update(dt));
            lanStatusClock += dt;
            if (lanStatusClock >= 0.75)
            {
                lanStatusClock = 0;
                // While connected, the status shows slot, address, snapshot age and sync progress,
                // with a negative remaining count shown as 0. Otherwise it shows the client's own
                // status.
                sim.LanStatus = netClient.Connected
                    ? Simulation.LanClientStatus(netClient.MySlot, sim.LanLastJoinAddress, netClient.LastSnapshotAgeMilliseconds,
                        lanWorldIdentityConfirmed, Math.Max(0, lanWorldSyncRemaining), lanWorldSyncTotal)
                    : netClient.Status;
                sim.LanLobbyDirty = true;
            }
        }

        /// <summary>
        /// The LAN buttons of the lobby screen: hosting, joining, searching the network, the
        /// player's name, the join code, the firewall rule and disconnecting.
        /// </summary>
        private void HandleLanRequests()
        {
            // Each request is a counter the lobby raises. A change since the last seen value means
            // the button was pressed, and several presses between two frames act only once.
            if (sim.LanHostRequests != prevLanHostReq)
            {
                prevLanHostReq = sim.LanHostRequests;
                StartLanHost();
            }
            if (sim.LanJoinLocalRequests != prevLanJoinReq)
            {
                prevLanJoinReq = sim.LanJoinLocalRequests;
                // Joining locally connects over loopback on this game's own port.
                JoinLan("127.0.0.1", sim.LanPort);
            }
            if (sim.LanJoinAddressPromptRequests != prevLanJoinAddressPromptReq)
            {
                prevLanJoinAddressPromptReq = sim.LanJoinAddressPromptRequests;
                // The mouse is released for the dialog and captured again afterwards.
                form.ReleaseMouse();
                if (PromptForLanEndpoint(sim, out string host, out int port)) JoinLan(host, port);
                form.CaptureMouse();
            }
            if (sim.LanJoinRemoteRequests != prevLanJoinRemoteReq)
            {
                prevLanJoinRemoteReq = sim.LanJoinRemoteRequests;
                string address = sim.LanLastJoinAddress;
                // The port is taken after the last colon: "pc:4000" joins pc on port 4000. An
                // address without a colon, or with a colon that is first or followed by no number,
                // is joined as a whole on LanPort. An empty address does nothing.
                int colon = address.LastIndexOf(':');
                if (colon > 0 && int.TryParse(address.Substring(colon + 1), out int port)) JoinLan(address.Substring(0, colon), port);
                else if (address.Length > 0) JoinLan(address, sim.LanPort);
            }
            if (sim.LanNamePromptRequests != prevLanNamePromptReq)
            {
                prevLanNamePromptReq = sim.LanNamePromptRequests;
                form.ReleaseMouse();
                if (PromptForPlayerName(sim.PlayerName, out string playerName))
                {
                    sim.PlayerName = playerName;
                    sim.LanLobbyDirty = true;
                }
                form.CaptureMouse();
                // The name is sent to the host even when the prompt was cancelled.
                if (netClient != null) netClient.SendPlayerName(sim.PlayerName);
            }
            if (sim.LanCopyJoinCodeRequests != prevLanCopyJoinCodeReq)
            {
                prevLanCopyJoinCodeReq = sim.LanCopyJoinCodeRequests;
                var ips = NetServer.GetLocalIPs();
                // The join code uses the first local IP address, or loopback when there is none,
                // followed by the port.
                string code = (ips.Length > 0 ? ips[0] : "127.0.0.1") + ":" + sim.LanPort;
                // If the clipboard fails, the error is logged and the code is still shown in the
                // message.
                try { Clipboard.SetText(code); sim.LastCraft = "📋 Joincode gekopieerd: " + code; }
                catch (Exception ex) { Log("clipboard: " + ex.Message); sim.LastCraft = "Joincode: " + code; }
            }
            // While a search runs, the counter is not taken in, so a press during the search
            // starts a new search once the current one ends.
            if (sim.LanDiscoverHostRequests != prevLanDiscoverHostReq && lanDiscoveryTask == null)
            {
                prevLanDiscoverHostReq = sim.LanDiscoverHostRequests;
                // The port is copied before the background task starts, so the task does not read
                // the simulation.
                int port = sim.LanPort;
                lanDiscoveryTask = Task.Run(() => LanDiscovery.FindHosts(port, 1200));
                sim.LanStatus = "Zoeken naar spellen op je netwerk...";
                sim.LanLobbyDirty = true;
            }
            if (lanDiscoveryTask is { IsCompleted: true })
            {
                // A failed or cancelled search counts as finding no hosts.
                var hosts = lanDiscoveryTask.IsCompletedSuccessfully ? lanDiscoveryTask.Result : new List<LanHostInfo>();
                lanDiscoveryTask = null;
                if (hosts.Count == 0) sim.LanStatus = "Geen spel gevonden op je netwerk.";
                else
                {
                    // The first host found becomes the address for a later remote join.
                    sim.LanLastJoinAddress = hosts[0].Address + ":" + hosts[0].Port;
                    sim.LanStatus = "Gevonden: " + string.Join(", ", hosts.Select(h => h.ToString()));
                }
                sim.LanLobbyDirty = true;
            }
            if (sim.LanFirewallRequests != prevLanFirewallReq)
            {
                prevLanFirewallReq = sim.LanFirewallRequests;
                sim.LanStatus = RequestFirewallAllowFromGame(sim.LanPort);
                sim.LanLobbyDirty = true;
            }
            if (sim.LanDisconnectRequests != prevLanDisconnectReq)
            {
                prevLanDisconnectReq = sim.LanDisconnectRequests;
                StopLan("Niet verbonden");
            }
            // When not connected as a client, a co-op start request is only marked as seen here.
            if (sim.CoopStartRequests != prevCoopStartReq && netClient == null)
                prevCoopStartReq = sim.CoopStartRequests;
        }

        private void StartLanHost()
        {
            // Already hosting: nothing happens.
            if (netServer != null) return;
            if (sim.World.CustomLandscape)
            {
                sim.LanStatus = "Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.";
                return;
            }
            // Any client connection is dropped silently; a null status leaves the status text and
            // the window title alone.
            StopLan(null);
            try
            {
                netServer = new NetServer(sim.LanPort);
                netServer.Start();
                // The change hook is set only after the server has started, so local edits are
                // queued from then on.
                sim.World.OnBlockChanged = QueueHostBlock;
                var ips = NetServer.GetLocalIPs();
                sim.LastCraft = $"🌐 Host AAN — poort {sim.LanPort}";
                form.Text = $"FunCraft - HOST ({string.Join("/", ips)}:{sim.LanPort})";
                sim.LanStatus = Simulation.LanHostStatus(0);
                Log($"🌐 HOST: {netServer.Status}  IPs: {string.Join(", ", ips)}");
            }
            catch (Exception ex)
            {
                // A server that failed to start is disposed and forgotten, so a later try begins
                // from scratch.
                netServer?.Dispose();
                netServer = null;
                sim.LanStatus = "Host starten mislukt: " + ex.Message;
            }
            // Reached after success and after failure, but not after the two early returns above.
            sim.LanLobbyDirty = true;
        }

        private void JoinLan(string host, int port)
        {
            // Any earlier server or client is dropped before the new client is made.
            StopLan(null);
            netClient = new NetClient();
            sim.ResetNetworkWorldAttractions();
            sim.ResetNetworkThemeParkRide();
            // The attraction generation marker is reset, so ClientNetwork resets attractions and
            // ride seats again for the new connection.
            lastAttractionConnectionGeneration = -1;
            netClient.ConnectWithReconnect(host, port, sim.PlayerName);
            sim.LanLastJoinAddress = host + ":" + port;
            // From here on, local edits go into the client queue, which BuildLanInput sends to the
            // host.
            sim.World.OnBlockChanged = QueueClientBlock;
            sim.LastCraft = $"🌐 Verbinden → {host}:{port}";
            form.Text = $"FunCraft - CLIENT -> {host}:{port}";
            sim.LanStatus = netClient.Status;
            sim.LanLobbyDirty = true;
        }

        /// <summary>
        /// Tears down both roles, the edit hook, the race role and the remote players. With a null
        /// status the teardown is silent; with a status it also updates the lobby and resets the
        /// window title.
        /// </summary>
        private void StopLan(string status)
        {
            netServer?.Dispose();
            netClient?.Dispose();
            netServer = null;
            netClient = null;
            sim.World.OnBlockChanged = null;
            sim.SetLanRaceRole(false, false, 1);
            sim.RemotePlayers.Clear();
            remotePlayerSmoother.Clear();
            lastNetClientCount = 0;
            if (status == null) return;
            sim.LanStatus = status;
            sim.LanLobbyDirty = true;
            form.Text = "FunCraft";
        }
    }
}
