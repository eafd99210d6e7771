/*
 * Draws small HUD overlays with GDI+ into 32-bit ARGB bitmaps and hands each one to BitmapToRgba,
 * reporting its pixel size through out parameters. Most builders follow the same order: fix outW
 * and outH, create the bitmap and its Graphics, turn on antialiasing, clear to transparent, draw a
 * HudPanel background, draw text at hard-coded offsets, then convert. Some sizes and labels depend
 * on the state read from Simulation. The file also holds a colour table for tiles, a mouse hit
 * test for the boat boarding prompt, and a helper that picks the label for a vehicle that can be
 * boarded.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        /// <summary>
        /// Ignores the simulation argument and returns the constant 824.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static int CharacterEditorHeight(Simulation sim) => 824;

        /// <summary>
        /// A null tile maps to dark (40, 40, 50), and any tile not listed falls through to the grey
        /// (160, 160, 180). Adding a Tile value without an arm here gives it that grey.
        /// </summary>
        private static (int R, int G, int B) TileToRgb(Tile? tile) => tile switch
        {
            null => (40, 40, 50),
            Tile.WoolWhite => (240, 240, 240),
            Tile.WoolRed => (220, 60, 60),
            Tile.WoolOrange => (230, 140, 50),
            Tile.WoolYellow => (240, 220, 80),
            Tile.WoolGreen => (90, 200, 90),
            Tile.WoolBlue => (80, 130, 220),
            Tile.WoolPurple => (170, 90, 200),
            Tile.WoolPink => (240, 150, 200),
            Tile.Sand => (230, 200, 140),
            Tile.Chocolate => (120, 80, 50),
            Tile.Stone => (130, 130, 140),
            Tile.Gold => (240, 200, 60),
            Tile.Diamond => (140, 240, 240),
            Tile.Emerald => (60, 200, 110),
            Tile.Ruby => (220, 40, 100),
            Tile.Rainbow => (200, 100, 220),
            Tile.CandyRed => (230, 80, 110),
            Tile.Water => (100, 180, 230),
            Tile.Lantern => (255, 230, 100),
            Tile.Planks => (230, 200, 100),
            Tile.Ice => (200, 230, 240),
            _ => (160, 160, 180),
        };

        /// <summary>
        /// Full hotbar panel: a player and controls line, one tab per hotbar category, a hint or
        /// position line, then the previous, selected and next items of the current category.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[]? BuildSelectedItemHudImage(Placeable selected, int selectedIndex, int player, out int outW, out int outH, bool compact = false, WorldEdition edition = WorldEdition.Classic)
        {
            // The compact variant sets outW and outH itself, so nothing below runs in that case.
            if (compact) return BuildCompactSelectedItemHudImage(selected, selectedIndex, player, out outW, out outH, edition);
            // The x offsets used later (16, 192, 511) and the text widths assume this 700-pixel
            // width.
            outW = 700; outH = 126;
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Transparent);
            // The background is drawn first so the tabs and text paint over it.
            HudPanel(g, 0, 0, outW, outH, HudAccent, 18);
            using var small = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var cat = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            using var centerFont = new Font(EmojiFontFamily, 13f, FontStyle.Bold);
            using var muted = new SolidBrush(HudMuted);
            using var text = new SolidBrush(HudText);
            using var accent = new SolidBrush(HudAccent);
            (string using_, string hud) hints = SplitControls.HotbarHintsFor(player);
            // The top row shows the player number and the first of the two control hints for that
            // player.
            g.DrawString($"P{player}  {hints.using_}", small, muted, 14f, 6f);
            // The category of the selected index decides both the highlighted tab and which item
            // list supplies the neighbours below.
            int currentCat = PlaceableRegistry.HotbarCategoryOf(selectedIndex);
            int catCount = PlaceableRegistry.HotbarCategoryNames.Length;
            for (int c = 0; c < catCount; c++)
            {
                // Only X and Width are taken from the category rectangle. The tab's top (29) and
                // height (29) are fixed here.
                var tab = WorldRenderer.SelectedCategoryPixelRect(outW, outH, c, catCount);
                int x0 = (int)tab.X, tabW = (int)tab.Width; bool active = c == currentCat;
                // The active tab gets a warmer fill and a 2-pixel border in HudAccent. Inactive
                // tabs get a cooler fill and a 1-pixel grey-blue border.
                FillRoundedRect(g, active ? Color.FromArgb(225, 80, 65, 46) : Color.FromArgb(205, 38, 43, 68), x0, 29, tabW, 29, 8);
                DrawRoundedRect(g, active ? HudAccent : Color.FromArgb(120, 132, 152, 190), active ? 2 : 1, x0, 29, tabW, 29, 8);
                // A new StringFormat is created and disposed on each pass; it centres the name in
                // the tab both ways.
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(PlaceableRegistry.HotbarCategoryNames[c], cat, active ? accent : text, new RectangleF(x0, 29, tabW, 29), sf);
            }
            // The item list depends on the edition, so the same index can sit at different
            // positions, or be absent, in different editions.
            var items = BrickEditionPlaceables.CategoryItems(currentCat, edition);
            // Starts at -1 as a "not found" marker and falls back to 0, so the counter and the
            // neighbours still show when the selection is missing from the list. Example: items
            // [4, 9, 12] and selectedIndex 9 give posInCat 1 and "2/3".
            int posInCat = -1;
            for (int i = 0; i < items.Count; i++) if (items[i] == selectedIndex) { posInCat = i; break; }
            if (posInCat < 0) posInCat = 0;
            // If the circuit hint is null, the second control hint and the position counter are
            // shown instead.
            g.DrawString(CircuitSelectedDeviceBuildHint(selected, false, player) ?? $"{hints.hud}                 {posInCat + 1}/{items.Count}", small, muted, 14f, 64f);
            // Adding items.Count before the modulo keeps the index non-negative, because C# %
            // takes the sign of the dividend. Example with 3 items and posInCat 0: prev is (0 - 1
            // + 3) % 3 = 2 and next is 1, so the row wraps. An empty list gives empty names.
            string prev = items.Count > 0 ? BuildBookDisplayName(PlaceableRegistry.All[items[(posInCat - 1 + items.Count) % items.Count]], edition) : "";
            string next = items.Count > 0 ? BuildBookDisplayName(PlaceableRegistry.All[items[(posInCat + 1) % items.Count]], edition) : "";
            // Three columns: prev at x 16 with a 175-pixel budget, the selected name at x 192 with
            // 315, and next at x 511 with 175. Since 192 + 315 = 507, the centre stays left of the
            // next column.
            g.DrawString(Kort(g, "‹ " + prev, cat, 175), cat, muted, 16f, 89f);
            g.DrawString(Kort(g, BuildBookDisplayName(selected, edition), centerFont, 315), centerFont, accent, 192f, 86f);
            g.DrawString(Kort(g, next + " ›", cat, 175), cat, muted, 511f, 89f);
            return BitmapToRgba(bmp, outW, outH);
        }

        /// <summary>
        /// Shorter 560x80 layout: the hints share the top row, the tabs use short labels, and a
        /// filled strip marks the selected name.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[]? BuildCompactSelectedItemHudImage(Placeable selected, int selectedIndex, int player, out int outW, out int outH, WorldEdition edition = WorldEdition.Classic)
        {
            outW = 560; outH = 80;
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Transparent);
            HudPanel(g, 0, 0, outW, outH, HudAccent, 13);
            using var tiny = new Font("Segoe UI", 10f, FontStyle.Bold);
            using var cat = new Font("Segoe UI", 11f, FontStyle.Bold);
            using var center = new Font(EmojiFontFamily, 14.5f, FontStyle.Bold);
            using var muted = new SolidBrush(HudMuted);
            using var text = new SolidBrush(HudText);
            using var accent = new SolidBrush(HudAccent);
            (string using_, string hud) hints = SplitControls.HotbarHintsFor(player);
            // When a circuit hint exists it replaces the player and controls text, with a budget
            // of outW - 170 = 390. That ends at x 399, before the hud hint at x 417.
            string? actionHint = CircuitSelectedDeviceBuildHint(selected, true, player);
            g.DrawString(actionHint is { } ah
                ? Kort(g, $"P{player} · {ah}", tiny, outW - 170)
                : $"P{player}  {hints.using_}", tiny, muted, 9f, 2f);
            g.DrawString(hints.hud, tiny, muted, 417f, 2f);
            int currentCat = PlaceableRegistry.HotbarCategoryOf(selectedIndex);
            int catCount = PlaceableRegistry.HotbarCategoryNames.Length;
            // Labels are taken in tab order by index c. The array has to have at least catCount
            // entries.
            string[] shortCategories = ["Materialen", "Blokken", "Meubels", "Acties", "Bouwen", "Dieren"];
            for (int c = 0; c < catCount; c++)
            {
                var tab = WorldRenderer.SelectedCategoryPixelRect(outW, outH, c, catCount);
                int x0 = (int)tab.X, tabW = (int)tab.Width; bool active = c == currentCat;
                // Same tab scheme as the full panel, moved up to y 22 and 25 pixels tall to fit
                // the 80-pixel height.
                FillRoundedRect(g, active ? Color.FromArgb(235, 82, 66, 46) : Color.FromArgb(210, 38, 43, 68), x0, 22, tabW, 25, 7);
                DrawRoundedRect(g, active ? HudAccent : Color.FromArgb(120, 132, 152, 190), active ? 2 : 1, x0, 22, tabW, 25, 7);
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(shortCategories[c], cat, active ? accent : text, new RectangleF(x0, 22, tabW, 25), sf);
            }
            var items = BrickEditionPlaceables.CategoryItems(currentCat, edition);
            // Starting at 0 gives the same fallback as the full panel when the selection is not in
            // the list.
            int posInCat = 0;
            for (int i = 0; i < items.Count; i++) if (items[i] == selectedIndex) { posInCat = i; break; }
            // Uses the same wrap-around arithmetic as the full panel; an empty list gives empty
            // names.
            string prev = items.Count > 0 ? BuildBookDisplayName(PlaceableRegistry.All[items[(posInCat - 1 + items.Count) % items.Count]], edition) : "";
            string next = items.Count > 0 ? BuildBookDisplayName(PlaceableRegistry.All[items[(posInCat + 1) % items.Count]], edition) : "";
            // The strip runs from x 159 to 401, between the prev column (x 10, budget 145) and the
            // next column at x 408, so the selected name at x 166 sits on it.
            FillRoundedRect(g, Color.FromArgb(225, 80, 65, 46), 159, 51, 242, 25, 7);
            g.DrawString(Kort(g, "‹ " + prev, cat, 145), cat, muted, 10f, 53f);
            g.DrawString(Kort(g, BuildBookDisplayName(selected, edition), center, 228), center, accent, 166f, 50f);
            g.DrawString(Kort(g, next + " ›", cat, 145), cat, muted, 408f, 53f);
            return BitmapToRgba(bmp, outW, outH);
        }

        /// <summary>
        /// Prefers the treasure the album is following, but only when following is on, the index is
        /// within Simulation.Treasures, and that treasure's Id is not yet collected. Otherwise it
        /// uses the simulation's nearest uncollected treasure.
        /// </summary>
        private static int CollectionHintTreasureIndex(Simulation sim)
        {
            // -1 stands for "not following", which fails the range check below.
            int follow = sim.WaypointFollowAlbumTreasure ? sim.WaypointFollowAlbumTreasureIndex : -1;
            if (follow >= 0 && follow < Simulation.Treasures.Length &&
                !sim.TreasuresCollected.Contains(Simulation.Treasures[follow].Id))
                return follow;
            return sim.NearestUncollectedTreasureIndex();
        }

        /// <summary>
        /// Collection panel for either the figure hunt or the treasure album, sized larger while a
        /// find is being announced.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[]? BuildCollectionHintImage(Simulation sim, out int outW, out int outH)
        {
            // A figure flash needs a running figure timer that is not below LastTreasureGlow, so a
            // tie goes to the figure.
            bool figureFlash = sim.LastFigureFoundTimer > 0f &&
                sim.LastFigureFoundTimer >= sim.LastTreasureGlow;
            // Figure mode applies during a flash, or when no treasure find is showing and a figure
            // target exists.
            bool figureTarget = figureFlash || (!sim.TreasureFoundVisible && sim.HasFigureTarget);
            bool found = figureFlash || sim.TreasureFoundVisible;
            // An announced find enlarges the panel from 430x62 to 560x76; the fonts and the detail
            // row's y follow the same flag.
            outW = found ? 560 : 430;
            outH = found ? 76 : 62;
            // Treasure mode also requires TreasuresTotal > 0, so an empty album showing 0/0 is not
            // reported as complete.
            bool done = figureTarget
                ? sim.FigureSeriesFoundForLocal(sim.SelectedFigureSeries) == sim.SelectedFigureSeriesTotal
                : sim.TreasuresFound >= sim.TreasuresTotal && sim.TreasuresTotal > 0;
            // Title priority: flash title, then figure progress, then treasure-found title, then
            // the completed message, then the found/total counter.
            string title = figureFlash ? sim.LastFigureFoundTitle
                : figureTarget ? $"★ {sim.FigureSeriesFoundForLocal(sim.SelectedFigureSeries)}/{sim.SelectedFigureSeriesTotal} zelf gevonden"
                : sim.TreasureFoundVisible ? sim.TreasureFoundTitle
                : done ? "🏆 Alle vondsten gevonden"
                : $"💎 {sim.TreasuresFound}/{sim.TreasuresTotal} vondsten";
            using var bold = new Font(EmojiFontFamily, found ? 16.5f : 13f, FontStyle.Bold);
            // Only a figure flash widens the panel to fit its title: the measured width is rounded
            // up and 28 is added for 14-pixel margins, then clamped to 560..760. Example: 600.3
            // becomes 601 + 28 = 629, and 400 becomes 428, which is raised to 560.
            if (figureFlash)
            {
                // The title is measured on a throwaway 1x1 bitmap, because the real bitmap's width
                // depends on this result.
                using var measureBitmap = new Bitmap(1, 1);
                using var measureGraphics = Graphics.FromImage(measureBitmap);
                outW = Math.Clamp((int)MathF.Ceiling(measureGraphics.MeasureString(title, bold).Width) + 28, outW, 760);
            }
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Transparent);
            // A completed collection switches the panel accent from HudAccent to green.
            HudPanel(g, 0, 0, outW, outH, done ? Color.FromArgb(255, 122, 226, 150) : HudAccent);
            using var hintFont = new Font(EmojiFontFamily, found ? 11.5f : 10f, FontStyle.Bold);
            using var brushMain = new SolidBrush(HudText);
            using var brushMuted = new SolidBrush(HudMuted);
            g.DrawString(Kort(g, title, bold, outW - 28), bold, brushMain, 14f, 4f);
            string detail;
            if (figureTarget)
                detail = figureFlash
                    ? $"Jouw kaart {sim.FigureSeriesFoundForLocal(sim.SelectedFigureSeries)}/{sim.SelectedFigureSeriesTotal} · Esc → Boeken & doelen → Figuren vinden"
                    : sim.FigureTargetHint;
            else if (sim.TreasureFoundVisible) detail = sim.TreasureFoundInstruction;
            else if (done) detail = "Je schattenalbum is compleet.";
            else
            {
                // Guidance uses a specific treasure only while album following is on; otherwise
                // the generic search text is shown.
                int guidance = sim.WaypointFollowAlbumTreasure ? CollectionHintTreasureIndex(sim) : -1;
                detail = guidance >= 0 ? "🔎 " + sim.TreasureGuidance(guidance)
                    : "🔎 Zoek schatkistjes; het album geeft hints.";
            }
            // The detail row moves down to y 38 in the taller found layout and stays at y 31
            // otherwise.
            g.DrawString(Kort(g, detail, hintFont, outW - 28), hintFont, brushMuted, 14f, found ? 38f : 31f);
            return BitmapToRgba(bmp, outW, outH);
        }

        /// <summary>
        /// Compass panel: a target and distance line over a second line that holds either the
        /// treasure instruction or a fixed key hint.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[]? BuildCompassStatusImage(string targetName, int distanceMeters, out int outW, out int outH, string? treasureInstruction = null)
        {
            // A treasure instruction switches to the larger 560x76 layout with larger fonts.
            outW = treasureInstruction is null ? 440 : 560;
            outH = treasureInstruction is null ? 62 : 76;
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Transparent);
            HudPanel(g, 0, 0, outW, outH, Color.FromArgb(255, 210, 147, 235));
            using var bold = new Font(EmojiFontFamily, treasureInstruction is null ? 13f : 15.5f, FontStyle.Bold);
            using var small = new Font("Segoe UI", treasureInstruction is null ? 10.5f : 11.5f, FontStyle.Bold);
            using var brushMain = new SolidBrush(HudText);
            using var brushMuted = new SolidBrush(HudMuted);
            // The word "hier" replaces the distance only without an instruction and below 2 m: 1
            // gives "hier" and 2 gives "2 m". With an instruction, even 0 shows "0 m".
            string distanceText = treasureInstruction is null && distanceMeters < 2 ? "hier" : $"{distanceMeters} m";
            g.DrawString(Kort(g, "🧭 " + targetName + " · " + distanceText, bold, outW - 28), bold, brushMain, 14f, 4f);
            g.DrawString(Kort(g, treasureInstruction ?? "F2 = ander doel  ·  Esc = menu", small, outW - 28), small, brushMuted, 14f, 34f);
            return BitmapToRgba(bmp, outW, outH);
        }
        /// <summary>
        /// A 1000x640 sample of one HUD mode: a plain sky-and-grass scene with a placeholder chip
        /// for every widget the mode keeps, each at its place on the game screen, and the mode name.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[] BuildHudModeSample(string title, string keepsCsv, out int outW, out int outH)
        {
            outW = 1000; outH = 640;
            // Empty entries are dropped, so "a,,b" or a trailing comma adds no blank id. Matching
            // below is exact and case-sensitive.
            var keeps = keepsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries);
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // A vertical gradient (angle 90) fills the top 420 rows as sky, and grass fills the
            // remaining 220 rows.
            using (var sky = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, outW, 420), Color.FromArgb(255, 118, 176, 228), Color.FromArgb(255, 196, 226, 246), 90f))
                g.FillRectangle(sky, 0, 0, outW, 420);
            using (var grass = new SolidBrush(Color.FromArgb(255, 92, 156, 76))) g.FillRectangle(grass, 0, 420, outW, outH - 420);
            using var small = new Font("Segoe UI", 12f, FontStyle.Bold);
            using var text = new SolidBrush(HudText);
            // The local function captures g, keeps, small and text, and draws nothing for an id
            // the mode does not keep.
            void Chip(string id, int x, int y, int w, int h)
            {
                if (!keeps.Contains(id)) return;
                HudPanel(g, x, y, w, h, HudAccent, 10);
                // The label is centred vertically assuming about 20 pixels of text height: for h =
                // 54 it lands at y + 17.
                g.DrawString(Kort(g, id, small, w - 20), small, text, x + 12, y + (h - 20) / 2f);
            }
            // The crosshair is a 20-pixel plus centred at (500, 320), the middle of the 1000x640
            // sample.
            if (keeps.Contains("crosshair"))
            {
                using var pen = new Pen(Color.White, 3f);
                g.DrawLine(pen, 490, 320, 510, 320); g.DrawLine(pen, 500, 310, 500, 330);
            }
            // Each chip sits at a fixed spot on the sample screen. An id in the keep list that is
            // not among these seven names or "crosshair" draws nothing.
            Chip("hotbar", 320, 570, 360, 54);
            Chip("waypoint-arrow", 430, 24, 140, 44);
            Chip("quest-tracker", 760, 90, 220, 120);
            Chip("score-badge", 860, 24, 120, 48);
            Chip("inventory", 20, 500, 260, 120);
            Chip("minimap", 20, 20, 160, 160);
            Chip("controls-hints", 720, 570, 260, 54);
            // The title panel is drawn whatever the keep list holds, so even an empty list gives a
            // labelled sample.
            HudPanel(g, 330, 470, 340, 60, HudAccent, 12);
            using var head = new Font(EmojiFontFamily, 17f, FontStyle.Bold);
            g.DrawString(Kort(g, title, head, 310), head, text, 346f, 486f);
            return BitmapToRgba(bmp, outW, outH);
        }

        /// <summary>
        /// Each mode image differs only in its title and keep list; the layout all comes from
        /// BuildHudModeSample.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[] BuildHudEssentialsImage(out int outW, out int outH) =>
            BuildHudModeSample("HUD focus · alleen het nodige", WidgetEssentialKeepsCsv, out outW, out outH);

        [SupportedOSPlatform("windows")]
        private static byte[] BuildHudCompactImage(out int outW, out int outH) =>
            BuildHudModeSample("HUD compact · opdrachten en score", WidgetCompactKeepsCsv, out outW, out outH);

        /// <summary>Smart hints keep the ordinary widgets and drop only the permanent key strip.</summary>
        [SupportedOSPlatform("windows")]
        private static byte[] BuildHudSmartHintsImage(out int outW, out int outH) =>
            BuildHudModeSample("Slimme hints · toetsen alleen bij acties", "crosshair,hotbar,waypoint-arrow,quest-tracker,score-badge,inventory,minimap", out outW, out outH);

        [SupportedOSPlatform("windows")]
        private static byte[] BuildHudPhotoModeImage(out int outW, out int outH) =>
            BuildHudModeSample("Fotomodus · rustig beeld", WidgetQuietHudKeepsCsv, out outW, out outH);

        /// <summary>
        /// Compass panel of the figure hunt: the figure and the distance on the top line, the hint
        /// below. The top line is clipped to the first 30 rows, so hiding the distance during the
        /// search rest changes nothing in the rows below it.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static byte[] BuildFigureNavigationImage(Simulation sim, out int outW, out int outH)
        {
            // Fixed 560x76, the same size as the compass panel with a treasure instruction.
            outW = 560; outH = 76;
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Transparent);
            HudPanel(g, 0, 0, outW, outH, Color.FromArgb(255, 210, 147, 235));
            using var bold = new Font(EmojiFontFamily, 14.5f, FontStyle.Bold);
            using var small = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            using var brushMain = new SolidBrush(HudText);
            using var brushMuted = new SolidBrush(HudMuted);
            // Without a target, a generic title and a menu path replace the figure's name and
            // hint.
            string name = sim.HasFigureTarget ? sim.FigureTargetName : "Figuren zoeken";
            string distance = sim.FigureTargetDistanceText;
            g.SetClip(new Rectangle(0, 0, outW, 30));
            // An empty distance text also drops the " · " separator, so the line does not end in a
            // dangling dot.
            g.DrawString(Kort(g, "🧭 " + name + (distance.Length > 0 ? " · " + distance : ""), bold, outW - 28), bold, brushMain, 14f, 3f);
            g.ResetClip();
            string hint = sim.HasFigureTarget ? sim.FigureTargetHint : "Esc → Boeken & doelen → Figuren vinden";
            // The hint row at y 40 lies below the 30-row clip, so it is drawn after ResetClip.
            g.DrawString(Kort(g, hint, small, outW - 28), small, brushMuted, 14f, 40f);
            return BitmapToRgba(bmp, outW, outH);
        }

        /// <summary>The status line of a figure card on the local player's own saving card.</summary>
        private static string FigureEncounterCardText(Simulation sim, int figure)
        {
            // Any positive count shows the check and the count, for example 3 gives "✓ Gevonden ·
            // 3×". Zero or below shows the still-searching text.
            int count = sim.FigureEncounterCountForLocal(figure);
            return count > 0 ? $"✓ Gevonden · {count}×" : "Nog zoeken";
        }

        [SupportedOSPlatform("windows")]
        private static byte[] BuildMapLegendImage(out int outW, out int outH)
        {
            // Static legend with no inputs: three text rows at y 8, 39 and 70 on a 350x104 panel.
            outW = 350; outH = 104;
            using var bmp = new Bitmap(outW, outH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Color.Transparent);
            HudPanel(g, 0, 0, outW, outH, Color.FromArgb(255, 112, 204, 238), 16);
            using var font = new Font(EmojiFontFamily, 15f, FontStyle.Bold);
            using var small = new Font(EmojiFontFamily, 14f, FontStyle.Bold);
            using var brushMain = new SolidBrush(HudText);
            using var brushMuted = new SolidBrush(HudMuted);
            g.DrawString("✈ ⛵ Voertuigen", font, brushMain, 16f, 8f);
            g.DrawString("◆ spel / opdracht   ◆ schat", small, brushMuted, 16f, 39f);
            g.DrawString("◎ doel · rand = richting", small, brushMuted, 16f, 70f);
            return BitmapToRgba(bmp, outW, outH);
        }

        /// <summary>
        /// Tests whether a mouse position falls on the boarding button of the 900x80 prompt
        /// overlay. The point is mapped from screen pixels into that overlay's own pixel space.
        /// </summary>
        private static bool HitBoatBoardPrompt(int mouseX, int mouseY, int viewportW, int viewportH, int surfaceW, int surfaceH,
            (float Left, float Bottom, float Right, float Top)? renderedRect = null)
        {
            // The panel's size in normalized device coordinates comes from the 900x80 overlay size
            // and the viewport.
            var (panelW, panelH) = WorldRenderer.CornerNdc(900, 80, viewportW, viewportH, 0.96f, 0.4f);
            // Without a rendered rectangle, the panel is centred horizontally with its top edge at
            // NDC y 0.78. The tuple order is Left, Bottom, Right, Top, so width is Right - Left
            // and height is Top - Bottom.
            var rect = renderedRect ?? (-panelW / 2f, 0.78f - panelH, panelW / 2f, 0.78f);
            if (!WorldRenderer.ScreenToCornerOverlay(mouseX, mouseY, rect.Left, rect.Bottom, rect.Right - rect.Left, rect.Top - rect.Bottom, 900, 80,
                    viewportW, viewportH, out int x, out int y))
                return false;
            // The button covers overlay x 665..886 and y 10..69. Both bounds are half-open, so x =
            // 887 or y = 70 misses.
            const int panelX = 665, buttonY = 10;
            return x >= panelX && x < panelX + 222 &&
                   y >= buttonY && y < buttonY + 60;
        }

        /// <summary>
        /// Returns the boarding label for player 1, or null when something else takes priority or
        /// nothing can be boarded.
        /// </summary>
        private static string? BoardableVehicleLabel(Simulation sim)
        {
            // A seat interaction hint for player 1 suppresses every vehicle label.
            if (!string.IsNullOrEmpty(sim.SeatInteractionHint(1))) return null;
            if (!sim.InAnyVehicle)
            {
                int boardableCar = sim.NearbyBoardableFigureCar(1);
                // A nearby figure car is offered only while outside all vehicles. Its name comes
                // from Models.WorldFigureNames by the returned index.
                if (boardableCar >= 0) return "🚗 " + Models.WorldFigureNames[boardableCar];
            }
            return sim.CanBoardVehicleNow
                ? sim.NearestBoardableVehicle(out _) switch
                {
                    0 => "🚁 Helikopter",
                    1 => "🚀 Raket",
                    2 => "🎈 Luchtballon",
                    3 => "⛵ Boot",
                    4 => "🚂 Treintje",
                    5 => "✈\uFE0F Vliegtuig",
                    _ => null
                }
                : null;
        }
    }
}
