/*
 * Renders the build book screen into a bitmap: a header with group tabs and search, a details
 * panel for the chosen entry, a paged 3×3 grid of choices, and paging buttons.
 * BuildPartPrefabBookImage is the entry point. It draws the shared header, then either hands the
 * body to DrawRealSetBook for the real-set group or draws the prefab catalogue itself. Both grids
 * show small software-drawn previews from BuildModelPreview (brick part meshes) or RealSetPreview
 * (transformed part bounding boxes), and these share the BuildModelPreviews bitmap cache. Button
 * callbacks change the simulation's selection or its per-simulation view state in BuildBookViews,
 * then set BlockBookDirty so the screen is drawn again.
 */
using System.Drawing.Imaging;
using System.Drawing;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Common;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using Font = System.Drawing.Font;
using FontFamily = System.Drawing.FontFamily;
using Brush = System.Drawing.Brush;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using SystemIcons = System.Drawing.SystemIcons;
using PointF = System.Drawing.PointF;
using Brushes = System.Drawing.Brushes;
using Pens = System.Drawing.Pens;

namespace ValteTor.Game
{
    internal static partial class Program
    {
    /* @@FUNCRAFT_BUILD_BOOK_BEGIN@@ */
private static Bitmap BuildModelPreview(BrickPartPrefabDefinition model)
{
    // Previews are cached per prefab id in BuildModelPreviews, which RealSetPreview also fills
    // under "set:" keys; a cached bitmap can later be disposed by eviction, and the shown callers
    // draw it immediately.
    if (BuildModelPreviews.TryGetValue(model.Id, out var cached)) return cached;
    // The atlas is created on first use and reused for every later preview.
    _partBookAtlas ??= new TextureAtlas(1, WorldEdition.Brick);
    // Each face keeps its projected 2D triangle, a sort key, a brightness, a packed 0xRRGGBB
    // colour and whether it came from the translucent mesh.
    var faces = new List<(PointF[] Points, float Depth, float Shade, int Rgb, bool Blend)>();
    // Bounds start inverted so the first point sets them; with no faces they stay inverted, the
    // .01 floors below keep the scale finite, and the result is an empty bitmap.
    float x0 = float.PositiveInfinity, x1 = float.NegativeInfinity, y0 = float.PositiveInfinity, y1 = float.NegativeInfinity;
    // This mesh cache lives for one call only, so parts that repeat the same id and colour build
    // their mesh once.
    var meshes = new Dictionary<(string, int), ValteTor.Render.MeshData>();
    foreach (var partPlacement in model.LocalParts)
    {
        if (!meshes.TryGetValue((partPlacement.PartId, partPlacement.Colour), out var mesh)) meshes[(partPlacement.PartId, partPlacement.Colour)]=mesh=ValteTor.Render.BrickPartMeshBuilder.Build(_partBookAtlas,partPlacement.PartId,partPlacement.Colour,false,false);
        var rgb = ValteTor.Core.BrickPartCatalog.GetColour(partPlacement.Colour).Rgb24;
        // Each part's mesh is local; its model origin places it in the model (the bounds recentre the preview).
        var origin = partPlacement.ModelOrigin;
        // The List-backed vertex array is viewed as raw bytes without copying so ReadVertex can
        // reinterpret it as Vertex structs; opaque and translucent triangles go through the same
        // local routine.
        Add(System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(mesh.Opaque)), System.Runtime.InteropServices.CollectionsMarshal.AsSpan(mesh.OpaqueIdx),false);
        Add(System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(mesh.Blend)), System.Runtime.InteropServices.CollectionsMarshal.AsSpan(mesh.BlendIdx),true);

