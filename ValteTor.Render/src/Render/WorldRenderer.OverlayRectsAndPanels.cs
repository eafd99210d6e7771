/*
 * Lays out the renderer's 2D HUD panels and full-screen overlays in normalized device coordinates
 * (y up), maps mouse pixels (y down) back into overlay image pixels, and issues the Direct3D 11
 * draws for those overlays and a 3D character preview. All sizing reads static scale state:
 * SetUiViewportContext stores display and presentation scale, which feed UiCanvasScale and
 * EffectiveUiScale, so layouts and hit tests use whatever values it last stored. A hit test
 * matches a drawn panel only when it is given the same image and viewport sizes as the draw. The
 * draw methods share the _hudScratch list and _hudVb buffer, and they rebind the atlas texture to
 * slot 0 after showing a panel texture. Further helpers classify names and points of interest into
 * minimap marker kinds and decide when the minimap cache is rebuilt.
 */
using System;
using System.Drawing;
using System.Linq;
using Vortice.Direct3D11;
using D3D = Vortice.Direct3D;
using ValteTor.Core;
using System.Numerics;

namespace ValteTor.Render;

public sealed partial class WorldRenderer : IDisposable
{
    /// <summary>
    /// Maps a mouse pixel into the pixel grid of a centered overlay sized by ComputeOverlayNdc,
    /// which is the sizing DrawOverlay uses. Example: screen 1920x1080 and image 960x540 at scale 1
    /// give NDC sizes 1.0 by 1.0, pixelW 960 and originX 480; mouseX 960 gives ox = 480*960/960 =
    /// 480. A point outside the image returns false with -1 outputs.
    /// </summary>
    public static bool ScreenToOverlay(int mouseX, int mouseY, int imgW, int imgH, int screenW, int screenH,
                                       out int ox, out int oy)
    {
        (float ndcX, float ndcY) = ComputeOverlayNdc(imgW, imgH, screenW, screenH);
        // NDC spans 2 units across the screen, so half the NDC size times the screen size gives
        // the size in pixels, truncated.
        int pixelW = (int)(screenW * ndcX * 0.5f);
        int pixelH = (int)(screenH * ndcY * 0.5f);
        int originX = (screenW - pixelW) / 2;
        int originY = (screenH - pixelH) / 2;
        // Right and bottom edges are exclusive. When pixelW or pixelH is 0, every point fails this
        // test, so the divisions below never divide by zero.
        if (mouseX < originX || mouseX >= originX + pixelW ||
            mouseY < originY || mouseY >= originY + pixelH) { ox = oy = -1; return false; }
        // The product is computed as long so a large offset times the image size cannot overflow
        // int before the division.
        ox = (int)((long)(mouseX - originX) * imgW / pixelW);
        oy = (int)((long)(mouseY - originY) * imgH / pixelH);
        return true;
    }

    /// <summary>
    /// The rect is given by its bottom-left NDC corner plus its NDC size. Because screen y runs
    /// downward, the top pixel row comes from ndcY + ndcH. Example: ndcY -0.82, ndcH 0.2, screenH
    /// 1000 give top = (1 + 0.62) * 0.5 * 1000 = 810.
    /// </summary>
    public static bool ScreenToCornerOverlay(int mouseX, int mouseY, float ndcX, float ndcY,
                                             float ndcW, float ndcH, int imgW, int imgH,
                                             int screenW, int screenH, out int ox, out int oy)
    {
        int width = (int)(ndcW * 0.5f * screenW);
        int height = (int)(ndcH * 0.5f * screenH);
        int left = (int)((ndcX + 1f) * 0.5f * screenW);
        int top = (int)((1f - (ndcY + ndcH)) * 0.5f * screenH);
        // A zero or negative pixel size is rejected here, which also guards the divisions below.
        if (width <= 0 || height <= 0 || mouseX < left || mouseX >= left + width ||
            mouseY < top || mouseY >= top + height) { ox = oy = -1; return false; }
        ox = (int)((long)(mouseX - left) * imgW / width);
        oy = (int)((long)(mouseY - top) * imgH / height);
        return true;
    }

    /// <summary>
    /// Device and window scaling only; UiBaseScale and the user's UiScale are applied in
    /// EffectiveUiScale.
    /// </summary>
    public static float UiCanvasScale => UiDisplayScale * UiPresentationScale;
    /// <summary>
    /// A UiScale that is not finite or not above 0.05 falls back to 1, so a bad
    /// setting cannot shrink or break the UI.
    /// </summary>
    public static float EffectiveUiScale => UiBaseScale * (float.IsFinite(UiScale) && UiScale > 0.05f ? UiScale : 1f) * UiCanvasScale;

