/*
 * Proof-harness helpers that drive a game simulation the way a player would and record pass or
 * fail checks. MachineFieldScope builds blocks, aims, clicks circuit controls and takes
 * screenshots against its own sim. MultiplayerProof prepares a flat arena, steps local
 * split-screen frames and drives real TCP round trips between a host and a guest simulation,
 * logging through a shared ProofLog whose 175-second budget is checked in every loop. Its menu
 * clicks go through the same screen-to-overlay pixel mapping as a mouse. ShotCamera aims a free
 * camera, renders 1280x720 shots and records draw statistics and a pixel hash; the small filter
 * classes hold predicates over fields the caller sets first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        private sealed partial class MachineFieldScope
        {
            // Builds a block on the ground by looking straight down and right-clicking.
            internal void BuildOnGround(BlockType block, int bx, int bz, string scope,
                ref MachineCheckTally state, ref MachineView view, ref MachineCaptureProfile capture)
            {
                // The block is picked first so the right-click places this type. The player is
                // then put over the column's centre and pitched straight down (-π/2).
                PickFromBlockBook(block, scope, ref state, ref view, ref capture);
                PlacePlayer(new Vector3(bx + 0.5f, 44f, bz + 0.5f), true);
                sim.Camera.Pitch = -MathF.PI / 2f;
                // An independent ray from the camera confirms the target before clicking. Its
                // NX/NY/NZ must be bx, 41, bz, the same cell that is read after placing.
                RayHit hit = VoxelRay.Cast(sim.World, sim.Camera.Eye, sim.Camera.Forward, sim.Reach);
                RecordMachineCheck(hit.Hit && hit.NX == bx && hit.NY == 41 && hit.NZ == bz,
                    scope + "/real-ground-build-target/" + block, ref state);
                // One frame of about 1/60 s with Place set is the right-click that the second
                // check verifies.
                sim.Update(new FrameInput { HotbarSet = -1, Place = true }, 0.016666668f);
                RecordMachineCheck(sim.World.Get(bx, 41, bz) == block,
                    scope + "/actual-rightclick-build/" + block, ref state);
            }

            // Aims at a circuit block and opens its settings with a shift click.
            internal void OpenCircuitSettings(int bx, int bz, string name, string scope,
                ref MachineCheckTally state, ref MachineView view, ref MachineCaptureProfile capture)
            {
                // The player stands on the negative-Z side of the block at y=41 and aims at the
                // block's centre, so the game's own ray (sim.Target) picks it.
                PlacePlayer(new Vector3(bx + 0.5f, 41f, bz - 2), true);
                AimAt(new Vector3(bx + 0.5f, 41.5f, bz + 0.5f));
                RecordMachineCheck(sim.Target.Hit && sim.Target.X == bx && sim.Target.Y == 41 && sim.Target.Z == bz,
                    scope + "/real-settings-ray", ref state);
                // Passes only if the click call reports it was handled and the settings panel is
                // actually open afterwards.
                RecordMachineCheck(TryHandleWorldUseClick(sim, true, false) && sim.CircuitSettingsOpen,
                    scope + "/normal-shift-click-opens-settings", ref state);
                // The panel image is rebuilt and handed to the renderer before the capture, so the
                // screenshot shows the current settings. The builder returns the real width and
                // height.
                byte[] image = BuildCircuitSettingsImage(sim, CircuitSettingsWidth, CircuitSettingsHeight, out int width, out int height);
                view.renderer.SetCircuitSettingsImage(image, width, height);
                CaptureShot(name, null, ref view, ref capture);
            }

            internal void CheckFourMeterRange(int bx, int bz, string name, string scope,
                ref MachineCheckTally state, ref MachineView view, ref MachineCaptureProfile capture)
            {
                // Opening the settings also takes the first screenshot under the plain name. This
                // method adds a second one with a "-4-meter" suffix after changing the range.
                OpenCircuitSettings(bx, bz, name, scope, ref state, ref view, ref capture);
                // The button is clicked by its visible label. The check needs both a successful
                // click and a source range of 4 read back from the block itself.
                RecordMachineCheck(ClickScreenButton("Klein · 4 m", scope, ref state, ref capture) && sim.SourceRange(bx, 41, bz) == 4,
                    scope + "/real-range-button-sets-four-meter-reach", ref state);
                // Rebuilt after the range change so the second shot shows the new selection
                // instead of the earlier image.
                byte[] image = BuildCircuitSettingsImage(sim, CircuitSettingsWidth, CircuitSettingsHeight, out int width, out int height);
                view.renderer.SetCircuitSettingsImage(image, width, height);
                CaptureShot(name + "-4-meter", null, ref view, ref capture);
                // Closing must leave CircuitSettingsOpen false, which returns the scope to normal
                // play for the next step.
                RecordMachineCheck(ClickScreenButton("Sluiten", scope, ref state, ref capture) && !sim.CircuitSettingsOpen,
                    scope + "/settings-close-to-playing", ref state);
            }

            internal void WalkForward(float forward, float seconds)
            {
                // The camera is put at the player's eye with yaw and pitch zeroed, so the movement
                // RunSeconds applies follows one fixed heading every time.
                sim.Camera.Eye = sim.Player.Eye;
                sim.Camera.Yaw = sim.Camera.Pitch = 0f;
                RunSeconds(seconds, forward);
            }

            internal bool IsLit(int bx, int bz)
            {
                // True only when the block at y=41 has a light state and that state is lit. Blocks
                // without a light state give false.
                return CircuitBlocks.TryGetLightState(sim.World.Get(bx, 41, bz), out bool lit) & lit;
            }

            // Clicks the switch at 208/41/208 like a player would.
            internal void ClickSwitch(bool on, ref MachineCheckTally state, ref MachineStep step)
            {
                AimAt(new Vector3(208.5f, 41.5f, 208.5f));
                // The && chain sends the click only when the game's target is exactly the switch
                // cell, so a missed aim records a failure without touching the world.
                bool clicked = sim.Target.Hit
                    && sim.Target.X == 208 && sim.Target.Y == 41 && sim.Target.Z == 208
                    && TryHandleWorldUseClick(sim, false, false);
                RecordMachineCheck(clicked, step.scope + "/normal-world-click-switches-" + (on ? "on" : "off"), ref state);
                // The switch block reads SchakelaarAan when on and Schakelaar when off.
                RecordMachineCheck(sim.World.Get(208, 41, 208) == (on ? BlockType.SchakelaarAan : BlockType.Schakelaar),
                    step.scope + "/actual-switch-state-" + on, ref state);
            }
        }

        /// <summary>
        /// Predicate over placeables: it matches only devices whose DeviceKind equals the kind
        /// field, which the caller sets before using Matches.
        /// </summary>
        private sealed class DeviceKindFilter
        {
            public CircuitDeviceKind kind;

            internal bool Matches(Placeable p)
            {
                return p.IsDevice && p.DeviceKind == kind;
            }
        }

        /// <summary>
        /// Shared tally for the multiplayer proof. The report and clock fields must be assigned
        /// before Check or EnsureWithinBudget, because both dereference them.
        /// </summary>
        private sealed class ProofLog
        {
            public int checks;
            public int failures;
            public StringBuilder report;
            public System.Diagnostics.Stopwatch clock;
            /// <summary>
            /// Counts frames that carried movement input, raised by Step and by TcpFrame.
            /// </summary>
            public int movementFrames;
            /// <summary>
            /// Root folder. Capture writes each profile's screenshots into a subfolder named after
            /// the profile.
            /// </summary>
            public string directory;
            /// <summary>
            /// Raised once at the end of each TcpFrame that completed both network waits.
            /// </summary>
            public int tcpFrames;

            /// <summary>
            /// Every call counts one check and a false result also counts one failure. The same
            /// "label: OK/FAIL" line goes to both the report and the console.
            /// </summary>
            internal void Check(bool ok, string label)
            {
                checks++;
                if (!ok)
                {
                    failures++;
                }
                string line = label + ": " + (ok ? "OK" : "FAIL");
                report.AppendLine(line);
                Console.WriteLine(line);
            }

            internal void EnsureWithinBudget()
            {
                // Called at the top of every Step, TcpFrame and capture profile, so any long loop
                // ends with a TimeoutException once the clock passes 175 seconds.
                if (clock.Elapsed.TotalSeconds > 175d)
                {
                    throw new TimeoutException("The bounded multiplayer proof exceeded 175 seconds.");
                }
            }
        }

        /// <summary>
        /// State for the local and TCP multiplayer proof: the host sim, the guest simulation, the
        /// renderer with Full HD and 5K surfaces, both network ends and the counters TcpFrame
        /// keeps. cx and cz are the arena centre.
        /// </summary>
        private sealed class MultiplayerProof
        {
            public int cx;
            public int cz;
            public Simulation sim;
            public WorldRenderer renderer;
            public Settings settings;
            public OffscreenSurface fullhd;
            public OffscreenSurface fivek;
            public NetClient client;
            public NetServer server;
            public Simulation guest;
            /// <summary>
            /// Guest quests seen while still unfinished. ObservedQuestRewards later sums the ones
            /// that finished.
            /// </summary>
            public HashSet<Simulation.Quest> observedGuestQuests;
            /// <summary>
            /// Stars the guest gained inside its own Update in TcpFrame, kept apart from
            /// guestApplyStars, which counts stars from applying host snapshots.
            /// </summary>
            public int guestUpdateStars;
            /// <summary>
            /// Label used in TcpFrame's report lines. StartTcpGame sets it to the game id.
            /// </summary>
            public string rewardProbe;
            /// <summary>
            /// Pre-incremented in each TcpFrame and sent as EntityActionSequence, so the host's
            /// read loop can tell this frame's input from older ones.
            /// </summary>
            public int sequence;
            /// <summary>
            /// Last value seen of the guest's CoopStartRequests counter. A change since the
            /// previous frame sets action flag 16 once.
            /// </summary>
            public int lastCoopRequest;
            public int guestApplyStars;
            /// <summary>
            /// Counts snapshots after which the guest went from an active mini-game to none.
            /// lastCompletionApplyStars keeps the star change of the latest such snapshot.
            /// </summary>
            public int guestCompletedTransitions;
            public int lastCompletionApplyStars;
            public ProofLog log;

            // Clears everything around the arena and lays a flat floor at height 45.
            internal void PrepareArena(Simulation world)
            {
                // The quests, entities, weather, vehicles and helper switches cleared below leave
                // only the proof's own actions to change the world. Weather is forced to the
                // default kind and locked, and the day is fixed at 0.5.
                AuditAllesDicht(world);
                world.WelcomeOpen = world.DistantTerrain = world.DiscoveryHelperEnabled = false;
                world.HudEssentialsMode = true;
                world.HudControlsHintEnabled = false;
                world.BuildAssistEnabled = false;
                world.MiniGamesEnabled = false;
                world.Quests.Clear();
                world.Entities.Clear();
                world.Particles.Clear();
                world.Weather.ForceState(default(Weather.Kind));
                world.Weather.Locked = true;
                world.Time.Day = 0.5f;
                world.AirplaneAlive = world.AirplaneTier2Alive = world.HelicopterAlive = world.RocketAlive = false;
                world.BalloonAlive = world.BoatAlive = world.TrainCartAlive = false;
                world.DockedBoats.Clear();
                world.ChallengeRings.Clear();
                world.SkyRings.Clear();
                // The whole square is ensured before the loops write to it. The square spans
                // 2·radius+1 columns per side; a radius of 10 would give 21×21.
                world.World.EnsureArea(cx - PlaytestArenaRadius, cz - PlaytestArenaRadius, cx + PlaytestArenaRadius, cz + PlaytestArenaRadius);
                for (int z = cz - PlaytestArenaRadius; z <= cz + PlaytestArenaRadius; z++)
                {
                    for (int x = cx - PlaytestArenaRadius; x <= cx + PlaytestArenaRadius; x++)
                    {
                        for (int y = 45; y < world.World.Height; y++)
                        {
                            // From y=45 up to the world height, each column becomes one stone
                            // floor layer at 45 with air above. Blocks below 45 are left as
                            // generated.
                            world.World.Set(x, y, z, y == 45 ? BlockType.Stone : BlockType.Air);
                        }
                    }
                }
            }

            internal void ResetLocalPlayers(int players)
            {
                // Clears any LAN race role and running mini-games before the player count changes.
                // Player 1 is then placed at the centre and player 2 eight blocks along +X, both
                // at y=46, just above the floor.
                sim.SetLanRaceRole(false, false, 1, 0L);
                sim.EndActiveMiniGames();
                AuditAllesDicht(sim);
                sim.SetLocalPlayers(players);
                RespawnLocalPlayer(sim, 1, new Vector3(cx + 0.5f, 46f, cz + 0.5f), false);
                RespawnLocalPlayer(sim, 2, new Vector3(cx + 8.5f, 46f, cz + 0.5f), false);
            }

            internal void Step(FrameInput primary, FrameInput secondary)
            {
                log.EnsureWithinBudget();
                // Every step advances a fixed 0.05 s. Player 2 gets its own update only when two
                // local players are active.
                sim.Update(primary, 0.05f);
                if (sim.LocalPlayers >= 2)
                {
                    sim.UpdatePlayer2(ref secondary, 0.05f);
                }
                // A frame counts as movement when either player has any forward or sideways input.
                if (primary.MoveF != 0f || primary.MoveS != 0f || secondary.MoveF != 0f || secondary.MoveS != 0f)
                {
                    log.movementFrames++;
                }
            }

            internal void RefreshGamesImage(Simulation world)
            {
                // Exclusive UI is enforced before the 1000-pixel-wide games image is rebuilt, so
                // the renderer and the button lookup see the same screen.
                UiRouter.EnforceExclusive(world);
                renderer.SetGamesImage(BuildGamesImage(world, 1000, GamesHeight(), out int width, out int height),
                    width, height);
            }

            // Clicks a menu button through the same pixel mapping a Full HD mouse click uses.
            internal bool ClickMenuButton(Simulation world, string label)
            {
                RefreshGamesImage(world);
                // Looks for the button with exactly this label among the buttons of the active
                // screen. If none is found, the check fails and the method returns false without
                // clicking.
                UiButton wanted = PickActiveScreenButtons(world, out List<UiButton> buttons, out int width, out int height)
                    ? buttons.FirstOrDefault(button => button.Label == label)
                    : null;
                log.Check(wanted != null, "menu/visible/" + label);
                if (wanted == null)
                {
                    return false;
                }
                // The button's centre in overlay pixels is scaled into the menu's bounds on a
                // 1920x1080 screen, with the long cast guarding the product. For example, centre x
                // 500 in a 1000-wide image with bounds starting at 460 and 1000 wide gives px =
                // 460 + 500 = 960.
                System.Drawing.Rectangle bounds = MenuScreenBounds(UiRouter.Active(world), width, height, 1920, 1080);
                int px = bounds.Left + (int)((long)(wanted.Rect.Left + wanted.Rect.Width / 2) * bounds.Width / width);
                int py = bounds.Top + (int)((long)(wanted.Rect.Top + wanted.Rect.Height / 2) * bounds.Height / height);
                // The screen point is mapped back into overlay pixels. The button containing it
                // must be the same object as the one looked up by label.
                UiButton hit = MenuPointToOverlay(world, px, py, width, height, 1920, 1080, out int ox, out int oy)
                    ? buttons.FirstOrDefault(button => button.Rect.Contains(ox, oy))
                    : null;
                log.Check(ReferenceEquals(hit, wanted), "menu/pixel-mapping/" + label);
                if (hit == null)
                {
                    return false;
                }
                // Whatever button the mapped point hit is invoked, so the pixel-mapping check
                // records whether that was the wanted one.
                UiRouter.InvokeButton(world, settings, hit);
                return true;
            }

            internal void StartFromCatalog(Simulation world, string id, Action<Vector3> atVenue = null)
            {
                // A zero-length frame toggles the games menu. If that left it closed, the menu is
                // opened directly at the catalog page size.
                world.Update(new FrameInput { HotbarSet = -1, ToggleGames = true }, 0f);
                if (!world.GamesOpen)
                {
                    world.OpenGames(false, GamesCatalogPageSize);
                }
                ClickMenuButton(world, "Spelletjes starten");
                int index = Array.IndexOf(GameCatalogIds, id);
                log.Check(index >= 0, "catalog/game-exists/" + id);
                // The page follows from the id's catalog index. With a page size of 6, index 13
                // would be on page 2.
                int page = index / GamesCatalogPageSize;
                // At most five page clicks, each one moving toward the target page.
                for (int tries = 0; world.GamesPage != page && tries < 5; tries++)
                {
                    ClickMenuButton(world, world.GamesPage < page ? "Meer spellen →" : "← Vorige spellen");
                }
                log.Check(world.GamesPage == page, "catalog/visible-page/" + id);
                // The entry is clicked by the label at the same index in SpelLijst, so that list
                // and GameCatalogIds are read in the same order.
                ClickMenuButton(world, SpelLijst(world)[index].Item1);
                ClickMenuButton(world, "Loop naar speelplek →");
                // Choosing the route must close the menu and pointer mode, set a waypoint and
                // still leave no mini-game running.
                log.Check(!world.GamesOpen && !world.PointerMode, "catalog/resumes-play/" + id);
                log.Check(!world.AnyMiniGameActive && world.Waypoint.HasValue, "catalog/route-does-not-start/" + id);

                // Both players are moved to the venue at y=46, with player 2 two blocks along +X.
                // The callback and one MountToggle frame run there, then each player goes back to
                // the position saved before the move.
                Vector3 venue = world.GetGameVenues().First(v => v.Id == id).Position;
                venue.Y = 46f;
                Vector3[] home = { LocalPlayerOf(world, 1).Position, LocalPlayerOf(world, 2).Position };
                RespawnLocalPlayer(world, 1, venue, false);
                if (world.LocalPlayers >= 2)
                {
                    RespawnLocalPlayer(world, 2, venue + Vector3.UnitX * 2f, false);
                }
                atVenue?.Invoke(venue);
                world.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 0.05f);
                RespawnLocalPlayer(world, 1, home[0], false);
                if (world.LocalPlayers >= 2)
                {
                    RespawnLocalPlayer(world, 2, home[1], false);
                }
            }

            // Renders the current state for Full HD and 5K and stores the screenshots.
            internal void Capture(Simulation world, bool split, string file, bool bothProfiles = true)
            {
                // Two render profiles: Full HD at 96 dpi and 5K at 192 dpi. Passing
                // bothProfiles=false keeps only Full HD.
                foreach (var (profile, width, height, dpi, surface) in new (string, int, int, int, OffscreenSurface)[]
                {
                    ("fullhd", 1920, 1080, 96, fullhd),
                    ("5k", 5120, 2880, 192, fivek)
                })
                {
                    if (!bothProfiles && profile == "5k")
                    {
                        continue;
                    }
                    log.EnsureWithinBudget();
                    string folder = Path.Combine(log.directory, profile);
                    Directory.CreateDirectory(folder);
                    WorldRenderer.SetUiViewportContext(width, height, width, height, dpi);
                    WorldRenderer.UiScale = 1f;
                    // The main camera and target are saved because the loop switches them to
                    // player 2's view. They are restored after the loop, before the image is
                    // saved.
                    Camera camera = world.Camera;
                    RayHit target = world.Target;
                    for (int player = 1; player <= (split ? 2 : 1); player++)
                    {
                        renderer.SetActivityHudImage(player,
                            BuildActivityHudImage(world, player, out int hudWidth, out int hudHeight), hudWidth, hudHeight);
                        renderer.SetSelectedItemImage(player,
                            BuildSelectedItemHudImage(world.Selected, world.HotbarIndex, player,
                                out int itemWidth, out int itemHeight, split, default(WorldEdition)),
                            itemWidth, itemHeight);
                        world.Camera = player == 2 ? world.Camera2 : camera;
                        world.Target = player == 2 ? world.Target2 : target;
                        world.Camera.Eye = LocalPlayerOf(world, player).Eye;
                        world.Camera.Far = 85f;
                        renderer.Prewarm(world.World, world.Camera.Eye, world.Camera.Far);
                        // In split screen each player gets half the height, with player 2 drawn
                        // below. At 1080 that is two 540-pixel views, the second starting at
                        // y=540.
                        int viewHeight = split ? height / 2 : height;
                        // Cloud time is fixed at 40 so repeated captures render the same sky.
                        renderer.SetCloudTimeForHarness(40f);
                        renderer.RenderPass(surface, world, true, 0, split && player == 2 ? viewHeight : 0,
                            width, viewHeight, player == 1, player == 1, player);
                        // The HUD and blindfold checks run only while a mini-game is active and no
                        // UI screen is open. They compare against what the renderer reports it
                        // last drew for this player.
                        if (world.AnyMiniGameActive && UiRouter.Active(world) == default)
                        {
                            log.Check(renderer.LastActivityHudPlayer == player
                                      && renderer.LastActivityHudRectNdc.Item3 > renderer.LastActivityHudRectNdc.Item1,
                                profile + "/" + file + "/required-role-hud-P" + player);
                            log.Check(renderer.LastHideSeekBlindfoldDrawn == world.HideSeekPreparingForLocal(player),
                                profile + "/" + file + "/correct-blindfold-P" + player);
                        }
                    }
                    world.Camera = camera;
                    world.Target = target;
                    SaveRgbaAsPng(surface.Capture(), width, height, Path.Combine(folder, file + ".png"));
                }
            }

            internal void FinishCountdown()
            {
                int frames = 0;
                // At most 400 neutral steps, or 20 simulated seconds at 0.05 s each. The loop
                // stops early once both countdowns reach zero or no game is active.
                while ((sim.GameCountdown > 0f || sim.RaceCountdown > 0f) && sim.AnyMiniGameActive && frames++ < 400)
                {
                    Step(NeutralInput(), NeutralInput());
                }
                log.Check(sim.GameCountdown <= 0f && (!sim.RaceActive || sim.RaceCountdown <= 0f),
                    "local/countdown-completes");
            }

            internal void MoveUntil(int local, Vector3 target, Func<bool> until, int limit = 1500)
            {
                int frames = 0;
                // Only the chosen local player gets JumpTo's input and the other stays neutral.
                // The default limit of 1500 frames is 75 simulated seconds, and the goal is
                // checked again after the loop.
                while (!until() && frames++ < limit)
                {
                    FrameInput input = JumpTo(sim, local, target);
                    Step(local == 1 ? input : NeutralInput(), local == 2 ? input : NeutralInput());
                }
                log.Check(until(), "local/ordinary-movement-reaches-goal/P" + local);
            }

            internal void SetObstacle(Simulation world, bool present, bool tag)
            {
                BlockType block = present ? BlockType.Stone : BlockType.Air;
                if (tag)
                {
                    // Tag variant: a three-block column at x=cx+1, z=cz on top of the floor, from
                    // y=46 to 48.
                    for (int y = 46; y < 49; y++)
                    {
                        world.World.Set(cx + 1, y, cz, block);
                    }
                }
                else
                {
                    // Hide variant: a wall five blocks wide and four high along z=cz+4, from
                    // x=cx-2 to cx+2 and y=46 to 49.
                    for (int x = cx - 2; x <= cx + 2; x++)
                    {
                        for (int y = 46; y < 50; y++)
                        {
                            world.World.Set(x, y, cz + 4, block);
                        }
                    }
                }
                log.report.AppendLine($"obstacle-fixture: {(tag ? "tag" : "hide")} wall {(present ? "placed" : "removed")}.");
            }

            internal bool HasTagPass()
            {
                return sim.TagPasses > 0;
            }

            internal bool Player2InKingZone()
            {
                // Only the horizontal distance counts. Player 2 is in the zone when it is under
                // one block, whatever the height.
                return Vector2.Distance(
                    new Vector2(sim.Player2.Position.X, sim.Player2.Position.Z),
                    new Vector2(sim.KingZone.X, sim.KingZone.Z)) < 1f;
            }

            internal bool GuestConnected()
            {
                // Passes only when the client holds a slot of 2 or more and the server sees
                // exactly one connection.
                return client.Connected && client.MySlot >= 2 && server.ConnectedCount == 1;
            }

            internal void ObserveGuestQuests()
            {
                // Only unfinished quests are added, and the HashSet ignores repeats. A quest
                // already done when first seen is never counted in ObservedQuestRewards.
                foreach (Simulation.Quest quest in guest.Quests)
                {
                    if (!quest.Done)
                    {
                        observedGuestQuests.Add(quest);
                    }
                }
            }

            internal int ObservedQuestRewards()
            {
                return observedGuestQuests.Where(quest => quest.Done).Sum(quest => quest.Reward);
            }

            internal NetSnapshot BuildHostSnapshot()
            {
                // World identity fields let the guest check that it shares the host's world. Race
                // and coop fields copy the host's current competition state.
                var snapshot = new NetSnapshot
                {
                    HasWorldIdentity = true,
                    ProtocolVersion = NetProtocol.CurrentVersion,
                    WorldSeed = sim.World.Seed,
                    WorldHeight = sim.World.Height,
                    WorldBaselineFingerprint = sim.World.GeneratedBaselineFingerprint,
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
                    CoopWon = sim.CoopWon
                };
                snapshot.CoopGems.AddRange(sim.CoopGems);
                // The host always appears as slot 1 with its own position and view. It is followed
                // by the remote players rebuilt from the last input batch, then the mini-game and
                // coop switch state.
                snapshot.Players.Add(new NetRemotePlayer
                {
                    Slot = 1,
                    Name = sim.PlayerName,
                    Pos = sim.Player.Position,
                    Yaw = sim.Camera.Yaw,
                    Pitch = sim.Camera.Pitch
                });
                snapshot.Players.AddRange(sim.RemotePlayers);
                sim.CaptureMultiplayerMiniGame(snapshot);
                sim.CaptureCoopSwitches(snapshot);
                return snapshot;
            }

            // One real TCP round trip: guest input to the host, host update, snapshot back to the guest.
            internal void TcpFrame(FrameInput hostInput, FrameInput guestInput)
            {
                log.EnsureWithinBudget();
                // Quests are observed both before and after the guest's update, so one that
                // completes during the update was already recorded while unfinished.
                ObserveGuestQuests();
                int starsBefore = guest.Stars;
                int dayBefore = guest.DayNumber;
                float clockBefore = guest.Time.Day;
                guest.Update(guestInput, 0.05f);
                ObserveGuestQuests();
                int updateDelta = guest.Stars - starsBefore;
                guestUpdateStars += updateDelta;
                if (updateDelta != 0)
                {
                    // A report line is written only for frames where the guest's own update
                    // changed its stars.
                    log.report.AppendLine($"tcp/ambient-reward/{rewardProbe}: stars={starsBefore}->{guest.Stars}; delta={updateDelta}; day-number={dayBefore}->{guest.DayNumber}; clock={clockBefore:0.000000}->{guest.Time.Day:0.000000}; last-craft={guest.LastCraft}; last-achievement={guest.LastAchievement}");
                }

                NetInput input = new NetInput
                {
                    HotbarSet = -1,
                    Pos = guest.Player.Position,
                    CamYaw = guest.Camera.Yaw,
                    CamPitch = guest.Camera.Pitch,
                    HasWorldIdentity = true,
                    ProtocolVersion = NetProtocol.CurrentVersion,
                    WorldSeed = guest.World.Seed,
                    WorldBaselineFingerprint = guest.World.GeneratedBaselineFingerprint,
                    EntityActionSequence = ++sequence,
                    MiniGameRequest = guest.CaptureNetworkMiniGameRequest()
                };
                // Flag 16 is sent only on the frame where the guest's coop start counter has
                // changed since the last one.
                if (guest.CoopStartRequests != lastCoopRequest)
                {
                    input.EntityActionKind = 16;
                    lastCoopRequest = guest.CoopStartRequests;
                }
                if (!client.SendInput(input))
                {
                    throw new IOException("TCP guest input could not be sent.");
                }

                List<(int, string, NetInput)> batch = null;
                // Polls the server for up to 1500 ms until it holds an input from the client's
                // slot carrying this frame's sequence number. The whole batch read at that moment
                // is kept.
                if (!SpinWait.SpinUntil(() =>
                    {
                        var inputs = server.ReadAllInputs();
                        if (!inputs.Any(peer => peer.Item1 == client.MySlot && peer.Item3.EntityActionSequence == sequence))
                        {
                            return false;
                        }
                        batch = inputs;
                        return true;
                    }, 1500))
                {
                    throw new IOException("TCP host did not receive the current simulated frame.");
                }
                sim.SyncClientFigureFinders(batch);
                // Remote players are rebuilt from scratch each frame. A peer whose input does not
                // match the host world is skipped entirely, including any mini-game request or
                // coop flag.
                sim.RemotePlayers.Clear();
                foreach (var peer in batch)
                {
                    NetInput peerInput = peer.Item3;
                    if (peerInput.MatchesWorld(sim.World))
                    {
                        sim.RemotePlayers.Add(new NetRemotePlayer
                        {
                            Slot = peer.Item1,
                            PeerSlot = peer.Item1,
                            LocalSlot = 1,
                            Name = peer.Item2,
                            Pos = peer.Item3.Pos,
                            Yaw = peer.Item3.CamYaw,
                            Pitch = peer.Item3.CamPitch
                        });
                        if (peer.Item3.MiniGameRequest.HasValue)
                        {
                            sim.HandleNetworkMiniGameRequest(peer.Item1, peer.Item3.MiniGameRequest.Value);
                        }
                        if ((peer.Item3.EntityActionKind & 16) != 0)
                        {
                            sim.StartCoopCollectFromNetwork();
                        }
                    }
                }
                // The host updates only after the peer inputs are applied, so the broadcast
                // snapshot already reflects this frame's guest requests.
                sim.Update(hostInput, 0.05f);
                server.Broadcast(BuildHostSnapshot());

                NetSnapshot received = null;
                // Waits up to 1500 ms for a snapshot on the guest side. A timeout throws instead
                // of continuing with stale state.
                if (!SpinWait.SpinUntil(() => (received = client.ConsumeLatest()) != null, 1500))
                {
                    throw new IOException("TCP guest did not receive the host snapshot.");
                }
                guest.RemotePlayers.Clear();
                // The guest keeps every player from the snapshot except its own slot.
                guest.RemotePlayers.AddRange(received.Players.Where(player => player.Slot != client.MySlot));
                int starsBeforeApply = guest.Stars;
                bool activeBefore = guest.AnyMiniGameActive;
                received.ApplySharedMiniGames(guest, client.MySlot);
                int applyDelta = guest.Stars - starsBeforeApply;
                guestApplyStars += applyDelta;
                // A completion is counted when applying the snapshot switches the guest from an
                // active mini-game to none. Other snapshot star changes are only logged.
                if (activeBefore && !guest.AnyMiniGameActive)
                {
                    guestCompletedTransitions++;
                    lastCompletionApplyStars = applyDelta;
                    log.report.AppendLine($"tcp/completed-snapshot/{rewardProbe}: stars={starsBeforeApply}->{guest.Stars}; apply-delta={applyDelta}; day-number={guest.DayNumber}; clock={guest.Time.Day:0.000000}; last-craft={guest.LastCraft}; last-achievement={guest.LastAchievement}");
                }
                else if (applyDelta != 0)
                {
                    log.report.AppendLine($"tcp/other-snapshot-reward/{rewardProbe}: stars={starsBeforeApply}->{guest.Stars}; apply-delta={applyDelta}; active-before={activeBefore}; active-after={guest.AnyMiniGameActive}");
                }
                log.tcpFrames++;
                // Only forward input counts as movement here; sideways input is not checked.
                if (hostInput.MoveF != 0f || guestInput.MoveF != 0f)
                {
                    log.movementFrames++;
                }
            }

            internal void ResetTcpRound()
            {
                // A running host game is stopped through its instructions screen button, like a
                // player would. Otherwise any remaining games are ended directly.
                if (sim.AnyMiniGameActive)
                {
                    OpenActiveGameInstructions(sim);
                    ClickMenuButton(sim, "Stop lopend spel");
                }
                else
                {
                    sim.EndActiveMiniGames();
                }
                AuditAllesDicht(sim);
                AuditAllesDicht(guest);
                // The host goes to the centre and the guest eight blocks along +X. One neutral TCP
                // frame then syncs both sides before a new round.
                RespawnLocalPlayer(sim, 1, new Vector3(cx + 0.5f, 46f, cz + 0.5f), false);
                RespawnLocalPlayer(guest, 1, new Vector3(cx + 8.5f, 46f, cz + 0.5f), false);
                TcpFrame(NeutralInput(), NeutralInput());
            }

            // The guest asks for a game from the catalog; only the host may actually start it.
            internal void StartTcpGame(string id)
            {
                ResetTcpRound();
                rewardProbe = id;
                Vector3 hostHome = sim.Player.Position;
                // The coop game is started from the host's catalog; every other id is requested
                // from the guest's.
                StartFromCatalog(id == "coop" ? sim : guest, id, at =>
                {
                    if (id == "coop")
                    {
                        return;
                    }
                    // At the venue the host is moved two blocks along +Z and one TCP frame carries
                    // the guest's request, before the host is sent back home.
                    RespawnLocalPlayer(sim, 1, at + Vector3.UnitZ * 2f, false);
                    TcpFrame(NeutralInput(), NeutralInput());
                });
                RespawnLocalPlayer(sim, 1, hostHome, false);
                log.Check(id == "coop" || !guest.AnyMiniGameActive, "tcp/request-does-not-start-local-round/" + id);
                // One more frame brings the host's started round to the guest. Both must then
                // report the same game id, and the guest must not be able to manage it.
                TcpFrame(NeutralInput(), NeutralInput());
                log.Check(sim.ActiveMiniGameId == id && guest.ActiveMiniGameId == id,
                    "tcp/actual-host-start-and-guest-state/" + id);
                log.Check(!guest.CanManageActiveMiniGame, "tcp/guest-cannot-restart-host-round/" + id);
            }

            internal bool GuestDisconnected()
            {
                return server.ConnectedCount == 0;
            }
        }

        /// <summary>
        /// Same tally as ProofLog.Check, but kept on a ShotCameraReport passed by reference so the
        /// caller's struct is updated.
        /// </summary>
        private static void RecordShotCheck(bool ok, string name, ref ShotCameraReport shots)
        {
            shots.checks++;
            if (!ok) shots.failures++;
            string line = name + ": " + (ok ? "OK" : "FAIL");
            shots.report.AppendLine(line);
            Console.WriteLine(line);
        }

        private sealed class ShotCamera
        {
            public Simulation sim;
            public WorldRenderer renderer;
            public OffscreenSurface surface;

            internal void LookAt(Vector3 eye, Vector3 target)
            {
                Vector3 direction = target - eye;
                // A fresh Camera.Default is used so no earlier view settings carry over. Only eye,
                // far plane, yaw and pitch are set.
                Camera camera = Camera.Default;
                camera.Eye = eye;
                camera.Far = 128f;
                // Yaw is atan2(dx, dz), so 0 faces +Z. Pitch is atan2(dy, horizontal length): a
                // target 10 ahead along +Z and 10 up gives yaw 0 and pitch π/4.
                camera.Yaw = MathF.Atan2(direction.X, direction.Z);
                camera.Pitch = MathF.Atan2(direction.Y, new Vector2(direction.X, direction.Z).Length());
                sim.Camera = camera;
            }

            // Renders a 1280x720 shot, saves it and records its draw statistics and pixel hash.
            internal void Shoot(string name, bool hud, ref ShotCameraReport shots)
            {
                renderer.PrepareWorldEdition(sim);
                renderer.PrewarmActiveWorld(sim);
                renderer.SetCloudTimeForHarness(40f);
                // The frame is rendered twice and only the second result is captured.
                for (int pass = 0; pass < 2; pass++)
                {
                    renderer.RenderPass(surface, sim, hud, 0, 0, 1280, 720, true, true, 0);
                }
                byte[] pixels = surface.Capture();
                SaveRgbaAsPng(pixels, 1280, 720, Path.Combine(shots.directory, name + ".png"));
                var colours = new HashSet<uint>();
                // Every 32nd byte is one pixel in eight in RGBA data. The sample packs red, green
                // and blue into 24 bits and ignores alpha; a 1280x720 frame gives 115,200 samples.
                for (int i = 0; i < pixels.Length; i += 32)
                {
                    colours.Add(pixels[i] | (uint)pixels[i + 1] << 8 | (uint)pixels[i + 2] << 16);
                }
                // More than 24 distinct sampled colours are needed for the shot to count as
                // rendered content.
                RecordShotCheck(colours.Count > 24, name + "/nonempty-rendered-pixels", ref shots);
                // The record holds the file name, the renderer's last draw-call, chunk and index
                // counts, hand item and part ghost id, and a lowercase hex SHA-256 of the raw
                // pixels.
                shots.shots.Add(new ProofShotRecord<string, string, int, int, long, string, string, string>(
                    name, name + ".png", renderer.LastDrawCalls, renderer.LastDrawnChunks, renderer.LastDrawnIdxO,
                    renderer.LastHandItemName, renderer.LastPartGhostId,
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels)).ToLowerInvariant()));
            }
        }

        /// <summary>
        /// Predicate over points of interest: it matches when the name equals the name field and
        /// the shot camera's simulation treats the point as an active action target.
        /// </summary>
        private sealed class ActiveTargetFilter
        {
            public string name;
            public ShotCamera shot;

            internal bool Matches(Simulation.PointOfInterest p)
            {
                return p.Name == name && shot.sim.IsActiveActionTarget(p);
            }
        }

        private sealed partial class PlanetaryLegacySlotFilter
        {
            /// <summary>
            /// Positions keyed by local slot. HasSlot only checks whether an input's LocalSlot is a
            /// key here.
            /// </summary>
            public Dictionary<int, Vector3> positions;

            internal bool HasSlot(NetVehicleInput input)
            {
                return positions.ContainsKey(input.LocalSlot);
            }
        }
    }
}
