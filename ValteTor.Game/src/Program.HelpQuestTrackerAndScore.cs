/*
 * Draws the help screen and the HUD quest list, compact quest tracker and score badge into 32-bit
 * ARGB bitmaps with System.Drawing, and returns each as an RGBA byte array through BitmapToRgba.
 * BuildHelpImage empties the shared _helpButtons list and then refills it while it draws, so the
 * clickable areas match the image it returns. Each button's callback receives the Simulation and
 * Settings and sets fields such as HelpPage, HelpDirty or a panel's Open flag. The chosen help
 * page is stored on the Simulation, and the chosen section comes from a per-simulation
 * HelpPanelState. The quest overlays share CompactQuestInstruction, which maps a quest title to a
 * short hint.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteTor.Core;
using ValteTor.Render;
using NAudio.Wave;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Drawing = System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    // === Hulp & instructies ===
    private static byte[] BuildHelpImage(int page, int w, int h, out int outW, out int outH, Simulation? simulation = null)
    {
        // The reported size is just the requested size, and the bitmap below is created at exactly
        // w by h.
        outW = w;
        outH = h;
        var localPage = page;
        var sim = simulation;
        // With no simulation the Classic edition's rules decide which cards and texts appear.
        var profile = GameEditionRules.For(sim?.Edition ?? WorldEdition.Classic);
        if (sim != null)
        {
            // The high-contrast choice is copied into a static field before anything is drawn.
            // When no simulation is passed, the value from the previous build stays in place.
            _uiHighContrast = sim.HighContrastUi;
        }
        // The page is normalized before any comparison with 0, 1 or 2 below. The Previous and Next
        // buttons at the bottom step through the same function.
        localPage = NormalizeHelpPage(localPage);
        // The list is cleared first so it holds only this image's buttons. Right after a
        // DrawButton call, the code below reads _helpButtons[^1] as the button just drawn.
        _helpButtons!.Clear();
        _knopDoel = _helpButtons;
        _helpImgW = w;
        _helpImgH = h;
        // The using declarations dispose the bitmap and graphics after BitmapToRgba has copied the
        // pixels at the return.
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);

        PanelBackground(g, w, h);
        PanelText(g, "Hulp", 32, 20, w - 360, 30f, true);
        PanelText(g, "Zo speel je FunCraft. Je kunt de actiekaarten ook aanklikken.", 34, 78, w - 70, 17f, false, true);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18f);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s), 18f);

        string[] titels = ["Besturing", "Wat kan ik doen?", "Hulp & diagnose"];
        // Three tabs share the width after a 32-pixel margin on each side and two 12-pixel gaps
        // (32+32+12+12 = 88). With w = 1000, tabW is 304, the tabs start at x = 32, 348 and 664,
        // and the last one ends at 968.
        int tabW = (w - 88) / 3;
        for (int i = 0; i < titels.Length; i++)
        {
            // A for-loop variable is shared by every closure made in the loop, so each button
            // captures its own copy of the tab index.
            var target = i;
            DrawButton(g, 32 + i * (tabW + 12), 116, tabW, 60, titels[i], localPage == i, (s, _) =>
            {
                s.HelpPage = target;
                s.HelpDirty = true;
            }, 18f);
            // The tab of the page being shown gets the default keyboard focus.
            _helpButtons[^1].DefaultFocus = localPage == i;
        }

        // There is one state per simulation, created on first use. Without a simulation a
        // throwaway state is used, so a section chosen there is not kept.
        var panelState = sim == null ? new HelpPanelState() : HelpPanels.GetOrCreateValue(sim);
        // The section only matters on pages 0 and 1. Page 2 draws no section row and no cards.
        int activeSection = localPage == 0 ? panelState.ControlsSection : panelState.ActivitiesSection;
        if (localPage < 2)
        {
            string[] sections = localPage == 0
                ? ["Lopen", "Bouwen", "Samen spelen", "Schakelaars"]
                : ["Spelen", "Boeken & bouwen", "Tijd & wereld", "Fabriek"];
            // Four section buttons share the width minus the margins and three 12-pixel gaps. With
            // w = 1000 that is (1000 − 64 − 36) / 4 = 225, so the buttons start at x = 32, 269,
            // 506 and 743.
            int sectionW = (w - 64 - (sections.Length - 1) * 12) / sections.Length;
            for (int i = 0; i < sections.Length; i++)
            {
                var target = i;
                DrawButton(g, 32 + i * (sectionW + 12), 192, sectionW, 54, sections[i], activeSection == i, (s, _) =>
                {
                    // localPage is captured at build time, so a click stores the section for the
                    // page that was drawn.
                    if (localPage == 0) panelState.ControlsSection = target; else panelState.ActivitiesSection = target;
                    s.HelpDirty = true;
                }, 17f);
            }
        }

        // Two card columns share the width minus both 32-pixel margins and one 12-pixel gap. With
        // w = 1000, columnWidth is 462.
        int columnWidth = (w - 76) / 2;
        int cardIndex = 0;
        // Control cards are taller than activity cards. With an 8-pixel gap, page 0 rows start 124
        // pixels apart and page 1 rows 94 pixels apart.
        int rowHeight = localPage == 0 ? 116 : 86;
        // Sections 0 to 2 are matched explicitly. The final else-if for page 0 takes every other
        // section value, so an out-of-range section still shows the fourth group of cards.
        if (localPage == 0 && activeSection == 0)
        {
            Card("WASD", "Lopen", "W vooruit · S achteruit · A en D opzij.");
            Card("Muis", "Rondkijken", "Beweeg de muis om je heen te kijken.");
            Card("Spatie", "Springen & salto", "In de lucht nog eens: dubbele sprong met salto. Een derde keer (of vasthouden) en je vliegt. F: vliegen aan of uit.");
            Card("L-Shift", "Rennen", "Gebruik de linker Shift terwijl je loopt.");
            Card("L-Ctrl", "Bukken & duiken", "Houd Ctrl vast om te bukken. In water duik je; tijdens vliegen daal je.");
            Card("Spatie", "Zwemmen", "In water ga je omhoog. Laat los om te drijven.");
        }
        else if (localPage == 0 && activeSection == 1)
        {
            Card("Klik L", "Weghalen", "Linkermuis op een blok. Je raapt de grondstof op.");
            Card("Klik R", "Bouwen & gebruiken", "Plaats je keuze. Klik op een deur of kist om die te gebruiken.");
            Card("1–9", "Een vakje kiezen", "Kies een van de zichtbare vakjes in je snelbalk.");
            Card("Wiel", "Een item kiezen", "Blader door de items in de huidige categorie.");
            // The same card describes different category contents depending on whether the edition
            // allows voxel prefabs.
            Card("Ctrl+wiel", "Categorie wisselen", profile.AllowVoxelPrefabs ? "Blokken, bouwwerken, dieren en andere categorieën." : "Wissel tussen echte stenen, platen, tegels, ronde vormen, daken en bladeren.");
            // Play resumes gameplay before the undo runs.
            Card("Ctrl+Z", "Bouw ongedaan", "Een heel bouwwerk in één keer terug. Ook via Ongedaan maken in het bouwboek.", Play(s => s.UndoLastBuild()));
        }
        else if (localPage == 0 && activeSection == 2)
        {
            Card("P1", "Speler 1", "WASD · muis · spatie · Ctrl bukken · X zitten of instappen.");
            Card("P2", "Speler 2", "Pijltjes · num 8/2/4/6 kijken · R-Shift springt · R-Ctrl bukken · num 9 zitten of instappen.");
            Card("P3", "Speler 3", "IJKL lopen · U springen · O bukken · M zitten of instappen.");
            Card("P4", "Speler 4", "TFGH lopen · R springen · Y bukken · V zitten of instappen.");
            Card("P2", "Eigen bouwselectie", "Numpad +/−: item · rechter Ctrl erbij: categorie.");
            Card("P3 / P4", "Eigen bouwselectie", "P3: numpad 1/3 + linker Alt. P4: /,* + rechter Alt.");
        }
        else if (localPage == 0)
        {
            // The fourth controls section depends on the edition. Without voxel prefabs it shows
            // part-building and district cards; with them it shows lamp and switch cards.
            if (!profile.AllowVoxelPrefabs)
            {
                Card("Bouwboek", "Echte LEGO-onderdelen", "Kies een onderdeel, toegestane kleur en richting. F3 draait de vaste vorm.",
                    Book(s => { s.SetBlockBookFilter(5); s.BlockBookOpen = true; }));
                Card("X", "Gebouwen bedienen", "De vaste speelplekken hebben knoppen en schakelaars. Ga naar het bedienpunt en druk X.");
                Card("Routes", "Themagebied kiezen", "Kies een LEGO-gebied of een van de speelplekken. Je persoonlijke pijl wijst de weg.",
                    Book(s => OpenPartDistricts(s)));
            }
            else
            {
                Card("1", "Plaats je lampen", "Kies Schakelbare lamp, Lichtblok of een lampmeubel in het bouwboek.", Book(s => { s.SetBlockBookFilter(2); s.BlockBookOpen = true; }));
                Card("2", "Plaats een schakelaar", "Zet hem bij je lampen. Rechtsklik zet de schakelaar aan of uit.");
                Card("3", "Kies het bereik", "Shift+rechtsklik of Tab en Instellen. Kamer, huis of kasteel: tot 64 meter.");
                Card("Klik R", "Een lamp bedienen", "Rechtsklik op de lamp: aan of uit. Een schakelaar in de buurt regelt hem automatisch.");
                Card("Sensor", "Vanzelf schakelen", "Een nachtsensor reageert op donker, een bewegingsmelder op spelers.");
                Card("Verder", "Signaalverlenger", "Geef het signaal door over langere afstand. Draad leggen is niet nodig.");
            }
        }
        else if (localPage == 1 && activeSection == 0)
        {
            // Both the title and the text depend on AllowOrdinaryAnimals. The hotkey argument
            // lights the card while that key is held.
            Card("T", profile.AllowOrdinaryAnimals ? "Dier temmen" : "Met een minifiguur praten", profile.AllowOrdinaryAnimals ? "Loop naar een dier. Je nieuwe vriend volgt je." : "Ga dichtbij een personage staan en maak contact.", Play(s => s.ActionTame++), T);
            Card("F", "Vliegen aan / uit", "Kijk van boven op je wereld.", Play(s => s.ActionFly++), F);
            // Leaving out the fishing card moves every later card back by one slot in the grid.
            if (profile.AllowOrdinaryAnimals)
            {
                Card("L", "Vissen", "Ga bij water staan en gooi je hengel uit.", Play(s => s.ActionFish++), L);
            }
            Card("X", "Zitten & instappen", "Stoel: zitten/opstaan. Voertuig: in/uit; eerst veilig landen.", Play(s => s.ActionMount++), X);
            Card("V", "Voertuigen zoeken", "Bekijk richting en afstand. Ook via de knop naast Menu.", Play(s => s.VehicleFinderOpen = true), V);
            Card("P", "Foto maken", "Je foto komt in het fotoboek.", Play(s => s.ActionPhoto++), P);
            Card("L-Shift+E", "Confetti-feest", "Je vrienden springen mee. Gewone E kiest het volgende item.", Play(s => s.ActionParty++), E);
            Card("F4", "Dagboek", "Lees wat je tijdens je avonturen hebt meegemaakt.", Book(s => { s.DiaryOpen = true; s.DiaryDirty = true; }));
        }
        else if (localPage == 1 && activeSection == 1)
        {
            Card("K", "Schattenalbum", "Zoek schatten en vul de lege plekken in je album.", Book(s => { s.CollectionOpen = true; s.CollectionDirty = true; }), K);
            Card("`", "Grondstoffenboek", "Bekijk de materialen en kies wat je wilt bouwen.", Book(s => { s.SetBlockBookFilter(5); s.BlockBookOpen = true; }));
            if (profile.AllowOrdinaryAnimals)
            {
                Card("F7", "Dieren bouwen", "Kies een echt dier en zet het in je wereld.", Book(s => { s.BestiaryOpen = true; s.BestiaryDirty = true; }));
            }
            Card("R", "Receptenboek", "Ontdek combinaties en maak ze naast een werkbank.", Book(s => { s.RecipesOpen = true; s.RecipesDirty = true; }), R);
            Card("F1", "Spelregels & opnieuw", "Lees de regels, speel verder of stop de ronde.", Book(s => OpenActiveGameInstructions(s)));
            Card("F8", "Mijlpalen", "Bekijk wat je hebt bereikt en wat er nog kan.", Book(s => { s.AchievementsOpen = true; s.AchievementsDirty = true; }));
            Card("C", "Combineren & camera", "Bij een werkbank: combineren. In de LEGO-wereld anders: camera achter je poppetje.", Play(s => s.ActionCraft++), C);
            Card("F11", "Fotoboek", "Bekijk de foto's die je hebt gemaakt.", Book(s => { s.PhotoGalleryOpen = true; s.PhotoGalleryDirty = true; }));
        }
        else if (localPage == 1 && activeSection == 2)
        {
            Card("B", "Markering maken", "Onthoud deze plek. Je pijl kan je terugbrengen.", Play(s => s.ActionWaypoint++), B);
            Card("N", "Slapen", "Sla 's nachts de tijd over tot de ochtend.", Play(s => s.ActionSleep++), N);
            Card("J", "Een uur eerder", "Zet de tijd een uur terug.", Play(s => s.ActionTimeShiftBack++), J);
            // Both time-shift cards use J as their hotkey, so holding J lights both of them.
            Card("L-Shift+J", "Een uur later", "Zet de tijd een uur vooruit.", Play(s => s.ActionTimeShiftFwd++), J);
            Card("M", "Mini-kaart", "Zet het kleine kaartje aan of uit.", Play(s => s.ActionMinimap++), M);
            // The speed cycles 1 → 2 → 3 → 1 because (int)SpeedMul % 3 + 1 maps 1 to 2, 2 to 3 and
            // 3 to 1. A fractional value such as 1.5 is truncated to 1 first and becomes 2.
            Card("U", "Snellere tijd", "Wissel tussen normale, dubbele en driedubbele tijd.", Play(s => s.Time.SpeedMul = Math.Clamp((int)s.Time.SpeedMul % 3 + 1, 1, 3)), U);
            Card("Esc", "Nieuwe wereld", "Kies een nieuwe kaart of begin dezelfde kaart opnieuw.", Book(s => { s.PausePage = 3; s.PauseOpen = true; s.PauseDirty = true; }));
            Card("O", "Instellingen", "Beeld, geluid, besturing en een rustiger scherm.", Book(s => { s.SettingsPage = 0; s.SettingsOpen = true; s.SettingsDirty = true; }), O);
        }
        else if (localPage == 1)
        {
            // Fabriek
            Card("1", "Bouw je fabriek", "Bouwboek → Fabriek → Fruitfabriekhal.", Book(s => { s.SetBlockBookFilter(7); s.BlockBookOpen = true; }));
            Card("2", "Loop naar binnen", "Brede ingang → oven. Rechtsklik: opslag.");
            Card("3", "Verzamel fruit", "Bouw fruitbomen; pluk of raap rijp fruit.", Book(s => { s.SetBlockBookFilter(7); s.BlockBookOpen = true; }));
            Card("4", "Bouw je vervoer", "Zelf rails + Trein met kist. X: rijden.", Book(s => { s.SetBlockBookFilter(7); s.BlockBookOpen = true; }));
            Card("5", "Los bij de hal", "Stop bij de losplaats. Open de ovenopslag.");
            Card("6", "Bak en neem mee", "3 fruit → 8 seconden → Taart meenemen.");
            // These two notes use fixed y positions below the third card row. With six cards and
            // 94-pixel rows the cards end at y = 534, before 548.
            PanelText(g, "Ovenopslag: lossen → bakken → meenemen. De oven bakt door terwijl je dit scherm bekijkt.", 34, 548, w - 68, 16f, muted: true);
            PanelText(g, "Taart in je hand? Rechtsklik op een vrije tafel om hem neer te zetten. Je draagt één taart tegelijk.", 34, 581, w - 68, 16f, muted: true);
        }
        else
        {
            // The diagnosis page has no cards. It shows one status line per report file, the
            // newest support package, a grid of tool buttons and the version line.
            PanelText(g, "Rapporten en bestanden", 32, 202, w - 68, 21f, true);
            PanelText(g, $"{HelpFileStatus("Health", HealthReportPath)}", 34, 248, w - 68, 15f, muted: true);
            PanelText(g, $"{HelpFileStatus("Allescheck", AllCheckReportPath)}", 34, 274, w - 68, 15f, muted: true);
            PanelText(g, $"{HelpFileStatus("Supporttekst", SupportSummaryPath)}", 34, 300, w - 68, 15f, muted: true);
            PanelText(g, HelpLatestSupportBundleStatus(), 34, 326, w - 68, 15f, muted: true);
            (string Label, Action<Simulation, Settings> Run)[] tools =
            [
                ("Healthcheck", HelpWriteHealthReport),
                ("Allescheck", HelpWriteAllCheckReport),
                ("Supportpakket", HelpCreateSupportBundle),
                ("Supporttekst", HelpWriteSupportSummary),
                ("Open health", HelpOpenHealthReport),
                ("Open tekst", HelpOpenSupportSummary),
                ("Open map", HelpOpenSupportDirectory),
                ("Rustige HUD", HelpApplyActionFocus),
                ("Toegankelijk", HelpApplyAccessibilityProfile)
            ];
            // The nine tools fill three columns: i % 3 picks the column and i / 3 the row. The
            // rows start at y = 370, 434 and 498, so the last one ends at 552, before the version
            // line at 578.
            int toolW = (w - 88) / 3;
            for (int i = 0; i < tools.Length; i++)
            {
                // The tool handlers are used directly as click actions. Unlike card actions, they
                // neither resume gameplay nor close help.
                DrawButton(g, 32 + (i % 3) * (toolW + 12), 370 + (i / 3) * 64, toolW, 54, tools[i].Label, false, tools[i].Run, 17f);
            }
            PanelText(g, $"FunCraft {FunCraftVersion} · gebouwd {BuildStamp}", 34, 578, w - 68, 17f, true);
            PanelText(g, "Supportpakket: instellingen, save- en backupstatus, logs en beeldrapporten.", 34, 618, w - 68, 15f, muted: true);
        }

        // The multi-player hint appears only on card pages, at y = 628. A missing simulation
        // counts as one local player.
        if (localPage < 2)
        {
            int localPlayerCount = sim?.LocalPlayers ?? 1;
            if (localPlayerCount >= 3)
            {
                PanelText(g, "3–4 spelers: hun looptoetsen bedienen hun poppetjes. Gebruik de actiekaarten voor de overige acties.", 34, 628, w - 68, 14f, muted: true);
            }
        }

        // These two buttons step the page by −1 and +1 through NormalizeHelpPage. Their PageDelta
        // values are set on the button just added.
        DrawButton(g, 32, h - 54, 160, 40, "← Vorige", false, (s, _) => { s.HelpPage = NormalizeHelpPage(s.HelpPage - 1); s.HelpDirty = true; }, 16f);
        _helpButtons![^1].PageDelta = -1;
        DrawButton(g, 204, h - 54, 160, 40, "Volgende →", false, (s, _) => { s.HelpPage = NormalizeHelpPage(s.HelpPage + 1); s.HelpDirty = true; }, 16f);
        _helpButtons![^1].PageDelta = 1;
        PanelText(g, "Pijltjes / Tab · Enter kiezen · Esc terug", 396, h - 48, w - 430, 15f, muted: true);

        // The local functions below run during the drawing above. They share cardIndex,
        // columnWidth, rowHeight and the Graphics object through closure.
        return BitmapToRgba(bmp, w, h);

        // One action card per call, filling two columns row by row below the section row. A card
        // with an action is also a button; a card whose key is held down right now is lit.
        void Card(string key, string title, string text, Action<Simulation, Settings> action = null, int hotkey = 0)
        {
            // cardIndex % 2 picks the column and cardIndex / 2 the row. On page 0 with w = 1000,
            // card 3 lands at x = 32 + 474 = 506 and y = 260 + 124 = 384.
            int x = 32 + cardIndex % 2 * (columnWidth + 12);
            int y = 260 + cardIndex / 2 * (rowHeight + 8);
            cardIndex++;
            // The key state is read when the image is built, so a lit card shows the key as it was
            // at that moment. A hotkey of 0 never lights a card.
            bool held = hotkey != 0 && Key(hotkey);
            // Cards that are held or clickable get the accent border; plain informational cards
            // get a pale blue-grey one.
            HudPanel(g, x, y, columnWidth, rowHeight, held || action != null ? HudAccent : Color.FromArgb(150, 150, 180, 222), 12);
            using var keyFont = new Font(EmojiFontFamily, 15f, FontStyle.Bold);
            // The key box is the measured key text plus 22 pixels, clamped to 70–150. For example,
            // "T" measuring 12 pixels gives 34 and is widened to 70.
            int keyW = Math.Min(150, Math.Max(70, (int)MeasureStringSafe(g, key, keyFont).Width + 22));
            FillRoundedRect(g, held ? HudAccent : Color.FromArgb(200, 52, 64, 96), x + 14, y + 12, keyW, 34, 8);
            using (var keyBrush = new SolidBrush(held ? Color.FromArgb(255, 30, 24, 12) : HudText))
            using (var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                g.DrawString(SafeUiText(key), keyFont, keyBrush, new RectangleF(x + 14, y + 12, keyW, 34), centered);
            // The title starts right of the key box and gets the rest of the column minus padding,
            // so a wider key leaves less room for the title.
            PanelText(g, title, x + keyW + 28, y + 14, columnWidth - keyW - 42, 17f, true, false, 30, true);
            // The body text starts below the key row and uses the smaller 13-point font on the
            // shorter 86-pixel activity rows.
            PanelText(g, text, x + 14, y + 52, columnWidth - 28, rowHeight > 100 ? 15f : 13f, false, true, rowHeight - 56, false);
            // Only cards with an action become buttons, and the clickable area is the whole card
            // rectangle.
            if (action != null)
                _helpButtons.Add(new UiButton { Rect = new Rectangle(x, y, columnWidth, rowHeight), Label = SafeUiText(title), LabelFontPt = 17f, OnClick = action });
        }

        // The wrapped action runs after ResumeGameplay, so it acts on a simulation already back in
        // gameplay.
        Action<Simulation, Settings> Play(Action<Simulation> action)
        {
            return (s, _) =>
            {
                UiRouter.ResumeGameplay(s);
                action(s);
            };
        }

        // The help panel is closed and marked dirty before the wrapped action opens the target
        // book or panel.
        Action<Simulation, Settings> Book(Action<Simulation> action)
        {
            return (s, _) =>
            {
                s.HelpOpen = false;
                s.HelpDirty = true;
                action(s);
            };
        }
    }

    /// <summary>
    /// Height of a help page: the diagnosis page ends with its report lines, the card pages need
    /// room for four rows of cards, the player hint and the page buttons.
    /// </summary>
    private static int HelpHeight(int page) => NormalizeHelpPage(page) == 2 ? 700 : 720;

    /// <summary>Chooses the section shown on help page 0 (controls) or 1 (activities).</summary>
    private static void SetHelpSection(Simulation sim, int page, int section)
    {
        // This creates the per-simulation state on first use, the same store that BuildHelpImage
        // reads.
        var state = HelpPanels.GetOrCreateValue(sim);
        // The section value is stored without a range check. For page 2 no section is stored, but
        // HelpPage is still set and the help is marked dirty.
        page = NormalizeHelpPage(page);
        if (page == 0) state.ControlsSection = section;
        else if (page == 1) state.ActivitiesSection = section;
        sim.HelpPage = page;
        sim.HelpDirty = true;
    }

    /// <summary>Opens a report or folder with the program Windows associates with it.</summary>
    private static bool HelpShellOpen(Simulation simulation, string path, string label)
    {
        try
        {
            // A missing path is reported on the help page and returns false, without starting a
            // process.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                MarkHelpAction(simulation, label + " bestaat nog niet.");
                return false;
            }
            // UseShellExecute = true makes the shell open the file or folder with its associated
            // program instead of trying to run it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true });
            MarkHelpAction(simulation, label + " geopend.");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing associated program, becomes a message on the help
            // page instead of an exception.
            MarkHelpAction(simulation, label + " openen mislukt: " + ex.Message);
            return false;
        }
    }

    /// <summary>Opens the health report, writing it first when there is none yet.</summary>
    static void HelpOpenHealthReport(Simulation simulation, Settings settings)
    {
        // The report is written only when the file is missing, so an existing older report is
        // opened as it is.
        if (!File.Exists(HealthReportPath)) HelpWriteHealthReport(simulation, settings);
        HelpShellOpen(simulation, HealthReportPath, "Healthrapport");
    }

    /// <summary>Opens the support text, writing it first when there is none yet.</summary>
    static void HelpOpenSupportSummary(Simulation simulation, Settings settings)
    {
        if (!File.Exists(SupportSummaryPath)) HelpWriteSupportSummary(simulation, settings);
        HelpShellOpen(simulation, SupportSummaryPath, "Supporttekst");
    }

    /// <summary>Opens the folder with the support packages, creating it when needed.</summary>
    static void HelpOpenSupportDirectory(Simulation simulation, Settings settings)
    {
        // Errors from creating the folder are ignored. If the folder still does not exist,
        // HelpShellOpen reports that and returns false.
        try { Directory.CreateDirectory(SupportBundleDirPath); } catch { }
        HelpShellOpen(simulation, SupportBundleDirPath, "Supportmap");
    }

    /// <summary>"Rustige HUD": applies the action-focus profile and says so on the help page.</summary>
    static void HelpApplyActionFocus(Simulation simulation, Settings settings)
    {
        ApplyPanelProfile(simulation, settings, "action-focus");
        MarkHelpAction(simulation, Settings.ProfileDescription("action-focus"));
    }

    /// <summary>"Toegankelijk": applies the accessibility profile and says so on the help page.</summary>
    static void HelpApplyAccessibilityProfile(Simulation simulation, Settings settings)
    {
        ApplyPanelProfile(simulation, settings, "accessibility");
        MarkHelpAction(simulation, Settings.ProfileDescription("accessibility"));
    }

    /// <summary>
    /// Turns a quest title into a short hint for the HUD. Two quests first check whether a target
    /// is available, and all others are matched by exact title.
    /// </summary>
    private static string CompactQuestInstruction(Simulation sim, string title)
    {
        // When no glitter trail has been completed and the active quest has no target, the hint
        // asks the player to go ashore instead of pointing to a trail.
        if (title == "Volg de glittersporen" && sim.TrailCompleted == 0 && !sim.QuestTargetForActive(title).HasValue)
        {
            return "Ga aan land voor het spoor";
        }
        // The falling-star quest likewise asks for land when it has no target, whatever its
        // progress.
        if (title == "Vang een vallende ster" && !sim.QuestTargetForActive(title).HasValue)
        {
            return "Ga aan land voor de ster";
        }
        // The match is on exact text, so a title that differs by even one character falls through
        // to the default Tab hint.
        return title switch
        {
            "Plaats 10 blokken" => "Rechtsklik: bouw blokken",
            "Verzamel 5 sterren" => "Loop tegen gouden sterren",
            "Ontdek 5 recepten" or "Combineer 3 grondstoffen" => "Werkbank + C: combineer",
            "Gooi 5 sneeuwballen" => "G: gooi sneeuwballen",
            "Loop 50 meter" => "WASD: loop verder",
            "Tem 1 dier" or "Tem 3 verschillende dieren" => "Volg pijl · T bij een dier",
            "Maak 1 foto" => "P: maak een foto",
            "Vis 1 keer" => "L bij water: vissen",
            "Bouw een toren tot de wolken" => "Bouw 25 blokken omhoog",
            "Volg de glittersporen" => "Loop naar de glinstering",
            "Red het diertje uit de grot" => "Volg pijl · graaf naar dier",
            "Vind de regenboog-bloem" => "Loop naar regenboogbloem",
            "Vind de verstopte schatkist" => "Loop naar de schatkist",
            "Vang 5 vlinders" => "Loop naar een vlinder",
            "Plant 5 boompjes" => "Bouw boompjes bij de pijl",
            "Verzamel 4 bloem-kleuren" => "Linksklik: verzamel bloemen",
            "Slaap 3 nachten" => "N bij slaapzak: slapen",
            "Verzamel alle 4 edelstenen" => "Linksklik: pak edelstenen",
            "Vang een vallende ster" => "Volg pijl · raak gouden ster",
            "Richt je kamer in (3 meubels)" => "Bouw 3 soorten meubels",
            _ => "Tab + klik voor opdrachten"
        };
    }

    /// <summary>Height of the HUD quest list: a header row plus one row per shown quest (at most three).</summary>
    private static int QuestTrackerHeight(Simulation sim) => 56 + Math.Clamp(sim.Quests.Count, 1, 3) * 62 + 10;

    /// <summary>
    /// The HUD quest list: up to three quests, the focused one first, each with its progress bar
    /// and a short instruction; finished quests show a tick.
    /// </summary>
    private static byte[] BuildQuestsTrackerImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.Clear(Color.Transparent);
        HudPanel(g, 0, 0, w - 1, h - 1, HudAccent, 14);
        using var headFont = new Font(EmojiFontFamily, 17f, FontStyle.Bold);
        using var titleFont = new Font(EmojiFontFamily, 15f, FontStyle.Bold);
        using var detailFont = new Font("Segoe UI", 12f);
        using var accent = new SolidBrush(HudAccent);
        using var text = new SolidBrush(HudText);
        using var muted = new SolidBrush(HudMuted);
        g.DrawString(Kort(g, $"📋 Opdrachten · {sim.QuestsCompleted} klaar", headFont, w - 32f), headFont, accent, 16f, 12f);
        var focused = sim.FocusedQuest;
        // OrderBy keys are 0 for the focused quest, 1 for open quests and 2 for finished ones.
        // Because the sort is stable, ties keep their list order before Take(3) cuts the list.
        var shown = sim.Quests.OrderBy(q => q == focused ? 0 : q.Done ? 2 : 1).Take(3).ToList();
        // With no quests only the header and a hint are drawn, which fits the one-row minimum in
        // QuestTrackerHeight.
        if (shown.Count == 0)
            g.DrawString(Kort(g, "Tab + klik voor opdrachten", detailFont, w - 32f), detailFont, muted, 16f, 64f);
        for (int i = 0; i < shown.Count; i++)
        {
            var quest = shown[i];
            // Rows are 62 pixels apart from y = 56, matching QuestTrackerHeight. For three quests
            // that is 56 + 186 + 10 = 252 pixels.
            int y = 56 + i * 62;
            string title = (quest.Done ? "✓ " : quest == focused ? "➜ " : "") + quest.Title;
            g.DrawString(Kort(g, title, titleFont, w - 110f), titleFont, quest.Done ? accent : text, 16f, y);
            // The counter is capped at the target, so a progress of 7 on a target of 5 shows
            // "5/5".
            g.DrawString($"{Math.Min(quest.Progress, quest.Target)}/{quest.Target}", titleFont, muted, w - 86f, y);
            // The bar fills in proportion to the progress, at least a sliver once started.
            int barW = w - 32;
            FillRoundedRect(g, Color.FromArgb(190, 42, 50, 68), 16, y + 27, barW, 8, 4);
            // A target of 0 or less counts as a full bar. The long cast keeps the multiplication
            // from overflowing. With barW = 368, a progress of 2 out of 5 gives 147 pixels.
            int done = quest.Target <= 0 ? barW : (int)((long)barW * Math.Clamp(quest.Progress, 0, quest.Target) / quest.Target);
            // Progress 1 out of 100 on 368 pixels gives 3, which is drawn as the 8-pixel minimum.
            // Zero progress draws no fill at all.
            if (done > 0) FillRoundedRect(g, HudAccent, 16, y + 27, Math.Max(8, done), 8, 4);
            // Finished quests show a reward line instead of the instruction hint.
            string detail = quest.Done ? "Behaald · beloning verdiend" : CompactQuestInstruction(sim, quest.Title);
            g.DrawString(Kort(g, detail, detailFont, w - 32f), detailFont, muted, 16f, y + 37);
        }
        return BitmapToRgba(bmp, w, h);
    }

    /// <summary>
    /// Builds a fixed 400×72 panel that shows a single quest's title and a one-line detail.
    /// </summary>
    private static byte[] BuildCompactQuestTrackerImage(Simulation sim, out int outW, out int outH)
    {
        outW = 400;
        outH = 72;
        using var bmp = new Bitmap(400, 72, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.Clear(Color.Transparent);
        HudPanel(g, 0, 0, 399, 71, HudAccent, 12);
        // The quest shown is the focused one, else the first unfinished one, else the first one.
        // With an empty list it is null and a generic title is used.
        var quest = sim.FocusedQuest ?? sim.Quests.FirstOrDefault(q => !q.Done) ?? sim.Quests.FirstOrDefault();
        using var titleFont = new Font(EmojiFontFamily, 19f, FontStyle.Bold);
        using var detailFont = new Font("Segoe UI", 14f);
        using var titleBrush = new SolidBrush(HudText);
        using var detailBrush = new SolidBrush(HudMuted);
        g.DrawString(Kort(g, quest?.Title ?? "Opdrachten", titleFont, 368f), titleFont, titleBrush, 15f, 7f);
        var detail = quest == null
            ? "Tab + klik voor opdrachten"
            : quest.Done ? "✓ Behaald · Tab + klik voor opdrachten" : $"{quest.Progress}/{quest.Target} · {CompactQuestInstruction(sim, quest.Title)}";
        g.DrawString(Kort(g, detail, detailFont, 368f), detailFont, detailBrush, 15f, 40f);
        return BitmapToRgba(bmp, 400, 72);
    }

    /// <summary>
    /// Draws the score with a trophy on a fixed 200×48 badge, with the text limited to 176 pixels.
    /// </summary>
    private static byte[] BuildCompactScoreImage(int score, out int outW, out int outH)
    {
        outW = 200; outH = 48;
        using var bmp = new Bitmap(200, 48, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.Clear(Color.Transparent);
        HudPanel(g, 0, 0, 199, 47, HudAccent, 10);
        using var font = new Font(EmojiFontFamily, 19f, FontStyle.Bold);
        using var text = new SolidBrush(HudText);
        g.DrawString(Kort(g, $"🏆 {score}", font, 176f), font, text, 12f, 7f);
        return BitmapToRgba(bmp, 200, 48);
    }

    /// <summary>
    /// The height is fixed at 760 and does not depend on the simulation passed in.
    /// </summary>
    private static int CraftPickerHeight(Simulation sim)
    {
        return 760;
    }

    /// <summary>
    /// The chest panel uses the same fixed 760-pixel height as the craft picker.
    /// </summary>
    private static int ChestHeight() => 760;

}
