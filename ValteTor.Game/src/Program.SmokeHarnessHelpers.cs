/*
 * Shared helpers for the smoke harness. They tally pass/fail checks into text reports, compare
 * RGBA captures pixel by pixel, render and save frames, and check that text drawn into a HUD or
 * chest image still reads once it is on screen. Most helpers take a ref scope struct that carries
 * the simulation, renderer, surface, frame size, output folder and check callback, so callers must
 * fill that scope before use. The memory-walk helpers estimate each type's field layout, cache it
 * per type, and push reference-typed field values onto a shared stack with an owner label.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Increments checks on every call and failures only when ok is false, then appends a "name:
    /// OK" or "name: FAIL" line to the report; the overloads for the other tally types behave the
    /// same way.
    /// </summary>
    static void TallyCheck(bool ok, string name, ref FigureActionsTally a)
    {
        a.checks++; if (!ok) a.failures++;
        a.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
    }
    static string JoinCounts(System.Collections.Generic.IEnumerable<int> counts) => string.Join(",", counts);
    /// <summary>
    /// Sums the absolute R, G and B differences at byte offset p and ignores alpha. For example,
    /// (100,100,100) against (115,115,115) sums to 45, which is over 40 and so counts as different.
    /// </summary>
    static bool PixelsDiffer(byte[] a, byte[] b, int p) => Math.Abs(a[p] - b[p]) + Math.Abs(a[p + 1] - b[p + 1]) + Math.Abs(a[p + 2] - b[p + 2]) > 40;
    /// <summary>
    /// Counts pixels where at least one frame differs from the empty background and the two frames
    /// also differ from each other, so pixels that are background in both frames are ignored. The
    /// loop runs over the length of a, so b and empty must be at least that long.
    /// </summary>
    static int ChangedActorPixels(byte[] a, byte[] b, byte[] empty)
    {
        var c = 0;
        for (var i = 0; i < a.Length; i += 4)
            if ((PixelsDiffer(a, empty, i) || PixelsDiffer(b, empty, i)) && PixelsDiffer(a, b, i)) c++;
        return c;
    }
    static float LargestVertexMove(System.Numerics.Vector3[] before, System.Numerics.Vector3[] after)
        => System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Zip(before, after, System.Numerics.Vector3.Distance), 0).Max();
    static void SaveFigureActionMontage(System.Collections.Generic.IReadOnlyList<(int Item, int Axis, string Action, string File, System.Drawing.Rectangle Focus)> tiles, string path, bool flight)
    {
        // Each cell is 360x265 and sits below a 55-pixel title band. Flight mode uses a fixed 4x2
        // grid; otherwise there are 3 columns and (count+2)/3 rows, which rounds up, so 7 tiles
        // give 3 rows.
        var columns = flight ? 4 : 3; var rows = flight ? 2 : (tiles.Count + 2) / 3;
        using var montage = new System.Drawing.Bitmap(columns * 360, rows * 265 + 55);
        using var g = System.Drawing.Graphics.FromImage(montage);
        g.Clear(System.Drawing.Color.FromArgb(21, 27, 43));
        using var title = new System.Drawing.Font("Segoe UI", 20, System.Drawing.FontStyle.Bold); using var label = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold);
        g.DrawString(flight ? "Buzz · de hele vliegshow" : "Figuren · hun drie acties", title, System.Drawing.Brushes.White, 16, 10);
        for (var i = 0; i < tiles.Count; i++)
        {
            var tile = tiles[i]; var focus = tile.Focus;
            // The crop is the union of the focus boxes of every tile with the same Item, so all of
            // one figure's actions are cropped and scaled alike.
            foreach (var other in System.Linq.Enumerable.Where(tiles, other => other.Item == tile.Item)) focus = System.Drawing.Rectangle.Union(focus, other.Focus);
            using var image = System.Drawing.Image.FromFile(tile.File);
            focus = System.Drawing.Rectangle.Intersect(focus, new System.Drawing.Rectangle(0, 0, image.Width, image.Height));
            var x = i % columns * 360; var y = 55 + i / columns * 265;
            // Fits the crop into 348x210 and keeps its aspect ratio, which leaves room for the
            // labels at y+215 and y+237. For example, a 600x300 crop gets scale min(0.58, 0.7) =
            // 0.58, drawn at 348x174 and centred 6 pixels into the cell.
            var scale = Math.Min(348f / focus.Width, 210f / focus.Height);
            g.DrawImage(image, new System.Drawing.RectangleF(x + (360 - focus.Width * scale) / 2, y, focus.Width * scale, focus.Height * scale), focus, System.Drawing.GraphicsUnit.Pixel);
            // Outside flight mode, the first label is the figure name indexed by Item plus the
            // 1-based axis, and the action goes on a second line below it.
            g.DrawString(flight ? tile.Action : global::ValteTor.Core.Models.WorldFigureNames[tile.Item] + " · " + (tile.Axis + 1), label, System.Drawing.Brushes.White, x + 10, y + 215);
            if (!flight) g.DrawString(tile.Action, label, System.Drawing.Brushes.LightSkyBlue, x + 10, y + 237);
        }
        montage.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
    static void TallyCheck(bool ok, string name, ref FigureSeriesTally a)
    {
        a.checks++; if (!ok) a.failures++;
        a.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
    }
    static bool PixelChanged(byte[] a, byte[] b, int pixel) => Math.Abs(a[pixel] - b[pixel]) + Math.Abs(a[pixel + 1] - b[pixel + 1]) + Math.Abs(a[pixel + 2] - b[pixel + 2]) > 40;
    static void TallyCheck(bool ok, string name, ref FiguresRenderTally a)
    {
        a.checks++; if (!ok) a.failures++;
        a.report.AppendLine(name + ": " + (ok ? "OK" : "FAIL"));
    }
    /// <summary>
    /// Adding the four values gives a single finiteness test, because a NaN or infinity in any of
    /// them spreads into the sum. The rectangle must also have positive width and height and lie
    /// wholly within [-1, 1].
    /// </summary>
    static bool NdcRectOnScreen((float L, float B, float R, float T) r) =>
        float.IsFinite(r.L + r.B + r.R + r.T) && r.R > r.L && r.T > r.B && r.L >= -1 && r.B >= -1 && r.R <= 1 && r.T <= 1;
    /// <summary>
    /// Invariant culture makes '.' the decimal separator whatever the machine locale is.
    /// </summary>
    static float ParseInvariantFloat(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Advances the simulation count times in fixed 1/30 s steps with the same input on every step.
    /// </summary>
    static void StepFrames(int count, FrameInput input, ref FlightLookScope a) { for (var i = 0; i < count; i++) a.sim.Update(input, 1f / 30f); }
    internal static void PointCameraAt(ref global::ValteTor.Core.Camera camera, System.Numerics.Vector3 eye, System.Numerics.Vector3 target)
    {
        // Yaw of 0 looks along +Z. For eye (0,0,0) and target (1,1,0), yaw is atan2(1,0) = π/2 and
        // pitch is atan2(1,1) = π/4; if target equals eye, both atan2 calls return 0.
        camera.Eye = eye; var d = target - eye; camera.Yaw = MathF.Atan2(d.X, d.Z); camera.Pitch = MathF.Atan2(d.Y, new System.Numerics.Vector2(d.X, d.Z).Length());
    }
    static int CountRegionChanges(byte[] before, byte[] after, System.Drawing.Rectangle region, ref FruitSceneProfile a)
    {
        var count = 0;
        for (var y = region.Top; y < region.Bottom; y++) for (var x = region.Left; x < region.Right; x++)
        { var p = (y * a.profile.Item2 + x) * 4; if (Math.Abs(before[p] - after[p]) + Math.Abs(before[p + 1] - after[p + 1]) + Math.Abs(before[p + 2] - after[p + 2]) > 60) count++; }
        return count;
    }
    static void FruitWorkflowCheck(bool pass, string label, ref FruitWorkflowFrame a)
    {
        // Prefixes each label with the profile and "fruit-workflow" so results from different
        // profiles stay apart in the report.
        a.check(pass, $"{a.profile}/fruit-workflow/{label}");
    }
    /// <summary>Points the given local player's camera at a point and updates its block target.</summary>
    static void AimLocalPlayerAt(System.Numerics.Vector3 point, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(1)] int slot, ref FruitWorkflowFrame a)
    {
        // Slot 2 selects the second local player, and any other value selects the first.
        var player = slot == 2 ? a.sim.Player2 : a.sim.Player;
        // Starts from a fresh default camera with a 30-unit far plane at the player's eye, so no
        // earlier camera state carries over.
        var c = Camera.Default; c.Far = 30f; c.Eye = player.Eye;
        var d = point - c.Eye; c.Yaw = MathF.Atan2(d.X, d.Z); c.Pitch = MathF.Atan2(d.Y, new System.Numerics.Vector2(d.X, d.Z).Length());
        // Casts along the new camera's forward direction, up to the simulation's reach. The camera
        // and the hit are stored together so the block target always matches the view.
        var hit = VoxelRay.Cast(a.sim.World, player.Eye, c.Forward, a.sim.Reach);
        if (slot == 2) { a.sim.Camera2 = c; a.sim.Target2 = hit; }
        else { a.sim.Camera = c; a.sim.Target = hit; }
    }
    /// <summary>
    /// Checks that text in the source image shows up on screen by sampling every second pixel of
    /// the region. Only strong pixels count: alpha of at least 220 and a brightest channel of at
    /// least 205.
    /// </summary>
    static bool TextReadableOnScreen(byte[] pixels, byte[] source, int iw, int ih, (float L, float B, float R, float T) rect, System.Drawing.Rectangle region, ref FruitWorkflowFrame a)
    {
        var strong = 0; var match = 0;
        for (var y = region.Top; y < region.Bottom; y += 2) for (var x = region.Left; x < region.Right; x += 2)
        {
            var p = (y * iw + x) * 4;
            if (source[p + 3] < 220 || Math.Max(source[p], Math.Max(source[p + 1], source[p + 2])) < 205) continue;
            strong++;
            // Maps the source pixel centre through the NDC rectangle into screen pixels: x =
            // (L+1)·W/2 + (x+0.5)·(R−L)·W/(2·iw). The y formula starts from 1−T because NDC +1 is
            // the top of the screen while pixel rows grow downward.
            var ox = (int)((rect.L + 1) * a.width * .5f + (x + .5f) * (rect.R - rect.L) * a.width / (2f * iw));
            var oy = (int)((1 - rect.T) * a.height * .5f + (y + .5f) * (rect.T - rect.B) * a.height / (2f * ih));
            var ok = false;
            // Searches a 5x5 neighbourhood for a screen pixel whose R, G and B are each within 55
            // of the source. The break only leaves the dx loop, so the !ok test is what stops the
            // dy loop.
            for (var dy = -2; dy <= 2 && !ok; dy++) for (var dx = -2; dx <= 2; dx++)
            {
                var px = ox + dx; var py = oy + dy; if (px < 0 || px >= a.width || py < 0 || py >= a.height) continue;
                var ro = (py * a.width + px) * 4;
                if (System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, 3), c => Math.Abs(source[p + c] - pixels[ro + c]) <= 55)) { ok = true; break; }
            }
            if (ok) match++;
        }
        // Needs more than 25 strong samples, and at least 75% of them matched; for example, 40
        // strong samples need 30 matches.
        return strong > 25 && match >= strong * .75f;
    }
    /// <summary>Renders the current view with the chest GUI or the held-item HUD, saves it and checks that it is readable.</summary>
    static byte[] CaptureFruitWorkflowFrame(string name, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(false)] bool storage, ref FruitWorkflowFrame a)
    {
        // Build the chest GUI first, then the native HUD and hint.
        byte[]? chest = null; int cw = 0, ch = 0;
        if (storage)
        {
            // The chest image is built at a width of 1100 and ChestHeight(), the same size
            // RefreshChestButtons uses.
            chest = BuildChestImage(a.sim, 1100, ChestHeight(), out cw, out ch);
            a.renderer.SetChestImage(chest, cw, ch);
        }
        var hud = BuildPlayerSelectedItemHudImage(a.sim, a.sim.Selected, a.sim.HotbarIndex, 1, out var hw, out var hh);
        a.renderer.SetSelectedItemImage(1, hud, hw, hh);
        // The hint image is 900x80 with empty main text and the cake and fruit context labels for
        // local 1. InteractHint is then cleared so that no hint text is left on the simulation.
        var hint = BuildInteractHintImage("", 900, 80, out var tw, out var th, false, false, null, null, null, CakeContextHintLabel(a.sim, 1), FruitContextHintLabel(a.sim, 1));
        a.renderer.SetInteractHintImage(hint, tw, th); a.sim.InteractHint = "";
        // The far plane and the prewarm radius are both 30, so the prewarm covers the visible
        // range.
        a.sim.Camera.Far = 30f;
        a.renderer.Prewarm(a.sim.World, a.sim.Camera.Eye, 30f);
        // The pass runs twice with cloud time pinned to 40 each time, and only the surface after
        // the second pass is captured. The modal overlay is drawn only with two or more local
        // players and an active screen.
        for (var i = 0; i < 2; i++) { a.renderer.SetCloudTimeForHarness(40f); a.renderer.RenderPass(a.surface, a.sim, true, 0, 0, a.width, a.height, true, true, 1); if (a.sim.LocalPlayers >= 2 && UiRouter.Active(a.sim) != ScreenId.None) a.renderer.RenderModalOverlay(a.surface, a.sim); }
        var captured = a.surface.Capture();
        SaveRgbaAsPng(captured, a.width, a.height, Path.Combine(a.folder, "workflow-" + name + ".png"));
        if (storage)
        {
            var panel = MenuScreenBounds(ScreenId.Chest, cw, ch, a.width, a.height);
            // The chest panel, placed on screen, must lie wholly within the frame.
            FruitWorkflowCheck(panel.Left >= 0 && panel.Top >= 0 && panel.Right <= a.width && panel.Bottom <= a.height, name + "/panel-fits-monitor", ref a);
            var rect = CenterRect(cw, ch, a.width, a.height);
            // This tuple is in the same order as TextReadableOnScreen's (L, B, R, T) parameter, so
            // CenterRect must already be giving normalized device coordinates.
            var spatial = (rect.Left, rect.Top, rect.Right, rect.Bottom);
            // The intro and status rows.
            FruitWorkflowCheck(TextReadableOnScreen(captured, chest!, cw, ch, spatial, new System.Drawing.Rectangle(32, 20, cw - 64, 100), ref a), name + "/header-and-instructions-readable", ref a);
            // Checks the status row, which starts at y 526 of the chest image.
            FruitWorkflowCheck(TextReadableOnScreen(captured, chest!, cw, ch, spatial, new System.Drawing.Rectangle(34, 526, cw - 68, 60), ref a), name + "/current-status-readable", ref a);
            // For each chest button, checks that the button fits inside the chest image and that
            // its label text reads on screen; the rectangle is shrunk by 9 pixels horizontally and
            // 8 vertically to leave out the button border.
            foreach (var b in _chestButtons!)
            {
                FruitWorkflowCheck(b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= cw && b.Rect.Bottom <= ch, name + "/action-fits/" + b.Label, ref a);
                FruitWorkflowCheck(TextReadableOnScreen(captured, chest!, cw, ch, spatial, System.Drawing.Rectangle.Inflate(b.Rect, -9, -8), ref a), name + "/action-and-reason-readable/" + b.Label, ref a);
            }
        }
        else if (a.sim.HasCarriedCake(1))
        {
            // The renderer's last hand state must show the simulation's carried cake block,
            // depth-isolated and with more than 36 vertices.
            FruitWorkflowCheck(a.renderer.LastHandCakeBlock == a.sim.CakeCarryBlockForLocal(1) && a.renderer.LastHandCakeVertices > 36 && a.renderer.LastHandDepthIsolated, name + "/exact-solid-cake-in-hand", ref a);
            FruitWorkflowCheck(TextReadableOnScreen(captured, hud, hw, hh, WorldRenderer.SelectedItemHudRect(hw, hh, a.width, a.height), new System.Drawing.Rectangle(14, 30, hw - 28, 64), ref a), name + "/carried-cake-and-place-key-readable", ref a);
        }
        return captured;
    }
    static void RefreshChestButtons(ref FruitWorkflowFrame a)
    {
        // Builds the chest image at the capture size and throws the image and sizes away, so the
        // call matters only for its side effects on shared state.
        _ = BuildChestImage(a.sim, 1100, ChestHeight(), out var chestWidth, out var chestHeight);
    }

    static bool ClickRegisteredButton(string label, ref FruitWorkflowFrame a)
    {
        // Use the exact registered handler and production screen hit-test.
        var registered = PickActiveScreenButtons(a.sim, out var registeredButtons, out var screenWidth, out var screenHeight) ? registeredButtons.FirstOrDefault(b => b.Label == label) : null;
        FruitWorkflowCheck(registered != null, "registered/" + label, ref a);
        if (registered == null) return false;
        var panel = MenuScreenBounds(UiRouter.Active(a.sim), screenWidth, screenHeight, a.width, a.height);
        // Scales the button centre from screen-image coordinates into panel pixels, widening to
        // long so the product cannot overflow int. For example, a button with left 100 and width
        // 200 has its centre at 200; with screenWidth 1100 and a panel at left 50 with width 550,
        // px = 50 + 200·550/1100 = 150.
        var px = panel.Left + (int)((long)(registered.Rect.Left + registered.Rect.Width / 2) * panel.Width / screenWidth);
        var py = panel.Top + (int)((long)(registered.Rect.Top + registered.Rect.Height / 2) * panel.Height / screenHeight);
        // Maps that point back through the real overlay mapping and hit-tests it, so the check
        // passes only when the round trip lands on the very same button object.
        var clicked = MenuPointToOverlay(a.sim, px, py, screenWidth, screenHeight, a.width, a.height, out var ox, out var oy)
                      ? registeredButtons.FirstOrDefault(b => b.Rect.Contains(ox, oy)) : null;
        FruitWorkflowCheck(ReferenceEquals(clicked, registered), "actual-screen-hitbox/" + label, ref a);
        UiRouter.InvokeButton(a.sim, a.settings, clicked);
        // Returns true only when a button was hit and that button has an OnClick handler.
        return clicked?.OnClick != null;
    }
    static FruitBakeryWorkflow CurrentFruitBakeryWorkflow(ref FruitWorkflowFrame a) => a.sim.GetFruitBakeryWorkflow(208, 41, 208, a.sim.FruitStorageLocalSlot);
    /// <summary>Steps paused frames with gameplay keys suppressed and advances the fruit storage by the menu clock.</summary>
    static void StepPausedMenuFrames(int frames, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(false)] bool explicitPause, ref FruitWorkflowFrame a)
    {
        for (var i = 0; i < frames; i++)
        {
            // Forward, place and jump are pressed and then passed through SuppressGameplayKeys, so
            // these frames exercise the key suppression.
            var input = new FrameInput { HotbarSet = -1, MoveF = 1, Place = true, Jump = true };
            UiRouter.SuppressGameplayKeys(ref input);
            a.sim.Update(input, GameFramePolicy.SimulationDelta(1f / 60f, true, false));
            // Fruit storage advances by its own menu delta, which depends on explicitPause and on
            // whether the storage is open, apart from the simulation delta.
            a.sim.AdvancePausedFruitStorage(GameFramePolicy.BakeryMenuDelta(1f / 60f, true, explicitPause, a.sim.FruitStorageOpen, false));
        }
    }
    static void WriteImportedTrainReceipt(ref ImportedTrainReceipt a)
    {
        // Overwrites receipt.json on every call. Status is "running" until complete is set, then
        // "pass" only when there are no failures.
        File.WriteAllText(Path.Combine(a.directory, "receipt.json"), JsonSerializer.Serialize(new
        {
            status = a.complete ? (a.failures.Count == 0 ? "pass" : "fail") : "running",
            scope = "Actual Parts/layout9+Planetary; supported station observer; normal X/C input; production native CAD renderer",
            limitations = "Observer positioning does not prove a complete walking route or hardware FPS. Pose hashes describe authoritative car transforms and the fixed source rail/platform complement.",
            reviewNotes = "Review the production PNGs for a clear view of the actual train exterior. Authentic opaque cab walls may hide the correctly submitted rider; those LOS hits remain diagnostic.",
            convertedModels = RealTownPack.Shared.Models.Count,
            subjects = a.subjects,
            evidence = a.evidence,
            failures = a.failures
        }, a.json));
    }
    static void AddImportedTrainFixedSource(string id, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] System.Collections.Generic.HashSet<int>? skip, ref ImportedTrainFixedSourceScan a)
    {
        // Returns without adding anything when no building uses this model or the pack has no such
        // model.
        var source = System.Array.FindIndex(BrickRealTownPlan.Buildings, p => p.Model == id);
        if (source < 0 || !a.pack.Models.TryGetValue(id, out var model)) return;
        var figures = new System.Collections.Generic.HashSet<int>();
        // Gathers every instance index used by a figure: its torso, rest markers and joint
        // instances.
        foreach (var figure in model.Figures ?? System.Array.Empty<RealTownPack.Figure>())
        {
            figures.Add(figure.Torso);
            foreach (var marker in figure.Rest) figures.Add(marker);
            foreach (var joint in figure.Joints) foreach (var marker in joint.Instances) figures.Add(marker);
        }
        // Keeps the instance indices that are neither in skip nor used by a figure, and adds an
        // entry only when at least one index is left.
        var kept = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, model.Instances.Length),
            i => (skip == null || !skip.Contains(i)) && !figures.Contains(i)));
        if (kept.Length > 0) a.result.Add(new ImportedTrainSmokeFixedSource(id, source, kept));
    }
    /// <summary>
    /// One 64-bit FNV-1a step: XOR, then multiply by the FNV prime, wrapping in unchecked
    /// arithmetic.
    /// </summary>
    static void FnvMix(ref ulong h, uint value) { unchecked { h = (h ^ value) * 1099511628211UL; } }
    /// <summary>
    /// Hashes the exact bit pattern, so 0 and -0 mix in differently.
    /// </summary>
    static void FnvMixFloatBits(ref ulong h, float value) => FnvMix(ref h, BitConverter.SingleToUInt32Bits(value));
    static void HeldPreviewCheck(bool passed, string label, ref HeldPreviewScope a) => a.check(passed, a.profile + "/held-preview/" + label);

    static byte[] RenderHeldPreviewFrame(bool hand, ref HeldPreviewScope a)
    {
        a.renderer.ShowFirstPersonHand = hand;
        // Fixes the time of day and clears the hint, so frames with and without the hand differ
        // mainly in the hand itself.
        a.sim.Time.Day = .77f;
        a.sim.InteractHint = "";
        a.renderer.Prewarm(a.sim.World, a.sim.Camera.Eye, 30f);
        for (var i = 0; i < 2; i++) { a.renderer.SetCloudTimeForHarness(40f); a.renderer.RenderPass(a.surface, a.sim, true, 0, 0, a.width, a.height, true, true, 1); }
        return a.surface.Capture();
    }

    static bool HeldNameReadable(byte[] pixels, byte[] source, int iw, int ih, ref HeldPreviewScope a)
    {
        (float Left, float Bottom, float Right, float Top) hud = WorldRenderer.SelectedItemHudRect(iw, ih, a.width, a.height);
        var strong = 0; var matched = 0;
        // A crafted selection reads the band at (14,30) that is 35 pixels tall; otherwise it reads
        // the fixed band at (192,86) of size 315x28.
        var band = a.sim.SelectedCraftedId >= 0 ? new System.Drawing.Rectangle(14, 30, iw - 28, 35) :
            new System.Drawing.Rectangle(192, 86, 315, 28);
        for (var y = band.Top; y < band.Bottom; y += 2) for (var x = band.Left; x < band.Right; x += 2)
        {
            var p = (y * iw + x) * 4;
            if (source[p + 3] < 220 || Math.Max(source[p], Math.Max(source[p + 1], source[p + 2])) < 205) continue;
            strong++;
            var ox = (int)((hud.Left + 1) * a.width * .5f + (x + .5f) * (hud.Right - hud.Left) * a.width / (2f * iw));
            var oy = (int)((1 - hud.Top) * a.height * .5f + (y + .5f) * (hud.Top - hud.Bottom) * a.height / (2f * ih));
            var ok = false;
            for (var dy = -2; dy <= 2 && !ok; dy++) for (var dx = -2; dx <= 2; dx++)
            {
                var px = ox + dx; var py = oy + dy; if (px < 0 || px >= a.width || py < 0 || py >= a.height) continue;
                var ro = (py * a.width + px) * 4;
                if (System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, 3), c => Math.Abs(source[p + c] - pixels[ro + c]) <= 55)) { ok = true; break; }
            }
            if (ok) matched++;
        }
        return strong > 25 && matched >= strong * .75f;
    }

    static int HandRegionChanges(byte[] before, byte[] after, ref HeldPreviewScope a)
    {
        var n = 0;
        // Scans the lower-right corner from 58% of the width and 45% of the height; at 1280x720
        // that is x ≥ 742 and y ≥ 324.
        for (var y = (int)(a.height * .45f); y < a.height; y++) for (var x = (int)(a.width * .58f); x < a.width; x++)
        {
            var p = (y * a.width + x) * 4;
            if (Math.Abs(before[p] - after[p]) + Math.Abs(before[p + 1] - after[p + 1]) + Math.Abs(before[p + 2] - after[p + 2]) > 60) n++;
        }
        return n;
    }

    static void CheckHeldPreview(string file, string expectedName, int expectedVertices, bool plan, ref HeldPreviewScope a)
    {
        // The HUD image must be set before rendering, because HeldNameReadable compares the
        // capture against this same image.
        var hotbar = BuildPlayerSelectedItemHudImage(a.sim, a.sim.Selected, a.sim.HotbarIndex, 1, out var hw, out var hh);
        a.renderer.SetSelectedItemImage(1, hotbar, hw, hh);
        // The render without the hand comes first; it serves as the baseline for HandRegionChanges
        // and checks that hiding the hand clears the hand metadata.
        var empty = RenderHeldPreviewFrame(false, ref a);
        HeldPreviewCheck(!a.renderer.LastHandDrawn && a.renderer.LastHandItemName == "" && a.renderer.LastHandItemVertices == 0, file + "/hidden-hand-clears-observation-metadata", ref a);
        var held = RenderHeldPreviewFrame(true, ref a);
        SaveRgbaAsPng(held, a.width, a.height, Path.Combine(a.folder, "held-" + file + ".png"));
        HeldPreviewCheck(a.renderer.LastHandDrawn && a.renderer.LastHandDepthIsolated && a.renderer.LastHandItemName == expectedName
            && a.renderer.LastHandItemVertices == expectedVertices && a.renderer.LastHandItemIsBuildPlan == plan, file + "/real-selection-name-and-model-match", ref a);
        HeldPreviewCheck(HandRegionChanges(empty, held, ref a) > 50, file + "/selected-object-really-visible-in-hand", ref a);
        HeldPreviewCheck(HeldNameReadable(held, hotbar, hw, hh, ref a), file + "/selected-name-readable-on-native-HUD", ref a);
        // The cache count is read after the held frame; a third identical render must leave it
        // unchanged and at no more than 250.
        var count = a.renderer.LastHandPreviewCacheCount;
        RenderHeldPreviewFrame(true, ref a);
        HeldPreviewCheck(a.renderer.LastHandPreviewCacheCount == count && count <= 250, file + "/repeated-frame-reuses-bounded-preview-cache", ref a);
    }
    static void RecordMachineCheck(bool ok, string name, ref MachineCheckTally a)
    {
        a.checks++; if (!ok) a.failures++;
        // Also writes each line to the console as it is recorded.
        var line = name + ": " + (ok ? "OK" : "FAIL"); a.report.AppendLine(line); Console.WriteLine(line);
    }
    // True for types from the game's own assemblies.
    static bool IsGameAssemblyType(Type type) { var n = type.Assembly.GetName().Name; return n != null && (n.StartsWith("ValteTor", StringComparison.Ordinal) || n == "FunCraft"); }
    /// <summary>
    /// Memoised per type in a.layouts. Walks the type and its base types up to object or ValueType,
    /// reading only instance fields declared at each level.
    /// </summary>
    static (int Size, System.Reflection.FieldInfo[] NodeFields) EstimatedFieldLayout(Type type, ref HeldMemoryWalk a)
    {
        if (a.layouts.TryGetValue(type, out var cached)) return cached;
        var size = 0; var nodes = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
        for (var current = type; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
            foreach (var field in current.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                // Pointers, byrefs and references each count as 4 bytes, and reference fields
                // become node fields. Marshal.SizeOf sizes char and bool by their marshalled
                // forms, so they are mapped to short and byte to get 2 and 1.
                var ft = field.FieldType; if (ft.IsPointer || ft.IsByRef) size += 4; else if (!ft.IsValueType) { size += 4; nodes.Add(field); }
                else { (int Size, System.Reflection.FieldInfo[] NodeFields) child = ft.IsPrimitive || ft.IsEnum ? (System.Runtime.InteropServices.Marshal.SizeOf(ft.IsEnum ? Enum.GetUnderlyingType(ft) : ft == typeof(char) ? typeof(short) : ft == typeof(bool) ? typeof(byte) : ft), System.Array.Empty<System.Reflection.FieldInfo>()) : EstimatedFieldLayout(ft, ref a); size += child.Size; if (child.NodeFields.Length > 0) nodes.Add(field); }
            }
        return a.layouts[type] = (size, nodes.ToArray());
    }
    /// <summary>
    /// Reads each node field and skips any whose read throws. Struct values are walked in place
    /// under the same owner, while reference values are pushed onto the stack with their label.
    /// </summary>
    static void PushReferenceFields(object value, string owner, ref HeldMemoryWalk a)
    {
        HeldMemoryOwner item; item.owner = owner; item.type = value.GetType();
        foreach (var field in EstimatedFieldLayout(item.type, ref a).NodeFields)
        {
            object? child; try { child = field.GetValue(value); } catch { continue; }
            if (child != null) { if (field.FieldType.IsValueType) PushReferenceFields(child, item.owner, ref a); else a.stack.Push((child, OwnerLabel(field, ref item))); }
        }
    }
    /// <summary>
    /// Non-game types and value types keep the incoming owner label, and a game reference type
    /// labels its field as Type.Field, so memory is charged to the nearest game class field.
    /// </summary>
    static string OwnerLabel(System.Reflection.FieldInfo field, ref HeldMemoryOwner a) => !IsGameAssemblyType(a.type) || a.type.IsValueType ? a.owner : a.type.Name + "." + field.Name;
    /// <summary>
    /// HotbarSet is -1 as in the paused-menu input, and every other field keeps its default.
    /// </summary>
    static FrameInput NeutralInput() => new() { HotbarSet = -1 };
    /// <summary>
    /// Local 2 selects the second player or camera, and any other value selects the first.
    /// </summary>
    static ValteTor.Core.Player LocalPlayerOf(Simulation world, int local) => local == 2 ? world.Player2 : world.Player;
    static Camera CameraOfLocal(Simulation world, int local) => local == 2 ? world.Camera2 : world.Camera;
    static void SetCameraOfLocal(Simulation world, int local, Camera camera) { if (local == 2) world.Camera2 = camera; else world.Camera = camera; }
    static void RespawnLocalPlayer(Simulation world, int local, System.Numerics.Vector3 feet, bool flying = false)
    {
        // Spawns the player at the given feet position and sets its flying flag. It then installs
        // a fresh camera at the player's eye with zero yaw and pitch and an 85-unit far plane.
        LocalPlayerOf(world, local).Spawn(feet); LocalPlayerOf(world, local).Flying = flying; var c = Camera.Default; c.Eye = LocalPlayerOf(world, local).Eye; c.Yaw = c.Pitch = 0f; c.Far = 85f; SetCameraOfLocal(world, local, c);
    }
}
