using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// The buttons of the screen that is open now, with the size of the image they were painted
    /// on. False when no screen is open or it was not painted yet.
    /// </summary>
    internal static bool PickActiveScreenButtons(Simulation sim, out List<UiButton> buttons, out int w, out int h)
    {
        var screen = UiRouter.Active(sim);
        (buttons, w, h) = screen switch
        {
            ScreenId.None => (null, 0, 0),
            ScreenId.Pause => (_pauseButtons, _pauseImgW, _pauseImgH),
            ScreenId.Settings => (_settingsButtons, _settingsImgW, _settingsImgH),
            ScreenId.Help => (_helpButtons, _helpImgW, _helpImgH),
            ScreenId.Welcome => (_welcomeButtons, _welcomeImgW, _welcomeImgH),
            ScreenId.CraftPicker => (_craftPickerButtons, _craftPickerImgW, _craftPickerImgH),
            ScreenId.Chest => (_chestButtons, _chestImgW, _chestImgH),
            ScreenId.CharacterEditor => (_charEdButtons, _charEdImgW, _charEdImgH),
            // Every other screen is an information panel painted into the shared info list.
            _ => (_infoButtons, _infoImgW, _infoImgH),
        };
        return buttons != null && w > 0 && h > 0;
    }

    /// <summary>
    /// Where a screen's image lands on a window of the given size, in pixels: centred and scaled
    /// like the renderer draws it, except the character editor, which sits at the left edge.
    /// </summary>
    internal static Rectangle MenuScreenBounds(ScreenId screen, int imgW, int imgH, int screenW, int screenH)
    {
        if (screen == ScreenId.CharacterEditor)
        {
            var ndc = WorldRenderer.CharacterEditorRect(imgW, imgH, screenW, screenH);
            int left = (int)((ndc.X + 1f) * 0.5f * screenW);
            int top = (int)((1f - (ndc.Y + ndc.Height)) * 0.5f * screenH);
            return new Rectangle(left, top, (int)(ndc.Width * 0.5f * screenW), (int)(ndc.Height * 0.5f * screenH));
        }
        var (ndcX, ndcY) = WorldRenderer.ComputeOverlayNdc(imgW, imgH, screenW, screenH);
        int pixelW = (int)(screenW * ndcX * 0.5f);
        int pixelH = (int)(screenH * ndcY * 0.5f);
        return new Rectangle((screenW - pixelW) / 2, (screenH - pixelH) / 2, pixelW, pixelH);
    }

    /// <summary>
    /// Maps a window pixel onto the open screen's image; false when the pixel is outside it.
    /// </summary>
    internal static bool MenuPointToOverlay(Simulation sim, int px, int py, int imgW, int imgH, int screenW, int screenH, out int ox, out int oy)
    {
        if (UiRouter.Active(sim) != ScreenId.CharacterEditor)
            return WorldRenderer.ScreenToOverlay(px, py, imgW, imgH, screenW, screenH, out ox, out oy);
        var bounds = MenuScreenBounds(ScreenId.CharacterEditor, imgW, imgH, screenW, screenH);
        if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(px, py)) { ox = oy = -1; return false; }
        ox = (int)((long)(px - bounds.Left) * imgW / bounds.Width);
        oy = (int)((long)(py - bounds.Top) * imgH / bounds.Height);
        return true;
    }
}
