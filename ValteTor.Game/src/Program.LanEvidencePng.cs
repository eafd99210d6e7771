/*
 * Renders LAN headless test results as PNG images with no window involved. One path turns a raw
 * RGBA frame buffer into a PNG. The other draws a 1200×720 report: a metrics header and a plot of
 * local and remote player height over time. The report method derives jump rises and an overall
 * status from its arguments, scales the plot from measured heights or samples, then checks the
 * bitmap by pixel-colour counts, both in memory and after reading the saved file back. It returns
 * true only when both checks pass and the file exists; any exception is printed to the console and
 * turns into false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Maakt headless-LAN screenshots als echt PNG. Format: RGBA32, 4 bytes per pixel,
    /// wat het standaard Bitmap-framegeometrie volgt.
    /// </summary>
    private static void SaveRgbaAsPng(byte[] rgba, int w, int h, string path)
    {
        // The bitmap takes its size from w and h, while the copy below writes rgba.Length bytes,
        // so the buffer is expected to hold exactly w*h*4 bytes.
        using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var rect = new System.Drawing.Rectangle(0, 0, w, h);
        // LockBits exposes the raw pixel memory at data.Scan0; for a 32-bit format each row is w*4
        // bytes, so one flat copy fills the rows in order.
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // RGBA -> BGRA conversie (Bitmap.Format32bppArgb is BGRA in geheugen).
        byte[] converted = (byte[])rgba.Clone();
        // Swaps the first and third byte of each 4-byte pixel: RGBA bytes (10, 20, 30, 255) become
        // (30, 20, 10, 255), the BGRA order the bitmap stores; green and alpha stay in place, and
        // the clone leaves the caller's array untouched.
        for (int i = 0; i < converted.Length; i += 4) { (converted[i], converted[i + 2]) = (converted[i + 2], converted[i]); }
        System.Runtime.InteropServices.Marshal.Copy(converted, 0, data.Scan0, converted.Length);
        // The pixels must be unlocked before Save, or the bitmap cannot be used while its memory
        // is still locked.
        bmp.UnlockBits(data);
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// Arguments ending in Ms are moments in milliseconds, with negative meaning "not seen": no
    /// event line is drawn and that side's evidence fails. BaseY/MaxY pairs and sample heights may
    /// be non-finite when unmeasured.
    /// </summary>
    private static bool SaveLanHeadlessEvidencePng(
        string path,
        string role,
        int port,
        int duration,
        int snapshots,
        int localSlot,
        int remoteSlot,
        int peersSeen,
        long localJumpMs,
        long remoteJumpSeenMs,
        float localBaseY,
        float localMaxY,
        float remoteBaseY,
        float remoteMaxY,
        int blockDeltas,
        bool remoteSeen,
        bool environmentSynced,
        bool worldIdentitySynced,
        IReadOnlyList<(float Time, float LocalY, float RemoteY)> samples)
    {
        static bool IsFinite(float value) => float.IsFinite(value);

        // A measured number for the evidence text: two decimals, invariant culture; "-" when it
        // was never measured.
        static string EvidenceNumber(float value) =>
            float.IsFinite(value) ? value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-";

        // One player's height over time as a line in the plot: time 0..maxT across, minY..maxY
        // up; samples after maxT and unmeasured heights are left out, and every sample gets a dot.
        static void DrawSeries(System.Drawing.Graphics graph, IReadOnlyList<(float Time, float LocalY, float RemoteY)> series,
            System.Drawing.Rectangle plot, float maxT, float minY, float maxY, bool local, System.Drawing.Pen pen)
        {
            var points = new List<System.Drawing.PointF>();
            // A floor of 0.001 keeps a zero height range from dividing by zero.
            float span = MathF.Max(0.001f, maxY - minY);
            foreach (var sample in series)
            {
                float value = local ? sample.LocalY : sample.RemoteY;
                if (!float.IsFinite(value) || !float.IsFinite(sample.Time) || sample.Time < 0f || sample.Time > maxT) continue;
                // Example: plot left 80, width 1064, maxT 6 s, sample at 3 s gives x = 80 + 0.5 ×
                // 1064 = 612.
                float x = plot.Left + sample.Time / MathF.Max(0.001f, maxT) * plot.Width;
                // Heights are clamped to 0..1 of the range, so an out-of-range value sticks to the
                // plot's top or bottom edge instead of being drawn outside it.
                float y = plot.Bottom - System.Math.Clamp((value - minY) / span, 0f, 1f) * plot.Height;
                points.Add(new System.Drawing.PointF(x, y));
            }
            // DrawLines needs at least two points; a single sample still shows up as a dot below.
            if (points.Count >= 2) graph.DrawLines(pen, points.ToArray());
            using var dot = new System.Drawing.SolidBrush(pen.Color);
            foreach (var point in points) graph.FillEllipse(dot, point.X - 2.5f, point.Y - 2.5f, 5f, 5f);
        }

        void DrawEventLine(
            System.Drawing.Graphics graph,
            System.Drawing.Rectangle plot,
            float maxT,
            float evidenceMoment,
            System.Drawing.Pen pen,
            string label,
            System.Drawing.Font font,
            System.Drawing.Brush brush,
            float labelYOffset)
        {
            // Moments beyond maxT are clamped onto the right edge of the plot, so a late event
            // still shows as a line at the border.
            float x = plot.Left + System.Math.Clamp(evidenceMoment / MathF.Max(0.001f, maxT), 0f, 1f) * plot.Width;
            graph.DrawLine(pen, x, plot.Top, x, plot.Bottom);
            float labelX = x + 6f;
            // A label that would start within 190 px of the plot's right edge is flipped to the
            // left. Example: x = 1100 gives labelX 1106 > 1144 − 190 = 954, so it moves to 910.
            if (labelX > plot.Right - 190)
            {
                labelX = x - 190f;
            }

            graph.DrawString($"{label} @{EvidenceNumber(evidenceMoment)}s", font, brush, labelX, plot.Top + labelYOffset);
        }

        bool ValidateLanEvidenceBitmap(System.Drawing.Bitmap image)
        {
            int localGreenPixels = 0;
            int remoteYellowPixels = 0;
            int nonOpaque = 0;
            int black = 0;
            int graphBackgroundPixels = 0;
            int localSampleTotal = 0;
            int remoteSampleTotal = 0;
            int sampledPixels = 0;
            // Only every second pixel of every second row is read, so 1200×720 gives 600 × 360 =
            // 216000 samples; the thresholds below are counts of these samples.
            for (int y = 0; y < image.Height; y += 2)
            {
                for (int x = 0; x < image.Width; x += 2)
                {
                    var color = image.GetPixel(x, y);
                    sampledPixels++;
                    if (color.A != 255)
                    {
                        nonOpaque++;
                    }

                    if (color.R < 8 && color.G < 8 && color.B < 8)
                    {
                        black++;
                    }

                    // This band covers the background gradient, whose stops run from (18, 36, 52)
                    // to (18, 46, 38).
                    if (color.R is >= 10 and <= 35 &&
                        color.G is >= 20 and <= 65 &&
                        color.B is >= 25 and <= 75)
                    {
                        graphBackgroundPixels++;
                    }

                    // Counter names do not match the colour tests: this one counts near-white
                    // pixels, the green counter greenish ones, the next blue-dominant ones, and
                    // the last yellow-orange ones.
                    if (color.R > 205 && color.G > 205 && color.B > 190)
                    {
                        localSampleTotal++;
                    }

                    if (color.G > 125 && color.G > color.R + 25 && color.G > color.B - 35)
                    {
                        localGreenPixels++;
                    }

                    if (color.B > 190 && color.B > color.R + 35)
                    {
                        remoteSampleTotal++;
                    }

                    if (color.R > 205 && color.G > 150 && color.B < 150)
                    {
                        remoteYellowPixels++;
                    }
                }
            }

            // Every sampled pixel must be fully opaque, at most 1% may be near-black (2160 of
            // 216000), and each band needs a fixed minimum count. Changing colours, fonts, sizes
            // or layout can therefore make a correct image fail this check.
            return nonOpaque == 0 &&
                black <= sampledPixels / 100 &&
                graphBackgroundPixels >= 10000 &&
                localSampleTotal >= 250 &&
                localGreenPixels >= 250 &&
                remoteSampleTotal >= 80 &&
                remoteYellowPixels >= 250;
        }

        float LocalRise()
        {
            // A missing base or peak height gives a rise of 0, which is below the 0.35 evidence
            // threshold.
            if (!IsFinite(localBaseY) || !IsFinite(localMaxY))
            {
                return 0f;
            }

            // Example: base 64.0, peak 65.2 gives 1.2. A peak below the base gives 0, never a
            // negative rise.
            return MathF.Max(0f, localMaxY - localBaseY);
        }

        float RemoteRise()
        {
            if (!IsFinite(remoteBaseY) || !IsFinite(remoteMaxY))
            {
                return 0f;
            }

            return MathF.Max(0f, remoteMaxY - remoteBaseY);
        }

        try
        {
            string? directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the current directory.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            const int width = 1200;
            const int height = 720;
            var localRise = LocalRise();
            var remoteRise = RemoteRise();
            bool localEvidence = localJumpMs >= 0L && localRise >= 0.35f;
            bool remoteEvidence = remoteJumpSeenMs >= 0L && remoteRise >= 0.35f;
            // STATUS shows OK only when the remote player was seen, both sides have a jump moment
            // and a rise of at least 0.35, and both sync flags are true.
            bool evidenceOk = remoteSeen && localEvidence && remoteEvidence && environmentSynced && worldIdentitySynced;
            using var image = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graph = System.Drawing.Graphics.FromImage(image);
            graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graph.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The gradient below paints over this clear completely, so the clear only matters if
            // the gradient fill were removed.
            graph.Clear(System.Drawing.Color.FromArgb(255, 16, 24, 32));

            using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
                new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Color.FromArgb(255, 18, 36, 52),
                System.Drawing.Color.FromArgb(255, 18, 46, 38),
                System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
            graph.FillRectangle(gradient, 0, 0, width, height);

            using var titleFont = new System.Drawing.Font("Segoe UI", 28, System.Drawing.FontStyle.Bold);
            using var subtitleFont = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold);
            using var bodyFont = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Regular);
            using var monoFont = new System.Drawing.Font("Consolas", 11, System.Drawing.FontStyle.Regular);
            // Despite its name, this brush is yellow (255, 226, 115). It is used for the title and
            // the "remote seen" label.
            using var brushWhite = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 226, 115));
            using var brushLight = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            using var brushMuted = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 190, 220, 220));
            // The status text turns green or red depending on evidenceOk.
            using var brushGood = new System.Drawing.SolidBrush(evidenceOk
                ? System.Drawing.Color.FromArgb(255, 130, 255, 160)
                : System.Drawing.Color.FromArgb(255, 255, 138, 120));
            using var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 102, 190, 170), 2f);
            using var plotBorder = new System.Drawing.Pen(System.Drawing.Color.FromArgb(70, 220, 245, 255), 1f);
            // Series pens are half transparent (alpha 130), so overlapping lines and dots blend
            // with the background and with each other.
            using var localPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(130, 111, 192, 255), 2f);
            using var remotePen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(130, 255, 195, 88), 2f);
            using var eventPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 255, 255, 255), 2f)
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash
            };

            graph.DrawString("FunCraft LAN headless evidence", titleFont, brushWhite, 40, 28);
            graph.DrawString($"{role} screenshot - geen venster/render nodig", subtitleFont, brushMuted, 42, 68);
            graph.DrawString($"STATUS: {(evidenceOk ? "OK" : "CHECK")}", subtitleFont, brushGood, 960, 40);
            DrawRoundedRect(graph, System.Drawing.Color.FromArgb(230, 102, 190, 170), 2, 36, 110, width - 72, 168, 10);
            graph.DrawString($"poort={port}  duur={duration}s  snapshots={snapshots}  localSlot={localSlot}  remoteSlot={remoteSlot}  peersSeen={peersSeen}", monoFont, brushLight, 58, 132);
            graph.DrawString($"localJumpMs={localJumpMs}  localRise={EvidenceNumber(localRise)}m  remoteJumpSeenMs={remoteJumpSeenMs}  remoteRise={EvidenceNumber(remoteRise)}m", monoFont, brushLight, 58, 164);
            // The timestamp is local time, so two runs of the same data never give byte-identical
            // images.
            graph.DrawString($"remoteSeen={remoteSeen}  blockDeltas={blockDeltas}  environmentSync={environmentSynced}  worldIdentitySync={worldIdentitySynced}  generated={DateTime.Now:yyyy-MM-dd HH:mm:ss}", monoFont, brushLight, 58, 196);
            graph.DrawString("Bewijsregel: een lokale sprong wordt gemeten, en de sprong van de andere FunCraft komt via LAN-snapshots binnen.", bodyFont, brushMuted, 58, 232);

            var plot = new System.Drawing.Rectangle(80, 318, 1064, 286);
            // The time axis covers the later jump moment plus 3 s, kept within 6..12 s. Example:
            // 1500 and 1800 ms give 4.8, raised to 6; 11000 ms gives 14, cut to 12; both −1 give
            // about 3, raised to 6.
            float maxT = MathF.Max(localJumpMs, remoteJumpSeenMs) / 1000f + 3f;
            maxT = MathF.Min(12f, MathF.Max(6f, maxT));
            graph.DrawString($"Zoom: eerste {EvidenceNumber(maxT)}s (sprong en LAN-ontvangst)", bodyFont, brushMuted, 780, 288);
            graph.DrawRectangle(border, plot);
            // Five inner lines split the plot into six columns; the loop below splits it into five
            // rows.
            for (int i = 1; i < 6; i++)
            {
                float gx = plot.Left + plot.Width * (i / 6f);
                graph.DrawLine(plotBorder, gx, plot.Top, gx, plot.Bottom);
            }

            for (int i = 1; i < 5; i++)
            {
                float gy = plot.Top + plot.Height * (i / 5f);
                graph.DrawLine(plotBorder, plot.Left, gy, plot.Right, gy);
            }

            // Start values mark "nothing found yet", and later steps test for them.
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            void IncludeRange(float low, float high)
            {
                if (IsFinite(low))
                {
                    minY = MathF.Min(minY, low);
                }

                if (IsFinite(high))
                {
                    maxY = MathF.Max(maxY, high);
                }
            }

            IncludeRange(localBaseY, localMaxY);
            IncludeRange(remoteBaseY, remoteMaxY);
            // Samples are used only when neither base height was finite, and only those up to
            // maxT.
            if (minY == float.MaxValue)
            {
                foreach (var sample in samples)
                {
                    if (sample.Time > maxT)
                    {
                        continue;
                    }

                    IncludeRange(sample.LocalY, sample.LocalY);
                    IncludeRange(sample.RemoteY, sample.RemoteY);
                }
            }

            // With no usable height at all, the axis falls back to 0..2 m.
            if (minY == float.MaxValue)
            {
                minY = 0f;
                maxY = 2f;
            }

            // Ranges under 1 m are widened around their centre. Example: 64.0..64.4 has centre
            // 64.2 and becomes 63.7..64.7; the padding below then gives 63.55..64.85.
            if (maxY - minY < 1f)
            {
                float center = (minY + maxY) * 0.5f;
                minY = center - 0.5f;
                maxY = center + 0.5f;
            }

            minY -= 0.15f;
            maxY += 0.15f;

            // Local is drawn first, so the remote series lies on top where the two overlap.
            DrawSeries(graph, samples, plot, maxT, minY, maxY, true, localPen);
            DrawSeries(graph, samples, plot, maxT, minY, maxY, false, remotePen);

            if (localJumpMs >= 0)
            {
                DrawEventLine(graph, plot, maxT, localJumpMs / 1000f, eventPen, "local jump", bodyFont, brushLight, 8f);
            }

            if (remoteJumpSeenMs >= 0)
            {
                // The larger offset puts this label below the local-jump label, so the two do not
                // collide when their moments are close.
                DrawEventLine(graph, plot, maxT, remoteJumpSeenMs / 1000f, eventPen, "remote seen", bodyFont, brushWhite, 32f);
            }

            // Legend text reuses the series pen colours, so each caption matches its line.
            using var localLegendBrush = new System.Drawing.SolidBrush(localPen.Color);
            using var remoteLegendBrush = new System.Drawing.SolidBrush(remotePen.Color);
            graph.DrawString("blauw: lokale speler Y", bodyFont, localLegendBrush, plot.Left + 8, plot.Bottom + 14);
            graph.DrawString("geel: remote speler Y uit netwerk", bodyFont, remoteLegendBrush, plot.Left + 250, plot.Bottom + 14);
            graph.DrawString($"Y-range {EvidenceNumber(minY)}m .. {EvidenceNumber(maxY)}m", monoFont, brushMuted, 44, 672);
            graph.DrawString($"Bestand: {Path.GetFileName(path)}", monoFont, brushMuted, 760, 672);

            // This check runs before Save, on the drawn bitmap in memory; the one after it checks
            // what was actually written to disk.
            bool designOk = ValidateLanEvidenceBitmap(image);
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            bool writtenOk = false;
            try
            {
                // Reloading the file shows the PNG can be decoded. Disposing it at the end of the
                // block releases the file again.
                using var written = new System.Drawing.Bitmap(path);
                writtenOk = ValidateLanEvidenceBitmap(written);
            }
            catch
            {
                // Save-verify blijft defensief; een corrumpeerde PNG mag de build niet als geldig bewijs tellen.
            }

            if (!designOk || !writtenOk)
            {
                System.Console.WriteLine($"[lan-{role}] evidence-visual-error: PNG is onvolledig, transparant of mist verplichte grafiekkleuren");
            }

            // File.Exists also guards against a save that reported no error but left no file.
            return designOk && writtenOk && File.Exists(path);
        }
        catch (Exception ex)
        {
            // Any failure, including directory creation or font and bitmap setup, is reported with
            // the role prefix and results in false rather than an exception.
            System.Console.WriteLine($"[lan-{role}] evidence-error: {ex.Message}");
            return false;
        }
    }
}
