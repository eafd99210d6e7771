/*
 * Bundles a Graphics object, an accent colour, a tile colour and a corner radius.
 */
using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct KitPaintScope
    {
        public Graphics g;
        public Color accent;
        public Color tile;
        public int radius;
    }
}
