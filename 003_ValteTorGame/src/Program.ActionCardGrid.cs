using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct xa
    {
        public Graphics g;
        public int cardIndex;
        public int cardWidth;
        public int cardHeight;
    }
}
