/*
 * Holds the graphics surface, a width and the simulation that are used to lay out a book.
 */
using System.Drawing;
using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct BookLayout
    {
        public Graphics g;
        public int w;
        public Simulation sim;
    }
}
