/*
 * Renders the HUD's raster pieces (interaction hints, message toasts, buttons, the score badge and
 * the craft banner) with System.Drawing onto transparent premultiplied-ARGB bitmaps, then passes
 * each one to BitmapToRgba for the byte array the caller uploads. Each builder reports the final
 * pixel size through outW/outH, because some builders grow or shrink the requested size. Several
 * builders share the fitting pattern: measure at a preferred size, scale by available width over
 * measured width, clamp, then pass the text through Kort with the same width. The help-page
 * helpers report file state and run the CLI report writers, recording the outcome through
 * MarkHelpAction. The figure-action helpers build the text that DrawNearbyFigureActionHint parses
 * and route number keys 1 to 3 to the figure in view.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Numerics;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using NAudio.Wave;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Chooses one layout by priority: rocket text, cake, fruit, circuit settings, figure actions,
    /// boarding, two-line text, then a centred single line. Only the rocket case changes the
    /// height, so callers must size their texture from outW/outH rather than from w/h.
    /// </summary>
    private static byte[] BuildInteractHintImage(
        string hintText, int w, int h,
        out int outW, out int outH,
        bool canBoardBoat = false, bool preserveHintText = false,
        string? boardingVehicleLabel = null, string? figureActionLabel = null,
        string? circuitSettingsLabel = null, string? cakeHintLabel = null,
        string? fruitHintLabel = null,
        SpaceBody? rocketDestination = null
    )
    {
        // The rocket layout is used when a destination is given or when the text starts with the
        // rocket prefix. A prefix-only hint gets the text rows but no destination buttons.
        var rocketHint = rocketDestination is not null || hintText.StartsWith("Raket ·", StringComparison.Ordinal);
        var rocketHintLines = rocketHint
            ? hintText.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();
        if (rocketHint)
        {
            // Rows are 32 px apart below a 16 px margin, with room for at least three rows. Five
            // lines give 16 + 5·32 = 176; a single line still gives 16 + 3·32 = 112.
            h = Math.Max(h, 16 + Math.Max(3, rocketHintLines.Length) * 32);
        }
        if (rocketDestination is not null)
        {
            // Adds 104 px of extra height, reserved for the destination buttons that
            // DrawRocketDestinationButtons draws.
            h += 104;
        }
        // Set after the rocket adjustments, so the reported height includes any growth.
        outW = w; outH = h;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);
        // Panel met subtiele highlight-ring
        FillRoundedRect(g, HudGlass, 0, 0, w, h, 24);
        using var ring = new Pen(Color.FromArgb(120, 255, 205, 108), 1.4f);
        using var rp = new GraphicsPath();
        // Traces the same 24 px corner radius as the fill above, so the highlight ring sits on the
        // panel's outline.
        int rr = 24; int rx = 0, ry = 0, rw2 = w, rh2 = h;
        rp.AddArc(rx, ry, rr * 2, rr * 2, 180, 90); rp.AddArc(rx + rw2 - rr * 2, ry, rr * 2, rr * 2, 270, 90);
        rp.AddArc(rx + rw2 - rr * 2, ry + rh2 - rr * 2, rr * 2, rr * 2, 0, 90); rp.AddArc(rx, ry + rh2 - rr * 2, rr * 2, rr * 2, 90, 90); rp.CloseFigure();
        g.DrawPath(ring, rp);
        if (rocketHint)
        {
            for (var i = 0; i < rocketHintLines.Length; i++)
            {
                var size = i == 0 ? 19f : 15f;
                using var rf = new Font(EmojiFontFamily, size, FontStyle.Bold);
                // Scales the font by column width over measured width, clamped between 12 and the
                // preferred size. For a 564 px column (w = 600), a 15 pt line measuring 700 px
                // gives 15·564/700 ≈ 12.1. A 19 pt title measuring 400 px would give 26.8, which
                // is capped at 19.
                var fitted = Math.Clamp(size * (w - 36f) / Math.Max(1f, g.MeasureString(rocketHintLines[i], rf).Width), 12f, size);
                using var rfitted = new Font(EmojiFontFamily, fitted, FontStyle.Bold);
                // The first line is white, the last line is accent gold, and the lines in between
                // are muted. A single line counts as the first line, so it is white.
                using var rb = new SolidBrush(i == 0 ? Color.White : i == rocketHintLines.Length - 1 ? Color.FromArgb(255, 255, 205, 108) : HudMuted);
                using var format = new StringFormat { FormatFlags = StringFormatFlags.NoWrap };
                // Each row is a 30 px tall box starting 6 + 32·i from the top, with NoWrap so a
                // line never spills into the next row.
                g.DrawString(Kort(g, rocketHintLines[i], rfitted, w - 36), rfitted, rb, new RectangleF(18, 6 + i * 32, w - 36, 30), format);
            }
            if (rocketDestination is not null) DrawRocketDestinationButtons(g, w, h, rocketDestination.Value);
        }
        else if (cakeHintLabel is not null)
        {
            DrawCircuitInteractionHint(g, cakeHintLabel, w, h, CakeContextActionChip(cakeHintLabel));
        }
        else if (fruitHintLabel is not null)
        {
            // The chip warns the player to stop first whenever the fruit label mentions stopping
            // the train. Otherwise it shows the right-click action.
            DrawCircuitInteractionHint(g, fruitHintLabel, w, h, fruitHintLabel.Contains("Stop de trein", StringComparison.Ordinal) ? "EERST STOPPEN" : "RECHTSKLIK");
        }
        else if (circuitSettingsLabel is not null)
        {
            DrawCircuitInteractionHint(g, circuitSettingsLabel, w, h, "INSTELLEN");
        }
        else if (figureActionLabel is not null && !canBoardBoat && boardingVehicleLabel is null && !preserveHintText)
        {
            DrawNearbyFigureActionHint(g, figureActionLabel, w);
        }
        else if (canBoardBoat || boardingVehicleLabel is not null)
        {
            using var title = new Font(EmojiFontFamily, 21f, FontStyle.Bold); using var mark = new Font(EmojiFontFamily, 20f, FontStyle.Bold); using var sub = new Font("Segoe UI", 12f); using var text = new SolidBrush(Color.White); using var muted = new SolidBrush(HudMuted); using var key = new SolidBrush(Color.FromArgb(255, 43, 122, 91));
            // Green chip in the 222 px strip at the right edge. It uses the same geometry as the
            // chip in DrawCircuitInteractionHint.
            FillRoundedRect(g, key.Color, w - 235, 10, 222, h - 20, 17);
            if (preserveHintText)
            {
                // A count of 2 gives at most two parts. Anything after the first newline,
                // including further newlines, stays in the second part.
                var parts = hintText.Split('\n', 2);
                for (var k = 0; k < parts.Length; k++)
                {
                    var size = k == 0 ? 18f : 14f;
                    using var partFont = new Font(EmojiFontFamily, size, FontStyle.Bold);
                    // The text column is w - 280, leaving the strip from w - 235 free for the
                    // chip. The fit is clamped between 12 pt and the preferred size.
                    var fitted = Math.Clamp(size * (w - 280f) / Math.Max(1f, g.MeasureString(parts[k], partFont).Width), 12f, size);
                    using var fittedFont = new Font(EmojiFontFamily, fitted, FontStyle.Bold);
                    g.DrawString(Kort(g, parts[k], fittedFont, w - 280), fittedFont, k == 0 ? text : muted, 22, k == 0 ? 8 : 44);
                }
            }
            else if (figureActionLabel is not null && boardingVehicleLabel?.StartsWith("🚗") == true)
            {
                DrawNearbyFigureActionHint(g, figureActionLabel, w - 245);
            }
            else
            {
                // With no vehicle label, a boat is assumed as the vehicle.
                g.DrawString(boardingVehicleLabel ?? "⛵ Boot", title, text, 22, 10); g.DrawString("Druk X, of Tab en klik de knop", sub, muted, 27, 48);
            }
            // Returns here instead of falling through to the final return; the result is the same.
            g.DrawString("X  INSTAPPEN", mark, text, w - 222, 19); return BitmapToRgba(bmp, w, h);
        }
        else if (hintText.Contains('\n'))
        {
            // This branch is reached only when the text contains a newline, so parts[1] always
            // exists.
            var parts = hintText.Split('\n', 2);
            DrawHintLine(parts[0], 21f, 5f, Color.White);
            DrawHintLine(parts[1], 16f, 43f, HudMuted);

            void DrawHintLine(string text, float preferredSize, float y, Color color)
            {
                using var measure = new Font(EmojiFontFamily, preferredSize, FontStyle.Bold);
                var width = Math.Max(1f, g.MeasureString(text, measure).Width);
                // Min followed by the Max(12) below works like a clamp between 12 and the
                // preferred size, without using the Kort width column for sizing.
                var fittedSize = Math.Min(preferredSize, preferredSize * (w - 36f) / width);
                using var font = new Font(EmojiFontFamily, Math.Max(12f, fittedSize), FontStyle.Bold);
                using var brush = new SolidBrush(color);
                g.DrawString(Kort(g, text, font, w - 36), font, brush, 18, y);
            }
        }
        else
        {
            using var f = new Font(EmojiFontFamily, 22, FontStyle.Bold);
            var textWidth = Math.Max(1f, g.MeasureString(hintText, f).Width);
            // Fits into w - 30 between 14 and 22 pt. For w = 400 and text measuring 500 px at 22
            // pt, the size is 22·370/500 ≈ 16.3.
            var fontSize = Math.Clamp(22 * (w - 30f) / textWidth, 14f, 22f);
            using var fitted = new Font(EmojiFontFamily, fontSize, FontStyle.Bold);
            using var b = new SolidBrush(Color.White);
            var s = g.MeasureString(hintText, fitted);
            // Centred horizontally, but x never drops below 15, so overlong text starts at the
            // left margin and runs past the right edge rather than the left.
            g.DrawString(hintText, fitted, b, Math.Max(15, (w - s.Width) / 2), (h - s.Height) / 2);
        }
        return BitmapToRgba(bmp, w, h);
    }

    /// <summary>
    /// The toast is sized to its message. The text is measured on a throwaway 1×1 bitmap first,
    /// because the real bitmap's size depends on the measurement.
    /// </summary>
    private static byte[] BuildMessageToastImage(string msg, out int outW, out int outH)
    {
        using var measureBmp = new Bitmap(1, 1);
        using var measureFont = new Font(EmojiFontFamily, 16, FontStyle.Regular);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.None };
        SizeF measured;
        using (var graphics = Graphics.FromImage(measureBmp))
        {
            // First measures the unwrapped width, capped at 720 and kept at least 1. The second
            // measurement then wraps at that width with no height limit, so long messages become
            // several lines.
            var measureWidth = Math.Max(1f, Math.Min(720, graphics.MeasureString(msg, measureFont).Width));
            measured = graphics.MeasureString(msg, measureFont, new SizeF(measureWidth, 10_000), format);
        }

        // Adds 20 px padding each side, clamped to 120 to 760. For a 300×22 text this gives 340
        // wide and max(48, 42) = 48 high; a 720 px wrap gives exactly 760.
        outW = Math.Clamp((int)Math.Ceiling(measured.Width) + 40, 120, 760);
        outH = Math.Max(48, (int)Math.Ceiling(measured.Height) + 20);
        using var bmp = new Bitmap(outW, outH, PixelFormat.Format32bppPArgb);
        using var images = Graphics.FromImage(bmp);
        images.SmoothingMode = SmoothingMode.AntiAlias; images.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        images.Clear(Color.Transparent);
        FillRoundedRect(images, HudGlass, 0, 0, outW, outH, 12);
        using var brush = new SolidBrush(HudText);
        // The drawing box is inset by the same 20/8 px padding used for sizing, so the wrapped
        // text fits as measured.
        images.DrawString(msg, measureFont, brush, new RectangleF(20, 8, outW - 40, outH - 16), format);
        return BitmapToRgba(bmp, outW, outH);
    }

    /// <summary>
    /// Draws a rounded button whose fonts scale with height in pixel units. For h = 60, the label
    /// is 21.6 px in a box from y 3.6 to 39.6, and the key hint is 15.6 px from y 36. With no key
    /// hint, the label is centred over the full height.
    /// </summary>
    private static byte[] BuildHudButtonImage(string label, string keyHint, bool accent, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);
        var fill = accent ? Color.FromArgb(235, 26, 122, 84) : Color.FromArgb(235, 42, 47, 74);
        var border = accent ? Color.FromArgb(255, 92, 214, 160) : Color.FromArgb(255, 255, 213, 92);
        // Inset by 3 px with corner radius h/3, so the 2 px border drawn on the same rectangle is
        // not clipped at the bitmap edge.
        FillRoundedRect(g, fill, 3, 3, w - 6, h - 6, h / 3);
        DrawRoundedRect(g, border, 2, 3, 3, w - 6, h - 6, h / 3);
        using var labelFont = new Font("Segoe UI", h * 0.36f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var hintFont = new Font("Segoe UI", h * 0.26f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(Color.White);
        using var hintBrush = new SolidBrush(Color.FromArgb(255, 198, 210, 235));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var hasHint = !string.IsNullOrEmpty(keyHint);
        var labelRect = new RectangleF(0, hasHint ? h * 0.06f : 0, w, hasHint ? h * 0.6f : h);
        g.DrawString(label, labelFont, labelBrush, labelRect, format);
        if (hasHint) g.DrawString(keyHint, hintFont, hintBrush, new RectangleF(0, h * 0.6f, w, h * 0.34f), format);
        return BitmapToRgba(bmp, w, h);
    }

    /// <summary>
    /// The palette is read through KitHudColour, with the literal colour as the fallback. These are
    /// properties, so every read calls KitHudColour again.
    /// </summary>
    private static Color HudGlass => KitHudColour("background", Color.FromArgb(214, 22, 25, 42), 214);
    private static Color HudEdge => KitHudColour("tileBorder", Color.FromArgb(64, 176, 196, 236), 90);
    private static Color HudAccent => KitHudColour("accent", Color.FromArgb(255, 255, 205, 108));
    private static Color HudText => KitHudColour("text", Color.FromArgb(255, 240, 245, 255));
    private static Color HudMuted => KitHudColour("muted", Color.FromArgb(255, 168, 184, 214));

    // Rounded glass panel with an optional accent stripe and a thin edge, the shared look for HUD chips.
    private static void HudPanel(Graphics g, int x, int y, int w, int h, Color? accentStripe = null, int radius = 16)
    {
        FillRoundedRect(g, HudGlass, x, y, w, h, radius);
        if (accentStripe is not null)
        {
            using var stripe = new SolidBrush(accentStripe.Value);
            // The stripe starts radius/2 below the top and is h - radius tall, keeping it inside
            // the rounded corners. With radius 16, it runs from y + 8 to 8 px above the bottom.
            g.FillRectangle(stripe, x + 3, y + radius / 2, 4, h - radius);
        }
        DrawRoundedRect(g, HudEdge, 1, x, y, w, h, radius);
    }

    // Trophy score: tallies up with a gold glow when points land, pops the gained points in green.
    private static byte[] BuildScoreBadgeImage(int score, float glow, int pop, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);
        // Maps glow into 0..1; glow of 1.3 or more saturates. For example, glow 0.65 gives 0.5.
        var gl = glow > 0f ? Math.Min(1f, glow / 1.3f) : 0f;
        var pad = 28;
        var panelH = h - 36;
        // The accent warms from (255, 190, 96) at rest toward (255, 255, 156) at full glow. At gl
        // 0.5 it is (255, 222, 126).
        Color accent = Color.FromArgb(255, 255, (int)(190 + gl * 65), (int)(96 + gl * 60));
        using var big = new Font(EmojiFontFamily, 24, FontStyle.Bold);
        using var small = new Font("Segoe UI", 11.5f, FontStyle.Regular);
        using var ivory = new SolidBrush(HudText); using var creamMuted = new SolidBrush(HudMuted);
        var mainText = $"🏆 {score}"; var mainSize = g.MeasureString(mainText, big);
        // The panel width is text width plus 44, plus 56 extra while a pop is pending. It is never
        // below 150 and never wider than the bitmap.
        var panelW = (int)Math.Min(w, Math.Max(150, mainSize.Width + 44 + (pop > 0 ? 56 : 0)));
        HudPanel(g, 0, pad, panelW, panelH, accent);
        var mainY = pad + (panelH - mainSize.Height) / 2 - 4;
        g.DrawString(mainText, big, ivory, 20, mainY);
        g.DrawString("punten", small, creamMuted, 24, mainY + mainSize.Height - 6);
        // The "+points" pop shows only while glow is noticeable. Its alpha is 255·min(1, 1.5·gl),
        // and its y offset (1 - gl)·8 moves it from 8 px down to 0 as glow rises. As glow decays,
        // the text therefore sinks and fades.
        if (gl > 0.01f && pop > 0)
        {
            using var popFont = new Font(EmojiFontFamily, 20, FontStyle.Bold);
            using var green = new SolidBrush(Color.FromArgb((int)(255 * Math.Min(1f, gl * 1.5f)), 140, 255, 150));
            var text = $"+{pop}"; var sz = g.MeasureString(text, popFont); var sh = (1f - gl) * 8f;
            g.DrawString(text, popFont, green, (w - sz.Width) / 2f, sh);
        }
        return BitmapToRgba(bmp, w, h);
    }

    // Craft result banner: the recipe and its result on success, a hint when nothing could be combined.
    private static byte[] BuildCraftFxImage(string a, string b, string result, bool brandNew, bool failed, int w, int h, out int outW, out int outH)
    {
        outW = w; outH = h;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.Transparent);
        Color c1, c2, border;
        // Three schemes: red for a failed combine, green with a gold border for a brand-new
        // result, and blue for a known recipe.
        if (failed) { c1 = Color.FromArgb(230, 120, 50, 60); c2 = Color.FromArgb(230, 60, 30, 40); border = Color.FromArgb(255, 255, 180, 180); }
        else if (brandNew) { c1 = Color.FromArgb(230, 80, 160, 80); c2 = Color.FromArgb(230, 40, 100, 50); border = Color.FromArgb(255, 255, 230, 100); }
        else { c1 = Color.FromArgb(220, 50, 90, 160); c2 = Color.FromArgb(220, 25, 50, 100); border = Color.FromArgb(255, 180, 220, 255); }
        // The corner radius equals pad (32), and the banner fills the whole bitmap, so the 5 px
        // border is drawn half outside and partly clipped.
        var outerW = w; var outerH = h; var pad = 32;
        using var path = new GraphicsPath();
        var r = pad;
        path.AddArc(0, 0, r * 2, r * 2, 180, 90);
        path.AddArc(outerW - r * 2, 0, r * 2, r * 2, 270, 90);
        path.AddArc(outerW - r * 2, outerH - r * 2, r * 2, r * 2, 0, 90);
        path.AddArc(0, outerH - r * 2, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        using (var brush = new LinearGradientBrush(new Rectangle(0, 0, outerW, outerH), c1, c2, LinearGradientMode.Vertical))
        {
            g.FillPath(brush, path);
            using var pen = new Pen(border, 5);
            g.DrawPath(pen, path);
        }
        using var titleFont = new Font(EmojiFontFamily, 26, FontStyle.Bold);
        using var bigFont = new Font(EmojiFontFamily, 34, FontStyle.Bold);
        using var smallFont = new Font(EmojiFontFamily, 22, FontStyle.Regular);
        using var white = new SolidBrush(Color.White);
        using var goldBrush = new SolidBrush(Color.FromArgb(255, 255, 230, 120));
        // A failed combine shows a fixed title and a two-line hint, then returns early; a, b and
        // result are not drawn.
        if (failed)
        {
            var noText = "🛠 Nog niet te combineren";
            g.DrawString(noText, titleFont, white, (outerW - g.MeasureString(noText, titleFont).Width) / 2, 28);
            var hint = "Sla wat blokken kapot om grondstoffen"; var line1 = g.MeasureString(hint, smallFont);
            g.DrawString(hint, smallFont, white, (outerW - line1.Width) / 2, 90);
            var hint2 = "te verzamelen, druk dan opnieuw op C"; var line2 = g.MeasureString(hint2, smallFont);
            g.DrawString(hint2, smallFont, white, (outerW - line2.Width) / 2, 128);
            return BitmapToRgba(bmp, w, h);
        }
        // Every line is centred by measuring it against the full banner width, at fixed rows 16,
        // 70, 108 and 138. Long strings are not shrunk.
        var tt = "🛠 Gemaakt!" + (brandNew ? "  ✨ NIEUW ✨" : "");
        var ts = g.MeasureString(tt, titleFont);
        g.DrawString(tt, titleFont, brandNew ? goldBrush : white, (outerW - ts.Width) / 2, 16);
        var formula = a + "  +  " + b; var fs = g.MeasureString(formula, smallFont);
        g.DrawString(formula, smallFont, white, (outerW - fs.Width) / 2, 70);
        var arrow = "↓"; var arrowS = g.MeasureString(arrow, smallFont);
        g.DrawString(arrow, smallFont, white, (outerW - arrowS.Width) / 2, 108);
        var rs = g.MeasureString(result, bigFont);
        g.DrawString(result, bigFont, brandNew ? goldBrush : white, (outerW - rs.Width) / 2, 138);
        return BitmapToRgba(bmp, w, h);
    }

    private static void DrawButtonHelp(Graphics g, int x, int y, int w, int h, string label, bool active, Action<Simulation, Settings> onClick)
    {
        // Sanitised once, so the drawn text and the label stored on the button are the same
        // string.
        label = SafeUiText(label);
        using var bg = new SolidBrush(active ? Color.FromArgb(230, 60, 180, 90) : Color.FromArgb(220, 50, 80, 130));
        using var border = new Pen(active ? Color.FromArgb(255, 150, 240, 170) : Color.FromArgb(255, 130, 200, 255), 3);
        g.FillRectangle(bg, x, y, w, h);
        g.DrawRectangle(border, x, y, w, h);
        using var f = new Font(EmojiFontFamily, 16, FontStyle.Bold);
        using var brush = new SolidBrush(Color.White);
        var size = MeasureStringSafe(g, label, f);
        g.DrawString(label, f, brush, x + (w - size.Width) / 2, y + (h - size.Height) / 2);
        // Registers a click target with exactly the drawn rectangle, so hit-testing matches what
        // is on screen.
        _helpButtons.Add(new UiButton { Rect = new Rectangle(x, y, w, h), Label = label, OnClick = onClick });
    }

    /// <summary>
    /// Wraps any page number into 0..2, including negatives: -1 gives ((-1 % 3) + 3) % 3 = 2, and 4
    /// gives 1.
    /// </summary>
    static int NormalizeHelpPage(int page) => ((page % 3) + 3) % 3;

    /// <summary>
    /// Reports missing, or size in KB (floored at 1, so a 300-byte file shows 1 KB) with the local
    /// time of the last write. Any exception becomes an "unknown" status naming the exception type.
    /// </summary>
    static string HelpFileStatus(string label, string path)
    {
        try
        {
            if (!File.Exists(path)) return label + ": ontbreekt";
            var info = new FileInfo(path);
            return label + ": OK, " + Math.Max(1, info.Length / 1024) + " KB, " + info.LastWriteTime.ToString("HH:mm");
        }
        catch (Exception ex)
        {
            return label + ": onbekend (" + ex.GetType().Name + ")";
        }
    }

    static string HelpLatestSupportBundleStatus()
    {
        try
        {
            // LatestFileDeterministic returns an empty string when it finds nothing, which is
            // treated as "not yet created".
            var newest = LatestFileDeterministic(SupportBundleDirPath, "valtetor-support-*.zip");
            if (newest.Length == 0 || !File.Exists(newest)) return "Supportpakket: nog niet gemaakt";
            var info = new FileInfo(newest);
            return "Supportpakket: OK, " + Math.Max(1, info.Length / 1024) + " KB, " + info.LastWriteTime.ToString("HH:mm");
        }
        catch (Exception ex)
        {
            return "Supportpakket: onbekend (" + ex.GetType().Name + ")";
        }
    }

    static void MarkHelpAction(Simulation simulation, string message)
    {
        // Writes the outcome into LastCraft and flags HelpDirty, so the help page is drawn again
        // with the message.
        simulation.LastCraft = message;
        simulation.HelpDirty = true;
    }

    static void HelpWriteHealthReport(Simulation simulation, Settings settings)
    {
        try
        {
            // A zero exit code counts as success; any other code is reported as a warning.
            // Exceptions show their message instead.
            var code = PrintHealthCheckCli(settings);
            MarkHelpAction(simulation, code == 0 ? "Healthcheck bijgewerkt." : "Healthcheck gaf een waarschuwing.");
        }
        catch (Exception ex)
        {
            MarkHelpAction(simulation, "Healthcheck mislukt: " + ex.Message);
        }
    }

    static void HelpWriteAllCheckReport(Simulation simulation, Settings settings)
    {
        try
        {
            var code = PrintAllCheckCli(settings);
            MarkHelpAction(simulation, code == 0 ? "Allescheck bijgewerkt." : "Allescheck gaf een waarschuwing.");
        }
        catch (Exception ex)
        {
            MarkHelpAction(simulation, "Allescheck mislukt: " + ex.Message);
        }
    }

    static void HelpWriteSupportSummary(Simulation simulation, Settings settings)
    {
        try
        {
            var code = PrintSupportSummaryCli(settings);
            MarkHelpAction(simulation, code == 0 ? "Supporttekst bijgewerkt." : "Supporttekst gaf een waarschuwing.");
        }
        catch (Exception ex)
        {
            MarkHelpAction(simulation, "Supporttekst mislukt: " + ex.Message);
        }
    }

    static void HelpCreateSupportBundle(Simulation simulation, Settings settings)
    {
        try
        {
            var code = PrintSupportBundleCli(settings);
            // Looks up the newest bundle after writing, so the message can name the created zip.
            // It falls back to "zip" when none is found.
            var newest = LatestFileDeterministic(SupportBundleDirPath, "valtetor-support-*.zip");
            var name = newest.Length == 0 ? "zip" : Path.GetFileName(newest);
            MarkHelpAction(simulation, code == 0 ? "Supportpakket gemaakt: " + name : "Supportpakket gaf een waarschuwing.");
        }
        catch (Exception ex)
        {
            MarkHelpAction(simulation, "Supportpakket mislukt: " + ex.Message);
        }
    }

    /// <summary>
    /// Two-line context hint with an action chip: the first line (name and state) in white, the
    /// second (the mouse actions) muted, both fitted to the text column left of the chip. The chip
    /// fills the fixed 222 px strip at the right edge, like the boarding chip.
    /// </summary>
    private static void DrawCircuitInteractionHint(Graphics g, string label, int w, int h, string chip)
    {
        var parts = label.Split('\n', 2);
        // The text column is w - 266 from x 22, ending at w - 244, 9 px before the chip strip at w
        // - 235.
        int textWidth = w - 266;
        for (int k = 0; k < parts.Length; k++)
        {
            float size = k == 0 ? 19f : 14f;
            using var measure = new Font(EmojiFontFamily, size, FontStyle.Bold);
            // Fits each line into the column, clamped between 11 pt and the preferred size (19 for
            // the first line, 14 for the second).
            float fitted = Math.Clamp(size * textWidth / Math.Max(1f, g.MeasureString(parts[k], measure).Width), 11f, size);
            using var font = new Font(EmojiFontFamily, fitted, FontStyle.Bold);
            using var brush = new SolidBrush(k == 0 ? Color.White : HudMuted);
            g.DrawString(Kort(g, parts[k], font, textWidth), font, brush, 22, k == 0 ? 9 : 45);
        }
        FillRoundedRect(g, Color.FromArgb(255, 43, 122, 91), w - 235, 10, 222, h - 20, 17);
        using var chipFont = new Font("Segoe UI", 15f, FontStyle.Bold);
        // The chip text is fitted into 200 of the strip's 222 px, clamped between 10 and 15 pt.
        float chipSize = Math.Clamp(15f * 200f / Math.Max(1f, g.MeasureString(chip, chipFont).Width), 10f, 15f);
        using var fittedChip = new Font("Segoe UI", chipSize, FontStyle.Bold);
        using var white = new SolidBrush(Color.White);
        using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(chip, fittedChip, white, new RectangleF(w - 235, 10, 222, h - 20), centred);
    }

    /// <summary>
    /// The hint for a figure the player looks at: its first line as the title, then the three
    /// actions side by side. Each slot is a third of width - 44 wide and starts at x 22 with its
    /// white number key (rows 45 and below), followed by the action name.
    /// </summary>
    private static void DrawNearbyFigureActionHint(Graphics g, string label, int width)
    {
        var lines = label.Split('\n');
        using (var titleMeasure = new Font(EmojiFontFamily, 18f, FontStyle.Bold))
        {
            float size = Math.Clamp(18f * (width - 44f) / Math.Max(1f, g.MeasureString(lines[0], titleMeasure).Width), 12f, 18f);
            using var title = new Font(EmojiFontFamily, size, FontStyle.Bold);
            using var white = new SolidBrush(Color.White);
            g.DrawString(Kort(g, lines[0], title, width - 44), title, white, 20, 6);
        }
        // Three equal slots. For width 600 the stride is 185, so slots start at x 22, 207 and 392,
        // each with 147 px for the action name.
        int stride = (width - 44) / 3;
        using var keyFont = new Font("Segoe UI", 15f, FontStyle.Bold);
        using var keyBrush = new SolidBrush(Color.White);
        using var keyChip = new SolidBrush(Color.FromArgb(255, 43, 122, 91));
        // At most three slots. Fewer are drawn if the label has fewer than four lines.
        for (int slot = 0; slot < 3 && slot + 1 < lines.Length; slot++)
        {
            string line = lines[slot + 1];
            // The key is the text before the first space. A line with no space, or starting with a
            // space, becomes the key in full with an empty action.
            int space = line.IndexOf(' ');
            string key = space > 0 ? line[..space] : line;
            string action = space > 0 ? line[(space + 1)..] : "";
            int x = 22 + slot * stride;
            FillRoundedRect(g, keyChip.Color, x - 4, 42, 29, 31, 7);
            g.DrawString(key, keyFont, keyBrush, x - 2, 44);
            float actionWidth = stride - 38;
            // Measured with the 15 pt key font but scaled from 14 pt, then clamped between 10 and
            // 14 to fit width stride - 38.
            float size = Math.Clamp(14f * actionWidth / Math.Max(1f, g.MeasureString(action, keyFont).Width), 10f, 14f);
            using var actionFont = new Font(EmojiFontFamily, size, FontStyle.Bold);
            using var muted = new SolidBrush(HudMuted);
            g.DrawString(Kort(g, action, actionFont, actionWidth), actionFont, muted, x + 30, 47);
        }
    }

    /// <summary>
    /// The action hint for the found figure this local player looks at, or null when no screen is
    /// open; the first line names the figure, then one line per action: its number key and name.
    /// </summary>
    private static string? NearbyFigureActionLabel(Simulation sim, int localSlot)
    {
        // Any open screen or running mini game hides the hint, matching the checks in
        // TryHandleNearbyFigureActionKey.
        if (UiRouter.Active(sim) != ScreenId.None || sim.AnyMiniGameActive) return null;
        int index = sim.GetNearbyFigureActionIndex(localSlot);
        if (index < 0) return null;
        string name = Models.WorldFigureNames[index];
        // The title invites a choice when the action can be performed; otherwise it shows the
        // reason from FigureActionUnavailableReason.
        string title = sim.CanPerformFigureAction(index) ? name + " · kies een actie" : name + " · " + sim.FigureActionUnavailableReason(index);
        // Each action line is "number space name", the format that DrawNearbyFigureActionHint
        // splits at the first space.
        return title + "\n1 " + sim.FigureActionLabel(index, 0) + "\n2 " + sim.FigureActionLabel(index, 1) + "\n3 " + sim.FigureActionLabel(index, 2);
    }

    /// <summary>
    /// Number keys 1 to 3 belong to the looked-at found figure instead of the hotbar: the key
    /// requests that action for this local player. True when the figure took the key, also while it
    /// is still busy (the request then reports why); false with an open screen or no figure in view.
    /// </summary>
    private static bool TryHandleNearbyFigureActionKey(Simulation sim, int key, int localSlot)
    {
        if (key < 1 || key > 3) return false;
        if (UiRouter.Active(sim) != ScreenId.None || sim.AnyMiniGameActive) return false;
        int index = sim.GetNearbyFigureActionIndex(localSlot);
        if (index < 0) return false;
        // Keys 1 to 3 map to action indices 0 to 2. The request's out result is discarded, and the
        // key counts as handled either way.
        sim.RequestFigureAction(index, key - 1, out _, localSlot);
        return true;
    }
}
