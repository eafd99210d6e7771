/*
 * Draws the build book as an off-screen bitmap for the non-part editions and handles its buttons
 * and search dialog. BuildBlockBookImage reads the simulation's book filter and page and draws a
 * header, two rows of filter buttons, and a page of cards. Each card's click handler writes back
 * to the simulation: it changes the filter or page, or puts an item in the hand, and sets
 * BlockBookDirty so the book is drawn again. The paging helpers and the catalogue filter must
 * agree on page sizes, because BuildBookPage counts pages on its own. The search and mode helpers
 * keep their state in a separate per-simulation view object.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Part-edition worlds are handed over to BuildPartBookImage straight away. Every other edition
    /// is drawn here. Besides returning the image, this method refills the shared button list that
    /// later clicks are matched against.
    /// </summary>
    private static byte[] BuildBlockBookImage(ValteTor.Core.Simulation sim, int w, int h, out int outW, out int outH)
    {
        if (sim.Edition == ValteTor.Core.WorldEdition.Parts)
            return BuildPartBookImage(sim, w, h, out outW, out outH);
        outW = w; outH = h;
        _uiHighContrast = sim.HighContrastUi;
        // The button list is cleared and the image size recorded before anything is drawn, so no
        // buttons survive from the previous render. _knopDoel is pointed at that same list.
        _infoButtons.Clear(); _knopDoel = _infoButtons; _infoImgW = w; _infoImgH = h;
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        // Filter codes used below: 0 shows everything, 1 to 4 are the second-row categories, 5 is
        // materials (or brick parts), 6 is animals and 7 is the factory.
        bool materialen = sim.BlockBookFilter == 5;
        // Title choice: filter 5 gives the parts or raw-materials title depending on the edition,
        // filter 7 gives the factory title, and any other filter gives the plain build book title.
        RecipeText(g, materialen ? ValteTor.Core.WorldEditions.UsesBrickParts(sim.Edition) ? "Onderdelenboek" : "Grondstoffenboek" : sim.BlockBookFilter == 7 ? "Fabriek bouwen" : "Bouwboek", 32, 20, w - 350, 52, 30f, true, false, true);
        RecipeText(g, "Kies wat je wilt bouwen. Je gekozen item staat tijdens het spelen altijd in beeld.", 34, 78, w - 68, 35, 18f);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", action: (s, _) => ValteTor.Game.UiRouter.BackActive(s), fontPt: 18f);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", action: (s, _) => ValteTor.Game.UiRouter.ResumeGameplay(s), fontPt: 18f);
        // The second entry is filter 5, and its label depends on whether the edition uses brick
        // parts.
        var modus = new[] { ("Alles", 0), (ValteTor.Core.WorldEditions.UsesBrickParts(sim.Edition) ? "Onderdelen" : "Grondstoffen", 5), ("Levende dieren", 6), ("Fabriek", 7) };
        // Each button's x comes from its position in the array: the fourth entry, "Fabriek", lands
        // at 32 + 3 × 242 = 758. The lambda captures the per-iteration m, so each button sets its
        // own filter.
        foreach (var (naam, m) in modus)
            DrawButton(g, 32 + Array.IndexOf(modus, (naam, m)) * 242, 120, 230, 56, naam, sim.BlockBookFilter == m, (s, _) => { s.SetBlockBookFilter(m); s.BlockBookDirty = true; }, fontPt: 22f);
        // This second row, at y 188, holds filters 1 to 4.
        var meer = new[] { ("Meubels", 1), ("Interactief", 2), ("Losse blokken", 3), ("Bouwwerken", 4) };
        foreach (var (naam, m) in meer)
            DrawButton(g, 32 + Array.IndexOf(meer, (naam, m)) * 242, 188, 230, 56, naam, sim.BlockBookFilter == m, (s, _) => { s.SetBlockBookFilter(m); s.BlockBookDirty = true; }, fontPt: 22f);
        int aantalPaginas;
        // Brick materials mode puts the part pages (16 parts each) first and the play-spot pages
        // (4 sets each) after them. With 40 parts and 10 sets, that gives (40+15)/16 = 3 part
        // pages and (10+3)/4 = 3 set pages, six in total.
        if (materialen && ValteTor.Core.WorldEditions.UsesBrickParts(sim.Edition))
        {
            const int perPagina = 16;
            int onderdeelPagina = (ValteTor.Core.BrickPartCatalog.Parts.Count + perPagina - 1) / perPagina;
            var speelsets = ValteTor.Core.BrickWorldSets.ForGuide(sim.Edition, sim.PartsLayoutVersion);
            aantalPaginas = (onderdeelPagina + (speelsets.Count + 3) / 4);
            // The stored page is clamped here, because the part or set count can shrink while the
            // book is still open.
            sim.BlockBookPage = Math.Clamp(sim.BlockBookPage, 0, aantalPaginas - 1);
            // Any page index at or beyond the number of part pages shows play spots.
            bool setPagina = sim.BlockBookPage >= onderdeelPagina;
            RecipeText(g, setPagina ? $"Speelplekken · paspoort {sim.BrickPassportCount}/{ValteTor.Core.BrickWorldSets.ForEdition(sim.Edition).Count} · kies een plek om de pijl te volgen" : $"{ValteTor.Core.BrickPartCatalog.Parts.Count} geverifieerde onderdelen · module: 3003 + 2 × 3022 · paspoort {sim.BrickPassportCount}/{ValteTor.Core.BrickWorldSets.ForEdition(sim.Edition).Count}", 34, 252, w - 68, 32, 17f);
            int breedte = (w - 76) / 2;
            // The !setPagina test in the condition skips this loop entirely on set pages. It draws
            // two columns and eight rows, 42 px apart, starting at y 292.
            for (int i = 0; !setPagina && i < perPagina; i++)
            {
                // On the last part page the catalogue runs out before 16 entries, so the loop
                // stops early.
                int deel = sim.BlockBookPage * perPagina + i; if (deel >= ValteTor.Core.BrickPartCatalog.Parts.Count) break;
                var part = ValteTor.Core.BrickPartCatalog.Parts[deel];
                int x = 32 + (i % 2) * (breedte + 12), y = 292 + (i / 2) * 42;
                RecipeText(g, $"{part.PartId} · {part.Name} · {part.StudX}×{part.StudZ} · {PartBookHeight(part)}", x, y, breedte, 38, 16f, false, false, false, true);
            }
            for (int i = 0; setPagina && i < 4; i++)
            {
                // Set pages are numbered from the first page after the parts. Each holds a 2 × 2
                // grid of cards, with rows 166 px apart.
                int index = (sim.BlockBookPage - onderdeelPagina) * 4 + i; if (index >= speelsets.Count) break;
                var set = speelsets[index];
                int x = 32 + i % 2 * (breedte + 12), y = 292 + i / 2 * 166;
                // A card is highlighted as the target only when the first point of interest with
                // the same name is the active action target.
                bool doel = false; foreach (var punt in sim.GetPointsOfInterest()) if (punt.Name == set.Name) { doel = sim.IsActiveActionTarget(punt); break; }
                HudPanel(g, x, y, breedte, 156, doel ? HudAccent : System.Drawing.Color.FromArgb(115, 176, 196, 236), 12);
                ValteTor.Core.BrickSpectacleBuilding gebouw = default;
                // Prefix icon: a door when the set has a spectacle building plan, otherwise a
                // check mark when the set is completed, otherwise a circle. A fixed prefix is also
                // removed from the name.
                RecipeText(g, (ValteTor.Core.BrickSpectacleBuildingPlan.TryFind(set.Id, out gebouw) ? "🚪 " : sim.BrickSetCompleted(set.Id) ? "✓ " : "○ ") + set.Name.Replace("LEGO ", ""), x + 12, y + 7, breedte - 24, 30, 18f, true, false, doel, true);
                RecipeText(g, set.Instruction, x + 12, y + 40, breedte - 24, 65, 15f);
                // Sets with a positive set number show it. Sets without one get a generic caption.
                RecipeText(g, set.SetNumber > 0 ? $"Inspiratie: set {set.SetNumber}" : "Eigen speelplek · echte onderdelen", x + 12, y + 116, breedte - 192, 30, 13f, muted: true);
                // Only the id is captured, so the click handler looks up the set again when it
                // runs.
                string id = set.Id;
                // On click, the handler finds the matching action target by name. If choosing it
                // fails, the book stays open. If no set or target matches, nothing happens.
                DrawButton(g, x + breedte - 168, y + 111, 156, 36, doel ? "Gekozen doel →" : "Volg deze plek →", doel, (app, _) => {
                    var gekozen = ValteTor.Core.BrickWorldSets.Find(id); if (gekozen is null) return;
                    foreach (var punt in app.GetActionTargets(-1))
                        if (punt.Name == gekozen.Name) { if (!app.ChoosePointOfInterest(punt)) break; ValteTor.Game.UiRouter.ResumeGameplay(app); return; }
                }, fontPt: 15f);
            }
        }
        else if (materialen)
        {
            // The plain materials mode lays out five columns, with rows 84 px apart.
            const int perPagina = BuildBookMaterialsPerPage;
            aantalPaginas = Math.Max(1, (ValteTor.Core.CraftingDb.ItemNames.Length + perPagina - 1) / perPagina);
            sim.BlockBookPage = Math.Clamp(sim.BlockBookPage, 0, aantalPaginas - 1);
            int start = sim.BlockBookPage * perPagina;
            // Counts how many item kinds are held with a positive amount. Kinds with zero or
            // negative amounts are not counted.
            int bezit = 0; for (int soort = 0; soort < ValteTor.Core.CraftingDb.ItemNames.Length; soort++)
                if (sim.Inventory.TryGetValue(soort, out int a) && a > 0) bezit++;
            RecipeText(g, $"20 bouwgrondstoffen + 4 vruchten · {bezit} soorten in je tas · fruit groeit aan bomen en planten", 34, 252, w - 68, 32, 17f);
            int breedte = (w - 112) / 5;
            for (int i = 0; i < perPagina && start + i < ValteTor.Core.CraftingDb.ItemNames.Length; i++)
            {
                int index = start + i;
                // chosen is the placeable that this material card puts in the hand. A value of -1
                // leaves the card drawn but with no button added.
                int chosen = BuildBookMaterialIndex(index);
                int x = 32 + (i % 5) * (breedte + 12), y = 292 + (i / 5) * 84;
                // The card is focused when its placeable index equals the simulation's
                // HotbarIndex.
                bool focus = chosen >= 0 && chosen == sim.HotbarIndex;
                HudPanel(g, x, y, breedte, 74, focus ? HudAccent : System.Drawing.Color.FromArgb(115, 176, 196, 236), 12);
                RecipeText(g, ValteTor.Core.CraftingDb.ItemNames[index], x + 12, y + 8, breedte - 24, 33, 18f, true, false, focus, true);
                // Negative inventory counts are shown as 0.
                int inTas = sim.Inventory.TryGetValue(index, out int count) ? Math.Max(0, count) : 0;
                // Items from index perPagina onward get a shorter "Tas" label and a smaller font.
                // Item indices 20 and 22 are labelled tree, and the rest of these are labelled
                // plant.
                RecipeText(g, $"{(index >= perPagina ? $"Tas: {inTas} · {(index == 20 || index == 22 ? "boom" : "plant")}" : $"In tas: {inTas}")}", x + 12, y + 43, breedte - 56, 29, index < perPagina ? 16 : 14, muted: true);
                BuildBookIcon(g, ValteTor.Core.CraftingDb.ItemIcons[index], x + breedte - 36, y + 42, 26);
                if (chosen >= 0)
                {
                    int selected = chosen;
                    _infoButtons.Add(new UiButton { Rect = new System.Drawing.Rectangle(x, y, breedte, 74), Label = ValteTor.Core.CraftingDb.ItemNames[index], LabelFontPt = 18f, DefaultFocus = focus, OnClick = (app, _) => BuildBookChoose(app, selected) });
                }
            }
            // This hint is only drawn on pages after the first.
            if (start >= perPagina) RecipeText(g, "Kies fruit om de boom of plant te bouwen. Rijp fruit kun je plukken, rapen, eten en met de trein vervoeren.", 34, 398, w - 68, 64, 18f);
        }
        else
        {
            // Catalogue mode: the cards are the placeable indices returned by BuildBookCatalog for
            // this filter and edition, three per row.
            var keuzes = BuildBookCatalog(sim.BlockBookFilter, sim.Edition);
            const int perPagina = BuildBookCardsPerPage;
            aantalPaginas = Math.Max(1, (keuzes.Count + perPagina - 1) / perPagina);
            sim.BlockBookPage = Math.Clamp(sim.BlockBookPage, 0, aantalPaginas - 1);
            int start = sim.BlockBookPage * perPagina;
            // The tip line has its own text for the animal and factory filters. Every other filter
            // shares the generic text.
            string tip = sim.BlockBookFilter == 6 ? "Kies een levend dier. Plaats zeedieren in water; andere dieren op land."
                : sim.BlockBookFilter == 7 ? "Plaats een fabriekhal, loop naar de oven en bouw zelf het spoor en vervoer."
                : "Klik een kaart om het item in je hand te nemen.";
            RecipeText(g, $"{keuzes.Count} keuzes · {tip}", 34, 252, w - 68, 32, 17f);
            int breedte = (w - 88) / 3;
            for (int i = 0; i < perPagina && start + i < keuzes.Count; i++)
            {
                int k = keuzes[start + i];
                var pl = ValteTor.Core.PlaceableRegistry.All[k];
                int x = 32 + (i % 3) * (breedte + 12), y = 292 + (i / 3) * 84;
                bool focus = k == sim.HotbarIndex;
                // Border colour priority: focus wins, then animal, then furniture, then
                // interactive, otherwise a faint default.
                var randkleur = focus ? HudAccent : pl.IsAnimal ? System.Drawing.Color.FromArgb(220, 171, 235, 110)
                    : pl.IsFurniture ? System.Drawing.Color.FromArgb(220, 244, 148, 188)
                    : pl.IsInteractive ? System.Drawing.Color.FromArgb(220, 122, 226, 200)
                    : System.Drawing.Color.FromArgb(110, 176, 196, 236);
                HudPanel(g, x, y, breedte, 74, randkleur, 12);
                BuildBookIcon(g, pl.Icon, x + 12, y + 17, 32);
                RecipeText(g, BuildBookDisplayName(pl, sim.Edition), x + 54, y + 7, breedte - 66, 34, 18f, true, false, focus, true);
                // Brick editions take the description from the brick placeable table. Other
                // editions use BlokUitleg through BuildBookExplanation.
                RecipeText(g, ValteTor.Core.WorldEditions.UsesBrickParts(sim.Edition) ? ValteTor.Core.BrickEditionPlaceables.Description(pl) : BuildBookExplanation(pl), x + 54, y + 42, breedte - 66, 28, 15f, muted: true);
                // A fresh local for k, so each card's click handler selects its own placeable.
                int selected = k;
                _infoButtons.Add(new UiButton { Rect = new System.Drawing.Rectangle(x, y, breedte, 74), Label = BuildBookDisplayName(pl, sim.Edition), LabelFontPt = 18f, DefaultFocus = focus, OnClick = (app, _) => BuildBookChoose(app, selected) });
            }
        }
        // Previous and Next wrap around at either end; see BuildBookPage.
        DrawButton(g, 32, 614, 170, 56, "← Vorige", action: (s, _) => BuildBookPage(s, -1), fontPt: 18f);
        DrawButton(g, 214, 614, 170, 56, "Volgende →", action: (s, _) => BuildBookPage(s, 1), fontPt: 18f);
        RecipeText(g, $"Blad {sim.BlockBookPage + 1} / {aantalPaginas}", 402, 644, w - 700, 35, 18f);
        RecipeText(g, "In je hand: " + BuildBookDisplayName(sim.Selected, sim.Edition), 402, 680, w - 700, 24, 14f, muted: true);
        // In brick editions this button switches between the parts pages and the first play-spot
        // page, and it always forces filter 5. The label's threshold, (count+15)/16, matches the
        // 16 parts per page used above. In other editions the button closes this book and opens
        // the recipe book, marking it dirty.
        DrawButton(g, w - 246, 644, 214, 56, ValteTor.Core.WorldEditions.UsesBrickParts(sim.Edition) ? materialen && sim.BlockBookPage >= (ValteTor.Core.BrickPartCatalog.Parts.Count + 15) / 16 ? "Onderdelen" : "Speelplekken" : "Receptenboek", action: (s, _) => { if (ValteTor.Core.WorldEditions.UsesBrickParts(s.Edition)) { int aantalOnderdeelPaginas = (ValteTor.Core.BrickPartCatalog.Parts.Count + 15) / 16; int pagina = s.BlockBookFilter == 5 && s.BlockBookPage >= aantalOnderdeelPaginas ? 0 : aantalOnderdeelPaginas; s.SetBlockBookFilter(5); s.BlockBookPage = pagina; s.BlockBookDirty = true; } else { s.BlockBookOpen = false; s.RecipesOpen = true; s.RecipesDirty = true; } }, fontPt: 18f);
        // The undo button is drawn highlighted only when at least one build action can be undone.
        DrawButton(g, 32, 714, 240, 56, "Ongedaan maken", sim.BuildUndoAvailable > 0, (s, _) => UndoBuildFromBook(s), fontPt: 18f);
        RecipeText(g, $"{(sim.BuildUndoAvailable > 0 ? $"Laatste: {sim.BuildUndoLastLabel}" : "Nog niets om ongedaan te maken")}", 288, 708, w - 320, 34, 18f, sim.BuildUndoAvailable > 0, false, sim.BuildUndoAvailable > 0, true);
        RecipeText(g, $"Ctrl+Z · {sim.BuildUndoAvailable} van 12 bouwacties · een bouwwerk telt als één actie", 288, 746, w - 320, 28, 16f, muted: true);
        RecipeText(g, sim.BlockBookFilter == 7 ? "Hal: loop binnen · 3 fruit = taart · rails: ankers 4 vakken uit elkaar · X: trein · Tab: muis vrij" : "Sluit het boek en rechtsklik om te plaatsen · scroll om te bladeren · Esc = terug", 34, 790, w - 68, 32, 16f);
        // The finished bitmap goes to EindInfoScherm together with the BlockBook screen id.
        return EindInfoScherm(ScreenId.BlockBook, bmp, w, h);
    }

    /// <summary>
    /// Joins the query, models flag, model page, model group and colour page from the
    /// per-simulation view state into one colon-separated string.
    /// </summary>
    private static string BuildBookNavigationSuffix(ValteTor.Core.Simulation sim) { var v = BuildBookViews.GetOrCreateValue(sim); return $":{v.Query}:{v.Models}:{v.ModelPage}:{v.ModelGroup}:{v.ColourPage}"; }
    private static void SearchBuildBook(ValteTor.Core.Simulation sim)
    {
        var v = BuildBookViews.GetOrCreateValue(sim);
        // This modal dialog blocks until it is closed. Every control is disposed when the method
        // returns.
        using var form = new System.Windows.Forms.Form { Text = "Zoeken in het bouwboek", FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, ClientSize = new System.Drawing.Size(540, 170), MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = System.Drawing.Color.FromArgb(23, 45, 43), ForeColor = System.Drawing.Color.White };
        using var label = new System.Windows.Forms.Label { Text = "Naam, onderdeelnummer, maat (2x4) of kleur", Location = new System.Drawing.Point(20, 16), Size = new System.Drawing.Size(500, 30), Font = new System.Drawing.Font("Segoe UI", 12) };
        // The field starts with the current query, limited to 120 characters.
        using var field = new System.Windows.Forms.TextBox { Text = v.Query, MaxLength = 120, Location = new System.Drawing.Point(20, 52), Size = new System.Drawing.Size(500, 30), Font = new System.Drawing.Font("Segoe UI", 14) };
        using var cancel = new System.Windows.Forms.Button { Text = "Annuleren", DialogResult = System.Windows.Forms.DialogResult.Cancel, Location = new System.Drawing.Point(280, 110), Size = new System.Drawing.Size(110, 38) };
        using var ok = new System.Windows.Forms.Button { Text = "Zoeken", DialogResult = System.Windows.Forms.DialogResult.OK, Location = new System.Drawing.Point(400, 110), Size = new System.Drawing.Size(120, 38) };
        form.Controls.AddRange(new System.Windows.Forms.Control[] { label, field, cancel, ok });
        // Enter submits and Esc cancels through AcceptButton and CancelButton. Selecting all the
        // text on show lets typing replace the old query.
        form.AcceptButton = ok; form.CancelButton = cancel; form.Shown += (_, _) => { field.Focus(); field.SelectAll(); };
        // If the dialog is cancelled or closed, the query and the pages are left unchanged.
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // A new query restarts both the model and part page counters at 0, so the results begin at
        // their first page.
        v.Query = field.Text.Trim(); v.ModelPage = 0; PanelStates.GetOrCreateValue(sim).PartBookPage = 0; sim.BlockBookDirty = true;
    }

    private static void DrawBuildBookModes(System.Drawing.Graphics g, ValteTor.Core.Simulation sim, int w)
    {
        var v = BuildBookViews.GetOrCreateValue(sim);
        // The two mode buttons call OpenBuildBook with the models flag set to false or true. The
        // explore button sets the last argument instead.
        DrawButton(g, 32, 108, 240, 36, "Losse onderdelen", !v.Models, (s, _) => OpenBuildBook(s, false, false), fontPt: 17f);
        DrawButton(g, 284, 108, 240, 36, "Bouwmodellen", v.Models, (s, _) => OpenBuildBook(s, true, false), fontPt: 17f);
        DrawButton(g, w - 350, 108, 318, 36, "Ontdek de wereld →", action: (s, _) => OpenBuildBook(s, false, true), fontPt: 17f);
    }

    private static void DrawBuildBookSearch(System.Drawing.Graphics g, ValteTor.Core.Simulation sim, int w, int y)
    {
        var v = BuildBookViews.GetOrCreateValue(sim);
        DrawButton(g, 32, y, w - 270, 38, string.IsNullOrWhiteSpace(v.Query) ? "⌕ Zoeken op naam, nummer, maat of kleur…" : "Zoeken: " + v.Query, action: (s, _) => SearchBuildBook(s), fontPt: 16f);
        // Clearing the search resets the same two page counters as a new search, then redraws.
        DrawButton(g, w - 226, y, 194, 38, "Zoekopdracht wissen", action: (s, _) => { var state = BuildBookViews.GetOrCreateValue(s); state.Query = ""; state.ModelPage = 0; PanelStates.GetOrCreateValue(s).PartBookPage = 0; s.BlockBookDirty = true; }, fontPt: 14f);
    }

    /// <summary>Draws the atlas tile of an item as a crisp square icon; an unknown tile draws nothing.</summary>
    private static void BuildBookIcon(System.Drawing.Graphics g, ValteTor.Core.Tile icon, int x, int y, int size)
    {
        var bitmap = BlockBookTileIcon(icon);
        if (bitmap == null) return;
        // The graphics modes are saved first and restored afterwards, so later drawing on this
        // shared Graphics object is unaffected.
        var interpolation = g.InterpolationMode; var offset = g.PixelOffsetMode;
        // Nearest-neighbour keeps the 16 px pixel-art tile sharp at any size.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // Half pixel offset lines the tile's pixel centres up with the destination, so edge pixels
        // are not cut in half.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(bitmap, new System.Drawing.Rectangle(x, y, size, size));
        g.InterpolationMode = interpolation; g.PixelOffsetMode = offset;
    }

    /// <summary>Takes the chosen book card into the hand and returns to the game.</summary>
    private static void BuildBookChoose(ValteTor.Core.Simulation sim, int placeableIndex)
    {
        // If the selection is refused, the book stays open and is redrawn instead of the game
        // resuming.
        if (sim.SelectFromBlockBook(placeableIndex)) ValteTor.Game.UiRouter.ResumeGameplay(sim);
        else sim.BlockBookDirty = true;
    }

    /// <summary>
    /// Placeable indices shown for a book filter: 1 furniture, 2 interactive, 3 loose blocks,
    /// 4 structures, 6 living animals, 7 the factory chain (walk-in hall first), anything else
    /// everything. Only items the edition allows are listed.
    /// </summary>
    private static List<int> BuildBookCatalog(int filter, ValteTor.Core.WorldEdition edition = default)
    {
        // Non-brick editions filter by the edition's profile: animals need AllowOrdinaryAnimals
        // and structures need AllowVoxelPrefabs. Brick editions ask the brick placeable table for
        // each index.
        var profile = ValteTor.Core.GameEditionRules.For(edition);
        bool bricks = ValteTor.Core.WorldEditions.UsesBrickParts(edition);
        var result = new List<int>();
        for (int i = 0; i < ValteTor.Core.PlaceableRegistry.All.Count; i++)
        {
            var p = ValteTor.Core.PlaceableRegistry.All[i];
            bool allowed = bricks ? ValteTor.Core.BrickEditionPlaceables.AvailableInEdition(i, edition)
                : (!p.IsAnimal || profile.AllowOrdinaryAnimals) && (!p.IsStructure || profile.AllowVoxelPrefabs);
            if (!allowed) continue;
            // Factory items are the hall, fruit-logistics anchor blocks, and factory or transport
            // devices. Because && binds tighter than ||, each pair of conditions is tested
            // together.
            bool factory = IsFruitFactoryHall(p) || p.IsBlock && ValteTor.Core.FruitLogistics.IsAnchor(p.Block)
                || p.IsDevice && (ValteTor.Core.CircuitDevices.IsFactory(p.DeviceKind) || ValteTor.Core.CircuitDevices.IsTransport(p.DeviceKind));
            // Furniture takes precedence over interactive, and loose blocks and structures exclude
            // both. An item therefore appears on at most one of filters 1 to 4.
            bool keep = filter switch
            {
                1 => p.IsFurniture,
                2 => p.IsInteractive && !p.IsFurniture,
                3 => p.IsBlock && !p.IsFurniture && !p.IsInteractive,
                4 => p.IsStructure && !p.IsFurniture && !p.IsInteractive,
                6 => p.IsAnimal,
                7 => factory,
                _ => true,
            };
            if (keep) result.Add(i);
        }
        // The walk-in hall leads the factory page, so the first card is the one to start with.
        if (filter == 7) result.Sort((a, b) => IsFruitFactoryHall(ValteTor.Core.PlaceableRegistry.All[b]).CompareTo(IsFruitFactoryHall(ValteTor.Core.PlaceableRegistry.All[a])));
        return result;
    }

    /// <summary>The card name of an item: brick editions use their brick labels, the compact oven is named apart from the hall.</summary>
    private static string BuildBookDisplayName(ValteTor.Core.Placeable p, ValteTor.Core.WorldEdition edition = default)
    {
        // The compact oven block gets a fixed card name in every edition.
        if (p.IsBlock && p.Block == ValteTor.Core.BlockType.FruitBakkerij) return "Taartoven · compact";
        return ValteTor.Core.WorldEditions.UsesBrickParts(edition) ? ValteTor.Core.BrickEditionPlaceables.Label(p) : p.Name;
    }

    /// <summary>The one-line explanation of a book card (<see cref="BlokUitleg"/>).</summary>
    private static string BuildBookExplanation(ValteTor.Core.Placeable p) => BlokUitleg(p);

    /// <summary>
    /// The placeable a material card puts in the hand: the first block that yields the material,
    /// or for fruit the tree or plant it grows on; -1 when there is none.
    /// </summary>
    private static int BuildBookMaterialIndex(int item)
    {
        // Walks the registry in order and returns the first matching block. Fruit items match on
        // the fruit they grow, and other items match on the block's crafting item; a null
        // FromBlock never matches.
        for (int i = 0; i < ValteTor.Core.PlaceableRegistry.All.Count; i++)
        {
            var p = ValteTor.Core.PlaceableRegistry.All[i];
            if (!p.IsBlock) continue;
            if (ValteTor.Core.FruitLogistics.IsFruit(item) ? ValteTor.Core.FruitLogistics.ItemOf(p.Block) == item
                : (int?)ValteTor.Core.CraftingDb.FromBlock(p.Block) == item) return i;
        }
        return -1;
    }

    /// <summary>The walk-in fruit factory hall structure.</summary>
    private static bool IsFruitFactoryHall(ValteTor.Core.Placeable p) =>
        p.IsStructure && p.StructIndex >= 0 && ValteTor.Core.StructureRegistry.All[p.StructIndex].Name == ValteTor.Core.FruitFactoryHall.Name;

    /// <summary>
    /// Turns the book page by delta, wrapping at both ends; the page count follows what the book
    /// shows for the current filter (parts and play spots, materials, or the item catalogue).
    /// </summary>
    private static void BuildBookPage(ValteTor.Core.Simulation sim, int delta)
    {
        int pages;
        // These page counts must match the layouts in BuildBlockBookImage: 16 parts plus 4 sets
        // per page, the materials page size, or twelve catalogue cards per page.
        if (sim.BlockBookFilter == 5 && ValteTor.Core.WorldEditions.UsesBrickParts(sim.Edition))
            pages = (ValteTor.Core.BrickPartCatalog.Parts.Count + 15) / 16 + (ValteTor.Core.BrickWorldSets.ForGuide(sim.Edition, sim.PartsLayoutVersion).Count + 3) / 4;
        else if (sim.BlockBookFilter == 5)
            pages = (ValteTor.Core.CraftingDb.ItemNames.Length + BuildBookMaterialsPerPage - 1) / BuildBookMaterialsPerPage;
        else
            pages = (BuildBookCatalog(sim.BlockBookFilter, sim.Edition).Count + 11) / 12;
        // At least one page, so the modulo below never divides by zero.
        pages = Math.Max(1, pages);
        // The stored page is clamped first, then moved and wrapped. With 5 pages, going back from
        // page 0 gives (0 - 1) % 5 = -1, then (-1 + 5) % 5 = 4, the last page.
        sim.BlockBookPage = ((Math.Clamp(sim.BlockBookPage, 0, pages - 1) + delta) % pages + pages) % pages;
        sim.BlockBookDirty = true;
    }

    /// <summary>Undoes the last build action from the open book and redraws it.</summary>
    private static void UndoBuildFromBook(ValteTor.Core.Simulation sim)
    {
        // When there is nothing to undo, a message is shown. The book is redrawn either way.
        if (!sim.UndoLastBuild()) sim.LastCraft = "Nog niets om ongedaan te maken.";
        sim.BlockBookDirty = true;
    }
}
