/*
 * Builds the browser UI snapshot for one local player from the simulation engine in `_engine`,
 * which must already be set. Book sections can be reused from a cached `BrowserUi`: figure series,
 * quest catalogue, recipes, districts, treasures, chapters, achievements, animals and stats.
 * Quests, figures, the map and mini-game state are always read fresh. `CurrentBrowserMenu` decides
 * which menu is open, and that choice decides which map targets and recipes get built.
 * `BrowserKeys` rewrites a lane's key names in core texts to player 1's keys, and `BrowserHint`
 * caches that rewrite in three fields. `CaptureArcadeStatus` and `CaptureCircuit` turn arcade
 * round state and circuit settings into records.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValteTor.Core;
using static ValteTor.Core.Models;
using static ValteTor.Core.Simulation;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Passing null for books rebuilds every book section from the simulation. Otherwise those
    /// sections come from the cached snapshot, and the animal book is passed through
    /// `KeepAnimalBookNames`.
    /// </summary>
    private BrowserUi BuildUiWithCachedBooks(int local, BrowserUi? books)
    {
        var sim = _engine!;
        // Counts the active local player slots 1 to 4. Two or more active slots count as
        // multiplayer.
        bool multiplayer = Enumerable.Range(1, 4).Count(sim.IsLocalPlayerActive) >= 2;
        // Chess is listed only when the world has a chess venue.
        BrowserGame[] games = BrowserGames
            .Where(g => g.Id != "chess" || sim.HasChessVenue)
            .Select(g =>
            {
                bool soloOnly = g.Id is "tag" or "hide" or "race" or "switches" or "build";
                bool singlePlayerOnly = g.Id is "lane-runner" or "kart-time-trial";
                bool boardGame = g.Id is "draughts" or "four-in-row";
                bool garden = GardenVenuePlan.IsGardenId(g.Id);
                // The checks run in order: garden, board game, single-player arcade, then the
                // rest. Ids in `soloOnly` can start only when multiplayer is true, and every other
                // id can always start. For example, "tag" with one active slot is not startable
                // and gets the "minstens twee spelers" reason.
                bool startable = garden ? sim.CanStartGardenGame
                    : boardGame ? sim.CanStartBoardGame
                    : singlePlayerOnly ? sim.CanStartArcade
                    : !soloOnly || multiplayer;
                // Rules text for a garden game is sent only while that game is active or while the
                // games menu is open. Non-garden games always carry their rules.
                bool showingRules = !garden || sim.ActiveMiniGameId == g.Id || CurrentBrowserMenu() == "games";
                return new BrowserGame(g.Id, g.Name, showingRules ? Simulation.MiniGameRules(g.Id) : "",
                sim.ActiveMiniGameId == g.Id, startable,
                startable ? "" : garden ? "Dit spel speel je in de LEGO-stad, tegen de computer of samen op één computer of in een online kamer; niet via een Windows-LAN."
                    : boardGame ? "De bordspellen speel je tegen de computer met één speler in de LEGO-stad, buiten samen online."
                    : singlePlayerOnly ? "Deze arcadegames speel je met één lokale speler. Verlaat LAN en kies 1 speler voor je start." : "Dit spel heeft minstens twee spelers nodig.",
                sim.ActiveMiniGameId == g.Id ? sim.MiniGameProgressForLocal(local) : "",
                sim.ActiveMiniGameId == g.Id ? BrowserKeys(sim.MiniGameInstructionForLocal(local), local) : "",
                sim.CanManageActiveMiniGame);
            }).ToArray();
        // The games, map and activities menus use the action targets; any other menu uses points
        // of interest. These targets are remembered for the player before the map markers are
        // captured from them.
        var actionTargets = CurrentBrowserMenu() is "games" or "map" or "activities"
            ? sim.GetActionTargets(-1)
            : sim.GetPointsOfInterest();
        RememberBrowserMapTargets(local, actionTargets);
        BrowserGoal? mapGoal = CapturePhysicalMapGoal(local);
        BrowserMapMarker[] markers = CaptureBrowserMapMarkers(local, actionTargets);
        // In a shared room with a mini-game running, navigation follows that game's target for
        // this player. That target is null while the player is still in hide-and-seek preparation.
        // Outside a room game, navigation follows the simulation waypoint.
        bool roomGame = SharedRoom && sim.AnyMiniGameActive;
        bool figureHint = sim.HasFigureTarget && !roomGame;
        var navGoal = roomGame
            ? (!sim.HideSeekPreparingForLocal(local) ? sim.MiniGameTargetForLocal(local) : null)
            : sim.Waypoint;
        string goalName = roomGame ? (navGoal.HasValue ? sim.MiniGameLabel : "") : (sim.TryGetActiveActionTarget(out var destination) ? destination.Name : "");
        string action = figureHint ? sim.FigureTargetHint : roomGame ? "" : sim.ActiveActionDisplaySummary();
        string distance = figureHint ? sim.FigureTargetDistanceText : !navGoal.HasValue ? ""
            : $"{MathF.Round(Vector3.Distance(sim.Player.Position, navGoal.Value))} m";
        // The arrow needs the compass and a goal. While a figure hint is shown, it also needs the
        // figure search arrow to be visible.
        bool arrow = sim.CompassEnabled && navGoal.HasValue && (!figureHint || sim.FigureSearchArrowVisible);
        bool distanceVisible = !figureHint || sim.FigureSearchDistanceVisible;
        // Atan2(dx, dz) gives a heading with +Z as 0 and +X as +π/2. The camera yaw is subtracted
        // so the angle is relative to the view.
        float relativeAngle = navGoal.HasValue
            ? MathF.Atan2(navGoal.Value.X - sim.Player.Position.X, navGoal.Value.Z - sim.Player.Position.Z) - sim.Camera.Yaw
            : 0;
        // Wraps the angle into the range -π to π through its sine and cosine. For example, a raw
        // value of 3π/2 becomes -π/2.
        relativeAngle = MathF.Atan2(MathF.Sin(relativeAngle), MathF.Cos(relativeAngle));
        // For each series, found and total give the counter. The series counts as complete when
        // found equals Count.
        var counts = books != null ? books.FigureSeries : FigureCatalog.Series.Select(s => new BrowserFigureSeries((int)s.Series, s.Name, sim.FigureSeriesFoundForLocal(s.Series, local), s.Count, sim.FigureSeriesFoundForLocal(s.Series, local) == s.Count, sim.FigureSeriesBonusGranted(s.Series), sim.SelectedFigureSeries == s.Series)).ToArray();
        int nearFigure = sim.GetNearbyFigureActionIndex(local);
        // There are 38 fixed figure slots, and index i is used directly into `WorldFigureNames`
        // and `WorldFigures`. An action is allowed only once the player has found the figure and
        // the simulation allows it. Otherwise the reason is either the "meet first" text or the
        // simulation's own reason.
        var figures = new BrowserFigure[38];
        for (int i = 0; i < figures.Length; i++)
        {
            var series = FigureCatalog.GetSeriesForFigure(i);
            figures[i] = new(i, (int)series.Series, WorldFigureNames[i], WorldFigures[i].Name, sim.IsFigureFoundForLocal(i, local), sim.FigureEncounterCountForLocal(i, local), sim.FigureHint(i)
                    , i == nearFigure, sim.IsFigureFoundForLocal(i, local) && sim.CanPerformFigureAction(i),
                    !sim.IsFigureFoundForLocal(i, local) ? "Ontmoet dit figuur eerst om de acties op jouw spaarkaart te gebruiken."
                        : sim.FigureActionUnavailableReason(i),
                    [sim.FigureActionLabel(i, 0), sim.FigureActionLabel(i, 1), sim.FigureActionLabel(i, 2)],
                    FigureCatalog.IsDriveable(i));
        }
        // Only quests allowed for the current edition are listed. The hint falls back from the
        // story mission hint to the arrow text (when the quest has a target) and then to the quest
        // title.
        var quests = sim.Quests.Where(q => GameEditionRules.QuestAllowed(sim.Edition, q.Title))
            .Select(q =>
            {
                bool tracked = q.Title == sim.FocusedQuestTitle;
                string hint = sim.StoryMissionHint(q.Title);
                return new BrowserQuest(q.Title, q.Progress, q.Target, q.Reward, q.Done, tracked,
                    hint ?? (sim.QuestTargetForActive(q.Title).HasValue ? "Volg de pijl naar de opdracht."
                        : q.Title));
            })
            .ToArray();
        BrowserQuestChoice[] catalogue;
        if (books != null)
            catalogue = books.QuestCatalogue;
        else
        {
            // At most three unfinished, edition-allowed quests can be active. With activeCount 3,
            // an inactive quest cannot be picked, shows the "drie actieve opdrachten" reason and
            // is marked `CanReplace`. A quest that is already active always stays choosable.
            int activeCount = sim.Quests.Count(q => !q.Done && GameEditionRules.QuestAllowed(sim.Edition, q.Title));
            catalogue = QuestCatalog.Where(q => GameEditionRules.QuestAllowed(sim.Edition, q.Title)).Select(q =>
            {
                bool active = sim.Quests.Any(a => !a.Done && a.Title == q.Title);
                return new BrowserQuestChoice(q.Title, q.Target, q.Reward, active, active || activeCount < 3,
                    active || activeCount < 3 ? "" : "Rond eerst een van je drie actieve opdrachten af.")
                {
                    Description = StoryMissionDescription(q.Title),
                    CanReplace = !active && activeCount >= 3
                };
            }).ToArray();
        }
        // Recipes are built only for the recipes, craft and inventory menus; other menus get an
        // empty array. Recipe index i runs from 0 to 209 and yields result id 1000 + i, so i = 5
        // gives 1005. Discovery is checked by the index, while the inventory count uses the result
        // id.
        var recipes = books != null ? books.Recipes : ((CurrentBrowserMenu() is "recipes" or "craft" or "inventory") ? Enumerable.Range(0, 210).Select(i =>
        {
            RecipeBook.IngredientsOf(i, out var a, out var b);
            int resultId = 1000 + i;
            bool canCraft = sim.CanCraftPair((int)a, (int)b);
            // Crafting now needs both a nearby workbench and the ingredients. The reason text
            // reports the workbench first and the ingredients second.
            bool craftNow = sim.NearWerkbank && canCraft;
            return new BrowserRecipe(resultId,
                RecipeBook.NameOf(resultId), (int)a, (int)b, sim.Discovered.Contains(i),
                sim.Inventory.GetValueOrDefault(resultId), craftNow, sim.NearWerkbank ? canCraft ? "" : "Verzamel de ingrediënten." : "Loop naar een werkbank.",
                (int)Simulation.CraftedPlaceBlock(resultId).GetValueOrDefault(),
                (int)RecipeBook.IconOf(resultId))
            { IngredientAName = CraftingDb.ItemNames[(int)a], IngredientBName = CraftingDb.ItemNames[(int)b], OwnedA = sim.Inventory.GetValueOrDefault((int)a), OwnedB = sim.Inventory.GetValueOrDefault((int)b) };
        }).ToArray() : Array.Empty<BrowserRecipe>());
        var bx = recipes;
        // Chest items are listed only while a chest is open and has an inventory stored under the
        // current chest key. Entries with a count of zero or less, or an invalid id, are dropped.
        var items = sim.ChestOpen && sim.ChestInventories.TryGetValue(sim.ChestPosKey, out var chest)
            ? chest.Where(p => p.Value > 0 && ValidInventoryId(p.Key)).Select(p => new BrowserInventoryItem(p.Key, InventoryName(p.Key), p.Value)).ToArray()
            : [];
        // A fresh figure find outranks a treasure notice, but only for the local player whose slot
        // found it and only while its timer runs.
        bool followingFigure = sim.LastFigureFoundTimer > 0 && sim.FigureLastFinderSlot == local;
        string found = followingFigure ? sim.LastFigureFoundTitle
            : sim.TreasureFoundVisible ? sim.TreasureFoundTitle : "";
        var ui = new BrowserUi { Menu = CurrentBrowserMenu(), Games = games };
        // A goal from `CapturePhysicalMapGoal` wins. Otherwise the goal is built here, and its
        // point is filled only when the arrow is shown.
        ui.Map = new(markers, mapGoal ?? new BrowserGoal(figureHint ? sim.FigureTargetName : goalName, action, distance,
            arrow, distanceVisible, navGoal.HasValue && arrow ? Point(navGoal.Value) : [], relativeAngle) { Kind = figureHint ? "figure" : "", Area = figureHint ? sim.FigureTargetAreaName : "" }, sim.CompassEnabled, sim.MinimapZoomLevel)
        {
            Open = sim.MinimapOpen,
            Terrain = CaptureBrowserMapTerrain(local),
            Range = DisplayFor(local).MapRange
        };
        // Theme districts exist only in the Brick edition from parts layout version 2 upward. Each
        // district's marker is the first one with the same name, or null when none matches.
        ui.Districts = books != null ? books.Districts : (sim.Edition == WorldEdition.Brick && sim.PartsLayoutVersion >= 2 ? BrickThemeDistricts.ForLayout(sim.PartsLayoutVersion).Select(d => new BrowserThemeDistrict(d.Id, d.Name, d.Description, markers.FirstOrDefault(m => m.Name == d.Name))).ToArray() : Array.Empty<BrowserThemeDistrict>());
        ui.FigureSeries = counts;
        ui.Figures = figures;
        ui.Treasures = books != null ? books.Treasures : Treasures.Select((t, i) => new BrowserTreasure(i, t.Name, t.Emoji, sim.TreasureGuidance(i), sim.TreasuresCollected.Contains(t.Id), sim.WaypointFollowAlbumTreasureIndex == i && sim.HasAlbumTreasureTarget)).ToArray();
        ui.Quests = quests;
        ui.QuestCatalogue = catalogue;
        ui.Chapters = books != null ? books.Chapters : AdventureBook.Build(sim).Select(c => new BrowserChapter(c.Kind.ToString(), c.Title, c.Detail, c.Progress, c.Target, c.Done)).ToArray();
        ui.Achievements = books != null ? books.Achievements : AchievementNames.Where(a => GameEditionRules.AchievementAllowed(sim.Edition, a.Id))
            .Select(a => new BrowserAchievement(a.Id, a.Name, sim.Achieved.Contains(a.Id))).ToArray();
        ui.Recipes = bx;
        ui.Animals = books != null ? KeepAnimalBookNames(books.Animals) : CaptureAnimals();
        ui.Stats = books != null ? books.Stats : CaptureStats();
        ui.Settings = CaptureSettings(local);
        ui.Circuit = CaptureCircuit();
        ui.Notes = [.. sim.Diary.Select((t, i) => new BrowserNote(i, t, (i == sim.DiarySelectedIndex)))];
        ui.Backups = _backups.Select(b => new BrowserBackup(b.Item1, b.Item2, b.Item3, b.Item4.Length)).ToArray();
        ui.ChestItems = items;
        ui.NearWorkbench = sim.NearWerkbank;
        // The workshop level is reported as 1 unless the craft picker or the recipe book is open.
        ui.WorkshopLevel = sim.CraftPickerOpen || sim.RecipesOpen ? sim.WorkshopLevel() : 1;
        ui.AdventureNext = AdventureBook.NextStepLine(sim);
        ui.Result = sim.MiniGameResultVisible ? sim.MiniGameResultText : "";
        ui.ResultInstruction = sim.MiniGameResultVisible ? sim.MiniGameResultInstruction : "";
        ui.ActiveGame = sim.ActiveMiniGameId;
        ui.GameInstruction = BrowserKeys(sim.MiniGameInstructionForLocal(local), local);
        ui.GameProgress = sim.MiniGameProgressForLocal(local);
        ui.Arcade = CaptureArcadeStatus(sim);
        ui.BoardGame = CaptureBoardGameState(sim);
        ui.GardenGame = CaptureGardenGameState(sim, local);
        ui.FoundTitle = found;
        // `FoundFigureId` is the index of the last found figure in `WorldFigureNames`. It is -1
        // when no figure notice is shown or the name is not in that table.
        ui.FoundInstruction = followingFigure ? "Je spaarkaart is bijgewerkt." : sim.TreasureFoundVisible ? sim.TreasureFoundInstruction : ""; ui.FoundKind = followingFigure ? "figure" : sim.TreasureFoundVisible ? "treasure" : ""; ui.FoundFigureId = followingFigure ? Array.IndexOf(WorldFigureNames, sim.LastFigureFound) : -1;
        ui.Score = sim.Score; ui.SelectedCrafted = sim.SelectedCraftedId; ui.SelectedCraftedName = sim.SelectedCraftedName;
        // `Time.Day` is scaled by 24 into hours, so 0.5 shows as 12.0 hours. `DayLength` is
        // divided by 60 to show whole minutes.
        ui.WorldSummary = $"Dag {sim.DayNumber} · {sim.Time.Day * 24f:0.0} uur · dag {sim.Time.DayLength / 60f:0} min · {sim.Time.SpeedMul:0}× tijd · {sim.Weather.State} · {(sim.Weather.Locked ? "weer vast" : "weer wisselt")} · sterkte {sim.Weather.StrengthMul:0.00}";
        ui.Chess = CaptureChessState(sim, local);
        ui.Avatar = sim.CharacterEditorOpen ? CaptureAvatar(local) : null;
        // The chat options are sent as a shallow copy of the simulation's array, and as an empty
        // array while chat is closed.
        ui.Conversation = new(sim.ChatOpen, sim.ChatNpcName ?? "", sim.ChatLastReply ?? "", sim.ChatLastPlayerLine ?? "", false, sim.ChatOpen ? (string[])sim.ChatOptions.Clone() : []);
        return ui;
    }

    /// <summary>
    /// Core texts name the keys of a player's lane on the shared desktop keyboard, for example
    /// "Num 9" to interact for player 2. In the browser every local player steers their own actor
    /// with the standard controls, so a lane's interact, place and crouch keys are replaced by
    /// player 1's. Only whole key names are replaced: a lane key such as "M" inside a word stays.
    /// </summary>
    private string BrowserKeys(string? text, int local)
    {
        // Null or empty text becomes "". Player 1 and slot numbers outside 2 to MaxPlayers get the
        // text back unchanged.
        if (string.IsNullOrEmpty(text)) return "";
        if (local is < 2 or > SplitControls.MaxPlayers) return text;
        text = ReplaceKey(text, SplitControls.InteractKeyFor(local), SplitControls.InteractKeyFor(1));
        text = ReplaceKey(text, SplitControls.PlaceKeyFor(local), SplitControls.PlaceKeyFor(1));
        return ReplaceKey(text, SplitControls.CrouchKeyFor(local), SplitControls.CrouchKeyFor(1));

        // The Contains check skips the regex when the lane key is absent. The lookarounds reject a
        // letter or digit on either side, so "Druk M" is rewritten but "Maak" is not. A "$" in the
        // replacement key is doubled so Regex.Replace does not read it as a group reference.
        static string ReplaceKey(string text, string laneKey, string browserKey)
            => laneKey.Length == 0 || !text.Contains(laneKey, StringComparison.Ordinal) ? text
                : Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(laneKey) + @"(?![\p{L}\p{N}])", browserKey.Replace("$", "$$"));
    }

    /// <summary>
    /// BrowserKeys for the interaction hint, cached while the hint text, the local player and the
    /// number of local players stay the same, because the hint is sent with every frame.
    /// </summary>
    private string BrowserHint(string? source, int local)
    {
        // With no engine the player count is taken as 1. The count is part of the cache key, so a
        // change in local players forces the hint to be rebuilt.
        int players = _engine?.LocalPlayers ?? 1;
        if (string.Equals(source, _browserHintSource, StringComparison.Ordinal) && local == _browserHintLocal && players == _browserHintPlayers)
            return _browserHint;
        // The cache key fields are stored first, and the converted text is then saved in
        // `_browserHint` for the next frame.
        _browserHintSource = source;
        _browserHintLocal = local;
        _browserHintPlayers = players;
        return _browserHint = BrowserKeys(source, local);
    }

    /// <summary>
    /// Ids inside the item name table use `CraftingDb` names; any other id, such as a crafted
    /// result id of 1000 or more, is named by `RecipeBook`.
    /// </summary>
    static string InventoryName(int id) => id >= 0 && id < CraftingDb.ItemNames.Length ? CraftingDb.ItemNames[id] : RecipeBook.NameOf(id);
    /// <summary>
    /// Returns null when no arcade round exists. A hit message outranks the star pickup message,
    /// and a hit kind with no specific text shows plain "Botsing!". Any phase other than countdown
    /// or playing is reported as "finished".
    /// </summary>
    static BrowserArcadeStatus? CaptureArcadeStatus(Simulation sim)
    {
        if (sim.Arcade is not { } arcade) return null;
        bool hurting = arcade.HitSeconds > 0;
        bool starFlash = arcade.PickupSeconds > 0;
        string message = hurting ? arcade.LastHit switch
          {
              ArcadeHitKind.RunnerObstacle => "Botsing! Je raakt een hindernis.",
              ArcadeHitKind.KartBarrier => "Boem! Tegen de vangrail. Rem en stuur terug.",
              ArcadeHitKind.KartObstacle => "Botsing met een wegversperring!",
              _ => "Botsing!"
          }
        : starFlash ? "Ster gevangen! +10 punten" : "";
        return new BrowserArcadeStatus(
            arcade.Phase switch {
                ArcadeRoundPhase.Countdown => "countdown",
                ArcadeRoundPhase.Playing => "playing",
                _ => "finished"
            }, arcade.Hearts, arcade.Stars, arcade.Score,
            arcade.HitCount, arcade.HitRevision, arcade.PickupRevision, hurting, starFlash, arcade.Countdown, message);
    }

    /// <summary>
    /// The order of the checks sets the priority when several overlays are open: chat first, then
    /// the avatar editor, storage, circuit and so on down to pause. When none is open, the menu
    /// stored in `_browserMenu` is used.
    /// </summary>
    string CurrentBrowserMenu()
    {
        var sim = _engine!;
        return sim.ChatOpen ? "npc" : sim.CharacterEditorOpen ? "avatar" : sim.ChestOpen ? "storage"
            : sim.CircuitSettingsOpen ? "circuit"
            : sim.GamesOpen ? "games" : sim.CollectionOpen ? "album" : sim.QuestsOpen ? "quests"
            : sim.AdventureBookOpen ? "adventure" : sim.RecipesOpen ? "recipes" : sim.CraftPickerOpen ? "craft"
            : sim.SettingsOpen ? "settings" : sim.StatsOpen ? "stats" : sim.BestiaryOpen ? "animals"
            : sim.AchievementsOpen ? "achievements" : sim.BlockBookOpen ? "build" : sim.DiaryOpen ? "notes"
            : sim.HelpOpen ? "help" : sim.PauseOpen ? "pause" : _browserMenu!;
    }

    BrowserCircuit? CaptureCircuit()
    {
        var sim = _engine!;
        // No circuit record is produced unless circuit settings are open and their target position
        // is still valid.
        if (!sim.CircuitSettingsOpen || !sim.IsCircuitSettingsTargetValid) return null;
        int px = sim.CircuitSettingsX, py = sim.CircuitSettingsY, pz = sim.CircuitSettingsZ;
        BlockType block = sim.World.Get(px, py, pz);
        // Machine settings are keyed by the packed position. A position with no entry reads as
        // range 0.
        long key = PackPos(px, py, pz);
        int range = sim.MachineSettings.GetValueOrDefault(key);
        bool hasDevice = sim.TryGetCircuitDevice(px, py, pz, out var device);
        // A delay block offers its delay choices in seconds, a builder block offers the names of
        // the buildable blocks, and any other block offers no options.
        string[] options = block switch
        {
            BlockType.Vertrager => [.. DelaySeconds.Select(n => $"{n} seconden")],
            BlockType.Bouwer => [.. BuilderBlocks.Select(b => BlockRegistry.Get(b).Name)],
            _ => [],
        };
        // The hint text falls back in order: the out-of-reach reason, then the device's own hint,
        // then the general switch explanation. Without a device, the kind is -1, the rotation is 0
        // and the span defaults to 2.
        string inactiveReason = CircuitReachable() ? "" : "Richt dichtbij op het apparaat om het in te stellen.";
        return new BrowserCircuit(CircuitReachable(), px, py, pz, (int)block,
            hasDevice ? CircuitDevices.Definitions[(int)device.Kind].Name : BlockRegistry.Get(block).Name,
            sim.SourceRange(px, py, pz), (int[])Simulation.SignalRanges.Clone(), range, options,
            CircuitBlocks.IsSwitch(block), block == BlockType.Lamp || CircuitBlocks.IsLightOn(block),
            sim.GetCircuitControlledCount(px, py, pz),
            hasDevice ? (int)device.Kind : -1, hasDevice ? device.Rotation : 0, hasDevice ? device.Span : 2,
            inactiveReason.Length > 0 ? inactiveReason : (hasDevice ? CircuitDevices.Definitions[(int)device.Kind].Hint : "Een schakelaar bedient apparaten binnen zijn bereik. Verleng het signaal met signaalblokken."))
        { Spans = (int[])CircuitDevices.Spans.Clone(),
          DeviceOptions = CircuitDevices.Definitions.Select(v => v.Name).ToArray(),
          SpanIndex = hasDevice ? Math.Max(0, Array.IndexOf(CircuitDevices.Spans, device.Span)) : 0,
          CanToggle = CircuitReachable() && (CircuitBlocks.IsSwitch(block) || CircuitBlocks.IsLight(block)) };
    }
}
