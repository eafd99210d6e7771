/*
 * Renders the pause menu as an RGBA byte buffer for the page in sim.PausePage. Pages 0 and 8 go to
 * KitMenuImage, 6 to the updates screen and 7 to the backups screen. Every other page is drawn
 * here into a bitmap as a title, subtitle, header buttons and a grid of action cards. Each button
 * is registered into _pauseButtons with a deferred callback that later receives the Simulation and
 * Settings. Callbacks either switch PausePage and set PauseDirty so this method redraws the menu,
 * or close it through the Open and Resume wrappers. After every button is registered, the list is
 * handed to UiRouter.Snapshot and the pixels are converted to bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// For pages handed to another builder, that builder sets outW and outH; for pages drawn here
    /// they always equal the requested w and h.
    /// </summary>
    static byte[] BuildPauseImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        if (sim.PausePage == 0 || sim.PausePage == 8) { return KitMenuImage(sim, out outW, out outH); }
        if (sim.PausePage == 6) { return BuildUpdatesImage(sim, w, h, out outW, out outH); }
        if (sim.PausePage == 7) { return BuildWorldBackupsImage(sim, w, h, out outW, out outH); }
        outW = w; outH = h;
        // Set before any drawing call below, so this render follows the current contrast choice.
        _uiHighContrast = sim.HighContrastUi;
        // Buttons from the previous render are dropped first, so only this page's buttons reach
        // the snapshot at the end.
        _pauseButtons.Clear();
        // Points the shared target list at the pause buttons so DrawButton, PauseActionCard and
        // AddActionCard all register into _pauseButtons.
        _knopDoel = _pauseButtons;
        _pauseImgW = w; _pauseImgH = h;

        // Both using declarations dispose at the end of the method, after BitmapToRgba has
        // produced the returned array.
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);

        int page = sim.PausePage;
        // Any page without its own entry, including page 4's neighbours above 5, falls back to
        // "Even pauze".
        string title = page == 0 ? "Even pauze"
            : page == 1 ? "Spelen"
            : page == 2 ? "Boeken & doelen"
            : page == 3 ? "Mijn wereld"
            : page == 4 ? "Instellingen"
            : page == 5 ? "Opdrachten vervangen?"
            : "Even pauze";
        // The page-0 and fallback subtitles change when either side of a LAN session is active.
        string subtitle = page == 0 ? (sim.LanClientActive || sim.LanHostActive ? "LAN: de gezamenlijke wereld en ronde lopen door terwijl dit menu open is." : "Waar wil je heen? De wereld wacht tot je verder speelt.")
            : page == 1 ? (sim.EditionRules.AllowOrdinaryAnimals ? "Start een spel, bouw een dier of speel samen." : "Ontdek de LEGO-gebieden, bouw met echte onderdelen of speel samen.")
            : page == 2 ? "Je verzamelingen, bouwkeuzes en volgende doel bij elkaar."
            : page == 3 ? "Nieuw = andere kaart · Opnieuw = dezelfde kaart · je vorige save blijft bewaard."
            : page == 4 ? "Pas je scherm aan of open alle instellingen."
            : page == 5 ? "De voortgang van je huidige opdrachten gaat verloren. Verdiende sterren blijven bewaard."
            : (sim.LanClientActive || sim.LanHostActive ? "LAN: de gezamenlijke wereld en ronde lopen door terwijl dit menu open is." : "Waar wil je heen? De wereld wacht tot je verder speelt.");
        // Replaces the page subtitle for a Parts world saved with layout version 1, on every page
        // drawn here.
        if (sim.Edition == WorldEdition.Parts && sim.PartsLayoutVersion == 1) { subtitle = "Bewaarde oude indeling · kies Mijn wereld → Nieuwe wereld → LEGO-stad voor de nieuwe stad. Laden behoudt deze kaart."; }
        // The title width of w - 360 ends at w - 328, which leaves it clear of the back button
        // starting at w - 300.
        PanelText(g, title, 32, 20, w - 360, 30f, true, false, 0, false);
        PanelText(g, subtitle, 34, 78, w - 68, 17f, false, true, 54, false);

        if (sim.PausePage != 0)
        {
            DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18f);
        }
        // Sluiten spans w - 158 to w - 32, so its right edge sits on the same 32-pixel margin as
        // the left side.
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s), 18f);

        int margin = 32, gap = 12;
        // With w = 1280 each column is (1280 - 64 - 12) / 2 = 602 wide. Page 3 has twelve cards in
        // six rows, so its shorter 92-pixel cards put the last row at 146 + 5 × 104 = 666 instead
        // of 746.
        int colW = (w - margin * 2 - gap) / 2, cardIndex = 0, cardH = page == 3 ? 92 : 108;

        if (sim.PausePage == 0)
        {
            int panelW = 2 * (w - margin * 2 - gap) / 3;
            DrawButton(g, margin, 136, panelW, 70, "▶ Doorspelen", true, (s, _) => UiRouter.ResumeGameplay(s), 22f);
            _pauseButtons[^1].DefaultFocus = true;
            DrawButton(g, margin + gap + panelW, 136, (w - margin * 2 - gap) / 3, 70, "Voertuigen vinden", sim.VehicleFinderOpen, (s, _) => OpenVehicleFinderFromMenu(s), 19f);

            var actions = new[] { (Label: "Spelen", Note: sim.EditionRules.AllowOrdinaryAnimals ? "Spelletjes, dieren bouwen en samen spelen." : "Spelletjes, LEGO-gebieden en samen spelen."), (Label: "Boeken & doelen", Note: "Schattenalbum, recepten, bouwboek en de pijl naar je doel."), (Label: "Mijn wereld", Note: "Nieuwe wereld, opnieuw beginnen, opslaan en karakter aanpassen."), (Label: "Instellingen", Note: "Beeld, geluid, besturing en hulp.") };
            for (int i = 0; i < actions.Length; i++)
            {
                // The for variable is shared by all iterations, so each lambda captures its own
                // copy; otherwise every card would see the final value of i.
                int index = i;
                PauseActionCard(g, margin + i % 2 * (colW + gap), 222 + i / 2 * 144, colW, 128, actions[i].Label, actions[i].Note, (s, _) => { s.PausePage = index + 1; s.PauseDirty = true; }, false, false);
            }

            DrawButton(g, margin, 516, colW, 56, "Spel bijwerken", false, (s, _) => OpenUpdatesPage(s), 18f);
            DrawButton(g, margin + gap + colW, 516, colW, 56, "Spel afsluiten", false, Resume((s) => s.QuitRequested = true), 18f);
        }
        else if (sim.PausePage == 1)
        {
            var spelen = SpelLijst(sim);
            // Indices into the SpelLijst result that get a shortcut card; the bounds check below
            // skips any index past the end, so a shorter list just shows fewer cards.
            int[] toon = new[] { 0, 4, 9, 10 };
            if (sim.AnyMiniGameActive)
            {
                AddActionCard("Lopend spel: " + SafeUiText(sim.MiniGameLabel), sim.MiniGameInstruction, Open((s) => OpenActiveGameInstructions(s)), false, true);
                AddActionCard("Doorgaan met spel", "Sluit dit menu en speel verder.", (s, _) => ResumeActivityFromMenu(s), false, false);
                // When the host controls the round, restart and stop are swapped for an
                // explanation and a LAN lobby shortcut.
                if (MiniGameControlledByHost(sim))
                {
                    AddActionCard("De host beheert de ronde", "Vraag de host om dit LAN-spel opnieuw te starten of te stoppen.", Open((s) => OpenActiveGameInstructions(s)), false, false);
                    AddActionCard("Samen spelen", "Bekijk wie er meedoet en lees de LAN-hulp.", Open((s) => { s.LanLobbyOpen = true; s.LanLobbyDirty = true; }), false, false);
                }
                else
                {
                    // Play resumes only if RestartActiveMiniGame reports success; otherwise the
                    // menu stays open.
                    AddActionCard("Lopend spel opnieuw", "Begin een verse ronde van hetzelfde spel.", (s, _) => { if (s.RestartActiveMiniGame()) { ResumeActivityFromMenu(s); } }, false, false);
                    AddActionCard("Stop lopend spel", "Stop deze ronde. Je kunt later een nieuw spel starten.", (s, _) => { StopMiniGameFromMenu(s); ResumeActivityFromMenu(s); }, false, false);
                }
            }
            else
            {
                foreach (int idx in toon)
                    if (idx >= 0 && idx < spelen.Count)
                    {
                        var spel = spelen[idx];
                        // The catalog page is idx / 6, so entry 9 or 10 opens page 1 and entry 4
                        // opens page 0.
                        AddActionCard(SafeUiText(spel.Item1), spel.Item2, Open((s) => { GameCatalogStates.GetOrCreateValue(s).Selected = idx; s.GamesTab = 1; s.GamesPage = idx / 6; s.OpenGamesFromPause(1, false, 6); }), false, false);
                    }
            }
            AddActionCard($"Alle {spelen.Count} spelletjes", "Catalogus, spelregels, records en spellen voor meerdere spelers.", Open((s) => { s.GamesTab = 1; s.GamesPage = 0; s.OpenGamesFromPause(1, false, 6); }), false, true);
            AddActionCard(BuildPauseGamesButtonLabel(sim), "Doelen en opdrachten: kies waar de pijl je heen brengt.", Open((s) => { s.GamesTab = 0; s.OpenGamesFromPause(1, true, 6); }), false, false);
            if (sim.EditionRules.AllowOrdinaryAnimals) { AddActionCard("Dieren bouwen", "Kies een echte diersoort en zet hem in je wereld.", Open((s) => s.OpenBestiaryFromPause(1)), false, false); }
            else { AddActionCard("LEGO-themagebieden", "Kies een gebied en volg je eigen pijl.", Open((s) => OpenPartDistricts(s)), false, false); }
            AddActionCard("LAN samen spelen", "Speel op meerdere computers in dezelfde wereld.", Open((s) => { s.RefreshLanStatus(NetServer.GetLocalIPs()); s.LanLobbyOpen = true; s.LanLobbyDirty = true; }), false, false);
        }
        else if (sim.PausePage == 2)
        {
            AddActionCard("Recepten bekijken", "Ontdek combinaties en maak iets aan de werkbank.", Open((s) => { s.RecipesOpen = true; s.RecipesDirty = true; }), false, false);
            AddActionCard("Grondstoffenboek", "Alle materialen en bouwkeuzes. Je keuze blijft in beeld.", Open((s) => { s.SetBlockBookFilter(5); s.BlockBookOpen = true; }), false, false);
            AddActionCard("Schattenalbum", "Zoek verborgen schatten en verzamel alle stickers.", Open((s) => { PanelStates.GetOrCreateValue(s).FigureAlbum = false; s.CollectionOpen = true; s.CollectionDirty = true; }), false, true);
            AddActionCard("Figuren vinden", $"{FigureCatalog.Series.Count} spaarkaarten · 38 figuren. Ieder zoekt zelf in jullie gezamenlijke wereld.", Open((s) => OpenFigureAlbum(s)), false, false);
            // Not wrapped in Open, so the menu stays up and redraws with the new arrow label.
            AddActionCard("Pijl: " + sim.ActiveArrowLabel + " →", "Klik om het doel van je pijl te wisselen.", (s, _) => { s.CycleArrowTargetSimple(); s.PauseDirty = true; }, false, false);
            AddActionCard("Mijn opdrachten", "Bekijk je lopende opdrachten, voortgang en volgende stap.", Open((s) => { s.QuestsOpen = true; s.QuestsDirty = true; }), false, false);
            // Rerolling is not done here; it routes to confirmation page 5 first.
            AddActionCard("Nieuwe opdrachten", "Vervang de huidige reeks. Je bevestigt dit eerst.", (s, _) => { s.PausePage = 5; s.PauseDirty = true; }, false, false);
            AddActionCard("Statistieken", "Bekijk je ontdekkingen, foto's en voortgang.", Open((s) => { s.StatsOpen = true; s.StatsDirty = true; }), false, false);
        }
        else if (sim.PausePage == 3)
        {
            AddActionCard("Nieuwe editie: " + WorldEditionLabel(sim.NewWorldEditionRequested), "Nu: " + CurrentWorldEditionLabel(sim) + " · klik om de nieuwe editie te kiezen.", (s, _) => { CycleNewWorldEdition(s); s.PauseDirty = true; }, false, false);
            // The label and selected highlight follow NewWorldConfirmTimer as read at render time.
            // The two-click handling itself is left to RequestNewWorld.
            AddActionCard(sim.NewWorldConfirmTimer > 0f ? "BEVESTIG: nieuwe wereld" : "Nieuwe wereld starten", sim.NewWorldEditionRequested == WorldEdition.Parts ? "Nieuwe stad met straten, winkels en huizen · klik twee keer. Laden behoudt je bewaarde wereld." : WorldEditionLabel(sim.NewWorldEditionRequested) + " · klik twee keer voor een nieuwe kaart.", (s, _) => s.RequestNewWorld(), sim.NewWorldConfirmTimer > 0f, false);
            // Only increments a request counter; the label switches to the confirm text while
            // ResetConfirmTimer is positive.
            AddActionCard(sim.ResetConfirmTimer > 0f ? "BEVESTIG: opnieuw" : "Deze wereld opnieuw", "Klik twee keer om dezelfde kaart opnieuw te starten.", (s, _) => s.ActionResetProgress++, sim.ResetConfirmTimer > 0f, false);
            // LocalPlayers % 4 + 1 cycles 1 → 2 → 3 → 4 → 1.
            AddActionCard($"Splitscreen: {sim.LocalPlayers} speler(s)", "Eén, twee, drie of vier spelers op één scherm.", Resume((s) => SetPanelLocalPlayers(s, s.LocalPlayers % 4 + 1)), false, false);
            // Resume closes the menu before the counter is bumped, so the warp is handled with
            // gameplay running.
            AddActionCard("Terug naar startpunt", "Ga terug naar je startplek.", Resume((s) => s.HomeWarpRequest++), false, false);
            AddActionCard("Wereld nu opslaan", "Bewaar de wereld en je voortgang.", Resume((s) => s.ActionQuickSave++), false, true);
            AddActionCard("Wereldback-ups", "Elke 15 minuten bewaren. Zet een eerdere wereld terug.", (s, _) => OpenWorldBackupsPage(s), false, false);
            AddActionCard("Water wegpompen (7m)", "Haal water weg in een cirkel om je heen.", Resume((s) => s.PumpNearbyWater(7)), false, false);
            AddActionCard($"Straal: {sim.SelectedAnimalShooRadius:0}m", "Kies hoe ver dieren uit de buurt worden gestuurd.", (s, _) => { s.CycleAnimalShooRadius(); s.PauseDirty = true; }, false, false);
            // The count shown is taken when the page is drawn and can be stale until the next
            // redraw.
            AddActionCard($"Dieren weg ({sim.CountShooableAnimals(sim.SelectedAnimalShooRadius)})", "Stuur nabije dieren naar een vrije plek buiten de cirkel.", Resume((s) => s.ActionShooAnimals++), false, false);
            AddActionCard("Karakter aanpassen", "Pas kleding, kleuren en je uiterlijk aan.", Open((s) => { s.CharacterEditorOpen = true; s.CharacterEditorDirty = true; }), false, false);
            // The toggle writes the settings file straight away, and the current state doubles as
            // the card's selected flag.
            AddActionCard(sim.FootThirdPersonFor(1) ? "Zie jezelf lopen: aan" : "Zie jezelf lopen: uit",
                "De camera achter je, ook met C. Afstand en stand: Instellingen, Camera.",
                (s, st) => { FootCameraPreference.SetThirdPerson(st, s, !s.FootThirdPersonFor(1)); st.Save(Settings.DefaultPath); s.PauseDirty = true; },
                sim.FootThirdPersonFor(1), false);
        }
        else if (sim.PausePage == 5)
        {
            // Leaves the quests untouched and returns to the Boeken & doelen page.
            AddActionCard("Bewaar mijn opdrachten", "Ga terug en speel verder met je huidige voortgang.", (s, _) => { s.PausePage = 2; s.PauseDirty = true; }, false, true);
            // After rerolling, PausePage is set to 2, so the next time the menu opens it shows the
            // books page rather than this confirmation.
            AddActionCard("Vervang opdrachten", "Begin een verse reeks; de huidige opdrachtvoortgang vervalt.", Resume((s) => { s.RerollQuests(); s.PausePage = 2; }), false, false);
        }
        else
        {
            // Applies the next HUD profile and redraws so the card label reflects it.
            AddActionCard(BuildPauseHudCycleLabel(sim), "Alles zien, compact, of alleen wat je nu nodig hebt.", (s, st) => { ApplyPauseHudCycleProfile(s, st); s.PauseDirty = true; }, false, false);
            // The setting and ChunkMesher's static flag are flipped together, and when a world is
            // loaded its meshes are invalidated to pick up the change. No world means only the
            // flags change.
            AddActionCard(ChunkMesher.LightEffectsEnabled ? "Lichteffecten: aan" : "Lichteffecten: uit", "Schaduw en gloed van lampen. Uit is sneller.", (s, st) => { st.LightEffectsEnabled = !st.LightEffectsEnabled; ChunkMesher.LightEffectsEnabled = st.LightEffectsEnabled; s.World?.InvalidateAllMeshes(); s.PauseDirty = true; s.SettingsDirty = true; }, false, false);
            AddActionCard("Instellingen openen", "Beeld, geluid, besturing en schermhulpjes.", Open((s) => { s.SettingsOpen = true; s.SettingsDirty = true; }), false, true);
            AddActionCard("Spel bijwerken", "Zoek zelf naar een nieuwe versie op spel-updates.example.", (s, _) => OpenUpdatesPage(s), false, false);
            AddActionCard("Hulp / uitleg", "Bekijk de besturing en alle dingen die je kunt doen.", Open((s) => { s.HelpOpen = true; s.HelpDirty = true; }), false, false);
            AddActionCard("Spel afsluiten", "Stop het spel. Je wereld is al opgeslagen.", Resume((s) => s.QuitRequested = true), false, false);
        }

        // The footer is drawn 46 pixels above the bottom edge, below the card grid.
        PanelText(g, "Pijltjes / Tab kiezen · Enter openen · Esc terug · Sluiten = verder spelen", margin + 2, h - 46, w - margin * 2 - 4, 15f, false, true, 32, true);
        // Must run after every DrawButton and card call, because the snapshot takes the button
        // list as it stands at this point.
        UiRouter.Snapshot(ScreenId.Pause, _pauseButtons, w, h);
        return BitmapToRgba(bmp, w, h);

        // One action card per call: cards fill two columns left to right below the title, then
        // wrap to a new row.
        void AddActionCard(string name, string detail, Action<Simulation, Settings> action, bool selected, bool preferred)
        {
            // For example, card 3 lands in column 3 % 2 = 1 and row 3 / 2 = 1, at x = margin +
            // colW + gap and y = 146 + 108 + 12 = 266 on a 108-pixel page.
            PauseActionCard(g, margin + cardIndex % 2 * (colW + gap), 146 + cardIndex / 2 * (cardH + gap), colW, cardH, name, detail, action, selected, preferred);
            // The running index is shared by every card on the page, so call order decides grid
            // position.
            cardIndex++;
        }

        // Returns to gameplay first, then runs the action, so the action sees the menu already
        // closed.
        Action<Simulation, Settings> Resume(Action<Simulation> action) => (s, _) => { UiRouter.ResumeGameplay(s); action(s); };
        // Only clears PauseOpen and marks the menu dirty before the action, so the panel the
        // action opens takes the menu's place without resuming play.
        Action<Simulation, Settings> Open(Action<Simulation> action) => (s, _) => { s.PauseOpen = false; s.PauseDirty = true; action(s); };
    }
}
