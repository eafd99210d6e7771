/*
 * Implements the pause-menu button handlers and a test harness that runs a host and a guest
 * Simulation against each other over TCP. Most handlers either raise a Simulation action counter
 * and return to gameplay, or set a panel's open flag and leave the menu up. AllGamesLanScope holds
 * the shared state for one run. In each RunNetworkStep the guest updates while its edits are
 * captured, sends a NetInput, and the host applies the received batch. The host then updates and
 * broadcasts the snapshot built by HostSnapshot, which the guest applies. CheckAllGamesLan and
 * EnsureAllGamesLanBudget write every result and the time limit into the one AllGamesLanTally
 * passed by ref.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Counts every check, counts failures separately, and appends one "name: OK" or "name: FAIL"
    /// line, so the totals and the report always agree.
    /// </summary>
    private static void CheckAllGamesLan(bool ok, string name, ref AllGamesLanTally a)
    {
        a.checks++; if (!ok) a.failures++;
        a.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
    }

    /// <summary>
    /// Every TCP frame checks the proof's time budget first, so a stuck proof aborts at 175 s
    /// instead of hanging.
    /// </summary>
    private static void EnsureAllGamesLanBudget(ref AllGamesLanTally a)
    {
        // The test is a strict greater-than, so a frame that starts at exactly 175.0 s still runs.
        if (a.clock.Elapsed.TotalSeconds > 175d)
            throw new System.TimeoutException("The bounded LAN proof exceeded 175 seconds.");
    }

    /// <summary>
    /// All other fields keep their defaults, so MoveF is 0 and an idle frame never counts toward
    /// movementFrames in RunNetworkStep.
    /// </summary>
    private static FrameInput IdleLanFrameInput() => new() { HotbarSet = -1 };

    private sealed partial class MenuButtonActions
    {
        /// <summary>
        /// RunNetworkStep uses this shared instance, passing its DeltaCell as a Select method
        /// group.
        /// </summary>
        public static readonly MenuButtonActions Instance = new();

        /// <summary>
        /// Drops the block type, so deltas for the same cell compare equal under Distinct.
        /// </summary>
        internal (int, int, int) DeltaCell(NetBlockDelta delta) => (delta.X, delta.Y, delta.Z);

        internal void StepViewDistance(Simulation s, ValteTor.Core.Settings st, int i)
        {
            // Index 0 steps down by one and any other index steps up, clamped to 3..28; 28 with
            // i=1 stays 28. Every step is pushed to the simulation and saved to the default
            // settings path.
            st.ViewDistance = System.Math.Clamp(st.ViewDistance + (i == 0 ? -1 : 1), 3, 28);
            s.SetViewDistance(st.ViewDistance);
            st.Save(ValteTor.Core.Settings.DefaultPath);
        }

        /// <summary>
        /// Ignores its argument and returns false for every index.
        /// </summary>
        internal bool NoTimeShiftSelected(int a) => false;
        internal void ShiftTime(Simulation s, ValteTor.Core.Settings a, int i)
        {
            // Index 0 raises the backward counter and any other index the forward one; this method
            // only counts a request.
            if (i == 0) ++s.ActionTimeShiftBack;
            else ++s.ActionTimeShiftFwd;
        }

        /// <summary>
        /// The handlers through ZoomMinimapOut share one pattern: raise a request counter, then
        /// leave the menu via ResumeGameplay. The panel openers instead set an open flag plus its
        /// dirty flag and stay in menus.
        /// </summary>
        internal void Mount(Simulation s, ValteTor.Core.Settings a) { ++s.ActionMount; UiRouter.ResumeGameplay(s); }
        internal void Tame(Simulation s, ValteTor.Core.Settings a) { ++s.ActionTame; UiRouter.ResumeGameplay(s); }
        internal void BuildHouse(Simulation s, ValteTor.Core.Settings a) { ++s.ActionHouse; UiRouter.ResumeGameplay(s); }
        internal void Fish(Simulation s, ValteTor.Core.Settings a) { ++s.ActionFish; UiRouter.ResumeGameplay(s); }
        internal void ThrowSnowball(Simulation s, ValteTor.Core.Settings a) { ++s.ActionSnowball; UiRouter.ResumeGameplay(s); }
        internal void StartParty(Simulation s, ValteTor.Core.Settings a) { ++s.ActionParty; UiRouter.ResumeGameplay(s); }
        internal void TakePhoto(Simulation s, ValteTor.Core.Settings a) { ++s.ActionPhoto; UiRouter.ResumeGameplay(s); }
        internal void Fly(Simulation s, ValteTor.Core.Settings a) { ++s.ActionFly; UiRouter.ResumeGameplay(s); }
        internal void UseMagicWand(Simulation s, ValteTor.Core.Settings a) { ++s.ActionMagicWand; UiRouter.ResumeGameplay(s); }
        internal void OpenGamesPanel(Simulation s, ValteTor.Core.Settings a) { s.GamesOpen = true; s.GamesDirty = true; }
        /// <summary>
        /// Unlike the other openers, this sets filter 5 rather than a dirty flag.
        /// </summary>
        internal void OpenMaterialsBook(Simulation s, ValteTor.Core.Settings a) { s.BlockBookOpen = true; s.SetBlockBookFilter(5); }
        internal void OpenCollectionPanel(Simulation s, ValteTor.Core.Settings a) { s.CollectionOpen = true; s.CollectionDirty = true; }
        internal void SetWaypoint(Simulation s, ValteTor.Core.Settings a) { ++s.ActionWaypoint; UiRouter.ResumeGameplay(s); }
        internal void Sleep(Simulation s, ValteTor.Core.Settings a) { ++s.ActionSleep; UiRouter.ResumeGameplay(s); }
        internal void Hunt(Simulation s, ValteTor.Core.Settings a) { ++s.ActionHunt; UiRouter.ResumeGameplay(s); }
        internal void Craft(Simulation s, ValteTor.Core.Settings a) { ++s.ActionCraft; UiRouter.ResumeGameplay(s); }
        internal void OpenRecipesPanel(Simulation s, ValteTor.Core.Settings a) { s.RecipesOpen = true; s.RecipesDirty = true; }
        internal void ToggleMinimap(Simulation s, ValteTor.Core.Settings a) { ++s.ActionMinimap; UiRouter.ResumeGameplay(s); }
        internal void ZoomMinimapIn(Simulation s, ValteTor.Core.Settings a) { ++s.ActionMinimapZoomIn; UiRouter.ResumeGameplay(s); }
        internal void ZoomMinimapOut(Simulation s, ValteTor.Core.Settings a) { ++s.ActionMinimapZoomOut; UiRouter.ResumeGameplay(s); }
        /// <summary>
        /// Ignores its argument and returns false.
        /// </summary>
        internal bool NoChoiceSelected(int a) => false;
        /// <summary>
        /// Delegates to the shared panel-profile code with the "photo-mode" key.
        /// </summary>
        internal void ApplyPhotoModeProfile(Simulation s, ValteTor.Core.Settings st) => Program.ApplyPanelProfile(s, st, "photo-mode");
        /// <summary>
        /// The HUD toggles flip one Simulation flag each; they take no Settings and save nothing.
        /// </summary>
        internal void ToggleQuestTracker(Simulation s) => s.HudQuestTrackerEnabled = !s.HudQuestTrackerEnabled;
        internal void ToggleHudMinimap(Simulation s) => s.HudMinimapEnabled = !s.HudMinimapEnabled;
        internal void ToggleScoreBadge(Simulation s) => s.HudScoreBadgeEnabled = !s.HudScoreBadgeEnabled;
        internal void ToggleControlsHint(Simulation s) => s.HudControlsHintEnabled = !s.HudControlsHintEnabled;
        internal void ToggleInventory(Simulation s) => s.HudInventoryEnabled = !s.HudInventoryEnabled;
        internal void ToggleCompass(Simulation s) => s.CompassEnabled = !s.CompassEnabled;
        internal void OpenCharacterEditor(Simulation s, ValteTor.Core.Settings a) { s.CharacterEditorOpen = true; s.CharacterEditorDirty = true; }
        internal void ToggleDiscoveryHelper(Simulation s, ValteTor.Core.Settings a) => s.DiscoveryHelperEnabled = !s.DiscoveryHelperEnabled;
        /// <summary>
        /// GetOrCreateValue creates the per-simulation panel state on first use, so this never sees
        /// a missing entry.
        /// </summary>
        internal void LeavePartBookPlaces(Simulation s, ValteTor.Core.Settings a) { Program.PanelStates.GetOrCreateValue(s).PartBookPlaces = false; s.BlockBookDirty = true; }
        internal void ResumeFromPartBook(Simulation s, ValteTor.Core.Settings a) => UiRouter.ResumeGameplay(s);
        internal void ShowPartDistricts(Simulation s, ValteTor.Core.Settings a) => Program.OpenPartDistricts(s);
        /// <summary>
        /// Ordinal, case-sensitive prefix test, so "Friends..." does not match.
        /// </summary>
        internal bool IsFriendsSet(ValteTor.Core.BrickWorldSet set) => set.Id.StartsWith("friends", System.StringComparison.Ordinal);
        internal void PreviousPartBookPlacePage(Simulation s, ValteTor.Core.Settings a)
        {
            // Place-Seite zurueck
            Program.PanelState ps = Program.PanelStates.GetOrCreateValue(s);
            // Clamped at zero, so going back from the first page stays on page 0.
            ps.PartBookPlacePage = System.Math.Max(0, ps.PartBookPlacePage - 1);
            s.BlockBookDirty = true;
        }

        internal void GoBack(Simulation s, ValteTor.Core.Settings a)
        {
            UiRouter.BackActive(s);
        }

        internal void ResumeFromRecipes(Simulation s, ValteTor.Core.Settings a) => UiRouter.ResumeGameplay(s);
        /// <summary>
        /// Passes 0 for both filter arguments.
        /// </summary>
        internal void ShowAllRecipes(Simulation s, ValteTor.Core.Settings a) => Program.RecipeSelectFilter(s, 0, 0);
        internal void TakeRecipeWorkbench(Simulation s, ValteTor.Core.Settings a) => Program.RecipeTakeWorkbench(s);
        internal void OpenRecipeMaterials(Simulation s, ValteTor.Core.Settings a) => Program.RecipeOpenMaterials(s);
        /// <summary>
        /// The size getters read Program statics: menu and world-map variants return the pause
        /// image size, settings variants the settings image size.
        /// </summary>
        internal (int Width, int Height) KitMenuImageSize() => (Program._pauseImgW, Program._pauseImgH);
        internal (int Width, int Height) KitWorldMapsImageSize() => (Program._pauseImgW, Program._pauseImgH);
        internal (int Width, int Height) KitSettingsImageSize() => (Program._settingsImgW, Program._settingsImgH);
        internal (int Width, int Height) ChristmasMenuImageSize() => (Program._pauseImgW, Program._pauseImgH);

        internal (int Width, int Height) ChristmasSettingsImageSize() => (Program._settingsImgW, Program._settingsImgH);

        internal (int Width, int Height) SplitSettingsImageSize() => (Program._settingsImgW, Program._settingsImgH);

        internal (int Width, int Height) SplitMenuImageSize() => (Program._pauseImgW, Program._pauseImgH);

        /// <summary>
        /// Intentionally empty handler.
        /// </summary>
        internal void DoNothing() { }
        internal int CountPlaces(Simulation s) => s.PlaceCount;
        /// <summary>
        /// Exact ordinal string equality with the model id.
        /// </summary>
        internal bool IsManegeBuilding(ValteTor.Core.BrickRealTownPlan.Building building) => building.Model == "veh-manege";
    }

    private sealed partial class AllGamesLanScope
    {
        /// <summary>
        /// Centre column and floor height of the arena that FlattenArena clears.
        /// </summary>
        public int cx;
        public int cz;
        public int floor;
        /// <summary>
        /// Pending host edits; HostSnapshot moves them into the next snapshot and clears the list.
        /// </summary>
        public List<NetBlockDelta> hostEdits;
        /// <summary>
        /// RecordGuestEdit keeps edits only while this is true, which is only around the guest
        /// updates in RunNetworkStep.
        /// </summary>
        public bool captureGuestEdits;
        /// <summary>
        /// Captured guest edits; RunNetworkStep copies them into the outgoing NetInput and clears
        /// them.
        /// </summary>
        public List<NetBlockDelta> guestEdits;
        public Simulation guest;
        public NetClient client;
        public NetServer server;
        public Simulation host;
        /// <summary>
        /// The batch the host received in the latest step; HostSnapshot reads the peers' figure
        /// finders from it.
        /// </summary>
        public IReadOnlyList<(int, string, NetInput)> currentPeerInputs;
        /// <summary>
        /// Stars gained during the guest's own updates, kept apart from guestApplyStars, which come
        /// from applying snapshots.
        /// </summary>
        public int guestNaturalStars;
        public string probe;
        /// <summary>
        /// Latest stone delta the host received; sent again when replayBuild is true.
        /// </summary>
        public NetBlockDelta? lastGuestBuild;
        /// <summary>
        /// Incremented before each send, so the first input carries 1.
        /// </summary>
        public int sequence;
        public int acceptedEdits;
        public int acceptedBuildPlacements;
        public bool guestOwnSecondaryMetadata;
        public int guestApplyStars;
        /// <summary>
        /// Optional hook invoked at the end of every network step.
        /// </summary>
        public System.Action observeNetworkStep;
        public WorldRenderer renderer;
        public ValteTor.Core.Settings settings;
        public OffscreenSurface fullhd;
        public OffscreenSurface fivek;
        public HashSet<int> capturedPages;
        public int stone;
        public System.Func<(int, string, NetInput), bool> currentPeerFilter;
        public System.Func<NetBlockDelta, bool> freshBuildFilter;
        public System.Func<(int, int, int), bool> stoneCellFilter;
        public System.Func<(int, string, NetInput), bool> peerFilter;

        internal void FlattenArena(Simulation sim, int players)
        {
            // Audits the simulation before any reset, then cuts players, HUD helpers, entities,
            // weather and vehicles down to a fixed quiet state.
            Program.AuditAllesDicht(sim);
            sim.SetLocalPlayers(players);
            // Chained assignment sets all three flags to false.
            sim.WelcomeOpen = sim.DistantTerrain = sim.DiscoveryHelperEnabled = false;
            sim.HudEssentialsMode = true;
            sim.HudControlsHintEnabled = false;
            sim.BuildAssistEnabled = false;
            sim.MiniGamesEnabled = false;
            sim.Quests.Clear();
            sim.Entities.Clear();
            sim.Particles.Clear();
            sim.Weather.ForceState(ValteTor.Core.Weather.Kind.Clear);
            sim.Weather.Locked = true;
            sim.Time.Day = 0.5f;
            sim.AirplaneAlive = sim.AirplaneTier2Alive = sim.HelicopterAlive = sim.RocketAlive = false;
            sim.BalloonAlive = sim.BoatAlive = sim.TrainCartAlive = false;
            sim.DockedBoats.Clear();
            sim.ChallengeRings.Clear();
            sim.SkyRings.Clear();
            // Loads the square within LaneProbeCollisionRadius of (cx, cz) on both axes before
            // writing, so every Set below lands in a generated area.
            sim.World.EnsureArea(cx - PlaytestArenaRadius, cz - PlaytestArenaRadius, cx + PlaytestArenaRadius, cz + PlaytestArenaRadius);
            // Each column in the square of side 2·PlaytestArenaRadius+1 gets stone at floor-1 and
            // air from floor up to the world top; with floor 10, y=9 is stone and y≥10 is air,
            // while blocks below 9 stay as they were.
            for (int z = cz - PlaytestArenaRadius; z <= cz + PlaytestArenaRadius; z++)
                for (int x = cx - PlaytestArenaRadius; x <= cx + PlaytestArenaRadius; x++)
                    for (int y = floor - 1; y < sim.World.Height; y++)
                        sim.World.Set(x, y, z, y == floor - 1 ? BlockType.Stone : BlockType.Air);
        }

        /// <summary>
        /// Queued for the next HostSnapshot.
        /// </summary>
        internal void RecordHostEdit(int x, int y, int z, BlockType block) => hostEdits.Add(new NetBlockDelta(x, y, z, block));

        /// <summary>
        /// Edits made outside the guest-update window are dropped; the delta is built by the
        /// guest's own CreateLocalBlockDelta.
        /// </summary>
        internal void RecordGuestEdit(int x, int y, int z, BlockType block)
        {
            if (captureGuestEdits)
                guestEdits.Add(guest.CreateLocalBlockDelta(x, y, z, block));
        }

        /// <summary>
        /// Slot 1 is the host's own player in HostSnapshot, so a joined guest must hold slot 2 or
        /// higher, with exactly one connection on the server.
        /// </summary>
        internal bool GuestJoined() => client.Connected && client.MySlot >= 2 && server.ConnectedCount == 1;

        internal NetSnapshot HostSnapshot()
        {
            var snapshot = new NetSnapshot
            {
                HasWorldIdentity = true,
                ProtocolVersion = NetProtocol.CurrentVersion,
                WorldSeed = host.World.Seed,
                WorldHeight = host.World.Height,
                WorldBaselineFingerprint = host.World.GeneratedBaselineFingerprint,
                HasCompetitionState = true,
                RaceRoundId = host.RaceRoundId,
                RaceActive = host.RaceActive,
                RaceStart = host.RaceStart,
                RaceFinish = host.RaceFinish,
                RaceCountdown = host.RaceCountdown,
                RaceElapsed = host.RaceElapsed,
                RaceWinner = host.RaceWinner,
                HasCoopState = true,
                CoopActive = host.CoopChallengeActive,
                CoopGoal = host.CoopGoal,
                CoopCollected = host.CoopCollected,
                CoopTimer = host.CoopTimer,
                CoopWon = host.CoopWon,
            };
            // World identity, race and coop fields are copied straight from the host.
            snapshot.CoopGems.AddRange(host.CoopGems);
            snapshot.BlockDeltas.AddRange(hostEdits);
            // Cleared after copying, so each host edit ships in exactly one snapshot.
            hostEdits.Clear();
            // The host is always listed first as slot 1, followed by the remote players rebuilt in
            // RunNetworkStep.
            snapshot.Players.Add(new NetRemotePlayer
            {
                Slot = 1,
                PeerSlot = 1,
                LocalSlot = 1,
                Name = host.PlayerName,
                Pos = host.Player.Position,
                Yaw = host.Camera.Yaw,
                Pitch = host.Camera.Pitch,
            });
            snapshot.Players.AddRange(host.RemotePlayers);
            // Peers whose input fails the world match or has no finders contribute no extra
            // players.
            foreach (var (peerSlot, peerName, peerInput) in currentPeerInputs)
            {
                if (!peerInput.MatchesWorld(host.World) || peerInput.LocalFigureFinders == null)
                    continue;
                foreach (NetFigureFinder finder in peerInput.LocalFigureFinders)
                {
                    // Only local slots 2..4 become entries, named "peer · P<slot>", the form
                    // IsOwnSecondPlayer later looks for.
                    if (finder.LocalSlot < 2 || finder.LocalSlot > 4)
                        continue;
                    snapshot.Players.Add(new NetRemotePlayer
                    {
                        Slot = Simulation.SecondaryPlayerNetworkSlot(peerSlot, finder.LocalSlot),
                        PeerSlot = peerSlot,
                        LocalSlot = finder.LocalSlot,
                        Name = peerName + " · P" + finder.LocalSlot,
                        Pos = finder.Pos,
                        Yaw = finder.Yaw,
                        Pitch = finder.Pitch,
                    });
                }
            }
            // Seating, posture, mini-game, coop-switch and shared-activity data are captured after
            // the player list is complete.
            host.CaptureSeating(snapshot);
            host.PopulatePlayerPosture(snapshot, currentPeerInputs);
            host.CaptureMultiplayerMiniGame(snapshot);
            host.CaptureCoopSwitches(snapshot);
            host.CaptureSharedActivity(snapshot);
            return snapshot;
        }

        /// <summary>
        /// One lock-step TCP frame: guest update, input send, host receive and apply, host update,
        /// snapshot broadcast, guest receive and apply. Each wait has a 1500 ms timeout and throws
        /// IOException when it runs out.
        /// </summary>
        internal void RunNetworkStep(FrameInput hostInput, FrameInput guestInput, FrameInput guest2Input,
            [System.Runtime.InteropServices.Optional] NetMiniGameRequest? replayRequest,
            [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(false)] bool replayBuild,
            ref Program.AllGamesLanTally state)
        {
            // The wait helper gets this scope before its ReadCurrentBatch and ReceiveSnapshot
            // callbacks are polled.
            var waits = new Program.AllGamesLanFrameWaits();
            waits.playtest = this;
            // Checked before any work, so an overrun throws before a frame is sent.
            Program.EnsureAllGamesLanBudget(ref state);

            int starsBefore = guest.Stars;
            captureGuestEdits = true;
            guest.Update(guestInput, 0.1f);
            guest.UpdatePlayer2(ref guest2Input, 0.1f);
            captureGuestEdits = false;
            // The star difference across the two guest updates; 12 before and 13 after logs
            // delta=1 under the current probe name.
            int ambientStars = guest.Stars - starsBefore;
            guestNaturalStars += ambientStars;
            if (ambientStars != 0)
                state.report.AppendLine($"ambient/{probe}: delta={ambientStars}; day={guest.DayNumber}; clock={guest.Time.Day:0.000000}; craft={guest.LastCraft}; achievement={guest.LastAchievement}");

            // Copied before clearing, so the input does not share the pending list.
            var edits = new List<NetBlockDelta>(guestEdits);
            guestEdits.Clear();
            if (replayBuild && lastGuestBuild.HasValue)
                edits.Add(lastGuestBuild.Value);

            var input = new NetInput
            {
                HotbarSet = -1,
                Pos = guest.Player.Position,
                CamYaw = guest.Camera.Yaw,
                CamPitch = guest.Camera.Pitch,
                LocalFigureFinders = guest.CaptureLocalFigureFinders(),
                BlockDeltas = edits,
                HasWorldIdentity = true,
                ProtocolVersion = NetProtocol.CurrentVersion,
                WorldSeed = guest.World.Seed,
                WorldBaselineFingerprint = guest.World.GeneratedBaselineFingerprint,
                EntityActionSequence = ++sequence,
                MiniGameRequest = replayRequest.HasValue ? replayRequest : guest.CaptureNetworkMiniGameRequest(),
            };
            if (!client.SendInput(input))
                throw new IOException("TCP guest input was not sent.");

            // Reset before waiting; after the wait it holds the host's batch for this frame.
            waits.batch = null;
            if (!SpinWait.SpinUntil(waits.ReadCurrentBatch, 1500))
                throw new IOException("TCP host did not receive the current frame.");
            currentPeerInputs = waits.batch;
            host.SyncClientFigureFinders(waits.batch);
            // Rebuilt from scratch each step. A peer whose input fails the world match adds no
            // player, mini-game request or edits.
            host.RemotePlayers.Clear();
            foreach (var (peerSlot, peerName, peerInput) in waits.batch)
            {
                if (!peerInput.MatchesWorld(host.World))
                    continue;
                host.RemotePlayers.Add(new NetRemotePlayer
                {
                    Slot = peerSlot,
                    PeerSlot = peerSlot,
                    LocalSlot = 1,
                    Name = peerName,
                    Pos = peerInput.Pos,
                    Yaw = peerInput.CamYaw,
                    Pitch = peerInput.CamPitch,
                });
                if (peerInput.MiniGameRequest.HasValue)
                    host.HandleNetworkMiniGameRequest(peerSlot, peerInput.MiniGameRequest.Value);

                // Computed before applying, because IsFreshBuildPlacement needs the host cell to
                // be air or water and applying turns accepted cells to stone. Two deltas on one
                // cell give one entry after Distinct.
                var buildCells = (peerInput.BlockDeltas ?? new List<NetBlockDelta>())
                    .Where(IsFreshBuildPlacement)
                    .Select(Program.MenuButtonActions.Instance.DeltaCell)
                    .Distinct()
                    .ToArray();
                // hostEdits is passed in here, and HostSnapshot drains it in the broadcast below.
                acceptedEdits += LanWorldAuthority.ApplyClientBlockDeltas(host, peerInput.BlockDeltas, hostEdits,
                    peerInput.Pos, peerSlot, peerInput.LocalFigureFinders);
                // After applying, a fresh cell that now holds stone counts as an accepted
                // placement.
                acceptedBuildPlacements += buildCells.Count(HoldsStone);

                // Outside replay, the last stone delta in the batch wins.
                if (!replayBuild && peerInput.BlockDeltas != null)
                {
                    foreach (NetBlockDelta delta in peerInput.BlockDeltas)
                        if (delta.Block == BlockType.Stone)
                            lastGuestBuild = delta;
                }
            }

            // The host updates only after all peer input is applied, so the broadcast reflects it.
            host.Update(hostInput, 0.1f);
            server.Broadcast(HostSnapshot());

            waits.received = null;
            if (!SpinWait.SpinUntil(waits.ReceiveSnapshot, 1500))
                throw new IOException("TCP guest did not receive the current snapshot.");
            guest.RemotePlayers.Clear();
            // True when the snapshot echoes the guest's own P2; the guest's own entries never go
            // into its RemotePlayers.
            guestOwnSecondaryMetadata = waits.received.Players.Any(IsOwnSecondPlayer);
            guest.RemotePlayers.AddRange(waits.received.Players.Where(IsFromOtherPeer));
            waits.received.ApplyBlockDeltas(guest);

            // Stars from applying shared mini-games are tallied apart from ambient stars.
            starsBefore = guest.Stars;
            waits.received.ApplySharedMiniGames(guest, client.MySlot);
            int snapshotStars = guest.Stars - starsBefore;
            guestApplyStars += snapshotStars;
            if (snapshotStars != 0)
                state.report.AppendLine($"snapshot-reward/{probe}: delta={snapshotStars}; stars={starsBefore}->{guest.Stars}; active={guest.ActiveMiniGameId}");

            state.tcpFrames++;
            // Counts a movement frame when any of the three inputs has nonzero MoveF.
            if (hostInput.MoveF != 0f || guestInput.MoveF != 0f || guest2Input.MoveF != 0f)
                state.movementFrames++;
            observeNetworkStep?.Invoke();
        }

        /// <summary>
        /// Fresh means a nonzero build slot, the host's current mini-game round, a stone block, and
        /// an air or water cell on the host; a stone delta onto existing stone is not fresh.
        /// </summary>
        internal bool IsFreshBuildPlacement(NetBlockDelta delta)
        {
            if (delta.BuildLocalSlot == 0 || delta.BuildRoundId != host.MultiplayerMiniGameRoundId || delta.Block != BlockType.Stone)
                return false;
            BlockType existing = host.World.Get(delta.X, delta.Y, delta.Z);
            return existing == BlockType.Air || existing == BlockType.Water;
        }

        /// <summary>
        /// Looks at the host world, not the guest.
        /// </summary>
        internal bool HoldsStone((int, int, int) cell) => host.World.Get(cell.Item1, cell.Item2, cell.Item3) == BlockType.Stone;

        /// <summary>
        /// Matches by peer slot, local slot 2 and the "name · P2" form that HostSnapshot builds.
        /// </summary>
        internal bool IsOwnSecondPlayer(NetRemotePlayer player) =>
            player.PeerSlot == client.MySlot && player.LocalSlot == 2 && player.Name == guest.PlayerName + " · P2";

        /// <summary>
        /// Every entry with the guest's own peer slot is excluded, the host's slot-1 entry included
        /// only when slots differ.
        /// </summary>
        internal bool IsFromOtherPeer(NetRemotePlayer player) => player.PeerSlot != client.MySlot;

        /// <summary>
        /// A full lock-step frame with three idle inputs, no replay request and no build replay.
        /// </summary>
        internal void IdleNetworkStep(ref Program.AllGamesLanTally state)
        {
            RunNetworkStep(Program.IdleLanFrameInput(), Program.IdleLanFrameInput(), Program.IdleLanFrameInput(), null, false, ref state);
        }

        internal void PaintGamesMenu(Simulation sim)
        {
            // Exclusivity is enforced before the image is built, so the painted menu matches the
            // active screen.
            UiRouter.EnforceExclusive(sim);
            var image = Program.BuildGamesImage(sim, 1000, Program.GamesHeight(), out int width, out int height);
            renderer.SetGamesImage(image, width, height);
        }

        internal bool ClickMenuButtonAtPixel(Simulation sim, string label, ref Program.AllGamesLanTally state)
        {
            // Pins the UI viewport to 1920 by 1080 so the pixel mapping below uses fixed screen
            // numbers.
            WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
            PaintGamesMenu(sim);
            // Takes the first button whose label matches exactly; the visibility check is logged
            // whether or not one is found.
            UiButton? target = Program.PickActiveScreenButtons(sim, out List<UiButton> buttons, out int menuWidth, out int menuHeight)
                ? buttons.FirstOrDefault(button => button.Label == label)
                : null;
            Program.CheckAllGamesLan(target != null, "menu/visible/" + label, ref state);
            if (target == null)
                return false;

            System.Drawing.Rectangle bounds = Program.MenuScreenBounds(UiRouter.Active(sim), menuWidth, menuHeight, 1920, 1080);
            // Maps the button centre into screen pixels, multiplying in long before the truncating
            // division. With Left 100, Width 200, menuWidth 1000 and bounds Left 460, Width 1000,
            // the centre 200 maps to 660.
            int screenX = bounds.Left + (int)((long)(target.Rect.Left + target.Rect.Width / 2) * bounds.Width / menuWidth);
            int screenY = bounds.Top + (int)((long)(target.Rect.Top + target.Rect.Height / 2) * bounds.Height / menuHeight);
            // Maps the screen point back to menu space and takes the first button containing it.
            UiButton? hit = Program.MenuPointToOverlay(sim, screenX, screenY, menuWidth, menuHeight, 1920, 1080, out int overlayX, out int overlayY)
                ? buttons.FirstOrDefault(button => button.Rect.Contains(overlayX, overlayY))
                : null;
            // Passes only when the round trip lands on the same button instance.
            Program.CheckAllGamesLan(ReferenceEquals(target, hit), "menu/pixel-mapping/" + label, ref state);
            if (hit == null)
                return false;

            // The click goes through the router with this scope's settings, as a real pointer
            // click would.
            UiRouter.InvokeButton(sim, settings, hit);
            return true;
        }
    }
}
