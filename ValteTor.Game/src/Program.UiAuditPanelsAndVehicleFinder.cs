/*
 * Drives a UI audit harness and a vehicle-finder probe that render game screens offscreen and
 * score what they see. UiAuditProfile builds one panel image per screen and stores its size in
 * imageW/imageH, counts pixels that changed between beforeRefusal and afterRefusal, and saves HUD
 * captures as PNG files. The small Ui* classes open one screen each by setting flags on the
 * simulation. VehicleFinderProbe lines vehicles up around an origin, uploads HUD images, renders
 * and captures a frame, then checks the finder and landing-hint layout with RecordCheck; it keeps
 * the image sizes and viewport from the last upload and capture so the later checks can use them.
 * WorldBackupClicks presses on-screen buttons by their label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using ValteTor.Core;
using static ValteTor.Core.World;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class UiAuditProfile
    {
        /// <summary>
        /// Maps a point in games-image coordinates (1000 units wide, GamesHeight() tall) to a
        /// screen pixel inside refusalPanel's NDC rectangle. The column starts at (1 + Left) * W /
        /// 2 and moves by x / 1000 of the panel's half-width in pixels. For example, Left = -0.5,
        /// Width = 1 and W = 800 map x = 0 to column 200 and x = 1000 to 600. Both results are
        /// clamped to the view, so callers can index the pixel buffers directly.
        /// </summary>
        internal (int, int) GamesPanelPixel(int x, int y, ref UiAuditView view)
        {
            return (Math.Clamp((int)(((1f + refusalPanel.Left) * view.size.Item3 / 2f) + ((float)x * refusalPanel.Width * (float)view.size.Item3 / 2000f)), 0, view.size.Item3 - 1), Math.Clamp((int)(((1f - refusalPanel.Bottom) * view.size.Item4 / 2f) + ((float)y * refusalPanel.Height * (float)view.size.Item4 / (float)(2 * GamesHeight()))), 0, view.size.Item4 - 1));
        }

        /// <summary>
        /// Counts pixels in the rectangle whose R, G or B value differs by more than 38 between the
        /// two captures; alpha is ignored. The end corner is exclusive, so a rectangle whose end
        /// does not lie past its start returns 0. Because of the clamp, the last column and row of
        /// the view are never counted.
        /// </summary>
        internal int CountRefusalChanges(int left, int top, int right, int bottom, ref UiAuditView view)
        {
            int changed = 0;
            var (startX, startY) = GamesPanelPixel(left, top, ref view);
            var (endX, endY) = GamesPanelPixel(right, bottom, ref view);
            for (int y = startY; y < endY; y++)
            {
                for (int x = startX; x < endX; x++)
                {
                    // Both buffers are RGBA with rows exactly view.size.Item3 pixels wide.
                    int index = ((y * view.size.Item3) + x) * 4;
                    if (Math.Abs(afterRefusal[index] - beforeRefusal[index]) > 38 || Math.Abs(afterRefusal[index + 1] - beforeRefusal[index + 1]) > 38 || Math.Abs(afterRefusal[index + 2] - beforeRefusal[index + 2]) > 38)
                    {
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Each panel method passes a fixed or computed width and the matching height function to
        /// its builder. The builder writes the final size into imageW/imageH, and callers read
        /// those fields after the call.
        /// </summary>
        internal byte[] GameRulesPanel()
        {
            return BuildGamesImage(audit.sim, 1000, GamesHeight(), out imageW, out imageH);
        }

        internal byte[] AlbumPanel()
        {
            return BuildCollectionImage(audit.sim, 1010, CollectionHeight(1010), out imageW, out imageH);
        }

        internal byte[] ProgressPanel()
        {
            return BuildStatsImage(audit.sim, ProgressWidth, ProgressHeight, out imageW, out imageH);
        }

        internal byte[] QuestsPanel()
        {
            return BuildQuestsImage(audit.sim, 1100, QuestsHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] MilestonesPanel()
        {
            return BuildAchievementsImage(audit.sim, 1100, AchievementsHeight(1100), out imageW, out imageH);
        }

        internal byte[] RecipesPanel()
        {
            return BuildRecipesImage(audit.sim, 1200, RecipesHeight(), out imageW, out imageH);
        }

        internal byte[] BuildBookPanel()
        {
            return BuildBlockBookImage(audit.sim, 1100, BlockBookHeight(), out imageW, out imageH);
        }

        internal byte[] CraftPickerPanel()
        {
            return BuildCraftPickerImage(audit.sim, 1100, CraftPickerHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] ChestPanel()
        {
            return BuildChestImage(audit.sim, 1100, ChestHeight(), out imageW, out imageH);
        }

        internal byte[] PausePanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim), out imageW, out imageH);
        }

        /// <summary>
        /// Makes the same call as PausePanel. The output differs only through simulation state set
        /// beforehand, such as PausePage from UiAuditPauseQuests.
        /// </summary>
        internal byte[] PauseQuestsPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim), out imageW, out imageH);
        }

        /// <summary>
        /// Same call again; the LAN page is chosen by pause state set before this call.
        /// </summary>
        internal byte[] PauseLanPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim), out imageW, out imageH);
        }

        /// <summary>
        /// Same call again; the world page depends on pause state set earlier.
        /// </summary>
        internal byte[] PauseWorldPanel()
        {
            return BuildPauseImage(audit.sim, PauseWidth, PauseHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] AnimalsPanel()
        {
            return BuildBestiaryImage(audit.sim, BestiaryWidth, BestiaryHeight(audit.sim, BestiaryWidth), out imageW, out imageH);
        }

        internal byte[] WelcomePanel()
        {
            // Unlike the other builders, this one takes a leading 0 and receives the simulation as
            // its last argument.
            return BuildWelcomeImage(0, 1100, WelcomeHeight(), out imageW, out imageH, audit.sim);
        }

        internal byte[] AdventurePanel()
        {
            return BuildAdventureBookImage(audit.sim, AdventureBookWidth, AdventureBookHeight(), out imageW, out imageH);
        }

        internal byte[] LanPanel()
        {
            return BuildLanLobbyImage(audit.sim, LanLobbyWidth, LanLobbyHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] DiaryPanel()
        {
            return BuildDiaryImage(audit.sim, 1000, DiaryHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] ChatPanel()
        {
            return BuildChatImage(audit.sim, 1000, ChatHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] PhotosPanel()
        {
            // Passes the profile's photos list together with a 0 argument.
            return BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out imageW, out imageH, photos, 0, audit.sim);
        }

        /// <summary>
        /// Opens the gallery and selects the first photo in the per-simulation MemoryPanels state.
        /// An empty photos list selects null.
        /// </summary>
        internal void SelectFirstPhoto()
        {
            audit.sim.PhotoGalleryOpen = true;
            MemoryPanels.GetOrCreateValue(audit.sim).SelectedPhoto = photos.FirstOrDefault();
        }

        internal byte[] LargePhotoPanel()
        {
            // Identical to PhotosPanel; the larger view comes from the selection made by
            // SelectFirstPhoto.
            return BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out imageW, out imageH, photos, 0, audit.sim);
        }

        internal byte[] CharacterStudioPanel()
        {
            return BuildCharacterEditorImage(audit.sim, CharacterEditorWidth, CharacterEditorHeight(audit.sim), out imageW, out imageH);
        }

        internal byte[] CharacterLooksPanel()
        {
            // Same call as CharacterStudioPanel; which editor page appears depends on prior
            // simulation state.
            return BuildCharacterEditorImage(audit.sim, CharacterEditorWidth, CharacterEditorHeight(audit.sim), out imageW, out imageH);
        }

        /// <summary>
        /// Rebuilds the selected-item badge for players 1 to 4. Player 1 uses HotbarIndex, and
        /// players 2 to 4 use HotbarIndex2 to HotbarIndex4 both to look up the Placeable and as the
        /// index shown. Only player 1's image size is copied into hud, for later layout checks.
        /// </summary>
        internal void RefreshSelectedItemHud(ref UiAuditView view, ref UiAuditLayout layout, ref UiAuditHud hud)
        {
            for (int i = 1; i <= 4; i++)
            {
                // Compact chrome turns on when the logical UI height is below 800. In a split
                // layout that height is half the view height, so for example a 1080-pixel view
                // counts as 540 pixels tall.
                byte[] image = BuildSelectedItemHudImage(PlaceableRegistry.All[i switch
                {
                    2 => audit.sim.HotbarIndex2,
                    3 => audit.sim.HotbarIndex3,
                    4 => audit.sim.HotbarIndex4,
                    _ => audit.sim.HotbarIndex,
                }], i switch
                {
                    2 => audit.sim.HotbarIndex2,
                    3 => audit.sim.HotbarIndex3,
                    4 => audit.sim.HotbarIndex4,
                    _ => audit.sim.HotbarIndex,
                }, i, out imageW, out imageH, WorldRenderer.LogicalUiHeight(layout.split ? (view.size.Item4 / 2) : view.size.Item4) < 800f, audit.sim.Edition);
                audit.renderer.SetSelectedItemImage(i, image, imageW, imageH);
                if (i == 1)
                {
                    hud.selectedW = imageW;
                    hud.selectedH = imageH;
                }
            }
        }

        /// <summary>
        /// Renders one gameplay frame, reads it back, and writes a PNG to profileDirectory. For
        /// example, name "hotbar" in a split layout at 1920x1080 is saved as
        /// "hotbar-split4-1920x1080.png".
        /// </summary>
        internal void CaptureHud(string name, ref UiAuditView view, ref UiAuditLayout layout)
        {
            RenderGameplay(layout.split, ref view);
            byte[] pixels = surface.Capture();
            int w = view.size.Item3;
            int h = view.size.Item4;
            SaveRgbaAsPng(pixels, w, h, Path.Combine(profileDirectory, $"{name}{(layout.split ? "-split4" : "")}-{view.size.Item3}x{view.size.Item4}.png"));
        }
    }

    /// <summary>
    /// Opens the settings screen on page 'shown' through the shared _kitSettingsPage and marks
    /// settings as dirty.
    /// </summary>
    private sealed class UiAuditSettingsPage
    {
        public int shown;

        public UiAuditProfile profile;

        internal void OpenSettingsPage()
        {
            profile.audit.sim.SettingsOpen = true;
            _kitSettingsPage = shown;
            profile.audit.sim.SettingsDirty = true;
        }
    }

    /// <summary>
    /// Opens the games screen on tab 1 with 'selected' highlighted.
    /// </summary>
    private sealed class UiAuditGameRules
    {
        public int selected;

        public UiAuditProfile profile;

        internal void OpenGameRules()
        {
            profile.audit.sim.GamesOpen = true;
            profile.audit.sim.GamesTab = 1;
            // Six entries per page, using integer division: selected = 13 gives page 2.
            profile.audit.sim.GamesPage = selected / 6;
            GameCatalogStates.GetOrCreateValue(profile.audit.sim).Selected = selected;
        }
    }

    /// <summary>
    /// Opens the pause menu directly on page selectedPage.
    /// </summary>
    private sealed class UiAuditPauseQuests
    {
        public int selectedPage;

        public UiAuditProfile profile;

        internal void OpenPauseQuests()
        {
            profile.audit.sim.PauseOpen = true;
            profile.audit.sim.PausePage = selectedPage;
        }
    }

    /// <summary>
    /// Collects finder rows for a simulation.
    /// </summary>
    private sealed class VehicleFinderRowList
    {
        public List<VehicleFinderRow> rows;

        public Simulation sim;

        internal void Add(bool alive, int index, string name, Vector3 position, bool riding, bool occupied, string detail = "", float yaw = 0f, int kind = 0, bool alternate = false)
        {
            // Skips vehicles that are not alive. Adding the coordinates gives NaN or infinity if
            // any component is non-finite, so such positions are dropped too.
            if (alive && float.IsFinite(position.X + position.Y + position.Z))
            {
                // A row counts as occupied when the caller says so or when another player occupies
                // that vehicle. rows.Count records the order in which rows were added.
                rows.Add(new VehicleFinderRow(index, name, position, riding, occupied || sim.IsVehicleOccupiedByOtherPlayer(index), detail, yaw, kind, rows.Count, alternate));
            }
        }

        /// <summary>
        /// Returns the squared distance, which is good enough for ordering but is not in metres.
        /// </summary>
        internal float DistanceFromPlayer(VehicleFinderRow row)
        {
            return Vector3.DistanceSquared(sim.Player.Position, row.Position);
        }
    }

    /// <summary>
    /// Holds one simulation, its offscreen surface and the images and sizes from the last
    /// UploadHud/CaptureFrame. The usual order is LineUpVehicles, then CaptureFrame with the HUD,
    /// then CheckFinder or CheckLandingHint. The checks read finderW/finderH, selectedW/selectedH
    /// and viewportW/viewportH, which only those earlier calls set.
    /// </summary>
    private sealed class VehicleFinderProbe
    {
        /// <summary>
        /// A reflected method on the simulation, called with no arguments by RefreshHint to
        /// recompute InteractHint.
        /// </summary>
        public MethodInfo updateHint;

        public Simulation sim;

        public Vector3 origin;

        public byte[] toggle;

        public int selectedW;

        public int selectedH;

        public byte[] interaction;

        public byte[] finder;

        public int finderW;

        public int finderH;

        public int viewportW;

        public int viewportH;

        public OffscreenSurface surface;

        public string folder;

        internal void RefreshHint()
        {
            updateHint.Invoke(sim, null);
        }

        /// <summary>
        /// Puts the simulation into a known vehicle scene. All riding flags, split drivers and
        /// velocities are cleared, and every vehicle is marked alive. The vehicles then sit along
        /// +X from origin, 6 units apart from 30 to 66, and one of them is moved beside the player.
        /// </summary>
        internal void LineUpVehicles(int near = 5)
        {
            sim.InBoat = (sim.InAirplane = (sim.InTrain = (sim.InHelicopter = (sim.InRocket = (sim.InBalloon = false)))));
            sim.HeliSplitDriver = (sim.RocketSplitDriver = (sim.BalloonSplitDriver = (sim.BoatSplitDriver = (sim.TrainSplitDriver = (sim.PlaneSplitDriver = 0)))));
            sim.HelicopterVelocity = (sim.RocketVelocity = (sim.BalloonVelocity = (sim.AirplaneVelocity = (sim.BoatVelocity = Vector3.Zero))));
            sim.RocketPitch = 0f;
            sim.RocketFiring = false;
            sim.AirplaneAlive = (sim.AirplaneTier2Alive = (sim.BoatAlive = (sim.TrainCartAlive = (sim.HelicopterAlive = (sim.RocketAlive = (sim.BalloonAlive = true))))));
            sim.AirplanePos = origin + new Vector3(30f, 0f, 0f);
            sim.AirplaneTier2Pos = origin + new Vector3(36f, 0f, 0f);
            sim.BoatPos = origin + new Vector3(42f, 0f, 0f);
            sim.BoatYaw = 0f;
            sim.BoatKind = 1;
            sim.TrainCartPos = origin + new Vector3(48f, 0f, 0f);
            sim.HelicopterPos = origin + new Vector3(54f, 0f, 0f);
            sim.RocketPos = origin + new Vector3(60f, 0f, 0f);
            sim.BalloonPos = origin + new Vector3(66f, 0f, 0f);
            // This spot is relative to the player, not to origin. near values 0 to 6 pick the
            // helicopter, rocket, balloon, boat, train cart, airplane or tier-2 airplane; any
            // other value leaves all vehicles in line.
            Vector3 nearby = sim.Player.Position + new Vector3(3f, 0f, 0f);
            switch (near)
            {
                case 0:
                    sim.HelicopterPos = nearby;
                    break;
                case 1:
                    sim.RocketPos = nearby;
                    break;
                case 2:
                    sim.BalloonPos = nearby;
                    break;
                case 3:
                    sim.BoatPos = nearby;
                    break;
                case 4:
                    sim.TrainCartPos = nearby;
                    break;
                case 5:
                    sim.AirplanePos = nearby;
                    break;
                case 6:
                    sim.AirplaneTier2Pos = nearby;
                    break;
            }
            sim.Camera.Eye = sim.Player.Eye;
            // A yaw of π/2 with a slight downward pitch points player 1's camera the same way for
            // every capture.
            sim.Camera.Yaw = 1.5707964f;
            sim.Camera.Pitch = -0.16f;
            sim.Camera2.Eye = sim.Player2.Eye;
            sim.Camera3.Eye = sim.Player3.Eye;
            sim.Camera4.Eye = sim.Player4.Eye;
            // Clears the last craft before the hint is recomputed.
            sim.LastCraft = "";
            RefreshHint();
        }

        /// <summary>
        /// Rebuilds every HUD image and hands it to the renderer. It keeps toggle, interaction and
        /// finder, together with player 1's selected-item size, because the checks compare the
        /// screen against those source images.
        /// </summary>
        internal void UploadHud(ref VehicleFinderScene scene, ref VehicleFinderScreen screen)
        {
            for (int i = 2; i <= 4; i++)
            {
                scene.renderer.SetSplitLabelImage(i, BuildSplitLabelImage(i, out var labelWidth, out var labelHeight, sim), labelWidth, labelHeight);
            }
            scene.renderer.SetMenuButtonImage(BuildHudMenuUpdateImage(sim.PointerMode, out var width, out var height), width, height);
            scene.renderer.SetResumeButtonImage(BuildHudButtonImage("▶ Doorgaan", null, true, 200, 52, out width, out height), width, height);
            toggle = BuildVehicleFinderToggleImage(sim.VehicleFinderOpen, sim.LocalPlayers, out width, out height);
            scene.renderer.SetVehicleFinderButtonImage(toggle, width, height);
            scene.renderer.SetScoreImage(BuildScoreBadgeImage(sim.Score, 0f, 0, 360, 120, out width, out height), width, height);
            scene.renderer.SetCompactScoreImage(BuildCompactScoreImage(sim.Score, out width, out height), width, height);
            scene.renderer.SetQuestTrackerImage(BuildQuestsTrackerImage(sim, 460, QuestTrackerHeight(sim), out width, out height), width, height);
            scene.renderer.SetCompactQuestTrackerImage(BuildCompactQuestTrackerImage(sim, out width, out height), width, height);
            // Uses the same compact rule as the harness profile: logical height below 800, halved
            // when two or more players share the screen.
            bool compactChrome = WorldRenderer.LogicalUiHeight((sim.LocalPlayers >= 2) ? (screen.profile.Item3 / 2) : screen.profile.Item3) < 800f;
            for (int i = 1; i <= 4; i++)
            {
                Placeable placeable = ((i != 2) ? ((i != 3) ? ((i != 4) ? sim.Selected : sim.Selected4) : sim.Selected3) : sim.Selected2);
                int hotbarIndex = ((i != 2) ? ((i != 3) ? ((i != 4) ? sim.HotbarIndex : sim.HotbarIndex4) : sim.HotbarIndex3) : sim.HotbarIndex2);
                scene.renderer.SetSelectedItemImage(i, BuildSelectedItemHudImage(placeable, hotbarIndex, i, out width, out height, compactChrome, sim.Edition), width, height);
                if (i == 1)
                {
                    selectedW = width;
                    selectedH = height;
                }
            }
            // The hint image is 900x80, the size that CheckLandingHint assumes for its glyph
            // regions.
            interaction = BuildInteractHintImage(sim.InteractHint, 900, 80, out width, out height, sim.CanBoardBoatNow, sim.AnyMiniGameActive || sim.Player.Swimming, BoardableVehicleLabel(sim));
            scene.renderer.SetInteractHintImage(interaction, width, height);
            // No compass image is uploaded without a figure target.
            if (sim.HasFigureTarget)
            {
                scene.renderer.SetCompassStatusImage(BuildFigureNavigationImage(sim, out width, out height), width, height);
            }
            scene.renderer.SetCollectionHintImage(BuildCollectionHintImage(sim, out width, out height), width, height);
            // The finder image and its size are rebuilt only while the finder is open. When it is
            // closed, the renderer image is cleared but the finder field keeps its previous bytes.
            if (sim.VehicleFinderOpen)
            {
                finder = BuildVehicleFinderImage(sim, out finderW, out finderH);
                scene.renderer.SetVehicleFinderImage(finder, finderW, finderH);
            }
            else
            {
                scene.renderer.ClearVehicleFinderImage();
            }
        }

        /// <summary>
        /// Renders the scene twice and captures after the second pass. The cloud time is pinned to
        /// 40 each pass. When a name is given, the frame is saved as name.png in folder, and the
        /// RGBA pixels of the whole screen are returned.
        /// </summary>
        internal byte[] CaptureFrame([Optional][DefaultParameterValue(null)] string name, [Optional][DefaultParameterValue(true)] bool hud, ref VehicleFinderScene scene, ref VehicleFinderScreen screen)
        {
            if (hud)
            {
                UploadHud(ref scene, ref screen);
            }
            // Four players form a 2x2 grid with half width. With two or three players the first
            // view keeps full width and only halves the height.
            viewportW = ((sim.LocalPlayers == 4) ? (screen.profile.Item2 / 2) : screen.profile.Item2);
            viewportH = ((sim.LocalPlayers >= 2) ? (screen.profile.Item3 / 2) : screen.profile.Item3);
            // Passes 0 and 1 render; the capture happens once pass reaches 2.
            int pass = 0;
            byte[] pixels;
            while (true)
            {
                if (pass >= 2)
                {
                    pixels = surface.Capture();
                    if (name != null)
                    {
                        SaveRgbaAsPng(pixels, screen.profile.Item2, screen.profile.Item3, Path.Combine(folder, name + ".png"));
                    }
                    return pixels;
                }
                scene.renderer.SetCloudTimeForHarness(40f);
                if (sim.LocalPlayers == 1)
                {
                    scene.renderer.RenderPass(surface, sim, hud, 0, 0, screen.profile.Item2, screen.profile.Item3, true, true);
                    pass++;
                    continue;
                }
                // Player 1's camera and target are saved so they can be swapped per viewport. The
                // finally block restores them even if a render pass throws.
                Camera camera = sim.Camera;
                RayHit target = sim.Target;
                // Two columns only for four players; two or three players stack in a single
                // column.
                int columns = ((sim.LocalPlayers == 4) ? 2 : 1);
                try
                {
                    for (int i = 0; i < sim.LocalPlayers; i++)
                    {
                        sim.Camera = i switch
                        {
                            1 => sim.Camera2,
                            2 => sim.Camera3,
                            3 => sim.Camera4,
                            _ => camera,
                        };
                        sim.Target = i switch
                        {
                            1 => sim.Target2,
                            2 => sim.Target3,
                            3 => sim.Target4,
                            _ => target,
                        };
                        // Viewport origin: for example, with 4 players, i = 3 gives (vw, vh). With 3,
                        // players 2 and 3 share the bottom row, as in the game window. Only the first
                        // viewport gets both leading flags.
                        bool lower = sim.LocalPlayers == 3 && i > 0;
                        scene.renderer.RenderPass(surface, sim, hud, lower ? (i - 1) * viewportW / 2 : i % columns * viewportW, lower ? viewportH : i / columns * viewportH, lower ? viewportW / 2 : viewportW, viewportH, i == 0, i == 0, i + 1);
                    }
                }
                finally
                {
                    sim.Camera = camera;
                    sim.Target = target;
                }
                if (hud)
                {
                    // The modal overlay is drawn once over the whole frame, after every viewport.
                    scene.renderer.RenderModalOverlay(surface, sim);
                }
                pass++;
            }
        }

        /// <summary>
        /// Measures how much of a source HUD image shows up on screen. Every second pixel in 'area'
        /// of the source is sampled. A sample counts as a glyph pixel when it is nearly opaque
        /// (alpha ≥ 240) and bright (all channels ≥ 125, some channel ≥ 165). Each glyph pixel is
        /// mapped through the NDC rect into the first viewport. It matches when some pixel in the
        /// 5x5 neighbourhood differs by at most 55 on every RGB channel.
        /// </summary>
        internal (int, int) MatchGlyphPixels(byte[] actual, byte[] source, int w, int h, Rectangle area, ValueTuple<float, float, float, float> rect, ref VehicleFinderScreen screen)
        {
            int matched = 0;
            int total = 0;
            for (int i = area.Top + 1; i < area.Bottom; i += 2)
            {
                for (int j = area.Left + 1; j < area.Right; j += 2)
                {
                    int sourceIndex = ((i * w) + j) * 4;
                    if (source[sourceIndex + 3] >= 240 && Math.Min(source[sourceIndex], Math.Min(source[sourceIndex + 1], source[sourceIndex + 2])) >= 125 && Math.Max(source[sourceIndex], Math.Max(source[sourceIndex + 1], source[sourceIndex + 2])) >= 165)
                    {
                        total++;
                        // Example: rect left -0.5, right 0.5, viewportW = 1000 and w = 500 map
                        // source column j = 99 to 250 + 99.5 = screen column 349.
                        int screenX = (int)((((rect.Item1 + 1f) * (float)viewportW / 2f) + ((float)j + 0.5f) * (rect.Item3 - rect.Item1) * (float)viewportW / (float)(2 * w)));
                        int screenY = (int)(((1f - rect.Item4) * (float)viewportH / 2f) + ((float)i + 0.5f) * (rect.Item4 - rect.Item2) * (float)viewportH / (float)(2 * h));
                        bool found = false;
                        for (int dy = -2; dy <= 2 && !found; dy++)
                        {
                            for (int dx = -2; dx <= 2; dx++)
                            {
                                if (screenX + dx < 0 || screenY + dy < 0 || screenX + dx >= viewportW || screenY + dy >= viewportH)
                                {
                                    continue;
                                }
                                // Screen rows are indexed with the full screen width, while bounds
                                // are checked against the viewport, so the mapping assumes the
                                // viewport sits at the top-left.
                                int actualIndex = ((((screenY + dy) * screen.profile.Item2) + screenX + dx) * 4);
                                if (Enumerable.Max(Enumerable.Range(0, 3), (int c) => Math.Abs(actual[actualIndex + c] - source[sourceIndex + c])) <= 55)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (found)
                        {
                            matched++;
                        }
                    }
                }
            }
            return (matched, total);
        }

        /// <summary>
        /// Passes only when more than 30 glyph pixels were sampled and at least 75% of them
        /// matched. For example, 40 of 50 passes, and 30 of 30 fails for too few samples. The label
        /// records both counts.
        /// </summary>
        internal void CheckGlyphs(byte[] pixels, byte[] source, int w, int h, Rectangle area, ValueTuple<float, float, float, float> rect, string name, ref CheckResults results, ref VehicleFinderScreen screen)
        {
            var (matched, total) = MatchGlyphPixels(pixels, source, w, h, area, rect, ref screen);
            RecordCheck(total > 30 && (float)matched >= (float)total * 0.75f, $"{name}/glyphs={matched}/{total}", ref results);
        }

        /// <summary>
        /// Stacks the finder above the selected-item badge. The offset adds the interact hint's NDC
        /// height when a hint is shown. When a figure target is shown with the compass enabled, it
        /// also adds the compass height plus a 16-canvas-pixel gap.
        /// </summary>
        internal ValueTuple<float, float, float, float> FinderRect()
        {
            float offset = (string.IsNullOrEmpty(sim.InteractHint) ? 0f : WorldRenderer.CornerNdc(900, 80, viewportW, viewportH, 0.96f, 0.4f).Item2);
            if (sim.HasFigureTarget && sim.CompassEnabled)
            {
                offset += WorldRenderer.CornerNdc(560, 76, viewportW, viewportH, 0.8f, 0.16f).Item2 + 16f * WorldRenderer.UiCanvasScale / (float)viewportH;
            }
            return WorldRenderer.VehicleFinderHudRect(finderW, finderH, viewportW, viewportH, WorldRenderer.SelectedItemHudRect(selectedW, selectedH, viewportW, viewportH), offset);
        }

        /// <summary>
        /// Checks the finder captured in pixels. It must be on screen and not overlapping the
        /// interact hint, and its detail text must be large enough. Its title, nearest row and
        /// footer glyphs must be visible, its rows must be ordered nearest first, and the compact
        /// row count must be plausible.
        /// </summary>
        internal void CheckFinder(byte[] pixels, string prefix, ref CheckResults results, ref VehicleFinderScene scene, ref VehicleFinderScreen screen)
        {
            ValueTuple<float, float, float, float> finderRect = FinderRect();
            List<VehicleFinderRow> rows = VehicleFinderRows(sim);
            // Rows that fit after 150 pixels of chrome, at 64 pixels each: finderH = 342 gives 3.
            int compactRows = (finderH - 150) / 64;
            RecordCheck(OnScreen(finderRect) && !HudRectsOverlap(finderRect, scene.renderer.LastInteractHintRectNdc), prefix + "/finder-clears-X", ref results);
            // Scales a 15.333-pixel text line by the on-screen pixels per source pixel and divides
            // out the canvas scale. For example, a rect 0.5 NDC tall with viewportH = 1000,
            // finderH = 300 and scale 1 gives 12.78, which passes.
            float detailPixels = 15.333333f * (finderRect.Item4 - finderRect.Item2) * (float)viewportH / (float)(2 * finderH) / WorldRenderer.UiCanvasScale;
            RecordCheck(detailPixels >= 12f, prefix + "/readable-detail-pixels=" + detailPixels.ToString("F2"), ref results);
            CheckGlyphs(pixels, finder, finderW, finderH, new Rectangle(18, 10, finderW - 36, 60), finderRect, prefix + "/title-and-close-instructions", ref results, ref screen);
            CheckGlyphs(pixels, finder, finderW, finderH, new Rectangle(22, 90, finderW - 100, 54), finderRect, prefix + "/nearest-name-metres-and-action", ref results, ref screen);
            CheckGlyphs(pixels, finder, finderW, finderH, new Rectangle(20, finderH - 55, finderW - 40, 45), finderRect, prefix + "/direction-or-guest-footer", ref results, ref screen);
            // Compares each adjacent pair of rows by squared 3D distance; an empty list or a
            // single row passes.
            RecordCheck(rows.Zip(rows.Skip(1), (VehicleFinderRow h, VehicleFinderRow i) => Vector3.DistanceSquared(sim.Player.Position, h.Position) <= Vector3.DistanceSquared(sim.Player.Position, i.Position)).All((bool x) => x), prefix + "/nearest-first-full-3d-distance", ref results);
            RecordCheck(compactRows > 0 && compactRows <= rows.Count, prefix + "/compact-rows=" + compactRows, ref results);
        }

        /// <summary>
        /// Checks the flight landing hint in state 'state'. The hint must have exactly two lines:
        /// the first holds the vehicle's exit instruction and the second mentions "C camera". In
        /// "landed" the first line must carry the exit label; in any other state it must say "Land
        /// eerst" and not carry the label. A captured frame then confirms that the hint is on
        /// screen, clears the selected-item badge and shows both text rows.
        /// </summary>
        internal void CheckLandingHint(string state, ref CheckResults results, ref VehicleFinderScene scene, ref VehicleFinderScreen screen, ref VehicleFinderSetup setup, ref VehicleFinderFlight flight, ref VehicleFinderLabels labels)
        {
            RefreshHint();
            string[] lines = sim.InteractHint.Split('\n');
            RecordCheck(lines.Length == 2 && lines[0].Contains(sim.VehicleExitInstruction(flight.flyingVehicle)) && lines[1].Contains("C camera"), labels.flightPrefix + "/" + state + "/actual-two-line-instructions", ref results);
            RecordCheck((state == "landed") ? lines[0].Contains("X = veilig uitstappen") : (lines[0].Contains("Land eerst") && !lines[0].Contains("X = veilig uitstappen")), labels.flightPrefix + "/" + state + "/exit-label-matches-state", ref results);
            // Saved as, for example, "p2-boat-flying-landing-hint.png" when players is 2.
            byte[] pixels = CaptureFrame("p" + setup.players + "-" + labels.vehicleName + "-" + state + "-landing-hint", true, ref scene, ref screen);
            ValueTuple<float, float, float, float> lastInteractHintRectNdc = scene.renderer.LastInteractHintRectNdc;
            RecordCheck(OnScreen(lastInteractHintRectNdc) && !HudRectsOverlap(lastInteractHintRectNdc, WorldRenderer.SelectedItemHudRect(selectedW, selectedH, viewportW, viewportH)), labels.flightPrefix + "/" + state + "/hint-on-screen-clears-selected-item", ref results);
            // The top rows 3 to 39 and the lower rows 43 to 76 of the 900x80 hint image are
            // checked separately.
            CheckGlyphs(pixels, interaction, 900, 80, new Rectangle(18, 3, 864, 37), lastInteractHintRectNdc, labels.flightPrefix + "/" + state + "/visible-altitude-and-exit-instruction", ref results, ref screen);
            CheckGlyphs(pixels, interaction, 900, 80, new Rectangle(18, 43, 864, 34), lastInteractHintRectNdc, labels.flightPrefix + "/" + state + "/visible-descent-stop-and-camera-controls", ref results, ref screen);
        }

        /// <summary>
        /// Uses exact vector equality, so it only matches a row placed exactly 3 units along +X
        /// from origin.
        /// </summary>
        internal bool IsAlternateBesideOrigin(VehicleFinderRow r)
        {
            return r.AlternateVehicle && r.Position == origin + new Vector3(3f, 0f, 0f);
        }

        internal bool IsAlternateInUse(VehicleFinderRow r)
        {
            // Matches the instruction text exactly; any change to that wording makes this return
            // false.
            return r.AlternateVehicle && r.Occupied && VehicleFinderRowInstruction(sim, r, boardable: false) == "Andere boot in gebruik · wacht tot het vrij is";
        }
    }

    /// <summary>
    /// Evaluates whether a row can be boarded, given the selected row index and the full row list.
    /// </summary>
    private sealed class BoardableRowFilter
    {
        public int selected;

        public List<VehicleFinderRow> rows;

        public VehicleFinderProbe probe;

        internal bool IsBoardable(VehicleFinderRow row)
        {
            return VehicleFinderRowBoardable(probe.sim, row, selected, rows);
        }
    }

    private sealed class TownBuildingScope
    {
        public BrickRealTownPlan.Building[] plan;

        public int b;

        internal bool ModelStartsWith(string p)
        {
            // Ordinal prefix test on the model name of building b in the plan.
            return plan[b].Model.StartsWith(p, StringComparison.Ordinal);
        }
    }

    private sealed class TownVehicleScope
    {
        public int v;

        public TownBuildingScope buildingScope;

        /// <summary>
        /// Matches a car that belongs to the scoped building index and has vehicle index v.
        /// </summary>
        internal bool IsCar(RealTownCar c)
        {
            return c.Building == buildingScope.b && c.Vehicle == v;
        }
    }

    private sealed partial class WorldBackupClicks
    {
        public Simulation sim;

        public Settings settings;

        public WorldBackupInfo chosen;

        public WorldBackupSession session;

        public WorldRenderer renderer;

        public List<WorldBackupInfo> fixtures;

        public Action selectChosenOnFirstPage;

        public Action requestChosenRestore;

        public Action showSecondPage;

        public Action selectFirstFixtureOnSecondPage;

        public Action selectChosenAsLanHost;

        public Action selectChosenAsLanGuest;

        public Action showFirstPage;

        /// <summary>
        /// Builds the pause image for the current simulation state; the image and its size are
        /// discarded.
        /// </summary>
        internal void RebuildPauseImage()
        {
            BuildPauseImage(sim, PauseWidth, PauseHeight(sim), out var _, out var _);
        }

        /// <summary>
        /// Presses the first active button whose label matches exactly. It returns false when no
        /// button set is active or no label matches, and true after invoking the button.
        /// </summary>
        internal bool ClickLabel(string label)
        {
            if (!UiRouter.TryGetActiveButtons(sim, out var buttons, out var _, out var _))
            {
                return false;
            }

            UiButton uiButton = buttons.FirstOrDefault((UiButton candidate) => candidate.Label == label);
            if (uiButton == null)
            {
                return false;
            }

            UiRouter.InvokeButton(sim, settings, uiButton);
            return true;
        }

        internal bool IsChosenRow(UiButton button)
        {
            // A row belongs to the chosen backup when its label starts with that backup's date
            // text, compared ordinally.
            return button.Label.StartsWith(WorldBackupDate(chosen), StringComparison.Ordinal);
        }
    }
}
