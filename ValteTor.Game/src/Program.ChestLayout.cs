/*
 * Holds the graphics surface, the column width and the current page window (page, page count,
 * start, length) of a chest layout.
 */
using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ChestLayout
    {
        public Graphics g;
        public int colW;
        public (int Page, int PageCount, int Start, int PageLength) page;
    }
}
