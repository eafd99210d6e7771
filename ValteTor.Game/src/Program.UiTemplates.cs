/*
 * Builds the bitmaps for the games screen (nearby targets or the game catalogue), the treasure
 * album and the figure album, together with the clickable buttons that go with each image. Each
 * builder clears the shared _infoButtons list, draws onto a new bitmap, and registers a button
 * whose closure changes the Simulation and sets the matching Dirty flag. Each builder then ends in
 * EindInfoScherm. Per-simulation UI state such as the catalogue selection, album selections and
 * failure texts lives in GameCatalogStates and PanelStates, so it survives rebuilds. The handlers
 * capture values computed at build time, so they act on what was on screen when it was drawn. The
 * file also holds a settings focus check, a reflection-based state dump and helpers that fit rules
 * text and draw figure portraits.
 */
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
        // The image is always produced at exactly the requested size; the out sizes just echo w
        // and h.
        outW = w; outH = h;
        // Clearing first leaves only the buttons drawn in this build clickable; _knopDoel is
        // pointed at the same list.
        _infoButtons.Clear(); _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        // The bitmap and graphics are disposed when the method returns, after EindInfoScherm has
        // received the finished bitmap.
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        InfoPanelHeader(g, sim, w, "Doelen & spelletjes", sim.GamesTab == 1
            ? "Kies een speelplek, volg de pijl en druk daar op X. F1 toont regels en bediening."
            : "Kies iets leuks. De pijl helpt je de plek te vinden.");
        // Two columns with 32 px outer margins and a 12 px gap: 32 + halfW + 12 + halfW + 32 = w
        // for even w - 76. For w = 1000, halfW is 462 and the second column starts at x = 506.
        int halfW = (w - 76) / 2;
        DrawButton(g, 32, 120, halfW, 60, "Doelen in de buurt", sim.GamesTab == 0,
            (s, _) =>
            {
                // The page reset and the failure clearing only happen on a real tab change, so
                // clicking the tab that is already active keeps the current page.
                if (s.GamesTab != 0)
                {
                    s.GamesPage = 0;
                    s.ClearGamesChoiceFailure();
                }
                s.GamesTab = 0;
                // Every handler in this file sets the Dirty flag of its screen after changing what
                // that screen shows.
                s.GamesDirty = true;
            }, 18);
        DrawButton(g, 44 + halfW, 120, halfW, 60, "Spelletjes starten", sim.GamesTab == 1,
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
            // Each entry is (naam, uitleg, start, samenNodig). Its index is also used directly
            // into GameCatalogIds below, so both lists must stay in the same order and length.
            var games = SpelLijst(sim);
            // Slice turns the stored page into the page actually shown plus the range of games on
            // it. The result is written back so the page buttons move from that page.
            var (page, pages, firstGame, countOnPage) = UiPagination.Slice(games.Count, sim.GamesPage, GamesCatalogPageSize);
            sim.GamesPage = page;
            var state = GameCatalogStates.GetOrCreateValue(sim);
            // Gives -1 when the running mini-game id is not in the catalogue or nothing is
            // running, which never lies on a page.
            int activeIndex = Array.IndexOf(GameCatalogIds, sim.ActiveMiniGameId);
            // A selection off the visible page is replaced by the running game if it sits on this
            // page, otherwise by the page's first game. With 5 per page on page 1 (games 5..9),
            // Selected 2 and active 7 gives 7; with no active game it gives 5.
            if (state.Selected < firstGame || state.Selected >= firstGame + countOnPage)
                state.Selected = activeIndex >= firstGame && activeIndex < firstGame + countOnPage ? activeIndex : firstGame;

            // The list gets three fifths of the width left after margins, and the details pane
            // fills the rest up to a 32 px right margin. For w = 1000: gameListW = 912 * 3 / 5 =
            // 547, chosenX = 591, chosenW = 377.
            int gameListW = (w - 88) * 3 / 5;
            int chosenX = 44 + gameListW, chosenW = w - 32 - chosenX;
            for (int localIndex = 0; localIndex < countOnPage; localIndex++)
            {
                // A fresh local per iteration, so each card's click closure keeps its own absolute
                // index.
                int selected = firstGame + localIndex;
                (string naam, string uitleg, Action<Simulation> start, bool samenNodig) item = games[selected];
                // The subtitle checks in order: the running game, a two-player game, any LAN
                // session, and only then this player's own progress from SpelVoortgang.
                string progress = selected == activeIndex ? "Nu actief · klik voor regels en bediening"
                               : item.samenNodig ? "2 spelers nodig · splitscreen of LAN"
                               : sim.LanClientActive || sim.LanHostActive ? "Samen via LAN · klik voor uitleg"
                               : SpelVoortgang(sim, item.naam, false);
                ActivityCard(g, 32, 204 + localIndex * 65, gameListW, 56, item.naam, progress, null,
                    state.Selected == selected, item.samenNodig,
                    (s, _) =>
                    {
                        // Reads the state again from the simulation passed to the click, not from
                        // the build-time state object.
                        var selectedState = GameCatalogStates.GetOrCreateValue(s);
                        // Picking a different game drops the old start failure; clicking the
                        // already selected card keeps it.
                        if (selectedState.Selected != selected)
                            selectedState.StartFailure = null;
                        selectedState.Selected = selected;
                        // The page is recomputed from the absolute index, so the view stays on the
                        // page that holds the selection.
                        s.GamesPage = selected / GamesCatalogPageSize;
                        s.GamesDirty = true;
                    });
            }

            (string naam, string uitleg, Action<Simulation> start, bool samenNodig) chosen = games[state.Selected];
            // A matching id alone is not enough; a game must also be running for the pane to show
            // it as active.
            bool chosenActive = state.Selected == activeIndex && sim.AnyMiniGameActive;
            // A start failure is shown only while the game it belongs to (FailureSelected) is
            // still selected and that game is not already running.
            if (chosenActive || state.FailureSelected != state.Selected)
                state.StartFailure = null;
            // Only a LAN client that is not also host, with a round running, is blocked. For it,
            // every catalogue entry except the running one counts as another game.
            bool hostControlled = MiniGameControlledByHost(sim);
            bool otherGameDuringLan = hostControlled && !chosenActive;
            bool lanClientDuringForeignGame = sim.LanClientActive && !chosenActive;
            HudPanel(g, chosenX, 204, chosenW, 380, HudAccent);
            PanelText(g, chosen.naam, chosenX + 16, 218, chosenW - 32, 19, true, false, 36, true);
            // The font size comes from GameRulesFontSize, which measures against the same 216 px
            // height passed here.
            PanelText(g, Simulation.MiniGameRules(GameCatalogIds[state.Selected]), chosenX + 16, 260, chosenW - 32,
                GameRulesFontSize(GameCatalogIds[state.Selected]), false, false, 216);
            // A stored start failure takes precedence over the hint chain. It is drawn with
            // different flags and a 50 px height instead of 34 so a longer failure text fits.
            PanelText(g, state.StartFailure
                ?? (chosenActive ? sim.MiniGameProgressText
                : otherGameDuringLan ? "Speel eerst de lopende LAN-ronde uit."
                : sim.AnyMiniGameActive ? "Stop het huidige spel voordat je naar een andere speelplek gaat."
                : lanClientDuringForeignGame ? "Loop samen naar de speelplek. Druk daar op X om de host een ronde te vragen."
                : chosen.samenNodig ? "Neem je medespeler mee naar de speelplek; X start wanneer jullie er zijn."
                : sim.LanHostActive ? "Verzamel bij de speelplek. Jij beheert de gezamenlijke ronde."
                : "Volg de pijl naar de speelplek. Druk daar op X om te spelen."),
                chosenX + 16, 478, chosenW - 32, 13, false, state.StartFailure == null, state.StartFailure == null ? 34 : 50, state.StartFailure == null);
            // The label follows the same order as the click handler: LAN block first, then
            // continue, then walk to the venue.
            string primary = otherGameDuringLan ? "Rond eerst de LAN-ronde af" : chosenActive ? "▶ Doorgaan met spel" : "Loop naar speelplek →";
            DrawButton(g, chosenX + 12, 530, chosenW - 24, 50, primary, true,
                (s, _) =>
                {
                    // otherGameDuringLan and chosenActive are the values from build time. A failed
                    // FollowGameVenue leaves its message in LastCraft, which is moved into
                    // StartFailure and cleared so it is shown in this pane, tied to the current
                    // selection.
                    if (otherGameDuringLan)
                        s.LastCraft = "Rond eerst de LAN-ronde af. De host kan de ronde ook stoppen.";
                    else if (!chosenActive && !s.FollowGameVenue(GameCatalogIds[state.Selected]))
                    {
                        state.StartFailure = s.LastCraft;
                        state.FailureSelected = state.Selected;
                        s.LastCraft = "";
                        s.GamesDirty = true;
                    }
                    else
                    {
                        state.StartFailure = null;
                        // Reached for a running game or a successful route, so the menu closes
                        // straight away.
                        ResumeActivityFromMenu(s);
                        s.GamesDirty = true;
                    }
                }, 17);
            // DrawButton appends to _infoButtons, so the last entry is the primary button just
            // drawn, and it gets the default focus.
            _infoButtons[_infoButtons.Count - 1].DefaultFocus = true;

            // The game count captured here bounds Move, so the page steps within the list as it
            // was when drawn.
            DrawPageButton(g, 32, 600, 200, 56, "← Vorige spellen", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, -1, games.Count, GamesCatalogPageSize); s.GamesDirty = true; }, -1);
            DrawPageButton(g, w - 232, 600, 200, 56, "Meer spellen →", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, 1, games.Count, GamesCatalogPageSize); s.GamesDirty = true; }, 1);
            // Pages are counted from 0 internally and shown from 1.
            PanelText(g, $"{page + 1} / {pages} · {games.Count} spellen", w / 2 - 160, 612, 320, 17f, false, true);

            // Restart and stop are offered only when the host does not own the round; a LAN client
            // gets an explanation instead.
            if (sim.AnyMiniGameActive)
            {
                if (hostControlled)
                    PanelText(g, "De host beheert herstarten en stoppen van deze LAN-ronde.", 34, 690, w - 68, 17f, false, true);
                else
                {
                    DrawButton(g, 32, 676, halfW, 56, "↻ Lopend spel opnieuw", false,
                        (s, _) =>
                        {
                            // The menu closes only if the restart succeeded; the screen is marked
                            // dirty either way.
                            if (s.RestartActiveMiniGame())
                                ResumeActivityFromMenu(s);
                            s.GamesDirty = true;
                        }, 17);
                    DrawButton(g, 44 + halfW, 676, halfW, 56, "Stop lopend spel", false,
                        (s, _) => { StopMiniGameFromMenu(s); ResumeActivityFromMenu(s); }, 17);
                }
            }
            else
            {
                DrawButton(g, 32, 676, halfW, 56, "Samen spelen instellen", false,
                    (s, _) =>
                    {
                        // Opens settings on page 0 with its first section set to 2.
                        s.SettingsPage = 0;
                        PanelStates.GetOrCreateValue(s).SettingsSections[0] = 2;
                        s.SettingsOpen = true;
                        s.SettingsDirty = true;
                    }, 17);
                DrawButton(g, 44 + halfW, 676, halfW, 56, "Schattenalbum bekijken", false,
                    (s, _) => { s.CollectionOpen = true; s.CollectionDirty = true; }, 17);
            }
        }
        else
        {
            Simulation.PointOfInterest active = default;
            // active stays default when no arrow target is set; hasActive tells which case
            // applies.
            bool hasActive = sim.TryGetActiveActionTarget(out active);
            bool hasChoiceFailure = !string.IsNullOrWhiteSpace(sim.GamesChoiceFailureMessage);
            // Orange frame for a failed choice, accent when an arrow target is set, dim blue
            // otherwise.
            HudPanel(g, 32, 204, w - 64, 106, hasChoiceFailure ? Color.FromArgb(255, 248, 186, 104)
                : hasActive ? HudAccent : Color.FromArgb(120, 122, 192, 219));
            if (hasChoiceFailure)
            {
                PanelText(g, "Keuze niet gelukt", 48, 210, w - 340, 19f, true, false, 36, true);
                PanelText(g, sim.GamesChoiceFailureMessage, 50, 247, w - 344, 15f, false, false, 60);
                // Three or more unfinished quests send the button to the quest list instead of
                // back to play. This is decided at build time.
                bool fullQuestSet = sim.Quests.FindAll(q => !q.Done).Count >= 3;
                DrawButton(g, w - 264, 226, 214, 60, fullQuestSet ? "Mijn opdrachten" : "Verder spelen", false,
                    (s, _) =>
                    {
                        s.ClearGamesChoiceFailure();
                        if (fullQuestSet)
                        {
                            // Closes the games screen before opening quests.
                            s.GamesOpen = false;
                            s.QuestsOpen = true;
                            s.QuestsDirty = true;
                            s.LastCraft = "Opdrachten geopend.";
                        }
                        else
                            ResumeActivityFromMenu(s);
                    }, 17);
            }
            else
            {
                PanelText(g, hasActive ? $"Pijl naar: {active.Name}" : "Waar wil je naartoe?", 48, 218, w - 340, 20f, true);
                PanelText(g, hasActive ? $"{sim.ActionTargetLocationLine(active)} · {sim.ActionTargetEtaLine(active)}" : "Klik hieronder een doel om de pijl te kiezen.", 50, 263, w - 344, 16f, false, true);
                DrawButton(g, w - 264, 226, 214, 60, hasActive ? "Pijl uit" : "Kies voor mij", false,
                    (s, _) =>
                    {
                        // hasActive is taken from build time. If an arrow was set it is cleared;
                        // otherwise a recommendation is chosen, and the menu closes only when that
                        // succeeds.
                        if (hasActive)
                            s.ClearActionTargetInGames();
                        else if (s.ChooseRecommendedActionTargetInGames(6))
                            ResumeActivityFromMenu(s);
                        s.GamesDirty = true;
                    }, 18);
            }

            // The position in this array is the filter number passed to SelectGamesFilter and
            // compared with GamesFilter.
            string[] filters = { "Alles", "Activiteiten", "Voertuigen", "Schatten" };
            // Four buttons, three 12 px gaps and 32 px margins: 4 * filterW + 36 + 64 = w. For w =
            // 1000 each is 225 px.
            int filterW = (w - 100) / 4;
            for (int i = 0; i < filters.Length; i++)
            {
                // Copies the loop variable so each closure keeps its own filter number.
                int filter = i;
                DrawButton(g, 32 + i * (filterW + 12), 330, filterW, 56, filters[i], sim.GamesFilter == filter,
                    (s, _) => s.SelectGamesFilter(filter, 6), 17);
            }

            var targets = sim.GetGamesActionTargets(-1, sim.GamesFilter);
            // Six targets per page, laid out in two columns and three rows.
            var (page, pages, firstTarget, countOnPage) = UiPagination.Slice(targets.Count, sim.GamesPage, 6);
            sim.GamesPage = page;
            for (int localIndex = 0; localIndex < countOnPage; localIndex++)
            {
                var poi = targets[firstTarget + localIndex];
                bool activeCard = sim.IsActiveActionTarget(poi);
                // Even local indices go left and odd go right, with rows 86 px apart. localIndex 3
                // lands in the right column at y = 406 + 86 = 492.
                ActivityCard(g, 32 + localIndex % 2 * (halfW + 12), 406 + localIndex / 2 * 86, halfW, 76,
                    poi.Name, $"{KindLabel(poi.Kind)} · {sim.ActionTargetLocationLine(poi)}", null, activeCard, false,
                    (s, _) =>
                    {
                        // The menu closes only when the choice was accepted; otherwise the rebuilt
                        // screen shows the result.
                        if (s.ChoosePointOfInterestInGames(poi, 6))
                            ResumeActivityFromMenu(s);
                        s.GamesDirty = true;
                    });
            }
            // The empty text sits on top of the card area, which has no cards in this case.
            if (targets.Count == 0)
                PanelText(g, "Hier is nog geen doel. Kies Alles of start een spelletje.", 48, 430, w - 96, 22f);
            // As in the catalogue, the target count captured at build time bounds the page moves.
            DrawPageButton(g, 32, 682, 200, 56, "← Vorige doelen", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, -1, targets.Count, 6); s.GamesDirty = true; }, -1);
            DrawPageButton(g, w - 232, 682, 200, 56, "Meer doelen →", false,
                (s, _) => { s.GamesPage = UiPagination.Move(s.GamesPage, 1, targets.Count, 6); s.GamesDirty = true; }, 1);
            PanelText(g, $"{page + 1} / {pages} · {targets.Count} doelen", w / 2 - 160, 694, 320, 17f, false, true);
        }
        return EindInfoScherm(ScreenId.Games, bmp, w, h);
    }

    private static byte[] BuildCollectionImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        // While the figure album flag is set, that album builds the whole image and this method
        // draws nothing.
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
        // Keeps the selection within 0..count-1; with an empty treasure list the upper bound falls
        // back to 0.
        panelState.AlbumSelection = Math.Clamp(panelState.AlbumSelection, 0, Math.Max(0, count - 1));
        PanelText(g, $"{sim.TreasuresFound} / {sim.TreasuresTotal} stickers gevonden", 36, 130, w - 330, 24f, true);
        DrawAlbumSwitch(g, sim, w);
        int progressW = w - 72;
        FillRoundedRect(g, Color.FromArgb(210, 42, 50, 68), 36, 182, progressW, 14, 7);
        // The bar is proportional to the treasures found out of Treasures.Length and is at least 8
        // px wide. With progressW 928 and 3 of 20 found it is 139 px.
        if (sim.TreasuresFound > 0) FillRoundedRect(g, HudAccent, 36, 182, Math.Max(8, progressW * sim.TreasuresFound / Math.Max(1, count)), 14, 7);
        // Five columns sharing four 12 px gaps within 32 px margins. For w = 1000 each card is
        // (1000 - 64 - 48) / 5 = 177 px.
        const int cols = 5; int cardW = (w - 64 - 12 * (cols - 1)) / cols;
        for (int i = 0; i < count; i++)
        {
            int index = i;
            // Row and column come from the index, with rows 98 px apart. Sticker 7 (i = 6) is in
            // column 1, row 1.
            int x = 32 + i % cols * (cardW + 12), y = 224 + i / cols * 98;
            // A sticker counts as found when its Id is in TreasuresCollected; unfound ones show
            // "?" instead of their emoji.
            var def = Simulation.Treasures[i]; bool got = sim.TreasuresCollected.Contains(def.Id);
            bool isSelected = panelState.AlbumSelection == i;
            FillRoundedRect(g, got ? Color.FromArgb(239, 230, 204) : Color.FromArgb(255,54,61,80), x, y, cardW, 86, 12);
            DrawRoundedRect(g, isSelected ? HudAccent : Color.FromArgb(150,165,180,210), isSelected ? 3 : 1, x, y, cardW, 86, 12);
            // Fonts and the brush are created and disposed per card within each loop iteration.
            using var face = new Font(EmojiFontFamily, 29f); using var num = new Font("Segoe UI", 18f, FontStyle.Bold);
            using var textBrush = new SolidBrush(got ? Color.FromArgb(255,70,49,40) : Color.White);
            g.DrawString(got ? def.Emoji : "?", face, textBrush, x + 16, y + 19);
            // The number is always two digits (01, 02, …) and matches the button label.
            g.DrawString($"{i + 1:00}", num, textBrush, x + cardW - 58, y + 28);
            // The card's button only moves the album selection. It captures index, not i, so each
            // card selects itself.
            _infoButtons.Add(new UiButton { Rect = new Rectangle(x, y, cardW, 86), Label = $"{i + 1:00}", LabelFontPt = 18f,
                OnClick = (s, _) => { var selectedState = PanelStates.GetOrCreateValue(s); selectedState.AlbumSelection = index; s.CollectionDirty = true; } });
        }
        int selection = panelState.AlbumSelection;
        var selected = Simulation.Treasures[selection];
        bool collected = sim.TreasuresCollected.Contains(selected.Id);
        HudPanel(g, 32, 438, w - 64, 190, HudAccent);
        // Until it is found, a sticker shows only its number, not its name.
        PanelText(g, collected ? selected.Name : $"Ontbrekende sticker {selection + 1:00}", 50, 450, w - 100, 24f, true);
        PanelText(g, collected ? "Deze sticker zit in je album! " + selected.Hint : selected.Hint, 52, 503, w - 104, 20f);
        // A found sticker gives a prompt to pick an empty slot; a missing one gets guidance for
        // its index.
        PanelText(g, collected ? "Kies een lege stickerplek voor een nieuwe aanwijzing." : sim.TreasureGuidance(selection), 52, 572, w - 104, 18f, false, true);
        int actionW = (w - 88) / 3;
        // collected and selection are from build time: a found sticker follows the nearest
        // remaining treasure, a missing one follows itself. The menu closes only on success.
        PanelButton(g, 32, 648, actionW, collected ? "Volg dichtste schat" : "Volg deze schat", false,
            (s, _) => { if (collected ? s.FollowNearestAlbumTreasure() : s.FollowAlbumTreasure(selection)) ResumeActivityFromMenu(s); });
        // The label reflects build time; the handler checks the host control again at click time
        // before walking to the "collect" venue.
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
        // GamesTab is set before OpenGames so the games screen opens on its catalogue tab.
        PanelButton(g, 56 + 2 * actionW, 648, actionW, "Meer spelletjes", false,
            (s, _) => { s.GamesTab = 1; s.OpenGames(true, 6); });
        PanelText(g, "Klik een sticker · Enter kiezen · Esc terug", 34, 726, w - 68, 16f, false, true);
        return EindInfoScherm(ScreenId.Collection, bmp, w, h);
    }

    /// <summary>Opens the collection book on the figure album.</summary>
    private static void OpenFigureAlbum(Simulation sim)
    {
        // The flag is set before the screen opens, so the collection screen builds as the figure
        // album.
        PanelStates.GetOrCreateValue(sim).FigureAlbum = true;
        sim.CollectionOpen = true;
        sim.CollectionDirty = true;
        // Lets the router settle the open flags so the collection screen is the active one.
        UiRouter.EnforceExclusive(sim);
    }

    /// <summary>
    /// Shows another saving card. The figure chosen on the card being left is remembered, and the
    /// new card shows its own remembered figure, or its first one.
    /// </summary>
    private static void SelectFigureAlbumSeries(Simulation sim, FigureSeries series)
    {
        var state = PanelStates.GetOrCreateValue(sim);
        var current = FigureCatalog.GetSeries(sim.SelectedFigureSeries);
        // The selection is stored for the card being left only if it belongs to that series, so a
        // stale number is never remembered.
        if (current.Contains(state.FigureSelection)) state.FigureSelections[current.Series] = state.FigureSelection;
        sim.SelectFigureSeries(series);
        var chosen = FigureCatalog.GetSeries(series);
        // A remembered figure is reused only if it still lies in the chosen series; otherwise the
        // series' first figure is taken.
        state.FigureSelection = state.FigureSelections.TryGetValue(series, out int remembered) && chosen.Contains(remembered) ? remembered : chosen.Start;
        sim.CollectionDirty = true;
    }

    /// <summary>The button that switches the collection book to its other album.</summary>
    private static void DrawAlbumSwitch(Graphics g, Simulation sim, int w)
    {
        bool figures = PanelStates.GetOrCreateValue(sim).FigureAlbum;
        DrawButton(g, w - 290, 120, 258, 50, figures ? "Schattenalbum →" : "Figuren vinden →", false, (s, _) =>
        {
            // Uses the album value captured at draw time, so one click always switches to the
            // album the label names.
            PanelStates.GetOrCreateValue(s).FigureAlbum = !figures;
            s.CollectionDirty = true;
        }, 17f);
    }

    /// <summary>
    /// Marks the open figure album dirty only when what its action buttons show changed: the
    /// selected figure, its encounter count or the reason its actions are locked.
    /// </summary>
    private static void RefreshFigureAlbumActionAvailability(Simulation sim)
    {
        var panel = PanelStates.GetOrCreateValue(sim);
        var ui = FigureActionUiStates.GetOrCreateValue(sim);
        int selection = panel.FigureSelection;
        int encounters = sim.FigureEncounterCountForLocal(selection);
        string reason = sim.FigureActionUnavailableReason(selection);
        // Nothing changes when selection, encounter count and reason are all the same as last
        // time, so repeated calls mark nothing dirty.
        if (ui.Selection == selection && ui.Encounters == encounters && ui.Reason == reason) return;
        // The cached values are updated even when the album is not visible, so opening it later
        // compares against current data.
        ui.Selection = selection; ui.Encounters = encounters; ui.Reason = reason;
        if (sim.CollectionOpen && panel.FigureAlbum) sim.CollectionDirty = true;
    }

    /// <summary>
    /// The figure album: the personal count and the shared world count, one tab per saving card,
    /// four columns of cards (portrait, name and own encounter count) for the chosen series, the
    /// selected figure with its hint, its three actions (locked with a reason while unavailable)
    /// and the ways to find it, hunt them all, stop the arrow or visit everyone again.
    /// Cards sit 239 px apart horizontally and P px apart vertically from (32, 214); each portrait
    /// is 43x58 at the card's (9, 9). The selection text fills rows 546 to 623, the actions the row
    /// at 624 and the last row ends at 718.
    /// </summary>
    private static byte[] BuildFigureAlbumImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _infoButtons.Clear(); _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        InfoPanelHeader(g, sim, w, "Figuren vinden", FigureAlbumHeaderHint);
        var state = PanelStates.GetOrCreateValue(sim);
        var series = FigureCatalog.GetSeries(sim.SelectedFigureSeries);
        // A selection outside the current series is reset to the series start before anything is
        // drawn.
        if (!series.Contains(state.FigureSelection)) state.FigureSelection = series.Start;
        int selection = state.FigureSelection;
        int own = sim.FigureSeriesFoundForLocal(series.Series);
        int world = sim.FigureSeriesFound(series.Series);
        // Shows both the local player's count and the shared world count for the current series.
        PanelText(g, $"Jij: {own}/{series.Count} · Samen in deze wereld: {world}/{series.Count} · pijl 5 s / rust 30 s · dichtbij precies",
            34, 106, w - 68, 13f, false, true, 21, true);
        PanelText(g, $"{own} / {series.Count} zelf gevonden", 36, 130, w - 340, 20f, true, false, 34, true);
        DrawAlbumSwitch(g, sim, w);

        // One tab per series with 12 px gaps inside 32 px margins.
        int tabW = (w - 64 - (FigureCatalog.Series.Count - 1) * 12) / FigureCatalog.Series.Count;
        for (int i = 0; i < FigureCatalog.Series.Count; i++)
        {
            var tab = FigureCatalog.Series[i];
            // The Nijntje series gets this fixed tab text; every other series uses its catalogue
            // name.
            string tabName = tab.Series == FigureSeries.Nijntje ? "Nijntje" : tab.Name;
            DrawButton(g, 32 + i * (tabW + 12), 172, tabW, 38, $"{tabName} · {sim.FigureSeriesFoundForLocal(tab.Series)}/{tab.Count}",
                tab.Series == series.Series, (s, _) => SelectFigureAlbumSeries(s, tab.Series), 15f);
        }

        // Cards are 227 x 74 px on a grid of 239 px columns and 80 px rows.
        const int columns = 4, columnStride = 239, cardH = 80 - 6;
        int cardW = columnStride - 12;
        using var nameFont = new Font(EmojiFontFamily, 11f, FontStyle.Bold);
        using var countFont = new Font(EmojiFontFamily, 10f, FontStyle.Bold);
        for (int n = 0; n < series.Count; n++)
        {
            int figure = series.Start + n;
            // Four per row: n = 5 is column 1, row 1, at (271, 294).
            int x = 32 + n % columns * columnStride, y = 214 + n / columns * 80;
            bool found = sim.IsFigureFoundForLocal(figure);
            bool chosen = figure == selection;
            FillRoundedRect(g, found ? Color.FromArgb(255, 239, 230, 204) : Color.FromArgb(255, 54, 61, 80), x, y, cardW, cardH, 10);
            DrawRoundedRect(g, chosen ? HudAccent : Color.FromArgb(150, 165, 180, 210), chosen ? 3 : 1, x, y, cardW, cardH, 10);
            // Unfound figures show their real shape in grey; a figure met by this player shows its
            // real colours.
            DrawFigurePortrait(g, Models.WorldFigures[figure], new Rectangle(x + 9, y + 9, 43, 58), found);
            using var ink = new SolidBrush(found ? Color.FromArgb(255, 70, 49, 40) : Color.White);
            using var muted = new SolidBrush(found ? Color.FromArgb(255, 112, 88, 66) : HudMuted);
            using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
            string name = Models.WorldFigureNames[figure];
            // Name and encounter text are passed through SafeUiText and end in an ellipsis when
            // they overflow their box.
            g.DrawString(SafeUiText(name), nameFont, ink, new RectangleF(x + 60, y + 8, cardW - 68, 38), format);
            g.DrawString(SafeUiText(FigureEncounterCardText(sim, figure)), countFont, muted, new RectangleF(x + 60, y + 48, cardW - 68, 20), format);
            int chosenFigure = figure;
            // The selected figure's card takes the default focus, and clicking a card only moves
            // the selection.
            _infoButtons.Add(new UiButton
            {
                Rect = new Rectangle(x, y, cardW, cardH), Label = name, LabelFontPt = 11f, DefaultFocus = chosen,
                OnClick = (s, _) => { PanelStates.GetOrCreateValue(s).FigureSelection = chosenFigure; s.CollectionDirty = true; },
            });
        }

        bool selectedFound = sim.IsFigureFoundForLocal(selection);
        HudPanel(g, 32, 540, w - 64, 80, HudAccent, 12);
        // The selection panel uses the same name and encounter text as the card.
        PanelText(g, Models.WorldFigureNames[selection] + " · " + FigureEncounterCardText(sim, selection), 48, 544, w - 96, 18f, true, false, 28, true);
        PanelText(g, sim.FigureHint(selection), 48, 573, w - 96, 14f, false, false, 26, true);
        // A found figure gets the return hint; an unfound one gets its search area.
        PanelText(g, selectedFound ? FigureEncounterReturnHint : "Zoekgebied: " + sim.FigureSearchAreaName(selection), 48, 601, w - 96, 13f, false, true, 22, true);

        // The three actions are always listed; while they are unavailable they carry a lock and
        // clicking explains why instead of starting anything.
        bool available = sim.CanPerformFigureAction(selection);
        // Three buttons with two 12 px gaps inside 32 px margins.
        int actionW = (w - 64 - 24) / 3;
        for (int action = 0; action < 3; action++)
        {
            int chosenAction = action;
            string label = sim.FigureActionLabel(selection, action);
            // Availability is checked again at click time. A locked action only writes its reason
            // to LastCraft, and a refused request writes the reason RequestFigureAction returned.
            DrawButton(g, 32 + action * (actionW + 12), 624, actionW, 40, available ? label : "🔒 " + label, false, (s, _) =>
            {
                if (!s.CanPerformFigureAction(selection))
                {
                    s.LastCraft = s.FigureActionUnavailableReason(selection);
                    s.CollectionDirty = true;
                }
                else if (s.RequestFigureAction(selection, chosenAction, out string reason)) UiRouter.ResumeGameplay(s);
                else { s.LastCraft = reason; s.CollectionDirty = true; }
            }, 15f);
        }

        // The first entry is always present: go to the figure if it is found, or search for it if
        // not.
        var row = new List<(string Label, bool Accent, Action<Simulation, Settings> Click)>
        {
            (selectedFound ? "Ga naar deze figuur" : "Zoek deze figuur", true, (s, _) =>
            {
                // Found figures are visited and unfound ones are followed; the menu closes only
                // when the call succeeds.
                bool following = s.IsFigureFoundForLocal(selection) ? s.VisitFigure(selection) : s.FollowFigure(selection);
                if (following) ResumeActivityFromMenu(s);
                else s.CollectionDirty = true;
            }),
        };
        // The revisit tour is offered only when the whole series is found and the selected figure
        // is too; otherwise the hunt for all is offered.
        if (own == series.Count && selectedFound)
            row.Add(("Bezoek iedereen opnieuw", false, (s, _) =>
            {
                // The visit tour starts at the card's first figure; the chosen figure stays chosen.
                if (s.VisitFigure(series.Start)) ResumeActivityFromMenu(s);
                else s.CollectionDirty = true;
            }));
        else
            row.Add(("Zoek ze allemaal", false, (s, _) =>
            {
                if (s.StartFigureHunt()) ResumeActivityFromMenu(s);
                else s.CollectionDirty = true;
            }));
        // "Pijl uit" appears only while a figure target is set, so the row holds two or three
        // buttons.
        if (sim.HasFigureTarget)
            row.Add(("Pijl uit", false, (s, _) => { s.StopFigureHunt(); UiRouter.ResumeGameplay(s); }));
        // The row width is split evenly over however many buttons were added.
        int rowW = (w - 64 - (row.Count - 1) * 12) / row.Count;
        for (int i = 0; i < row.Count; i++)
            DrawButton(g, 32 + i * (rowW + 12), 672, rowW, 46, row[i].Label, row[i].Accent, row[i].Click, 17f);
        return EindInfoScherm(ScreenId.Collection, bmp, w, h);
    }

    /// <summary>
    /// Caches the colour per tile; entries are filled on first use and never removed.
    /// </summary>
    private static readonly Dictionary<Tile, Color> _figurePortraitColours = new();

    /// <summary>The average opaque colour of a tile's atlas texture, cached per tile.</summary>
    private static Color FigurePortraitColour(Tile tile)
    {
        // A cached tile skips the per-pixel scan of its icon.
        if (_figurePortraitColours.TryGetValue(tile, out var known)) return known;
        var icon = BlockBookTileIcon(tile);
        long r = 0, gr = 0, b = 0, n = 0;
        if (icon != null)
            for (int y = 0; y < icon.Height; y++)
                for (int x = 0; x < icon.Width; x++)
                {
                    var pixel = icon.GetPixel(x, y);
                    // Only pixels with at least half alpha count towards the average.
                    if (pixel.A < 128) continue;
                    r += pixel.R; gr += pixel.G; b += pixel.B; n++;
                }
        // With no icon or no opaque pixel the colour is mid grey (150, 150, 150).
        var colour = n == 0 ? Color.FromArgb(255, 150, 150, 150) : Color.FromArgb(255, (int)(r / n), (int)(gr / n), (int)(b / n));
        _figurePortraitColours[tile] = colour;
        return colour;
    }

    /// <summary>
    /// Draws a figure's real model seen from the front into the rectangle: every box is projected
    /// on the X/Y plane, scaled to fit and filled with its tile's colour, far boxes first. Without
    /// colour each box gets its grey value (equal R, G and B). Pixels are drawn without
    /// antialiasing, so the same model at the same size always covers the same fully opaque
    /// pixels, whatever the offset.
    /// </summary>
    private static void DrawFigurePortrait(Graphics g, Model model, Rectangle area, bool colour)
    {
        // Empty models and empty areas draw nothing.
        if (model.Boxes.Length == 0 || area.Width <= 0 || area.Height <= 0) return;
        float minX = model.Boxes.Min(box => box.Min.X), maxX = model.Boxes.Max(box => box.Max.X);
        float minY = model.Boxes.Min(box => box.Min.Y), maxY = model.Boxes.Max(box => box.Max.Y);
        // The model is fitted with a 1 px margin, and the 0.01 floor avoids dividing by zero for
        // flat models. A model 1 wide and 2 tall in 43 x 58 gets min(41 / 1, 56 / 2) = 28.
        float scale = MathF.Min((area.Width - 2) / MathF.Max(0.01f, maxX - minX), (area.Height - 2) / MathF.Max(0.01f, maxY - minY));
        // X is centred in the area and the feet stand on its last pixel row.
        float centreX = area.X + area.Width / 2f, bottom = area.Y + area.Height - 1;
        // The caller's smoothing and pixel offset are saved and restored after drawing.
        var previousSmoothing = g.SmoothingMode;
        var previousPixelOffset = g.PixelOffsetMode;
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // The viewer stands in front of the figure (+Z) looking back, so the figure's +X is on the
        // viewer's left and boxes nearer to the viewer (larger Z) are drawn last.
        foreach (var box in model.Boxes.OrderBy(box => box.Max.Z))
        {
            var tint = FigurePortraitColour(box.Tile);
            if (!colour)
            {
                // The grey uses the 0.299, 0.587 and 0.114 luma weights, so every channel gets the
                // same rounded value.
                int grey = (int)Math.Round(tint.R * 0.299 + tint.G * 0.587 + tint.B * 0.114);
                tint = Color.FromArgb(255, grey, grey, grey);
            }
            // X is mirrored, so the left screen edge comes from the box's Max.X. With scale 28 and
            // the centre at 0, a box from X 0 to 0.5 spans centreX - 14 to centreX.
            int left = (int)MathF.Round(centreX - (box.Max.X - (minX + maxX) / 2f) * scale);
            int right = (int)MathF.Round(centreX - (box.Min.X - (minX + maxX) / 2f) * scale);
            int top = (int)MathF.Round(bottom - (box.Max.Y - minY) * scale);
            int low = (int)MathF.Round(bottom - (box.Min.Y - minY) * scale);
            // A box thinner than a pixel still gets at least 1 px width and height.
            if (right <= left) right = left + 1;
            if (low <= top) low = top + 1;
            using var fill = new SolidBrush(tint);
            g.FillRectangle(fill, left, top, right - left, low - top);
        }
        g.SmoothingMode = previousSmoothing;
        g.PixelOffsetMode = previousPixelOffset;
    }

    /// <summary>The treasure album has a fixed layout whose last line ends near 750 px, at any width.</summary>
    private static int CollectionHeight(int w) => 760;

    /// <summary>V&F-check: focusregels werken met de echte eerste-knop-focus.</summary>
    private static int CheckFocusedSettingsActions(int seed, int height, int viewDistance, Settings settings)
    {
        // A fresh simulation, so earlier state cannot affect the results.
        var sim = new Simulation(seed, height, viewDistance);
        int failures = 0;
        var widgets = new[] { "Opdrachten", "Mini-kaart", "Score", "Toetshulp", "Inventaris", "Kompas" };
        // The snapshot order matches the widgets names; index 5 is the compass.
        bool[] Snapshot() => new[]
        {
            sim.HudQuestTrackerEnabled, sim.HudMinimapEnabled, sim.HudScoreBadgeEnabled,
            sim.HudControlsHintEnabled, sim.HudInventoryEnabled, sim.CompassEnabled
        };
        // Counts failures only; the name does not affect the result.
        void Check(string name, bool ok) { if (!ok) failures++; }
        for (int selected = 0; selected < widgets.Length; selected++)
        {
            // Every round starts from essentials mode with all six widgets on and the settings
            // actions page open.
            sim.HudEssentialsMode = true;
            sim.HudQuestTrackerEnabled = sim.HudMinimapEnabled = sim.HudScoreBadgeEnabled = true;
            sim.HudControlsHintEnabled = sim.HudInventoryEnabled = sim.CompassEnabled = true;
            sim.SettingsOpen = true;
            sim.SettingsPage = 2;
            sim.SettingsActionsSection = 1;
            for (int page = 0; page < 2; page++)
            {
                // Building fills _settingsButtons; the button marked DefaultFocus is the one
                // pressed, as if the player pressed Enter.
                BuildSettingsImage(sim, seed, settings, SettingsWidth, SettingsHeight(sim), out _, out _);
                var focused = _settingsButtons.Find(b => b.DefaultFocus);
                if (focused != null) UiRouter.InvokeButton(sim, settings, focused);
                bool[] now = Snapshot();
                bool ok = focused != null && !sim.HudEssentialsMode && sim.SettingsOpen;
                for (int i = 0; i < now.Length; i++)
                {
                    // After the first press only the widget at index selected may be on, plus the
                    // compass unless selected is 5. After the second press only the compass may be
                    // on. Both times essentials mode must be off and settings still open.
                    bool expected = i == 5 ? selected != 5 || page == 1 : i == selected && page == 0;
                    ok &= now[i] == expected;
                }
                Check($"essentials/{widgets[selected]}/{page + 1}", ok);
            }
            // Closes settings before the next widget's round resets the state.
            UiRouter.CloseActive(sim);
        }

        // Each label must exist on the given actions page, and one press must raise its counter by
        // exactly one and leave no screen active.
        foreach (var (label, page, value) in new (string, int, Func<int>)[]
        {
            ("Mini-kaart aan / uit", 1, () => HudSettingsLijst(sim).First(item => item.key == "HudMinimapEnabled").waarde()),
            ("Kaart inzoomen", 2, () => HudSettingsLijst(sim).First(item => item.key == "HudMinimapZoom").waarde()),
            ("Kaart uitzoomen", 2, () => HudSettingsLijst(sim).First(item => item.key == "HudMinimapZoom").waarde())
        })
        {
            sim.SettingsOpen = true; sim.SettingsPage = 2; sim.SettingsActionsSection = 0; PanelStates.GetOrCreateValue(sim).ActionsPage = page;
            BuildSettingsImage(sim, seed, settings, SettingsWidth, SettingsHeight(sim), out _, out _);
            // The counter is read before the press so the check sees the one-step rise.
            var button = _settingsButtons.Find(b => b.Label == label); int before = value();
            if (button != null) UiRouter.InvokeButton(sim, settings, button);
            Check(label, button != null && value() == before + 1 && UiRouter.Active(sim) == ScreenId.None);
        }

        // Opens stats, games and collection from settings page 0. Three Back presses must then
        // land on settings with page 0 and the first section still 0.
        var nestedState = PanelStates.GetOrCreateValue(sim); nestedState.SettingsSections[0] = 0;
        sim.SettingsPage = 0;
        sim.SettingsOpen = true;
        BuildSettingsImage(sim, seed, settings, SettingsWidth, SettingsHeight(sim), out _, out _);
        UiRouter.EnforceExclusive(sim);
        // Ad hoc buttons run through the same router path as real ones.
        UiRouter.InvokeButton(sim, settings, new UiButton { OnClick = (s,_) => s.StatsOpen = true });
        UiRouter.InvokeButton(sim, settings, new UiButton { OnClick = (s,_) => s.GamesOpen = true });
        UiRouter.InvokeButton(sim, settings, new UiButton { OnClick = (s,_) => s.CollectionOpen = true });
        UiRouter.BackActive(sim); UiRouter.BackActive(sim); UiRouter.BackActive(sim);
        Check("nestedSettingsSection", UiRouter.Active(sim) == ScreenId.Settings && sim.SettingsPage == 0 && nestedState.SettingsSections[0] == 0);
        UiRouter.CloseActive(sim);
        // Returns the number of failed checks; 0 means every check held.
        return failures;
    }

    /// <summary>
    /// The minimap entries of the HUD actions page with the counters their buttons raise, so a
    /// check can see that one press did one thing.
    /// </summary>
    private static List<(string key, Func<int> waarde)> HudSettingsLijst(Simulation sim) => new()
    {
        ("HudMinimapEnabled", () => sim.ActionMinimap),
        ("HudMinimapZoom", () => sim.ActionMinimapZoomIn + sim.ActionMinimapZoomOut),
    };

    /// <summary>
    /// Writes the public state of an object graph as "path: value" lines, four levels deep and at
    /// most 64 items per collection. An object reached twice is written once and then named as
    /// seen, so cycles end.
    /// </summary>
    private static void AddObjectGraph(object graph, string path, int depth, StringBuilder state, HashSet<object> visited)
    {
        // The root, which has an empty path, is named after its type, or "null".
        string name = path.Length == 0 ? graph?.GetType().Name ?? "null" : path;
        if (graph is null) { state.Append(name).AppendLine(": null"); return; }
        var type = graph.GetType();
        // Primitives, enums, strings and the listed value types are printed as leaves with
        // invariant culture, so the numbers do not depend on the locale.
        if (type.IsPrimitive || type.IsEnum || graph is string or decimal or System.Numerics.Vector2 or System.Numerics.Vector3 or System.Numerics.Vector4 or DateTime)
        {
            state.Append(name).Append(": ").Append(Convert.ToString(graph, System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
            return;
        }
        // Only reference objects are tracked; a second visit writes "(gezien)" instead of
        // expanding again, which ends cycles.
        if (!type.IsValueType && !visited.Add(graph)) { state.Append(name).AppendLine(": (gezien)"); return; }
        // At depth 4, or for delegates, only the type name is written.
        if (depth >= 4 || graph is Delegate) { state.Append(name).Append(": ").AppendLine(type.Name); return; }
        // Strings were already handled as leaves, so they are never enumerated character by
        // character here.
        if (graph is System.Collections.IEnumerable items)
        {
            int index = 0;
            foreach (var item in items)
            {
                // The 65th item writes a "[…]" line and stops, so the count line then reports 64.
                if (index == 64) { state.Append(name).AppendLine("[…]"); break; }
                AddObjectGraph(item, $"{name}[{index++}]", depth + 1, state, visited);
            }
            state.Append(name).Append(".count: ").Append(index).AppendLine();
            return;
        }
        foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            object value;
            // A field or property that throws when read is skipped instead of ending the dump.
            try { value = field.GetValue(graph); } catch { continue; }
            AddObjectGraph(value, name + "." + field.Name, depth + 1, state, visited);
        }
        foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            // Indexers need arguments, so they are left out.
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try { value = property.GetValue(graph); } catch { continue; }
            AddObjectGraph(value, name + "." + property.Name, depth + 1, state, visited);
        }
    }

    private static string ObservableUiState(Simulation simulation, Settings settings)
    {
        var state = new StringBuilder();
        // Each root gets its own visited set, so objects shared by the simulation and the settings
        // are written in both.
        void Add(object graph) => AddObjectGraph(graph, string.Empty, 0, state, new HashSet<object>(ReferenceEqualityComparer.Instance));
        void AddLabel(string label, object value) => state.Append(label).Append(": ").Append(value).AppendLine();
        // The simulation and settings graphs come first, followed by fixed labelled lines for
        // router and world values.
        Add(simulation); Add(settings);
        AddLabel("screen", UiRouter.Active(simulation)); AddLabel("panel", PanelNavigationContext(simulation));
        AddLabel("item", simulation.HotbarIndex); AddLabel("message", simulation.LastCraft);
        AddLabel("arrow", simulation.ActiveArrowLabel); AddLabel("player", simulation.Player.Position);
        AddLabel("time", simulation.Time.Day); AddLabel("speed", simulation.Time.SpeedMul);
        AddLabel("weather", simulation.Weather.State); AddLabel("weatherLocked", simulation.Weather.Locked);
        return state.ToString();
    }

    /// <summary>
    /// F1 for the running game: the games screen on its catalogue tab with the running game
    /// selected, so its rules and the restart and stop buttons are shown.
    /// </summary>
    private static void OpenActiveGameInstructions(Simulation sim)
    {
        // With no running catalogue game (-1) the selection and page are left alone, but the
        // catalogue still opens.
        int active = Array.IndexOf(GameCatalogIds, sim.ActiveMiniGameId);
        if (active >= 0)
        {
            GameCatalogStates.GetOrCreateValue(sim).Selected = active;
            // Moves to the page that holds the running game, so the selection adjustment in
            // BuildGamesImage keeps it.
            sim.GamesPage = active / GamesCatalogPageSize;
        }
        sim.GamesTab = 1;
        sim.GamesOpen = true;
        sim.GamesDirty = true;
        // Lets the router settle the open flags so the games screen is the active one.
        UiRouter.EnforceExclusive(sim);
    }

    /// <summary>Closes the menu stack and hands the mouse back to the running game or activity.</summary>
    private static void ResumeActivityFromMenu(Simulation sim) => UiRouter.ResumeGameplay(sim);

    /// <summary>Stops the running round from a menu and says so.</summary>
    private static void StopMiniGameFromMenu(Simulation sim)
    {
        // The label is taken before the round ends, so the message names the round that was
        // running.
        string label = sim.MiniGameLabel;
        sim.EndActiveMiniGames();
        // Without a label the message is a plain "Spel gestopt.".
        sim.LastCraft = string.IsNullOrWhiteSpace(label) ? "Spel gestopt." : SafeUiText(label) + " gestopt.";
        sim.GamesDirty = true;
        // Both the games and pause screens are marked dirty, as either can show the stopped round.
        sim.PauseDirty = true;
    }

    /// <summary>On a LAN client the host owns the running round; the client cannot restart or stop it.</summary>
    private static bool MiniGameControlledByHost(Simulation sim) =>
        sim.LanClientActive && !sim.LanHostActive && sim.AnyMiniGameActive;

    /// <summary>
    /// The largest rules font (15 pt down to 11 pt in half points) at which the complete rules of a
    /// game fit the 216 px high rules box of the games screen, whose text column is 345 px wide.
    /// </summary>
    private static float GameRulesFontSize(string id)
    {
        // Measures the same SafeUiText-processed rules that are drawn.
        string rules = SafeUiText(Simulation.MiniGameRules(id));
        // A 1 x 1 bitmap only provides a Graphics object for measuring.
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        // Tries 15, 14.5, … down to 11.5 pt; if none fits, 11 pt is returned without measuring it.
        for (float size = 15f; size > 11f; size -= 0.5f)
        {
            using var font = new Font(EmojiFontFamily, size);
            // Text wraps at 345 px, and the first size at or under 216 px high wins.
            if (graphics.MeasureString(rules, font, 345).Height <= 216f) return size;
        }
        return 11f;
    }
}
