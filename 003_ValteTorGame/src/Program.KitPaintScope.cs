using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct uk
    {
        public Graphics g;
        public Color accent;
        public Color tile;
        public int radius;
    }
}
