/*
 * Helper objects that carry state for BrowserGameSession's delegates. They turn simulation data
 * into browser records, load a saved world in stages, build map markers and per-frame input, and
 * read garbage-collector statistics. Loading runs in a set order. LoadAttempt.Try wraps each
 * stage. LoadWorld.Begin writes and checks the save and starts construction.
 * ConstructionStep.Advance pulls construction steps until none remain. LoadWorld.Finish swaps the
 * new simulation into the session. FrameStep and FrameInputBuilder share one session: every
 * builder applies its slot's browser input to the session before the primary update runs frame
 * slot 1.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ValteTor.Core;
namespace ValteTor.Common.Browser;
public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Captures the simulation and local player index so inventory and fruit projections can run as
    /// plain delegates.
    /// </summary>
    private sealed class InventoryView
    {
        public Simulation sim;
        public int local;
        /// <summary>
        /// CanEat is true only for a fruit whose unavailable-reason is empty. Non-fruit items get
        /// CanEat false and an empty Reason, so an empty Reason does not by itself mean the item is
        /// edible.
        /// </summary>
        internal BrowserInventoryItem Item(KeyValuePair<int, int> p)
        {
            return new BrowserInventoryItem(p.Key, InventoryName(p.Key), p.Value)
            {
                CanEat = FruitLogistics.IsFruit(p.Key) && sim.FruitEatingUnavailableReason(p.Key, local).Length == 0,
                Reason = FruitLogistics.IsFruit(p.Key) ? sim.FruitEatingUnavailableReason(p.Key, local) : ""
            };
        }
        internal bool NearPlayer(FruitView f)
        {
            // Compares squared distances to skip a square root: 2304 is 48 squared, so a fruit
            // counts as near when it is within 48 units of the player.
            return Vector3.DistanceSquared(f.Position, sim.Player.Position) <= 2304f;
        }
    }
    /// <summary>
    /// Holds the save path and text for one load, and whether it is the initial load, which decides
    /// whether failures throw or only report.
    /// </summary>
    private sealed class LoadAttempt
    {
        public bool initial;
        public BrowserGameSession session;
        public string path;
        public string text;
        /// <summary>
        /// Only IO, access, invalid-operation and argument exceptions are caught; any other
        /// exception propagates unchanged. On the initial load a caught error is rethrown wrapped
        /// with the Dutch prefix. Otherwise it is shown through the engine's LastCraft text and
        /// false is returned, leaving the current engine in place.
        /// </summary>
        internal bool Try(Action work)
        {
            try
            {
                work();
                return true;
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                if (initial)
                    throw new InvalidOperationException("Wereld niet geladen: " + problem.Message, problem);
                session._engine.LastCraft = "Wereld niet geladen: " + problem.Message;
                return false;
            }
        }
    }
    /// <summary>
    /// State shared across the staged load. Begin fills header, edition, height and the new
    /// simulation with its step enumerator; ConstructionStep advances that enumerator; Finish reads
    /// the same fields, so Begin must run first.
    /// </summary>
    private sealed class LoadWorld
    {
        public SaveGame.SaveHeader header;
        public WorldEdition savedEdition;
        public int savedHeight;
        public Simulation next;
        public IEnumerator<string> construction;
        public string loadError;
        public LoadAttempt attempt;
        public Action<string> reportError;
        /// <summary>
        /// The save text is written to the path before validation, so the checks read the file
        /// rather than the string.
        /// </summary>
        internal void Begin()
        {
            IEnumerable<string> steps;
            File.WriteAllText(attempt.path, attempt.text);
            if (!SaveGame.HasUsableSave(attempt.path))
                throw new InvalidOperationException("De opgeslagen wereld is beschadigd.");
            header = SaveGame.PeekHeader(attempt.path);
            // Both seed and height must be present and the height must lie in 64..256 inclusive. A
            // height of 300 or a missing seed rejects the save.
            if (header.Seed is not int seed || header.Height is not int savedHeight2
                || savedHeight2 < 64 || savedHeight2 > 256)
                throw new InvalidOperationException("De wereldhoogte of seed past niet bij deze browserwereld.");
            if (header.Edition is not WorldEdition edition)
                throw new InvalidOperationException("De wereldeditie is onbekend of beschadigd.");
            savedEdition = edition;
            if (header.Layout is not int layoutVersion)
                throw new InvalidOperationException("De onderdelenindeling is onbekend of beschadigd.");
            // Caches of the replaced world are released only after every header check has passed,
            // so a rejected header leaves them intact.
            attempt.session.ReleaseReplacedWorldCaches();
            if (attempt.initial)
                attempt.session.DisplayFor(1).ViewDistance = attempt.session._renderRadius;
            savedHeight = savedHeight2;
            // Construction is not run here; the returned steps are enumerated one at a time
            // through ConstructionStep.Advance.
            next = Simulation.BeginConstruction(seed, savedHeight, attempt.session._renderRadius, savedEdition, layoutVersion, out steps);
            construction = steps.GetEnumerator();
        }
        /// <summary>
        /// Only records the message; Finish turns it into an exception, so a failure during
        /// construction surfaces when finishing.
        /// </summary>
        internal void Fail(string problem)
        {
            loadError = problem;
        }
        internal void Finish()
        {
            if (loadError is not null)
                throw new InvalidOperationException(loadError);
            // The session wants continuous planets but the loaded world has no planetary data, so
            // it is converted to a round world. The original save text is kept as a flat backup.
            bool originalPlanet = attempt.session._useContinuousPlanets && next.Planetary is null;
            if (originalPlanet)
                next.EnablePlanetaryRoundWorld();
            // Any world that ends up planetary, converted or loaded that way, switches the session
            // into continuous-planet mode.
            if (next.Planetary is not null)
                attempt.session._useContinuousPlanets = true;
            if (originalPlanet)
                attempt.session.PreserveOriginalFlatBackup(attempt.text);
            // Edition display assets are rebuilt on the first load or when the saved edition
            // differs from the running engine's edition.
            if (attempt.initial || attempt.session._engine.Edition != savedEdition)
                attempt.session.ResetEditionDisplayAssets(savedEdition);
            // The simulation is configured before it replaces the engine; every reset below then
            // acts on the new engine.
            BrowserGameSession.Configure(next, false);
            attempt.session._engine = next;
            attempt.session._height = savedHeight;
            attempt.session._paused = false;
            attempt.session._lastLoadSucceeded = true;
            attempt.session.ResetRenderState();
            attempt.session._planetaryCaptures.Clear();
            attempt.session._localMenus.Clear();
            attempt.session._localSentChunks.Clear();
            attempt.session._browserMenu = "";
            attempt.session.InvalidateBrowserUi();
            attempt.session.ApplyBrowserWorldView();
            // In a shared room the loaded world takes the role set by SetLanRaceRole's arguments
            // and forgets its city rails.
            if (attempt.session.SharedRoom)
            {
                attempt.session._engine.SetLanRaceRole(true, false, 1, 0L);
                attempt.session._engine.CityForgetRails();
            }
            attempt.session._engine.LastCraft = "Je wereld is terug · bouwwerken, voertuigen, fruit en gedragen taart zijn bewaard.";
            // Replaces the success message when some placed town sets are parked, reporting their
            // count.
            if (attempt.session._engine.World.ParkedPlacedTownSets.Count > 0)
                attempt.session._engine.LastCraft = $"Je wereld is terug. {attempt.session._engine.World.ParkedPlacedTownSets.Count} bouwwerk(en) horen bij een onderdeel dat deze versie nog niet kent: die blijven bewaard en komen terug zodra het beschikbaar is.";
        }
    }
    private sealed class ConstructionStep
    {
        public bool more;
        public LoadWorld load;
        internal void Advance()
        {
            // more turns false once the construction enumerator has no further step.
            more = load.construction.MoveNext();
        }
    }
    private sealed class BackupMatch
    {
        public int id;
        /// <summary>
        /// Compares only the id; name, width and depth are ignored.
        /// </summary>
        internal bool Matches((int Id, string Name, string Width, string Depth) b)
        {
            return b.Id == id;
        }
    }
    /// <summary>
    /// Context for building map markers. project and basis control whether markers get a 2D offset,
    /// runtime and actor supply positions and distances, and markers are appended to items.
    /// </summary>
    private sealed class MapTargets
    {
        public BrowserGameSession session;
        public bool project;
        public (PlanetVector Right, PlanetVector Up, PlanetVector Origin, SpaceBody Body) basis;
        public PlanetaryRuntime runtime;
        public List<BrowserMapMarker> items;
        public PlanetaryActor actor;
        public int local;
        /// <summary>
        /// The marker id is the point's list index i. Distance, active state and hint come from the
        /// engine's action-target queries for the same point.
        /// </summary>
        internal BrowserMapMarker PointMarker(Simulation.PointOfInterest p, int i)
        {
            BrowserMapMarker marker = new BrowserMapMarker(i, p.Name, p.Kind.ToString(), Point(p.Pos),
                session._engine.ActionTargetDistanceMeters(p), session._engine.IsActiveActionTarget(p), session._engine.ActionTargetListHintLine(p, 0))
            {
                Key = session.BrowserMapTargetKey(p)
            };
            marker.Icon = BrowserMapIcon(p.Name, p.Kind.ToString());
            marker.GameId = session._engine.GameIdForVenueName(p.Name);
            return marker;
        }
        /// <summary>
        /// Returns null when not projecting. Otherwise it gives the position's coordinates along
        /// the basis Right and Up axes relative to Origin. With Origin at zero, Right (1,0,0) and
        /// Up (0,1,0), a position (3,4,7) yields [3,4].
        /// </summary>
        internal float[] Offset(PlanetVector position)
        {
            if (!project)
                return null;
            PlanetVector relative = position - basis.Origin;
            return new[] { (float)PlanetVector.Dot(relative, basis.Right), (float)PlanetVector.Dot(relative, basis.Up) };
        }
        /// <summary>
        /// The position is mapped back to original coordinates when the legacy mapping succeeds,
        /// otherwise the global position is used directly. The distance to the actor is capped at
        /// int.MaxValue before the cast.
        /// </summary>
        internal void AddPhysical(bool player, int index, string name, PlanetVector globalPosition, string hint)
        {
            PlanetBody body = runtime.Universe.NearestBody(globalPosition);
            Vector3 position = runtime.Legacy.TryToOriginal(globalPosition, out Vector3 original, out _) ? original : globalPosition.ToVector3();
            // A marker is active when the local player's stored physical goal equals this (player,
            // index) pair.
            bool active = session._physicalMapGoals[local] == (player, index);
            // Ids are negative to stay apart from point-of-interest ids: a player at index 2 gets
            // -1012 and a vehicle at index 2 gets -1002.
            items.Add(new BrowserMapMarker(-1000 - (player ? 10 : 0) - index, name, player ? "Player" : "Vehicle", Point(position),
                (int)Math.Min(int.MaxValue, PlanetVector.Distance(globalPosition, actor.Position)), active, hint + " · " + body.Name)
            {
                Key = session.PhysicalMapKey(player, index),
                Icon = player ? "👤" : "🚀",
                MapOffset = Offset(globalPosition),
                Body = body.Name
            });
        }
    }
    private sealed class RocketRiders
    {
        public int rocket;
        public MapTargets targets;
        /// <summary>
        /// Counts an actor only when it is mounted, sits on this rocket index and occupies a slot
        /// that is an active local player.
        /// </summary>
        internal bool Rides(PlanetaryActor a)
        {
            return a.Mounted && a.RocketIndex == rocket && targets.session._engine.IsLocalPlayerActive(a.Slot);
        }
    }
    private sealed class FrameStep
    {
        public BrowserGameSession session;
        public FrameInput[] frames;
        public float step;
        public Func<bool> updatePrimary;
        public Func<bool> secondaryUpdate;
        /// <summary>
        /// The ??= caches the UpdatePrimary delegate on first use, so later calls on this FrameStep
        /// reuse it instead of allocating a new one.
        /// </summary>
        internal bool RunPrimary()
        {
            return session.WithBrowserFrameMotion<bool>(1, updatePrimary ??= UpdatePrimary);
        }
        internal bool UpdatePrimary()
        {
            // Always updates with frames[1], the primary slot's input, so frames must have at
            // least two entries.
            session._engine.Update(frames[1], step);
            return true;
        }
    }
    private sealed class FrameInputBuilder
    {
        public BrowserInput input;
        public int slot;
        public FrameStep frame;
        /// <summary>
        /// Actions are applied, menus closed and storage handled before the frame is built. Storage
        /// is skipped while paused.
        /// </summary>
        internal FrameInput Build()
        {
            BrowserGameSession session = frame.session;
            session.ApplyActions(input.Actions, slot);
            if (input.CloseMenu)
            {
                CloseMenus(session._engine);
                session._browserMenu = "";
            }
            if (!input.Paused)
                session.ApplyStorageAction(input, slot);
            // While paused or with any overlay open, movement, look and action fields stay at
            // their defaults. HotbarSet is -1 in every case.
            bool suspended = input.Paused || session._engine.AnyOverlayOpen;
            FrameInput result = new FrameInput { HotbarSet = -1, InputSuspended = suspended };
            if (!suspended)
            {
                // Movement and throttle use a limit of 1 and look axes a limit of 0.75.
                result.MoveF = Bounded(input.MoveF, 1f);
                result.MoveS = Bounded(input.MoveS, 1f);
                result.Throttle = Bounded(input.Throttle, 1f);
                result.LookYaw = Bounded(input.LookYaw, 0.75f);
                result.LookPitch = Bounded(input.LookPitch, 0.75f);
                result.Jump = input.Jump;
                result.Crouch = input.Crouch;
                result.Sprint = input.Sprint;
                result.ToggleFly = input.ToggleFly;
                result.Break = input.Break;
                // Placing is kept only when no hotbar slot is given (negative index) or the given
                // slot is available.
                result.Place = input.Place && (input.HotbarIndex < 0 || session.Available(input.HotbarIndex));
                // Pick is dropped whenever Place or Break is also pressed that frame.
                result.Pick = input.Pick && !input.Place && !input.Break;
                result.BuildUndo = input.Undo;
                result.MountToggle = input.Mount;
                result.CycleCameraView = input.CameraView;
                result.BuildRotate = input.RotateBuild;
                // An invalid rocket destination selection becomes 0 instead of being passed
                // through.
                result.RocketDestinationSelect = session.ValidRocketDestinationSelection(input.RocketDestinationSelect) ? input.RocketDestinationSelect : 0;
                result.RocketTravelConfirm = input.RocketTravelConfirm;
                session.ApplyBuildingSelectionInput(ref result, input, session._engine.HotbarIndex);
                // Slot 1 takes the extra input path; every other slot only gets edge handling for
                // secondary players.
                if (slot == 1)
                {
                    session.ApplyExtraInput(ref result, input);
                    // In a shared room WarpHome runs as a browser action, and the flag is cleared
                    // so the frame does not also carry it.
                    if (session.SharedRoom && result.WarpHome)
                    {
                        session.ExecuteAction(new BrowserAction { Command = BrowserCommand.WarpHome }, slot);
                        result.WarpHome = false;
                    }
                }
                else
                    session.ApplySecondaryEdges(input, slot);
                session.ApplyFigureKey(input, slot);
                session.PrepareBrowserWorldUse(ref result, slot);
            }
            // Queued physical input is merged even when input is suspended; the last argument
            // tells the merge whether live input is allowed.
            session.MergeQueuedBrowserPhysicalInput(slot, ref result, !suspended);
            return result;
        }
    }
    private sealed class TownSetBeside
    {
        public string beside;
        /// <summary>
        /// Plain string equality on the model name.
        /// </summary>
        internal bool Matches(ValteTor.Core.World.PlacedTownSet s)
        {
            return s.Model == beside;
        }
    }
    /// <summary>
    /// Snapshot of simulation, session and local player used to build the browser panels; markers
    /// feeds the theme-district lookup.
    /// </summary>
    private sealed class PanelData
    {
        public Simulation sim;
        public bool multiplayer;
        public BrowserGameSession session;
        public int local;
        public BrowserMapMarker[] markers;
        internal bool GameAvailable((string Id, string Name) g)
        {
            // Only chess depends on a venue; every other game id passes.
            return g.Id != "chess" || sim.HasChessVenue;
        }
        internal BrowserGame Game((string Id, string Name) g)
        {
            bool needsPlayers = g.Id is "tag" or "hide" or "race" or "switches" or "build";
            bool arcade = g.Id is "lane-runner" or "kart-time-trial";
            bool board = g.Id is "draughts" or "four-in-row";
            bool garden = GardenVenuePlan.IsGardenId(g.Id);
            // Checks run in priority order: garden, then board, then arcade, then the
            // needs-players rule. For example "tag" outside multiplayer cannot start and shows the
            // two-player message.
            bool canStart = garden ? sim.CanStartGardenGame : board ? sim.CanStartBoardGame : arcade ? sim.CanStartArcade : !needsPlayers || multiplayer;
            // Non-garden games always show rules; garden games show them only while active or when
            // the current menu is "games".
            bool showRules = !garden || sim.ActiveMiniGameId == g.Id || session.CurrentBrowserMenu() == "games";
            bool active = sim.ActiveMiniGameId == g.Id;
            return new BrowserGame(g.Id, g.Name, showRules ? Simulation.MiniGameRules(g.Id) : "", active, canStart,
                canStart ? ""
                : garden ? "Dit spel speel je in de LEGO-stad, tegen de computer of samen op één computer of in een online kamer; niet via een Windows-LAN."
                : board ? "De bordspellen speel je tegen de computer met één speler in de LEGO-stad, buiten samen online."
                : arcade ? "Deze arcadegames speel je met één lokale speler. Verlaat LAN en kies 1 speler voor je start."
                : "Dit spel heeft minstens twee spelers nodig.",
                active ? sim.MiniGameProgressForLocal(local) : "",
                active ? session.BrowserKeys(sim.MiniGameInstructionForLocal(local), local) : "",
                sim.CanManageActiveMiniGame);
        }
        internal BrowserFigureSeries FigureSeries(FigureSeriesDefinition s)
        {
            // A series is complete when the local player's found count equals the series count.
            return new BrowserFigureSeries((int)s.Series, s.Name, sim.FigureSeriesFoundForLocal(s.Series, local), s.Count,
                sim.FigureSeriesFoundForLocal(s.Series, local) == s.Count, sim.FigureSeriesBonusGranted(s.Series), sim.SelectedFigureSeries == s.Series);
        }
        internal bool QuestAllowed(Simulation.Quest q)
        {
            return GameEditionRules.QuestAllowed(sim.Edition, q.Title);
        }
        internal BrowserQuest Quest(Simulation.Quest q)
        {
            // Hint priority: the story-mission hint, then the arrow text when an active target
            // exists, then the quest title itself.
            string hint = sim.StoryMissionHint(q.Title)
                ?? (sim.QuestTargetForActive(q.Title).HasValue ? "Volg de pijl naar de opdracht." : q.Title);
            return new BrowserQuest(q.Title, q.Progress, q.Target, q.Reward, q.Done, q.Title == sim.FocusedQuestTitle, hint);
        }
        /// <summary>
        /// A quest is open only when not done and allowed in the current edition.
        /// </summary>
        internal bool OpenQuest(Simulation.Quest q)
        {
            return !q.Done && GameEditionRules.QuestAllowed(sim.Edition, q.Title);
        }
        internal bool CatalogAllowed(Simulation.QuestCatalogEntry q)
        {
            return GameEditionRules.QuestAllowed(sim.Edition, q.Title);
        }
        internal BrowserRecipe Recipe(int i)
        {
            RecipeBook.IngredientsOf(i, out Item first, out Item second);
            // Crafted ids are the recipe index plus 1000, so recipe 5 is item 1005. Discovered is
            // checked with the index, while inventory uses the id.
            int id = 1000 + i;
            bool haveIngredients = sim.CanCraftPair((int)first, (int)second);
            bool canCraft = sim.NearWerkbank && haveIngredients;
            return new BrowserRecipe(id, RecipeBook.NameOf(id), (int)first, (int)second, sim.Discovered.Contains(i), sim.Inventory.GetValueOrDefault(id), canCraft,
                !sim.NearWerkbank ? "Loop naar een werkbank." : !haveIngredients ? "Verzamel de ingrediënten." : "",
                (int)Simulation.CraftedPlaceBlock(id).GetValueOrDefault(), (int)RecipeBook.IconOf(id))
            {
                IngredientAName = CraftingDb.ItemNames[(int)first],
                IngredientBName = CraftingDb.ItemNames[(int)second],
                OwnedA = sim.Inventory.GetValueOrDefault((int)first),
                OwnedB = sim.Inventory.GetValueOrDefault((int)second)
            };
        }
        internal BrowserThemeDistrict ThemeDistrict(BrickThemeDistrict d)
        {
            // The district's marker is the first one whose name equals the district name, and null
            // when none does.
            return new BrowserThemeDistrict(d.Id, d.Name, d.Description, markers.FirstOrDefault(m => m.Name == d.Name));
        }
        internal BrowserTreasure Treasure(Simulation.TreasureDef t, int i)
        {
            return new BrowserTreasure(i, t.Name, t.Emoji, sim.TreasureGuidance(i), sim.TreasuresCollected.Contains(t.Id),
                sim.WaypointFollowAlbumTreasureIndex == i && sim.HasAlbumTreasureTarget);
        }
        internal bool AchievementAllowed((string Id, string Name) a)
        {
            return GameEditionRules.AchievementAllowed(sim.Edition, a.Id);
        }
        internal BrowserAchievement Achievement((string Id, string Name) a)
        {
            return new BrowserAchievement(a.Id, a.Name, sim.Achieved.Contains(a.Id));
        }
        internal BrowserNote Note(string t, int i)
        {
            return new BrowserNote(i, t, i == sim.DiarySelectedIndex);
        }
    }
    private sealed class QuestChoices
    {
        public int activeCount;
        public PanelData panel;
        internal BrowserQuestChoice Choice(Simulation.QuestCatalogEntry q)
        {
            // Active means an unfinished quest with the same title is already in the list.
            bool active = panel.sim.Quests.Any(a => !a.Done && a.Title == q.Title);
            // Up to three quests may be active. A choice stays selectable when already active or
            // when fewer than three are active. With three active, an inactive choice is disabled,
            // shows the message and is offered for replacement instead.
            return new BrowserQuestChoice(q.Title, q.Target, q.Reward, active, active || activeCount < 3,
                active || activeCount < 3 ? "" : "Rond eerst een van je drie actieve opdrachten af.")
            {
                Description = Simulation.StoryMissionDescription(q.Title),
                CanReplace = !active && !(activeCount < 3)
            };
        }
    }
    private sealed partial class InitializeCoreStepsIterator : IEnumerable<string>, System.Collections.IEnumerable, IEnumerator<string>, System.Collections.IEnumerator, IDisposable
    {
        /// <summary>
        /// Iterator state; Dispose reads it to decide whether FinishSteps runs.
        /// </summary>
        private int phase;
        private string current;
        private int initialThreadId;
        private WorldEdition edition;
        public WorldEdition editionArgument;
        public BrowserGameSession gameSession;
        private int height;
        public int heightArgument;
        private int viewRadius;
        public int viewRadiusArgument;
        private int seed;
        public int seedArgument;
        private int partsLayoutVersion;
        public int partsLayoutVersionArgument;
        private CityLandscapeTemplate landscape;
        public CityLandscapeTemplate landscapeArgument;
        private bool replacingWorld;
        private Simulation next;
        private IEnumerator<string> constructionSteps;
        [DebuggerHidden]
        public InitializeCoreStepsIterator(int state)
        {
            phase = state;
            // Records the creating thread's managed id.
            initialThreadId = Environment.CurrentManagedThreadId;
        }
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            int state = phase;
            // FinishSteps runs only from phase -3 or 2. In every case the simulation and step
            // references are dropped and phase becomes -2.
            if (state == -3 || state == 2)
                FinishSteps();
            next = null;
            constructionSteps = null;
            phase = -2;
        }
    }
    private sealed class Projections
    {
        /// <summary>
        /// Stateless, so one shared instance serves all projection delegates.
        /// </summary>
        public static readonly Projections Instance = new();
        internal int ReadInt(JsonElement value)
        {
            return value.GetInt32();
        }
        internal bool IsTakeCake(BrowserStorageButton a)
        {
            return a.Command == "TakeCake" && a.Enabled;
        }
        internal bool IsValidStack(KeyValuePair<int, int> p)
        {
            // Accepts only known inventory ids with a positive count.
            return ValidInventoryId(p.Key) && p.Value > 0;
        }
        internal int StackId(KeyValuePair<int, int> p)
        {
            return p.Key;
        }
        internal BrowserFruitPose FruitPose(FruitView f)
        {
            return new BrowserFruitPose(f.Id, f.ItemId, Point(f.Position), f.Scale, f.Ripe, f.Falling, f.Grounded);
        }
        internal int MaxGeneration()
        {
            return GC.MaxGeneration;
        }
        internal long TotalMemory()
        {
            // false means the total is read without forcing a collection first.
            return GC.GetTotalMemory(false);
        }
        internal long TotalAllocated()
        {
            // false means the allocated-bytes figure is not gathered precisely.
            return GC.GetTotalAllocatedBytes(false);
        }
        internal int Gen0Collections()
        {
            return GC.CollectionCount(0);
        }
        internal int Gen1Collections()
        {
            return GC.CollectionCount(1);
        }
        internal int Gen2Collections()
        {
            return GC.CollectionCount(2);
        }
        internal long HeapSize()
        {
            // This and the two following figures come from the most recent garbage collection
            // recorded by the runtime.
            return GC.GetGCMemoryInfo().HeapSizeBytes;
        }
        internal long Fragmented()
        {
            return GC.GetGCMemoryInfo().FragmentedBytes;
        }
        internal long Committed()
        {
            return GC.GetGCMemoryInfo().TotalCommittedBytes;
        }
        internal string Same(string m)
        {
            return m;
        }
        internal int MarkerMeters(BrowserMapMarker p)
        {
            return p.Meters;
        }
        internal int TownSetSlot(ValteTor.Core.World.PlacedTownSet s)
        {
            return s.Slot;
        }
        internal bool HasStack(KeyValuePair<int, int> p)
        {
            // Same test as IsValidStack with the count checked first.
            return p.Value > 0 && ValidInventoryId(p.Key);
        }
        internal BrowserInventoryItem InventoryItem(KeyValuePair<int, int> p)
        {
            // Unlike InventoryView.Item, no eating state is set.
            return new BrowserInventoryItem(p.Key, InventoryName(p.Key), p.Value);
        }
        internal BrowserChapter Chapter(AdventureChapter c)
        {
            return new BrowserChapter(c.Kind.ToString(), c.Title, c.Detail, c.Progress, c.Target, c.Done);
        }
        internal BrowserBackup Backup((int Id, string Name, string Width, string Depth) b)
        {
            // The fourth value passed is the length of the Depth string, not the string itself.
            return new BrowserBackup(b.Id, b.Name, b.Width, b.Depth.Length);
        }
        internal string BlockName(BlockType b)
        {
            return BlockRegistry.Get(b).Name;
        }
        internal string SecondsLabel(int n)
        {
            // Produces text such as "5 seconden" for 5.
            return n + " seconden";
        }
        internal string DeviceName(CircuitDeviceDefinition v)
        {
            return v.Name;
        }
    }
}