        void Add(Span<byte> vertices, ReadOnlySpan<uint> indices, bool blend)
        {
            // Indices are read in triples; a trailing incomplete triple is ignored.
            for (int t = 0; t + 2 < indices.Length; t += 3)
            for (int vertex = 0; vertex + 1 < 3; vertex++)
            {
                // The inner loop runs twice per triangle: pass 0 takes indices (t, t+1, t+2) and
                // pass 1 takes (t, t+2, t+1), so each triangle is added in both windings.
                // Triangles that repeat an index are skipped.
                var a = indices[t]; var b = indices[t + 1 + vertex]; var c = indices[t + 2 - vertex]; if (a == b || b == c || a == c) continue;
                var pa = ReadVertex(vertices, (int)a); var pb = ReadVertex(vertices, (int)b); var pc = ReadVertex(vertices, (int)c);
                // Dividing by 256 undoes ReadVertex's scale. Screen X is block X times 18; screen
                // Y is Z minus 1.65 times height Y, all times 19, so higher points move up. A
                // local vertex (0,1,0) in a part at origin (0,0,0) lands at (0, −31.35).
                var p = new[] { new PointF((origin.X + pa.X / 256f) * 18, (origin.Z + pa.Z / 256f - (origin.Y + pa.Y / 256f) * 1.65f) * 19),
                    new PointF((origin.X + pb.X / 256f) * 18, (origin.Z + pb.Z / 256f - (origin.Y + pb.Y / 256f) * 1.65f) * 19),
                    new PointF((origin.X + pc.X / 256f) * 18, (origin.Z + pc.Z / 256f - (origin.Y + pc.Y / 256f) * 1.65f) * 19) };
                // Both edge vectors have zero Z, so the cross product lies on the Z axis and the
                // normal is (0,0,±1) for any triangle not collapsed to a line.
                var ab = Vector3.Normalize(Vector3.Cross(new Vector3(p[1].X - p[0].X, p[1].Y - p[0].Y, 0), new Vector3(p[2].X - p[0].X, p[2].Y - p[0].Y, 0)));
                // Abs lets either winding light the same. With the normal on the Z axis, |dot| is
                // .25/√.825 ≈ .275, so brightness comes to about .58 + .38 × .275 ≈ .685.
                float brightness = .58f + .38f * MathF.Abs(Vector3.Dot(ab, Vector3.Normalize(new Vector3(.35f, .8f, -.25f))));
                // Bounds grow in unscaled projected units; they drive both the fit scale and the
                // centring below.
                foreach (var point in p) { x0 = MathF.Min(x0, point.X); x1 = MathF.Max(x1, point.X); y0 = MathF.Min(y0, point.Y); y1 = MathF.Max(y1, point.Y); }
                // The sort key is the sum of the first vertex's local coordinates in block units;
                // the part's origin does not enter it.
                faces.Add((p, (pa.X + pa.Y + pa.Z) / 256f, brightness, (int)rgb, blend));
            }
        }
    }
    // The bitmap is returned and cached, so only the Graphics is disposed here.
    var preview = new Bitmap(160, 112, PixelFormat.Format32bppArgb); using var g = Graphics.FromImage(preview);
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    // The scale fits the projected bounds into 144×96 pixels and keeps the aspect ratio. For
    // example, bounds 36 wide and 48 tall give min(4, 2) = 2. The .01 floor prevents division by
    // zero for flat or empty bounds.
    float scale = MathF.Min(144 / MathF.Max(.01f, x1 - x0), 96 / MathF.Max(.01f, y1 - y0));
    // Painter's order: faces with smaller keys are filled first, and later faces cover them.
    foreach (var face in faces.OrderBy(t => t.Depth))
    {
        // Shade is held to .42–1.08, and each channel is scaled and clamped to a byte; for
        // example, red 200 at shade .685 becomes 137.
        var shade = Math.Clamp(face.Shade, .42f, 1.08f);
        int Channel(int value) => Math.Clamp((int)(value * shade), 0, 255);
        // Translucent faces use alpha 65; opaque faces are fully opaque.
        using var brush = new SolidBrush(Color.FromArgb(face.Blend ? 65 : 255, Channel((face.Rgb>>16)&255), Channel((face.Rgb>>8)&255), Channel(face.Rgb&255)));
        // Each point is shifted so the centre of the bounds lands at pixel (62, 63), then scaled
        // by the fit factor.
        g.FillPolygon(brush, face.Points.Select(p => new PointF(62 + (p.X - (x0 + x1) * .5f) * scale, 63 + (p.Y - (y0 + y1) * .5f) * scale)).ToArray());
    }
    // Once 16 entries are cached, the first key in enumeration order is removed and its bitmap
    // disposed before the new one is stored. The count includes set previews, which use their own
    // limit of 40.
    if (BuildModelPreviews.Count >= 16) { var oldestId = BuildModelPreviews.Keys.First(); BuildModelPreviews[oldestId].Dispose(); BuildModelPreviews.Remove(oldestId); }
    BuildModelPreviews[model.Id]=preview;
    return preview;
}

