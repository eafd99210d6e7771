using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ValteTor.Game;

/// <summary>
/// The loading screen laid over the game window while the world is built: the title, a progress
/// bar and the message of the phase being worked on. <see cref="RenderToPng"/> draws the same
/// picture into a file, so the screen can be checked without a window.
/// </summary>
internal sealed class LoadingPanel : Control
{
    private float _frac;
    private string _msg = "";

    public LoadingPanel()
    {
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>Shows a new fraction (0..1) and message and repaints at once.</summary>
    public void Set(float frac, string msg)
    {
        _frac = Math.Clamp(frac, 0f, 1f);
        _msg = msg ?? "";
        Invalidate();
        Update();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Draw(e.Graphics, ClientSize.Width, ClientSize.Height, _frac, _msg);
    }

    /// <summary>Draws the loading screen at the given size and saves it as a PNG.</summary>
    public static void RenderToPng(string path, int width, int height, float frac, string msg)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap)) Draw(g, width, height, Math.Clamp(frac, 0f, 1f), msg ?? "");
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        bitmap.Save(path, ImageFormat.Png);
    }

    private static void Draw(Graphics g, int width, int height, float frac, string msg)
    {
        if (width <= 0 || height <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using (var sky = new LinearGradientBrush(new Rectangle(0, 0, width, height), Color.FromArgb(255, 74, 144, 226), Color.FromArgb(255, 120, 200, 120), LinearGradientMode.Vertical))
            g.FillRectangle(sky, 0, 0, width, height);

        // Everything scales with the shorter side, so a small window keeps the same layout.
        float unit = Math.Min(width, height) / 680f;
        using var title = new Font("Segoe UI", 46f * unit, FontStyle.Bold, GraphicsUnit.Pixel);
        using var text = new Font("Segoe UI", 20f * unit, FontStyle.Regular, GraphicsUnit.Pixel);
        using var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using (var shadow = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
            g.DrawString("FunCraft", title, shadow, new RectangleF(3 * unit, height * 0.28f + 3 * unit, width, 80 * unit), centre);
        g.DrawString("FunCraft", title, Brushes.White, new RectangleF(0, height * 0.28f, width, 80 * unit), centre);

        float barW = width * 0.62f, barH = 30f * unit;
        float barX = (width - barW) / 2f, barY = height * 0.55f;
        using (var track = new SolidBrush(Color.FromArgb(150, 20, 40, 70)))
            g.FillRectangle(track, barX, barY, barW, barH);
        if (frac > 0f)
        {
            using var fill = new LinearGradientBrush(new RectangleF(barX, barY, barW, barH), Color.FromArgb(255, 255, 214, 64), Color.FromArgb(255, 255, 150, 40), LinearGradientMode.Horizontal);
            g.FillRectangle(fill, barX, barY, barW * frac, barH);
        }
        using (var border = new Pen(Color.White, Math.Max(1f, 2f * unit)))
            g.DrawRectangle(border, barX, barY, barW, barH);
        g.DrawString($"{frac * 100f:0}%", text, Brushes.White, new RectangleF(barX, barY, barW, barH), centre);
        g.DrawString(msg, text, Brushes.White, new RectangleF(0, barY + barH + 14f * unit, width, 40f * unit), centre);
    }
}
