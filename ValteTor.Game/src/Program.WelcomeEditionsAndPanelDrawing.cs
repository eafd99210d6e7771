/*
 * Draws the game's menu screens into 32-bit GDI+ bitmaps and returns them as RGBA bytes. Each
 * button is drawn and also registered as a click target. DrawButton and ActivityCard append to the
 * list held in _knopDoel, or to a fallback list when it is null. UiRouter.Snapshot then hands that
 * list to the router with the image size. BuildActiveScreenImage asks the router which screen is
 * open and calls the matching builder. SetActiveScreenImage passes the result to the renderer slot
 * for that screen. Further helpers build history keys for open panels, read and write per-player
 * appearance fields, apply settings profiles and add local splitscreen players.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Renders the current welcome page with the same native theme as other menus.</summary>
    private static byte[] BuildWelcomeImage(int page, int w, int h, out int outW, out int outH,
        Simulation? simulation = null)
    {
        // The page is clamped to 0..3 because titles, intros and the card switch each have four
        // entries, so a request for page 7 draws page 3. outW and outH just echo the requested
        // size.
        outW = w; outH = h; page = Math.Clamp(page, 0, 3);
        // High contrast is copied from the simulation only when one is given. Without one, the
        // previous _uiHighContrast value stays in force for DrawButton and PanelBackground.
        if (simulation is not null) _uiHighContrast = simulation.HighContrastUi;
        // This must run before any DrawButton call, because DrawButton appends to whatever list
        // _knopDoel names. Clearing first stops buttons from an earlier build from surviving as
        // stale click targets.
        _welcomeButtons.Clear(); _knopDoel = _welcomeButtons; _welcomeImgW = w; _welcomeImgH = h;
        using Bitmap b = new(w, h, PixelFormat.Format32bppPArgb); using Graphics g = Graphics.FromImage(b);
        // PanelBackground also turns on antialiased shapes and text for the rest of this drawing.
        PanelBackground(g, w, h);
        string[] titles = ["Welkom bij FunCraft", "Bouwen met de muis", "Lopen, vliegen & zwemmen",
            "Kies je avontuur"];
        string[] intros = ["Maak jouw wereld. Deze vier korte stappen helpen je op weg.",
            "Kies eerst wat je wilt bouwen. Je keuze staat altijd in beeld.",
            "Met je toetsenbord beweeg je door de wereld.",
            "Alles vind je terug in het menu met Esc."];
        // The title width leaves 360 px on the right for the two top buttons drawn next, at w-300
        // and w-158.
        PanelText(g, titles[page], 32, 22, w - 360, 30, true); PanelText(g, intros[page], 34, 76, w - 68, 18, false, true, 42);
        // The top Back button only exists from page 1 onward. Its action reads s.WelcomePage when
        // clicked, not the page drawn here, and never goes below 0.
        if (page > 0) DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) =>
        {
            s.WelcomePage = Math.Max(0, s.WelcomePage - 1);
            s.WelcomeDirty = true;
        }, 18);
        // Spelen leaves the welcome screen through the router from any page.
        DrawButton(g, w - 158, 26, 126, 56, "Spelen", false, (s, _) =>
        {
            UiRouter.ResumeGameplay(s);
        }, 18);
        (string Head, string Body)[] cards = page switch
        {
            0 => [("Bouwen", "Zet blokken neer en maak gebouwen. Kies spullen in het bouwboek."),
                ("Echte dieren", "Bouw olifanten, panda's, giraffen en zeedieren. Ze bewegen echt."),
                ("Verzamelen", "Zoek verborgen schatten en vul je eigen schattenalbum."),
                ("Spelletjes & voertuigen", "Kies een spel, ga zwemmen of stap in een voertuig om te varen.")],
            1 => [("Linkermuis: weghalen", "Breek het blok waar je naar kijkt. Je raapt de grondstof op."),
                ("Rechtermuis: bouwen", "Plaats je gekozen blok, gebouw of dier op een vrije plek."),
                ("Muiswiel: een item", "Scroll binnen je categorie. Ctrl + scroll wisselt de categorie."),
                ("1–9: een vakje kiezen", "De zichtbare vakjes staan onderaan. Het bouwboek toont alles.")],
            2 => [("WASD + muis", "W vooruit, S achteruit, A en D opzij. Beweeg de muis om te kijken."),
                ("Spatie: springen", "Druk twee keer snel om vliegen aan of uit te zetten."),
                ("Linker Shift: rennen", "Houd de linker Shift ingedrukt terwijl je loopt."),
                ("In water: zwemmen", "Spatie gaat omhoog. Linker Ctrl duikt omlaag. Laat los om te drijven.")],
            _ => [("K: schattenalbum", "Kies een schat, krijg een hint en volg de pijl om hem te vinden."),
                ("F1: spelletjes & doelen", "Kies een spel, lees hoe het werkt en speel alleen of samen."),
                ("X: in / uit een voertuig", "Loop naar de boot of een ander voertuig. De knop verschijnt vanzelf."),
                ("Esc: het menu", "Mijn wereld: nieuwe kaart, opnieuw beginnen, opslaan en meer.")]
        };
        // The switch expression builds a new array on every call, so replacing cards here for the
        // Parts edition never changes the text of later calls or other editions.
        if (simulation?.Edition == WorldEdition.Parts)
        {
            if (page == 0)
            {
                cards[0] = ("Echte LEGO-onderdelen", "Open het onderdelenboek. Kies een vaste vorm, kleur en draaiing en bouw je eigen stad.");
                // The heading counts the theme districts for this world's own layout version, so
                // different layouts can show different numbers.
                cards[1] = ($"{BrickThemeDistricts.ForLayout(simulation.PartsLayoutVersion).Count} LEGO-themagebieden",
                    "Kies een gebied in het onderdelenboek of op de kaart. Je persoonlijke doelpijl wijst de weg.");
            }
            if (page == 1)
            {
                cards[0] = ("Linkermuis: weghalen", "Haal één heel LEGO-onderdeel weg. Ctrl+Z maakt je laatste eigen bouwactie ongedaan.");
                cards[1] = ("Rechtermuis: bouwen", "Plaats je gekozen echte onderdeel op het noppenraster. F3 draait het onderdeel.");
            }
        }
        // With three or more local players, K is a walking key for player 3, so the album card on
        // page 3 points to the Esc menu instead. A null simulation counts as one player.
        if (page == 3 && (simulation?.LocalPlayers ?? 1) >= 3)
            cards[0] = ("Esc: schattenalbum",
                "Open Boeken & doelen en kies Schattenalbum. K is nu een looptoets van speler 3.");
        // Two columns share the width after a 32 px margin on each side and a 12 px gap (32+12+32
        // = 76). For w = 1100, each card is 512 px wide.
        int cw = (w - 76) / 2;
        for (int i = 0; i < cards.Length; i++)
        {
            // Cards fill row by row. For i = 3: x = 32 + 1·524 = 556 and y = 136 + 1·160 = 296.
            // Cards are 144 high, which leaves a 16 px gap between rows.
            int x = 32 + (i % 2) * (cw + 12), y = 136 + (i / 2) * 160;
            HudPanel(g, x, y, cw, 144, HudAccent);
            PanelText(g, cards[i].Head, x + 18, y + 14, cw - 36, 21, true);
            PanelText(g, cards[i].Body, x + 18, y + 60, cw - 36, 17, false, true, 44);
        }
        // The step counter is one-based, so page 0 shows "Stap 1 van 4".
        PanelText(g, $"Stap {page + 1} van 4", 34, 464, w - 68, 18, false, true);
        // Put page navigation where it is easy to reach after reading. Keeping
        // it centred made each short page look as though it was missing.
        if (page > 0)
        {
            // This bottom-left Previous button does the same thing as the top Back button, but it
            // also carries a page delta for keyboard navigation.
            DrawButton(g, 32, 518, 168, 62, "← Vorige", false, (s, _) =>
            {
                s.WelcomePage = Math.Max(0, s.WelcomePage - 1);
                s.WelcomeDirty = true;
            }, 18);
            // This must come straight after the DrawButton call, because [^1] means the button
            // that was just appended.
            _welcomeButtons[^1].PageDelta = -1;
        }
        for (int i = 0; i < 4; i++)
        {
            // A for-loop variable is shared by every closure made in the loop, so each button
            // needs its own copy. Otherwise every button would jump to page 4.
            int target = i;
            // The buttons sit at x = 330, 406, 482 and 558, 64 wide with 12 px gaps. The button
            // for the current page is drawn selected.
            DrawButton(g, 330 + i * 76, 524, 64, 50, (i + 1).ToString(), page == i, (s, _) =>
            {
                s.WelcomePage = target;
                s.WelcomeDirty = true;
            }, 18);
        }
        bool last = page == 3;
        // This button is always drawn in the selected style as the main action. On the last page
        // it starts play instead of moving forward, and forward moves stop at page 3.
        DrawButton(g, w - 332, 518, 300, 62, last ? "Begin met spelen" : "Volgende →", true, (s, _) =>
        {
            if (last) UiRouter.ResumeGameplay(s);
            else
            {
                s.WelcomePage = Math.Min(3, s.WelcomePage + 1);
                s.WelcomeDirty = true;
            }
        }, 20);
        // Keyboard focus starts on Next (or Begin), so pressing Enter right away moves through the
        // steps.
        _welcomeButtons[^1].DefaultFocus = true;
        // The last page gets no forward delta because there is no page after it.
        if (!last) _welcomeButtons[^1].PageDelta = 1;
        PanelText(g, "Pijltjes / Tab kiezen · Enter openen · Hulp staat later in het Esc-menu", 34, 608, w - 68, 15, false, true, 26, true);
        // The snapshot must follow the last DrawButton call, or later buttons would be drawn but
        // not clickable.
        UiRouter.Snapshot(ScreenId.Welcome, _welcomeButtons, w, h);
        return BitmapToRgba(b, w, h);
    }

    /// <summary>
    /// Any edition other than Brick or Parts, including Classic, gets the ordinary-world label.
    /// </summary>
    private static string WorldEditionLabel(WorldEdition edition) => edition switch
    {
        WorldEdition.Brick => "LEGO-stenenwereld",
        WorldEdition.Parts => "LEGO-stad (echte onderdelen)",
        _ => "Gewone FunCraft-wereld"
    };

    /// <summary>The existing region's immutable map identity.</summary>
    private static string CurrentWorldEditionLabel(Simulation sim)
    {
        // A custom landscape takes priority over the edition label.
        if (sim.World.CustomLandscape) return "Eigen stad";
        // Parts worlds saved with a layout version below 9 get their own label instead of the
        // current Parts one.
        if (sim.Edition == WorldEdition.Parts && sim.World.PartsLayoutVersion < 9)
            return "LEGO-onderdelenwereld (bewaarde indeling)";
        return WorldEditionLabel(sim.Edition);
    }

    /// <summary>Cycles the future-world identity selector; an existing region's is fixed.</summary>
    private static void CycleNewWorldEdition(Simulation sim)
    {
        // The cycle runs Classic → Brick → Parts → Classic, and any other value restarts at
        // Classic. Only the request for a future world changes; sim.Edition stays as it is.
        sim.NewWorldEditionRequested = sim.NewWorldEditionRequested switch
        {
            WorldEdition.Classic => WorldEdition.Brick,
            WorldEdition.Brick => WorldEdition.Parts,
            _ => WorldEdition.Classic
        };
        // The new-world confirmation timer is set back to zero whenever the choice changes.
        sim.NewWorldConfirmTimer = 0f;
    }

    /// <summary>Render identity for the whole reusable panel.</summary>
    internal static string PanelNavigationContext(Simulation sim)
    {
        // Panel history is enabled first, and per-simulation panel state is created on first use,
        // so state is never null below.
        EnablePanelHistory(sim);
        PanelState state = PanelStates.GetOrCreateValue(sim);
        // The checks run in a fixed priority order and the first open panel decides the key. For
        // example, with the character editor and settings both open, the appearance key is
        // returned.
        if (sim.CharacterEditorOpen)
            return $"appearance:{state.AppearancePart}:{state.ExtraColors}:{sim.EditingPlayerSlot}";
        if (sim.CircuitSettingsOpen) return CircuitDeviceNavigationContext(sim);
        if (sim.BlockBookOpen && sim.Edition == WorldEdition.Parts)
            return $"parts:{state.PartBookDistricts}:{state.PartBookDistrictPage}:" +
                $"{state.PartBookPlaces}:{state.PartBookCategory}:{state.PartBookPage}:" +
                $"{state.PartBookPlacePage}:{state.PartBookPlaceGroup}{BuildBookNavigationSuffix(sim)}";
        // SettingsPage is clamped to 0..3 before it indexes SettingsSections.
        if (sim.SettingsOpen)
            return $"settings:{state.SettingsSections[Math.Clamp(sim.SettingsPage, 0, 3)]}:{state.ActionsPage}";
        if (sim.CollectionOpen)
        {
            // The album key uses the figure selection or the album selection, depending on which
            // album mode is shown.
            int selected = state.FigureAlbum ? state.FigureSelection : state.AlbumSelection;
            return $"album:{state.FigureAlbum}:{sim.SelectedFigureSeries}:{state.FigureSeriesPage}:{selected}";
        }
        // Only games tab 1 has a key here; with another tab open, the checks continue to the next
        // panels.
        if (sim.GamesOpen && sim.GamesTab == 1) return GamesCatalogNavigationContext(sim);
        if (sim.StatsOpen) return $"stats:{state.StatsTab}:{state.StatsPage}";
        if (sim.QuestsOpen) return $"quests:{state.QuestPage}";
        if (sim.AchievementsOpen)
            return $"achievements:{state.AchievementFilter}:{state.AchievementPage}";
        if (sim.CraftPickerOpen) return $"craft:{state.CraftPage}";
        if (sim.ChestOpen) return $"chest:{sim.ChestPosKey}:{state.ChestPage}";
        if (sim.RecipesOpen) return RecipeNavigationContext(sim);
        if (sim.HelpOpen) return HelpNavigationContext(sim);
        if (sim.AdventureBookOpen) return AdventureNavigationContext(sim);
        if (sim.LanLobbyOpen) return LanNavigationContext(sim);
        if (sim.PhotoGalleryOpen || sim.DiaryOpen || sim.ChatOpen) return MemoryNavigationContext(sim);
        // An empty string means no panel with a history key is open.
        return string.Empty;
    }

    /// <summary>
    /// Builds the image of whichever screen is open now, at the size the game draws it, so its
    /// buttons are registered for the router; an empty image of size 0 when no screen is open.
    /// </summary>
    internal static byte[] BuildActiveScreenImage(Simulation sim, Settings settings, out int w, out int h)
    {
        // Each case pairs a builder with a width and a height. Some heights depend on the
        // simulation, such as the pause screen or quests. When no listed screen is active, w and h
        // are 0 and the array is empty, which SetActiveScreenImage ignores.
        switch (UiRouter.Active(sim))
        {
            // The simulation is passed here so the welcome page follows its high-contrast setting,
            // edition and player count.
            case ScreenId.Welcome: return BuildWelcomeImage(sim.WelcomePage, 1100, WelcomeHeight(), out w, out h, sim);
            case ScreenId.Pause: return BuildPauseImage(sim, 1100, PauseHeight(sim), out w, out h);
            case ScreenId.PhotoGallery: return BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out w, out h, null, sim.PhotoPage, sim);
            case ScreenId.BlockBook: return BuildBlockBookImage(sim, 1100, BlockBookHeight(), out w, out h);
            case ScreenId.AdventureBook: return BuildAdventureBookImage(sim, AdventureBookWidth, AdventureBookHeight(), out w, out h);
            case ScreenId.LanLobby: return BuildLanLobbyImage(sim, LanLobbyWidth, LanLobbyHeight(sim), out w, out h);
            case ScreenId.Games: return BuildGamesImage(sim, 1000, GamesHeight(), out w, out h);
            case ScreenId.Achievements: return BuildAchievementsImage(sim, 1100, AchievementsHeight(1100), out w, out h);
            case ScreenId.Stats: return BuildStatsImage(sim, ProgressWidth, ProgressHeight, out w, out h);
            case ScreenId.Quests: return BuildQuestsImage(sim, 1100, QuestsHeight(sim), out w, out h);
            case ScreenId.Bestiary: return BuildBestiaryImage(sim, BestiaryWidth, BestiaryHeight(sim, BestiaryWidth), out w, out h);
            case ScreenId.Collection: return BuildCollectionImage(sim, 1010, CollectionHeight(1010), out w, out h);
            case ScreenId.Recipes: return BuildRecipesImage(sim, 1200, RecipesHeight(), out w, out h);
            case ScreenId.Settings: return BuildSettingsImage(sim, sim.WorldSeed, settings, SettingsWidth, SettingsHeight(sim), out w, out h);
            case ScreenId.CircuitSettings: return BuildCircuitSettingsImage(sim, CircuitSettingsWidth, CircuitSettingsHeight, out w, out h);
            case ScreenId.Help: return BuildHelpImage(sim.HelpPage, HelpWidth, HelpHeight(sim.HelpPage), out w, out h, sim);
            case ScreenId.CraftPicker: return BuildCraftPickerImage(sim, 1100, CraftPickerHeight(sim), out w, out h);
            case ScreenId.Chest: return BuildChestImage(sim, 1100, ChestHeight(), out w, out h);
            case ScreenId.CharacterEditor: return BuildCharacterEditorImage(sim, CharacterEditorWidth, CharacterEditorHeight(sim), out w, out h);
            case ScreenId.Diary: return BuildDiaryImage(sim, 1000, DiaryHeight(sim), out w, out h);
            case ScreenId.Chat: return BuildChatImage(sim, 1000, ChatHeight(sim), out w, out h);
            default: w = h = 0; return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Hands a screen picture to the renderer slot that draws that screen. An empty picture or
    /// ScreenId.None leaves every slot as it is.
    /// </summary>
    private static void SetActiveScreenImage(WorldRenderer renderer, ScreenId screen, byte[] rgba, int w, int h)
    {
        // An empty or zero-sized image leaves the renderer's current picture in place.
        if (rgba.Length == 0 || w <= 0 || h <= 0) return;
        // A screen id without a case here, such as None, changes nothing.
        switch (screen)
        {
            case ScreenId.Welcome: renderer.SetWelcomeImage(rgba, w, h); break;
            case ScreenId.Pause: renderer.SetPauseImage(rgba, w, h); break;
            case ScreenId.PhotoGallery: renderer.SetPhotoGalleryImage(rgba, w, h); break;
            case ScreenId.BlockBook: renderer.SetBlockBookImage(rgba, w, h); break;
            case ScreenId.AdventureBook: renderer.SetAdventureBookImage(rgba, w, h); break;
            case ScreenId.LanLobby: renderer.SetLanLobbyImage(rgba, w, h); break;
            case ScreenId.Games: renderer.SetGamesImage(rgba, w, h); break;
            case ScreenId.Achievements: renderer.SetAchievementsImage(rgba, w, h); break;
            case ScreenId.Stats: renderer.SetStatsImage(rgba, w, h); break;
            case ScreenId.Quests: renderer.SetQuestsImage(rgba, w, h); break;
            case ScreenId.Bestiary: renderer.SetBestiaryImage(rgba, w, h); break;
            case ScreenId.Collection: renderer.SetCollectionImage(rgba, w, h); break;
            case ScreenId.Recipes: renderer.SetRecipesImage(rgba, w, h); break;
            case ScreenId.Settings: renderer.SetSettingsImage(rgba, w, h); break;
            case ScreenId.CircuitSettings: renderer.SetCircuitSettingsImage(rgba, w, h); break;
            case ScreenId.Help: renderer.SetHelpImage(rgba, w, h); break;
            case ScreenId.CraftPicker: renderer.SetCraftPickerImage(rgba, w, h); break;
            case ScreenId.Chest: renderer.SetChestImage(rgba, w, h); break;
            case ScreenId.CharacterEditor: renderer.SetCharacterEditorImage(rgba, w, h); break;
            case ScreenId.Diary: renderer.SetDiaryImage(rgba, w, h); break;
            case ScreenId.Chat: renderer.SetChatImage(rgba, w, h); break;
        }
    }

    /// <summary>History key of the device panel: the configured block, its tab and catalogue page.</summary>
    private static string CircuitDeviceNavigationContext(Simulation sim)
    {
        // The key holds the configured block's coordinates plus the panel's catalogue and page, so
        // each device and view gets its own history entry.
        var panel = CircuitDevicePanel(sim);
        return $"circuit:{sim.CircuitSettingsX}:{sim.CircuitSettingsY}:{sim.CircuitSettingsZ}:{panel.Catalog}:{panel.Page}";
    }

    /// <summary>History key of the games catalogue: its page and the selected game.</summary>
    private static string GamesCatalogNavigationContext(Simulation sim) =>
        $"games:{sim.GamesPage}:{GameCatalogStates.GetOrCreateValue(sim).Selected}";

    /// <summary>History key of the help screen: its page and the section shown on each card page.</summary>
    private static string HelpNavigationContext(Simulation sim)
    {
        var state = HelpPanels.GetOrCreateValue(sim);
        return $"help:{sim.HelpPage}:{state.ControlsSection}:{state.ActivitiesSection}";
    }

    /// <summary>
    /// A height of 0 means a default box: 50 px for headings, 68 px otherwise. Headings use the
    /// accent colour, muted text uses the grey HUD colour, and other text is near-white. Text that
    /// overflows ends in an ellipsis, and singleLine turns off wrapping. The font, brush and format
    /// are created and disposed on every call.
    /// </summary>
    private static void PanelText(Graphics g, string text, int x, int y, int width, float size = 18,
        bool heading = false, bool muted = false, int height = 0, bool singleLine = false)
    {
        using Font font = new(EmojiFontFamily, size, heading ? FontStyle.Bold : FontStyle.Regular);
        using SolidBrush brush = new(heading ? HudAccent : muted ? HudMuted : Color.FromArgb(240, 235, 244, 255));
        using StringFormat format = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = singleLine ? StringFormatFlags.NoWrap : 0 };
        g.DrawString(SafeUiText(text), font, brush, new RectangleF(x, y, width, height > 0 ? height : (heading ? 50 : 68)), format);
    }

    /// <summary>
    /// Text as GDI+ can draw it: null becomes empty, control characters other than line breaks and
    /// tabs are dropped, and a variation selector or joiner left at either edge (the remains of a
    /// cut-off emoji) is trimmed so no empty box is shown.
    /// </summary>
    private static string SafeUiText(string text)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var clean = new System.Text.StringBuilder(text.Length);
        // Every control character except newline and tab is dropped, so a carriage return
        // disappears and CRLF becomes LF.
        foreach (char c in text)
            if (!char.IsControl(c) || c == '\n' || c == '\t') clean.Append(c);
        char[] loose = { '\uFE0F', '\uFE0E', '\u200D' };
        return clean.ToString().TrimStart(loose).TrimEnd('\uFE0F', '\u200D');
    }

    /// <summary>
    /// Measures the sanitised text; a GDI+ failure on an unusual glyph run falls back to an estimate
    /// of one font height per line and about half an em per character.
    /// </summary>
    private static SizeF MeasureStringSafe(Graphics g, string text, Font font)
    {
        // The text is cleaned before measuring, so the size matches what PanelText and DrawButton
        // actually draw.
        string safe = SafeUiText(text);
        // Only ArgumentException and ExternalException are caught; any other exception still
        // reaches the caller.
        try { return g.MeasureString(safe, font); }
        catch (Exception ex) when (ex is ArgumentException or ExternalException)
        {
            var lines = safe.Split('\n');
            // The fallback uses the longest line times 0.6 of the font size for width, and the
            // line count times the font height for height. For "abcd\nab" at 20 pt, the width is 4
            // × 20 × 0.6 = 48.
            return new SizeF(lines.Max(line => line.Length) * font.Size * 0.6f, lines.Length * font.GetHeight(g));
        }
    }

    /// <summary>
    /// Themed rounded button that also registers a click target with the same rectangle in the
    /// current button list (<see cref="_knopDoel"/>). The label is sanitised once, so what is drawn
    /// and what is stored match.
    /// </summary>
    private static void DrawButton(Graphics g, int x, int y, int w, int h, string label, bool selected = false,
        Action<Simulation, Settings> action = null, float fontPt = 18f)
    {
        // The label is cleaned once here, so the drawn text and the stored UiButton.Label are the
        // same string.
        label = SafeUiText(label);
        // In high contrast, a selected button is yellow with black text and any other button is
        // black with white text, both with a white border. Otherwise, KitHudColour gives the theme
        // colour, with the values shown as fallbacks.
        Color fill = _uiHighContrast ? (selected ? Color.FromArgb(255, 255, 230, 0) : Color.Black)
            : selected ? KitHudColour("accent", Color.FromArgb(255, 255, 205, 108), 235) : KitHudColour("tile", Color.FromArgb(230, 42, 52, 80));
        Color border = _uiHighContrast ? Color.White
            : selected ? KitHudColour("accent", Color.FromArgb(255, 255, 205, 108)) : KitHudColour("tileBorder", Color.FromArgb(120, 176, 196, 236));
        Color text = _uiHighContrast ? (selected ? Color.Black : Color.White)
            : selected ? KitHudColour("accentText", Color.FromArgb(255, 30, 24, 12)) : KitHudColour("text", Color.FromArgb(255, 240, 245, 255));
        // The caller's smoothing mode is saved and restored after the shapes, so text and later
        // drawing keep their own setting.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The radius shrinks with small buttons so a 36 px high button stays a pill, not a circle.
        int radius = Math.Max(4, Math.Min(14, h / 3));
        FillRoundedRect(g, fill, x, y, w, h, radius);
        // The border is 2 px wide for selected buttons and in high-contrast mode, and 1 px
        // otherwise.
        DrawRoundedRect(g, border, selected || _uiHighContrast ? 2 : 1, x, y, w, h, radius);
        g.SmoothingMode = smoothing;
        using var font = new Font(EmojiFontFamily, fontPt, FontStyle.Bold);
        using var brush = new SolidBrush(text);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap,
        };
        // The label is centred on one line inside a 6 px side and 2 px top/bottom inset, with an
        // ellipsis if it is too long. The click target then goes to _knopDoel, or to
        // _settingsButtons when _knopDoel is null.
        g.DrawString(label, font, brush, new RectangleF(x + 6, y + 2, w - 12, h - 4), format);
        (_knopDoel ?? _settingsButtons).Add(new UiButton { Rect = new Rectangle(x, y, w, h), Label = label, LabelFontPt = fontPt, OnClick = action });
    }

    /// <summary>Title, grey intro line and the Back/Close pair that every information screen shares.</summary>
    private static void InfoPanelHeader(Graphics g, Simulation sim, int w, string title, string subtitle)
    {
        // The layout matches the welcome page header: a title that leaves 360 px free, an intro at
        // y = 78, and the button pair at the top right.
        PanelText(g, title, 32, 20, w - 360, 28f, true);
        PanelText(g, subtitle, 34, 78, w - 68, 17f, false, true);
        // Back goes to the router's previous screen, while Close leaves every menu and resumes
        // play.
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s), 18);
    }

    /// <summary>
    /// Clickable card: title, detail and an optional hint at the bottom. An accent card gets the
    /// accent stripe; a first card is where keyboard focus starts.
    /// </summary>
    private static void ActivityCard(Graphics g, int x, int y, int w, int h, string title, string detail, string hint,
        bool accent, bool first, Action<Simulation, Settings> action)
    {
        // Cards that are not accent cards get a fixed light-blue border, and all cards use a
        // corner radius of 12.
        HudPanel(g, x, y, w, h, accent ? HudAccent : Color.FromArgb(150, 150, 180, 222), 12);
        // Cards 90 px or taller get larger fonts and more spacing. Shorter cards keep the title
        // and detail on one line each.
        bool roomy = h >= 90;
        PanelText(g, title, x + 16, y + (roomy ? 10 : 4), w - 32, roomy ? 18f : 16f, true, false, roomy ? 32 : 26, true);
        // A hint reserves 26 px at the bottom of the card; without one, the detail can use that
        // space.
        int hintH = hint is null ? 0 : 26;
        // The detail height is the card height minus the title area and the hint, at least 18 px.
        // For h = 120 with a hint, that is 120 − 48 − 26 = 46. For h = 60 without a hint, it is
        // max(18, 30) = 30.
        PanelText(g, detail, x + 16, y + (roomy ? 44 : 29), w - 32, roomy ? 15f : 13f, false, true, Math.Max(18, h - (roomy ? 48 : 30) - hintH), !roomy);
        // The whole card is the click target, with the cleaned title as its label. It goes to
        // _knopDoel, or to _infoButtons when _knopDoel is null.
        if (hint is not null) PanelText(g, hint, x + 16, y + h - hintH - 2, w - 32, 13f, false, false, hintH, true);
        (_knopDoel ?? _infoButtons).Add(new UiButton { Rect = new Rectangle(x, y, w, h), Label = SafeUiText(title), LabelFontPt = roomy ? 18f : 16f, DefaultFocus = first, OnClick = action });
    }

    /// <summary>
    /// Finishes an information screen: the painted buttons are handed to the router for this screen
    /// and the bitmap is returned as RGBA.
    /// </summary>
    private static byte[] EindInfoScherm(ScreenId screen, Bitmap bmp, int w, int h)
    {
        // Only _infoButtons is snapshotted. Cards reach the router here only when _knopDoel is
        // null or points at that same list.
        UiRouter.Snapshot(screen, _infoButtons, w, h);
        return BitmapToRgba(bmp, w, h);
    }

    /// <summary>Dark rounded backdrop used by new or simple panels.</summary>
    private static void PanelBackground(Graphics g, int w, int h)
    {
        // These quality modes stay set on the Graphics object for all drawing that follows on this
        // panel.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using LinearGradientBrush background = new(new Rectangle(0, 0, w, h),
            _uiHighContrast ? Color.Black : KitHudColour("background", Color.FromArgb(252, 22, 28, 44)),
            _uiHighContrast ? Color.Black : KitHudColour("panel", Color.FromArgb(252, 16, 22, 36)),
            LinearGradientMode.Vertical);
        // The gradient runs from top to bottom between the theme background and panel colours; in
        // high contrast, it is plain black.
        g.FillRectangle(background, 0, 0, w, h);
        // The border sits 6 px inside the edges; width w − 13 leaves 6 px on the left and 7 on the
        // right. For w = 1100, it spans x = 6 to 1093.
        DrawRoundedRect(g, KitHudColour("panelBorder", Color.FromArgb(95, 255, 213, 92)), 1, 6, 6, w - 13, h - 13, 16);
    }

    /// <summary>
    /// Shorthand for a 64 px high, 18 pt button.
    /// </summary>
    private static void PanelButton(Graphics g, int x, int y, int w, string label, bool active,
        Action<Simulation, Settings> click) => DrawButton(g, x, y, w, 64, label, active, click, 18);

    /// <summary>Themed page-navigation button whose action is supplied by presentation code.</summary>
    private static void DrawPageButton(Graphics g, int x, int y, int w, int h,
        string label, bool active, Action<Simulation, Settings> click, int delta)
    {
        // DrawButton appends the new button. The next lines pick the same list by the same rule
        // and tag its last entry, so both must fall back to _settingsButtons the same way.
        DrawButton(g, x, y, w, h, label, active, click);
        List<UiButton> buttons = _knopDoel ?? _settingsButtons;
        buttons[^1].PageDelta = delta;
    }

    private static void ApplyPanelProfile(Simulation sim, Settings settings, string profile)
    {
        // If the profile cannot be applied, the method returns and neither the simulation nor the
        // saved settings change.
        if (!settings.ApplyProfile(profile)) return;
        ApplyPersistentSettingsToSim(sim, settings);
        sim.SetViewDistance(settings.ViewDistance);
        // The view-distance selector has three levels: above 15 gives 2, 7 to 15 gives 1, and 6 or
        // less gives 0. For example, 12 gives 1.
        sim.ViewDistanceSel = settings.ViewDistance > 15 ? 2 : settings.ViewDistance > 6 ? 1 : 0;
        // IndexOf returns −1 when the value is not one of the steps, and Math.Max turns that into
        // index 0. The texture selector below works the same way.
        int renderIndex = Array.IndexOf(Settings.RenderScaleSteps, settings.RenderScalePct);
        sim.RenderScaleSel = Math.Max(0, renderIndex);
        int textureIndex = Array.IndexOf(Settings.TextureQualitySteps, settings.TextureQuality);
        sim.TextureQualitySel = Math.Max(0, textureIndex);
        sim.GraphicsPresetSel = settings.GraphicsPreset;
        // The profile's description is stored in LastCraft as the status message.
        sim.SettingsDirty = true; sim.LastCraft = Settings.ProfileDescription(profile);
        // A failed save is ignored, so the profile still applies for this session.
        try { settings.Save(Settings.DefaultPath); } catch { /* local defaults may be read-only */ }
    }

    private static void SetPanelLocalPlayers(Simulation sim, int count)
    {
        // The count from before the change is kept, so only newly added slots spawn. Lowering the
        // count spawns no one, and going from 1 to 4 spawns all three guests.
        int before = sim.LocalPlayers;
        sim.SetLocalPlayers(count);
        // New guests spawn beside the host with independent cameras (splitscreen).
        Vector3 anchor = sim.Player.Position;
        // Guests appear near the host: player 2 at +2 X, player 3 at −2 X, player 4 at +2 Z. Each
        // guest camera is assigned from the host camera, and its eye is then set to the guest's
        // eye.
        if (before < 2 && sim.LocalPlayers >= 2) { sim.Player2.Spawn(anchor + new Vector3(2, 0, 0)); sim.Camera2 = sim.Camera; sim.Camera2.Eye = sim.Player2.Eye; }
        if (before < 3 && sim.LocalPlayers >= 3) { sim.Player3.Spawn(anchor + new Vector3(-2, 0, 0)); sim.Camera3 = sim.Camera; sim.Camera3.Eye = sim.Player3.Eye; }
        if (before < 4 && sim.LocalPlayers >= 4) { sim.Player4.Spawn(anchor + new Vector3(0, 0, 2)); sim.Camera4 = sim.Camera; sim.Camera4.Eye = sim.Player4.Eye; }
        // The new player count is shown as the status message.
        sim.SettingsDirty = true; sim.LastCraft = $"{sim.LocalPlayers} speler(s) op dit scherm.";
    }

    private static byte[] BuildSettingsImage(Simulation sim, int seedNow, Settings settings, int w, int h, out int outW, out int outH)
    {
        // High contrast is taken from the settings before drawing. The final size comes from
        // KitSettingsImage's out values.
        EnablePanelHistory(sim); outW = w; outH = h; _uiHighContrast = settings.HighContrastUi;
        return KitSettingsImage(sim, settings, out outW, out outH);
    }

    /// <summary>
    /// Editing slots 2–4 map to those players' fields, and any other slot maps to the main player's
    /// fields. A part not listed here reads PlayerExtraTile.
    /// </summary>
    private static Tile? AppearanceValue(Simulation s, AppearancePart part) => (s.EditingPlayerSlot, part) switch
    {
        (2, AppearancePart.Shirt) => s.Player2Color, (3, AppearancePart.Shirt) => s.Player3Color, (4, AppearancePart.Shirt) => s.Player4Color,
        (2, AppearancePart.Skin) => s.Player2Skin, (3, AppearancePart.Skin) => s.Player3Skin, (4, AppearancePart.Skin) => s.Player4Skin,
        (2, AppearancePart.Hair) => s.Player2Hair, (3, AppearancePart.Hair) => s.Player3Hair, (4, AppearancePart.Hair) => s.Player4Hair,
        (2, AppearancePart.Eyes) => s.Player2Eyes, (3, AppearancePart.Eyes) => s.Player3Eyes, (4, AppearancePart.Eyes) => s.Player4Eyes,
        (2, AppearancePart.Hat) => s.Player2Hat, (3, AppearancePart.Hat) => s.Player3Hat, (4, AppearancePart.Hat) => s.Player4Hat,
        (2, AppearancePart.Glasses) => s.Player2Accessory, (3, AppearancePart.Glasses) => s.Player3Accessory, (4, AppearancePart.Glasses) => s.Player4Accessory,
        (2, AppearancePart.Cape) => s.Player2Cape, (3, AppearancePart.Cape) => s.Player3Cape, (4, AppearancePart.Cape) => s.Player4Cape,
        (_, AppearancePart.Shirt) => s.PlayerColor, (_, AppearancePart.Skin) => s.PlayerSkin, (_, AppearancePart.Hair) => s.PlayerHair,
        (_, AppearancePart.Eyes) => s.PlayerEyes, (_, AppearancePart.Hat) => s.PlayerHat, (_, AppearancePart.Glasses) => s.PlayerAccessory,
        (_, AppearancePart.Cape) => s.PlayerCape, _ => s.PlayerExtraTile
    };

    /// <summary>
    /// Shirt, skin, eyes and the default extra tile need a non-null value; with null,
    /// Nullable.Value throws InvalidOperationException. Hair, hat, glasses and cape accept null.
    /// </summary>
    private static void SetAppearanceValue(Simulation s, AppearancePart part, Tile? value)
    {
        switch ((s.EditingPlayerSlot, part))
        {
            case (2, AppearancePart.Shirt): s.Player2Color = value!.Value; break;
            case (3, AppearancePart.Shirt): s.Player3Color = value!.Value; break;
            case (4, AppearancePart.Shirt): s.Player4Color = value!.Value; break;
            case (2, AppearancePart.Skin): s.Player2Skin = value!.Value; break;
            case (3, AppearancePart.Skin): s.Player3Skin = value!.Value; break;
            case (4, AppearancePart.Skin): s.Player4Skin = value!.Value; break;
            case (2, AppearancePart.Hair): s.Player2Hair = value; break;
            case (3, AppearancePart.Hair): s.Player3Hair = value; break;
            case (4, AppearancePart.Hair): s.Player4Hair = value; break;
            case (2, AppearancePart.Eyes): s.Player2Eyes = value!.Value; break;
            case (3, AppearancePart.Eyes): s.Player3Eyes = value!.Value; break;
            case (4, AppearancePart.Eyes): s.Player4Eyes = value!.Value; break;
            case (2, AppearancePart.Hat): s.Player2Hat = value; break;
            case (3, AppearancePart.Hat): s.Player3Hat = value; break;
            case (4, AppearancePart.Hat): s.Player4Hat = value; break;
            case (2, AppearancePart.Glasses): s.Player2Accessory = value; break;
            case (3, AppearancePart.Glasses): s.Player3Accessory = value; break;
            case (4, AppearancePart.Glasses): s.Player4Accessory = value; break;
            case (2, AppearancePart.Cape): s.Player2Cape = value; break;
            case (3, AppearancePart.Cape): s.Player3Cape = value; break;
            case (4, AppearancePart.Cape): s.Player4Cape = value; break;
            case (_, AppearancePart.Shirt): s.PlayerColor = value!.Value; break;
            case (_, AppearancePart.Skin): s.PlayerSkin = value!.Value; break;
            case (_, AppearancePart.Hair): s.PlayerHair = value; break;
            case (_, AppearancePart.Eyes): s.PlayerEyes = value!.Value; break;
            case (_, AppearancePart.Hat): s.PlayerHat = value; break;
            case (_, AppearancePart.Glasses): s.PlayerAccessory = value; break;
            case (_, AppearancePart.Cape): s.PlayerCape = value; break;
            default: s.PlayerExtraTile = value!.Value; break;
        }
        // Both flags are set, so the editor image and the settings are marked as changed together.
        s.CharacterEditorDirty = s.SettingsDirty = true;
    }

    /// <summary>Keeps one authoritative, self-contained avatar on screen while editing.</summary>
    private static void UpdateCharacterPreview(Simulation sim, float dt)
    {
        // An empty (null) appearance part becomes byte 255 in the preview.
        byte Value(AppearancePart part) => AppearanceValue(sim, part) is Tile t ? (byte)t : (byte)255;
        // Advance real state (even when closed) so the whole editor has one source.
        sim.CharacterPreviewYaw += dt * 0.7f;
        // A new preview player is built on every call at the origin with slot 99, taking each tile
        // from the slot being edited.
        sim.CharacterPreviewPlayer = new NetRemotePlayer
        {
            Slot = 99,
            Pos = Vector3.Zero,
            Yaw = sim.CharacterPreviewYaw,
            ColorTile = Value(AppearancePart.Shirt),
            HatTile = Value(AppearancePart.Hat),
            SkinTile = Value(AppearancePart.Skin),
            HairTile = Value(AppearancePart.Hair),
            EyeTile = Value(AppearancePart.Eyes),
            AccessoryTile = Value(AppearancePart.Glasses),
            CapeTile = Value(AppearancePart.Cape),
            ExtraKind = (byte)(sim.EditingPlayerSlot == 1 ? (int)sim.PlayerExtraKind : (int)Simulation.PlayerExtra.Geen),
            ExtraTile = (byte)sim.PlayerExtraTile
        };
    }
}
