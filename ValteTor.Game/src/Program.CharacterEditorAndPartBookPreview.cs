/*
 * Renders the character editor into an RGBA byte buffer and builds cached isometric preview
 * bitmaps for the part book. While the editor draws, each colour swatch adds its hit rectangle and
 * click handler to _charEdButtons. Most handlers set CharacterEditorDirty so the image is rebuilt
 * on the next draw. The selected appearance part and the shape/colour tab are read through
 * PanelStates for each simulation. Part previews project mesh triangles isometrically, paint them
 * back to front, and keep at most 96 bitmaps in a cache.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Numerics;
using System.Text.Json;
using NAudio.Wave;
using ValteTor.Core;
using ValteTor.Common;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Draws the editor for sim.EditingPlayerSlot and returns the pixels from BitmapToRgba. outW
    /// and outH just echo the requested size. The button list is cleared and _knopDoel is pointed
    /// at it before any drawing, so it only holds targets from this render.
    /// </summary>
    private static byte[] BuildCharacterEditorImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        _charEdImgW = w; _charEdImgH = h;
        _uiHighContrast = sim.HighContrastUi;
        _charEdButtons!.Clear();
        _knopDoel = _charEdButtons;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        PanelBackground(g, w, h);
        PanelText(g, "Mijn karakter", 28, 16, w - 56, 22, true, false, 36, true);
        // Figuurstijl
        PanelText(g, "Figuur: LEGO minifiguur of LEGO Friends", 30, 52, w - 60, 15, false, true, 22, true);
        PlayerFigureStyle figStyle = sim.FigureStyleFor(sim.EditingPlayerSlot);
        DrawButton(g, 28, 74, (w - 68) / 2, 44, "LEGO minifiguur",
            figStyle == PlayerFigureStyle.Minifigure, (s, _) => s.SetPlayerFigureStyle(s.EditingPlayerSlot, PlayerFigureStyle.Minifigure), 17);
        DrawButton(g, w / 2 + 6, 74, (w - 68) / 2, 44, "LEGO Friends",
            figStyle == PlayerFigureStyle.Friends, (s, _) => s.SetPlayerFigureStyle(s.EditingPlayerSlot, PlayerFigureStyle.Friends), 17);
        // Column width for four columns: 80 px covers two 28 px margins plus three 8 px gaps. For
        // example, w = 1080 gives l = 250.
        int l = (w - 80) / 4;
        // Spelerkeuzes
        for (int iSlot = 1; iSlot <= 4; iSlot++)
        {
            // A per-iteration copy is needed because all closures would otherwise share the single
            // for-loop variable and see its final value, 5.
            int slot = iSlot;
            DrawButton(g, 28 + (iSlot - 1) * (l + 8), 132, l, 48, $"Speler {iSlot}", sim.EditingPlayerSlot == iSlot, (s, _) => { s.EditingPlayerSlot = slot; s.CharacterEditorDirty = true; }, 17);
        }
        var state = PanelStates.GetOrCreateValue(sim);
        string[] partNames = { "T-shirt", "Huid", "Haar", "Ogen", "Hoed", "Bril", "Cape", "Extra's", "Looks" };
        // The Extra part is offered only to player 1. If another slot is being edited while Extra
        // is stored, the selection falls back to part 0, the T-shirt.
        if (sim.EditingPlayerSlot != 1 && state.AppearancePart == (int)AppearancePart.Extra) state.AppearancePart = 0;
        int partIndex = 0;
        for (int i = 0; i < partNames.Length; i++)
        {
            if (i == (int)AppearancePart.Extra && sim.EditingPlayerSlot != 1) continue;
            // index is the AppearancePart value and idx is the grid cell, so skipping Extra leaves
            // no gap. For slot 2, Looks (index 8) lands in cell 7, which is row 1, column 3.
            int index = i; int idx = partIndex++;
            DrawButton(g, 28 + (idx % 4) * (l + 8), 192 + (idx / 4) * 64,
                l, 56, partNames[i], state.AppearancePart == index,
                (s, _) => { PanelStates.GetOrCreateValue(s).AppearancePart = index; s.CharacterEditorDirty = true; }, 18);
        }
        // The clamp keeps a stray stored value inside the enum range before it is used as a part
        // and as a partNames index.
        var part = (AppearancePart)Math.Clamp(state.AppearancePart, 0, (int)AppearancePart.Looks);
        if (part == AppearancePart.Looks)
        {
            KitLooksPanel(g, sim, w, 390);
        }
        else if (part == AppearancePart.Extra)
        {
            DrawButton(g, 28, 390, (w - 68) / 2, 56, "Vorm", !state.ExtraColors, (s, _) => { PanelStates.GetOrCreateValue(s).ExtraColors = false; s.CharacterEditorDirty = true; }, 18);
            DrawButton(g, w / 2 + 6, 390, (w - 68) / 2, 56, "Kleur", state.ExtraColors, (s, _) => { PanelStates.GetOrCreateValue(s).ExtraColors = true; s.CharacterEditorDirty = true; }, 18);
            var extras = Simulation.PlayerExtraOptions;
            if (!state.ExtraColors)
            {
                // Shapes use a three-column grid with 12 px spacing, and picking one also sets
                // SettingsDirty.
                for (int i = 0; i < extras.Length; i++) { var (kind, label) = extras[i]; DrawButton(g, 28 + (i % 3) * ((w - 80) / 3 + 12), 466 + (i / 3) * 68, (w - 80) / 3, 56, label, sim.PlayerExtraKind == kind, (s, _) => { s.PlayerExtraKind = kind; s.CharacterEditorDirty = s.SettingsDirty = true; }, 16); }
            }
            if (state.ExtraColors)
            {
                PanelText(g, sim.PlayerExtraKind == Simulation.PlayerExtra.None ? "Kies eerst een vorm om de kleur te zien."
                    : "Kies een kleur voor je extra.", 30, 466, w - 60, 18, false, true, 0, false);
                var colors = Simulation.PlayerExtraTileOptions;
                // Colour swatches for extras have no label, so each fills the whole tile with its
                // colour.
                for (int i = 0; i < colors.Length; i++) AppearanceSwatch(g, sim, AppearancePart.Extra, colors[i], "", 28 + (i % 4) * (l + 8), 554 + (i / 4) * 84, l, 72);
            }
        }
        else
        {
            PanelText(g, "Kies " + partNames[(int)part].ToLowerInvariant(), 30, 390, w - 60, 21, true, false, 0, false);
            // The non-nullable option arrays are widened to Tile? so that every arm yields the
            // same element type.
            var options = part switch
            {
                AppearancePart.Shirt => Simulation.PlayerColorOptions.Select(t => (Tile?)t).ToArray(),
                AppearancePart.Skin => Simulation.PlayerSkinOptions.Select(t => (Tile?)t).ToArray(),
                AppearancePart.Hair => Simulation.PlayerHairOptions,
                AppearancePart.Eyes => Simulation.PlayerEyesOptions.Select(t => (Tile?)t).ToArray(),
                AppearancePart.Hat => Simulation.PlayerHatOptions,
                AppearancePart.Glasses => Simulation.PlayerAccessoryOptions,
                _ => Simulation.PlayerCapeOptions
            };
            // Labels are matched to options by position, and the loop below indexes labels by
            // options.Length. Each labels array must therefore be at least as long as its options
            // array.
            var labels = part switch
            {
                AppearancePart.Shirt => new[] { "Roze", "Rood", "Oranje", "Geel", "Groen", "Blauw", "Paars", "Wit", "Regenboog", "Goud", "Diamant", "Smaragd", "Robijn", "Snoep roze", "Snoep blauw", "Chocolade" },
                AppearancePart.Skin => new[] { "Heel licht", "Licht", "Roze", "Geel", "Bruin", "Donker" },
                AppearancePart.Hair => new[] { "Kaal", "Bruin", "Blond", "Rood", "Blauw", "Paars", "Roze", "Wit" },
                AppearancePart.Eyes => new[] { "Zwart", "Blauw", "Groen", "Bruin", "Paars", "Goud", "Rood", "Smaragd" },
                AppearancePart.Hat => new[] { "Geen", "Goud", "Ster", "Rood", "Stro", "Diamant", "Smaragd", "Regenboog" },
                AppearancePart.Glasses => new[] { "Geen", "Glazen", "Diamant", "Zonnebril", "Goud", "Robijn" },
                _ => new[] { "Geen", "Rood", "Blauw", "Paars", "Regenboog", "Groen", "Goud", "Roze" }
            };
            // Alle edelstenen blijven als swatch op de editor; er wordt niets weggehaald.
            for (int i = 0; i < options.Length; i++)
                AppearanceSwatch(g, sim, part, options[i], labels[i], 28 + (i % 4) * (l + 8), 438 + (i / 4) * 72, l, 64);
        }
        // The back and done buttons sit 68 px above the bottom edge and are 240 px wide at each
        // side.
        int buttonY = h - 68;
        DrawButton(g, 28, buttonY, 240, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18);
        DrawButton(g, w - 268, buttonY, 240, 56, "Klaar", false, (s, _) => UiRouter.ResumeGameplay(s), 18);
        return BitmapToRgba(bmp, w, h);
    }

    private static void AppearanceSwatch(Graphics g, Simulation sim, AppearancePart part, Tile? tile, string label, int x, int y, int w, int h)
    {
        // A swatch counts as selected when its Tile? equals the part's current value.
        bool selected = AppearanceValue(sim, part) == tile;
        FillRoundedRect(g, selected ? Color.FromArgb(235, 66, 78, 112) : Color.FromArgb(235, 40, 50, 74), x, y, w, h, 9);
        var (r, gr, b) = TileToRgb(tile);
        var color = Color.FromArgb(r, gr, b);
        // A labelled swatch gets a 10 px colour strip at the top with the text below it, while an
        // unlabelled one is filled almost completely.
        FillRoundedRect(g, color, x + 8, y + 7, w - 16, string.IsNullOrEmpty(label) ? h - 14 : 10, 4);
        DrawRoundedRect(g, selected ? HudAccent : Color.FromArgb(100, 175, 194, 220), selected ? 3 : 1, x, y, w, h, 9);
        if (!string.IsNullOrEmpty(label))
        {
            using var font = new Font("Segoe UI", 15, FontStyle.Bold);
            using var white = new SolidBrush(Color.White);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(label, font, white, new RectangleF(x + 5, y + 20, w - 10, h - 22), format);
        }
        // The whole swatch becomes a hit target. An unlabelled swatch gets the generated label
        // "Kleur extra {tile}" and font size 0.
        _charEdButtons!.Add(new UiButton { Rect = new Rectangle(x, y, w, h), Label = string.IsNullOrEmpty(label) ? $"Kleur extra {tile}" : label, LabelFontPt = string.IsNullOrEmpty(label) ? 0 : 15, OnClick = (s, _) => SetAppearanceValue(s, part, tile) });
    }

    private static string PartBookHeight(BrickPartDefinition part) => part.Shape == BrickPartShape.Baseplate ? "½ plaat" : $"{part.HeightPlates} platen";
    /// <summary>
    /// Returns -1 when the part's build group name is not in PartBookCategories.
    /// </summary>
    private static int PartBookCategory(BrickPartDefinition part) => Array.IndexOf(PartBookCategories, BrickPartCatalog.BuildGroupForPart(part.PartId).Name);

    /// <summary>
    /// Returns the same cached Bitmap instance for a repeated part and colour, and builds a new one
    /// only on a miss.
    /// </summary>
    private static Bitmap PartBookPreview(BrickPartDefinition part, int colour)
    {
        var key = (part.PartId, colour);
        if (PartBookPreviews.TryGetValue(key, out var cached)) return cached;
        // The texture atlas is created once and then reused by every preview.
        _partBookAtlas ??= new TextureAtlas(1, WorldEdition.Brick);
        var mesh = BrickPartMeshBuilder.Build(_partBookAtlas, part.PartId, colour, true, true);
        var triangles = new List<(Vector2[] Points, float Depth, float Light)>();
        float minX = float.PositiveInfinity, maxX = float.NegativeInfinity, minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
        // For colour 40, clear glass, the blend mesh is used. That path also gets a checkered
        // backdrop, 56 alpha fill and thin outlines.
        var vertices = colour == 40 ? mesh.Blend : mesh.Opaque;
        var indices = colour == 40 ? mesh.BlendIdx : mesh.OpaqueIdx;
        for (int i = 0; i < indices.Count; i += 3)
        {
            var points = new Vector2[3]; float depth = 0f, light = 0f;
            for (int n = 0; n < 3; n++)
            {
                var v = vertices[(int)indices[i + n]]; var p = v.Pos;
                // Isometric projection: x' = cos30°·(X−Z) and y' = 0.5·(X+Z) − Y, so higher Y
                // moves up the image. For example, vertex (1,0,0) maps to (0.866, 0.5). Depth sums
                // X+Y+Z over the three vertices.
                var projected = new Vector2(0.8660254f * (p.X - p.Z), 0.5f * (p.X + p.Z) - p.Y); points[n] = projected; depth += p.X + p.Y + p.Z; light += v.Light;
                minX = MathF.Min(minX, projected.X); maxX = MathF.Max(maxX, projected.X); minY = MathF.Min(minY, projected.Y); maxY = MathF.Max(maxY, projected.Y);
            }
            // Light is averaged over the three vertices to give one flat shade per triangle.
            triangles.Add((points, depth, light / 3f));
        }
        var bmp = new Bitmap(160, 112, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clear glass gets a 12 px checkerboard behind it so its translucency shows.
        if (colour == 40) for (int x = 0; x < 160; x += 12) for (int z = 0; z < 112; z += 12) using (var brush = new SolidBrush(((x / 12 + z / 12) & 1) == 0 ? Color.FromArgb(37, 68, 62) : Color.FromArgb(49, 83, 76))) g.FillRectangle(brush, x, z, 12, 12);
        // Fits the projected bounds into 144×96, leaving an 8 px margin inside the 160×112 bitmap.
        // The 0.01 floor avoids a zero divisor for a flat extent, and an empty mesh ends up with a
        // finite scale but draws nothing.
        float scale = MathF.Min(144f / MathF.Max(0.01f, maxX - minX), 96f / MathF.Max(0.01f, maxY - minY));
        int rgb = BrickPartCatalog.GetColour(colour).Rgb24;
        // Painter's order: triangles with a larger X+Y+Z are drawn later and so cover
        // nearer-to-origin ones.
        foreach (var tri in triangles.OrderBy(t => t.Depth))
        {
            // Shade is clamped to 0.42–1.08 and each channel to 255. For example, a channel of 200
            // at shade 1.08 gives 216, and 250 caps at 255.
            float shade = Math.Clamp(tri.Light, 0.42f, 1.08f);
            int Channel(int value) => Math.Clamp((int)(value * shade), 0, 255);
            using var brush = new SolidBrush(Color.FromArgb(colour == 40 ? 56 : 255, Channel((rgb >> 16) & 255), Channel((rgb >> 8) & 255), Channel(rgb & 255)));
            // Centres the bounds on (80, 56) and scales them outward from there.
            var points = tri.Points.Select(p => new PointF(80 + (p.X - (minX + maxX) * 0.5f) * scale, 56 + (p.Y - (minY + maxY) * 0.5f) * scale)).ToArray();
            g.FillPolygon(brush, points);
            if (colour == 40) using (var pen = new Pen(Color.FromArgb(100, 216, 249, 236), 0.5f)) g.DrawPolygon(pen, points);
        }
        // At 96 entries, the first key the cache enumerates is evicted, and its bitmap is disposed
        // before the new one is stored.
        if (PartBookPreviews.Count >= 96) { var old = PartBookPreviews.Keys.First(); PartBookPreviews[old].Dispose(); PartBookPreviews.Remove(old); }
        return PartBookPreviews[key] = bmp;
    }
}
