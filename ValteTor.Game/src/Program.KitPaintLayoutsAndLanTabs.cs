/*
 * Turns UI kit layouts into RGBA pixel buffers for the pause menu, its world-card page and the
 * settings screen, and rebuilds each screen's clickable button list from the same layout.
 * KitMenuImage and KitSettingsImage refresh the kit, clear their button list and point _knopDoel
 * at it, build a layout, paint it through KitPaint, record the image size and hand the filled list
 * to UiRouter. KitFocus keeps the focused button's tooltip in the shared _kitFocusTooltip, which
 * later paints show in the footer. The height helpers rebuild the same layouts only to read their
 * height, and the LAN helpers keep a tab and players page for each simulation.
 */
using System.Drawing;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Paints every layout box according to its kind, then replaces the contents of buttons with
    /// one entry per layout button. The optional label delegate overrides the text shown for each
    /// box, and focusTooltip feeds footer boxes.
    /// </summary>
    static byte[] KitPaint(ValteTor.Ui.UiLayoutResult layout, ValteTor.Ui.UiTheme theme, ValteTor.Core.Simulation sim,
        ValteTor.Core.Settings settings, List<UiButton> buttons, bool panel, string? focusTooltip, Func<ValteTor.Ui.UiBox, string>? label = null)
    {
        // Bitmap rejects zero or negative sizes, so an empty layout still yields a 1×1 transparent
        // image.
        int width = Math.Max(1, layout.Width), height = Math.Max(1, layout.Height);
        using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Clearing to transparent keeps pixels outside the rounded panel, or the whole image when
        // panel is false, see-through.
        graphics.Clear(Color.Transparent);
        int radius = theme.Size("radius", 12);
        int labelSize = theme.Size("fontLabel", 15), smallSize = theme.Size("fontSmall", 12), titleSize = theme.Size("fontTitle", 26);
        // A null simulation counts as normal contrast because the null-conditional result is
        // compared with true.
        bool highContrast = sim?.HighContrastUi == true;
        // High contrast overrides only text, muted, tile and tileBorder. Accent and primaryText
        // always come from the theme.
        Color text = highContrast ? Color.White : KitColour(theme, "text"), muted = highContrast ? Color.FromArgb(230, 235, 240, 235) : KitColour(theme, "muted");
        Color accent = KitColour(theme, "accent"), primaryText = KitColour(theme, "accentText"), tile = highContrast ? Color.Black : KitColour(theme, "tile"), tileBorder = highContrast ? Color.White : KitColour(theme, "tileBorder");
        if (panel)
        {
            // The panel corner radius is fixed at 20 whatever the theme radius is. The border
            // rectangle is inset by 1 and shrunk by 3 so the 2-pixel pen stays inside the bitmap.
            FillRoundedRect(graphics, highContrast ? Color.Black : KitColour(theme, "background"), 0, 0, width, height, 20);
            DrawRoundedRect(graphics, highContrast ? Color.White : KitColour(theme, "panelBorder"), 2, 1, 1, width - 3, height - 3, 20);
        }
        using var labelFont = new Font("Segoe UI", labelSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var labelLight = new Font("Segoe UI", labelSize, FontStyle.Regular, GraphicsUnit.Pixel);
        // smallFont is one pixel larger than the theme's small size, while tinyFont uses that size
        // exactly but in bold.
        using var smallFont = new Font("Segoe UI", smallSize + 1, FontStyle.Regular, GraphicsUnit.Pixel);
        using var tinyFont = new Font("Segoe UI", smallSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleFont = new Font("Segoe UI", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var icon = new Font("Segoe UI Emoji", labelSize + 3, FontStyle.Regular, GraphicsUnit.Pixel);
        using var iconBig = new Font("Segoe UI", labelSize + 4, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center };
        // Copies the trimming, no-wrap and vertical centring of format, adding only horizontal
        // centring.
        using var formatCenter = new StringFormat(format) { Alignment = StringAlignment.Center };
        // Unlike format, this one allows wrapping and aligns to the top, so notes and card
        // tooltips can span several lines before ellipsis trimming.
        using var formatEllipsis = new StringFormat { Trimming = StringTrimming.EllipsisWord, LineAlignment = StringAlignment.Near };
        // The local Text and KitTile helpers pass this scope by reference to the shared painters.
        var scope = new KitPaintScope { g = graphics, accent = accent, tile = tile, radius = radius };
        foreach (var box in layout.Boxes)
        {
            // Disabled boxes draw their text at alpha 120 of the normal text colour.
            var r = box.Rect; var shown = label is null ? box.Text : label(box); var color = box.Enabled ? text : KitWithAlpha(text, 120);
            switch (box.Kind)
            {
                case ValteTor.Ui.UiBoxKind.Eyebrow: Text(shown, tinyFont, primaryText, r, format); break;
                case ValteTor.Ui.UiBoxKind.Title: Text(shown, titleFont, text, r, format); break;
                case ValteTor.Ui.UiBoxKind.PanelTitle: Text(shown, iconBig, text, r, format); break;
                case ValteTor.Ui.UiBoxKind.Heading: Text(shown, tinyFont, muted, r, format); break;
                case ValteTor.Ui.UiBoxKind.Hint: Text(shown, smallFont, muted, r, format); break;
                case ValteTor.Ui.UiBoxKind.Note: Text(shown, smallFont, muted, r, formatEllipsis); break;
                // Footer boxes ignore their own text and show the focus tooltip, or nothing when
                // it is null.
                case ValteTor.Ui.UiBoxKind.Footer: Text(focusTooltip ?? "", smallFont, primaryText, r, format); break;
                case ValteTor.Ui.UiBoxKind.Primary:
                    FillRoundedRect(graphics, KitColour(theme, "primary"), r.X, r.Y, r.Width, r.Height, radius);
                    // The label starts 20 px in and stops 60 px short of the right edge. That
                    // leaves room for the icon in a 40 px slot starting 56 px from the right.
                    Text(shown, iconBig, KitColour(theme, "primaryText"), new ValteTor.Ui.UiRect(r.X + 20, r.Y, r.Width - 80, r.Height), format);
                    Text(box.Icon, iconBig, KitColour(theme, "primaryText"), new ValteTor.Ui.UiRect(r.Right - 56, r.Y, 40, r.Height), formatCenter);
                    break;
                case ValteTor.Ui.UiBoxKind.Tile:
                    // A pressed non-checkbox tile gets an accent border and fill. A checkbox shows
                    // its pressed state only through the tick square.
                    KitTile(box, box.Pressed && !box.Checkbox ? accent : tileBorder, box.Pressed && !box.Checkbox);
                    int contentX = r.X + 12;
                    if (box.Checkbox)
                    {
                        // The 22 px square is centred vertically; for a 48 px tall tile its top is
                        // at r.Y + 13.
                        var check = new Rectangle(contentX, r.Y + (r.Height - 22) / 2, 22, 22);
                        FillRoundedRect(graphics, box.Pressed ? accent : KitWithAlpha(text, 24), check.X, check.Y, check.Width, check.Height, 6);
                        DrawRoundedRect(graphics, box.Pressed ? accent : tileBorder, 1, check.X, check.Y, check.Width, check.Height, 6);
                        if (box.Pressed)
                        {
                            using var pen = new Pen(KitColour(theme, "primaryText"), 3);
                            // Three points form the tick mark inside the 22 px square.
                            graphics.DrawLines(pen, new[] { new Point(check.X + 5, check.Y + 11), new Point(check.X + 9, check.Y + 16), new Point(check.X + 17, check.Y + 6) });
                        }
                    }
                    else if (!string.IsNullOrEmpty(box.Icon))
                        Text(box.Icon, icon, primaryText, new ValteTor.Ui.UiRect(contentX - 2, r.Y, 30, r.Height), formatCenter);
                    // The label begins 32 px after the content start. When the box has a key its
                    // width loses another 26 px; for a 300 px tile that gives 300 − 48 − 26 = 226.
                    Text(shown, labelFont, color, new ValteTor.Ui.UiRect(contentX + 32, r.Y, r.Width - 48 - (box.Key.Length > 0 ? 26 : 0), r.Height), format);
                    break;
                case ValteTor.Ui.UiBoxKind.RowLabel:
                    Text(shown, labelFont, color, r, format);
                    break;
                case ValteTor.Ui.UiBoxKind.ChoiceLabel:
                    KitTile(box, tileBorder, false);
                    Text(shown, labelFont, color, new ValteTor.Ui.UiRect(r.X + 14, r.Y, 130, r.Height), format);
                    break;
                case ValteTor.Ui.UiBoxKind.Option:
                    FillRoundedRect(graphics, box.Pressed ? KitWithAlpha(accent, 70) : KitWithAlpha(text, 18), r.X, r.Y, r.Width, r.Height, radius - 2);
                    DrawRoundedRect(graphics, box.Pressed ? accent : tileBorder, box.Pressed ? 2 : 1, r.X, r.Y, r.Width, r.Height, radius - 2);
                    Text(shown, labelLight, color, new ValteTor.Ui.UiRect(r.X + 4, r.Y, r.Width - 8, r.Height), formatCenter);
                    break;
                case ValteTor.Ui.UiBoxKind.Tab:
                    FillRoundedRect(graphics, box.Pressed ? KitWithAlpha(accent, 56) : tile, r.X, r.Y, r.Width, r.Height, radius);
                    DrawRoundedRect(graphics, box.Pressed ? accent : tileBorder, box.Pressed ? 2 : 1, r.X, r.Y, r.Width, r.Height, radius);
                    Text(shown, box.Pressed ? labelFont : labelLight, box.Pressed ? primaryText : color, new ValteTor.Ui.UiRect(r.X + 6, r.Y, r.Width - 12, r.Height), formatCenter);
                    break;
                case ValteTor.Ui.UiBoxKind.Back:
                case ValteTor.Ui.UiBoxKind.Action:
                case ValteTor.Ui.UiBoxKind.Close:
                    KitTile(box, tileBorder, false);
                    // Only a close box whose text is exactly "×" gets the larger icon
                    // font.
                    Text(shown, box.Kind == ValteTor.Ui.UiBoxKind.Close && shown == "×" ? iconBig : labelFont, color, new ValteTor.Ui.UiRect(r.X + 6, r.Y, r.Width - 12, r.Height), formatCenter);
                    break;
                case ValteTor.Ui.UiBoxKind.Switch:
                {
                    KitTile(box, box.Pressed ? accent : tileBorder, false);
                    Text(shown, labelFont, color, new ValteTor.Ui.UiRect(r.X + 14, r.Y, r.Width - 90, r.Height), format);
                    // The 52×26 track ends 14 px from the box's right edge and is centred
                    // vertically. The label above stops 90 px short of the right edge so it does
                    // not overlap the track.
                    var track = new Rectangle(r.Right - 66, r.Y + (r.Height - 26) / 2, 52, 26);
                    FillRoundedRect(graphics, box.Pressed ? accent : KitWithAlpha(text, 40), track.X, track.Y, track.Width, track.Height, 13);
                    // The 20 px knob sits 3 px from the track's left end when off, and at
                    // track.Right − 23 when on, which leaves the same 3 px gap on the right.
                    int knobX = box.Pressed ? track.Right - 23 : track.X + 3;
                    using var knobBrush = new SolidBrush(box.Pressed ? KitColour(theme, "primaryText") : text);
                    graphics.FillEllipse(knobBrush, knobX, track.Y + 3, 20, 20);
                    break;
                }
                case ValteTor.Ui.UiBoxKind.Card:
                {
                    // The card's accent colour is derived from its key and tints the stripe, the
                    // subtitle and the pressed border.
                    var cardAccent = KitAccentOf(box.Key);
                    FillRoundedRect(graphics, tile, r.X, r.Y, r.Width, r.Height, radius + 4);
                    DrawRoundedRect(graphics, box.Pressed ? cardAccent : tileBorder, box.Pressed ? 3 : 1, r.X, r.Y, r.Width, r.Height, radius + 4);
                    // Card contents use fixed offsets from the top: accent stripe at 54, title at
                    // 62, subtitle from box.Icon at 90, and the wrapped tooltip from 114 to 158.
                    FillRoundedRect(graphics, cardAccent, r.X + 16, r.Y + 54, 44, 5, 2);
                    Text(shown, iconBig, text, new ValteTor.Ui.UiRect(r.X + 16, r.Y + 62, r.Width - 32, 28), format);
                    Text(box.Icon, labelLight, cardAccent, new ValteTor.Ui.UiRect(r.X + 16, r.Y + 90, r.Width - 32, 22), format);
                    Text(box.Tooltip, smallFont, muted, new ValteTor.Ui.UiRect(r.X + 16, r.Y + 114, r.Width - 32, 44), formatEllipsis);
                    break;
                }
                case ValteTor.Ui.UiBoxKind.CardChip:
                    FillRoundedRect(graphics, KitWithAlpha(text, 24), r.X, r.Y, r.Width, r.Height, 12);
                    Text(shown, tinyFont, muted, new ValteTor.Ui.UiRect(r.X + 8, r.Y, r.Width - 16, r.Height), formatCenter);
                    break;
                case ValteTor.Ui.UiBoxKind.CardAction:
                {
                    // A disabled card action gets a faint fill and text at alpha 130 instead of
                    // the primary colours.
                    var available = box.Enabled ? KitColour(theme, "primary") : KitWithAlpha(text, 24);
                    FillRoundedRect(graphics, available, r.X, r.Y, r.Width, r.Height, radius);
                    Text(shown, labelFont, box.Enabled ? KitColour(theme, "primaryText") : KitWithAlpha(text, 130), new ValteTor.Ui.UiRect(r.X + 6, r.Y, r.Width - 12, r.Height), formatCenter);
                    break;
                }
                case ValteTor.Ui.UiBoxKind.TopButton:
                {
                    FillRoundedRect(graphics, KitColour(theme, "chip"), r.X, r.Y, r.Width, r.Height, radius);
                    DrawRoundedRect(graphics, box.Pressed ? accent : tileBorder, box.Pressed ? 2 : 1, r.X, r.Y, r.Width, r.Height, radius);
                    // Without text the icon is centred across the whole button. With text, the
                    // icon takes a 28 px slot and the label starts at 36.
                    bool hasText = box.Text.Length > 0;
                    Text(box.Icon, icon, primaryText, new ValteTor.Ui.UiRect(r.X + (hasText ? 8 : 0), r.Y, hasText ? 28 : r.Width, r.Height), formatCenter);
                    // Key width is estimated at 7 px per character plus 6; a two-character key
                    // takes 20 px from the label width.
                    if (hasText) Text(box.Text, labelFont, KitColour(theme, "chipText"), new ValteTor.Ui.UiRect(r.X + 36, r.Y, r.Width - 40 - (box.Key.Length > 0 ? box.Key.Length * 7 + 6 : 0), r.Height), format);
                    if (box.Key.Length > 0) Text(box.Key, tinyFont, muted, new ValteTor.Ui.UiRect(r.Right - box.Key.Length * 7 - 10, r.Y, box.Key.Length * 7 + 4, r.Height), formatCenter);
                    break;
                }
            }
        }
        // The caller's list is emptied and refilled on every paint, so it always matches the
        // layout just drawn.
        buttons.Clear();
        foreach (var emitted in layout.Buttons)
        {
            // Copies the loop variable so each click handler runs the command of its own layout
            // button.
            var captured = emitted;
            // Label falls back to the tooltip and the tooltip to the text when either is empty.
            // Primary boxes and the pressed tab are marked as the default focus.
            buttons.Add(new UiButton { Rect = new Rectangle(emitted.Rect.X, emitted.Rect.Y, emitted.Rect.Width, emitted.Rect.Height), Label = emitted.Text.Length > 0 ? emitted.Text : emitted.Tooltip, Tooltip = emitted.Tooltip.Length > 0 ? emitted.Tooltip : emitted.Text, LabelFontPt = labelSize, DefaultFocus = emitted.Kind == ValteTor.Ui.UiBoxKind.Primary || (emitted.Kind == ValteTor.Ui.UiBoxKind.Tab && emitted.Pressed), OnClick = (s, st) => KitRun(s, st, captured) });
        }
        // Pixels are read out while the bitmap is still alive; the using declarations dispose it
        // and the fonts after this return.
        return BitmapToRgba(bitmap, width, height);

        // Box text and the plain tile behind a box, drawn by the shared kit painters.
        void Text(string value, Font font, Color colour, ValteTor.Ui.UiRect rect, StringFormat format) => DrawKitText(value, font, colour, rect, format, ref scope);
        void KitTile(ValteTor.Ui.UiBox box, Color border, bool filled) => DrawKitBox(box, border, filled, ref scope);
    }

    /// <summary>
    /// An out-of-range index gives an empty tip. An unchanged tip returns early so no repaint is
    /// requested. Otherwise the pause screen is marked dirty on pages 0 and 8, and the settings
    /// screen only when the pause screen did not match.
    /// </summary>
    internal static void KitFocus(Simulation sim, List<UiButton> list, int highlighted)
    {
        string tip = highlighted >= 0 && highlighted < list.Count ? list[highlighted].Tooltip ?? "" : "";
        if (tip == _kitFocusTooltip) return;
        _kitFocusTooltip = tip;
        if (sim.PauseOpen && (sim.PausePage == 0 || sim.PausePage == 8)) sim.PauseDirty = true; else if (sim.SettingsOpen) sim.SettingsDirty = true;
    }

    /// <summary>
    /// The last argument prefers the custom-landscape text, then picks a text by world edition,
    /// with Classic as the fallback for other editions.
    /// </summary>
    static ValteTor.Ui.UiLayoutResult KitMenuLayout(Simulation sim, ValteTor.Core.Settings st)
        => ValteTor.Ui.UiLayout.Menu(Kit, KitTheme(st), KitContext(sim, st), (sim.World?.CustomLandscape ?? false) ? "Eigen stad" : (sim.Edition == WorldEdition.Brick ? "LEGO-stenenwereld" : sim.Edition == WorldEdition.Parts ? "LEGO-stad" : "Klassieke wereld"));

    static ValteTor.Ui.UiLayoutResult KitWorldCardsLayout(Simulation sim, ValteTor.Core.Settings st)
    {
        var ctx = KitContext(sim, st);
        var inherited = ctx.Value;
        // Wraps the context's value lookup. A "world.confirm.<id>" key yields 1 only for a known
        // world whose edition matches the pending request while the confirm timer is above zero,
        // and 0 otherwise. Every other key goes to the original lookup.
        ctx.Value = b => b.StartsWith("world.confirm.", StringComparison.Ordinal)
            ? (Kit.Worlds.FirstOrDefault(candidate => "world.confirm." + candidate.Id == b) is { } selected
                && (selected.Edition == "brick" ? WorldEdition.Brick : selected.Edition == "classic" ? WorldEdition.Classic : WorldEdition.Parts) is var edition
                && selected is not null && sim.NewWorldConfirmTimer > 0f && sim.NewWorldEditionRequested == edition ? 1 : 0)
            : inherited(b);
        return ValteTor.Ui.UiLayout.WorldCards(Kit, KitTheme(st), ctx, KitCurrentWorldId(sim));
    }

    static byte[] KitMenuImage(Simulation sim, out int w, out int h)
    {
        // The kit is refreshed and the pause list cleared and made the button target before the
        // layout is built and painted.
        var st = KitSettings; ValteTor.Ui.UiKit.Refresh(); _pauseButtons.Clear(); _knopDoel = _pauseButtons;
        _uiHighContrast = sim.HighContrastUi;
        var layout = sim.PausePage == 8 ? KitWorldCardsLayout(sim, st) : KitMenuLayout(sim, st);
        // A kit problem replaces the focus tooltip in the footer. On page 8, a card action whose
        // world.switch target passes KitWorldCardsConfirm is relabelled as a confirmation, and all
        // other boxes keep their text.
        var image = KitPaint(layout, KitTheme(st), sim, st, _pauseButtons, true, ValteTor.Ui.UiKit.Problems.Count > 0 ? "Let op: " + ValteTor.Ui.UiKit.Problems[0] : _kitFocusTooltip, sim.PausePage == 8 ? (ValteTor.Ui.UiBox box) => box.Kind == ValteTor.Ui.UiBoxKind.CardAction && box.Command.StartsWith("world.switch:", StringComparison.Ordinal) && KitWorldCardsConfirm(sim, box.Command["world.switch:".Length..]) ? "Bevestig: nieuwe wereld" : box.Text : null);
        // The size is stored in shared fields as well as returned through the out parameters.
        w = layout.Width; h = layout.Height; _pauseImgW = w; _pauseImgH = h;
        // The snapshot is taken after painting because KitPaint is what fills _pauseButtons.
        UiRouter.Snapshot(ScreenId.Pause, _pauseButtons, w, h);
        return image;
    }
    /// <summary>
    /// A world confirms only if its id exists, the timer is still above zero, and the requested
    /// edition matches. Any edition other than brick or classic counts as Parts.
    /// </summary>
    static bool KitWorldCardsConfirm(Simulation sim, string id) { var selected = Kit.Worlds.FirstOrDefault(candidate => candidate.Id == id); if (selected is null || sim.NewWorldConfirmTimer <= 0f) return false; var edition = selected.Edition == "brick" ? WorldEdition.Brick : selected.Edition == "classic" ? WorldEdition.Classic : WorldEdition.Parts; return sim.NewWorldEditionRequested == edition; }
    static int SettingsHeight(Simulation sim) => KitSettingsHeight(sim);
    /// <summary>
    /// Builds the full settings layout for the clamped page only to read its height.
    /// </summary>
    static int KitSettingsHeight(Simulation sim) { return ValteTor.Ui.UiLayout.Settings(Kit, KitTheme(KitSettings), KitContext(sim, KitSettings), Math.Clamp(_kitSettingsPage, 0, Kit.Settings.Pages.Count - 1)).Height; }
    /// <summary>
    /// Uses the same page-8 choice as KitMenuImage, so the reported height matches the image that
    /// would be painted.
    /// </summary>
    static int KitMenuHeight(Simulation sim) { return (sim.PausePage == 8 ? KitWorldCardsLayout(sim, KitSettings) : KitMenuLayout(sim, KitSettings)).Height; }
    static byte[] KitSettingsImage(Simulation sim, ValteTor.Core.Settings st, out int w, out int h)
    {
        ValteTor.Ui.UiKit.Refresh(); _settingsButtons.Clear(); _knopDoel = _settingsButtons;
        _uiHighContrast = st.HighContrastUi;
        // The clamped page is written back, so later calls and KitSettingsHeight use the same
        // page.
        _kitSettingsPage = Math.Clamp(_kitSettingsPage, 0, Kit.Settings.Pages.Count - 1);
        var layout = ValteTor.Ui.UiLayout.Settings(Kit, KitTheme(st), KitContext(sim, st), _kitSettingsPage);
        // No label delegate is given, so every settings box shows its own text.
        var image = KitPaint(layout, KitTheme(st), sim, st, _settingsButtons, true, ValteTor.Ui.UiKit.Problems.Count > 0 ? "Let op: " + ValteTor.Ui.UiKit.Problems[0] : _kitFocusTooltip, null);
        w = layout.Width; h = layout.Height;
        _settingsImgW = w; _settingsImgH = h;
        UiRouter.Snapshot(ScreenId.Settings, _settingsButtons, w, h);
        return image;
    }
    /// <summary>
    /// The LAN lobby height is a constant 760 whatever the simulation state.
    /// </summary>
    static int LanLobbyHeight(Simulation sim) => 760;
    /// <summary>
    /// Combines the simulation's LAN tab and players page into one context string, creating default
    /// panel state on first use.
    /// </summary>
    static string LanNavigationContext(Simulation sim) => $"lan:{LanPanelStates.GetOrCreateValue(sim).Tab}:{LanPanelStates.GetOrCreateValue(sim).PlayersPage}";
    /// <summary>
    /// Switching tabs always resets the players page to 0 and marks the lobby for repaint.
    /// </summary>
    static void SetLanTab(Simulation sim, int tab) { var state = LanPanelStates.GetOrCreateValue(sim); state.Tab = tab; state.PlayersPage = 0; sim.LanLobbyDirty = true; }
}
