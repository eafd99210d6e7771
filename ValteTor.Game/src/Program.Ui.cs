/*
 * Draws two in-game panels, the combine picker and the storage panel, onto a 32-bit ARGB bitmap
 * with System.Drawing and returns the pixels as RGBA bytes. Each build clears the panel's own
 * UiButton list and points _knopDoel at it, so shared helpers such as DrawIconButton register
 * their rectangles in the right list. Button callbacks change the Simulation and raise a dirty
 * flag (CraftPickerDirty, ChestDirty), and page numbers are kept per simulation in PanelStates.
 * The second half links string bindings and conditions of the UI kit layout to the game: KitGet
 * reads one int per binding and KitSet writes it back with clamping, saving Settings for the
 * persisted ones.
 */
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using ValteTor.Core;
using ValteTor.Render;
using ValteTor.Ui;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Every craftable material with its count, ordered by name so
    /// choices stay predictable while the player works (Program.Ui).</summary>
    private static List<(int id, int count)> InventoryMaterials(Dictionary<int, int> inventory) =>
        inventory.Where(kv => kv.Key >= 0 && kv.Key < CraftingDb.ItemNames.Length && kv.Key < 1000 && kv.Value > 0)
                 .OrderBy(kv => CraftingDb.ItemNames[kv.Key], StringComparer.OrdinalIgnoreCase)
                 .Select(kv => (kv.Key, kv.Value)).ToList();

    /// <summary>Chooses or clears a material in the combine picker (Program.Ui).</summary>
    private static void ChooseCraftMaterial(Simulation sim, int id)
    {
        // A value of -1 means an empty slot. Clicking the id that fills both slots clears the
        // second. Example: A=5, B=-1, and the bag holds 3 of item 5; clicking 5 sets B=5, the same
        // material twice. With only 1 in the bag, the same click clears A instead.
        if (sim.CraftPickerA == id && sim.CraftPickerB == id)
            sim.CraftPickerB = -1;
        else if (sim.CraftPickerA == id && sim.CraftPickerB < 0 && sim.Inventory.GetValueOrDefault(id) >= 2)
            sim.CraftPickerB = id;
        else if (sim.CraftPickerA == id)
            sim.CraftPickerA = -1;
        else if (sim.CraftPickerB == id)
            sim.CraftPickerB = -1;
        else if (sim.CraftPickerA < 0)
            sim.CraftPickerA = id;
        else if (sim.CraftPickerB < 0)
            sim.CraftPickerB = id;
        else
        {
            // Both slots hold other materials: the new pick goes first and the old first moves to
            // second. Example: A=3, B=7, click 9 gives A=9, B=3, and 7 is dropped. A is copied
            // before it is overwritten.
            sim.CraftPickerB = sim.CraftPickerA;
            sim.CraftPickerA = id;
        }
        // Every branch reaches this line, so any click marks the picker dirty.
        sim.CraftPickerDirty = true;
    }

    /// <summary>Draws the combine panel: the player's materials, the two chosen
    /// ones and the recipe they make (Program.Ui).</summary>
    private static byte[] BuildCraftPickerImage(
        Simulation sim, int w, int h, out int outW, out int outH)
    {
        // The requested size is returned unchanged and also kept in static fields next to the
        // button list.
        outW = w; outH = h;
        _craftPickerImgW = w; _craftPickerImgH = h;
        // Rectangles from the previous build are cleared, so clicks can only hit buttons drawn
        // this time.
        _craftPickerButtons.Clear();
        // Helpers that append through _knopDoel now add to the picker's list.
        _knopDoel = _craftPickerButtons;
        // Copied from the simulation at the start of each build.
        _uiHighContrast = sim.HighContrastUi;
        using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp))
        {
            PanelBackground(g, w, h);
            InfoPanelHeader(g, sim, w, "Combineren",
                "Kies twee grondstoffen. Je mag ook twee keer dezelfde kiezen als je er twee hebt.");
            // Only ids below 20 are offered here, although InventoryMaterials accepts ids up to
            // 999.
            var materials = InventoryMaterials(sim.Inventory)
                .Where(item => item.id < 20).ToList();
            // Page state is created on first use for this simulation.
            var state = PanelStates.GetOrCreateValue(sim);
            (int Page, int Pages, int Start, int Count) page = UiPagination.Slice(materials.Count, state.CraftPage, CraftMaterialsPerPage);
            // The page returned by Slice is written back, so the stored page follows it, for
            // example after the list gets shorter.
            state.CraftPage = page.Page;
            // Example with w=1280: detailX=852, rightX=908, and cardW=(852-24)/3=276.
            int detailW = 340, detailX = w - detailW - 88, rightX = w - detailW - 32;
            int cardW = (detailX - 24) / 3;
            PanelText(g, "Jouw grondstoffen", 32, 130, detailX, 21f, true, false, 36, false);
            for (int i = 0; i < page.Count; i++)
            {
                var item = materials[page.Start + i];
                // Three cards per row. Example: i=4 gives column 1, row 1, so x=32+288=320 and
                // y=280 when cardW is 276.
                int x = 32 + i % 3 * (cardW + 12), y = 182 + i / 3 * 98;
                bool firstChosen = sim.CraftPickerA == item.id;
                bool secondChosen = sim.CraftPickerB == item.id;
                // A card is highlighted when it fills either slot.
                HudPanel(g, x, y, cardW, 86, firstChosen || secondChosen ? HudAccent : Color.FromArgb(140, 150, 181, 218), 12);
                PanelText(g, CraftingDb.ItemNames[item.id], x + 12, y + 10, cardW - 24, 17f, firstChosen || secondChosen, false, 30, true);
                // The suffix tells which slots hold this material, with both shown for a doubled
                // pick.
                string chosen = firstChosen && secondChosen ? " · keuze 1 + 2" : firstChosen ? " · keuze 1" : secondChosen ? " · keuze 2" : "";
                PanelText(g, $"×{item.count}{chosen}", x + 12, y + 49, cardW - 24, 14f, false, !firstChosen && !secondChosen, 28, true);
                // The lambda captures the per-iteration item, so each card chooses its own id.
                _craftPickerButtons.Add(new UiButton
                {
                    Rect = new Rectangle(x, y, cardW, 86),
                    Label = CraftingDb.ItemNames[item.id], LabelFontPt = 17f,
                    OnClick = (s, _) => ChooseCraftMaterial(s, item.id),
                });
            }
            // With nothing to show, a hint about mining blocks replaces the empty grid.
            if (materials.Count == 0)
            {
                PanelText(g, "Je tas is nog leeg.", 48, 198, detailX - 32, 22f, true, false, 0, false);
                PanelText(g, "Sluit het menu en haal blokken weg met linksklik. De grondstoffen komen in je tas.", 48, 252, detailX - 32, 18f, false, false, 0, false);
            }
            // Page buttons are drawn only when there is more than one page. Their callbacks read
            // page state from the simulation at click time and mark the picker dirty.
            if (page.Pages > 1)
            {
                DrawPageButton(g, 32, 596, 190, 56, "← Vorige", false,
                    (s, _) => { var st = PanelStates.GetOrCreateValue(s); st.CraftPage = UiPagination.Move(st.CraftPage, -1, InventoryMaterials(s.Inventory).Count, CraftMaterialsPerPage); s.CraftPickerDirty = true; }, -1);
                DrawPageButton(g, 32 + detailX - 190, 596, 190, 56, "Meer →", false,
                    (s, _) => { var st = PanelStates.GetOrCreateValue(s); st.CraftPage = UiPagination.Move(st.CraftPage, 1, InventoryMaterials(s.Inventory).Count, CraftMaterialsPerPage); s.CraftPickerDirty = true; }, 1);
                PanelText(g, $"{page.Page + 1} / {page.Pages}", 238, 607, Math.Max(80, detailX - 412), 17f, false, true, 32, false);
            }
            // Validity decides the accent colour, the recipe preview, the confirm button's state
            // and its default focus.
            bool valid = sim.CanCraftPair(sim.CraftPickerA, sim.CraftPickerB);
            HudPanel(g, rightX, 130, detailW, 348, valid ? HudAccent : Color.FromArgb(140, 150, 181, 218), 14);
            PanelText(g, "Jouw combinatie", rightX + 16, 145, detailW - 32, 21f, true, false, 0, false);
            PanelText(g, "1  " + Material(sim.CraftPickerA), rightX + 16, 210, detailW - 32, 18f, false, false, 34, true);
            PanelText(g, "+", rightX + 16, 256, detailW - 32, 22f, false, true, 40, false);
            PanelText(g, "2  " + Material(sim.CraftPickerB), rightX + 16, 304, detailW - 32, 18f, false, false, 34, true);
            if (valid)
            {
                // Recipe names are looked up at 1000 + the pair index, the id range
                // InventoryMaterials leaves out.
                int idx = RecipeBook.PairIndex((Item)sim.CraftPickerA, (Item)sim.CraftPickerB);
                PanelText(g, "→ " + RecipeBook.NameOf(1000 + idx), rightX + 16, 362, detailW - 32, 21f, true, false, 64, false);
                // Discovered is checked against the pair index, not the 1000-offset id.
                PanelText(g, sim.Discovered.Contains(idx) ? "Dit recept ken je al." : "Nieuw recept om te ontdekken!",
                    rightX + 16, 435, detailW - 32, 15f, false, true, 36, false);
            }
            else
                PanelText(g, "Kies twee grondstoffen uit je tas.", rightX + 16, 366, detailW - 32, 18f, false, true, 0, false);
            DrawButton(g, rightX, 498, detailW, 68, valid ? "Maak deze combinatie" : "Kies eerst twee grondstoffen", valid,
                (s, _) =>
                {
                    // The pair is checked again at click time because the bag may have changed
                    // since the image was drawn.
                    if (!s.CanCraftPair(s.CraftPickerA, s.CraftPickerB))
                    {
                        // On failure the message is set and the picker redraws, but it stays open.
                        s.LastCraft = "Kies twee grondstoffen die je in je tas hebt.";
                        s.CraftPickerDirty = true;
                        return;
                    }
                    // After crafting, the confirm counter is raised and UiRouter returns to
                    // gameplay.
                    s.TryCraftPair(s.CraftPickerA, s.CraftPickerB);
                    s.ActionCraftConfirm++;
                    UiRouter.ResumeGameplay(s);
                }, 18f);
            // [^1] is the last registered button, the confirm button drawn just above. It gets
            // default focus only when the pair is valid.
            _craftPickerButtons[^1].DefaultFocus = valid;
            // Swaps the picker for the recipe book by flipping the open flags and marking the book
            // dirty.
            DrawButton(g, rightX, 582, detailW, 60, "Receptenboek bekijken", false,
                (s, _) => { s.CraftPickerOpen = false; s.RecipesOpen = true; s.RecipesDirty = true; }, 18f);
            PanelText(g, "Een gekozen grondstof nogmaals aanklikken haalt hem weg of kiest een tweede van dezelfde soort.",
                34, h - 82, w - 68, 17f, false, true, 52, false);
            // The pixels are copied out while the bitmap and graphics are still alive inside the
            // using blocks.
            return BitmapToRgba(bmp, w, h);
            // Any id outside ItemNames, including -1, shows the placeholder text.
            string Material(int id) => id is >= 0 && id < CraftingDb.ItemNames.Length ? CraftingDb.ItemNames[id] : "Nog kiezen";
        }
    }

    /// <summary>Draws the storage panel: the player's bag and the open storage
    /// side by side, with buttons to move everything at once (Program.Ui).</summary>
    private static byte[] BuildChestImage(Simulation sim, int w, int h,
        out int outW, out int outH)
    {
        // The fruit storage has its own panel, so the whole build is handed over.
        if (sim.FruitStorageOpen)
            return BuildFruitStorageImage(sim, w, h, out outW, out outH);
        // Setup mirrors the picker: the size is recorded, the chest button list is cleared, and
        // _knopDoel is pointed at it.
        outW = w; outH = h;
        _chestImgW = w; _chestImgH = h;
        _chestButtons.Clear();
        _knopDoel = _chestButtons;
        _uiHighContrast = sim.HighContrastUi;
        using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp))
        {
            PanelBackground(g, w, h);
            InfoPanelHeader(g, sim, w, sim.OpenStorageName,
                "Klik op een grondstof om er één te verplaatsen. Met de onderste knoppen verplaats je alles.");
            // Two equal columns. Example with w=1280: colW=602 and rightX=646.
            int colW = (w - 76) / 2, leftX = 32, rightX = leftX + colW + 12;
            var myItems = InventoryMaterials(sim.Inventory);
            // A position key with no stored chest gives an empty column instead of an error.
            List<(int, int)> chestItems =
                sim.ChestInventories.TryGetValue(sim.ChestPosKey, out var chest)
                    ? InventoryMaterials(chest) : [];
            var paging = PanelStates.GetOrCreateValue(sim);
            (int Page, int Pages, int Start, int Count) slice = UiPagination.Slice(
                Math.Max(myItems.Count, chestItems.Count),
                paging.ChestPage, ChestItemsPerPage);
            paging.ChestPage = slice.Page;
            const int colTop = 130, cardH = 52, cardGap = 12;
            PanelText(g, "Jouw tas  →  opslaan", leftX, colTop, colW, 21f, true, false, 40, false);
            PanelText(g, "←  Meenemen uit " + sim.OpenStorageName.ToLowerInvariant(), rightX, colTop, colW, 21f, true, false, 40, false);
            // Local function that captures g, slice and colW. It draws one column, and mine
            // selects the direction of its buttons.
            void column(List<(int id, int count)> items, int x, bool mine)
            {
                for (int n = 0; n < slice.Count; n++)
                {
                    // The shorter list stops early on pages where only the longer one still has
                    // items.
                    if (slice.Start + n >= items.Count) break;
                    var (id, count) = items[slice.Start + n];
                    // Rows are 64 pixels apart. Example: n=2 gives y=130+128=258.
                    int y = colTop + n * (cardH + cardGap), cardW = colW - 10;
                    HudPanel(g, x, y, cardW, cardH, Color.FromArgb(130, 150, 181, 218));
                    string name = CraftingDb.ItemNames[id];
                    int nameW = cardW - 180;
                    PanelText(g, name, x + 12, y + 13, nameW, 18f, heading: true);
                    PanelText(g, "×" + count, mine ? x + 12 : x + cardW - 92, y + 13, 80, 18f, muted: true);
                    // In the bag column the buttons sit near the right edge; in the storage column
                    // they sit just after the count.
                    int btnX = mine ? x + cardW - 164 : x + 84;
                    DrawIconButton(g, btnX, y + 10, 32, 32, mine ? IconGlyph.ChestOut : IconGlyph.ChestIn,
                        mine ? "←" : "→", mine ? "Opslaan in " + sim.OpenStorageName.ToLowerInvariant() : "Meenemen", !mine,
                        mine
                            ? (s, _) => s.ChestDepositOne(id)
                            : (s, _) => s.ChestWithdrawOne(id));
                    // The stack button moves 1 from the bag, and up to 10 from storage. Example:
                    // count 25 gives 10, count 4 gives 4.
                    var qty = mine ? 1 : Math.Min(10, count);
                    // At click time the captured qty repeats the single-item move that many times.
                    DrawIconButton(g, btnX + 37, y + 10, 32, 32, mine ? IconGlyph.ChestOut : IconGlyph.ChestIn,
                        mine ? $"{qty}" : $"{qty}", mine ? "Stapel opslaan" : "Stapel meenemen", !mine,
                        mine
                            ? (s, _) => { for (int n = 0; n < qty; n++) s.ChestDepositOne(id); }
                            : (s, _) => { for (int n = 0; n < qty; n++) s.ChestWithdrawOne(id); });
                }
            }
            // The bag column is drawn first and the storage column second, both from the same
            // slice.
            column(myItems, leftX, true);
            column(chestItems, rightX, false);
            // The pager callback recomputes the longer list length at click time with the same max
            // rule, then moves the page by delta.
            ProgressPager(g, w, 596, slice.Page, slice.Pages,
                (s, delta) =>
                {
                    var st = PanelStates.GetOrCreateValue(s);
                    int total = Math.Max(InventoryMaterials(s.Inventory).Count,
                        s.ChestInventories.TryGetValue(s.ChestPosKey, out var c) ? InventoryMaterials(c).Count : 0);
                    st.ChestPage = UiPagination.Move(st.ChestPage, delta, total, ChestItemsPerPage);
                    s.ChestDirty = true;
                });
            const int moveTop = 676;
            // The bulk moves call the simulation's own all-at-once methods, not the per-item loop.
            DrawButton(g, leftX, moveTop, colW, 60, "Alles uit mijn tas opslaan", false, (s, _) => s.ChestDepositAll(), 18f);
            DrawButton(g, rightX, moveTop, colW, 60, "Alles uit de opslag meenemen", false, (s, _) => s.ChestWithdrawAll(), 18f);
            return BitmapToRgba(bmp, w, h);
        }
    }

    /// <summary>
    /// A small square button: its text in the middle and a chest glyph in the lower corner, with
    /// the arrow pointing out of or into the chest. The button is registered under label, so the
    /// router, focus and tests read a real name rather than the arrow.
    /// </summary>
    private static void DrawIconButton(Graphics g, int x, int y, int w, int h, IconGlyph glyph, string text, string label,
        bool accent, Action<Simulation, Settings> action)
    {
        // Theme colours come through KitHudColour, so a theme lookup error falls back to the given
        // colour.
        FillRoundedRect(g, accent ? KitHudColour("accent", Color.FromArgb(255, 255, 205, 108), 200) : KitHudColour("tile", Color.FromArgb(230, 42, 52, 80)), x, y, w, h, 8);
        DrawRoundedRect(g, accent ? HudAccent : HudEdge, 1, x, y, w, h, 8);
        Color ink = accent ? Color.FromArgb(255, 30, 24, 12) : HudText;
        // The text is 36% of the button height, and its box is lifted by 8% of the height to leave
        // room for the glyph below.
        using (var font = new Font(EmojiFontFamily, h * 0.36f, FontStyle.Bold))
        using (var brush = new SolidBrush(ink))
        using (var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(SafeUiText(text), font, brush, new RectangleF(x, y - h * 0.08f, w, h * 0.8f), centered);
        // The chest: a 10x6 box in the lower right corner with an arrow above it.
        using var pen = new Pen(ink, 1.5f);
        // For a 32x32 button the box spans x+19 to x+29 and y+23 to y+29.
        float bx = x + w - 13, by = y + h - 9;
        g.DrawRectangle(pen, bx, by, 10, 6);
        // The arrow shaft is centred on the box and runs from 7 to 1 pixels above it.
        float ax = bx + 5, top = by - 7, bottom = by - 1;
        g.DrawLine(pen, ax, top, ax, bottom);
        // ChestOut puts the arrowhead at the top, pointing away from the box. Otherwise the head
        // sits at the bottom, pointing into it.
        if (glyph == IconGlyph.ChestOut) { g.DrawLine(pen, ax - 2.5f, top + 2.5f, ax, top); g.DrawLine(pen, ax + 2.5f, top + 2.5f, ax, top); }
        else { g.DrawLine(pen, ax - 2.5f, bottom - 2.5f, ax, bottom); g.DrawLine(pen, ax + 2.5f, bottom - 2.5f, ax, bottom); }
        (_knopDoel ?? _chestButtons).Add(new UiButton { Rect = new Rectangle(x, y, w, h), Label = SafeUiText(label), Tooltip = SafeUiText(label), LabelFontPt = 12f, OnClick = action });
    }

    /// <summary>
    /// Shortcut to the shared UI kit data used by every Kit helper below.
    /// </summary>
    private static UiKitData Kit => UiKit.Data;

    /// <summary>
    /// Any exception from the theme or colour lookup returns the fallback. A given alpha replaces
    /// the colour's own alpha.
    /// </summary>
    private static Color KitHudColour(string name, Color fallback, int? alpha = null)
    {
        try
        {
            var colour = KitColour(KitTheme(KitSettings), name);
            return alpha is null ? colour : Color.FromArgb(alpha.Value, colour);
        }
        catch { return fallback; }
    }
    /// <summary>
    /// A null settings object picks theme 0, and out-of-range indices are clamped to the last
    /// theme.
    /// </summary>
    private static UiTheme KitTheme(Settings settings) =>
        Kit.Themes[Math.Clamp(settings?.UiTheme ?? 0, 0, Kit.Themes.Count - 1)];
    /// <summary>
    /// Conditions not listed here are false, so layout parts with unknown conditions are hidden.
    /// </summary>
    private static bool KitCondition(Simulation sim, string condition) => condition switch
    {
        "parts" => sim.Edition == WorldEdition.Parts,
        "animals" => sim.EditionRules.AllowOrdinaryAnimals,
        "lan" => !sim.LanClientActive || sim.LanHostActive,
        "figureWorld" => true,
        "streetLife" => sim.World is { } w && w.CustomLandscape && sim.Edition == WorldEdition.Parts,
        "christmas" => KitChristmasAvailable,
        _ => false
    };
    /// <summary>
    /// Both delegates capture sim and settings, so the layout reads live values each time it
    /// evaluates.
    /// </summary>
    private static UiLayoutContext KitContext(Simulation sim, Settings settings) => new()
    {
        Condition = condition => KitCondition(sim, condition),
        Value = binding => KitGet(sim, settings, binding)
    };

    /// <summary>The id of the world being played: the legacy world, the bay area or the large world.</summary>
    private static string KitCurrentWorldId(Simulation sim) => sim.Edition switch
    {
        WorldEdition.Classic => "legacy",
        WorldEdition.Parts => sim.World.CustomLandscape ? "bay-area" : "large-world",
        _ => ""
    };

    /// <summary>
    /// Unknown bindings read 0. The HUD item bindings read 0 while essentials mode is on, whatever
    /// their own flag. time.part maps the day fraction to four parts: 0.1 gives 3, 0.3 gives 0, 0.5
    /// gives 1, 0.7 gives 2. weather turns a missing state (-1) into 0.
    /// </summary>
    private static int KitGet(Simulation sim, Settings st, string binding) => binding switch
    {
        "quality.preset" => sim.GraphicsPresetSel,
        "render.scale" => st.RenderScalePct,
        "texture.quality" => st.TextureQuality,
        "view.distance" => sim.ViewDistanceSel,
        "view.auto" => st.AutoViewDistance ? 1 : 0,
        "view.far" => st.DistantTerrain ? 1 : 0,
        "view.softEdges" => st.SoftEdgesEnabled ? 1 : 0,
        "view.light" => st.LightEffectsEnabled ? 1 : 0,
        "view.fov" => st.FovDeg,
        "ui.scale" => st.UiScalePct,
        "ui.contrast" => sim.HighContrastUi ? 1 : 0,
        "ui.motion" => sim.ReducedMotion ? 1 : 0,
        "ui.headbob" => sim.HeadBobEnabled ? 1 : 0,
        "mouse.rdp" => sim.RdpMouseMode ? 1 : 0,
        "mouse.sensitivity" => sim.SensitivitySel,
        "theme" => st.UiTheme,
        "camera.on" => sim.FootThirdPersonFor(1) ? 1 : 0,
        "camera.distance" => st.FootCameraDistanceTenths,
        "camera.shoulder" => st.FootCameraShoulderTenths,
        "crowd" => st.Crowd,
        "quality.window.shown" => st.QualityWindowShown ? 1 : 0,
        "screen.clean.on" => st.CleanScreen ? 1 : 0,
        "sound.master" => sim.SoundEnabled ? 1 : 0,
        "sound.music" => sim.MusicEnabled ? 1 : 0,
        "help.discovery" => sim.DiscoveryHelperEnabled ? 1 : 0,
        "hud.compass" => sim.CompassEnabled ? 1 : 0,
        // "Cleaner screen" lives beside it — one box switches off every
        // optional HUD panel, leaving only essentials.
        "hud.essentials" => sim.HudEssentialsMode ? 1 : 0,
        "hud.inventory" => sim.HudInventoryEnabled && !sim.HudEssentialsMode ? 1 : 0,
        "hud.quests" => sim.HudQuestTrackerEnabled && !sim.HudEssentialsMode ? 1 : 0,
        "hud.minimap" => sim.HudMinimapEnabled && !sim.HudEssentialsMode ? 1 : 0,
        "hud.score" => sim.HudScoreBadgeEnabled && !sim.HudEssentialsMode ? 1 : 0,
        "hud.controlsHint" => sim.HudControlsHintEnabled && !sim.HudEssentialsMode ? 1 : 0,
        "time.part" => sim.Time.Day switch { < .2f or >= .82f => 3, < .4f => 0, < .64f => 1, _ => 2 },
        "time.speed" => Math.Clamp((int)MathF.Round(sim.Time.SpeedMul), 1, 3),
        "weather" => Math.Max(0, Array.IndexOf(KitWeather, sim.Weather.State)),
        "weather.lock" => sim.Weather.Locked ? 1 : 0,
        "players.local" => sim.LocalPlayers,
        "christmas" => st.ChristmasMode == Settings.ChristmasOn ? 2 : st.ChristmasMode == Settings.ChristmasAutomatic ? 1 : 0,
        "christmas.snow" => Math.Clamp(st.ChristmasSnow, 0, 3),
        "christmas.lights" => st.ChristmasLights ? 1 : 0,
        _ => 0
    };
    /// <summary>
    /// Writes a layout value back to its binding. Persisted bindings save Settings right away; the
    /// sound, help, compass, HUD, time, weather and player bindings change only the simulation
    /// here.
    /// </summary>
    private static void KitSet(Simulation sim, Settings st, string binding, int value)
    {
        // Any nonzero value counts as on.
        bool on = value != 0;
        switch (binding)
        {
            case "quality.preset": sim.GraphicsPresetSel = Math.Clamp(value, 0, 3); break;
            // The incoming value is a step value, not an index, and is mapped to its index. A
            // value not in the steps falls back to index 0.
            case "render.scale": sim.RenderScaleSel = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, value)); break;
            case "texture.quality": sim.TextureQualitySel = Math.Max(0, Array.IndexOf(Settings.TextureQualitySteps, value)); break;
            case "view.distance": sim.ViewDistanceSel = Math.Clamp(value, 0, 2); break;
            case "view.auto": st.AutoViewDistance = on; st.Save(Settings.DefaultPath); break;
            case "view.far": sim.DistantTerrain = st.DistantTerrain = on; st.Save(Settings.DefaultPath); break;
            case "view.softEdges": st.SoftEdgesEnabled = on; st.Save(Settings.DefaultPath); break;
            // All meshes are marked invalid because the mesher's light setting changed.
            case "view.light": ChunkMesher.LightEffectsEnabled = st.LightEffectsEnabled = on; sim.World?.InvalidateAllMeshes(); st.Save(Settings.DefaultPath); break;
            // Degrees become radians. Example: 90 gives about 1.571.
            case "view.fov": st.FovDeg = Math.Clamp(value, 50, 100); sim.BaseFovRad = st.FovDeg * MathF.PI / 180f; st.Save(Settings.DefaultPath); break;
            // A percentage becomes a factor. Example: 150 gives 1.5.
            case "ui.scale": st.UiScalePct = Math.Clamp(value, 50, 300); WorldRenderer.UiScale = st.UiScalePct / 100f; st.Save(Settings.DefaultPath); break;
            case "ui.contrast": _uiHighContrast = sim.HighContrastUi = st.HighContrastUi = on; st.Save(Settings.DefaultPath); break;
            case "ui.motion": sim.ReducedMotion = st.ReducedMotion = on; st.Save(Settings.DefaultPath); break;
            case "ui.headbob": sim.HeadBobEnabled = st.HeadBob = on; st.Save(Settings.DefaultPath); break;
            case "mouse.rdp": sim.RdpMouseMode = st.RdpMouseMode = on; st.Save(Settings.DefaultPath); break;
            case "mouse.sensitivity": sim.SensitivitySel = Math.Clamp(value, 0, 2); break;
            case "theme": st.UiTheme = Math.Clamp(value, 0, Kit.Themes.Count - 1); st.Save(Settings.DefaultPath); break;
            case "camera.on": FootCameraPreference.SetThirdPerson(st, sim, on); st.Save(Settings.DefaultPath); break;
            case "camera.distance": FootCameraPreference.SetDistance(st, sim, value); st.Save(Settings.DefaultPath); break;
            case "camera.shoulder": FootCameraPreference.SetShoulder(st, sim, value); st.Save(Settings.DefaultPath); break;
            case "crowd": st.Crowd = Math.Clamp(value, 1, 5); st.Save(Settings.DefaultPath); break;
            case "quality.window.shown": st.QualityWindowShown = on; st.Save(Settings.DefaultPath); break;
            case "screen.clean.on": st.CleanScreen = on; st.Save(Settings.DefaultPath); break;
            case "sound.master": sim.SoundEnabled = on; break;
            case "sound.music": sim.MusicEnabled = on; break;
            case "help.discovery": sim.DiscoveryHelperEnabled = on; break;
            case "hud.compass": sim.CompassEnabled = on; break;
            // Turning on "Cleaner screen" switches the whole optional HUD off in one
            // box; each row is still available when you opt into it.
            case "hud.essentials": sim.HudEssentialsMode = on; break;
            // The five optional HUD items share one path.
            case "hud.inventory": case "hud.score": case "hud.quests":
            case "hud.minimap": case "hud.controlsHint":
                // A single extra element is turning on: cleaner screen steps
                // out of the way so the toggle actually takes effect.
                if (sim.HudEssentialsMode)
                {
                    // When leaving essentials mode, every optional item is cleared first, so only
                    // the toggled one ends up on. Example: with essentials on, turning on the
                    // minimap leaves only the minimap shown.
                    sim.HudQuestTrackerEnabled = sim.HudMinimapEnabled =
                        sim.HudScoreBadgeEnabled = sim.HudControlsHintEnabled =
                        sim.HudInventoryEnabled = false;
                    sim.HudEssentialsMode = false;
                }
                switch (binding)
                {
                    case "hud.inventory": sim.HudInventoryEnabled = on; break;
                    case "hud.quests": sim.HudQuestTrackerEnabled = on; break;
                    case "hud.minimap": sim.HudMinimapEnabled = on; break;
                    case "hud.score": sim.HudScoreBadgeEnabled = on; break;
                    default: sim.HudControlsHintEnabled = on; break;
                }
                break;
            // Indices are clamped to 0..3 before indexing KitDayParts.
            case "time.part": sim.Time.Day = KitDayParts[Math.Clamp(value, 0, 3)]; break;
            case "time.speed": sim.Time.SpeedMul = Math.Clamp(value, 1, 3); break;
            // The weather index is clamped to the four KitWeather entries.
            case "weather": sim.Weather.ForceState(KitWeather[Math.Clamp(value, 0, 3)]); break;
            case "weather.lock": sim.Weather.Locked = on; break;
            // Local players are clamped to 1..4.
            case "players.local": SetPanelLocalPlayers(sim, Math.Clamp(value, 1, 4)); break;
            case "christmas":
                // 2 or more means on, 1 means automatic, and anything else means off, the reverse
                // of KitGet's mapping.
                sim.ChristmasMode = st.ChristmasMode = value >= 2 ? Settings.ChristmasOn : value == 1 ? Settings.ChristmasAutomatic : Settings.ChristmasOff;
                st.Save(Settings.DefaultPath);
                break;
            case "christmas.snow":
                sim.ChristmasSnow = st.ChristmasSnow = Math.Clamp(value, 0, 3);
                st.Save(Settings.DefaultPath);
                break;
            case "christmas.lights":
                sim.ChristmasLights = st.ChristmasLights = on;
                st.Save(Settings.DefaultPath);
                break;
        }
        // Reached for every binding, even unknown ones, so both the settings and pause panels are
        // marked dirty.
        sim.SettingsDirty = sim.PauseDirty = true;
    }
    private static void KitOpen(Simulation sim, Action<Simulation> open)
    {
        // The pause menu is closed before the callback runs, so the callback can open its own
        // panel.
        sim.PauseOpen = false; sim.PauseDirty = true;
        open(sim);
    }
    private static void KitResume(Simulation sim, Action<Simulation>? then = null)
    {
        // Gameplay resumes before the optional follow-up runs.
        UiRouter.ResumeGameplay(sim);
        then?.Invoke(sim);
    }
}
