using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using NAudio.Wave;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    //──────────────────────────────────────────────────────────────
    // Doelen & spelletjes: kies een doel in de buurt of een speelplek.
    //──────────────────────────────────────────────────────────────
    private static byte[] BuildGamesImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _infoButtons.Clear(); _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        InfoPanelHeader(g, sim, w, "Doelen & spelletjes", sim.GamesTab == 1
            ? "Kies een speelplek, volg de pijl en druk daar op X. F1 toont regels en bediening."
            : "Kies iets leuks. De pijl helpt je de plek te vinden.");
        int halfW = (w - 76) / 2;
        DrawButton(g, VK_SPACE, VK_F9, halfW, 60, "Doelen in de buurt", sim.GamesTab == 0,
            (s, _) =>
            {
                // Tab changes reset paging and the choice failure only when the tab really
                // changes. Clicking the tab that is already open keeps the current page.
                if (s.GamesTab != 0)
                {
                    s.GamesPage = 0;
                    s.ClearGamesChoiceFailure();
                }
                s.GamesTab = 0;
                s.GamesDirty = true;
            }, 18);
        DrawButton(g, 44 + halfW, VK_F9, halfW, 60, "Spelletjes starten", sim.GamesTab == 1,
            (s, _) =>
            {
                if (s.GamesTab != 1)
                {
                    s.GamesPage = 0;
                    s.ClearGamesChoiceFailure();
                }
                s.GamesTab = 1;
                s.GamesDirty = true;
            }, 18);
        if (sim.GamesTab == 1)
        {
            var games = SpelLijst(sim);
            // Slice clamps the stored page to the valid range and returns the first index and the
            // count on that page. The clamped page is written back so later page moves start from
            // a valid page.
            var (page, pages, firstGame, countOnPage) = UiPagination.Slice(games.Count, sim.GamesPage, 6);
            sim.GamesPage = page;
            var state = GameCatalogStates.GetOrCreateValue(sim);
            int activeIndex = Array.IndexOf(GameCatalogIds, sim.ActiveMiniGameId);
            // The selection is kept only while it lies on the visible page. Otherwise it moves to
            // the running game if that game is on this page, or to the first game of the page, so
            // games[state.Selected] further down always points inside the list.
            if (state.Selected < firstGame || state.Selected >= firstGame + countOnPage)
                state.Selected = activeIndex >= firstGame && activeIndex < firstGame + countOnPage ? activeIndex : firstGame;

            int gameListW = (w - 88) * 3 / 5;
            int chosenX = 44 + gameListW, chosenW = w - VK_SPACE - chosenX;
            for (int localIndex = 0; localIndex < countOnPage; localIndex++)
            {
                int selected = firstGame + localIndex;
                var item = games[selected];
                string progress = selected == activeIndex ? "Nu actief · klik voor regels en bediening"
                               : item.deltaDuringLan ? "2 spelers nodig · splitscreen of LAN"
                               : sim.LanClientActive || sim.LanHostActive ? "Samen via LAN · klik voor uitleg"
                               : SpelVoortgang(sim, item.naam, false);
                ActivityCard(g, VK_SPACE, 204 + localIndex * 65, gameListW, 56, item.naam, progress, null,
                    state.Selected == selected, item.deltaDuringLan,
                    (s, _) =>
                    {
                        var selectedState = GameCatalogStates.GetOrCreateValue(s);
                        // Choosing a different game clears any earlier start failure. Clicking the
                        // same game again keeps the failure.
                        if (selectedState.Selected != selected)
                            selectedState.StartFailure = null;
                        selectedState.Selected = selected;
                        // Page is derived from the index with six games per page, so game 13
                        // (index 13) lands on page 2. This keeps the clicked card on the visible
                        // page after a redraw.
                        s.GamesPage = selected / 6;
                        s.GamesDirty = true;
                    });
            }

            var chosen = games[state.Selected];
            bool chosenActive = state.Selected == activeIndex && sim.AnyMiniGameActive;
            // A stored start failure belongs to the game that was selected when it happened. Once
            // another game is selected, or the chosen game is already running, the old message is
            // dropped so it never shows under the wrong game.
            if (chosenActive || state.FailureSelected != state.Selected)
                state.StartFailure = null;
            // While the host runs a LAN round, a client may not switch games. The primary button
            // and its text then only ask to finish that round.
            bool hostControlled = MiniGameControlledByHost(sim);
            bool otherGameDuringLan = hostControlled && !chosenActive;
            bool lanClientDuringForeignGame = sim.LanClientActive && !chosenActive;
            HudPanel(g, chosenX, 204, chosenW, 380, HudAccent);
            PanelText(g, chosen.naam, chosenX + 16, 218, chosenW - (VK_SPACE), 19, true, false, VK_HOME, true);
            PanelText(g, Simulation.MiniGameRules(GameCatalogIds[state.Selected]), chosenX + 16, 260, chosenW - (VK_SPACE),
                GameRulesFontSize(GameCatalogIds[state.Selected]), false, false, 216);
            PanelText(g, state.StartFailure
                ?? (chosenActive ? sim.MiniGameProgressText
                : otherGameDuringLan ? "Speel eerst de lopende LAN-ronde uit."
                : sim.AnyMiniGameActive ? "Stop het huidige spel voordat je naar een andere speelplek gaat."
                : lanClientDuringForeignGame ? "Loop samen naar de speelplek. Druk daar op X om de host een ronde te vragen."
                : chosen.deltaDuringLan ? "Neem je medespeler mee naar de speelplek; X start wanneer jullie er zijn."
                : sim.LanHostActive ? "Verzamel bij de speelplek. Jij beheert de gezamenlijke ronde."
                : "Volg de pijl naar de speelplek. Druk daar op X om te spelen."),
                chosenX + 16, 478, chosenW - (VK_SPACE), 13, false, state.StartFailure == null, state.StartFailure == null ? VK_PGDN : 50, state.StartFailure == null);
            string primary = otherGameDuringLan ? "Rond eerst de LAN-ronde af" : chosenActive ? "▶ Doorgaan met spel" : "Loop naar speelplek →";
            DrawButton(g, chosenX + 12, 530, chosenW - 24, 50, primary, true,
                (s, _) =>
                {
                    if (otherGameDuringLan)
                        s.LastCraft = "Rond eerst de LAN-ronde af. De host kan de ronde ook stoppen.";
                    else if (!chosenActive && !s.FollowGameVenue(GameCatalogIds[state.Selected]))
                    {
                        // FollowGameVenue leaves its reason in LastCraft. The reason is moved into
                        // the panel's own failure text and LastCraft is emptied, so the message
                        // shows once, next to the chosen game, and not a second time as the
                        // general message.
                        state.StartFailure = s.LastCraft;
                        // FailureSelected records which game the failure belongs to. The check
                        // further up clears it as soon as the selection changes.
                        state.FailureSelected = state.Selected;
                        s.LastCraft = "";
                        s.GamesDirty = true;
                    }
                    else
                    {
                        state.StartFailure = null;
                        ResumeActivityFromMenu(s);
                        s.GamesDirty = true;
                    }
                }, VK_CTRL);
            // The button added last, the primary action, gets default focus, so Enter starts or
            // continues the chosen game. This depends on DrawButton appending to _infoButtons.
            _infoButtons[_infoButtons.Count - 1].DefaultFocus = true;

            DrawPageButton(g, VK_SPACE, 600, 200, 56, "← Vorige spellen", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, -1, games.Count, 6); s.GamesDirty = true; }, -1);
            DrawPageButton(g, w - 232, 600, 200, 56, "Meer spellen →", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, 1, games.Count, 6); s.GamesDirty = true; }, 1);
            PanelText(g, $"{page + 1} / {pages} · {games.Count} spellen", w / 2 - 160, 612, 320, 17f, false, true);

            if (sim.AnyMiniGameActive)
            {
                if (hostControlled)
                    PanelText(g, "De host beheert herstarten en stoppen van deze LAN-ronde.", VK_PGDN, 690, w - 68, 17f, false, true);
                else
                {
                    DrawButton(g, VK_SPACE, 676, halfW, 56, "↻ Lopend spel opnieuw", false,
                        (s, _) =>
                        {
                            if (s.RestartActiveMiniGame())
                                ResumeActivityFromMenu(s);
                            s.GamesDirty = true;
                        }, VK_CTRL);
                    DrawButton(g, 44 + halfW, 676, halfW, 56, "Stop lopend spel", false,
                        (s, _) => { StopMiniGameFromMenu(s); ResumeActivityFromMenu(s); }, VK_CTRL);
                }
            }
            else
            {
                DrawButton(g, VK_SPACE, 676, halfW, 56, "Samen spelen instellen", false,
                    (s, _) =>
                    {
                        s.SettingsPage = 0;
                        // Opens the settings on page 0 with its first section switched to entry 2.
                        // The child lands directly on the same-play settings.
                        PanelStates.GetOrCreateValue(s).SettingsSections[0] = 2;
                        s.SettingsOpen = true;
                        s.SettingsDirty = true;
                    }, VK_CTRL);
                DrawButton(g, 44 + halfW, 676, halfW, 56, "Schattenalbum bekijken", false,
                    (s, _) => { s.CollectionOpen = true; s.CollectionDirty = true; }, VK_CTRL);
            }
        }
        else
        {
            Simulation.PointOfInterest active = default;
            bool hasActive = sim.TryGetActiveActionTarget(ref active);
            bool hasChoiceFailure = !string.IsNullOrWhiteSpace(sim.GamesChoiceFailureMessage);
            HudPanel(g, VK_SPACE, 204, w - 64, 106, hasChoiceFailure ? Color.FromArgb(255, 248, 186, 104)
                : hasActive ? HudAccent : Color.FromArgb(120, 122, 192, 219));
            if (hasChoiceFailure)
            {
                PanelText(g, "Keuze niet gelukt", 48, 210, w - 340, 19f, true, false, VK_HOME, true);
                PanelText(g, sim.GamesChoiceFailureMessage, 50, 247, w - 344, 15f, false, false, 60);
                // With three or more unfinished quests the button leads to the quest list instead
                // of back to play. The check is taken at draw time and captured by the click
                // handler.
                bool fullQuestSet = sim.Quests.FindAll(q => !q.Done).Count >= 3;
                DrawButton(g, w - 264, 226, 214, 60, fullQuestSet ? "Mijn opdrachten" : "Verder spelen", false,
                    (s, _) =>
                    {
                        s.ClearGamesChoiceFailure();
                        if (fullQuestSet)
                        {
                            s.GamesOpen = false;
                            s.QuestsOpen = true;
                            s.QuestsDirty = true;
                            s.LastCraft = "Opdrachten geopend.";
                        }
                        else
                            ResumeActivityFromMenu(s);
                    }, VK_CTRL);
            }
            else
            {
                PanelText(g, hasActive ? $"Pijl naar: {active.Name}" : "Waar wil je naartoe?", 48, 218, w - 340, 20f, true);
                PanelText(g, hasActive ? $"{sim.ActionTargetLocationLine(active)} · {sim.ActionTargetEtaLine(active)}" : "Klik hieronder een doel om de pijl te kiezen.", 50, 263, w - 344, 16f, false, true);
                DrawButton(g, w - 264, 226, 214, 60, hasActive ? "Pijl uit" : "Kies voor mij", false,
                    (s, _) =>
                    {
                        if (hasActive)
                            s.ClearActionTargetInGames();
                        else if (s.ChooseRecommendedActionTargetInGames(6))
                            ResumeActivityFromMenu(s);
                        s.GamesDirty = true;
                    }, 18);
            }

            string[] filters = { "Alles", "Activiteiten", "Voertuigen", "Schatten" };
            int filterW = (w - 100) / 4;
            for (int i = 0; i < filters.Length; i++)
            {
                // Copies the loop variable so each button's closure keeps its own filter index.
                int filter = i;
                DrawButton(g, VK_SPACE + i * (filterW + 12), 330, filterW, 56, filters[i], sim.GamesFilter == filter,
                    (s, _) => s.SelectGamesFilter(filter, 6), VK_CTRL);
            }

            var targets = sim.GetGamesActionTargets(-1, sim.GamesFilter);
            var (page, pages, firstTarget, countOnPage) = UiPagination.Slice(targets.Count, sim.GamesPage, 6);
            sim.GamesPage = page;
            for (int localIndex = 0; localIndex < countOnPage; localIndex++)
            {
                var poi = targets[firstTarget + localIndex];
                bool activeCard = sim.IsActiveActionTarget(poi);
                // Two cards per row: even local indexes go left, odd ones go right. A new row
                // starts every 86 px, so six targets fill three rows.
                ActivityCard(g, VK_SPACE + localIndex % 2 * (halfW + 12), 406 + localIndex / 2 * 86, halfW, 76,
                    poi.Name, $"{KindLabel(poi.Kind)} · {sim.ActionTargetLocationLine(poi)}", null, activeCard, false,
                    (s, _) =>
                    {
                        if (s.ChoosePointOfInterestInGames(poi, 6))
                            ResumeActivityFromMenu(s);
                        s.GamesDirty = true;
                    });
            }
            if (targets.Count == 0)
                PanelText(g, "Hier is nog geen doel. Kies Alles of start een spelletje.", 48, 430, w - 96, 22f);
            DrawPageButton(g, VK_SPACE, 682, 200, 56, "← Vorige doelen", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, -1, targets.Count, 6); s.GamesDirty = true; }, -1);
            DrawPageButton(g, w - 232, 682, 200, 56, "Meer doelen →", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, 1, targets.Count, 6); s.GamesDirty = true; }, 1);
            PanelText(g, $"{page + 1} / {pages} · {targets.Count} doelen", w / 2 - 160, 694, 320, 17f, false, true);
        }
        return EindInfoScherm(ScreenId.Games, bmp, w, h);
    }

    private static byte[] BuildCollectionImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        // The figure album replaces this screen entirely and sets the button list itself.
        if (PanelStates.GetOrCreateValue(sim).FigureAlbum)
            return BuildFigureAlbumImage(sim, w, h, out outW, out outH);
        outW = w; outH = h;
        _infoButtons.Clear(); _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        InfoPanelHeader(g, sim, w, "Schattenalbum", "Zoek de schatkistjes en vul je eigen stickerboek.");
        var panelState = PanelStates.GetOrCreateValue(sim);
        int count = Simulation.Treasures.Length;
        // Keeps the stored selection inside the treasure list. With no treasures the value clamps
        // to 0, and the Treasures[selection] lookup further down depends on the list not being
        // empty.
        panelState.AlbumSelection = Math.Clamp(panelState.AlbumSelection, 0, Math.Max(0, count - 1));
        PanelText(g, $"{sim.TreasuresFound} / {sim.TreasuresTotal} stickers gevonden", 36, 130, w - 330, 24f, true);
        DrawAlbumSwitch(g, sim, w);
        int progressW = w - 72;
        FillRoundedRect(g, Color.FromArgb(210, 42, 50, 68), 36, 182, progressW, 14, 7);
        // The bar width is proportional to the stickers found, e.g. 3 of 12 on an 888 px bar gives
        // 222 px. It is at least 8 px so a first sticker still shows, and Math.Max(1, count)
        // avoids dividing by zero.
        if (sim.TreasuresFound > 0) FillRoundedRect(g, HudAccent, 36, 182, Math.Max(8, progressW * sim.TreasuresFound / Math.Max(1, count)), 14, 7);
        const int cols = 5; int cardW = (w - 64 - 12 * (cols - 1)) / cols;
        for (int i = 0; i < count; i++)
        {
            // Copied so each card's click handler selects its own index and not the last value of
            // the loop.
            int index = i;
            // Five cards per row, one row every 98 px. Card 7 (index 6) is row 1, column 1.
            int x = 32 + i % cols * (cardW + 12), y = 224 + i / cols * 98;
            var def = Simulation.Treasures[i]; bool got = sim.TreasuresCollected.Contains(def.Id);
            bool isSelected = panelState.AlbumSelection == i;
            FillRoundedRect(g, got ? Color.FromArgb(239, 230, 204) : Color.FromArgb(255,54,61,80), x, y, cardW, 86, 12);
            DrawRoundedRect(g, isSelected ? HudAccent : Color.FromArgb(150,165,180,210), isSelected ? 3 : 1, x, y, cardW, 86, 12);
            // The fonts and brush are created and disposed once per card, inside the loop.
            using var face = new Font(EmojiFontFamily, 29f); using var num = new Font("Segoe UI", 18f, FontStyle.Bold);
            using var textBrush = new SolidBrush(got ? Color.FromArgb(255,70,49,40) : Color.White);
            g.DrawString(got ? def.Emoji : "?", face, textBrush, x + 16, y + 19);
            g.DrawString($"{i + 1:00}", num, textBrush, x + cardW - 58, y + 28);
            _infoButtons.Add(new UiButton { Rect = new Rectangle(x, y, cardW, 86), Label = $"{i + 1:00}", LabelFontPt = 18f,
                OnClick = (s, _) => { var selectedState = PanelStates.GetOrCreateValue(s); selectedState.AlbumSelection = index; s.CollectionDirty = true; } });
        }
        int selection = panelState.AlbumSelection;
        var selected = Simulation.Treasures[selection];
        bool collected = sim.TreasuresCollected.Contains(selected.Id);
        HudPanel(g, VK_SPACE, 438, w - 64, 190, HudAccent);
        PanelText(g, collected ? selected.Name : $"Ontbrekende sticker {selection + 1:00}", 50, 450, w - 100, 24f, true);
        PanelText(g, collected ? "Deze sticker zit in je album! " + selected.Hint : selected.Hint, 52, 503, w - 104, 20f);
        PanelText(g, collected ? "Kies een lege stickerplek voor een nieuwe aanwijzing." : sim.TreasureGuidance(selection), 52, 572, w - 104, 18f, false, true);
        int actionW = (w - 88) / 3;
        // A collected sticker has no hint left to follow, so the button then heads for the nearest
        // uncollected treasure instead.
        PanelButton(g, 32, 648, actionW, collected ? "Volg dichtste schat" : "Volg deze schat", false,
            (s, _) => { if (collected ? s.FollowNearestAlbumTreasure() : s.FollowAlbumTreasure(selection)) ResumeActivityFromMenu(s); });
        PanelButton(g, 44 + actionW, 648, actionW, MiniGameControlledByHost(sim) ? "Rond LAN-ronde eerst af" : "Loop naar Edelstenenrace →", false,
            (s, _) => {
                if (MiniGameControlledByHost(s))
                {
                    s.LastCraft = "Rond eerst de gezamenlijke LAN-ronde af; de host beheert die ronde.";
                    s.CollectionDirty = true;
                }
                else if (s.FollowGameVenue("collect"))
                    ResumeActivityFromMenu(s);
                else
                    s.CollectionDirty = true;
            });
        PanelButton(g, 56 + 2 * actionW, 648, actionW, "Meer spelletjes", false,
            (s, _) => { s.GamesTab = 1; s.OpenGames(true, 6); });
        PanelText(g, "Klik een sticker · Enter kiezen · Esc terug", VK_PGDN, 726, w - 68, 16f, false, true);
        return EindInfoScherm(ScreenId.Collection, bmp, w, h);
    }

    /// <summary>V&F-check: focusregels werken met de echte eerste-knop-focus.</summary>
    private static int CheckFocusedSettingsActions(int seed, int height, int viewDistance, Settings settings)
    {
        // A fresh simulation keeps the check apart from the running game state.
        var sim = new Simulation(seed, height, viewDistance);
        int failures = 0;
        var widgets = new[] { "Opdrachten", "Mini-kaart", "Score", "Toetshulp", "Inventaris", "Kompas" };
        bool[] Snapshot() => new[]
        {
            sim.HudQuestTrackerEnabled, sim.HudMinimapEnabled, sim.HudScoreBadgeEnabled,
            sim.HudControlsHintEnabled, sim.HudInventoryEnabled, sim.CompassEnabled
        };
        void Check(string name, bool ok) { if (!ok) failures++; }
        for (int selected = 0; selected < widgets.Length; selected++)
        {
            // Each round resets essentials mode and turns every HUD widget on. Each selected
            // widget then starts from the same state.
            sim.HudEssentialsMode = true;
            sim.HudQuestTrackerEnabled = sim.HudMinimapEnabled = sim.HudScoreBadgeEnabled = true;
            sim.HudControlsHintEnabled = sim.HudInventoryEnabled = sim.CompassEnabled = true;
            sim.SettingsOpen = true;
            sim.SettingsPage = 2;
            sim.SettingsActionsSection = 1;
            // Two presses of the focused button per widget. Each press rebuilds the settings image
            // first, so the focus follows the live button list.
            for (int page = 0; page < 2; page++)
            {
                BuildSettingsImage(sim, seed, settings, 1100, SettingsHeight(sim), out _, out _);
                var focused = _settingsButtons.Find(b => b.DefaultFocus);
                if (focused != null) UiRouter.InvokeButton(sim, settings, focused);
                bool[] now = Snapshot();
                // A press must leave essentials mode and keep the settings open.
                bool ok = focused != null && !sim.HudEssentialsMode && sim.SettingsOpen;
                for (int i = 0; i < now.Length; i++)
                {
                    // Only the last widget (index 5) starts off after the first press; every other
                    // widget is on only on the first pass and only when it is the selected one. On
                    // the second pass the last widget is expected on again, so the two presses
                    // together must touch it twice while leaving the rest off.
                    bool expected = i == 5 ? selected != 5 || page == 1 : i == selected && page == 0;
                    ok &= now[i] == expected;
                }
                Check($"essentials/{widgets[selected]}/{page + 1}", ok);
            }
            UiRouter.CloseActive(sim);
        }

        foreach (var (label, page, value) in new (string, int, Func<int>)[]
        {
            ("Mini-kaart aan / uit", 1, () => HudSettingsLijst().First(item => item.key == "HudMinimapEnabled").waarde()),
            ("Kaart inzoomen", 2, () => HudSettingsLijst().First(item => item.key == "HudMinimapZoom").waarde()),
            ("Kaart uitzoomen", 2, () => HudSettingsLijst().First(item => item.key == "HudMinimapZoom").waarde())
        })
        {
            sim.SettingsOpen = true; sim.SettingsPage = 2; sim.SettingsActionsSection = 0; PanelStates.GetOrCreateValue(sim).ActionsPage = page;
            BuildSettingsImage(sim, seed, settings, 1100, SettingsHeight(sim), out _, out _);
            var button = _settingsButtons.Find(b => b.Label == label); int before = value();
            if (button != null) UiRouter.InvokeButton(sim, settings, button);
            // Each of these actions must raise its value by exactly one and close all screens.
            Check(label, button != null && value() == before + 1 && UiRouter.Active(sim) == ScreenId.None);
        }

        var nestedState = PanelStates.GetOrCreateValue(sim); nestedState.SettingsSections[0] = 0;
        sim.SettingsPage = 0;
        sim.SettingsOpen = true;
        BuildSettingsImage(sim, seed, settings, 1100, SettingsHeight(sim), out _, out _);
        // Opening three more screens over the settings and then going back three times must end on
        // the settings again. The settings page and the section must stay unchanged.
        UiRouter.EnforceExclusive(sim);
        UiRouter.InvokeButton(sim, settings, new UiButton { OnClick = (s,_) => s.StatsOpen = true });
        UiRouter.InvokeButton(sim, settings, new UiButton { OnClick = (s,_) => s.GamesOpen = true });
        UiRouter.InvokeButton(sim, settings, new UiButton { OnClick = (s,_) => s.CollectionOpen = true });
        UiRouter.BackActive(sim); UiRouter.BackActive(sim); UiRouter.BackActive(sim);
        Check("nestedSettingsSection", UiRouter.Active(sim) == ScreenId.Settings && sim.SettingsPage == 0 && nestedState.SettingsSections[0] == 0);
        UiRouter.CloseActive(sim);
        return failures;
    }

    private static string ObservableUiState(Simulation simulation, Settings settings)
    {
        var state = new StringBuilder();
        // Each call uses a new reference-equality visited set, so shared or cyclic objects in one
        // graph are written once without depending on overridden Equals.
        void Add(object graph) => AddObjectGraph(graph, string.Empty, 0, state, new HashSet<object>(ReferenceEqualityComparer.Instance));
        void AddLabel(string label, object value) => state.Append(label).Append(": ").Append(value).AppendLine();
        // The state is written as plain text, one "label: value" line each. Two snapshots of the
        // interface can then be compared as text.
        Add(simulation); Add(settings);
        AddLabel("screen", UiRouter.Active(simulation)); AddLabel("panel", PanelNavigationContext(simulation));
        AddLabel("item", simulation.HotbarIndex); AddLabel("message", simulation.LastCraft);
        AddLabel("arrow", simulation.ActiveArrowLabel); AddLabel("player", simulation.Player.Position);
        AddLabel("time", simulation.Time.Day); AddLabel("speed", simulation.Time.SpeedMul);
        AddLabel("weather", simulation.Weather.State); AddLabel("weatherLocked", simulation.Weather.Locked);
        return state.ToString();
    }
}
