/*
 * Renders the quests, milestones and recipe-book panels into 32-bit ARGB bitmaps and hands each
 * one to EindInfoScherm, while recording clickable regions in _infoButtons. Each builder first
 * clears that list, points _knopDoel at it and stores the image size and contrast mode, and only
 * then draws. Button callbacks receive the simulation, change its state and set the matching dirty
 * flag. Per-simulation panel state such as pages, filters, the selection and revealed hints lives
 * in tables read through GetOrCreateValue, and the builders clamp it while drawing. The recipe
 * helpers share that state, and ActivateRecipeToolScreen picks the next recipe step in the same
 * order the detail panel describes it.
 */
using ValteTor.Core;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System;
using System.Security.Cryptography;
using System.Linq;
using ValteTor.Common;
using NAudio.Wave;
using System.Drawing.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Draws the quest list three cards per page, or the story catalogue instead when the story
    /// menu is open. Below the cards it shows either a pager or buttons that lead to more quests,
    /// then the play-screen tabs.
    /// </summary>
    static byte[] BuildQuestsImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        // The list must be reset before any DrawButton call, so the buttons drawn below are the
        // only live targets for this image.
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        var story = StoryMissionMenuStates.GetOrCreateValue(sim);
        InfoPanelHeader(g, sim, w,
            story.Open ? "Verhalen in de LEGO-stad" : "Mijn opdrachten",
            story.Open
                ? story.Message ?? "Kies een verhaal. Je voert de stappen zelf uit in de bestaande LEGO-stad."
                : $"{sim.QuestsCompleted} voltooid · de voortgang wordt tijdens het spelen bijgehouden.");
        // An open story menu replaces the whole quest list and returns early, so no pager or tabs
        // are added in that case.
        if (story.Open)
        {
            DrawStoryMissionCatalogue(g, sim, w, h, story);
            return EindInfoScherm(ScreenId.Quests, bmp, w, h);
        }

        var panel = PanelStates.GetOrCreateValue(sim);
        // Slices three quests per page, and the clamped page is written back so a stale page
        // number cannot outlive a shrinking quest list.
        var (questPage, questPages, firstQuest, questCount) = UiPagination.Slice(sim.Quests.Count, panel.QuestPage, 3);
        panel.QuestPage = questPage;
        if (sim.Quests.Count == 0)
            PanelText(g, "Kies hieronder Andere opdracht kiezen om een opdracht toe te voegen.", 48, 180, w - 96, 22, false, false, 0, false);

        for (int i = 0; i < questCount; i++)
        {
            var quest = sim.Quests[firstQuest + i];
            // Cards are 152 px apart and 140 px tall, so the three rows start at 128, 280 and 432
            // and the last one ends at 572, above the bottom buttons at 596.
            int y = 128 + i * 152;
            HudPanel(g, 32, y, w - 64, 140, quest.Done ? Color.FromArgb(255, 122, 226, 150) : HudAccent, 14);
            // Only an unfinished quest whose title matches FocusedQuestTitle is marked as focused,
            // so a completed quest never shows the arrow.
            bool focused = !quest.Done && sim.FocusedQuestTitle == quest.Title;
            PanelText(g, (quest.Done ? "✓ " : focused ? "▶ " : "") + quest.Title, 48, y + 10, w - 334, 21, true, false, 40, true);
            PanelText(g, $"{quest.Progress}/{quest.Target} · {quest.Reward} sterren", w - 246, y + 14, 198, 16, false, false, 32, true);
            // The remaining count is floored at zero, so progress beyond the target gives the hint
            // 0 rather than a negative number.
            PanelText(g, quest.Done ? "Klaar! De beloning is verdiend." : QuestHintForWorld(sim, quest.Title, Math.Max(0, quest.Target - quest.Progress)),
                50, y + 52, quest.Done ? w - 100 : w - 350, 16, false, true, 44, false);
            if (!quest.Done)
            {
                // The callback identifies the quest by title rather than by index, and gameplay
                // resumes only when FocusActiveQuest reports success.
                string title = quest.Title;
                bool hasTarget = sim.QuestTargetForActive(title).HasValue;
                DrawButton(g, w - 278, y + 51, 228, 44, hasTarget ? "Volg deze opdracht" : "Bekijk deze stap", focused,
                    (s, _) => { if (s.FocusActiveQuest(title)) ResumeActivityFromMenu(s); }, 16);
            }
            // A zero target gives an empty bar instead of dividing by zero. For example, with
            // progress 3 of 4 and w = 1000, the bar is 702 * 0.75 = 526 px wide, and Math.Max
            // keeps any non-zero progress at least 4 px wide.
            float progress = quest.Target > 0 ? Math.Clamp((float)quest.Progress / quest.Target, 0f, 1f) : 0f;
            FillRoundedRect(g, Color.FromArgb(255, 14, 19, 31), 50, y + 101, w - 298, 20, 8);
            if (progress > 0f)
                FillRoundedRect(g, HudAccent, 50, y + 101, Math.Max(4, (int)((w - 298) * progress)), 20, 8);
            if (!quest.Done)
            {
                string title = quest.Title;
                DrawButton(g, w - 278, y + 99, 228, 28, "Stop deze opdracht", false,
                    (s, _) => { s.AbandonActiveQuest(title); s.QuestsDirty = true; }, 13);
            }
        }

        // With more than one page the pager takes the bottom slot, so the buttons for picking
        // other quests appear only when all quests fit on one page.
        if (questPages > 1)
        {
            ProgressPager(g, w, 596, questPage, questPages, (s, delta) =>
            {
                var state = PanelStates.GetOrCreateValue(s);
                // Paging uses the quest count at click time rather than at render time.
                state.QuestPage = UiPagination.Move(state.QuestPage, delta, s.Quests.Count, 3);
                s.QuestsDirty = true;
            });
        }
        else if (sim.StoryMissionEditionEnabled)
        {
            // Two buttons split the width after 32 px margins and a 12 px gap. For example, with w
            // = 1000 each button is 462 px and the second starts at x = 506.
            int half = (w - 76) / 2;
            DrawButton(g, 32, 596, half, 58, "Stadsverhaal kiezen", false, (s, _) =>
            {
                var menu = StoryMissionMenuStates.GetOrCreateValue(s);
                menu.Open = true;
                menu.Message = null;
                s.QuestsDirty = true;
            }, 18);
            DrawButton(g, 44 + half, 596, half, 58, "Andere opdrachten", false, (s, _) =>
            {
                // Closes quests and opens the games screen with tab 0, filter 1 and page 0, which
                // is the same route as the single-button branch below.
                s.QuestsOpen = false;
                s.OpenGames(true, 6);
                s.GamesTab = 0;
                s.GamesFilter = 1;
                s.GamesPage = 0;
                s.GamesDirty = true;
            }, 18);
        }
        else
        {
            DrawButton(g, 32, 596, w - 64, 58, "Andere opdracht kiezen", false, (s, _) =>
            {
                s.QuestsOpen = false;
                s.OpenGames(true, 6);
                s.GamesTab = 0;
                s.GamesFilter = 1;
                s.GamesPage = 0;
                s.GamesDirty = true;
            }, 18);
        }
        AddPlayScreenTabs(g, w, h - 82, "Opdrachten");
        return EindInfoScherm(ScreenId.Quests, bmp, w, h);
    }

    /// <summary>
    /// Draws milestones allowed by the current edition as a two-column grid of eight cards per
    /// page. A three-way filter sits above the grid and a pager sits below it.
    /// </summary>
    static byte[] BuildAchievementsImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        int unlocked = UnlockedAchievements(sim);
        // The total in the header counts only edition-allowed milestones, so it matches the list
        // rather than AllAchievements.
        int available = AllAchievements.Count(a => GameEditionRules.AchievementAllowed(sim.Edition, a.Item1));
        InfoPanelHeader(g, sim, w, "Mijlpalen", $"{unlocked} van {available} behaald · lees hieronder wat je kunt doen.");

        var state = PanelStates.GetOrCreateValue(sim);
        string[] filters = { "Alles", "Nog te halen", "Behaald" };
        // Three buttons share the width left after two 32 px margins and two 12 px gaps, which is
        // 88 px in all.
        int filterWidth = (w - 88) / 3;
        for (int i = 0; i < filters.Length; i++)
        {
            // The loop variable is copied because a lambda capturing i directly would see its
            // final value, 3, in every button.
            int filter = i;
            DrawButton(g, 32 + i * (filterWidth + 12), 120, filterWidth, 56, filters[i], state.AchievementFilter == i, (s, _) =>
            {
                var panel = PanelStates.GetOrCreateValue(s);
                panel.AchievementFilter = filter;
                // Changing the filter returns to the first page, because the old page may not
                // exist in the new list.
                panel.AchievementPage = 0;
                s.AchievementsDirty = true;
            }, 18);
        }

        // Filter 0 keeps everything, filter 1 keeps milestones not yet achieved and filter 2 keeps
        // achieved ones. The stable OrderBy then puts achieved ones first and keeps the catalogue
        // order within each group.
        var list = AllAchievements
            .Where(a => GameEditionRules.AchievementAllowed(sim.Edition, a.Item1))
            .Where(a => state.AchievementFilter == 0 || sim.Achieved.Contains(a.Item1) == (state.AchievementFilter == 2))
            .OrderBy(a => sim.Achieved.Contains(a.Item1) ? 0 : 1)
            .ToList();
        var (page, pages, first, count) = UiPagination.Slice(list.Count, state.AchievementPage, 8);
        state.AchievementPage = page;
        int cardWidth = (w - 76) / 2;
        for (int i = 0; i < count; i++)
        {
            var achievement = list[first + i];
            bool achieved = sim.Achieved.Contains(achievement.Item1);
            // Even indices go in the left column and odd indices in the right. For example, i = 5
            // lands in the right column of row 2 at y = 198 + 2 * 98 = 394.
            int x = 32 + (i % 2) * (cardWidth + 12);
            int y = 198 + (i / 2) * 98;
            HudPanel(g, x, y, cardWidth, 88, achieved ? Color.FromArgb(255, 122, 226, 150) : HudAccent, 12);
            PanelText(g, (achieved ? "✓ " : achievement.Item3 + " ") + achievement.Item2, x + 16, y + 9, cardWidth - 32, 18, achieved, false, 34, true);
            PanelText(g, achieved ? "Behaald!" : achievement.Item4, x + 16, y + 47, cardWidth - 32, 16, false, true, 32, true);
        }
        // The empty-list text treats filter 1 separately, because an empty "not yet achieved" list
        // means every milestone is done.
        if (list.Count == 0)
            PanelText(g, state.AchievementFilter == 1
                    ? "Alle mijlpalen behaald! Kies Alles om jouw verzameling te bekijken."
                    : "Hier staan straks je behaalde mijlpalen. Kies Nog te halen voor ideeën.",
                48, 220, w - 96, 22, false, false, 0, false);

        ProgressPager(g, w, 610, page, pages, (s, delta) =>
        {
            var panel = PanelStates.GetOrCreateValue(s);
            // Recounts with the same predicate as the list at click time, so paging follows
            // achievements earned since the image was drawn.
            int total = AllAchievements.Count(a => GameEditionRules.AchievementAllowed(s.Edition, a.Item1) &&
                (panel.AchievementFilter == 0 || s.Achieved.Contains(a.Item1) == (panel.AchievementFilter == 2)));
            panel.AchievementPage = UiPagination.Move(panel.AchievementPage, delta, total, 8);
            s.AchievementsDirty = true;
        });
        AddPlayScreenTabs(g, w, h - 82, "Mijlpalen");
        return EindInfoScherm(ScreenId.Achievements, bmp, w, h);
    }

    /// <summary>
    /// Combines filter, group and selection into a key, for example "recipes:1:0:-1" when nothing
    /// is selected.
    /// </summary>
    internal static string RecipeNavigationContext(Simulation sim)
    {
        var s = RecipePanelStates.GetOrCreateValue(sim);
        return $"recipes:{s.Filter}:{s.Group}:{s.Selected}";
    }

    /// <summary>
    /// Missing items count as zero and negative stored counts are clamped to zero.
    /// </summary>
    static int RecipeOwned(Simulation sim, Item item) =>
        sim.Inventory.TryGetValue((int)item, out int count) ? Math.Max(0, count) : 0;

    /// <summary>
    /// False when the recipe has no ingredient pair, and otherwise defers to the simulation's own
    /// pair check.
    /// </summary>
    static bool RecipeCanMake(Simulation sim, int recipe) =>
        RecipeBook.IngredientsOf(recipe, out Item first, out Item second) &&
        sim.CanCraftPair((int)first, (int)second);

    /// <summary>
    /// Maps each ingredient to a recipe group 1 to 4, with 2 as the catch-all. Group 0 is never
    /// returned here because the catalogue uses it to mean every group.
    /// </summary>
    static int RecipeIngredientGroup(Item item) => item switch
    {
        Item.Hout or Item.Steen or Item.Zand or Item.Glas or Item.Baksteen or Item.Marmer or Item.Plank => 1,
        Item.Smaragd or Item.Goud or Item.Robijn or Item.Diamant => 3,
        Item.Taart or Item.Pompoen => 4,
        _ => 2
    };

    /// <summary>
    /// Filter 0 keeps all recipes, 1 keeps discovered ones, 2 keeps undiscovered ones and 3 keeps
    /// those craftable from the bag now. A recipe matches a group when either of its two
    /// ingredients is in it.
    /// </summary>
    static List<int> RecipePanelCatalog(Simulation sim, int filter, int group)
    {
        var result = new List<int>(RecipeBook.CraftedNames.Length);
        for (int recipe = 0; recipe < RecipeBook.CraftedNames.Length; recipe++)
        {
            bool discovered = sim.Discovered.Contains(recipe);
            if (filter == 1 && !discovered) continue;
            if (filter == 2 && discovered) continue;
            if (filter == 3 && !RecipeCanMake(sim, recipe)) continue;
            // Recipes without an ingredient pair are skipped under every filter, so the detail
            // panel can always resolve both ingredients.
            if (!RecipeBook.IngredientsOf(recipe, out Item left, out Item right)) continue;
            if (group != 0 &&
                RecipeIngredientGroup(left) != group &&
                RecipeIngredientGroup(right) != group) continue;
            result.Add(recipe);
        }
        // Discovered recipes first, then by name.
        result.Sort((left, right) =>
        {
            // Comparing right to left puts true before false, which is how discovered recipes come
            // first.
            int discoveredCompare = sim.Discovered.Contains(right).CompareTo(sim.Discovered.Contains(left));
            return discoveredCompare != 0
                ? discoveredCompare
                : StringComparer.OrdinalIgnoreCase.Compare(RecipeBook.CraftedNames[left], RecipeBook.CraftedNames[right]);
        });
        return result;
    }

    /// <summary>
    /// Any filter or group change clears the selection and returns to the first page, so the next
    /// render selects the first visible card.
    /// </summary>
    static void RecipeSelectFilter(Simulation sim, int? filter = null, int? group = null)
    {
        var state = RecipePanelStates.GetOrCreateValue(sim);
        if (filter != null) state.Filter = filter.Value;
        if (group != null) state.Group = group.Value;
        state.Selected = -1;
        sim.RecipePage = 0;
        sim.RecipesDirty = true;
    }

    static void RecipeOpenMaterials(Simulation sim)
    {
        // Switches from the recipe book to the block book with its filter set, and marks the block
        // book for redraw.
        sim.SetBlockBookFilter(5);
        sim.RecipesOpen = false;
        sim.BlockBookOpen = true;
        sim.BlockBookDirty = true;
    }

    /// <summary>
    /// Selects the first placeable that is a workbench block and returns to gameplay with
    /// instructions in LastCraft. If the registry has no workbench, it opens the materials book
    /// instead.
    /// </summary>
    static void RecipeTakeWorkbench(Simulation sim)
    {
        for (int i = 0; i < PlaceableRegistry.All.Count; i++)
        {
            var placeable = PlaceableRegistry.All[i];
            if (!placeable.IsBlock || placeable.Block != BlockType.Werkbank) continue;
            sim.SelectFromBlockBook(i);
            UiRouter.ResumeGameplay(sim);
            sim.LastCraft = "Werkbank gekozen: plaats hem met rechtsklik, ga ernaast staan en druk C.";
            return;
        }
        RecipeOpenMaterials(sim);
    }

    /// <summary>
    /// Creates and disposes a font, brush and format on every call. Overflowing text ends in an
    /// ellipsis, and singleLine stops wrapping.
    /// </summary>
    static void RecipeText(Graphics g, string text, int x, int y, int width, int height,
        float size = 18, bool bold = false, bool muted = false, bool accent = false, bool singleLine = false)
    {
        using var font = new Font(EmojiFontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular);
        using var brush = new SolidBrush(accent ? HudAccent : muted ? HudMuted : HudText);
        using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
        if (singleLine) format.FormatFlags |= StringFormatFlags.NoWrap;
        g.DrawString(SafeUiText(text), font, brush, new RectangleF(x, y, width, height), format);
    }

    /// <summary>The recipe book uses the fixed 760 px panel height; its last line ends at 746.</summary>
    static int RecipesHeight() => 760;

    /// <summary>
    /// Lays out the recipe book with a title bar, filter and group rows, a paged two-column card
    /// list on the left and a 386 px detail panel on the right that explains and triggers the next
    /// step.
    /// </summary>
    static byte[] BuildRecipesImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _uiHighContrast = sim.HighContrastUi;
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        RecipeText(g, "Receptenboek", 32, 20, w - 350, 52, 30, true, false, true);
        RecipeText(g, $"{sim.Discovered.Count} / {RecipeBook.CraftedNames.Length} ontdekt · Combineer grondstoffen bij een werkbank.",
            34, 78, w - 68, 38, 18, muted: true);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s), 18);

        var state = RecipePanelStates.GetOrCreateValue(sim);
        // Stored indices are clamped before use, because they index RecipeFilters and RecipeGroups
        // for labels.
        state.Filter = Math.Clamp(state.Filter, 0, RecipeFilters.Length - 1);
        state.Group = Math.Clamp(state.Group, 0, RecipeGroups.Length - 1);
        const int filterGap = 12;
        // Splits the width after margins and gaps evenly. Integer division can leave a few pixels
        // unused at the right edge.
        int filterWidth = (w - 64 - filterGap * (RecipeFilters.Length - 1)) / RecipeFilters.Length;
        for (int i = 0; i < RecipeFilters.Length; i++)
        {
            int filter = i;
            DrawButton(g, 32 + i * (filterWidth + filterGap), 120, filterWidth, 58,
                RecipeFilters[i], state.Filter == i, (s, _) => RecipeSelectFilter(s, filter: filter), 18);
        }
        const int groupGap = 12;
        int groupWidth = (w - 64 - groupGap * (RecipeGroups.Length - 1)) / RecipeGroups.Length;
        for (int i = 0; i < RecipeGroups.Length; i++)
        {
            int group = i;
            DrawButton(g, 32 + i * (groupWidth + groupGap), 190, groupWidth, 54,
                RecipeGroups[i], state.Group == i, (s, _) => RecipeSelectFilter(s, group: group), 18);
        }

        var recipes = RecipePanelCatalog(sim, state.Filter, state.Group);
        const int perPage = RecipeCardsPerPage;
        // Ceiling division with a floor of one page. An empty catalogue still gives one page, so
        // the clamp below keeps RecipePage at 0.
        int pages = Math.Max(1, (recipes.Count + perPage - 1) / perPage);
        sim.RecipePage = Math.Clamp(sim.RecipePage, 0, pages - 1);
        int start = sim.RecipePage * perPage;
        var visible = recipes.Skip(start).Take(perPage).ToList();
        // The selection is kept only if it is on the current page. Otherwise the first visible
        // card is selected, or -1 if the page is empty.
        if (!visible.Contains(state.Selected))
            state.Selected = visible.Count > 0 ? visible[0] : -1;

        const int detailWidth = 386;
        // The list fills the space left of the detail panel, and listWidth holds two card columns
        // with a 12 px gap.
        int listRight = w - 32 - detailWidth;
        int listWidth = listRight - 56;
        const int cardGap = 12;
        int cardWidth = (listWidth - cardGap) / 2;
        RecipeText(g, $"{recipes.Count} recepten · Kies een kaart voor uitleg",
            34, 250, listWidth, 32, 17, muted: true);

        for (int i = 0; i < visible.Count; i++)
        {
            int recipe = visible[i];
            int cx = 32 + (i % 2) * (cardWidth + cardGap);
            // Rows are 84 px apart for 74 px cards, so the gap between rows matches the 12 px
            // column gap minus 2 px.
            int cy = 292 + (i / 2) * 84;
            bool discovered = sim.Discovered.Contains(recipe);
            bool selected = recipe == state.Selected;
            HudPanel(g, cx, cy, cardWidth, 74,
                selected ? HudAccent : Color.FromArgb(110, 176, 196, 236), 12);
            RecipeText(g, RecipeBook.CraftedNames[recipe], cx + 14, cy + 7, cardWidth - 28, 32,
                18, true, accent: selected);
            string status = discovered ? "✓ Ontdekt" : "Nieuw recept";
            if (RecipeCanMake(sim, recipe)) status += " · in je tas";
            RecipeText(g, status, cx + 14, cy + 40, cardWidth - 28, 29, 16, muted: true);
            // Cards are drawn by hand, so they are registered as buttons directly. The selected
            // card gets default focus, and a click only changes the selection.
            _infoButtons.Add(new UiButton
            {
                Rect = new Rectangle(cx, cy, cardWidth, 74), Label = RecipeBook.CraftedNames[recipe], LabelFontPt = 18, DefaultFocus = selected,
                OnClick = (s, _) => { RecipePanelStates.GetOrCreateValue(s).Selected = recipe; s.RecipesDirty = true; }
            });
        }

        // The empty state offers a reset to filter 0 and group 0, which is the least restrictive
        // view.
        if (visible.Count == 0)
        {
            HudPanel(g, 32, 292, listWidth, 236, HudAccent, 16);
            RecipeText(g, "Hier staan nog geen recepten", 54, 320, listWidth - 44, 50,
                23, true);
            string empty = state.Filter == 1 ? "Maak je eerste combinatie bij een werkbank. Je ontdekking komt daarna hier te staan."
                : state.Filter == 3 ? "Breek blokken om grondstoffen te verzamelen. Voor een recept met dezelfde grondstof heb je er twee nodig."
                : "Kies een andere groep of bekijk alle recepten.";
            RecipeText(g, empty, 54, 382, listWidth - 44, 100, 18, muted: true);
            DrawButton(g, 54, 474, listWidth - 44, 58, "Bekijk alle recepten", false,
                (s, _) => RecipeSelectFilter(s, filter: 0, group: 0), 18);
        }

        // pagerY is declared before the local PagerButton calls because that function captures it.
        int pagerY = 638;
        PagerButton(32, "← Vorige", -1);
        PagerButton(214, "Volgende →", +1);
        RecipeText(g, $"Blad {sim.RecipePage + 1} / {pages}",
            402, pagerY + 13, listWidth - 370, 35, 18, muted: true);

        int sideX = listRight, sideY = 292, sideW = detailWidth, sideH = 404;
        HudPanel(g, sideX, sideY, sideW, sideH, HudAccent, 16);
        // The detail panel needs a valid selection that resolves to two ingredients, and otherwise
        // shows the general three-step guide.
        if (state.Selected >= 0 && RecipeBook.IngredientsOf(state.Selected, out Item first, out Item second))
        {
            int selected = state.Selected;
            bool done = sim.Discovered.Contains(selected);
            // The second ingredient is shown once the recipe is discovered or its hint has been
            // revealed.
            bool showHint = done || state.RevealedHints.Contains(selected);
            RecipeText(g, RecipeBook.CraftedNames[selected],
                sideX + 18, sideY + 16, sideW - 36, 70, 23, true, accent: true);
            RecipeText(g, done ? "✓ Dit recept heb je ontdekt" : "Nog te ontdekken",
                sideX + 18, sideY + 86, sideW - 36, 34, 17, muted: true);
            // A recipe made from one ingredient twice needs two of it.
            int needed = first == second ? 2 : 1;
            RecipeText(g, $"{CraftingDb.ItemNames[(int)first]}: {needed} nodig · {RecipeOwned(sim, first)} in tas",
                sideX + 18, sideY + 128, sideW - 36, 36, 18);
            RecipeText(g, showHint ? (first == second ? "Dezelfde grondstof, twee keer." : $"{CraftingDb.ItemNames[(int)second]}: 1 nodig · {RecipeOwned(sim, second)} in tas") : "? Tweede grondstof is een verrassing",
                sideX + 18, sideY + 167, sideW - 36, 65, 18);
            // The checks run in the same order as ActivateRecipeToolScreen: hint, then
            // ingredients, then workbench.
            string nextStep = !showHint ? "Wil je hulp? Toon de tweede grondstof." : !RecipeCanMake(sim, selected) ? "Verzamel de grondstoffen die nog ontbreken." : !sim.NearWerkbank ? "Alles in je tas! Plaats een werkbank en ga ernaast staan." : "Alles klaar: kies Combineren en daarna Maak dit.";
            RecipeText(g, nextStep,
                sideX + 18, sideY + 229, sideW - 36, 62, 17, muted: true);
            // The button label checks workbench proximity before ingredients, matching the branch
            // order in ActivateRecipeToolScreen so the label names the action a click performs.
            string action = !showHint ? "Toon recept-hint" : !sim.NearWerkbank ? "Pak een werkbank" : RecipeCanMake(sim, selected) ? "Combineren" : "Verzamel grondstoffen";
            DrawButton(g, sideX + 18, sideY + 298, sideW - 36, 44, action, true,
                (s, _) => ActivateRecipeToolScreen(s), 18);
        }
        else
        {
            RecipeText(g, "Zo ontdek je een recept", sideX + 18, sideY + 20, sideW - 36, 80,
                23, true, accent: true);
            RecipeText(g, "1. Verzamel grondstoffen.\n2. Plaats een werkbank.\n3. Druk C en combineer.",
                sideX + 18, sideY + 122, sideW - 36, 144, 18);
            DrawButton(g, sideX + 18, sideY + 298, sideW - 36, 44, "Pak een werkbank", false,
                (s, _) => RecipeTakeWorkbench(s), 18);
        }
        DrawButton(g, sideX + 18, sideY + 354, sideW - 36, 44, "Grondstoffenboek", false,
            (s, _) => RecipeOpenMaterials(s), 18);
        RecipeText(g, "Klik een recept · scroll om te bladeren · R sluit · Esc = terug",
            34, 714, w - 68, 32, 16, muted: true);
        // Returning here is fine because PagerButton is a local function and is already in scope
        // above.
        return EindInfoScherm(ScreenId.Recipes, bmp, w, h);

        // Page buttons below the list; paging wraps and follows the recipe count drawn here.
        void PagerButton(int x, string label, int delta)
        {
            DrawButton(g, x, pagerY, 170, 56, label, false, (s, _) =>
            {
                s.RecipePage = UiPagination.Move(s.RecipePage, delta, recipes.Count, perPage);
                s.RecipesDirty = true;
            }, 18);
            // DrawButton has just appended to _infoButtons, so the last entry is this pager
            // button, and it is tagged with its paging direction.
            _infoButtons[^1].PageDelta = delta;
        }
    }

    /// <summary>
    /// The detail panel's action for the selected recipe, in the order the panel explains it: show
    /// the hint, fetch a workbench, open the combine screen with both ingredients, or open the
    /// materials book to collect what is missing. False when no recipe is selected.
    /// </summary>
    static bool ActivateRecipeToolScreen(Simulation sim)
    {
        // The first activation of an undiscovered recipe only reveals its hint. HashSet.Add
        // returns false on later clicks, so those fall through to the real actions.
        var state = RecipePanelStates.GetOrCreateValue(sim);
        int selected = state.Selected;
        if (selected < 0 || !RecipeBook.IngredientsOf(selected, out Item first, out Item second)) return false;
        if (!sim.Discovered.Contains(selected) && state.RevealedHints.Add(selected))
        {
            sim.RecipesDirty = true;
            return true;
        }
        // Away from a workbench the player is sent to fetch one, even if all the ingredients are
        // already in the bag.
        if (!sim.NearWerkbank) RecipeTakeWorkbench(sim);
        else if (RecipeCanMake(sim, selected))
        {
            // Prefills the combine screen with both ingredients, so the player only has to
            // confirm.
            sim.CraftPickerA = (int)first;
            sim.CraftPickerB = (int)second;
            sim.RecipesOpen = false;
            sim.CraftPickerOpen = true;
            sim.CraftPickerDirty = true;
        }
        else RecipeOpenMaterials(sim);
        return true;
    }
}