    /// <summary>
    /// Display scale is the largest of 1, dpi/96 and client height/1080. For example, 144 dpi at
    /// 1080 rows gives 1.5, and 96 dpi at 2160 rows gives 2. Presentation scale is the ratio of
    /// surface height to client height (client 1080 with surface 720 gives about 0.667), or 1 if
    /// any size is not positive.
    /// </summary>
    public static void SetUiViewportContext(int clientW, int clientH, int surfaceW, int surfaceH, int deviceDpi)
    {
        UiDisplayScale = MathF.Max(1f, MathF.Max(MathF.Max(1, deviceDpi) / 96f, MathF.Max(1, clientH) / 1080f));
        UiPresentationScale = clientW > 0 && clientH > 0 && surfaceW > 0 && surfaceH > 0
            ? (float)surfaceH / clientH
            : 1f;
    }

    /// <summary>
    /// The height in unscaled UI units, used for the layout breakpoints in CollectionHintHudRect
    /// and CompassStatusHudRect. UiScale is floored at 1 here, so a small UiScale never raises the
    /// logical height. Example: 2160 rows with canvas scale 2 and UiScale 1 give 1080.
    /// </summary>
    public static float LogicalUiHeight(int viewportHeight) =>
        Math.Max(0, viewportHeight) / (UiCanvasScale * Math.Max(1f, float.IsFinite(UiScale) ? UiScale : 1f));

    /// <summary>
    /// Returns the overlay's full NDC width and height. The effective scale is only ever reduced so
    /// the image fits within 98% of each screen side; Min keeps a width-driven reduction from being
    /// undone. Example: screen 1000x800 and image 1200x400 give scale 980/1200 ≈ 0.817, ndcX 1.96
    /// and ndcY ≈ 0.817.
    /// </summary>
    public static (float ndcX, float ndcY) ComputeOverlayNdc(int imgW, int imgH, int screenW, int screenH)
    {
        // Degenerate sizes give (1, 1), which is half the screen in each direction.
        if (screenW <= 0 || screenH <= 0 || imgW <= 0 || imgH <= 0) return (1f, 1f);
        float scale = EffectiveUiScale;
        float maxW = screenW * 0.98f;
        float maxH = screenH * 0.98f;
        if (imgW * scale > maxW) scale = maxW / imgW;
        if (imgH * scale > maxH) scale = MathF.Min(scale, maxH / imgH);
        float ndcX = imgW * scale / screenW * 2f;
        float ndcY = imgH * scale / screenH * 2f;
        return (ndcX, ndcY);
    }

    /// <summary>
    /// Same shrink-only fitting as ComputeOverlayNdc, but the caps are caller-chosen fractions of
    /// the screen. Degenerate input returns a fixed 0.4 by 0.2.
    /// </summary>
    public static (float ndcW, float ndcH) CornerNdc(int imgW, int imgH, int screenW, int screenH,
                                                     float maxFracW = 0.5f, float maxFracH = 0.5f)
    {
        if (screenW <= 0 || screenH <= 0 || imgW <= 0 || imgH <= 0) return (0.4f, 0.2f);
        float scale = EffectiveUiScale;
        float maxW = screenW * maxFracW;
        float maxH = screenH * maxFracH;
        if (imgW * scale > maxW) scale = maxW / imgW;
        if (imgH * scale > maxH) scale = MathF.Min(scale, maxH / imgH);
        return (imgW * scale / screenW * 2f, imgH * scale / screenH * 2f);
    }

    /// <summary>
    /// The rect is centered horizontally with its bottom fixed at -0.82, and its top is clamped to
    /// 0.98.
    /// </summary>
    public static (float x0, float y0, float x1, float y1) SelectedItemHudRect(
        int imgW, int imgH, int screenW, int screenH)
    {
        // Images 80 pixels tall or shorter get larger caps, 0.75 of the width and 0.19 of the
        // height, instead of 0.7 and 0.12.
        var (ndcW, ndcH) = imgH <= 80
            ? CornerNdc(imgW, imgH, screenW, screenH, maxFracW: 0.75f, maxFracH: 0.19f)
            : CornerNdc(imgW, imgH, screenW, screenH, maxFracW: 0.7f, maxFracH: 0.12f);
        return (-ndcW * 0.5f, -0.82f, ndcW * 0.5f, MathF.Min(0.98f, -0.82f + ndcH));
    }

    /// <summary>
    /// Returns a slot in image pixels (y down) from a row of equal-width slots between left and
    /// right padding. Example: a small image 400 wide with 5 categories gives width (400 - 18 - 16)
    /// / 5 = 73, so category 2 starts at x = 9 + 2*77 = 163, y 22, size 73x25. Remainder pixels
    /// from the integer division stay unused at the right.
    /// </summary>
    public static RectangleF SelectedCategoryPixelRect(int imageW, int imageH, int category, int categoryCount)
    {
        bool small = imageH <= 80;
        int padding = small ? 9 : 14;
        int gap = small ? 4 : 6;
        int width = (imageW - padding * 2 - (categoryCount - 1) * gap) / Math.Max(1, categoryCount);
        return new RectangleF(padding + category * (width + gap), small ? 22 : 29,
                              width, small ? 25 : 29);
    }