/// <summary>
/// Position of one mesh vertex in 1/256 block units, the fixed-point scale the preview projection
/// divides by.
/// </summary>
private static Vector3 ReadVertex(ReadOnlySpan<byte> vertices, int index) =>
    System.Runtime.InteropServices.MemoryMarshal.Read<ValteTor.Render.Vertex>(vertices[(index * System.Runtime.CompilerServices.Unsafe.SizeOf<ValteTor.Render.Vertex>())..]).Pos * 256f;

/// <summary>How many source parts the converted real set holds; 0 when the pack lacks it.</summary>
private static int RealSetPartCount(string model) =>
    ValteTor.Render.RealTownPack.Shared is { } pack && pack.Models.TryGetValue(model, out var definition) ? definition.Instances.Length : 0;

/// <summary>
/// Draws a real set as shaded, isometrically projected bounding boxes, one box per part instance,
/// on a w×h bitmap.
/// </summary>
private static Bitmap RealSetPreview(string model, int w, int h)
{
    // The key holds the model and width but not the height; the shown callers always pair 160 with
    // 112 and 88 with 62.
    var key = $"set:{model}:{w}";
    if (BuildModelPreviews.TryGetValue(key, out var cached)) return cached;
    var image = new Bitmap(w, h, PixelFormat.Format32bppArgb);
    using (var g = Graphics.FromImage(image))
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var pack = ValteTor.Render.RealTownPack.Shared;
        // When the pack or the model is missing, placeholder text is drawn instead, and that
        // bitmap is cached as well.
        if (pack != null && pack.Models.TryGetValue(model, out var definition))
        {
            var faces = new List<(PointF[] Points, float Depth, int Rgb, float Shade, bool Blend)>();
            // The light direction only decides which faces are kept; the fill direction sets their
            // brightness.
            var light = Vector3.Normalize(new(1, 1, -1));
            var fill = Vector3.Normalize(new(.4f, .85f, -.35f));
            float x0 = float.PositiveInfinity, x1 = float.NegativeInfinity, y0 = float.PositiveInfinity, y1 = float.NegativeInfinity;
            Span<Vector3> corners = stackalloc Vector3[8];
            foreach (var instance in definition.Instances)
            {
                var part = pack.Parts[instance.Part];
                // A box with Max.X below Min.X has no extent and is skipped.
                if (part.Max.X < part.Min.X) continue;
                // Corner i takes Max on X, Y or Z where bit 0, 1 or 2 of i is set; for example, i
                // = 5 (binary 101) is (Max.X, Min.Y, Max.Z). The instance matrix moves each corner
                // into the set's space.
                for (int i = 0; i < 8; i++)
                    corners[i] = Vector3.Transform(new((i & 1) != 0 ? part.Max.X : part.Min.X, (i & 2) != 0 ? part.Max.Y : part.Min.Y, (i & 4) != 0 ? part.Max.Z : part.Min.Z), instance.Transform);
                // Colour 16 draws as mid grey 0x808080. Any other value keeps its low 24 bits as
                // RGB, and a top byte of 3 marks the instance as translucent.
                var rgb = instance.Colour == 16 ? 0x808080 : (int)(instance.Colour & 0xFFFFFF);
                bool blend = instance.Colour >> 24 == 3;
                for (int f = 0; f < 6; f++)
                {
                    // Normals go through the same transform. Faces whose normal has no positive
                    // component along (1,1,−1) are dropped.
                    var n = Vector3.Normalize(Vector3.TransformNormal(SetPreviewNormals[f], instance.Transform));
                    if (Vector3.Dot(n, light) <= 0) continue;
                    var points = new PointF[4];
                    float depth = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        var p = corners[SetPreviewFaces[f][i]];
                        // Isometric projection: screen X is cos 30° × (X + Z) and screen Y is half
                        // of (X − Z) minus height, so (1,0,1) maps to (1.732, 0) and (0,1,0) to
                        // (0, −1).
                        var pt = new PointF(.8660254f * (p.X + p.Z), .5f * (p.X - p.Z) - p.Y);
                        points[i] = pt;
                        // Depth adds X + Y − Z over all four corners; faces with larger sums are
                        // drawn later.
                        depth += p.X + p.Y - p.Z;
                        x0 = MathF.Min(x0, pt.X); x1 = MathF.Max(x1, pt.X); y0 = MathF.Min(y0, pt.Y); y1 = MathF.Max(y1, pt.Y);
                    }
                    // Shade runs from .5 for faces turned away from the fill direction up to 1.05
                    // for faces turned straight toward it.
                    faces.Add((points, depth, rgb, .5f + .55f * MathF.Max(0, Vector3.Dot(n, fill)), blend));
                }
            }
            // The fit leaves a 12 px horizontal and 10 px vertical margin, and the drawing is
            // centred on the image.
            float scale = MathF.Min((w - 12) / MathF.Max(.01f, x1 - x0), (h - 10) / MathF.Max(.01f, y1 - y0));
            foreach (var face in faces.OrderBy(face => face.Depth))
            {
                // Translucent instances use alpha 80.
                using var brush = new SolidBrush(Color.FromArgb(face.Blend ? 80 : 255, Lit(face.Rgb >> 16 & 255, face), Lit(face.Rgb >> 8 & 255, face), Lit(face.Rgb & 255, face)));
                g.FillPolygon(brush, face.Points.Select(p => new PointF(w * .5f + (p.X - (x0 + x1) * .5f) * scale, h * .5f + (p.Y - (y0 + y1) * .5f) * scale)).ToArray());
            }
        }
        else RecipeText(g, "set", 0, h / 2 - 14, w, 28, 16, false, true, false, false);
    }
    // This eviction uses a higher limit of 40 than prefab previews, on the same shared cache.
    if (BuildModelPreviews.Count >= 40) { var old = BuildModelPreviews.Keys.First(); BuildModelPreviews[old].Dispose(); BuildModelPreviews.Remove(old); }
    BuildModelPreviews[key] = image;
    return image;
    static int Lit(int v, (PointF[] Points, float Depth, int Rgb, float Shade, bool Blend) face) => Math.Clamp((int)(v * face.Shade), 0, 255);
}

