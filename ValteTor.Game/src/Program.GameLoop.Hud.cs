/*
 * Once a frame, UpdateHud runs a series of updaters that rebuild the HUD pictures and hand them to
 * the renderer. Each updater compares the simulation's current values with copies it kept at its
 * last draw and builds a new picture only when one differs, or on its own timer for values that
 * drift, such as distances, countdowns and list contents. UpdateOverlay paints the one open screen
 * and turns the focused button into normalized device coordinates for the renderer. PlaySounds
 * does the same kind of comparison for audio: it plays a sound for each counter that grew since
 * the last call, then records the counters again.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class GameLoop
    {
        /// <summary>
        /// The screen that was open on the previous UpdateOverlay call; when it differs from the
        /// current one, the screen has just opened and is painted at once.
        /// </summary>
        private ScreenId lastOverlayScreen;
        /// <summary>
        /// Seconds since the open screen was last painted; it is reset on every paint, and reaching
        /// 0.5 forces a repaint.
        /// </summary>
        private double overlayClock;
        /// <summary>
        /// Hash of the interact hint text and the cake and fruit prompt texts at the last draw of
        /// the hint picture.
        /// </summary>
        private int lastHintSignature;

        /// <summary>
        /// Rebuilds the HUD pictures that changed since the last frame and the picture of the open
        /// screen. Every picture is cached: it is drawn again only when what it shows changed.
        /// </summary>
        private void UpdateHud(float dt)
        {
            KitUpdateHud(rend, sim, settings);
            UpdateActivityHud(sim, rend, previousActivityHud);
            UpdateSelectedItems();
            UpdateSplitLabels(dt);
            UpdateScore();
            UpdateCraftFx();
            UpdateMessage();
            UpdateInteractHint();
            UpdateCompassAndTrackers(dt);
            UpdateVehicleFinder();
            UpdateOverlay(dt);
            // Every 600th frame the tip moves on, and the modulo wraps it back to the first tip;
            // with 5 tips the index runs 3, 4, 0.
            if (frame % 600 == 0) tipIndex = (tipIndex + 1) % tips.Length;
        }

        private void UpdateSelectedItems()
        {
            // With two or more local players each viewport gets half the surface height, so the
            // compact layout follows the height of one viewport rather than the whole window.
            int viewportH = sim.LocalPlayers >= 2 ? surf.Height / 2 : surf.Height;
            bool compact = WorldRenderer.LogicalUiHeight(viewportH) < 800f;
            // The clamp always draws player 1, even when LocalPlayers is 0, and never goes past
            // player 4.
            for (int player = 1; player <= Math.Clamp(sim.LocalPlayers, 1, 4); player++)
            {
                // Player 1, and any value not matched, reads the main HotbarIndex.
                int index = player switch { 2 => sim.HotbarIndex2, 3 => sim.HotbarIndex3, 4 => sim.HotbarIndex4, _ => sim.HotbarIndex };
                var cake = sim.CakeCarryBlockForLocal(player);
                bool cakePending = sim.CakeCarryAwaitingHost(player);
                // Only player 1 has a crafted item. Other players always store -1 and 0, so a
                // crafted change never triggers a rebuild for them.
                int crafted = player == 1 ? sim.SelectedCraftedId : -1;
                int craftedCount = player == 1 ? sim.SelectedCraftedCount : 0;
                var part = sim.GetPartSelection(player);
                var prefab = sim.SelectedBrickPrefab(player);
                var townSet = sim.SelectedTownSet(player);
                // The picture follows the chosen item, the world's kind of bricks, the room it
                // has, the brick part, model or town set chosen inside one slot, a carried cake
                // and a crafted item.
                if (selectedHudIndices[player] == index && selectedHudEditions[player] == sim.Edition
                    && selectedHudCompactModes[player] == compact && selectedHudCakeStates[player] == cake
                    && selectedHudCakePendingStates[player] == cakePending && selectedHudCraftedStates[player] == crafted
                    && selectedHudCraftedCounts[player] == craftedCount && selectedHudPartStates[player] == part
                    && selectedHudPrefabStates[player] == prefab && selectedHudTownSetStates[player] == townSet) continue;
                // Every key is stored before the build, even when the build returns null. A null
                // picture is therefore not retried until one of the keys changes.
                selectedHudIndices[player] = index;
                selectedHudEditions[player] = sim.Edition;
                selectedHudCompactModes[player] = compact;
                selectedHudCakeStates[player] = cake;
                selectedHudCakePendingStates[player] = cakePending;
                selectedHudCraftedStates[player] = crafted;
                selectedHudCraftedCounts[player] = craftedCount;
                selectedHudPartStates[player] = part;
                selectedHudPrefabStates[player] = prefab;
                selectedHudTownSetStates[player] = townSet;
                var image = BuildPlayerSelectedItemHudImage(sim, PlaceableRegistry.All[index], index, player, out int w, out int h, compact);
                // A null picture leaves the renderer's previous picture for this player in place.
                if (image != null) rend.SetSelectedItemImage(player, image, w, h);
            }
        }

        private void UpdateScore()
        {
            // The small score picture is rebuilt only when the score changes. Resetting
            // scoreFrameC restarts the pop animation of the large badge.
            if (sim.Score != lastScoreShown)
            {
                lastScoreShown = sim.Score;
                scoreFrameC = 0;
                rend.SetCompactScoreImage(BuildCompactScoreImage(sim.Score, out int cw, out int ch), cw, ch);
            }
            // A new score glows and pops for half a second; after that the badge stands still.
            if (scoreBuiltOnce && scoreFrameC > 30) return;
            // The glow falls linearly from 1 at frame 0 to 0 at frame 30; at frame 15 it is 0.5.
            // The first call always builds a badge, because scoreBuiltOnce is still false.
            float glow = Math.Max(0f, 1f - scoreFrameC / 30f);
            var badge = BuildScoreBadgeImage(sim.Score, glow, scoreFrameC, 360, 120, out int w, out int h);
            rend.SetScoreImage(badge, w, h);
            scoreBuiltOnce = true;
            // Frames 0 to 30 each build a badge. The counter then stays at 31, because the early
            // return above comes before this increment.
            scoreFrameC++;
        }

        private void UpdateCraftFx()
        {
            // The version number changes with each new craft effect, so crafting the same result
            // twice still redraws it.
            if (sim.CraftFxVersion != lastCraftFxVersion)
            {
                lastCraftFxVersion = sim.CraftFxVersion;
                if (sim.CraftFxVisible)
                {
                    var image = BuildCraftFxImage(sim.CraftFxIngredientA, sim.CraftFxIngredientB, sim.CraftFxResult,
                        sim.CraftFxBrandNew, sim.CraftFxFailed, 640, 200, out int w, out int h);
                    rend.SetCraftFxImage(image, w, h);
                    // Here a value of 0 or more only marks that an effect picture is showing, and
                    // -1 marks that none is. Hiding follows sim.CraftFxVisible, not this time.
                    craftFxShownUntil = totalElapsed + sim.CraftFxTime;
                }
            }
            // The picture is cleared once, when the simulation hides the effect; setting the
            // marker to -1 stops the clear from repeating every frame.
            if (craftFxShownUntil >= 0 && !sim.CraftFxVisible)
            {
                rend.ClearCraftFxImage();
                craftFxShownUntil = -1;
            }
        }

        private void UpdateMessage()
        {
            if (sim.LastCraftVersion != lastCraftMsgVersion)
            {
                lastCraftMsgVersion = sim.LastCraftVersion;
                if (sim.LastCraftVisible)
                {
                    // Whether the toast sits above an open modal screen is decided when the toast
                    // is built; a screen that opens later does not move it.
                    rend.SetMessageImage(BuildMessageToastImage(sim.LastCraft, out int w, out int h), w, h, UiRouter.MessageAboveModal(sim));
                    msgShownUntil = totalElapsed + Simulation.LastCraftVisibleSeconds;
                }
            }
            // As with the craft effect, the toast is cleared once, when the simulation hides it,
            // and msgShownUntil only marks that a toast is up.
            if (msgShownUntil >= 0 && !sim.LastCraftVisible)
            {
                rend.ClearMessageImage();
                msgShownUntil = -1;
            }
        }

        private void UpdateInteractHint()
        {
            // All the labels are gathered every frame but only compared; the picture is built only
            // when one of them, the hint version or the boat prompt differs.
            string boarding = BoardableVehicleLabel(sim);
            string figure = NearbyFigureActionLabel(sim, 1);
            string circuit = CircuitSettingsHintLabel(sim);
            string cake = CakeContextHintLabel(sim);
            string fruit = FruitContextHintLabel(sim);
            var rocket = PrimaryRocketDestination(sim);
            bool boat = sim.CanBoardBoatNow;
            // The cake and fruit prompts count down on their own, so they are compared with the text.
            int signature = HashCode.Combine(sim.InteractHint, cake, fruit);
            if (signature == lastHintSignature && lastInteractHintVersion == sim.InteractHintVersion
                && boat == lastBoatPromptVisible && boarding == lastBoardingVehicleLabel && figure == lastFigureActionLabel
                && circuit == lastCircuitSettingsLabel && Nullable.Equals(rocket, lastRocketDestinationButtons)) return;
            lastHintSignature = signature;
            lastInteractHintVersion = sim.InteractHintVersion;
            lastBoatPromptVisible = boat;
            lastBoardingVehicleLabel = boarding;
            lastFigureActionLabel = figure;
            lastCircuitSettingsLabel = circuit;
            lastRocketDestinationButtons = rocket;
            var image = BuildInteractHintImage(sim.InteractHint, 900, 80, out int w, out int h, boat,
                sim.AnyMiniGameActive || sim.Player.Swimming, boarding, figure, circuit, cake, fruit, rocket);
            rend.SetInteractHintImage(image, w, h);
        }

        private void UpdateCompassAndTrackers(float dt)
        {
            // The two quest trackers redraw on a fixed one-second timer, whether or not anything
            // changed. The clock is set back to 0 rather than reduced by one second, so leftover
            // time is dropped.
            questHudClock += dt;
            if (questHudClock >= 1.0)
            {
                questHudClock = 0;
                rend.SetQuestTrackerImage(BuildQuestsTrackerImage(sim, 460, QuestTrackerHeight(sim), out int qw, out int qh), qw, qh);
                rend.SetCompactQuestTrackerImage(BuildCompactQuestTrackerImage(sim, out qw, out qh), qw, qh);
            }
            collectionHudClock += dt;
            // The collection hint and the compass are checked at most every half second, except
            // that a new treasure pickup forces an immediate check.
            if (collectionHudClock < 0.5 && sim.TreasurePickups == prevTreasurePickups) return;
            collectionHudClock = 0;
            prevTreasurePickups = sim.TreasurePickups;
            var hint = BuildCollectionHintImage(sim, out int hw, out int hh);
            if (hint != null) rend.SetCollectionHintImage(hint, hw, hh);
            string name;
            int meters;
            string instruction = null;
            // A figure target takes over the compass spot with its own navigation picture. The
            // name and meters cache is not touched in that case, so after the figure target ends,
            // the compass is compared with the values from before it began.
            if (sim.HasFigureTarget)
            {
                rend.SetCompassStatusImage(BuildFigureNavigationImage(sim, out int fw, out int fh), fw, fh);
                return;
            }
            if (sim.HasAlbumTreasureTarget)
            {
                name = sim.AlbumTreasureTargetName;
                meters = sim.AlbumTreasureTargetMeters;
                instruction = sim.AlbumTreasureTargetInstruction;
            }
            else
            {
                name = sim.ActiveArrowLabel;
                // The distance is rounded to whole meters, so 12.6 m shows as 13. With no waypoint
                // it is -1, which the check below treats as nothing to show.
                meters = sim.Waypoint is Vector3 target ? (int)MathF.Round(Vector3.Distance(target, sim.Player.Position)) : -1;
            }
            // Redrawn only when the target, its distance or its instruction changed.
            if (name == lastCompassHudName && meters == lastCompassHudMeters && instruction == lastCompassHudInstruction) return;
            lastCompassHudName = name;
            lastCompassHudMeters = meters;
            lastCompassHudInstruction = instruction;
            // The cache is updated before this check, so an empty name or a missing distance is
            // not rechecked every tick. The old compass picture stays on screen.
            if (string.IsNullOrEmpty(name) || meters < 0) return;
            var compass = BuildCompassStatusImage(name, meters, out int cw, out int ch, instruction);
            if (compass != null) rend.SetCompassStatusImage(compass, cw, ch);
        }

        /// <summary>
        /// The labels of players 2 to 4 name their own keys for what they do now: rebuilt when a
        /// split player takes or leaves a vehicle or changes posture or cake, and four times a
        /// second while one steers (speed, height and distance move).
        /// </summary>
        private void UpdateSplitLabels(float dt)
        {
            // With a single local player there are no split labels to keep.
            if (sim.LocalPlayers < 2) return;
            splitVehicleHudClock += dt;
            // Each vehicle's split driver fills a 3-bit field: plane in bits 0–2, boat in bits
            // 3–5, train in bits 6–8, helicopter in bits 9–11, rocket in bits 12–14 and balloon
            // from bit 15. Player 3 driving the boat adds 3 << 3 = 24. Shift binds tighter than |,
            // so no brackets are needed.
            int owners = sim.PlaneSplitDriver | sim.BoatSplitDriver << 3 | sim.TrainSplitDriver << 6 | sim.HeliSplitDriver << 9
                | sim.RocketSplitDriver << 12 | sim.BalloonSplitDriver << 15;
            for (int player = 2; player <= 4 && sim.Planetary != null; player++)
                if (sim.Planetary.Actor(player).Mounted) owners |= 1 << (16 + player);
            int posture = SplitPostureHudState(sim);
            // A change in owners or posture always rebuilds the labels. With no one driving
            // (owners 0), no timer runs. While anyone drives, the labels also rebuild every 0.25
            // s.
            if (owners == lastSplitVehicleOwners && posture == lastSplitPostureHudState
                && (owners == 0 || splitVehicleHudClock < 0.25)) return;
            splitVehicleHudClock = 0;
            lastSplitVehicleOwners = owners;
            lastSplitPostureHudState = posture;
            // All three labels are rebuilt, including those of players who are not playing when
            // only two local players are active.
            for (int player = 2; player <= 4; player++)
                rend.SetSplitLabelImage(player, BuildSplitLabelImage(player, out int w, out int h, sim), w, h);
        }

        private void UpdateVehicleFinder()
        {
            // The finder toggle button is rebuilt only when the finder opens or closes, or when
            // the number of local players changes.
            if (vehicleButtonFinderOpen != sim.VehicleFinderOpen || vehicleButtonLocalPlayers != sim.LocalPlayers)
            {
                vehicleButtonFinderOpen = sim.VehicleFinderOpen;
                vehicleButtonLocalPlayers = sim.LocalPlayers;
                rend.SetVehicleFinderButtonImage(BuildVehicleFinderToggleImage(sim.VehicleFinderOpen, sim.LocalPlayers, out int bw, out int bh), bw, bh);
            }
            if (!menuBtnBuiltOnce || menuBtnPointerMode != sim.PointerMode)
            {
                menuBtnBuiltOnce = true;
                menuBtnPointerMode = sim.PointerMode;
                // The menu button's place holds the top bar from hud.json (KitUpdateHud).
                rend.SetResumeButtonImage(BuildHudButtonImage("▶ Doorgaan", null, true, 200, 52, out int mw, out int mh), mw, mh);
            }
            // While the finder is closed, its picture is cleared only on the frame it closes, when
            // vfWasOpen is still true.
            if (!sim.VehicleFinderOpen)
            {
                if (vfWasOpen) rend.ClearVehicleFinderImage();
                vfWasOpen = false;
                return;
            }
            // Open: the bearings and distances move with the player, four times a second.
            if (vfWasOpen && ++vfFrameC < 15) return;
            vfFrameC = 0;
            vfWasOpen = true;
            rend.SetVehicleFinderImage(BuildVehicleFinderImage(sim, out int fw, out int fh), fw, fh);
        }

        /// <summary>
        /// The open screen's picture: drawn when the screen opens, when it says it changed, and
        /// twice a second while it stays open (lists with distances and LAN status move on their
        /// own). The focused button is handed to the renderer for its frame.
        /// </summary>
        private void UpdateOverlay(float dt)
        {
            var screen = UiRouter.Active(sim);
            overlayClock += dt;
            // Fresh must be computed before lastOverlayScreen is overwritten, or a screen would
            // never count as newly opened.
            bool fresh = screen != lastOverlayScreen;
            lastOverlayScreen = screen;
            if (screen == ScreenId.None)
            {
                // With no screen open, the focus rectangle is emptied so the renderer draws no
                // focus frame. overlayClock keeps running, but the next screen paints anyway
                // because it is fresh.
                sim.HoveredButtonRectNdc = default;
                return;
            }
            // PaintOverlay clears the painted screen's dirty flag, so a flag set by the simulation
            // causes one repaint.
            if (fresh || ScreenDirty(sim, screen) || overlayClock >= 0.5)
            {
                overlayClock = 0;
                PaintOverlay(screen);
            }
            // The rectangle is emptied every frame before it is worked out again, so losing focus
            // or a failed button pick leaves no stale frame.
            sim.HoveredButtonRectNdc = default;
            if (menuNavigation.FocusIndex >= 0 && PickActiveScreenButtons(sim, out var buttons, out int imgW, out int imgH)
                && menuNavigation.FocusIndex < buttons.Count)
            {
                var bounds = MenuScreenBounds(screen, imgW, imgH, surf.Width, surf.Height);
                var rect = buttons[menuNavigation.FocusIndex].Rect;
                // The button's pixel rectangle in the screen picture is scaled into surface
                // pixels. With a 1000-pixel-wide picture shown 500 pixels wide at left 100,
                // rect.Left 200 gives x0 = 100 + 200 × 500 / 1000 = 200.
                float x0 = bounds.Left + (float)rect.Left * bounds.Width / imgW, x1 = bounds.Left + (float)rect.Right * bounds.Width / imgW;
                float y0 = bounds.Top + (float)rect.Top * bounds.Height / imgH, y1 = bounds.Top + (float)rect.Bottom * bounds.Height / imgH;
                // Pixels map to the range -1..1. Y is flipped so the top of the surface is +1,
                // which is why y1, the button's bottom edge, gives the lower value. The tuple is
                // (left, bottom, right, top). On an 800-pixel-wide surface, x0 = 200 becomes -0.5.
                sim.HoveredButtonRectNdc = (x0 / surf.Width * 2f - 1f, 1f - y1 / surf.Height * 2f, x1 / surf.Width * 2f - 1f, 1f - y0 / surf.Height * 2f);
            }
        }

        /// <summary>
        /// Screens without a dirty flag always return false; they repaint only when opened and on
        /// the half-second timer.
        /// </summary>
        private static bool ScreenDirty(Simulation s, ScreenId screen) => screen switch
        {
            ScreenId.Welcome => s.WelcomeDirty,
            ScreenId.Pause => s.PauseDirty,
            ScreenId.PhotoGallery => s.PhotoGalleryDirty,
            ScreenId.BlockBook => s.BlockBookDirty,
            ScreenId.AdventureBook => s.AdventureBookDirty,
            ScreenId.LanLobby => s.LanLobbyDirty,
            ScreenId.Games => s.GamesDirty,
            ScreenId.Achievements => s.AchievementsDirty,
            ScreenId.Stats => s.StatsDirty,
            ScreenId.Quests => s.QuestsDirty,
            ScreenId.Bestiary => s.BestiaryDirty,
            ScreenId.Collection => s.CollectionDirty,
            ScreenId.Recipes => s.RecipesDirty,
            ScreenId.Settings => s.SettingsDirty,
            ScreenId.CircuitSettings => s.CircuitSettingsDirty,
            ScreenId.Help => s.HelpDirty,
            ScreenId.CraftPicker => s.CraftPickerDirty,
            ScreenId.Chest => s.ChestDirty,
            ScreenId.CharacterEditor => s.CharacterEditorDirty,
            ScreenId.Diary => s.DiaryDirty,
            ScreenId.Chat => s.ChatDirty,
            _ => false,
        };

        /// <summary>
        /// Each case builds the picture at a fixed or computed size, hands it to the renderer with
        /// the size the builder reports, and clears that screen's dirty flag. A screen not listed
        /// paints nothing.
        /// </summary>
        private void PaintOverlay(ScreenId screen)
        {
            int w, h;
            switch (screen)
            {
                case ScreenId.Welcome:
                    rend.SetWelcomeImage(BuildWelcomeImage(sim.WelcomePage, 1100, WelcomeHeight(), out w, out h, sim), w, h);
                    sim.WelcomeDirty = false; break;
                case ScreenId.Pause:
                    rend.SetPauseImage(BuildPauseImage(sim, PauseWidth, PauseHeight(sim), out w, out h), w, h);
                    sim.PauseDirty = false; break;
                case ScreenId.PhotoGallery:
                    rend.SetPhotoGalleryImage(BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out w, out h, null, sim.PhotoPage, sim), w, h);
                    sim.PhotoGalleryDirty = false; break;
                case ScreenId.BlockBook:
                    rend.SetBlockBookImage(BuildBlockBookImage(sim, 1100, BlockBookHeight(), out w, out h), w, h);
                    sim.BlockBookDirty = false; break;
                case ScreenId.AdventureBook:
                    rend.SetAdventureBookImage(BuildAdventureBookImage(sim, AdventureBookWidth, AdventureBookHeight(), out w, out h), w, h);
                    sim.AdventureBookDirty = false; break;
                case ScreenId.LanLobby:
                    rend.SetLanLobbyImage(BuildLanLobbyImage(sim, LanLobbyWidth, LanLobbyHeight(sim), out w, out h), w, h);
                    sim.LanLobbyDirty = false; break;
                case ScreenId.Games:
                    rend.SetGamesImage(BuildGamesImage(sim, 1000, GamesHeight(), out w, out h), w, h);
                    sim.GamesDirty = false; break;
                case ScreenId.Achievements:
                    rend.SetAchievementsImage(BuildAchievementsImage(sim, 1100, AchievementsHeight(1100), out w, out h), w, h);
                    sim.AchievementsDirty = false; break;
                case ScreenId.Stats:
                    rend.SetStatsImage(BuildStatsImage(sim, ProgressWidth, ProgressHeight, out w, out h), w, h);
                    sim.StatsDirty = false; break;
                case ScreenId.Quests:
                    rend.SetQuestsImage(BuildQuestsImage(sim, 1100, QuestsHeight(sim), out w, out h), w, h);
                    sim.QuestsDirty = false; break;
                case ScreenId.Bestiary:
                    rend.SetBestiaryImage(BuildBestiaryImage(sim, BestiaryWidth, BestiaryHeight(sim, BestiaryWidth), out w, out h), w, h);
                    sim.BestiaryDirty = false; break;
                case ScreenId.Collection:
                    rend.SetCollectionImage(BuildCollectionImage(sim, 1010, CollectionHeight(1010), out w, out h), w, h);
                    sim.CollectionDirty = false; break;
                case ScreenId.Recipes:
                    rend.SetRecipesImage(BuildRecipesImage(sim, 1200, RecipesHeight(), out w, out h), w, h);
                    sim.RecipesDirty = false; break;
                case ScreenId.Settings:
                    rend.SetSettingsImage(BuildSettingsImage(sim, currentSeed, settings, SettingsWidth, SettingsHeight(sim), out w, out h), w, h);
                    sim.SettingsDirty = false; break;
                case ScreenId.CircuitSettings:
                    rend.SetCircuitSettingsImage(BuildCircuitSettingsImage(sim, CircuitSettingsWidth, CircuitSettingsHeight, out w, out h), w, h);
                    sim.CircuitSettingsDirty = false; break;
                case ScreenId.Help:
                    rend.SetHelpImage(BuildHelpImage(sim.HelpPage, HelpWidth, HelpHeight(sim.HelpPage), out w, out h, sim), w, h);
                    sim.HelpDirty = false; break;
                case ScreenId.CraftPicker:
                    rend.SetCraftPickerImage(BuildCraftPickerImage(sim, 1100, CraftPickerHeight(sim), out w, out h), w, h);
                    sim.CraftPickerDirty = false; break;
                case ScreenId.Chest:
                    rend.SetChestImage(BuildChestImage(sim, 1100, ChestHeight(), out w, out h), w, h);
                    sim.ChestDirty = false; break;
                case ScreenId.CharacterEditor:
                    rend.SetCharacterEditorImage(BuildCharacterEditorImage(sim, CharacterEditorWidth, CharacterEditorHeight(sim), out w, out h), w, h);
                    sim.CharacterEditorDirty = false; break;
                case ScreenId.Diary:
                    rend.SetDiaryImage(BuildDiaryImage(sim, 1000, DiaryHeight(sim), out w, out h), w, h);
                    sim.DiaryDirty = false; break;
                case ScreenId.Chat:
                    rend.SetChatImage(BuildChatImage(sim, 1000, ChatHeight(sim), out w, out h), w, h);
                    sim.ChatDirty = false; break;
            }
        }

        /// <summary>A sound for each thing that happened in this frame, and the music.</summary>
        private void PlaySounds(float dt)
        {
            // The previous values below are recorded even without audio, so events from a silent
            // stretch are not played later when audio becomes available.
            if (audio != null && audio.Available) PlayEventSounds(dt);
            prevHotbar = sim.HotbarIndex; prevPlace = sim.PlaceCount; prevBreak = sim.BreakCount; prevCraft = sim.CraftCount;
            prevStars = sim.Stars; prevSnow = sim.SnowballsThrown; prevFish = sim.FishCaught; prevHouses = sim.HousesBuilt;
            prevFly = sim.Player.Flying; prevFanfares = sim.FanfareEvents; prevDoubleJumps = sim.DoubleJumpEvents;
            prevBombTicks = sim.BombTicks; prevFootsteps = sim.FootstepTicks; prevWaterChanges = sim.WaterStateChanges;
            prevSnowImpacts = sim.SnowballImpacts; prevSpringBounces = sim.SpringpadBounces; prevNoteHits = sim.NoteHits;
        }

        private void PlayEventSounds(float dt)
        {
            audio.Muted = !sim.SoundEnabled;
            // The music counts as night when Day is below 0.23 or above 0.77.
            audio.IsNight = sim.Time.Day < 0.23f || sim.Time.Day > 0.77f;
            audio.TickMusic(dt, sim.MusicEnabled);
            // Counters are compared with >, so each kind plays at most one sound per frame however
            // many events happened, and a counter that falls plays nothing. The hotbar uses !=, so
            // any slot change blips.
            if (sim.HotbarIndex != prevHotbar) audio.Blip(660f, 0.03f, 0.08f);
            if (sim.PlaceCount > prevPlace) audio.Blip(330f, 0.06f);
            if (sim.BreakCount > prevBreak) audio.Blip(180f, 0.07f);
            if (sim.CraftCount > prevCraft) audio.Sweep(440f, 880f);
            if (sim.Stars > prevStars) audio.Blip(988f, 0.12f);
            if (sim.SnowballsThrown > prevSnow) audio.Sweep(600f, 300f, 0.12f);
            if (sim.FishCaught > prevFish) audio.Sweep(300f, 700f);
            if (sim.HousesBuilt > prevHouses || sim.FanfareEvents > prevFanfares) audio.Fanfare();
            // Taking off sweeps up from 400 to 800 Hz, and landing sweeps down from 700 to 350 Hz.
            if (sim.Player.Flying != prevFly) audio.Sweep(sim.Player.Flying ? 400f : 700f, sim.Player.Flying ? 800f : 350f, 0.2f);
            if (sim.DoubleJumpEvents > prevDoubleJumps) audio.Sweep(500f, 1000f, 0.15f);
            if (sim.BombTicks > prevBombTicks) audio.Blip(880f, 0.04f);
            if (sim.FootstepTicks > prevFootsteps) audio.Blip(110f, 0.03f, 0.06f);
            if (sim.WaterStateChanges > prevWaterChanges) audio.Sweep(250f, 150f, 0.15f);
            if (sim.SnowballImpacts > prevSnowImpacts) audio.Blip(700f, 0.03f);
            if (sim.SpringpadBounces > prevSpringBounces) audio.Sweep(300f, 900f, 0.2f);
            // A note hit plays at the note's own frequency and is skipped when no positive
            // frequency was recorded.
            if (sim.NoteHits > prevNoteHits && sim.LastNoteHz > 0) audio.Blip(sim.LastNoteHz, 0.25f);
        }
    }
}