    /// <summary>
    /// Uses entry 1 of the _selected arrays. It returns false, with category -1, while that texture
    /// is not loaded.
    /// </summary>
    public bool TryHitSelectedCategoryHud(int mouseX, int mouseY, int viewportW, int viewportH,
                                          out int category)
    {
        category = -1;
        return _selectedSrv[1] != null &&
               TryHitSelectedCategoryHud(mouseX, mouseY, viewportW, viewportH,
                                         _selectedW[1], _selectedH[1], out category);
    }

    /// <summary>
    /// Rebuilds the same rect as SelectedItemHudRect, converts the mouse into image pixels, and
    /// returns the first slot that contains the point. Points in the padding or gaps return false
    /// with -1.
    /// </summary>
    public static bool TryHitSelectedCategoryHud(int mouseX, int mouseY, int viewportW, int viewportH,
                                                 int imageW, int imageH, out int category)
    {
        category = -1;
        if (imageW <= 0 || imageH <= 0 || mouseX < 0 || mouseY < 0 ||
            mouseX >= viewportW || mouseY >= viewportH) return false;
        var (x0, y0, x1, y1) = SelectedItemHudRect(imageW, imageH, viewportW, viewportH);
        // ScreenToCornerOverlay takes a corner plus a size, so the rect edges are turned into a
        // width and a height here.
        if (!ScreenToCornerOverlay(mouseX, mouseY, x0, y0, x1 - x0, y1 - y0,
                                   imageW, imageH, viewportW, viewportH, out int px, out int py))
            return false;
        // The number of slots comes from the registry's category names, so the hit areas follow
        // that list's length.
        int count = PlaceableRegistry.HotbarCategoryNames.Length;
        for (int i = 0; i < count; i++)
            if (SelectedCategoryPixelRect(imageW, imageH, i, count).Contains(px, py))
            { category = i; return true; }
        return false;
    }

    /// <summary>
    /// The bottom edge rises with the logical height: below 500 it sits at 0.16, below 800 at 0.30,
    /// and otherwise at 0.4. The top is clamped to 0.98.
    /// </summary>
    public static (float x0, float y0, float x1, float y1) CollectionHintHudRect(
        int imgW, int imgH, int screenW, int screenH)
    {
        var (ndcW, ndcH) = CornerNdc(imgW, imgH, screenW, screenH, maxFracW: 0.38f, maxFracH: 0.09f);
        float logicalH = LogicalUiHeight(screenH);
        float top = logicalH < 500f ? 0.16f : logicalH < 800f ? 0.30f : 0.4f;
        return (-ndcW * 0.5f, top, ndcW * 0.5f, MathF.Min(0.98f, top + ndcH));
    }

    public static (float x0, float y0, float x1, float y1) VehicleFinderHudRect(
        int imgW, int imgH, int viewportW, int viewportH,
        (float x0, float y0, float x1, float y1) selectedItemRect = default,
        float interactionHeight = 0f)
    {
        // Sit directly above the selected-category HUD.
        float gap = (16f * WorldRenderer.UiCanvasScale) / Math.Max(1, viewportH);
        // A rect with x1 <= x0, such as the default, counts as absent and gives a fallback bottom
        // of -0.8. An interaction panel's height plus another gap raises the bottom further.
        float bottom = selectedItemRect.x1 > selectedItemRect.x0 ? selectedItemRect.y1 + gap : -0.8f;
        if (interactionHeight > 0f) bottom += interactionHeight + gap;
        // The NDC distance from the bottom to the top edge at 0.9, halved, is the screen fraction
        // available for the height cap, clamped to 0.1..0.7. For example, a bottom of -0.5 gives
        // 0.7. The returned rect stays anchored at left -0.97 and top 0.9.
        float maxFrac = Math.Clamp((0.9f - bottom) / 2f, 0.1f, 0.7f);
        (float ndcW, float ndcH) = CornerNdc(imgW, imgH, viewportW, viewportH,
            0.6f, maxFrac);
        return (-0.97f, 0.9f - ndcH, -0.97f + ndcW, 0.9f);
    }

