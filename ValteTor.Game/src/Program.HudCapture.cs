/*
 * Groups an offscreen surface, its width and height, and a profile directory path.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct HudCapture
    {
        public OffscreenSurface surface;
        public int width;
        public int height;
        public string profileDirectory;
    }
}
