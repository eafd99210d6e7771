/*
 * Routes the game's modal screens, keyed by ScreenId, to open checks and close actions that read
 * and write Simulation flags. One static registry holds each screen's predicate and close action,
 * plus the buttons and size that the renderer last handed to Snapshot. A weak table keeps a
 * navigation history per Simulation: the current location, last seen open flags and a parent stack
 * of up to 16 entries. EnforceExclusive runs after opens and on both sides of every InvokeButton
 * click. It keeps one screen open and pushes the previous one onto the stack, which BackActive
 * pops and Restore writes back into Simulation. Active treats the lowest open enum value as the
 * visible screen.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;

namespace ValteTor.Game;

/// <summary>
/// Eén dispatcher voor modale schermen op <see cref="ScreenId"/>: registreert per scherm de
/// open-vlag en sluit-callback uit <see cref="Simulation"/>, houdt de navigatiegeschiedenis bij en
/// routeert knoppen van het zichtbare scherm.
/// </summary>
public static class UiRouter
{
    /// <summary>
    /// Registration for one screen; IsOpen defaults to false and Close to a no-op, and Buttons, W
    /// and H stay empty or zero until Snapshot fills them.
    /// </summary>
    sealed class Entry
    {
        public readonly List<UiButton> Buttons = new();
        public int W, H;
        public Func<Simulation, bool> IsOpen = _ => false;
        public Action<Simulation> Close = _ => { };
    }

    /// <summary>
    /// Static and so shared by every Simulation instance, which means button snapshots are not kept
    /// per simulation.
    /// </summary>
    static readonly Dictionary<ScreenId, Entry> _reg = new();

    /// <summary>
    /// Every ScreenId value other than None needs a registration here, because Active,
    /// EnforceExclusive and BackActive index _reg directly and would throw on a missing key.
    /// </summary>
    static UiRouter()
    {
        void Register(ScreenId id, Func<Simulation, bool> isOpen, Action<Simulation> close)
            => _reg[id] = new Entry { IsOpen = isOpen, Close = close };
        // Each close action clears the open flag and sets the matching Dirty flag.
        Register(ScreenId.Welcome, s => s.WelcomeOpen, s => { s.WelcomeOpen = false; s.WelcomeDirty = true; });
        Register(ScreenId.Pause, s => s.PauseOpen, s => { s.PauseOpen = false; s.PauseDirty = true; });
        Register(ScreenId.PhotoGallery, s => s.PhotoGalleryOpen, s => { s.PhotoGalleryOpen = false; s.PhotoGalleryDirty = true; });
        Register(ScreenId.BlockBook, s => s.BlockBookOpen, s => { s.BlockBookOpen = false; s.BlockBookDirty = true; });
        Register(ScreenId.AdventureBook, s => s.AdventureBookOpen, s => { s.AdventureBookOpen = false; s.AdventureBookDirty = true; });
        Register(ScreenId.LanLobby, s => s.LanLobbyOpen, s => { s.LanLobbyOpen = false; s.LanLobbyDirty = true; });
        Register(ScreenId.Games, s => s.GamesOpen, s => { s.GamesOpen = false; s.GamesDirty = true; });
        Register(ScreenId.Achievements, s => s.AchievementsOpen, s => { s.AchievementsOpen = false; s.AchievementsDirty = true; });
        Register(ScreenId.Stats, s => s.StatsOpen, s => { s.StatsOpen = false; s.StatsDirty = true; });
        Register(ScreenId.Quests, s => s.QuestsOpen, s => { s.QuestsOpen = false; s.QuestsDirty = true; });
        Register(ScreenId.Bestiary, s => s.BestiaryOpen, s => { s.BestiaryOpen = false; s.BestiaryDirty = true; });
        Register(ScreenId.Collection, s => s.CollectionOpen, s => { s.CollectionOpen = false; s.CollectionDirty = true; });
        Register(ScreenId.Recipes, s => s.RecipesOpen, s => { s.RecipesOpen = false; s.RecipesDirty = true; });
        Register(ScreenId.Settings, s => s.SettingsOpen, s => { s.SettingsOpen = false; s.SettingsDirty = true; });
        Register(ScreenId.CircuitSettings, s => s.CircuitSettingsOpen, s => { s.CircuitSettingsOpen = false; s.CircuitSettingsDirty = true; });
        Register(ScreenId.Help, s => s.HelpOpen, s => { s.HelpOpen = false; s.HelpDirty = true; });
        Register(ScreenId.CraftPicker, s => s.CraftPickerOpen, s => { s.CraftPickerOpen = false; s.CraftPickerDirty = true; });
        Register(ScreenId.Chest, s => s.ChestOpen, s => { s.ChestOpen = false; s.ChestDirty = true; });
        // Closing the character editor also drops the preview player.
        Register(ScreenId.CharacterEditor, s => s.CharacterEditorOpen, s => { s.CharacterEditorOpen = false; s.CharacterEditorDirty = true; s.CharacterPreviewPlayer = null; });
        Register(ScreenId.Diary, s => s.DiaryOpen, s => { s.DiaryOpen = false; s.DiaryDirty = true; });
        // Chat goes through CloseChat instead of clearing its flag directly.
        Register(ScreenId.Chat, s => s.ChatOpen, s => s.CloseChat());
    }

    /// <summary>Eerste scherm in enumvolgorde dat nu open is, of <c>ScreenId.None</c>.</summary>
    public static ScreenId Active(Simulation s)
    {
        // Enum order acts as priority: if two flags are set, the lower enum value is reported as
        // the visible screen.
        foreach (var id in Enum.GetValues<ScreenId>())
        {
            if (id == ScreenId.None) continue;
            if (_reg[id].IsOpen(s)) return id;
        }
        return ScreenId.None;
    }

    /// <summary>Sluit bij meerdere open schermen alle behalve het nieuwst geopende (anders het eerste
    /// in enumvolgorde), onthoudt de open-vlaggen en werkt de navigatiegeschiedenis bij.</summary>
    public static void EnforceExclusive(Simulation s)
    {
        // Creates an empty history the first time a Simulation is seen.
        var history = _navigation.GetOrCreateValue(s);
        ScreenId first = ScreenId.None;
        int openCount = 0;
        ScreenId newest = ScreenId.None;
        foreach (var id in Enum.GetValues<ScreenId>())
        {
            if (id == ScreenId.None) continue;
            if (!_reg[id].IsOpen(s)) continue;
            openCount++;
            if (first == ScreenId.None) first = id;
            // A screen counts as newest if it was not recorded as open on the previous call, and a
            // missing entry counts as not open. The lowest such enum value wins; for example, with
            // Pause already open and SettingsOpen just set, Settings is newest and Pause gets
            // closed.
            if ((!history.PreviousOpen.TryGetValue(id, out bool wasOpen) || !wasOpen) && newest == ScreenId.None)
                newest = id;
        }
        if (openCount > 1)
        {
            // If every open screen was already open last time, none is newer, so the first in enum
            // order stays.
            ScreenId winner = newest != ScreenId.None ? newest : first;
            foreach (var id in Enum.GetValues<ScreenId>())
            {
                if (id != ScreenId.None && id != winner && _reg[id].IsOpen(s))
                    _reg[id].Close(s);
            }
        }
        // Records the flags after closing so the next call can tell which screens were newly
        // opened.
        foreach (var id in Enum.GetValues<ScreenId>())
        {
            if (id != ScreenId.None)
                history.PreviousOpen[id] = _reg[id].IsOpen(s);
        }
        // Runs after the closes so the history sees the single surviving screen.
        RememberCurrent(s, history);
    }

    /// <summary>
    /// Replaces any earlier callbacks. Capture is called on every Capture and restore on every
    /// Restore, each with the screen id.
    /// </summary>
    public static void ConfigurePanelHistory(Simulation s, Func<ScreenId, object?> capture, Action<ScreenId, object?> restore)
    {
        var history = _navigation.GetOrCreateValue(s);
        history.CapturePanelState = capture;
        history.RestorePanelState = restore;
    }

    /// <summary>
    /// Packs the screen's page state into Location's generic slots. Settings stores its actions
    /// section in Filter, and CircuitSettings stores X, Y and Z in Page, Filter and Tab, which
    /// Restore reads back in the same order.
    /// </summary>
    static Location Capture(Simulation s, ScreenId id)
    {
        var location = id switch
        {
            ScreenId.Welcome => new Location(id, Page: s.WelcomePage),
            ScreenId.Pause => new Location(id, Page: s.PausePage),
            ScreenId.PhotoGallery => new Location(id, Page: s.PhotoPage),
            ScreenId.BlockBook => new Location(id, Page: s.BlockBookPage, Filter: s.BlockBookFilter),
            ScreenId.Bestiary => new Location(id, Page: s.BestiaryPage),
            ScreenId.Games => new Location(id, Page: s.GamesPage, Filter: s.GamesFilter, Tab: s.GamesTab),
            ScreenId.Recipes => new Location(id, Page: s.RecipePage),
            ScreenId.Settings => new Location(id, Page: s.SettingsPage, Filter: s.SettingsActionsSection),
            ScreenId.CircuitSettings => new Location(id, Page: s.CircuitSettingsX, Filter: s.CircuitSettingsY, Tab: s.CircuitSettingsZ),
            ScreenId.Help => new Location(id, Page: s.HelpPage),
            _ => new Location(id),
        };
        // Panel state comes from the configured callback, or null if none is set. A chat context
        // is saved only for Chat with an NPC. The options array is cloned so later edits to
        // s.ChatOptions do not change the saved entry, and WasInWorld records whether the NPC was
        // in Entities at capture time.
        location = location with
        {
            PanelState = _navigation.GetOrCreateValue(s).CapturePanelState?.Invoke(id),
            Chat = id == ScreenId.Chat && s.ChatNpcEntity is not null
            ? new ChatReturnContext(s.ChatNpcEntity, s.ChatNpcName, s.ChatLastReply,
                                           s.ChatLastPlayerLine, (string[])s.ChatOptions.Clone(),
                                           s.Entities.Contains(s.ChatNpcEntity))
            : null,
        };
        return location;
    }

    /// <summary>
    /// Turns each screen change into a history step; EnforceExclusive calls it after settling which
    /// screen stays open.
    /// </summary>
    static void RememberCurrent(Simulation s, NavigationHistory history)
    {
        var current = Capture(s, Active(s));
        // Alleen wissel van scherm telt als navigatie; sub-pagina-wijzigingen binnen hetzelfde
        // paneel zijn ingebouwde paging (bijv. Pauze-submenu's), niet een teruggereden destination.
        if (current.Id == history.Current.Id) { history.Current = current; return; }
        // Reaching no screen or the Pause menu starts a fresh stack, so back from Pause never
        // returns to an older screen.
        if (current.Id is ScreenId.None or ScreenId.Pause)
            history.Parents.Clear();
        else if (history.Current.Id != ScreenId.None)
        {
            // Caps the stack at 16 by dropping the oldest entry before pushing.
            if (history.Parents.Count >= 16)
                history.Parents.RemoveAt(0);
            history.Parents.Add(history.Current);
        }
        // Re-applies the location just captured; this also runs the panel restore callback for the
        // new screen.
        if (current.Id != ScreenId.None)
            Restore(s, current);
        history.Current = current;
    }
    /// <summary>
    /// Weakly keyed, so a history lives only as long as its Simulation.
    /// </summary>
    static readonly ConditionalWeakTable<Simulation, NavigationHistory> _navigation = new();

    /// <summary>Schaalt een clientcoördinaat naar de pixelruimte van het tekenoppervlak.</summary>
    public static (float X, float Y) ClientToSurfacePointer(float pointerX, float pointerY,
        float clientWidth, float clientHeight, float surfaceWidth, float surfaceHeight)
    {
        // Max(1) guards against a zero client size. Example: x 400 in an 800-wide client with a
        // 1600-wide surface gives 800.
        return (pointerX * surfaceWidth / MathF.Max(1f, clientWidth),
                pointerY * surfaceHeight / MathF.Max(1f, clientHeight));
    }

    /// <summary>Converteert bron-pixels naar NDC met dezelfde per-spelerhelft-geometrie als Input.</summary>
    public static (float X, float Y, bool Inside) MapPointer(Simulation s, float pointerX, float pointerY,
                                                            float windowWidth, float windowHeight)
    {
        // The logical size is the pointer's viewport: the whole window while any screen is open,
        // otherwise one split-screen pane.
        float logicalWidth = MathF.Max(1, windowWidth), logicalHeight = MathF.Max(1, windowHeight);
        // Two or more local players halve the height, and four or more also halve the width. For
        // example, 1920x1080 with two players gives 1920x540, and pointer (960, 270) maps to (0,
        // 0).
        if (s.LocalPlayers >= 2 && Active(s) == ScreenId.None)
        {
            logicalHeight = MathF.Max(1, MathF.Floor(logicalHeight / 2f));
            if (s.LocalPlayers >= 4) logicalWidth = MathF.Max(1, MathF.Floor(logicalWidth / 2f));
        }
        // Y is flipped so the top edge is +1. Inside is false outside the pane, for example y 600
        // when the logical height is 540.
        return (pointerX / logicalWidth * 2f - 1f,
                1f - pointerY / logicalHeight * 2f,
                pointerX >= 0 && pointerY >= 0 && pointerX < logicalWidth && pointerY < logicalHeight);
    }

    /// <summary>Stabiele navigatiecontext voor wegwerpbare controls: scherm plus paginastatus.</summary>
    public static long NavigationContext(Simulation s, string? extraContext = null)
    {
        // Paneelstatus en chatcontext tellen niet mee; alleen pagina, filter en tab bepalen de identiteit.
        var location = Capture(s, Active(s));
        // Zero means no screen is open.
        if (location.Id == ScreenId.None) return 0;
        // The screen id fills the high 32 bits and the hash the low 32. HashCode.Combine is seeded
        // per process, so the value is stable only within one run.
        return ((long)location.Id << 32) | (uint)HashCode.Combine(location.Page, location.Filter,
                                              location.Tab, extraContext);
    }

    /// <summary>Vorige/volgende gedeelde paginering: klikt de eerste knop waarvan PageDelta dezelfde
    /// richting heeft.</summary>
    public static bool NavigatePage(Simulation s, Settings settings, IReadOnlyList<UiButton>? buttons, int delta)
    {
        // Zero delta or no buttons does nothing and returns false.
        if (buttons is null || delta == 0) return false;
        // Only the sign matters. Delta -3 looks for the first button with negative PageDelta, and
        // buttons with PageDelta 0 never match.
        int direction = Math.Sign(delta);
        foreach (var button in buttons)
        {
            if (button is null || button.OnClick is null || Math.Sign(button.PageDelta) != direction)
                continue;
            // Goes through InvokeButton so exclusivity and history run around the click.
            InvokeButton(s, settings, button);
            return true;
        }
        return false;
    }

    /// <summary>Maskeert spelinvoer zodra een scherm zichtbaar is.</summary>
    public static void SuppressGameplayKeys(ref FrameInput input)
    {
        // Zeros only the fields listed here; any other FrameInput field passes through unchanged.
        input.MoveF = input.MoveS = input.Throttle =
        input.LookYaw = input.LookPitch = 0f;
        input.Jump = input.Crouch = input.Sprint = input.ToggleFly =
        input.Break = input.Place = input.Pick = input.Paint = input.Craft = false;
        input.Tame = input.Untame = input.MountToggle = input.CycleCameraView =
        input.Waypoint = input.Sleep = input.WarpHome = input.ThrowSnowball =
        input.StartHunt = input.Party = input.Fish = input.TimeSpeed = false;
        input.QuickBuildHouse = input.ToggleMagicWand =
        input.ToggleBuildAssist = input.BuildRotate = input.BuildUndo =
        input.PetWhistle = input.ShooFriends = input.TreasureMap = false;
        input.TimeShift = 0;
        input.RocketDestinationSelect = 0;
        input.RocketTravelConfirm = false;
        input.HotbarScroll = input.HotbarCategoryScroll = input.HotbarColourScroll =
        input.HotbarNumberKey = 0;
    }

    /// <summary>Voert een knopklik uit tussen twee EnforceExclusive-rondes, zodat knoppen die een ander
    /// paneel openen de overgang laten afhandelen. Wijzigt de klik de toestand van een lokale speler,
    /// dan neemt de planeetruntime die toestand over.</summary>
    public static void InvokeButton(Simulation s, Settings settings, UiButton button)
    {
        // A null button or one without OnClick is ignored before any state changes.
        if (button is null || button.OnClick is null) return;
        // The first pass settles history on the screen that was showing before the click.
        EnforceExclusive(s);
        // A snapshot of the four local players is taken only when a planetary runtime exists.
        var runtime = s.Planetary;
        (Vector3 Position, Vector3 Velocity, bool Flying, bool Swimming, bool OnGround)[]? before = runtime is null
            ? null : new (Vector3, Vector3, bool, bool, bool)[4];
        if (before is not null)
            for (int player = 1; player <= 4; player++)
            {
                var p = s.LocalPlayer(player);
                before[player - 1] = (p.Position, p.Velocity, p.Flying, p.Swimming, p.OnGround);
            }

        // The click may open, close or switch screens, or move players.
        button.OnClick(s, settings);

        // Adoption is skipped if the click replaced or cleared the runtime.
        if (before is not null && ReferenceEquals(runtime, s.Planetary))
            for (int player = 1; player <= 4; player++)
            {
                var p = s.LocalPlayer(player);
                var old = before[player - 1];
                // A change in any one field causes adoption for that player only.
                if (old.Position != p.Position || old.Velocity != p.Velocity ||
                    old.Flying != p.Flying || old.Swimming != p.Swimming ||
                    old.OnGround != p.OnGround)
                {
                    // The widget action has already changed the player's state; adopt it as the
                    // persisted representation.
                    runtime!.AdoptCompatibilityAction(player);
                }
            }
        // The second pass lets a panel opened by the click win over the old one, which is then
        // pushed as its parent.
        EnforceExclusive(s);
    }

    /// <summary>Renderer legt na het tekenen van het scherm de knoppen vast zodat de router klikken
    /// kan dispatchen zonder eigen 3D-/hud-logica te dupliceren.</summary>
    public static void Snapshot(ScreenId id, List<UiButton> painted, int w, int h)
    {
        // Unregistered ids are ignored.
        if (!_reg.TryGetValue(id, out var e)) return;
        // The painted list is copied, so the caller may reuse it.
        e.Buttons.Clear();
        e.Buttons.AddRange(painted);
        e.W = w; e.H = h;
    }

    /// <summary>
    /// Returns the registry's own list, not a copy. Buttons is null whenever the result is false.
    /// </summary>
    public static bool TryGetActiveButtons(Simulation s, out List<UiButton> buttons, out int w, out int h)
    {
        buttons = null!;
        w = h = 0;
        var id = Active(s);
        if (id == ScreenId.None) return false;
        var e = _reg[id];
        // A zero size means the screen has not been snapshotted since startup.
        if (e.W <= 0 || e.H <= 0) return false;
        buttons = e.Buttons;
        w = e.W; h = e.H;
        return true;
    }

    /// <summary>Sluit het actieve scherm via z'n echte Close-callback en wist de navigatiegeschiedenis.</summary>
    public static bool CloseActive(Simulation s)
    {
        // Returns false when no screen is open.
        var id = Active(s);
        if (id == ScreenId.None) return false;
        _reg[id].Close(s);
        // Escape sluit de hele schermstapel; teruggaan gebeurt bewust met B/back.
        var history = _navigation.GetOrCreateValue(s);
        history.Parents.Clear();
        history.Current = new Location(ScreenId.None);
        // Marking the flag closed makes the next open of this screen count as newest in
        // EnforceExclusive.
        history.PreviousOpen[id] = false;
        return true;
    }

    /// <summary>Zet pointer-modus en cursor uit en sluit het actieve scherm.</summary>
    public static bool ResumeGameplay(Simulation s)
    {
        // Clears the pointer flags before closing, even when no screen is open and the result is
        // false.
        s.PointerMode = false;
        s.PointerVisible = false;
        return CloseActive(s);
    }

    /// <summary>Of de laatste melding boven een open scherm getoond wordt: niet voor open/dicht-meldingen
    /// en niet voor de keuzefout op het eerste Games-tabblad.</summary>
    public static bool MessageAboveModal(Simulation s)
    {
        // Only a non-blank LastCraft can be shown over an open screen.
        var id = Active(s);
        if (id == ScreenId.None) return false;
        if (string.IsNullOrWhiteSpace(s.LastCraft)) return false;
        // The checks are case-insensitive substring matches on the Dutch words for opened and
        // closed. On the first Games tab, the choice-failure text must match exactly to be held
        // back.
        return !s.LastCraft.Contains("geopend", StringComparison.OrdinalIgnoreCase) &&
               !s.LastCraft.Contains("gesloten", StringComparison.OrdinalIgnoreCase) &&
               !(id == ScreenId.Games && s.GamesTab == 0 && s.LastCraft == s.GamesChoiceFailureMessage);
    }

    /// <summary>Escape/gamepad-B gaat één schermstap terug: Pauze-subpagina's naar hun bovenliggende
    /// pagina, anders naar het vorige scherm uit de geschiedenis of de passende Pauze-pagina.</summary>
    public static bool BackActive(Simulation s)
    {
        // Returns false with no screen open; in every other case it returns true.
        var id = Active(s);
        if (id == ScreenId.None) return false;
        if (id == ScreenId.Pause)
        {
            // The Pause main page has no parent, so back closes it fully and clears history.
            if (s.PausePage == 0) return CloseActive(s);
            // Page 5 goes to 2, page 7 to 3, and any other non-zero page to 0.
            s.PausePage = s.PausePage switch { 5 => 2, 7 => 3, _ => 0 };
            s.PauseDirty = true;
            return true;
        }
        var history = _navigation.GetOrCreateValue(s);
        if (history.Parents.Count > 0)
        {
            // The most recently pushed parent is the destination.
            var destination = history.Parents[^1];
            history.Parents.RemoveAt(history.Parents.Count - 1);
            // The current screen is closed before the parent is restored, so only the parent's
            // flag ends up set.
            _reg[id].Close(s);
            Restore(s, destination);
            // Closing and restoring a modal must not make the restored parent look like a fresh
            // opener that owns a stale nested destination. Rebuild from the actual restored UI
            // state instead of the history entry that just brought it into view.
            history.Current = Capture(s, Active(s));
            // Refreshing every flag makes the next EnforceExclusive see the restored parent as
            // already open, not as a new opener.
            foreach (var open in _reg.Keys) history.PreviousOpen[open] = _reg[open].IsOpen(s);
            return true;
        }
        // With an empty stack, back falls to a fixed Pause page per screen; -1 means the screen is
        // just closed.
        int returnPage = id switch
        {
            ScreenId.Games => s.GamesBackPausePage,
            ScreenId.LanLobby => 1,
            ScreenId.PhotoGallery or ScreenId.BlockBook or ScreenId.AdventureBook
            or ScreenId.Achievements or ScreenId.Stats or ScreenId.Quests
            or ScreenId.Collection or ScreenId.Recipes or ScreenId.Diary => 2,
            ScreenId.Bestiary => s.BestiaryBackPausePage,
            ScreenId.CharacterEditor => 3,
            ScreenId.Settings or ScreenId.Help => 4,
            _ => -1,
        };
        // Closes first, so reopening Pause afterwards leaves a single open screen.
        _reg[id].Close(s);
        if (returnPage >= 0)
        {
            s.PausePage = returnPage;
            s.PauseOpen = true;
            s.PauseDirty = true;
        }
        (history = _navigation.GetOrCreateValue(s)).Current = Capture(s, Active(s));
        foreach (var open in _reg.Keys) history.PreviousOpen[open] = _reg[open].IsOpen(s);
        return true;
    }

    /// <summary>
    /// Sets page fields and open flags directly without calling EnforceExclusive; callers either
    /// close the other screen first or rerun exclusivity.
    /// </summary>
    static void Restore(Simulation s, Location location)
    {
        switch (location.Id)
        {
            case ScreenId.Welcome: s.WelcomePage = location.Page; s.WelcomeOpen = true; s.WelcomeDirty = true; break;
            case ScreenId.Pause: s.PausePage = location.Page; s.PauseOpen = true; s.PauseDirty = true; break;
            case ScreenId.PhotoGallery: s.PhotoPage = location.Page; s.PhotoGalleryOpen = true; s.PhotoGalleryDirty = true; break;
            case ScreenId.BlockBook: s.BlockBookPage = location.Page; s.BlockBookFilter = location.Filter; s.BlockBookOpen = true; s.BlockBookDirty = true; break;
            case ScreenId.AdventureBook: s.AdventureBookOpen = true; s.AdventureBookDirty = true; break;
            case ScreenId.LanLobby: s.LanLobbyOpen = true; s.LanLobbyDirty = true; break;
            case ScreenId.Games: s.GamesPage = location.Page; s.GamesFilter = location.Filter; s.GamesTab = location.Tab; s.GamesOpen = true; s.GamesDirty = true; break;
            case ScreenId.Achievements: s.AchievementsOpen = true; s.AchievementsDirty = true; break;
            case ScreenId.Stats: s.StatsOpen = true; s.StatsDirty = true; break;
            case ScreenId.Quests: s.QuestsOpen = true; s.QuestsDirty = true; break;
            case ScreenId.Bestiary: s.BestiaryPage = location.Page; s.BestiaryOpen = true; s.BestiaryDirty = true; break;
            case ScreenId.Collection: s.CollectionOpen = true; s.CollectionDirty = true; break;
            case ScreenId.Recipes: s.RecipePage = location.Page; s.RecipesOpen = true; s.RecipesDirty = true; break;
            case ScreenId.Settings: s.SettingsPage = location.Page; s.SettingsActionsSection = location.Filter; s.SettingsOpen = true; s.SettingsDirty = true; break;
            // Page, Filter and Tab go back in as the X, Y and Z values that Capture stored.
            case ScreenId.CircuitSettings: s.TryOpenCircuitSettings(location.Page, location.Filter, location.Tab); break;
            case ScreenId.Help: s.HelpPage = location.Page; s.HelpOpen = true; s.HelpDirty = true; break;
            case ScreenId.CraftPicker: s.CraftPickerOpen = true; s.CraftPickerDirty = true; break;
            case ScreenId.Chest: s.ChestOpen = true; s.ChestDirty = true; break;
            case ScreenId.CharacterEditor: s.CharacterEditorOpen = true; s.CharacterEditorDirty = true; break;
            case ScreenId.Diary: s.DiaryOpen = true; s.DiaryDirty = true; break;
            case ScreenId.Chat:
                // Chat counts as fresh when it is not already open; restoring an open chat keeps
                // its pending state.
                bool freshChat = !s.ChatOpen;
                if (location.Chat is { } chat)
                {
                    // A fresh restore gives up if the NPC has no model, or was in the world when
                    // captured but is gone now. It then opens Pause page 1 with a notice instead.
                    if (freshChat && (chat.Npc.Model is null ||
                                      (chat.WasInWorld && !s.Entities.Contains(chat.Npc))))
                    {
                        s.CloseChat();
                        s.PauseOpen = true;
                        s.PausePage = 1;
                        s.PauseDirty = true;
                        s.LastCraft = "Dit personage is niet meer in de buurt. Zoek iemand anders om mee te praten.";
                        break;
                    }
                    s.ChatNpcEntity = chat.Npc;
                    s.ChatNpcName = chat.Name;
                    s.ChatLastReply = chat.Reply;
                    s.ChatLastPlayerLine = chat.PlayerLine;
                    // Writes into the existing s.ChatOptions, which must be at least as long as
                    // the saved array.
                    chat.Options.CopyTo(s.ChatOptions, 0);
                }
                // A freshly reopened chat drops any wait for a reply and any pending action.
                if (freshChat) { s.ChatWaitingForLlm = false; s.ChatPendingAction = null; }
                s.ChatOpen = true; s.ChatDirty = true; break;
        }
        // Runs for every location, including after the Chat fallback, with the id and state that
        // were saved.
        _navigation.GetOrCreateValue(s).RestorePanelState?.Invoke(location.Id, location.PanelState);
    }

    /// <summary>
    /// Navigatiestatus per simulatie: huidige locatie, de laatst bekende open-vlaggen per scherm,
    /// de ouderstapel (maximaal 16) en de callbacks voor paneelstatus.
    /// </summary>
    sealed class NavigationHistory
    {
        /// <summary>
        /// The location last recorded by RememberCurrent or BackActive.
        /// </summary>
        public Location Current;
        /// <summary>
        /// Flags as of the last exclusivity pass; newest-screen detection compares against them.
        /// </summary>
        public readonly Dictionary<ScreenId, bool> PreviousOpen = new();
        /// <summary>
        /// Back stack, oldest first, capped at 16 by RememberCurrent.
        /// </summary>
        public readonly List<Location> Parents = new();
        public Func<ScreenId, object?>? CapturePanelState;
        public Action<ScreenId, object?>? RestorePanelState;
    }

    /// <summary>
    /// Record struct, so two locations are equal when id, pages, panel state and chat context all
    /// match.
    /// </summary>
    readonly record struct Location(ScreenId Id, int Page = 0, int Filter = 0, int Tab = 0,
                                    object? PanelState = null, ChatReturnContext? Chat = null);
    /// <summary>
    /// Chat state saved with a Chat location so Restore can bring the conversation back.
    /// </summary>
    sealed record ChatReturnContext(Entity Npc, string Name, string Reply, string PlayerLine,
                                    string[] Options, bool WasInWorld);

    /// <summary>Opent het Pauzemenu op de hoofdpagina.</summary>
    public static void OpenPause(Simulation s)
    {
        // Goes through EnforceExclusive so any other open screen is closed and history is updated.
        s.PauseOpen = true;
        s.PausePage = 0;
        s.PauseDirty = true;
        EnforceExclusive(s);
    }

    /// <summary>Opent het startscherm (Welkom) weer op zijn hervatpagina.</summary>
    public static void OpenActive(Simulation s)
    {
        // Leaves WelcomePage unchanged, so the screen reopens on the page it last had.
        s.WelcomeOpen = true;
        s.WelcomeDirty = true;
        EnforceExclusive(s);
    }

    /// <summary>Tekent het open scherm opnieuw zodat zijn knoppen actueel zijn; false zonder open scherm.</summary>
    public static bool RefreshActive(Simulation s)
    {
        if (Active(s) == ScreenId.None) return false;
        // Only the size that comes back is used here; true means a non-empty image was built.
        Program.BuildActiveScreenImage(s, Program.KitSettings, out int w, out int h);
        return w > 0 && h > 0;
    }

    /// <summary>De knop met dit label op het laatst getekende open scherm, of null.</summary>
    public static UiButton? FindButtonInActiveScreen(Simulation s, string label)
        => TryGetActiveButtons(s, out var buttons, out _, out _) ? buttons.FirstOrDefault(b => b.Label == label) : null;

    /// <summary>Test-hook: geeft de knoptelling en afmetingen van een scherm.</summary>
    public static (int Count, int W, int H) Peek(ScreenId id)
    {
        // Unregistered ids report zeros.
        if (!_reg.TryGetValue(id, out var e)) return (0, 0, 0);
        return (e.Buttons.Count, e.W, e.H);
    }
}