    /// <summary>
    /// The rect starts centered just below the HUD controls bar, with its top at most 0.78, and is
    /// moved beside the minimap if it overlaps it. Then it is pushed below an overlapping
    /// scoreRect, and finally rebuilt below an overlapping finderRect; the finder step comes last
    /// and can replace the score adjustment. A rect with x1 &lt;= x0 is treated as absent.
    /// </summary>
    public static (float x0, float y0, float x1, float y1) InteractHintHudRect(
        int imgW, int imgH, int viewportW, int viewportH, bool pointerMode,
        bool minimapVisible, (float x0, float y0, float x1, float y1) scoreRect = default,
        (float x0, float y0, float x1, float y1) finderRect = default)
    {
        (float ndcW, float ndcH) = CornerNdc(imgW, imgH, viewportW, viewportH, maxFracW: 0.96f, maxFracH: 0.4f);
        var (controls, _) = HudControlRects(viewportW, viewportH, pointerMode);
        float top = Math.Min(0.78f, controls.y0 - 16f * WorldRenderer.UiCanvasScale / Math.Max(1, viewportH));
        var rect = FitHudBesideMinimap((-ndcW / 2f, top - ndcH, ndcW / 2f, top),
                                       viewportW, viewportH, pointerMode, minimapVisible);
        if (scoreRect.x1 > scoreRect.x0 && rect.x0 < scoreRect.x1 && rect.x1 > scoreRect.x0 &&
            rect.y0 < scoreRect.y1 && rect.y1 > scoreRect.y0)
        {
            // Shifting both edges down by how far the top sits above the score's bottom, plus the
            // gap, puts the top one gap below the score rect.
            float clearance = rect.y1 - scoreRect.y0 + 16f * WorldRenderer.UiCanvasScale / Math.Max(1, viewportH);
            rect.y0 -= clearance;
            rect.y1 -= clearance;
            rect = FitHudBesideMinimap(rect, viewportW, viewportH, pointerMode, minimapVisible);
        }
        if (finderRect.x1 > finderRect.x0 && rect.x0 < finderRect.x1 && rect.x1 > finderRect.x0 &&
            rect.y0 < finderRect.y1 && rect.y1 > finderRect.y0)
        {
            float gap = 16f * WorldRenderer.UiCanvasScale / Math.Max(1, viewportH);
            float left = -ndcW / 2f;
            float bottom2 = finderRect.y0 - gap;
            // This rebuild uses the original centered width rather than the shifted rect, and it
            // does not check scoreRect again.
            rect = FitHudBesideMinimap((left, bottom2 - ndcH, left + ndcW, bottom2),
                                       viewportW, viewportH, pointerMode, minimapVisible);
        }
        return rect;
    }

    public static (float x0, float y0, float x1, float y1) MessageToastHudRect(
        int imgW, int imgH, int viewportW, int viewportH, float top, bool pointerMode,
        bool minimapVisible)
    {
        (float ndcW, float ndcH) = CornerNdc(imgW, imgH, viewportW, viewportH, maxFracW: 0.62f, maxFracH: 0.18f);
        // The caller supplies the top edge; the toast is centered horizontally before the minimap
        // fit.
        var rect = (-ndcW / 2f, top - ndcH, ndcW / 2f, top);
        return FitHudBesideMinimap(rect, viewportW, viewportH, pointerMode, minimapVisible);
    }

    /// <summary>
    /// A rect that does not overlap the minimap, or only touches it, is returned unchanged.
    /// Otherwise its right edge goes one gap left of the minimap, its width shrinks to the room
    /// left of -0.98, and its height scales by the same ratio while the top edge stays put.
    /// Example: width 0.8, map.x0 0.5 and gap 0.02 give right 0.48 and room 1.46, so the rect moves
    /// to x -0.32..0.48 at full size.
    /// </summary>
    private static (float x0, float y0, float x1, float y1) FitHudBesideMinimap(
        (float x0, float y0, float x1, float y1) rect, int viewportW, int viewportH,
        bool pointerMode, bool minimapVisible)
    {
        if (!minimapVisible) return rect;
        (float x0, float y0, float x1, float y1) map = MinimapHudRect(viewportW, viewportH, pointerMode);
        if (rect.x0 >= map.x1 || rect.x1 <= map.x0 || rect.y0 >= map.y1 || rect.y1 <= map.y0)
            return rect;
        float gap = 16f * WorldRenderer.UiCanvasScale / Math.Max(1, viewportW);
        float right = map.x0 - gap;
        float availableWidth = rect.x1 - rect.x0;
        float width = Math.Min(availableWidth, Math.Max(0.01f, right + 0.98f));
        float height = (rect.y1 - rect.y0) * width / Math.Max(0.01f, availableWidth);
        return (right - width, rect.y1 - height, right, rect.y1);
    }

    /// <summary>
    /// The bottom edge steps with the logical height: below 300 it sits at 0.4, below 500 at 0.48,
    /// and otherwise at 0.55. The top is clamped to 0.76.
    /// </summary>
    public static (float x0, float y0, float x1, float y1) CompassStatusHudRect(
        int imgW, int imgH, int screenW, int screenH)
    {
        var (ndcW, ndcH) = CornerNdc(imgW, imgH, screenW, screenH, maxFracW: 0.4f, maxFracH: 0.1f);
        float logicalH = LogicalUiHeight(screenH);
        float top = logicalH < 300f ? 0.4f : logicalH < 500f ? 0.48f : 0.55f;
        return (-ndcW * 0.5f, top, ndcW * 0.5f, MathF.Min(0.76f, top + ndcH));
    }

    /// <summary>
    /// Squared distances avoid a square root. Beyond 1.5 units horizontally the arrow always shows.
    /// Closer than that, it shows only for album treasure when the full 3D distance is at least
    /// 1.6. Example: dx 1, dz 0 and dy 1.5 give a 3D squared distance of 3.25, which is at least
    /// 2.56.
    /// </summary>
    public static bool ShouldDrawWaypointArrow(Vector3 player, Vector3 target, bool followsAlbumTreasure)
    {
        float dx = target.X - player.X, dz = target.Z - player.Z;
        if (dx * dx + dz * dz > 1.5f * 1.5f) return true;
        return followsAlbumTreasure && Vector3.DistanceSquared(player, target) >= 1.6f * 1.6f;
    }

