/*
 * Holds small state objects that serve as panel button callbacks, a recipe sort order, and a UI
 * audit harness. Their fields are filled by the caller before their methods run. The button
 * classes change per-simulation panel state taken from PanelStates or RecipePanelStates, then
 * raise a dirty flag on the Simulation so the panel is rebuilt. The audit classes call
 * AuditAllesDicht, open one panel or HUD state, render it to an offscreen surface, save the frame
 * as a PNG and check it. Each check appends a line to a shared report and bumps the failure count
 * on UiAuditRun. TownAreaCapture loads the world around the camera and saves renders of named
 * views with fixed cloud time.
 */
using ValteTor.Core;
using ValteTor.Ui;
using ValteTor.Render;
using System.Numerics;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Models = ValteTor.Core.Models;

namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class TownAreaCapture
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public int width;
        public int height;
        public string directory;
        /// <summary>
        /// Filter text, where empty means no filter. Capture treats it as '|'-separated terms, but
        /// WantsArea compares it as one whole string.
        /// </summary>
        public string only;

        /// <summary>
        /// Matches in both directions, so with only "market" both "market-east" and "mark" pass.
        /// </summary>
        internal bool WantsArea(string area)
        {
            return only.Length == 0 ||
                area.Contains(only, StringComparison.OrdinalIgnoreCase) ||
                only.Contains(area, StringComparison.OrdinalIgnoreCase);
        }

        internal void Capture(string name)
        {
            // Skips the capture unless some '|'-separated term of only occurs in the name,
            // ignoring case. For example, only "gate|tower" keeps "north-tower" and skips
            // "square".
            if (only.Length > 0 && !only.Split('|').Any(o =>
                name.Contains(o, StringComparison.OrdinalIgnoreCase))) return;
            Vector3 eye = sim.Camera.Eye;
            // Makes sure a 256 by 256 square of world around the camera is present before
            // rendering. With the eye at x 1000 it covers x 872 to 1128.
            int radius = 128;
            sim.World.EnsureArea((int)eye.X - radius, (int)eye.Z - radius,
                                 (int)eye.X + radius, (int)eye.Z + radius);
            renderer.PrepareWorldEdition(sim);
            // Clouds drift with the render clock, so a fixed cloud time makes
            // each capture come out the same way.
            renderer.SetCloudTimeForHarness(40f);
            renderer.PrewarmPlanetary(sim, null, true);
            // Three passes run before the capture, and the PNG is taken from the third one.
            for (int i = 0; i < 3; i++)
            {
                renderer.RenderPass(surface, sim, false, 0, 0, width, height,
                                    true, true, 0);
            }
            // Saves the surface's RGBA pixels at width by height into the capture directory under
            // the view name.
            SaveRgbaAsPng(surface.Capture(), width, height, Path.Combine(directory, name + ".png"));
            // Prints the eye relative to the town plan's origin in X and Z, while Y stays
            // absolute, so a view can be set up again from the log.
            Console.WriteLine($"{name}: eye {eye.X - BrickRealTownPlan.OriginX:0.0},{eye.Y:0.0}," +
                              $"{eye.Z - BrickRealTownPlan.OriginZ:0.0} yaw {sim.Camera.Yaw:0.00}" +
                              $" pitch {sim.Camera.Pitch:0.00}");
        }
    }

    /// <summary>
    /// Decides which world sets belong to which group in the part book's places list. Several tests
    /// only count plans when sim.PartsLayoutVersion is at least 6, 7 or 8.
    /// </summary>
    private sealed class PartPlacesFilter
    {
        public Simulation sim;
        public PanelState state;
        /// <summary>
        /// Page count of the current listing, used by NextPage as the upper clamp.
        /// </summary>
        public int pages;

        /// <summary>
        /// Iconic plans always count. Recent plans count from layout version 6, and quality-city
        /// plans from version 7.
        /// </summary>
        internal bool IsIconicPlace(BrickWorldSet set)
        {
            return BrickIconicSetPlan.TryFind(set.Id, out _) ||
                (sim.PartsLayoutVersion >= 6 && BrickRecentSetPlan.TryFind(set.Id, out _)) ||
                (sim.PartsLayoutVersion >= 7 &&
                 BrickQualityCityPlan.TryFind(set.Id, out _));
        }

        internal bool IsRecentPlace(BrickWorldSet set)
        {
            return sim.PartsLayoutVersion >= 6 && BrickRecentSetPlan.TryFind(set.Id, out _);
        }

        /// <summary>
        /// A set is a building place if it is recent, iconic or a spectacle building, or a walk-in
        /// destination from version 7, or a compact-city tower or the "compact-canyon" set from
        /// version 8.
        /// </summary>
        internal bool IsSetBuildingPlace(BrickWorldSet set)
        {
            return IsRecentPlace(set) || IsIconicPlace(set) ||
                BrickSpectacleBuildingPlan.TryFind(set.Id, out _) ||
                (sim.PartsLayoutVersion >= 7 &&
                 BrickSetDestinationPlan.TryFind(set.Id, out BrickSetDestination destination) &&
                 destination.WalkIn) ||
                (sim.PartsLayoutVersion >= 8 &&
                 (BrickCompactCityPlan.TryFindTower(set.Id, out _) ||
                  set.Id == "compact-canyon"));
        }

        internal bool MatchesGroup(BrickWorldSet set)
        {
            // Group numbers come from PanelState.PartBookPlaceGroup. Groups 2 and 4 are defined by
            // what they exclude, and any number outside 1 to 6 shows every set.
            return state.PartBookPlaceGroup switch
            {
                1 => IsIconicPlace(set),
                2 => IsSetBuildingPlace(set) && !IsIconicPlace(set) && !IsRecentPlace(set),
                3 => Program.IsFriendsSet(set),
                4 => !IsSetBuildingPlace(set) && !Program.IsFriendsSet(set),
                5 => IsRecentPlace(set),
                6 => set.Id.StartsWith("quality", StringComparison.Ordinal),
                _ => true,
            };
        }

        /// <summary>
        /// Gives the same test as group 2 in MatchesGroup.
        /// </summary>
        internal bool IsOtherSetBuilding(BrickWorldSet set)
        {
            return IsSetBuildingPlace(set) && !IsIconicPlace(set) && !IsRecentPlace(set);
        }

        internal void NextPage(Simulation s, Settings a)
        {
            PanelState p = PanelStates.GetOrCreateValue(s);
            // Steps forward one page and stops at the last page, pages - 1.
            p.PartBookPlacePage = Math.Min(pages - 1, p.PartBookPlacePage + 1);
            s.BlockBookDirty = true;
        }

    }

    private sealed class PartPlacesGroupButton
    {
        public int id;
        /// <summary>
        /// Switching group resets the page to 0, so the new group starts on its first page.
        /// </summary>
        internal void Select(Simulation s, Settings a)
        {
            PanelState p = PanelStates.GetOrCreateValue(s);
            p.PartBookPlaceGroup = id;
            p.PartBookPlacePage = 0;
            s.BlockBookDirty = true;
        }

    }

    private sealed class PartPlacesSetButton
    {
        public BrickWorldSet set;
        /// <summary>
        /// Id used by Follow to look the set up again in BrickWorldSets.
        /// </summary>
        public string id;

        internal bool IsSetPoint(Simulation.PointOfInterest p)
        {
            return p.Name == set.Name;
        }

        /// <summary>
        /// Finds the first action target whose name equals the set's name and asks the simulation
        /// to choose it. If the choice is refused the loop ends and the panel stays open; on
        /// success gameplay resumes. A set that is not found does nothing.
        /// </summary>
        internal void Follow(Simulation s, Settings a)
        {
            BrickWorldSet set = BrickWorldSets.Find(id);
            if (set == null) return;
            foreach (Simulation.PointOfInterest point in s.GetActionTargets(-1))
            {
                if (point.Name == set.Name)
                {
                    if (!s.ChoosePointOfInterest(point)) break;
                    UiRouter.ResumeGameplay(s);
                    return;
                }
            }
        }

    }

    /// <summary>
    /// Comparer for recipe indices: discovered recipes come first, then names in case-insensitive
    /// order.
    /// </summary>
    private sealed class RecipeOrder
    {
        public Simulation sim;
        internal int Compare(int left, int right)
        {
            // The arguments are swapped on purpose. With left discovered and right not,
            // false.CompareTo(true) gives -1, so left sorts first.
            int found = sim.Discovered.Contains(right).CompareTo(sim.Discovered.Contains(left));
            if (found != 0) return found;
            // Ties on discovery are broken by RecipeBook.CraftedNames, ignoring case.
            return StringComparer.OrdinalIgnoreCase.Compare(
                RecipeBook.CraftedNames[left],RecipeBook.CraftedNames[right]);
        }

    }

    private sealed class RecipePanelScope
    {
        public Graphics g;
        public int pagerY;
        public Item first;
        public Item second;
        /// <summary>
        /// Draws a 170 by 56 pager button at x. Its click recounts the recipes for the current
        /// filter and group and moves the page by delta with wrap-around.
        /// </summary>
        internal void PagerButton(int x, string label, int delta)
        {
            DrawButton(g, x, pagerY, 170, 56, label, false, (s, _) =>
            {
                RecipePanelState p = RecipePanelStates.GetOrCreateValue(s);
                int count = RecipePanelCatalog(s, p.Filter, p.Group).Count;
                // Page count is the ceiling of count over 8, at least 1. For example, 20 recipes
                // give 3 pages and 0 recipes give 1.
                int pg = Math.Max(1, (count + 8 - 1) / 8);
                // Adding pg before the modulo keeps a backwards step positive. With 3 pages, page
                // 0 and delta -1 give (0 - 1 + 3) % 3 = 2.
                s.RecipePage = (s.RecipePage + delta + pg) % pg;
                // Clears the selection, since the selected row may not be on the new page.
                p.Selected = -1;
                s.RecipesDirty = true;
            }, 18f);
            // Tags the last entry of _infoButtons with the step, so the pager button's direction
            // can be read back from it.
            _infoButtons[^1].PageDelta = delta;
        }

    }

    private sealed class RecipeFilterButton
    {
        public int filter;
        /// <summary>
        /// Changes only the filter; passing null keeps the current group.
        /// </summary>
        internal void Select(Simulation s, Settings a)
        {
            RecipeSelectFilter(s, filter, null);
        }

    }

    private sealed class RecipeGroupButton
    {
        public int group;
        /// <summary>
        /// Changes only the group; passing null keeps the current filter.
        /// </summary>
        internal void Select(Simulation s, Settings a)
        {
            RecipeSelectFilter(s, null, group);
        }

    }

    private sealed class RecipeRowButton
    {
        public int recipe;
        internal void Select(Simulation s, Settings a)
        {
            // Selects the row and marks the recipe panel for a rebuild.
            RecipePanelStates.GetOrCreateValue(s).Selected = recipe;
            s.RecipesDirty = true;
        }

    }

    private sealed class RecipeActionButton
    {
        public int selected;
        public RecipePanelScope panel;
        /// <summary>
        /// One action button whose effect depends on state, checked in this order: reveal a hint,
        /// go to a workbench, show materials, and otherwise open the craft picker.
        /// </summary>
        internal void Activate(Simulation s, Settings a)
        {
            RecipePanelState p = RecipePanelStates.GetOrCreateValue(s);
            // An undiscovered recipe whose hint is not yet shown only reveals the hint on the
            // first press.
            if (!s.Discovered.Contains(selected) && !p.RevealedHints.Contains(selected))
            {
                p.RevealedHints.Add(selected);
                s.RecipesDirty = true;
                return;
            }
            // Without a nearby workbench, the press goes to RecipeTakeWorkbench instead of
            // crafting.
            if (!s.NearWerkbank)
            {
                RecipeTakeWorkbench(s);
                return;
            }
            // With a workbench but missing materials, the press opens the materials view.
            if (!RecipeCanMake(s, selected))
            {
                RecipeOpenMaterials(s);
                return;
            }
            // Seeds the craft picker with the panel's two items, then swaps the recipes panel for
            // the picker.
            s.CraftPickerA = (int)panel.first;
            s.CraftPickerB = (int)panel.second;
            s.RecipesOpen = false;
            s.CraftPickerOpen = true;
            s.CraftPickerDirty = true;
        }

    }

    /// <summary>
    /// Shared state of one UI audit run. The failure count and the report collect results from
    /// UiAuditProfile's checks, and its methods put the Simulation or Settings into the state a
    /// panel or HUD check needs.
    /// </summary>
    private sealed class UiAuditRun
    {
        public Simulation sim;
        public WorldRenderer renderer;
        /// <summary>
        /// Incremented once per failed check; the caller reads it after the run.
        /// </summary>
        public int failures;
        public System.Text.StringBuilder report;
        public Settings settings;
        /// <summary>
        /// Delegate slots for the open and check steps, filled by the caller, most likely with this
        /// class's matching methods.
        /// </summary>
        public Action openKitMenu;
        public Action openKitWorldMaps;
        public Action openChristmasMenu;
        public Action openChristmasSettings;
        public Action openSplitSettings;
        public Action openSplitMenu;
        public Func<bool> hudBarDrawn;
        public Action enterPointerMode;
        public Func<bool> hudMenuDrawn;
        public Action showQualityWindow;
        public Func<bool> qualityWindowDrawn;
        public Action enableCleanScreen;
        public Func<bool> cleanScreenBarDrawn;
        public Action openHelpPanel;
        public Action openGamesPanel;
        public Action openAlbumPanel;
        public Action openProgressPanel;
        public Action openQuestsPanel;
        public Action openMilestonesPanel;
        public Action openRecipesPanel;
        public Action openBuildBookPanel;
        public Action openCraftPickerPanel;
        public Action openChestPanel;
        public Action openPausePlaying;
        public Action openPauseLan;
        public Action openPauseWorld;
        public Action openAnimalsPanel;
        public Action openWelcomePanel;
        public Action openAdventurePanel;
        public Action openLanPanel;
        public Action openDiaryPanel;
        public Action openChatPanel;
        public Action openPhotosPanel;
        public Action openCharacterStudio;
        public Action openCharacterLooks;
        public Action startSimonGame;
        public Action startTreasureGame;
        public Action startCollectGame;
        internal void OpenKitMenu()
        {
            sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true;
        }

        internal void OpenKitWorldMaps()
        {
            sim.PauseOpen = true; sim.PausePage = 8; sim.PauseDirty = true;
        }

        internal void OpenChristmasMenu()
        {
            sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true;
        }

        internal void OpenChristmasSettings()
        {
            sim.SettingsOpen = true;
            // FindIndex gives -1 when no page has the id "view", and Math.Max turns that into page
            // 0.
            _kitSettingsPage = Math.Max(0, Kit.Settings.Pages.ToList().FindIndex(p => p.Id == "view"));
            sim.SettingsDirty = true;
        }

        internal void OpenSplitSettings()
        {
            sim.SettingsOpen = true;
            _kitSettingsPage = 0;
            sim.SettingsDirty = true;
        }

        internal void OpenSplitMenu()
        {
            sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true;
        }

        internal bool HudBarDrawn()
        {
            // The normal HUD bar counts as drawn when its logical width is above 180 and clean
            // screen is off.
            return WorldRenderer.HudBarLogicalSize.Item1 > 180 && !renderer.CleanScreen;
        }

        internal void EnterPointerMode()
        {
            sim.PointerMode = true;
        }

        internal bool HudMenuDrawn()
        {
            // The menu rectangle is stored as NDC left, bottom, right, top; a right edge past the
            // left edge means it was laid out.
            return sim.HudMenuRectNdc.Item3 > sim.HudMenuRectNdc.Item1;
        }

        internal void ShowQualityWindow()
        {
            sim.PointerMode = true; settings.QualityWindowShown = true;
        }

        internal bool QualityWindowDrawn()
        {
            return renderer.QualityWindowRectNdc.Item3 > renderer.QualityWindowRectNdc.Item1;
        }

        internal void EnableCleanScreen()
        {
            settings.CleanScreen = true;
        }

        internal bool CleanScreenBarDrawn()
        {
            // In clean-screen mode the bar is expected at a logical width of exactly 56.
            return renderer.CleanScreen && WorldRenderer.HudBarLogicalSize.Item1 == 56;
        }

        internal void OpenHelpPanel()
        {
            sim.HelpOpen = true; SetHelpSection(sim, 0, 0);
        }

        internal void OpenGamesPanel()
        {
            sim.GamesOpen = true; sim.GamesTab = 1; sim.GamesPage = 0;
        }

        internal void OpenAlbumPanel()
        {
            sim.CollectionOpen = true;
        }

        internal void OpenProgressPanel()
        {
            sim.StatsOpen = true; PanelStates.GetOrCreateValue(sim).StatsTab = 2;
        }

        internal void OpenQuestsPanel()
        {
            sim.QuestsOpen = true;
        }

        internal void OpenMilestonesPanel()
        {
            sim.AchievementsOpen = true;
        }

        internal void OpenRecipesPanel()
        {
            sim.RecipesOpen = true;
        }

        internal void OpenBuildBookPanel()
        {
            sim.BlockBookOpen = true; sim.BlockBookFilter = 6; sim.BlockBookPage = 0;
        }

        internal void OpenCraftPickerPanel()
        {
            sim.CraftPickerOpen = true; sim.CraftPickerA = 0; sim.CraftPickerB = 0;
        }

        internal void OpenChestPanel()
        {
            sim.ChestOpen = true; sim.ChestPosKey = 123;
            // Fills the chest under key 123 with a copy of the player's inventory, so the chest
            // panel has items to show.
            sim.ChestInventories[sim.ChestPosKey] = new Dictionary<int, int>(sim.Inventory);
            PanelStates.GetOrCreateValue(sim).ChestPage = 2;
        }

        internal void OpenPausePlaying()
        {
            sim.PauseOpen = true; sim.PausePage = 1;
        }

        internal void OpenPauseLan()
        {
            sim.PauseOpen = true; sim.PausePage = 0;
        }

        internal void OpenPauseWorld()
        {
            sim.PauseOpen = true; sim.PausePage = 3;
        }

        internal void OpenAnimalsPanel()
        {
            sim.BestiaryOpen = true;
            // Marks the first eight wildlife models as encountered, so the bestiary has filled
            // entries.
            foreach (Model m in Models.WildlifeAnimals.Take(8)) sim.Encountered.Add(m.Name);
        }

        internal void OpenWelcomePanel()
        {
            sim.WelcomeOpen = true; sim.WelcomePage = 0;
        }

        internal void OpenAdventurePanel()
        {
            sim.AdventureBookOpen = true;
        }

        internal void OpenLanPanel()
        {
            sim.LanLobbyOpen = true; sim.LanHostActive = true;
            // Adds two remote players at 4 and 40 units along X from the local player, so the
            // lobby lists more than the host.
            sim.RemotePlayers = new List<NetRemotePlayer>
            {
                new() { Slot = 2, Name = "Noor", Pos = sim.Player.Position + new Vector3(4, 0, 0) },
                new() { Slot = 3, Name = "Telvatec", Pos = sim.Player.Position + new Vector3(40, 0, 0) },
            };
        }

        internal void OpenDiaryPanel()
        {
            sim.DiaryOpen = true;
            // Writes 12 entries only when the diary is empty, so an existing diary keeps its
            // entries apart from the first.
            if (sim.Diary.Count == 0) for (int i = 0; i < 12; i++) sim.AppendDiaryEntry();
            // Replaces the first entry with one sentence repeated 20 times, giving the panel a
            // long text to lay out.
            sim.Diary[0] = "Dag 1: " + string.Concat(Enumerable.Repeat(
                "We vonden een schat, bouwden een huis en gingen met onze dierenvrienden varen. ", 20));
            sim.SelectDiaryEntry(0);
        }

        internal void OpenChatPanel()
        {
            sim.ChatOpen = true; sim.ChatNpcName = "Bakker Bob";
            sim.ChatOptions =
            [
                "Ja graag!",
                "Wat bak je vandaag?",
                "Waar vind ik een boot?"
            ];
            sim.ChatLastReply = "Vandaag bak ik brood voor onze vrienden. " +
                                "Wil je mee op avontuur? Samen zoeken we naar " +
                                "schatten en nemen we de boot naar de overkant.";
        }

        internal void OpenPhotosPanel()
        {
            sim.PhotoGalleryOpen = true;
            MemoryPanels.GetOrCreateValue(sim).SelectedPhoto = null;
        }

        internal void OpenCharacterStudio()
        {
            // Fixes the preview yaw so captures of the editor line up between runs.
            sim.CharacterEditorOpen = true; sim.CharacterPreviewYaw = 3.8f;
            UpdateCharacterPreview(sim, 0);
        }

        internal void OpenCharacterLooks()
        {
            sim.CharacterEditorOpen = true; sim.CharacterPreviewYaw = 3.8f;
            // Sets appearance part 8, then applies the look keyed "tovenaar" before refreshing the
            // preview.
            PanelStates.GetOrCreateValue(sim).AppearancePart = 8;
            KitApplyLook(sim, settings, "tovenaar");
            UpdateCharacterPreview(sim, 0);
        }

        internal void CheckHud(bool ok, string label, ref UiAuditView a)
        {
            // Logs a HUD check with the surface size and player count and counts a failure when ok
            // is false.
            if (!ok) failures++;
            string line = $"hud {a.size.Item3}x{a.size.Item4}/players{sim.LocalPlayers}/{label}: {(ok ? "OK" : "FAIL")}";
            report.AppendLine(line);
            Console.WriteLine(line);
        }

        internal void StartSimonGame()
        {
            sim.StartSimon(3);
        }

        internal void StartTreasureGame()
        {
            sim.StartTreasureHunt();
        }

        internal void StartCollectGame()
        {
            sim.StartCollectRace(18);
        }
    }

    private sealed partial class UiAuditProfile
    {
        public OffscreenSurface surface;
        public string profileDirectory;
        public int imageW;
        public int imageH;
        public RectangleF refusalPanel;
        /// <summary>
        /// Pixel buffers from before and after a refusal, paired with refusalPanel.
        /// </summary>
        public byte[] afterRefusal;
        public byte[] beforeRefusal;
        public string[] photos;
        public UiAuditRun audit;
        /// <summary>
        /// Builders of panel bitmaps, in the form the Kit and Christmas methods below have.
        /// </summary>
        public Func<byte[]> kitMenuPanel;
        public Func<byte[]> kitWorldMapsPanel;
        public Func<byte[]> kitSettingsPanel;
        public Func<byte[]> gameRulesPanel;
        public Func<byte[]> pauseQuestsPanel;
        // Renders the frame once for one player, or split across all four.
        internal void RenderGameplay(bool split, ref UiAuditView a)
        {
            // Sets the player count before rendering, so the HUD and the report both see 1 or 4.
            audit.sim.LocalPlayers = split ? 4 : 1;
            // Quarter size for the 2 by 2 split. At 1920 by 1080 each view is 960 by 540, and
            // player 3 sits at (960, 540).
            int subW = a.size.Item3 / 2, subH = a.size.Item4 / 2;
            if (!split)
            {
                audit.renderer.RenderPass(surface, audit.sim, true, 0, 0, a.size.Item3, a.size.Item4,
                    true, true, 0);
                return;
            }
            // The primary camera and target are saved because the loop overwrites them with each
            // player's own.
            Camera primary = audit.sim.Camera;
            RayHit primaryTarget = audit.sim.Target;
            try
            {
                for (int player = 0; player < 4; player++)
                {
                    // Player 0 uses the saved primary camera and target; players 1 to 3 use
                    // Camera2 to Camera4 and Target2 to Target4.
                    audit.sim.Camera = player switch { 1 => audit.sim.Camera2, 2 => audit.sim.Camera3, 3 => audit.sim.Camera4, _ => primary };
                    audit.sim.Target = player switch { 1 => audit.sim.Target2, 2 => audit.sim.Target3, 3 => audit.sim.Target4, _ => primaryTarget };
                    // Column is player % 2 and row is player / 2. The two flags passed as player
                    // == 0 are set only on the first pass, and the last argument numbers players
                    // from 1.
                    audit.renderer.RenderPass(surface, audit.sim, true,
                        (player % 2) * subW, (player / 2) * subH, subW, subH,
                        player == 0, player == 0, player + 1);
                }
            }
            finally { audit.sim.Camera = primary; audit.sim.Target = primaryTarget; }
            // After the four quarter views, the modal overlay is drawn once across the whole
            // surface, while the finally block has already restored the primary camera and target.
            audit.renderer.RenderModalOverlay(surface, audit.sim);
        }
        /// <summary>
        /// Checks one panel: opens it, builds and uploads its bitmap, renders, saves a PNG and
        /// compares the frame with the bitmap near the panel's four edges. With editor set, the
        /// panel is placed with CharacterEditorRect instead of being centered.
        /// </summary>
        internal void AuditPanel(string name, Action open, Func<byte[]> build,
            int imageW, int imageH, Action<byte[], int, int> upload,
            [Optional, DefaultParameterValue(false)] bool split,
            [Optional, DefaultParameterValue(false)] bool editor, ref UiAuditView a)
        {
            AuditAllesDicht(audit.sim);
            open();
            // build both returns the RGBA bitmap and, for the builders here, stores its size in
            // the imageW and imageH fields.
            byte[] bitmap = build();
            upload(bitmap, imageW, imageH);
            // The keyboard target is the button marked DefaultFocus, or else the first button in
            // _knopDoel; with no buttons there is none.
            UiButton button = _knopDoel?.FirstOrDefault(button => button.DefaultFocus) ??
                _knopDoel?.FirstOrDefault();
            RectangleF panel = editor ? WorldRenderer.CharacterEditorRect(imageW, imageH,
                a.size.Item3, a.size.Item4) : CenterRect(imageW, imageH, a.size.Item3, a.size.Item4);
            // Hides the pointer so the highlight comes from the keyboard target, not the mouse.
            audit.sim.PointerVisible = false;
            // Maps the button from bitmap pixels, whose y runs downward, to NDC, whose y runs
            // upward, so Rect.Bottom sets the lower NDC edge.
            audit.sim.HoveredButtonRectNdc = button == null ? default :
                (panel.Left + button.Rect.Left * panel.Width / imageW,
                 panel.Top + (imageH - button.Rect.Bottom) * panel.Height / imageH,
                 panel.Left + button.Rect.Right * panel.Width / imageW,
                 panel.Top + (imageH - button.Rect.Top) * panel.Height / imageH);
            RenderGameplay(split, ref a);
            byte[] pixels = surface.Capture();
            string capture = $"{name}-{a.size.Item3}x{a.size.Item4}.png";
            SaveRgbaAsPng(pixels, a.size.Item3, a.size.Item4,
                Path.Combine(profileDirectory, capture));
            // Every panel has to fit what it drew: an edge inside the picture
            // at a different place in the panel is a title or a button off
            // the screen.
            int edges = 0;
            // Samples four points 18 pixels in from the middle of each bitmap edge: left, right,
            // top and bottom.
            foreach (var (px, py) in new[] { (18, imageH / 2), (imageW - 18, imageH / 2),
                (imageW / 2, 18), (imageW / 2, imageH - 18) })
            {
                // NDC to screen column: a panel Left of -0.5 on a 1920-wide frame with a 960-wide
                // bitmap puts px 18 at 480 + 18 = 498. The result is clamped into the frame.
                int x = Math.Clamp((int)((panel.Left + 1) * a.size.Item3 / 2f + px *
                    panel.Width * a.size.Item3 / (2f * imageW)), 0, a.size.Item3 - 1);
                // Screen rows run top-down, so the panel's NDC Bottom, its upper edge, gives row 0
                // of the bitmap.
                int y = Math.Clamp((int)((1.0f - panel.Bottom) * a.size.Item4 / 2f +
                    py * panel.Height * a.size.Item4 / (2f * imageH)), 0, a.size.Item4 - 1);
                // Byte offsets into RGBA buffers, four bytes per pixel: the frame is a.size.Item3
                // wide and the bitmap is imageW wide.
                int actual = (y * a.size.Item3 + x) * 4;
                int page = (py * imageW + px) * 4;
                // An edge passes when R, G and B all differ from the bitmap by at most 38; alpha
                // is not compared.
                if (Enumerable.Range(0, 3).Max(c =>
                        Math.Abs(pixels[actual + c] - bitmap[page + c])) <= 38) edges++;
            }
            // The keyboard target has to carry the focus border.
            bool focus = button == null ||
                HasFocusBorder(pixels, a.size.Item3, a.size.Item4,
                audit.sim.HoveredButtonRectNdc);
            // Passes only with all four edges matching and, when there is a keyboard target, a
            // focus border drawn around it.
            bool ok = edges == 4 && focus;
            if (!ok) audit.failures++;
            audit.report.AppendLine($"{capture}: {(ok ? "OK" : "FAIL")} " +
                $"panelEdges={edges}/4 focus={focus} players={audit.sim.LocalPlayers}");
            // Prints the line just appended, which is the last non-empty line of the report.
            string[] lines = audit.report.ToString().Split(Environment.NewLine,
                StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(lines[^1]);
        }
        // A control surface made of a panel and buttons on it: every button
        // has to lie inside the panel the player is shown, and no two buttons
        // may overlap.
        internal void AuditControls(string name, Action open, Func<byte[]> build,
            Action<byte[], int, int> upload, Func<(int, int)> size2,
            [Optional, DefaultParameterValue(false)] bool split, ref UiAuditView a)
        {
            AuditAllesDicht(audit.sim);
            open();
            byte[] bitmap = build();
            // The size is read after build, since size2 reports the panel size build just made.
            var (iw, ih) = size2();
            upload(bitmap, iw, ih);
            // Takes the button list as it stands right after the build and upload.
            List<UiButton> buttons = _knopDoel;
            RectangleF panel = CenterRect(iw, ih, a.size.Item3, a.size.Item4);
            UiButton keyboardTarget = buttons?.FirstOrDefault(button => button.DefaultFocus) ?? buttons?.FirstOrDefault();
            audit.sim.PointerVisible = false;
            audit.sim.HoveredButtonRectNdc = keyboardTarget == null ? default :
                (panel.Left + keyboardTarget.Rect.Left * panel.Width / iw,
                 panel.Top + (ih - keyboardTarget.Rect.Bottom) * panel.Height / ih,
                 panel.Left + keyboardTarget.Rect.Right * panel.Width / iw,
                 panel.Top + (ih - keyboardTarget.Rect.Top) * panel.Height / ih);
            RenderGameplay(split, ref a);
            byte[] pixels = surface.Capture();
            string capture = $"{name}-{a.size.Item3}x{a.size.Item4}.png";
            SaveRgbaAsPng(pixels, a.size.Item3, a.size.Item4, Path.Combine(profileDirectory, capture));
            // Inside means every button rectangle lies within the bitmap's 0..iw by 0..ih area. A
            // null list counts as not inside.
            bool inside = buttons != null && buttons.All(b =>
                b.Rect.Left >= 0 && b.Rect.Top >= 0 &&
                b.Rect.Right <= iw && b.Rect.Bottom <= ih);
            // Compares each pair of buttons once; any intersecting pair fails the check.
            bool apart = true;
            if (buttons != null)
                for (int i = 0; i < buttons.Count; i++)
                    for (int j = i + 1; j < buttons.Count; j++)
                        if (buttons[i].Rect.IntersectsWith(buttons[j].Rect)) apart = false;
            bool focus = keyboardTarget == null || HasFocusBorder(pixels, a.size.Item3, a.size.Item4,
                audit.sim.HoveredButtonRectNdc);
            // A panel with no buttons fails even though the inside and apart tests would hold.
            bool ok = inside && apart && focus && (buttons?.Count ?? 0) > 0;
            if (!ok) audit.failures++;
            audit.report.AppendLine($"{capture}: {(ok ? "OK" : "FAIL")} " +
                $"buttons={buttons?.Count} inside={inside} apart={apart} focus={focus} panel={iw}x{ih}");
            string[] lines = audit.report.ToString().Split(Environment.NewLine,
                StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(lines[^1]);
        }
        /// <summary>
        /// Builds the pause menu image and writes its size to imageW and imageH.
        /// </summary>
        internal byte[] KitMenuPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim),
                out imageW, out imageH);
        }

        internal byte[] KitWorldMapsPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim),
                out imageW, out imageH);
        }

        internal byte[] KitSettingsPanel()
        {
            return BuildSettingsImage(audit.sim, audit.sim.WorldSeed, audit.settings,
                SettingsWidth, SettingsHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] ChristmasMenuPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim),
                out imageW, out imageH);
        }

        internal byte[] ChristmasSettingsPanel()
        {
            return BuildSettingsImage(audit.sim, audit.sim.WorldSeed, audit.settings,
                SettingsWidth, SettingsHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] SplitSettingsPanel()
        {
            return BuildSettingsImage(audit.sim, audit.sim.WorldSeed, audit.settings,
                SettingsWidth, SettingsHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] SplitMenuPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim),
                out imageW, out imageH);
        }

        /// <summary>
        /// Checks one HUD state: resets pointer mode, clean screen and the quality window, runs
        /// setup, renders one player's view, saves the frame, and records whether proof holds.
        /// </summary>
        internal void AuditHud(string name, Action setup, Func<bool> proof, ref UiAuditView a)
        {
            AuditAllesDicht(audit.sim);
            audit.sim.PointerMode = false; audit.settings.CleanScreen = false;
            audit.settings.QualityWindowShown = false;
            // Both keys are set to empty before setup.
            _kitBarKey = _kitQualityKey = "";
            audit.sim.HoveredButtonRectNdc = default;
            setup();
            // KitUpdateHud runs both before and after the render, and proof is evaluated after the
            // second run.
            KitUpdateHud(audit.renderer, audit.sim, audit.settings);
            RenderGameplay(false, ref a);
            KitUpdateHud(audit.renderer, audit.sim, audit.settings);
            byte[] framebuffer = surface.Capture();
            string file = $"{name}-{a.size.Item3}x{a.size.Item4}.png"; SaveRgbaAsPng(framebuffer, a.size.Item3, a.size.Item4, Path.Combine(profileDirectory, file));
            bool ok = proof();
            if (!ok) audit.failures++;
            // Logs the bar's logical size, the quality window rectangle and the clean-screen flag
            // next to the verdict, so a failure shows which measure was off.
            audit.report.AppendLine($"{file}: {(ok ? "OK" : "FAIL")} bar={WorldRenderer.HudBarLogicalSize.Item1}x{WorldRenderer.HudBarLogicalSize.Item2} quality={audit.renderer.QualityWindowRectNdc} clean={audit.renderer.CleanScreen}");
            string[] lines = audit.report.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(lines[^1]);
        }
        /// <summary>
        /// Builds help section 0 at the help panel's width and writes its size to imageW and
        /// imageH.
        /// </summary>
        internal byte[] HelpPanel()
        {
            return BuildHelpImage(0, HelpWidth, HelpHeight(0), out imageW, out imageH,
                audit.sim);
        }

        /// <summary>
        /// Builds the games panel 1000 wide and writes its size to imageW and imageH.
        /// </summary>
        internal byte[] GamesPanel()
        {
            return BuildGamesImage(audit.sim, 1000, GamesHeight(),
                out imageW, out imageH);
        }
    }
}