/// <summary>
/// Draws the real-set body below the shared header: the details panel for the chosen set, a paged
/// 3×3 grid of sets filtered by the search query, and paging buttons.
/// </summary>
private static void DrawRealSetBook(Graphics g, Simulation sim, int w, BuildBookViewState view)
{
    var selection = sim.SelectedTownSet(1);
    var realPack = ValteTor.Render.RealTownPack.Shared;
    HudPanel(g, 32, 260, w - 64, 150, HudAccent, 12);
    var sets = BrickRealTownSetCatalog.Find(selection.Model);
    if (sets != null)
    {
        g.DrawImage(RealSetPreview(sets.Model, 160, 112), 44, 278, 160, 112);
        RecipeText(g, $"{sets.Name} · {sets.SetNumber} ({sets.Year})", 216, 270, w - 454, 34, 22, true, false, true);
        // Rotation is shown as QuarterTurns × 90, so three turns read 270°.
        RecipeText(g, $"{RealSetPartCount(sets.Model)} echte onderdelen · {FootprintText(sets.Model, selection.QuarterTurns)} · {selection.QuarterTurns * 90}°", 216, 308, w - 454, 30, 16);
        RecipeText(g, "Het echte LDraw-model uit de OMR, heel geplaatst. Sloop er daarna losse stukjes uit; hurk en sloop om de hele set weg te halen.", 216, 344, w - 454, 52, 15);
        // Callbacks receive the simulation and set BlockBookDirty so the book is redrawn with the
        // changed state.
        DrawButton(g, w - 226, 278, 182, 44, "↻ Draai set", false, (s,_) => {s.RotateRealTownSet();s.BlockBookDirty=true;}, 16);
        DrawButton(g, w - 226, 334, 182, 44, "Plaatsen →", true, (s,_) => UiRouter.ResumeGameplay(s), 17);
    }
    else RecipeText(g, "Kies een echte set hieronder. Je plaatst hem heel en kunt er daarna losse stukjes uit halen.", 48, 286, w - 96, 90, 20);
    // The query is matched against one string that joins name, set number, model and year.
    var options = BrickRealTownSetCatalog.All.Where(c =>
        BuildBookSearch.Matches(view.Query, $"{c.Name} {c.SetNumber} {c.Model} {c.Year}")).ToArray();
    // Nine cells per page, rounded up, with at least one page: 10 sets give (10 + 8) / 9 = 2 pages
    // and 0 sets give 1. The stored page is clamped so a shorter result list cannot leave it past
    // the end.
    int pages = Math.Max(1, (options.Length + 9 - 1) / 9);
    view.ModelPage = Math.Clamp(view.ModelPage, 0, pages - 1);
    // Three columns with 12 px gaps inside 32 px margins. For w = 1280 each cell is 397 wide, and
    // cell i = 4 (column 1, row 1) sits at (441, 512).
    int cellW = (w - 88) / 3;
    for (int i = 0; i < 9 && view.ModelPage * 9 + i < options.Length; i++)
    {
        var option = options[view.ModelPage * 9 + i];
        int x = 32 + i % 3 * (cellW + 12), y = 424 + i / 3 * 88;
        bool active = option.Model == selection.Model;
        // Choosing a set keeps the current quarter turns.
        DrawButton(g, x, y, cellW, 80, "", active, (s,_) => { s.SelectRealTownSet(1, option.Model, s.SelectedTownSet(1).QuarterTurns); s.BlockBookDirty = true; }, 17);
        g.DrawImage(RealSetPreview(option.Model, 88, 62), x + 4, y + 6, 88, 62);
        RecipeText(g, option.Name, x + 96, y + 7, cellW - 108, 30, 17, true, false, active, true);
        RecipeText(g, $"{option.SetNumber} · {option.Year} · {option.Group} · {RealSetPartCount(option.Model)} onderdelen", x + 96, y + 42, cellW - 108, 26, 13, false, true, false, true);
    }
    if (options.Length == 0) RecipeText(g, "Geen sets gevonden. Wis je zoekopdracht.", 48, 454, w - 96, 70, 20);
    // Paging callbacks look up the view state for the simulation they receive, not the captured
    // view; the upper bound uses the page count from the frame in which the button was drawn.
    DrawButton(g, 32, 706, 160, 44, "← Vorige", false, (s, _) => { var v = BuildBookViews.GetOrCreateValue(s); v.ModelPage = Math.Max(0, v.ModelPage - 1); s.BlockBookDirty = true; }, 17);
    DrawButton(g, w - 192, 706, 160, 44, "Volgende →", false, (s, _) => { var v = BuildBookViews.GetOrCreateValue(s); v.ModelPage = Math.Min(pages - 1, v.ModelPage + 1); s.BlockBookDirty = true; }, 17);
    RecipeText(g, $"{options.Length} van {BrickRealTownSetCatalog.All.Count} echte sets (2021–2025) · blad {view.ModelPage + 1}/{pages}", 216, 713, w - 432, 32, 17, false, true, false, true);
    RecipeText(g, "Richt op een vrije vlakke plek · de set staat achter het punt waar je op richt · Ctrl+Z: hele set weg", 34, 773, w - 68, 50, 16);
}