    /// <summary>
    /// Draws two quads in one call: a 55%-black dim over the whole screen, then the panel texture
    /// centered at the size from ComputeOverlayNdc. The dim is added first so the panel is drawn
    /// over it. A null texture draws nothing, not even the dim.
    /// </summary>
    private void DrawOverlay(IRenderSurface s, ID3D11ShaderResourceView srv, int imgW, int imgH)
    {
        if (srv == null) return;
        var (ndcX, ndcY) = ComputeOverlayNdc(imgW, imgH, s.Width, s.Height);
        float hw = ndcX * 0.5f, hh = ndcY * 0.5f;
        _hudScratch.Clear();
        AddQuad(_hudScratch, -1f, -1f, 1f, 1f, new Vector4(0f, 0f, 0f, 0.55f));
        AddQuadUV(_hudScratch, -hw, -hh, hw, hh, 0f, 0f, 1f, 1f, new Vector4(1f, 1f, 1f, 1f));
        int n = _hudScratch.Count;
        // Makes sure the vertex buffer holds n vertices of 32 bytes each before the upload.
        EnsureHud(n);
        UploadList(_hudVb, _hudScratch, _hudCap, 32);
        ID3D11DeviceContext ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.HudLayout); ctx.IASetPrimitiveTopology(D3D.PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _hudVb, 32, 0);
        ctx.VSSetShader(_gd.HudVS);
        ctx.PSSetShader(_gd.HudPS); ctx.PSSetSampler(0, _gd.LinearSampler);
        ctx.PSSetShaderResource(0, srv);
        ctx.OMSetDepthStencilState(_gd.DepthOff, 0);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.Draw((uint)n, 0);
        // Rebinds the atlas to slot 0 so later HUD draws that rely on it do not sample this panel.
        ctx.PSSetShaderResource(0, _gd.AtlasSrv);
    }

    /// <summary>
    /// Same pipeline as DrawOverlay without the dim. The quad runs from the bottom-left corner
    /// (ndcX, ndcY) to that corner plus the given size.
    /// </summary>
    private void DrawCornerOverlay(IRenderSurface s, ID3D11ShaderResourceView srv,
                                   float ndcX, float ndcY, float ndcW, float ndcH)
    {
        if (srv == null) return;
        _hudScratch.Clear();
        AddQuadUV(_hudScratch, ndcX, ndcY, ndcX + ndcW, ndcY + ndcH,
                  0f, 0f, 1f, 1f, new Vector4(1f, 1f, 1f, 1f));
        int n = _hudScratch.Count;
        EnsureHud(n);
        UploadList(_hudVb, _hudScratch, _hudCap, 32);
        ID3D11DeviceContext ctx = _gd.Ctx;
        ctx.IASetInputLayout(_gd.HudLayout); ctx.IASetPrimitiveTopology(D3D.PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _hudVb, 32, 0);
        ctx.VSSetShader(_gd.HudVS);
        ctx.PSSetShader(_gd.HudPS); ctx.PSSetSampler(0, _gd.LinearSampler);
        ctx.PSSetShaderResource(0, srv);
        ctx.OMSetDepthStencilState(_gd.DepthOff, 0);
        ctx.OMSetBlendState(_gd.BlendAlpha);
        ctx.Draw((uint)n, 0);
        ctx.PSSetShaderResource(0, _gd.AtlasSrv);
    }

    /// <summary>
    /// Each of these one-liners passes a panel's texture and image size to DrawOverlay.
    /// </summary>
    private void DrawHelp(IRenderSurface s)      => DrawOverlay(s, _helpSrv, _helpW, _helpH);
    private void DrawSettings(IRenderSurface s)  => DrawOverlay(s, _setSrv, _setW, _setH);
    private void DrawCraftPicker(IRenderSurface s) => DrawOverlay(s, _cpkSrv, _cpkW, _cpkH);
    private void DrawChest(IRenderSurface s)     => DrawOverlay(s, _chestSrv, _chestW, _chestH);

    /// <summary>
    /// Returns the NDC bottom-left corner in X/Y and the NDC size in Width/Height, the form
    /// DrawCornerOverlay takes. The panel is left-aligned at -0.98 and vertically centered. Its
    /// scale is capped so it covers at most 45% of the screen width and 98% of the height.
    /// Degenerate sizes give a full-height column from -0.98 to -0.1.
    /// </summary>
    public static RectangleF CharacterEditorRect(int imgW, int imgH, int screenW, int screenH)
    {
        if (imgW <= 0 || imgH <= 0 || screenW <= 0 || screenH <= 0)
            return new RectangleF(-0.98f, -0.98f, 0.88f, 1.96f);
        float scale = MathF.Min(EffectiveUiScale,
            MathF.Min(screenW * 0.45f / imgW, screenH * 0.98f / imgH));
        float w = imgW * scale * 2f / screenW;
        float h = imgH * scale * 2f / screenH;
        return new RectangleF(-0.98f, -h * 0.5f, w, h);
    }

    /// <summary>
    /// Fills an opaque backing panel to the right of the editor form, then renders the preview
    /// player's 3D figure into a sub-viewport over that panel.
    /// </summary>
    private void DrawCharacterPreviewPanel(IRenderSurface s, Simulation sim)
    {
        if (sim.CharacterPreviewPlayer is not { } player) return;
        // 255 and values at or above 250 mean no tile; the caller then uses a default
        // where one is given.
        Tile? Optional(byte value) => value == 255 || value >= 250 ? null : (Tile)value;
        RectangleF formRect = CharacterEditorRect(_charEdW, _charEdH, s.Width, s.Height);
        // Converts the form's right NDC edge to a pixel column and adds a scaled 18-pixel margin.
        int formRight = (int)((formRect.Right + 1f) * 0.5f * s.Width)
                      + (int)MathF.Round(18f * UiCanvasScale);
        int x = formRight;
        // The panel reaches to a scaled 14 pixels from the right edge, is 88% of the screen tall,
        // and both sizes are at least 1.
        int w = Math.Max(1, s.Width - x - (int)MathF.Round(14f * UiCanvasScale));
        int h = Math.Max(1, (int)(s.Height * 0.88f));
        ID3D11DeviceContext ctx = _gd.Ctx;
        _hudScratch.Clear();
        float left = x * 2f / s.Width - 1f;
        float right = (x + w) * 2f / s.Width - 1f;
        // Dividing the pixel height by the full height gives the panel's NDC half-height, so it
        // spans -top..top, centered like the sub-viewport.
        float top = h / (float)s.Height;
        AddQuad(_hudScratch, left, -top, right, top,
            sim.HighContrastUi ? new Vector4(0f, 0f, 0f, 1f) : new Vector4(0.07f, 0.1f, 0.16f, 1f));
        EnsureHud(_hudScratch.Count);
        UploadList(_hudVb, _hudScratch, _hudCap, 32);
        // The full-surface viewport is set for the background quad; the preview viewport comes
        // after.
        ctx.RSSetViewport(0, 0, s.Width, s.Height, 0f, 1f);
        ctx.IASetInputLayout(_gd.HudLayout); ctx.IASetPrimitiveTopology(D3D.PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _hudVb, 32, 0); ctx.VSSetShader(_gd.HudVS); ctx.PSSetShader(_gd.HudPS);
        ctx.PSSetShaderResource(0, _gd.AtlasSrv); ctx.PSSetSampler(0, _gd.PointSampler);
        ctx.OMSetDepthStencilState(_gd.DepthOff, 0); ctx.OMSetBlendState(_gd.BlendOpaque);
        ctx.Draw((uint)_hudScratch.Count, 0);

        // The vertical offset (s.Height - h) / 2 lines the sub-viewport up with the background
        // quad.
        ctx.RSSetViewport(x, (s.Height - h) / 2, w, h, 0f, 1f);
        // Clearing depth makes the figure depth-test only against itself, not against the scene
        // drawn earlier.
        ctx.ClearDepthStencilView(s.Dsv, DepthStencilClearFlags.Depth, 1f, 0);
        Camera cam = Camera.Default;
        cam.Eye = new Vector3(0f, 0.95f, -4f);
        // 2π/9 radians is a 40-degree vertical field of view. The projection uses the
        // sub-viewport's aspect ratio, and Fog is zeroed.
        cam.FovY = MathF.PI * 2f / 9f;
        _gd.UpdateFrameCB(new FrameCB { ViewProj = cam.View * cam.Proj((float)w / h), CamPos = new Vector4(cam.Eye, 1f), Fog = Vector4.Zero });
        _entScratch.Clear();
        // Optional maps sentinel bytes to null, and ?? supplies defaults for color, skin, eyes and
        // the extra tile; the hat, hair, accessory and cape stay null when absent.
        EmitFullCharacter3D(Vector3.Zero, player.Yaw, Optional(player.ColorTile) ?? Tile.WoolBlue, Optional(player.HatTile),
                            Optional(player.SkinTile) ?? Tile.Sand, Optional(player.HairTile), Optional(player.EyeTile) ?? Tile.Stone,
                            Optional(player.AccessoryTile), Optional(player.CapeTile), Simulation.Emote.None, (Simulation.PlayerExtra)player.ExtraKind,
                            Optional(player.ExtraTile) ?? Tile.HayTop, false, sim.FigureStyleFor(sim.EditingPlayerSlot));
        EnsureEnt(_entScratch.Count);
        UploadList(_entVb, _entScratch, _entCap, Vertex.Stride);
        ctx.IASetInputLayout(_gd.WorldLayout); ctx.IASetPrimitiveTopology(D3D.PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _entVb, Vertex.Stride, 0); ctx.VSSetShader(_gd.WorldVS);
        ctx.VSSetConstantBuffer(0, _gd.FrameCBuf);
        ctx.PSSetConstantBuffer(0, _gd.FrameCBuf); ctx.PSSetShader(_gd.WorldPSOpaque);
        ctx.PSSetSampler(0, _gd.PointSampler); ctx.PSSetShaderResource(0, _gd.AtlasSrv);
        // Back faces are not culled for the figure, and the full viewport is restored after the
        // draw.
        ctx.RSSetState(_gd.RasterNoCull); ctx.OMSetDepthStencilState(NativeDepthDefault, 0);
        ctx.OMSetBlendState(_gd.BlendOpaque); ctx.Draw((uint)_entScratch.Count, 0);
        ctx.RSSetViewport(0, 0, s.Width, s.Height, 0f, 1f);
    }

    private void DrawCharacterEditor(IRenderSurface s)
    {
        // Uses the same rect that positions the preview panel, so the form and the preview line
        // up.
        RectangleF r = CharacterEditorRect(_charEdW, _charEdH, s.Width, s.Height);
        DrawCornerOverlay(s, _charEdSrv, r.X, r.Y, r.Width, r.Height);
    }
    private void DrawRecipes(IRenderSurface s)   => DrawOverlay(s, _recSrv, _recW, _recH);
    private void DrawStats(IRenderSurface s)     => DrawOverlay(s, _staSrv, _staW, _staH);
    private void DrawQuests(IRenderSurface s)    => DrawOverlay(s, _qstSrv, _qstW, _qstH);
    private void DrawBestiary(IRenderSurface s)  => DrawOverlay(s, _bstSrv, _bstW, _bstH);
    private void DrawCollection(IRenderSurface s)=> DrawOverlay(s, _colSrv, _colW, _colH);
    private void DrawAchievements(IRenderSurface s) => DrawOverlay(s, _achSrv, _achW, _achH);
    private void DrawPause(IRenderSurface s)     => DrawOverlay(s, _pseSrv, _pseW, _pseH);
    private void DrawPhotoGallery(IRenderSurface s) => DrawOverlay(s, _pgySrv, _pgyW, _pgyH);
    private void DrawBlockBook(IRenderSurface s) => DrawOverlay(s, _bbkSrv, _bbkW, _bbkH);
    private void DrawAdventureBook(IRenderSurface s) => DrawOverlay(s, _advSrv, _advW, _advH);
    private void DrawLanLobby(IRenderSurface s)  => DrawOverlay(s, _lanSrv, _lanW, _lanH);
    private void DrawGames(IRenderSurface s)     => DrawOverlay(s, _gamesSrv, _gamesW, _gamesH);

    /// <summary>
    /// Case-insensitive substring tests, where the first match wins. A name containing two keys
    /// therefore gets the earlier one's kind. Null counts as empty and gives 0.
    /// </summary>
    public static int MinimapVehicleMarkerKind(string name)
    {
        string text = name ?? "";
        if (text.Contains("Helikopter", StringComparison.OrdinalIgnoreCase)) return 2;
        if (text.Contains("Raket", StringComparison.OrdinalIgnoreCase)) return 3;
        if (text.Contains("Ballon", StringComparison.OrdinalIgnoreCase)) return 4;
        if (text.Contains("Boot", StringComparison.OrdinalIgnoreCase)) return 5;
        if (text.Contains("Trein", StringComparison.OrdinalIgnoreCase)) return 6;
        if (text.Contains("Vliegtuig", StringComparison.OrdinalIgnoreCase)) return 1;
        return 0;
    }

    /// <summary>
    /// In the pattern, `and` binds tighter than `or`, so this is (1..6) or 8 on the enum's
    /// underlying value.
    /// </summary>
    public static bool MinimapPoiClampsToEdge(Simulation.PoiKind kind) =>
        (int)kind is >= 1 and <= 6 or 8;

    /// <summary>
    /// Tries each stage in order, and the first nonzero answer wins. The stages are: exact
    /// case-sensitive full names, then the Id of the first BrickWorldSets entry with exactly this
    /// name, then case-insensitive exact names, then a case-insensitive substring. Anything
    /// unmatched gives 17.
    /// </summary>
    public static int MinimapNatureMarkerKind(string name)
    {
        string n = name ?? "";
        int landmark = n switch
        {
            "LEGO Home Alone-speelhuis" => 14,
            "LEGO Pretpark" => 18,
            "LEGO Schaatswereld" => 13,
            "LEGO Luchthaven" => 1,
            "LEGO Brandweerkazerne" => 25,
            "LEGO Politiebureau" => 25,
            "LEGO Treinstation" => 6,
            "LEGO Ruimtebasis" => 3,
            "LEGO Helikopterhaven" => 2,
            "LEGO Skihelling" => 11,
            "LEGO Race- en botsautopark" => 25,
            "LEGO Winkelstraat" => 26,
            "LEGO Feestdisco" => 27,
            "LEGO Bowlingbaan" => 28,
            "LEGO Boogschietpark" => 29,
            _ => 0,
        };
        if (landmark != 0) return landmark;
        // When no set has this name, FirstOrDefault yields null, ?.Id is null, and the switch
        // falls to 0.
        int setKind = BrickWorldSets.All.FirstOrDefault(set => set.Name == n)?.Id switch
        {
            "friendscafe" or "friendsbakery" or "friendsmarket" => 26,
            "friendsanimals" or "friendsvet" => 30,
            "friendspool" or "friendsbeach" => 13,
            "friendsmusic" => 27,
            "friendscamp" => 22,
            "friendsgarden" => 15,
            "friendsmarina" => 4,
            "friendslibrary" => 23,
            "friendscinema" => 31,
            "friendshotel" => 14,
            "friendsworkshop" => 24,
            _ => 0,
        };
        if (setKind != 0) return setKind;
        if (n.Equals("Eiffeltoren", StringComparison.OrdinalIgnoreCase)) return 10;
        if (n.Equals("Skigebied", StringComparison.OrdinalIgnoreCase)) return 11;
        if (n.Equals("Pretpark", StringComparison.OrdinalIgnoreCase)) return 12;
        if (n.Equals("Avonturenzwembad", StringComparison.OrdinalIgnoreCase)) return 13;
        if (n.Equals("Avonturenstation", StringComparison.OrdinalIgnoreCase)) return 14;
        if (n.Equals("Picknickpark", StringComparison.OrdinalIgnoreCase)) return 15;
        if (n.Equals("Achtbaanstation", StringComparison.OrdinalIgnoreCase)) return 18;
        if (n.Equals("Ronde vuurtoren", StringComparison.OrdinalIgnoreCase)) return 19;
        if (n.Equals("Sterrenkoepel", StringComparison.OrdinalIgnoreCase)) return 20;
        if (n.Equals("Achthoekig paviljoen", StringComparison.OrdinalIgnoreCase)) return 21;
        if (n.Equals("Paddenstoelenhuis", StringComparison.OrdinalIgnoreCase)) return 22;
        if (n.Equals("Booghal", StringComparison.OrdinalIgnoreCase)) return 23;
        if (n.Equals("L-vormige werkplaats", StringComparison.OrdinalIgnoreCase)) return 24;
        // This substring test runs only after all exact names, so an exact name that contains it
        // keeps its own kind.
        if (n.Contains("fabriek", StringComparison.OrdinalIgnoreCase)) return 16;
        return 17;
    }

    /// <summary>
    /// The cache is rebuilt when it is empty, older than 0.25 in cacheAge's units, or when the
    /// player's voxel or the zoom has changed.
    /// </summary>
    public static bool MinimapCacheNeedsRebuild(bool cacheEmpty, double cacheAge, int cachedPlayerX, int cachedPlayerZ,
                                                int cachedZoom, int playerX, int playerZ, int zoom) =>
        cacheEmpty || cacheAge > 0.25 || playerX != cachedPlayerX || playerZ != cachedPlayerZ || zoom != cachedZoom;

    /// <summary>
    /// Maps a world position to 0..1 across a window of cells*step units centered on the player,
    /// who sits at 0.5. Example: 33 cells at step 2 span 66, so worldX = player + 33 gives u = 1.
    /// Results outside 0..1 are not clamped, and step and cells are floored at 1.
    /// </summary>
    public static (float u, float v) MinimapNormalizedPosition(float worldX, float worldZ, int playerVoxelX, int playerVoxelZ,
                                                               int step, int cells = 33)
    {
        int stepSize = Math.Max(1, step);
        int cellCount = Math.Max(1, cells);
        float span = (float)cellCount * stepSize;
        return ((worldX - playerVoxelX) / span + 0.5f, (worldZ - playerVoxelZ) / span + 0.5f);
    }

    public static ((float x0, float y0, float x1, float y1) controls, (float x0, float y0, float x1, float y1) pointer)
        HudControlRects(int viewportW, int viewportH, bool pointerMode)
    {
        // Dividing out UiBaseScale leaves the sanitized UiScale times UiCanvasScale. The bar is
        // then capped at 60% of the viewport width and 18% of its height.
        float userScale = EffectiveUiScale / UiBaseScale;
        float pixelW = Math.Min(viewportW * 0.6f, HudBarLogicalSize.Item1 * userScale);
        float pixelH = Math.Min(viewportH * 0.18f, HudBarLogicalSize.Item2 * userScale);
        float ndcW = pixelW * 2f / Math.Max(1, viewportW);
        float ndcH = pixelH * 2f / Math.Max(1, viewportH);
        // The bar is pinned to the top-right corner with a scaled 16-pixel margin.
        float left = 1f - 16f * UiCanvasScale / Math.Max(1, viewportW) - ndcW;
        float top = 1f - 16f * UiCanvasScale / Math.Max(1, viewportH);
        (float x0, float y0, float x1, float y1) bar = (left, top - ndcH, left + ndcW, top);
        // Outside pointer mode, the second rect is default, which the layout checks treat as
        // absent.
        if (!pointerMode) return (bar, default);
        // In pointer mode, the corner slot becomes the pointer rect, and the controls bar moves
        // one bar height plus a scaled 12 units below it.
        float below = bar.y0 - ndcH - 12f * UiCanvasScale / Math.Max(1, viewportH);
        return ((left, below, left + ndcW, below + ndcH), bar);
    }
}
