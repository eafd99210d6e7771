/*
 * Queues block edits for the network, builds or restores the world with progress reporting,
 * applies NPC chat replies only while they are still current, and searches for LAN hosts. The
 * remaining classes drive the UI headlessly. MenuWalk opens each overlay screen, checks its
 * buttons and its back and close paths, and starts catalog games. The circuit classes hold the
 * state behind circuit-device panel buttons and render circuit screenshots. LayoutHarness renders
 * full-HD and 5K captures, checks HUD and toast placement, clicks menu buttons through real screen
 * coordinates, and steps a two-player local game. Most harness results are printed as OK/FAIL
 * lines or reported through Check, while a few failures throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game
{
    static partial class Program
    {
        private sealed partial class GameLoop
        {
            /// <summary>
            /// Registers the cell as a possible fruit site, then queues a locally built delta for
            /// sending. A full queue drops the change and only raises clientBlockChangesOverflowed,
            /// which nothing here clears.
            /// </summary>
            internal void QueueClientBlockChange(int x, int y, int z, BlockType b)
            {
                sim.RegisterFruitSite(x, y, z);
                if (!clientBlockChanges.TryEnqueue(sim.CreateLocalBlockDelta(x, y, z, b)))
                    clientBlockChangesOverflowed = true;
            }

            /// <summary>
            /// Host path: the same fruit-site registration, but a plain NetBlockDelta goes into
            /// blockChanges, and a full queue sets hostBlockChangesOverflowed instead.
            /// </summary>
            internal void QueueHostBlockChange(int x, int y, int z, BlockType b)
            {
                sim.RegisterFruitSite(x, y, z);
                if (!blockChanges.TryEnqueue(new NetBlockDelta(x, y, z, b)))
                    hostBlockChangesOverflowed = true;
            }

            /// <summary>
            /// Same steps as QueueClientBlockChange: the delta comes from sim.CreateLocalBlockDelta
            /// and shares clientBlockChanges and its overflow flag.
            /// </summary>
            internal void QueueGuestBlockChange(int x, int y, int z, BlockType b)
            {
                sim.RegisterFruitSite(x, y, z);
                if (!clientBlockChanges.TryEnqueue(sim.CreateLocalBlockDelta(x, y, z, b)))
                    clientBlockChangesOverflowed = true;
            }

            internal bool AcceptsVehicleInput(NetVehicleInput v)
            {
                // Input for vehicle index 1 is always accepted. For any other index it is accepted
                // only when the planetary actor at the input's local slot is not
                // legacy-compatible.
                return v.VehicleIndex == 1 || !sim.Planetary.Actor((int)v.LocalSlot).IsLegacyCompatible;
            }

            /// <summary>
            /// Same steps, queue and overflow flag as the client and guest paths.
            /// </summary>
            internal void QueueJoinBlockChange(int x, int y, int z, BlockType b)
            {
                sim.RegisterFruitSite(x, y, z);
                if (!clientBlockChanges.TryEnqueue(sim.CreateLocalBlockDelta(x, y, z, b)))
                    clientBlockChangesOverflowed = true;
            }
        }

        /// <summary>
        /// Holds what BuildWorld needs (seed, height, edition, layout version, progress sink,
        /// owning session) and the idle handler that OnFormClosed unhooks.
        /// </summary>
        private sealed class WorldLoad
        {
            public LoadProgress loadProg;
            public int worldSeed;
            public int worldHeight;
            public WorldEdition worldEdition;
            public int partsLayoutVersion;
            public EventHandler onIdle;
            public GameLoop session;

            internal Simulation BuildWorld()
            {
                // The bar moves 0.2 → 0.4 → 0.44 → up to 0.98, and the Simulation constructor
                // reports its own steps through the same loadProg in between.
                loadProg.Set(0.2f, "Landschap opbouwen: bergen, dalen, bomen & water...");
                Simulation world = new Simulation(worldSeed, worldHeight, session.settings.ViewDistance,
                    (f, m) => loadProg.Set(f, m), worldEdition, partsLayoutVersion, default(CityLandscapeTemplate));
                loadProg.Set(0.4f, "Jouw opgeslagen wereld terughalen...");
                world.FigureVisitorIdentity = session.settings.FigureVisitorIdentity;
                // A load is tried when either the main file or its .bak copy exists, and no LAN host
                // snapshot bundle does (the host save is then the sole authority). A failed load
                // throws instead of going on with a fresh world.
                if (!SaveGame.HasLanHostSnapshotBundle() && (File.Exists(SaveGame.DefaultPath) || File.Exists(SaveGame.DefaultPath + ".bak")))
                {
                    if (!SaveGame.TryLoad(world, SaveGame.DefaultPath, out string error))
                        throw new IOException("Opgeslagen wereld kon niet worden geladen: " + error);
                    Log($"loaded save ({SaveGame.DefaultPath}, score {world.Score})");
                }
                // These settings are applied after any load, so the later values win: view
                // distance, FOV and the mini-game switch come from session.settings rather than
                // the save.
                world.EnablePlanetaryRoundWorld();
                world.SetViewDistance(session.settings.ViewDistance);
                // Degrees to radians: an FovDeg of 90 gives π/2 ≈ 1.571.
                world.BaseFovRad = session.settings.FovDeg * MathF.PI / 180f;
                world.MiniGamesEnabled = true;
                // Percent to factor: 125 gives a UI scale of 1.25. UiScale is static, so it
                // affects every WorldRenderer.
                WorldRenderer.UiScale = session.settings.UiScalePct / 100f;
                loadProg.Set(0.44f, "Bloemen, dieren en het vliegtuig plaatsen...");
                // Prewarm progress p from 0 to 1 maps onto 0.44–0.98 of the bar; for example, p =
                // 0.5 shows 0.71.
                session.rend.PrewarmPlanetary(world,
                    p => loadProg.Set(0.44f + p * 0.54f, "De wereld in beeld brengen..."), false);
                return world;
            }

            internal void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                // The idle handler is unhooked first, so no frame runs against the session while
                // it is being saved.
                Application.Idle -= onIdle;
                // A LAN client holds the host's world, which only the host keeps.
                if (session.sim.LanClientActive) return;
                if (SaveGame.TrySave(session.sim, SaveGame.DefaultPath, out string error))
                {
                    Log("voortgang opgeslagen");
                    return;
                }
                // A failed save is only logged; nothing retries, and the form still closes.
                Log("save on close failed: " + error);
            }
        }

        /// <summary>
        /// One NPC chat question. When the reply arrives, reqToken is compared with the
        /// simulation's ChatRequestToken.
        /// </summary>
        private sealed class NpcChatRequest
        {
            public Simulation capturedSim;
            public string npcName;
            public string playerLine;
            public int reqToken;

            internal async Task AskAsync()
            {
                // No cancellation token is used, so the request runs to completion even if the
                // chat is closed meanwhile.
                var (reply, action) = await NpcChat.AskAsync(capturedSim, npcName, playerLine, CancellationToken.None);
                // Stale replies are dropped: if the token no longer matches or the chat is closed,
                // nothing is written and ChatWaitingForLlm is left untouched.
                if (capturedSim.ChatRequestToken == reqToken && capturedSim.ChatOpen)
                {
                    capturedSim.ChatLastReply = reply;
                    capturedSim.ChatWaitingForLlm = false;
                    capturedSim.ChatDirty = true;
                    capturedSim.ApplyChatAction(action);
                }
            }
        }

        private sealed class LanHostSearch
        {
            public int discoveryPort;

            /// <summary>
            /// Passes the configured port and a fixed 1200 to LanDiscovery and returns its list
            /// unchanged.
            /// </summary>
            internal List<LanHostInfo> FindHosts()
            {
                return LanDiscovery.FindHosts(discoveryPort, 1200);
            }
        }

        /// <summary>
        /// Headless walker over overlay screens. walkedScreens and walkedButtons accumulate across
        /// calls, and outW/outH receive the size outputs of the Build* helpers below.
        /// </summary>
        private sealed class MenuWalk
        {
            public Simulation simulation;
            public Settings settings;
            public int walkedScreens;
            public int walkedButtons;
            public int outW;
            public int outH;

            /// <summary>
            /// Starts a game from its catalog card and checks the walk-to-venue flow. After the
            /// card and walk clicks, no mini-game may be active, the games screen must be closed
            /// and a waypoint must be set. After one frame at the venue, actief() must be true and
            /// the games screen closed, and with geenDoelpijl the waypoint must also be gone.
            /// </summary>
            internal bool TryStartCatalogGame(string deel, string id, Func<bool> actief, bool geenDoelpijl, ref CatalogRun a)
            {
                UiButton button = FindGameButton(deel, ref a);
                // Earlier games and the waypoint are cleared first, so leftovers from a previous
                // check cannot satisfy the checks below.
                simulation.EndActiveMiniGames();
                simulation.Waypoint = null;
                simulation.GamesOpen = true;
                if (button != null)
                    button.OnClick?.Invoke(simulation, settings);
                // Rebuilding the games image refreshes _infoButtons, so the "Loop naar speelplek
                // →" button from the new state can be found.
                BuildGamesImage(simulation, 1000, GamesHeight(), out _, out _);
                _infoButtons.Find(b => b.Label == "Loop naar speelplek →")?.OnClick?.Invoke(simulation, settings);
                // Captured before the teleport and the update, so it reflects only the card and
                // walk clicks.
                bool walking = !simulation.AnyMiniGameActive && !simulation.GamesOpen && simulation.Waypoint.HasValue;
                Vector3 home = simulation.Player.Position;
                // The player is moved to every venue whose Id matches, so with duplicate ids the
                // last one wins. Without a match, the frame runs at the home position.
                foreach (GameVenue venue in simulation.GetGameVenues())
                {
                    if (venue.Id == id)
                    {
                        simulation.Player.Spawn(venue.Position);
                        simulation.Camera.Eye = simulation.Player.Eye;
                    }
                }
                // One 1/60 s frame with MountToggle runs with the player at the venue. Afterwards
                // the player and camera are put back at home, so the next check starts from the
                // same place.
                simulation.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1f / 60f);
                simulation.Player.Spawn(home);
                simulation.Camera.Eye = simulation.Player.Eye;
                bool ok = button != null && walking && actief() && !simulation.GamesOpen
                    && (!geenDoelpijl || !simulation.Waypoint.HasValue);
                Console.WriteLine("gamesCatalogStart " + deel + ": status=" + (ok ? "OK" : "FAIL"));
                return ok;
            }

            /// <summary>
            /// The catalog card of the game whose name holds <paramref name="deel"/>: the games
            /// screen is opened on its catalog tab and paged until the card shows.
            /// </summary>
            internal UiButton FindGameButton(string deel, ref CatalogRun a)
            {
                simulation.GamesOpen = true;
                BuildGamesImage(simulation, 1000, GamesHeight(), out _, out _);
                _infoButtons.Find(b => b.Label == "Spelletjes starten")?.OnClick?.Invoke(simulation, settings);
                // The loop tries Length / page size + 1 pages; for example, 20 ids with 9 per page
                // tries pages 0, 1 and 2. It stops early when no "Meer spellen →" button is shown.
                for (int page = 0; page <= GameCatalogIds.Length / GamesCatalogPageSize; page++)
                {
                    BuildGamesImage(simulation, 1000, GamesHeight(), out _, out _);
                    // Case-insensitive substring match, so the first card whose label holds deel
                    // wins.
                    UiButton card = _infoButtons.Find(b => b.Label.Contains(deel, StringComparison.OrdinalIgnoreCase));
                    if (card != null)
                        return card;
                    UiButton next = _infoButtons.Find(b => b.Label == "Meer spellen →");
                    if (next == null)
                        break;
                    next.OnClick?.Invoke(simulation, settings);
                }
                // A card is counted as missing only after every page fails or paging stops; the
                // caller then gets null.
                a.missing++;
                Console.WriteLine("  FAIL gamesCatalogStart " + deel + ": geen kaart in de catalogus");
                return null;
            }

            internal bool IsBalloonPopActive() => simulation.BalloonPopActive;

            internal bool IsHopPathActive() => simulation.HopPathActive;

            internal bool IsFireflyHuntActive() => simulation.FireflyHuntActive;

            internal bool IsTreasureHuntActive() => simulation.TreasureHuntActive;

            internal bool IsSimonActive() => simulation.SimonActive;

            /// <summary>
            /// Walks one overlay. It opens and builds the screen, checks that every button lies
            /// inside the image, presses back and expects the pause menu on the right page, then
            /// reopens, presses close and expects the screen gone. Out-of-bounds buttons are each
            /// counted, while every other failure adds one to a.failures and ends the walk for that
            /// screen.
            /// </summary>
            internal void WalkScreen(string name, Action open, Func<bool> isOpen, Action build, ref ScreenWalk a)
            {
                open();
                build();
                int imgW = _infoImgW;
                int imgH = _infoImgH;
                // Copied because later build() calls replace _infoButtons; the bounds and back
                // checks use this first build.
                var buttons = new List<UiButton>(_infoButtons);
                walkedScreens++;
                if (buttons.Count == 0)
                {
                    Console.WriteLine("  FAIL " + name + ": geen enkele knop — niets aanklikbaar");
                    a.failures++;
                    return;
                }
                foreach (UiButton button in buttons)
                {
                    walkedButtons++;
                    // Edges equal to the image size still pass: in a 1100-wide image a button
                    // ending at x = 1100 is fine, and one ending at 1101 fails.
                    if (button.Rect.Left < 0 || button.Rect.Top < 0 || button.Rect.Right > imgW || button.Rect.Bottom > imgH)
                    {
                        Console.WriteLine($"  FAIL {name}: knop '{button.Label}' valt buiten het scherm ({button.Rect}) — onklikbaar");
                        a.failures++;
                    }
                }
                UiButton back = buttons.Find(b => b.Label == "← Terug");
                if (back == null)
                {
                    Console.WriteLine("  FAIL " + name + ": geen terugknop gevonden");
                    a.failures++;
                    return;
                }
                // Games and LanLobby must return to pause page 1, and every other screen to page
                // 2.
                int expectedPage = name == "Games" || name == "LanLobby" ? 1 : 2;
                try
                {
                    back.OnClick?.Invoke(simulation, settings);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  FAIL " + name + ": terugknop crashte: " + ex.Message);
                    a.failures++;
                    return;
                }
                // After back, the screen must be closed and the pause menu open on expectedPage;
                // any of the three mismatches counts as one failure.
                if (isOpen() || !simulation.PauseOpen || simulation.PausePage != expectedPage)
                {
                    Console.WriteLine($"  FAIL {name}: terug ging niet naar pauzepagina {expectedPage}");
                    a.failures++;
                    return;
                }
                // Pause is closed before reopening, so the close test runs on this screen alone.
                simulation.PauseOpen = false;
                open();
                build();
                // Looked up in the second build's _infoButtons; either label counts as a close
                // button.
                UiButton close = _infoButtons.Find(b => b.Label == "✕ Sluiten" || b.Label == "Sluiten");
                if (close == null)
                {
                    Console.WriteLine("  FAIL " + name + ": geen sluitknop gevonden");
                    a.failures++;
                    return;
                }
                // Guards the close test: if open() did not open the screen, finding it closed
                // afterwards would prove nothing.
                if (!isOpen())
                {
                    Console.WriteLine("  FAIL " + name + ": scherm stond niet open na het openen");
                    a.failures++;
                    return;
                }
                try
                {
                    close.OnClick?.Invoke(simulation, settings);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  FAIL " + name + ": sluitknop crashte: " + ex.Message);
                    a.failures++;
                    return;
                }
                if (isOpen())
                {
                    Console.WriteLine("  FAIL " + name + ": sluitknop deed NIETS — scherm staat nog open");
                    a.failures++;
                    return;
                }
                Console.WriteLine($"  OK   {name}: {buttons.Count} knoppen, terug en sluiten werken");
            }

            /// <summary>
            /// Each Open/Is/Build triple supplies the open, isOpen and build arguments WalkScreen
            /// expects for one screen. Each Build renders at a fixed width and writes its size
            /// outputs to the outW and outH fields.
            /// </summary>
            internal void OpenStats() => simulation.StatsOpen = true;

            internal bool IsStatsOpen() => simulation.StatsOpen;

            internal void BuildStats() => BuildStatsImage(simulation, 1100, 760, out outW, out outH);

            internal void OpenQuests() => simulation.QuestsOpen = true;

            internal bool IsQuestsOpen() => simulation.QuestsOpen;

            internal void BuildQuests() => BuildQuestsImage(simulation, 1100, QuestsHeight(simulation), out outH, out outW);

            internal void OpenBestiary() => simulation.BestiaryOpen = true;

            internal bool IsBestiaryOpen() => simulation.BestiaryOpen;

            internal void BuildBestiary() => BuildBestiaryImage(simulation, 1100, BestiaryHeight(simulation, 1100), out outW, out outH);

            internal void OpenCollection() => simulation.CollectionOpen = true;

            internal bool IsCollectionOpen() => simulation.CollectionOpen;

            internal void BuildCollection() => BuildCollectionImage(simulation, 1010, CollectionHeight(1010), out outH, out outW);

            internal void OpenAchievements() => simulation.AchievementsOpen = true;

            internal bool IsAchievementsOpen() => simulation.AchievementsOpen;

            internal void BuildAchievements() => BuildAchievementsImage(simulation, 1100, AchievementsHeight(1100), out outW, out outH);

            internal void OpenRecipes() => simulation.RecipesOpen = true;

            internal bool IsRecipesOpen() => simulation.RecipesOpen;

            internal void BuildRecipes() => BuildRecipesImage(simulation, 1200, RecipesHeight(), out outH, out outW);

            internal void OpenPhotoGallery() => simulation.PhotoGalleryOpen = true;

            internal bool IsPhotoGalleryOpen() => simulation.PhotoGalleryOpen;

            internal void BuildPhotoGallery() => BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out outW, out outH, null, 0, simulation);

            internal void OpenBlockBook() => simulation.BlockBookOpen = true;

            internal bool IsBlockBookOpen() => simulation.BlockBookOpen;

            internal void BuildBlockBook() => BuildBlockBookImage(simulation, 1100, BlockBookHeight(), out outW, out outH);

            internal void OpenGames() => simulation.GamesOpen = true;

            internal bool IsGamesOpen() => simulation.GamesOpen;

            internal void BuildGames() => BuildGamesImage(simulation, 1000, GamesHeight(), out outW, out outH);

            internal void OpenLanLobby() => simulation.LanLobbyOpen = true;

            internal bool IsLanLobbyOpen() => simulation.LanLobbyOpen;

            internal void BuildLanLobby() => BuildLanLobbyImage(simulation, 1100, LanLobbyHeight(simulation), out outW, out outH);
        }

        /// <summary>
        /// State for one circuit-device panel: the Graphics target and the device view the panel's
        /// buttons act on.
        /// </summary>
        private sealed class CircuitPanelPainter
        {
            public Graphics g;
            public CircuitDeviceView device;

            internal void DrawDeviceButton(int bx, int by, int bw, int bh, string label, bool active, Action<Simulation> action, float font = 18f)
            {
                // The wrapper marks both the circuit-settings and block-book images dirty after
                // every action, so both redraw with the new device state.
                DrawButton(g, bx, by, bw, bh, label, active, (s, _) =>
                {
                    action(s);
                    s.CircuitSettingsDirty = s.BlockBookDirty = true;
                }, font);
            }

            internal void OpenCatalog(Simulation s)
            {
                CircuitDevicePanelState panel = CircuitDevicePanel(s);
                panel.Catalog = true;
                // Integer division by 9 picks the catalog page holding the device's current kind;
                // for example, kind value 20 opens page 2.
                panel.Page = (int)device.Kind / 9;
            }
        }

        private sealed class CircuitCatalogPager
        {
            public int currentPage;
            public int pageCount;
            public CircuitPanelPainter painter;

            internal void PreviousPage(Simulation s)
            {
                // Wraps around: with 3 pages, previous from page 0 goes to 2. pageCount must be
                // positive.
                CircuitDevicePanel(s).Page = (currentPage - 1 + pageCount) % pageCount;
            }

            internal void NextPage(Simulation s)
            {
                // Wraps the other way: next from page 2 of 3 goes to 0. Both directions step from
                // the currentPage field, not from the panel's stored Page.
                CircuitDevicePanel(s).Page = (currentPage + 1) % pageCount;
            }
        }

        private sealed class CircuitKindChoice
        {
            public CircuitDeviceDefinition choice;
            public CircuitCatalogPager pager;

            internal void Choose(Simulation s)
            {
                // The painter's view supplies only the coordinates. The device is re-read from the
                // simulation, and if none is there any more the choice does nothing.
                CircuitDeviceView device = pager.painter.device;
                CircuitDeviceView current = default;
                if (!s.TryGetCircuitDevice(device.X, device.Y, device.Z, out current))
                    return;
                // Maps the current span to its index in CircuitDeviceLengths. A span missing from
                // the table gives -1, which Math.Max turns into index 0.
                int length = Array.IndexOf(CircuitDeviceLengths, current.Span);
                // Transport kinds always get length index 0, whatever the old span was.
                if (CircuitDevices.IsTransport(choice.Kind))
                    length = 0;
                // Rotation is kept. The catalog closes only when the new settings are accepted, so
                // a refused kind leaves it open.
                if (s.TrySetCircuitDeviceSettings(device.X, device.Y, device.Z, choice.Kind, current.Rotation, Math.Max(0, length)))
                    CircuitDevicePanel(s).Catalog = false;
            }
        }

        private sealed class CircuitRotationChoice
        {
            public int chosen;
            public CircuitPanelPainter painter;

            internal void Choose(Simulation s)
            {
                // Keeps the kind and the length index and changes only the rotation; a missing
                // device or a refused setting is ignored.
                CircuitDeviceView current = default;
                if (s.TryGetCircuitDevice(painter.device.X, painter.device.Y, painter.device.Z, out current))
                {
                    s.TrySetCircuitDeviceSettings(painter.device.X, painter.device.Y, painter.device.Z, current.Kind, chosen,
                        Math.Max(0, Array.IndexOf(CircuitDeviceLengths, current.Span)));
                }
            }
        }

        private sealed class CircuitLengthChoice
        {
            public int chosen;
            public CircuitPanelPainter painter;

            internal void Choose(Simulation s)
            {
                // Keeps the kind and the rotation. chosen goes where the other choices pass an
                // index into CircuitDeviceLengths.
                CircuitDeviceView current = default;
                if (s.TryGetCircuitDevice(painter.device.X, painter.device.Y, painter.device.Z, out current))
                {
                    s.TrySetCircuitDeviceSettings(painter.device.X, painter.device.Y, painter.device.Z, current.Kind, current.Rotation, chosen);
                }
            }
        }

        /// <summary>
        /// Screenshot helper for the circuit harness. It renders from a fixed observer camera into
        /// an offscreen surface and writes PNGs under folder.
        /// </summary>
        private sealed class CircuitShotHarness
        {
            public OffscreenSurface surface;
            public string folder;
            public CircuitDeviceView statusDevice;
            public string[] rocketPhases;

            internal byte[] RenderShot(string name, ref CircuitHarness a, ref CircuitProfile b)
            {
                // The observer camera replaces the simulation's camera and is not restored here.
                a.sim.Camera = a.observer;
                // Two passes with cloud time pinned at 40, so clouds match between shots. The
                // capture holds the second pass.
                for (int pass = 0; pass < 2; pass++)
                {
                    a.renderer.SetCloudTimeForHarness(40f);
                    a.renderer.RenderPass(surface, a.sim, true, 0, 0, b.profile.Item2, b.profile.Item3, true, true, 0);
                }
                // Item2 and Item3 of the profile serve as the pixel width and height for both the
                // render and the PNG.
                byte[] pixels = surface.Capture();
                SaveRgbaAsPng(pixels, b.profile.Item2, b.profile.Item3, Path.Combine(folder, name + ".png"));
                return pixels;
            }

            internal byte[] RenderCircuitSettings(string file, out byte[] rendered, ref CircuitHarness a, ref CircuitProfile b)
            {
                UiRouter.EnforceExclusive(a.sim);
                byte[] image = BuildCircuitSettingsImage(a.sim, CircuitSettingsWidth, CircuitSettingsHeight, out int w, out int h);
                a.renderer.SetCircuitSettingsImage(image, w, h);
                // The caller gets two results: the settings UI image as returned, and the full
                // captured frame it was shown in through rendered.
                rendered = RenderShot(file, ref a, ref b);
                return image;
            }

            internal bool RocketPhaseMatches(int phase)
            {
                // A synthetic status view: statusDevice copied as an unpowered, unblocked rocket
                // pad with no progress, so only the phase varies. phase must be a valid index into
                // rocketPhases.
                CircuitDeviceView probe = statusDevice with
                {
                    Kind = CircuitDeviceKind.RocketPad,
                    Powered = false,
                    Blocked = false,
                    Progress = 0f,
                    Phase = phase,
                };
                return CircuitDeviceStatus(probe) == rocketPhases[phase];
            }

            internal bool IsStatusDeviceItem(Placeable item)
            {
                // True only for device items of the same kind as statusDevice.
                return item.IsDevice && item.DeviceKind == statusDevice.Kind;
            }
        }

        private sealed class LabelFit
        {
            public Graphics graphics;
            public Font font;

            internal bool Fits(UiButton button)
            {
                // A 16-pixel margin is kept: a 200-wide button fits labels measuring up to 184
                // with this Graphics and font.
                return graphics.MeasureString(button.Label, font).Width <= button.Rect.Width - 16;
            }
        }

        private sealed partial class LayoutHarness
        {
            public WorldRenderer renderer;
            public OffscreenSurface fullhd;
            public OffscreenSurface fivek;
            public Settings settings;
            public Simulation localGame;
            public NetClient client;
            public NetServer server;
            public Simulation guest;
            public Simulation host;

            /// <summary>
            /// Rebuilds every per-player HUD image and the menu and message images before a shot.
            /// </summary>
            internal void RefreshHudImages(Simulation sim)
            {
                // The player count is clamped to 1..4: LocalPlayers 0 still builds player 1, and 6
                // builds four.
                for (int player = 1; player <= Math.Clamp(sim.LocalPlayers, 1, 4); player++)
                {
                    renderer.SetActivityHudImage(player, BuildActivityHudImage(sim, player, out int w, out int h), w, h);
                    // Only player 2 reads Selected2 and HotbarIndex2, while players 1, 3 and 4
                    // show player one's selection. The flag player > 1 is true for every player
                    // after the first.
                    renderer.SetSelectedItemImage(player,
                        BuildSelectedItemHudImage(player == 2 ? sim.Selected2 : sim.Selected, player == 2 ? sim.HotbarIndex2 : sim.HotbarIndex,
                            player, out w, out h, player > 1, default(WorldEdition)), w, h);
                }
                renderer.SetMenuButtonImage(BuildHudMenuUpdateImage(sim.PointerMode, out int mw, out int mh), mw, mh);
                // A visible craft toast becomes the message image; otherwise any old message is
                // cleared so it does not appear in the shot.
                if (sim.LastCraftVisible)
                {
                    renderer.SetMessageImage(BuildMessageToastImage(sim.LastCraft, out mw, out mh), mw, mh, false);
                    return;
                }
                renderer.ClearMessageImage();
            }

            /// <summary>
            /// Renders one state twice per profile, at 1920×1080 with 96 dpi and 5120×2880 with 192
            /// dpi, and saves one PNG per profile under a.directory. split draws player one on top
            /// and player two below. menu pushes the games image, forces a single full-screen view
            /// and skips the HUD and toast checks.
            /// </summary>
            internal void Shoot(Simulation sim, string name, bool split, bool menu, ref LayoutRun a)
            {
                ShotInfo shot = default;
                shot.name = name;
                PrepareHarnessHud(sim);
                RefreshHudImages(sim);
                var profiles = new (string Name, OffscreenSurface Surface, int Width, int Height, int Dpi)[]
                {
                    ("fullhd", fullhd, 1920, 1080, 96),
                    ("5k", fivek, 5120, 2880, 192),
                };
                foreach (var profile in profiles)
                {
                    string dir = Path.Combine(a.directory, profile.Name);
                    Directory.CreateDirectory(dir);
                    WorldRenderer.SetUiViewportContext(profile.Width, profile.Height, profile.Width, profile.Height, profile.Dpi);
                    // UiScale is reset to 1 for each profile, so only the viewport context and dpi
                    // differ between the two captures.
                    WorldRenderer.UiScale = 1f;
                    if (menu)
                    {
                        renderer.SetGamesImage(BuildGamesImage(sim, 1000, GamesHeight(), out int gamesW, out int gamesH), gamesW, gamesH);
                    }
                    renderer.Prewarm(sim.World, sim.Camera.Eye, sim.Camera.Far);
                    // Checks run only on pass 1, so they see the renderer state from the second
                    // pass.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        if (split && !menu)
                        {
                            // The top half gets height / 2 rows, for example 540 of 1080.
                            renderer.RenderPass(profile.Surface, sim, true, 0, 0, profile.Width, profile.Height / 2, true, true, 1);
                            if (pass == 1)
                            {
                                // With a mini-game or coop result showing, the top view must have
                                // drawn player 1's activity HUD; otherwise it must have drawn none
                                // (0).
                                Check(renderer.LastActivityHudPlayer == (sim.AnyMiniGameActive || sim.CoopSwitchResultVisible ? 1 : 0),
                                    profile.Name + "/" + shot.name + "/p1-hud", ref a);
                                CheckToastOverlap(profile.Name, ref a, ref shot);
                            }
                            ValteTor.Core.Camera camera = sim.Camera;
                            RayHit target = sim.Target;
                            try
                            {
                                // Camera and target are swapped to player two's for the bottom
                                // view and restored in finally, so a throwing render cannot leave
                                // the simulation on player two's view.
                                sim.Camera = sim.Camera2;
                                sim.Target = sim.Target2;
                                // The bottom half gets the remaining height - height / 2 rows, so
                                // an odd height such as 1081 splits into 540 + 541.
                                renderer.RenderPass(profile.Surface, sim, true, 0, profile.Height / 2, profile.Width,
                                    profile.Height - profile.Height / 2, false, false, 2);
                            }
                            finally
                            {
                                sim.Camera = camera;
                                sim.Target = target;
                            }
                            if (pass == 1)
                            {
                                Check(renderer.LastActivityHudPlayer == (sim.AnyMiniGameActive || sim.CoopSwitchResultVisible ? 2 : 0),
                                    profile.Name + "/" + shot.name + "/p2-hud", ref a);
                            }
                        }
                        else
                        {
                            renderer.RenderPass(profile.Surface, sim, true, 0, 0, profile.Width, profile.Height, true, true, 1);
                            if (pass == 1 && !menu)
                                CheckToastOverlap(profile.Name, ref a, ref shot);
                        }
                    }
                    SaveRgbaAsPng(profile.Surface.Capture(), profile.Width, profile.Height, Path.Combine(dir, shot.name + ".png"));
                    // Checked only when an activity HUD was drawn: its NDC rect must be non-empty
                    // and lie within -1..1 on both axes.
                    if (!menu && (sim.AnyMiniGameActive || sim.CoopSwitchResultVisible))
                    {
                        var rect = renderer.LastActivityHudRectNdc;
                        Check(rect.Item1 >= -1f && rect.Item3 <= 1f && rect.Item2 >= -1f && rect.Item4 <= 1f
                                && rect.Item3 > rect.Item1 && rect.Item4 > rect.Item2,
                            profile.Name + "/" + shot.name + "/rules-inside-viewport", ref a);
                    }
                }
            }

            internal void CheckToastOverlap(string profileName, ref LayoutRun a, ref ShotInfo b)
            {
                var hud = renderer.LastActivityHudRectNdc;
                var toast = renderer.LastMessageRectNdc;
                // Rects are (min, min, max, max) tuples. One whose max does not exceed its min
                // counts as not drawn, and then no overlap check is made.
                if (hud.Item3 > hud.Item1 && hud.Item4 > hud.Item2 && toast.Item3 > toast.Item1 && toast.Item4 > toast.Item2)
                {
                    // Strict comparisons: rects that only share an edge do not count as
                    // overlapping.
                    Check(!(hud.Item1 < toast.Item3 && hud.Item3 > toast.Item1 && hud.Item2 < toast.Item4 && hud.Item4 > toast.Item2),
                        profileName + "/" + b.name + "/activity-result-instructions-and-controls-do-not-overlap-toast", ref a);
                }
            }

            /// <summary>
            /// Clicks the way a mouse would. It finds the button by exact label on the active
            /// screen, turns its centre into a 1920×1080 screen pixel, maps that pixel back into
            /// overlay coordinates and hit-tests. Both steps are reported through Check, and the
            /// method returns false when no button is found.
            /// </summary>
            internal bool ClickMenuButton(Simulation sim, string text, ref LayoutRun a)
            {
                WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
                UiButton wanted = PickActiveScreenButtons(sim, out List<UiButton> buttons, out int imgW, out int imgH)
                    ? buttons.FirstOrDefault(button => button.Label == text)
                    : null;
                Check(wanted != null, "visible-menu-button/" + text, ref a);
                if (wanted == null)
                    return false;
                Rectangle bounds = MenuScreenBounds(UiRouter.Active(sim), imgW, imgH, 1920, 1080);
                // The centre is scaled from image to screen space in 64-bit arithmetic. For
                // example, centre x 200 in a 1000-wide image, with bounds 1500 wide starting at
                // 210, gives 210 + 300 = 510.
                int px = bounds.Left + (int)((long)(wanted.Rect.Left + wanted.Rect.Width / 2) * bounds.Width / imgW);
                int py = bounds.Top + (int)((long)(wanted.Rect.Top + wanted.Rect.Height / 2) * bounds.Height / imgH);
                UiButton hit = MenuPointToOverlay(sim, px, py, imgW, imgH, 1920, 1080, out int ox, out int oy)
                    ? buttons.FirstOrDefault(button => button.Rect.Contains(ox, oy))
                    : null;
                // Reference equality: landing on a different button with the same label still
                // fails this check.
                Check(ReferenceEquals(wanted, hit), "actual-screen-pixel-click/" + text, ref a);
                if (hit == null)
                    return false;
                UiRouter.InvokeButton(sim, settings, hit);
                return true;
            }

            /// <summary>
            /// Opens the games screen through ToggleGames, enters the catalog, pages to the
            /// "switches" entry, clicks its card and then shoots the result in menu mode.
            /// </summary>
            internal void OpenGameFromCatalog(Simulation sim, string screenshot, ref LayoutRun a)
            {
                sim.Update(new FrameInput { HotbarSet = -1, ToggleGames = true }, 1f / 30f);
                Check(UiRouter.Active(sim) == ScreenId.Games, screenshot + "/normal-f1-opens-games", ref a);
                BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
                ClickMenuButton(sim, "Spelletjes starten", ref a);
                int index = Array.IndexOf(GameCatalogIds, "switches");
                // Pages needed = index / page size; for example, index 12 with 9 per page needs
                // one "Meer spellen →" click.
                for (int page = 0; page < index / GamesCatalogPageSize; page++)
                {
                    BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
                    ClickMenuButton(sim, "Meer spellen →", ref a);
                }
                BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
                // The card label comes from SpelLijst at the same index as in GameCatalogIds, so
                // both lists must share their ordering.
                ClickMenuButton(sim, SpelLijst(sim)[index].Item1, ref a);
                Shoot(sim, screenshot, false, true, ref a);
            }

            /// <summary>
            /// In each 1/30 s step, player two's update runs before the main update. two is passed
            /// by ref, so any change lands in this method's copy only.
            /// </summary>
            internal void StepBoth(FrameInput one, FrameInput two)
            {
                localGame.UpdatePlayer2(ref two, 1f / 30f);
                localGame.Update(one, 1f / 30f);
            }

            internal void Wait(float seconds)
            {
                // Frames = ceil(seconds × 30), so a part frame runs as a whole idle frame, and
                // zero or negative seconds run none.
                for (int frame = 0; frame < (int)MathF.Ceiling(seconds / (1f / 30f)); frame++)
                    StepBoth(IdleInput(), IdleInput());
            }

            internal void ToggleMount()
            {
                // Runs one main update only; player two's update is not called for this frame.
                localGame.Update(new FrameInput { HotbarSet = -1, MountToggle = true }, 1f / 30f);
            }

            /// <summary>
            /// The lettered step helpers only pick which player gets the input while the other
            /// idles; the letters do not change behaviour.
            /// </summary>
            internal void StepPlayerOneA(FrameInput input) => StepBoth(input, IdleInput());

            internal void StepPlayerTwoA(FrameInput input) => StepBoth(IdleInput(), input);

            internal void StepPlayerTwoB(FrameInput input) => StepBoth(IdleInput(), input);

            internal void StepPlayerOneB(FrameInput input) => StepBoth(input, IdleInput());

            internal void StepPlayerTwoC(FrameInput input) => StepBoth(IdleInput(), input);

            internal void StepPlayerOneC(FrameInput input) => StepBoth(input, IdleInput());

            internal void StepPlayerTwoD(FrameInput input) => StepBoth(IdleInput(), input);

            internal void ConnectGuest(string name, ref LayoutRun a)
            {
                // A real TCP guest joins the test server over loopback on the server's bound port.
                client = new NetClient();
                client.Connect("127.0.0.1", server.BoundPort, name);
                // Waits up to 4000 ms for both sides: the client connected and the server counting
                // exactly one connection. Otherwise it throws with the client's status.
                if (!SpinWait.SpinUntil(() => client.Connected && server.ConnectedCount == 1, 4000))
                    throw new IOException("TCP guest did not connect: " + client.Status);
                // The guest simulation takes the slot the server assigned, and the check then
                // expects slot 2 or higher.
                guest.SetLanRaceRole(false, true, client.MySlot, client.MySlot);
                Check(client.MySlot >= 2 && client.Connected, "real-tcp-guest-connected/" + name, ref a);
            }
        }
    }
}
