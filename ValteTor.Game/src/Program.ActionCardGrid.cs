/*
 * Carries one graphics surface, a card index, and the card width and height for an action-card
 * grid.
 */
using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct ActionCardGrid
    {
        public Graphics g;
        public int cardIndex;
        public int cardWidth;
        public int cardHeight;
    }
}