/// <summary>
/// Builds the build book screen: it sets the shared UI state and image size, draws the header,
/// group tabs and search, fills the body for the chosen group, and returns the bytes EindInfoScherm
/// makes from the bitmap. outW and outH just echo w and h.
/// </summary>
private static byte[] BuildPartPrefabBookImage(Simulation sim, int w, int h,out int outW,out int outH)
{
    outW=w; outH=h;
    _uiHighContrast = sim.HighContrastUi;
    _infoButtons.Clear();
    _knopDoel=_infoButtons; // bouw-toolbox: dezelfde knoppen gebruiken
    _infoImgW=w; _infoImgH=h;
    // The bitmap is disposed when the method returns, after EindInfoScherm has used it.
    using var image = new Bitmap(w, h, PixelFormat.Format32bppArgb);
    using var g = Graphics.FromImage(image);
    PanelBackground(g, w, h);
    var view = BuildBookViews.GetOrCreateValue(sim);
    var selection = sim.SelectedBrickPrefab(1);
    RecipeText(g, "Bouwboek · complete bouwmodellen", 32, 20, w - 360, 48, 29, true, false, true);
    RecipeText(g, "Plaats een heel model van bewerkbare, echte onderdelen. Gebouwen in de wereld vind je bij Ontdek de wereld.", 34, 72, w - 68, 30, 15);
    DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s,_) => UiRouter.BackActive(s), 18);
    DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s,_) => UiRouter.ResumeGameplay(s), 18);
    DrawBuildBookModes(g, sim, w);
    // Tabs are "Alles" first, then each distinct prefab group in catalogue order, then "Echte
    // sets" last; a stored group missing from this list falls back to "Alles".
    var groups = new[] { "Alles" }.Concat(BrickPartPrefabCatalog.All.Select(p => p.Group).Distinct()).Append("Echte sets").ToArray();
    if (!groups.Contains(view.ModelGroup)) view.ModelGroup = "Alles";
    for (int i = 0; i < groups.Length; i++)
    {
        var group = groups[i];
        // Picking a tab also resets the page to 0.
        DrawButton(g, 32 + i * 210, 160, 198, 36, group, view.ModelGroup == group, (s,_) => { var v = BuildBookViews.GetOrCreateValue(s); v.ModelGroup = group; v.ModelPage = 0; s.BlockBookDirty = true; }, 16);
    }
    DrawBuildBookSearch(g, sim, w, 208);
    // The real-set tab draws its own body and returns early, so the prefab panel and grid below
    // are skipped.
    if (view.ModelGroup == "Echte sets")
    {
        DrawRealSetBook(g, sim, w, view);
        return EindInfoScherm(ScreenId.BlockBook, image, w, h);
    }
    var prefab = BrickPartPrefabCatalog.Find(selection.Id);
    HudPanel(g, 32, 260, w - 64, 150, HudAccent, 12);
    if (prefab != null)
    {
        g.DrawImage(BuildModelPreview(prefab), 44, 278, 160, 112);
        RecipeText(g, prefab.Name, 216, 270, w - 454, 34, 22, true, false, true);
        RecipeText(g, $"{prefab.PartCount} onderdelen · {selection.WidthStuds} × {selection.DepthStuds} noppen · {selection.QuarterTurns * 90}°", 216, 308, w - 454, 30, 16);
        RecipeText(g, prefab.Description, 216, 344, w - 454, 52, 15);
        DrawButton(g, w - 226, 278, 182, 44, "↻ Draai model", false, (s,_) => { s.RotateBrickPrefab(1); s.BlockBookDirty = true; }, 16);
        DrawButton(g, w - 226, 334, 182, 44, "Bouwen →", true, (s,_) => UiRouter.ResumeGameplay(s), 17);
    }
    else RecipeText(g, "Kies een bouwmodel hieronder. Alle onderdelen blijven na plaatsing apart bewerkbaar.", 48, 286, w - 96, 90, 20);
    // Models are filtered by group unless "Alles" is chosen. The searched fields include the
    // footprint in both orders, so a 4×2 model's text holds both "4x2" and "2x4".
    var models = BrickPartPrefabCatalog.All.Where(p =>
        (view.ModelGroup == "Alles" || p.Group == view.ModelGroup) &&
        BuildBookSearch.Matches(view.Query, p.Id, p.Name, p.Group, p.Description, $"{p.WidthStuds}x{p.DepthStuds} {p.DepthStuds}x{p.WidthStuds}")).ToArray();
    int pages = Math.Max(1, (models.Length + 9 - 1) / 9);
    view.ModelPage = Math.Clamp(view.ModelPage, 0, pages - 1);
    int cellW = (w - 88) / 3;
    for (int i = 0; i < 9 && view.ModelPage * 9 + i < models.Length; i++)
    {
        var model = models[view.ModelPage * 9 + i];
        int x = 32 + i % 3 * (cellW + 12), y = 424 + i / 3 * 88;
        bool active = model.Id == selection.Id;
        // Choosing a model keeps the current quarter turns.
        DrawButton(g, x, y, cellW, 80, "", active, (s,_) => { s.SelectBrickPrefab(1, model.Id, s.SelectedBrickPrefab(1).QuarterTurns); s.BlockBookDirty = true; }, 17);
        g.DrawImage(BuildModelPreview(model), x + 4, y + 6, 88, 62);
        RecipeText(g, model.Name, x + 96, y + 7, cellW - 108, 30, 17, true, false, active, true);
        RecipeText(g, $"{model.Group} · {model.PartCount} onderdelen", x + 96, y + 42, cellW - 108, 26, 13, false, true, false, true);
    }
    if (models.Length == 0) RecipeText(g, "Geen bouwmodellen gevonden. Wis je zoekopdracht of kies Alles.", 48, 454, w - 96, 70, 20);
    // The same paging rules apply as in the real-set book, but the bounds come from the filtered
    // model count.
    DrawButton(g, 32, 706, 160, 44, "← Vorige", false, (s, _) => { var v = BuildBookViews.GetOrCreateValue(s); v.ModelPage = Math.Max(0, v.ModelPage - 1); s.BlockBookDirty = true; }, 17);
    DrawButton(g, w - 192, 706, 160, 44, "Volgende →", false, (s, _) => { var v = BuildBookViews.GetOrCreateValue(s); v.ModelPage = Math.Min(pages - 1, v.ModelPage + 1); s.BlockBookDirty = true; }, 17);
    RecipeText(g, $"{models.Length} van {BrickPartPrefabCatalog.All.Count} bouwmodellen · blad {view.ModelPage + 1}/{pages}", 216, 713, w - 432, 32, 17, false, true, false, true);
    RecipeText(g, "Richt op een vlakke bouwplek · groen: past · rood: kies een andere plek · Ctrl+Z: heel model ongedaan", 34, 773, w - 68, 50, 16);
    return EindInfoScherm(ScreenId.BlockBook, image, w, h);
}
    /* @@FUNCRAFT_BUILD_BOOK_END@@ */
}
}
