/*
 * Renders the build book's pages as bitmaps for a Simulation: a paged, filterable catalogue of
 * loose parts, a paged list of play places, and a paged list of theme districts.
 * BuildPartBookImage decides which page to draw from flags in the per-simulation PanelStates and
 * BuildBookViews objects, and it delegates to the other renderers. Each renderer here resets the
 * shared static button list and image size, draws with DrawButton, and passes click callbacks that
 * run later against the simulation they receive. Those callbacks change panel or view state and
 * set BlockBookDirty so the book is drawn again. Page indexes are clamped at draw time, and every
 * page is finished through EindInfoScherm under ScreenId.BlockBook.
 */
using ValteTor.Core;
using System.Drawing;
using System.Drawing.Imaging;
using ValteTor.Common;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Entry point for the build book image, which returns the encoded screen and reports the size
    /// it drew.
    /// </summary>
    private static byte[] BuildPartBookImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        // The district check comes before the places check because OpenPartDistricts sets both
        // flags. Clearing only PartBookDistricts therefore drops back to the places page. With a
        // layout version below 2, the district flag is ignored and the places page shows instead.
        if (PanelStates.GetOrCreateValue(sim).PartBookDistricts && sim.PartsLayoutVersion >= 2)
            return BuildPartDistrictsImage(sim, w, h, out outW, out outH);
        if (PanelStates.GetOrCreateValue(sim).PartBookPlaces)
            return BuildPartPlacesImage(sim, w, h, out outW, out outH);
        if (BuildBookViews.GetOrCreateValue(sim).Models)
            return BuildPartPrefabBookImage(sim, w, h, out outW, out outH);
        // This point is reached only when no other view flag applies. The shared static button
        // list and image size are reset before any button is drawn, and each renderer here repeats
        // this step itself.
        outW = w; outH = h;
        _uiHighContrast = sim.HighContrastUi;
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(img);
        PanelBackground(g, w, h);

        var state = PanelStates.GetOrCreateValue(sim);
        // Keeps a stored category index inside the table, so the button highlight and the filter
        // below always refer to a real category.
        state.PartBookCategory = Math.Clamp(state.PartBookCategory, 0, PartBookCategories.Length - 1);
        // Selection index 1 is the one that the colour, rotate and part-select callbacks below
        // also read and change.
        var selection = sim.GetPartSelection(1);
        var selectedPart = BrickPartCatalog.GetPart(selection.PartId);
        var view = BuildBookViews.GetOrCreateValue(sim);
        RecipeText(g, "Bouwboek · losse onderdelen", 32, 20, w - 360, 48, 29, true, false, true, false);
        RecipeText(g,
            $"Alle {BrickPartCatalog.Parts.Count} beschikbare onderdelen · zoeken op naam, nummer, maat of kleur.",
            34, 72, w - 68, 30, 16, false, true, false, false);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false,
            (s, _) => UiRouter.BackActive(s), 18);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false,
            (s, _) => UiRouter.ResumeGameplay(s), 18);


        DrawBuildBookModes(g, sim, w);
        // Six category buttons per row, with 32 px margins and five 8 px gaps. For example, w =
        // 1280 gives (1280 - 64 - 40) / 6 = 196 px per button, and each further row sits 40 px
        // lower from y = 156.
        int catWidth = (w - 64 - 5 * 8) / 6;
        for (int categoryIndex = 0; categoryIndex < PartBookCategories.Length; categoryIndex++)
        {
            // Copies the loop index for the closure, because a C# for-loop variable is shared
            // across iterations and every button would otherwise see its final value.
            var category = categoryIndex;
            int catX = 32 + (categoryIndex % 6) * (catWidth + 8);
            int catY = 156 + (categoryIndex / 6) * 40;
            // Choosing a category also resets the part page to 0, since the new filter may have
            // fewer pages.
            DrawButton(g, catX, catY, catWidth, 34, PartBookCategories[categoryIndex], categoryIndex == state.PartBookCategory, (s, _) =>
            {
                var st = PanelStates.GetOrCreateValue(s);
                st.PartBookCategory = category;
                st.PartBookPage = 0;
                s.BlockBookDirty = true;
            }, 14);
        }
        DrawBuildBookSearch(g, sim, w, 240);

        HudPanel(g, 32, 290, w - 64, 144, HudAccent, 12);
        g.DrawImage(PartBookPreview(selectedPart, selection.Colour), 44, 306, 160, 112);
        RecipeText(g, $"{selectedPart.PartId} · {selectedPart.Name} · {selection.QuarterTurns * 90}°", 216, 296, w - 454, 32, 19, true, false, true, true);
        RecipeText(g, $"{selection.WidthStuds} × {selection.DepthStuds} noppen · {PartBookHeight(selectedPart)} · {BrickPartCatalog.GetColour(selection.Colour).Name}", 216, 330, w - 454, 28, 14, false, true, false, true);

        const int coloursPerPage = 12;
        // Ceiling division into pages of 12 swatches. For example, 13 colours give (13 + 11) / 12
        // = 2 pages, and an empty list still yields one page.
        int colourPages = Math.Max(1, (selectedPart.AllowedColours.Count + coloursPerPage - 1) / coloursPerPage);
        view.ColourPage = Math.Clamp(view.ColourPage, 0, colourPages - 1);
        int swatchWidth = (w - 454) / 6;
        // Draws two rows of six swatches and stops early on a short last page.
        for (int i = 0; i < coloursPerPage && view.ColourPage * coloursPerPage + i < selectedPart.AllowedColours.Count; i++)
        {
            var colour = BrickPartCatalog.GetColour(selectedPart.AllowedColours[view.ColourPage * coloursPerPage + i].LegoColourId);
            DrawButton(g, 216 + (i % 6) * swatchWidth, 365 + (i / 6) * 32, swatchWidth - 6, 28, colour.Name, selection.Colour == colour.LegoColourId, (s, _) =>
            {
                s.SetBrickPartColour(1, colour.LegoColourId);
                s.BlockBookDirty = true;
            }, 12);
        }
        DrawButton(g, w - 226, 300, 182, 42, "↻ Draai 90°", false, (s, _) =>
        {
            s.RotateBrickPart(1);
            s.BlockBookDirty = true;
        }, 16);
        DrawButton(g, w - 226, 350, 182, 42, "Bouwen →", true, (s, _) => UiRouter.ResumeGameplay(s), 17);
        if (colourPages > 1)
            DrawButton(g, w - 226, 400, 182, 28, $"Kleuren {view.ColourPage + 1}/{colourPages} →", false, (s, _) =>
            {
                var bookView = BuildBookViews.GetOrCreateValue(s);
                // Advances the colour page and wraps from the last page back to the first.
                bookView.ColourPage = (bookView.ColourPage + 1) % colourPages;
                s.BlockBookDirty = true;
            }, 13);

        const int GlassColourId = 40;
        // The last category is treated as the glass category. It matches parts that support colour
        // 40 or have the panel shape, in addition to the usual category match.
        bool glass = state.PartBookCategory == PartBookCategories.Length - 1;
        var filtered = BrickPartCatalog.Parts.Where(p =>
            (state.PartBookCategory == 0 ||
                (glass && (p.SupportsColour(GlassColourId) || p.Shape == BrickPartShape.Panel)) ||
                PartBookCategory(p) == state.PartBookCategory) &&
            BuildBookSearch.PartMatches(p, view.Query)).ToArray();
        // Ceiling division into pages of nine cards. For example, 19 parts give (19 + 8) / 9 = 3
        // pages, and no matches still give one page so the clamp stays valid.
        int pages = Math.Max(1, (filtered.Length + 8) / 9);
        state.PartBookPage = Math.Clamp(state.PartBookPage, 0, pages - 1);
        int cardWidth = (w - 88) / 3;
        for (int slot = 0; slot < 9; slot++)
        {
            int partIndex = state.PartBookPage * 9 + slot;
            if (partIndex >= filtered.Length) break;
            var part = filtered[partIndex];
            // Picks the preview and selection colour for a card. In the glass category, colour 40
            // is used when the part supports it. Otherwise the current colour is kept if the part
            // allows it, or else the part's first allowed colour is used.
            int colour = glass && part.SupportsColour(GlassColourId)
                ? GlassColourId : part.SupportsColour(selection.Colour)
                    ? selection.Colour : part.AllowedColours[0].LegoColourId;
            int x = 32 + (slot % 3) * (cardWidth + 12);
            int y = 446 + (slot / 3) * 82;
            bool active = part.PartId == selection.PartId;
            // The card button has an empty label; the preview and texts are drawn over it
            // afterwards.
            DrawButton(g, x, y, cardWidth, 76, "", active, (s, _) =>
            {
                // Keeps the current rotation when switching parts. The colour page resets because
                // the new part has its own colour list.
                s.SelectBrickPart(1, part.PartId, colour, s.GetPartSelection(1).QuarterTurns);
                BuildBookViews.GetOrCreateValue(s).ColourPage = 0;
                s.BlockBookDirty = true;
            }, 16);
            g.DrawImage(PartBookPreview(part, colour), x + 4, y + 7, 88, 62);
            RecipeText(g, part.Name, x + 96, y + 6, cardWidth - 104, 31, 15, true, false, active, true);
            RecipeText(g, $"{part.PartId} · {part.StudX}×{part.StudZ} · {PartBookHeight(part)}", x + 96, y + 40, cardWidth - 104, 26, 13, false, true, false, true);
        }
        if (filtered.Length == 0)
            RecipeText(g, "Geen onderdelen gevonden. Wis je zoekopdracht of kies Alles.", 48, 482, w - 96, 70, 19, false, true, false, false);

        DrawButton(g, 32, 704, 160, 44, "← Vorige", false, (s, _) =>
        {
            var st = PanelStates.GetOrCreateValue(s);
            st.PartBookPage = Math.Max(0, st.PartBookPage - 1);
            s.BlockBookDirty = true;
        }, 17);
        DrawButton(g, w - 192, 704, 160, 44, "Volgende →", false, (s, _) =>
        {
            var st = PanelStates.GetOrCreateValue(s);
            // Uses the page count captured when this image was drawn as the upper bound.
            st.PartBookPage = Math.Min(pages - 1, st.PartBookPage + 1);
            s.BlockBookDirty = true;
        }, 17);
        RecipeText(g, $"{filtered.Length} van {BrickPartCatalog.Parts.Count} onderdelen · blad {state.PartBookPage + 1}/{pages}",
            216, 710, w - 432, 32, 17, false, true, false, true);
        RecipeText(g, "Rechtsklik: plaatsen · F3: draaien · Ctrl+Z: ongedaan", 34, 762, w - 68, 28, 16, false, true, false, false);
        RecipeText(g, "Scroll: onderdeel · Ctrl+scroll: groep · Shift+scroll: kleur", 34, 800, w - 390, 28, 14, false, true, false, false);
        DrawButton(g, w - 340, 792, 308, 36, "LDraw · auteurs & licenties ↗", false,
            (s, _) => OpenLDrawCredits(s), 14);

        // Hands the finished bitmap to EindInfoScherm with the BlockBook screen id and returns its
        // bytes.
        return EindInfoScherm(ScreenId.BlockBook, img, w, h);
    }

    /// <summary>
    /// Draws the places page: world sets are filtered by the chosen group and shown four cards per
    /// page, and each card can make its place the active action target.
    /// </summary>
    private static byte[] BuildPartPlacesImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _uiHighContrast = sim.HighContrastUi;
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(img);
        PanelBackground(g, w, h);

        // Takes the list of sets for the current edition and layout version.
        var sets = BrickWorldSets.ForGuide(sim.Edition, sim.PartsLayoutVersion);
        var state = PanelStates.GetOrCreateValue(sim);
        int iconicCount = sets.Count(ThemeRules.IsIconic);
        // Falls back to the all-places group when the iconic group is stored but no iconic set
        // exists, since its filter button is not shown then.
        if (state.PartBookPlaceGroup == 1 && iconicCount == 0) state.PartBookPlaceGroup = 0;
        // A place belongs to the chosen group; adventure and vehicles holds everything no other
        // group claims.
        bool PlaceMatchesFilter(BrickWorldSet set) => state.PartBookPlaceGroup switch
        {
            1 => ThemeRules.IsIconic(set),
            2 => ThemeRules.IsSetBuilding(set),
            3 => ThemeRules.IsFriends(set),
            4 => !ThemeRules.IsIconic(set) && !ThemeRules.IsSetBuilding(set) && !ThemeRules.IsFriends(set) && !ThemeRules.IsTownSquare(set),
            5 => ThemeRules.Theme(set) is "2025–2026" or "2026",
            6 => ThemeRules.IsTownSquare(set),
            _ => true,
        };
        var filteredSets = sets.Where(PlaceMatchesFilter).ToArray();
        // Ceiling division into pages of four cards. For example, 9 sets give (9 + 3) / 4 = 3
        // pages.
        int pages = Math.Max(1, (filteredSets.Length + 3) / 4);
        state.PartBookPlacePage = Math.Clamp(state.PartBookPlacePage, 0, pages - 1);
        string groupTitle = state.PartBookPlaceGroup switch
        {
            1 => $"Iconische sets · {iconicCount} plekken",
            2 => "Setgebouwen & ruimtebasis",
            3 => "Vrolijke Friends-plekken",
            4 => "Avontuur & voertuigen",
            5 => "Nieuw · tien sets uit 2025–2026",
            6 => "Stadsplein · twaalf sethuizen",
            _ => "Speelplekken & setgebouwen"
        };

        // The action targets fetched here serve the header line and each card's distance and
        // chosen state. The header tests the target's Name to tell an active target from none.
        var targets = sim.GetActionTargets(-1);
        var activeTarget = targets.FirstOrDefault(sim.IsActiveActionTarget);
        RecipeText(g, groupTitle, 32, 20, w - 480, 52, 28, true, false, true, false);
        RecipeText(g, string.IsNullOrEmpty(activeTarget.Name)
                ? "Kies een plek: iedere speler heeft een eigen doelpijl en afstand."
                : $"Jouw doel: {activeTarget.Name} · {sim.ActionTargetDistanceMeters(activeTarget)} m",
            34, 78, w - 68, 40, 17, false, true, false, true);
        // Clears the places flag, so the next draw in BuildPartBookImage falls through to the
        // later views.
        DrawButton(g, w - 300, 26, 130, 56, "← Bouwboek", false,
            (s, _) => { PanelStates.GetOrCreateValue(s).PartBookPlaces = false; s.BlockBookDirty = true; }, 15);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false,
            (s, _) => UiRouter.ResumeGameplay(s), 18);
        // Shown only for layout version 2 and up, which is the same condition the dispatch uses
        // for the district page.
        if (sim.PartsLayoutVersion >= 2) DrawButton(g, w - 454, 26, 142, 56, "Gebieden", false,
            (s, _) => OpenPartDistricts(s), 17);

        // "All places" always comes first and the adventure group always comes last. The other
        // groups are offered only when the set list or layout version gives them content.
        var filters = new List<(int Group, string Label)> { (0, "Alle plekken") };
        if (sim.PartsLayoutVersion >= 7) filters.Add((6, "Stadsplein"));
        if (sets.Any(set => ThemeRules.Theme(set) is "2025–2026" or "2026")) filters.Add((5, "Nieuw · 2025–2026"));
        if (iconicCount > 0) filters.Add((1, $"Iconische sets · {iconicCount}"));
        if (sets.Any(set => set.Id is "castle" or "ninja-lair" or "pirate-isle" or "dragon-isle" or "dino-buildable" or "city-skyscraper" or "airport"))
            filters.Add((2, "Setgebouwen"));
        if (sets.Any(set => set.Id.StartsWith("friends", StringComparison.Ordinal))) filters.Add((3, "Friends"));
        filters.Add((4, "Avontuur & voertuigen"));
        // Splits the row evenly among the filters. For example, seven filters at w = 1280 give
        // (1280 - 64 - 48) / 7 = 166 px each.
        int filterWidth = (w - 64 - (filters.Count - 1) * 8) / filters.Count;
        for (int i = 0; i < filters.Count; i++)
        {
            var (group, label) = filters[i];
            DrawButton(g, 32 + i * (filterWidth + 8), 126, filterWidth, 36, label, state.PartBookPlaceGroup == group, (s, _) =>
            {
                var st = PanelStates.GetOrCreateValue(s);
                st.PartBookPlaceGroup = group;
                st.PartBookPlacePage = 0;
                s.BlockBookDirty = true;
            }, 15);
        }

        int cardWidth = (w - 76) / 2;
        for (int slot = 0; slot < 4; slot++)
        {
            int setIndex = state.PartBookPlacePage * 4 + slot;
            if (setIndex >= filteredSets.Length) break;
            var set = filteredSets[setIndex];
            // Cards are matched to action targets by name. With no target of the same name, the
            // place is shown as unavailable and cannot be the chosen one.
            var target = targets.FirstOrDefault(point => point.Name == set.Name);
            bool reachable = !string.IsNullOrEmpty(target.Name);
            bool chosen = reachable && sim.IsActiveActionTarget(target);
            int x = 32 + (slot % 2) * (cardWidth + 12);
            int y = 174 + (slot / 2) * 258;
            HudPanel(g, x, y, cardWidth, 242, chosen ? HudAccent : Color.FromArgb(115, 176, 196, 236), 12);
            // The prefix marks an airport with a door icon, a completed set with a check, and any
            // other set with a circle. "LEGO " is removed from the displayed name.
            RecipeText(g, $"{(ThemeRules.IsAirport(set) ? "🚪 " : sim.BrickSetCompleted(set.Id) ? "✓ " : "○ ")}{set.Name.Replace("LEGO ", "")}",
                x + 14, y + 10, cardWidth - 28, 36, 20, true, false, chosen, true);
            RecipeText(g, set.Instruction, x + 14, y + 52, cardWidth - 28, 104, 16, false, true, false, false);
            int releaseYear = BrickRecentSetPlan.ReleaseYear(set.Id);
            // Sets with a positive set number show it, plus the release year when one is known.
            // All other sets get the fixed label for custom play places.
            string setClass = set.SetNumber > 0
                ? $"Set {set.SetNumber}{(releaseYear > 0 ? $" · {releaseYear}" : "")}"
                : "Eigen speelplek";
            RecipeText(g, setClass + (reachable ? $" · {sim.ActionTargetDistanceMeters(target)} m" : " · Plek niet beschikbaar"),
                x + 14, y + 159, cardWidth - 28, 26, 14, false, true, false, true);
            // Captures the id rather than the set, and looks the set and its target up again when
            // clicked. If ChoosePointOfInterest refuses the target, the loop stops and the book
            // stays open.
            string setId = set.Id;
            DrawButton(g, x + 14, y + 188, cardWidth - 28, 42, chosen ? "Jouw gekozen doel →" : "Volg deze plek →", chosen, (s, _) =>
            {
                var chosenSet = BrickWorldSets.Find(setId);
                if (chosenSet is null) return;
                foreach (var item in s.GetActionTargets(-1))
                {
                    if (item.Name != chosenSet.Name) continue;
                    if (!s.ChoosePointOfInterest(item)) break;
                    UiRouter.ResumeGameplay(s);
                    return;
                }
            }, 17);
        }
        // Steps back one page but never below page 0.
        DrawButton(g, 32, 690, 180, 50, "← Vorige", false,
            (s, _) => { var st = PanelStates.GetOrCreateValue(s); st.PartBookPlacePage = Math.Max(0, st.PartBookPlacePage - 1); s.BlockBookDirty = true; }, 17);
        RecipeText(g, $"{filteredSets.Length} plekken · blad {state.PartBookPlacePage + 1} / {pages}", 230, 699, w - 460, 32, 18, false, true, false, true);
        DrawButton(g, w - 212, 690, 180, 50, "Volgende →", false,
            (s, _) =>
            {
                var st = PanelStates.GetOrCreateValue(s);
                st.PartBookPlacePage = Math.Min(pages - 1, st.PartBookPlacePage + 1);
                s.BlockBookDirty = true;
            }, 17);
        // The passport counter compares completed places against all sets of the edition, not only
        // the filtered ones.
        RecipeText(g, $"Paspoort {sim.BrickPassportCount}/{BrickWorldSets.ForEdition(sim.Edition).Count} speelplekken · inloopgebouwen geven geen stempel. Jouw doelpijl blijft persoonlijk.",
            34, 772, w - 68, 42, 16, false, true, false, false);

        return EindInfoScherm(ScreenId.BlockBook, img, w, h);
    }

    /// <summary>
    /// Opens the block book on the district page by closing the other books and setting both the
    /// places and districts flags. Going back from districts then lands on places.
    /// </summary>
    private static void OpenPartDistricts(Simulation sim)
    {
        // The chained assignment sets all three flags to false.
        sim.AdventureBookOpen = sim.StatsOpen = sim.BestiaryOpen = false;
        sim.BlockBookOpen = true;
        sim.BlockBookDirty = true;
        var state = PanelStates.GetOrCreateValue(sim);
        state.PartBookDistricts = true;
        state.PartBookPlaces = true;
    }

    /// <summary>
    /// Draws the district page: districts for the current layout shown as six cards per page in two
    /// columns, each with a button to follow that district.
    /// </summary>
    private static byte[] BuildPartDistrictsImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _uiHighContrast = sim.HighContrastUi;
        _infoButtons.Clear();
        _knopDoel = _infoButtons;
        _infoImgW = w; _infoImgH = h;
        using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(img);
        PanelBackground(g, w, h);
        var districts = BrickThemeDistricts.ForLayout(sim.PartsLayoutVersion);
        var state = PanelStates.GetOrCreateValue(sim);
        // Ceiling division into pages of six. For example, 7 districts give (7 + 5) / 6 = 2 pages.
        int pages = Math.Max(1, (districts.Count + 5) / 6);
        state.PartBookDistrictPage = Math.Clamp(state.PartBookDistrictPage, 0, pages - 1);
        RecipeText(g, "LEGO-themagebieden", 32, 20, w - 360, 52, 30, true, false, true, false);
        RecipeText(g, "Kies je gebied. Je persoonlijke doelpijl helpt je erheen; de kaart toont dezelfde plekken.", 34, 78, w - 68, 40, 17, false, true, false, false);
        // Clears only the districts flag; PartBookPlaces is still set, so the places page is shown
        // next.
        DrawButton(g, w - 300, 26, 130, 56, "← Speelplekken", false, (s, _) =>
        { PanelStates.GetOrCreateValue(s).PartBookDistricts = false; s.BlockBookDirty = true; }, 14);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false,
            (s, _) => UiRouter.ResumeGameplay(s), 18);
        var targets = sim.GetActionTargets(-1);
        int cardWidth = (w - 76) / 2;
        for (int slot = 0; slot < 6; slot++)
        {
            int index = state.PartBookDistrictPage * 6 + slot;
            if (index >= districts.Count) break;
            var district = districts[index];
            int x = 32 + (slot % 2) * (cardWidth + 12), y = 140 + (slot / 2) * 166;
            // A district counts as chosen when any action target with its name is the active one.
            bool chosen = targets.Any(point => point.Name == district.Name && sim.IsActiveActionTarget(point));
            HudPanel(g, x, y, cardWidth, 154, chosen ? HudAccent : Color.FromArgb(115, 176, 196, 236), 12);
            RecipeText(g, district.Name, x + 14, y + 9, cardWidth - 28, 32, 20, true, false, chosen, true);
            RecipeText(g, district.Description, x + 14, y + 46, cardWidth - 28, 58, 15, false, true, false, false);
            string districtId = district.Id;
            DrawButton(g, x + 14, y + 108, cardWidth - 28, 36, chosen ? "Jouw gekozen gebied →" : "Volg dit gebied →", chosen, (s, _) =>
            {
                // The lookup uses the layout current at click time. First requires the captured id
                // to still be in that list and throws when it is not.
                var chosenDistrict = BrickThemeDistricts.ForLayout(s.PartsLayoutVersion).First(d => d.Id == districtId);
                foreach (var item in s.GetActionTargets(-1))
                    if (item.Name == chosenDistrict.Name)
                    {
                        // On refusal the loop ends with the book still open; on success gameplay
                        // resumes and the loop ends.
                        if (!s.ChoosePointOfInterest(item)) break;
                        UiRouter.ResumeGameplay(s);
                        break;
                    }
            }, 16);
        }
        DrawButton(g, 32, 690, 180, 50, "← Vorige", false,
            (s, _) => { var st = PanelStates.GetOrCreateValue(s); st.PartBookDistrictPage = Math.Max(0, st.PartBookDistrictPage - 1); s.BlockBookDirty = true; }, 17);
        RecipeText(g, $"{districts.Count} gebieden · blad {state.PartBookDistrictPage + 1} / {pages}", 230, 699, w - 460, 32, 17, false, true, false, true);
        // Moves forward one page, capped at the last page counted when this image was drawn.
        DrawButton(g, w - 212, 690, 180, 50, "Volgende →", false,
            (s, _) => { var st = PanelStates.GetOrCreateValue(s); st.PartBookDistrictPage = Math.Min(pages - 1, st.PartBookDistrictPage + 1); s.BlockBookDirty = true; }, 17);
        return EindInfoScherm(ScreenId.BlockBook, img, w, h);
    }
}
