/*
 * Wraps the single graphics surface that an adventure pager draws on.
 */
using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct AdventurePagerScope
    {
        public Graphics g;
    }
}
