/*
 * Draws three full-screen info panels into 32-bit ARGB bitmaps: the LAN lobby, the diary and the
 * NPC chat. It also holds helpers that split text into pages, draw pagers, and list and draw PNG
 * photos. Each Build*Image method first resets shared static state (_infoImgW/_infoImgH,
 * _infoButtons, _knopDoel, _uiHighContrast), so builds must not overlap. Per-simulation panel
 * state (tab, page numbers, cached texts) lives in LanPanelStates and MemoryPanels, is fetched
 * with GetOrCreateValue, and is clamped back into range on each build. Button callbacks receive
 * the Simulation, change it and usually set a dirty flag. Each build ends by passing the bitmap
 * and its ScreenId to EindInfoScherm, whose bytes are returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Common;
using ValteTor.Render;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        #region Samen spelen (LAN-lobby)

        /// <summary>
        /// outW/outH only echo the requested size. The title, tab row and status card are drawn on
        /// every build, and s.Tab picks one of three bodies below them.
        /// </summary>
        private static byte[] BuildLanLobbyImage(Simulation sim, int w, int h, out int outW, out int outH)
        {
            outW = w;
            outH = h;
            _infoImgW = w;
            _infoImgH = h;
            // Drops the previous screen's buttons and points _knopDoel at this list. MemoryPager
            // reads _infoButtons[^1] right after DrawButton, which shows that buttons land in this
            // same list.
            _infoButtons.Clear();
            _knopDoel = _infoButtons;
            _uiHighContrast = sim.HighContrastUi;
            using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(img);
            PanelBackground(g, w, h);
            InfoPanelHeader(g, sim, w, "Samen spelen", "Open een wereld of sluit aan bij iemand op hetzelfde netwerk.");

            void EmptyPlayersCard(int top, int height) => FillRoundedRect(g, HudGlass, 32, top, w - 32 * 2, height, 16);
            void BackToGameButton(int top) => DrawButton(g, 32, top, w - 32 * 2, 32, "Terug naar het spel", false, (sim2, _) => UiRouter.ResumeGameplay(sim2), 19f);

            var s = LanPanelStates.GetOrCreateValue(sim);
            bool connected = sim.LanHostActive || sim.LanClientActive;
            int remoteCount = sim.RemotePlayers?.Count ?? 0;
            string playerName = NetworkPlayerName.Normalize(sim.PlayerName, "Telvatec");
            // Three tabs share the width left after two 32 px margins and two 12 px gaps. For
            // example, w=1000 gives (1000-88)/3 = 304, with tabs at x=32, 348 and 664.
            int tabWidth = (w - (32 * 2 + 12 * 2)) / 3;
            string[] tabs = ["Wie spelen er?", "Verbinding & hulp", "Samen doen"];
            for (int tab = 0; tab < tabs.Length; tab++)
            {
                // A for-loop variable is shared by all iterations, so the lambda needs its own
                // copy. Otherwise every tab button would call SetLanTab with 3.
                int tabIndex = tab;
                DrawButton(g, 32 + tab * (tabWidth + 12), 120, tabWidth, 56,
                        tabs[tab], s.Tab == tab, (sim2, _) => SetLanTab(sim2, tabIndex), 18f);
            }

            HudPanel(g, 32, 196, w - 32 * 2, 106, connected ? Color.FromArgb(255, 0x7A, 0xE2, 0x96) : HudAccent, 14);
            // Not connected is checked first. After that, any remote player gives a count with
            // singular/plural wording. With nobody remote, the text depends on whether this pc
            // hosts or is still joining.
            string summary = !connected
                ? "Je speelt nu alleen."
                : remoteCount > 0
                    ? $"Verbonden met {remoteCount} {(remoteCount == 1 ? "speler" : "spelers")}"
                    : sim.LanHostActive
                        ? "Jouw wereld staat open. De ander kan aansluiten."
                        : "Verbonden. De wereld wordt opgehaald.";
            PanelText(g, summary, 16 + 32, 208, w - 96, 22f, true, false, 38, true);
            PanelText(g, connected ? sim.LanStatus : "Kies hieronder welke pc de wereld opent en welke pc erbij komt.",
                      50, 252, w - 100, 17f, false, true, 36, true);

            if (s.Tab == 0)
            {
                if (remoteCount == 0)
                {
                    EmptyPlayersCard(322, 122);
                    PanelText(g, $"Jij bent {playerName}. Zodra iemand aansluit, kun je hier een pijl naar die speler kiezen.",
                              16 + 32, 474, w - 96, 18f, false, true, 72, false);
                }
                else
                {
                    (int Page, int Pages, int First, int Shown) slice = UiPagination.Slice(remoteCount, s.PlayersPage, 3);
                    s.PlayersPage = slice.Page;
                    for (int slot = 0; slot < slice.Shown; slot++)
                    {
                        var player = sim.RemotePlayers![slice.First + slot];
                        // The button captures the player's Slot, not the list position, so the
                        // click still targets the same player if the list order changes before it.
                        int managedSlot = player.Slot;
                        int y = 322 + slot * 96;
                        string who = string.IsNullOrWhiteSpace(player.Name) ? "Speler " + managedSlot : player.Name;
                        // Straight-line distance between the local player and the remote position,
                        // rounded to whole meters.
                        int meters = (int)MathF.Round(Vector3.Distance(sim.Player.Position, player.Pos));
                        HudPanel(g, 32, y, w - 32 * 2, 86, Color.FromArgb(180, 0x7A, 0xE2, 0x96), 12);
                        PanelText(g, who, 16 + 32, y + 8, w - 426, 21f, true, false, 34, true);
                        PanelText(g, $"{meters} meter van je vandaan · speler {managedSlot}", 16 + 34, y + 45,
                                  w - 430, 17f, false, true, 30, true);
                        // A new font is created and disposed for each row. The label goes through
                        // Kort with this font and a 264 px width before DrawButton gets it.
                        using var arrowFont = new Font(EmojiFontFamily, 18, FontStyle.Bold);
                        string button = Kort(g, "🧭 pijl naar " + who, arrowFont, 264f);
                        DrawButton(g, w - 332, y + 13, 284, 60, button, false,
                                   (sim2, _) => { if (sim2.FollowLanPlayer(managedSlot)) UiRouter.ResumeGameplay(sim2); sim2.LanLobbyDirty = true; }, 18f);
                    }
                    // With more than one page the pager sits at 616 and the back button moves down
                    // to 684, clear of the pager.
                    if (slice.Pages > 1)
                    {
                        ProgressPager(g, w, 616, slice.Page, slice.Pages,
                            (simulation, delta) =>
                            {
                                var st = LanPanelStates.GetOrCreateValue(simulation);
                                // The page moves against the remote player count at click time,
                                // not the count this image was drawn with.
                                st.PlayersPage = UiPagination.Move(st.PlayersPage, delta, simulation.RemotePlayers?.Count ?? 0, 3);
                                simulation.LanLobbyDirty = true;
                            });
                        BackToGameButton(684);
                    }
                }
                // Covers the empty list and a list that fits one page. With more than three
                // players the back button is drawn inside the pager branch instead.
                if (remoteCount <= 3)
                    BackToGameButton(636);
            }
            else if (s.Tab == 1)
            {
                // The local IPs are fetched on each build and used by both the join-code line and
                // the extra-address line.
                string[] ips = NetServer.GetLocalIPs();
                PanelText(g, "Jouw joincode · geef deze aan de andere pc", 16 + 32, 322, w - 96, 18f, true, false, 0, false);
                PanelText(g, sim.LanLocalIpSummary(ips), 16 + 32, 370, w - 16 * 2 - 32 * 2, 22f, false, false, 42, true);

                // Two columns: 76 = two 32 px margins plus a 12 px gap. For w=1000 each is 462 px
                // and the second starts at 44+462 = 506.
                int actionWidth = (w - 76) / 2;
                DrawButton(g, 32, 430, actionWidth, 60, "Ik open mijn wereld", false, (sim, _) => sim.RequestLanHost(), 18f);
                DrawButton(g, 44 + actionWidth, 430, actionWidth, 60, "Ik kom erbij · automatisch zoeken", false,
                           (sim, _) => sim.RequestLanDiscoverHost(), 18f);
                // Three columns need two 12 px gaps, hence 88. The second and third columns start
                // 12 px after the previous one ends.
                int thirdRowWidth = (w - 88) / 3;
                DrawButton(g, 32, 512, thirdRowWidth, 60, "Ander IP typen", false, (sim, _) => sim.RequestLanJoinAddressPrompt(), 18f);
                DrawButton(g, 44 + thirdRowWidth, 512, thirdRowWidth, 60, "Firewall toestaan", false, (sim, _) => sim.RequestLanFirewall(), 18f);
                // The label uses `connected` from draw time. The click checks
                // LanHostActive/LanClientActive again, so it stops LAN if it is active at click
                // time and otherwise arms hosting.
                DrawButton(g, 56 + thirdRowWidth * 2, 512, thirdRowWidth, 60, connected ? "LAN stoppen" : "Deze pc testen", false,
                           (sim, _) => { if (sim.LanHostActive || sim.LanClientActive) sim.RequestLanStop(); else sim.RequestLanHostArmed(); }, 18f);
                DrawButton(g, 32, 592, actionWidth, 60, "Joincode kopiëren", false, (sim, _) => sim.RequestLanCopyJoinCode(), 18f);
                DrawButton(g, 44 + actionWidth, 592, actionWidth, 60, "Mijn naam wijzigen", false, (sim, _) => sim.RequestLanNamePrompt(), 18f);

                string extraAddress = sim.LanExtraAddressLine(ips);
                // Shows the extra address line when there is one, otherwise a hint pointing to the
                // "Ander IP typen" button.
                PanelText(g, string.IsNullOrWhiteSpace(extraAddress)
                              ? "Zoeken lukt niet? Typ de joincode van de eerste pc bij Ander IP typen."
                              : extraAddress,
                          16 + 32, 676, w - 16 * 2 - 32 * 2, 17f, false, true, 54, false);
            }
            else
            {
                // Four activity cards in a 2×2 grid, using the same two-column layout as the
                // connection tab.
                int cardWidth = (w - 76) / 2;
                ActivityCard(g, 32, 322, cardWidth, 122, "Zwaaien", "Je poppetje zwaait naar de andere speler.", "Klik om te zwaaien",
                             false, false, (sim, _) =>
                             {
                                 sim.DoEmote(Simulation.Emote.Wave);
                                 UiRouter.ResumeGameplay(sim);
                                 sim.LanLobbyDirty = true;
                             });
                ActivityCard(g, 44 + cardWidth, 322, cardWidth, 122, "Gek doen", "Doe een grappig dansje of sprongetje.", "Klik voor een verrassing", false, false,
                             (sim, _) => { sim.DoNextSillyLanEmote(); UiRouter.ResumeGameplay(sim); sim.LanLobbyDirty = true; });
                // Closes the lobby, opens the character editor and marks both dirty so each is
                // redrawn.
                ActivityCard(g, 32, 464, cardWidth, 122, "Poppetje aanpassen", "Kies je kleuren, kleren, haar en hoed.", "Open het poppetjesmenu", false, false,
                             (sim, _) => { sim.LanLobbyOpen = false; sim.CharacterEditorOpen = true; sim.CharacterEditorDirty = true; sim.LanLobbyDirty = true; });
                // Closes the lobby, opens the games menu with these arguments, then forces its tab
                // to 1 and its page to 0.
                ActivityCard(g, 44 + cardWidth, 464, cardWidth, 122, "Spelletjes met vrienden", "Bekijk welke spelletjes je met twee spelers kunt doen.", "Open het spelletjesmenu", false, false,
                             (sim, _) => { sim.LanLobbyOpen = false; sim.OpenGames(true, 6); sim.GamesTab = 1; sim.GamesPage = 0; });
                BackToGameButton(636);
            }
            return EindInfoScherm(ScreenId.LanLobby, img, w, h);
        }
        #endregion
        #region Dagboek

        /// <summary>
        /// These panel heights are fixed, and the Simulation argument is not read.
        /// </summary>
        private static int PhotoGalleryHeight() => 760;

        private static int DiaryHeight(Simulation sim) => 760;

        #endregion

        #region Praten (AI-gesprek)
        private static int ChatHeight(Simulation sim) => 760;

        /// <summary>
        /// Builds a text key for the open memory panel and its page positions. The photo gallery
        /// wins over the diary, and the diary over chat. Returns an empty string when none of the
        /// three is open.
        /// </summary>
        private static string MemoryNavigationContext(Simulation simulation)
        {
            MemoryPanelState state = MemoryPanels.GetOrCreateValue(simulation);
            if (simulation.PhotoGalleryOpen)
                return $"photos:{simulation.PhotoPage}:{state.SelectedPhoto}";
            if (simulation.DiaryOpen)
                return $"diary:{simulation.DiarySelectedIndex}:{state.DiaryPage}:{state.DiaryTextPage}";
            return simulation.ChatOpen
                ? $"chat:{simulation.ChatRequestToken}:{simulation.ChatWaitingForLlm}:{state.ChatReplyPage}:{state.ChatOptionsPage}"
                : string.Empty;
        }

        /// <summary>
        /// Splits text into pages that fit width×height at fontSize, using the character count
        /// MeasureString reports as fitting. Each pass takes at least one text element, so the loop
        /// ends. Empty or null text gives a single empty page.
        /// </summary>
        private static List<string> MemoryTextPages(Graphics g, string text, int width, int height, float fontSize)
        {
            string remaining = SafeUiText(text ?? string.Empty);
            List<string> pages = new();
            using Font body = new(EmojiFontFamily, fontSize);
            using StringFormat fmt = new() { FormatFlags = StringFormatFlags.NoClip };
            while (remaining.Length > 0)
            {
                g.MeasureString(remaining, body, new SizeF(width, height), fmt, out int fit, out _);
                // The fitted count is clamped so the slices below stay inside the string.
                fit = Math.Clamp(fit, 0, remaining.Length);
                if (fit == 0)
                    fit = StringInfo.GetNextTextElement(remaining).Length;
                if (fit < remaining.Length)
                {
                    // Steps back so a surrogate pair is never split across two pages. fit is at
                    // least 1 here, so fit-1 is a valid index.
                    if (char.IsHighSurrogate(remaining[fit - 1])) fit--;
                    // Searches backward from fit-1 over the whole prefix for a space. The page is
                    // cut after that space only if it lies past the first half. For example,
                    // fit=40 with a space at 25 gives fit=26, but a space at 15 keeps the hard cut
                    // at 40.
                    int wordBreak = remaining.LastIndexOf(' ', Math.Max(0, fit - 1), Math.Max(1, fit));
                    if (wordBreak > fit / 2) fit = wordBreak + 1;
                    // Stepping back over a surrogate can leave fit at 0; taking one text element
                    // then keeps the page non-empty.
                    if (fit == 0) fit = StringInfo.GetNextTextElement(remaining).Length;
                }
                pages.Add(remaining[..fit]);
                remaining = remaining[fit..];
            }
            if (pages.Count == 0) pages.Add(string.Empty);
            return pages;
        }

        /// <summary>
        /// Draws previous/next buttons and a page label, or nothing when there is one page or
        /// fewer. Widths under 400 get 70 px arrow-only buttons, otherwise 180 px buttons with the
        /// given labels. move receives -1 or +1.
        /// </summary>
        private static void MemoryPager(Graphics g, int x, int y, int width, int page, int pages,
            Action<Simulation, int> move, string previous = "← Vorige", string next = "Volgende →")
        {
            if (pages <= 1)
                return;
            int button = width < 400 ? 70 : 180;
            DrawButton(g, x, y, button, 52, width < 400 ? "←" : previous, false, (s, _) => move(s, -1), 18f);
            // Tags the button just appended with its page direction.
            _infoButtons[^1].PageDelta = -1;
            DrawButton(g, x + width - button, y, button, 52, width < 400 ? "→" : next, false, (s, _) => move(s, 1), 18f);
            _infoButtons[^1].PageDelta = 1;
            // The label shows the zero-based page as one-based, for example "1 / 3" on page 0.
            PanelText(g, $"{page + 1} / {pages}", x + button + 8, y + 10, width - button * 2 - 16, 17f, false, true, 32, true);
        }

        /// <summary>
        /// Lays out the diary: a newest-first list of entries with a pager on the left, and the
        /// selected entry's text, paged to fit, on the right. An empty diary shows a single prompt
        /// card.
        /// </summary>
        private static byte[] BuildDiaryImage(Simulation sim, int w, int h, out int outW, out int outH)
        {
            outW = w; outH = h; _infoImgW = w; _infoImgH = h;
            _infoButtons.Clear();
            _knopDoel = _infoButtons;
            _uiHighContrast = sim.HighContrastUi;
            using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(img);
            PanelBackground(g, w, h);
            InfoPanelHeader(g, sim, w, "Mijn dagboek", "Herinneringen aan jouw avontuur. Kies een dag om alles te lezen.");
            int total = sim.Diary.Count;
            if (total == 0)
            {
                HudPanel(g, 32, 138, w - 32 * 2, 314, HudAccent, 16);
                PanelText(g, "Je eerste herinnering komt hier", 16 + 38, 166, w - 108, 26f, true, false, 0, false);
                PanelText(g, "Slaap 's nachts met N om je dag op te schrijven. Overdag kun je op een wolblok dutten.",
                  16 + 38, 230, w - 108, 21f, false, false, 108, false);
                // Day is treated as a fraction: night means before .1 or after .65. Only then does
                // the button add one to ActionSleep before resuming.
                bool night = sim.Time.Day < .1f || sim.Time.Day > .65f;
                DrawButton(g, 16 + 38, 368, w - 108, 62, night ? "Slapen tot de ochtend" : "Terug naar het spel",
                     false, (s, _) => { if (night) s.ActionSleep++; UiRouter.ResumeGameplay(s); }, 19f);
            }
            else
            {
                var s = MemoryPanels.GetOrCreateValue(sim);
                int selected = sim.DiarySelectedIndex;
                string selectedEntry = sim.Diary[selected];
                // When the selection or its text changed, the list jumps to the page that holds
                // the selected entry and the text pager resets. The list is newest first, so the
                // entry sits at row total-1-selected. For example, total=20 and selected=5 give
                // row 14, page 14/6 = 2.
                if (s.SelectedDiary != selected || s.DiaryText != selectedEntry)
                {
                    s.DiaryPage = (total - 1 - selected) / 6;
                    s.DiaryTextPage = 0;
                    s.SelectedDiary = selected;
                    s.DiaryText = selectedEntry;
                }
                (int Page, int Pages, int First, int Shown) slice = UiPagination.Slice(total, s.DiaryPage, DiaryEntriesPerPage);
                s.DiaryPage = slice.Page;
                int historyWidth = 294, detailX = 344, detailWidth = w - detailX - 32;
                PanelText(g, $"{total} herinneringen", 32, 138, historyWidth, 21f, true, false, 38, false);
                PanelText(g, "Nieuwste bovenaan", 34, 181, historyWidth, 17f, false, true, 34, false);
                for (int row = 0; row < slice.Shown; row++)
                {
                    // Maps the row back to a diary index in reverse, so row 0 of the first page is
                    // the newest entry.
                    int entry = total - 1 - slice.First - row;
                    string entryText = sim.Diary[entry] ?? "Herinnering";
                    int marker = entryText.IndexOf(':');
                    // The button label is the text before the first colon when that colon is at
                    // position 1 to 47. Otherwise it is "Herinnering" plus the one-based index.
                    string day = marker > 0 && marker < 48 ? entryText[..marker] : "Herinnering " + (entry + 1);
                    int y = 224 + row * 62;
                    DrawButton(g, 32, y, historyWidth, 52, day, entry == selected, (simulation, _) => simulation.SelectDiaryEntry(entry), 19f);
                    // Focus goes to the selected entry's button. When the selection lies on
                    // another page, it goes to the first row instead.
                    _infoButtons[^1].DefaultFocus = entry == selected || (row == 0 && (total - 1 - selected) / 6 != slice.Page);
                }
                MemoryPager(g, 32, 620, historyWidth, slice.Page, slice.Pages, (simulation, delta) =>
                {
                    MemoryPanelState state = MemoryPanels.GetOrCreateValue(simulation);
                    // The list page moves against the live diary count, with the same
                    // entries-per-page as the slice above.
                    state.DiaryPage = UiPagination.Move(state.DiaryPage, delta, simulation.Diary.Count, DiaryEntriesPerPage);
                    simulation.DiaryDirty = true;
                }, "← Nieuwer", "Ouder →");

                HudPanel(g, detailX, 138, detailWidth, 534, HudAccent, 16);
                PanelText(g, selected == total - 1 ? "Nieuwste herinnering" : "Jouw herinnering", detailX + 20, 155, detailWidth - 40, 23f, true, false, 46, false);
                List<string> textPages = MemoryTextPages(g, selectedEntry, detailWidth - 40, 342, 21f);
                // The text is measured again on every build, so the stored page is clamped to the
                // current page count.
                s.DiaryTextPage = Math.Clamp(s.DiaryTextPage, 0, textPages.Count - 1);
                PanelText(g, textPages[s.DiaryTextPage], detailX + 20, 221, detailWidth - 40, 21f, false, false, 342, false);
                MemoryPager(g, detailX + 20, 595, detailWidth - 40, s.DiaryTextPage, textPages.Count, (simulation, delta) =>
                {
                    MemoryPanelState state = MemoryPanels.GetOrCreateValue(simulation);
                    // The text pager wraps around. With 3 pages on page 0, -1 gives (0-1+3)%3 = 2.
                    // The count comes from the pages measured during this build.
                    state.DiaryTextPage = (state.DiaryTextPage + delta + textPages.Count) % textPages.Count;
                    simulation.DiaryDirty = true;
                }, "← Vorige", "Volgende →");
            }

            PanelText(g, "Tab / pijltjes kiezen · Enter openen · Esc terug · Sluiten = spelen", 34, h - 48, w - 68, 17f, false, true, 34, false);
            return EindInfoScherm(ScreenId.Diary, img, w, h);
        }

        /// <summary>
        /// Lays out the chat: the speaker's reply, paged to fit, at the top and the player's
        /// numbered options below. While an answer is pending, options are dimmed and clicks on
        /// them are ignored.
        /// </summary>
        private static byte[] BuildChatImage(Simulation sim, int w, int h, out int outW, out int outH)
        {
            outW = w; outH = h; _infoImgW = w; _infoImgH = h;
            _infoButtons.Clear();
            _knopDoel = _infoButtons;
            _uiHighContrast = sim.HighContrastUi;
            using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(img);
            PanelBackground(g, w, h);
            string speaker = string.IsNullOrWhiteSpace(sim.ChatNpcName) ? "Mannetje" : sim.ChatNpcName;
            InfoPanelHeader(g, sim, w, "Praten", "Gesprek met " + speaker + ". Kies wat je wilt zeggen.");
            var s = MemoryPanels.GetOrCreateValue(sim);
            HudPanel(g, 32, 130, w - 32 * 2, 224, HudAccent, 14);
            PanelText(g, sim.ChatWaitingForLlm ? speaker + " denkt na…" : speaker + " zegt", 50, 142, w - 100, 20f, true, false, 38, true);
            // While waiting, shows the player's last line if any plus a waiting note. Otherwise
            // shows the last reply, or a greeting when there is none.
            string replyDisplay = sim.ChatWaitingForLlm
                ? string.IsNullOrEmpty(sim.ChatLastPlayerLine)
                    ? "Even wachten op een antwoord…"
                    : "Jij: " + sim.ChatLastPlayerLine + "\n\nEven wachten op een antwoord…"
                : string.IsNullOrEmpty(sim.ChatLastReply) ? "Hoi! Wat wil je weten?" : sim.ChatLastReply;
            // The reply page resets only when the displayed text changes, so paging survives
            // rebuilds that show the same text.
            if (replyDisplay != s.ChatReply)
            {
                s.ChatReply = replyDisplay;
                s.ChatReplyPage = 0;
            }
            List<string> replyPages = MemoryTextPages(g, replyDisplay, w - 100, 104, 20f);
            s.ChatReplyPage = Math.Clamp(s.ChatReplyPage, 0, replyPages.Count - 1);
            PanelText(g, replyPages[s.ChatReplyPage], 50, 190, w - 100, 20f, false, false, 104, false);
            MemoryPager(g, 50, 300, w - 100, s.ChatReplyPage, replyPages.Count, (simulation, delta) =>
            {
                MemoryPanelState state = MemoryPanels.GetOrCreateValue(simulation);
                // Wraps like the diary text pager, over the pages measured in this build.
                state.ChatReplyPage = (state.ChatReplyPage + delta + replyPages.Count) % replyPages.Count;
                simulation.ChatDirty = true;
            }, "← Vorige", "Volgende →");

            // Blank options are dropped, but each keeps its original index. The number shown and
            // the "select:" action both refer to the slot in ChatOptions, not the filtered
            // position.
            List<(string Text, int Index)> options = (sim.ChatOptions ?? Array.Empty<string>())
                        .Select((text, index) => (Text: text, Index: index))
                        .Where(o => !string.IsNullOrWhiteSpace(o.Text)).ToList();
            (int Page, int Pages, int First, int Shown) slice = UiPagination.Slice(options.Count, s.ChatOptionsPage, 4);
            s.ChatOptionsPage = slice.Page;
            PanelText(g, sim.ChatWaitingForLlm ? "Je kunt weer kiezen zodra het antwoord er is." : "Wat wil je zeggen? Klik een keuze of druk op het cijfer.",
              34, 370, w - 68, 18f, false, true, 36, false);
            if (options.Count == 0)
                PanelText(g, sim.ChatWaitingForLlm ? "Het gesprek komt zo weer op gang." : "Er zijn nu geen gesprekskeuzes. Je kunt terug naar het spel.",
                  50, 432, w - 100, 21f, false, false, 110, false);
            for (int row = 0; row < slice.Shown; row++)
            {
                var option = options[slice.First + row];
                int y = 414 + row * 66;
                HudPanel(g, 32, y, w - 64, 58, sim.ChatWaitingForLlm ? HudMuted : HudAccent, 12);
                // Only the first four original slots show a number; later ones show a bullet.
                string key = option.Index < 4 ? (option.Index + 1).ToString() : "•";
                PanelText(g, key, 16 + 32, y + 13, 40, 19f, !sim.ChatWaitingForLlm, false, 32, false);
                PanelText(g, option.Text, 98, y + 4, w - 148, 18f, false, sim.ChatWaitingForLlm, 52, false);
                // A full-row button is added directly, not through DrawButton. The click re-checks
                // ChatWaitingForLlm and otherwise queues "select:<index>" in ChatPendingAction.
                _infoButtons.Add(new UiButton {
                    Rect = new Rectangle(32, y, w - 64, 58),
                    Label = "Optie" + (option.Index + 1),
                    LabelFontPt = 18f,
                    DefaultFocus = row == 0 && !sim.ChatWaitingForLlm,
                    OnClick = (simulation,_) => { if (!simulation.ChatWaitingForLlm) simulation.ChatPendingAction = "select:" + option.Index; }
                });
            }
            // Draws either the options pager or the footer hint, never both. The hint appears only
            // when all options fit on one page.
            if (slice.Pages > 1)
                MemoryPager(g, 32, 686, w - 32 * 2, slice.Page, slice.Pages, (simulation, delta) =>
                {
                    MemoryPanelState state = MemoryPanels.GetOrCreateValue(simulation);
                    // Pages against the options list built here, not a fresh read of ChatOptions.
                    state.ChatOptionsPage = UiPagination.Move(state.ChatOptionsPage, delta, options.Count, 4);
                    simulation.ChatDirty = true;
                }, "← Vorige", "Volgende →");
            else
                PanelText(g, "Esc terug · Sluiten = spelen · Tijdens een antwoord wacht je even met kiezen.",
                  34, h - 48, w - 68, 17f, false, true, 34, false);
            return EindInfoScherm(ScreenId.Chat, img, w, h);
        }
        #endregion
        #region Foto's (Fotosysteem)
        /// <summary>
        /// Photos live in a "fotos" folder under the app data directory.
        /// </summary>
        private static string PhotoDirectory => Path.Combine(AppPaths.DataDirectory, "fotos");

        /// <summary>
        /// Returns photo paths newest first. A supplied array is cloned so sorting never reorders
        /// the caller's array. Without one, *.png files from the data folder and a "fotos" folder
        /// beside the executable are merged, deduplicated by full path ignoring case. A folder that
        /// throws is skipped.
        /// </summary>
        private static string[] PhotoFiles(string[] supplied)
        {
            string[] files;
            if (supplied is not null)
            {
                files = (string[])supplied.Clone();
            }
            else
            {
                HashSet<string> found = new(StringComparer.OrdinalIgnoreCase);
                foreach (string directory in new[] { PhotoDirectory, Path.Combine(AppContext.BaseDirectory, "fotos") })
                {
                    try
                    {
                        if (Directory.Exists(directory))
                        {
                            foreach (string file in Directory.GetFiles(directory, "*.png"))
                                found.Add(Path.GetFullPath(file));
                        }
                    }
                    catch { }
                }
                files = found.ToArray();
            }
            // Sorts by last write time, newest first. A sorting exception is swallowed and the
            // array is returned in whatever order it then has.
            try { Array.Sort(files, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a))); }
            catch { }
            return files;
        }

        /// <summary>
        /// Draws a dark rounded backdrop, then the image scaled to fit the box with its aspect
        /// ratio kept and centered. Any failure to load or draw shows a placeholder text and
        /// returns false. For example, a 300×200 box and a 1200×600 image give scale min(0.25,
        /// 0.333) = 0.25, drawn 300×150 at y offset 25.
        /// </summary>
        private static bool DrawMemoryPhoto(Graphics g, string path, Rectangle box)
        {
            FillRoundedRect(g, Color.FromArgb(255, 10, 14, 24), box.X, box.Y, box.Width, box.Height, 8);
            try
            {
                using Image image = Image.FromFile(path);
                float scale = Math.Min((float)box.Width / image.Width, (float)box.Height / image.Height);
                // The Max(1) keeps both sides at least one pixel for very thin images.
                int drawWidth = Math.Max(1, (int)(image.Width * scale)), drawHeight = Math.Max(1, (int)(image.Height * scale));
                g.DrawImage(image, box.X + (box.Width - drawWidth) / 2, box.Y + (box.Height - drawHeight) / 2, drawWidth, drawHeight);
                return true;
            }
            catch
            {
                PanelText(g, "Foto niet beschikbaar", box.X + 12, box.Y + box.Height / 2 - 28, box.Width - 24, 18f, false, true, 56, false);
                return false;
            }
        }

        #endregion
    }
}
